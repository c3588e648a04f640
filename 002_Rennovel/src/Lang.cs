/*
 * Translates Indonesian display text into the selected language. T looks a sentence up in _en,
 * which maps Indonesian to English, and Ala then maps that English to the target language through
 * a per-language dictionary built from two embedded resource files aligned line by line. Sentences
 * with numbered holes are compiled once into regexes, so CocokPola can translate filled-in
 * sentences and translate each captured piece in turn. Outputs of at least 20 characters are
 * remembered, so Rakitan can recognise text assembled from earlier translations and keep it from
 * being reported as untranslated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Rennovel
{
    /// <summary>
    /// Bahasa tampilan Rennovel. Teks dalam kode ini bahasa Indonesia. Sebelum
    /// ditampilkan — tulisan tindakan riwayat, baris log, pesan kotak, judul dan isi
    /// jendela — teks lewat T/F dulu. Kalimat yang tak ada di kamus → Indonesia → log.
    /// </summary>
    internal static partial class Lang
    {
        private static Dictionary<string, string> _en;
        private static List<Pola> _pola;
        private static volatile bool _siap;

        public static int B { get { Theme.Load(); return Theme.Bahasa; } }

        public static string T(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            Build();
            int b = B;
            string hasil;
            // Language 0 returns the original text unchanged, but the lookup still runs so that
            // Keluar records a known sentence. Language 1 gets the English value as is, because
            // Ala returns it unchanged for b <= 1.
            if (_en.TryGetValue(s, out hasil)) return Keluar(b == 0 ? s : Ala(hasil, b));
            // For language 0, patterns are matched as English (1) only to decide whether the
            // sentence is known; the Indonesian input is still what gets returned.
            if (CocokPola(s, b == 0 ? 1 : b, out hasil)) return Keluar(b == 0 ? s : hasil);
            // teks yang memuat hasil terjemahan sebelumnya dilewatkan
            if (Rakitan(s)) return s;
            // Text reaching here is not a dictionary entry, does not match a pattern and does not
            // contain a recent output.
            Bug.Terjemahan(s);          // yang muncul masih Indonesia
            return s;
        }

        // kalimat susun (terjemahannya beda urutan kata)
        public static string F(string s, params object[] a)
        {
            // The format string is translated first, so placeholders sit where the target language
            // puts them. If formatting throws, for example when the translation has more
            // placeholders than arguments, the translated template is returned without the values.
            try { return Keluar(string.Format(T(s), a)); } catch { return T(s); }
        }

        public static int DariKode(string v)
        {
            v = (v ?? "").Trim().ToLowerInvariant();
            // English aliases are checked first and map to 1 whatever position they hold in Kode;
            // an unknown or null code falls back to 0.
            if (v == "inggris" || v == "english" || v == "en") return 1;
            for (int i = 0; i < Kode.Length; i++)
                if (v == Kode[i].ToLowerInvariant() || v == ISO[i]) return i;
            return 0;
        }

        // apakah bahasa yang dipilih memakai koma sebagai pemisah desimal
        public static bool KomaDesimal(int b)
        {
            // An out-of-range index is clamped to the first or last entry of Budaya, so -3 becomes
            // 0.
            return System.Globalization.CultureInfo.GetCultureInfo(
                Budaya[Math.Max(0, Math.Min(Budaya.Length - 1, b))])
                .NumberFormat.NumberDecimalSeparator == ",";
        }

        private static string[] Muat(string iso)
        {
            try
            {
                // The resource name is built from the ISO code; a missing resource or any read
                // error yields an empty array, which leaves the dictionary built from it empty.
                using (var dr = typeof(Lang).Assembly.GetManifestResourceStream(
                    "Rennovel.lang." + iso + ".txt"))
                {
                    if (dr == null) return new string[0];
                    using (var sr = new StreamReader(dr, Encoding.UTF8))
                        return sr.ReadToEnd().Replace("\r", "").Split('\n');
                }
            }
            catch { return new string[0]; }
        }

        // "\n" dalam kamus = baris baru (kalimat tak bisa memuat baris nyata)
        public static string Buka(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end is kept literally.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char d = s[++i];
                switch (d)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    // Any other escaped character is kept without its backslash, so a doubled
                    // backslash becomes one.
                    default: sb.Append(d); break;
                }
            }
            return sb.ToString();
        }

        private static Dictionary<string, string> Kamus(int b)
        {
            // Line i of en.txt pairs with line i of the language's file, so the two files must
            // stay aligned. Pairs where either line is empty are skipped, and later duplicate keys
            // overwrite earlier ones. The result is cached in _kamus per language.
            var m = _kamus[b];
            if (m != null) return m;
            m = new Dictionary<string, string>(StringComparer.Ordinal);
            var en = Muat("en");
            var id = Muat(ISO[b]);
            for (int i = 0; i < en.Length && i < id.Length; i++)
                if (en[i].Length > 0 && id[i].Length > 0) m[Buka(en[i])] = Buka(id[i]);
            _kamus[b] = m;
            return m;
        }

        // teks Inggris → bahasa b lewat kamus; tak ada di kamus → tetap Inggris
        private static string Ala(string en, int b)
        {
            // Languages 0 and 1 get the English text back unchanged.
            if (b <= 1 || en == null) return en;
            string id;
            return Kamus(b).TryGetValue(en, out id) ? id : en;
        }

        // terjemahan ke bahasa b tertentu, tak tergantung bahasa yang dipilih
        public static string Ke(string s, int b)
        {
            // Unlike T, results here are not passed to Keluar, and language 0 or empty input
            // returns s directly.
            if (b <= 0 || string.IsNullOrEmpty(s)) return s;
            Build();
            string hasil;
            if (_en.TryGetValue(s, out hasil)) return Ala(hasil, b);
            if (CocokPola(s, b, out hasil)) return hasil;
            if (!Rakitan(s)) Bug.Terjemahan(s);
            return s;
        }

        private static string Keluar(string o)
        {
            // Only outputs of 20 or more characters are remembered, so short common words do not
            // make every text look assembled. Once the list passes 400 entries, the oldest 200 are
            // dropped.
            if (o != null && o.Length >= 20)
                lock (_keluar) { _keluar.Add(o); if (_keluar.Count > 400) _keluar.RemoveRange(0, 200); }
            return o;
        }

        public static bool Rakitan(string s)
        {
            // True when s contains any remembered output as a substring, for example a log line
            // that embeds an already translated sentence.
            if (string.IsNullOrEmpty(s)) return false;
            lock (_keluar)
                foreach (var k in _keluar)
                    if (s.IndexOf(k, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static void Add(string id, string en)
        {
            // The first translation added for a key wins; later duplicates are ignored.
            if (!_en.ContainsKey(id)) _en[id] = en;
        }

        // kamus dan pola dibangun satu kali saja
        private static void Build()
        {
            if (_siap) return;
            lock (_kunci)
            {
                // _siap is volatile and is checked again inside the lock, so Isi and SusunPola run
                // only once even when several threads call in together.
                if (_siap) return;
                Isi();
                SusunPola();
                _siap = true;
            }
        }

        // Satu kali: setiap kalimat bertanda-variabel disusun jadi regex 'Rx' yang
        // menangkap isi tiap lubang; 'En' berisi terjemahannya dengan '{0}','{1}',….
        // 'Tanda' (potongan terpanjang yang tak mengandung lubang) disimpan supaya
        // kalimat yang tak memuatnya bisa dilewati sejak awal.
        private static void SusunPola()
        {
            _pola = new List<Pola>();
            foreach (var kv in _en)
            {
                string k = kv.Key;
                if (k.IndexOf('{') < 0) continue;
                var m = RX_LUBANG.Matches(k);
                if (m.Count == 0) continue;
                string tanpaLubang = RX_LUBANG.Replace(k, NOL);
                int huruf = 0;
                foreach (var ch in tanpaLubang) if (char.IsLetter(ch)) huruf++;
                // Once the holes are removed, at least six letters must remain, so templates made
                // mostly of holes and punctuation do not become patterns that match almost
                // anything.
                if (huruf < 6) continue;        // terlalu umum
                var rx = new StringBuilder("^");
                var lb = new List<int>();
                int a = 0;
                foreach (Match x in m)
                {
                    // Each hole becomes a lazy capture group, and Lubang records which argument
                    // number each group fills, so '{1} ... {0}' stores [1, 0].
                    rx.Append(Regex.Escape(k.Substring(a, x.Index - a))).Append("(.*?)");
                    lb.Add(int.Parse(x.Groups[1].Value));
                    a = x.Index + x.Length;
                }
                rx.Append(Regex.Escape(k.Substring(a))).Append("$");
                string tanda = "";
                // The longest piece left after splitting on '\0' becomes Tanda, which CocokPola
                // uses as a cheap substring test before running the regex.
                foreach (var c in tanpaLubang.Split('\0')) if (c.Length > tanda.Length) tanda = c;
                _pola.Add(new Pola { Rx = new Regex(rx.ToString(),
                    RegexOptions.Singleline | RegexOptions.CultureInvariant),
                    Lubang = lb.ToArray(), En = kv.Value, Tanda = tanda });
            }
        }

        private static bool CocokPola(string s, int b, out string en)
        {
            en = null;
            // Empty input and texts over 4000 characters are never matched.
            if (string.IsNullOrEmpty(s) || s.Length > 4000) return false;
            // The cache key combines language and text. Misses are cached as null, so a sentence
            // that fails is not rescanned; the cache is wiped once it holds more than 5000
            // entries.
            string kunci = b + NOL + s;
            lock (_polaSimpan)
                if (_polaSimpan.TryGetValue(kunci, out en)) return en != null;
            foreach (var p in _pola)
            {
                if (p.Tanda.Length > 0 && s.IndexOf(p.Tanda, StringComparison.Ordinal) < 0)
                    continue;
                var m = p.Rx.Match(s);
                if (!m.Success) continue;
                // Arguments are stored by hole number in a fixed 64-slot array; a hole numbered 64
                // or more stays as its placeholder text in the output.
                string[] isi = new string[64];
                for (int k = 0; k < p.Lubang.Length && k + 1 < m.Groups.Count; k++)
                {
                    string v = m.Groups[k + 1].Value;
                    string hsl;
                    // Each captured piece is translated in turn: through the dictionary and Ala,
                    // or, for a piece of 8+ characters containing a space, by a recursive pattern
                    // match. Otherwise it is inserted as captured.
                    if (_en.TryGetValue(v, out hsl)) v = Ala(hsl, b);
                    else if (v.Length >= 8 && v.IndexOf(' ') >= 0 && CocokPola(v, b, out hsl)) v = hsl;
                    if (p.Lubang[k] < isi.Length) isi[p.Lubang[k]] = v;
                }
                en = RX_LUBANG.Replace(Ala(p.En, b), x => {
                    int i = int.Parse(x.Groups[1].Value);
                    return i < isi.Length && isi[i] != null ? isi[i] : x.Value; });
                // Patterns are tried in _pola order, and the first match wins.
                break;
            }
            lock (_polaSimpan) { if (_polaSimpan.Count > 5000) _polaSimpan.Clear(); _polaSimpan[kunci] = en; }
            return en != null;
        }

        // terjemahan teks bebas (riwayat, pesan) dengan kamus dan pola yang sama
        public static string Coba(string s)
        {
            int b = B;
            if (string.IsNullOrEmpty(s) || b == 0) return s;
            Build();
            string hasil;
            if (_en.TryGetValue(s, out hasil)) return Ala(hasil, b);
            // Text shorter than 8 characters or without a space is treated as a code and left
            // alone unless it is an exact dictionary entry.
            if (s.Length < 8 || s.IndexOf(' ') < 0) return s;   // kode singkat, jangan disentuh
            if (!CocokPola(s, b, out hasil)) return s;
            return hasil;
        }

        // satu baris log / saluran; bila bahasanya Indonesia, dilewatkan apa adanya
        public static string Baris(string s)
        {
            if (string.IsNullOrEmpty(s) || B == 0) return s;
            Build();
            int awal = 0;
            while (awal < s.Length && s[awal] == ' ') awal++;
            string lekuk = s.Substring(0, awal);
            string isi = s.Substring(awal);
            // penanda huruf besar di depan ("[EROR]") diterjemah terpisah,
            // lalu kalimat utamanya diterjemah dan ditempel kembali
            string penanda = "";
            if (isi.StartsWith("["))
            {
                int t = isi.IndexOf(']');
                // The bracketed tag must close within the first 16 characters and hold at least
                // one character, all upper case, as in '[EROR]'.
                if (t > 1 && t < 16)
                {
                    string pn = isi.Substring(0, t + 1);
                    bool huf = true;
                    for (int k = 1; k < t; k++) { if (!char.IsUpper(pn[k])) { huf = false; break; } }
                    if (huf)
                    {
                        string hsl;
                        // The tag is looked up whole, brackets included, and an unknown tag stays
                        // as written. A single space replaces whatever spaces followed it.
                        penanda = (_en.TryGetValue(pn, out hsl) ? Ala(hsl, B) : pn) + " ";
                        isi = isi.Substring(t + 1).TrimStart(' ');
                    }
                }
            }
            return lekuk + penanda + Coba(isi);
        }
    }
}
