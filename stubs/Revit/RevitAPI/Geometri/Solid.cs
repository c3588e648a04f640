// Stand-in for Autodesk Revit's API (RevitAPI.dll): Solid, SolidUtils, BooleanOperationsUtils.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Solid: muka-muka batas (faset segitiga, normal keluar) dan sel cembung saling lepas untuk
    /// boolean. Hasil boolean menyimpan selnya sendiri; solid lain menurunkan sel dari BSP
    /// atas segitiga batasnya saat pertama dibutuhkan.
    /// </summary>
    [Serializable]
    public partial class Solid : GeometryObject
    {
        readonly List<Face> muka;
        readonly List<Edge> tepi = new List<Edge>();
        readonly List<Sel> selAsli;
        [NonSerialized] List<Sel> selCache;

        internal Solid(List<Face> muka) : this(muka, null) { }

        Solid(List<Face> muka, List<Sel> sel)
        {
            this.muka = muka;
            selAsli = sel;
            Rakit();
        }

        /// <summary>Solid dari sel cembung saling lepas: batasnya dihitung jadi muka datar.</summary>
        internal static Solid DariSel(List<Sel> sel)
        {
            List<Face> m = new List<Face>();
            foreach (var b in Geo.Batas(sel))
            {
                PlanarFace f = new PlanarFace(b.Key, b.Value[0][0]);
                f.LoopKurva = b.Value.Select(l => Garis(l)).Where(l => l.Count > 0).ToList();
                f.Segi = Geo.Segitiga(b.Value, b.Key);
                if (f.Segi.Count > 0) m.Add(f);
            }
            return new Solid(m, sel);
        }

        /// <summary>Loop titik jadi loop garis (ruas terlalu pendek dilewati).</summary>
        internal static List<Curve> Garis(List<XYZ> l)
        {
            List<Curve> r = new List<Curve>();
            for (int i = 0; i < l.Count; i++)
                if (l[i].DistanceTo(l[(i + 1) % l.Count]) > 1e-9) r.Add(Line.Ruas(l[i], l[(i + 1) % l.Count]));
            return r;
        }

        /// <summary>Tepi: kurva loop yang sama bentuknya (ujung dan titik tengah) dipakai bersama dua muka.</summary>
        void Rakit()
        {
            Dictionary<string, Edge> kunci = new Dictionary<string, Edge>();
            foreach (Face f in muka)
            {
                f.Loop = new EdgeArrayArray();
                foreach (List<Curve> l in f.LoopKurva)
                {
                    EdgeArray ea = new EdgeArray();
                    foreach (Curve c in l)
                    {
                        string k = Kunci(c);
                        Edge e;
                        if (kunci.TryGetValue(k, out e) && e.Muka[1] == null && e.Muka[0] != f) e.Muka[1] = f;
                        else
                        {
                            e = new Edge(c);
                            e.Muka[0] = f;
                            kunci[k] = e;
                            tepi.Add(e);
                        }
                        ea.Append(e);
                    }
                    f.Loop.Append(ea);
                }
            }
        }

        static string Kunci(Curve c)
        {
            Func<XYZ, string> s = p => Math.Round(p.X, 5).ToString("R") + "," + Math.Round(p.Y, 5).ToString("R") + "," + Math.Round(p.Z, 5).ToString("R");
            string a = s(c.GetEndPoint(0)), b = s(c.GetEndPoint(1));
            if (string.CompareOrdinal(a, b) > 0) { string x = a; a = b; b = x; }
            return a + "|" + b + "|" + s(c.Evaluate(0.5, true));
        }

        public FaceArray Faces
        {
            get { FaceArray r = new FaceArray(); foreach (Face f in muka) r.Append(f); return r; }
        }

        public EdgeArray Edges
        {
            get { EdgeArray r = new EdgeArray(); foreach (Edge e in tepi) r.Append(e); return r; }
        }

        internal List<Face> Muka { get { return muka; } }
        internal IEnumerable<XYZ[]> Segi() { return muka.SelectMany(f => f.Segi); }

        public double Volume
        {
            get { return selAsli != null ? selAsli.Sum(s => s.Volume()) : Math.Abs(Geo.VolumeTertanda(Segi())); }
        }

        public double SurfaceArea { get { return muka.Sum(f => f.Area); } }

        public XYZ ComputeCentroid()
        {
            double v = selAsli != null ? selAsli.Sum(s => s.Volume()) : Geo.VolumeTertanda(Segi());
            if (Math.Abs(v) < 1e-15) throw new InvalidOperationException("Solid tidak bervolume.");
            XYZ m = selAsli != null ? selAsli.Aggregate(XYZ.Zero, (a, s) => a + Geo.MomenVolume(s.Muka.SelectMany(Geo.Kipas))) : Geo.MomenVolume(Segi());
            return m / v;
        }

        /// <summary>Kotak batas sejajar sumbu model (Transform identitas).</summary>
        public BoundingBoxXYZ GetBoundingBox() { return BoundingBoxXYZ.Dari(GeoTitik()) ?? new BoundingBoxXYZ(); }

        /// <summary>Sel cembung saling lepas yang tepat mengisi solid.</summary>
        internal List<Sel> Sel()
        {
            if (selAsli != null) return selAsli;
            if (selCache == null) selCache = Geo.Bsp(Segi().ToList());
            return selCache;
        }

        internal Solid Ubah(Transform t)
        {
            Solid s = new Solid(muka.Select(f => f.UbahMuka(t)).ToList(), selAsli == null ? null : selAsli.Select(x => x.Ubah(t)).ToList());
            s.GraphicsStyleId = GraphicsStyleId;
            return s;
        }

        internal override IEnumerable<XYZ> GeoTitik() { return selAsli != null ? selAsli.SelectMany(s => s.Titik()) : Segi().SelectMany(x => x); }
        internal override GeometryObject GeoUbah(Transform t) { return Ubah(t); }

        /// <summary>Solid bermuka: orientasi dibalik seluruhnya bila volume bertandanya negatif.</summary>
        internal static Solid Tertutup(List<Face> muka)
        {
            if (Geo.VolumeTertanda(muka.SelectMany(f => f.Segi)) < 0)
                foreach (Face f in muka) f.Balik();
            return new Solid(muka);
        }
    }

    public enum BooleanOperationsType { Union = 0, Difference = 1, Intersect = 2 }

    /// <summary>
    /// Boolean atas sel cembung saling lepas (irisan = potong tiap pasangan sel; selisih = sel
    /// dipotong setengah-ruang muka sel lawan satu per satu; gabungan = A + (B - A)). Persis untuk
    /// segala polihedron tertutup, termasuk kotak, extrusion, dan faset permukaan lengkung.
    /// </summary>
    public static partial class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            // This stub throws System.ArgumentNullException, whereas Revit throws
            // Autodesk.Revit.Exceptions.ArgumentNullException.
            if (solid0 == null || solid1 == null) throw new ArgumentNullException(solid0 == null ? "solid0" : "solid1");
            List<Sel> a = solid0.Sel(), b = solid1.Sel();
            List<Sel> r;
            switch (booleanType)
            {
                case BooleanOperationsType.Intersect:
                    r = new List<Sel>();
                    foreach (Sel x in a)
                        foreach (Sel y in b)
                        {
                            Sel z = x.Iris(y);
                            if (z != null) r.Add(z);
                        }
                    break;
                case BooleanOperationsType.Difference:
                    r = Kurang(a, b);
                    break;
                default:
                    r = new List<Sel>(a);
                    r.AddRange(Kurang(b, a));
                    break;
            }
            return Solid.DariSel(r);
        }

        static List<Sel> Kurang(List<Sel> a, List<Sel> b)
        {
            List<Sel> r = new List<Sel>();
            foreach (Sel x in a)
            {
                List<Sel> potong = new List<Sel> { x };
                foreach (Sel y in b)
                {
                    List<Sel> baru = new List<Sel>();
                    foreach (Sel p in potong) baru.AddRange(p.Kurangi(y));
                    potong = baru;
                    if (potong.Count == 0) break;
                }
                r.AddRange(potong);
            }
            return r;
        }

        /// <summary>Bagian solid di sisi positif bidang (arah normal).</summary>
        public static Solid CutWithHalfSpace(Solid solid, Plane plane)
        {
            XYZ n = plane.Normal;
            double d = n.DotProduct(plane.Origin);
            return Solid.DariSel(solid.Sel().Select(s => s.Potong(-n, -d)).Where(s => s != null).ToList());
        }
    }

    public static partial class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) { return solid.Ubah(transform); }

        public static Solid Clone(Solid solid) { return solid.Ubah(Transform.Identity); }

        /// <summary>Pecah solid menjadi bagian-bagian tersambung (muka yang berbagi titik sudut satu bagian).</summary>
        public static IList<Solid> SplitVolumes(Solid solid)
        {
            List<Face> muka = solid.Muka;
            int[] induk = Enumerable.Range(0, muka.Count).ToArray();
            Func<int, int> akar = null;
            akar = i => induk[i] == i ? i : (induk[i] = akar(induk[i]));
            Dictionary<string, int> titik = new Dictionary<string, int>();
            for (int i = 0; i < muka.Count; i++)
                foreach (XYZ p in muka[i].Segi.SelectMany(x => x))
                {
                    string k = Math.Round(p.X, 6).ToString("R") + "," + Math.Round(p.Y, 6).ToString("R") + "," + Math.Round(p.Z, 6).ToString("R");
                    int j;
                    if (titik.TryGetValue(k, out j)) induk[akar(i)] = akar(j); else titik[k] = i;
                }
            return Enumerable.Range(0, muka.Count).GroupBy(akar)
                .Select(g => Solid.Tertutup(g.Select(i => muka[i].UbahMuka(Transform.Identity)).ToList()))
                .ToList();
        }
    }
}
