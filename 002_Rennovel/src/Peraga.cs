/*
 * Builds short animated illustrations, each selected by a glyph key, and returns them either as an
 * in-memory animated GIF or as single transparent bitmaps. The key maps to a scene method that
 * receives a fresh Pentas and a time t from 0 to 1. A scene redraws its whole picture at that
 * moment; it uses F to decide how far each step has advanced, then draws with the Pentas helpers
 * on a 300x150 logical canvas scaled up to 600x300. Gif renders the 24 frames on the LATAR color,
 * maps each pixel to the 32-color PALET, LZW-compresses the indices and wraps them in GIF89a
 * blocks. Bingkai returns one such frame with a transparent background instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Rennovel
{
    /// Peraga gambar gerak per fitur: Gif (byte GIF89a) dan Bingkai (Bitmap).
    /// 300x150 dalam satuan logis, digambar pada kanvas 600x300 (skala 2) agar
    /// tajam di layar DPI tinggi.
    public static class Peraga
    {
        /// <summary>
        /// W and H are the logical drawing size that scenes use as coordinates. SKALA is the factor
        /// applied by Graphics.ScaleTransform, so a scene coordinate of 150 lands on pixel 300.
        /// </summary>
        public const int W = 300, H = 150, SKALA = 2;
        /// <summary>
        /// BINGKAI is the frame count per animation; JEDA_MS is the delay between ordinary frames
        /// and TAHAN_MS the longer hold on the last frame, both in milliseconds before Gif divides
        /// them into GIF hundredths.
        /// </summary>
        public const int BINGKAI = 24, JEDA_MS = 120, TAHAN_MS = 1600;
        /// <summary>
        /// Pixel size of every bitmap and of the GIF logical screen: 300*2 = 600 by 150*2 = 300.
        /// </summary>
        public const int PW = W * SKALA, PH = H * SKALA;

        /// <summary>
        /// Named drawing colors shared by all scenes; each of them also appears in PALET, so Indeks
        /// maps pixels drawn in these colors straight to their own palette index.
        /// </summary>
        private static readonly System.Drawing.Color TINTA = Color.FromArgb(64, 64, 64);
        private static readonly System.Drawing.Color ABU = Color.FromArgb(150, 150, 150);
        private static readonly System.Drawing.Color GARIS_MUDA = Color.FromArgb(200, 200, 200);
        private static readonly System.Drawing.Color ATAS = Color.FromArgb(250, 250, 250);
        private static readonly System.Drawing.Color KANAN = Color.FromArgb(222, 222, 222);
        private static readonly System.Drawing.Color KIRI = Color.FromArgb(192, 192, 192);
        private static readonly System.Drawing.Color PUTIH = Color.FromArgb(255, 255, 255);
        private static readonly System.Drawing.Color KEPALA = Color.FromArgb(232, 232, 232);
        private static readonly System.Drawing.Color AKSEN = Color.FromArgb(0, 120, 215);
        private static readonly System.Drawing.Color AKSEN_MUDA = Color.FromArgb(204, 228, 247);
        private static readonly System.Drawing.Color KACA = Color.FromArgb(225, 238, 250);
        // Warna layer dan sel.
        private static readonly System.Drawing.Color D_MERAH = Color.FromArgb(220, 50, 50);
        private static readonly System.Drawing.Color D_HIJAU = Color.FromArgb(40, 160, 70);
        private static readonly System.Drawing.Color D_CYAN = Color.FromArgb(30, 160, 190);
        private static readonly System.Drawing.Color D_KUNING = Color.FromArgb(225, 175, 30);
        private static readonly System.Drawing.Color T_MERAH = Color.FromArgb(246, 210, 210);
        private static readonly System.Drawing.Color T_KUNING = Color.FromArgb(250, 236, 175);
        private static readonly System.Drawing.Color BATA = Color.FromArgb(170, 92, 70);
        private static readonly System.Drawing.Color BATA_MUDA = Color.FromArgb(205, 150, 135);
        private static readonly System.Drawing.Color GELAP = Color.FromArgb(45, 45, 48);
        private static readonly System.Drawing.Color LAMPU = Color.FromArgb(52, 168, 83);

        // Indeks 0 = LATAR (latar GIF). Palet 32 warna.
        public static readonly Color LATAR = Color.FromArgb(238, 238, 238);
        /// <summary>
        /// The GIF global color table, in index order. The header in Gif declares 32 entries, so
        /// this array must hold exactly 32 colors. Entry 0 must stay LATAR because Gif writes 0 as
        /// the background index and renders frames on LATAR.
        /// </summary>
        public static readonly Color[] PALET = {
            LATAR, PUTIH, ATAS, KEPALA, KANAN, Color.FromArgb(210, 210, 210), GARIS_MUDA, KIRI,
            Color.FromArgb(175, 175, 175), ABU, Color.FromArgb(125, 125, 125),
            Color.FromArgb(100, 100, 100), Color.FromArgb(80, 80, 80), TINTA, GELAP,
            Color.FromArgb(20, 20, 20), AKSEN, Color.FromArgb(60, 150, 225),
            Color.FromArgb(130, 185, 235), AKSEN_MUDA, KACA, D_MERAH, D_HIJAU, D_CYAN,
            D_KUNING, T_MERAH, T_KUNING, BATA, LAMPU, BATA_MUDA,
            Color.FromArgb(140, 200, 160), Color.FromArgb(160, 210, 225)
        };

        /// <summary>
        /// Shared sample table used by the export and import scenes; row 0 is the header row. Impor
        /// compares its own rows against these strings to decide which cells to highlight.
        /// </summary>
        private static readonly string[][] JADWAL = {
            new[] { "Mark", "Width", "Height" },
            new[] { "P1", "900", "2100" },
            new[] { "P2", "800", "2100" },
            new[] { "P3", "1000", "2400" }
        };

        /// <summary>
        /// Signature of every scene: draw the whole picture onto the given Pentas for the moment t,
        /// where 0 is the first frame and 1 the last.
        /// </summary>
        private delegate void Adegan(Pentas p, double t);

        /// <summary>
        /// Backing field for Daftar; it stays null until the first lookup.
        /// </summary>
        private static Dictionary<string, Adegan> _adegan;

        /// <summary>
        /// Maps each public glyph key to its scene method. The dictionary is built on first access
        /// and reused after that. Keys are case-sensitive because the default string comparer is
        /// used.
        /// </summary>
        private static Dictionary<string, Adegan> Daftar
        {
            get
            {
                // Return the dictionary built by an earlier call.
                if (_adegan != null) return _adegan;
                _adegan = new Dictionary<string, Adegan>
                {
                    { "door", Pintu }, { "window", Jendela }, { "curtain", Curtain },
                    { "list", Elemen }, { "export", Ekspor }, { "import", Impor },
                    { "edit", Sunting }, { "filter", Saring }, { "pdfdwg", PdfDwg },
                    { "trace", Telusur }, { "skala", Skala }, { "sheet", SchedPintu },
                    { "callout", Enlarge }, { "tag", AutoTag }, { "order", KelolaSheet },
                    { "legtag", LegTag }, { "legkey", LegKey }, { "steelcut", Baja },
                    { "convert", Konversi }, { "rail", Baluster }, { "column", KolomPraktis },
                    { "layer0", Layer0 }, { "jalan", Jalan }, { "pad", Pad },
                    { "rebuildlayer", Pecah }, { "gridtegak", GridTegak }, { "rebar", Rebar },
                    { "audit", Auditor }, { "bug", Bug }, { "matdet", Pipet },
                    { "theme", Tema }, { "mcp", Mcp }, { "clash", Clash },
                };
                // The same instance is returned on every later access, so the key set seen by Ada,
                // Semua and Gambar is always the same.
                return _adegan;
            }
        }

        /// <summary>
        /// Null is tested first because a Dictionary lookup throws on a null key; any other string
        /// not in the table simply yields false.
        /// </summary>
        public static bool Ada(string glyph) { return glyph != null && Daftar.ContainsKey(glyph); }
        /// <summary>
        /// Enumerates the glyph keys in dictionary order; callers get no defined sorting.
        /// </summary>
        public static IEnumerable<string> Semua() { return Daftar.Keys; }

        /// <summary>
        /// Returns a complete looping animated GIF as a byte array. It writes the header and
        /// palette once, one Netscape loop extension, then BINGKAI frames. Each frame has a delay
        /// block, a full-size image descriptor and LZW data. The result is built in memory and
        /// disposed streams are not exposed.
        /// </summary>
        public static byte[] Gif(string glyph)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter b = new BinaryWriter(ms))
            {
                // GIF89a rather than GIF87a is needed because the file uses extension blocks (loop
                // and frame delay).
                b.Write(Ascii("GIF89a"));
                // Logical screen size; BinaryWriter writes ushort little-endian, which is the byte
                // order GIF requires.
                b.Write((ushort)PW); b.Write((ushort)PH);
                // Packed field per the GIF format: global color table present, 8-bit color
                // resolution, unsorted, table size 2^(4+1) = 32 entries. This size must match
                // PALET.Length. The next two bytes are the background color index 0 and a pixel
                // aspect ratio of 0.
                b.Write((byte)0xF4); b.Write((byte)0); b.Write((byte)0); // global; indeks 0 latar
                // Writes the global color table as R, G, B triples with no alpha; 32 colors give
                // 96 bytes.
                foreach (Color c in PALET)
                {
                    b.Write(c.R); b.Write(c.G); b.Write(c.B);
                }
                // Application extension introducer and label, followed by an 11-byte application
                // identifier.
                b.Write(new byte[] { 0x21, 0xFF, 0x0B });
                // Identifier of the widely supported looping extension; viewers that recognize it
                // repeat the animation.
                b.Write(Ascii("NETSCAPE2.0"));
                // One 3-byte sub-block: sub-block id 1, loop count 0 (repeat forever), then the 0
                // block terminator.
                b.Write(new byte[] { 3, 1 }); b.Write((ushort)0); b.Write((byte)0);
                // One graphic control extension and one full image per frame; there is no frame
                // reuse or partial update.
                for (int i = 0; i < BINGKAI; i++)
                {
                    // The delay is in hundredths of a second: ordinary frames get 120/10 = 12, the
                    // last frame gets 1600/10 = 160, so the finished state stays visible for 1.6 s
                    // before the loop restarts.
                    ushort tunda = (ushort)((i == BINGKAI - 1 ? TAHAN_MS : JEDA_MS) / 10);
                    // Graphic control extension with block size 4 and packed flags 0: no disposal
                    // method and no transparent color, so every frame fully replaces the previous
                    // one.
                    b.Write(new byte[] { 0x21, 0xF9, 4, 0 }); // kontrol grafis, tanpa transparansi
                    // After the delay come the transparent color index (unused because the flag is
                    // off) and the block terminator.
                    b.Write(tunda); b.Write((byte)0); b.Write((byte)0);
                    // Image separator, starting the image descriptor.
                    b.Write((byte)0x2C);
                    // Each frame starts at 0,0 and covers the whole logical screen.
                    b.Write((ushort)0); b.Write((ushort)0);
                    b.Write((ushort)PW); b.Write((ushort)PH);
                    // Packed field 0: no local color table and no interlace, so the frame uses
                    // PALET through the global table.
                    b.Write((byte)0);                    // tanpa tabel warna lokal
                    byte[] idx;
                    // Frames are rendered on the opaque LATAR background because Indeks ignores
                    // alpha; the bitmap is disposed as soon as its indices are taken.
                    using (Bitmap bmp = Gambar(glyph, i, LATAR)) idx = Indeks(bmp);
                    // LZW minimum code size of 5 bits, enough to code the 32 palette indices
                    // 0..31; it must match the minBit passed to Lzw on the next line.
                    b.Write((byte)5);
                    byte[] data = Lzw(idx, 5);
                    // GIF image data is split into sub-blocks of at most 255 bytes, each preceded
                    // by its length. For example, 600 bytes of data become blocks of 255, 255 and
                    // 90.
                    for (int j = 0; j < data.Length; j += 255)
                    {
                        int n = Math.Min(255, data.Length - j);
                        b.Write((byte)n);
                        b.Write(data, j, n);
                    }
                    // A zero-length sub-block ends this frame's image data.
                    b.Write((byte)0);
                }
                // GIF trailer byte; it ends the file.
                b.Write((byte)0x3B);
                b.Flush();
                // ToArray returns the written bytes up to the stream length, after Flush has
                // pushed out any bytes still held by the writer.
                return ms.ToArray();
            }
        }

        /// Bingkai sebagai Bitmap 600x300 berlatar transparan dengan resolusi 192 dpi.
        public static Bitmap Bingkai(string glyph, int i)
        {
            // Color.Transparent makes the background pixels fully transparent with ARGB, unlike
            // Gif, which renders on LATAR.
            return Gambar(glyph, i, Color.Transparent);
        }

        /// Bitmap penuh: skala DPI 192, antialias teks dan garis.
        private static Bitmap Gambar(string glyph, int i, Color latar)
        {
            // The bitmap is returned undisposed, so the caller owns it; Gif disposes it right
            // after Indeks.
            Bitmap bmp = new Bitmap(PW, PH, PixelFormat.Format32bppArgb);
            // 192 dpi is twice the usual 96 dpi, matching SKALA, so hosts that respect resolution
            // show the image at its logical 300x150 size.
            bmp.SetResolution(192, 192);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Clear runs before the scale transform and fills every pixel with the background,
                // which Pentas.Hapus later uses as its erase color.
                g.Clear(latar);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // From here on every coordinate a scene passes is logical and is doubled on the
                // bitmap.
                g.ScaleTransform(SKALA, SKALA);
                Adegan a;
                // t runs from 0 at frame 0 to 1 at frame BINGKAI-1; frame 12 of 24, for example,
                // gets t = 12/23 ≈ 0.52. An unknown glyph leaves only the cleared background.
                if (Daftar.TryGetValue(glyph, out a)) a(new Pentas(g, latar), i / (double)(BINGKAI - 1));
            }
            return bmp;
        }

        /// Kuantisasi ke warna PALET yang terdekat.
        public static byte[] Indeks(Bitmap b)
        {
            // Returns one palette index per pixel in row-major order, which is the pixel order the
            // GIF image data uses.
            int w = b.Width, h = b.Height;
            // The byte array is sized w*h; for the 600x300 frames that is 180000 entries.
            byte[] idx = new byte[w * h];
            // The pixels are locked as 32bpp ARGB whatever the bitmap's own format, so each int
            // read below is one pixel.
            BitmapData d = b.LockBits(new Rectangle(0, 0, w, h),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Copies row by row through Stride, so any padding at the end of a bitmap row is
                // skipped and px holds exactly w ints per row.
                int[] px = new int[w * h];
                // Each row starts at Scan0 + y*Stride in memory and at y*w in px.
                for (int y = 0; y < h; y++)
                    Marshal.Copy(d.Scan0 + y * d.Stride, px, y * w, w);
                // The cache maps each distinct ARGB value to its index, so the 32-color search
                // runs once per distinct color instead of once per pixel; antialiasing creates
                // many distinct colors but far fewer than pixels.
                Dictionary<int, byte> cache = new Dictionary<int, byte>();
                for (int k = 0; k < px.Length; k++)
                {
                    byte ix;
                    // The cache key includes alpha, but the search below uses only RGB.
                    if (!cache.TryGetValue(px[k], out ix))
                    {
                        // The int holds 0xAARRGGBB, so shifting by 16, 8 and 0 extracts red, green
                        // and blue; alpha is ignored.
                        int r = (px[k] >> 16) & 0xFF, g = (px[k] >> 8) & 0xFF, bl = px[k] & 0xFF;
                        // Starting from int.MaxValue guarantees that the first palette entry is
                        // taken, so ix is always set from the search.
                        int best = int.MaxValue;
                        for (int p = 0; p < PALET.Length; p++)
                        {
                            int dr = r - PALET[p].R, dg = g - PALET[p].G, db = bl - PALET[p].B;
                            int s = dr * dr + dg * dg + db * db;
                            // Nearest color by squared RGB distance; the strict < keeps the lower
                            // index on ties. Pure LATAR (238,238,238) has distance 0 to entry 0
                            // and maps to 0.
                            if (s < best) { best = s; ix = (byte)p; }
                        }
                        // The result is stored under the full ARGB value, so a later pixel with
                        // the same value reuses this index.
                        cache[px[k]] = ix;
                    }
                    idx[k] = ix;
                }
            }
            finally { b.UnlockBits(d); }
            return idx;
        }

        private static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

        /// LZW GIF: kode variabel, kamus dibangun; dikosongkan saat penuh.
        public static byte[] Lzw(byte[] idx, int minBit)
        {
            // With minBit 5 the clear code is 32 and the end code 33; single indices 0..31 are
            // their own codes, so no dictionary entries are needed for them.
            int bersih = 1 << minBit, stop = bersih + 1;
            List<byte> keluar = new List<byte>();
            // Codes start at lebar = minBit+1 bits (6 for minBit 5), and the first new dictionary
            // code is stop+1 = 34.
            int buf = 0, nbuf = 0, lebar = minBit + 1, kode = stop + 1;
            // kirim appends a code of the current width to a bit buffer and moves whole bytes to
            // the output as they fill up, lowest bits first as GIF expects.
            Action<int> kirim = delegate(int k)
            {
                // The new code goes above the bits already waiting in buf; with at most 7 leftover
                // bits and 12-bit codes the value stays well inside an int.
                buf |= k << nbuf; nbuf += lebar;
                // Every complete byte leaves the buffer at once, so nbuf is below 8 between calls.
                while (nbuf >= 8) { keluar.Add((byte)(buf & 0xFF)); buf >>= 8; nbuf -= 8; }
            };
            // Dictionary key is (prefix code << 8) | next index, value is the new code. A prefix
            // below 4096 shifted by 8 stays far below the int limit, and indices are bytes, so
            // keys cannot collide.
            Dictionary<int, int> kamus = new Dictionary<int, int>();
            // The stream starts with a clear code so the decoder begins with a fresh table.
            kirim(bersih);
            // aw holds the code of the current matched string; it starts as the first pixel's
            // index.
            int aw = idx[0];
            for (int i = 1; i < idx.Length; i++)
            {
                // Look up the current string extended by the next index.
                int k = idx[i], kunci = (aw << 8) | k, hit;
                // If the extended string is known, continue matching with its code and emit
                // nothing yet.
                if (kamus.TryGetValue(kunci, out hit)) { aw = hit; continue; }
                // No match: emit the code for the longest string matched so far.
                kirim(aw);
                // Codes are 12 bits at most, so only 4096 codes (0..4095) exist.
                if (kode < 4096)
                {
                    // The unmatched extension becomes the next code.
                    kamus[kunci] = kode++;
                    // The width grows once the next code no longer fits: with lebar 6, the code
                    // after 64 is added makes kode 65, which exceeds 1<<6 = 64, and the width
                    // becomes 7. The width never exceeds 12.
                    if (kode > (1 << lebar) && lebar < 12) lebar++;
                }
                else
                {
                    // With the table full, a clear code is emitted at the current width and the
                    // table, width and next code are reset to their starting values.
                    kirim(bersih); kamus.Clear(); lebar = minBit + 1; kode = stop + 1;
                }
                // Matching restarts from the index that broke the previous match.
                aw = k;
            }
            // Flushes the last pending string, which otherwise would be lost.
            kirim(aw);
            // The end-of-information code tells the decoder that the frame's data is complete.
            kirim(stop);
            // Any leftover bits below 8 go out as a final partial byte; the unused high bits are
            // zero.
            if (nbuf > 0) keluar.Add((byte)(buf & 0xFF));
            return keluar.ToArray();
        }

        #region Pentas (mesin gambar isometris)

        /// Kanvas logis 300x150 dengan proyeksi isometris: titik (0,0,0) di
        /// (CX, CY), satu satuan = S piksel logis; z naik -> Y berkurang.
        private sealed class Pentas
        {
            /// <summary>
            /// Graphics of the frame being drawn, already scaled by SKALA; scenes may also draw on
            /// it directly.
            /// </summary>
            public readonly Graphics G;
            /// <summary>
            /// Background color of the frame, used only by Hapus to erase areas back to the
            /// background.
            /// </summary>
            private readonly Color _latar;
            /// <summary>
            /// Isometric projection parameters: S is the length of one model unit in logical pixels
            /// and CX, CY is where the origin lands. They are public so a scene can reposition its
            /// model; a new Pentas is created for every frame, so changes never carry over to the
            /// next frame.
            /// </summary>
            public float S = 10, CX = 150, CY = 75;
            public Pentas(Graphics g, Color latar) { G = g; _latar = latar; }

            /// <summary>
            /// Projects a model point with the x and y axes at 30 degrees below horizontal (0.866 ≈
            /// cos 30°, 0.5 = sin 30°). With the defaults, P(1,0,0) = (158.66, 80), P(0,1,0) =
            /// (141.34, 80) and P(0,0,1) = (150, 65).
            /// </summary>
            public PointF P(double x, double y, double z)
            {
                return new PointF(
                    (float)(CX + (x - y) * 0.866 * S),
                    (float)(CY + (x + y) * 0.5 * S - z * S));
            }

            /// <summary>
            /// Polyline with round joins and caps, so thick wall lines meet without notches.
            /// </summary>
            public void Garis(Color c, float w, params PointF[] p)
            {
                // DrawLines needs at least two points, so shorter input draws nothing.
                if (p.Length < 2) return;
                using (Pen pen = new Pen(c, w))
                {
                    pen.LineJoin = LineJoin.Round;
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    G.DrawLines(pen, p);
                }
            }

            /// <summary>
            /// Dashed polyline: 3 on, 2 off, in multiples of the pen width. Joins and caps keep
            /// their defaults.
            /// </summary>
            public void Putus(Color c, float w, params PointF[] p)
            {
                if (p.Length < 2) return;
                using (Pen pen = new Pen(c, w))
                {
                    pen.DashPattern = new[] { 3f, 2f };
                    G.DrawLines(pen, p);
                }
            }

            /// <summary>
            /// Filled polygon with no outline.
            /// </summary>
            public void Isi(Color c, params PointF[] p)
            {
                using (SolidBrush b = new SolidBrush(c)) G.FillPolygon(b, p);
            }

            /// Menghapus poligon ke warna latar: salin piksel, tanpa antialias.
            public void Hapus(params PointF[] p)
            {
                // The current modes are saved so that they can be restored after the erase.
                CompositingMode cm = G.CompositingMode;
                SmoothingMode sm = G.SmoothingMode;
                // SourceCopy writes the fill color as is, so with a transparent background the
                // pixels really become transparent; a normal blend with a transparent brush would
                // leave them unchanged.
                G.CompositingMode = CompositingMode.SourceCopy;
                G.SmoothingMode = SmoothingMode.None;
                // With antialiasing off, the edge pixels are replaced fully and no half-blended
                // seam of the old content remains.
                using (SolidBrush b = new SolidBrush(_latar)) G.FillPolygon(b, p);
                G.CompositingMode = cm;
                G.SmoothingMode = sm;
            }

            /// <summary>
            /// Filled polygon whose outline is drawn after the fill, so the edge sits on top of it.
            /// </summary>
            public void Bidang(Color isi, Color tepi, float w, params PointF[] p)
            {
                Isi(isi, p);
                using (Pen pen = new Pen(tepi, w))
                {
                    pen.LineJoin = LineJoin.Round;
                    G.DrawPolygon(pen, p);
                }
            }

            /// <summary>
            /// Axis-aligned rectangle in logical coordinates. Passing Color.Empty as isi skips the
            /// fill and a thickness of 0 or less skips the outline, which lets one method draw
            /// filled, outlined or both.
            /// </summary>
            public void Kotak(Color isi, Color tepi, float tebal,
                double x, double y, double w, double h)
            {
                // Only Color.Empty means "no fill"; other colors, including Color.Transparent,
                // still go through FillRectangle.
                if (isi != Color.Empty)
                    using (SolidBrush b = new SolidBrush(isi))
                        G.FillRectangle(b, (float)x, (float)y, (float)w, (float)h);
                // With tebal 0 the tepi color is ignored.
                if (tebal > 0)
                    using (Pen pen = new Pen(tepi, tebal))
                        G.DrawRectangle(pen, (float)x, (float)y, (float)w, (float)h);
            }

            /// <summary>
            /// Circle centered at x, y with radius r; the fill and outline rules are the same as in
            /// Kotak.
            /// </summary>
            public void Lingkar(Color isi, Color tepi, float tebal,
                double x, double y, double r)
            {
                if (isi != Color.Empty)
                    using (SolidBrush b = new SolidBrush(isi))
                        G.FillEllipse(b, (float)(x - r), (float)(y - r), (float)(2 * r), (float)(2 * r));
                if (tebal > 0)
                    using (Pen pen = new Pen(tepi, tebal))
                        G.DrawEllipse(pen, (float)(x - r), (float)(y - r), (float)(2 * r), (float)(2 * r));
            }

            /// Lengkungan; sudut dalam derajat, searah jarum jam.
            public void Busur(Color c, float w, double cx, double cy, double r, double awal, double sapu)
            {
                // The square bounding box is derived from the center and radius; GDI+ measures
                // awal from the positive x axis, and because y points down, positive sweeps run
                // clockwise on screen.
                using (Pen pen = new Pen(c, w))
                    G.DrawArc(pen, (float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r),
                        (float)awal, (float)sapu);
            }

            /// <summary>
            /// Hatch fill on a transparent background, so whatever was drawn below shows between
            /// the hatch lines.
            /// </summary>
            public void Arsir(HatchStyle gaya, Color c, params PointF[] p)
            {
                using (HatchBrush b = new HatchBrush(gaya, c, Color.Transparent))
                    G.FillPolygon(b, p);
            }

            /// <summary>
            /// Draws text at a pixel size in logical units. When tengah is false, x, y is the
            /// top-left corner of the layout box; when true, the measured box is centered on x, y.
            /// </summary>
            public void Teks(string s, double x, double y, float ukuran, Color c, bool tebal, bool tengah)
            {
                using (Font f = new Font("Segoe UI", ukuran,
                    tebal ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                using (SolidBrush b = new SolidBrush(c))
                {
                    // The non-centered path returns at once without measuring.
                    if (!tengah) { G.DrawString(s, f, b, (float)x, (float)y); return; }
                    // MeasureString includes GDI+ layout padding, so the centering is approximate
                    // rather than tight to the glyphs.
                    SizeF sz = G.MeasureString(s, f);
                    G.DrawString(s, f, b, (float)(x - sz.Width / 2), (float)(y - sz.Height / 2));
                }
            }

            /// Label tag: kotak putih bertepi dengan teks di tengah.
            public void Tag(string s, double x, double y, Color c)
            {
                // The font size here must match the 7.5 passed to Teks below so that the box width
                // fits the drawn text.
                using (Font f = new Font("Segoe UI", 7.5f, FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    // The box is the text width plus 2 and has a fixed height of 10; the label is
                    // centered on x, y.
                    double w = G.MeasureString(s, f).Width + 2, h = 10;
                    Kotak(PUTIH, c, 1f, x - w / 2, y - h / 2, w, h);
                    Teks(s, x, y, 7.5f, c, false, true);
                }
            }

            /// Kursor panah dengan ring klik biru.
            public void Kursor(PointF p, double klik)
            {
                // The click ring shows only while klik is strictly between 0 and 1 and grows from
                // radius 3 to 10. Callers pass (t - start) / 0.10, so the ring lasts one tenth of
                // the animation from start, and values outside that range hide it.
                if (klik > 0 && klik < 1)
                    Lingkar(Color.Empty, AKSEN, 1.2f, p.X, p.Y, 3 + 7 * klik);
                // Arrow outline with its tip at p; the offsets form the classic pointer shape
                // pointing up-left.
                PointF[] gb = {
                    p, Pt(p.X, p.Y + 12), Pt(p.X + 3, p.Y + 9), Pt(p.X + 5.5, p.Y + 13.5),
                    Pt(p.X + 7.5, p.Y + 12.6), Pt(p.X + 5.2, p.Y + 8.3), Pt(p.X + 9, p.Y + 8.3)
                };
                // The white body with a thin black edge stays readable on both light and dark
                // scenes.
                Bidang(PUTIH, Color.Black, 0.8f, gb);
            }

            /// <summary>
            /// Arrow from a toward b that grows with k: the shaft reaches fraction k of the way and
            /// the head sits on the moving tip.
            /// </summary>
            public void Panah(PointF a, PointF b, Color c, double k)
            {
                // k at 0 or below draws nothing, so callers can pass an F value straight in before
                // its start time.
                if (k <= 0) return;
                // Peraga.L is named in full because it picks the outer class's PointF overload.
                PointF u = Peraga.L(a, b, k);
                Garis(c, 1.2f, a, u);
                // The head direction comes from the shaft actually drawn, and the two barbs are 6
                // units long, about 0.45 rad (≈26°) to each side of the reversed direction.
                double sudut = Math.Atan2(u.Y - a.Y, u.X - a.X);
                Isi(c, u,
                    Pt(u.X - 6 * Math.Cos(sudut - 0.45), u.Y - 6 * Math.Sin(sudut - 0.45)),
                    Pt(u.X - 6 * Math.Cos(sudut + 0.45), u.Y - 6 * Math.Sin(sudut + 0.45)));
            }

            /// Kuboid aksonometri: kiri (y maks), kanan (x maks), atas, tepi.
            public void Balok(double x, double y, double z,
                double dx, double dy, double dz, bool pilih)
            {
                // A selected box gets the accent color and a thicker edge.
                Color c = pilih ? AKSEN : TINTA;
                float w = pilih ? 1.4f : 0.9f;
                // x, y, z is the minimum corner and dx, dy, dz are the extents.
                double x2 = x + dx, y2 = y + dy, z2 = z + dz;
                // Only the three faces that face the viewer under P are drawn: the y-max face, the
                // x-max face and the top. Hidden faces are never drawn, so the fill colors alone
                // give the shading.
                Bidang(KIRI, c, w, P(x, y2, z), P(x2, y2, z), P(x2, y2, z2), P(x, y2, z2)); // XZ
                Bidang(KANAN, c, w, P(x2, y, z), P(x2, y2, z), P(x2, y2, z2), P(x2, y, z2)); // YZ
                // The top face comes last so its edges lie over the side faces.
                Bidang(ATAS, c, w, P(x, y, z2), P(x2, y, z2), P(x2, y2, z2), P(x, y2, z2));
            }

            /// Dinding denah lurus (mendatar atau tegak) dengan celah.
            /// Tiap celah = (pusat, lebar).
            public void Dinding(double x0, double y0, double x1, double y1, params double[] celah)
            {
                // y0 == y1: dinding di bidang y tetap; x0 == x1: bidang x tetap.
                bool horiz = Math.Abs(y1 - y0) < 0.01;
                // a and b are the wall's start and end along its own axis. For a vertical wall
                // only x0 is used as its fixed coordinate.
                double a = horiz ? x0 : y0, b = horiz ? x1 : y1;
                // seg alternates the start and end of each solid piece: the wall start, then the
                // two edges of every gap, then the wall end.
                List<double> seg = new List<double>();
                seg.Add(a);
                // Gaps are read as (center, width) pairs; an odd trailing value is ignored.
                for (int i = 0; i + 1 < celah.Length; i += 2)
                {
                    // For example, Dinding(20, 85, 280, 85, 50, 16) gives seg = 20, 42, 58, 280
                    // and draws 20..42 and 58..280. Gaps must be given in increasing order inside
                    // the wall, or the pieces overlap.
                    seg.Add(celah[i] - celah[i + 1] / 2);
                    seg.Add(celah[i] + celah[i + 1] / 2);
                }
                // Close the list with the wall's end, so seg always holds an even count.
                seg.Add(b);
                // Each consecutive pair of seg values becomes one solid wall piece with the same
                // thick stroke.
                for (int i = 0; i + 1 < seg.Count; i += 2)
                    Garis(TINTA, 2.6f,
                        horiz ? Pt(seg[i], y0) : Pt(x0, seg[i]),
                        horiz ? Pt(seg[i + 1], y0) : Pt(x0, seg[i + 1]));
            }

            /// Simbol denah pintu ayun di celah: busur 90 derajat = bukaan.
            public void PintuDenah(double cx, double y, double lebar, Color c)
            {
                // The hinge is on the left edge of the opening, x = cx - lebar/2.
                double x = cx - lebar / 2;
                // The leaf is drawn standing open, from the hinge straight up (toward smaller y)
                // for the full opening width.
                Garis(c, 1.2f, Pt(x, y), Pt(x, y - lebar));
                // The arc is centered on the hinge and runs from 270° (straight up, the leaf's
                // tip) through 90° to 0°, landing on the far jamb at (cx + lebar/2, y).
                Busur(c, 0.7f, x, y, lebar, 270, 90);
            }

            /// Tabel gambar (gaya Excel/schedule/Properties): tepi abu, kepala.
            public void Tabel(double x, double y, double[] lebar, double tinggi,
                string[][] sel, Func<int, int, Color> isi, Func<int, int, Color> warna)
            {
                // Rows go down by tinggi; columns go right by the widths in lebar. The number of
                // columns drawn comes from lebar, not from the row data.
                for (int r = 0; r < sel.Length; r++)
                {
                    double sx = x;
                    for (int k = 0; k < lebar.Length; k++)
                    {
                        // isi may return Color.Empty for cells that keep the default white fill; a
                        // null isi makes every cell white.
                        Color latar = isi == null ? Color.Empty : isi(r, k);
                        // Every cell is filled and outlined, even when its row has fewer strings
                        // than there are columns.
                        Kotak(latar != Color.Empty ? latar : PUTIH, ABU, 0.6f,
                            sx, y + r * tinggi, lebar[k], tinggi);
                        // Text is skipped for missing, null or empty cells; row 0 is drawn bold as
                        // the header row.
                        if (k < sel[r].Length && !string.IsNullOrEmpty(sel[r][k]))
                            Teks(sel[r][k], sx + 2.5, y + r * tinggi + 1, 7f,
                                warna == null ? TINTA : warna(r, k), r == 0, false);
                        // Column widths add up, so the table's total width is the sum of lebar.
                        sx += lebar[k];
                    }
                }
            }

            /// Gambar lembar (judul sheet): persegi + blok judul di kanan-bawah.
            public void Sheet(double x, double y, double w, double h)
            {
                // Sheet border first, then an inner frame 3 units inside it.
                Kotak(PUTIH, TINTA, 1f, x, y, w, h);
                Kotak(Color.Empty, ABU, 0.6f, x + 3, y + 3, w - 6, h - 6);
                // The title block is 30% of the sheet width and 16 high, placed inside the inner
                // frame at the lower right corner. Skala and Baja draw their sheet text at
                // positions that fall inside this box.
                Kotak(Color.Empty, ABU, 0.6f, x + w - 3 - w * 0.30, y + h - 3 - 16,
                    w * 0.30, 16);
            }
        }

        #endregion

        #region Adegan-adegan

        /// <summary>
        /// Smoothstep easing of t over the window a..b: 0 up to a, 1 from b, eased between. Scenes
        /// test F(...) &gt; 0 to mean "this step has started" and use the value for gradual motion.
        /// </summary>
        private static double F(double t, double a, double b)
        {
            // k is the linear position inside the window; the t <= a test comes first, so a == b
            // gives a hard switch without dividing by zero.
            double k = t <= a ? 0 : (t >= b ? 1 : (t - a) / (b - a));
            // 3k² - 2k³ starts and ends with zero slope; for example t = 0.2 in the window
            // 0.15..0.25 gives k = 0.5 and a result of 0.5.
            return k * k * (3 - 2 * k);
        }

        /// <summary>
        /// Linear interpolation: k = 0 returns a, k = 1 returns b; values outside 0..1 extrapolate.
        /// </summary>
        private static float L(double a, double b, double k)
        {
            return (float)(a + (b - a) * k);
        }

        /// <summary>
        /// Point interpolation, component by component.
        /// </summary>
        private static PointF L(PointF a, PointF b, double k)
        {
            return new PointF(L(a.X, b.X, k), L(a.Y, b.Y, k));
        }

        /// <summary>
        /// Shorthand for building a float point from double coordinates.
        /// </summary>
        private static PointF Pt(double x, double y) { return new PointF((float)x, (float)y); }

        /// <summary>
        /// Table fill callback that gives only the header row the header gray and leaves the other
        /// rows at Tabel's default white. Each access returns a new delegate.
        /// </summary>
        private static Func<int, int, Color> KepalaAbu
        {
            // Color.Empty here tells Tabel to use white.
            get { return delegate(int r, int k) { return r == 0 ? KEPALA : Color.Empty; }; }
        }

        // ---------- Tata letak ----------

        private static void Pintu(Pentas p, double t)
        {
            // Door centers along the corridor wall at y = 85, in increasing x so that Dinding can
            // cut the gaps in order.
            double[] x = { 50, 135, 175, 240 };
            // Draws the shared room plan with labels at y = 30 and no gaps in the top wall.
            DenahRuang(p, 30);
            // Four gaps, each 16 wide, one per door; their centers match x so the door symbols sit
            // in the openings.
            p.Dinding(20, 85, 280, 85, x[0], 16, x[1], 16, x[2], 16, x[3], 16);
            string[] mark = { "101", "102A", "102B", "103" };
            for (int i = 0; i < x.Length; i++)
            {
                // Each door has its own 0.10-long window, starting 0.15 apart: door 0 turns at t
                // 0.15, door 3 at t 0.60.
                double dnh = F(t, 0.15 + i * 0.15, 0.25 + i * 0.15);
                // The door turns to the accent color and gets its tag once its window starts; the
                // tag is shifted 4 to the right of the opening center.
                p.PintuDenah(x[i], 85, 16, dnh > 0 ? AKSEN : TINTA);
                if (dnh > 0) p.Tag(mark[i], x[i] + 4, 57, AKSEN);
            }
        }

        /// <summary>
        /// Shared plan: outer walls, two partial partitions that stop at y = 85, and three room
        /// numbers at height yLabel. Gap pairs are passed only to the top wall.
        /// </summary>
        private static void DenahRuang(Pentas p, double yLabel, params double[] celahAtas)
        {
            // celahAtas is passed straight to Dinding, so it must hold (center, width) pairs in
            // increasing order.
            p.Dinding(20, 18, 280, 18, celahAtas);
            // The outer frame spans 20..280 by 18..118.
            p.Dinding(20, 18, 20, 118); p.Dinding(280, 18, 280, 118); p.Dinding(20, 118, 280, 118);
            // The partitions stop at the corridor wall y = 85, leaving an open corridor strip
            // below.
            p.Dinding(110, 18, 110, 85); p.Dinding(200, 18, 200, 85);
            p.Teks("101", 65, yLabel, 9, ABU, false, true);
            p.Teks("102", 155, yLabel, 9, ABU, false, true);
            p.Teks("103", 240, yLabel, 9, ABU, false, true);
        }

        /// <summary>
        /// Windows sit in gaps of the top wall; their tags appear one after another, as the doors
        /// do in Pintu.
        /// </summary>
        private static void Jendela(Pentas p, double t)
        {
            // Window centers; each one must lie inside a room on the top wall so that its 20-wide
            // gap does not cross a partition at 110 or 200.
            double[] x = { 45, 85, 155, 240 };
            // Labels move down to y = 64 so that the window tags at y = 36 do not cover them.
            DenahRuang(p, 64, x[0], 20, x[1], 20, x[2], 20, x[3], 20);
            p.Dinding(20, 85, 280, 85);
            string[] mark = { "101A", "101B", "102", "103" };
            for (int i = 0; i < x.Length; i++)
            {
                // The same staggered 0.10 windows as the doors in Pintu.
                double k = F(t, 0.15 + i * 0.15, 0.25 + i * 0.15);
                Color c = k > 0 ? AKSEN : TINTA;
                // Two parallel glass lines just outside and inside the wall line at y = 18,
                // spanning the 20-wide gap.
                p.Garis(c, 0.8f, Pt(x[i] - 10, 16.6), Pt(x[i] + 10, 16.6));
                p.Garis(c, 0.8f, Pt(x[i] - 10, 19.4), Pt(x[i] + 10, 19.4));
                // Short jamb lines close both ends of the window symbol.
                p.Garis(c, 0.8f, Pt(x[i] - 10, 15.5), Pt(x[i] - 10, 20.5));
                p.Garis(c, 0.8f, Pt(x[i] + 10, 15.5), Pt(x[i] + 10, 20.5));
                if (k > 0) p.Tag(mark[i], x[i], 36, AKSEN);
            }
        }

        /// <summary>
        /// Two curtain walls replace the top wall, each 130 long, one per room.
        /// </summary>
        private static void Curtain(Pentas p, double t)
        {
            p.Dinding(20, 20, 20, 118); p.Dinding(280, 20, 280, 118); p.Dinding(20, 118, 280, 118);
            // The middle partition runs the full height here, unlike the partitions in DenahRuang.
            p.Dinding(150, 20, 150, 118);
            p.Teks("201", 85, 80, 9, ABU, false, true);
            p.Teks("202", 215, 80, 9, ABU, false, true);
            for (int i = 0; i < 2; i++)
            {
                // The start of each curtain wall: 20 and 150.
                double m = 20 + i * 130;
                // The second wall starts 0.25 after the first; each takes 0.15.
                double k = F(t, 0.25 + i * 0.25, 0.4 + i * 0.25);
                Color c = k > 0 ? AKSEN : TINTA;
                // Garis kaca mendatar pada y tetap.
                p.Garis(c, 0.8f, Pt(m, 18.5), Pt(m + 130, 18.5));
                p.Garis(c, 0.8f, Pt(m, 21.5), Pt(m + 130, 21.5));
                // Seven mullions at j = 0..6 divide the 130 length into six bays of ≈21.7; each
                // mullion is a 2.4-wide box with no outline.
                for (int j = 0; j <= 6; j++)
                    p.Kotak(c, c, 0f, m + j * 130.0 / 6 - 1.2, 17.5, 2.4, 5); // mullion vertikal
                // The tag number is computed as 201 or 202 and sits at the wall's midpoint.
                if (k > 0) p.Tag((201 + i).ToString(), m + 65, 38, AKSEN);
            }
        }

        // ---------- Jadwal dan ekspor ----------

        private static void Elemen(Pentas p, double t)
        {
            // Two dashed level lines, with element boxes standing on them.
            p.Putus(ABU, 0.7f, Pt(55, 72), Pt(290, 72));
            p.Teks("Level 2", 8, 66, 7.5f, ABU, false, false);
            p.Putus(ABU, 0.7f, Pt(55, 132), Pt(290, 132));
            p.Teks("Level 1", 8, 126, 7.5f, ABU, false, false);
            // Bottom-center point of each element: four on Level 1 (y 132), two on Level 2 (y 72).
            double[][] m = {
                new double[]{80, 132}, new double[]{140, 132}, new double[]{200, 132}, new double[]{260, 132},
                new double[]{110, 72}, new double[]{230, 72}
            };
            // The elements highlight one after another, 0.12 apart, in array order.
            for (int i = 0; i < m.Length; i++)
            {
                // Element i starts at 0.12 + 0.12*i, so the sixth starts at 0.72.
                double k = F(t, 0.12 + i * 0.12, 0.2 + i * 0.12);
                // Each element is a 26x26 box whose bottom edge rests on its level line.
                p.Kotak(ATAS, k > 0 ? AKSEN : TINTA, k > 0 ? 1.3f : 0.9f, m[i][0] - 13, m[i][1] - 26, 26, 26);
                // Tags are numbered with two digits, E-01 through E-06, above the box.
                if (k > 0) p.Tag("E-" + (i + 1).ToString("00"), m[i][0], m[i][1] - 34, AKSEN);
            }
        }

        /// <summary>
        /// Draws a small spreadsheet with column letters, row numbers and three 36-wide data
        /// columns. Only rows up to index baris show text, and row 0 is treated as the header with
        /// filter arrows. Each row of isi must have at least three strings when it is shown.
        /// </summary>
        private static void Excel(Pentas p, double x, double y, string[][] isi, int baris,
            Func<int, int, Color> warna)
        {
            // Widths: a 12-wide row-number column, then three data columns, 120 in total; the
            // outline drawn at the end uses that 120.
            double[] cw = { 12, 36, 36, 36 };
            string[] hdr = { "", "A", "B", "C" };
            double cx = x;
            // Column header strip, 10 high.
            for (int k = 0; k < cw.Length; k++)
            {
                p.Kotak(KEPALA, ABU, 0.6f, cx, y, cw[k], 10);
                p.Teks(hdr[k], cx + cw[k] / 2, y + 5, 6.5f, ABU, false, true);
                cx += cw[k];
            }
            // Each data row is 13 high and starts below the 10-high header strip.
            for (int r = 0; r < isi.Length; r++)
            {
                // For row r the top is y + 10 + 13r.
                double yy = y + 10 + r * 13;
                p.Kotak(KEPALA, ABU, 0.6f, x, yy, cw[0], 13);
                p.Teks((r + 1).ToString(), x + 6, yy + 6.5, 6.5f, ABU, false, true);
                cx = x + cw[0];
                // Fixed at three data columns, matching cw above.
                for (int k = 0; k < 3; k++)
                {
                    p.Kotak(PUTIH, GARIS_MUDA, 0.5f, cx, yy, 36, 13);
                    // Cells beyond baris stay empty; this is how Ekspor fills the sheet row by
                    // row.
                    if (r <= baris)
                    {
                        p.Teks(isi[r][k], cx + 2.5, yy + 1.5, 7,
                            warna == null ? TINTA : warna(r, k), r == 0, false);
                        // Small down-pointing triangle near the right end of each header cell.
                        if (r == 0) // ciri kolom tersaring
                            p.Isi(ABU, Pt(cx + 29, yy + 5), Pt(cx + 34, yy + 5), Pt(cx + 31.5, yy + 8));
                    }
                    cx += 36;
                }
            }
            // The thick line at y + 23 = 10 header + 13 for row 0 separates the header row from
            // the data.
            p.Garis(TINTA, 1.2f, Pt(x, y + 23), Pt(x + 120, y + 23)); // batas kepala
            // Outer frame height 10 + 13 per row; four rows give 62.
            p.Kotak(Color.Empty, ABU, 0.8f, x, y, 120, 10 + isi.Length * 13);
        }

        /// <summary>
        /// The schedule on the left is exported: the arrow grows, then the spreadsheet fills row by
        /// row.
        /// </summary>
        private static void Ekspor(Pentas p, double t)
        {
            // Column widths 34+36+36 = 106, so the table spans x 10..116, just left of the arrow.
            p.Tabel(10, 34, new[] { 34.0, 36, 36 }, 13, JADWAL, KepalaAbu, null);
            // The arrow grows during t 0.10..0.30.
            p.Panah(Pt(124, 60), Pt(158, 60), TINTA, F(t, 0.10, 0.30));
            // The spreadsheet appears only after the arrow is done.
            double lembar = F(t, 0.30, 0.85);
            if (lembar <= 0) return;
            // The revealed rows are round(lembar*3); for example, lembar 0.5 gives Math.Round(1.5)
            // = 2 (ties round to even), so rows 0..2 show text.
            Excel(p, 168, 31, JADWAL, (int)Math.Round(lembar * (JADWAL.Length - 1)), null);
            p.Teks(".xlsx", 168, 17, 8, ABU, false, false);
        }

        /// <summary>
        /// A spreadsheet with two changed values is imported, and the table on the right takes the
        /// new rows one by one.
        /// </summary>
        private static void Impor(Pentas p, double t)
        {
            // The file content: rows 0 and 2 are the same string arrays as in JADWAL; rows 1 and 3
            // change one value each (2200 and 1100).
            string[][] berkas = {
                JADWAL[0],
                new[]{"P1", "900", "2200"}, JADWAL[2], new[]{"P3", "1100", "2400"}
            };
            // Passing JADWAL.Length as baris shows every row at once; the color callback marks
            // only cells whose string differs from JADWAL.
            Excel(p, 10, 31, berkas, JADWAL.Length, delegate(int r, int k)
                { return r > 0 && berkas[r][k] != JADWAL[r][k] ? AKSEN : TINTA; });
            p.Teks(".xlsx", 10, 17, 8, ABU, false, false);
            p.Panah(Pt(138, 60), Pt(168, 60), TINTA, F(t, 0.15, 0.35));
            // Import progress over t 0.4..0.8.
            double i = F(t, 0.4, 0.8);
            string[][] kini = new string[JADWAL.Length][];
            // Row r switches to the file's version once i*3 reaches r, so rows 1, 2 and 3 switch
            // at i = 1/3, 2/3 and 1; row 0 stays the header.
            for (int r = 0; r < JADWAL.Length; r++)
                kini[r] = r > 0 && i * (JADWAL.Length - 1) >= r ? berkas[r] : JADWAL[r];
            // Changed cells in the current table turn accent, so the edits show up as they arrive.
            p.Tabel(178, 34, new[] { 34.0, 36, 36 }, 13, kini, KepalaAbu,
                delegate(int r, int c) { return r > 0 && kini[r][c] != JADWAL[r][c] ? AKSEN : TINTA; });
        }

        /// <summary>
        /// A property grid where a cursor clicks a cell and types a comment letter by letter.
        /// </summary>
        private static void Sunting(Pentas p, double t)
        {
            // Window frame and its title bar strip.
            p.Kotak(PUTIH, TINTA, 1f, 30, 14, 240, 124);
            p.Kotak(KEPALA, ABU, 0f, 30.5, 14.5, 239, 12);
            string tulisan = "Toilet";
            // Number of typed letters: 0 until t 0.42, all 6 letters of the word by t 0.75.
            int n = (int)Math.Round(F(t, 0.42, 0.75) * tulisan.Length);
            string[][] graf = {
                new[]{"ID", "Type", "Mark", "Comments"},
                new[]{"41022", "P1", "P-01", ""},
                new[]{"41023", "P1", "P-02", tulisan.Substring(0, n)},
                new[]{"41024", "P2", "P-03", ""},
                new[]{"41025", "P2", "P-04", ""}
            };
            // Columns start at x = 38, 82, 134 and 186, and rows are 16 high from y = 34, so the
            // active cell (row 2, column 3) is at 186, 66 and 80 wide, which is the highlight
            // rectangle drawn after the table.
            p.Tabel(38, 34, new[] { 44.0, 52, 52, 80 }, 16, graf,
                delegate(int r, int c)
                {
                    // Header row in header gray; column 1 in light yellow and column 0 in light
                    // red for the data rows.
                    if (r == 0) return KEPALA;
                    return c == 1 ? T_KUNING : (c == 0 ? T_MERAH : Color.Empty);
                },
                delegate(int r, int c) { return r == 2 && c == 3 ? AKSEN : TINTA; });
            // Batas sel aktif muncul sebelum pengetikan.
            if (t > 0.35) p.Kotak(Color.Empty, AKSEN, 1.4f, 186, 66, 80, 16);
            // Kursor menuju sel aktif lalu klik.
            p.Kursor(L(Pt(290, 140), Pt(225, 74), F(t, 0.05, 0.28)), (t - 0.30) / 0.10);
        }

        private static void Saring(Pentas p, double t)
        {
            // Key/value table with keys repeated on alternating rows, so each key collects two
            // values.
            string[][] saring = {
                new[] { "Key", "Value" }, new[] { "K1", "P1" }, new[] { "K2", "P2" },
                new[] { "K1", "P3" }, new[] { "K2", "P4" }
            };
            // a marks the first pass (K1) and b the second (K2).
            double a = F(t, 0.15, 0.30), b = F(t, 0.55, 0.70);
            p.Tabel(14, 30, new[] { 40.0, 40.0 }, 15, saring,
                delegate(int r, int c)
                {
                    if (r == 0) return KEPALA;
                    // During the first pass only, rows 1 and 3 (the K1 rows) are highlighted.
                    if (a > 0 && b == 0 && (r == 1 || r == 3)) return AKSEN_MUDA;
                    if (b > 0 && (r == 2 || r == 4)) return AKSEN_MUDA;
                    return Color.Empty;
                }, null);
            // The results appear after their selection step finishes, shown as joined text.
            string h1 = F(t, 0.30, 0.45) > 0 ? "P1, P3" : "";
            string h2 = F(t, 0.70, 0.85) > 0 ? "P2, P4" : "";
            string[][] hasil = {
                new[] { "Key", "Result" }, new[] { "K1", h1 }, new[] { "K2", h2 }
            };
            // The result table sits to the right of the arrows; its Result column is 86 wide so
            // the joined values fit.
            p.Tabel(160, 45, new[] { 40.0, 86.0 }, 15, hasil, KepalaAbu,
                delegate(int r, int c) { return r > 0 && c == 1 ? AKSEN : TINTA; });
            // Only one arrow is shown at a time: the first disappears when the second pass starts.
            if (a > 0 && b == 0) p.Panah(Pt(98, 60), Pt(156, 67), AKSEN, F(t, 0.20, 0.32));
            if (b > 0) p.Panah(Pt(98, 75), Pt(156, 82), AKSEN, F(t, 0.60, 0.72));
        }

        // ---------- PDF <-> DWG (denah) ----------

        /// Denah 2D kecil: persegi dengan dinding tengah dan pintu;
        /// k 0..1 menggambar kelilingnya bertahap.
        private static void DenahKecil(Pentas p, Color c, float w, double k)
        {
            // A closed loop of five points: the fifth repeats the first so the perimeter has four
            // sides.
            PointF[] ruang = { Pt(70, 30), Pt(230, 30), Pt(230, 118), Pt(70, 118), Pt(70, 30) };
            // k*4 is progress in sides; titik is the number of sides begun. For example, k = 0.6
            // gives k*4 = 2.4 and titik 3.
            int titik = (int)Math.Ceiling(k * 4);
            if (titik >= 1)
            {
                List<PointF> akhir = new List<PointF>();
                // Takes corner points 0..titik; the last one is replaced below by the point
                // partway along the current side.
                for (int i = 0; i <= titik; i++) akhir.Add(ruang[i]);
                // For k = 0.6 the last point is 40% of the way along side 2 (from 230,118 toward
                // 70,118), so two full sides and part of a third are drawn.
                akhir[akhir.Count - 1] = L(ruang[titik - 1], ruang[titik], k * 4 - (titik - 1));
                p.Garis(c, w, akhir.ToArray());
            }
            // The partition and door appear only once the perimeter is complete.
            if (k >= 1)
            {
                p.Garis(c, w, Pt(150, 30), Pt(150, 80));
                p.Garis(c, w * 0.6f, Pt(150, 80), Pt(132, 80));
                p.Busur(c, w * 0.5f, 150, 80, 18, 90, 90); // daun ayun 90 derajat
                p.Garis(c, w, Pt(150, 98), Pt(150, 118));
            }
        }

        /// <summary>
        /// A PDF-style plan is selected and redrawn as a crisp DWG plan on top of it, after which
        /// the old plan disappears.
        /// </summary>
        private static void PdfDwg(Pentas p, double t)
        {
            // dwg is the redraw progress over t 0.38..0.85.
            double dwg = F(t, 0.38, 0.85);
            // The raster plan is drawn twice, a wide light stroke under a narrower gray one, for a
            // blurry look; it stays until the redraw is complete.
            if (dwg < 1)
            {
                DenahKecil(p, Color.FromArgb(210, 210, 210), 3.4f, 1);
                DenahKecil(p, ABU, 1.6f, 1);
            }
            // The dashed selection box shows only between t 0.30 and 0.88.
            if (t > 0.30 && t < 0.88)
                p.Putus(AKSEN, 1f, Pt(64, 24), Pt(236, 24), Pt(236, 124), Pt(64, 124), Pt(64, 24));
            // The crisp plan traces its perimeter progressively over the old one.
            if (dwg > 0) DenahKecil(p, TINTA, 1.1f, dwg);
            // The label switches to DWG when the redraw finishes.
            p.Teks(dwg >= 1 ? "DWG" : "PDF", 64, 7, 8, dwg >= 1 ? AKSEN : ABU, true, false);
            // The cursor moves in over t 0..0.22 and clicks at 0.24.
            p.Kursor(L(Pt(285, 140), Pt(200, 60), F(t, 0, 0.22)), (t - 0.24) / 0.10);
        }

        /// <summary>
        /// A gray raster with a circle and a rectangle is traced: first the circle's dashed
        /// outline, then the rectangle's four sides.
        /// </summary>
        private static void Telusur(Pentas p, double t)
        {
            // lacak is the trace progress; the raster stays until it reaches 1.
            double lacak = F(t, 0.38, 0.85);
            if (lacak < 1)
            {
                p.Kotak(KEPALA, Color.Empty, 0, 70, 22, 160, 104);
                p.Lingkar(ABU, Color.Empty, 0, 120, 74, 30);
                p.Kotak(Color.FromArgb(125, 125, 125), Color.Empty, 0, 165, 46, 45, 58);
            }
            if (t > 0.30 && t < 0.88)
                p.Putus(AKSEN, 1f, Pt(66, 18), Pt(234, 18), Pt(234, 130), Pt(66, 130), Pt(66, 18));
            // Before tracing starts only the cursor is drawn, and the method ends here.
            if (lacak <= 0) { p.Kursor(L(Pt(285, 140), Pt(190, 80), F(t, 0, 0.22)), (t - 0.24) / 0.10); return; }
            // Pentas has no dashed arc helper, so the dashed circle is drawn on G directly.
            using (Pen pen = new Pen(TINTA, 1.1f))
            {
                pen.DashPattern = new[] { 3f, 2f };
                // Its box 90,44,60,60 matches the circle at 120,74 with radius 30; the sweep
                // starts at the top (-90°) and closes during the first 60% of lacak.
                p.G.DrawArc(pen, 90f, 44f, 60f, 60f, -90, (float)(360 * F(lacak, 0, 0.6)));
            }
            // The rectangle begins once the circle is half done, since the two windows overlap
            // between 0.5 and 0.6.
            double garis = F(lacak, 0.5, 1);
            PointF[] denah = { Pt(165, 46), Pt(210, 46), Pt(210, 104), Pt(165, 104), Pt(165, 46) };
            // Side i appears once garis*4 passes i and is drawn to the fraction garis*4 - i,
            // capped at 1.
            for (int i = 0; i < 4; i++)
                if (garis * 4 > i)
                    p.Putus(TINTA, 1.1f, denah[i], L(denah[i], denah[i + 1],
                        Math.Min(1, garis * 4 - i)));
            p.Kursor(L(Pt(285, 140), Pt(190, 80), F(t, 0, 0.22)), (t - 0.24) / 0.10);
        }

        // ---------- Skala dan skedul ----------

        private static void JudulView(Pentas p, double x, double y, string nama, string skala, Color cSkala)
        {
            // View title marker: a small circle, a line to its right, the name above and the scale
            // below it.
            p.Lingkar(PUTIH, TINTA, 0.8f, x + 5, y + 5, 5);
            p.Garis(TINTA, 0.9f, Pt(x + 10, y + 5), Pt(x + 70, y + 5));
            p.Teks(nama, x + 12, y - 5, 7, TINTA, true, false);
            p.Teks(skala, x + 12, y + 6, 7, cSkala, false, false);
        }

        /// <summary>
        /// A sheet with two views; each view title highlights its scale in turn, then the title
        /// block lists both scales.
        /// </summary>
        private static void Skala(Pentas p, double t)
        {
            p.Sheet(10, 6, 280, 138);
            p.Kotak(Color.Empty, GARIS_MUDA, 0.6f, 24, 20, 90, 72);
            p.Kotak(Color.Empty, ABU, 0.8f, 40, 34, 58, 44);
            p.Garis(ABU, 0.8f, Pt(40, 56), Pt(98, 56));
            p.Kotak(Color.Empty, GARIS_MUDA, 0.6f, 126, 20, 120, 72);
            p.Kotak(Color.Empty, ABU, 0.8f, 140, 30, 92, 52);
            p.Garis(ABU, 0.8f, Pt(186, 30), Pt(186, 82));
            // Three steps in order: the detail scale, the plan scale, then the title block entry.
            double a = F(t, 0.15, 0.30), g = F(t, 0.35, 0.50), d = F(t, 0.55, 0.75);
            JudulView(p, 24, 100, "Detail 1", "1 : 20", a > 0 ? AKSEN : TINTA);
            JudulView(p, 126, 100, "Level 1", "1 : 100", g > 0 ? AKSEN : TINTA);
            // Nothing more is drawn until the last step starts.
            if (d <= 0) return;
            // Skala lembar di blok judul.
            p.Kotak(Color.Empty, AKSEN, 1f, 202, 124, 82, 13);
            // This box sits over the title block that Sheet draws at the lower right.
            p.Teks("1 : 20, 1 : 100", 205, 126, 7, AKSEN, false, false);
        }

        /// <summary>
        /// Three door elevations appear one by one on a sheet, each followed by its own small
        /// table.
        /// </summary>
        private static void SchedPintu(Pentas p, double t)
        {
            p.Sheet(10, 4, 280, 142);
            string[] mark = { "P1", "P2", "P3" };
            double[] lebar = { 18, 16, 26 };
            string[] w = { "900", "800", "1300" };
            for (int i = 0; i < 3; i++)
            {
                // Door i appears at 0.10 + 0.22i and its table 0.10 later.
                double d = F(t, 0.10 + i * 0.22, 0.22 + i * 0.22);
                double tabel = F(t, 0.20 + i * 0.22, 0.32 + i * 0.22);
                // Doors that have not started are skipped, and so are their tables.
                if (d <= 0) continue;
                // Doors are spaced 72 apart, centered at x 50, 122, 194; l is the drawn width.
                double cx = 50 + i * 72, l = lebar[i], y0 = 22;
                p.Teks(mark[i], cx, 14, 8, AKSEN, true, true);
                p.Kotak(PUTIH, TINTA, 1f, cx - l / 2, y0, l, 46);
                // The dashed swing triangle points to the right jamb at mid-height.
                p.Putus(ABU, 0.6f, Pt(cx - l / 2, y0 + 46), Pt(cx + l / 2, y0 + 23), Pt(cx - l / 2, y0));
                p.Garis(TINTA, 0.6f, Pt(cx - l / 2, y0 + 52), Pt(cx + l / 2, y0 + 52));
                p.Garis(TINTA, 0.6f, Pt(cx - l / 2 - 1.5, y0 + 53.5), Pt(cx - l / 2 + 1.5, y0 + 50.5));
                p.Garis(TINTA, 0.6f, Pt(cx + l / 2 - 1.5, y0 + 53.5), Pt(cx + l / 2 + 1.5, y0 + 50.5));
                p.Teks(w[i], cx, y0 + 58, 6.5f, TINTA, false, true);
                // Each table is 60 wide, centered under its door; the 10-high rows hold Mark,
                // Width and Height.
                if (tabel > 0)
                    p.Tabel(cx - 30, 92, new[] { 30.0, 30.0 }, 10, new[]
                    {
                        new[] { "Mark", mark[i] }, new[] { "Width", w[i] }, new[] { "Height", "2100" }
                    }, null, null);
            }
        }

        /// <summary>
        /// A room is highlighted and given a callout, then enlarged views with reference tags
        /// appear.
        /// </summary>
        private static void Enlarge(Pentas p, double t)
        {
            // Ruang disorot dan diberi callout, lalu tampilan perbesarannya muncul.
            double sorot = F(t, 0.18, 0.22);
            // The highlight fills room 102 between the partitions at 55 and 100, drawn before the
            // plan lines so they stay visible.
            if (sorot > 0) p.Kotak(AKSEN_MUDA, AKSEN_MUDA, 0, 56, 31, 43, 58);
            p.Kotak(Color.Empty, TINTA, 1.8f, 10, 30, 135, 60);
            p.Garis(TINTA, 1.8f, Pt(55, 30), Pt(55, 90));
            p.Garis(TINTA, 1.8f, Pt(100, 30), Pt(100, 90));
            p.Teks("101", 32, 60, 8, ABU, false, true);
            p.Teks("102", 78, 60, 8, sorot > 0 ? AKSEN : ABU, false, true);
            p.Teks("103", 122, 60, 8, ABU, false, true);
            // The callout box surrounds the highlighted room, with a section line and two
            // arrowheads.
            if (F(t, 0.30, 0.45) > 0)
            {
                p.Kotak(Color.Empty, AKSEN, 1f, 51, 26, 53, 68);
                p.Garis(AKSEN, 1f, Pt(48, 72), Pt(107, 72));
                p.Isi(AKSEN, Pt(48, 72), Pt(52, 67), Pt(52, 72));
                p.Isi(AKSEN, Pt(107, 72), Pt(103, 67), Pt(103, 72));
            }
            // The arrow to the enlarged views grows over t 0.45..0.60.
            p.Panah(Pt(108, 56), Pt(128, 56), TINTA, F(t, 0.45, 0.60));
            // Two enlarged panels on the right: a plan with a door gap, and a section below it.
            double buka = F(t, 0.50, 0.75);
            if (buka > 0)
            {
                p.Kotak(PUTIH, ABU, 0.8f, 165, 8, 120, 70);
                // Denah yang diperbesar, lalu potongannya.
                p.Garis(TINTA, 2.4f, Pt(190, 18), Pt(260, 18), Pt(260, 68), Pt(222, 68));
                // The plan wall leaves a gap from 208 to 222 for the 14-wide door centered at 215.
                p.Garis(TINTA, 2.4f, Pt(208, 68), Pt(190, 68), Pt(190, 18));
                p.PintuDenah(215, 68, 14, TINTA);
                p.Kotak(PUTIH, ABU, 0.8f, 165, 86, 120, 58);
                p.Garis(TINTA, 2f, Pt(180, 132), Pt(270, 132));
                p.Garis(TINTA, 2f, Pt(180, 100), Pt(270, 100));
                p.Garis(TINTA, 2f, Pt(185, 100), Pt(185, 132));
                p.Garis(TINTA, 2f, Pt(265, 100), Pt(265, 132));
            }
            // Leaders and keynote tags are the last step.
            if (F(t, 0.75, 0.90) > 0)
            {
                p.Garis(AKSEN, 0.7f, Pt(240, 30), Pt(258, 24));  // garis rujukan
                p.Tag("09 30 13", 268, 24, AKSEN);
                p.Garis(AKSEN, 0.7f, Pt(220, 110), Pt(244, 116));
                p.Tag("09 21 16", 260, 116, AKSEN);
            }
            // The cursor reaches the room during t 0..0.16 and clicks at 0.18, just before the
            // highlight starts at 0.18.
            p.Kursor(L(Pt(150, 140), Pt(88, 42), F(t, 0, 0.16)), (t - 0.18) / 0.10);
        }

        /// <summary>
        /// Six doors in two rows receive the same tag one after another; a dimension line stays
        /// fixed at the side.
        /// </summary>
        private static void AutoTag(Pentas p, double t)
        {
            // Denah dengan dua baris pintu.
            p.Kotak(Color.Empty, TINTA, 2.4f, 20, 14, 260, 120);
            // The top-left corner of each door box, in tagging order.
            double[][] jalur = {
                new[]{45.0, 40}, new[]{115.0, 40}, new[]{185.0, 40},
                new[]{45.0, 95}, new[]{115.0, 95}, new[]{185.0, 95}
            };
            for (int i = 0; i < jalur.Length; i++)
            {
                // Door i is tagged starting at 0.12 + 0.11i.
                double d = F(t, 0.12 + i * 0.11, 0.20 + i * 0.11);
                p.Kotak(ATAS, TINTA, 0.9f, jalur[i][0], jalur[i][1], 36, 18);
                // A small leaf box centered under each door.
                p.Kotak(Color.Empty, ABU, 0.6f, jalur[i][0] + 12, jalur[i][1] + 20, 12, 7); // daun
                if (d > 0) p.Tag("D1", jalur[i][0] + 18, jalur[i][1] - 9, AKSEN);
            }
            // Dimensi.
            p.Garis(TINTA, 0.6f, Pt(250, 30), Pt(250, 118));
            // Slanted ticks at both ends of the vertical dimension line, 88 units long.
            p.Garis(TINTA, 0.6f, Pt(248.5, 31.5), Pt(251.5, 28.5));
            p.Garis(TINTA, 0.6f, Pt(248.5, 119.5), Pt(251.5, 116.5));
            p.Teks("4800", 254, 70, 6.5f, TINTA, false, false);
        }

        /// <summary>
        /// Three sheet rows are reordered by dragging the last one to the top, then renumbered.
        /// </summary>
        private static void KelolaSheet(Pentas p, double t)
        {
            string[] lembar = { "Level 1", "Level 2", "Section 1" };
            double turun = F(t, 0.2, 0.55);
            // Renumbering is a short step after the drag ends.
            double ganti = F(t, 0.6, 0.7); // penomoran usai seret (A-101..103)
            p.Kotak(KEPALA, ABU, 0.6f, 60, 24, 180, 16);
            p.Teks("Number", 66, 26, 7.5f, TINTA, true, false);
            p.Teks("Name", 130, 26, 7.5f, TINTA, true, false);
            // urut gives each row's final slot: row 0 goes to slot 1, row 1 to slot 2, and row 2
            // (Section 1) to slot 0.
            int[] urut = { 1, 2, 0 };
            for (int i = 0; i < 3; i++)
            {
                // Row tops are 22 apart from y = 40; each row slides from its start slot to its
                // final slot as turun goes from 0 to 1.
                double y = L(40 + i * 22, 40 + urut[i] * 22, turun);
                // Before renumbering the number follows the original order; afterward it follows
                // the new slot, so Section 1 becomes A-101.
                string nomor = "A-10" + (ganti > 0 ? (urut[i] + 1) : (i + 1));
                // Baris yang sedang diseret disorot.
                p.Kotak(i == 2 && turun > 0 && turun < 1 ? AKSEN_MUDA : PUTIH, ABU, 0.6f, 60, y, 180, 22);
                p.Teks(nomor, 66, y + 6, 8, ganti > 0 ? AKSEN : TINTA, false, false);
                p.Teks(lembar[i], 130, y + 6, 8, TINTA, false, false);
            }
            // The cursor first reaches (200, 95), the middle of row 2 (40 + 2*22 + 11), then drags
            // up to 51, the middle of slot 0, together with the row.
            p.Kursor(t < 0.2 ? L(Pt(260, 140), Pt(200, 95), F(t, 0, 0.12))
                             : L(Pt(200, 95), Pt(200, 51), turun), (t - 0.13) / 0.08);
        }

        /// <summary>
        /// Both glyphs share one scene and differ only in the label text.
        /// </summary>
        private static void LegTag(Pentas p, double t) { LegendKomp(p, t, "P1"); }
        private static void LegKey(Pentas p, double t) { LegendKomp(p, t, "08 14 16"); }

        /// Komponen legend dipilih, lalu label diletakkan dengan leader.
        private static void LegendKomp(Pentas p, double t, string isi)
        {
            // The component highlights from t 0.25, after the first click ring starts at 0.22.
            bool masuk = t >= 0.25;
            Color c = masuk ? AKSEN : TINTA;
            p.Kotak(PUTIH, c, masuk ? 1.4f : 1f, 70, 20, 50, 110);
            // Dashed swing lines meet at the mid-height of the right edge.
            p.Putus(masuk ? AKSEN : ABU, 0.7f, Pt(70, 130), Pt(120, 75), Pt(70, 20)); // arah bukaan
            // Garis lantai.
            p.Garis(GARIS_MUDA, 0.8f, Pt(40, 130), Pt(150, 130));
            PointF rujukan = Pt(100, 70); // titik klik pada komponen
            PointF label = Pt(200, 45);   // tempat label
            // The cursor moves to the component until t 0.3, then carries the label to its place
            // over t 0.32..0.55.
            PointF posKursor = t < 0.3 ? L(Pt(270, 135), rujukan, F(t, 0, 0.2))
                                       : L(rujukan, label, F(t, 0.32, 0.55));
            if (t >= 0.6)
            {
                // The leader runs from a point on the component's right edge to the label
                // position, with a dot at its start.
                p.Garis(AKSEN, 0.8f, Pt(120, 62), label);   // leader
                p.Lingkar(AKSEN, AKSEN, 0, 120, 62, 1.6);   // ujung leader
                p.Teks(isi, label.X + 2, label.Y - 12, 9, AKSEN, false, false);
                // The underline length grows with the text: 8 plus 5 per character, so a
                // 2-character label gets 18.
                p.Garis(AKSEN, 0.8f, label, Pt(label.X + 8 + isi.Length * 5, label.Y));
            }
            // Two clicks: one on the component from t 0.22, and one at the label position from t
            // 0.57.
            p.Kursor(posKursor, t < 0.4 ? (t - 0.22) / 0.10 : (t - 0.57) / 0.10);
        }

        /// <summary>
        /// A steel I-beam is shown in 3D, then a drawing sheet with its length, then a bar cutting
        /// layout.
        /// </summary>
        private static void Baja(Pentas p, double t)
        {
            // Balok baja profil I, lalu gambar kerja dan pemotongan batang.
            p.S = 7; p.CX = 22; p.CY = 70;
            // The projection is changed for this frame only; the Pentas is created again for every
            // frame.
            p.Balok(0, 0, 0, 14, 3, 0.5, false); // sayap bawah
            p.Balok(0, 1.25, 0.5, 14, 0.5, 2.5, false); // web
            p.Balok(0, 0, 3, 14, 3, 0.5, false); // sayap atas
            // Two bolt circles on the web face at y = 1.25.
            for (int i = 0; i < 2; i++) // baut web
            {
                PointF q = p.P(1 + i * 0.8, 1.25, 1.6);
                p.Lingkar(PUTIH, TINTA, 0.6f, q.X, q.Y, 1.3);
            }
            // The arrow to the sheet grows over t 0.10..0.25.
            p.Panah(Pt(118, 80), Pt(140, 80), TINTA, F(t, 0.10, 0.25));
            double set = F(t, 0.25, 0.50);
            double potong = F(t, 0.55, 0.85);
            // The sheet and everything after it wait for the set step.
            if (set <= 0) return;
            // The sheet fills the right half, from x 146 to 292.
            p.Sheet(146, 8, 146, 134);
            // Tampak balok dengan dimensi.
            p.Kotak(PUTIH, TINTA, 0.9f, 156, 30, 124, 14);
            p.Garis(TINTA, 0.6f, Pt(156, 32.5), Pt(280, 32.5));
            p.Garis(TINTA, 0.6f, Pt(156, 41.5), Pt(280, 41.5));
            p.Lingkar(PUTIH, TINTA, 0.6f, 161, 37, 1.5);
            p.Lingkar(PUTIH, TINTA, 0.6f, 167, 37, 1.5);
            p.Garis(TINTA, 0.6f, Pt(156, 52), Pt(280, 52));
            p.Garis(TINTA, 0.6f, Pt(154.5, 53.5), Pt(157.5, 50.5));
            p.Garis(TINTA, 0.6f, Pt(278.5, 53.5), Pt(281.5, 50.5));
            p.Teks("4800", 218, 58, 6.5f, TINTA, false, true);
            p.Teks("B1", 156, 17, 8, AKSEN, true, false);
            if (potong <= 0) return;
            // Pemotongan batang 12000: potongan terpakai, sisanya diarsir.
            p.Teks("12000", 156, 72, 6.5f, ABU, false, false);
            p.Kotak(Color.Empty, TINTA, 0.8f, 156, 84, 124, 12);
            // Two 4800 pieces are cut from a 12000 bar drawn 124 wide, so each piece is
            // 124*4800/12000 = 49.6 wide. The first appears when potong passes 0 and the second
            // after 0.5.
            for (int i = 0; i < 2; i++)
                if (potong * 2 > i)
                {
                    // Piece i starts at 156 + 49.6i; the labels are centered at +24.8.
                    p.Kotak(AKSEN_MUDA, AKSEN, 0.8f, 156 + i * 49.6, 84, 49.6, 12);
                    p.Teks("B1", 156 + i * 49.6 + 24.8, 90, 7, AKSEN, false, true);
                }
            // After both cuts the leftover 255.2..280 (24.8 wide, 2400 in scale) is hatched.
            if (potong >= 1)
                p.Arsir(HatchStyle.ForwardDiagonal, ABU, Pt(255.2, 84), Pt(280, 84), Pt(280, 96), Pt(255.2, 96));
        }

        /// <summary>
        /// A wireframe of imported lines turns into a solid object, which is then selected.
        /// </summary>
        private static void Konversi(Pentas p, double t)
        {
            // Garis impor dikonversi menjadi elemen solid.
            p.S = 11; p.CX = 150; p.CY = 58;
            // rangka is the conversion progress over t 0.35..0.6.
            double rangka = F(t, 0.35, 0.6);
            // The wireframe fades to a light color once conversion starts and disappears when
            // rangka reaches 1.
            if (rangka < 1) // rangka garis impor
            {
                // The wireframe lightens as soon as conversion begins and is no longer drawn once
                // rangka reaches 1.
                Color dua = rangka > 0 ? GARIS_MUDA : ABU;
                Jala(p, dua, 0, 0, 0, 8, 3, 1);
                Jala(p, dua, 0, 0, 1, 1, 3, 3);
            }
            // The solid boxes appear at the same moment; the two shapes are a base and a back.
            if (rangka > 0)
            {
                // The solid is selected from t 0.75.
                bool pilih = t > 0.75;
                p.Balok(0, 0, 0, 8, 3, 1, pilih);
                p.Balok(0, 0, 1, 1, 3, 3, pilih);
            }
            // Label status di bawah benda.
            p.Teks(rangka >= 1 ? "Furniture" : "Import", 150, 132, 8, rangka >= 1 ? AKSEN : ABU, false, true);
        }

        /// Kuboid kisi: rusuk tipis, tanpa muka (garis impor).
        private static void Jala(Pentas p, Color c, double x, double y, double z, double dx, double dy, double dz)
        {
            // Outlines the same three visible faces as Balok, without fills.
            double x2 = x + dx, y2 = y + dy, z2 = z + dz;
            PointF[][] muka = {
                new[] { p.P(x, y2, z), p.P(x2, y2, z), p.P(x2, y2, z2), p.P(x, y2, z2) },
                new[] { p.P(x2, y, z), p.P(x2, y2, z), p.P(x2, y2, z2), p.P(x2, y, z2) },
                new[] { p.P(x, y, z2), p.P(x2, y, z2), p.P(x2, y2, z2), p.P(x, y2, z2) }
            };
            // Each face is drawn as a closed outline plus one diagonal from corner 0 to corner 2.
            foreach (PointF[] m in muka)
            {
                p.Garis(c, 0.6f, m[0], m[1], m[2], m[3], m[0]);
                p.Garis(c, 0.6f, m[0], m[2]);
            }
        }

        /// <summary>
        /// A railing whose balusters highlight left to right, after which a parts table appears row
        /// by row.
        /// </summary>
        private static void Baluster(Pentas p, double t)
        {
            p.Garis(TINTA, 2.2f, Pt(12, 40), Pt(168, 40));    // handrail
            p.Garis(GARIS_MUDA, 1.2f, Pt(8, 120), Pt(172, 120));   // lantai
            // Nine vertical members spaced 18.5 apart from x = 16, so the last sits at 164.
            int n = 9;
            for (int i = 0; i < n; i++)
            {
                double x = 16 + i * 18.5;
                // The first and last members are end posts, drawn thicker and reaching 4 above the
                // handrail.
                bool tiang = i == 0 || i == n - 1;
                // Member i highlights at 0.10 + 0.05i; the last starts at 0.50.
                Color c = F(t, 0.10 + i * 0.05, 0.13 + i * 0.05) > 0 ? AKSEN : TINTA;
                p.Garis(c, tiang ? 4f : 1.4f, Pt(x, tiang ? 36 : 40), Pt(x, 120));
            }
            double meja = F(t, 0.60, 0.90);
            if (meja <= 0) return;
            string[][] graf = {
                new[]{"Role", "H", "Qty"},
                new[]{"Start Post", "1100", "1"}, new[]{"Regular", "1000", "7"}, new[]{"End Post", "1100", "1"}
            };
            // The header plus round(meja*3) data rows; meja 0.5 gives 1 + Math.Round(1.5) = 3
            // rows.
            string[][] sel = new string[1 + (int)Math.Round(meja * 3)][];
            // Copies row references only; the row arrays themselves are shared with graf.
            Array.Copy(graf, sel, sel.Length);
            p.Tabel(180, 40, new[] { 50.0, 28, 26 }, 14, sel, KepalaAbu, null);
        }

        /// <summary>
        /// Columns are placed at every wall corner and junction, then intermediate columns fill
        /// long spans, with a dimension showing the maximum spacing.
        /// </summary>
        private static void KolomPraktis(Pentas p, double t)
        {
            // Three thick walls form a T-shaped layout; corner and junction points are listed
            // below in the same coordinates.
            DindingTebal(p, 20, 35, 280, 35);
            DindingTebal(p, 280, 35, 280, 130);
            DindingTebal(p, 120, 35, 120, 130);
            // Kolom otomatis di tiap pertemuan dinding.
            double[][] pojok = {
                new[]{20.0, 35}, new[]{120.0, 35}, new[]{280.0, 35}, new[]{120.0, 130}, new[]{280.0, 130}
            };
            // Each corner column appears 0.06 after the previous one.
            for (int i = 0; i < pojok.Length; i++)
                if (F(t, 0.12 + i * 0.06, 0.16 + i * 0.06) > 0)
                    p.Kotak(AKSEN, AKSEN, 0, pojok[i][0] - 4, pojok[i][1] - 4, 8, 8);
            // Kolom antara dengan jarak maksimum.
            double[][] bagi = {
                new[]{70.0, 35}, new[]{173.3, 35}, new[]{226.7, 35}, new[]{120, 82.5}, new[]{280, 82.5}
            };
            // The intermediate columns appear one at a time as tumbuh passes i/5.
            double tumbuh = F(t, 0.55, 0.75);
            // 70 is the middle of 20..120, 173.3 and 226.7 split 120..280 into thirds of ≈53.3,
            // and 82.5 is the middle of 35..130.
            for (int i = 0; i < bagi.Length; i++)
                if (tumbuh * bagi.Length > i)
                    p.Kotak(AKSEN, AKSEN, 0, bagi[i][0] - 4, bagi[i][1] - 4, 8, 8);
            // The spacing dimension appears only in the last fifth of the animation.
            if (t <= 0.80) return;
            p.Garis(TINTA, 0.6f, Pt(120, 20), Pt(173.3, 20));
            p.Garis(TINTA, 0.6f, Pt(118.5, 21.5), Pt(121.5, 18.5));
            p.Garis(TINTA, 0.6f, Pt(171.8, 21.5), Pt(174.8, 18.5));
            // The label is centered over the 120..173.3 span.
            p.Teks("≤ 3000", 146.6, 12, 6.5f, TINTA, false, true);
        }

        /// <summary>
        /// A 6-wide wall band centered on its axis line, extended 3 past each end so that meeting
        /// walls overlap at the corners.
        /// </summary>
        private static void DindingTebal(Pentas p, double x0, double y0, double x1, double y1)
        {
            // Horizontal when y0 and y1 match within 0.01; any other input is drawn as vertical
            // from x0.
            if (Math.Abs(y1 - y0) < 0.01)
                p.Kotak(PUTIH, TINTA, 0.8f, x0 - 3, y0 - 3, (x1 - x0) + 6, 6);
            else
                p.Kotak(PUTIH, TINTA, 0.8f, x0 - 3, y0 - 3, 6, (y1 - y0) + 6);
        }

        /// <summary>
        /// A plan drawn in per-layer colors turns single-color with one layer entry.
        /// </summary>
        private static void Layer0(Pentas p, double t)
        {
            // Warna per layer berubah menjadi satu layer 0.
            bool warnaLayer = F(t, 0.40, 0.6) >= 0.5;
            // warnaLayer turns true at F >= 0.5, which for this symmetric smoothstep is exactly t
            // = 0.5; from then on every stroke uses TINTA.
            Color cM = warnaLayer ? TINTA : D_MERAH, cK = warnaLayer ? TINTA : D_KUNING, cH = warnaLayer ? TINTA : D_HIJAU, cF = warnaLayer ? TINTA : D_CYAN;
            p.Garis(cM, 1.6f, Pt(20, 20), Pt(170, 20), Pt(170, 130), Pt(20, 130), Pt(20, 20));
            p.Garis(cM, 1.6f, Pt(95, 20), Pt(95, 70));
            p.Garis(cK, 1f, Pt(95, 70), Pt(113, 70)); // daun pintu
            p.Busur(cK, 0.7f, 95, 70, 18, 0, 90);
            p.Garis(cM, 1.6f, Pt(95, 88), Pt(95, 130));
            p.Garis(cH, 1f, Pt(35, 95), Pt(75, 95), Pt(75, 115), Pt(35, 115), Pt(35, 95));
            p.Garis(cH, 1f, Pt(120, 35), Pt(155, 35), Pt(155, 55), Pt(120, 55), Pt(120, 35));
            p.Teks("KITCHEN", 112, 104, 7, cF, false, false);
            string[] nama = { "A-WALL", "A-DOOR", "A-FURN", "A-TEXT" };
            p.Kotak(PUTIH, ABU, 0.6f, 190, 20, 95, 70);
            // The legend lists four colored layers before the switch and a single "0" entry after
            // it.
            if (!warnaLayer)
            {
                for (int i = 0; i < 4; i++)
                {
                    p.Kotak(new[] { D_MERAH, D_KUNING, D_HIJAU, D_CYAN }[i], TINTA, 0.5f, 197, 28 + i * 15, 8, 8);
                    p.Teks(nama[i], 211, 26 + i * 15, 7.5f, TINTA, false, false);
                }
            }
            else // semua di layer 0
            {
                p.Kotak(TINTA, TINTA, 0.5f, 197, 28, 8, 8);
                p.Teks("0", 211, 26, 7.5f, AKSEN, true, false);
            }
        }

        /// <summary>
        /// Ground profile with a road line: the road extends, a cut is excavated and a fill pad is
        /// built, each with a retaining wall.
        /// </summary>
        private static void Jalan(Pentas p, double t)
        {
            // The ground profile from left to right; y grows downward, so the ground falls toward
            // the right.
            PointF[] rel = { Pt(10, 50), Pt(80, 58), Pt(150, 78), Pt(220, 98), Pt(290, 108) };
            // Three steps: road extension, then the cut, then the fill.
            double mundur = F(t, 0.10, 0.35), cetak = F(t, 0.45, 0.65), buat = F(t, 0.65, 0.85);
            // The ground area is closed by two points at the bottom.
            List<PointF> tanah = new List<PointF>(rel);
            tanah.Add(Pt(290, 140));
            tanah.Add(Pt(10, 140));
            // The ground fill is drawn before the profile line so the line stays on top.
            p.Isi(KEPALA, tanah.ToArray());
            p.Garis(ABU, 1f, rel);
            // Galian: tanah di atas elevasi jalan dibuang.
            if (cetak > 0)
            {
                // The cut erases to the background color the ground between x 95 and 150 above the
                // road level y = 80.
                p.Hapus(Pt(95, 80), Pt(95, 59.6), Pt(150, 77.4), Pt(150, 80));
                p.Putus(ABU, 0.7f, Pt(95, 59.7), Pt(150, 78));
                // The cut wall at x = 95 rises from 80 to 56 as cetak goes from 0 to 1.
                p.Garis(TINTA, 2.4f, Pt(95, 86), Pt(95, L(80, 56, cetak)));
            }
            // Timbunan di bawah elevasi jalan.
            if (buat > 0)
            {
                // The fill pad starts along the sloping ground near x = 150 and its right edge
                // grows down to 93.7 at x = 205.
                PointF[] pad = { Pt(150, 80), Pt(205, 80), Pt(205, L(80, 93.7, buat)), Pt(150, 78) };
                p.Isi(GARIS_MUDA, pad);
                p.Arsir(HatchStyle.WideUpwardDiagonal, ABU, pad);
                // The fill wall at x = 205 extends downward with the pad.
                p.Garis(TINTA, 2.4f, Pt(205, 74), Pt(205, L(80, 100, buat)));
            }
            // The road is drawn last so it lies over the cut and the fill; it grows from x 100 to
            // 200.
            if (mundur > 0) p.Garis(AKSEN, 3.4f, Pt(100, 80), Pt(Peraga.L(100, 200, mundur), 80));
        }

        /// <summary>
        /// A slab band with an opening that moves from x 90 to 150 while a highlighted box is
        /// dragged onto it.
        /// </summary>
        private static void Pad(Pentas p, double t)
        {
            // muncul is the opening's left edge; it stays at 90 until t 0.6, then slides to 150.
            double muncul = 90 + F(t, 0.6, 0.85) * 60;
            double lebar = 60;
            // The box highlights first, then moves down onto the slab.
            double sorot = F(t, 0.15, 0.30), seret = F(t, 0.35, 0.50);
            // The hatched slab is drawn on G directly because Pentas has no rectangle hatch
            // helper.
            using (HatchBrush hb = new HatchBrush(HatchStyle.DottedGrid, ABU, KANAN))
                p.G.FillRectangle(hb, 20, 60, 260, 16);
            p.Kotak(Color.Empty, TINTA, 1f, 20, 60, 260, 16);
            // Once dragging starts, the opening is erased to the background and its two edges are
            // redrawn.
            if (seret > 0) // lubang: kosong (warna latar)
            {
                // The erased area reaches one unit beyond the slab's top and bottom edges so that
                // its outline is removed too.
                p.Hapus(Pt(muncul, 59), Pt(muncul + lebar, 59), Pt(muncul + lebar, 77), Pt(muncul, 77));
                p.Garis(TINTA, 1f, Pt(muncul, 60), Pt(muncul, 76));
                p.Garis(TINTA, 1f, Pt(muncul + lebar, 60), Pt(muncul + lebar, 76));
            }
            // The highlighted box is drawn after the erase, so it stays visible over the opening.
            if (sorot > 0)
                p.Kotak(AKSEN_MUDA, AKSEN, 1.2f, muncul, L(110, 60, seret), lebar, 40);
        }

        /// <summary>
        /// A three-layer wall is selected, then split into separate layers that move apart; a door
        /// opening cuts through all of them.
        /// </summary>
        private static void Pecah(Pentas p, double t)
        {
            double sorot = F(t, 0.22, 0.25);
            double belah = F(t, 0.40, 0.70);
            // The outer layers move up to 5 units away from the core.
            double sela = 5 * belah;
            double[] h = { 6, 18, 6 };
            // The layer tops: the two 6-high skins and the 18-high core between them.
            double[] y = { 50 - sela, 56, 74 + sela };
            for (int i = 0; i < 3; i++)
            {
                // The core is gray and hatched; all layer edges turn accent after t 0.75.
                p.Kotak(i == 1 ? Color.FromArgb(210, 210, 210) : ATAS,
                    t > 0.75 ? AKSEN : TINTA, 0.8f, 20, y[i], 260, h[i]);
                if (i == 1)
                    p.Arsir(HatchStyle.WideUpwardDiagonal, ABU,
                        Pt(20, y[1]), Pt(280, y[1]), Pt(280, y[1] + 18), Pt(20, y[1] + 18));
            }
            // Lubang pintu menembus semua lapisan.
            p.Hapus(Pt(140, 50 - sela - 1), Pt(162, 50 - sela - 1), Pt(162, 81 + sela), Pt(140, 81 + sela));
            // The erase above spans every layer including the gaps; the door's hinge line is at
            // the core top, y = 56.
            p.PintuDenah(151, 56, 22, TINTA);
            // The selection outline shows only while the wall is still one piece.
            if (sorot > 0 && belah <= 0)
                p.Kotak(Color.Empty, AKSEN, 1.6f, 20, 50, 260, 30);
            p.Kursor(L(Pt(285, 140), Pt(80, 62), F(t, 0, 0.2)), (t - 0.22) / 0.10);
        }

        /// <summary>
        /// A plan plane and a slanted side plane; after a click, the slanted grid lines straighten
        /// to match the plan grid.
        /// </summary>
        private static void GridTegak(Pentas p, double t)
        {
            // Bidang denah dan bidang sisi.
            PointF[] bid = { Pt(20, 20), Pt(150, 20), Pt(150, 130), Pt(20, 130) };
            // The side plane's top edge rises from y 20 at x 150 to y 55 at x 280.
            PointF[] sisi = { Pt(150, 20), Pt(280, 55), Pt(280, 130), Pt(150, 130) };
            // aktif is the click moment; tilik is the straightening over t 0.35..0.75.
            double aktif = F(t, 0.22, 0.25);
            double tilik = F(t, 0.35, 0.75);
            // Bidang sisi disorot setelah diklik.
            p.Bidang(KACA, TINTA, 1f, bid);
            p.Bidang(KACA, aktif > 0 ? AKSEN : TINTA, aktif > 0 ? 1.5f : 1f, sisi);
            for (int i = 1; i < 5; i++) // grid denah vertikal
                p.Garis(TINTA, 1f, Pt(20 + i * 26, 20), Pt(20 + i * 26, 130));
            p.Garis(TINTA, 1f, Pt(20, 75), Pt(150, 75)); // grid denah mendatar
            // Grid di bidang sisi diluruskan; biru setelah selesai.
            Color gS = tilik >= 1 ? AKSEN : TINTA;
            // Four grid lines on the side plane, 26 apart like the plan grid.
            for (int i = 1; i < 5; i++)
            {
                // az is the top edge's y at x = tz, following its slope of 35/130; for tz = 176
                // that is 20 + 26*35/130 = 27.
                double tz = 150 + i * 26, az = 20 + (tz - 150) * 35.0 / 130;
                // The lean offset shrinks from 12 to 0; at 0 the line is vertical from the top
                // edge down to y 130.
                double da = L(12, 0, tilik); // grid miring -> lurus
                p.Garis(gS, 1f, Pt(tz + da, az + da * 0.27), Pt(tz - da, 130));
            }
            // The horizontal grid line slopes from 61 to 89 at first and levels out at 75, the
            // plan grid's height.
            p.Garis(gS, 1f, Pt(150, L(61, 75, tilik)), Pt(280, L(89, 75, tilik)));
            p.Kursor(L(Pt(285, 145), Pt(215, 100), F(t, 0, 0.2)), (t - 0.22) / 0.10);
        }

        /// <summary>
        /// A transparent column is selected, then stirrups appear from bottom to top and U-shaped
        /// bars grow, closed by top bars.
        /// </summary>
        private static void Rebar(Pentas p, double t)
        {
            // Kolom 4 x 3 x 11 satuan.
            p.S = 9; p.CX = 150; p.CY = 112;
            // Column size in model units: 4 by 3 by 11 high.
            double l = 4, d = 3, tg = 11;
            // Selection highlight only between t 0.20 and 0.40.
            bool dipilih = t >= 0.20 && t < 0.40;
            Color c = dipilih ? AKSEN : ABU;
            float w = dipilih ? 1.3f : 0.8f;
            // Kolom transparan: rusuk bawah, atas, dan sudut.
            p.Garis(c, w, p.P(0, 0, 0), p.P(l, 0, 0), p.P(l, d, 0), p.P(0, d, 0), p.P(0, 0, 0));
            p.Garis(c, w, p.P(0, 0, tg), p.P(l, 0, tg), p.P(l, d, tg), p.P(0, d, tg), p.P(0, 0, tg));
            // The four vertical edges at the corners.
            double[][] sudut = { new[]{0d, 0d}, new[]{l, 0}, new[]{l, d}, new[]{0, d} };
            foreach (double[] xy in sudut)
                p.Garis(c, w, p.P(xy[0], xy[1], 0), p.P(xy[0], xy[1], tg));
            // 9 sengkang muncul berurutan dari bawah ke atas.
            for (int i = 0; i < 9; i++)
            {
                // Stirrup i appears at 0.30 + 0.035i.
                if (F(t, 0.30 + i * 0.035, 0.33 + i * 0.035) <= 0) continue;
                // The stirrups are spread evenly from z 0.7 to 10.3, a spacing of (11 - 1.4)/8 =
                // 1.2.
                double z = 0.7 + i * (tg - 1.4) / 8;
                p.Garis(AKSEN, 1.6f, p.P(0.45, 0.45, z), p.P(l - 0.45, 0.45, z),
                    p.P(l - 0.45, d - 0.45, z), p.P(0.45, d - 0.45, z), p.P(0.45, 0.45, z));
            }
            // Tulangan memanjang berbentuk U di dua sisi, tumbuh ke atas;
            // ditutup batang atas setelah penuh.
            double ikat = F(t, 0.68, 0.88);
            if (ikat > 0)
            {
                // The bar tops rise from 0.8 to tg - 0.8 = 10.2 with ikat.
                double tb = 0.8 + (tg - 1.6) * ikat;
                for (int i = 0; i < 2; i++)
                {
                    // One bar on each side: x = 0.8 and x = l - 0.8 = 3.2.
                    double x = 0.8 + i * (l - 1.6);
                    p.Garis(TINTA, 1.6f, p.P(x, d - 0.8, tb), p.P(x, d - 0.8, 0.8),
                        p.P(x, 0.8, 0.8), p.P(x, 0.8, tb)); // batang bawah + U
                    // The top bar closes each U only when it reaches full height.
                    if (ikat >= 1)
                        p.Garis(TINTA, 1.6f, p.P(x, 0.8, tg - 0.8), p.P(x, d - 0.8, tg - 0.8)); // batang atas
                }
            }
            // The cursor moves to the column's upper part and clicks at 0.18, just before the
            // selection starts at 0.20.
            p.Kursor(L(Pt(285, 140), p.P(l, 0, tg * 0.6), F(t, 0, 0.16)), (t - 0.18) / 0.10);
        }

        /// <summary>
        /// A report with one row per tool appears row by row, with added, changed and removed
        /// counts, a check mark, or a warning on the last row.
        /// </summary>
        private static void Auditor(Pentas p, double t)
        {
            string[] nama = { "Auto Tag", "Rebar Automation", "Clash Report", "Steel Cutting" };
            string[][] data = {
                new[]{"+48", "0", "0"}, new[]{"+218", "0", "0"}, new[]{"0", "0", "0"}, new[]{"+36", "4", "2"}
            };
            p.Kotak(KEPALA, ABU, 0.6f, 20, 20, 260, 16);
            p.Teks("+", 168, 22, 8, TINTA, true, false);
            p.Teks("~", 200, 22, 8, TINTA, true, false);
            p.Teks("-", 232, 22, 8, TINTA, true, false);
            // Row r appears at 0.1 + 0.16r; rows not yet shown are skipped.
            for (int r = 0; r < 4; r++)
            {
                if (F(t, 0.1 + r * 0.16, 0.18 + r * 0.16) <= 0) continue;
                // Rows are spaced by BINGKAI (24), matching the 24-high row box below; changing
                // BINGKAI would also change this spacing.
                double y = 36 + r * BINGKAI;
                p.Kotak(PUTIH, ABU, 0.6f, 20, y, 260, 24);
                p.Teks(nama[r], 28, y + 6, 8, TINTA, false, false);
                for (int k = 0; k < 3; k++)
                    p.Teks(data[r][k], 166 + k * 32, y + 6, 8, TINTA, false, false);
                // Only the last row gets the warning sign; the others get a check mark.
                if (r == 3) Seru(p, 268, y + 5); // peringatan
                else p.Garis(TINTA, 1.4f, Pt(262, y + 12), Pt(266, y + 16), Pt(273, y + 8)); // cawang
            }
        }

        /// <summary>
        /// Warning sign: an accent triangle with its apex at x, y, 13 wide and 12 high, with a
        /// white bar and dot.
        /// </summary>
        private static void Seru(Pentas p, double x, double y)
        {
            p.Isi(AKSEN, Pt(x, y), Pt(x + 6.5, y + 12), Pt(x - 6.5, y + 12));
            p.Garis(PUTIH, 1.3f, Pt(x, y + 4), Pt(x, y + 7.5));
            p.Lingkar(PUTIH, Color.Empty, 0, x, y + 10, 0.8);
        }

        /// <summary>
        /// A window listing three error reports, one after another.
        /// </summary>
        private static void Bug(Pentas p, double t)
        {
            // Daftar laporan galat.
            string[] nama = { "Steel Cutting", "Clash Report", "Rebar Automation" };
            string[] galat = { "Exception", "Missing EN text", "Text cut off..." };
            p.Kotak(PUTIH, TINTA, 1f, 30, 18, 240, 116);
            p.Kotak(KEPALA, ABU, 0f, 30.5, 18.5, 239, 12);
            for (int i = 0; i < 3; i++)
            {
                // Report i appears at 0.15 + 0.22i, 30 below the previous one.
                if (F(t, 0.15 + i * 0.22, 0.25 + i * 0.22) <= 0) continue;
                double y = 40 + i * 30;
                p.Kotak(PUTIH, ABU, 0.6f, 40, y, 220, 24);
                Seru(p, 52, y + 6);
                p.Teks(nama[i], 66, y + 1, 8, TINTA, true, false);
                p.Teks(galat[i], 66, y + 12, 7.5f, ABU, false, false);
            }
        }

        /// <summary>
        /// A cursor samples a brick wall face and then a concrete side face; an info box next to it
        /// shows each material.
        /// </summary>
        private static void Pipet(Pentas p, double t)
        {
            // Larger scale with the model origin moved up and to the left for this frame.
            p.S = 13; p.CX = 95; p.CY = 40;
            // The brick face is the y = 4 side, with mortar lines drawn at every unit of height.
            p.Bidang(BATA_MUDA, TINTA, 0.9f, p.P(0, 4, 0), p.P(6, 4, 0), p.P(6, 4, 5), p.P(0, 4, 5));
            for (int i = 1; i < 5; i++) // garis pasangan bata
                p.Garis(BATA, 0.6f, p.P(0, 4, i), p.P(6, 4, i));
            p.Bidang(KANAN, TINTA, 0.9f, p.P(6, 0, 0), p.P(6, 4, 0), p.P(6, 4, 5), p.P(6, 0, 5));
            p.Bidang(ATAS, TINTA, 0.9f, p.P(0, 0, 5), p.P(6, 0, 5), p.P(6, 4, 5), p.P(0, 4, 5));
            // Kursor meluncur ke tengah tembok, lalu ke sisi lain.
            PointF tujuan = p.P(3, 4, 2.5);
            // The second target lies on the x = 6 face, the plain side.
            PointF kotak = p.P(6, 1.5, 2.5);
            // Until t 0.5 the cursor goes to the brick face; after that it moves to the side face
            // during 0.50..0.65.
            PointF kursor = t < 0.5 ? L(Pt(290, 140), tujuan, F(t, 0, 0.25))
                                    : L(tujuan, kotak, F(t, 0.50, 0.65));
            // Kotak info material di samping kursor: bata, lalu beton.
            bool dokumenSatu = t < 0.60;
            // The box is hidden while the cursor travels and shows at rest; it switches to
            // concrete at 0.60, before it reappears at 0.67.
            if ((t > 0.27 && t < 0.50) || t > 0.67)
            {
                // The box is offset right of and below the cursor tip so the cursor does not cover
                // it.
                double kx = kursor.X + 14, ky = kursor.Y + 4;
                p.Kotak(PUTIH, TINTA, 0.8f, kx, ky, 92, 34);
                // The color swatches reuse the drawing colors of each face: BATA for brick, KANAN
                // for concrete.
                p.Kotak(dokumenSatu ? BATA : KANAN, TINTA, 0.6f, kx + 5, ky + 5, 14, 14);
                p.Teks(dokumenSatu ? "Brick, Common" : "Concrete", kx + 23, ky + 3, 7.5f, TINTA, true, false);
                p.Teks(dokumenSatu ? "170, 92, 70" : "222, 222, 222", kx + 23, ky + 13, 7f, TINTA, false, false);
                p.Teks(dokumenSatu ? "brick_01.jpg" : "concrete.png", kx + 5, ky + 22, 7f, ABU, false, false);
            }
            // klik 0 means no click ring in this scene.
            p.Kursor(kursor, 0);
        }

        /// <summary>
        /// A settings panel switches from a light to a dark theme when a toggle is clicked.
        /// </summary>
        private static void Tema(Pentas p, double t)
        {
            // The switch happens at t 0.38, after the click at 0.30.
            bool gelap = t >= 0.38;
            Color latar = gelap ? GELAP : PUTIH, kolom = gelap ? TINTA : PUTIH, kepala = gelap ? KEPALA : TINTA;
            Color garis = gelap ? Color.FromArgb(100, 100, 100) : ABU;
            p.Kotak(latar, TINTA, 1f, 60, 16, 180, 120);
            p.Kotak(AKSEN, AKSEN, 0f, 60.5, 16.5, 179, 14);
            string[] b = { "Level", "Spacing", "Offset" };
            string[] nilai = { "Level 1", "3000", "0" };
            for (int i = 0; i < 3; i++)
            {
                double y = 42 + i * BINGKAI;
                p.Teks(b[i], 72, y + 2, 8, kepala, false, false);
                p.Kotak(kolom, garis, 0.8f, 135, y, 92, 16);
                p.Teks(nilai[i], 140, y + 2, 8, kepala, false, false);
            }
            // The toggle track is at 205..229 and its knob moves from x 209 to 225 on the switch.
            p.Kotak(gelap ? TINTA : PUTIH, PUTIH, 0.8f, 205, 19, 24, 8);
            // The cursor aims at (217, 23), the middle of the toggle.
            p.Lingkar(PUTIH, Color.Empty, 0, gelap ? 225 : 209, 23, 3.2);
            // Rows are spaced by BINGKAI (24) above; the cursor arrives by t 0.25 and clicks at
            // 0.30.
            p.Kursor(L(Pt(285, 120), Pt(217, 23), F(t, 0, 0.25)), (t - 0.30) / 0.10);
        }

        /// <summary>
        /// A chat-style prompt produces three sheets, which appear in a list one after another.
        /// </summary>
        private static void Mcp(Pentas p, double t)
        {
            // Perintah MCP (chat): meminta tiga lembar dari prompt.
            p.Kotak(PUTIH, TINTA, 1f, 14, 30, 120, 34);
            // The prompt box is on the left, with a green status dot and its label above it.
            p.Teks("Create 3 sheets", 22, 40, 9, TINTA, false, false);
            p.Lingkar(LAMPU, Color.Empty, 0, 128, 21, 3.5);
            p.Teks("MCP", 106, 15, 7, ABU, false, false);
            // The arrow toward the list grows over t 0.15..0.3.
            p.Panah(Pt(140, 47), Pt(166, 47), TINTA, F(t, 0.15, 0.3));
            p.Kotak(PUTIH, ABU, 0.8f, 172, 14, 116, 122);
            p.Teks("Sheets (all)", 180, 20, 8, TINTA, true, false);
            string[] lembar = { "A-101 - Level 1", "A-102 - Level 2", "A-103 - Section 1" };
            // Sheet i appears at 0.35 + 0.15i, 15 below the previous one.
            for (int i = 0; i < 3; i++)
                if (F(t, 0.35 + i * 0.15, 0.42 + i * 0.15) > 0)
                    p.Teks(lembar[i], 188, 38 + i * 15, 8, AKSEN, false, false);
        }

        /// <summary>
        /// A beam and a duct cross; their meeting point is boxed, then a report card with a small
        /// preview and details appears.
        /// </summary>
        private static void Clash(Pentas p, double t)
        {
            // Balok dan duct berpotongan; benturan disorot lalu dilaporkan.
            p.S = 9; p.CX = 70; p.CY = 55;
            // Drawn at the scene scale set just above.
            BalokDuct(p);
            // The highlight box is centered on the projected clash point P(7, 4, 5.6).
            if (F(t, 0.25, 0.35) > 0)
            {
                PointF siku = p.P(7, 4, 5.6); // titik benturan
                p.Kotak(Color.Empty, AKSEN, 1.4f, siku.X - 14, siku.Y - 12, 28, 24);
            }
            // The report appears over t 0.50..0.8; its text waits until it is half done.
            double hasil = F(t, 0.50, 0.8);
            if (hasil <= 0) return;
            p.Kotak(PUTIH, TINTA, 0.8f, 186, 10, 100, 130);
            p.Teks("Clash 001", 192, 14, 8, TINTA, true, false);
            p.Kotak(KEPALA, ABU, 0.6f, 192, 28, 88, 50);
            // Changing S, CX and CY in the middle of the frame redraws the same model small inside
            // the gray preview area; the projection applies only to calls made after the change.
            p.S = 3.6f; p.CX = 220; p.CY = 52; // pratinjau kecil di laporan
            BalokDuct(p);
            // The same clash point, projected with the preview settings.
            PointF s = p.P(7, 4, 5.6); // titik benturan
            p.Kotak(Color.Empty, AKSEN, 1f, s.X - 6, s.Y - 5, 12, 10);
            // The detail text appears only in the second half of the report step.
            if (hasil < 0.5) return;
            p.Teks("Beam x Duct", 192, 84, 7.5f, TINTA, false, false);
            p.Teks("ID 412873 / 412901", 192, 96, 7, ABU, false, false);
            p.Teks("Level 2", 192, 108, 7, ABU, false, false);
        }

        private static void BalokDuct(Pentas p)
        {
            // Balok dan duct yang saling berpotongan.
            p.Balok(0, 3, 4, 14, 2, 3, false);
            // The duct runs along y from -3 to 8 and sits at z 4.8..6.4, inside the beam's z range
            // 4..7, so the two boxes overlap where they cross.
            p.Balok(6, -3, 4.8, 2, 11, 1.6, false);
        }

        #endregion
    }
}
