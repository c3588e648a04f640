/*
 * Pure helpers with no Revit calls behind the Enlarge Plan feature: geometry on rings of [x, y]
 * points, nudging label rectangles apart, spreading section positions, picking tag categories and
 * tag types by name, building and recognising sheet names, stepping sheet numbers and parsing user
 * input. Every method is static and uses only its arguments and the constants, so nothing is
 * shared between calls. The integer parsers answer -1 for bad input instead of throwing. TagCats
 * and PilihTag are the name rules TagBank relies on when it searches a document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rennovel
{
    /// <summary>
    /// Logika murni dari fitur Enlarge Plan tanpa Revit API.
    /// </summary>
    internal static class EnlargeName
    {
        /// <summary>
        /// Mine recognises plan and RCP views by these as name endings, and sections by SUF_SEC
        /// anywhere after the first character.
        /// </summary>
        public const string SUF_PLAN = " - Enlarge";
        public const string SUF_RCP  = " - RCP Enlarge";
        public const string SUF_SEC  = " - Section ";
        /// <summary>
        /// Fixed start of every SheetTitle result; its 30 characters come out of the SHEET_NAME_MAX
        /// budget.
        /// </summary>
        public const string SHEET_NAME     = "ENLARGE PLAN, CEILING, SECTION";
        /// <summary>Nama lembar lama. Tetap diakui sebagai milik alat ini supaya lembar itu
        /// tidak dibuat sendiri, dan supaya output skrip lama tetap ketemu.</summary>
        public const string SHEET_NAME_LAMA = "Enlarge and Detail";
        /// <summary>
        /// Matched as a prefix in Mine, so longer names that start with the legend name also count.
        /// </summary>
        public const string KS_NAME        = "Keynote Legend - Enlarge";
        /// <summary>
        /// Largest offset from the view centre used by SectionFrac: with two or more boxes the
        /// rightmost lands at 0.5 + SEC_REACH, and with an odd count the leftmost lands at 0.5 -
        /// SEC_REACH.
        /// </summary>
        public const double SEC_REACH = 0.35;
        public const int SKALA_MIN = 1;
        /// <summary>
        /// ParseScale rejects denominators above this.
        /// </summary>
        public const int SKALA_MAX = 24000;
        public const int SHEET_NAME_MAX = 120;

        // ---------------------------------------------------------------- poligon

        /// <summary>Titik di dalam ruang, diuji dengan aturan genap-ganjil atas semua
        /// ring, jadi titik di dalam lubang dianggap di luar.</summary>
        public static bool DiDalam(double[][][] gelang, double x, double y)
        {
            // A null set of rings contains nothing.
            if (gelang == null) return false;
            bool di = false;
            // The in/out flag carries across rings, so a point inside an outer ring and also
            // inside a hole ring flips twice and ends outside.
            foreach (double[][] poly in gelang)
            {
                if (poly == null || poly.Length < 3) continue;
                // j starts at the last vertex so the first edge tested closes the ring from the
                // last point back to the first.
                int n = poly.Length, j = n - 1;
                for (int i = 0; i < n; j = i++)
                {
                    // Casts a ray to the right: an edge counts when one end is strictly above y
                    // and the other is not, and the crossing's x lies right of the point. The two
                    // y values differ in that case, so the division is never by zero. Example:
                    // square (0,0)-(2,2) and point (1,1) cross only the edge at x = 2, one flip,
                    // so inside.
                    if ((poly[i][1] > y) != (poly[j][1] > y)
                        && x < (poly[j][0] - poly[i][0]) * (y - poly[i][1])
                               / (poly[j][1] - poly[i][1]) + poly[i][0])
                    {
                        di = !di;
                    }
                }
            }
            return di;
        }

        /// <summary>Rata-rata titik sudut semua ring.</summary>
        public static double[] Pusat(double[][][] gelang)
        {
            // Plain vertex average, not the area centroid; a ring that repeats its first point at
            // the end weights that point twice.
            double sx = 0, sy = 0;
            int n = 0;
            if (gelang != null)
            {
                foreach (double[][] ring in gelang)
                {
                    if (ring == null) continue;
                    foreach (double[] t in ring) { sx += t[0]; sy += t[1]; n++; }
                }
            }
            // No vertices gives (0, 0).
            return n <= 0 ? new double[2] : new double[] { sx / n, sy / n };
        }

        // --------------------------------------------------------- tata penanda

        /// <summary>Menggeser kotak-kotak sampai tidak ada yang menumpuk. Kotak diurut
        /// menurut sisi atas lalu sisi kiri supaya hasilnya sama setiap dijalankan.
        /// Balik jumlah yang digeser tiap kotak.</summary>
        public static double[] Rapikan(double[][] rect, double gap)
        {
            // Each rect is read as [minX, maxX, top, bot]; the result has one entry per input box
            // in input order, all zero when there are fewer than two.
            double[] geser = new double[rect == null ? 0 : rect.Length];
            if (rect == null || rect.Length < 2) return geser;

            int[] urut = new int[rect.Length];
            for (int i = 0; i < urut.Length; i++) urut[i] = i;
            // The index is the final tie-breaker, so boxes with equal top and left keep their
            // input order.
            Array.Sort(urut, delegate (int a, int b)
            {
                int r = rect[a][2].CompareTo(rect[b][2]);
                if (r != 0) return r;
                r = rect[a][0].CompareTo(rect[b][0]);
                if (r != 0) return r;
                return a.CompareTo(b);
            });

            // Boxes already placed, at their shifted positions, so later boxes avoid where they
            // now sit.
            List<double[]> ada = new List<double[]>();
            for (int o = 0; o < urut.Length; o++)
            {
                double[] r = rect[urut[o]];
                double minX = r[0], maxX = r[1];
                double top = r[2], bot = r[3];

                bool lagi = true;
                // A push can move the box onto one already checked, so the scan repeats while
                // something moved, up to one more pass than there are placed boxes.
                for (int tries = 0; lagi && tries <= ada.Count; tries++)
                {
                    lagi = false;
                    for (int a = 0; a < ada.Count; a++)
                    {
                        double[] b = ada[a];
                        // Overlap needs shared horizontal extent and vertical intervals closer
                        // than gap; boxes that only touch in x do not count.
                        bool tindih = !(maxX <= b[0] || minX >= b[1] || bot + gap <= b[2]
                                        || top >= b[3] + gap);
                        if (!tindih) continue;

                        // Shifts only toward larger values, putting the top one gap past the other
                        // box's bottom. Example: placed [0,10,0,5], new [0,10,2,7], gap 1: push =
                        // 5 + 1 - 2 = 4, the box moves to top 6, bottom 11, and its shift is 4.
                        double dorong = b[3] + gap - top;
                        top += dorong;
                        bot += dorong;
                        geser[urut[o]] += dorong;
                        lagi = true;
                    }
                }
                ada.Add(new double[] { minX, maxX, top, bot });
            }
            return geser;
        }

        // ------------------------------------------------------- section silang

        /// <summary>Posisi pergeseran silang tiap kotak, sebagai pecahan lebar view: di
        /// tengah, lalu bolak-balik ke kedua sisi. Lebarnya dijaga supaya semua kotak
        /// muat di bagian tengah view.</summary>
        public static double[] SectionFrac(int n)
        {
            if (n <= 0) return new double[0];
            double[] frac = new double[n];
            frac[0] = 0.5;
            if (n == 1) return frac;
            // Integer division: n = 4 gives step 0.175 and fractions 0.5, 0.675, 0.325, 0.85; n =
            // 5 adds 0.15.
            double step = SEC_REACH / (n / 2);
            for (int j = 1; j < n; j++)
            {
                // k runs 1, 1, 2, 2, ...; odd j go right of centre, even j go left.
                int k = (j + 1) / 2;
                frac[j] = 0.5 + (j % 2 == 1 ? k : -k) * step;
            }
            return frac;
        }

        // ----------------------------------------------------- keynote/tag tipe

        /// <summary>Nama BuiltInCategory tag yang dicoba untuk kategori ini, misalnya
        /// OST_DuctCurves -> OST_DuctTags, OST_StructuralColumns -> OST_StructuralColumnTags.</summary>
        public static string[] TagCats(string ost)
        {
            if (string.IsNullOrEmpty(ost)) return new string[0];
            // Two candidates, tried in this order by TagBank: OST_DuctCurves gives OST_DuctTags,
            // then OST_DuctCurveTags.
            if (ost.EndsWith("Curves", StringComparison.Ordinal) && ost.Length > 6)
                return new string[] { ost.Substring(0, ost.Length - 6) + "Tags",
                                      ost.Substring(0, ost.Length - 1) + "Tags" };
            // The form without the trailing s or S comes first: OST_Doors gives OST_DoorTags, then
            // OST_DoorsTags.
            if (ost.Length > 1 && (ost[ost.Length - 1] == 's' || ost[ost.Length - 1] == 'S'))
                return new string[] { ost.Substring(0, ost.Length - 1) + "Tags", ost + "Tags" };
            return new string[] { ost + "Tags" };
        }

        /// <summary>Di antara beberapa tipe tag, yang paling layak dipakai untuk kategori
        /// itu: nama terpendek yang memuat nama kategorinya. Dicocokkan terhadap
        /// singularnya, hanya huruf, supaya "Ducts" juga kena "Duct Tag". Balik indeks,
        /// atau -1 kalau tidak ada yang cocok.</summary>
        public static int PilihTag(string kategori, string[] nama)
        {
            if (nama == null) return -1;
            string s = Huruf(kategori);
            // One trailing s is dropped so a plural category still matches a singular type name.
            if (s.Length > 1 && s[s.Length - 1] == 's') s = s.Substring(0, s.Length - 1);
            // A category with no letters matches nothing.
            if (s.Length == 0) return -1;
            int ix = -1;
            int len = int.MaxValue;
            for (int k = 0; k < nama.Length; k++)
            {
                string h = Huruf(nama[k]);
                if (h.IndexOf(s, StringComparison.Ordinal) < 0) continue;
                // Strict comparison keeps the earliest name on equal lengths. Example: 'Ducts'
                // becomes 'duct'; between 'Duct Tag : Standard' (ducttagstandard) and 'Duct Tag'
                // (ducttag) the second wins.
                if (h.Length < len) { len = h.Length; ix = k; }
            }
            return ix;
        }

        private static string Huruf(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Letters are copied lowercased into a buffer as long as the input; only the filled
            // part becomes the result.
            char[] sk = new char[s.Length];
            int n = 0;
            foreach (char c in s)
                if (char.IsLetter(c)) sk[n++] = char.ToLowerInvariant(c);
            return new string(sk, 0, n);
        }

        // -------------------------------------------------- nama lembar

        /// <summary>Nama lembar: nama tetap, lalu nama ruang sebanyak yang muat (sisanya
        /// disingkat "dll."), lalu nama level.</summary>
        public static string SheetTitle(IEnumerable<string> rooms, IEnumerable<string> levels)
        {
            List<string> ruang = Unik(rooms);
            List<string> lantai = Unik(levels);
            // Levels go at the end, joined with commas.
            string suf = lantai.Count == 0 ? "" : " - " + string.Join(", ", lantai.ToArray());
            if (ruang.Count == 0) return SHEET_NAME + suf;

            // The 3 reserves the ' - ' before the rooms. Example: one level L1 makes the suffix '
            // - L1', leaving 120 - 30 - 3 - 5 = 82 characters for room names.
            int budget = SHEET_NAME_MAX - SHEET_NAME.Length - 3 - suf.Length;
            string jelas = "";
            int muat = 0;
            for (int i = 0; i < ruang.Count; i++)
            {
                string trial = jelas.Length == 0 ? ruang[i] : jelas + ", " + ruang[i];
                // The first room is always kept, even when it alone is longer than the budget.
                if (muat > 0 && trial.Length > budget) break;
                jelas = trial;
                muat++;
            }
            if (muat < ruang.Count) jelas += " dll.";
            return SHEET_NAME + " - " + jelas + suf;
        }

        /// <summary>Ini lembar enlarge (atau induk keynote-nya)? Diulang untuk nama yang
        /// diberi akhiran (2), supaya dianggap milik alat.</summary>
        public static bool Mine(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // Current and old fixed sheet names, their ' - ' variants, the keynote legend name,
            // and view names carrying one of the suffixes.
            if (n == SHEET_NAME || n == SHEET_NAME_LAMA
                || n.StartsWith("Enlarge and Detail - ", StringComparison.Ordinal)
                || n.StartsWith(SHEET_NAME + " - ", StringComparison.Ordinal)
                || n.StartsWith(KS_NAME, StringComparison.Ordinal)
                || n.EndsWith(SUF_PLAN, StringComparison.Ordinal)
                || n.EndsWith(SUF_RCP, StringComparison.Ordinal)
                || n.IndexOf(SUF_SEC, StringComparison.Ordinal) > 0)
                return true;
            // A name ending in a bracketed part such as ' (2)' is retested without it; each
            // recursive call strips one bracket, and what is inside it is not checked.
            if (n.EndsWith(")", StringComparison.Ordinal))
            {
                int open = n.LastIndexOf(" (", StringComparison.Ordinal);
                if (open > 0) return Mine(n.Substring(0, open));
            }
            return false;
        }

        // -------------------------------------------------------- nomor lembar

        public static string ParseSheetNo(string s)
        {
            // Three outcomes: empty for blank input, the trimmed text when it holds at least one
            // digit, and null when it holds none.
            string t = (s ?? "").Trim();
            if (t.Length == 0) return "";
            foreach (char c in t)
                if (char.IsDigit(c)) return t;
            return null;
        }

        /// <summary>
        /// Adds one to the last run of digits and keeps the text around it and its zero padding:
        /// 'A-009' gives 'A-010', 'A-99' gives 'A-100', 'X2b' gives 'X3b'. No digit, null or empty
        /// gives null.
        /// </summary>
        public static string NextNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int end = s.Length - 1;
            while (end >= 0 && !char.IsDigit(s[end])) end--;
            if (end < 0) return null;
            int start = end;
            while (start > 0 && char.IsDigit(s[start - 1])) start--;
            string num = s.Substring(start, end - start + 1);
            long v;
            // Capping the run at 15 digits keeps v + 1 inside long.
            if (num.Length > 15 || !long.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return null;
            string nn = (v + 1).ToString(CultureInfo.InvariantCulture);
            // Padding only restores leading zeros; a longer result is kept as is.
            if (nn.Length < num.Length) nn = nn.PadLeft(num.Length, '0');
            return s.Substring(0, start) + nn + s.Substring(end + 1);
        }

        // -------------------------------------------------------- angka

        /// <summary>Skala cetak: "1:nnn" atau angka saja. Spasi, titik, dan koma dibuang
        /// sebagai pemisah ribuan.</summary>
        public static int ParseScale(string s)
        {
            try
            {
                // Separators are removed first, so '1 : 1.000' and '1:1,000' both become '1:1000'.
                string t = (s ?? "").Replace(" ", "").Replace(".", "").Replace(",", "");
                if (t.Length == 0) return -1;
                int k = t.IndexOf(':');
                string depan;
                if (k >= 0)
                {
                    depan = t.Substring(0, k);
                    // Before the colon only nothing or 1 is accepted: ':100' passes, '2:100' gives
                    // -1.
                    if (depan.Length > 0 && depan != "1") return -1;
                    t = t.Substring(k + 1);
                }
                int n;
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return -1;
                return (n < 1 || n > SKALA_MAX) ? -1 : n;
            }
            catch { return -1; }
        }

        /// <summary>Jumlah kelompok tambahan. 0 berarti tidak ada.</summary>
        public static int ParseCount(string s)
        {
            int n;
            if (!int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return -1;
            // Zero is valid here; only unparsable text or values outside 0 to 20 give -1.
            return (n < 0 || n > 20) ? -1 : n;
        }

        /// <summary>
        /// Accepts 1 to 6; anything else or unparsable text gives -1.
        /// </summary>
        public static int ParseGrid(string s)
        {
            int n;
            if (!int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return -1;
            return (n < 1 || n > 6) ? -1 : n;
        }

        // ---------------------------------------------------------------- pribadi

        /// <summary>Dipangkas, tanpa duplikat dan tanpa yang kosong.</summary>
        private static List<string> Unik(IEnumerable<string> src)
        {
            List<string> hasil = new List<string>();
            if (src == null) return hasil;
            foreach (string r0 in src)
            {
                // Null items count as empty; duplicates are compared exactly after trimming, and
                // the first-seen order is kept.
                string r = (r0 ?? "").Trim();
                if (r.Length > 0 && !hasil.Contains(r)) hasil.Add(r);
            }
            return hasil;
        }
    }
}
