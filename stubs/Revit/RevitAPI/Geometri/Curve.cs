// Stand-in for Autodesk Revit's API (RevitAPI.dll): kurva (Line, Arc, HermiteSpline) dengan matematika nyata.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SetComparisonResult { LeftEmpty = 2, RightEmpty = 4, Subset = 8, Superset = 16, Overlap = 32, Disjoint = 64, Equal = 128 }

    /// <summary>Hasil proyeksi / perpotongan: titik, parameter, jarak.</summary>
    [Serializable]
    public partial class IntersectionResult : APIObject
    {
        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    [Serializable]
    public partial class IntersectionResultArray : APIObject, IEnumerable
    {
        readonly List<IntersectionResult> isi = new List<IntersectionResult>();
        public int Size { get { return isi.Count; } }
        public bool IsEmpty { get { return isi.Count == 0; } }
        public IntersectionResult get_Item(int i) { return isi[i]; }
        public void Append(IntersectionResult r) { isi.Add(r); }
        public IEnumerator GetEnumerator() { return isi.GetEnumerator(); }
    }

    /// <summary>
    /// Dasar kurva. Turunan mengisi Titik(t) dan Turunan1(t) pada parameter mentah; rentang
    /// [awal, akhir] berlaku bila kurva terbatas (IsBound).
    /// </summary>
    [Serializable]
    public abstract partial class Curve : GeometryObject
    {
        protected double awal, akhir;
        protected bool terbatas = true;
        internal Reference Ref;

        internal abstract XYZ Titik(double t);
        internal abstract XYZ Turunan1(double t);
        internal virtual XYZ Turunan2(double t)
        {
            const double h = 1e-5;
            return (Turunan1(t + h) - Turunan1(t - h)) / (2 * h);
        }
        internal abstract Curve Salin();
        internal abstract Curve Ubah(Transform t);

        public bool IsBound { get { return terbatas; } }
        public virtual bool IsCyclic { get { return false; } }
        public virtual double Period { get { throw new InvalidOperationException("Kurva tidak periodik."); } }

        /// <summary>Reference kurva dari elemen pemiliknya (ModelCurve, DetailCurve...); null bila lepas.</summary>
        public Reference Reference { get { return Ref; } }

        public double GetEndParameter(int i)
        {
            PastikanTerbatas();
            return i == 0 ? awal : akhir;
        }

        public XYZ GetEndPoint(int i)
        {
            PastikanTerbatas();
            return Titik(i == 0 ? awal : akhir);
        }

        void PastikanTerbatas()
        {
            if (!terbatas) throw new InvalidOperationException("Kurva tidak terbatas (unbound).");
        }

        public double ComputeRawParameter(double normal) { return awal + normal * (akhir - awal); }
        public double ComputeNormalizedParameter(double raw) { return (raw - awal) / (akhir - awal); }

        public XYZ Evaluate(double parameter, bool normalized)
        {
            return Titik(normalized ? ComputeRawParameter(parameter) : parameter);
        }

        /// <summary>Origin = titik, BasisX = turunan pertama, BasisY = turunan kedua, BasisZ = silang keduanya.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? ComputeRawParameter(parameter) : parameter;
            double k = normalized ? akhir - awal : 1;
            XYZ d1 = Turunan1(t) * k, d2 = Turunan2(t) * (k * k);
            return new Transform(Titik(t), d1, d2, d1.CrossProduct(d2));
        }

        /// <summary>Panjang busur; turunan dengan rumus tertutup menimpanya.</summary>
        public virtual double Length
        {
            get
            {
                if (!terbatas) return double.PositiveInfinity;
                // Simpson 200 pias atas |C'(t)|.
                int n = 200;
                double h = (akhir - awal) / n, s = 0;
                for (int i = 0; i <= n; i++)
                {
                    double w = i == 0 || i == n ? 1 : (i % 2 == 1 ? 4 : 2);
                    s += w * Turunan1(awal + i * h).GetLength();
                }
                return Math.Abs(s * h / 3);
            }
        }
        /// <summary>
        /// Returns the exact Length in this stub. Revit's ApproximateLength is only a quick
        /// estimate that may differ from Length, so code that passes here can still see different
        /// values in Revit.
        /// </summary>
        public double ApproximateLength { get { return Length; } }

        /// <summary>Titik-titik polilinie yang mendekati kurva (ujung ikut).</summary>
        public virtual IList<XYZ> Tessellate()
        {
            PastikanTerbatas();
            int n = JumlahRuas();
            List<XYZ> r = new List<XYZ>();
            for (int i = 0; i <= n; i++) r.Add(Titik(awal + (akhir - awal) * i / n));
            return r;
        }
        /// <summary>
        /// Tessellate here takes a fixed count of segments, evenly spaced in parameter: 48 by
        /// default, 1 for lines, one per 5 degrees for arcs (at least 4), and 12 per span for
        /// splines. Revit picks its points to stay within a tolerance, so point counts and
        /// positions will differ from Revit's.
        /// </summary>
        internal virtual int JumlahRuas() { return 48; }

        /// <summary>Titik terdekat pada kurva: cari kasar pada sampel lalu perhalus (Newton).</summary>
        public virtual IntersectionResult Project(XYZ point)
        {
            double a = terbatas ? awal : -1e6, b = terbatas ? akhir : 1e6;
            int n = 200;
            double best = a, dmin = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double t = a + (b - a) * i / n, d = Titik(t).DistanceTo(point);
                if (d < dmin) { dmin = d; best = t; }
            }
            double t0 = best;
            for (int it = 0; it < 30; it++)
            {
                XYZ d = Titik(t0) - point, d1 = Turunan1(t0), d2 = Turunan2(t0);
                double f = d.DotProduct(d1), fp = d1.DotProduct(d1) + d.DotProduct(d2);
                if (Math.Abs(fp) < 1e-300) break;
                double t1 = Math.Max(a, Math.Min(b, t0 - f / fp));
                if (Math.Abs(t1 - t0) < 1e-12) { t0 = t1; break; }
                t0 = t1;
            }
            if (Titik(t0).DistanceTo(point) > dmin) t0 = best;
            return Hasil(t0, point);
        }

        internal IntersectionResult Hasil(double t, XYZ dari)
        {
            XYZ p = Titik(t);
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = dari == null ? 0 : p.DistanceTo(dari) };
        }

        public double Distance(XYZ point) { return Project(point).Distance; }

        public Curve CreateTransformed(Transform t) { return Ubah(t); }
        public Curve Clone() { return Salin(); }

        public Curve CreateReversed()
        {
            PastikanTerbatas();
            return Balik();
        }
        internal abstract Curve Balik();

        public SetComparisonResult Intersect(Curve curve)
        {
            IntersectionResultArray r;
            return Intersect(curve, out r);
        }

        /// <summary>
        /// Perpotongan dua kurva. Dua garis dihitung tertutup (termasuk tumpang-tindih segaris);
        /// pasangan lain lewat polilinie halus lalu titiknya diperhalus ke kedua kurva.
        /// </summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = new IntersectionResultArray();
            const double tol = 1e-6;
            Line la = this as Line, lb = curve as Line;
            if (la != null && lb != null) return Line.Potong(la, lb, results);
            if (SamaBentuk(curve)) return SetComparisonResult.Equal;
            List<XYZ> pa = Poli(curve), pb = curve.Poli(this);
            List<XYZ> temu = new List<XYZ>();
            for (int i = 0; i + 1 < pa.Count; i++)
                for (int j = 0; j + 1 < pb.Count; j++)
                {
                    XYZ q;
                    if (!Line.RuasTemu(pa[i], pa[i + 1], pb[j], pb[j + 1], 1e-3, out q)) continue;
                    // perhalus: bergantian proyeksi ke kedua kurva
                    for (int k = 0; k < 20; k++) q = (Project(q).XYZPoint + curve.Project(q).XYZPoint) / 2;
                    if (Project(q).Distance > tol || curve.Project(q).Distance > tol) continue;
                    if (temu.Any(x => x.DistanceTo(q) < 1e-5)) continue;
                    temu.Add(q);
                }
            foreach (XYZ q in temu)
            {
                IntersectionResult ir = Project(q);
                ir.Distance = 0;
                results.Append(ir);
            }
            return temu.Count == 0 ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
        }

        internal virtual bool SamaBentuk(Curve c) { return false; }

        /// <summary>Polilinie untuk perpotongan; garis tak terbatas dipotong seluas kurva lawannya.</summary>
        internal virtual List<XYZ> Poli(Curve lawan) { return Tessellate().ToList(); }
    }

    /// <summary>Garis: Origin + t * Direction (Direction satuan; t = jarak).</summary>
    [Serializable]
    public partial class Line : Curve
    {
        XYZ origin, arah;

        Line(XYZ o, XYZ d) { origin = o; arah = d; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double l = endpoint1.DistanceTo(endpoint2);
            // The cutoff here is 1/256/12*0.5, about 0.00016 feet. That is well below Revit's
            // Application.ShortCurveTolerance of roughly 0.0026 feet, so lines this stub accepts
            // can still be rejected by Revit.
            if (l < 1.0 / 256 / 12 * 0.5) throw new ArgumentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            Line g = new Line(endpoint1, (endpoint2 - endpoint1) / l);
            g.awal = 0; g.akhir = l;
            return g;
        }

        /// <summary>Ruas tanpa batas toleransi Revit (tepi hasil hitungan dalam, mis. batas boolean).</summary>
        internal static Line Ruas(XYZ a, XYZ b)
        {
            double l = a.DistanceTo(b);
            Line g = new Line(a, (b - a) / l);
            g.awal = 0; g.akhir = l;
            return g;
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.IsZeroLength()) throw new ArgumentException("Arah garis nol.");
            Line g = new Line(origin, direction.Normalize());
            g.terbatas = false;
            return g;
        }

        public XYZ Origin { get { return terbatas ? Titik(awal) : origin; } }
        public XYZ Direction { get { return arah; } }

        internal override XYZ Titik(double t) { return origin + arah * t; }
        internal override XYZ Turunan1(double t) { return arah; }
        internal override XYZ Turunan2(double t) { return XYZ.Zero; }
        internal override int JumlahRuas() { return 1; }
        public override double Length { get { return terbatas ? akhir - awal : double.PositiveInfinity; } }

        internal override Curve Salin()
        {
            Line g = new Line(origin, arah);
            g.awal = awal; g.akhir = akhir; g.terbatas = terbatas;
            return g;
        }

        internal override Curve Ubah(Transform t)
        {
            XYZ d = t.OfVector(arah);
            double s = d.GetLength();
            Line g = new Line(t.OfPoint(origin), d / s);
            g.awal = awal * s; g.akhir = akhir * s; g.terbatas = terbatas;
            return g;
        }

        internal override Curve Balik() { return CreateBound(GetEndPoint(1), GetEndPoint(0)); }

        public override IntersectionResult Project(XYZ point)
        {
            double t = (point - origin).DotProduct(arah);
            if (terbatas) t = Math.Max(awal, Math.Min(akhir, t));
            return Hasil(t, point);
        }

        internal override List<XYZ> Poli(Curve lawan)
        {
            if (terbatas) return Tessellate().ToList();
            // rentang garis tak terbatas: proyeksi kotak kurva lawan ke garis, diberi kelonggaran
            List<XYZ> p = lawan.Poli(this);
            double a = p.Min(q => (q - origin).DotProduct(arah)), b = p.Max(q => (q - origin).DotProduct(arah));
            double r = p.Max(q => q.DistanceTo(p[0])) + 1;
            return new List<XYZ> { Titik(a - r), Titik(b + r) };
        }

        /// <summary>Titik temu dua ruas 3D (jarak terdekat di bawah tol).</summary>
        internal static bool RuasTemu(XYZ a0, XYZ a1, XYZ b0, XYZ b1, double tol, out XYZ q)
        {
            q = null;
            XYZ u = a1 - a0, v = b1 - b0, w = a0 - b0;
            double a = u.DotProduct(u), b = u.DotProduct(v), c = v.DotProduct(v), d = u.DotProduct(w), e = v.DotProduct(w);
            double den = a * c - b * b, s, t;
            if (den < 1e-14 * a * c) { s = 0; t = c > 0 ? e / c : 0; }
            else { s = (b * e - c * d) / den; t = (a * e - b * d) / den; }
            s = Math.Max(0, Math.Min(1, s));
            t = c > 0 ? Math.Max(0, Math.Min(1, (b * s + e) / c)) : 0;
            s = a > 0 ? Math.Max(0, Math.Min(1, (b * t - d) / a)) : 0;
            XYZ pa = a0 + u * s, pb = b0 + v * t;
            if (pa.DistanceTo(pb) > tol) return false;
            q = (pa + pb) / 2;
            return true;
        }

        /// <summary>Perpotongan dua garis; segaris berarti Equal/Subset/Superset/Overlap.</summary>
        internal static SetComparisonResult Potong(Line a, Line b, IntersectionResultArray hasil)
        {
            const double tol = 1e-9;
            XYZ n = a.arah.CrossProduct(b.arah);
            if (n.GetLength() < 1e-9)
            {
                // sejajar: segaris bila jarak titik asal b ke garis a nol
                if (CreateUnbound(a.origin, a.arah).Project(b.origin).Distance > 1e-6) return SetComparisonResult.Disjoint;
                if (!a.terbatas || !b.terbatas)
                {
                    if (!a.terbatas && !b.terbatas) return SetComparisonResult.Equal;
                    return a.terbatas ? SetComparisonResult.Subset : SetComparisonResult.Superset;
                }
                double a0 = a.awal, a1 = a.akhir;
                double b0 = (b.GetEndPoint(0) - a.origin).DotProduct(a.arah), b1 = (b.GetEndPoint(1) - a.origin).DotProduct(a.arah);
                if (b0 > b1) { double x = b0; b0 = b1; b1 = x; }
                double lo = Math.Max(a0, b0), hi = Math.Min(a1, b1);
                if (hi < lo - 1e-6) return SetComparisonResult.Disjoint;
                if (hi - lo < 1e-6)
                {
                    hasil.Append(a.Hasil(lo, null));
                    return SetComparisonResult.Overlap;
                }
                if (Math.Abs(a0 - b0) < 1e-6 && Math.Abs(a1 - b1) < 1e-6) return SetComparisonResult.Equal;
                if (a0 >= b0 - 1e-6 && a1 <= b1 + 1e-6) return SetComparisonResult.Subset;
                if (b0 >= a0 - 1e-6 && b1 <= a1 + 1e-6) return SetComparisonResult.Superset;
                return SetComparisonResult.Overlap;
            }
            // garis bersilang: titik terdekat kedua garis
            XYZ w = a.origin - b.origin;
            double bb = a.arah.DotProduct(b.arah), d = a.arah.DotProduct(w), e = b.arah.DotProduct(w);
            double den = 1 - bb * bb;
            double s = (bb * e - d) / den, t = (e - bb * d) / den;
            XYZ pa = a.Titik(s), pb = b.Titik(t);
            if (pa.DistanceTo(pb) > 1e-6) return SetComparisonResult.Disjoint;
            if (a.terbatas && (s < a.awal - tol - 1e-9 || s > a.akhir + 1e-9)) return SetComparisonResult.Disjoint;
            if (b.terbatas && (t < b.awal - 1e-9 || t > b.akhir + 1e-9)) return SetComparisonResult.Disjoint;
            hasil.Append(a.Hasil(s, null));
            return SetComparisonResult.Overlap;
        }

        internal override bool SamaBentuk(Curve c) { return false; }
    }

    /// <summary>Busur lingkaran: Center + Radius (cos t XDirection + sin t YDirection), t sudut radian.</summary>
    [Serializable]
    public partial class Arc : Curve
    {
        XYZ pusat, xd, yd;
        double jari;

        Arc(XYZ c, double r, XYZ x, XYZ y, double a0, double a1)
        {
            pusat = c; jari = r; xd = x; yd = y; awal = a0; akhir = a1;
        }

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0) throw new ArgumentException("Jari-jari harus positif.");
            if (endAngle <= startAngle) throw new ArgumentException("Sudut akhir harus lebih besar dari sudut awal.");
            // The axes are normalized here, so nonzero axes of any length are accepted. Revit's
            // Arc.Create instead throws ArgumentException when xAxis or yAxis is not unit length.
            XYZ x = xAxis.Normalize(), y = yAxis.Normalize();
            if (Math.Abs(x.DotProduct(y)) > 1e-9) throw new ArgumentException("xAxis dan yAxis harus tegak lurus.");
            return new Arc(center, radius, x, y, startAngle, endAngle);
        }

        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
        {
            return Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);
        }

        /// <summary>Busur lewat tiga titik: ujung awal, ujung akhir, titik di tengah busur.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = pointOnArc - end0, b = end1 - pointOnArc;
            XYZ n = a.CrossProduct(b);
            if (n.GetLength() < 1e-12) throw new ArgumentException("Tiga titik busur segaris.");
            n = n.Normalize();
            // pusat lingkaran luar segitiga (end0, pointOnArc, end1)
            XYZ u = pointOnArc - end0, v = end1 - end0;
            XYZ uxv = u.CrossProduct(v);
            XYZ c = end0 + (v * u.DotProduct(u) - u * v.DotProduct(v)).CrossProduct(uxv) / (2 * uxv.DotProduct(uxv));
            double r = c.DistanceTo(end0);
            XYZ x = (end0 - c).Normalize(), y = n.CrossProduct(x);
            double a1 = Math.Atan2((end1 - c).DotProduct(y), (end1 - c).DotProduct(x));
            if (a1 <= 0) a1 += 2 * Math.PI;
            return new Arc(c, r, x, y, 0, a1);
        }

        public XYZ Center { get { return pusat; } }
        public double Radius { get { return jari; } }
        public XYZ XDirection { get { return xd; } }
        public XYZ YDirection { get { return yd; } }
        public XYZ Normal { get { return xd.CrossProduct(yd); } }
        public override bool IsCyclic { get { return true; } }
        public override double Period { get { return 2 * Math.PI; } }

        internal override XYZ Titik(double t) { return pusat + (xd * Math.Cos(t) + yd * Math.Sin(t)) * jari; }
        internal override XYZ Turunan1(double t) { return (xd * -Math.Sin(t) + yd * Math.Cos(t)) * jari; }
        internal override XYZ Turunan2(double t) { return (xd * Math.Cos(t) + yd * Math.Sin(t)) * -jari; }
        public override double Length { get { return terbatas ? jari * (akhir - awal) : 2 * Math.PI * jari; } }

        /// <summary>Ruas per sudut: paling besar 5 derajat, sekurangnya 4 ruas.</summary>
        internal override int JumlahRuas() { return Math.Max(4, (int)Math.Ceiling((akhir - awal) / (Math.PI / 36))); }

        internal override List<XYZ> Poli(Curve lawan)
        {
            if (terbatas) return Tessellate().ToList();
            List<XYZ> r = new List<XYZ>();
            for (int i = 0; i <= 72; i++) r.Add(Titik(2 * Math.PI * i / 72));
            return r;
        }

        internal override Curve Salin() { Arc a = new Arc(pusat, jari, xd, yd, awal, akhir); a.terbatas = terbatas; return a; }

        internal override Curve Ubah(Transform t)
        {
            XYZ x = t.OfVector(xd), y = t.OfVector(yd);
            double s = x.GetLength();
            Arc a = new Arc(t.OfPoint(pusat), jari * s, x / s, y / s, awal, akhir);
            a.terbatas = terbatas;
            return a;
        }

        internal override Curve Balik()
        {
            // arah putar dibalik: sumbu y dibalik, sudut dicerminkan
            return new Arc(pusat, jari, xd, -yd, -akhir, -awal);
        }

        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = point - pusat;
            double t = Math.Atan2(d.DotProduct(yd), d.DotProduct(xd));
            if (!terbatas) return Hasil(t < 0 ? t + 2 * Math.PI : t, point);
            // sudut dibawa ke rentang [awal, awal + 2PI)
            while (t < awal) t += 2 * Math.PI;
            while (t >= awal + 2 * Math.PI) t -= 2 * Math.PI;
            if (t > akhir)
                t = Titik(awal).DistanceTo(point) <= Titik(akhir).DistanceTo(point) ? awal : akhir;
            return Hasil(t, point);
        }

        internal override bool SamaBentuk(Curve c)
        {
            Arc a = c as Arc;
            return a != null && a.terbatas == terbatas && a.pusat.IsAlmostEqualTo(pusat, 1e-6) && Math.Abs(a.jari - jari) < 1e-6
                && (!terbatas || (a.GetEndPoint(0).IsAlmostEqualTo(GetEndPoint(0), 1e-6) && a.GetEndPoint(1).IsAlmostEqualTo(GetEndPoint(1), 1e-6)));
        }
    }

    [Serializable]
    public partial class HermiteSplineTangents : IDisposable
    {
        public XYZ StartTangent { get; set; }
        public XYZ EndTangent { get; set; }
        /// <summary>
        /// Does nothing, and the object stays usable afterwards. A disposed Revit API object
        /// becomes invalid.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// Spline Hermite kubik lewat titik kontrol; parameter = panjang tali busur kumulatif.
    /// Garis singgung bagian dalam = beda tengah (Catmull-Rom), ujung = beda satu sisi atau yang diberikan.
    /// </summary>
    [Serializable]
    public partial class HermiteSpline : Curve
    {
        List<XYZ> titik, singgung;
        List<double> par;
        bool periodik;

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
        {
            return Create(controlPoints, periodic, null);
        }

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic, HermiteSplineTangents tangents)
        {
            if (controlPoints == null || controlPoints.Count < 2) throw new ArgumentException("HermiteSpline butuh minimal 2 titik.");
            HermiteSpline h = new HermiteSpline();
            h.periodik = periodic;
            h.titik = controlPoints.ToList();
            if (periodic) h.titik.Add(controlPoints[0]);
            int n = h.titik.Count;
            h.par = new List<double> { 0 };
            for (int i = 1; i < n; i++)
            {
                double l = h.titik[i].DistanceTo(h.titik[i - 1]);
                if (l < 1e-9) throw new ArgumentException("Titik kontrol HermiteSpline berimpit.");
                h.par.Add(h.par[i - 1] + l);
            }
            h.singgung = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                XYZ tg;
                if (i > 0 && i < n - 1) tg = (h.titik[i + 1] - h.titik[i - 1]) / (h.par[i + 1] - h.par[i - 1]);
                else if (periodic) tg = (h.titik[1] - h.titik[n - 2]) / (h.par[1] + h.par[n - 1] - h.par[n - 2]);
                else if (i == 0) tg = (h.titik[1] - h.titik[0]) / h.par[1];
                else tg = (h.titik[n - 1] - h.titik[n - 2]) / (h.par[n - 1] - h.par[n - 2]);
                h.singgung.Add(tg);
            }
            if (tangents != null && tangents.StartTangent != null) h.singgung[0] = tangents.StartTangent.Normalize();
            if (tangents != null && tangents.EndTangent != null) h.singgung[n - 1] = tangents.EndTangent.Normalize();
            h.awal = 0; h.akhir = h.par[n - 1];
            return h;
        }

        int Ruas(double t)
        {
            int i = 0;
            while (i < par.Count - 2 && t > par[i + 1]) i++;
            return i;
        }

        internal override XYZ Titik(double t)
        {
            int i = Ruas(t);
            double h = par[i + 1] - par[i], s = (t - par[i]) / h;
            double h00 = 2 * s * s * s - 3 * s * s + 1, h10 = s * s * s - 2 * s * s + s, h01 = -2 * s * s * s + 3 * s * s, h11 = s * s * s - s * s;
            return titik[i] * h00 + singgung[i] * (h10 * h) + titik[i + 1] * h01 + singgung[i + 1] * (h11 * h);
        }

        internal override XYZ Turunan1(double t)
        {
            int i = Ruas(t);
            double h = par[i + 1] - par[i], s = (t - par[i]) / h;
            double d00 = 6 * s * s - 6 * s, d10 = 3 * s * s - 4 * s + 1, d01 = -6 * s * s + 6 * s, d11 = 3 * s * s - 2 * s;
            return (titik[i] * d00 + titik[i + 1] * d01) / h + singgung[i] * d10 + singgung[i + 1] * d11;
        }

        internal override int JumlahRuas() { return 12 * (titik.Count - 1); }

        internal override Curve Salin() { return Ubah(Transform.Identity); }

        internal override Curve Ubah(Transform t)
        {
            HermiteSpline h = new HermiteSpline();
            h.periodik = periodik;
            double s = t.OfVector(XYZ.BasisX).GetLength();
            h.titik = titik.Select(t.OfPoint).ToList();
            h.singgung = singgung.Select(t.OfVector).Select(v => v / s).ToList();
            h.par = par.Select(p => p * s).ToList();
            h.awal = awal * s; h.akhir = akhir * s; h.terbatas = terbatas;
            return h;
        }

        internal override Curve Balik()
        {
            HermiteSpline h = new HermiteSpline();
            h.periodik = periodik;
            double L = par[par.Count - 1];
            h.titik = Enumerable.Reverse(titik).ToList();
            h.singgung = Enumerable.Reverse(singgung).Select(v => -v).ToList();
            h.par = Enumerable.Reverse(par).Select(p => L - p).ToList();
            h.awal = L - akhir; h.akhir = L - awal;
            return h;
        }
    }
}
