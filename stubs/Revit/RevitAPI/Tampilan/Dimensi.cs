// Stand-in for Autodesk Revit's API (RevitAPI.dll): tambahan anotasi dan schedule untuk perintah penyajian (gaya dimensi, dimensi sudut, leader catatan teks, larik garis detail, keynote legend, lebar kolom di sheet, cat pada muka, tipe viewport).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType
    {
        Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, SpotSlope = 6,
        Diameter = 7, LinearFixed = 8, AlignmentStationLabel = 9
    }

    public partial class DimensionType
    {
        internal DimensionStyleType _gayaUkur = DimensionStyleType.Linear;
        public DimensionStyleType StyleType { get { return _gayaUkur; } }
    }

    public partial class Dimension
    {
        internal Dimension(bool sudut) { _kategoriId = new ElementId(BuiltInCategory.OST_Dimensions); }

        /// <summary>Dimensi sudut: garis ukurnya tali busur, posisinya kedua ujung busur.</summary>
        internal static AngularDimension BuatSudut(Document doc, View view, Arc busur, IList<Reference> refs, DimensionType tipe)
        {
            if (doc == null || view == null || busur == null || refs == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("arc");
            if (refs.Count != 2) throw new Autodesk.Revit.Exceptions.ArgumentException("An angular dimension needs exactly two references.");
            if (tipe == null || tipe.StyleType != DimensionStyleType.Angular)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The dimension type is not an angular dimension type.");
            foreach (Reference r in refs)
                if (doc.GetElement(r.ElementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A reference does not refer to an element.");
            XYZ a = busur.GetEndPoint(0), b = busur.GetEndPoint(1);
            AngularDimension d = new AngularDimension();
            d.garis = Line.CreateUnbound(a, (b - a).Normalize());
            d.rujukan = refs.ToList();
            d.posisi = new List<double> { 0, a.DistanceTo(b) };
            d._sudut = busur.Length / busur.Radius;
            d._tampilanId = view.Id;
            d._tipeId = tipe.Id;
            return doc.Tambah(d);
        }
    }

    [Serializable]
    public partial class AngularDimension : Dimension
    {
        internal double _sudut;
        internal AngularDimension() : base(true) { }

        public static AngularDimension Create(Document document, View dbView, Arc arc, IList<Reference> references, DimensionType dimensionStyle)
        {
            return BuatSudut(document, dbView, arc, references, dimensionStyle);
        }

        /// <summary>Besar sudut (radian).</summary>
        public new double? Value { get { return _sudut; } }
    }

    public partial class TextNote
    {
        public IList<Leader> GetLeaders() { return penunjuk.ToList(); }
    }

    public partial class DetailCurveArray : APIObject, IEnumerable
    {
        internal readonly List<DetailCurve> _isi = new List<DetailCurve>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public DetailCurve get_Item(int index) { return _isi[index]; }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }

    public partial class ScheduleField
    {
        internal double _lebarSheet = 1.0 / 12;

        public double SheetColumnWidth
        {
            get { return _lebarSheet; }
            set
            {
                if (!(value > 0)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The width must be positive.");
                Ubah(); _lebarSheet = value;
            }
        }
    }

    public partial class View
    {
        public bool CanCategoryBeHidden(ElementId elementId)
        {
            return elementId != null && _dok != null && _dok._isi.Kategori.ContainsKey(elementId.Value) && !_templat;
        }
    }

    public partial class Viewport
    {
        /// <summary>Tipe viewport yang boleh dipakai: semua tipe berkategori Viewports.</summary>
        public ICollection<ElementId> GetValidTypes()
        {
            return _dok.Semua.OfType<ElementType>().Where(t => t._kategoriId.Value == (long)BuiltInCategory.OST_Viewports).Select(t => t.Id).ToList();
        }
    }

    public partial class Document
    {
        const string KUNCI_TIPE_KELUARGA = "TipeKeluargaBaku", KUNCI_CAT = "CatMuka";

        /// <summary>Tipe family bawaan sebuah kategori (mis. tag ruangan); InvalidElementId bila belum ada.</summary>
        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
        {
            object o;
            long id;
            if (familyCategoryId != null && Lain.TryGetValue(KUNCI_TIPE_KELUARGA, out o)
                && ((Dictionary<long, long>)o).TryGetValue(familyCategoryId.Value, out id) && Elemen(id) is FamilySymbol)
                return new ElementId(id);
            return ElementId.InvalidElementId;
        }

        public void SetDefaultFamilyTypeId(ElementId familyCategoryId, ElementId familyTypeId)
        {
            PastikanBisaUbah();
            FamilySymbol s = familyTypeId == null ? null : GetElement(familyTypeId) as FamilySymbol;
            if (familyCategoryId == null || s == null || s._kategoriId != familyCategoryId)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a family type of that category.");
            object o;
            if (!Lain.TryGetValue(KUNCI_TIPE_KELUARGA, out o)) Lain[KUNCI_TIPE_KELUARGA] = o = new Dictionary<long, long>();
            ((Dictionary<long, long>)o)[familyCategoryId.Value] = familyTypeId.Value;
        }

        static string KunciMuka(ElementId elementId, Face face)
        {
            if (elementId == null || face == null || face.Reference == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The face has no reference on the element.");
            return elementId.Value + "|" + face.Reference.Bagian;
        }

        Dictionary<string, long> Cat
        {
            get
            {
                object o;
                if (!Lain.TryGetValue(KUNCI_CAT, out o)) Lain[KUNCI_CAT] = o = new Dictionary<string, long>();
                return (Dictionary<string, long>)o;
            }
        }

        /// <summary>Cat material pada satu muka elemen.</summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            PastikanBisaUbah();
            if (!(GetElement(materialId ?? ElementId.InvalidElementId) is Material))
                throw new Autodesk.Revit.Exceptions.ArgumentException("materialId is not a material.");
            Cat[KunciMuka(elementId, face)] = materialId.Value;
        }

        public bool IsPainted(ElementId elementId, Face face)
        {
            return Cat.ContainsKey(KunciMuka(elementId, face));
        }

        public ElementId GetPaintedMaterial(ElementId elementId, Face face)
        {
            long id;
            return Cat.TryGetValue(KunciMuka(elementId, face), out id) ? new ElementId(id) : ElementId.InvalidElementId;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public abstract partial class ItemFactoryBase
    {
        public DetailCurveArray NewDetailCurveArray(View view, CurveArray curves)
        {
            if (curves == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curves");
            DetailCurveArray hasil = new DetailCurveArray();
            foreach (Curve c in curves) hasil._isi.Add(NewDetailCurve(view, c));
            return hasil;
        }
    }
}
