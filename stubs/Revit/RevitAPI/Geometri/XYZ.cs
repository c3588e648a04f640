// Stand-in for Autodesk Revit's API (RevitAPI.dll): vektor dan titik XYZ / UV, matematika nyata.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Titik atau vektor 3D (kaki). Tak berubah setelah dibuat, seperti di Revit.</summary>
    [Serializable]
    public partial class XYZ
    {
        readonly double x, y, z;

        public XYZ() { }
        public XYZ(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }
        public double this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } }

        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }
        public static XYZ BasisX { get { return new XYZ(1, 0, 0); } }
        public static XYZ BasisY { get { return new XYZ(0, 1, 0); } }
        public static XYZ BasisZ { get { return new XYZ(0, 0, 1); } }

        public XYZ Add(XYZ s) { return new XYZ(x + s.x, y + s.y, z + s.z); }
        public XYZ Subtract(XYZ s) { return new XYZ(x - s.x, y - s.y, z - s.z); }
        public XYZ Multiply(double k) { return new XYZ(x * k, y * k, z * k); }
        public XYZ Divide(double k)
        {
            if (Math.Abs(k) < 1e-300) throw new ArgumentException("Pembagi nol.");
            return new XYZ(x / k, y / k, z / k);
        }
        public XYZ Negate() { return new XYZ(-x, -y, -z); }
        public double DotProduct(XYZ s) { return x * s.x + y * s.y + z * s.z; }
        public XYZ CrossProduct(XYZ s) { return new XYZ(y * s.z - z * s.y, z * s.x - x * s.z, x * s.y - y * s.x); }
        public double GetLength() { return Math.Sqrt(x * x + y * y + z * z); }
        public double DistanceTo(XYZ s) { return Subtract(s).GetLength(); }
        public bool IsZeroLength() { return GetLength() < 1e-9; }

        /// <summary>Vektor satuan; vektor nol tetap nol (seperti Revit).</summary>
        public XYZ Normalize()
        {
            double l = GetLength();
            return l < 1e-300 ? new XYZ(0, 0, 0) : new XYZ(x / l, y / l, z / l);
        }

        public bool IsAlmostEqualTo(XYZ s) { return IsAlmostEqualTo(s, 1e-9); }
        public bool IsAlmostEqualTo(XYZ s, double tol)
        {
            return s != null && Math.Abs(x - s.x) <= tol && Math.Abs(y - s.y) <= tol && Math.Abs(z - s.z) <= tol;
        }

        /// <summary>Sudut 0..PI di antara dua vektor.</summary>
        public double AngleTo(XYZ s)
        {
            double a = GetLength() * s.GetLength();
            if (a < 1e-300) return 0;
            return Math.Atan2(CrossProduct(s).GetLength(), DotProduct(s));
        }

        /// <summary>Sudut 0..2PI dari vektor ini ke s, diukur berlawanan jarum jam terhadap normal.</summary>
        public double AngleOnPlaneTo(XYZ s, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = Subtract(n.Multiply(DotProduct(n))), b = s.Subtract(n.Multiply(s.DotProduct(n)));
            double t = Math.Atan2(n.DotProduct(a.CrossProduct(b)), a.DotProduct(b));
            return t < 0 ? t + 2 * Math.PI : t;
        }

        public static XYZ operator +(XYZ a, XYZ b) { return a.Add(b); }
        public static XYZ operator -(XYZ a, XYZ b) { return a.Subtract(b); }
        public static XYZ operator -(XYZ a) { return a.Negate(); }
        public static XYZ operator *(XYZ a, double k) { return a.Multiply(k); }
        public static XYZ operator *(double k, XYZ a) { return a.Multiply(k); }
        public static XYZ operator /(XYZ a, double k) { return a.Divide(k); }

        public override string ToString()
        {
            return "(" + x.ToString("0.000000000", System.Globalization.CultureInfo.InvariantCulture) + ", "
                + y.ToString("0.000000000", System.Globalization.CultureInfo.InvariantCulture) + ", "
                + z.ToString("0.000000000", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>Titik atau vektor 2D (koordinat bidang).</summary>
    [Serializable]
    public partial class UV
    {
        readonly double u, v;

        public UV() { }
        public UV(double u, double v) { this.u = u; this.v = v; }

        public double U { get { return u; } }
        public double V { get { return v; } }
        public double this[int i] { get { return i == 0 ? u : v; } }
        public static UV Zero { get { return new UV(0, 0); } }
        public static UV BasisU { get { return new UV(1, 0); } }
        public static UV BasisV { get { return new UV(0, 1); } }

        public UV Add(UV s) { return new UV(u + s.u, v + s.v); }
        public UV Subtract(UV s) { return new UV(u - s.u, v - s.v); }
        public UV Multiply(double k) { return new UV(u * k, v * k); }
        public UV Divide(double k) { return new UV(u / k, v / k); }
        public UV Negate() { return new UV(-u, -v); }
        public double DotProduct(UV s) { return u * s.u + v * s.v; }
        public double CrossProduct(UV s) { return u * s.v - v * s.u; }
        public double GetLength() { return Math.Sqrt(u * u + v * v); }
        public double DistanceTo(UV s) { return Subtract(s).GetLength(); }
        public bool IsZeroLength() { return GetLength() < 1e-9; }
        public UV Normalize() { double l = GetLength(); return l < 1e-300 ? new UV(0, 0) : new UV(u / l, v / l); }
        public bool IsAlmostEqualTo(UV s) { return IsAlmostEqualTo(s, 1e-9); }
        public bool IsAlmostEqualTo(UV s, double tol) { return s != null && Math.Abs(u - s.u) <= tol && Math.Abs(v - s.v) <= tol; }
        public double AngleTo(UV s)
        {
            double t = Math.Atan2(CrossProduct(s), DotProduct(s));
            return t < 0 ? t + 2 * Math.PI : t;
        }

        public static UV operator +(UV a, UV b) { return a.Add(b); }
        public static UV operator -(UV a, UV b) { return a.Subtract(b); }
        public static UV operator -(UV a) { return a.Negate(); }
        public static UV operator *(UV a, double k) { return a.Multiply(k); }
        public static UV operator *(double k, UV a) { return a.Multiply(k); }
        public static UV operator /(UV a, double k) { return a.Divide(k); }

        public override string ToString()
        {
            return "(" + u.ToString("0.000000000", System.Globalization.CultureInfo.InvariantCulture) + ", "
                + v.ToString("0.000000000", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }
}
