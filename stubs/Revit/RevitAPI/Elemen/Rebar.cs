// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Tulangan: tipe batang (diameter, diameter bengkokan) dan rebar dari kurva (garis tengah tersimpan, host-nya
// elemen beton struktur). Host sah: dinding, lantai, kolom/balok/pondasi struktur yang bahannya ber-kelas Concrete.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    public enum RebarStyle { Standard = 0, StirrupTie = 1 }

    public enum RebarHookOrientation { Right = -1, Left = 1 }

    public enum MultiplanarOption { IncludeOnlyPlanarCurves = 0, IncludeAllMultiplanarCurves = 1 }

    [Serializable]
    public partial class RebarHookType : ElementType
    {
        internal RebarHookType() { _kategoriId = new ElementId(BuiltInCategory.OST_Rebar); }
    }

    [Serializable]
    public partial class RebarBarType : ElementType
    {
        internal double _diameter = 10 / 304.8, _nominal = 10 / 304.8, _tekukSengkang = 40 / 304.8, _tekukBaku = 60 / 304.8;

        internal RebarBarType() { _kategoriId = new ElementId(BuiltInCategory.OST_Rebar); }

        internal override string NamaKeluarga() { return "Rebar Bar"; }

        /// <summary>Tipe batang baru dengan nilai bawaan dan nama unik.</summary>
        public static RebarBarType Create(Document doc)
        {
            if (doc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("doc");
            var ada = new HashSet<string>(doc.Semua.OfType<RebarBarType>().Select(x => x.Name));
            int i = 1;
            while (ada.Contains("Rebar Bar " + i)) i++;
            return doc.Tambah(new RebarBarType { _nama = "Rebar Bar " + i });
        }

        public double BarModelDiameter { get { return _diameter; } set { Positif(value); Tulis(() => _diameter = value); } }
        public double BarNominalDiameter { get { return _nominal; } set { Positif(value); Tulis(() => _nominal = value); } }
        public double StirrupTieBendDiameter { get { return _tekukSengkang; } set { Positif(value); Tulis(() => _tekukSengkang = value); } }
        public double StandardBendDiameter { get { return _tekukBaku; } set { Positif(value); Tulis(() => _tekukBaku = value); } }

        static void Positif(double v)
        {
            if (!(v > 0)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The value must be positive.");
        }

        void Tulis(Action a) { Sah(); _dok.Ubah(this); a(); }
    }

    /// <summary>Satu rebar: garis tengah dari kurva pembuatnya, di host-nya.</summary>
    [Serializable]
    public partial class Rebar : Element
    {
        internal List<Curve> _kurva = new List<Curve>();
        internal RebarStyle _gaya;
        internal XYZ _normal;
        internal List<long> _tanpaTerhalang = new List<long>();

        internal Rebar()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Rebar);
            Deklarasi(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, SpecTypeId.String.Text, "");
            Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
        }

        /// <summary>Rebar dari kurva bersambung di satu bidang bernormal norm (kait tidak dibentuk stand-in).</summary>
        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook,
            Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient,
            bool useExistingShapeIfPossible, bool createNewShape)
        {
            // The useExistingShapeIfPossible and createNewShape flags are ignored, and no
            // RebarShape is matched or created. Revit uses these flags to choose an existing shape
            // or to make a new one.
            if (doc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("doc");
            if (barType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("barType");
            if (host == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("host");
            if (norm == null || norm.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal is not valid.");
            if (curves == null || curves.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("At least one curve is required.");
            if (!RebarHostData.IsValidHost(host)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not a valid rebar host.");
            XYZ n = norm.Normalize();
            XYZ o = curves[0].GetEndPoint(0);
            for (int i = 0; i < curves.Count; i++)
            {
                if (i > 0 && !curves[i - 1].GetEndPoint(1).IsAlmostEqualTo(curves[i].GetEndPoint(0), 1e-6))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curves are not contiguous.");
                foreach (XYZ p in curves[i].Tessellate())
                    if (Math.Abs((p - o).DotProduct(n)) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The curves do not lie in the plane of the normal.");
            }
            var r = new Rebar { _tipeId = barType.Id, _indukId = host.Id, _gaya = style, _normal = n, _levelId = host.LevelId };
            r._kurva = curves.Select(c => c.Clone()).ToList();
            return doc.Tambah(r);
        }

        public ElementId GetHostId() { return _indukId; }
        public RebarStyle Style { get { return _gaya; } }
        public XYZ Normal { get { return _normal; } }

        /// <summary>
        /// Every argument is ignored here: the stored curves come back unchanged for any bar
        /// position, with no hooks and no rounded bends. Revit fillets bends by the bar type's bend
        /// diameter unless suppressBendRadius is set.
        /// </summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius,
            MultiplanarOption multiplanarOption, int barPositionIndex)
        {
            return _kurva.Select(c => c.Clone()).ToList();
        }

        /// <summary>
        /// Sums only the stored centerline lengths, whereas Revit's TotalLength covers every bar in
        /// the set, including hooks.
        /// </summary>
        public double TotalLength { get { return _kurva.Sum(c => c.Length); } }

        public void SetUnobscuredInView(View3D view, bool unobscured)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            Sah();
            _dok.Ubah(this);
            if (unobscured) { if (!_tanpaTerhalang.Contains(view.Id.Value)) _tanpaTerhalang.Add(view.Id.Value); }
            else _tanpaTerhalang.Remove(view.Id.Value);
        }

        public bool IsUnobscuredInView(View view) { return view != null && _tanpaTerhalang.Contains(view.Id.Value); }

        internal override IEnumerable<GeometryObject> AmbilGeometri(Options options) { return _kurva.Select(c => (GeometryObject)c.Clone()); }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _kurva = _kurva.Select(c => c.CreateTransformed(t)).ToList();
            _normal = t.OfVector(_normal);
        }
    }

    /// <summary>Data tulangan sebuah host.</summary>
    public partial class RebarHostData : APIObject
    {
        internal Element _host;

        public static bool IsValidHost(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            if (element is ElementType || element.Category == null || element.Document == null) return false;
            switch ((BuiltInCategory)element.Category.Id.Value)
            {
                case BuiltInCategory.OST_Walls:
                case BuiltInCategory.OST_Floors:
                case BuiltInCategory.OST_StructuralColumns:
                case BuiltInCategory.OST_StructuralFraming:
                case BuiltInCategory.OST_StructuralFoundation:
                    break;
                default:
                    return false;
            }
            Wall w = element as Wall;
            if (w != null && w.WallType != null && w.WallType.Kind != WallKind.Basic) return false;
            return element.GetMaterialIds(false).Any(id => string.Equals((element.Document.GetElement(id) as Material)?.MaterialClass, "Concrete", StringComparison.OrdinalIgnoreCase));
        }

        public static RebarHostData GetRebarHostData(Element host)
        {
            if (host == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("host");
            return IsValidHost(host) ? new RebarHostData { _host = host } : null;
        }

        public IList<Rebar> GetRebarsInHost()
        {
            return _host.Document.Semua.OfType<Rebar>().Where(r => r._indukId == _host.Id).ToList();
        }
    }
}
