// Stand-in for the maker's online Rennovel server: endpoint preview-deret (lanjutan deret isian-otomatis, aturan AutoFill Excel).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RennovelServer
{
    internal static class PreviewDeret
    {
        static readonly Regex ANGKA = new Regex(@"^([+-]?)(\d+)(?:([.,])(\d+))?$");
        static readonly Regex DIGIT_AKHIR = new Regex(@"^(.*?)(\d+)(\D*)$", RegexOptions.Singleline);

        // null = bukan deret: klien menyalin blok berulang.
        [Endpoint("preview-deret")]
        static object Hitung(Dictionary<string, object> a)
        {
            List<string> src = NomorElemen.DaftarTeks(a, "source");
            int jumlah = NomorElemen.Bulat(a, "count");
            if (src.Count == 0 || jumlah <= 0) throw new Tolak("Sumber deret kosong atau jumlahnya bukan bilangan positif.");
            if (src.Any(s => s.Trim().Length == 0)) return null;
            if (src.All(s => ANGKA.IsMatch(s.Trim()))) return Angka(src, jumlah);
            return TeksBerangka(src, jumlah);
        }

        // Semua angka: satu nilai disalin; dua atau lebih mengikuti garis tren (kuadrat terkecil, seperti Excel).
        static object Angka(List<string> src, int jumlah)
        {
            if (src.Count == 1) return null;
            var ms = src.Select(s => ANGKA.Match(s.Trim())).ToList();
            double[] y = ms.Select(m => double.Parse(m.Groups[1].Value + m.Groups[2].Value + "." + (m.Groups[4].Success ? m.Groups[4].Value : "0"), CultureInfo.InvariantCulture)).ToArray();
            int desimal = ms.Max(m => m.Groups[4].Success ? m.Groups[4].Value.Length : 0);
            string koma = ms.Any(m => m.Groups[3].Value == ",") ? "," : ".";
            // Lebar nol di depan dipertahankan bila semua bilangan bulat dan ada yang diawali 0 ("001").
            int lebar = desimal == 0 && ms.Any(m => m.Groups[2].Value.Length > 1 && m.Groups[2].Value[0] == '0')
                ? ms.Max(m => m.Groups[2].Value.Length) : 0;
            double a, b;
            Tren(y, out a, out b);
            var hasil = new List<object>();
            for (int k = 1; k <= jumlah; k++)
            {
                double v = Math.Round(a + b * (y.Length + k), desimal, MidpointRounding.AwayFromZero);
                string t = Math.Abs(v).ToString("F" + desimal, CultureInfo.InvariantCulture);
                if (lebar > 0) t = t.PadLeft(lebar, '0');
                if (koma == ",") t = t.Replace(".", ",");
                hasil.Add((v < 0 ? "-" : "") + t);
            }
            return hasil;
        }

        // Teks dengan angka di bagian akhirnya ("D-01"): awalan dan akhiran harus sama di semua nilai.
        // Satu nilai naik 1; lebih dari satu memakai langkah bulat dari trennya. Angka tidak pernah negatif.
        static object TeksBerangka(List<string> src, int jumlah)
        {
            var ms = src.Select(s => DIGIT_AKHIR.Match(s)).ToList();
            if (ms.Any(m => !m.Success)) return null;
            string awal = ms[0].Groups[1].Value, akhir = ms[0].Groups[3].Value;
            if (ms.Any(m => m.Groups[1].Value != awal || m.Groups[3].Value != akhir)) return null;
            if (ms.Any(m => m.Groups[2].Value.Length > 15)) return null;
            double[] y = ms.Select(m => double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToArray();
            long langkah = 1;
            if (y.Length > 1) { double a, b; Tren(y, out a, out b); langkah = (long)Math.Round(b, MidpointRounding.AwayFromZero); }
            string terakhir = ms[ms.Count - 1].Groups[2].Value;
            int lebar = terakhir.Length > 1 && terakhir[0] == '0' ? terakhir.Length : 0;
            long n = (long)y[y.Length - 1];
            var hasil = new List<object>();
            for (int k = 1; k <= jumlah; k++)
            {
                long v = Math.Abs(n + langkah * k);
                string t = v.ToString(CultureInfo.InvariantCulture);
                if (lebar > 0) t = t.PadLeft(lebar, '0');
                hasil.Add(awal + t + akhir);
            }
            return hasil;
        }

        // Garis y = a + b*x lewat titik (1, y0), (2, y1), ... dengan kuadrat terkecil.
        static void Tren(double[] y, out double a, out double b)
        {
            int n = y.Length;
            double rx = (n + 1) / 2.0, ry = y.Average(), sxy = 0, sxx = 0;
            for (int i = 0; i < n; i++) { sxy += (i + 1 - rx) * (y[i] - ry); sxx += (i + 1 - rx) * (i + 1 - rx); }
            b = sxx == 0 ? 0 : sxy / sxx;
            a = ry - b * rx;
        }
    }
}
