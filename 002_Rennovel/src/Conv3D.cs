/*
 * Pure C# geometry and naming helpers with no Revit calls. Names are cleaned, numbered or made
 * unique against a set already taken. Loose 2D segments are snapped to a grid and joined into
 * closed rings. Rings are thinned of duplicate and near-collinear points, measured by area, and
 * scanned for runs of vertices that a fitted circle can replace with arcs. Triangle corners lying
 * in the same tiny grid cell are welded into shared vertices. A least-squares circle fit, a
 * Cramer's-rule 3×3 solver and union-find helpers support these routines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rennovel
{
    // Logika benda 3D murni-C#: bersih/nama/unik dan pembentuk gelang dari gambar CAD.
    internal static partial class Conv3D
    {
        /// <summary>
        /// Longest name Bersih returns; the cut is trimmed again, so the result can be shorter.
        /// </summary>
        public const int NAMA_MAX = 60;
        /// <summary>
        /// Fewest points Lingkaran accepts before it tries a full-circle fit.
        /// </summary>
        public const int BULAT_MIN = 24;
        /// <summary>
        /// Turn angles in degrees that Busur accepts at an arc vertex; it converts them to radians.
        /// A turn outside 0.5 to 30 degrees ends a candidate arc.
        /// </summary>
        public const double BUSUR_BELOK_MAKS = 30.0;
        public const double BUSUR_BELOK_MIN = 0.5;
        public const string SEBAB_KOSONG = "tidak berisi segitiga yang utuh";
        public const string SEBAB_TEPI = "tepinya tidak menutup";
        public const string SEBAB_CABANG = "bercabang seperti huruf T";
        public const string SEBAB_BENTUK = "tidak duduk di dua bidang sejajar ke arah mana pun";
        public const string SEBAB_MIRING = "punya muka miring terhadap arah tebalnya";
        public const string SEBAB_ALAS = "kedua alas prismanya tidak sama luas";
        public const string SEBAB_SISI = "sisi prismanya bolong lebih dari 10%";
        public const double TEBAL_BAWAAN_MM = 20.0;
        public const double RAPAT_T_MM = 0.05;
        public const string SEBAB_CANGKANG = "cangkang terbukanya tidak bisa ditutup jadi kulit bertebal";
        public const string SEBAB_KULIT_TOLAK = "kulit bertebalnya ditolak Revit";
        public const string SEBAB_KULIT_LIPAT = "kulit bertebalnya melipat kacau saat ditebalkan";
        public const double PELAT_PIPIH = 0.05;
        public const double PELAT_ISI = 0.9;
        public const string SEBAB_TUTUP = "tidak punya dua tutup datar di ujungnya";
        public const string SEBAB_JALUR = "jalurnya tidak bisa ditelusuri dari tutup ke tutup";
        public const int JALUR_TITIK = 160;
        public const double SAPU_KELUAR_MM = 5.0;
        public const string SEBAB_LOFT = "penampangnya tidak bisa dirangkai jadi satu gelang di arah mana pun";
        public const double LEKUK_MIN_MM = 5.0;
        public const int LEKUK_MUKA = 150;
        public const int LEKUK_MAKS = 1500;
        public const int LEKUK_SEGITIGA = 3000;
        public const double SILUET_TAJAM = 0.7071;  // = sin 45° = cos 45°
        public const double SILUET_SEJAJAR = 0.005;
        public const double SILUET_SEARAH = 0.9;
        public const double TAMPAK_RATA_MM = 2.0;
        public const int TAMPAK_MAKS = 1000;
        public const double SILUET_LENGKUNG = 60.0;
        public const double SILUET_LINGKUP = 1000.0;
        public const double SILUET_RANGKAI = 0.03;
        public const double SILUET_JUMBAI = 0.01;
        public const int SEDERHANA_MIN = 24;
        public const double RUNTUH_MM = 1.0;
        public const double RUNTUH_DIAGONAL = 0.005;
        public const double RUNTUH_LUAS = 0.02;
        public const double BIAYA_ACUAN_B = 320.0;
        public const int BREP_UNTUNG = 2;
        public const string SEBAB_ORGANIK = "jalanya organik - tiap segitiganya berbidang sendiri, jadi menebalkannya cuma melahirkan gumpalan padat seberat jalanya sendiri";
        public const int LOFT_AWAL = 16;
        public const int LOFT_PROFIL = 64;
        public const int LOFT_TITIK = 48;
        public const int LOFT_TITIK_MIN = 32;
        public const string SEBAB_LOFT_SIMPANG = "loft penampangnya tetap menyimpang dari bentuk aslinya walau penampangnya dirapatkan";
        /// <summary>
        /// 304.8 squared: square millimetres in one square foot.
        /// </summary>
        private const double FT2_MM2 = 92903.04000000001;
        public const string SAMBUNG_SEBAB = ", dan ";
        public const double TERANG_TEPI = 90.0;
        public const double TERANG_LAPIS = 230.0;
        public const double GARIS_RAPAT_MM = 50.0;
        public const int GARIS_KROMA = 30;
        public const double GARIS_BEDA = 100.0;
        public const double SILUET_SEL_MM = 5.0;
        public const double SILUET_TOL_MM = 5.0;
        public const int SILUET_MAKS = 400;
        public const int BERISIK_TIDAK = 0;
        public const int BERISIK_KASAR = 1;
        public const int BERISIK_RAPAT = 2;
        public const double BERISIK_KASAR_MM = 100.0;
        public const double BERISIK_RAPAT_MM = 15.0;
        public const double BERISIK_KECIL_MM = 300.0;
        public const double BERISIK_DATAR_DERAJAT = 2.0;
        public const double BERISIK_TAJAM_DERAJAT = 30.0;
        public const double BERISIK_LANDAI_MIN_MM = 1000.0;
        public const double ORIENTASI_YAKIN = 0.2;
        public const double SINGGUNG_LUAS = 0.002;
        public const double SINGGUNG_MIN_DERAJAT = 3.0;
        public const double SINGGUNG_MAKS_DERAJAT = 45.0;
        public const double SINGGUNG_LEBAR = 0.01;
        public const double SAMBUNG_T_MM = 1.0;
        public const int LUBANG_TEPI_MAKS = 12;
        public const double LUBANG_UKURAN = 0.05;
        public const int LUBANG_TEPI_BATAS = 4000;
        public const double TAMBAL_LUAS_MAKS = 0.25;
        public const double KOTAK_SUDUT = 0.05;
        public const double KOTAK_LIPAT = 0.17;
        public const int KOTAK_SEGITIGA_MAKS = 60000;
        public const int PETA_SUDUT_MAKS = 16;

        public static int SiluetTertutup;

        public static double LoftSimpang;
        public static double LoftBatas;

        /// <summary>
        /// Removes the listed punctuation and all control characters (tabs included), trims,
        /// collapses runs of spaces and cuts to NAMA_MAX. Example: " a//b  c " gives " ab  c ",
        /// then "ab  c", then "ab c". Null or empty input gives "".
        /// </summary>
        public static string Bersih(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var keluaran = new char[s.Length];
            int n = 0;
            foreach (char c in s)
                if ("{}[]|;<>?`~:\\/".IndexOf(c) < 0 && !char.IsControl(c)) keluaran[n++] = c;
            string hasil = new string(keluaran, 0, n).Trim();
            while (hasil.IndexOf("  ", StringComparison.Ordinal) >= 0) hasil = hasil.Replace("  ", " ");
            // Trims again so a cut that lands after a space leaves no trailing blank.
            if (hasil.Length > NAMA_MAX) hasil = hasil.Substring(0, NAMA_MAX).Trim();
            return hasil;
        }

        /// <summary>
        /// A name that cleans to nothing falls back to "Item 3D". The number is added with
        /// invariant culture only when bernomor is set, so Nama("", 3, true) gives "Item 3D 3".
        /// </summary>
        public static string Nama(string dasar, int urut, bool bernomor)
        {
            string d = Bersih(dasar);
            if (d.Length == 0) d = "Item 3D";
            if (!bernomor) return d;
            return d + " " + urut.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the cleaned name if no entry matches it ignoring case. Otherwise it returns the
        /// first free candidate from " 2" to " 999". If all of those are taken, it returns the base
        /// name as it is. A null collection counts as empty.
        /// </summary>
        public static string Unik(string dasar, ICollection<string> dipakai)
        {
            string dasar_nama = Bersih(dasar);
            if (dasar_nama.Length == 0) dasar_nama = "Item 3D";
            if (dipakai == null || !Punya(dipakai, dasar_nama)) return dasar_nama;
            for (int n = 2; n < 1000; n++)
            {
                string kandidat = dasar_nama + " " + n.ToString(CultureInfo.InvariantCulture);
                if (!Punya(dipakai, kandidat)) return kandidat;
            }
            return dasar_nama;
        }

        /// <summary>
        /// Linear scan with case-insensitive ordinal comparison. The collection's own Contains,
        /// which may be case-sensitive, is not used.
        /// </summary>
        private static bool Punya(ICollection<string> set, string s)
        {
            foreach (string k in set)
                if (string.Equals(k, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Each segment is [x1, y1, x2, y2]. Endpoints snap to a grid of size kisi, and a graph is
        /// built from edges that occur exactly once. Paths are walked into point rings, which are
        /// returned largest area first.
        /// </summary>
        public static double[][][] Gelang(double[][] segmen, double kisi)
        {
            // Null or empty input, or a grid size that is not positive, gives no rings.
            if (segmen == null || segmen.Length == 0 || kisi <= 0) return new double[0][][];
            // 1) pakukan segmen jadi titik, hitung jumlah satuan per sisi (derajat)
            var peta = new Dictionary<string, double[]>();
            var jumlah = new Dictionary<string, int>();
            var pasangan = new Dictionary<string, string[]>();
            foreach (double[] sg in segmen)
            {
                if (sg == null || sg.Length < 4) continue;
                // Points that round to the same grid cell share one key. The first point seen in a
                // cell keeps its exact coordinates for output.
                string a = Kunci(sg[0], sg[1], kisi, peta);
                string b = Kunci(sg[2], sg[3], kisi, peta);
                // A segment that collapses to one cell after snapping adds no edge.
                if (a == b) continue;
                // Orders the two keys so A–B and B–A count as the same edge. Example: keys "1,0"
                // and "0,0" give "0,0|1,0".
                string sisi = string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
                jumlah[sisi] = jumlah.TryGetValue(sisi, out int j) ? j + 1 : 1;
                pasangan[sisi] = new[] { a, b };
            }
            // hanya tepi satuan yang jadi jalur (tepi yang berulang = duplikat)
            var hubung = new Dictionary<string, List<string>>();
            // An edge seen twice or more is left out entirely, so two overlapping copies of a line
            // both vanish.
            foreach (var kv in jumlah)
                if (kv.Value == 1)
                {
                    string[] pa = pasangan[kv.Key];
                    Sambung(hubung, pa[0], pa[1]);
                    Sambung(hubung, pa[1], pa[0]);
                }
            // Fewer than three vertices cannot make a ring.
            if (hubung.Count < 3) return new double[0][][];
            // 2) tempuh jalur tertutup
            var kunci = new List<string>(hubung.Keys);
            // Sorting the keys makes the start vertices, and so the ring order and shape,
            // independent of dictionary order.
            kunci.Sort(StringComparer.Ordinal);
            var terpakai = new HashSet<string>();
            var hasil = new List<double[][]>();
            foreach (string awal in kunci)
            {
                if (terpakai.Contains(awal)) continue;
                var ring = new List<double[]>();
                string kini = awal;
                string dari = null;
                // The step count is capped at the vertex count plus one, which bounds every walk.
                for (int langkah = 0; langkah <= hubung.Count; langkah++)
                {
                    // The walk stops on reaching any used vertex, the start included, so the first
                    // point is never repeated at the end. The walk does not check that it came
                    // back to its start, so an open chain of three or more points is also
                    // returned.
                    if (!terpakai.Add(kini)) break;
                    ring.Add(peta[kini]);
                    string maju = null;
                    // Takes the first listed neighbour that is neither the previous vertex nor
                    // used. At a branch, the other arms are left for later start vertices.
                    foreach (string t in hubung[kini])
                        if (t != dari && !terpakai.Contains(t)) { maju = t; break; }
                    if (maju == null) break;
                    dari = kini;
                    kini = maju;
                }
                // Walks with fewer than three points are dropped.
                if (ring.Count >= 3) hasil.Add(ring.ToArray());
            }
            // benda terluas dulu — cincin luar sebelum lubang
            hasil.Sort((x, y) =>
            {
                // Descending area. Equal areas put the ring with fewer points first.
                int c = Luas(y).CompareTo(Luas(x));
                return c != 0 ? c : x.Length.CompareTo(y.Length);
            });
            return hasil.ToArray();
        }

        // === Lurus: buang titik nyaris segaris dan titik duplikat di sebuah ring ===
        // pendek = ambang jarak duplikat.
        public static double[][] Lurus(double[][] ring, double pendek)
        {
            if (ring == null || ring.Length == 0) return new double[0][];
            // Collinearity tolerance is 5% of the duplicate distance, but at least 1e-5. For
            // example, pendek 0.1 gives 0.005, and pendek 0 gives 1e-5.
            double eps = Math.Max(pendek * 0.05, 1e-5);
            var r = new List<double[]>();
            foreach (double[] p in ring)
            {
                if (p == null || p.Length < 2) continue;
                while (r.Count >= 2 && Segaris(r[r.Count - 2], r[r.Count - 1], p, eps)) r.RemoveAt(r.Count - 1);
                // A point within pendek of the last kept point is skipped as a duplicate.
                if (r.Count > 0 && Jarak(r[r.Count - 1], p) <= pendek) continue;
                r.Add(p);
            }
            while (r.Count >= 3 && Segaris(r[r.Count - 2], r[r.Count - 1], r[0], eps)) r.RemoveAt(r.Count - 1);
            while (r.Count >= 3 && Segaris(r[r.Count - 1], r[0], r[1], eps)) r.RemoveAt(0);
            // The ring is closed implicitly, so after the seam checks against the first point, a
            // last point that sits on the first is removed.
            if (r.Count >= 2 && Jarak(r[r.Count - 1], r[0]) <= pendek) r.RemoveAt(r.Count - 1);
            return r.ToArray();
        }

        /// <summary>
        /// Shoelace formula, absolute value, so winding does not matter. Square
        /// (0,0),(2,0),(2,2),(0,2): the terms are 0+4+4+0=8, giving area 4. A null or short point
        /// anywhere makes the whole area 0.
        /// </summary>
        public static double Luas(double[][] ring)
        {
            if (ring == null || ring.Length < 3) return 0;
            double dua = 0;
            for (int i = 0; i < ring.Length; i++)
            {
                double[] a = ring[i], b = ring[(i + 1) % ring.Length];
                if (a == null || b == null || a.Length < 2 || b.Length < 2) return 0;
                dua += a[0] * b[1] - b[0] * a[1];
            }
            return Math.Abs(dua) / 2.0;
        }

        /// <summary>
        /// Perpendicular distance of b from line a–c, using the cross product divided by the length
        /// of a–c. Example: a(0,0), c(10,0), b(5,0.003) gives 0.03/10 = 0.003. When a and c
        /// coincide the result is true, so b is treated as removable.
        /// </summary>
        private static bool Segaris(double[] a, double[] b, double[] c, double eps) // b jatuh pada garis a–c
        {
            double dx = c[0] - a[0], dy = c[1] - a[1];
            double panjang = Math.Sqrt(dx * dx + dy * dy);
            if (panjang < 1e-12) return true;
            double jarak = Math.Abs((b[0] - a[0]) * dy - (b[1] - a[1]) * dx) / panjang;
            return jarak <= eps;
        }

        private static double Jarak(double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Adds b to a's neighbour list, creating the list if needed. Duplicate neighbours are
        /// skipped.
        /// </summary>
        private static void Sambung(Dictionary<string, List<string>> peta, string a, string b)
        {
            if (!peta.TryGetValue(a, out List<string> daftar)) { daftar = new List<string>(); peta[a] = daftar; }
            if (!daftar.Contains(b)) daftar.Add(b);
        }

        /// <summary>
        /// Example: kisi 0.5, x 1.2 gives round(2.4)=2, and y -0.3 gives round(-0.6)=-1, so the key
        /// is "2,-1". Math.Round sends exact halves to the even neighbour.
        /// </summary>
        private static string Kunci(double x, double y, double kisi, Dictionary<string, double[]> titik)
        {
            long ix = (long)Math.Round(x / kisi), iy = (long)Math.Round(y / kisi);
            string k = ix.ToString(CultureInfo.InvariantCulture) + "," + iy.ToString(CultureInfo.InvariantCulture);
            if (!titik.ContainsKey(k)) titik[k] = new[] { x, y };
            return k;
        }

        /// <summary>
        /// Relative comparison against the larger magnitude. Example: 100 and 101 with tol 0.02
        /// gives 1 ≤ 2.02, so true. NaN is never a match, and two zeros always match.
        /// </summary>
        public static bool Sepadan(double a, double b, double tol)
        {
            if (double.IsNaN(a) || double.IsNaN(b)) return false;
            double tot = Math.Max(Math.Abs(a), Math.Abs(b));
            return tot == 0 || Math.Abs(a - b) <= tot * tol;
        }

        // === bundar: kecocokan lingkaran tunggal, pembantu Busur ===
        // Lingkaran(titik): lingkaran penuh dari BULAT_MIN+ titik; Kasa(titik): kecocokan bebas untuk busur.
        public static double[] Lingkaran(double[][] titik)
        {
            // Full-circle test: needs at least BULAT_MIN points plus Bundar's radius and
            // angular-gap checks.
            if (titik == null || titik.Length < BULAT_MIN) return null;
            return Bundar(titik, true);
        }

        /// <summary>
        /// Free fit for Busur: any three or more points, with no closeness or coverage checks.
        /// </summary>
        private static double[] Kasa(double[][] titik)
        {
            if (titik == null || titik.Length < 3) return null;
            return Bundar(titik, false);
        }

        /// <summary>
        /// Algebraic least-squares circle x²+y²+Dx+Ey+F=0 on points shifted to their mean. Centre
        /// is (-D/2, -E/2) and r² = cx²+cy²-F. Returns [cx, cy, r] in the original coordinates, or
        /// null if any point is null or short.
        /// </summary>
        private static double[] Bundar(double[][] titik, bool penuh)
        {
            int n = titik.Length;
            double ayunan = 0, ayunanY = 0;
            foreach (double[] p in titik)
            {
                if (p == null || p.Length < 2) return null;
                ayunan += p[0]; ayunanY += p[1];
            }
            ayunan /= n; ayunanY /= n;
            double sxx = 0, sxy = 0, syy = 0, sx = 0, sy = 0, sxz = 0, syz = 0, sz = 0;
            foreach (double[] p in titik)
            {
                double x = p[0] - ayunan, y = p[1] - ayunanY, z = x * x + y * y;
                sxx += x * x; sxy += x * y; syy += y * y; sx += x; sy += y;
                sxz += x * z; syz += y * z; sz += z;
            }
            // Normal equations [sxx sxy sx; sxy syy sy; sx sy n]·[D E F] = -[sxz syz sz]. They are
            // solved by Selesai3; a singular system, for example collinear points, gives null.
            double[] sol = Selesai3(sxx, sxy, sx, sxy, syy, sy, sx, sy, n, -sxz, -syz, -sz);
            if (sol == null) return null;
            double cx = -sol[0] / 2, cy = -sol[1] / 2, b2 = cx * cx + cy * cy - sol[2];
            // Written as !(b2 > 0) so a NaN radius is rejected too.
            if (!(b2 > 0)) return null;
            double r = Math.Sqrt(b2);
            if (!penuh) return new double[] { cx + ayunan, cy + ayunanY, r };
            var sudut = new List<double>(n);
            foreach (double[] p in titik)
            {
                double x = p[0] - ayunan - cx, y = p[1] - ayunanY - cy;
                // Every point must lie within 0.5% of the radius; for r = 100 that is 0.5.
                if (Math.Abs(Math.Sqrt(x * x + y * y) - r) > r * 0.005) return null;
                sudut.Add(Math.Atan2(y, x));
            }
            sudut.Sort();
            // celah sudut terbesar antar titik tidak boleh melebihi 45 derajat
            double celah = sudut[0] + 2 * Math.PI - sudut[n - 1];
            for (int i = 1; i < n; i++) celah = Math.Max(celah, sudut[i] - sudut[i - 1]);
            if (celah > Math.PI / 4) return null;
            return new double[] { cx + ayunan, cy + ayunanY, r };
        }

        // === Busur: ganti rentetan titik gigi pada ring dengan busur ===
        // Hasil: tiap entri 6 angka = busur (awal, tengah, akhir), 4 angka = segmen lurus (awal, akhir).
        // tol = penyimpangan radial terbesar yang masih diterima; null bila tidak ada busur.
        public static double[][] Busur(double[][] ring, double tol)
        {
            // Needs at least four points and a positive tolerance; NaN is rejected.
            if (ring == null || ring.Length < 4 || !(tol > 0)) return null;
            int n = ring.Length;
            // Mulai dari sisi terpanjang agar busur tidak terpotong di titik awal.
            int mulai = 0; double jauh = -1;
            for (int i = 0; i < n; i++)
            {
                double[] a = ring[i], b = ring[(i + 1) % n];
                double panjang = (b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]);
                if (panjang > jauh) { jauh = panjang; mulai = i; }
            }
            // q is the ring rotated to start at the longest edge, with the first point repeated as
            // q[n], so index n closes the loop.
            var q = new double[n + 1][];
            for (int i = 0; i <= n; i++) q[i] = ring[(mulai + i) % n];
            const double belokMaks = BUSUR_BELOK_MAKS * Math.PI / 180.0; // 30 derajat
            const double belokMin = BUSUR_BELOK_MIN * Math.PI / 180.0; // 0.5 derajat
            int gigi = 0, condong = 0;
            for (int i = 0; i < n; i++)
            {
                double[] D = ring[(i + n - 1) % n], B = ring[i], M = ring[(i + 1) % n];
                double ajuDx = B[0] - D[0], ajuDy = B[1] - D[1], surutDx = M[0] - B[0], surutDy = M[1] - B[1];
                // Signed turn at B via atan2(cross, dot); positive means a left turn. Example:
                // (0,0)→(1,0)→(2,0.1) gives cross 0.1 and dot 1, about 5.7°, which counts as a
                // tooth.
                double d = Math.Atan2(ajuDx * surutDy - ajuDy * surutDx, ajuDx * surutDx + ajuDy * surutDy);
                if (Math.Abs(d) < belokMin || Math.Abs(d) > belokMaks) continue;
                gigi++;
                if (d > 0) condong++;
            }
            // If every vertex is a tooth turning the same way, the whole ring is one smooth convex
            // curve, and no arc list is made.
            if (gigi == n && (condong == 0 || condong == n)) return null;
            var hasil = new List<double[]>();
            bool terpasang = false;
            int indeks = 0;
            // Greedy scan: from indeks, j grows while each turn is in range and keeps one sign,
            // and while a Kasa circle through q[indeks..j] keeps every point within tol. The last
            // j that passes ends the arc.
            while (indeks < n)
            {
                int terakhir = -1;
                double turun = 0;
                for (int j = indeks + 2; j <= n; j++)
                {
                    double ax = q[j - 1][0] - q[j - 2][0], ay = q[j - 1][1] - q[j - 2][1];
                    double bx = q[j][0] - q[j - 1][0], by = q[j][1] - q[j - 1][1];
                    double d = Math.Atan2(ax * by - ay * bx, ax * bx + ay * by);
                    double belok = Math.Abs(d);
                    if (belok < belokMin || belok > belokMaks) break;
                    // semua belokan dalam satu busur harus searah
                    if (turun == 0) turun = Math.Sign(d);
                    else if (Math.Sign(d) != turun) break;
                    // A circle is fitted only once the run has at least four points (j - indeks ≥
                    // 3).
                    if (j - indeks < 3) continue;
                    // A run from index 0 to n would wrap the whole ring back onto its start, so it
                    // is refused.
                    if (indeks == 0 && j == n) break;
                    double[][] subset = new double[j - indeks + 1][];
                    Array.Copy(q, indeks, subset, 0, subset.Length);
                    double[] usul = Kasa(subset);
                    if (usul == null) break;
                    bool cocok = true;
                    foreach (double[] p in subset)
                    {
                        double jarakRadial = Math.Abs(Math.Sqrt((p[0] - usul[0]) * (p[0] - usul[0]) + (p[1] - usul[1]) * (p[1] - usul[1])) - usul[2]);
                        if (jarakRadial > tol) { cocok = false; break; }
                    }
                    if (!cocok) break;
                    terakhir = j;
                }
                if (terakhir > 0)
                {
                    // Arc = start, a middle vertex chosen by integer index midpoint (indeks 2 and
                    // terakhir 7 give 4), and end.
                    var dua = new double[]{
                        q[indeks][0], q[indeks][1], q[(indeks + terakhir) / 2][0], q[(indeks + terakhir) / 2][1],
                        q[terakhir][0], q[terakhir][1]
                    };
                    hasil.Add(dua);
                    terpasang = true;
                    indeks = terakhir;
                }
                else
                {
                    // No arc here, so one straight edge goes to the next vertex. If the shared
                    // joint lies within tol of the line from the previous segment's start to this
                    // edge's end, the previous straight segment is stretched instead.
                    var tarik = new double[] { q[indeks][0], q[indeks][1], q[indeks + 1][0], q[indeks + 1][1] };
                    var tadi = hasil.Count > 0 ? hasil[hasil.Count - 1] : null;
                    if (tadi != null && tadi.Length == 4 && JarakGaris(tadi[2], tadi[3], tadi[0], tadi[1], tarik[2], tarik[3]) <= tol)
                    {
                        // segmen lurus segaris dengan sebelumnya: perpanjang saja
                        tadi[2] = tarik[2]; tadi[3] = tarik[3];
                    }
                    else
                    {
                        hasil.Add(tarik);
                    }
                    indeks++;
                }
            }
            // segmen lurus terakhir dan pertama segaris: gabungkan di titik awal ring
            if (hasil.Count > 1 && hasil[0].Length == 4 && hasil[hasil.Count - 1].Length == 4)
            {
                // The ring start is a joint too: if it lies within tol of the line from the last
                // straight segment's start to the first one's end, the two merge.
                double[] akhir = hasil[hasil.Count - 1], dulu = hasil[0];
                if (JarakGaris(dulu[0], dulu[1], akhir[0], akhir[1], dulu[2], dulu[3]) <= tol)
                {
                    dulu[0] = akhir[0]; dulu[1] = akhir[1];
                    hasil.RemoveAt(hasil.Count - 1);
                }
            }
            // Null when no arc was placed, even if straight segments were built.
            if (!terpasang) return null;
            return hasil.ToArray();
        }

        /// <summary>
        /// Distance from p to the infinite line through a and b. When a equals b, it falls back to
        /// the distance from p to a.
        /// </summary>
        private static double JarakGaris(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, pjg = Math.Sqrt(dx * dx + dy * dy);
            return !(pjg > 0) ? Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay))
                : Math.Abs((px - ax) * dy - (py - ay) * dx) / pjg;
        }

        /// <summary>
        /// Cramer's rule for [a b c; d e f; g h i]·[u v w] = [k l m]. A zero or NaN determinant
        /// gives null.
        /// </summary>
        private static double[] Selesai3(double a, double b, double c, double d, double e, double f, double g, double h, double i, double k, double l, double m)
        {
            double penyebut = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
            if (!(Math.Abs(penyebut) > 0)) return null;
            double u = (k * (e * i - f * h) - b * (l * i - f * m) + c * (l * h - e * m)) / penyebut;
            double v = (a * (l * i - f * m) - k * (d * i - f * g) + c * (d * m - l * g)) / penyebut;
            double w = (a * (e * m - l * h) - b * (d * m - l * g) + k * (d * h - e * g)) / penyebut;
            return new[] { u, v, w };
        }

        // === Pembantu umum berbasis sua-induk ===
        private static int Akar(int[] induk, int i)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // lookups.
            while (induk[i] != i) { induk[i] = induk[induk[i]]; i = induk[i]; }
            return i;
        }

        /// <summary>
        /// The larger root is linked under the smaller, so each set's root is its lowest index.
        /// </summary>
        private static void Gabung(int[] induk, int a, int b)
        {
            a = Akar(induk, a); b = Akar(induk, b);
            if (a != b) induk[Math.Max(a, b)] = Math.Min(a, b);
        }

        // === Satukan: titik segitiga yang berimpit jadi satu titik per letak ===
        // tri = tiga angka per titik, sembilan per segitiga; P = titik unik, T = indeks titik tiap sudut.
        private static bool Satukan(double[] tri, out System.Collections.Generic.List<double[]> P, out int[] T)
        {
            // Null, empty or non-multiple-of-9 input returns false with empty outputs. Otherwise T
            // has one vertex index per corner, and P lists each distinct grid cell once.
            P = new System.Collections.Generic.List<double[]>(); T = new int[0];
            if (tri == null || tri.Length == 0 || tri.Length % 9 != 0) return false;
            double diag = Diag(tri);
            // Grid is one millionth of the bounding-box diagonal; a diagonal of 10 gives 1e-5. A
            // zero-size box uses 1e-9 so the division stays defined.
            double kisi = diag > 0 ? diag * 1e-6 : 1e-9;

            var peta = new System.Collections.Generic.Dictionary<string, int>();
            T = new int[tri.Length / 3];
            for (int i = 0; i < T.Length; i++)
            {
                int d = i * 3;
                string k = Q(tri[d], kisi) + "," + Q(tri[d + 1], kisi) + "," + Q(tri[d + 2], kisi);
                // The first corner seen in a cell keeps its exact coordinates. Later corners in
                // that cell reuse its index.
                int id; if (!peta.TryGetValue(k, out id)) { id = P.Count; peta[k] = id; P.Add(new double[] { tri[d], tri[d + 1], tri[d + 2] }); }
                T[i] = id;
            }
            return true;
        }

        /// <summary>
        /// Grid index as invariant-culture text, so keys do not depend on locale.
        /// </summary>
        private static string Q(double x, double kisi) { return ((long)Math.Round(x / kisi)).ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Bounding-box diagonal over x,y,z triples. A trailing incomplete triple is ignored.
        /// </summary>
        private static double Diag(double[] tri)
        {
            double[] lo = {double.MaxValue, double.MaxValue, double.MaxValue }, hi = {double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i + 2 < tri.Length; i += 3)
                for (int k = 0; k < 3; k++) { lo[k] = Math.Min(lo[k], tri[i + k]); hi[k] = Math.Max(hi[k], tri[i + k]); }
            double dx = hi[0] - lo[0], dy = hi[1] - lo[1], dz = hi[2] - lo[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
