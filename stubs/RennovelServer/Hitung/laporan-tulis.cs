// Stand-in for the maker's online Rennovel server: endpoint laporan-tulis (report clash yang sama sebagai PDF, DOC dan XLS).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace RennovelServer
{
    // Susunan dari ClashLaporan.Susun: baris (tinggi mm, Baru = halaman baru) berisi sel pada kisi 24 kolom
    // 32,25 pt di A4 melintang bertepi 10 mm. Teks sudah dibungkus klien per baris beserta lebarnya, jadi
    // ketiga berkas memakai baris yang sama: PDF (PDFsharp), DOC (RTF yang dibuka Word) dan XLS (NPOI HSSF,
    // sheet Laporan dengan kisi yang sama dan sheet Data).
    internal static class LaporanTulis
    {
        const double KOLOM = 32.25, KERTAS_W = 841.89, KERTAS_H = 595.28, PAD = 3.2, SPASI = 1.2;
        const int JUMLAH_KOLOM = 24;
        static readonly double TEPI = Pt(10);
        const string GARIS = "A6A6A6";

        static double Pt(double mm) { return mm * 72.0 / 25.4; }

        sealed class Sel
        {
            public string T = "", Sub, Bg, Fg, SubFg, Align;
            public int Kolom, Span, VSpan;
            public bool Lanjut, Bold, Garis;
            public double Size, SubSize;
            public byte[] Jpeg;
            public string Kunci;    // base64 gambarnya: gambar yang sama dipakai ulang
            public int GW, GH;
            public List<string> Utama, Kedua;
            public List<double> LebarUtama, LebarKedua;
        }

        sealed class Baris
        {
            public double H;        // pt
            public bool Baru;
            public List<Sel> S = new List<Sel>();
        }

        [Endpoint("laporan-tulis")]
        static object Tulis(Dictionary<string, object> a)
        {
            List<Baris> rows = BacaBaris(ClashPrioritas.Daftar(a, "rows"));
            List<object> data = ClashPrioritas.Daftar(a, "data");
            List<double> lebar = ClashPrioritas.Daftar(a, "lebar").Select(x => x is double ? (double)x : 10d).ToList();
            if (data.Count > 65536) throw new Tolak("Sheet Data melewati batas baris .xls (65.536).");
            List<List<int>> halaman = Halaman(rows);
            return new Dictionary<string, object>
            {
                { "pdf", Convert.ToBase64String(Pdf(rows, halaman)) },
                { "doc", Convert.ToBase64String(Rtf(rows)) },
                { "xls", Convert.ToBase64String(Xls(rows, data, lebar)) },
                { "halaman", (double)halaman.Count }
            };
        }

        // ================================================================ membaca permintaan

        static List<Baris> BacaBaris(List<object> mentah)
        {
            var hasil = new List<Baris>();
            foreach (object o in mentah)
            {
                var r = o as Dictionary<string, object>;
                if (r == null) throw new Tolak("Baris report harus objek.");
                var b = new Baris { H = Pt(Angka(r, "H", 0)), Baru = Get(r, "Baru") is bool && (bool)Get(r, "Baru") };
                var sel = Get(r, "S") as List<object>;
                if (sel == null) throw new Tolak("Baris report tanpa sel.");
                int kolom = 0;
                foreach (object so in sel)
                {
                    var d = so as Dictionary<string, object>;
                    if (d == null) throw new Tolak("Sel report harus objek.");
                    var s = new Sel
                    {
                        T = Get(d, "T") as string ?? "",
                        Sub = Get(d, "Sub") as string,
                        Kolom = kolom,
                        Span = Math.Max(1, (int)Angka(d, "Span", 1)),
                        VSpan = (int)Angka(d, "VSpan", 1),
                        Lanjut = Get(d, "Lanjut") is bool && (bool)Get(d, "Lanjut"),
                        Bold = Get(d, "Bold") is bool && (bool)Get(d, "Bold"),
                        Garis = !(Get(d, "Garis") is bool) || (bool)Get(d, "Garis"),
                        Size = Angka(d, "Size", 8),
                        SubSize = Angka(d, "SubSize", 7),
                        Bg = Hex(Get(d, "Bg")),
                        Fg = Hex(Get(d, "Fg")) ?? "000000",
                        SubFg = Hex(Get(d, "SubFg")) ?? "595959",
                        Align = Get(d, "Align") as string ?? "left",
                        Utama = Teks(Get(d, "Utama")),
                        Kedua = Teks(Get(d, "Kedua")),
                        LebarUtama = Lebar(Get(d, "LebarUtama")),
                        LebarKedua = Lebar(Get(d, "LebarKedua"))
                    };
                    var g = Get(d, "G") as Dictionary<string, object>;
                    if (g != null)
                    {
                        s.Kunci = Get(g, "Jpeg") as string ?? "";
                        try { s.Jpeg = Convert.FromBase64String(s.Kunci); }
                        catch (FormatException) { throw new Tolak("Gambar report bukan base64."); }
                        s.GW = (int)Angka(g, "W", 0);
                        s.GH = (int)Angka(g, "H", 0);
                        if (s.Jpeg.Length < 4 || s.Jpeg[0] != 0xFF || s.Jpeg[1] != 0xD8 || s.GW <= 0 || s.GH <= 0)
                            throw new Tolak("Gambar report harus JPEG dengan ukurannya.");
                    }
                    kolom += s.Span;
                    b.S.Add(s);
                }
                if (kolom != JUMLAH_KOLOM) throw new Tolak("Baris report ke-" + (hasil.Count + 1) + " tidak " + JUMLAH_KOLOM + " kolom.");
                hasil.Add(b);
            }
            if (hasil.Count == 0) throw new Tolak("Report kosong.");
            return hasil;
        }

        static object Get(Dictionary<string, object> d, string k) { object o; return d.TryGetValue(k, out o) ? o : null; }
        static double Angka(Dictionary<string, object> d, string k, double bawaan) { return Get(d, k) is double ? (double)Get(d, k) : bawaan; }

        static string Hex(object o)
        {
            string s = o as string;
            if (s == null) return null;
            s = s.TrimStart('#');
            int n;
            return s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n) ? s.ToUpperInvariant() : null;
        }

        static List<string> Teks(object o)
        {
            var l = o as List<object>;
            return l == null ? new List<string>() : l.Select(x => x as string ?? "").ToList();
        }

        static List<double> Lebar(object o)
        {
            var l = o as List<object>;
            return l == null ? new List<double>() : l.Select(x => x is double ? (double)x : 0d).ToList();
        }

        static byte[] Rgb(string hex)
        {
            int n = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new[] { (byte)(n >> 16), (byte)(n >> 8), (byte)n };
        }

        // Indeks baris per halaman: halaman baru di tiap baris bertanda Baru.
        static List<List<int>> Halaman(List<Baris> rows)
        {
            var hasil = new List<List<int>>();
            for (int i = 0; i < rows.Count; i++)
            {
                if (hasil.Count == 0 || (rows[i].Baru && hasil[hasil.Count - 1].Count > 0)) hasil.Add(new List<int>());
                hasil[hasil.Count - 1].Add(i);
            }
            return hasil;
        }

        // Tinggi kotak sel: baris-baris yang ditutupnya ke bawah, tidak melewati halamannya.
        static double TinggiSel(List<Baris> rows, List<int> hal, int posisi, Sel s)
        {
            double h = 0;
            for (int k = 0; k < Math.Max(1, s.VSpan) && posisi + k < hal.Count; k++) h += rows[hal[posisi + k]].H;
            return h;
        }

        // Gambar dimuat ke kotak dengan rasio tetap, di tengah: x, y, lebar, tinggi.
        static double[] Muat(Sel s, double x, double y, double w, double h)
        {
            double k = Math.Min((w - 2 * PAD) / s.GW, (h - 2 * PAD) / s.GH);
            if (k <= 0) k = Math.Min(w / s.GW, h / s.GH);
            double gw = s.GW * k, gh = s.GH * k;
            return new[] { x + (w - gw) / 2, y + (h - gh) / 2, gw, gh };
        }

        // ================================================================ PDF

        static readonly object _kunciHuruf = new object();

        static void PasangHuruf()
        {
            lock (_kunciHuruf)
            {
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Huruf();
            }
        }

        static byte[] Pdf(List<Baris> rows, List<List<int>> halaman)
        {
            PasangHuruf();
            var fonts = new Dictionary<string, XFont>();
            Func<double, bool, XFont> F = (size, bold) =>
            {
                string k = size.ToString("R", CultureInfo.InvariantCulture) + (bold ? "b" : "");
                XFont f;
                if (!fonts.TryGetValue(k, out f)) { f = new XFont(Huruf.NAMA, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular); fonts[k] = f; }
                return f;
            };
            var pena = new XPen(Warna(GARIS), 0.5);
            var gambar = new Dictionary<string, XImage>();
            using (var dok = new PdfDocument())
            {
                dok.Info.Title = "Clash Detection Report";
                foreach (List<int> hal in halaman)
                {
                    PdfPage p = dok.AddPage();
                    p.Width = XUnit.FromPoint(KERTAS_W);
                    p.Height = XUnit.FromPoint(KERTAS_H);
                    using (XGraphics g = XGraphics.FromPdfPage(p))
                    {
                        double y = TEPI;
                        for (int i = 0; i < hal.Count; i++)
                        {
                            Baris b = rows[hal[i]];
                            foreach (Sel s in b.S)
                            {
                                if (s.Lanjut) continue;
                                double x = TEPI + s.Kolom * KOLOM, w = s.Span * KOLOM, h = TinggiSel(rows, hal, i, s);
                                if (s.Bg != null) g.DrawRectangle(new XSolidBrush(Warna(s.Bg)), x, y, w, h);
                                if (s.Garis) g.DrawRectangle(pena, x, y, w, h);
                                if (s.Jpeg != null)
                                {
                                    double[] k = Muat(s, x, y, w, h);
                                    // Gambar yang sama (logo di kepala tiap halaman) disimpan sekali.
                                    XImage img;
                                    if (!gambar.TryGetValue(s.Kunci, out img)) { img = XImage.FromStream(new MemoryStream(s.Jpeg)); gambar[s.Kunci] = img; }
                                    g.DrawImage(img, k[0], k[1], k[2], k[3]);
                                    continue;
                                }
                                double blok = s.Utama.Count * s.Size * SPASI + s.Kedua.Count * s.SubSize * SPASI;
                                double ty = y + (h - blok) / 2;
                                ty = TulisBaris(g, F(s.Size, s.Bold), s.Fg, s.Utama, s.LebarUtama, s.Size, s.Align, x, w, ty);
                                TulisBaris(g, F(s.SubSize, false), s.SubFg, s.Kedua, s.LebarKedua, s.SubSize, s.Align, x, w, ty);
                            }
                            y += b.H;
                        }
                    }
                }
                using (var ms = new MemoryStream())
                {
                    dok.Save(ms, false);
                    foreach (XImage img in gambar.Values) img.Dispose();
                    return ms.ToArray();
                }
            }
        }

        static double TulisBaris(XGraphics g, XFont f, string warna, List<string> baris, List<double> lebar, double size, string rata, double x, double w, double y)
        {
            var kuas = new XSolidBrush(Warna(warna));
            for (int i = 0; i < baris.Count; i++)
            {
                double lb = i < lebar.Count ? lebar[i] : 0;
                double tx = rata == "center" ? x + (w - lb) / 2 : rata == "right" ? x + w - PAD - lb : x + PAD;
                if (baris[i].Length > 0) g.DrawString(baris[i], f, kuas, tx, y + size * (SPASI - 1) / 2, XStringFormats.TopLeft);
                y += size * SPASI;
            }
            return y;
        }

        static XColor Warna(string hex)
        {
            byte[] c = Rgb(hex);
            return XColor.FromArgb(c[0], c[1], c[2]);
        }

        // Huruf TrueType dari mesin ini: Arial, atau yang selebar Arial (Liberation Sans), atau DejaVu Sans,
        // yang juga dipakai System.Drawing di Mono saat klien mengukur "Arial".
        sealed class Huruf : IFontResolver
        {
            public const string NAMA = "Arial";
            static readonly string[][] BERKAS =
            {
                new[] { "arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf" },
                new[] { "arialbd.ttf", "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf" }
            };
            readonly Dictionary<string, byte[]> _isi = new Dictionary<string, byte[]>();

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                return new FontResolverInfo(bold ? "tebal" : "biasa");
            }

            public byte[] GetFont(string faceName)
            {
                lock (_isi)
                {
                    byte[] b;
                    if (_isi.TryGetValue(faceName, out b)) return b;
                    string jalur = Cari(BERKAS[faceName == "tebal" ? 1 : 0]);
                    if (jalur == null) throw new Tolak("Server tidak menemukan huruf TrueType (Arial, Liberation Sans atau DejaVu Sans).", 500);
                    b = File.ReadAllBytes(jalur);
                    _isi[faceName] = b;
                    return b;
                }
            }

            static string Cari(string[] nama)
            {
                var folder = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                    "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") };
                foreach (string n in nama)
                    foreach (string d in folder)
                    {
                        if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                        string ada = Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories)
                            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), n, StringComparison.OrdinalIgnoreCase));
                        if (ada != null) return ada;
                    }
                return null;
            }
        }

        // ================================================================ DOC (RTF)

        static byte[] Rtf(List<Baris> rows)
        {
            var warna = new List<string> { "000000", GARIS };
            Func<string, int> W = hex =>
            {
                int i = warna.IndexOf(hex);
                if (i < 0) { warna.Add(hex); i = warna.Count - 1; }
                return i + 1;
            };
            var isi = new StringBuilder();
            for (int r = 0; r < rows.Count; r++)
            {
                Baris b = rows[r];
                if (b.Baru && r > 0) isi.Append("\\pard\\plain\\fs2\\sl-20\\slmult0\\page\\par\r\n");
                isi.Append("\\trowd\\trgaph0\\trleft0\\trrh-").Append(Twip(b.H));
                foreach (Sel s in b.S)
                {
                    if (s.Lanjut) isi.Append("\\clvmrg");
                    else if (s.VSpan > 1) isi.Append("\\clvmgf");
                    isi.Append("\\clvertalc");
                    if (s.Garis)
                        foreach (string sisi in new[] { "t", "l", "b", "r" })
                            isi.Append("\\clbrdr").Append(sisi).Append("\\brdrs\\brdrw5\\brdrcf").Append(W(GARIS));
                    if (s.Bg != null) isi.Append("\\clcbpat").Append(W(s.Bg));
                    isi.Append("\\cellx").Append(Twip((s.Kolom + s.Span) * KOLOM));
                }
                isi.Append("\r\n");
                for (int i = 0; i < b.S.Count; i++)
                {
                    Sel s = b.S[i];
                    string q = s.Align == "center" ? "\\qc" : s.Align == "right" ? "\\qr" : "\\ql";
                    isi.Append("\\pard\\intbl").Append(q).Append("\\li64\\ri64\\sb0\\sa0 ");
                    if (!s.Lanjut && s.Jpeg != null)
                    {
                        double h = 0;
                        for (int k = 0; k < Math.Max(1, s.VSpan) && r + k < rows.Count; k++) h += rows[r + k].H;
                        double[] m = Muat(s, 0, 0, s.Span * KOLOM, h);
                        isi.Append("{\\pict\\jpegblip\\picw").Append(s.GW).Append("\\pich").Append(s.GH)
                            .Append("\\picwgoal").Append(Twip(m[2])).Append("\\pichgoal").Append(Twip(m[3])).Append("\r\n");
                        for (int k = 0; k < s.Jpeg.Length; k++)
                        {
                            isi.Append(s.Jpeg[k].ToString("x2", CultureInfo.InvariantCulture));
                            if (k % 64 == 63) isi.Append("\r\n");
                        }
                        isi.Append("}");
                    }
                    else if (!s.Lanjut)
                    {
                        RtfTeks(isi, s.Utama, s.Size, s.Bold, W(s.Fg));
                        if (s.Kedua.Count > 0)
                        {
                            isi.Append("\\par\\pard\\intbl").Append(q).Append("\\li64\\ri64\\sb0\\sa0 ");
                            RtfTeks(isi, s.Kedua, s.SubSize, false, W(s.SubFg));
                        }
                    }
                    isi.Append("\\cell\r\n");
                }
                isi.Append("\\row\r\n");
            }
            var rtf = new StringBuilder();
            rtf.Append("{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl{\\f0\\fswiss\\fcharset0 Arial;}}\r\n{\\colortbl;");
            foreach (string hex in warna)
            {
                byte[] c = Rgb(hex);
                rtf.Append("\\red").Append(c[0]).Append("\\green").Append(c[1]).Append("\\blue").Append(c[2]).Append(';');
            }
            rtf.Append("}\r\n\\paperw16838\\paperh11906\\landscape\\margl567\\margr567\\margt567\\margb567\\f0\r\n");
            rtf.Append(isi).Append("\\pard\\plain\\fs2\\par}");
            return Encoding.ASCII.GetBytes(rtf.ToString());
        }

        static void RtfTeks(StringBuilder sb, List<string> baris, double size, bool bold, int warna)
        {
            sb.Append("{\\f0\\fs").Append((int)Math.Round(size * 2)).Append(bold ? "\\b" : "").Append("\\cf").Append(warna).Append(' ');
            for (int i = 0; i < baris.Count; i++)
            {
                if (i > 0) sb.Append("\\line ");
                foreach (char c in baris[i])
                {
                    if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                    else if (c < 0x80 && c >= 0x20) sb.Append(c);
                    else sb.Append("\\u").Append((int)(short)c).Append('?');
                }
            }
            sb.Append('}');
        }

        static int Twip(double pt) { return (int)Math.Round(pt * 20); }

        // ================================================================ XLS

        static byte[] Xls(List<Baris> rows, List<object> data, List<double> lebar)
        {
            var wb = new HSSFWorkbook();
            HSSFPalette palet = wb.GetCustomPalette();
            var indeks = new Dictionary<string, short>();
            short bebas = 8;   // 8..63: warna palet yang boleh diganti
            Func<string, short> W = hex =>
            {
                short i;
                if (indeks.TryGetValue(hex, out i)) return i;
                if (bebas > 63) throw new Tolak("Report memakai terlalu banyak warna untuk .xls.");
                byte[] c = Rgb(hex);
                i = bebas++;
                palet.SetColorAtIndex(i, c[0], c[1], c[2]);
                indeks[hex] = i;
                return i;
            };
            var gaya = new Dictionary<string, ICellStyle>();
            var huruf = new Dictionary<string, IFont>();
            Func<Sel, ICellStyle> Gaya = s =>
            {
                string k = string.Join("|", s.Size, s.Bold, s.Fg, s.Bg, s.Garis, s.Align);
                ICellStyle st;
                if (gaya.TryGetValue(k, out st)) return st;
                string kf = string.Join("|", s.Size, s.Bold, s.Fg);
                IFont f;
                if (!huruf.TryGetValue(kf, out f))
                {
                    f = wb.CreateFont();
                    f.FontName = "Arial";
                    f.FontHeightInPoints = s.Size;
                    f.IsBold = s.Bold;
                    f.Color = W(s.Fg);
                    huruf[kf] = f;
                }
                st = wb.CreateCellStyle();
                st.SetFont(f);
                st.WrapText = true;
                st.VerticalAlignment = VerticalAlignment.Center;
                st.Alignment = s.Align == "center" ? HorizontalAlignment.Center : s.Align == "right" ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                if (s.Bg != null) { st.FillForegroundColor = W(s.Bg); st.FillPattern = FillPattern.SolidForeground; }
                if (s.Garis)
                {
                    short g = W(GARIS);
                    st.BorderTop = st.BorderBottom = st.BorderLeft = st.BorderRight = BorderStyle.Thin;
                    st.TopBorderColor = st.BottomBorderColor = st.LeftBorderColor = st.RightBorderColor = g;
                }
                gaya[k] = st;
                return st;
            };

            ISheet sh = wb.CreateSheet("Laporan");
            // Satu kolom kisi 32,25 pt = 43 px; lebar kolom Excel dalam 1/256 lebar karakter (7 px + 5 px tepi).
            int lebarKolom = (int)Math.Round((KOLOM * 96 / 72 - 5) / 7 * 256);
            for (int c = 0; c < JUMLAH_KOLOM; c++) sh.SetColumnWidth(c, lebarKolom);
            var gambar = (HSSFPatriarch)sh.CreateDrawingPatriarch();
            var foto = new Dictionary<string, int>();
            Func<int, IRow> Baris = r => sh.GetRow(r) ?? sh.CreateRow(r);
            for (int r = 0; r < rows.Count; r++)
            {
                Baris b = rows[r];
                IRow row = Baris(r);
                row.HeightInPoints = (float)b.H;
                if (b.Baru && r > 0) sh.SetRowBreak(r - 1);
                foreach (Sel s in b.S)
                {
                    if (s.Lanjut) continue;
                    int bawah = Math.Min(rows.Count - 1, r + Math.Max(1, s.VSpan) - 1);
                    ICellStyle st = Gaya(s);
                    for (int rr = r; rr <= bawah; rr++)
                        for (int cc = s.Kolom; cc < s.Kolom + s.Span; cc++)
                            (Baris(rr).GetCell(cc) ?? Baris(rr).CreateCell(cc)).CellStyle = st;
                    if (s.Span > 1 || bawah > r) sh.AddMergedRegion(new CellRangeAddress(r, bawah, s.Kolom, s.Kolom + s.Span - 1));
                    if (s.Jpeg != null)
                    {
                        double h = 0;
                        for (int rr = r; rr <= bawah; rr++) h += rows[rr].H;
                        double[] m = Muat(s, s.Kolom * KOLOM, 0, s.Span * KOLOM, h);
                        int c1 = (int)(m[0] / KOLOM), c2 = (int)((m[0] + m[2]) / KOLOM);
                        int dx1 = (int)((m[0] - c1 * KOLOM) / KOLOM * 1023), dx2 = (int)((m[0] + m[2] - c2 * KOLOM) / KOLOM * 1023);
                        int r1, r2, dy1, dy2;
                        Letak(rows, r, m[1], out r1, out dy1);
                        Letak(rows, r, m[1] + m[3], out r2, out dy2);
                        var jangkar = new HSSFClientAnchor(dx1, dy1, Math.Min(1023, dx2), dy2, c1, r1, Math.Min(JUMLAH_KOLOM - 1, c2), r2)
                        { AnchorType = AnchorType.MoveDontResize };
                        int idx;
                        if (!foto.TryGetValue(s.Kunci, out idx)) { idx = wb.AddPicture(s.Jpeg, PictureType.JPEG); foto[s.Kunci] = idx; }
                        gambar.CreatePicture(jangkar, idx);
                        continue;
                    }
                    string nilai = string.IsNullOrEmpty(s.Sub) ? s.T : s.T + "\n" + s.Sub;
                    if (nilai.Length > 0) row.GetCell(s.Kolom).SetCellValue(nilai);
                }
            }
            sh.PrintSetup.Landscape = true;
            sh.PrintSetup.PaperSize = (short)PaperSize.A4;
            sh.PrintSetup.FitWidth = 1;
            sh.PrintSetup.FitHeight = 0;
            sh.FitToPage = true;
            foreach (MarginType t in new[] { MarginType.LeftMargin, MarginType.RightMargin, MarginType.TopMargin, MarginType.BottomMargin })
                sh.SetMargin(t, 10 / 25.4);

            ISheet ds = wb.CreateSheet("Data");
            int kolom = data.Count == 0 ? 0 : data.Max(x => (x as List<object> ?? new List<object>()).Count);
            var kepala = wb.CreateCellStyle();
            IFont tebal = wb.CreateFont();
            tebal.IsBold = true;
            kepala.SetFont(tebal);
            kepala.FillForegroundColor = W("D9D9D9");
            kepala.FillPattern = FillPattern.SolidForeground;
            kepala.BorderBottom = BorderStyle.Thin;
            ICellStyle bulat = wb.CreateCellStyle(), desimal = wb.CreateCellStyle();
            bulat.DataFormat = wb.CreateDataFormat().GetFormat("0");
            desimal.DataFormat = wb.CreateDataFormat().GetFormat("0.000");
            // Kolom angka yang punya pecahan (koordinat) tampil 3 desimal, selebihnya (ID, tembus) bulat.
            var pecahan = new bool[kolom];
            for (int r = 1; r < data.Count; r++)
            {
                var l = data[r] as List<object>;
                if (l == null) continue;
                for (int c = 0; c < l.Count; c++)
                    if (l[c] is double && Math.Abs((double)l[c] - Math.Round((double)l[c])) > 1e-9) pecahan[c] = true;
            }
            for (int r = 0; r < data.Count; r++)
            {
                var l = data[r] as List<object>;
                if (l == null) throw new Tolak("Baris data harus daftar.");
                IRow row = ds.CreateRow(r);
                for (int c = 0; c < l.Count; c++)
                {
                    object v = l[c];
                    if (v == null) continue;
                    ICell cell = row.CreateCell(c);
                    if (v is double) { cell.SetCellValue((double)v); cell.CellStyle = pecahan[c] ? desimal : bulat; }
                    else if (v is bool) cell.SetCellValue((bool)v);
                    else cell.SetCellValue(Convert.ToString(v, CultureInfo.InvariantCulture));
                    if (r == 0) cell.CellStyle = kepala;
                }
            }
            for (int c = 0; c < kolom; c++)
                ds.SetColumnWidth(c, (int)Math.Min(255 * 256, Math.Max(1, c < lebar.Count ? lebar[c] : 10) * 256));
            if (data.Count > 0 && kolom > 0)
            {
                ds.CreateFreezePane(0, 1);
                ds.SetAutoFilter(new CellRangeAddress(0, data.Count - 1, 0, kolom - 1));
            }

            using (var ms = new MemoryStream())
            {
                wb.Write(ms);
                return ms.ToArray();
            }
        }

        // Baris dan geseran (1/256 tinggi baris) dari jarak y (pt) di bawah atas baris awal.
        static void Letak(List<Baris> rows, int awal, double y, out int baris, out int dy)
        {
            baris = awal;
            while (baris < rows.Count - 1 && y > rows[baris].H) { y -= rows[baris].H; baris++; }
            dy = (int)Math.Max(0, Math.Min(255, y / Math.Max(rows[baris].H, 1e-6) * 255));
        }
    }
}
