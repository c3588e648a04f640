// Stand-in for the maker's online Rennovel server: endpoint xlsx-baca (isi satu sheet .xlsx sebagai baris sel bertipe).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace RennovelServer
{
    internal static class XlsxBaca
    {
        const string BUKAN_XLSX = "Berkas ini bukan .xlsx (mungkin .xls/.ods yang diganti namanya). Simpan ulang sebagai Excel Workbook (.xlsx) lalu impor lagi.";
        static readonly double BATAS_BULAT = Math.Pow(2, 53);

        [Endpoint("xlsx-baca")]
        static object Hitung(Dictionary<string, object> a)
        {
            string b64 = NomorElemen.Teks(a, "data"), mau = NomorElemen.Teks(a, "sheet");
            byte[] isi;
            try { isi = Convert.FromBase64String(b64); }
            catch (FormatException) { throw new Tolak("Isian \"data\" bukan base64."); }
            SpreadsheetDocument doc;
            try { doc = SpreadsheetDocument.Open(new MemoryStream(isi), false); }
            catch (Exception) { throw new Tolak(BUKAN_XLSX); }
            using (doc)
            {
                WorkbookPart wb = doc.WorkbookPart;
                if (wb == null || wb.Workbook == null || wb.Workbook.Sheets == null) throw new Tolak(BUKAN_XLSX);
                var lembar = new List<KeyValuePair<string, WorksheetPart>>();
                foreach (Sheet s in wb.Workbook.Sheets.Elements<Sheet>())
                {
                    var part = s.Id == null ? null : wb.GetPartById(s.Id.Value) as WorksheetPart;
                    if (part != null) lembar.Add(new KeyValuePair<string, WorksheetPart>(s.Name == null ? "" : s.Name.Value, part));
                }
                if (lembar.Count == 0) throw new Tolak("Buku kerja ini tidak berisi sheet.");
                List<string> bersama = TeksBersama(wb);

                var baca = new Dictionary<int, List<List<object>>>();
                Func<int, List<List<object>>> ambil = i =>
                {
                    List<List<object>> r;
                    if (!baca.TryGetValue(i, out r)) baca[i] = r = Baris(lembar[i].Value, bersama);
                    return r;
                };
                // Urutan pilihan: nama persis, nama yang disahkan seperti xlsx-buat (tanpa beda huruf),
                // sheet pertama yang memuat __ElementId/__ID di 10 baris teratas, sheet pertama.
                int pilih = lembar.FindIndex(x => x.Key == mau);
                if (pilih < 0)
                {
                    string sah = XlsxBuat.NamaSheet(mau);
                    pilih = lembar.FindIndex(x => string.Equals(x.Key, sah, StringComparison.OrdinalIgnoreCase));
                }
                for (int i = 0; i < lembar.Count && pilih < 0; i++)
                    if (ambil(i).Take(10).Any(r => r.Any(Penanda))) pilih = i;
                if (pilih < 0) pilih = 0;
                return new Dictionary<string, object> { { "nama", lembar[pilih].Key }, { "baris", ambil(pilih).Cast<object>().ToList() } };
            }
        }

        static bool Penanda(object sel)
        {
            var p = sel as List<object>;
            if (p == null || (string)p[0] != "s") return false;
            string t = ((string)p[1]).Trim();
            return string.Equals(t, "__ElementId", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "__ID", StringComparison.OrdinalIgnoreCase);
        }

        // Teks bersama: <t> langsung atau gabungan <r><t>; bacaan fonetik (<rPh>) dilewati.
        static List<string> TeksBersama(WorkbookPart wb)
        {
            var hasil = new List<string>();
            SharedStringTablePart sp = wb.SharedStringTablePart;
            if (sp == null || sp.SharedStringTable == null) return hasil;
            foreach (SharedStringItem it in sp.SharedStringTable.Elements<SharedStringItem>()) hasil.Add(TeksItem(it));
            return hasil;
        }

        static string TeksItem(OpenXmlElement it)
        {
            var sb = new StringBuilder();
            foreach (OpenXmlElement e in it.ChildElements)
            {
                if (e is Text) sb.Append(e.InnerText);
                else if (e is Run) foreach (Text t in e.Elements<Text>()) sb.Append(t.Text);
            }
            return sb.ToString();
        }

        // Baris rapat dari baris Excel 1: baris kosong = [], sel kosong = null; null di ujung dibuang.
        static List<List<object>> Baris(WorksheetPart wsp, List<string> bersama)
        {
            var hasil = new List<List<object>>();
            SheetData data = wsp.Worksheet == null ? null : wsp.Worksheet.GetFirstChild<SheetData>();
            if (data == null) return hasil;
            int rBerikut = 1;
            foreach (Row row in data.Elements<Row>())
            {
                int r = row.RowIndex != null ? (int)row.RowIndex.Value : rBerikut;
                rBerikut = r + 1;
                while (hasil.Count < r) hasil.Add(new List<object>());
                List<object> sel = hasil[r - 1];
                int cBerikut = 1;
                foreach (Cell c in row.Elements<Cell>())
                {
                    int k = c.CellReference != null ? Rennovel.Xlsx.ColIndex(c.CellReference.Value) : cBerikut;
                    if (k < 1) k = cBerikut;
                    cBerikut = k + 1;
                    object v = Nilai(c, bersama);
                    while (sel.Count < k) sel.Add(null);
                    sel[k - 1] = v;
                }
                while (sel.Count > 0 && sel[sel.Count - 1] == null) sel.RemoveAt(sel.Count - 1);
            }
            return hasil;
        }

        static object Nilai(Cell c, List<string> bersama)
        {
            string jenis = c.DataType != null ? c.DataType.InnerText : "n";
            if (jenis == "inlineStr")
                return c.InlineString == null ? null : new List<object> { "s", TeksItem(c.InlineString) };
            string v = c.CellValue == null ? null : c.CellValue.Text;
            if (v == null) return null;
            switch (jenis)
            {
                case "s":
                    int i;
                    if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) || i < 0 || i >= bersama.Count)
                        throw new Tolak("Teks bersama di sel " + c.CellReference + " tidak ada.");
                    return new List<object> { "s", bersama[i] };
                case "b":
                    return new List<object> { "b", v.Trim() == "1" || v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ? "1" : "0" };
                case "str":
                case "e":
                case "d":
                    return new List<object> { "s", v };
                default:
                    double d;
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return new List<object> { "s", v };
                    if (d == Math.Floor(d) && Math.Abs(d) < BATAS_BULAT)
                        return new List<object> { "l", ((long)d).ToString(CultureInfo.InvariantCulture) };
                    return new List<object> { "d", d.ToString("R", CultureInfo.InvariantCulture) };
            }
        }
    }
}
