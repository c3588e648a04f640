// Stand-in for Autodesk Revit's API (RevitAPI.dll): anotasi (TextNote, IndependentTag, Dimension), garis detail/model, SketchPlane, FilledRegion, Revision.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TextNoteLeaderTypes { TNLT_ARC_R = 0, TNLT_ARC_L = 1, TNLT_STRAIGHT_R = 2, TNLT_STRAIGHT_L = 3 }
    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }
    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }
    public enum LeaderEndCondition { Attached = 0, Free = 1 }

    /// <summary>Ukuran anotasi: ukuran kertas dikali skala view menjadi ukuran model.</summary>
    internal static class Anotasi
    {
        internal static View ViewSah(Document doc, ElementId viewId)
        {
            View v = viewId == null ? null : doc.GetElement(viewId) as View;
            if (v == null || v.IsTemplate || v is ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view that can hold annotation.");
            return v;
        }

        internal static BoundingBoxXYZ Kotak(View v, XYZ p, double lebar, double tinggi, bool tengah)
        {
            XYZ r = v == null ? XYZ.BasisX : v.RightDirection, u = v == null ? XYZ.BasisY : v.UpDirection;
            XYZ a = tengah ? p - r * (lebar / 2) - u * (tinggi / 2) : p - u * tinggi;
            return BoundingBoxXYZ.Dari(new[] { a, a + r * lebar, a + u * tinggi, a + r * lebar + u * tinggi });
        }
    }

    [Serializable]
    public partial class TextNoteType : ElementType
    {
        internal TextNoteType(string nama, double ukuranMm)
        {
            _nama = nama;
            _kategoriId = new ElementId(BuiltInCategory.OST_TextNotes);
            Deklarasi(BuiltInParameter.TEXT_SIZE, StorageType.Double, SpecTypeId.Length, ukuranMm / 304.8);
            Deklarasi(BuiltInParameter.TEXT_FONT, StorageType.String, SpecTypeId.String.Text, "Arial");
            Deklarasi(BuiltInParameter.TEXT_WIDTH_SCALE, StorageType.Double, SpecTypeId.Number, 1.0);
        }

        internal override string NamaKeluarga() { return "Text"; }
        internal double Ukuran { get { return NilaiParam(BuiltInParameter.TEXT_SIZE) is double d ? d : 2.5 / 304.8; } }
        internal double Lebar { get { return NilaiParam(BuiltInParameter.TEXT_WIDTH_SCALE) is double d ? d : 1; } }
    }

    [Serializable]
    public partial class TextNoteOptions : APIObject
    {
        public TextNoteOptions() { TypeId = ElementId.InvalidElementId; }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
        public ElementId TypeId { get; set; }
        public double Rotation { get; set; }
    }

    /// <summary>Garis penunjuk catatan teks: ujung, siku, jangkar.</summary>
    [Serializable]
    public partial class Leader : APIObject
    {
        [NonSerialized] internal Element _pemilik;
        XYZ ujung, siku, jangkar;
        internal Leader(XYZ ujung, XYZ siku, XYZ jangkar) { this.ujung = ujung; this.siku = siku; this.jangkar = jangkar; }

        void Ubah() { if (_pemilik != null) { _pemilik.Sah(); _pemilik.Document.Ubah(_pemilik); } }
        public XYZ End { get { return ujung; } set { Ubah(); ujung = value; } }
        public XYZ Anchor { get { return jangkar; } }
    }

    /// <summary>Catatan teks di sebuah view (baris dipisah \r).</summary>
    [Serializable]
    public partial class TextNote : Element
    {
        string teks;
        XYZ titik;
        double lebar;
        readonly List<Leader> penunjuk = new List<Leader>();

        TextNote() { _kategoriId = new ElementId(BuiltInCategory.OST_TextNotes); }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            return Create(document, viewId, position, 0, text, new TextNoteOptions(typeId));
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            return Create(document, viewId, position, 0, text, options);
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, ElementId typeId)
        {
            return Create(document, viewId, position, width, text, new TextNoteOptions(typeId));
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            View v = Anotasi.ViewSah(document, viewId);
            if (string.IsNullOrEmpty(text)) throw new Autodesk.Revit.Exceptions.ArgumentException("text cannot be empty.");
            if (position == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("position");
            // A null options argument is not checked here and ends in a NullReferenceException,
            // whereas Revit throws ArgumentNullException.
            if (!(document.GetElement(options.TypeId ?? ElementId.InvalidElementId) is TextNoteType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a valid text note type.");
            // TextNoteOptions.Rotation is never read, so the note is always created unrotated,
            // whereas Revit rotates it by that angle.
            TextNote t = new TextNote { teks = text, titik = position, lebar = width };
            t._tampilanId = v.Id;
            t._tipeId = options.TypeId;
            return document.Tambah(t);
        }

        public string Text
        {
            get { return teks; }
            set
            {
                if (string.IsNullOrEmpty(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("Text cannot be empty.");
                Sah(); _dok.Ubah(this); teks = value;
            }
        }

        TextNoteType Tipe { get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as TextNoteType; } }
        View Pemilik { get { return _dok == null ? null : _dok.GetElement(OwnerViewId) as View; } }
        double Skala { get { View v = Pemilik; return v == null ? 1 : v.Scale; } }

        /// <summary>Lebar kotak teks (kaki kertas): yang diberikan, atau perkiraan dari baris terpanjang.</summary>
        public double Width
        {
            get
            {
                // Revit measures an unwrapped note with its font. This stub only estimates the
                // width: the longest line's character count times the text size times 0.8 times
                // the width factor. For example, "ABCD" in a 2.5 mm type gives 4 × 2.5 × 0.8 = 8
                // mm of paper, about 0.0262 ft.
                if (lebar > 0) return lebar;
                TextNoteType t = Tipe;
                double h = t == null ? 2.5 / 304.8 : t.Ukuran, k = t == null ? 1 : t.Lebar;
                return teks.Split('\r', '\n').Max(s => s.Length) * h * 0.8 * k;
            }
            set { Sah(); _dok.Ubah(this); lebar = value; }
        }

        public TextNoteType TextNoteType { get { return Tipe; } }

        public Leader AddLeader(TextNoteLeaderTypes leaderType)
        {
            Sah(); _dok.Ubah(this);
            View v = Pemilik;
            XYZ kanan = v == null ? XYZ.BasisX : v.RightDirection;
            bool kiri = leaderType == TextNoteLeaderTypes.TNLT_ARC_L || leaderType == TextNoteLeaderTypes.TNLT_STRAIGHT_L;
            XYZ jangkar = kiri ? titik : titik + kanan * (Width * Skala);
            XYZ arah = kiri ? -kanan : kanan;
            Leader l = new Leader(jangkar + arah * (10 / 304.8 * Skala), jangkar + arah * (5 / 304.8 * Skala), jangkar) { _pemilik = this };
            penunjuk.Add(l);
            return l;
        }


        internal override BoundingBoxXYZ Kotak(View view)
        {
            TextNoteType t = Tipe;
            double h = (t == null ? 2.5 / 304.8 : t.Ukuran) * Skala;
            // The height is estimated as 1.5 times the scaled text size per line, not from font
            // metrics as in Revit. For example, two lines of 2.5 mm text at scale 100 span 2 × 1.5
            // × 250 mm = 750 mm of model.
            int baris = teks.Split('\r', '\n').Length;
            return Anotasi.Kotak(Pemilik, titik, Width * Skala, h * 1.5 * baris, false);
        }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            titik = t.OfPoint(titik);
        }
    }

    /// <summary>Tag elemen: tipe tag sesuai kategori elemen yang ditag, teks label dari Mark.</summary>
    [Serializable]
    public partial class IndependentTag : Element
    {
        ElementId inang;
        Reference rujukan;
        XYZ kepala, ujung, siku;
        bool bertali;
        TagOrientation orientasi;

        IndependentTag() { }

        public static IndependentTag Create(Document document, ElementId viewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            Element e = referenceToTag == null ? null : document.GetElement(referenceToTag);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("referenceToTag does not refer to an element.");
            long kat;
            // TM_ADDBY_MATERIAL always throws here, although Revit can create material tags with
            // this mode.
            if (tagMode == TagMode.TM_ADDBY_MULTICATEGORY) kat = (long)BuiltInCategory.OST_MultiCategoryTags;
            else if (tagMode == TagMode.TM_ADDBY_CATEGORY) kat = KategoriTag(e);
            else throw new Autodesk.Revit.Exceptions.ArgumentException("Material tags are not available.");
            ElementType tipe = TipeTag(document, kat) ?? (tagMode == TagMode.TM_ADDBY_CATEGORY ? TipeTag(document, (long)BuiltInCategory.OST_MultiCategoryTags) : null);
            if (tipe == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no loaded tag type that can be used when tagging referenced element by category.");
            return Buat(document, tipe, viewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        public static IndependentTag Create(Document document, ElementId tagTypeId, ElementId viewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            ElementType tipe = tagTypeId == null ? null : document.GetElement(tagTypeId) as ElementType;
            if (tipe == null || !KategoriTagSah(tipe._kategoriId.Value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("tagTypeId is not a valid tag type.");
            return Buat(document, tipe, viewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        static IndependentTag Buat(Document doc, ElementType tipe, ElementId viewId, Reference r, bool tali, TagOrientation o, XYZ p)
        {
            View v = Anotasi.ViewSah(doc, viewId);
            if (v is ViewSheet || v.ViewType == ViewType.DraftingView || v.ViewType == ViewType.Legend)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Elements cannot be tagged in this view.");
            Element e = doc.GetElement(r);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("referenceToTag does not refer to an element.");
            if (p == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("pnt");
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            IndependentTag t = new IndependentTag
            {
                inang = e.Id, rujukan = r, kepala = p, bertali = tali, orientasi = o,
                ujung = b == null ? p : (b.Min + b.Max) / 2
            };
            t._kategoriId = tipe._kategoriId;
            t._tipeId = tipe.Id;
            t._tampilanId = v.Id;
            return doc.Tambah(t);
        }

        static bool KategoriTagSah(long k)
        {
            return k == (long)BuiltInCategory.OST_DoorTags || k == (long)BuiltInCategory.OST_WindowTags || k == (long)BuiltInCategory.OST_RoomTags
                || k == (long)BuiltInCategory.OST_KeynoteTags || k == (long)BuiltInCategory.OST_MultiCategoryTags;
        }

        /// <summary>
        /// Only doors, windows and rooms map to a category tag, and every other category gives -1.
        /// Tagging any other element by category therefore needs a loaded multi-category tag type,
        /// whereas Revit has category tags for many more categories, such as walls.
        /// </summary>
        static long KategoriTag(Element e)
        {
            long k = e._kategoriId.Value;
            if (k == (long)BuiltInCategory.OST_Doors) return (long)BuiltInCategory.OST_DoorTags;
            if (k == (long)BuiltInCategory.OST_Windows) return (long)BuiltInCategory.OST_WindowTags;
            if (k == (long)BuiltInCategory.OST_Rooms) return (long)BuiltInCategory.OST_RoomTags;
            return -1;
        }

        static ElementType TipeTag(Document doc, long kategori)
        {
            return kategori < 0 ? null : doc.Semua.OfType<ElementType>().FirstOrDefault(t => t._kategoriId.Value == kategori);
        }

        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == inang; }

        public ISet<ElementId> GetTaggedLocalElementIds() { return new HashSet<ElementId> { inang }; }

        /// <summary>Teks label: Mark elemen yang ditag; kosong tampil "?" seperti Revit.</summary>
        public string TagText
        {
            get
            {
                Element e = _dok == null ? null : _dok.GetElement(inang);
                Parameter p = e == null ? null : e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                string s = p == null ? null : p.AsString();
                return string.IsNullOrEmpty(s) ? "?" : s;
            }
        }

        public XYZ TagHeadPosition { get { return kepala; } set { Sah(); _dok.Ubah(this); kepala = value; } }
        public bool HasLeader { get { return bertali; } set { Sah(); _dok.Ubah(this); bertali = value; } }
        public TagOrientation TagOrientation { get { return orientasi; } set { Sah(); _dok.Ubah(this); orientasi = value; } }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;

        void PeriksaRujukan(Reference r)
        {
            if (r == null || r.ElementId != inang) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not tagged by this tag.");
            if (!bertali) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The tag has no leader.");
        }

        public void SetLeaderEnd(Reference referenceTagged, XYZ pnt) { PeriksaRujukan(referenceTagged); Sah(); _dok.Ubah(this); ujung = pnt; LeaderEndCondition = LeaderEndCondition.Free; }
        public void SetLeaderElbow(Reference referenceTagged, XYZ pnt) { PeriksaRujukan(referenceTagged); Sah(); _dok.Ubah(this); siku = pnt; }

        internal override BoundingBoxXYZ Kotak(View view)
        {
            View v = _dok == null ? null : _dok.GetElement(OwnerViewId) as View;
            double s = v == null ? 1 : v.Scale, h = 2.5 / 304.8 * s;
            // The tag box is an estimate rather than Revit's drawn tag extent. Its width is 0.8 of
            // the 2.5 mm text height per label character plus one height, and it is 1.5 heights
            // tall, all scaled by the view. For example, a Mark of "D1" at scale 50 uses h = 125
            // mm, giving a box 2 × 100 + 125 = 325 mm wide and 187.5 mm tall.
            BoundingBoxXYZ b = Anotasi.Kotak(v, kepala, TagText.Length * h * 0.8 + h, h * 1.5, true);
            return bertali ? BoundingBoxXYZ.Dari(b.Sudut().Concat(new[] { ujung })) : b;
        }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            kepala = t.OfPoint(kepala);
            if (siku != null) siku = t.OfPoint(siku);
        }
    }

    [Serializable]
    public partial class DimensionType : ElementType
    {
        internal DimensionType(string nama) { _nama = nama; _kategoriId = new ElementId(BuiltInCategory.OST_Dimensions); }
        internal override string NamaKeluarga() { return "Linear Dimension Style"; }
    }

    /// <summary>
    /// Dimensi linear: jarak antar rujukan diukur sepanjang arah garis dimensi. Rujukan garis harus
    /// tegak lurus garis dimensi (selain itu Revit menolak: pembuatnya mengembalikan null).
    /// </summary>
    [Serializable]
    public partial class Dimension : Element
    {
        Line garis;
        List<Reference> rujukan;
        List<double> posisi;

        Dimension() { _kategoriId = new ElementId(BuiltInCategory.OST_Dimensions); }

        /// <summary>Untuk Creation.Document.NewDimension: null bila rujukan tidak bisa diukur sepanjang garis.</summary>
        internal static Dimension Buat(Document doc, View view, Line line, ReferenceArray references, ElementId tipeId)
        {
            if (view == null || line == null || references == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(view == null ? "view" : line == null ? "line" : "references");
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("At least two references are needed.");
            List<double> t = new List<double>();
            foreach (Reference r in references)
            {
                double? p = Posisi(doc, r, line);
                if (p == null) return null;
                t.Add(p.Value);
            }
            Dimension d = new Dimension { garis = (Line)line.Clone(), rujukan = references.Cast<Reference>().ToList(), posisi = t };
            d._tampilanId = view.Id;
            if (tipeId == null || tipeId == ElementId.InvalidElementId) tipeId = doc.GetDefaultElementTypeId(ElementTypeGroup.DimensionType);
            d._tipeId = tipeId ?? ElementId.InvalidElementId;
            return doc.Tambah(d);
        }

        /// <summary>Letak rujukan di sepanjang garis dimensi (parameter titik pada arah garis).</summary>
        static double? Posisi(Document doc, Reference r, Line line)
        {
            Element e = doc.GetElement(r.ElementId);
            if (e == null) return null;
            XYZ d = line.Direction, o = line.Origin;
            Curve c = null;
            CurveElement ce = e as CurveElement;
            if (ce != null) c = ce.Kurva;
            else if (e.Location is LocationCurve) c = ((LocationCurve)e.Location).Curve;
            string b = r.Bagian ?? "";
            if (c != null && (b.EndsWith(":0") || b.EndsWith(":1"))) return (c.GetEndPoint(b.EndsWith(":0") ? 0 : 1) - o).DotProduct(d);
            if (c is Line)
            {
                if (Math.Abs(((Line)c).Direction.DotProduct(d)) > 1e-6) return null;
                return (c.GetEndPoint(0) - o).DotProduct(d);
            }
            if (c is Arc) return (((Arc)c).Center - o).DotProduct(d);
            if (e.Location is LocationPoint) return (((LocationPoint)e.Location).Point - o).DotProduct(d);
            return null;
        }

        public double? Value { get { return posisi.Count == 2 ? Math.Abs(posisi[1] - posisi[0]) : (double?)null; } }

        public Curve Curve { get { return garis.Clone(); } }
        public XYZ Origin { get { return garis.Origin + garis.Direction * ((posisi.Min() + posisi.Max()) / 2); } }
        public View View { get { return _dok == null ? null : _dok.GetElement(OwnerViewId) as View; } }
        public DimensionType DimensionType { get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as DimensionType; } }

        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || rujukan.Any(r => r.ElementId == id); }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            garis = (Line)garis.CreateTransformed(t);
        }

        internal override BoundingBoxXYZ Kotak(View view)
        {
            XYZ a = garis.Origin + garis.Direction * posisi.Min(), b = garis.Origin + garis.Direction * posisi.Max();
            return BoundingBoxXYZ.Dari(new[] { a, b });
        }
    }

    /// <summary>Elemen kurva (garis model / detail): kurvanya = geometri elemen.</summary>
    [Serializable]
    public partial class CurveElement : Element
    {
        internal ElementId _gaya = ElementId.InvalidElementId;

        internal CurveElement() { _kategoriId = new ElementId(BuiltInCategory.OST_Lines); }

        internal Curve Kurva { get { return _geometri.Count == 0 ? null : _geometri[0] as Curve; } }

        /// <summary>Kurva elemen dengan Reference-nya (untuk dimensi, loft, dsb.).</summary>
        public Curve GeometryCurve
        {
            get
            {
                Curve c = Kurva.Clone();
                c.Ref = new Reference(Id, "kurva", ElementReferenceType.REFERENCE_TYPE_LINEAR);
                c.GraphicsStyleId = _gaya;
                return c;
            }
        }

        public Element LineStyle
        {
            get { return _dok == null ? null : _dok.GetElement(_gaya); }
            set { Sah(); _dok.Ubah(this); _gaya = value == null ? ElementId.InvalidElementId : value.Id; }
        }

        internal void PasangKurva(Curve c)
        {
            if (c == null || !c.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            Curve k = c.Clone();
            k.Ref = null;
            _geometri = new List<GeometryObject> { k };
        }
    }

    [Serializable]
    public partial class DetailCurve : CurveElement
    {
        DetailCurve() { }

        /// <summary>Untuk Creation.Document.NewDetailCurve: kurva harus sejajar bidang view.</summary>
        internal static DetailCurve Buat(Document doc, View view, Curve curve)
        {
            if (view == null || view.IsTemplate || view is View3D || view is ViewSchedule)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves cannot be drawn in this view.");
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("geometryCurve");
            XYZ n = view.ViewDirection;
            IList<XYZ> t = curve.Tessellate();
            double d0 = t[0].DotProduct(n);
            if (t.Any(p => Math.Abs(p.DotProduct(n) - d0) > 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not in a plane parallel to the view plane.");
            DetailCurve d = new DetailCurve();
            d.PasangKurva(curve);
            d._tampilanId = view.Id;
            return doc.Tambah(d);
        }
    }

    [Serializable]
    public partial class ModelCurve : CurveElement
    {
        ElementId bidang = ElementId.InvalidElementId;

        ModelCurve() { }

        /// <summary>Untuk NewModelCurve (proyek dan family): kurva harus terletak di bidang sketsa.</summary>
        internal static ModelCurve Buat(Document doc, Curve curve, SketchPlane sketchPlane)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("geometryCurve");
            if (sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sketchPlane");
            Plane p = sketchPlane.GetPlane();
            if (curve.Tessellate().Any(q => Math.Abs(p.Jarak(q)) > 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Curve must be in the plane");
            ModelCurve m = new ModelCurve { bidang = sketchPlane.Id };
            m.PasangKurva(curve);
            return doc.Tambah(m);
        }

        public SketchPlane SketchPlane { get { return _dok == null ? null : _dok.GetElement(bidang) as SketchPlane; } }    }

    /// <summary>Bidang sketsa: tempat kurva model dan bentuk family digambar.</summary>
    [Serializable]
    public partial class SketchPlane : Element
    {
        Plane bidang;

        SketchPlane() { }

        public static SketchPlane Create(Document document, Plane plane)
        {
            if (plane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("plane");
            SketchPlane s = new SketchPlane { bidang = plane };
            return document.Tambah(s);
        }

        public static SketchPlane Create(Document document, ElementId levelId)
        {
            Level lv = levelId == null ? null : document.GetElement(levelId) as Level;
            if (lv == null) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            SketchPlane s = new SketchPlane { bidang = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, lv.ProjectElevation)) };
            s._levelId = lv.Id;
            s._nama = lv.Name;
            return document.Tambah(s);
        }

        public Plane GetPlane() { return bidang; }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            bidang = Plane.CreateByOriginAndBasis(t.OfPoint(bidang.Origin), t.OfVector(bidang.XVec), t.OfVector(bidang.YVec));
        }
    }

    [Serializable]
    public partial class FilledRegionType : ElementType
    {
        ElementId depan = ElementId.InvalidElementId, belakang = ElementId.InvalidElementId;
        Color warnaDepan = new Color(0, 0, 0);

        internal FilledRegionType(string nama, ElementId polaDepan)
        {
            _nama = nama; depan = polaDepan;
            _kategoriId = new ElementId(BuiltInCategory.OST_DetailComponents);
        }

        internal override string NamaKeluarga() { return "Filled region"; }

        public ElementId ForegroundPatternId { get { return depan; } set { Sah(); _dok.Ubah(this); depan = value ?? ElementId.InvalidElementId; } }
        public Color ForegroundPatternColor { get { return warnaDepan; } set { Sah(); _dok.Ubah(this); warnaDepan = value; } }
        public ElementId BackgroundPatternId { get { return belakang; } set { Sah(); _dok.Ubah(this); belakang = value ?? ElementId.InvalidElementId; } }
    }

    /// <summary>Daerah arsir di sebuah view: batas loop tertutup yang sejajar bidang view.</summary>
    [Serializable]
    public partial class FilledRegion : Element
    {
        List<CurveLoop> batas;

        FilledRegion() { _kategoriId = new ElementId(BuiltInCategory.OST_DetailComponents); }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            View v = Anotasi.ViewSah(document, viewId);
            if (v is View3D) throw new Autodesk.Revit.Exceptions.ArgumentException("Filled regions cannot be created in 3D views.");
            if (!(document.GetElement(typeId ?? ElementId.InvalidElementId) is FilledRegionType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (boundaries == null || boundaries.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("boundaries is empty.");
            foreach (CurveLoop l in boundaries)
            {
                if (l.IsOpen() || !l.HasPlane()) throw new Autodesk.Revit.Exceptions.ArgumentException("Each boundary must be a closed planar loop.");
                if (Math.Abs(Math.Abs(l.GetPlane().Normal.DotProduct(v.ViewDirection)) - 1) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be parallel to the view plane.");
            }
            FilledRegion f = new FilledRegion { batas = boundaries.Select(CurveLoop.CreateViaCopy).ToList() };
            f._tipeId = typeId;
            f._tampilanId = v.Id;
            f._geometri = f.batas.SelectMany(l => l).Cast<GeometryObject>().ToList();
            return document.Tambah(f);
        }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            batas = batas.Select(l => CurveLoop.CreateViaTransform(l, t)).ToList();
        }
    }

    /// <summary>Revisi proyek: urutan, nomor, keterangan, tanggal, penerbit.</summary>
    [Serializable]
    public partial class Revision : Element
    {
        int urut;
        string ket = "", tanggal = "", kepada = "", oleh = "";

        Revision() { _kategoriId = new ElementId(BuiltInCategory.OST_Revisions); }

        public static Revision Create(Document document)
        {
            if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("Revisions exist only in projects.");
            int n = document.Semua.OfType<Revision>().Select(r => r.urut).DefaultIfEmpty(0).Max() + 1;
            Revision v = new Revision { urut = n };
            v._nama = "Seq. " + n;
            return document.Tambah(v);
        }

        void Ubah() { Sah(); _dok.Ubah(this); }
        public int SequenceNumber { get { return urut; } }
        public string Description { get { return ket; } set { Ubah(); ket = value ?? ""; } }
        public string RevisionDate { get { return tanggal; } set { Ubah(); tanggal = value ?? ""; } }
        public string IssuedTo { get { return kepada; } set { Ubah(); kepada = value ?? ""; } }
        public string IssuedBy { get { return oleh; } set { Ubah(); oleh = value ?? ""; } }
    }
}
