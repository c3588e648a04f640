// Stand-in for Autodesk Revit's API (RevitAPI.dll): schedule (ViewSchedule, ScheduleDefinition, field, filter, urutan, TableData) dan ScheduleSheetInstance.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType
    {
        Instance = 0, ElementType = 1, Count = 2, ViewBased = 3, Formula = 4, Percentage = 5, Room = 6, FromRoom = 7,
        ToRoom = 8, ProjectInfo = 9, Material = 10, MaterialQuantity = 11, RevitLinkInstance = 12, RevitLinkType = 13,
        StructuralMaterial = 14, Space = 15, Analytical = 16
    }

    public enum ScheduleFilterType
    {
        Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5,
        Contains = 6, NotContains = 7, BeginsWith = 8, NotBeginsWith = 9, EndsWith = 10, NotEndsWith = 11,
        HasParameter = 12, HasValue = 13, HasNoValue = 14
    }

    public enum ScheduleSortOrder { Ascending = 0, Descending = 1 }
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    [Serializable]
    public partial class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        readonly int nilai;
        public ScheduleFieldId(int id) { nilai = id; }
        public int IntegerValue { get { return nilai; } }
        internal static ScheduleFieldId InvalidScheduleFieldId { get { return new ScheduleFieldId(-1); } }
        public bool Equals(ScheduleFieldId o) { return (object)o != null && o.nilai == nilai; }
        public override bool Equals(object o) { return Equals(o as ScheduleFieldId); }
        public override int GetHashCode() { return nilai; }
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) { return (object)a == null ? (object)b == null : a.Equals(b); }
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) { return !(a == b); }
        public override string ToString() { return nilai.ToString(CultureInfo.InvariantCulture); }
    }

    [Serializable]
    public partial class SchedulableField : APIObject
    {
        public SchedulableField() : this(ScheduleFieldType.Instance, ElementId.InvalidElementId) { }
        public SchedulableField(ScheduleFieldType fieldType) : this(fieldType, ElementId.InvalidElementId) { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId ?? ElementId.InvalidElementId; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; }
        public string GetName(Document doc) { return ScheduleDefinition.NamaField(doc, FieldType, ParameterId); }
        internal bool Sama(SchedulableField f) { return f.FieldType == FieldType && f.ParameterId == ParameterId; }
    }

    /// <summary>Kolom schedule: parameter (atau hitungan) yang ditampilkan untuk tiap baris.</summary>
    [Serializable]
    public partial class ScheduleField : APIObject
    {
        [NonSerialized] internal ViewSchedule _pemilik;
        internal ScheduleFieldId _id;
        internal ScheduleFieldType _jenis;
        internal ElementId _param;
        internal string _judul;
        internal bool _sembunyi;

        void Ubah() { if (_pemilik != null) { _pemilik.Sah(); _pemilik.Document.Ubah(_pemilik); } }

        public ScheduleFieldId FieldId { get { return _id; } }
        public ScheduleFieldType FieldType { get { return _jenis; } }
        public ElementId ParameterId { get { return _param; } }
        public string GetName() { return ScheduleDefinition.NamaField(_pemilik == null ? null : _pemilik.Document, _jenis, _param); }
        public string ColumnHeading { get { return _judul ?? GetName(); } set { Ubah(); _judul = value; } }
        public bool IsHidden { get { return _sembunyi; } set { Ubah(); _sembunyi = value; } }
    }

    /// <summary>Filter schedule: baris badan hanya elemen yang lolos semua filter (nilai dan pembanding, JadwalFilter.cs).</summary>
    [Serializable]
    public partial class ScheduleFilter : APIObject
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType) { FieldId = fieldId; FilterType = filterType; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
    }

    [Serializable]
    public partial class ScheduleSortGroupField : APIObject
    {
        public ScheduleSortGroupField() { FieldId = ScheduleFieldId.InvalidScheduleFieldId; }
        public ScheduleSortGroupField(ScheduleFieldId fieldId) : this(fieldId, ScheduleSortOrder.Ascending) { }
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) { FieldId = fieldId; SortOrder = sortOrder; }
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
        /// <summary>
        /// ShowHeader, ShowFooter and ShowBlankLine are stored but never read when the table is
        /// built, so no group header, footer or blank rows appear, unlike Revit, which adds those
        /// rows for each group.
        /// </summary>
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        public bool ShowBlankLine { get; set; }
    }

    /// <summary>Definisi schedule: kategori, field berurutan, filter, urutan/grup, itemized.</summary>
    [Serializable]
    public partial class ScheduleDefinition : APIObject
    {
        [NonSerialized] internal ViewSchedule _pemilik;
        internal ElementId _kategori;
        internal List<ScheduleField> _field = new List<ScheduleField>();
        internal List<ScheduleSortGroupField> _urut = new List<ScheduleSortGroupField>();
        internal int _idBerikut;
        bool itemized = true, perSheet;

        void Ubah() { if (_pemilik != null) { _pemilik.Sah(); _pemilik.Document.Ubah(_pemilik); } }
        Document Dok { get { return _pemilik == null ? null : _pemilik.Document; } }

        public ElementId CategoryId { get { return _kategori; } }
        public bool IsItemized { get { return itemized; } set { Ubah(); itemized = value; } }
        public bool IsFilteredBySheet { get { return perSheet; } set { Ubah(); perSheet = value; } }

        internal static string NamaField(Document doc, ScheduleFieldType jenis, ElementId param)
        {
            if (jenis == ScheduleFieldType.Count) return "Count";
            if (param == null || param == ElementId.InvalidElementId) return "";
            if (param.Value < 0 && Enum.IsDefined(typeof(BuiltInParameter), (int)param.Value)) return NamaParameter.Dari((BuiltInParameter)(int)param.Value);
            if (doc != null)
                foreach (Element e in doc.Semua)
                    foreach (Parameter p in e.Parameters)
                        if (p.Id == param) return p.Definition.Name;
            return "";
        }

        /// <summary>Field yang bisa dijadwalkan: parameter elemen kategori ini (instance) dan tipenya, plus Count.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            List<SchedulableField> r = new List<SchedulableField> { new SchedulableField(ScheduleFieldType.Count) };
            Document d = Dok;
            if (d == null) return r;
            // parameter proyek/bersama yang diikat ke kategori ini, walau belum ada elemennya
            foreach (IkatanParameter ik in d._isi.Ikatan)
                if (_kategori == ElementId.InvalidElementId || ik.Kategori.Contains(_kategori.Value))
                    Tambah(r, new SchedulableField(ik.Instance ? ScheduleFieldType.Instance : ScheduleFieldType.ElementType, new ElementId(ik.Def.IdElemen)));
            foreach (Element e in _pemilik.ElemenKategori())
            {
                foreach (Parameter p in e.Parameters) Tambah(r, new SchedulableField(ScheduleFieldType.Instance, p.Id));
                Element t = d.GetElement(e.GetTypeId());
                if (t != null) foreach (Parameter p in t.Parameters) Tambah(r, new SchedulableField(ScheduleFieldType.ElementType, p.Id));
            }
            return r;
        }

        static void Tambah(List<SchedulableField> r, SchedulableField f) { if (!r.Any(x => x.Sama(f))) r.Add(f); }

        public ScheduleField AddField(SchedulableField schedulableField) { return Sisip(schedulableField, _field.Count); }
        public ScheduleField AddField(ScheduleFieldType fieldType) { return AddField(new SchedulableField(fieldType)); }
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) { return AddField(new SchedulableField(fieldType, parameterId)); }

        ScheduleField Sisip(SchedulableField schedulableField, int index)
        {
            // parameter bawaan boleh walau belum ada elemen kategori ini; selain itu harus ada di daftar field
            ElementId pid = schedulableField.ParameterId;
            bool bawaan = pid != null && pid.Value < 0 && Enum.IsDefined(typeof(BuiltInParameter), (int)pid.Value);
            if (schedulableField.FieldType != ScheduleFieldType.Count && !bawaan && !GetSchedulableFields().Any(x => x.Sama(schedulableField)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field is not schedulable in this schedule.");
            Ubah();
            ScheduleField f = new ScheduleField { _pemilik = _pemilik, _id = new ScheduleFieldId(_idBerikut++), _jenis = schedulableField.FieldType, _param = schedulableField.ParameterId };
            _field.Insert(Math.Max(0, Math.Min(index, _field.Count)), f);
            return f;
        }

        public int GetFieldCount() { return _field.Count; }
        public ScheduleField GetField(int index) { return Pasang(_field[index]); }
        public ScheduleField GetField(ScheduleFieldId fieldId)
        {
            ScheduleField f = _field.FirstOrDefault(x => x._id == fieldId);
            if (f == null) throw new Autodesk.Revit.Exceptions.ArgumentException("fieldId is not a field of this schedule.");
            return Pasang(f);
        }
        ScheduleField Pasang(ScheduleField f) { f._pemilik = _pemilik; return f; }
        public IList<ScheduleFieldId> GetFieldOrder() { return _field.Select(f => f._id).ToList(); }
        /// <summary>
        /// IsValidFieldId is private in this stub, whereas Revit offers it as a public method of
        /// ScheduleDefinition.
        /// </summary>
        bool IsValidFieldId(ScheduleFieldId fieldId) { return _field.Any(x => x._id == fieldId); }

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (sortGroupField == null || !IsValidFieldId(sortGroupField.FieldId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The sort field is not in this schedule.");
            Ubah(); _urut.Add(sortGroupField);
        }
        public int GetSortGroupFieldCount() { return _urut.Count; }
        public ScheduleSortGroupField GetSortGroupField(int index) { return _urut[index]; }
        public IList<ScheduleSortGroupField> GetSortGroupFields() { return _urut.ToList(); }
    }

    /// <summary>Schedule: baris badan dihitung dari elemen kategorinya dan field definisinya saat dibaca.</summary>
    [Serializable]
    public partial class ViewSchedule : View
    {
        internal ScheduleDefinition _def;

        internal ViewSchedule() : base(ViewType.Schedule) { _kategoriId = new ElementId(BuiltInCategory.OST_Schedules); }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            return CreateSchedule(document, categoryId, ElementId.InvalidElementId);
        }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId, ElementId areaSchemeId)
        {
            if (categoryId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("categoryId");
            Category c = null;
            if (categoryId != ElementId.InvalidElementId)
            {
                Category k;
                if (!document._isi.Kategori.TryGetValue(categoryId.Value, out k) || k._jenis != CategoryType.Model)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("categoryId is not a schedulable category.");
                c = k;
            }
            ViewSchedule s = new ViewSchedule();
            s._def = new ScheduleDefinition { _pemilik = s, _kategori = categoryId };
            string dasar = (c == null ? "Multi-Category" : c._nama) + " Schedule";
            s._nama = dasar;
            for (int i = 2; document.Semua.OfType<ViewSchedule>().Any(x => x._nama == s._nama); i++) s._nama = dasar + " " + i;
            return document.Tambah(s);
        }

        public ScheduleDefinition Definition { get { _def._pemilik = this; return _def; } }
        /// <summary>
        /// This is fixed at false in this stub for every schedule, whereas Revit returns true for
        /// the revision schedule that belongs to a title block.
        /// </summary>
        public bool IsTitleblockRevisionSchedule { get { return false; } }
        internal override bool TampilkanModel { get { return false; } }

        /// <summary>Elemen (bukan tipe) kategori schedule; schedule multi-kategori: semua elemen model.</summary>
        internal IEnumerable<Element> ElemenKategori()
        {
            foreach (Element e in _dok.Semua)
            {
                if (e is ElementType || e is View || e.OwnerViewId != ElementId.InvalidElementId) continue;
                Category c = e.Category;
                if (c == null || c.CategoryType != CategoryType.Model) continue;
                if (_def._kategori == ElementId.InvalidElementId || e._kategoriId == _def._kategori) yield return e;
            }
        }

        public TableData GetTableData() { return new TableData(Hitung()); }

        /// <summary>Parameter field pada elemen (field tipe: pada tipenya; field instance: elemen, lalu tipenya).</summary>
        Parameter ParamField(Element e, ScheduleField f)
        {
            Element t = _dok.GetElement(e.GetTypeId());
            Func<Element, Parameter> cari = x => x == null ? null : x.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id == f._param);
            return f._jenis == ScheduleFieldType.ElementType ? cari(t) : cari(e) ?? cari(t);
        }

        static string Teks(Parameter p)
        {
            if (p == null) return "";
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
        }

        /// <summary>Bagian tabel: [0] kepala (judul), [1] badan (judul kolom lalu baris data).</summary>
        List<List<string>>[] Hitung()
        {
            ScheduleDefinition d = Definition;
            List<ScheduleField> kolom = d._field.Where(f => !f._sembunyi).ToList();
            IEnumerable<Element> el = ElemenKategori();
            if (d.IsFilteredBySheet) el = el.Where(PadaSheet);
            el = el.Where(LolosFilter);
            List<Element> lolos = el.ToList();
            // urutan: field urut, lalu id
            IOrderedEnumerable<Element> urut = lolos.OrderBy(e => 0);
            foreach (ScheduleSortGroupField s in d._urut)
            {
                ScheduleField f = d._field.First(x => x._id == s.FieldId);
                Func<Element, string> kunci = e => Teks(ParamField(e, f));
                urut = s.SortOrder == ScheduleSortOrder.Ascending ? urut.ThenBy(kunci, Pembanding.Alami) : urut.ThenByDescending(kunci, Pembanding.Alami);
            }
            List<Element> baris = urut.ThenBy(e => e.Id.Value).ToList();
            List<List<string>> isi = new List<List<string>>();
            List<int> jumlah = new List<int>();
            foreach (Element e in baris)
            {
                List<string> r = kolom.Select(f => f._jenis == ScheduleFieldType.Count ? "1" : Teks(ParamField(e, f))).ToList();
                int sama = d.IsItemized ? -1 : isi.FindIndex(x => x.SequenceEqual(r.Select((c, i) => kolom[i]._jenis == ScheduleFieldType.Count ? x[i] : c)));
                if (sama < 0) { isi.Add(r); jumlah.Add(1); }
                else jumlah[sama]++;
            }
            for (int i = 0; i < isi.Count; i++)
                for (int k = 0; k < kolom.Count; k++)
                    if (kolom[k]._jenis == ScheduleFieldType.Count) isi[i][k] = jumlah[i].ToString(CultureInfo.InvariantCulture);
            List<List<string>> badan = new List<List<string>>();
            if (d.ShowHeaders) badan.Add(kolom.Select(f => { f._pemilik = this; return f.ColumnHeading; }).ToList());
            badan.AddRange(isi);
            List<List<string>> kepala = d.ShowTitle ? new List<List<string>> { new List<string> { Name } } : new List<List<string>>();
            return new[] { kepala, badan };
        }

        /// <summary>Filtered by sheet: elemen tampak di salah satu view pada sheet tempat schedule ini ditaruh.</summary>
        bool PadaSheet(Element e)
        {
            foreach (ScheduleSheetInstance si in _dok.Semua.OfType<ScheduleSheetInstance>().Where(x => x.ScheduleId == Id))
                foreach (Viewport vp in _dok.Semua.OfType<Viewport>().Where(x => x.SheetId == si.OwnerViewId))
                {
                    View v = _dok.GetElement(vp.ViewId) as View;
                    if (v != null && v.Menampilkan(e)) return true;
                }
            return false;
        }

    }

    /// <summary>Perbandingan teks alami: angka dibandingkan sebagai bilangan ("2" sebelum "10").</summary>
    internal sealed class Pembanding : IComparer<string>
    {
        internal static readonly Pembanding Alami = new Pembanding();

        public int Compare(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    string x = a.Substring(i0, i - i0).TrimStart('0'), y = b.Substring(j0, j - j0).TrimStart('0');
                    int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }

    /// <summary>Isi tabel schedule yang sudah dihitung.</summary>
    public partial class TableData : APIObject
    {
        readonly List<List<string>>[] bagian;
        internal TableData(List<List<string>>[] bagian) { this.bagian = bagian; }
        public TableSectionData GetSectionData(SectionType sectionType)
        {
            if (sectionType == SectionType.Header) return new TableSectionData(bagian[0]);
            if (sectionType == SectionType.Body) return new TableSectionData(bagian[1]);
            return null;
        }
    }

    public partial class TableSectionData : APIObject
    {
        readonly List<List<string>> sel;
        internal TableSectionData(List<List<string>> sel) { this.sel = sel; }
        public int NumberOfRows { get { return sel.Count; } }
        public int NumberOfColumns { get { return sel.Count == 0 ? 0 : sel.Max(r => r.Count); } }
        public int FirstRowNumber { get { return 0; } }
        public int LastRowNumber { get { return sel.Count - 1; } }
        public int FirstColumnNumber { get { return 0; } }
        public int LastColumnNumber { get { return NumberOfColumns - 1; } }
        public string GetCellText(int nRow, int nCol)
        {
            if (nRow < 0 || nRow >= sel.Count || nCol < 0 || nCol >= NumberOfColumns) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("nRow", "Sel di luar tabel.");
            return nCol < sel[nRow].Count ? sel[nRow][nCol] : "";
        }
    }

    /// <summary>Schedule yang ditaruh di sheet.</summary>
    [Serializable]
    public partial class ScheduleSheetInstance : Element
    {
        ElementId jadwal;
        XYZ titik;

        ScheduleSheetInstance() { _kategoriId = new ElementId(BuiltInCategory.OST_ScheduleGraphics); }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId ?? ElementId.InvalidElementId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            ViewSchedule s = document.GetElement(scheduleId ?? ElementId.InvalidElementId) as ViewSchedule;
            if (s == null || s.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            ScheduleSheetInstance i = new ScheduleSheetInstance { jadwal = scheduleId, titik = origin };
            i._tampilanId = viewSheetId;
            i._nama = s.Name;
            return document.Tambah(i);
        }

        public ElementId ScheduleId { get { return jadwal; } }
        public XYZ Point { get { return titik; } set { Sah(); _dok.Ubah(this); titik = value; } }
        /// <summary>
        /// This is fixed at false here, whereas Revit reports true for a placed title block
        /// revision schedule.
        /// </summary>
        public bool IsTitleblockRevisionSchedule { get { return false; } }
        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == jadwal; }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            titik = t.OfPoint(titik);
        }
    }
}
