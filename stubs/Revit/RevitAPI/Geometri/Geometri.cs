// Stand-in for Autodesk Revit's API (RevitAPI.dll): GeometryObject, GeometryElement, GeometryInstance, Options, Reference, CurveLoop, larik kurva.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum Visibility { Visible = 0, Invisible = 1, InvisibleBecauseOfCut = 2 }

    /// <summary>
    /// Dasar objek geometri. Turunan mengisi GeoTitik (titik-titik yang membatasi objek, untuk
    /// kotak batas) dan GeoUbah (salinan yang ditransformasi).
    /// </summary>
    [Serializable]
    public abstract partial class GeometryObject : APIObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Fixed to Visible in this stub, and IsElementGeometry below is fixed to true. In Revit
        /// both reflect the actual object, so invisible or non-element geometry can't be told apart
        /// here.
        /// </summary>
        public Visibility Visibility { get { return Visibility.Visible; } }
        public bool IsElementGeometry { get { return true; } }
        public int Id { get; internal set; } = -1;

        internal abstract IEnumerable<XYZ> GeoTitik();
        internal abstract GeometryObject GeoUbah(Transform t);
    }

    public partial class Curve
    {
        internal override IEnumerable<XYZ> GeoTitik() { return terbatas ? Tessellate() : Enumerable.Empty<XYZ>(); }
        internal override GeometryObject GeoUbah(Transform t) { return Ubah(t); }
        public void SetGraphicsStyleId(ElementId id) { GraphicsStyleId = id; }
    }

    /// <summary>Kumpulan objek geometri sebuah elemen (hasil Element.get_Geometry).</summary>
    [Serializable]
    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> isi;

        /// <summary>Kontrak internal: elemen memberi objek geometrinya di sini.</summary>
        internal GeometryElement(IEnumerable<GeometryObject> items) { isi = items == null ? new List<GeometryObject>() : items.Where(o => o != null).ToList(); }

        /// <summary>Kotak batas sejajar sumbu atas semua objek; null bila tak ada titik.</summary>
        internal static BoundingBoxXYZ Kotak(IEnumerable<GeometryObject> items)
        {
            if (items == null) return null;
            return BoundingBoxXYZ.Dari(items.Where(o => o != null).SelectMany(o => o.GeoTitik()));
        }

        public IEnumerator<GeometryObject> GetEnumerator() { return isi.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return isi.GetEnumerator(); }

        public BoundingBoxXYZ GetBoundingBox() { return Kotak(isi) ?? new BoundingBoxXYZ(); }
        public GeometryElement GetTransformed(Transform t) { return new GeometryElement(isi.Select(o => o.GeoUbah(t))); }

        internal override IEnumerable<XYZ> GeoTitik() { return isi.SelectMany(o => o.GeoTitik()); }
        internal override GeometryObject GeoUbah(Transform t) { return GetTransformed(t); }
    }

    /// <summary>Geometri simbol (tipe family) yang ditempatkan dengan sebuah Transform.</summary>
    [Serializable]
    public partial class GeometryInstance : GeometryObject
    {
        readonly GeometryElement simbol;
        readonly Transform transform;
        readonly ElementId simbolId;

        /// <summary>Kontrak internal: geometri simbol dalam koordinat simbol, transform penempatan, id simbol.</summary>
        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform, ElementId symbolId)
        {
            simbol = symbolGeometry ?? new GeometryElement(null);
            this.transform = transform ?? Transform.Identity;
            simbolId = symbolId ?? ElementId.InvalidElementId;
        }

        public Transform Transform { get { return new Transform(transform); } }
        internal ElementId SimbolId { get { return simbolId; } }

        public GeometryElement GetSymbolGeometry() { return simbol; }
        public GeometryElement GetSymbolGeometry(Transform t) { return simbol.GetTransformed(t); }
        public GeometryElement GetInstanceGeometry() { return simbol.GetTransformed(transform); }
        public GeometryElement GetInstanceGeometry(Transform t) { return simbol.GetTransformed(t.Multiply(transform)); }

        internal override IEnumerable<XYZ> GeoTitik() { return simbol.GeoTitik().Select(transform.OfPoint); }
        internal override GeometryObject GeoUbah(Transform t) { return new GeometryInstance(simbol, t.Multiply(transform), simbolId); }
    }

    [Serializable]
    public partial class Options : APIObject
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    /// <summary>Titik tunggal sebagai objek geometri.</summary>
    [Serializable]
    public partial class Point : GeometryObject
    {
        readonly XYZ coord;
        Point(XYZ p) { coord = p; }
        public static Point Create(XYZ coord) { return new Point(coord); }
        public XYZ Coord { get { return coord; } }
        internal override IEnumerable<XYZ> GeoTitik() { yield return coord; }
        internal override GeometryObject GeoUbah(Transform t) { return new Point(t.OfPoint(coord)); }
    }

    [Serializable]
    public partial class PolyLine : GeometryObject
    {
        readonly List<XYZ> titik;
        PolyLine(IEnumerable<XYZ> p) { titik = p.ToList(); }
        public static PolyLine Create(IList<XYZ> coordinates) { return new PolyLine(coordinates); }
        public int NumberOfCoordinates { get { return titik.Count; } }
        public XYZ GetCoordinate(int i) { return titik[i]; }
        public IList<XYZ> GetCoordinates() { return titik.ToList(); }
        internal override IEnumerable<XYZ> GeoTitik() { return titik; }
        internal override GeometryObject GeoUbah(Transform t) { return new PolyLine(titik.Select(t.OfPoint)); }
    }

    public enum ElementReferenceType
    {
        REFERENCE_TYPE_NONE = 0, REFERENCE_TYPE_LINEAR = 1, REFERENCE_TYPE_SURFACE = 2, REFERENCE_TYPE_FOREIGN = 3,
        REFERENCE_TYPE_INSTANCE = 4, REFERENCE_TYPE_CUT_EDGE = 5, REFERENCE_TYPE_MESH = 6, REFERENCE_TYPE_SUBELEMENT = 7
    }

    /// <summary>
    /// Rujukan ke elemen atau ke bagian geometrinya. Bentuk stabil stand-in: "id" untuk elemen,
    /// "id:bagian" untuk bagian (mis. "12:kurva", "12:kurva:0" ujung awal).
    /// </summary>
    [Serializable]
    public partial class Reference : APIObject
    {
        readonly ElementId id;
        readonly string bagian;
        readonly ElementReferenceType jenis;

        public Reference(Element element)
        {
            if (element == null) throw new ArgumentNullException("element");
            id = element.Id; jenis = ElementReferenceType.REFERENCE_TYPE_NONE;
        }

        internal Reference(ElementId id, string bagian, ElementReferenceType jenis)
        {
            this.id = id; this.bagian = bagian; this.jenis = jenis;
        }

        public ElementId ElementId { get { return id; } }
        /// <summary>
        /// Always InvalidElementId in this stub. In Revit, when the reference points into a linked
        /// model, this gives the element inside the linked document.
        /// </summary>
        public ElementId LinkedElementId { get { return ElementId.InvalidElementId; } }
        public ElementReferenceType ElementReferenceType { get { return jenis; } }
        public XYZ GlobalPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        internal string Bagian { get { return bagian; } }

        public string ConvertToStableRepresentation(Document document)
        {
            // The document argument is ignored, and the result is the element id value plus the
            // optional part suffix. Revit builds its stable representation from the element's
            // UniqueId, so these strings won't match ones produced by Revit.
            return id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + (bagian == null ? "" : ":" + bagian);
        }

        public bool EqualTo(Reference other)
        {
            return other != null && other.id == id && other.bagian == bagian;
        }
    }

    [Serializable]
    public partial class ReferenceArray : APIObject, IEnumerable
    {
        readonly List<Reference> isi = new List<Reference>();
        public int Size { get { return isi.Count; } }
        public bool IsEmpty { get { return isi.Count == 0; } }
        public void Append(Reference r) { isi.Add(r); }
        public void Insert(Reference r, int index) { isi.Insert(index, r); }
        public void Clear() { isi.Clear(); }
        public Reference get_Item(int i) { return isi[i]; }
        public IEnumerator GetEnumerator() { return isi.GetEnumerator(); }
    }

    [Serializable]
    public partial class ReferenceArrayArray : APIObject, IEnumerable
    {
        readonly List<ReferenceArray> isi = new List<ReferenceArray>();
        public int Size { get { return isi.Count; } }
        public bool IsEmpty { get { return isi.Count == 0; } }
        public void Append(ReferenceArray r) { isi.Add(r); }
        public ReferenceArray get_Item(int i) { return isi[i]; }
        public IEnumerator GetEnumerator() { return isi.GetEnumerator(); }
    }

    [Serializable]
    public partial class CurveArray : APIObject, IEnumerable
    {
        readonly List<Curve> isi = new List<Curve>();
        public int Size { get { return isi.Count; } }
        public bool IsEmpty { get { return isi.Count == 0; } }
        public void Append(Curve c) { isi.Add(c); }
        public void Insert(Curve c, int index) { isi.Insert(index, c); }
        public void Clear() { isi.Clear(); }
        public Curve get_Item(int i) { return isi[i]; }
        public IEnumerator GetEnumerator() { return isi.GetEnumerator(); }
    }

    [Serializable]
    public partial class CurveArrArray : APIObject, IEnumerable
    {
        readonly List<CurveArray> isi = new List<CurveArray>();
        public int Size { get { return isi.Count; } }
        public bool IsEmpty { get { return isi.Count == 0; } }
        public void Append(CurveArray c) { isi.Add(c); }
        public CurveArray get_Item(int i) { return isi[i]; }
        public IEnumerator GetEnumerator() { return isi.GetEnumerator(); }
    }

    /// <summary>Rangkaian kurva bersambung (terbuka atau tertutup).</summary>
    [Serializable]
    public partial class CurveLoop : IEnumerable<Curve>, IDisposable
    {
        List<Curve> isi = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            CurveLoop l = new CurveLoop();
            foreach (Curve c in curves) l.Append(c);
            return l;
        }
        public static CurveLoop CreateViaCopy(CurveLoop original) { return Create(original.isi.Select(c => c.Clone()).ToList()); }
        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform)
        {
            return Create(loop.isi.Select(c => c.CreateTransformed(transform)).ToList());
        }

        /// <summary>Kurva harus menyambung ke ujung kurva sebelumnya (toleransi Revit).</summary>
        public void Append(Curve curve)
        {
            if (curve == null || !curve.IsBound) throw new ArgumentException("Kurva harus terbatas.");
            if (isi.Count > 0 && !isi[isi.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-4))
                throw new ArgumentException("This curve will make the loop not contiguous.");
            isi.Add(curve);
        }

        public bool IsOpen() { return isi.Count == 0 || !isi[isi.Count - 1].GetEndPoint(1).IsAlmostEqualTo(isi[0].GetEndPoint(0), 1e-4); }
        public double GetExactLength() { return isi.Sum(c => c.Length); }

        public void Flip()
        {
            List<Curve> b = new List<Curve>();
            for (int i = isi.Count - 1; i >= 0; i--) b.Add(isi[i].CreateReversed());
            isi = b;
        }

        public void Transform(Transform transform) { isi = isi.Select(c => c.CreateTransformed(transform)).ToList(); }

        /// <summary>Titik-titik poligon loop (ujung ganda dibuang).</summary>
        internal List<XYZ> Poligon()
        {
            List<XYZ> r = new List<XYZ>();
            foreach (Curve c in isi)
            {
                IList<XYZ> t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) r.Add(t[i]);
            }
            if (IsOpen() && isi.Count > 0) r.Add(isi[isi.Count - 1].GetEndPoint(1));
            return r;
        }

        /// <summary>Normal Newell loop (panjangnya dua kali luas terlingkup).</summary>
        internal XYZ Newell()
        {
            List<XYZ> p = Poligon();
            XYZ n = XYZ.Zero;
            for (int i = 0; i < p.Count; i++)
            {
                XYZ a = p[i], b = p[(i + 1) % p.Count];
                n += new XYZ((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            return n;
        }

        public bool HasPlane()
        {
            if (isi.Count == 0) return false;
            XYZ n = Newell();
            List<XYZ> p = Poligon();
            if (n.GetLength() < 1e-12)
            {
                // loop terbuka/segaris: bidang ada bila semua titik segaris dengan kurva pertama yang lengkung
                return false;
            }
            n = n.Normalize();
            return p.All(q => Math.Abs((q - p[0]).DotProduct(n)) < 1e-6);
        }

        public Plane GetPlane()
        {
            if (!HasPlane()) throw new InvalidOperationException("CurveLoop tidak datar.");
            List<XYZ> p = Poligon();
            return Plane.CreateByNormalAndOrigin(Newell(), p[0]);
        }

        public bool IsCounterclockwise(XYZ normal)
        {
            return Newell().DotProduct(normal) > 0;
        }

        public IEnumerator<Curve> GetEnumerator() { return isi.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return isi.GetEnumerator(); }
        /// <summary>
        /// Does nothing, and the loop stays usable afterwards. A disposed Revit CurveLoop becomes
        /// invalid.
        /// </summary>
        public void Dispose() { }
    }
}
