/*
 * Converts between JSON text and plain .NET objects. Parse moves one cursor index, passed by
 * reference, through Value, Str, Word and Ws, and builds Dictionary<string, object> for objects,
 * List<object> for arrays, string, bool, double for every number, and null. Write goes the other
 * way through W and Quote, recursing into dictionaries and other enumerables. Get reads one key
 * from a parsed object. Malformed input raises FormatException with the cursor position in its
 * message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RevitMcpJaltelin
{
    static class Json
    {
        /// <summary>
        /// Returns null when o is not a dictionary, when the key is missing, or when the stored
        /// value is JSON null, so callers cannot tell these cases apart.
        /// </summary>
        public static object Get(object o, string key)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// The text must hold exactly one value. Surrounding whitespace is allowed, but anything
        /// after the value throws. For example, "12abc" reads 12 and then fails on the leftover
        /// "abc".
        /// </summary>
        public static object Parse(string s)
        {
            int i = 0;
            object v = Value(s, ref i);
            Ws(s, ref i);
            if (i != s.Length) throw Bad(i, "ada sisa teks");
            return v;
        }

        static FormatException Bad(int i, string what)
        {
            return new FormatException("JSON tidak sah di posisi " + i + " (" + what + ")");
        }

        /// <summary>
        /// Skips only the four JSON whitespace characters. Other Unicode spaces are left where they
        /// are and then fail as unknown values.
        /// </summary>
        static void Ws(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        /// <summary>
        /// Reads one value starting at i and leaves i just past it. The first non-space character
        /// decides the branch, and anything that is not a brace, a bracket, a quote or a literal
        /// word is scanned as a number.
        /// </summary>
        static object Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw Bad(i, "teks berakhir mendadak");
            char c = s[i];
            if (c == '{')
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++;
                Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw Bad(i, "kurang ':'");
                    i++;
                    // When a key repeats, the later value overwrites the earlier one.
                    d[k] = Value(s, ref i);
                    Ws(s, ref i);
                    // After a comma the loop expects another key, so a trailing comma such as
                    // {"a":1,} fails in Str at the closing brace.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == '}') { i++; return d; }
                throw Bad(i, "kurang ',' atau '}'");
            }
            if (c == '[')
            {
                List<object> l = new List<object>();
                i++;
                Ws(s, ref i);
                // An empty array returns early. Otherwise a trailing comma such as [1,] reaches
                // Value with ']' and fails as an unknown value.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == ']') { i++; return l; }
                throw Bad(i, "kurang ',' atau ']'");
            }
            if (c == '"') return Str(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            // Collects a run of characters that can appear in a number and lets double.TryParse
            // judge the run. For example, "-1.5e3" becomes -1500.0, and an empty run (i == j) is
            // rejected.
            int j = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            double x;
            if (i == j || !double.TryParse(s.Substring(j, i - j), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                throw Bad(j, "nilai tidak dikenal");
            return x;
        }

        /// <summary>
        /// Advances i only when the whole word matches ordinally at i. Otherwise i stays put for
        /// the next check.
        /// </summary>
        static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        /// <summary>
        /// Requires i to sit on an opening quote and returns with i just past the closing quote. An
        /// escape the switch does not list, such as \" or \/, appends the escaped character itself.
        /// </summary>
        static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw Bad(i, "kurang tanda kutip");
            i++;
            StringBuilder b = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw Bad(i, "\\u terpotong");
                        b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: b.Append(e); break;
                }
            }
            // Reached when the text ends before a closing quote, including when it ends right
            // after a backslash.
            throw Bad(i, "string tidak ditutup");
        }

        public static string Write(object v)
        {
            StringBuilder sb = new StringBuilder();
            W(sb, v);
            return sb.ToString();
        }

        static void W(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            string str = v as string;
            // Strings are handled before the IEnumerable branch because a string is itself
            // enumerable and would otherwise be written as an array of characters.
            if (str != null) { Quote(sb, str); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // JSON has no NaN or Infinity, so these values are written as null.
                if (double.IsNaN(d) || double.IsInfinity(d)) { sb.Append("null"); return; }
                // The "R" round-trip format with invariant culture always uses a dot for decimals
                // and drops a zero fraction, so a parsed request id of 7.0 is written back as 7.
                sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (v is int || v is long || v is short || v is byte || v is uint || v is ulong || v is decimal)
            { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            // Dictionaries are tested before the general IEnumerable case because they also
            // enumerate, as DictionaryEntry items, and would otherwise become arrays. Keys are
            // turned into strings.
            IDictionary d2 = v as IDictionary;
            if (d2 != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry de in d2)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, Convert.ToString(de.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    W(sb, de.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable l = v as IEnumerable;
            if (l != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in l)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    W(sb, o);
                }
                sb.Append(']');
                return;
            }
            // Any other object is written as a quoted string from its invariant ToString.
            Quote(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
