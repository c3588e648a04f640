// Stand-in for the maker's online Rennovel server: endpoint baja-mark (tanda potongan baja: yang identik bertanda sama).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class BajaMarkServer
    {
        // Potongan dikelompokkan menurut (jenis, tanda); kelompok diberi nomor per jenis mulai 1, urut profil,
        // panjang, lalu tanda. Tanda = jenis + nomor (B1, C2, BR3, PL4): klien mengurutkan dengan angka di belakangnya.
        [Endpoint("baja-mark")]
        static object Beri(Dictionary<string, object> a)
        {
            List<string> jenis = Teks(a, "jenis"), profil = Teks(a, "profil"), tanda = Teks(a, "tanda");
            object o;
            List<object> pj = a.TryGetValue("panjang", out o) ? o as List<object> : null;
            if (pj == null || pj.Any(x => !(x is double))) throw new Tolak("Isian \"panjang\" harus daftar angka.");
            int n = jenis.Count;
            if (profil.Count != n || tanda.Count != n || pj.Count != n) throw new Tolak("Panjang daftar jenis, profil, panjang dan tanda harus sama.");
            if (jenis.Any(j => j.Length == 0 || char.IsDigit(j[j.Length - 1]))) throw new Tolak("Jenis potongan tidak sah.");
            var nomor = new Dictionary<string, int>();
            foreach (var g in Enumerable.Range(0, n).GroupBy(i => jenis[i] + "\n" + tanda[i])
                .Select(g => g.First())
                .OrderBy(i => jenis[i], StringComparer.Ordinal)
                .ThenBy(i => profil[i], StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => (double)pj[i])
                .ThenBy(i => tanda[i], StringComparer.Ordinal)
                .GroupBy(i => jenis[i]))
            {
                int k = 0;
                foreach (int i in g) nomor[jenis[i] + "\n" + tanda[i]] = ++k;
            }
            return Enumerable.Range(0, n).Select(i => (object)(jenis[i] + nomor[jenis[i] + "\n" + tanda[i]])).ToList();
        }

        static List<string> Teks(Dictionary<string, object> a, string kunci)
        {
            object o;
            List<object> l = a.TryGetValue(kunci, out o) ? o as List<object> : null;
            if (l == null || l.Any(x => !(x is string))) throw new Tolak("Isian \"" + kunci + "\" harus daftar teks.");
            return l.Cast<string>().ToList();
        }
    }
}
