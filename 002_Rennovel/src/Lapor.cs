using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

// Model susunan report: halaman dari baris, baris dari sel pada kisi 24 kolom. Susunan ini
// dikirim ke server Rennovel yang membuat berkas PDF, DOC dan XLS-nya (lihat ClashLaporan).
namespace Rennovel.Lapor
{
    /// <summary>Gambar dalam report, disimpan sebagai JPEG.</summary>
    public class Gambar
    {
        // Sisi terpanjang paling besar; gambar yang lebih besar diperkecil dulu.
        public const int SISI_MAKS = 1600;
        private const long MUTU = 85L;

        public int W, H;
        public byte[] Jpeg;

        // Latar transparan (logo PNG) jadi putih, karena JPEG tidak punya transparansi.
        public static Gambar Dari(Bitmap b)
        {
            if (b == null) return null;
            double k = Math.Min(1.0, SISI_MAKS / (double)Math.Max(1, Math.Max(b.Width, b.Height)));
            int w = Math.Max(1, (int)Math.Round(b.Width * k)), h = Math.Max(1, (int)Math.Round(b.Height * k));
            using (var kanvas = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(kanvas))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(b, new Rectangle(0, 0, w, h));
                }
                using (var ms = new MemoryStream())
                {
                    ImageCodecInfo jpg = null;
                    foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                        if (c.FormatID == ImageFormat.Jpeg.Guid) jpg = c;
                    if (jpg != null)
                    {
                        using (var p = new EncoderParameters(1))
                        {
                            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, MUTU);
                            kanvas.Save(ms, jpg, p);
                        }
                    }
                    else kanvas.Save(ms, ImageFormat.Jpeg);
                    return new Gambar { W = w, H = h, Jpeg = ms.ToArray() };
                }
            }
        }
    }

    /// <summary>
    /// Satu sel: teks utama dan teks bawah (Sub) yang lebih kecil, atau gambar. Span = lebar
    /// dalam kolom kisi, VSpan = tinggi dalam baris; sel Lanjut adalah sambungan sel bergabung
    /// di atasnya. Pengubahnya mengembalikan sel itu sendiri supaya bisa dirangkai.
    /// </summary>
    public class Sel
    {
        public string T, Sub;
        public int Span, VSpan = 1;
        public bool Lanjut, Bold, Garis = true;
        public double Size = 8, SubSize = 7;
        public string Bg, Fg = "000000", SubFg = "595959", Align = "left";
        public Gambar G;

        public Sel(string t, int span)
        {
            T = t ?? "";
            Span = Math.Max(1, span);
        }

        public Sel B() { Bold = true; return this; }
        public Sel Sz(double pt) { Size = pt; return this; }
        // Warna latar, heksa RGB tanpa '#'.
        public Sel Lat(string hex) { Bg = hex; return this; }
        // Warna tulisan, heksa RGB tanpa '#'.
        public Sel Wr(string hex) { Fg = hex; return this; }
        // Tanpa garis tepi.
        public Sel Polos() { Garis = false; return this; }
        // "left", "center" atau "right".
        public Sel Rata(string align) { Align = align ?? "left"; return this; }
        // Gambar menggantikan teks; null membiarkan teksnya tampil.
        public Sel Img(Gambar g) { G = g; return this; }
        // Sel bergabung ke bawah sebanyak sekian baris.
        public Sel Tinggi(int baris) { VSpan = Math.Max(1, baris); return this; }
        public Sel Bawah(string sub, double pt, string hex) { Sub = sub; SubSize = pt; SubFg = hex; return this; }

        // Sel di baris berikutnya yang ditutup sel bergabung 'atas'.
        public static Sel Sambung(Sel atas)
        {
            return new Sel("", atas.Span) { Lanjut = true, VSpan = 0, Garis = atas.Garis, Bg = atas.Bg };
        }
    }

    /// <summary>Satu baris report: tinggi dalam mm dan sel-selnya (jumlah Span = 24).</summary>
    public class Baris
    {
        public double H;
        public Sel[] S;
        // Baris ini memulai halaman baru.
        public bool Baru;

        public Baris(double hMm, params Sel[] s)
        {
            H = hMm;
            S = s ?? new Sel[0];
        }
    }

    public static class U
    {
        public static double Pt(double mm) { return mm * 72.0 / 25.4; }

        // Baris dipecah jadi halaman di tiap baris bertanda Baru.
        public static IEnumerable<List<Baris>> Halaman(List<Baris> rows)
        {
            var hal = new List<Baris>();
            foreach (Baris b in rows)
            {
                if (b.Baru && hal.Count > 0) { yield return hal; hal = new List<Baris>(); }
                hal.Add(b);
            }
            if (hal.Count > 0) yield return hal;
        }
    }

    /// <summary>Ukuran teks dalam point, dan pembungkus baris selebar sel.</summary>
    public static class Ukur
    {
        private const string HURUF = "Arial";
        private static readonly object _kunci = new object();
        private static Graphics _g;
        private static readonly Dictionary<string, Font> _huruf = new Dictionary<string, Font>();

        public static double Lebar(string s, double pt, bool bold)
        {
            if (string.IsNullOrEmpty(s) || pt <= 0) return 0;
            lock (_kunci)
            {
                if (_g == null)
                {
                    _g = Graphics.FromImage(new Bitmap(1, 1));
                    _g.PageUnit = GraphicsUnit.Point;
                }
                string k = pt.ToString(System.Globalization.CultureInfo.InvariantCulture) + (bold ? "b" : "");
                Font f;
                if (!_huruf.TryGetValue(k, out f))
                {
                    f = new Font(HURUF, (float)pt, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                    _huruf[k] = f;
                }
                return _g.MeasureString(s, f, int.MaxValue, StringFormat.GenericTypographic).Width;
            }
        }

        // Baris-baris teks yang muat selebar lebarPt; "\n" di teks tetap memulai baris baru, kata
        // yang sendirian lebih lebar dari sel dipotong per huruf.
        public static List<string> Bungkus(string teks, double pt, bool bold, double lebarPt)
        {
            var hasil = new List<string>();
            if (string.IsNullOrEmpty(teks)) return hasil;
            foreach (string alinea in teks.Replace("\r", "").Split('\n'))
            {
                string baris = "";
                foreach (string kata in alinea.Split(' '))
                {
                    string coba = baris.Length == 0 ? kata : baris + " " + kata;
                    if (baris.Length == 0 || Lebar(coba, pt, bold) <= lebarPt) { baris = coba; }
                    else { hasil.Add(baris); baris = kata; }
                    while (baris.Length > 1 && Lebar(baris, pt, bold) > lebarPt)
                    {
                        int n = baris.Length - 1;
                        while (n > 1 && Lebar(baris.Substring(0, n), pt, bold) > lebarPt) n--;
                        hasil.Add(baris.Substring(0, n));
                        baris = baris.Substring(n);
                    }
                }
                hasil.Add(baris);
            }
            return hasil;
        }
    }
}
