/*
 * Remembers the last settings of each feature for each Revit document as small text files, one per
 * feature and document, in a folder under AppData, or in FolderPaksa when it is set. Kunci turns a
 * document into a key, and Berkas turns the feature name and that key into a file path. Tulis
 * first reads the existing entries through Baca, merges in the new ones and rewrites the whole
 * file. Each line holds a key, a tab and a value escaped by Tutup and restored by Buka. Any I/O
 * error is swallowed: Baca then returns an empty dictionary and Tulis writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace Rennovel
{
    // Ingatan pengaturan terakhir per fitur, disimpan per berkas dalam satu folder di AppData.
    public static class Ingatan
    {
        /// <summary>
        /// When not null, this replaces the AppData location for both reading and writing.
        /// </summary>
        public static string FolderPaksa;

        private static string Folder
        {
            get
            {
                return FolderPaksa ?? System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Rennovel", "ingatan");
            }
        }

        /// <summary>
        /// Uses the full path, or the title when the path is empty, as for an unsaved document;
        /// exceptions count as empty, and the result is never null.
        /// </summary>
        public static string Kunci(Document doc)
        {
            string s = "";
            try { s = doc.PathName; } catch { }
            if (string.IsNullOrEmpty(s))
            {
                try { s = doc.Title; } catch { }
            }
            return s ?? "";
        }

        public static string Berkas(string fitur, string kunci)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // Lowercasing makes keys that differ only in case share one file.
                byte[] b = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes((kunci ?? "").ToLowerInvariant()));
                // Only the first 8 hash bytes are used; ToString gives "AB-CD-…" and removing the
                // dashes leaves 16 hex digits, as in feature-0123456789ABCDEF.txt.
                return System.IO.Path.Combine(Folder, fitur + "-" + BitConverter.ToString(b, 0, 8).Replace("-", "") + ".txt");
            }
        }

        public static Dictionary<string, string> Baca(string fitur, string kunci)
        {
            var d = new Dictionary<string, string>();
            try
            {
                string f = Berkas(fitur, kunci);
                if (!File.Exists(f)) return d;
                foreach (string baris in File.ReadAllLines(f, System.Text.Encoding.UTF8))
                {
                    int i = baris.IndexOf('\t');
                    // Lines without a tab, or starting with one, are skipped; for a repeated key
                    // the later line wins.
                    if (i > 0) d[baris.Substring(0, i)] = Buka(baris.Substring(i + 1));
                }
            }
            catch { }
            return d;
        }

        public static void Tulis(string fitur, string kunci, Dictionary<string, string> isi)
        {
            try
            {
                var kini = Baca(fitur, kunci);
                // Keys absent from isi keep their stored values, and null values are saved as
                // empty strings.
                foreach (var kv in isi) kini[kv.Key] = kv.Value ?? "";
                Directory.CreateDirectory(Folder);
                // The file is written without a byte order mark.
                File.WriteAllLines(Berkas(fitur, kunci), kini.Select(kv => kv.Key + "\t" + Tutup(kv.Value)).ToArray(), new UTF8Encoding(false));
            }
            catch { }
        }

        private static string Tutup(string s)
        {
            // Backslashes are doubled first so the ones added for tab and newline are not doubled
            // again; a tab becomes a backslash followed by t.
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Buka(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A lone backslash at the end is kept; an unknown escape such as backslash-x
                // yields just x.
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
            }
            return b.ToString();
        }

        // Tarikan dari kamus dengan nilai tak sah dibuang.
        public static string Ambil(Dictionary<string, string> ing, string k, string bawaan, string[] pilihan)
        {
            string v;
            if (!ing.TryGetValue(k, out v)) return bawaan;
            // The value must match one of the choices exactly, including case; otherwise the
            // default is returned.
            if (pilihan != null && Array.IndexOf(pilihan, v) < 0) return bawaan;
            return v;
        }
    }
}
