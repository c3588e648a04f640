// Stand-in for Autodesk Revit's API (RevitAPI.dll): ekspor gambar view (ImageExportOptions, Document.ExportImage) ke PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExportRange { VisibleRegionOfCurrentView = 0, CurrentView = 1, SetOfViews = 2 }
    public enum FitDirectionType { Horizontal = 0, Vertical = 1 }
    public enum ZoomFitType { FitToPage = 0, Zoom = 1 }
    public enum ImageFileType { BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmallest = 3, PNG = 4, TARGA = 5, TIFF = 6 }
    public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }

    public partial class ImageExportOptions : APIObject
    {
        List<ElementId> view = new List<ElementId>();

        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public string FilePath { get; set; } = "";
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public int PixelSize { get; set; } = 512;
        public int Zoom { get; set; } = 50;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { view = viewsAndSheets.ToList(); }
        public IList<ElementId> GetViewsAndSheets() { return view.ToList(); }

        /// <summary>Bagian nama berkas sebuah view: "jenis view - nama view".</summary>
        public static string GetFileName(Document document, ElementId viewId)
        {
            View v = document.GetElement(viewId) as View;
            if (v == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            ElementType t = document.GetElement(v.GetTypeId()) as ElementType;
            string jenis = t != null ? t.FamilyName : v is ViewSheet ? "Sheet" : v.ViewType.ToString();
            string nama = jenis + " - " + v.Name;
            foreach (char c in Path.GetInvalidFileNameChars()) nama = nama.Replace(c, '-');
            return nama;
        }
    }

    public partial class Document
    {
        /// <summary>
        /// Gambar view ke PNG: geometri elemen yang tampak diproyeksikan ke bidang view (kanan/atas),
        /// muka solid diisi dari yang terjauh (garis tersembunyi tertutup), garis dan warna mengikuti
        /// penimpaan grafis view. Teks tidak digambar. Berkas: FilePath (+ " - jenis - nama" untuk
        /// beberapa view) + ".png".
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            if (string.IsNullOrEmpty(options.FilePath)) throw new Autodesk.Revit.Exceptions.ArgumentException("FilePath is empty.");
            // VisibleRegionOfCurrentView is handled here exactly like CurrentView and exports the
            // whole active view, whereas Revit limits that range to the region shown in the active
            // window.
            List<ElementId> ids = options.ExportRange == ExportRange.SetOfViews ? options.GetViewsAndSheets().ToList()
                : ActiveView == null ? new List<ElementId>() : new List<ElementId> { ActiveView.Id };
            if (ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No view to export.");
            string dasar = options.FilePath;
            if (dasar.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) dasar = dasar.Substring(0, dasar.Length - 4);
            string dir = Path.GetDirectoryName(Path.GetFullPath(dasar));
            if (!Directory.Exists(dir)) throw new Autodesk.Revit.Exceptions.DirectoryNotFoundException("The folder " + dir + " does not exist.");
            foreach (ElementId id in ids)
            {
                View v = GetElement(id) as View;
                if (v == null || v.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("Element " + id + " is not a printable view.");
                string nama = options.ExportRange == ExportRange.SetOfViews ? dasar + " - " + ImageExportOptions.GetFileName(this, id) : dasar;
                // Output is always a PNG, whatever HLRandWFViewsFileType, ShadowViewsFileType or
                // ImageResolution hold, and ZoomType and Zoom are never read, whereas Revit writes
                // the chosen ImageFileType at the chosen resolution and zoom; text, tags and
                // dimensions are also not drawn here, while Revit renders them into the image.
                new Kanvas(this, v, options).Simpan(nama + ".png");
            }
        }
    }

    /// <summary>Raster sederhana: segitiga terisi dan garis, ditulis sebagai PNG RGB 8-bit.</summary>
    internal sealed class Kanvas
    {
        readonly int w, h;
        readonly byte[] px;
        readonly View v;
        double sk, u0, v0;

        internal Kanvas(Document doc, View view, ImageExportOptions o)
        {
            v = view;
            // objek yang digambar: (elemen, penimpaan, segitiga per muka, garis)
            var muka = new List<Tuple<XYZ[][], byte[], double, List<Tuple<XYZ, XYZ, byte[], int>>>>();
            var garis = new List<Tuple<XYZ, XYZ, byte[], int>>();
            foreach (Element e in doc.Semua.ToList())
            {
                if (!view.Menampilkan(e)) continue;
                OverrideGraphicSettings og = view.GetElementOverrides(e.Id), ok = view.GetCategoryOverrides(e._kategoriId);
                Color cg = og.ProjectionLineColor.IsValid ? og.ProjectionLineColor : ok.ProjectionLineColor.IsValid ? ok.ProjectionLineColor : new Color(0, 0, 0);
                Color ci = og.SurfaceForegroundPatternColor.IsValid ? og.SurfaceForegroundPatternColor : ok.SurfaceForegroundPatternColor.IsValid ? ok.SurfaceForegroundPatternColor
                    : view.DisplayStyle == DisplayStyle.HLR || view.DisplayStyle == DisplayStyle.Wireframe ? new Color(255, 255, 255) : new Color(200, 200, 200);
                int tr = og.Transparency > 0 ? og.Transparency : ok.Transparency;
                bool pudar = og.Halftone || ok.Halftone;
                byte[] wg = Warna(cg, pudar ? 50 : 0), wi = Warna(ci, pudar ? 50 : 0);
                int tebal = Math.Max(1, (og.ProjectionLineWeight > 0 ? og.ProjectionLineWeight : 1) / 2);
                GeometryElement g = e.get_Geometry(new Options { View = view });
                Kumpul(g, muka, garis, wi, wg, tebal, tr / 100.0);
                if (g == null)
                {
                    // anotasi tanpa geometri (teks, tag, dimensi): kotaknya sebagai garis bawah
                    BoundingBoxXYZ b = e.get_BoundingBox(view);
                    if (b != null) garis.Add(Tuple.Create(b.Min, new XYZ(b.Max.X, b.Min.Y, b.Min.Z), wg, tebal));
                }
            }
            // luas gambar: crop aktif, selain itu semua titik
            List<UV> t = muka.SelectMany(m => m.Item1.SelectMany(s => s)).Concat(garis.SelectMany(x => new[] { x.Item1, x.Item2 })).Select(Proyeksi).ToList();
            // A 3D view's crop box is never applied here, so its extent always comes from all
            // drawn points, whereas Revit crops an exported 3D view to its active crop box as
            // well.
            if (view.CropBoxActive && view.CropBox != null && !(view is View3D))
                t = view.CropBox.Sudut().Select(Proyeksi).ToList();
            if (t.Count == 0) t = new List<UV> { new UV(0, 0), new UV(1, 1) };
            double minU = t.Min(p => p.U), maxU = t.Max(p => p.U), minV = t.Min(p => p.V), maxV = t.Max(p => p.V);
            double lu = Math.Max(maxU - minU, 1e-6), lv = Math.Max(maxV - minV, 1e-6);
            int n = Math.Max(16, o.PixelSize);
            if (o.FitDirection == FitDirectionType.Horizontal) { w = n; h = Math.Max(16, (int)Math.Round(n * lv / lu)); }
            else { h = n; w = Math.Max(16, (int)Math.Round(n * lu / lv)); }
            sk = Math.Min((w - 8) / lu, (h - 8) / lv);
            u0 = minU - (w / sk - lu) / 2; v0 = minV - (h / sk - lv) / 2;
            px = Enumerable.Repeat((byte)255, w * h * 3).ToArray();
            // muka terjauh dulu (kedalaman sepanjang arah ke penonton)
            foreach (var m in muka.OrderBy(x => x.Item3))
            {
                foreach (XYZ[] s in m.Item1) Segitiga(Layar(s[0]), Layar(s[1]), Layar(s[2]), m.Item2);
                foreach (var g in m.Item4) Garis(Layar(g.Item1), Layar(g.Item2), g.Item3, g.Item4);
            }
            foreach (var g in garis) Garis(Layar(g.Item1), Layar(g.Item2), g.Item3, g.Item4);
        }

        static byte[] Warna(Color c, int pudar)
        {
            Func<byte, byte> f = x => (byte)(x + (255 - x) * pudar / 100);
            return new[] { f(c.Red), f(c.Green), f(c.Blue), (byte)255 };
        }

        void Kumpul(GeometryElement g, List<Tuple<XYZ[][], byte[], double, List<Tuple<XYZ, XYZ, byte[], int>>>> muka, List<Tuple<XYZ, XYZ, byte[], int>> garis, byte[] wi, byte[] wg, int tebal, double bening)
        {
            if (g == null) return;
            byte[] isi = new[] { wi[0], wi[1], wi[2], (byte)Math.Round(255 * (1 - bening)) };
            foreach (GeometryObject o in g)
            {
                if (o is GeometryInstance) { Kumpul(((GeometryInstance)o).GetInstanceGeometry(), muka, garis, wi, wg, tebal, bening); continue; }
                Solid s = o as Solid;
                if (s != null)
                {
                    foreach (Face f in s.Faces)
                    {
                        XYZ[][] seg = f.Segi.ToArray();
                        if (seg.Length == 0) continue;
                        double d = seg.SelectMany(x => x).Average(p => p.DotProduct(v.ViewDirection));
                        // tepi muka digambar sesudah isinya, jadi tertutup muka yang lebih dekat
                        var tepi = new List<Tuple<XYZ, XYZ, byte[], int>>();
                        foreach (EdgeArray l in f.EdgeLoops) foreach (Edge e in l) Polilinie(e.Tessellate(), tepi, wg, tebal);
                        muka.Add(Tuple.Create(seg, isi, d, tepi));
                    }
                    continue;
                }
                if (o is Curve && ((Curve)o).IsBound) Polilinie(((Curve)o).Tessellate(), garis, wg, tebal);
                else if (o is PolyLine) Polilinie(((PolyLine)o).GetCoordinates(), garis, wg, tebal);
                else if (o is Mesh)
                    foreach (XYZ[] x in ((Mesh)o).Segi()) Polilinie(new List<XYZ> { x[0], x[1], x[2], x[0] }, garis, wg, tebal);
            }
        }

        static void Polilinie(IList<XYZ> p, List<Tuple<XYZ, XYZ, byte[], int>> garis, byte[] w, int tebal)
        {
            for (int i = 0; i + 1 < p.Count; i++) garis.Add(Tuple.Create(p[i], p[i + 1], w, tebal));
        }

        UV Proyeksi(XYZ p) { return new UV((p - v.Origin).DotProduct(v.RightDirection), (p - v.Origin).DotProduct(v.UpDirection)); }
        UV Layar(XYZ p) { UV q = Proyeksi(p); return new UV((q.U - u0) * sk, h - (q.V - v0) * sk); }

        void Titik(int x, int y, byte[] c)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            int i = (y * w + x) * 3;
            for (int k = 0; k < 3; k++) px[i + k] = (byte)((c[k] * c[3] + px[i + k] * (255 - c[3])) / 255);
        }

        void Segitiga(UV a, UV b, UV c, byte[] w0)
        {
            int x0 = (int)Math.Floor(Math.Min(a.U, Math.Min(b.U, c.U))), x1 = (int)Math.Ceiling(Math.Max(a.U, Math.Max(b.U, c.U)));
            int y0 = (int)Math.Floor(Math.Min(a.V, Math.Min(b.V, c.V))), y1 = (int)Math.Ceiling(Math.Max(a.V, Math.Max(b.V, c.V)));
            double luas = (b - a).CrossProduct(c - a);
            if (Math.Abs(luas) < 1e-9) return;
            for (int y = Math.Max(0, y0); y <= Math.Min(h - 1, y1); y++)
                for (int x = Math.Max(0, x0); x <= Math.Min(w - 1, x1); x++)
                {
                    UV p = new UV(x + 0.5, y + 0.5);
                    double l0 = (b - a).CrossProduct(p - a) / luas, l1 = (c - b).CrossProduct(p - b) / luas, l2 = (a - c).CrossProduct(p - c) / luas;
                    if (l0 >= 0 && l1 >= 0 && l2 >= 0) Titik(x, y, w0);
                }
        }

        void Garis(UV a, UV b, byte[] c, int tebal)
        {
            int n = (int)Math.Ceiling(Math.Max(Math.Abs(b.U - a.U), Math.Abs(b.V - a.V))) + 1;
            for (int i = 0; i <= n; i++)
            {
                double t = (double)i / n;
                int x = (int)Math.Round(a.U + (b.U - a.U) * t), y = (int)Math.Round(a.V + (b.V - a.V) * t);
                for (int dx = -(tebal - 1) / 2; dx <= tebal / 2; dx++)
                    for (int dy = -(tebal - 1) / 2; dy <= tebal / 2; dy++) Titik(x + dx, y + dy, c);
            }
        }

        /// <summary>PNG RGB 8-bit: IHDR, IDAT (zlib: deflate + Adler-32), IEND.</summary>
        internal void Simpan(string path)
        {
            using (FileStream f = File.Create(path))
            {
                f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                Potongan(f, "IHDR", Besar(w).Concat(Besar(h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
                byte[] mentah = new byte[h * (w * 3 + 1)];
                for (int y = 0; y < h; y++) Buffer.BlockCopy(px, y * w * 3, mentah, y * (w * 3 + 1) + 1, w * 3);
                using (MemoryStream z = new MemoryStream())
                {
                    z.WriteByte(0x78); z.WriteByte(0x9C);
                    using (DeflateStream d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(mentah, 0, mentah.Length);
                    uint s1 = 1, s2 = 0;
                    foreach (byte b in mentah) { s1 = (s1 + b) % 65521; s2 = (s2 + s1) % 65521; }
                    z.Write(Besar((int)((s2 << 16) | s1)), 0, 4);
                    Potongan(f, "IDAT", z.ToArray());
                }
                Potongan(f, "IEND", new byte[0]);
            }
        }

        static byte[] Besar(int x) { return new[] { (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x }; }

        static void Potongan(Stream s, string jenis, byte[] data)
        {
            byte[] j = System.Text.Encoding.ASCII.GetBytes(jenis);
            s.Write(Besar(data.Length), 0, 4);
            s.Write(j, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in j.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(Besar((int)~crc), 0, 4);
        }
    }
}
