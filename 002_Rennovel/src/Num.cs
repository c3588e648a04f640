/*
 * Turns cell values or typed text into numbers for the rest of the add-in. Native bool, int, long
 * and double values convert directly. Anything else is rendered with Xlsx.Txt and parsed in
 * invariant culture, then in the current culture, and then by a separator rule in ToNum that
 * decides whether dots and commas are decimal or thousands marks. ToLong and ToInt build on ToNum
 * and round fractional results.
 */
using System;
using System.Globalization;

namespace Rennovel
{
    /// <summary>Pengubah nilai sel atau teks menjadi angka, menerima pemisah desimal titik maupun koma.</summary>
    static class Num
    {
        public static int? ToInt(object v)
        {
            long? l = ToLong(v);
            return l == null ? (int?)null : (int)l.Value;
        }

        public static long? ToLong(object v)
        {
            if (v == null) return null;
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is long) return (long)v;
            if (v is int) return (int)v;
            // Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5 becomes 4.
            if (v is double) { double x = (double)v; return (long)Math.Round(x); }
            string s = Xlsx.Txt(v).Trim().Replace(" ", "");
            if (s.Length == 0) return null;
            long hasil;
            // Whole numbers are parsed here; text with a fraction or a comma falls through to
            // ToNum and is rounded, so "1,6" gives 2.
            if (long.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out hasil)) return hasil;
            double angka = ToNum(s) ?? 0;
            if (ToNum(s) == null) return null;
            return (long)Math.Round(angka);
        }

        public static double? ToNum(object v)
        {
            if (v == null) return null;
            if (v is bool) return (bool)v ? 1d : 0d;
            if (v is double) return (double)v;
            if (v is long) return (long)v;
            if (v is int) return (int)v;
            string s = Xlsx.Txt(v).Trim();
            if (s.Length == 0) return null;
            double hasil;
            if (double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out hasil)) return hasil;
            // Invariant culture is tried first; neither attempt accepts thousands separators, so
            // "1,5" reaches the comma handling below.
            if (double.TryParse(s, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out hasil)) return hasil;
            string t = s.Replace("\u00A0", "").Replace(" ", "");
            // Example: in "1.234,5" the last comma comes after the last dot, so the dots are
            // dropped and the comma becomes a point, giving 1234.5; "1,234.5" only loses its
            // comma.
            if (t.Contains(".") && t.Contains(","))
            {
                // Pemisah yang terakhir muncul dianggap pemisah desimal.
                if (t.LastIndexOf(',') > t.LastIndexOf('.')) t = t.Replace(".", "").Replace(",", ".");
                else t = t.Replace(",", "");
            }
            else if (t.Contains(","))
            {
                int n = t.Length - t.Replace(",", "").Length;
                // A lone comma is always read as decimal, so "1,234" becomes 1.234, while
                // "1,234,567" loses both commas and becomes 1234567.
                t = n == 1 ? t.Replace(",", ".") : t.Replace(",", "");
            }
            else if (t.Length - t.Replace(".", "").Length > 1) t = t.Replace(".", "");    // 1.114.244 = ribuan
            if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out hasil)) return hasil;
            return null;
        }
    }
}
