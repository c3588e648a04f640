// Stand-in for the maker's online Rennovel server: endpoint pdf-dwg (isi vektor satu halaman PDF dibaca PdfPig, ditulis sebagai DXF kaki).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Rennovel;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;

namespace RennovelServer
{
    internal static class PdfDwgServer
    {
        // Permintaan dari PdfDwg.TulisDengan: data (Base64 berkas PDF), hal (mulai 1), peta [ox,oy,dux,duy,dvx,dvy] kaki view
        // (pojok kiri bawah gambar, vektor lebar, vektor tinggi), font (nama ternormal -> berkas TTF Windows).
        // Jawaban: {galat} (gambar itu dilewati) atau {dxf, hasil{...}}.
        [Endpoint("pdf-dwg")]
        static object Tulis(Dictionary<string, object> a)
        {
            object o;
            string b64 = a.TryGetValue("data", out o) ? o as string : null;
            if (b64 == null) throw new Tolak("Isian \"data\" harus teks Base64.");
            byte[] data;
            try { data = Convert.FromBase64String(b64); }
            catch (FormatException) { throw new Tolak("Isian \"data\" bukan Base64."); }
            int hal = (int)CadArgs.Satu(a, "hal");
            double[] peta = CadArgs.Angka(a, "peta");
            if (peta.Length != 6) throw new Tolak("Isian \"peta\" harus enam angka.");
            var font = new Dictionary<string, string>();
            var f = a.TryGetValue("font", out o) ? o as Dictionary<string, object> : null;
            if (f != null) foreach (var kv in f) if (kv.Value is string) font[kv.Key] = (string)kv.Value;

            PdfDocument dok;
            try { dok = PdfDocument.Open(data); }
            catch (PdfDocumentEncryptedException) { return Galat("@@T|PDF ini dikunci kata sandi, jadi isinya tidak bisa dibaca."); }
            catch (Exception) { return Galat("@@T|Berkas PDF ini rusak atau bukan PDF."); }
            using (dok)
            {
                if (hal < 1 || hal > dok.NumberOfPages)
                    return Galat("@@F|Halaman {0} tidak ada; PDF ini hanya {1} halaman.\u001F" + hal + "\u001F" + dok.NumberOfPages);
                Page p;
                try { p = dok.GetPage(hal); }
                catch (Exception) { return Galat("@@T|Berkas PDF ini rusak atau bukan PDF."); }
                return new Halaman(p, peta, font).Tulis();
            }
        }

        static object Galat(string pesan) { return new Dictionary<string, object> { { "galat", pesan } }; }
    }

    // Satu halaman PDF ke DXF 12: layer = layer PDF (optional content) + "-RRGGBB" warnanya, garis/polyline (busur
    // Bezier jadi bulge, lingkaran jadi CIRCLE/ARC), isian jadi SOLID trapesium menurut aturan isinya, goresan tebal
    // juga jadi bidang selebar aslinya, teks jadi TEXT.
    internal sealed class Halaman
    {
        const double MM_PER_PT = 25.4 / 72;
        const double TINGGI_HURUF = 0.7;      // tinggi huruf kapital terhadap ukuran font
        const double BAGI_BEZIER = 0.05;      // pt: batas simpang saat Bezier dipecah jadi ruas

        readonly Page _p;
        readonly double[] _peta;
        readonly Dictionary<string, string> _font;
        readonly double _lebar, _tinggi, _kaki;
        readonly StringWriter _isi = new StringWriter();
        readonly SortedSet<string> _lapis = new SortedSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, int> _aci = new Dictionary<string, int>();
        readonly SortedDictionary<string, string> _gaya = new SortedDictionary<string, string>(StringComparer.Ordinal);
        readonly SortedSet<string> _fontAda = new SortedSet<string>(), _fontHilang = new SortedSet<string>();
        readonly Dictionary<object, string> _ocg = new Dictionary<object, string>(new SamaRujukan());
        int _garis, _busur, _isian, _teks, _putih, _lewat, _tebal, _nonzero, _tebalPutus, _tebalLewat;
        double _tipisMaks;

        public Halaman(Page p, double[] peta, Dictionary<string, string> font)
        {
            _p = p; _peta = peta; _font = font;
            // PdfPig sudah memberi koordinat halaman yang tampil: /Rotate diterapkan dan titik asalnya pojok kiri bawah
            // crop box; Width dan Height ukuran halaman yang tampil itu.
            _lebar = p.Width; _tinggi = p.Height;
            // Kaki per pt: tinggi gambar di view dibagi tinggi halaman yang tampil.
            _kaki = Math.Sqrt(peta[4] * peta[4] + peta[5] * peta[5]) / _tinggi;
        }

        // Titik halaman (pt) -> kaki view: u, v dari pojok kiri bawah halaman, P = o + u du + v dv.
        double[] Peta(double x, double y)
        {
            double u = x / _lebar, v = y / _tinggi;
            return new[] { _peta[0] + u * _peta[2] + v * _peta[4], _peta[1] + u * _peta[3] + v * _peta[5] };
        }

        double[] Peta(PdfPoint p) { return Peta(p.X, p.Y); }

        public object Tulis()
        {
            try
            {
                foreach (var kv in _p.GetOptionalContents())
                    foreach (OptionalContentGroupElement g in kv.Value)
                        if (g.MarkedContent != null) TandaiOcg(g.MarkedContent, kv.Key);
            }
            catch (Exception) { }

            foreach (PdfPath jalur in _p.Paths)
            {
                if (!jalur.IsFilled && !jalur.IsStroked) continue;
                try
                {
                    if (jalur.IsFilled) Isi(jalur);
                    if (jalur.IsStroked) Gores(jalur);
                }
                catch (Exception) { _lewat++; }
            }
            try { Teks(); }
            catch (Exception) { _lewat++; }

            var s = new StringWriter();
            Tabel(s);
            Layer0.Awal(s);
            s.Write(_isi.ToString());
            Layer0.Akhir(s);
            var hasil = new Dictionary<string, object>
            {
                { "garis", _garis }, { "busur", _busur }, { "isian", _isian }, { "teks", _teks }, { "gambar", _p.NumberOfImages },
                { "putih", _putih }, { "lewat", _lewat }, { "tebal", _tebal }, { "nonzero", _nonzero }, { "tebalPutus", _tebalPutus },
                { "tebalLewat", _tebalLewat }, { "tipisMaks", _tipisMaks }, { "lebar", _lebar }, { "tinggi", _tinggi },
                { "lapis", _lapis.Cast<object>().ToList() }, { "font", _fontAda.Cast<object>().ToList() }, { "fontHilang", _fontHilang.Cast<object>().ToList() }
            };
            return new Dictionary<string, object> { { "dxf", s.ToString() }, { "hasil", hasil } };
        }

        void TandaiOcg(MarkedContentElement m, string nama)
        {
            foreach (PdfPath j in m.Paths) _ocg[j] = nama;
            foreach (Letter l in m.Letters) _ocg[l] = nama;
            foreach (MarkedContentElement c in m.Children) TandaiOcg(c, nama);
        }

        // Nama layer DXF untuk benda ini dan warnanya; putih murni dicatat (ditulis 254).
        string Lapis(object benda, IColor warna)
        {
            double r = 0, g = 0, b = 0;
            if (warna != null) { var t = warna.ToRGBValues(); r = t.r; g = t.g; b = t.b; }
            var c = new[] { r, g, b };
            int[] rgb = Dxf2004.Rgb(c);
            if (rgb[0] == 254 && rgb[1] == 254 && rgb[2] == 254 && r >= 1 && g >= 1 && b >= 1) _putih++;
            string ocg;
            if (!_ocg.TryGetValue(benda, out ocg)) ocg = "0";
            string nama = Dxf2004.NamaWarna(Layer0.NamaLapis(ocg), rgb);
            if (_lapis.Add(nama)) _aci[nama] = Aci.Terdekat(new[] { rgb[0] / 255.0, rgb[1] / 255.0, rgb[2] / 255.0 }, true);
            return nama;
        }

        // ------------------------------------------------------------------ ruas jalur

        // Satu ruas dalam kaki: garis (k1 = null) atau Bezier kubik a, k1, k2, b.
        sealed class Ruas { public double[] A, K1, K2, B; }

        sealed class Sub { public readonly List<Ruas> Ruas = new List<Ruas>(); public bool Tutup; }

        List<Sub> Urai(PdfPath jalur)
        {
            var hasil = new List<Sub>();
            foreach (PdfSubpath sp in jalur)
            {
                var s = new Sub();
                double[] awal = null, kini = null;
                foreach (PdfSubpath.IPathCommand k in sp.Commands)
                {
                    var pindah = k as PdfSubpath.Move;
                    if (pindah != null) { awal = kini = Peta(pindah.Location); continue; }
                    var garis = k as PdfSubpath.Line;
                    if (garis != null)
                    {
                        double[] a = Peta(garis.From), b = Peta(garis.To);
                        if (awal == null) awal = a;
                        s.Ruas.Add(new Ruas { A = a, B = b }); kini = b;
                        continue;
                    }
                    var kub = k as PdfSubpath.CubicBezierCurve;
                    if (kub != null)
                    {
                        double[] a = Peta(kub.StartPoint);
                        if (awal == null) awal = a;
                        s.Ruas.Add(new Ruas { A = a, K1 = Peta(kub.FirstControlPoint), K2 = Peta(kub.SecondControlPoint), B = Peta(kub.EndPoint) });
                        kini = s.Ruas[s.Ruas.Count - 1].B;
                        continue;
                    }
                    var kuad = k as PdfSubpath.QuadraticBezierCurve;
                    if (kuad != null)
                    {
                        double[] a = Peta(kuad.StartPoint), c = Peta(kuad.ControlPoint), b = Peta(kuad.EndPoint);
                        if (awal == null) awal = a;
                        s.Ruas.Add(new Ruas { A = a, K1 = Lerp(a, c, 2.0 / 3), K2 = Lerp(b, c, 2.0 / 3), B = b });
                        kini = b;
                        continue;
                    }
                    if (k is PdfSubpath.Close && awal != null)
                    {
                        s.Tutup = true;
                        if (kini != null && Jarak(kini, awal) > 1e-12) s.Ruas.Add(new Ruas { A = kini, B = awal });
                    }
                }
                s.Ruas.RemoveAll(r => r.K1 == null && Jarak(r.A, r.B) < 1e-12);
                if (s.Ruas.Count > 0)
                {
                    if (!s.Tutup && Jarak(s.Ruas[0].A, s.Ruas[s.Ruas.Count - 1].B) < 1e-9 && s.Ruas.Count > 1) s.Tutup = true;
                    hasil.Add(s);
                }
            }
            return hasil;
        }

        static double[] Lerp(double[] a, double[] b, double t) { return new[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t }; }
        static double Jarak(double[] a, double[] b) { return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1])); }
        static double Silang(double[] o, double[] a, double[] b) { return (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]); }

        static double[] Bezier(Ruas r, double t)
        {
            double u = 1 - t, a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
            return new[] { a * r.A[0] + b * r.K1[0] + c * r.K2[0] + d * r.B[0], a * r.A[1] + b * r.K1[1] + c * r.K2[1] + d * r.B[1] };
        }

        // Titik-titik ruas (tanpa titik awal): garis cukup ujungnya, Bezier dipecah sampai simpangnya kecil.
        IEnumerable<double[]> Ratakan(Ruas r)
        {
            if (r.K1 == null) { yield return r.B; yield break; }
            double panjang = Jarak(r.A, r.K1) + Jarak(r.K1, r.K2) + Jarak(r.K2, r.B);
            int n = Math.Max(2, Math.Min(64, (int)Math.Ceiling(Math.Sqrt(panjang / (BAGI_BEZIER * _kaki)))));
            for (int i = 1; i <= n; i++) yield return Bezier(r, (double)i / n);
        }

        // Bezier yang sebenarnya busur lingkaran: pusat, jari-jari dan sudut sapuan bertanda (radian); selain itu null.
        static double[] Busur(Ruas r)
        {
            if (r.K1 == null) return null;
            double tx0 = r.K1[0] - r.A[0], ty0 = r.K1[1] - r.A[1], tx3 = r.B[0] - r.K2[0], ty3 = r.B[1] - r.K2[1];
            double det = tx0 * ty3 - ty0 * tx3;
            if (Math.Abs(det) < 1e-12 * (tx0 * tx0 + ty0 * ty0 + tx3 * tx3 + ty3 * ty3)) return null;
            // Pusat: perpotongan garis normal di kedua ujung.
            double dx = r.B[0] - r.A[0], dy = r.B[1] - r.A[1];
            double s = (dx * tx3 + dy * ty3) / det;
            double[] c = { r.A[0] - ty0 * s, r.A[1] + tx0 * s };
            double rad = Jarak(c, r.A), tol = Math.Max(1e-9, rad * 2e-3);
            if (Math.Abs(Jarak(c, r.B) - rad) > tol) return null;
            foreach (double t in new[] { 0.25, 0.5, 0.75 }) if (Math.Abs(Jarak(c, Bezier(r, t)) - rad) > tol) return null;
            double arah = Math.Sign(Silang(c, r.A, r.K1));
            double[] va = { r.A[0] - c[0], r.A[1] - c[1] }, vb = { r.B[0] - c[0], r.B[1] - c[1] };
            double sapu = Math.Atan2(va[0] * vb[1] - va[1] * vb[0], va[0] * vb[0] + va[1] * vb[1]);
            if (arah > 0 && sapu <= 0) sapu += 2 * Math.PI;
            if (arah < 0 && sapu >= 0) sapu -= 2 * Math.PI;
            return new[] { c[0], c[1], rad, sapu };
        }

        // ------------------------------------------------------------------ goresan

        void Gores(PdfPath jalur)
        {
            string lapis = Lapis(jalur, jalur.StrokeColor);
            double lebarMm = jalur.LineWidth * MM_PER_PT;
            bool tebal = lebarMm >= PdfDwg.TEBAL_ISI_MM;
            if (!tebal) _tipisMaks = Math.Max(_tipisMaks, lebarMm);
            foreach (Sub s in Urai(jalur))
            {
                TulisGaris(s, lapis);
                if (!tebal) continue;
                if (jalur.LineDashPattern.HasValue && jalur.LineDashPattern.Value.Array.Count > 0) _tebalPutus++;
                else if (_tebal >= PdfDwg.KEPING_MAKS) _tebalLewat++;
                else { Pita(s, lapis, jalur.LineWidth * _kaki); _tebal++; }
            }
        }

        void TulisGaris(Sub s, string lapis)
        {
            var busur = s.Ruas.Select(Busur).ToList();
            double[] b0 = busur[0];
            bool satuLingkar = b0 != null && busur.All(b => b != null && Jarak(b, b0) < b0[2] * 2e-3 && Math.Abs(b[2] - b0[2]) < b0[2] * 2e-3)
                && s.Ruas.Zip(s.Ruas.Skip(1), (x, y) => Jarak(x.B, y.A) < b0[2] * 1e-3).All(x => x);
            if (satuLingkar)
            {
                double sapu = busur.Sum(b => b[3]);
                if (Math.Abs(Math.Abs(sapu) - 2 * Math.PI) < 1e-3) { DxfLapis.Lingkaran(_isi, lapis, b0[0], b0[1], b0[2]); _busur++; return; }
                if (!s.Tutup)
                {
                    double a0 = Math.Atan2(s.Ruas[0].A[1] - b0[1], s.Ruas[0].A[0] - b0[0]) * 180 / Math.PI;
                    double a1 = a0 + sapu * 180 / Math.PI;
                    if (sapu < 0) { double t = a0; a0 = a1; a1 = t; }
                    DxfLapis.Busur(_isi, lapis, b0[0], b0[1], b0[2], Sudut(a0), Sudut(a1));
                    _busur++;
                    return;
                }
            }
            if (s.Ruas.Count == 1 && s.Ruas[0].K1 == null && !s.Tutup)
            {
                DxfLapis.Garis(_isi, lapis, s.Ruas[0].A, s.Ruas[0].B);
                _garis++;
                return;
            }
            // Polyline: busur jadi bulge, Bezier lain jadi ruas-ruas pendek.
            var titik = new List<double[]>();
            for (int i = 0; i < s.Ruas.Count; i++)
            {
                Ruas r = s.Ruas[i];
                if (busur[i] != null)
                {
                    titik.Add(new[] { r.A[0], r.A[1], Math.Tan(busur[i][3] / 4) });
                    continue;
                }
                titik.Add(new[] { r.A[0], r.A[1], 0 });
                if (r.K1 != null) foreach (double[] p in Ratakan(r)) titik.Add(new[] { p[0], p[1], 0 });
                if (r.K1 != null) titik.RemoveAt(titik.Count - 1);
            }
            if (!s.Tutup) titik.Add(new[] { s.Ruas[s.Ruas.Count - 1].B[0], s.Ruas[s.Ruas.Count - 1].B[1], 0 });
            DxfLapis.Poli(_isi, lapis, titik, s.Tutup);
            _garis++;
        }

        static double Sudut(double d) { d %= 360; return d < 0 ? d + 360 : d; }

        // Goresan tebal sebagai bidang: persegi tiap ruas garis tengah, sambungan diisi segitiga (bevel).
        void Pita(Sub s, string lapis, double lebar)
        {
            var p = new List<double[]> { s.Ruas[0].A };
            foreach (Ruas r in s.Ruas) p.AddRange(Ratakan(r));
            double h = lebar / 2;
            double[] nLalu = null;
            int n = p.Count - 1;
            for (int i = 0; i <= n; i++)
            {
                if (i == n && !s.Tutup) break;
                double[] a = p[i], b = p[i == n ? 0 : i + 1];
                double d = Jarak(a, b);
                if (d < 1e-12) continue;
                double[] nn = { -(b[1] - a[1]) / d * h, (b[0] - a[0]) / d * h };
                DxfLapis.Isi(_isi, lapis, Geser(a, nn, 1), Geser(b, nn, 1), Geser(b, nn, -1), Geser(a, nn, -1));
                if (nLalu != null)
                {
                    DxfLapis.Isi(_isi, lapis, a, Geser(a, nLalu, 1), Geser(a, nn, 1), Geser(a, nn, 1));
                    DxfLapis.Isi(_isi, lapis, a, Geser(a, nLalu, -1), Geser(a, nn, -1), Geser(a, nn, -1));
                }
                nLalu = nn;
            }
        }

        static double[] Geser(double[] a, double[] n, double k) { return new[] { a[0] + n[0] * k, a[1] + n[1] * k }; }

        // ------------------------------------------------------------------ isian

        void Isi(PdfPath jalur)
        {
            var poli = new List<List<double[]>>();
            foreach (Sub s in Urai(jalur))
            {
                var t = new List<double[]> { s.Ruas[0].A };
                foreach (Ruas r in s.Ruas) t.AddRange(Ratakan(r));
                if (t.Count >= 3) poli.Add(t);
            }
            bool genapGanjil = jalur.FillingRule == FillingRule.EvenOdd;
            bool tumpuk;
            var trap = Trapesium(poli, genapGanjil, out tumpuk);
            if (trap.Count == 0) return;
            string lapis = Lapis(jalur, jalur.FillColor);
            foreach (double[][] q in trap) DxfLapis.Isi(_isi, lapis, q[0], q[1], q[2], q[3]);
            _isian++;
            if (!genapGanjil && tumpuk) _nonzero++;
        }

        // Daerah isi dipecah per pita mendatar di setiap ujung ruas dan titik potong: di tiap pita, ruas yang
        // melintas diurut menurut x, dan selang yang "di dalam" menurut aturan isinya jadi satu trapesium.
        // tumpuk: ada bagian yang tertutup dua kali atau lebih (aturan nonzero membuatnya tetap terisi).
        static List<double[][]> Trapesium(List<List<double[]>> poli, bool genapGanjil, out bool tumpuk)
        {
            tumpuk = false;
            var ruas = new List<double[]>();   // x0, y0, x1, y1, arah; y0 < y1
            foreach (var p in poli)
                for (int i = 0; i < p.Count; i++)
                {
                    double[] a = p[i], b = p[(i + 1) % p.Count];
                    if (Math.Abs(a[1] - b[1]) < 1e-12) continue;
                    ruas.Add(a[1] < b[1] ? new[] { a[0], a[1], b[0], b[1], 1 } : new[] { b[0], b[1], a[0], a[1], -1 });
                }
            var ys = new List<double>();
            foreach (var r in ruas) { ys.Add(r[1]); ys.Add(r[3]); }
            if (ruas.Count <= 3000)
                for (int i = 0; i < ruas.Count; i++)
                    for (int j = i + 1; j < ruas.Count; j++)
                    {
                        double y;
                        if (Potong(ruas[i], ruas[j], out y)) ys.Add(y);
                    }
            ys.Sort();
            var hasil = new List<double[][]>();
            for (int k = 0; k + 1 < ys.Count; k++)
            {
                double ya = ys[k], yb = ys[k + 1];
                if (yb - ya < 1e-12) continue;
                double ym = (ya + yb) / 2;
                var lintas = ruas.Where(r => r[1] <= ym && r[3] > ym).OrderBy(r => X(r, ym)).ToList();
                int wind = 0, masuk = -1;
                for (int i = 0; i < lintas.Count; i++)
                {
                    bool dalam = Dalam(wind, genapGanjil);
                    wind += (int)lintas[i][4];
                    if (Math.Abs(wind) > 1) tumpuk = true;
                    bool kelak = Dalam(wind, genapGanjil);
                    if (!dalam && kelak) masuk = i;
                    else if (dalam && !kelak && masuk >= 0)
                    {
                        double[] l = lintas[masuk], r = lintas[i];
                        hasil.Add(new[] { new[] { X(l, ya), ya }, new[] { X(r, ya), ya }, new[] { X(r, yb), yb }, new[] { X(l, yb), yb } });
                        masuk = -1;
                    }
                }
            }
            return hasil;
        }

        static bool Dalam(int wind, bool genapGanjil) { return genapGanjil ? (wind & 1) != 0 : wind != 0; }
        static double X(double[] r, double y) { return r[0] + (y - r[1]) * (r[2] - r[0]) / (r[3] - r[1]); }

        static bool Potong(double[] a, double[] b, out double y)
        {
            y = 0;
            double y0 = Math.Max(a[1], b[1]), y1 = Math.Min(a[3], b[3]);
            if (y1 - y0 < 1e-12) return false;
            double d0 = X(a, y0) - X(b, y0), d1 = X(a, y1) - X(b, y1);
            if (d0 * d1 >= 0) return false;
            y = y0 + (y1 - y0) * d0 / (d0 - d1);
            return y > y0 && y < y1;
        }

        // ------------------------------------------------------------------ teks

        void Teks()
        {
            var baris = new List<List<Letter>>();
            List<Letter> kini = null;
            Letter lalu = null;
            foreach (Letter l in _p.Letters)
            {
                if (l.RenderingMode == TextRenderingMode.Neither || l.RenderingMode == TextRenderingMode.NeitherClip) continue;
                if (lalu == null || !Sambung(lalu, l)) { kini = new List<Letter>(); baris.Add(kini); }
                kini.Add(l);
                lalu = l;
            }
            foreach (var b in baris)
            {
                try { TulisTeks(b); }
                catch (Exception) { _lewat++; }
            }
        }

        // Huruf berikut masih satu teks: font, ukuran dan warna sama, segaris dasar, dan jaraknya dekat.
        static bool Sambung(Letter a, Letter b)
        {
            if (a.FontName != b.FontName || Math.Abs(a.PointSize - b.PointSize) > 0.01 * a.PointSize) return false;
            if (!SamaWarna(a.Color, b.Color)) return false;
            double dx = a.EndBaseLine.X - a.StartBaseLine.X, dy = a.EndBaseLine.Y - a.StartBaseLine.Y, d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-9) { dx = 1; dy = 0; d = 1; }
            double ex = b.StartBaseLine.X - a.EndBaseLine.X, ey = b.StartBaseLine.Y - a.EndBaseLine.Y;
            double maju = (ex * dx + ey * dy) / d, samping = (ey * dx - ex * dy) / d;
            return Math.Abs(samping) < 0.1 * a.PointSize && maju > -0.25 * a.PointSize && maju < a.PointSize;
        }

        static bool SamaWarna(IColor a, IColor b)
        {
            if (a == null || b == null) return a == b;
            var x = a.ToRGBValues(); var y = b.ToRGBValues();
            return Math.Abs(x.r - y.r) < 1e-3 && Math.Abs(x.g - y.g) < 1e-3 && Math.Abs(x.b - y.b) < 1e-3;
        }

        void TulisTeks(List<Letter> huruf)
        {
            var isi = new System.Text.StringBuilder();
            for (int i = 0; i < huruf.Count; i++)
            {
                if (i > 0)
                {
                    // Celah tanpa huruf spasi di antaranya tetap dibaca sebagai spasi.
                    Letter a = huruf[i - 1], b = huruf[i];
                    double celah = Math.Sqrt(Math.Pow(b.StartBaseLine.X - a.EndBaseLine.X, 2) + Math.Pow(b.StartBaseLine.Y - a.EndBaseLine.Y, 2));
                    if (celah > 0.15 * a.PointSize && !a.Value.EndsWith(" ") && !b.Value.StartsWith(" ")) isi.Append(' ');
                }
                isi.Append(huruf[i].Value);
            }
            string teks = isi.ToString().Trim();
            if (teks.Length == 0) return;
            Letter awal = huruf.First(l => !string.IsNullOrWhiteSpace(l.Value)), akhir = huruf.Last(l => !string.IsNullOrWhiteSpace(l.Value));
            double[] p0 = Peta(awal.StartBaseLine), p1 = Peta(akhir.EndBaseLine);
            double sudut = Sudut(Math.Atan2(p1[1] - p0[1], p1[0] - p0[0]) * 180 / Math.PI);
            double tinggi = awal.PointSize * TINGGI_HURUF * _kaki;
            string lapis = Lapis(awal, awal.Color);
            string fontPdf = NamaFont(awal.FontName);
            string berkas = CariFont(fontPdf);
            string gaya = "STANDARD";
            if (berkas != null)
            {
                gaya = Layer0.NamaLapis(PdfDwg.Norm(fontPdf)).ToUpperInvariant();
                _gaya[gaya] = berkas;
                _fontAda.Add(fontPdf);
            }
            else _fontHilang.Add(fontPdf);
            Layer0.Kepala(_isi, "TEXT", lapis, 256);
            Layer0.T(_isi, 10, p0[0], p0[1], 0);
            Layer0.A(_isi, 40, tinggi);
            Layer0.S(_isi, 1, Layer0.TeksDxf(teks));
            Layer0.A(_isi, 50, sudut);
            Layer0.S(_isi, 7, gaya);
            if (berkas == null)
            {
                // Font tak terpasang: huruf Standard direntang sepanjang teks PDF-nya (rata "fit" di dua titik dasar).
                Layer0.I(_isi, 72, 5);
                Layer0.T(_isi, 11, p1[0], p1[1], 0);
            }
            _teks++;
        }

        // Nama font PDF tanpa awalan subset "ABCDEF+".
        static string NamaFont(string f)
        {
            string s = f ?? "";
            if (s.Length > 7 && s[6] == '+' && s.Take(6).All(char.IsUpper)) s = s.Substring(7);
            return s.Length == 0 ? "?" : s;
        }

        // Berkas TTF Windows untuk font PDF: nama ternormal, lalu tanpa akhiran PostScript (MT, PS, PSMT).
        string CariFont(string f)
        {
            string n = PdfDwg.Norm(f), berkas;
            foreach (string calon in new[] { n, Buang(n, "psmt"), Buang(n, "mt"), Buang(n, "ps"), Buang(Buang(n, "mt"), "regular") })
                if (calon.Length > 0 && _font.TryGetValue(calon, out berkas)) return berkas;
            return null;
        }

        static string Buang(string s, string akhiran) { return s.EndsWith(akhiran) ? s.Substring(0, s.Length - akhiran.Length) : s; }

        // ------------------------------------------------------------------ tabel DXF

        void Tabel(TextWriter w)
        {
            w.Write("0\r\nSECTION\r\n2\r\nTABLES\r\n");
            w.Write("0\r\nTABLE\r\n2\r\nLTYPE\r\n70\r\n1\r\n");
            w.Write("0\r\nLTYPE\r\n2\r\nCONTINUOUS\r\n70\r\n0\r\n3\r\nSolid line\r\n72\r\n65\r\n73\r\n0\r\n40\r\n0.0\r\n");
            w.Write("0\r\nENDTAB\r\n");
            var lapis = new List<string> { "0" };
            lapis.AddRange(_lapis.Where(x => x != "0"));
            w.Write("0\r\nTABLE\r\n2\r\nLAYER\r\n70\r\n" + lapis.Count.ToString(CultureInfo.InvariantCulture) + "\r\n");
            foreach (string l in lapis)
            {
                int aci;
                if (!_aci.TryGetValue(l, out aci)) aci = 7;
                w.Write("0\r\nLAYER\r\n"); Layer0.S(w, 2, l); Layer0.I(w, 70, 0); Layer0.I(w, 62, aci); Layer0.S(w, 6, "CONTINUOUS");
            }
            w.Write("0\r\nENDTAB\r\n");
            w.Write("0\r\nTABLE\r\n2\r\nSTYLE\r\n70\r\n" + (_gaya.Count + 1).ToString(CultureInfo.InvariantCulture) + "\r\n");
            Gaya(w, "STANDARD", "txt");
            foreach (var kv in _gaya) Gaya(w, kv.Key, kv.Value);
            w.Write("0\r\nENDTAB\r\n");
            Layer0.TutupBagian(w);
        }

        static void Gaya(TextWriter w, string nama, string berkas)
        {
            w.Write("0\r\nSTYLE\r\n"); Layer0.S(w, 2, nama); Layer0.I(w, 70, 0); Layer0.A(w, 40, 0); Layer0.A(w, 41, 1); Layer0.A(w, 50, 0);
            Layer0.I(w, 71, 0); Layer0.A(w, 42, 2.5); Layer0.S(w, 3, berkas); Layer0.S(w, 4, "");
        }

        // Kunci kamus menurut rujukan objek (huruf dan jalur PDF dari konten bertanda).
        sealed class SamaRujukan : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }
    }
}
