// Stand-in for the maker's online Rennovel server: endpoint baja-batang (rencana potong batang baja pada stok 6/12 m).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class BajaBatangServer
    {
        // Potongan yang lebih panjang dari stok terbesar masuk tidakMuat. Untuk tiap panjang stok yang memuat
        // semua potongan lain: First-Fit-Decreasing (potongan muat bila terpakai + kerf (kecuali batang kosong)
        // + panjangnya <= stok). Dipilih sisa terkecil, lalu batang tersedikit, lalu stok terpendek.
        [Endpoint("baja-batang")]
        static object Rencana(Dictionary<string, object> a)
        {
            double[] p = Angka(a, "panjang"), stok = Angka(a, "stok");
            double kerf = Satu(a, "kerf");
            if (stok.Length == 0 || stok.Any(s => s <= 0)) throw new Tolak("Panjang stok harus lebih dari 0.");
            if (p.Any(x => x <= 0) || kerf < 0) throw new Tolak("Panjang potongan dan kerf tidak sah.");
            double terbesar = stok.Max();
            List<int> tidak = Enumerable.Range(0, p.Length).Where(i => p[i] > terbesar).ToList();
            List<int> urut = Enumerable.Range(0, p.Length).Where(i => p[i] <= terbesar)
                .OrderByDescending(i => p[i]).ThenBy(i => i).ToList();
            List<List<int>> pilih = null;
            double pilihStok = 0, pilihSisa = 0;
            foreach (double s in stok.Distinct().OrderBy(x => x))
            {
                if (urut.Any(i => p[i] > s)) continue;
                var batang = new List<List<int>>();
                var pakai = new List<double>();
                foreach (int i in urut)
                {
                    int b = Enumerable.Range(0, batang.Count).Where(k => pakai[k] + kerf + p[i] <= s + 1e-9).DefaultIfEmpty(-1).First();
                    if (b < 0) { batang.Add(new List<int> { i }); pakai.Add(p[i]); }
                    else { batang[b].Add(i); pakai[b] += kerf + p[i]; }
                }
                double sisa = batang.Count * s - pakai.Sum();
                if (pilih == null || sisa < pilihSisa - 1e-6 || (Math.Abs(sisa - pilihSisa) <= 1e-6 && batang.Count < pilih.Count))
                {
                    pilih = batang; pilihStok = s; pilihSisa = sisa;
                }
            }
            if (pilih == null) { pilih = new List<List<int>>(); pilihStok = terbesar; }
            var hasil = new List<object>();
            foreach (List<int> b in pilih)
            {
                var letak = new List<object>();
                double x = 0;
                foreach (int i in b) { letak.Add(new List<object> { x, p[i] }); x += p[i] + kerf; }
                hasil.Add(new Dictionary<string, object>
                {
                    { "panjang", pilihStok }, { "lebar", 0.0 }, { "terpakai", x - kerf },
                    { "isi", b.Select(i => (object)(double)i).ToList() }, { "letak", letak }
                });
            }
            return new Dictionary<string, object>
            {
                { "stok", pilihStok }, { "stokLebar", 0.0 }, { "sisa", pilihSisa },
                { "tidakMuat", tidak.Select(i => (object)(double)i).ToList() }, { "batang", hasil }
            };
        }

        internal static double[] Angka(Dictionary<string, object> a, string kunci)
        {
            object o;
            List<object> l = a.TryGetValue(kunci, out o) ? o as List<object> : null;
            if (l == null || l.Any(x => !(x is double))) throw new Tolak("Isian \"" + kunci + "\" harus daftar angka.");
            return l.Cast<double>().ToArray();
        }

        internal static double Satu(Dictionary<string, object> a, string kunci)
        {
            object o;
            if (!a.TryGetValue(kunci, out o) || !(o is double)) throw new Tolak("Isian \"" + kunci + "\" harus angka.");
            return (double)o;
        }
    }
}
