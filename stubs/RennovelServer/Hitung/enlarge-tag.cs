// Stand-in for the maker's online Rennovel server: endpoint enlarge-tag (tag keynote yang bertumpuk direnggangkan; hitungannya EnlargeName.Rapikan milik add-in).
using System.Collections.Generic;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class EnlargeTagServer
    {
        // grup: daftar kelompok, tiap anggota [a0, a1, b0, b1] (kaki, sumbu view); geser dilakukan di sumbu kedua (b).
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
                hasil.Add(EnlargeName.Rapikan(r, gap).Cast<object>().ToList());
            }
            return hasil;
        }
    }
}
