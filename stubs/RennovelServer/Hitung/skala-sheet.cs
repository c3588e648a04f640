// Stand-in for the maker's online Rennovel server: endpoint skala-sheet (teks daftar skala view per sheet).
using System;
using System.Collections.Generic;

namespace RennovelServer
{
    internal static class SkalaSheet
    {
        // Diserahkan ke logika add-in: SkalaTeks.Teks (unik, urut naik, "1:n", dipisah "pisah").
        [Endpoint("skala-sheet")]
        static object Hitung(Dictionary<string, object> a)
        {
            string pisah = NomorElemen.Teks(a, "pisah");
            if (pisah.Length == 0) pisah = ", ";
            var hasil = new List<object>();
            foreach (object s in ClashPrioritas.Daftar(a, "skala"))
            {
                var daftar = s as List<object>;
                if (daftar == null) throw new Tolak("Isian \"skala\" harus daftar dari daftar angka.");
                var angka = new List<int>();
                foreach (object x in daftar)
                {
                    if (!(x is double) || (double)x != Math.Floor((double)x) || Math.Abs((double)x) > int.MaxValue)
                        throw new Tolak("Skala view harus bilangan bulat.");
                    angka.Add((int)(double)x);
                }
                hasil.Add(Rennovel.SkalaTeks.Teks(angka, pisah));
            }
            return hasil;
        }
    }
}
