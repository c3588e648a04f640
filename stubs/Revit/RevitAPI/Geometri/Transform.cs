// Stand-in for Autodesk Revit's API (RevitAPI.dll): Transform, BoundingBoxXYZ/UV, Outline, Plane.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Transformasi afin: p' = Origin + x*BasisX + y*BasisY + z*BasisZ.</summary>
    [Serializable]
    public partial class Transform : APIObject
    {
        XYZ origin = XYZ.Zero, bx = XYZ.BasisX, by = XYZ.BasisY, bz = XYZ.BasisZ;

        public Transform(Transform sumber)
        {
            origin = sumber.origin; bx = sumber.bx; by = sumber.by; bz = sumber.bz;
        }
        internal Transform(XYZ o, XYZ x, XYZ y, XYZ z) { origin = o; bx = x; by = y; bz = z; }

        public static Transform Identity { get { return new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ); } }

        public XYZ Origin { get { return origin; } set { origin = value; } }
        public XYZ BasisX { get { return bx; } set { bx = value; } }
        public XYZ BasisY { get { return by; } set { by = value; } }
        public XYZ BasisZ { get { return bz; } set { bz = value; } }
        /// <summary>
        /// Any index other than 0 or 1 yields BasisZ here, whereas Revit rejects an index outside 0
        /// to 2 with an out-of-range exception.
        /// </summary>
        public XYZ get_Basis(int i) { return i == 0 ? bx : i == 1 ? by : bz; }
        public void set_Basis(int i, XYZ v) { if (i == 0) bx = v; else if (i == 1) by = v; else bz = v; }

        public static Transform CreateTranslation(XYZ v) { return new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ); }

        /// <summary>Rotasi (tangan kanan) mengelilingi sumbu lewat titik asal.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) { return CreateRotationAtPoint(axis, angle, XYZ.Zero); }

        /// <summary>
        /// A zero-length axis raises System.ArgumentException here, not one of the
        /// Autodesk.Revit.Exceptions types that Revit's API throws.
        /// </summary>
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            if (k.IsZeroLength()) throw new ArgumentException("Sumbu rotasi nol.");
            Func<XYZ, XYZ> putar = v => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            Transform t = new Transform(XYZ.Zero, putar(XYZ.BasisX), putar(XYZ.BasisY), putar(XYZ.BasisZ));
            t.origin = point - t.OfVector(point);
            return t;
        }

        public XYZ OfPoint(XYZ p) { return origin + OfVector(p); }
        public XYZ OfVector(XYZ v) { return bx * v.X + by * v.Y + bz * v.Z; }

        public double Determinant { get { return bx.DotProduct(by.CrossProduct(bz)); } }
        public double Scale { get { return Math.Pow(Math.Abs(Determinant), 1.0 / 3.0); } }

        public bool IsIdentity { get { return IsAlmostEqualTo(Identity); } }
        public bool IsConformal
        {
            get
            {
                double s = bx.GetLength();
                return Math.Abs(by.GetLength() - s) < 1e-9 && Math.Abs(bz.GetLength() - s) < 1e-9
                    && Math.Abs(bx.DotProduct(by)) < 1e-9 && Math.Abs(by.DotProduct(bz)) < 1e-9 && Math.Abs(bx.DotProduct(bz)) < 1e-9;
            }
        }

        public bool AlmostEqual(Transform t) { return IsAlmostEqualTo(t); }
        public bool IsAlmostEqualTo(Transform t)
        {
            return origin.IsAlmostEqualTo(t.origin) && bx.IsAlmostEqualTo(t.bx) && by.IsAlmostEqualTo(t.by) && bz.IsAlmostEqualTo(t.bz);
        }

        /// <summary>Kebalikan matriks 3x3 (aturan Cramer) dan titik asalnya.</summary>
        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("Transform tidak bisa dibalik.");
                // Baris matriks kebalikan = hasil silang kolom dibagi determinan.
                XYZ r0 = by.CrossProduct(bz) / det, r1 = bz.CrossProduct(bx) / det, r2 = bx.CrossProduct(by) / det;
                XYZ nx = new XYZ(r0.X, r1.X, r2.X), ny = new XYZ(r0.Y, r1.Y, r2.Y), nz = new XYZ(r0.Z, r1.Z, r2.Z);
                Transform t = new Transform(XYZ.Zero, nx, ny, nz);
                t.origin = -t.OfVector(origin);
                return t;
            }
        }

        /// <summary>this * right: terapkan right dulu, lalu this.</summary>
        public Transform Multiply(Transform right)
        {
            return new Transform(OfPoint(right.origin), OfVector(right.bx), OfVector(right.by), OfVector(right.bz));
        }
        public static Transform operator *(Transform a, Transform b) { return a.Multiply(b); }

        public Transform ScaleBasis(double k) { return new Transform(origin, bx * k, by * k, bz * k); }
        public Transform ScaleBasisAndOrigin(double k) { return new Transform(origin * k, bx * k, by * k, bz * k); }

        public override string ToString() { return "Transform(" + origin + ", " + bx + ", " + by + ", " + bz + ")"; }
    }

    /// <summary>Kotak batas dalam koordinat lokal Transform-nya.</summary>
    [Serializable]
    public partial class BoundingBoxXYZ : APIObject
    {
        public BoundingBoxXYZ() { Min = XYZ.Zero; Max = XYZ.Zero; Transform = Transform.Identity; Enabled = true; }

        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        Transform transform;
        public Transform Transform { get { return new Transform(transform); } set { transform = new Transform(value); } }
        public bool Enabled { get; set; }

        internal static BoundingBoxXYZ Dari(IEnumerable<XYZ> titik)
        {
            double[] p = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            bool ada = false;
            foreach (XYZ q in titik)
            {
                ada = true;
                for (int i = 0; i < 3; i++) { p[i] = Math.Min(p[i], q[i]); p[i + 3] = Math.Max(p[i + 3], q[i]); }
            }
            if (!ada) return null;
            BoundingBoxXYZ b = new BoundingBoxXYZ();
            b.Min = new XYZ(p[0], p[1], p[2]); b.Max = new XYZ(p[3], p[4], p[5]);
            return b;
        }

        /// <summary>Delapan sudut kotak dalam koordinat model (lewat Transform).</summary>
        internal IEnumerable<XYZ> Sudut()
        {
            for (int k = 0; k < 8; k++)
                yield return transform.OfPoint(new XYZ((k & 1) == 0 ? Min.X : Max.X, (k & 2) == 0 ? Min.Y : Max.Y, (k & 4) == 0 ? Min.Z : Max.Z));
        }
    }

    [Serializable]
    public partial class BoundingBoxUV : APIObject
    {
        public BoundingBoxUV() { Min = UV.Zero; Max = UV.Zero; }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    /// <summary>Kotak sejajar sumbu model (untuk filter dan pencarian).</summary>
    [Serializable]
    public partial class Outline : APIObject
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public Outline(Outline o) { MinimumPoint = o.MinimumPoint; MaximumPoint = o.MaximumPoint; }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty
        {
            get { return MaximumPoint.X < MinimumPoint.X || MaximumPoint.Y < MinimumPoint.Y || MaximumPoint.Z < MinimumPoint.Z; }
        }
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
        public bool Contains(XYZ p, double tol)
        {
            for (int i = 0; i < 3; i++)
                if (p[i] < MinimumPoint[i] - tol || p[i] > MaximumPoint[i] + tol) return false;
            return true;
        }
        public bool Intersects(Outline o, double tol)
        {
            for (int i = 0; i < 3; i++)
                if (o.MaximumPoint[i] < MinimumPoint[i] - tol || o.MinimumPoint[i] > MaximumPoint[i] + tol) return false;
            return true;
        }
    }

    /// <summary>Bidang: titik asal, normal, dan dua sumbu di bidang (XVec, YVec).</summary>
    [Serializable]
    public partial class Plane : Surface
    {
        XYZ origin, normal, xv, yv;

        Plane(XYZ o, XYZ x, XYZ y, XYZ n) { origin = o; xv = x; yv = y; normal = n; }

        public XYZ Origin { get { return origin; } }
        public XYZ Normal { get { return normal; } }
        public XYZ XVec { get { return xv; } }
        public XYZ YVec { get { return yv; } }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            if (n.IsZeroLength()) throw new ArgumentException("Normal bidang nol.");
            XYZ x = SumbuTegakLurus(n);
            return new Plane(origin, x, n.CrossProduct(x), n);
        }

        /// <summary>
        /// The two bases are only normalized here, with no check; Revit rejects bases that are not
        /// unit length or not perpendicular, while this stub builds a plane from any pair and takes
        /// the normal from their cross product.
        /// </summary>
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            XYZ x = basisX.Normalize(), y = basisY.Normalize();
            return new Plane(origin, x, y, x.CrossProduct(y).Normalize());
        }

        /// <summary>Sumbu X baku untuk sebuah normal (aturan sumbu arbitrer ala DXF).</summary>
        internal static XYZ SumbuTegakLurus(XYZ n)
        {
            XYZ x = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? XYZ.BasisY.CrossProduct(n) : XYZ.BasisZ.CrossProduct(n);
            return x.Normalize();
        }

        /// <summary>Proyeksi titik ke bidang: koordinat UV dan jarak bertanda.</summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - origin;
            uv = new UV(d.DotProduct(xv), d.DotProduct(yv));
            distance = d.DotProduct(normal);
        }

        internal double Jarak(XYZ p) { return (p - origin).DotProduct(normal); }
        internal XYZ Titik(UV uv) { return origin + xv * uv.U + yv * uv.V; }
    }

    /// <summary>Permukaan geometris (dasar Plane).</summary>
    [Serializable]
    public abstract partial class Surface : APIObject
    {
    }

    /// <summary>Dasar objek API yang bukan elemen.</summary>
    [Serializable]
    public partial class APIObject : IDisposable
    {
        /// <summary>
        /// Always reports false in this stub, whereas Revit reports true for API objects it does
        /// not allow to be modified.
        /// </summary>
        public bool IsReadOnly { get { return false; } }
        /// <summary>
        /// Empty in this stub, while in Revit Dispose releases the native object behind the managed
        /// wrapper.
        /// </summary>
        public void Dispose() { }
    }
}
