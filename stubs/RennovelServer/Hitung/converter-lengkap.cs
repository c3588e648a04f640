// Stand-in for the maker's online Rennovel server: endpoint converter-lengkap (pulau jala terbuka yang bersama-sama membentuk satu benda tertutup digabung).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class ConverterLengkap
    {
        // Permintaan dari Converter 3D: jala = satu jala Base64 per pulau (kaki), las = toleransi las (kaki).
        // Jawaban: per pulau nomor bendanya, pulau terkecil di kelompoknya. Pulau terbuka yang tepi batasnya
        // saling bertemu digabung, asal gabungannya tertutup rapat (tiap tepi dipakai tepat dua segitiga).
        [Endpoint("converter-lengkap")]
        static object Lengkap(Dictionary<string, object> a)
        {
            object o;
            List<object> daftar = a.TryGetValue("jala", out o) ? o as List<object> : null;
            if (daftar == null) throw new Tolak("Isian \"jala\" harus daftar jala.");
            double las = a.TryGetValue("las", out o) && o is double ? (double)o : 0;
            if (!(las > 0)) throw new Tolak("Isian \"las\" harus angka positif.");
            int n = daftar.Count;
            var jala = new double[n][];
            var mulai = new int[n + 1];
            for (int i = 0; i < n; i++)
            {
                string s = daftar[i] as string;
                if (s == null) throw new Tolak("Isian \"jala\" harus teks Base64.");
                jala[i] = Jala.Urai(s, "jala");
                mulai[i + 1] = mulai[i] + jala[i].Length;
            }
            var semua = new double[mulai[n]];
            for (int i = 0; i < n; i++) Array.Copy(jala[i], 0, semua, mulai[i], jala[i].Length);
            int[] titik = Jala.Las(semua, las);

            // Pemakaian tiap tepi (titik terlas) per pulau.
            var pakai = new Dictionary<string, int>[n];
            for (int i = 0; i < n; i++)
            {
                pakai[i] = new Dictionary<string, int>();
                int awal = mulai[i] / 3;
                for (int t = 0; t < jala[i].Length / 9; t++)
                {
                    int p0 = titik[awal + t * 3], p1 = titik[awal + t * 3 + 1], p2 = titik[awal + t * 3 + 2];
                    if (p0 == p1 || p1 == p2 || p0 == p2) continue;
                    foreach (var e in new[] { Kunci(p0, p1), Kunci(p1, p2), Kunci(p2, p0) })
                    {
                        int c; pakai[i].TryGetValue(e, out c); pakai[i][e] = c + 1;
                    }
                }
            }
            // Tepi batas (dipakai satu segitiga) menyambungkan pulau-pulau yang memilikinya.
            var induk = new int[n];
            for (int i = 0; i < n; i++) induk[i] = i;
            var pemilik = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
                foreach (var kv in pakai[i])
                {
                    if (kv.Value != 1) continue;
                    int lain;
                    if (pemilik.TryGetValue(kv.Key, out lain)) Jala.Gabung(induk, i, lain);
                    else pemilik[kv.Key] = i;
                }
            var kelompok = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                int r = Jala.Akar(induk, i);
                List<int> l;
                if (!kelompok.TryGetValue(r, out l)) { l = new List<int>(); kelompok[r] = l; }
                l.Add(i);
            }
            var hasil = Enumerable.Range(0, n).Select(i => (object)(double)i).ToList();
            foreach (List<int> g in kelompok.Values)
            {
                if (g.Count < 2) continue;
                var jumlah = new Dictionary<string, int>();
                foreach (int i in g)
                    foreach (var kv in pakai[i]) { int c; jumlah.TryGetValue(kv.Key, out c); jumlah[kv.Key] = c + kv.Value; }
                // Gabungan yang tetap bolong atau bercabang tidak digabung: tiap pulau tetap sendiri.
                if (jumlah.Values.Any(c => c != 2)) continue;
                int wakil = g.Min();
                foreach (int i in g) hasil[i] = (double)wakil;
            }
            return hasil;
        }

        static string Kunci(int a, int b) { return Math.Min(a, b) + "," + Math.Max(a, b); }
    }
}
