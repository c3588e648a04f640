/*
 * Converts between in-memory rows and .xlsx files by handing the work to Akun.Hitung instead of
 * building the package locally. WriteStyled folds each cell's formatting into a shared style table
 * and sends rows of style index plus typed value pairs under "xlsx-buat", then writes the base64
 * bytes it gets back. Read sends the file's bytes as base64 under "xlsx-baca" and rebuilds rows
 * from typed pairs. A response of the wrong shape surfaces as HitungGagal through Aneh, while
 * ColLetter, ColIndex and Txt are standalone helpers for column names and cell text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace Rennovel
{
    static class Xlsx
    {
        /// <summary>
        /// Formatting for one cell; cells whose Key strings match share a single style entry when
        /// written.
        /// </summary>
        public class Cell
        {
            public object V; public string Font = "Calibri"; public double Size = 11;
            public bool Bold, Italic; public string Align; public string Bg; public string Fg;
            public bool Border = true, Locked;
            public Cell(object v) { V = v; }
            public Cell Clone(object v) { return new Cell(v) { Font = Font, Size = Size, Bold = Bold, Italic = Italic,
                Align = Align, Bg = Bg, Fg = Fg, Border = Border, Locked = Locked }; }
            /// <summary>
            /// V is left out, so only formatting decides the style. Size is cut to two decimals, so
            /// 11 and 11.001 produce the same key, and the first one seen is stored.
            /// </summary>
            public string Key() { return Font + "|" + Size.ToString("0.##", CultureInfo.InvariantCulture) + "|" +
                (Bold ? "B" : "") + (Italic ? "I" : "") + "|" + (Align ?? "") + "|" + (Bg ?? "") + "|" +
                (Fg ?? "") + "|" + (Border ? "1" : "0") + "|" + (Locked ? "L" : ""); }
        }
        public class Sheet { public string Name; public List<object[]> Rows; }

        public static string ColLetter(int i)
        {
            string s = "";
            int x = i;
            // Bijective base 26 counted from 1: 28 gives r = 1 ("B"), then x = 1 gives "A", so
            // "AB"; 0 or below falls back to "A".
            while (x > 0) { int r = (x - 1) % 26; x = (x - 1) / 26; s = (char)('A' + r) + s; }
            return s.Length > 0 ? s : "A";
        }

        public static int ColIndex(string letters)
        {
            int n = 0;
            string s = letters ?? "";
            // Non-letters are skipped, so "AB12" yields 1 × 26 + 2 = 28, the inverse of ColLetter.
            for (int i = 0; i < s.Length; i++) { char c = s[i]; if (!char.IsLetter(c)) continue; n = n * 26 + (char.ToUpperInvariant(c) - 64); }
            return n;
        }

        public static string Txt(object v)
        {
            if (v == null) return "";
            if (v is string) return (string)v;
            if (v is double)
            {
                double d = (double)v;
                if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
                // Whole doubles print without a decimal part, e.g. 3.0 as "3"; NaN and infinities
                // become "0", and other values use round-trip format.
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
                return d.ToString("R", CultureInfo.InvariantCulture);
            }
            if (v is bool) return (bool)v ? "1" : "0";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static void WriteStyled(string path, string sheet, List<Cell[]> rows, List<string> merges,
            List<double> widths, int freezeRow, int filterRow, bool protect)
        {
            var styles = new List<object>();
            var sk = new Dictionary<string, int>();
            var jd = new List<object>(rows.Count);
            foreach (Cell[] rr in rows)
            {
                var cells = new List<object>(rr.Length);
                foreach (Cell c in rr)
                {
                    // Null cells are passed on as null rather than dropped, so the row keeps its
                    // length.
                    if (c == null) { cells.Add(null); continue; }
                    string k = c.Key();
                    int idx;
                    if (!sk.TryGetValue(k, out idx))
                    {
                        idx = styles.Count; sk[k] = idx;
                        styles.Add(new Dictionary<string, object>
                        {
                            { "font", c.Font }, { "size", c.Size }, { "bold", c.Bold }, { "italic", c.Italic },
                            { "align", c.Align }, { "bg", c.Bg }, { "fg", c.Fg },
                            { "border", c.Border }, { "locked", c.Locked }
                        });
                    }
                    // Each cell is sent as a style index followed by a typed value pair.
                    cells.Add(new object[] { idx, Nilai(c.V) });
                }
                jd.Add(cells);
            }
            string b64 = Akun.Hitung("xlsx-buat", new Dictionary<string, object>
            {
                { "sheet", sheet }, { "gaya", styles }, { "baris", jd },
                { "merges", merges ?? new List<string>() }, { "widths", widths },
                { "freeze", freezeRow }, { "filter", filterRow }, { "protect", protect },
                { "judulKunci", Lang.T("Kolom terkunci") },
                { "pesanKunci", Lang.T("Kolom merah tidak dibaca saat impor, jadi isinya tidak boleh diketik. Ubah nilainya di Revit.") }
            }, 60000) as string;
            // The response must be a base64 string; otherwise HitungGagal is thrown before the
            // target file is touched.
            if (b64 == null) throw Aneh();
            byte[] data;
            try { data = Convert.FromBase64String(b64); } catch (FormatException) { throw Aneh(); }
            File.WriteAllBytes(path, data);
        }

        public static Sheet Read(string path, string wantSheet)
        {
            byte[] bytes;
            // The share mode does not deny other processes reading or writing the file while it is
            // copied into memory.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MemoryStream ms = new MemoryStream()) { fs.CopyTo(ms); bytes = ms.ToArray(); }
            object r = Akun.Hitung("xlsx-baca", new Dictionary<string, object>
            {
                { "data", Convert.ToBase64String(bytes) }, { "sheet", wantSheet }
            }, 60000);
            try
            {
                var sh = new Sheet();
                sh.Name = (string)Rennovel.Konektor.Json.Get(r, "nama");
                sh.Rows = new List<object[]>();
                foreach (object br in (List<object>)Rennovel.Konektor.Json.Get(r, "baris"))
                    sh.Rows.Add(((List<object>)br).ConvertAll(DariNilai).ToArray());
                // A missing sheet name counts as a malformed reply.
                if (sh.Name == null) throw Aneh();
                return sh;
            }
            catch (InvalidCastException) { throw Aneh(); }
            catch (NullReferenceException) { throw Aneh(); }
            catch (FormatException) { throw Aneh(); }
            catch (OverflowException) { throw Aneh(); }
        }

        // Nilai dikirim sebagai pasangan jenis + teks: s (teks), b (Ya/Tidak), d (desimal), l (bulat).
        static object[] Nilai(object v)
        {
            if (v == null) return null;
            if (v is string) return new object[] { "s", (string)v };
            if (v is bool) return new object[] { "b", (bool)v ? "1" : "0" };
            // Doubles use round-trip format, so DariNilai parses back exactly the same value; a
            // float is widened to double first.
            if (v is double || v is float) return new object[] { "d", Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture) };
            if (v is int || v is long || v is short) return new object[] { "l", Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture) };
            return new object[] { "s", Convert.ToString(v, CultureInfo.InvariantCulture) };
        }

        static object DariNilai(object o)
        {
            if (o == null) return null;
            var p = (List<object>)o;
            string k = (string)p[0], s = (string)p[1];
            if (k == "s") return s;
            if (k == "b") return s == "1";
            if (k == "l") return long.Parse(s, CultureInfo.InvariantCulture);
            if (k == "d") return double.Parse(s, CultureInfo.InvariantCulture);
            // An unknown kind tag is treated as a malformed reply; parse failures propagate as
            // FormatException or OverflowException to Read.
            throw Aneh();
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so call sites write throw Aneh().
        /// </summary>
        static HitungGagal Aneh() { return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi.")); }
    }
}
