// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Elemen host: dinding (kurva lokasi x tebal tipe x tinggi) dan pelat (lantai, plafon, atap, toposolid: loop
// sketsa x tebal tipe). Tebal dari CompoundStructure tipenya. Geometrinya dihitung dari data itu tiap kali
// diminta, lalu dikurangi pemotongnya (void instance, gabungan, opening): jadi selalu mengikuti perubahan.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public enum ShellLayerType { Exterior = 0, Interior = 1 }

    /// <summary>Satu lapisan struktur: tebal (kaki), fungsi, material.</summary>
    [Serializable]
    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer() { Function = MaterialFunctionAssignment.Structure; MaterialId = ElementId.InvalidElementId; }

        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
        public int LayerId { get; internal set; }
    }

    /// <summary>Susunan lapisan tipe dinding / lantai / atap, dari sisi luar (atas) ke dalam (bawah).</summary>
    [Serializable]
    public partial class CompoundStructure
    {
        internal List<CompoundStructureLayer> _lapis = new List<CompoundStructureLayer>();
        internal int _intiAwal, _intiAkhir;

        internal CompoundStructure() { }

        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
        {
            if (layers == null || layers.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("At least one layer is required.");
            var cs = new CompoundStructure();
            cs.SetLayers(layers);
            return cs;
        }

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            return CreateSimpleCompoundStructure(new List<CompoundStructureLayer> { new CompoundStructureLayer(width, layerFunction, materialId) });
        }

        public int LayerCount { get { return _lapis.Count; } }

        public IList<CompoundStructureLayer> GetLayers()
        {
            return _lapis.Select((l, i) => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId) { LayerId = i }).ToList();
        }

        public void SetLayers(IList<CompoundStructureLayer> layers)
        {
            if (layers == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("layers");
            foreach (CompoundStructureLayer l in layers)
                if (l == null || l.Width < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("A layer width cannot be negative.");
            _lapis = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
            for (int i = 0; i < _lapis.Count; i++) _lapis[i].LayerId = i;
            // Lapisan struktur menjadi inti; tanpa itu seluruhnya inti.
            int a = _lapis.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
            int b = _lapis.FindLastIndex(l => l.Function == MaterialFunctionAssignment.Structure);
            _intiAwal = a < 0 ? 0 : a;
            _intiAkhir = b < 0 ? _lapis.Count - 1 : b;
        }

        public double GetWidth() { return _lapis.Sum(l => l.Width); }
        public double GetLayerWidth(int layerIdx) { return Lapis(layerIdx).Width; }
        public void SetLayerWidth(int layerIdx, double width)
        {
            if (width < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The width cannot be negative.");
            Lapis(layerIdx).Width = width;
        }
        public ElementId GetMaterialId(int layerIdx) { return Lapis(layerIdx).MaterialId; }
        public void SetMaterialId(int layerIdx, ElementId materialId) { Lapis(layerIdx).MaterialId = materialId ?? ElementId.InvalidElementId; }
        public MaterialFunctionAssignment GetLayerFunction(int layerIdx) { return Lapis(layerIdx).Function; }
        public int GetFirstCoreLayerIndex() { return _intiAwal; }
        public int GetLastCoreLayerIndex() { return _intiAkhir; }

        public int GetNumberOfShellLayers(ShellLayerType shellLayerType)
        {
            return shellLayerType == ShellLayerType.Exterior ? _intiAwal : _lapis.Count - 1 - _intiAkhir;
        }

        private CompoundStructureLayer Lapis(int i)
        {
            if (i < 0 || i >= _lapis.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("layerIdx", "The layer index is out of range.");
            return _lapis[i];
        }

        internal CompoundStructure Salin()
        {
            var cs = new CompoundStructure();
            cs.SetLayers(_lapis);
            return cs;
        }
    }

    /// <summary>Tipe elemen host: susunan lapisannya.</summary>
    [Serializable]
    public partial class HostObjAttributes : ElementType
    {
        internal CompoundStructure _susunan;

        internal HostObjAttributes() { }

        public CompoundStructure GetCompoundStructure() { return _susunan == null ? null : _susunan.Salin(); }

        public void SetCompoundStructure(CompoundStructure structure)
        {
            if (structure == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("structure");
            if (structure.LayerCount == 0 || structure.GetWidth() <= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The compound structure is not valid for this type.");
            Sah();
            _dok.Ubah(this);
            _susunan = structure.Salin();
        }

        internal double Tebal { get { return _susunan == null ? 0 : _susunan.GetWidth(); } }

        internal override void MaterialLain(List<ElementId> hasil)
        {
            if (_susunan == null) return;
            foreach (CompoundStructureLayer l in _susunan._lapis)
                if (l.MaterialId != ElementId.InvalidElementId && !hasil.Contains(l.MaterialId) && _dok.GetElement(l.MaterialId) != null)
                    hasil.Add(l.MaterialId);
        }
    }

    /// <summary>Lokasi elemen bersketsa (lantai, atap...): bisa dipindah; sketsanya ikut lewat Element.Pindahkan.</summary>
    [Serializable]
    internal sealed class LokasiSketsa : Location
    {
        internal override void Transformasi(Transform t) { }
    }

    /// <summary>Elemen host yang bisa dipotong void, digabung, dan menampung opening.</summary>
    [Serializable]
    public abstract partial class HostObject : Element
    {
        internal HostObject()
        {
            Deklarasi(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, SpecTypeId.String.Text, "");
            Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
            DeklarasiTurunan(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, SpecTypeId.Area);
            DeklarasiTurunan(BuiltInParameter.HOST_VOLUME_COMPUTED, StorageType.Double, SpecTypeId.Volume);
        }

        // ---- pelat (lantai, plafon, atap, toposolid): loop sketsa datar, tebal dari tipe

        internal List<List<Curve>> _sketsa = new List<List<Curve>>();

        /// <summary>Ketinggian acuan pelat: muka atas (lantai, toposolid) atau muka bawah (plafon, atap).</summary>
        internal virtual double Acuan { get { return ElevasiLevel + Convert.ToDouble(NilaiParam(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) ?? 0.0); } }
        internal virtual bool DariBawah { get { return false; } }

        internal override List<Solid> SolidDasar()
        {
            var hasil = new List<Solid>();
            double t = Tebal;
            if (t <= 0 || _sketsa.Count == 0) return hasil;
            Solid s = Tegak(_sketsa, DariBawah ? Acuan : Acuan - t, t);
            if (s != null) hasil.Add(s);
            return hasil;
        }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            if (_sketsa.Count == 0) return;
            _sketsa = _sketsa.Select(l => l.Select(c => c.CreateTransformed(t)).ToList()).ToList();
            // Geseran tegak pelat menjadi offset terhadap level.
            double dz = t.OfPoint(XYZ.Zero).Z;
            if (Math.Abs(dz) > 1e-12)
                SetNilaiParam(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, Convert.ToDouble(NilaiParam(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) ?? 0.0) + dz);
        }

        /// <summary>Sketsa dari loop kurva: tiap loop harus tertutup dan datar.</summary>
        internal static List<List<Curve>> Sketsa(IList<CurveLoop> loops)
        {
            if (loops == null || loops.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("At least one curve loop is required.");
            var hasil = new List<List<Curve>>();
            foreach (CurveLoop l in loops)
            {
                if (l == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profile");
                List<Curve> k = l.ToList();
                if (k.Count == 0 || l.IsOpen())
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curve loops must be closed.");
                if (!l.HasPlane() || Math.Abs(Math.Abs(l.GetPlane().Normal.Z) - 1) > 1e-9)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curve loops must lie in a horizontal plane.");
                hasil.Add(k.Select(c => c.Clone()).ToList());
            }
            return hasil;
        }

        /// <summary>Pelat baru: tipe, level, sketsa; sketsa di atas/bawah level menjadi offset.</summary>
        internal static T Pelat<T>(Document document, T e, IList<CurveLoop> profile, ElementId typeId, ElementId levelId) where T : HostObject
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("This element cannot be created in a family document.");
            var tipe = typeId == null ? null : document.GetElement(typeId) as HostObjAttributes;
            if (tipe == null || tipe._kategoriId != e._kategoriId) throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not a type of this element.");
            var lv = levelId == null ? null : document.GetElement(levelId) as Level;
            if (lv == null) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            e._tipeId = tipe.Id;
            e._levelId = lv.Id;
            e._sketsa = Sketsa(profile);
            e._lokasi = new LokasiSketsa();
            e.SetNilaiParam(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, e._sketsa[0][0].GetEndPoint(0).Z - lv.ProjectElevation);
            return document.Tambah(e);
        }

        /// <summary>Loop sketsa (salinan).</summary>
        internal IList<CurveLoop> LoopSketsa() { return _sketsa.Select(l => CurveLoop.Create(l.Select(c => c.Clone()).ToList())).ToList(); }

        /// <summary>Elemen host ikut terhapus bersama levelnya.</summary>
        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == _levelId; }

        /// <summary>Seperti Revit: nama elemen host adalah nama tipenya.</summary>
        internal override string NamaElemen()
        {
            HostObjAttributes t = Tipe;
            return t != null ? t.Name : base.NamaElemen();
        }

        internal HostObjAttributes Tipe { get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as HostObjAttributes; } }

        internal double Tebal { get { HostObjAttributes t = Tipe; return t == null ? 0 : t.Tebal; } }

        /// <summary>Elevasi level elemen ini (0 tanpa level).</summary>
        internal double ElevasiLevel
        {
            get
            {
                Level l = _dok == null ? null : _dok.GetElement(_levelId) as Level;
                return l == null ? 0 : l.ProjectElevation;
            }
        }

        internal override IEnumerable<GeometryObject> AmbilGeometri(Options options)
        {
            List<Solid> dasar = SolidDasar();
            foreach (Opening o in _dok.Semua.OfType<Opening>())
                if (o._indukId == _id) o.Lubangi(dasar);
            return Potongan.Terapkan(this, dasar);
        }

        internal override object BacaTurunan(DefParam d)
        {
            switch (d.Bawaan)
            {
                case BuiltInParameter.HOST_VOLUME_COMPUTED:
                    return Potongan.Volume(AmbilGeometri(null));
                case BuiltInParameter.HOST_AREA_COMPUTED:
                    return Luas();
            }
            return base.BacaTurunan(d);
        }

        /// <summary>Luas host: luas muka atas pelat; dinding meng-override (muka sisinya).</summary>
        internal virtual double Luas()
        {
            double luas = 0;
            foreach (Solid s in AmbilGeometri(null).OfType<Solid>())
                foreach (Face f in s.Faces)
                {
                    var pf = f as PlanarFace;
                    if (pf != null && pf.FaceNormal.Z > 1 - 1e-6) luas += pf.Area;
                }
            return luas;
        }

        /// <summary>Loop profil tertutup menjadi solid tegak setebal tinggi mulai dari ketinggian z.</summary>
        internal static Solid Tegak(IList<List<Curve>> loops, double z, double tinggi)
        {
            if (tinggi <= 1e-9 || loops.Count == 0) return null;
            var profil = new List<CurveLoop>();
            foreach (List<Curve> loop in loops)
            {
                var ratakan = loop.Select(c => c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - c.GetEndPoint(0).Z)))).ToList();
                profil.Add(CurveLoop.Create(ratakan));
            }
            return GeometryCreationUtilities.CreateExtrusionGeometry(profil, XYZ.BasisZ, tinggi);
        }
    }

    // ------------------------------------------------------------------ dinding

    [Serializable]
    public partial class WallType : HostObjAttributes
    {
        internal WallKind _jenis = WallKind.Basic;

        internal WallType()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Walls);
            DeklarasiTurunan(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, StorageType.Double, SpecTypeId.Length);
            Deklarasi(BuiltInParameter.ALL_MODEL_TYPE_MARK, StorageType.String, SpecTypeId.String.Text, "");
        }

        public WallKind Kind { get { return _jenis; } }
        public double Width { get { return Tebal; } }

        internal override string NamaKeluarga()
        {
            switch (_jenis)
            {
                case WallKind.Curtain: return "Curtain Wall";
                case WallKind.Stacked: return "Stacked Wall";
                default: return "Basic Wall";
            }
        }

        internal override object BacaTurunan(DefParam d)
        {
            if (d.Bawaan == BuiltInParameter.WALL_ATTR_WIDTH_PARAM) return Tebal;
            return base.BacaTurunan(d);
        }

        internal static WallType Buat(Document doc, string nama, WallKind jenis, double tebal, ElementId material)
        {
            var t = new WallType { _nama = nama, _jenis = jenis };
            if (jenis == WallKind.Basic)
                t._susunan = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, tebal, material);
            return doc.Tambah(t);
        }
    }

    /// <summary>Dinding: kurva lokasi (garis tengah), tipe, level dasar, offset dasar, tinggi atau level atas.</summary>
    [Serializable]
    public partial class Wall : HostObject
    {
        internal bool _balik;

        internal Wall()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Walls);
            DeklarasiTurunan(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, SpecTypeId.Length);
            DeklarasiTurunan(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, null, false);
            Deklarasi(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, SpecTypeId.Length, 0.0);
            Deklarasi(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, null, ElementId.InvalidElementId);
            Deklarasi(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, SpecTypeId.Length, 0.0);
            DeklarasiTurunan(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, SpecTypeId.Length, false);
            Deklarasi(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, SpecTypeId.Boolean.YesNo, 0);
        }

        public WallType WallType
        {
            get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as WallType; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                ChangeTypeId(value.Id);
            }
        }

        public double Width { get { return Tebal; } }
        public bool Flipped { get { return _balik; } }
        public bool StructuralUsage { get { return Convert.ToInt32(NilaiParam(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)) == 1; } }

        public void Flip() { Sah(); _dok.Ubah(this); _balik = !_balik; }

        /// <summary>Arah muka luar: kanan dari arah kurva (kiri bila dibalik).</summary>
        public XYZ Orientation
        {
            get
            {
                Curve c = Kurva;
                XYZ arah = c.ComputeDerivatives(0.5, true).BasisX.Normalize();
                XYZ luar = new XYZ(arah.Y, -arah.X, 0);
                return _balik ? luar.Negate() : luar;
            }
        }

        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural)
        {
            Level lv = AmbilLevel(document, levelId);
            ElementId tipe = document.GetDefaultElementTypeId(ElementTypeGroup.WallType);
            double tinggi = 10.0;
            Level atas = document.Semua.OfType<Level>().Where(l => l.ProjectElevation > lv.ProjectElevation + 1e-9)
                .OrderBy(l => l.ProjectElevation).FirstOrDefault();
            if (atas != null) tinggi = atas.ProjectElevation - lv.ProjectElevation;
            return Create(document, curve, tipe, levelId, tinggi, 0.0, false, structural);
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("Walls cannot be created in a family document.");
            if (!curve.IsBound || !(curve is Line || curve is Arc))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The wall curve must be a bound line or arc.");
            if (curve.Length < 1.0 / 256)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short for a wall.");
            if (Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z) > 1e-9 || (curve is Arc && Math.Abs(((Arc)curve).Normal.Z) < 1 - 1e-9))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The wall curve must lie in a horizontal plane.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("height", "The wall height must be positive.");
            Level lv = AmbilLevel(document, levelId);
            var tipe = wallTypeId == null ? null : document.GetElement(wallTypeId) as WallType;
            if (tipe == null) throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            var w = new Wall { _tipeId = tipe.Id, _levelId = lv.Id, _balik = flip };
            // Kurva lokasi diletakkan di ketinggian level; ketinggian dasar dari level + offset.
            double z = lv.ProjectElevation - curve.GetEndPoint(0).Z;
            w._lokasi = new LocationCurve(curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z))));
            w.SetNilaiParam(BuiltInParameter.WALL_BASE_OFFSET, offset);
            w.SetNilaiParam("Tinggi", height);
            w.SetNilaiParam(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0);
            return document.Tambah(w);
        }

        private static Level AmbilLevel(Document document, ElementId levelId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            var lv = levelId == null ? null : document.GetElement(levelId) as Level;
            if (lv == null) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            return lv;
        }

        internal Curve Kurva { get { return ((LocationCurve)_lokasi).Curve; } }

        internal double Dasar { get { return ElevasiLevel + Convert.ToDouble(NilaiParam(BuiltInParameter.WALL_BASE_OFFSET) ?? 0.0); } }

        /// <summary>Tinggi: sampai level atas + offset bila dibatasi level, selain itu tinggi bebasnya.</summary>
        internal double Tinggi
        {
            get
            {
                var atas = NilaiParam(BuiltInParameter.WALL_HEIGHT_TYPE) as ElementId;
                Level l = atas == null || _dok == null ? null : _dok.GetElement(atas) as Level;
                if (l != null) return l.ProjectElevation + Convert.ToDouble(NilaiParam(BuiltInParameter.WALL_TOP_OFFSET) ?? 0.0) - Dasar;
                return Convert.ToDouble(NilaiParam("Tinggi") ?? 0.0);
            }
        }

        internal override List<Solid> SolidDasar()
        {
            var hasil = new List<Solid>();
            double w = Tebal;
            if (w <= 0 || _lokasi == null) return hasil;
            if (_profil != null) { Solid sp = SolidProfil(); if (sp != null) hasil.Add(sp); return hasil; }
            Curve c = Kurva;
            List<Curve> loop = Pita(c, w / 2);
            Solid s = Tegak(new List<List<Curve>> { loop }, Dasar, Tinggi);
            if (s != null) hasil.Add(s);
            return hasil;
        }

        /// <summary>Loop tertutup selebar 2h di sekeliling kurva (garis atau busur datar).</summary>
        internal static List<Curve> Pita(Curve c, double h)
        {
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            var arc = c as Arc;
            if (arc == null)
            {
                XYZ d = (b - a).Normalize();
                XYZ n = new XYZ(-d.Y, d.X, 0) * h;
                XYZ p1 = a - n, p2 = b - n, p3 = b + n, p4 = a + n;
                return new List<Curve> { Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p4), Line.CreateBound(p4, p1) };
            }
            XYZ pusat = arc.Center;
            double r = arc.Radius;
            if (h >= r) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The wall is thicker than its arc's diameter.");
            XYZ tengah = arc.Evaluate(0.5, true);
            Func<XYZ, double, XYZ> geser = (p, k) => pusat + (p - pusat).Normalize() * k;
            Curve luar = Arc.Create(geser(a, r + h), geser(b, r + h), geser(tengah, r + h));
            Curve dalam = Arc.Create(geser(b, r - h), geser(a, r - h), geser(tengah, r - h));
            return new List<Curve> { luar, Line.CreateBound(geser(b, r + h), geser(b, r - h)), dalam, Line.CreateBound(geser(a, r - h), geser(a, r + h)) };
        }

        /// <summary>Luas dinding: panjang x tinggi, dikurangi lubang (dibaca dari volume / tebal).</summary>
        internal override double Luas()
        {
            double w = Tebal;
            if (w <= 0) return 0;
            return Potongan.Volume(AmbilGeometri(null)) / w;
        }

        internal override object BacaTurunan(DefParam d)
        {
            switch (d.Bawaan)
            {
                case BuiltInParameter.CURVE_ELEM_LENGTH: return _lokasi == null ? 0.0 : Kurva.Length;
                case BuiltInParameter.WALL_BASE_CONSTRAINT: return _levelId;
                case BuiltInParameter.WALL_USER_HEIGHT_PARAM: return Tinggi;
            }
            return base.BacaTurunan(d);
        }

        internal override void TulisTurunan(DefParam d, object nilai)
        {
            switch (d.Bawaan)
            {
                case BuiltInParameter.WALL_BASE_CONSTRAINT:
                    if (!(_dok.GetElement((ElementId)nilai) is Level))
                        throw new Autodesk.Revit.Exceptions.ArgumentException("The base constraint must be a level.");
                    _levelId = (ElementId)nilai;
                    return;
                case BuiltInParameter.WALL_USER_HEIGHT_PARAM:
                    if ((double)nilai <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The wall height must be positive.");
                    SetNilaiParam("Tinggi", (double)nilai);
                    return;
            }
            base.TulisTurunan(d, nilai);
        }
    }

    // ------------------------------------------------------------------ pelat

    [Serializable]
    public partial class FloorType : HostObjAttributes
    {
        internal FloorType()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Floors);
            Deklarasi(BuiltInParameter.ALL_MODEL_TYPE_MARK, StorageType.String, SpecTypeId.String.Text, "");
        }

        public bool IsFoundationSlab { get; internal set; }
        internal override string NamaKeluarga() { return "Floor"; }
    }

    /// <summary>Dasar lantai dan plafon.</summary>
    [Serializable]
    public abstract partial class CeilingAndFloor : HostObject
    {
        internal CeilingAndFloor() { Deklarasi(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, SpecTypeId.Length, 0.0); }
    }

    [Serializable]
    public partial class Floor : CeilingAndFloor
    {
        internal Floor()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Floors);
            DeklarasiTurunan(BuiltInParameter.SCHEDULE_LEVEL_PARAM, StorageType.ElementId, null, false);
            Deklarasi(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, StorageType.Integer, SpecTypeId.Boolean.YesNo, 0);
        }

        public FloorType FloorType
        {
            get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as FloorType; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                ChangeTypeId(value.Id);
            }
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            return Create(document, profile, floorTypeId, levelId, false, null, 0.0);
        }

        /// <summary>
        /// This stub ignores the slopeArrow and slope arguments, so the floor always comes out
        /// flat, whereas in Revit a slope arrow with a non-zero slope gives a sloped floor.
        /// </summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            var f = new Floor();
            f.SetNilaiParam(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, isStructural ? 1 : 0);
            return Pelat(document, f, profile, floorTypeId, levelId);
        }

        internal override object BacaTurunan(DefParam d)
        {
            if (d.Bawaan == BuiltInParameter.SCHEDULE_LEVEL_PARAM) return _levelId;
            return base.BacaTurunan(d);
        }

        internal override void TulisTurunan(DefParam d, object nilai)
        {
            if (d.Bawaan == BuiltInParameter.SCHEDULE_LEVEL_PARAM)
            {
                if (!(_dok.GetElement((ElementId)nilai) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("The level is not valid.");
                _levelId = (ElementId)nilai;
                return;
            }
            base.TulisTurunan(d, nilai);
        }

    }

    [Serializable]
    public partial class CeilingType : HostObjAttributes
    {
        internal CeilingType() { _kategoriId = new ElementId(BuiltInCategory.OST_Ceilings); }
        internal override string NamaKeluarga() { return "Compound Ceiling"; }
    }

    [Serializable]
    public partial class Ceiling : CeilingAndFloor
    {
        internal Ceiling()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Ceilings);
        }

        internal override bool DariBawah { get { return true; } }

        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            return Pelat(document, new Ceiling(), profile, ceilingTypeId, levelId);
        }
    }

    [Serializable]
    public partial class RoofType : HostObjAttributes
    {
        internal RoofType() { _kategoriId = new ElementId(BuiltInCategory.OST_Roofs); }
        internal override string NamaKeluarga() { return "Basic Roof"; }
    }

    /// <summary>Atap datar: loop jejak, dasarnya di level + offset, setebal tipenya ke atas.</summary>
    [Serializable]
    public partial class RoofBase : HostObject
    {
        internal RoofBase()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Roofs);
            Deklarasi(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, SpecTypeId.Length, 0.0);
        }

        public RoofType RoofType { get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as RoofType; } }

        internal override bool DariBawah { get { return true; } }

    }

    [Serializable]
    public partial class FootPrintRoof : RoofBase
    {
        internal FootPrintRoof() { }
    }

    [Serializable]
    public partial class ToposolidType : HostObjAttributes
    {
        internal ToposolidType() { _kategoriId = new ElementId(BuiltInCategory.OST_Toposolid); }
        internal override string NamaKeluarga() { return "Toposolid"; }
    }

    /// <summary>Toposolid: pelat tanah, muka atasnya di level + offset.</summary>
    [Serializable]
    public partial class Toposolid : HostObject
    {
        internal Toposolid()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Toposolid);
            Deklarasi(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, SpecTypeId.Length, 0.0);
        }

        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId topoTypeId, ElementId levelId)
        {
            return Pelat(document, new Toposolid(), profileLoops, topoTypeId, levelId);
        }
    }
}
