/*
 * Maps the seven discipline codes to display names and a fixed rank, and builds "X-Y" pair keys
 * ordered by that rank. It also wraps two Akun.Hitung requests: one returns three priority strings
 * per clash, the other returns a selection of clash indices. Both wrappers skip the request on
 * empty input and check the shape of every reply. Any mismatch in a reply becomes the HitungGagal
 * built by Aneh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rennovel
{
    public static class ClashAturan
    {
        /// <summary>
        /// The array order is the rank that Urut returns and that Pasangan and SemuaPasangan use to
        /// order pair keys.
        /// </summary>
        public static readonly string[] DISIPLIN = { "S", "C", "A", "M", "P", "V", "E" };

        public static string Panjang(string d)
        {
            switch (d)
            {
                case "S": return "Struktur";
                case "C": return "Sipil"; case "A": return "Arsitektur";
                case "M": return "Mekanikal"; case "V": return "HVAC";
                // Any code not matched above falls through to "Elektrikal", including "E", unknown
                // codes and null.
                case "P": return "Plumbing"; default: return "Elektrikal";
            }
        }
        /// <summary>
        /// Returns -1 for a code missing from DISIPLIN, so such a code sorts ahead of every known
        /// one in Pasangan.
        /// </summary>
        public static int Urut(string d) { return Array.IndexOf(DISIPLIN, d); }

        public static string Pasangan(string a, string b)
        {
            // The lower rank goes first, so Pasangan("M", "S") and Pasangan("S", "M") both give
            // "S-M", and equal codes give "S-S".
            return Urut(a) <= Urut(b) ? a + "-" + b : b + "-" + a;
        }

        public static List<string> SemuaPasangan()
        {
            List<string> o = new List<string>();
            // Starting j at i + 1 gives each unordered pair once with no self-pairs: 7 codes give
            // 21 keys, in the same order Pasangan uses.
            for (int i = 0; i < DISIPLIN.Length; i++)
                for (int j = i + 1; j < DISIPLIN.Length; j++)
                    o.Add(DISIPLIN[i] + "-" + DISIPLIN[j]);
            return o;
        }

        // ======== Prioritas dari server ========

        public static string[][] Prioritas(IList<string> a, IList<string> b,
            IList<bool> plafon, IList<double> tembusMm)
        {
            if (a.Count == 0) return new string[0][];
            var prm = new Dictionary<string, object>();
            prm["a"] = a; prm["b"] = b; prm["plafon"] = plafon; prm["tembus"] = tembusMm;
            var raw = Akun.Hitung("clash-prioritas", prm, 60000) as List<object>;
            // The reply must hold exactly one entry per element of a, so it lines up index by
            // index with the input.
            if (raw == null || raw.Count != a.Count) throw Aneh();

            string[][] o = new string[raw.Count][];
            for (int i = 0; i < raw.Count; i++)
            {
                var p = raw[i] as List<object>;
                // Each entry must be a list of exactly three items, and each item must be a
                // string.
                if (p == null || p.Count != 3) throw Aneh();
                o[i] = p.Select(s => s as string).ToArray();
                if (o[i].Any(s => s == null)) throw Aneh();
            }
            return o;
        }

        public static int NilaiPrio(string p)
        {
            // A lower value means a higher priority, and any other text ranks as 2.
            switch (p) { case "Kritis": return 0; case "Mayor": return 1; default: return 2; }
        }

        /// <summary>
        /// Pilih <paramref name="maks"/> clash dengan prioritas tertinggi;
        /// pemilihan dilakukan di server.
        /// </summary>
        public static List<int> Pilih(IList<string> prio, IList<string> pasang, int maks)
        {
            if (prio.Count == 0 || maks <= 0) return new List<int>();
            var prm = new Dictionary<string, object>();
            prm["prio"] = prio; prm["pasang"] = pasang; prm["maks"] = maks;
            var raw = Akun.Hitung("clash-detail", prm, 60000) as List<object>;
            if (raw == null) throw Aneh();

            List<int> o = new List<int>();
            foreach (object o_ in raw)
            {
                int i;
                try { i = Convert.ToInt32(o_, CultureInfo.InvariantCulture); }
                catch (InvalidCastException) { throw Aneh(); }
                catch (FormatException) { throw Aneh(); }
                // An out-of-range index fails the whole call rather than being dropped.
                if (i < 0 || i >= prio.Count) throw Aneh();
                o.Add(i);
            }
            return o;
        }

        private static HitungGagal Aneh()
        {
            return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }
    }
}
