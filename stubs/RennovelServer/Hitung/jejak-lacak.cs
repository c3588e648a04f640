// Stand-in for the maker's online Rennovel server: endpoint jejak-lacak (citra abu-abu ditelusuri jadi polyline piksel).
using System;
using System.Collections.Generic;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class JejakLacakServer
    {
        // Permintaan dari CmdTraceImg: abu (Base64, w*h byte, 0 hitam..255 putih, baris atas dulu), w, h, kotak (baris OCR
        // [x0,y0,x1,y1,kapital] piksel kisi, sudah diberi tepi 0,2 tinggi baris), skala. Jawaban: ambang, foto, grafis,
        // hitungan, bintik, terlaluRapat, setia (satu per kotak), garis (polyline [x0,y0,x1,y1,...] piksel kisi, y ke bawah).
        [Endpoint("jejak-lacak")]
        static object Lacak(Dictionary<string, object> a)
        {
            object o;
            string b64 = a.TryGetValue("abu", out o) ? o as string : null;
            if (b64 == null) throw new Tolak("Isian \"abu\" harus teks Base64.");
            int w = (int)CadArgs.Satu(a, "w"), h = (int)CadArgs.Satu(a, "h");
            byte[] g;
            try { g = Convert.FromBase64String(b64); }
            catch (FormatException) { throw new Tolak("Isian \"abu\" bukan Base64."); }
            if (w < 1 || h < 1 || g.Length != (long)w * h) throw new Tolak("Ukuran citra tidak cocok dengan w x h.");
            var kotak = new List<double[]>();
            if (a.ContainsKey("kotak"))
                foreach (object k in CadArgs.Daftar(a, "kotak"))
                {
                    double[] b = CadArgs.Deret(k, "kotak");
                    if (b.Length != 5) throw new Tolak("Isian \"kotak\" harus daftar lima angka.");
                    kotak.Add(b);
                }
            return new Penjejak(g, w, h).Jalan(kotak);
        }
    }

    // Penelusur: digolongkan dulu (grafis: sedikit tingkat abu yang dominan; foto: latar tidak rata atau histogram lebar;
    // selain itu gambar garis), lalu:
    //   gambar garis: tinta (di bawah ambang Otsu) ditipiskan (Zhang-Suen) dan ditelusuri di tengah goresannya; bidang
    //                 tinta yang jauh lebih tebal dari goresan biasa ditelusuri tepinya;
    //   grafis:       tiap piksel ke tingkat abu terdekat, bintik kecil dilebur ke tetangganya, batas antarbidang ditelusuri;
    //   foto:         di salinan yang diperkecil FaktorFoto, tepi bagian yang lebih gelap dari sekelilingnya ditelusuri,
    //                 bercak kecil (tekstur) dibuang;
    //   teks OCR:     garis di dalam kotak baris dibuang, kotaknya ditelusuri ulang dari salinan 4x (bicubic) pada
    //                 tingkat 50 % tinta, dan setia = bagian garis baru yang berjarak <= BENTUK_TOL x tinggi baris dari
    //                 tepi tinta aslinya.
    // Polyline disederhanakan (Douglas-Peucker) dan koordinatnya piksel kisi w x h.
    internal sealed class Penjejak
    {
        const int MAKS_GARIS = 60000;
        const double SEDERHANA = 0.8;     // px: simpangan Douglas-Peucker
        const int BINTIK = 6;             // px: bidang warna sekecil ini dianggap derau
        const int TEKSTUR = 12;           // px: bercak foto sekecil ini dibuang

        readonly byte[] _g;
        readonly int _w, _h;

        public Penjejak(byte[] g, int w, int h) { _g = g; _w = w; _h = h; }

        public object Jalan(List<double[]> kotak)
        {
            var hist = new int[256];
            foreach (byte b in _g) hist[b]++;
            int ambang = Otsu(hist);
            List<int> puncak = Puncak(hist);
            bool grafis = puncak.Count >= 3 && puncak.Count <= 12 && Dekat(hist, puncak) >= 0.9;
            bool foto = !grafis && Foto(ambang);
            int bintik = 0;
            List<double[]> garis;
            if (grafis) garis = Grafis(puncak, out bintik);
            else if (foto) garis = Foto();
            else garis = Garis(ambang);

            var setia = new List<object>();
            if (kotak.Count > 0)
            {
                // Kotak dikembalikan ke baris OCR tanpa tepi 0,2 tinggi (Buang menambahkannya lagi).
                var baris = kotak.Select(k =>
                {
                    double t = (k[3] - k[1]) / 1.4, d = 0.2 * t;
                    return new Baca.Baris { X = k[0] + d, Y = k[1] + d, W = k[2] - k[0] - 2 * d, H = t, Kapital = k[4] };
                }).ToList();
                garis = Baca.Buang(garis, baris, 1);
                for (int i = 0; i < kotak.Count; i++) setia.Add(Huruf(kotak[i], baris[i].H, garis));
            }
            var hasil = new Dictionary<string, object>
            {
                { "ambang", ambang }, { "foto", foto }, { "grafis", grafis }, { "hitungan", garis.Count }, { "bintik", bintik },
                { "terlaluRapat", garis.Count > MAKS_GARIS }, { "setia", setia }
            };
            if (garis.Count <= MAKS_GARIS) hasil["garis"] = garis;
            return hasil;
        }

        // ------------------------------------------------------------------ penggolongan

        static int Otsu(int[] hist)
        {
            long n = hist.Sum(x => (long)x);
            double jum = 0;
            for (int i = 0; i < 256; i++) jum += (double)i * hist[i];
            double jb = 0, terbaik = -1;
            long wb = 0;
            int t = 128;
            for (int i = 0; i < 256; i++)
            {
                wb += hist[i];
                if (wb == 0) continue;
                long wf = n - wb;
                if (wf == 0) break;
                jb += (double)i * hist[i];
                double mb = jb / wb, mf = (jum - jb) / wf, antar = (double)wb * wf * (mb - mf) * (mb - mf);
                if (antar > terbaik) { terbaik = antar; t = i + 1; }
            }
            return t;
        }

        // Tingkat abu yang dominan: puncak histogram (diratakan) dengan sedikitnya 1 % piksel, berjarak > 24 satu sama lain.
        static List<int> Puncak(int[] hist)
        {
            long n = hist.Sum(x => (long)x);
            var rata = new double[256];
            for (int i = 0; i < 256; i++)
                for (int k = -2; k <= 2; k++) if (i + k >= 0 && i + k < 256) rata[i] += hist[i + k] / 5.0;
            var calon = Enumerable.Range(0, 256)
                .Where(i => rata[i] >= 0.01 * n && (i == 0 || rata[i] >= rata[i - 1]) && (i == 255 || rata[i] >= rata[i + 1]))
                .OrderByDescending(i => rata[i]).ToList();
            var p = new List<int>();
            foreach (int c in calon) if (p.All(x => Math.Abs(x - c) > 24)) p.Add(c);
            p.Sort();
            return p;
        }

        static double Dekat(int[] hist, List<int> puncak)
        {
            long n = 0, dekat = 0;
            for (int i = 0; i < 256; i++)
            {
                n += hist[i];
                if (puncak.Any(p => Math.Abs(p - i) <= 6)) dekat += hist[i];
            }
            return n == 0 ? 0 : (double)dekat / n;
        }

        // Foto: latar kertas (piksel di atas ambang) berbeda-beda antarpetak, atau banyak piksel abu tengah.
        bool Foto(int ambang)
        {
            int sisi = Math.Max(16, Math.Max(_w, _h) / 8);
            var latar = new List<double>();
            for (int y0 = 0; y0 < _h; y0 += sisi)
                for (int x0 = 0; x0 < _w; x0 += sisi)
                {
                    long jum = 0; int n = 0, semua = 0;
                    for (int y = y0; y < Math.Min(_h, y0 + sisi); y++)
                        for (int x = x0; x < Math.Min(_w, x0 + sisi); x++)
                        {
                            semua++;
                            byte v = _g[y * _w + x];
                            if (v >= ambang) { jum += v; n++; }
                        }
                    if (n >= 0.2 * semua && n > 0) latar.Add((double)jum / n);
                }
            if (latar.Count > 1 && latar.Max() - latar.Min() > 40) return true;
            int tengah = _g.Count(v => v > 40 && v < 215);
            return tengah > 0.25 * _g.Length;
        }

        // ------------------------------------------------------------------ gambar garis

        List<double[]> Garis(int ambang)
        {
            int n = _w * _h;
            var tinta = new bool[n];
            for (int i = 0; i < n; i++) tinta[i] = _g[i] < ambang;
            int[] lab = Komponen(tinta, _w, _h, true, out int nKomp);
            if (nKomp == 0) return new List<double[]>();
            var luas = new int[nKomp + 1];
            for (int i = 0; i < n; i++) luas[lab[i]]++;
            byte[] tulang = Tipiskan(tinta, _w, _h);
            var panjang = new int[nKomp + 1];
            for (int i = 0; i < n; i++) if (tulang[i] != 0) panjang[lab[i]]++;
            // Tebal rata-rata tiap komponen = luas / panjang tulangnya.
            var tebal = new double[nKomp + 1];
            for (int k = 1; k <= nKomp; k++) tebal[k] = (double)luas[k] / Math.Max(1, panjang[k]);
            var urut = Enumerable.Range(1, nKomp).Select(k => tebal[k]).OrderBy(x => x).ToList();
            double median = urut[urut.Count / 2], batas = Math.Max(6, Math.Min(16, 2.5 * median));
            var bidang = new int[n];
            bool adaBidang = false;
            for (int i = 0; i < n; i++)
            {
                if (lab[i] == 0 || tebal[lab[i]] <= batas) continue;
                bidang[i] = 1; tulang[i] = 0; adaBidang = true;
            }
            var hasil = TelusuriTulang(tulang, tinta, _w, _h, median);
            if (adaBidang) hasil.AddRange(TelusuriBatas(bidang, _w, _h, 0, SEDERHANA));
            return hasil;
        }

        // Komponen terhubung (8 atau 4 tetangga) dari topeng; label 1..n, 0 = bukan topeng.
        static int[] Komponen(bool[] m, int w, int h, bool delapan, out int n)
        {
            var lab = new int[w * h];
            n = 0;
            var antre = new Stack<int>();
            for (int s = 0; s < m.Length; s++)
            {
                if (!m[s] || lab[s] != 0) continue;
                lab[s] = ++n;
                antre.Push(s);
                while (antre.Count > 0)
                {
                    int p = antre.Pop(), x = p % w, y = p / w;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            if ((dx == 0 && dy == 0) || (!delapan && dx != 0 && dy != 0)) continue;
                            int xx = x + dx, yy = y + dy;
                            if (xx < 0 || yy < 0 || xx >= w || yy >= h) continue;
                            int q = yy * w + xx;
                            if (m[q] && lab[q] == 0) { lab[q] = n; antre.Push(q); }
                        }
                }
            }
            return lab;
        }

        // Penipisan Zhang-Suen: tulang 1 piksel di tengah goresan.
        static byte[] Tipiskan(bool[] m, int w, int h)
        {
            var t = new byte[w * h];
            for (int i = 0; i < t.Length; i++) t[i] = (byte)(m[i] ? 1 : 0);
            var hapus = new List<int>();
            bool berubah = true;
            while (berubah)
            {
                berubah = false;
                for (int langkah = 0; langkah < 2; langkah++)
                {
                    hapus.Clear();
                    for (int y = 1; y < h - 1; y++)
                        for (int x = 1; x < w - 1; x++)
                        {
                            int i = y * w + x;
                            if (t[i] == 0) continue;
                            int p2 = t[i - w], p3 = t[i - w + 1], p4 = t[i + 1], p5 = t[i + w + 1], p6 = t[i + w], p7 = t[i + w - 1], p8 = t[i - 1], p9 = t[i - w - 1];
                            int b = p2 + p3 + p4 + p5 + p6 + p7 + p8 + p9;
                            if (b < 2 || b > 6) continue;
                            int a = (p2 == 0 && p3 == 1 ? 1 : 0) + (p3 == 0 && p4 == 1 ? 1 : 0) + (p4 == 0 && p5 == 1 ? 1 : 0) + (p5 == 0 && p6 == 1 ? 1 : 0)
                                  + (p6 == 0 && p7 == 1 ? 1 : 0) + (p7 == 0 && p8 == 1 ? 1 : 0) + (p8 == 0 && p9 == 1 ? 1 : 0) + (p9 == 0 && p2 == 1 ? 1 : 0);
                            if (a != 1) continue;
                            if (langkah == 0 ? (p2 * p4 * p6 != 0 || p4 * p6 * p8 != 0) : (p2 * p4 * p8 != 0 || p2 * p6 * p8 != 0)) continue;
                            hapus.Add(i);
                        }
                    foreach (int i in hapus) t[i] = 0;
                    if (hapus.Count > 0) berubah = true;
                }
            }
            return t;
        }

        // Tetangga tulang: empat arah, dan diagonal hanya bila tidak ada tetangga empat arah yang menjembataninya.
        static IEnumerable<int> Tetangga(byte[] t, int w, int h, int i)
        {
            int x = i % w, y = i / w;
            int[] dx4 = { 1, 0, -1, 0 }, dy4 = { 0, 1, 0, -1 };
            for (int k = 0; k < 4; k++)
            {
                int xx = x + dx4[k], yy = y + dy4[k];
                if (xx >= 0 && yy >= 0 && xx < w && yy < h && t[yy * w + xx] != 0) yield return yy * w + xx;
            }
            foreach (int dx in new[] { -1, 1 })
                foreach (int dy in new[] { -1, 1 })
                {
                    int xx = x + dx, yy = y + dy;
                    if (xx < 0 || yy < 0 || xx >= w || yy >= h || t[yy * w + xx] == 0) continue;
                    if (t[y * w + xx] != 0 || t[yy * w + x] != 0) continue;
                    yield return yy * w + xx;
                }
        }

        // Graf tulang jadi polyline antara ujung dan simpang; lingkaran tertutup ditelusuri tersendiri. Taji pendek
        // (ujung ke simpang, lebih pendek dari 1,5 tebal goresan + 2 px) dibuang. Ujung bebas diteruskan searah goresannya
        // sampai tepi tintanya, karena tulang berhenti setengah tebal goresan sebelum ujung goresan.
        static List<double[]> TelusuriTulang(byte[] t, bool[] tinta, int w, int h, double tebal)
        {
            int n = w * h;
            var derajat = new int[n];
            for (int i = 0; i < n; i++) if (t[i] != 0) derajat[i] = Tetangga(t, w, h, i).Count();
            var lewat = new HashSet<long>();
            Func<int, int, long> kunci = (p, q) => Math.Min(p, q) * (long)n + Math.Max(p, q);
            var hasil = new List<double[]>();
            double taji = 1.5 * tebal + 2;
            Action<int, int> jalan = (mulai, berikut) =>
            {
                var jejak = new List<int> { mulai };
                int lalu = mulai, kini = berikut;
                lewat.Add(kunci(lalu, kini));
                while (true)
                {
                    jejak.Add(kini);
                    if (derajat[kini] != 2 || kini == mulai) break;
                    int lanjut = -1;
                    foreach (int q in Tetangga(t, w, h, kini))
                        if (q != lalu && !lewat.Contains(kunci(kini, q))) { lanjut = q; break; }
                    if (lanjut < 0) break;
                    lewat.Add(kunci(kini, lanjut));
                    lalu = kini; kini = lanjut;
                }
                int ujungA = derajat[jejak[0]], ujungB = derajat[jejak[jejak.Count - 1]];
                if (jejak.Count < taji && ((ujungA == 1 && ujungB >= 3) || (ujungB == 1 && ujungA >= 3))) return;
                var titik = jejak.Select(p => new[] { p % w + 0.5, p / w + 0.5 }).ToList();
                if (ujungA == 1) Teruskan(titik, true, tinta, w, h);
                if (ujungB == 1) Teruskan(titik, false, tinta, w, h);
                if (Panjang(titik) < 2) return;
                hasil.Add(Datar(Sederhana(titik, SEDERHANA)));
            };
            for (int i = 0; i < n; i++)
            {
                if (t[i] == 0 || derajat[i] == 2) continue;
                foreach (int q in Tetangga(t, w, h, i).ToList())
                    if (!lewat.Contains(kunci(i, q))) jalan(i, q);
            }
            for (int i = 0; i < n; i++)
            {
                if (t[i] == 0 || derajat[i] != 2) continue;
                foreach (int q in Tetangga(t, w, h, i).ToList())
                    if (!lewat.Contains(kunci(i, q))) jalan(i, q);
            }
            return hasil;
        }

        static void Teruskan(List<double[]> titik, bool awal, bool[] tinta, int w, int h)
        {
            if (titik.Count < 2) return;
            int n = titik.Count;
            double[] u = awal ? titik[0] : titik[n - 1], b = awal ? titik[Math.Min(n - 1, 4)] : titik[Math.Max(0, n - 5)];
            double dx = u[0] - b[0], dy = u[1] - b[1], d = Math.Sqrt(dx * dx + dy * dy);
            if (d < 1e-9) return;
            dx /= d; dy /= d;
            double x = u[0], y = u[1];
            for (int i = 0; i < 400; i++)
            {
                double nx = x + dx * 0.25, ny = y + dy * 0.25;
                int px = (int)Math.Floor(nx), py = (int)Math.Floor(ny);
                if (px < 0 || py < 0 || px >= w || py >= h || !tinta[py * w + px]) break;
                x = nx; y = ny;
            }
            var akhir = new[] { x + dx * 0.125, y + dy * 0.125 };
            if (awal) titik[0] = akhir; else titik[n - 1] = akhir;
        }

        // Batas antarlabel (retak antarpiksel, titik sudut piksel) jadi polyline antara simpang, atau lingkaran tertutup.
        // luar: label di luar citra (-2 = sama dengan piksel tepinya, jadi tepi citra tidak ditelusuri).
        static List<double[]> TelusuriBatas(int[] lab, int w, int h, int luar, double sederhana)
        {
            Func<int, int, int> L = (x, y) => x < 0 || y < 0 || x >= w || y >= h
                ? (luar == -2 ? lab[Math.Max(0, Math.Min(h - 1, y)) * w + Math.Max(0, Math.Min(w - 1, x))] : luar)
                : lab[y * w + x];
            var datar = new bool[w * (h + 1)];    // (x,y)-(x+1,y)
            var tegak = new bool[(w + 1) * h];    // (x,y)-(x,y+1)
            for (int y = 0; y <= h; y++) for (int x = 0; x < w; x++) datar[y * w + x] = L(x, y - 1) != L(x, y);
            for (int y = 0; y < h; y++) for (int x = 0; x <= w; x++) tegak[y * (w + 1) + x] = L(x - 1, y) != L(x, y);
            int W1 = w + 1;
            Func<int, int, int> derajat = (x, y) =>
                (x < w && datar[y * w + x] ? 1 : 0) + (x > 0 && datar[y * w + x - 1] ? 1 : 0) +
                (y < h && tegak[y * W1 + x] ? 1 : 0) + (y > 0 && tegak[(y - 1) * W1 + x] ? 1 : 0);
            var hasil = new List<double[]>();
            // Melangkah dari titik (x,y) lewat retak yang belum dilalui; kembalikan false bila tak ada.
            Func<int[], bool> langkah = p =>
            {
                int x = p[0], y = p[1];
                if (x < w && datar[y * w + x]) { datar[y * w + x] = false; p[0]++; return true; }
                if (y < h && tegak[y * W1 + x]) { tegak[y * W1 + x] = false; p[1]++; return true; }
                if (x > 0 && datar[y * w + x - 1]) { datar[y * w + x - 1] = false; p[0]--; return true; }
                if (y > 0 && tegak[(y - 1) * W1 + x]) { tegak[(y - 1) * W1 + x] = false; p[1]--; return true; }
                return false;
            };
            var deg0 = new int[W1 * (h + 1)];
            for (int y = 0; y <= h; y++) for (int x = 0; x <= w; x++) deg0[y * W1 + x] = derajat(x, y);
            for (int putaran = 0; putaran < 2; putaran++)
                for (int y = 0; y <= h; y++)
                    for (int x = 0; x <= w; x++)
                    {
                        int d = deg0[y * W1 + x];
                        if (d == 0 || (putaran == 0 && d == 2) || (putaran == 1 && d != 2)) continue;
                        var p = new[] { x, y };
                        while (true)
                        {
                            p[0] = x; p[1] = y;
                            var titik = new List<double[]> { new double[] { x, y } };
                            if (!langkah(p)) break;
                            titik.Add(new double[] { p[0], p[1] });
                            while (deg0[p[1] * W1 + p[0]] == 2 && !(p[0] == x && p[1] == y) && langkah(p))
                                titik.Add(new double[] { p[0], p[1] });
                            if (titik.Count >= 2) hasil.Add(Datar(Sederhana(titik, sederhana)));
                        }
                    }
            return hasil;
        }

        // ------------------------------------------------------------------ grafis

        List<double[]> Grafis(List<int> puncak, out int bintik)
        {
            int n = _w * _h;
            var kelas = new int[n];
            for (int i = 0; i < n; i++)
            {
                int v = _g[i], k = 0;
                for (int j = 1; j < puncak.Count; j++) if (Math.Abs(puncak[j] - v) < Math.Abs(puncak[k] - v)) k = j;
                kelas[i] = k + 1;
            }
            // Bidang kecil (derau JPEG di simpang bidang) dilebur ke label tetangga terbanyak.
            bintik = 0;
            var sudah = new bool[n];
            var tumpuk = new Stack<int>();
            var isi = new List<int>();
            for (int s = 0; s < n; s++)
            {
                if (sudah[s]) continue;
                isi.Clear();
                int k = kelas[s];
                sudah[s] = true; tumpuk.Push(s);
                while (tumpuk.Count > 0)
                {
                    int p = tumpuk.Pop(); isi.Add(p);
                    int x = p % _w, y = p / _w;
                    foreach (int q in new[] { x > 0 ? p - 1 : -1, x < _w - 1 ? p + 1 : -1, y > 0 ? p - _w : -1, y < _h - 1 ? p + _w : -1 })
                        if (q >= 0 && !sudah[q] && kelas[q] == k) { sudah[q] = true; tumpuk.Push(q); }
                }
                if (isi.Count > BINTIK) continue;
                var suara = new Dictionary<int, int>();
                foreach (int p in isi)
                {
                    int x = p % _w, y = p / _w;
                    foreach (int q in new[] { x > 0 ? p - 1 : -1, x < _w - 1 ? p + 1 : -1, y > 0 ? p - _w : -1, y < _h - 1 ? p + _w : -1 })
                        if (q >= 0 && kelas[q] != k) suara[kelas[q]] = (suara.ContainsKey(kelas[q]) ? suara[kelas[q]] : 0) + 1;
                }
                if (suara.Count == 0) continue;
                int ganti = suara.OrderByDescending(kv => kv.Value).First().Key;
                foreach (int p in isi) kelas[p] = ganti;
                bintik++;
            }
            return TelusuriBatas(kelas, _w, _h, -2, SEDERHANA);
        }

        // ------------------------------------------------------------------ foto

        List<double[]> Foto()
        {
            int f = Jejak.FaktorFoto(_w, _h), w = (_w + f - 1) / f, h = (_h + f - 1) / f;
            var kecil = new double[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double jum = 0; int c = 0;
                    for (int yy = y * f; yy < Math.Min(_h, y * f + f); yy++)
                        for (int xx = x * f; xx < Math.Min(_w, x * f + f); xx++) { jum += _g[yy * _w + xx]; c++; }
                    kecil[y * w + x] = jum / c;
                }
            // Rata-rata sekitar (jari-jari r) lewat citra integral.
            int r = Math.Max(3, Math.Min(w, h) / 40);
            var integ = new double[(w + 1) * (h + 1)];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    integ[(y + 1) * (w + 1) + x + 1] = kecil[y * w + x] + integ[y * (w + 1) + x + 1] + integ[(y + 1) * (w + 1) + x] - integ[y * (w + 1) + x];
            var gelap = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Max(0, x - r), y0 = Math.Max(0, y - r), x1 = Math.Min(w, x + r + 1), y1 = Math.Min(h, y + r + 1);
                    double rata = (integ[y1 * (w + 1) + x1] - integ[y0 * (w + 1) + x1] - integ[y1 * (w + 1) + x0] + integ[y0 * (w + 1) + x0]) / ((x1 - x0) * (y1 - y0));
                    gelap[y * w + x] = kecil[y * w + x] < rata - 10;
                }
            int[] lab = Komponen(gelap, w, h, true, out int nKomp);
            var luas = new int[nKomp + 1];
            foreach (int l in lab) luas[l]++;
            var bersih = new int[w * h];
            for (int i = 0; i < lab.Length; i++) if (lab[i] != 0 && luas[lab[i]] >= TEKSTUR) bersih[i] = 1;
            var hasil = TelusuriBatas(bersih, w, h, 0, SEDERHANA);
            foreach (double[] g in hasil) for (int i = 0; i < g.Length; i++) g[i] *= f;
            return hasil;
        }

        // ------------------------------------------------------------------ teks

        // Kotak baris ditelusuri ulang dari salinan 4x pada tingkat 50 % tinta; garis baru ditambahkan ke garis.
        // Kembali: setia 0..1, atau -1 bila kotaknya tanpa tinta.
        double Huruf(double[] k, double tinggiBaris, List<double[]> garis)
        {
            int x0 = Math.Max(0, (int)Math.Floor(k[0])), y0 = Math.Max(0, (int)Math.Floor(k[1]));
            int x1 = Math.Min(_w, (int)Math.Ceiling(k[2])), y1 = Math.Min(_h, (int)Math.Ceiling(k[3]));
            int sw = x1 - x0, sh = y1 - y0;
            if (sw < 2 || sh < 2 || (long)sw * sh > 400000) return -1;
            var sub = new byte[sw * sh];
            for (int y = 0; y < sh; y++) Array.Copy(_g, (y0 + y) * _w + x0, sub, y * sw, sw);
            var urut = sub.OrderBy(v => v).ToArray();
            double tinta = urut[urut.Length / 20], kertas = urut[urut.Length - 1 - urut.Length / 20];
            if (kertas - tinta < 30) return -1;
            double tengah = (tinta + kertas) / 2;
            const int F = 4;
            byte[] besar = Jejak.Perbesar(sub, sw, sh, F);
            var m4 = besar.Select(v => v < tengah ? 1 : 0).ToArray();
            var baru = TelusuriBatas(m4, sw * F, sh * F, 0, 0.5);
            foreach (double[] g in baru)
                for (int i = 0; i + 1 < g.Length; i += 2) { g[i] = g[i] / F + x0; g[i + 1] = g[i + 1] / F + y0; }
            garis.AddRange(baru);
            // Tepi tinta asli: antara dua piksel bertetangga yang berbeda sisi, di titik tingkat 50 % (diinterpolasi lurus
            // di antara pusat pikselnya), dikelompokkan per piksel untuk pencarian terdekat.
            var sel = new List<double[]>[sw * sh];
            Action<double, double> catat = (px, py) =>
            {
                int c = Math.Min(sh - 1, (int)py) * sw + Math.Min(sw - 1, (int)px);
                (sel[c] ?? (sel[c] = new List<double[]>())).Add(new[] { px, py });
            };
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    double v = sub[y * sw + x];
                    if (x + 1 < sw && (v < tengah) != (sub[y * sw + x + 1] < tengah)) catat(x + 0.5 + (tengah - v) / (sub[y * sw + x + 1] - v), y + 0.5);
                    if (y + 1 < sh && (v < tengah) != (sub[(y + 1) * sw + x] < tengah)) catat(x + 0.5, y + 0.5 + (tengah - v) / (sub[(y + 1) * sw + x] - v));
                }
            double tol = Jejak.BENTUK_TOL * tinggiBaris;
            int jangkau = (int)Math.Ceiling(tol) + 1, dalam = 0, semua = 0;
            foreach (double[] g in baru)
                for (int i = 0; i + 3 < g.Length; i += 2)
                {
                    double dx = g[i + 2] - g[i], dy = g[i + 3] - g[i + 1];
                    int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / 0.25));
                    for (int j = 0; j < n; j++)
                    {
                        double px = g[i] + dx * j / n - x0, py = g[i + 1] + dy * j / n - y0;
                        bool kena = false;
                        for (int cy = Math.Max(0, (int)py - jangkau); cy <= Math.Min(sh - 1, (int)py + jangkau) && !kena; cy++)
                            for (int cx = Math.Max(0, (int)px - jangkau); cx <= Math.Min(sw - 1, (int)px + jangkau) && !kena; cx++)
                                if (sel[cy * sw + cx] != null)
                                    foreach (double[] t in sel[cy * sw + cx])
                                        if ((t[0] - px) * (t[0] - px) + (t[1] - py) * (t[1] - py) <= tol * tol) { kena = true; break; }
                        semua++;
                        if (kena) dalam++;
                    }
                }
            return semua == 0 ? -1 : (double)dalam / semua;
        }

        // ------------------------------------------------------------------ bantu

        static double Panjang(List<double[]> p)
        {
            double s = 0;
            for (int i = 1; i < p.Count; i++) s += Math.Sqrt(Math.Pow(p[i][0] - p[i - 1][0], 2) + Math.Pow(p[i][1] - p[i - 1][1], 2));
            return s;
        }

        static double[] Datar(List<double[]> p)
        {
            var r = new double[p.Count * 2];
            for (int i = 0; i < p.Count; i++) { r[2 * i] = p[i][0]; r[2 * i + 1] = p[i][1]; }
            return r;
        }

        // Douglas-Peucker; ujung (dan titik awal yang sama dengan akhir pada lingkaran tertutup) tetap.
        static List<double[]> Sederhana(List<double[]> p, double eps)
        {
            if (p.Count < 3) return p;
            var simpan = new bool[p.Count];
            simpan[0] = simpan[p.Count - 1] = true;
            var tumpuk = new Stack<int[]>();
            bool tutup = p[0][0] == p[p.Count - 1][0] && p[0][1] == p[p.Count - 1][1];
            if (tutup)
            {
                // Lingkaran: dibagi di titik terjauh dari awalnya dulu.
                int jauh = 1; double dj = -1;
                for (int i = 1; i < p.Count - 1; i++)
                {
                    double d = Math.Pow(p[i][0] - p[0][0], 2) + Math.Pow(p[i][1] - p[0][1], 2);
                    if (d > dj) { dj = d; jauh = i; }
                }
                simpan[jauh] = true;
                tumpuk.Push(new[] { 0, jauh }); tumpuk.Push(new[] { jauh, p.Count - 1 });
            }
            else tumpuk.Push(new[] { 0, p.Count - 1 });
            while (tumpuk.Count > 0)
            {
                int[] r = tumpuk.Pop();
                int a = r[0], b = r[1], terjauh = -1;
                double dx = p[b][0] - p[a][0], dy = p[b][1] - p[a][1], len = Math.Sqrt(dx * dx + dy * dy), dmax = eps;
                for (int i = a + 1; i < b; i++)
                {
                    double d = len < 1e-12 ? Math.Sqrt(Math.Pow(p[i][0] - p[a][0], 2) + Math.Pow(p[i][1] - p[a][1], 2))
                        : Math.Abs(dx * (p[a][1] - p[i][1]) - dy * (p[a][0] - p[i][0])) / len;
                    if (d > dmax) { dmax = d; terjauh = i; }
                }
                if (terjauh < 0) continue;
                simpan[terjauh] = true;
                tumpuk.Push(new[] { a, terjauh }); tumpuk.Push(new[] { terjauh, b });
            }
            return p.Where((x, i) => simpan[i]).ToList();
        }
    }
}
