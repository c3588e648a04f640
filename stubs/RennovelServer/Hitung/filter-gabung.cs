// Stand-in for the maker's online Rennovel server: endpoint filter-gabung (FILTER + TEXTJOIN antar dua schedule).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class FilterGabung
    {
        // Seperti Excel: kunci dicocokkan sesudah Trim tanpa membedakan huruf (operator =), UNIQUE
        // menyimpan kemunculan pertama, urut memakai NaturalComparer add-in ("20" sebelum "100").
        [Endpoint("filter-gabung")]
        static object Hitung(Dictionary<string, object> a)
        {
            var nilaiPerKunci = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            int dilewati = 0;
            foreach (object o in ClashPrioritas.Daftar(a, "sumber"))
            {
                var p = o as List<object>;
                if (p == null || p.Count != 2 || (p[0] != null && !(p[0] is string)) || (p[1] != null && !(p[1] is string)))
                    throw new Tolak("Isian \"sumber\" harus daftar pasangan [kunci, nilai].");
                string k = (string)p[0] ?? "", v = (string)p[1] ?? "";
                if (string.IsNullOrWhiteSpace(k)) { dilewati++; continue; }
                List<string> l;
                if (!nilaiPerKunci.TryGetValue(k.Trim(), out l)) nilaiPerKunci[k.Trim()] = l = new List<string>();
                l.Add(v);
            }
            List<string> tujuan = NomorElemen.DaftarTeks(a, "tujuan");
            string awal = NomorElemen.Teks(a, "awal"), akhir = NomorElemen.Teks(a, "akhir");
            string pisah = NomorElemen.Teks(a, "pisah"), kosong = NomorElemen.Teks(a, "kosong");
            bool unik = Benar(a, "unik"), urut = Benar(a, "urut"), abaikan = Benar(a, "abaikan");

            var hasil = new List<object>();
            var cocok = new List<object>();
            foreach (string t in tujuan)
            {
                List<string> vals;
                if (string.IsNullOrWhiteSpace(t) || !nilaiPerKunci.TryGetValue(t.Trim(), out vals))
                {
                    hasil.Add(kosong); cocok.Add(false); continue;
                }
                IEnumerable<string> v = vals;
                if (abaikan) v = v.Where(x => x.Trim().Length > 0);
                if (unik) v = v.Distinct(StringComparer.OrdinalIgnoreCase);
                // OrderBy stabil: nilai yang sama tetap dalam urutan sumber.
                if (urut) v = v.OrderBy(x => x, new Rennovel.NaturalComparer());
                hasil.Add(string.Join(pisah, v.Select(x => awal + x + akhir)));
                cocok.Add(true);
            }
            return new Dictionary<string, object>
            {
                { "hasil", hasil }, { "cocok", cocok },
                { "jumlahKunci", (double)nilaiPerKunci.Count }, { "dilewati", (double)dilewati }
            };
        }

        static bool Benar(Dictionary<string, object> a, string kunci)
        {
            object o;
            return a.TryGetValue(kunci, out o) && o is bool && (bool)o;
        }
    }
}
