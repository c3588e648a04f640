// Stand-in for the maker's online Rennovel server: endpoint clash-prioritas (prioritas, pihak yang menggeser, pola saran per clash).
using System;
using System.Collections.Generic;

namespace RennovelServer
{
    internal static class ClashPrioritas
    {
        // Urutan lapangan: yang lebih kanan yang digeser (struktur tetap ... conduit paling mudah).
        static readonly string[] URUT = { "S", "C", "A", "M", "P", "V", "E" };
        // Tembus sekian mm atau lebih antar-MEP perlu ubah jalur (Mayor), di bawahnya cukup saat pemasangan.
        const double MAYOR_MEP_MM = 50;

        const string KRITIS = "Alihkan jalur {0} agar tidak menembus {1} (tembus {2} mm). Bukaan pada struktur hanya dengan persetujuan perencana struktur.";
        const string PLAFON = "Naikkan {0} di atas {1} atau sesuaikan plafon saat pemasangan (tembus {2} mm).";
        const string BUKAAN = "Buat bukaan atau sleeve pada {1} untuk {0}, atau alihkan jalur {0} (tembus {2} mm).";
        const string JALUR = "Ubah jalur atau elevasi {0} agar bebas dari {1} (tembus {2} mm).";
        const string GESER = "Geser {0} sekitar {2} mm dari {1} saat pemasangan.";

        [Endpoint("clash-prioritas")]
        static object Hitung(Dictionary<string, object> a)
        {
            List<object> da = Daftar(a, "a"), db = Daftar(a, "b"), plafon = Daftar(a, "plafon"), tembus = Daftar(a, "tembus");
            if (db.Count != da.Count || plafon.Count != da.Count || tembus.Count != da.Count)
                throw new Tolak("Panjang daftar a, b, plafon dan tembus harus sama.");
            var hasil = new List<object>();
            for (int i = 0; i < da.Count; i++)
            {
                string x = da[i] as string, y = db[i] as string;
                int ix = Array.IndexOf(URUT, x), iy = Array.IndexOf(URUT, y);
                if (ix < 0 || iy < 0) throw new Tolak("Kode disiplin tidak dikenal pada clash ke-" + (i + 1) + ".");
                if (!(plafon[i] is bool) || !(tembus[i] is double)) throw new Tolak("Isian plafon/tembus clash ke-" + (i + 1) + " tidak sah.");
                string geser = iy >= ix ? y : x;
                string prio, pola;
                if (x == "S" || y == "S") { prio = "Kritis"; pola = KRITIS; }
                else if ((bool)plafon[i]) { prio = "Minor"; pola = PLAFON; }
                else if (x == "C" || x == "A" || y == "C" || y == "A") { prio = "Mayor"; pola = BUKAAN; }
                else if ((double)tembus[i] >= MAYOR_MEP_MM) { prio = "Mayor"; pola = JALUR; }
                else { prio = "Minor"; pola = GESER; }
                hasil.Add(new List<object> { prio, geser, pola });
            }
            return hasil;
        }

        internal static List<object> Daftar(Dictionary<string, object> a, string kunci)
        {
            object o;
            var l = a.TryGetValue(kunci, out o) ? o as List<object> : null;
            if (l == null) throw new Tolak("Isian \"" + kunci + "\" harus daftar.");
            return l;
        }
    }
}
