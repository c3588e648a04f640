/*
 * Prepares greyscale images for edge tracing. Abu shrinks a bitmap within a side and pixel budget,
 * converts it to one luma byte per pixel in row-major order and removes contrasting frames with
 * TepiBersih. Perbesar can then enlarge a small image by an integer factor using bicubic
 * interpolation, and Layak4 decides whether the BESAR4 factor is allowed. KeBitmap turns a
 * greyscale array back into a 24-bit bitmap. FaktorFoto gives an integer reduction factor based on
 * FOTO_SISI.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rennovel
{
    // Persiapan citra bitmap untuk pelacakan tepi.
    internal static class Jejak
    {
        // Sisi terpanjang citra yang diproses.
        public const int MAKS_SISI = 4096;

        // Sisi acuan untuk faktor penciutan foto.
        public const int FOTO_SISI = 1600;

        // Faktor perbesaran untuk citra kecil.
        public const int BESAR4 = 4;

        // Jumlah piksel terbesar yang masih diperbesar dengan BESAR4.
        public const int BESAR4_MAKS = 400000;

        public const double BENTUK_TOL = 0.02;

        public static bool Layak4(int w, int h)
        {
            // Multiplying as long avoids overflow; 600×600 = 360000 qualifies, while 700×700 =
            // 490000 or any side under 16 does not.
            return (long)w * h <= BESAR4_MAKS && w >= 16 && h >= 16;
        }

        // Interpolasi kubik (a = -0,75) per sumbu.
        public static byte[] Perbesar(byte[] g, int w, int h, int f)
        {
            // With f = 4, a 100×50 image becomes 400×200.
            int w2 = w * f, h2 = h * f;
            var o = new byte[w2 * h2];
            var kb = new double[4];
            var kk = new double[4];

            for (int oy = 0; oy < h2; oy++)
            {
                // Maps the output pixel centre back to source coordinates; with f = 4 and oy = 0,
                // ym = -0.375, so iy = -1 and the fraction is 0.625.
                double ym = (oy + .5) / f - .5;
                int iy = (int)Math.Floor(ym);
                Kubik(ym - iy, kk);
                for (int ox = 0; ox < w2; ox++)
                {
                    double xm = (ox + .5) / f - .5;
                    int ix = (int)Math.Floor(xm);
                    Kubik(xm - ix, kb);
                    double v = 0;
                    for (int m = 0; m < 4; m++)
                    {
                        // Taps outside the image are clamped to the nearest edge row or column, so
                        // border pixels repeat.
                        int sy = Math.Max(0, Math.Min(h - 1, iy - 1 + m));
                        double b = 0;
                        for (int n = 0; n < 4; n++)
                            b += kb[n] * g[sy * w + Math.Max(0, Math.Min(w - 1, ix - 1 + n))];
                        v += kk[m] * b;
                    }
                    // Rounding and clamping are needed because the kernel's negative lobes can
                    // push values outside 0..255.
                    o[oy * w2 + ox] = (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
                }
            }
            return o;
        }

        /// <summary>
        /// Fills the four tap weights at distances 1+t, t, 1−t and 2−t; at t = 0 they are 0, 1, 0,
        /// 0, so a pixel on the grid passes through unchanged.
        /// </summary>
        private static void Kubik(double t, double[] o)
        {
            var x = new double[] { 1 + t, t, 1 - t, 2 - t };
            for (int i = 0; i < 4; i++)
            {
                double a = x[i];
                o[i] = a <= 1
                    ? (1.25 * a - 2.25) * a * a + 1
                    : ((-.75 * a + 3.75) * a - 6) * a + 3;
            }
        }

        // Citra abu-abu -> bitmap 24-bit.
        public static Bitmap KeBitmap(byte[] g, int w, int h)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // One row buffer of Stride bytes; each grey value is written to all three colour
                // bytes, and the padding bytes stay zero.
                var row = new byte[data.Stride];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        byte v = g[y * w + x];
                        row[3 * x] = v; row[3 * x + 1] = v; row[3 * x + 2] = v;
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), data.Stride);
                }
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }

        // Faktor penciutan foto terhadap FOTO_SISI.
        public static int FaktorFoto(int w, int h)
        {
            // Uses ceil(longest side / 1600), at least 1 and at most the shorter side; 4000×3000
            // gives 3 and 1200×900 gives 1.
            return Math.Max(1, Math.Min(Math.Min(w, h), (int)Math.Ceiling(Math.Max(w, h) / (double)FOTO_SISI)));
        }

        // Menghapus bingkai tepi yang kontras dengan isi citra, berulang sampai bersih.
        public static void TepiBersih(byte[] g, int w, int h)
        {
            // Stops at the first pass that changes nothing, and after 8 passes at most.
            for (int putaran = 0; putaran < 8; putaran++)
                if (!TepiBersih1(g, w, h)) break;
        }

        /// <summary>
        /// Checks each side at depth 0 and then 1; a column or row counts as frame when at least 90
        /// % of its pixels differ by more than 40 from the next one inward. It and everything
        /// outside it are then overwritten with that inner line. Returns true if any side changed.
        /// </summary>
        private static bool TepiBersih1(byte[] g, int w, int h)
        {
            // Images narrower or shorter than 4 pixels are left as they are.
            if (w < 4 || h < 4) return false;
            int lebar = 2, banding = 40;
            bool ada = false;
            int d;

            for (d = 0; d < lebar && d + 2 < w; d++)
            {
                int beda = 0;
                for (int i = 0; i < h; i++)
                    if (Math.Abs(g[i * w + d] - g[i * w + d + 1]) > banding) beda++;
                // Integer form of beda/h ≥ 0.9; with h = 100, at least 90 rows must differ.
                if (beda * 10 >= h * 9)
                {
                    // Copying inner column d+1 outward erases the frame, so the next pass sees no
                    // contrast there.
                    for (int i = 0; i < h; i++)
                        for (int j = 0; j <= d; j++)
                            g[i * w + j] = g[i * w + d + 1];
                    ada = true;
                    break;
                }
            }

            // The right side mirrors the left: column k is compared with k−1, and the guard keeps
            // k−1 inside the image.
            for (d = 0; d < lebar && w - 3 - d >= 0; d++)
            {
                int k = w - 1 - d;
                int beda = 0;
                for (int i = 0; i < h; i++)
                    if (Math.Abs(g[i * w + k] - g[i * w + k - 1]) > banding) beda++;
                if (beda * 10 >= h * 9)
                {
                    for (int i = 0; i < h; i++)
                        for (int j = k; j < w; j++)
                            g[i * w + j] = g[i * w + k - 1];
                    ada = true;
                    break;
                }
            }

            // Top and bottom repeat the same test along rows, comparing row d with row d+1, and
            // for the bottom row k with k−1.
            for (d = 0; d < lebar && d + 2 < h; d++)
            {
                int beda = 0;
                for (int j = 0; j < w; j++)
                    if (Math.Abs(g[d * w + j] - g[(d + 1) * w + j]) > banding) beda++;
                if (beda * 10 >= w * 9)
                {
                    for (int j = 0; j < w; j++)
                        for (int i = 0; i <= d; i++)
                            g[i * w + j] = g[(d + 1) * w + j];
                    ada = true;
                    break;
                }
            }

            for (d = 0; d < lebar && h - 3 - d >= 0; d++)
            {
                int k = h - 1 - d;
                int beda = 0;
                for (int j = 0; j < w; j++)
                    if (Math.Abs(g[k * w + j] - g[(k - 1) * w + j]) > banding) beda++;
                if (beda * 10 >= w * 9)
                {
                    for (int j = 0; j < w; j++)
                        for (int i = k; i < h; i++)
                            g[i * w + j] = g[(k - 1) * w + j];
                    ada = true;
                    break;
                }
            }

            return ada;
        }

        // Foto -> citra abu-abu. Foto digambar ulang pada kanvas putih seukuran citra
        // akhir; TileFlipXY mencegah tepi kanvas ikut tercampur saat penciutan.
        //
        // w0/h0 ukuran asli; w/h ukuran setelah penciutan.
        public static byte[] Abu(Bitmap asli, out int w0, out int h0, out int w, out int h)
        {
            w0 = asli.Width; h0 = asli.Height;
            // Sisi panjang paling banyak MAKS_SISI dan total piksel paling banyak
            // 1,95 juta; foto lebih kecil dibiarkan apa adanya.
            double cf = Math.Min(1, Math.Min(MAKS_SISI / (double)Math.Max(w0, h0), Math.Sqrt(1.95e6 / ((double)w0 * h0))));
            w = Math.Max(1, (int)Math.Round(w0 * cf));
            h = Math.Max(1, (int)Math.Round(h0 * cf));

            using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var gfx = Graphics.FromImage(bmp))
                using (var atr = new ImageAttributes())
                {
                    // The white background means transparent parts of the photo end up white.
                    gfx.Clear(Color.White);
                    gfx.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    atr.SetWrapMode(WrapMode.TileFlipXY);
                    gfx.DrawImage(asli, new Rectangle(0, 0, w, h), 0, 0, w0, h0, GraphicsUnit.Pixel, atr);
                }
                var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Copies Stride bytes per row and indexes with Stride rather than 4·w.
                var px = new byte[data.Stride * h];
                Marshal.Copy(data.Scan0, px, 0, px.Length);
                bmp.UnlockBits(data);

                var g = new byte[w * h];
                for (int j = 0; j < h; j++)
                    for (int i = 0; i < w; i++)
                    {
                        int o = j * data.Stride + 4 * i;
                        // Memory order is blue, green, red, alpha; the weights 0.114, 0.587 and
                        // 0.299 are the BT.601 luma weights, and alpha is ignored.
                        g[j * w + i] = (byte)Math.Round(0.114 * px[o] + 0.587 * px[o + 1] + 0.299 * px[o + 2]);
                    }
                TepiBersih(g, w, h);
                return g;
            }
        }
    }
}
