// Stand-in for Autodesk Revit's API (RevitAPI.dll): schedule settings read by the schedule export/import (field look,
// totals, field order, cell text and style) and the elements a schedule lists (collector on a schedule view).
//
// Gaya sel: schedule stand-in tidak menyimpan gaya per sel; setiap sel memakai gaya bawaan templat (Arial,
// 3/32 inci = 2,5 mm, hitam di atas putih, tidak tebal). Ukuran teks dalam satuan internal (kaki).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldDisplayType { Standard = 0, Totals = 1, MinMax = 2, Max = 3, Min = 4 }

    public partial class ScheduleField
    {
        internal ScheduleHorizontalAlignment _rata = ScheduleHorizontalAlignment.Left;
        internal ScheduleFieldDisplayType _tampil = ScheduleFieldDisplayType.Standard;
        internal double _lebarKolom = 1.0 / 12;

        public ScheduleHorizontalAlignment HorizontalAlignment { get { return _rata; } set { Ubah(); _rata = value; } }
        public ScheduleFieldDisplayType DisplayType { get { return _tampil; } set { Ubah(); _tampil = value; } }

        public double GridColumnWidth
        {
            get { return _lebarKolom; }
            set
            {
                if (!(value > 0)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The width must be positive.");
                Ubah(); _lebarKolom = value;
            }
        }
    }

    public partial class ScheduleSortGroupField
    {
        public bool ShowFooterTitle { get; set; }
        public bool ShowFooterCount { get; set; }
    }

    public partial class ScheduleDefinition
    {
        bool linkDisertakan, judulTotal = true, hitungTotal;
        string namaTotal = "Grand total";

        public bool IncludeLinkedFiles { get { return linkDisertakan; } set { Ubah(); linkDisertakan = value; } }
        public bool ShowGrandTotalTitle { get { return judulTotal; } set { Ubah(); judulTotal = value; } }
        public bool ShowGrandTotalCount { get { return hitungTotal; } set { Ubah(); hitungTotal = value; } }
        public string GrandTotalTitle { get { return namaTotal; } set { Ubah(); namaTotal = value ?? ""; } }

        /// <summary>Urutan field baru: harus permutasi dari semua field schedule ini.</summary>
        public void SetFieldOrder(IList<ScheduleFieldId> fieldIds)
        {
            if (fieldIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("fieldIds");
            if (fieldIds.Count != _field.Count || fieldIds.Distinct().Count() != _field.Count || !fieldIds.All(IsValidFieldId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("fieldIds must hold every field of the schedule exactly once.");
            Ubah();
            List<ScheduleField> baru = fieldIds.Select(id => _field.First(f => f._id == id)).ToList();
            _field.Clear();
            _field.AddRange(baru);
        }
    }

    public partial class ViewSchedule
    {
        public string GetCellText(SectionType sectionType, int row, int column)
        {
            TableSectionData d = GetTableData().GetSectionData(sectionType);
            if (d == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The schedule has no such section.");
            return d.GetCellText(row, column);
        }

        /// <summary>Elemen yang menjadi baris schedule ini (kolektor dengan id schedule).</summary>
        internal bool Memuat(Element e)
        {
            if (!ElemenKategori().Any(x => x.Id == e.Id)) return false;
            return (!Definition.IsFilteredBySheet || PadaSheet(e)) && LolosFilter(e);
        }
    }

    [Serializable]
    public partial class TableCellStyle : APIObject
    {
        public TableCellStyle()
        {
            FontName = "Arial";
            TextSize = 3.0 / 32 / 12;
            TextColor = new Color(0, 0, 0);
            BackgroundColor = new Color(255, 255, 255);
        }

        public string FontName { get; set; }
        public double TextSize { get; set; }
        public bool IsFontBold { get; set; }
        public bool IsFontItalic { get; set; }
        public Color TextColor { get; set; }
        public Color BackgroundColor { get; set; }
    }

    public partial class TableSectionData
    {
        public TableCellStyle GetTableCellStyle(int nRow, int nCol)
        {
            if (nRow < 0 || nRow >= NumberOfRows || nCol < 0 || nCol >= NumberOfColumns)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("nRow", "Sel di luar tabel.");
            return new TableCellStyle();
        }
    }
}
