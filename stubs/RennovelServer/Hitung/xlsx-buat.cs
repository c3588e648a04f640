// Stand-in for the maker's online Rennovel server: endpoint xlsx-buat (buku kerja .xlsx bergaya dari baris sel, base64).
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
    internal static class XlsxBuat
    {
        const int TEKS_MAKS = 32767;

        [Endpoint("xlsx-buat")]
        static object Hitung(Dictionary<string, object> a)
        {
            string nama = NamaSheet(NomorElemen.Teks(a, "sheet"));
            List<object> gaya = ClashPrioritas.Daftar(a, "gaya"), baris = ClashPrioritas.Daftar(a, "baris");
            List<string> merges = NomorElemen.DaftarTeks(a, "merges");
            List<object> lebar = ClashPrioritas.Daftar(a, "widths");
            int beku = NomorElemen.Bulat(a, "freeze"), saring = NomorElemen.Bulat(a, "filter");
            object p;
            bool kunci = a.TryGetValue("protect", out p) && p is bool && (bool)p;

            var gayaKunci = new List<bool>();
            var stylesheet = Gaya(gaya, gayaKunci);
            var teksBersama = new List<string>();
            var indeksTeks = new Dictionary<string, int>(StringComparer.Ordinal);
            var terkunci = new Dictionary<int, List<int>>();   // kolom -> baris (1-based) sel terkunci
            var data = new SheetData();
            int kolomAkhir = 0;
            for (int r = 0; r < baris.Count; r++)
            {
                var sel = baris[r] as List<object>;
                if (sel == null) throw new Tolak("Baris ke-" + (r + 1) + " harus daftar sel.");
                var row = new Row { RowIndex = (uint)(r + 1) };
                for (int c = 0; c < sel.Count; c++)
                {
                    if (sel[c] == null) continue;
                    var isi = sel[c] as List<object>;
                    if (isi == null || isi.Count != 2 || !(isi[0] is double)) throw new Tolak("Sel baris " + (r + 1) + " kolom " + (c + 1) + " tidak sah.");
                    int g = (int)(double)isi[0];
                    if (g < 0 || g >= gaya.Count) throw new Tolak("Gaya sel baris " + (r + 1) + " kolom " + (c + 1) + " tidak ada.");
                    var cell = new Cell { CellReference = Rennovel.Xlsx.ColLetter(c + 1) + (r + 1), StyleIndex = (uint)(g + 1) };
                    Nilai(cell, isi[1], teksBersama, indeksTeks);
                    row.Append(cell);
                    kolomAkhir = Math.Max(kolomAkhir, c + 1);
                    if (gayaKunci[g])
                    {
                        List<int> l;
                        if (!terkunci.TryGetValue(c + 1, out l)) terkunci[c + 1] = l = new List<int>();
                        l.Add(r + 1);
                    }
                }
                data.Append(row);
            }
            int barisAkhir = baris.Count;

            var ws = new Worksheet();
            if (beku > 0)
            {
                var pane = new Pane
                {
                    VerticalSplit = beku, TopLeftCell = "A" + (beku + 1),
                    State = PaneStateValues.Frozen, ActivePane = PaneValues.BottomLeft
                };
                ws.Append(new SheetViews(new SheetView(pane, new Selection { Pane = PaneValues.BottomLeft }) { WorkbookViewId = 0U }));
            }
            if (lebar.Count > 0)
            {
                var cols = new Columns();
                for (int i = 0; i < lebar.Count; i++)
                {
                    if (!(lebar[i] is double)) throw new Tolak("Lebar kolom harus angka.");
                    cols.Append(new Column { Min = (uint)(i + 1), Max = (uint)(i + 1), Width = (double)lebar[i], CustomWidth = true });
                }
                ws.Append(cols);
            }
            ws.Append(data);
            string jangkauSaring = null;
            if (saring > 0 && kolomAkhir > 0)
            {
                jangkauSaring = "A" + saring + ":" + Rennovel.Xlsx.ColLetter(kolomAkhir) + Math.Max(saring, barisAkhir);
                ws.Append(new AutoFilter { Reference = jangkauSaring });
            }
            var gabung = merges.Where(m => m.Contains(":") && m.Split(':')[0] != m.Split(':')[1]).ToList();
            if (gabung.Count > 0) ws.Append(new MergeCells(gabung.Select(m => new MergeCell { Reference = m })) { Count = (uint)gabung.Count });
            if (kunci && terkunci.Count > 0)
            {
                var dv = new DataValidation
                {
                    Type = DataValidationValues.TextLength, Operator = DataValidationOperatorValues.LessThan,
                    AllowBlank = true, ShowErrorMessage = true, ErrorStyle = DataValidationErrorStyleValues.Stop,
                    ErrorTitle = Potong(NomorElemen.Teks(a, "judulKunci"), 32), Error = Potong(NomorElemen.Teks(a, "pesanKunci"), 255),
                    SequenceOfReferences = new ListValue<StringValue>(Runtun(terkunci).Select(x => new StringValue(x)))
                };
                dv.Append(new Formula1("0"));
                ws.Append(new DataValidations(dv) { Count = 1U });
            }

            using (var ms = new MemoryStream())
            {
                using (SpreadsheetDocument doc = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart wb = doc.AddWorkbookPart();
                    wb.Workbook = new Workbook();
                    WorksheetPart wsp = wb.AddNewPart<WorksheetPart>();
                    wsp.Worksheet = ws;
                    wb.AddNewPart<WorkbookStylesPart>().Stylesheet = stylesheet;
                    var sst = new SharedStringTable { Count = (uint)teksBersama.Count, UniqueCount = (uint)teksBersama.Count };
                    foreach (string s in teksBersama)
                        sst.Append(new SharedStringItem(new Text(s) { Space = SpaceProcessingModeValues.Preserve }));
                    wb.AddNewPart<SharedStringTablePart>().SharedStringTable = sst;
                    wb.Workbook.Append(new Sheets(new Sheet { Name = nama, SheetId = 1U, Id = wb.GetIdOfPart(wsp) }));
                    if (jangkauSaring != null)
                    {
                        string[] ujung = jangkauSaring.Split(':');
                        wb.Workbook.Append(new DefinedNames(new DefinedName("'" + nama.Replace("'", "''") + "'!" + Mutlak(ujung[0]) + ":" + Mutlak(ujung[1]))
                        { Name = "_xlnm._FilterDatabase", LocalSheetId = 0U, Hidden = true }));
                    }
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>Nama sheet yang sah di Excel (juga dipakai xlsx-baca untuk mencari sheet).</summary>
        internal static string NamaSheet(string nama)
        {
            var sb = new StringBuilder();
            foreach (char ch in nama ?? "") sb.Append("[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch);
            string s = sb.ToString().Trim('\'');
            if (s.Length > 31) s = s.Substring(0, 31);
            return s.Length == 0 ? "Sheet1" : s;
        }

        static Stylesheet Gaya(List<object> gaya, List<bool> kunci)
        {
            var fonts = new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Calibri" }));
            var fills = new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }),
                                  new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
            var borders = new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder()));
            var xfs = new CellFormats(new CellFormat { FontId = 0U, FillId = 0U, BorderId = 0U, FormatId = 0U });
            for (int i = 0; i < gaya.Count; i++)
            {
                var g = gaya[i] as Dictionary<string, object>;
                if (g == null) throw new Tolak("Gaya ke-" + (i + 1) + " harus objek.");
                var font = new Font();
                if (Ya(g, "bold")) font.Append(new Bold());
                if (Ya(g, "italic")) font.Append(new Italic());
                object ukuran;
                font.Append(new FontSize { Val = g.TryGetValue("size", out ukuran) && ukuran is double && (double)ukuran > 0 ? (double)ukuran : 11 });
                string fg = Hex(g, "fg");
                if (fg != null) font.Append(new Color { Rgb = "FF" + fg });
                string namaFont = g.ContainsKey("font") ? g["font"] as string : null;
                font.Append(new FontName { Val = string.IsNullOrEmpty(namaFont) ? "Calibri" : namaFont });
                fonts.Append(font);
                uint fillId = 0;
                string bg = Hex(g, "bg");
                if (bg != null)
                {
                    fills.Append(new Fill(new PatternFill(new ForegroundColor { Rgb = "FF" + bg }, new BackgroundColor { Indexed = 64U }) { PatternType = PatternValues.Solid }));
                    fillId = (uint)fills.ChildElements.Count - 1;
                }
                uint borderId = 0;
                if (Ya(g, "border"))
                {
                    Func<BorderPropertiesType, BorderPropertiesType> tipis = b => { b.Style = BorderStyleValues.Thin; b.Append(new Color { Indexed = 64U }); return b; };
                    borders.Append(new Border(tipis(new LeftBorder()), tipis(new RightBorder()), tipis(new TopBorder()), tipis(new BottomBorder()), new DiagonalBorder()));
                    borderId = (uint)borders.ChildElements.Count - 1;
                }
                var al = new Alignment { Vertical = VerticalAlignmentValues.Center };
                string rata = g.ContainsKey("align") ? g["align"] as string : null;
                if (rata == "left") al.Horizontal = HorizontalAlignmentValues.Left;
                else if (rata == "center") al.Horizontal = HorizontalAlignmentValues.Center;
                else if (rata == "right") al.Horizontal = HorizontalAlignmentValues.Right;
                bool terkunci = Ya(g, "locked");
                kunci.Add(terkunci);
                xfs.Append(new CellFormat(al, new Protection { Locked = terkunci })
                {
                    FontId = (uint)fonts.ChildElements.Count - 1, FillId = fillId, BorderId = borderId, FormatId = 0U,
                    ApplyFont = true, ApplyFill = fillId != 0, ApplyBorder = borderId != 0, ApplyAlignment = true, ApplyProtection = true
                });
            }
            fonts.Count = (uint)fonts.ChildElements.Count;
            fills.Count = (uint)fills.ChildElements.Count;
            borders.Count = (uint)borders.ChildElements.Count;
            xfs.Count = (uint)xfs.ChildElements.Count;
            return new Stylesheet(fonts, fills, borders,
                new CellStyleFormats(new CellFormat { FontId = 0U, FillId = 0U, BorderId = 0U }) { Count = 1U },
                xfs,
                new CellStyles(new CellStyle { Name = "Normal", FormatId = 0U, BuiltinId = 0U }) { Count = 1U });
        }

        static void Nilai(Cell cell, object nilai, List<string> bersama, Dictionary<string, int> indeks)
        {
            if (nilai == null) return;
            var p = nilai as List<object>;
            if (p == null || p.Count != 2 || !(p[0] is string) || !(p[1] is string)) throw new Tolak("Nilai sel harus pasangan [jenis, teks].");
            string jenis = (string)p[0], t = (string)p[1];
            switch (jenis)
            {
                case "s":
                    t = Bersihkan(t);
                    int i;
                    if (!indeks.TryGetValue(t, out i)) { i = bersama.Count; bersama.Add(t); indeks[t] = i; }
                    cell.DataType = CellValues.SharedString;
                    cell.CellValue = new CellValue(i.ToString(CultureInfo.InvariantCulture));
                    return;
                case "b":
                    cell.DataType = CellValues.Boolean;
                    cell.CellValue = new CellValue(t == "1" ? "1" : "0");
                    return;
                case "d":
                case "l":
                    double d;
                    if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) throw new Tolak("Angka sel tidak sah: " + t);
                    // Angka tak hingga/NaN tidak bisa disimpan Excel: selnya dibiarkan kosong.
                    if (double.IsNaN(d) || double.IsInfinity(d)) return;
                    cell.CellValue = new CellValue(jenis == "l" ? t : d.ToString("R", CultureInfo.InvariantCulture));
                    return;
                default:
                    throw new Tolak("Jenis nilai sel tidak dikenal: " + jenis);
            }
        }

        // Karakter kendali yang dilarang XML dibuang (tab dan baris baru tetap); panjang dibatasi batas Excel.
        static string Bersihkan(string t)
        {
            var sb = new StringBuilder(t.Length);
            foreach (char ch in t)
                if (ch >= 0x20 || ch == '\t' || ch == '\n' || ch == '\r') sb.Append(ch);
            string s = sb.ToString();
            return s.Length > TEKS_MAKS ? s.Substring(0, TEKS_MAKS) : s;
        }

        // Sel terkunci per kolom diringkas menjadi runtun baris: A2:A500 C2:C500.
        static IEnumerable<string> Runtun(Dictionary<int, List<int>> perKolom)
        {
            foreach (var kv in perKolom.OrderBy(x => x.Key))
            {
                string k = Rennovel.Xlsx.ColLetter(kv.Key);
                List<int> b = kv.Value.Distinct().OrderBy(x => x).ToList();
                for (int i = 0; i < b.Count;)
                {
                    int j = i;
                    while (j + 1 < b.Count && b[j + 1] == b[j] + 1) j++;
                    yield return b[i] == b[j] ? k + b[i] : k + b[i] + ":" + k + b[j];
                    i = j + 1;
                }
            }
        }

        static string Mutlak(string sel)
        {
            int i = 0;
            while (i < sel.Length && char.IsLetter(sel[i])) i++;
            return "$" + sel.Substring(0, i) + "$" + sel.Substring(i);
        }

        static string Potong(string s, int n) { return s.Length > n ? s.Substring(0, n) : s; }

        static bool Ya(Dictionary<string, object> g, string k)
        {
            object o;
            return g.TryGetValue(k, out o) && o is bool && (bool)o;
        }

        static string Hex(Dictionary<string, object> g, string k)
        {
            object o;
            string s = g.TryGetValue(k, out o) ? o as string : null;
            if (string.IsNullOrEmpty(s)) return null;
            s = s.TrimStart('#').ToUpperInvariant();
            if (s.Length != 6 || !s.All(Uri.IsHexDigit)) throw new Tolak("Warna harus heksadesimal RRGGBB: " + s);
            return s;
        }
    }
}
