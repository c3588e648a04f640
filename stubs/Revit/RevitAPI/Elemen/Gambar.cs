// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Gambar di view (Insert > Image / Insert > PDF): ImageType.Create dari ImageTypeOptions (raster atau satu
// halaman PDF; Import menyimpan pikselnya di model, Link hanya jalurnya, pikselnya dibaca dari berkas) dan
// ImageInstance.Create (gambar milik satu view, sejajar bidang view-nya: pusat, lebar, tinggi dalam kaki).
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public enum ImageTypeSource { Import = 0, Link = 1 }

    public enum BoxPlacement { TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, Center = 4 }

    public partial class ImageTypeOptions
    {
        /// <summary>
        /// This stub ignores the useRelativePath argument and keeps only the path as given, whereas
        /// Revit uses it to decide whether a linked file's path is stored relative to the model.
        /// </summary>
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            if (path == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("path");
            Path = path;
            SourceType = sourceType;
        }

        public string Path { get; set; }
        public ImageTypeSource SourceType { get; set; }
        public int PageNumber { get; set; } = 1;
        public int Resolution { get; set; } = 72;
    }

    public partial class ImageType
    {
        internal string _jalur = "";
        internal int _hal = 1;
        internal ImageTypeSource _sumber;
        // Ukuran gambar dalam inci (piksel / dpi, atau halaman PDF / 72).
        internal double _lebarInci, _tinggiInci;

        public string Path { get { return _jalur; } }
        public int PageNumber { get { return _hal; } }
        public ImageTypeSource Source { get { return _sumber; } }

        public static ImageType Create(Document document, ImageTypeOptions options)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            string p = options.Path;
            if (!File.Exists(p)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + p + " does not exist.");
            byte[] isi = File.ReadAllBytes(p);
            var t = new ImageType { _jalur = p, _hal = Math.Max(1, options.PageNumber), _sumber = options.SourceType, _nama = System.IO.Path.GetFileName(p) };
            if (p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                double[] kotak = KotakPdf(isi, t._hal);
                t._lebarInci = kotak[0] / 72; t._tinggiInci = kotak[1] / 72;
            }
            else
            {
                try
                {
                    using (var ms = new MemoryStream(isi)) using (var b = new Bitmap(ms))
                    {
                        int dpi = options.Resolution > 0 ? options.Resolution : 72;
                        t._lebarInci = b.Width / (double)dpi; t._tinggiInci = b.Height / (double)dpi;
                    }
                }
                catch (ArgumentException) { throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + p + " is not a supported image."); }
                if (options.SourceType == ImageTypeSource.Import) t._gambar = isi;
            }
            return document.Tambah(t);
        }

        // Lebar dan tinggi halaman ke-hal (pt) dari /CropBox-nya (atau /MediaBox); halaman yang mewarisi kotak memakai
        // yang pertama. Halaman /Rotate 90 atau 270 tampil dengan lebar dan tinggi bertukar.
        static double[] KotakPdf(byte[] isi, int hal)
        {
            string teks = Encoding.GetEncoding("ISO-8859-1").GetString(isi);
            string n = @"(-?[0-9.]+)", k = @"\s*\[\s*" + n + @"\s+" + n + @"\s+" + n + @"\s+" + n + @"\s*\]";
            // This stub picks a page by the order in which box entries appear in the raw file
            // text, unlike Revit, which reads the actual page. A page number past the last match
            // falls back to the first box, and boxes inside compressed streams are not found by
            // this text search.
            MatchCollection m = Regex.Matches(teks, "/CropBox" + k);
            if (m.Count == 0) m = Regex.Matches(teks, "/MediaBox" + k);
            if (m.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The PDF page size cannot be read.");
            Match kb = m.Count >= hal ? m[hal - 1] : m[0];
            Func<int, double> g = i => double.Parse(kb.Groups[i].Value, CultureInfo.InvariantCulture);
            double lebar = Math.Abs(g(3) - g(1)), tinggi = Math.Abs(g(4) - g(2));
            MatchCollection r = Regex.Matches(teks, @"/Rotate\s+(-?[0-9]+)");
            int putar = r.Count == 0 ? 0 : ((int.Parse((r.Count >= hal ? r[hal - 1] : r[0]).Groups[1].Value, CultureInfo.InvariantCulture) % 360) + 360) % 360;
            return putar == 90 || putar == 270 ? new[] { tinggi, lebar } : new[] { lebar, tinggi };
        }
    }

    public partial class ImagePlacementOptions
    {
        public ImagePlacementOptions() : this(XYZ.Zero, BoxPlacement.Center) { }

        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            Location = location;
            PlacementPoint = placementPoint;
        }

        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
    }

    /// <summary>Gambar raster atau halaman PDF yang ditempatkan di satu view.</summary>
    [Serializable]
    public partial class ImageInstance : Element
    {
        internal XYZ _pusat = XYZ.Zero;
        internal double _lebar, _tinggi;

        internal ImageInstance() { _kategoriId = new ElementId(BuiltInCategory.OST_RasterImages); }

        public double Width { get { return _lebar; } }
        public double Height { get { return _tinggi; } }

        public static ImageInstance Create(Document document, View view, ElementId typeId, ImagePlacementOptions placementOptions)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            if (placementOptions == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("placementOptions");
            ImageType t = typeId == null ? null : document.GetElement(typeId) as ImageType;
            if (t == null) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not an ImageType.");
            if (view is View3D || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("Images cannot be placed in this view.");
            var g = new ImageInstance { _tipeId = typeId, _tampilanId = view.Id, _lebar = t._lebarInci / 12, _tinggi = t._tinggiInci / 12 };
            g._pusat = placementOptions.Location - g.Geser(view, placementOptions.PlacementPoint);
            return document.Tambah(g);
        }

        public XYZ GetLocation(BoxPlacement placementPoint)
        {
            Sah();
            return _pusat + Geser(_dok.GetElement(OwnerViewId) as View, placementPoint);
        }

        // Dari pusat ke titik penempatan, sepanjang arah kanan dan atas view.
        XYZ Geser(View v, BoxPlacement b)
        {
            if (b == BoxPlacement.Center) return XYZ.Zero;
            XYZ kanan = v == null ? XYZ.BasisX : v.RightDirection, atas = v == null ? XYZ.BasisY : v.UpDirection;
            double su = b == BoxPlacement.TopLeft || b == BoxPlacement.BottomLeft ? -0.5 : 0.5;
            double sv = b == BoxPlacement.BottomLeft || b == BoxPlacement.BottomRight ? -0.5 : 0.5;
            return kanan * (su * _lebar) + atas * (sv * _tinggi);
        }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _pusat = t.OfPoint(_pusat);
        }
    }
}
