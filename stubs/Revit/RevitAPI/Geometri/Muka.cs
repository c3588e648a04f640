// Stand-in for Autodesk Revit's API (RevitAPI.dll): Face dan jenisnya, Edge, larik muka/tepi, Mesh.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Muka solid: loop batas (kurva; loop luar dulu, berlawanan jarum jam terhadap normal keluar)
    /// dan segitiga (faset) dengan normal keluar. Koordinat UV: turunan memetakan titik ke UV.
    /// </summary>
    [Serializable]
    public abstract partial class Face : GeometryObject
    {
        internal List<List<Curve>> LoopKurva = new List<List<Curve>>();
        internal List<XYZ[]> Segi = new List<XYZ[]>();
        internal EdgeArrayArray Loop = new EdgeArrayArray();

        public Reference Reference { get; internal set; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Always false in this stub, whereas Revit reports true for faces that are two-sided.
        /// </summary>
        public bool IsTwoSided { get { return false; } }
        /// <summary>
        /// Always true in this stub, whereas in Revit a face's orientation can be opposite to its
        /// underlying surface's, and this property then reads false.
        /// </summary>
        public bool OrientationMatchesSurfaceOrientation { get { return true; } }

        public double Area { get { return Segi.Sum(s => Geo.Luas(s)); } }
        public EdgeArrayArray EdgeLoops { get { return Loop; } }

        public Mesh Triangulate() { return new Mesh(Segi); }
        /// <summary>
        /// The stub ignores levelOfDetail, so both overloads return the same stored facets. Revit
        /// instead gives a coarser or finer mesh for values from 0 to 1.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) { return new Mesh(Segi); }

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            return LoopKurva.Select(l => CurveLoop.Create(l.Select(c => c.Clone()).ToList())).ToList();
        }

        // ===== UV: bawaan = proyeksi ke bidang rata-rata muka =====

        XYZ RataNormal() { return Segi.Aggregate(XYZ.Zero, (a, s) => a + (s[1] - s[0]).CrossProduct(s[2] - s[0])).Normalize(); }

        internal virtual UV KeUV(XYZ p)
        {
            XYZ n = RataNormal(), u = Plane.SumbuTegakLurus(n), v = n.CrossProduct(u), o = Segi[0][0];
            return new UV((p - o).DotProduct(u), (p - o).DotProduct(v));
        }

        internal virtual XYZ DariUV(UV uv)
        {
            XYZ n = RataNormal(), u = Plane.SumbuTegakLurus(n), v = n.CrossProduct(u), o = Segi[0][0];
            XYZ p = o + u * uv.U + v * uv.V;
            // titik faset yang ditembus garis normal lewat p; tanpa tembusan: titik faset terdekat
            XYZ terbaik = null;
            double jarak = double.MaxValue;
            foreach (XYZ[] s in Segi)
            {
                XYZ q = TembusSegitiga(p, n, s);
                if (q != null && q.DistanceTo(p) < jarak) { jarak = q.DistanceTo(p); terbaik = q; }
            }
            return terbaik ?? Terdekat(p).Key;
        }

        internal virtual XYZ NormalDi(XYZ p)
        {
            XYZ[] s = Terdekat(p).Value;
            return (s[1] - s[0]).CrossProduct(s[2] - s[0]).Normalize();
        }

        public XYZ Evaluate(UV uv) { return DariUV(uv); }
        public XYZ ComputeNormal(UV uv) { return NormalDi(DariUV(uv)); }

        public BoundingBoxUV GetBoundingBox()
        {
            List<UV> t = Segi.SelectMany(s => s).Select(KeUV).ToList();
            return new BoundingBoxUV(t.Min(x => x.U), t.Min(x => x.V), t.Max(x => x.U), t.Max(x => x.V));
        }

        /// <summary>Titik terdekat pada muka; null bila (muka datar) kaki tegak lurusnya di luar muka.</summary>
        public virtual IntersectionResult Project(XYZ point)
        {
            var t = Terdekat(point);
            return new IntersectionResult { XYZPoint = t.Key, UVPoint = KeUV(t.Key), Distance = t.Key.DistanceTo(point) };
        }

        public SetComparisonResult Intersect(Curve curve)
        {
            IntersectionResultArray r;
            return Intersect(curve, out r);
        }

        /// <summary>Perpotongan kurva (polilinienya) dengan faset muka.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            List<XYZ> p;
            Line ul = curve as Line;
            if (ul != null && !ul.IsBound)
            {
                // garis tak terbatas: ruas yang menutup seluruh muka
                List<double> t0 = Segi.SelectMany(s => s).Select(q => (q - ul.Origin).DotProduct(ul.Direction)).ToList();
                p = new List<XYZ> { ul.Origin + ul.Direction * (t0.Min() - 1), ul.Origin + ul.Direction * (t0.Max() + 1) };
            }
            else p = curve.Tessellate().ToList();
            if (p.All(q => Terdekat(q).Key.DistanceTo(q) < 1e-6)) return SetComparisonResult.Subset;
            List<XYZ> temu = new List<XYZ>();
            for (int i = 0; i + 1 < p.Count; i++)
                foreach (XYZ[] s in Segi)
                {
                    XYZ d = p[i + 1] - p[i];
                    XYZ q = TembusSegitiga(p[i], d.Normalize(), s);
                    if (q == null) continue;
                    double t = (q - p[i]).DotProduct(d) / d.DotProduct(d);
                    if (t < -1e-9 || t > 1 + 1e-9 || temu.Any(x => x.IsAlmostEqualTo(q, 1e-6))) continue;
                    temu.Add(q);
                }
            foreach (XYZ q in temu)
            {
                IntersectionResult ir = curve.Project(q);
                ir.UVPoint = KeUV(q);
                ir.Distance = 0;
                results.Append(ir);
            }
            return temu.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        /// <summary>Titik tembus garis (p + t*d, t bebas) pada segitiga; null bila tidak kena.</summary>
        internal static XYZ TembusSegitiga(XYZ p, XYZ d, XYZ[] s)
        {
            XYZ e1 = s[1] - s[0], e2 = s[2] - s[0], h = d.CrossProduct(e2);
            double a = e1.DotProduct(h);
            if (Math.Abs(a) < 1e-14) return null;
            XYZ w = p - s[0];
            double u = w.DotProduct(h) / a;
            XYZ q = w.CrossProduct(e1);
            double v = d.DotProduct(q) / a;
            if (u < -1e-9 || v < -1e-9 || u + v > 1 + 1e-9) return null;
            return p + d * (e2.DotProduct(q) / a);
        }

        internal KeyValuePair<XYZ, XYZ[]> Terdekat(XYZ p)
        {
            XYZ terbaik = null; XYZ[] seg = null;
            double jarak = double.MaxValue;
            foreach (XYZ[] s in Segi)
            {
                XYZ q = TitikTerdekatSegitiga(p, s);
                double d = q.DistanceTo(p);
                if (d < jarak) { jarak = d; terbaik = q; seg = s; }
            }
            return new KeyValuePair<XYZ, XYZ[]>(terbaik, seg);
        }

        /// <summary>Titik terdekat pada segitiga (Ericson, Real-Time Collision Detection 5.1.5).</summary>
        internal static XYZ TitikTerdekatSegitiga(XYZ p, XYZ[] s)
        {
            XYZ a = s[0], b = s[1], c = s[2], ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.DotProduct(ap), d2 = ac.DotProduct(ap);
            if (d1 <= 0 && d2 <= 0) return a;
            XYZ bp = p - b;
            double d3 = ab.DotProduct(bp), d4 = ac.DotProduct(bp);
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            XYZ cp = p - c;
            double d5 = ab.DotProduct(cp), d6 = ac.DotProduct(cp);
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            double den = 1 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        /// <summary>Salinan muka yang ditransformasi (jenis turunan ikut).</summary>
        internal Face UbahMuka(Transform t)
        {
            Face f = Baru(t);
            bool balik = t.Determinant < 0;
            f.LoopKurva = LoopKurva.Select(l =>
            {
                List<Curve> k = l.Select(c => c.CreateTransformed(t)).ToList();
                if (balik) { k.Reverse(); k = k.Select(c => c.CreateReversed()).ToList(); }
                return k;
            }).ToList();
            f.Segi = Segi.Select(s => balik ? new[] { t.OfPoint(s[0]), t.OfPoint(s[2]), t.OfPoint(s[1]) } : s.Select(t.OfPoint).ToArray()).ToList();
            f.MaterialElementId = MaterialElementId;
            f.GraphicsStyleId = GraphicsStyleId;
            return f;
        }
        internal abstract Face Baru(Transform t);

        /// <summary>Balik orientasi (loop dan segitiga).</summary>
        internal virtual void Balik()
        {
            LoopKurva = LoopKurva.Select(l => Enumerable.Reverse(l).Select(c => c.CreateReversed()).ToList()).ToList();
            Segi = Segi.Select(s => new[] { s[0], s[2], s[1] }).ToList();
        }

        internal override IEnumerable<XYZ> GeoTitik() { return Segi.SelectMany(s => s); }
        internal override GeometryObject GeoUbah(Transform t) { return UbahMuka(t); }
    }

    /// <summary>Muka datar: Origin, XVector, YVector, FaceNormal (keluar); UV = koordinat di bidang.</summary>
    [Serializable]
    public partial class PlanarFace : Face
    {
        XYZ origin, xv, yv, normal;

        internal PlanarFace(XYZ normal, XYZ origin)
        {
            this.normal = normal.Normalize(); this.origin = origin;
            xv = Plane.SumbuTegakLurus(this.normal); yv = this.normal.CrossProduct(xv);
        }

        public XYZ FaceNormal { get { return normal; } }
        public XYZ Origin { get { return origin; } }
        public XYZ XVector { get { return xv; } }
        public XYZ YVector { get { return yv; } }

        public Plane GetSurface() { return Plane.CreateByOriginAndBasis(origin, xv, yv); }

        internal override UV KeUV(XYZ p) { return new UV((p - origin).DotProduct(xv), (p - origin).DotProduct(yv)); }
        internal override XYZ DariUV(UV uv) { return origin + xv * uv.U + yv * uv.V; }
        internal override XYZ NormalDi(XYZ p) { return normal; }

        public override IntersectionResult Project(XYZ point)
        {
            double d = (point - origin).DotProduct(normal);
            XYZ kaki = point - normal * d;
            if (!Segi.Any(s => TembusSegitiga(kaki, normal, s) != null)) return null;
            return new IntersectionResult { XYZPoint = kaki, UVPoint = KeUV(kaki), Distance = Math.Abs(d) };
        }

        internal override Face Baru(Transform t)
        {
            XYZ n = t.OfVector(normal).Normalize();
            if (t.Determinant < 0) n = -n;
            return new PlanarFace(n, t.OfPoint(origin));
        }

        internal override void Balik()
        {
            base.Balik();
            normal = -normal; xv = Plane.SumbuTegakLurus(normal); yv = normal.CrossProduct(xv);
        }
    }

    /// <summary>Muka silinder: titik = Origin + Radius0 cos u + Radius1 sin u + Axis v.</summary>
    [Serializable]
    public partial class CylindricalFace : Face
    {
        XYZ origin, axis, r0, r1;
        bool keluar;

        internal CylindricalFace(XYZ origin, XYZ axis, XYZ radius0, bool normalKeluar)
        {
            this.origin = origin; this.axis = axis.Normalize(); r0 = radius0;
            r1 = this.axis.CrossProduct(radius0);
            keluar = normalKeluar;
        }

        public XYZ Origin { get { return origin; } }
        public XYZ Axis { get { return axis; } }
        public XYZ get_Radius(int i) { return i == 0 ? r0 : r1; }

        internal override UV KeUV(XYZ p)
        {
            XYZ d = p - origin;
            double u = Math.Atan2(d.DotProduct(r1.Normalize()), d.DotProduct(r0.Normalize()));
            return new UV(u < 0 ? u + 2 * Math.PI : u, d.DotProduct(axis));
        }
        internal override XYZ DariUV(UV uv) { return origin + r0 * Math.Cos(uv.U) + r1 * Math.Sin(uv.U) + axis * uv.V; }
        internal override XYZ NormalDi(XYZ p)
        {
            XYZ d = p - origin;
            XYZ r = (d - axis * d.DotProduct(axis)).Normalize();
            return keluar ? r : -r;
        }

        internal override Face Baru(Transform t)
        {
            return new CylindricalFace(t.OfPoint(origin), t.OfVector(axis), t.OfVector(r0), t.Determinant < 0 ? !keluar : keluar);
        }

        internal override void Balik() { base.Balik(); keluar = !keluar; }
    }

    /// <summary>Muka putaran (revolve) berfaset.</summary>
    [Serializable]
    public partial class RevolvedFace : Face
    {
        XYZ origin, axis;
        internal RevolvedFace(XYZ origin, XYZ axis) { this.origin = origin; this.axis = axis.Normalize(); }
        public XYZ Origin { get { return origin; } }
        public XYZ Axis { get { return axis; } }
        internal override Face Baru(Transform t) { return new RevolvedFace(t.OfPoint(origin), t.OfVector(axis)); }
    }

    /// <summary>Muka bergaris (blend, loft, sweep) berfaset.</summary>
    [Serializable]
    public partial class RuledFace : Face
    {
        internal override Face Baru(Transform t) { return new RuledFace(); }
    }

    /// <summary>Tepi solid: kurva dan dua muka yang berbagi tepi itu (muka 0 mengikuti arah kurva).</summary>
    [Serializable]
    public partial class Edge : GeometryObject
    {
        internal Curve Kurva;
        internal Face[] Muka = new Face[2];

        internal Edge(Curve c) { Kurva = c; }

        public Reference Reference { get; internal set; }
        public double ApproximateLength { get { return Kurva.Length; } }
        public Curve AsCurve() { return Kurva.Clone(); }
        public Curve AsCurveFollowingFace(Face face) { return face != null && face == Muka[1] ? Kurva.CreateReversed() : Kurva.Clone(); }
        public Face GetFace(int i) { return Muka[i]; }
        public XYZ Evaluate(double param) { return Kurva.Evaluate(param, true); }
        public IList<XYZ> Tessellate() { return Kurva.Tessellate(); }

        internal override IEnumerable<XYZ> GeoTitik() { return Kurva.Tessellate(); }
        internal override GeometryObject GeoUbah(Transform t) { return new Edge(Kurva.CreateTransformed(t)); }
    }

    [Serializable]
    public partial class EdgeArray : APIObject, IEnumerable
    {
        internal readonly List<Edge> Isi = new List<Edge>();
        public int Size { get { return Isi.Count; } }
        public bool IsEmpty { get { return Isi.Count == 0; } }
        public Edge get_Item(int i) { return Isi[i]; }
        public void Append(Edge e) { Isi.Add(e); }
        public IEnumerator GetEnumerator() { return Isi.GetEnumerator(); }
    }

    [Serializable]
    public partial class EdgeArrayArray : APIObject, IEnumerable
    {
        internal readonly List<EdgeArray> Isi = new List<EdgeArray>();
        public int Size { get { return Isi.Count; } }
        public bool IsEmpty { get { return Isi.Count == 0; } }
        public EdgeArray get_Item(int i) { return Isi[i]; }
        public void Append(EdgeArray e) { Isi.Add(e); }
        public IEnumerator GetEnumerator() { return Isi.GetEnumerator(); }
    }

    [Serializable]
    public partial class FaceArray : APIObject, IEnumerable
    {
        internal readonly List<Face> Isi = new List<Face>();
        public int Size { get { return Isi.Count; } }
        public bool IsEmpty { get { return Isi.Count == 0; } }
        public Face get_Item(int i) { return Isi[i]; }
        public void Append(Face f) { Isi.Add(f); }
        public IEnumerator GetEnumerator() { return Isi.GetEnumerator(); }
    }

    /// <summary>Jaring segitiga: titik (tanpa duplikat) dan segitiga berindeks.</summary>
    [Serializable]
    public partial class Mesh : GeometryObject
    {
        readonly List<XYZ> titik = new List<XYZ>();
        readonly List<int[]> segitiga = new List<int[]>();

        internal Mesh(IEnumerable<XYZ[]> segi)
        {
            Dictionary<string, int> kunci = new Dictionary<string, int>();
            foreach (XYZ[] s in segi)
            {
                int[] ix = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    string key = Math.Round(s[k].X, 7) + "|" + Math.Round(s[k].Y, 7) + "|" + Math.Round(s[k].Z, 7);
                    int i;
                    if (!kunci.TryGetValue(key, out i)) { i = titik.Count; titik.Add(s[k]); kunci[key] = i; }
                    ix[k] = i;
                }
                segitiga.Add(ix);
            }
        }

        public IList<XYZ> Vertices { get { return titik.ToList(); } }
        public int NumTriangles { get { return segitiga.Count; } }
        public MeshTriangle get_Triangle(int i) { return new MeshTriangle(titik, segitiga[i]); }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;

        internal IEnumerable<XYZ[]> Segi() { return segitiga.Select(s => new[] { titik[s[0]], titik[s[1]], titik[s[2]] }); }

        internal override IEnumerable<XYZ> GeoTitik() { return titik; }
        internal override GeometryObject GeoUbah(Transform t)
        {
            bool balik = t.Determinant < 0;
            return new Mesh(Segi().Select(s => balik ? new[] { t.OfPoint(s[0]), t.OfPoint(s[2]), t.OfPoint(s[1]) } : s.Select(t.OfPoint).ToArray())) { MaterialElementId = MaterialElementId, GraphicsStyleId = GraphicsStyleId };
        }
    }

    [Serializable]
    public partial class MeshTriangle : APIObject
    {
        readonly List<XYZ> titik;
        readonly int[] ix;
        internal MeshTriangle(List<XYZ> titik, int[] ix) { this.titik = titik; this.ix = ix; }
        public XYZ get_Vertex(int i) { return titik[ix[i]]; }
        public int get_Index(int i) { return ix[i]; }
    }
}
