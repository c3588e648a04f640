// Stand-in for Autodesk Revit's API (RevitAPI.dll): View dan jenisnya (denah, 3D, potongan, drafting, sheet), ViewFamilyType, Viewport.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5, DrawingSheet = 6,
        ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11, SystemBrowser = 12, EngineeringPlan = 115,
        AreaPlan = 116, Section = 117, Detail = 118, CostReport = 119, LoadsReport = 120, PresureLossReport = 121,
        ColumnSchedule = 122, PanelSchedule = 123, Walkthrough = 124, Rendering = 125, SystemsAnalysisReport = 126, Internal = 214
    }

    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional = 1, Walkthrough = 2, ImageView = 3, Schedule = 4, CostReport = 5, LoadsReport = 6,
        PressureLossReport = 7, PanelSchedule = 8, GraphicalColumnSchedule = 9, StructuralPlan = 10, Elevation = 11,
        Section = 12, Detail = 13, FloorPlan = 14, CeilingPlan = 15, AreaPlan = 16, Drafting = 17, Legend = 18, Sheet = 19,
        SystemsAnalysisReport = 20
    }

    public enum DisplayStyle
    {
        Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6,
        FlatColors = 7, RealisticWithEdges = 8
    }

    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }
    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }
    public enum TemporaryViewMode
    {
        RevealHiddenElements = 0, TemporaryHideIsolate = 1, WorksharingDisplay = 2, RevealConstraints = 3,
        TemporaryViewProperties = 4, ExplodedView = 5
    }

    /// <summary>Tipe view: menentukan keluarga view (denah, 3D, potongan, ...).</summary>
    [Serializable]
    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamily _keluarga;

        internal ViewFamilyType(ViewFamily keluarga, string nama) { _keluarga = keluarga; _nama = nama; }

        public ViewFamily ViewFamily { get { return _keluarga; } }

        internal override string NamaKeluarga()
        {
            switch (_keluarga)
            {
                case ViewFamily.ThreeDimensional: return "3D View";
                case ViewFamily.FloorPlan: return "Floor Plan";
                case ViewFamily.CeilingPlan: return "Ceiling Plan";
                case ViewFamily.StructuralPlan: return "Structural Plan";
                case ViewFamily.Section: return "Section";
                case ViewFamily.Detail: return "Detail View";
                case ViewFamily.Elevation: return "Elevation";
                case ViewFamily.Drafting: return "Drafting View";
                case ViewFamily.Legend: return "Legend";
                case ViewFamily.Sheet: return "Sheet";
                case ViewFamily.Schedule: return "Schedule";
                default: return _keluarga.ToString();
            }
        }
    }

    /// <summary>
    /// Dasar view: jenis, skala, detail, bingkai pandang (Origin, ViewDirection ke arah penonton,
    /// RightDirection, UpDirection), crop box, template, penimpaan grafis, sembunyi/isolasi.
    /// </summary>
    [Serializable]
    public partial class View : Element
    {
        internal ViewType _jenis;
        internal int _skala = 100;
        internal ViewDetailLevel _detail = ViewDetailLevel.Medium;
        internal DisplayStyle _gaya = DisplayStyle.HLR;
        internal bool _templat;
        internal ElementId _templatId = ElementId.InvalidElementId;
        internal ElementId _indukView = ElementId.InvalidElementId;
        internal XYZ _asal = XYZ.Zero, _arah = XYZ.BasisZ, _kanan = XYZ.BasisX, _atas = XYZ.BasisY;
        internal BoundingBoxXYZ _crop;
        internal bool _cropAktif, _cropTampak;
        internal bool _anotasiSembunyi;
        internal Dictionary<long, OverrideGraphicSettings> _timpaElemen = new Dictionary<long, OverrideGraphicSettings>();
        internal Dictionary<long, OverrideGraphicSettings> _timpaKategori = new Dictionary<long, OverrideGraphicSettings>();
        internal HashSet<long> _kategoriSembunyi = new HashSet<long>();
        internal HashSet<long> _sembunyi = new HashSet<long>();
        internal HashSet<long> _isolasi;
        internal HashSet<long> _sembunyiSementara = new HashSet<long>();

        internal View(ViewType jenis)
        {
            _jenis = jenis;
            _kategoriId = new ElementId(BuiltInCategory.OST_Views);
            DeklarasiTurunan(BuiltInParameter.VIEW_NAME, StorageType.String, SpecTypeId.String.Text, false);
            DeklarasiTurunan(BuiltInParameter.VIEW_SCALE, StorageType.Integer, SpecTypeId.Int.Integer, false);
        }

        internal override object BacaTurunan(DefParam d)
        {
            if (d.Bawaan == BuiltInParameter.VIEW_NAME) return Name;
            if (d.Bawaan == BuiltInParameter.VIEW_SCALE) return _skala;
            return base.BacaTurunan(d);
        }

        internal override void TulisTurunan(DefParam d, object nilai)
        {
            if (d.Bawaan == BuiltInParameter.VIEW_NAME) { Name = (string)nilai; return; }
            if (d.Bawaan == BuiltInParameter.VIEW_SCALE) { Scale = Convert.ToInt32(nilai); return; }
            base.TulisTurunan(d, nilai);
        }

        /// <summary>Nama view unik di antara view sejenis (seperti Revit).</summary>
        internal override void SetNama(string nama)
        {
            if (_dok != null && _dok.Semua.OfType<View>().Any(v => v != this && v.NamaBentrok(this) && v.Name == nama))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique; \"" + nama + "\" is already in use.");
            base.SetNama(nama);
        }

        internal virtual bool NamaBentrok(View lain) { return lain._jenis == _jenis && lain._templat == _templat; }

        /// <summary>Nama belum dipakai view sejenis: "dasar", lalu "dasar (1)", "dasar (2)", ...</summary>
        internal static string NamaUnik(Document doc, View v, string dasar)
        {
            Func<string, bool> dipakai = n => doc.Semua.OfType<View>().Any(x => x != v && x.NamaBentrok(v) && x._nama == n);
            if (!dipakai(dasar)) return dasar;
            for (int i = 1; ; i++) if (!dipakai(dasar + " (" + i + ")")) return dasar + " (" + i + ")";
        }

        /// <summary>Nama berurut pertama yang bebas: "awalan1", "awalan2", ...</summary>
        internal static string NamaBerurut(Document doc, View v, string awalan)
        {
            for (int i = 1; ; i++)
                if (!doc.Semua.OfType<View>().Any(x => x != v && x.NamaBentrok(v) && x._nama == awalan + i)) return awalan + i;
        }

        public ViewType ViewType { get { return _jenis; } }
        public bool IsTemplate { get { return _templat; } }
        public bool CanBePrinted { get { return !_templat && _jenis != ViewType.ProjectBrowser && _jenis != ViewType.SystemBrowser && _jenis != ViewType.Internal; } }

        public int Scale
        {
            get { return _skala; }
            set
            {
                if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "Skala harus 1..24000.");
                Sah(); _dok.Ubah(this);
                _skala = value;
            }
        }

        public ViewDetailLevel DetailLevel
        {
            get { return _detail; }
            set { Sah(); _dok.Ubah(this); _detail = value; }
        }

        public DisplayStyle DisplayStyle
        {
            get { return _gaya; }
            set { Sah(); _dok.Ubah(this); _gaya = value; }
        }

        public ElementId ViewTemplateId
        {
            get { return _templatId; }
            set
            {
                Sah();
                if (value != null && value != ElementId.InvalidElementId)
                {
                    View t = _dok.GetElement(value) as View;
                    if (t == null || !t._templat) throw new Autodesk.Revit.Exceptions.ArgumentException("viewTemplateId is not a valid view template.");
                }
                _dok.Ubah(this);
                _templatId = value ?? ElementId.InvalidElementId;
            }
        }

        /// <summary>Level yang melahirkan view denah; null untuk view lain.</summary>
        public Level GenLevel { get { return _dok == null ? null : _dok.GetElement(LevelId) as Level; } }

        public XYZ Origin { get { return _asal; } }
        public XYZ ViewDirection { get { return _arah; } }
        public XYZ RightDirection { get { return _kanan; } }
        public XYZ UpDirection { get { return _atas; } }

        public BoundingBoxXYZ CropBox
        {
            get { return _crop == null ? null : Salin(_crop); }
            set
            {
                Sah();
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                _dok.Ubah(this);
                _crop = Salin(value);
            }
        }
        public bool CropBoxActive { get { return _cropAktif; } set { Sah(); _dok.Ubah(this); _cropAktif = value; } }
        public bool CropBoxVisible { get { return _cropTampak; } set { Sah(); _dok.Ubah(this); _cropTampak = value; } }

        internal static BoundingBoxXYZ Salin(BoundingBoxXYZ b)
        {
            return new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = b.Transform, Enabled = b.Enabled };
        }

        /// <summary>Batas view di kertas (kaki kertas): crop box dibagi skala; tanpa crop box, luas isi miliknya.</summary>
        public BoundingBoxUV Outline
        {
            get
            {
                if (_crop == null) return BatasIsi();
                double s = _skala;
                return new BoundingBoxUV(_crop.Min.X / s, _crop.Min.Y / s, _crop.Max.X / s, _crop.Max.Y / s);
            }
        }

        public bool AreAnnotationCategoriesHidden
        {
            get { return _anotasiSembunyi; }
            set { Sah(); _dok.Ubah(this); _anotasiSembunyi = value; }
        }

        // ===== penimpaan grafis =====

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Sah();
            if (elementId == null || _dok.GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not a valid element.");
            if (overrideGraphicSettings == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("overrideGraphicSettings");
            if (_templat) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is a template.");
            _dok.Ubah(this);
            if (overrideGraphicSettings.Kosong) _timpaElemen.Remove(elementId.Value);
            else _timpaElemen[elementId.Value] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        /// <summary>
        /// A null elementId fails here with a NullReferenceException when its Value is read, where
        /// Revit throws an ArgumentNullException.
        /// </summary>
        public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
        {
            OverrideGraphicSettings o;
            return _timpaElemen.TryGetValue(elementId.Value, out o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
        }

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Sah();
            if (overrideGraphicSettings == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("overrideGraphicSettings");
            if (!_dok._isi.Kategori.ContainsKey(categoryId.Value)) throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a valid category.");
            _dok.Ubah(this);
            _timpaKategori[categoryId.Value] = new OverrideGraphicSettings(overrideGraphicSettings);
        }

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId)
        {
            OverrideGraphicSettings o;
            return _timpaKategori.TryGetValue(categoryId.Value, out o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
        }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Sah();
            if (!_dok._isi.Kategori.ContainsKey(categoryId.Value)) throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a valid category.");
            _dok.Ubah(this);
            if (hide) _kategoriSembunyi.Add(categoryId.Value); else _kategoriSembunyi.Remove(categoryId.Value);
        }

        public bool GetCategoryHidden(ElementId categoryId) { return _kategoriSembunyi.Contains(categoryId.Value); }

        // ===== sembunyi dan isolasi =====

        public void HideElements(ICollection<ElementId> elementIds)
        {
            Sah();
            foreach (ElementId id in elementIds)
            {
                Element e = _dok.GetElement(id);
                if (e == null || e is View || e is ElementType) throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " cannot be hidden in this view.");
            }
            _dok.Ubah(this);
            foreach (ElementId id in elementIds) _sembunyi.Add(id.Value);
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            Sah(); _dok.Ubah(this);
            _isolasi = new HashSet<long>(elementIds.Select(x => x.Value));
        }
        public void HideElementsTemporary(ICollection<ElementId> elementIds)
        {
            Sah(); _dok.Ubah(this);
            foreach (ElementId id in elementIds) _sembunyiSementara.Add(id.Value);
        }

        bool LolosSementara(long id) { return (_isolasi == null || _isolasi.Contains(id)) && !_sembunyiSementara.Contains(id); }

        /// <summary>
        /// Elemen tampak di view ini (untuk FilteredElementCollector(doc, viewId)): elemen milik view
        /// ini, atau elemen model bila view menampilkan model dan kotaknya masuk jangkauan view;
        /// tidak disembunyikan (elemen, kategori, sembunyi/isolasi sementara).
        /// </summary>
        internal bool Menampilkan(Element e)
        {
            if (e == null || e is View || e is ElementType || e == this) return false;
            if (this is ViewSchedule) return ((ViewSchedule)this).Memuat(e);
            if (_sembunyi.Contains(e.Id.Value) || !LolosSementara(e.Id.Value) || _kategoriSembunyi.Contains(e._kategoriId.Value)) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            if (!TampilkanModel || !KategoriModel(e)) return false;
            if (_anotasiSembunyi && e.Category != null && e.Category.CategoryType == CategoryType.Annotation) return false;
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            if (b == null)
            {
                // tanpa geometri: letaknya dipakai; datum (level) hanya tampak di potongan/tampak
                Location l = e.Location;
                if (l is LocationPoint) b = BoundingBoxXYZ.Dari(new[] { ((LocationPoint)l).Point });
                else if (l is LocationCurve && ((LocationCurve)l).Curve != null) b = BoundingBoxXYZ.Dari(((LocationCurve)l).Curve.Tessellate());
                else return e is DatumPlane && this is ViewSection;
            }
            return DalamJangkauan(b);
        }

        static bool KategoriModel(Element e)
        {
            Category c = e.Category;
            return c != null && c.CategoryType != CategoryType.Internal && c.CategoryType != CategoryType.Invalid;
        }

        internal virtual bool TampilkanModel { get { return true; } }
        internal virtual bool DalamJangkauan(BoundingBoxXYZ b)
        {
            if (!_cropAktif || _crop == null) return true;
            return Potong2D(b, _crop);
        }

        /// <summary>Kotak model (sudut-sudutnya) bertumpuk dengan crop box pada bidang view.</summary>
        internal static bool Potong2D(BoundingBoxXYZ b, BoundingBoxXYZ crop)
        {
            Transform inv = crop.Transform.Inverse;
            List<XYZ> p = b.Sudut().Select(inv.OfPoint).ToList();
            return p.Max(q => q.X) >= crop.Min.X && p.Min(q => q.X) <= crop.Max.X && p.Max(q => q.Y) >= crop.Min.Y && p.Min(q => q.Y) <= crop.Max.Y;
        }

        // ===== duplikasi =====

        public bool CanViewBeDuplicated(ViewDuplicateOption option)
        {
            if (_templat) return option == ViewDuplicateOption.Duplicate;
            switch (_jenis)
            {
                case ViewType.DrawingSheet:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                case ViewType.Internal:
                    return false;
                case ViewType.Legend:
                case ViewType.DraftingView:
                case ViewType.Schedule:
                    return option != ViewDuplicateOption.AsDependent;
                default:
                    return option != ViewDuplicateOption.AsDependent || (_jenis != ViewType.ThreeD && _indukView == ElementId.InvalidElementId);
            }
        }

        /// <summary>Salinan view; WithDetailing ikut menyalin elemen milik view (anotasi, garis detail).</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            Sah();
            if (!CanViewBeDuplicated(duplicateOption)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated with this option.");
            _dok.PastikanBisaUbah();
            View salin = (View)Document.Deserialisasi(Document.Serialisasi(this));
            salin._nama = NamaUnik(_dok, salin, duplicateOption == ViewDuplicateOption.AsDependent ? Name + " - Dependent 1" : Name + " Copy 1");
            if (duplicateOption == ViewDuplicateOption.AsDependent) salin._indukView = Id;
            _dok.Tambah(salin);
            bool detail = duplicateOption == ViewDuplicateOption.WithDetailing || _jenis == ViewType.Legend || _jenis == ViewType.DraftingView;
            if (detail)
                foreach (Element e in _dok.Semua.Where(x => x.OwnerViewId == Id).ToList())
                {
                    Element k = (Element)Document.Deserialisasi(Document.Serialisasi(e));
                    k._tampilanId = salin.Id;
                    _dok.Tambah(k);
                }
            return salin.Id;
        }

        internal void SetBingkai(XYZ asal, XYZ arah, XYZ kanan, XYZ atas) { _asal = asal; _arah = arah; _kanan = kanan; _atas = atas; }

        /// <summary>Kotak batas elemen model di dokumen (untuk crop box awal); null bila tidak ada.</summary>
        internal static BoundingBoxXYZ KotakModel(Document doc)
        {
            List<XYZ> t = new List<XYZ>();
            foreach (Element e in doc.Semua)
            {
                if (e is View || e is ElementType || e.OwnerViewId != ElementId.InvalidElementId) continue;
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                if (b != null) t.AddRange(b.Sudut());
            }
            return BoundingBoxXYZ.Dari(t);
        }

        /// <summary>Tipe view keluarga tertentu; selain itu ArgumentException seperti Revit.</summary>
        internal static ViewFamilyType TipeSah(Document doc, ElementId tipeId, params ViewFamily[] keluarga)
        {
            ViewFamilyType t = tipeId == null ? null : doc.GetElement(tipeId) as ViewFamilyType;
            if (t == null || !keluarga.Contains(t.ViewFamily))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a valid view family type for this kind of view.");
            return t;
        }
    }

    [Serializable]
    public partial class PlanViewRange : APIObject
    {
        internal readonly ElementId[] Level = new ElementId[5];
        internal readonly double[] Offset = new double[5];

        public ElementId GetLevelId(PlanViewPlane plane) { return Level[(int)plane] ?? ElementId.InvalidElementId; }
        public void SetLevelId(PlanViewPlane plane, ElementId id) { Level[(int)plane] = id; }
        public double GetOffset(PlanViewPlane plane) { return Offset[(int)plane]; }
        public void SetOffset(PlanViewPlane plane, double offset) { Offset[(int)plane] = offset; }

        internal PlanViewRange Salin()
        {
            PlanViewRange r = new PlanViewRange();
            for (int i = 0; i < 5; i++) { r.Level[i] = Level[i]; r.Offset[i] = Offset[i]; }
            return r;
        }
    }

    /// <summary>Denah (lantai, plafon, struktur, area): dibuat dari level dan tipe view.</summary>
    [Serializable]
    public partial class ViewPlan : View
    {
        PlanViewRange _jangkauan;

        internal ViewPlan(ViewType jenis) : base(jenis) { }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            ViewFamilyType t = TipeSah(document, viewFamilyTypeId, ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.StructuralPlan, ViewFamily.AreaPlan);
            Level lv = levelId == null ? null : document.GetElement(levelId) as Level;
            if (lv == null) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a valid level.");
            ViewType j = t.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : t.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan
                : t.ViewFamily == ViewFamily.AreaPlan ? ViewType.AreaPlan : ViewType.FloorPlan;
            ViewPlan v = new ViewPlan(j);
            v._tipeId = t.Id;
            v._levelId = lv.Id;
            v._jangkauan = new PlanViewRange();
            foreach (PlanViewPlane p in Enum.GetValues(typeof(PlanViewPlane))) v._jangkauan.SetLevelId(p, lv.Id);
            // bawaan templat metrik: atas 2300 mm, potong 1200 mm, bawah dan kedalaman 0
            v._jangkauan.SetOffset(PlanViewPlane.TopClipPlane, 2300 / 304.8);
            v._jangkauan.SetOffset(PlanViewPlane.CutPlane, 1200 / 304.8);
            if (j == ViewType.CeilingPlan)
                v.SetBingkai(new XYZ(0, 0, lv.ProjectElevation), -XYZ.BasisZ, XYZ.BasisX, -XYZ.BasisY);
            else
                v.SetBingkai(new XYZ(0, 0, lv.ProjectElevation), XYZ.BasisZ, XYZ.BasisX, XYZ.BasisY);
            BoundingBoxXYZ m = KotakModel(document);
            // crop box awal: luas model (atau 100 kaki persegi) ditambah tepi 10 kaki
            v._crop = new BoundingBoxXYZ
            {
                Min = m == null ? new XYZ(-50, -50, -10) : new XYZ(m.Min.X - 10, m.Min.Y - 10, -10),
                Max = m == null ? new XYZ(50, 50, 10) : new XYZ(m.Max.X + 10, m.Max.Y + 10, 10),
                Transform = Transform.CreateTranslation(new XYZ(0, 0, lv.ProjectElevation))
            };
            v._nama = NamaUnik(document, v, lv.Name);
            return document.Tambah(v);
        }

        public PlanViewRange GetViewRange() { return _jangkauan.Salin(); }

        public void SetViewRange(PlanViewRange newViewRange)
        {
            Sah();
            if (newViewRange == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("newViewRange");
            Func<PlanViewPlane, double> z = p => Tinggi(newViewRange, p);
            if (z(PlanViewPlane.TopClipPlane) < z(PlanViewPlane.CutPlane) || z(PlanViewPlane.CutPlane) < z(PlanViewPlane.BottomClipPlane)
                || z(PlanViewPlane.BottomClipPlane) < z(PlanViewPlane.ViewDepthPlane))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view range is invalid: planes must be ordered top >= cut >= bottom >= view depth.");
            _dok.Ubah(this);
            _jangkauan = newViewRange.Salin();
        }

        /// <summary>Elevasi mutlak sebuah bidang jangkauan (level + offset).</summary>
        double Tinggi(PlanViewRange r, PlanViewPlane p)
        {
            Level lv = _dok.GetElement(r.GetLevelId(p)) as Level ?? GenLevel;
            return (lv == null ? 0 : lv.ProjectElevation) + r.GetOffset(p);
        }

        /// <summary>Denah menampilkan elemen yang kotaknya bertumpuk jangkauan tinggi (kedalaman..atas) dan crop.</summary>
        internal override bool DalamJangkauan(BoundingBoxXYZ b)
        {
            if (_jangkauan != null)
            {
                double bawah = Tinggi(_jangkauan, PlanViewPlane.ViewDepthPlane), atas = Tinggi(_jangkauan, PlanViewPlane.TopClipPlane);
                if (_jenis == ViewType.CeilingPlan) { bawah = Tinggi(_jangkauan, PlanViewPlane.CutPlane); atas = double.MaxValue; }
                List<XYZ> p = b.Sudut().ToList();
                if (p.Max(q => q.Z) < bawah - 1e-9 || p.Min(q => q.Z) > atas + 1e-9) return false;
            }
            return base.DalamJangkauan(b);
        }
    }

    [Serializable]
    public partial class ViewOrientation3D : APIObject
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            if (Math.Abs(upDirection.Normalize().DotProduct(forwardDirection.Normalize())) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("upDirection and forwardDirection must be perpendicular.");
            EyePosition = eyePosition; UpDirection = upDirection.Normalize(); ForwardDirection = forwardDirection.Normalize();
        }
        public XYZ EyePosition { get; private set; }
        public XYZ UpDirection { get; private set; }
        public XYZ ForwardDirection { get; private set; }
    }

    /// <summary>View 3D isometrik dengan orientasi dan section box.</summary>
    [Serializable]
    public partial class View3D : View
    {
        BoundingBoxXYZ _kotak;
        bool _kotakAktif;

        internal View3D() : base(ViewType.ThreeD) { _gaya = DisplayStyle.HLR; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType t = TipeSah(document, viewFamilyTypeId, ViewFamily.ThreeDimensional);
            View3D v = new View3D();
            v._tipeId = t.Id;
            // bawaan: dilihat dari tenggara-atas
            XYZ maju = new XYZ(-1, 1, -1).Normalize();
            XYZ kanan = maju.CrossProduct(XYZ.BasisZ).Normalize();
            v.Arahkan(XYZ.Zero - maju * 100, kanan.CrossProduct(maju), maju);
            BoundingBoxXYZ m = KotakModel(document);
            v._kotak = m == null ? new BoundingBoxXYZ { Min = new XYZ(-50, -50, -50), Max = new XYZ(50, 50, 50) }
                                 : new BoundingBoxXYZ { Min = m.Min - new XYZ(1, 1, 1), Max = m.Max + new XYZ(1, 1, 1) };
            v._nama = NamaUnik(document, v, "{3D}");
            return document.Tambah(v);
        }

        void Arahkan(XYZ mata, XYZ atas, XYZ maju)
        {
            SetBingkai(mata, -maju, maju.CrossProduct(atas).Normalize(), atas);
        }

        /// <summary>
        /// Always false in this stub, while Revit reports true for a perspective 3D view.
        /// </summary>
        public bool IsPerspective { get { return false; } }

        /// <summary>
        /// A null orientation fails here with a NullReferenceException when its properties are
        /// read, where Revit throws an ArgumentNullException.
        /// </summary>
        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            Sah(); _dok.Ubah(this);
            Arahkan(newViewOrientation3D.EyePosition, newViewOrientation3D.UpDirection, newViewOrientation3D.ForwardDirection);
        }

        public bool IsSectionBoxActive
        {
            get { return _kotakAktif; }
            set { Sah(); _dok.Ubah(this); _kotakAktif = value; }
        }

        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            Sah();
            if (boundingBoxXYZ == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("boundingBoxXYZ");
            for (int i = 0; i < 3; i++)
                if (boundingBoxXYZ.Max[i] - boundingBoxXYZ.Min[i] <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The section box is empty.");
            _dok.Ubah(this);
            _kotak = Salin(boundingBoxXYZ);
            _kotakAktif = true;
        }

        /// <summary>Section box aktif membatasi elemen yang tampak.</summary>
        internal override bool DalamJangkauan(BoundingBoxXYZ b)
        {
            if (!_kotakAktif || _kotak == null) return true;
            Transform inv = _kotak.Transform.Inverse;
            List<XYZ> p = b.Sudut().Select(inv.OfPoint).ToList();
            for (int i = 0; i < 3; i++)
                if (p.Max(q => q[i]) < _kotak.Min[i] || p.Min(q => q[i]) > _kotak.Max[i]) return false;
            return true;
        }
    }

    /// <summary>Potongan, tampak dan detail (callout): bingkai dari transform kotak potongnya.</summary>
    [Serializable]
    public partial class ViewSection : View
    {
        internal ViewSection(ViewType jenis) : base(jenis) { }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            ViewFamilyType t = TipeSah(document, viewFamilyTypeId, ViewFamily.Section, ViewFamily.Detail);
            if (sectionBox == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sectionBox");
            ViewSection v = new ViewSection(t.ViewFamily == ViewFamily.Detail ? ViewType.Detail : ViewType.Section);
            v._tipeId = t.Id;
            v.Pasang(sectionBox);
            v._nama = NamaBerurut(document, v, v._jenis == ViewType.Detail ? "Detail " : "Section ");
            return document.Tambah(v);
        }

        /// <summary>Callout pada view induk: view sejenis induk dengan crop dari dua titik sudut.</summary>
        public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
        {
            View induk = parentViewId == null ? null : document.GetElement(parentViewId) as View;
            if (induk == null || induk.IsTemplate || induk is View3D || induk is ViewSheet || induk is ViewSchedule || induk.ViewType == ViewType.DraftingView)
                throw new Autodesk.Revit.Exceptions.ArgumentException("parentViewId is not a view that can hold a callout.");
            ViewFamilyType t = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (t == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a valid view family type.");
            View v;
            if (induk is ViewPlan)
            {
                v = ViewPlan.Create(document, t.ViewFamily == ViewFamily.Detail ? induk.GetTypeId() : viewFamilyTypeId, induk.LevelId);
                v._nama = NamaUnik(document, v, "Callout of " + induk.Name);
            }
            else
            {
                ViewSection s = new ViewSection(ViewType.Detail);
                s._tipeId = t.Id;
                s.Pasang(induk._crop ?? new BoundingBoxXYZ());
                s._nama = NamaUnik(document, s, "Callout of " + induk.Name);
                v = document.Tambah(s);
            }
            v._indukView = ElementId.InvalidElementId;
            v._skala = Math.Max(1, induk._skala / 2);
            BoundingBoxXYZ c = v._crop ?? new BoundingBoxXYZ();
            Transform inv = c.Transform.Inverse;
            XYZ a = inv.OfPoint(point1), b = inv.OfPoint(point2);
            c.Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), c.Min.Z);
            c.Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), c.Max.Z);
            v._crop = c;
            v._cropAktif = true;
            return v;
        }

        void Pasang(BoundingBoxXYZ kotak)
        {
            Transform t = kotak.Transform;
            SetBingkai(t.Origin, t.BasisZ.Normalize(), t.BasisX.Normalize(), t.BasisY.Normalize());
            _crop = Salin(kotak);
            _cropAktif = true;
        }

        /// <summary>Tampak potongan: kotak model bertumpuk kotak potong (termasuk kedalamannya).</summary>
        internal override bool DalamJangkauan(BoundingBoxXYZ b)
        {
            if (_crop == null) return true;
            Transform inv = _crop.Transform.Inverse;
            List<XYZ> p = b.Sudut().Select(inv.OfPoint).ToList();
            for (int i = 0; i < 3; i++)
                if (p.Max(q => q[i]) < _crop.Min[i] || p.Min(q => q[i]) > _crop.Max[i]) return false;
            return true;
        }
    }

    /// <summary>View drafting: hanya elemen 2D miliknya.</summary>
    [Serializable]
    public partial class ViewDrafting : View
    {
        internal ViewDrafting() : base(ViewType.DraftingView) { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType t = TipeSah(document, viewFamilyTypeId, ViewFamily.Drafting);
            ViewDrafting v = new ViewDrafting();
            v._tipeId = t.Id;
            v._nama = NamaBerurut(document, v, "Drafting ");
            return document.Tambah(v);
        }

        internal override bool TampilkanModel { get { return false; } }
    }

    /// <summary>Sheet: nomor unik, nama, kop (title block), revisi tambahan; ukuran kertas A1 bila tanpa kop.</summary>
    [Serializable]
    public partial class ViewSheet : View
    {
        internal List<ElementId> _revisi = new List<ElementId>();
        internal ElementId _kopId = ElementId.InvalidElementId;
        internal double _lebar = 841 / 304.8, _tinggi = 594 / 304.8;

        internal ViewSheet() : base(ViewType.DrawingSheet)
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Sheets);
            _skala = 1;
            Deklarasi(BuiltInParameter.SHEET_NUMBER, StorageType.String, SpecTypeId.String.Text, "");
            DeklarasiTurunan(BuiltInParameter.SHEET_NAME, StorageType.String, SpecTypeId.String.Text, false);
        }

        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (titleBlockTypeId != null && titleBlockTypeId != ElementId.InvalidElementId)
            {
                Element t = document.GetElement(titleBlockTypeId);
                if (!(t is FamilySymbol) || t._kategoriId.Value != (long)BuiltInCategory.OST_TitleBlocks)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            }
            ViewSheet s = new ViewSheet();
            s._kopId = titleBlockTypeId ?? ElementId.InvalidElementId;
            s._nama = "Unnamed";
            s.SetNilaiParam(BuiltInParameter.SHEET_NUMBER, NomorBerikut(document));
            document.Tambah(s);
            FamilySymbol kop = document.GetElement(s._kopId) as FamilySymbol;
            if (kop != null)
            {
                // kop ditaruh di sudut kiri bawah sheet; ukuran kertas dari parameter kopnya bila ada
                kop.Activate();   // seperti Revit: tipe kop yang belum aktif diaktifkan oleh ViewSheet.Create
                document.Create.NewFamilyInstance(XYZ.Zero, kop, s);
                Parameter lebar = kop.get_Parameter(BuiltInParameter.SHEET_WIDTH), tinggi = kop.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
                if (lebar != null && lebar.AsDouble() > 0) s._lebar = lebar.AsDouble();
                if (tinggi != null && tinggi.AsDouble() > 0) s._tinggi = tinggi.AsDouble();
            }
            return s;
        }

        /// <summary>Nomor sheet baru: nomor terakhir dinaikkan (A101 -> A102), bawaan "A101".</summary>
        static string NomorBerikut(Document doc)
        {
            List<string> ada = doc.Semua.OfType<ViewSheet>().Select(x => x.SheetNumber).ToList();
            string n = ada.Count == 0 ? "A100" : ada.Last();
            for (int k = 0; k < 100000; k++)
            {
                n = Naik(n);
                if (!ada.Contains(n)) return n;
            }
            return Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        static string Naik(string s)
        {
            int i = s.Length;
            while (i > 0 && char.IsDigit(s[i - 1])) i--;
            if (i == s.Length) return s + "1";
            string angka = s.Substring(i);
            long v = long.Parse(angka) + 1;
            return s.Substring(0, i) + v.ToString().PadLeft(angka.Length, '0');
        }

        internal override bool NamaBentrok(View lain) { return false; }
        internal override bool TampilkanModel { get { return false; } }

        internal override object BacaTurunan(DefParam d)
        {
            if (d.Bawaan == BuiltInParameter.SHEET_NAME) return Name;
            return base.BacaTurunan(d);
        }

        internal override void TulisTurunan(DefParam d, object nilai)
        {
            if (d.Bawaan == BuiltInParameter.SHEET_NAME) { Name = (string)nilai; return; }
            base.TulisTurunan(d, nilai);
        }

        public string SheetNumber
        {
            get { return NilaiParam(BuiltInParameter.SHEET_NUMBER) as string ?? ""; }
            set
            {
                Sah();
                if (string.IsNullOrEmpty(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sheet number cannot be empty.");
                if (_dok.Semua.OfType<ViewSheet>().Any(x => x != this && x.SheetNumber == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number \"" + value + "\" is already in use.");
                _dok.Ubah(this);
                SetNilaiParam(BuiltInParameter.SHEET_NUMBER, value);
            }
        }

        /// <summary>
        /// Always false in this stub, while Revit reports true for a placeholder sheet.
        /// </summary>
        public bool IsPlaceholder { get { return false; } }

        public new BoundingBoxUV Outline { get { return new BoundingBoxUV(0, 0, _lebar, _tinggi); } }

        public ICollection<ElementId> GetAdditionalRevisionIds() { return _revisi.ToList(); }

        public void SetAdditionalRevisionIds(ICollection<ElementId> projectRevisionIds)
        {
            Sah();
            foreach (ElementId id in projectRevisionIds)
                if (!(_dok.GetElement(id) is Revision)) throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " is not a revision.");
            _dok.Ubah(this);
            _revisi = projectRevisionIds.Distinct().ToList();
        }

        /// <summary>
        /// Only the additional revisions stored by SetAdditionalRevisionIds are listed here,
        /// ordered by sequence number; Revit also includes the revisions of revision clouds on the
        /// sheet and on the views placed on it.
        /// </summary>
        public IList<ElementId> GetAllRevisionIds()
        {
            return _revisi.Where(id => _dok.GetElement(id) is Revision)
                .OrderBy(id => ((Revision)_dok.GetElement(id)).SequenceNumber).ToList();
        }

        public ISet<ElementId> GetAllPlacedViews()
        {
            return new HashSet<ElementId>(_dok.Semua.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
        }

    }

    /// <summary>Viewport: sebuah view yang ditaruh di sheet pada titik pusat kotaknya.</summary>
    [Serializable]
    public partial class Viewport : Element
    {
        internal ElementId _viewId;
        internal XYZ _pusat;

        internal Viewport() { _kategoriId = new ElementId(BuiltInCategory.OST_Viewports); }

        public ElementId ViewId { get { return _viewId; } }
        public ElementId SheetId { get { return OwnerViewId; } }

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            ViewSheet s = document.GetElement(viewSheetId) as ViewSheet;
            View v = document.GetElement(viewId) as View;
            if (s == null || v == null || v.IsTemplate || v is ViewSheet || v is ViewSchedule) return false;
            if (v.ViewType == ViewType.ProjectBrowser || v.ViewType == ViewType.SystemBrowser || v.ViewType == ViewType.Internal) return false;
            // legenda boleh di banyak sheet, view lain hanya di satu
            return v.ViewType == ViewType.Legend || !document.Semua.OfType<Viewport>().Any(x => x._viewId == viewId);
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            Viewport p = new Viewport { _viewId = viewId, _pusat = point };
            p._tampilanId = viewSheetId;
            p._nama = document.GetElement(viewId).Name;
            return document.Tambah(p);
        }

        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == _viewId; }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _pusat = t.OfPoint(_pusat);
        }

        public XYZ GetBoxCenter() { return _pusat; }
        public void SetBoxCenter(XYZ newCenterPoint) { Sah(); _dok.Ubah(this); _pusat = newCenterPoint; }

        /// <summary>Kotak viewport di sheet: batas view (crop dibagi skala) di sekitar pusatnya.</summary>
        public Outline GetBoxOutline()
        {
            View v = _dok.GetElement(_viewId) as View;
            BoundingBoxUV b = v == null ? new BoundingBoxUV() : v.Outline;
            double w = (b.Max.U - b.Min.U) / 2, h = (b.Max.V - b.Min.V) / 2;
            return new Outline(new XYZ(_pusat.X - w, _pusat.Y - h, 0), new XYZ(_pusat.X + w, _pusat.Y + h, 0));
        }
    }
}
