// Stand-in for the maker's online Rennovel server: endpoint converter-pulau (jala segitiga dipecah jadi pulau-pulau yang tidak saling menyambung).
using System;
using System.Collections.Generic;

namespace RennovelServer
{
    internal static class ConverterPulau
    {
        // Permintaan dari Converter 3D (kaki): jala = Base64 larik double, 9 per segitiga; mat = kode material per
        // segitiga (-1 tanpa material) atau null. Jawaban: nomor pulau tiap segitiga, 0..k-1 menurut urutan muncul.
        // Dua segitiga sepulau bila berbagi tepi (dua titik yang sama) dan kodenya sama.
        [Endpoint("converter-pulau")]
        static object Pulau(Dictionary<string, object> a)
        {
            double[] tri = Jala.Baca(a, "jala");
            int n = tri.Length / 9;
            int[] mat = null;
            object m;
            if (a.TryGetValue("mat", out m) && m != null)
            {
                List<object> l = m as List<object>;
                if (l == null || l.Count != n) throw new Tolak("Isian \"mat\" harus daftar satu kode per segitiga.");
                mat = new int[n];
                for (int i = 0; i < n; i++)
                {
                    if (!(l[i] is double)) throw new Tolak("Isian \"mat\" harus angka.");
                    mat[i] = (int)(double)l[i];
                }
            }
            int[] titik = Jala.Las(tri, 1e-9);
            var induk = new int[n];
            for (int i = 0; i < n; i++) induk[i] = i;
            var tepi = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 3; k++)
                {
                    int p = titik[i * 3 + k], q = titik[i * 3 + (k + 1) % 3];
                    if (p == q) continue;
                    string kunci = Math.Min(p, q) + "," + Math.Max(p, q) + "," + (mat == null ? 0 : mat[i]);
                    int lain;
                    if (tepi.TryGetValue(kunci, out lain)) Jala.Gabung(induk, i, lain);
                    else tepi[kunci] = i;
                }
            return Jala.Nomori(induk);
        }
    }

    /// <summary>Bantuan bersama endpoint converter-*: membaca jala Base64, melas titik, union-find.</summary>
    internal static class Jala
    {
        internal static double[] Baca(Dictionary<string, object> a, string kunci)
        {
            object o;
            string s = a.TryGetValue(kunci, out o) ? o as string : null;
            if (s == null) throw new Tolak("Isian \"" + kunci + "\" harus teks Base64.");
            return Urai(s, kunci);
        }

        internal static double[] Urai(string s, string kunci)
        {
            byte[] isi;
            try { isi = Convert.FromBase64String(s); }
            catch (FormatException) { throw new Tolak("Isian \"" + kunci + "\" bukan Base64."); }
            if (isi.Length % 72 != 0) throw new Tolak("Isian \"" + kunci + "\" harus 9 angka per segitiga.");
            var tri = new double[isi.Length / 8];
            Buffer.BlockCopy(isi, 0, tri, 0, isi.Length);
            foreach (double v in tri)
                if (double.IsNaN(v) || double.IsInfinity(v)) throw new Tolak("Isian \"" + kunci + "\" berisi angka yang tidak sah.");
            return tri;
        }

        /// <summary>Nomor titik tiap sudut (3 per segitiga): titik dalam jarak las dilas jadi satu.</summary>
        internal static int[] Las(double[] tri, double las)
        {
            var sel = new Dictionary<string, List<int>>();
            var titik = new List<double[]>();
            var hasil = new int[tri.Length / 3];
            for (int i = 0; i < hasil.Length; i++)
            {
                double x = tri[i * 3], y = tri[i * 3 + 1], z = tri[i * 3 + 2];
                long sx = (long)Math.Floor(x / las), sy = (long)Math.Floor(y / las), sz = (long)Math.Floor(z / las);
                int ketemu = -1;
                for (long dx = -1; dx <= 1 && ketemu < 0; dx++)
                    for (long dy = -1; dy <= 1 && ketemu < 0; dy++)
                        for (long dz = -1; dz <= 1 && ketemu < 0; dz++)
                        {
                            List<int> isi;
                            if (!sel.TryGetValue((sx + dx) + "," + (sy + dy) + "," + (sz + dz), out isi)) continue;
                            foreach (int t in isi)
                            {
                                double[] p = titik[t];
                                if ((p[0] - x) * (p[0] - x) + (p[1] - y) * (p[1] - y) + (p[2] - z) * (p[2] - z) <= las * las) { ketemu = t; break; }
                            }
                        }
                if (ketemu < 0)
                {
                    ketemu = titik.Count;
                    titik.Add(new[] { x, y, z });
                    string k = sx + "," + sy + "," + sz;
                    List<int> isi;
                    if (!sel.TryGetValue(k, out isi)) { isi = new List<int>(); sel[k] = isi; }
                    isi.Add(ketemu);
                }
                hasil[i] = ketemu;
            }
            return hasil;
        }

        internal static int Akar(int[] induk, int i)
        {
            while (induk[i] != i) { induk[i] = induk[induk[i]]; i = induk[i]; }
            return i;
        }

        internal static void Gabung(int[] induk, int a, int b)
        {
            a = Akar(induk, a); b = Akar(induk, b);
            if (a != b) induk[Math.Max(a, b)] = Math.Min(a, b);
        }

        /// <summary>Akar tiap anggota dinomori ulang 0..k-1 menurut urutan muncul.</summary>
        internal static List<object> Nomori(int[] induk)
        {
            var nomor = new Dictionary<int, int>();
            var hasil = new List<object>(induk.Length);
            for (int i = 0; i < induk.Length; i++)
            {
                int r = Akar(induk, i), k;
                if (!nomor.TryGetValue(r, out k)) { k = nomor.Count; nomor[r] = k; }
                hasil.Add((double)k);
            }
            return hasil;
        }
    }
}
