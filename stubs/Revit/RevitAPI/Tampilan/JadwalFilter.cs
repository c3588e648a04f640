// Stand-in for Autodesk Revit's API (RevitAPI.dll): filter schedule bernilai (baris badan disaring), judul dan kepala kolom yang bisa disembunyikan, keynote legend.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ScheduleFilter
    {
        internal object _nilai;

        public ScheduleFilter() { FieldId = ScheduleFieldId.InvalidScheduleFieldId; FilterType = ScheduleFilterType.Equal; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) : this(fieldId, filterType) { _nilai = value ?? ""; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) : this(fieldId, filterType) { _nilai = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) : this(fieldId, filterType) { _nilai = value; }
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, ElementId value) : this(fieldId, filterType) { _nilai = value; }

        public bool IsStringValue { get { return _nilai is string; } }
        public bool IsDoubleValue { get { return _nilai is double; } }
        public bool IsIntegerValue { get { return _nilai is int; } }
        public bool IsElementIdValue { get { return _nilai is ElementId; } }
        public bool IsNullValue { get { return _nilai == null; } }
        public string GetStringValue() { return _nilai as string; }
        public ElementId GetElementIdValue() { return _nilai as ElementId; }
        public void SetValue(string value) { _nilai = value ?? ""; }
        public void SetValue(double value) { _nilai = value; }
        public void SetValue(int value) { _nilai = value; }
        public void SetValue(ElementId value) { _nilai = value; }
    }

    public partial class ScheduleDefinition
    {
        internal List<ScheduleFilter> _filter = new List<ScheduleFilter>();
        bool tampilJudul = true, tampilKepala = true;

        public bool ShowTitle { get { return tampilJudul; } set { Ubah(); tampilJudul = value; } }
        public bool ShowHeaders { get { return tampilKepala; } set { Ubah(); tampilKepala = value; } }

        public void AddFilter(ScheduleFilter filter)
        {
            if (filter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filter");
            ScheduleField f = _field.FirstOrDefault(x => x._id == filter.FieldId);
            if (f == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter field is not in this schedule.");
            if (f._jenis == ScheduleFieldType.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("A count field cannot be filtered.");
            if (_filter.Count >= 8) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schedule takes at most 8 filters.");
            Ubah();
            _filter.Add(filter);
        }

        public int GetFilterCount() { return _filter.Count; }
        /// <summary>
        /// An index outside 0 to GetFilterCount() - 1 raises the List indexer's
        /// System.ArgumentOutOfRangeException in this stub, unlike Revit, which reports an invalid
        /// filter index with Autodesk.Revit.Exceptions.ArgumentOutOfRangeException.
        /// </summary>
        public ScheduleFilter GetFilter(int index) { return _filter[index]; }
        public IList<ScheduleFilter> GetFilters() { return _filter.ToList(); }
        public void ClearFilters() { Ubah(); _filter.Clear(); }
    }

    public partial class ViewSchedule
    {
        /// <summary>Elemen lolos semua filter definisi (perbandingan teks tanpa beda huruf besar-kecil).</summary>
        bool LolosFilter(Element e)
        {
            foreach (ScheduleFilter s in _def._filter)
            {
                ScheduleField f = _def._field.FirstOrDefault(x => x._id == s.FieldId);
                if (f == null) continue;
                if (!Lolos(s, ParamField(e, f))) return false;
            }
            return true;
        }

        static bool Lolos(ScheduleFilter s, Parameter p)
        {
            bool ada = p != null && p.HasValue && Teks(p).Length > 0;
            switch (s.FilterType)
            {
                case ScheduleFilterType.HasParameter: return p != null;
                case ScheduleFilterType.HasValue: return ada;
                case ScheduleFilterType.HasNoValue: return !ada;
            }
            if (p == null) return false;
            int banding;
            if (s._nilai is ElementId)
            {
                long a = p.StorageType == StorageType.ElementId ? p.AsElementId().Value : long.MinValue;
                banding = a.CompareTo(((ElementId)s._nilai).Value);
            }
            else if (s._nilai is double || s._nilai is int)
            {
                double a = p.StorageType == StorageType.Double ? p.AsDouble() : p.StorageType == StorageType.Integer ? p.AsInteger() : double.NaN;
                double b = Convert.ToDouble(s._nilai, CultureInfo.InvariantCulture);
                banding = Math.Abs(a - b) < 1e-9 ? 0 : a.CompareTo(b);
            }
            else banding = string.Compare(Teks(p), s._nilai as string ?? "", StringComparison.OrdinalIgnoreCase);
            string t = Teks(p), n = s._nilai as string ?? "";
            switch (s.FilterType)
            {
                case ScheduleFilterType.Equal: return banding == 0;
                case ScheduleFilterType.NotEqual: return banding != 0;
                case ScheduleFilterType.GreaterThan: return banding > 0;
                case ScheduleFilterType.GreaterThanOrEqual: return banding >= 0;
                case ScheduleFilterType.LessThan: return banding < 0;
                case ScheduleFilterType.LessThanOrEqual: return banding <= 0;
                case ScheduleFilterType.Contains: return t.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0;
                case ScheduleFilterType.NotContains: return t.IndexOf(n, StringComparison.OrdinalIgnoreCase) < 0;
                case ScheduleFilterType.BeginsWith: return t.StartsWith(n, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotBeginsWith: return !t.StartsWith(n, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.EndsWith: return t.EndsWith(n, StringComparison.OrdinalIgnoreCase);
                case ScheduleFilterType.NotEndsWith: return !t.EndsWith(n, StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }

        /// <summary>Keynote legend: schedule keynote (Key Value, Keynote Text). Stand-in tidak menghitung barisnya
        /// dari tag keynote: badannya hanya kepala kolom.</summary>
        public static ViewSchedule CreateKeynoteLegend(Document document)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("Keynote legends exist only in projects.");
            ViewSchedule s = new ViewSchedule();
            s._def = new ScheduleDefinition { _pemilik = s, _kategori = new ElementId(BuiltInCategory.OST_KeynoteTags) };
            foreach (BuiltInParameter b in new[] { BuiltInParameter.KEYNOTE_NUMBER, BuiltInParameter.KEYNOTE_TEXT })
                s._def._field.Add(new ScheduleField { _pemilik = s, _id = new ScheduleFieldId(s._def._idBerikut++), _jenis = ScheduleFieldType.Instance, _param = new ElementId(b) });
            s._nama = NamaUnik(document, s, "Keynote Legend");
            return document.Tambah(s);
        }
    }
}
