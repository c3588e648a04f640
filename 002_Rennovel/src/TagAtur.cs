/*
 * Places a rectangular label next to each host rectangle (x0, x1, y0, y1) and returns each label's
 * centre. Hosts whose centres have the most nearby point or line neighbours are placed first. For
 * each host, Calon proposes candidate centres, Jepret snaps them to the grid, and a cost picks the
 * cheapest. Each chosen box then becomes a hard obstacle for later labels. A final pass lines up
 * labels in the same group whose heights differ by less than three grid steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennovel
{
    internal static class TagAtur
    {
        /// <summary>
        /// Host kinds: RUANG labels are meant to sit on the point itself, so other hosts never
        /// count as crowding or soft overlap for them.
        /// </summary>
        public const int TITIK = 0, GARIS = 1, RUANG = 2;
        /// <summary>
        /// Cost weights: hitting an obstacle or an earlier label costs far more than covering
        /// another host, which costs more than needing a leader line; SESAK_MM is the centre
        /// distance that counts as crowded.
        /// </summary>
        public const double HARGA_TABRAK = 1000, HARGA_LUNAK = 20, HARGA_PANDU = 15, SESAK_MM = 20;

        public static double[][] Atur(double[][] host, double[][] ukuran, int[] jenis, int[] grup,
                                      double[][] halangan, double sela, double kisi)
        {
            // Only obstacle arrays with at least four values are kept; hk records how many came
            // from the caller, so the alignment pass can tell them apart from labels added later.
            int n = host == null ? 0 : host.Length;
            var hasil = new double[n][];
            var kotak = new double[n][];
            var keras = new List<double[]>();
            if (halangan != null) foreach (var h in halangan)
                if (h != null && h.Length >= 4) keras.Add(h);
            int hk = keras.Count;

            // urutan: arus pasang dari bagian paling sesak
            var sesak = new int[n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    if (i != j && jenis[j] != RUANG)
                    {
                        var p = Pusat(host[i]); var q = Pusat(host[j]);
                        if (Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1])) < SESAK_MM)
                            sesak[i]++;
                    }
            // Ties in crowding keep input order.
            var urut = Enumerable.Range(0, n).OrderByDescending(i => sesak[i]).ThenBy(i => i).ToArray();

            foreach (int i in urut)
            {
                double terbaik = double.MaxValue;
                double[] pilih = null, pilihKotak = null;
                var cal = Calon(host[i], ukuran[i], jenis[i], sela);
                for (int c = 0; c < cal.Count; c++)
                {
                    double pu = Jepret(cal[c][0], kisi), pw = Jepret(cal[c][1], kisi);
                    var kt = Kotak(pu, pw, ukuran[i]);
                    int keraspatah = 0;
                    // Obstacles are padded by half the gap on each side, so two boxes must be a
                    // full gap apart to count as clear.
                    foreach (var k in keras) if (Tindih(kt, k, sela / 2)) keraspatah++;
                    int lunakpatah = 0;
                    if (jenis[i] != RUANG)
                        for (int j = 0; j < n; j++)
                            if (j != i && jenis[j] != RUANG && Tindih(kt, host[j], 0)) lunakpatah++;
                    // A leader is needed when the box does not come within 1.5 gaps of its own
                    // host.
                    bool pandu = jenis[i] != RUANG && !Tindih(kt, host[i], sela * 1.5);
                    var pp = Pusat(host[i]);
                    double sapih = Math.Sqrt((pu - pp[0]) * (pu - pp[0]) + (pw - pp[1]) * (pw - pp[1]));
                    double skor = keraspatah * HARGA_TABRAK + lunakpatah * HARGA_LUNAK
                                + (pandu ? HARGA_PANDU : 0) + sapih + c * 0.01;
                    if (skor < terbaik)
                    {
                        terbaik = skor;
                        // Result layout: snapped x, snapped y, leader flag as 1 or 0, and the
                        // count of hard overlaps.
                        pilih = new[] { pu, pw, pandu ? 1.0 : 0.0, keraspatah };
                        pilihKotak = kt;
                    }
                }
                hasil[i] = pilih; kotak[i] = pilihKotak;
                // Calon always returns candidates, so a box is always chosen and added here.
                keras.Add(pilihKotak);               // tag ini jadi halangan bagi tag berikutnya
            }

            // rapikan satu baris
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    if (grup[i] != grup[j]) continue;
                    if (jenis[i] == RUANG || jenis[j] == RUANG) continue;   // titik ruang jatuh tepat
                    double gs = hasil[j][1] - hasil[i][1];
                    // With kisi 0, every difference is at least 0, so no alignment happens.
                    if (gs == 0 || Math.Abs(gs) >= kisi * 3) continue;
                    var cb = Kotak(hasil[j][0], hasil[i][1], ukuran[j]);
                    bool ok = true;
                    // Only the first hk entries are checked here, because placed labels are
                    // checked through kotak, which holds their current boxes.
                    for (int k = 0; k < hk && ok; k++) if (Tindih(cb, keras[k], sela / 2)) ok = false;
                    for (int k = 0; k < n && ok; k++) if (k != j && Tindih(cb, kotak[k], sela / 2)) ok = false;
                    if (ok) { hasil[j][1] = hasil[i][1]; kotak[j] = cb; }
                }
            return hasil;
        }

        // susun calon posisi: titik ruang jatuh tepat pada titik,
        // lalu posisi di sekeliling yang makin menjauh.
        static List<double[]> Calon(double[] h, double[] uk, int jenis, double sela)
        {
            double p = uk[0], l = uk[1];
            // Calon ring step example: for a non-RUANG label of size [4, 1] with sela 1, each ring
            // moves 2 + 1 = 3 sideways and 1 + 1 = 2 vertically.
            double cx = (h[0] + h[1]) / 2.0, cy = (h[2] + h[3]) / 2.0;
            var d = new List<double[]>();
            if (jenis == RUANG)
            {
                d.Add(new[] { cx, cy });
                for (int s = 1; s <= 3; s++)
                {
                    double geser = s * (p / 2.0 + sela);
                    double naik = s * (l + sela);
                    d.Add(new[] { cx, cy + naik });
                    d.Add(new[] { cx, cy - naik });
                    d.Add(new[] { cx + geser, cy });
                    d.Add(new[] { cx - geser, cy });
                    d.Add(new[] { cx + geser, cy + naik });
                    d.Add(new[] { cx - geser, cy + naik });
                    d.Add(new[] { cx + geser, cy - naik });
                    d.Add(new[] { cx - geser, cy - naik });
                }
                return d;
            }
            double atas = h[3] + sela + l / 2.0, bawah = h[2] - sela - l / 2.0;
            double kanan = h[1] + sela + p / 2.0, kiri = h[0] - sela - p / 2.0;
            if (jenis == GARIS)
            {
                // A host at least as wide as it is tall gets its preferred spots above and below;
                // otherwise they go right and left. These repeat later in the list, but the
                // earlier copy wins the tie-break.
                bool melintang = (h[1] - h[0]) >= (h[3] - h[2]);
                if (melintang) { d.Add(new[] { cx, atas }); d.Add(new[] { cx, bawah }); }
                else { d.Add(new[] { kanan, cy }); d.Add(new[] { kiri, cy }); }
            }
            if (p <= h[1] - h[0] && l <= h[3] - h[2])
                d.Add(new[] { cx, cy });          // muat di dalam batang
            d.Add(new[] { cx, atas }); d.Add(new[] { cx, bawah });
            d.Add(new[] { kanan, cy }); d.Add(new[] { kiri, cy });
            d.Add(new[] { kanan, atas }); d.Add(new[] { kiri, atas });
            d.Add(new[] { kanan, bawah }); d.Add(new[] { kiri, bawah });
            for (int s = 1; s <= 6; s++)
            {
                double langkahL = s * (l + sela), langkahP = s * (p / 2.0 + sela);
                d.Add(new[] { cx, atas + langkahL });
                d.Add(new[] { cx, bawah - langkahL });
                d.Add(new[] { kanan + langkahP, cy });
                d.Add(new[] { kiri - langkahP, cy });
                d.Add(new[] { kanan + langkahP, atas + langkahL });
                d.Add(new[] { kiri - langkahP, atas + langkahL });
                d.Add(new[] { kanan + langkahP, bawah - langkahL });
                d.Add(new[] { kiri - langkahP, bawah - langkahL });
            }
            return d;
        }

        static double[] Pusat(double[] r) { return new[] { (r[0] + r[1]) / 2.0, (r[2] + r[3]) / 2.0 }; }
        static double[] Kotak(double u, double w, double[] uk)
        { return new[] { u - uk[0] / 2.0, u + uk[0] / 2.0, w - uk[1] / 2.0, w + uk[1] / 2.0 }; }
        /// <summary>
        /// Rounds to the nearest grid multiple; for example, 7.3 on a grid of 2 becomes 8. A
        /// non-positive grid leaves the value unchanged.
        /// </summary>
        static double Jepret(double v, double kisi) { return kisi > 0 ? Math.Round(v / kisi) * kisi : v; }

        public static bool Tindih(double[] a, double[] b, double m)
        {
            if (a == null || b == null) return false;
            // Comparisons are strict, so boxes that only touch do not overlap when m is 0; a null
            // box never overlaps.
            return a[0] < b[1] + m && b[0] < a[1] + m && a[2] < b[3] + m && b[2] < a[3] + m;
        }

        public static double Angka(string s, double bawaan)
        {
            // A comma is treated as a decimal point, and null, blank or unparsable text returns
            // the default value.
            double v; string t = (s ?? "").Trim().Replace(',', '.');
            return double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : bawaan;
        }
    }
}
