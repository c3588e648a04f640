// Stand-in for the maker's online Rennovel server: endpoint enlarge-tag (tag keynote yang bertumpuk direnggangkan dengan geser sekecil mungkin).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class EnlargeTagServer
    {
        // grup: daftar kelompok, tiap anggota [a0, a1, b0, b1] (kaki, sumbu view); geser dilakukan di sumbu kedua (b).
        // Dua anggota bertabrakan bila selang pertamanya (a) bertumpuk dalam jarak gap; anggota yang bertabrakan
        // harus berjarak >= gap di sumbu b. Tiap komponen tabrakan diurut menurut pusat b lalu ditata sebagai rantai
        // dengan regresi isotonik (pool-adjacent-violators): jumlah kuadrat geser terkecil, urutan tetap.
        // Jawaban: per kelompok, satu angka geser per anggota.
        [Endpoint("enlarge-tag")]
        static object Rapikan(Dictionary<string, object> a)
        {
            object o;
            if (!a.TryGetValue("gap", out o) || !(o is double) || (double)o < 0) throw new Tolak("Isian \"gap\" harus angka tidak negatif.");
            double gap = (double)o;
            List<object> grup = a.TryGetValue("grup", out o) ? o as List<object> : null;
            if (grup == null) throw new Tolak("Isian \"grup\" harus daftar.");
            var hasil = new List<object>();
            foreach (object g in grup)
            {
                List<object> anggota = g as List<object>;
                if (anggota == null) throw new Tolak("Tiap kelompok harus daftar kotak.");
                double[][] r = anggota.Select(x =>
                {
                    List<object> k = x as List<object>;
                    if (k == null || k.Count != 4 || k.Any(v => !(v is double))) throw new Tolak("Tiap kotak harus 4 angka.");
                    return k.Cast<double>().ToArray();
                }).ToArray();
                hasil.Add(Geser(r, gap).Cast<object>().ToList());
            }
            return hasil;
        }

        static bool Tabrak(double[] p, double[] q, double gap)
        {
            return p[0] < q[1] + gap && q[0] < p[1] + gap;
        }

        static double[] Geser(double[][] r, double gap)
        {
            int n = r.Length;
            var geser = new double[n];
            var sudah = new bool[n];
            for (int s = 0; s < n; s++)
            {
                if (sudah[s]) continue;
                // komponen tabrakan yang memuat s
                var komp = new List<int> { s };
                sudah[s] = true;
                for (int k = 0; k < komp.Count; k++)
                    for (int j = 0; j < n; j++)
                        if (!sudah[j] && Tabrak(r[komp[k]], r[j], gap)) { sudah[j] = true; komp.Add(j); }
                if (komp.Count < 2) continue;
                komp = komp.OrderBy(i => (r[i][2] + r[i][3]) / 2).ThenBy(i => i).ToList();
                // z = b0 dikurangi tinggi tumpukan di bawahnya; syarat rantai menjadi z tidak turun
                int m = komp.Count;
                var jarak = new double[m];
                for (int k = 1; k < m; k++)
                {
                    double[] bawah = r[komp[k - 1]];
                    jarak[k] = jarak[k - 1] + (bawah[3] - bawah[2]) + gap;
                }
                var z = new double[m];
                for (int k = 0; k < m; k++) z[k] = r[komp[k]][2] - jarak[k];
                double[] pas = Isotonik(z);
                for (int k = 0; k < m; k++) geser[komp[k]] = pas[k] + jarak[k] - r[komp[k]][2];
            }
            return geser;
        }

        // Regresi isotonik naik (bobot sama): blok yang melanggar urutan digabung ke rata-ratanya.
        static double[] Isotonik(double[] z)
        {
            var jumlah = new List<double>();
            var banyak = new List<int>();
            foreach (double v in z)
            {
                jumlah.Add(v); banyak.Add(1);
                while (jumlah.Count > 1 && jumlah[jumlah.Count - 2] / banyak[banyak.Count - 2] > jumlah[jumlah.Count - 1] / banyak[banyak.Count - 1])
                {
                    int t = jumlah.Count - 1;
                    jumlah[t - 1] += jumlah[t]; banyak[t - 1] += banyak[t];
                    jumlah.RemoveAt(t); banyak.RemoveAt(t);
                }
            }
            var hasil = new double[z.Length];
            int i = 0;
            for (int b = 0; b < jumlah.Count; b++)
                for (int k = 0; k < banyak[b]; k++) hasil[i++] = jumlah[b] / banyak[b];
            return hasil;
        }
    }
}
