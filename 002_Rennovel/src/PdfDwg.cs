/*
 * Converts one PDF page into DXF text. It packs the PDF bytes, the page number, a numeric array
 * and a table of font names into a dictionary for Akun.Hitung under "pdf-dwg", then unpacks the
 * answer. An error string in the answer becomes an InvalidDataException, and a missing or
 * mis-typed answer becomes a HitungGagal. Counts from the answer fill a PdfHasil, and the DXF
 * reaches the caller's writer only after every field has been read. FontWindows builds the default
 * font table from the registry, keyed by Norm, and Aci maps RGB colours to the nearest palette
 * index from a lazily built 256-entry table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Rennovel.Konektor;

namespace Rennovel {
    // Hasil tulis: angka buat laporan.
    internal sealed class PdfHasil {
        public int Garis, Busur, Isian, Teks, Gambar;        // emitted markup counts
        public int Putih, Lewat;                              // dilewati: warna putih / di luar batas
        public int Tebal, Nonzero;
        public int TebalPutus;
        public int TebalLewat;
        public double TipisMaks;
        /// <summary>
        /// Each count is widened to long before adding, so the sum cannot overflow int; Gambar is
        /// not part of the total.
        /// </summary>
        public long Jumlah { get { return (long)Garis + Busur + Isian + Teks; } }
        public readonly HashSet<string> Lapis = new HashSet<string>();   // ACI warna yang terpakai
        public readonly SortedSet<string> Font = new SortedSet<string>();
        public readonly SortedSet<string> FontHilang = new SortedSet<string>();
        public double Lebar, Tinggi;                          // ukuran halaman (pt)
    }

    // Jalan di server Rennovel, per halaman.
    internal static class PdfDwg {
        public const double TEBAL_ISI_MM = 0.5;
        public const int KEPING_MAKS = 30000;                                 // garis+busur+isian+teks

        /// <summary>
        /// Passing null makes TulisDengan fall back to a fresh registry scan through FontWindows.
        /// </summary>
        public static PdfHasil Tulis(byte[] data, int hal, double[] peta, TextWriter w) {
            return TulisDengan(data, hal, peta, w, null);
        }

        // File yang sama bisa punya font yang sudah ditanam di dalamnya atau tak bertanam.
        public static PdfHasil TulisDengan(byte[] data, int hal, double[] peta, TextWriter w,
                                           IDictionary<string, string> fontWin) {
            var asli = new Dictionary<string, object>();
            // The bytes travel as Base64 text inside the dictionary.
            asli["data"] = Convert.ToBase64String(data);
            asli["hal"] = hal;
            asli["peta"] = peta;
            // Hanya nama font dan nama berkasnya yang dikirim, bukan berkasnya.
            var font = new Dictionary<string, object>();
            // The font table is copied into a Dictionary of object values so it sits in the
            // request beside the other entries.
            foreach (var kv in fontWin ?? FontWindows()) font[kv.Key] = kv.Value;
            asli["font"] = font;
            object j = Akun.Hitung("pdf-dwg", asli, 300 * 1000);
            string galat = Json.Get(j, "galat") as string;
            // The error field is checked before dxf and hasil, so an error answer never reaches
            // the parsing below.
            if (galat != null) throw new InvalidDataException(Pesan(galat));
            string dxf = Json.Get(j, "dxf") as string;
            object h = Json.Get(j, "hasil");
            if (dxf == null || h == null) throw Aneh();
            try {
                var hasil = new PdfHasil();
                hasil.Garis = Int(h, "garis");
                hasil.Busur = Int(h, "busur");
                hasil.Isian = Int(h, "isian");
                hasil.Teks = Int(h, "teks");
                hasil.Gambar = Int(h, "gambar");
                hasil.Putih = Int(h, "putih");
                hasil.Lewat = Int(h, "lewat");
                hasil.Tebal = Int(h, "tebal");
                hasil.Nonzero = Int(h, "nonzero");
                hasil.TebalPutus = Int(h, "tebalPutus");
                hasil.TebalLewat = Int(h, "tebalLewat");
                hasil.TipisMaks = Ang(h, "tipisMaks");
                hasil.Lebar = Ang(h, "lebar");
                hasil.Tinggi = Ang(h, "tinggi");
                // A missing list casts to null, and the foreach then throws
                // NullReferenceException, which the catch below turns into the Aneh error.
                foreach (object s in (List<object>)Json.Get(h, "lapis")) hasil.Lapis.Add((string)s);
                foreach (object s in (List<object>)Json.Get(h, "font")) hasil.Font.Add((string)s);
                foreach (object s in (List<object>)Json.Get(h, "fontHilang")) hasil.FontHilang.Add((string)s);
                // Writing happens last, so any cast or null failure above leaves the writer
                // untouched.
                w.Write(dxf);
                return hasil;
            } catch (InvalidCastException) { throw Aneh(); }
              catch (NullReferenceException) { throw Aneh(); }
        }
        private static double Ang(object o, string k) { return Convert.ToDouble(Json.Get(o, k), CultureInfo.InvariantCulture); }
        /// <summary>
        /// The cast truncates toward zero, so 3.9 becomes 3.
        /// </summary>
        private static int Int(object o, string k) { return (int)Ang(o, k); }

        private static HitungGagal Aneh() { return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi.")); }
        private static string Pesan(string g) {
            if (g.StartsWith("@@T|")) return Lang.T(g.Substring(4));
            if (g.StartsWith("@@F|")) { string[] p = g.Substring(4).Split('\u001F'); return Lang.F(p[0], p.Skip(1).Cast<object>().ToArray()); }
            return g;
        }

        // ----------------------------------------------------------- nama pengenal
        // Nama font itu tulisan manusia: huruf besar dan tanda bacanya berbeda-beda.
        internal static string Norm(string s) {
            var b = new System.Text.StringBuilder();
            // Only letters and digits are kept, lowercased invariantly, so "Arial Bold" and
            // "arial-bold" both give "arialbold"; null gives an empty string.
            foreach (char x in s ?? "") if (char.IsLetterOrDigit(x)) b.Append(char.ToLowerInvariant(x));
            return b.ToString();
        }

        // Font yang sudah ada di Windows ini: nama -> berkas.
        internal static Dictionary<string, string> FontWindows() {
            var r = new Dictionary<string, string>();
            // LocalMachine is read before CurrentUser, and an existing key is never overwritten,
            // so a machine-wide entry wins over a per-user entry with the same normalised name.
            foreach (RegistryKey akar in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
                try {
                    using (RegistryKey k = akar.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts")) {
                        if (k == null) continue;
                        foreach (string nm in k.GetValueNames()) {
                            string fl = k.GetValue(nm) as string; if (string.IsNullOrEmpty(fl)) continue;
                            if (!fl.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) &&
                                !fl.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase)) continue;
                            // The text from '(' onward is dropped only when '(' is not the first
                            // character. For example "Cambria & Cambria Math (TrueType)" yields
                            // "cambria" and "cambriamath", both mapped to the same file.
                            string a = nm; int k2 = a.IndexOf('('); if (k2 > 0) a = a.Substring(0, k2);
                            foreach (string s in a.Split('&')) {
                                string n = Norm(s); if (n.Length > 0 && !r.ContainsKey(n)) r[n] = fl;
                            }
                        }
                    }
                } catch { }
            }
            return r;
        }
    }

    // Warna DWG: ACI (indeks warna AutoCAD, 1..255).
    internal static class Aci {
        static int[][] _t;

        // 250..255: abu (51,80,105,130,190,255). 10..249: rona ((k/10)-1)*15 derajat,
        // kecerahan menurut (k%10)/2 dengan faktor 1, .8, .6, .5, .3; yang ganjil
        // dipucatkan setengah ke arah putih.
        static int[][] Tabel() {
            // The table is built on first use and cached in _t; index 0 stays null and is never
            // read by Terdekat.
            if (_t != null) return _t;
            var t = new int[256][];
            var dasar = new int[][] {
                null,
                new int[] {255,0,0}, new int[] {255,255,0}, new int[] {0,255,0}, new int[] {0,255,255},
                new int[] {0,0,255}, new int[] {255,0,255}, new int[] {0,0,0}, new int[] {128,128,128},
                new int[] {192,192,192}
            };
            for (int i = 1; i <= 9; i++) t[i] = dasar[i];
            var fak = new int[] { 255, 204, 153, 127, 76 };
            for (int k = 10; k <= 249; k++) {
                // Example: k = 20 gives hue 15 degrees and factor fak[0] = 255, so Rona gives {1,
                // 0.25, 0} and the entry becomes 255, 64, 0.
                double h = ((k / 10) - 1) * 15.0;
                double r = fak[(k % 10) / 2] / 255.0;
                double[] rgb = Rona(h);
                if (k % 2 == 1) for (int i = 0; i < 3; i++) rgb[i] = rgb[i] + (1 - rgb[i]) / 2;
                t[k] = new int[] { (int)Math.Round(rgb[0] * 255 * r), (int)Math.Round(rgb[1] * 255 * r), (int)Math.Round(rgb[2] * 255 * r) };
            }
            var lain = new int[] { 51, 80, 105, 130, 190, 255 };
            for (int k = 250; k <= 255; k++) t[k] = new int[] { lain[k - 250], lain[k - 250], lain[k - 250] };
            _t = t; return t;
        }
        static double[] Rona(double h) {
            // x is the rising or falling middle channel of a fully saturated, full-brightness hue
            // within its 60-degree sector.
            double x = 1 - Math.Abs((h / 60.0) % 2 - 1);
            if (h < 60) return new double[] { 1, x, 0 };
            if (h < 120) return new double[] { x, 1, 0 };
            if (h < 180) return new double[] { 0, 1, x };
            if (h < 240) return new double[] { 0, x, 1 };
            if (h < 300) return new double[] { x, 0, 1 };
            return new double[] { 1, 0, x };
        }
        // Hitam pekat jadi 7; selain itu warna palet terdekat, 7 tak ikut dicari.
        public static int Terdekat(double[] c) { return Terdekat(c, false); }
        public static int Terdekat(double[] c, bool tanpaPutih) {
            // Each channel is clamped to 0..1 before scaling, so out-of-range input cannot index
            // or distort the distance.
            int r = (int)Math.Round(Math.Max(0, Math.Min(1, c[0])) * 255);
            int g = (int)Math.Round(Math.Max(0, Math.Min(1, c[1])) * 255);
            int b = (int)Math.Round(Math.Max(0, Math.Min(1, c[2])) * 255);
            if (r < 24 && g < 24 && b < 24) return 7;
            var t = Tabel(); int best = 7; long bt = long.MaxValue;
            // tanpaPutih: 255 tak ikut dicari.
            for (int i = 1; i <= 255; i++) if (i != 7 && !(tanpaPutih && i == 255)) {
                long dr = (long)t[i][0] - r, dg = (long)t[i][1] - g, db = (long)t[i][2] - b;
                long d = dr*dr + dg*dg + db*db;
                if (d < bt) { bt = d; best = i; }
            }
            return best;
        }
    }
}
