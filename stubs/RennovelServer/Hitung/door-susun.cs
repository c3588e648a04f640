// Stand-in for the maker's online Rennovel server: endpoint door-susun (susunan kartu schedule pintu: baris kartu dan halaman).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class DoorSusunServer
    {
        // Masukan mm kertas: widths/heights tiap kartu, tableWidth, typeHeight, dataHeight, spacing,
        // availableHeight, titleHeight, dataCount (baris parameter di bawah SHAPE), requested (kolom diminta).
        // 1. perRow = k terbesar >= requested (paling banyak N) yang setiap k kartu berurutan muat selebar tabel.
        // 2. Baris kartu: urut, diisi selama < perRow dan lebarnya muat; tiap baris minimal satu kartu.
        // 3. Tinggi baris = typeHeight + tinggi kartu tertinggi + dataCount x dataHeight.
        // 4. Halaman: urut, ditambah selama judul + tinggi baris + sela antar baris <= availableHeight; minimal satu baris.
        // 5. fit = kartu terbanyak pada satu halaman; need = judul + baris tertinggi.
        [Endpoint("door-susun")]
        static object Susun(Dictionary<string, object> a)
        {
            double[] lebar = Daftar(a, "widths"), tinggi = Daftar(a, "heights");
            int n = lebar.Length;
            if (n == 0 || tinggi.Length != n) throw new Tolak("Lebar dan tinggi kartu harus sama banyak dan tidak kosong.");
            if (lebar.Any(x => x <= 0) || tinggi.Any(x => x < 0)) throw new Tolak("Ukuran kartu tidak sah.");
            double tabel = Angka(a, "tableWidth"), tipe = Angka(a, "typeHeight"), data = Angka(a, "dataHeight"),
                sela = Angka(a, "spacing"), tersedia = Angka(a, "availableHeight"), judul = Angka(a, "titleHeight");
            int nData = (int)Angka(a, "dataCount"), diminta = Math.Max(1, (int)Angka(a, "requested"));

            int perBaris = Math.Min(diminta, n);
            for (int k = perBaris + 1; k <= n; k++)
            {
                bool muat = true;
                for (int i = 0; i + k <= n && muat; i++)
                    if (lebar.Skip(i).Take(k).Sum() > tabel) muat = false;
                if (!muat) break;
                perBaris = k;
            }

            var baris = new List<List<int>>();
            List<int> kini = null;
            double isi = 0;
            for (int i = 0; i < n; i++)
            {
                if (kini == null || kini.Count >= perBaris || isi + lebar[i] > tabel)
                {
                    kini = new List<int>();
                    baris.Add(kini);
                    isi = 0;
                }
                kini.Add(i);
                isi += lebar[i];
            }
            double[] tinggiBaris = baris.Select(b => tipe + b.Max(i => tinggi[i]) + nData * data).ToArray();

            var halaman = new List<int>();
            var kartuHalaman = new List<int>();
            double pakai = 0;
            for (int b = 0; b < baris.Count; b++)
            {
                if (halaman.Count == 0 || judul + pakai + sela + tinggiBaris[b] > tersedia)
                {
                    halaman.Add(1);
                    kartuHalaman.Add(baris[b].Count);
                    pakai = tinggiBaris[b];
                }
                else
                {
                    halaman[halaman.Count - 1]++;
                    kartuHalaman[kartuHalaman.Count - 1] += baris[b].Count;
                    pakai += sela + tinggiBaris[b];
                }
            }
            return new Dictionary<string, object>
            {
                { "need", judul + tinggiBaris.Max() },
                { "fit", (double)kartuHalaman.Max() },
                { "perRow", (double)perBaris },
                { "rows", baris.Select(b => (object)(double)b.Count).ToList() },
                { "pages", halaman.Select(h => (object)(double)h).ToList() }
            };
        }

        static double Angka(Dictionary<string, object> a, string kunci)
        {
            object o;
            if (!a.TryGetValue(kunci, out o) || !(o is double) || double.IsNaN((double)o)) throw new Tolak("Isian \"" + kunci + "\" harus angka.");
            return (double)o;
        }

        static double[] Daftar(Dictionary<string, object> a, string kunci)
        {
            object o;
            List<object> l = a.TryGetValue(kunci, out o) ? o as List<object> : null;
            if (l == null || l.Any(x => !(x is double))) throw new Tolak("Isian \"" + kunci + "\" harus daftar angka.");
            return l.Cast<double>().ToArray();
        }
    }
}
