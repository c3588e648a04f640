// Stand-in for the maker's online Rennovel server: endpoint nomor-elemen (nomor urut per kelompok, atau nilai ruang).
using System;
using System.Collections.Generic;

namespace RennovelServer
{
    internal static class NomorElemen
    {
        // Satu penghitung per kunci kelompok (sama persis), mulai dari "mulai"; nol di depan menurut
        // aturan add-in (Util.Pad: tepat "digit" angka 0 di depan nomor). Mode ruang: awal + nilai ruang +
        // akhir, kosong bila elemen tanpa ruang.
        [Endpoint("nomor-elemen")]
        static object Hitung(Dictionary<string, object> a)
        {
            List<object> kelompok = ClashPrioritas.Daftar(a, "kelompok");
            int mulai = Bulat(a, "mulai"), digit = Math.Max(0, Bulat(a, "digit"));
            string awal = Teks(a, "awal"), akhir = Teks(a, "akhir");
            object r;
            bool ruang = a.TryGetValue("ruang", out r) && r is bool && (bool)r;
            var hitung = new Dictionary<string, int>(StringComparer.Ordinal);
            var hasil = new List<object>(kelompok.Count);
            foreach (object o in kelompok)
            {
                string k = o as string;
                if (k == null) throw new Tolak("Isian \"kelompok\" harus daftar teks.");
                if (ruang) { hasil.Add(k.Length == 0 ? "" : awal + k + akhir); continue; }
                int n;
                n = hitung.TryGetValue(k, out n) ? n + 1 : mulai;
                hitung[k] = n;
                hasil.Add(awal + Rennovel.Util.Pad(n, digit) + akhir);
            }
            return hasil;
        }

        internal static int Bulat(Dictionary<string, object> a, string kunci)
        {
            object o;
            if (!a.TryGetValue(kunci, out o) || !(o is double) || (double)o != Math.Floor((double)o) || Math.Abs((double)o) > int.MaxValue)
                throw new Tolak("Isian \"" + kunci + "\" harus bilangan bulat.");
            return (int)(double)o;
        }

        internal static List<string> DaftarTeks(Dictionary<string, object> a, string kunci)
        {
            var hasil = new List<string>();
            foreach (object o in ClashPrioritas.Daftar(a, kunci))
            {
                if (o != null && !(o is string)) throw new Tolak("Isian \"" + kunci + "\" harus daftar teks.");
                hasil.Add((string)o ?? "");
            }
            return hasil;
        }

        internal static string Teks(Dictionary<string, object> a, string kunci)
        {
            object o;
            if (!a.TryGetValue(kunci, out o) || o == null) return "";
            var s = o as string;
            if (s == null) throw new Tolak("Isian \"" + kunci + "\" harus teks.");
            return s;
        }
    }
}
