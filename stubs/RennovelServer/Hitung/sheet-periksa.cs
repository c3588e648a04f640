// Stand-in for the maker's online Rennovel server: endpoint sheet-periksa (nomor sheet akhir sebelum diterapkan).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class SheetPeriksa
    {
        // Yang ditolak Revit saat SheetNumber ditulis: kosong, karakter terlarang, nomor yang sudah dipakai.
        const string TERLARANG = "{}[]|;<>?`~";
        const int MAKS_BARIS = 10;

        [Endpoint("sheet-periksa")]
        static object Hitung(Dictionary<string, object> a)
        {
            List<string> nomor = NomorElemen.DaftarTeks(a, "nomor"), luar = NomorElemen.DaftarTeks(a, "luar");
            var salah = new List<string>();
            var pertama = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var luarSet = new HashSet<string>(luar.Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < nomor.Count; i++)
            {
                string n = nomor[i].Trim();
                int baris = i + 1;
                if (n.Length == 0) { salah.Add("Nomor sheet di baris " + baris + " masih kosong."); continue; }
                if (n.IndexOfAny(TERLARANG.ToCharArray()) >= 0)
                    salah.Add("Nomor sheet '" + n + "' (baris " + baris + ") memuat karakter yang ditolak Revit: { } [ ] | ; < > ? ` ~.");
                int lain;
                if (pertama.TryGetValue(n, out lain))
                    salah.Add("Nomor sheet '" + n + "' dipakai lebih dari sekali (baris " + lain + ", " + baris + ").");
                else pertama[n] = baris;
                if (luarSet.Contains(n))
                    salah.Add("Nomor sheet '" + n + "' (baris " + baris + ") sudah dipakai sheet lain di luar kelompok ini.");
            }
            if (salah.Count == 0) return new Dictionary<string, object> { { "salah", null } };
            var tampil = salah.Take(MAKS_BARIS).ToList();
            if (salah.Count > MAKS_BARIS) tampil.Add("... dan " + (salah.Count - MAKS_BARIS) + " masalah lain.");
            return new Dictionary<string, object> { { "salah", string.Join("\n", tampil) } };
        }
    }
}
