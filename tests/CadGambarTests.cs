/*
 * Tests PDF to DWG, Tracing IMG to DWG and All Layer DWG to 0. Each test builds its source file on
 * the spot: a hand-written PDF, a PNG drawn with GDI+ or an ASCII DXF. The file is placed in the
 * first non-template plan, the command runs with scripted dialog answers, and the resulting
 * `ImportInstance` is inspected. Expected points are mapped from page or pixel fractions through
 * the placed image's corners with `Di`, so the checks don't depend on the size Revit gives the
 * image. The cancelling cases check the result code, the message shown and that no import was
 * created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // PDF to DWG, Tracing IMG to DWG dan All Layer DWG to 0: gambar di view jadi import DWG di tempat yang sama.
    public class CadGambarTests
    {
        /// <summary>
        /// Absolute distance tolerance in Revit internal units for points that should coincide
        /// exactly.
        /// </summary>
        const double TOL = 1e-6;

        static string Temp(string nama)
        {
            // Each call makes its own GUID-named folder, so repeated names such as "gambar.pdf"
            // never collide between tests.
            string d = Path.Combine(Path.GetTempPath(), "rennovel-cad-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return Path.Combine(d, nama);
        }

        /// <summary>
        /// The first plan view that isn't a template; `First` throws if the document has none.
        /// </summary>
        static ViewPlan Denah(Document d) { return new FilteredElementCollector(d).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().First(v => !v.IsTemplate); }

        // Gambar (PDF atau raster) ditempatkan di denah, pojok kiri bawahnya di (10, 5) bidang view.
        static Element Tempatkan(Sesi s, string berkas, ImageTypeSource sumber)
        {
            return s.Ubah(d =>
            {
                View v = Denah(d);
                ImageType t = ImageType.Create(d, new ImageTypeOptions(berkas, false, sumber));
                // The image's bottom-left corner is anchored at the view origin plus 10 along the
                // view's right direction and 5 along its up direction.
                return (Element)ImageInstance.Create(d, v, t.Id, new ImagePlacementOptions(v.Origin + v.RightDirection * 10 + v.UpDirection * 5, BoxPlacement.BottomLeft));
            });
        }

        // Titik gambar (u, v dari kiri bawah, 0..1) di model.
        static XYZ Di(Element g, double u, double v)
        {
            var ii = (ImageInstance)g;
            XYZ o = ii.GetLocation(BoxPlacement.BottomLeft);
            // Maps fractions along the image's bottom and left edges to a model point; for example
            // (0.5, 0) is the midpoint of the bottom edge and (1, 1) the top-right corner.
            return o + (ii.GetLocation(BoxPlacement.BottomRight) - o) * u + (ii.GetLocation(BoxPlacement.TopLeft) - o) * v;
        }

        static void Dekat(XYZ harap, XYZ nyata, double tol)
        {
            Assert.True(harap.DistanceTo(nyata) <= tol, "diharap " + harap + ", ternyata " + nyata);
        }

        static List<ImportInstance> Impor(Document d) { return new FilteredElementCollector(d).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList(); }

        static List<GeometryObject> Isi(ImportInstance ii, bool simbol)
        {
            // `Single` requires the import to expose exactly one `GeometryInstance`.
            var gi = ii.get_Geometry(new Options()).OfType<GeometryInstance>().Single();
            // Symbol geometry keeps the import's own coordinates and graphics styles and is used
            // for layer checks. Instance geometry is transformed into the model and is used for
            // positions.
            return (simbol ? gi.GetSymbolGeometry() : gi.GetInstanceGeometry()).ToList();
        }

        /// <summary>
        /// The layer of a geometry object is read as the name of its graphics style category.
        /// </summary>
        static string Lapis(Document d, GeometryObject o) { return ((GraphicsStyle)d.GetElement(o.GraphicsStyleId)).GraphicsStyleCategory.Name; }

        // PDF satu halaman yang ditulis tangan: isi halaman, font Helvetica dan satu gambar raster 2 x 2.
        static string TulisPdf(string isi, double w, double h)
        {
            // Objects are numbered 1 to 6 by list position when written, so the "n 0 R" references
            // depend on this order. The contents `/Length` counts characters, which equals bytes
            // under the Latin-1 encoding used below.
            var obj = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> /XObject << /Im1 6 0 R >> >> >>",
                "<< /Length " + isi.Length + " >>\nstream\n" + isi + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8 /Length 4 >>\nstream\n\u0000\u0080\u0080\u00ff\nendstream"
            };
            var sb = new StringBuilder("%PDF-1.4\n");
            var letak = new List<int>();
            // `letak` records where each object begins; with one byte per character these lengths
            // are the byte offsets the xref table needs.
            for (int i = 0; i < obj.Count; i++) { letak.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(obj[i]).Append("\nendobj\n"); }
            int xref = sb.Length;
            // Entry 0 is the standard free-list head, so the table and `/Size` hold one more entry
            // than there are objects.
            sb.Append("xref\n0 ").Append(obj.Count + 1).Append("\n0000000000 65535 f \n");
            // Offsets are padded to ten digits so each xref entry has the fixed 20-byte width the
            // PDF format expects.
            foreach (int l in letak) sb.Append(l.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(obj.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            string berkas = Temp("gambar.pdf");
            // Latin-1 writes one byte per character, keeping the offsets and stream lengths
            // computed above correct.
            File.WriteAllBytes(berkas, Encoding.GetEncoding("ISO-8859-1").GetBytes(sb.ToString()));
            return berkas;
        }

        [Fact]
        public void CmdPdfDwg_GarisBusurIsianTeksJadiImportBerlayerWarna()
        {
            Langganan.Aktifkan();
            // Halaman 288 x 216 pt: garis dan polyline merah, lingkaran biru (empat Bezier), segitiga hijau terisi, teks hitam.
            Func<double, string> n = x => x.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            // `k` ≈ 16.57 is the control-point offset that lets four cubic Béziers approximate a
            // circle of radius 30.
            double k = 30 * 0.5522847498;
            // "RG" sets the red stroke, then the content strokes a line from (36, 36) to (252, 36)
            // and a polyline through (36, 72), (108, 72) and (108, 144). Next comes a blue circle
            // around (200, 130), a green triangle filled with "h f", and black text at (40, 180).
            string pdf = TulisPdf("1 0 0 RG 1 w 36 36 m 252 36 l S 36 72 m 108 72 l 108 144 l S 0 0 1 RG 230 130 m " +
                string.Format("230 {0} {1} 160 200 160 c {2} 160 170 {0} 170 130 c 170 {3} {2} 100 200 100 c {1} 100 230 {3} 230 130 c S ",
                    n(130 + k), n(200 + k), n(200 - k), n(130 - k)) +
                "0 0.5 0 rg 150 40 m 230 40 l 190 90 l h f 0 0 0 rg BT /F1 12 Tf 40 180 Td (Rennovel) Tj ET", 288, 216);
            using (var s = new Sesi())
            {
                Element g = Tempatkan(s, pdf, ImageTypeSource.Import);
                s.Pilih(g.Id);
                var p = new Pengemudi();
                p.Dialog("PDF to DWG").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdPdfDwg())));
                Assert.Contains("1 gambar PDF kini punya kembaran DWG", p.Dengan("PDF to DWG")[0].SemuaTeks);

                ImportInstance ii = Impor(s.Doc).Single();
                Assert.Equal(g.OwnerViewId, ii.OwnerViewId);
                var sub = ii.Category.SubCategories.Cast<Category>().ToDictionary(c => c.Name);
                // Sublayers are named "0-" plus the colour in hex. The green fill of 0.5 becomes
                // 128, hence "0-008000" and the `Green` value checked next.
                Assert.Equal(new[] { "0", "0-000000", "0-0000FF", "0-008000", "0-FF0000" }, sub.Keys.OrderBy(x => x, StringComparer.Ordinal));
                Assert.Equal(255, sub["0-FF0000"].LineColor.Red);
                Assert.Equal(128, sub["0-008000"].LineColor.Green);

                // PDF y already grows upward like the image's v, so page points only need dividing
                // by the 288 × 216 page size.
                Func<double, double, XYZ> pt = (x, y) => Di(g, x / 288, y / 216);
                // `kaki` is the model length of one PDF point along the image width.
                double kaki = Di(g, 1, 0).DistanceTo(Di(g, 0, 0)) / 288;
                List<GeometryObject> isi = Isi(ii, false), simbol = Isi(ii, true);
                // Only the first stroke is a `Line`; the three-point path comes out as a separate
                // `PolyLine`.
                Line garis = isi.OfType<Line>().Single();
                Dekat(pt(36, 36), garis.GetEndPoint(0), TOL);
                Dekat(pt(252, 36), garis.GetEndPoint(1), TOL);
                IList<XYZ> poli = isi.OfType<PolyLine>().Single().GetCoordinates();
                Assert.Equal(3, poli.Count);
                Dekat(pt(108, 144), poli[2], TOL);
                Arc lingkaran = isi.OfType<Arc>().Single();
                // An unbound arc is a full circle, so the four Béziers were merged into one
                // circle.
                Assert.False(lingkaran.IsBound);
                // The looser tolerance, scaled to model size, allows for the Bézier approximation
                // of the circle.
                Dekat(pt(200, 130), lingkaran.Center, 1e-4 * kaki);
                Assert.Equal(30 * kaki, lingkaran.Radius, 6);
                // Segitiga hijau: bidang isi yang menutup ketiga sudutnya.
                Mesh bidang = isi.OfType<Mesh>().Single();
                foreach (XYZ sudut in new[] { pt(150, 40), pt(230, 40), pt(190, 90) })
                    Assert.Contains(bidang.Vertices, v => v.DistanceTo(sudut) < TOL);
                // Four symbol objects: line and polyline on the red layer, the circle on blue and
                // the fill on green. The text is not part of the geometry and is checked
                // separately below.
                Assert.Equal(new[] { "0-0000FF", "0-008000", "0-FF0000", "0-FF0000" },
                    simbol.Select(o => Lapis(s.Doc, o)).OrderBy(x => x, StringComparer.Ordinal));

                // Teks (Revit tidak membukanya ke add-in): isinya, layernya, dan titik dasarnya di tempat teks PDF.
                var teks = ii._teks.Single();
                Assert.Equal("Rennovel", teks.Teks);
                Assert.Equal("0-000000", teks.Lapis);
                // `teks.Titik` is in the import's own coordinates, so it goes through the total
                // transform before being compared with the PDF text origin.
                Dekat(pt(40, 180), ii.GetTotalTransform().OfPoint(teks.Titik), TOL);
            }
        }

        [Fact]
        public void CmdPdfDwg_PdfTanpaVektorDilewati()
        {
            Langganan.Aktifkan();
            // The content only paints the image XObject, scaled to 200 × 100 at (40, 40) by "cm",
            // so the page holds no paths or text to convert.
            string pdf = TulisPdf("q 200 0 0 100 40 40 cm /Im1 Do Q", 288, 216);
            using (var s = new Sesi())
            {
                Element g = Tempatkan(s, pdf, ImageTypeSource.Import);
                s.Pilih(g.Id);
                var p = new Pengemudi();
                p.Dialog("PDF to DWG").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdPdfDwg())));
                Assert.Contains("kemungkinan hasil scan", p.Dengan("PDF to DWG")[0].SemuaTeks);
                Assert.Empty(Impor(s.Doc));
            }
        }

        // PNG 200 x 150: dua goresan hitam 3 px dan satu persegi hitam terisi.
        static string TulisPng()
        {
            string berkas = Temp("sketsa.png");
            using (var b = new Bitmap(200, 150))
            {
                using (var gr = Graphics.FromImage(b))
                using (var pena = new Pen(System.Drawing.Color.Black, 3))
                {
                    // Anti-aliasing is off so the stroke and fill pixels stay pure black on white.
                    gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    gr.Clear(System.Drawing.Color.White);
                    gr.DrawLine(pena, 20, 20, 180, 20);
                    gr.DrawLine(pena, 40, 40, 40, 130);
                    // The filled square covers pixels x 80 to 160 and y 60 to 120.
                    gr.FillRectangle(Brushes.Black, 80, 60, 80, 60);
                }
                b.Save(berkas, System.Drawing.Imaging.ImageFormat.Png);
            }
            return berkas;
        }

        [Fact]
        public void CmdTraceImg_GoresanDanBidangJadiPolylineDiTempatnya()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                Element g = Tempatkan(s, TulisPng(), ImageTypeSource.Import);
                s.Pilih(g.Id);
                var p = new Pengemudi();
                p.Dialog("Tracing IMG to DWG").Klik("Lanjut");
                p.Dialog("Tracing IMG to DWG").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdTraceImg())));

                // Piksel (x, y ke bawah) ke model.
                Func<double, double, XYZ> px = (x, y) => Di(g, x / 200, 1 - y / 150);
                // `satu` is the model length of one pixel along the image width.
                double satu = Di(g, 1, 0).DistanceTo(Di(g, 0, 0)) / 200;
                var poli = Isi(Impor(s.Doc).Single(), false).OfType<PolyLine>().Select(x => x.GetCoordinates()).ToList();
                // Three polylines: two traced strokes and the outline of the filled square.
                Assert.Equal(3, poli.Count);
                // Goresan ditelusuri di tengahnya, dari ujung ke ujung.
                foreach (var ujung in new[] { new[] { px(20, 20), px(180, 20) }, new[] { px(40, 40), px(40, 130) } })
                    Assert.Contains(poli, c => c.Count == 2 && Math.Min(c[0].DistanceTo(ujung[0]) + c[1].DistanceTo(ujung[1]), c[0].DistanceTo(ujung[1]) + c[1].DistanceTo(ujung[0])) < 4 * satu);
                // Bidang hitam ditelusuri tepinya: persegi tertutup di sudut-sudutnya.
                var tepi = poli.Single(c => c.Count == 5);
                Assert.True(tepi[0].IsAlmostEqualTo(tepi[4]));
                foreach (XYZ sudut in new[] { px(80, 60), px(160, 60), px(160, 120), px(80, 120) })
                    Assert.Contains(tepi, v => v.DistanceTo(sudut) < TOL);
            }
        }

        [Fact]
        public void CmdTraceImg_GambarTakTerbacaDibiarkan()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // Gambar link yang berkasnya sudah tidak ada: pikselnya tidak terbaca dari Revit maupun dari berkasnya.
                string png = TulisPng();
                Element g = Tempatkan(s, png, ImageTypeSource.Link);
                // Deleting the file after placement leaves the linked image element in the model
                // with no pixels that can be read.
                File.Delete(png);
                s.Pilih(g.Id);
                var p = new Pengemudi();
                p.Dialog("Tracing IMG to DWG").Klik("Lanjut");
                p.Dialog("Tracing IMG to DWG").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdTraceImg())));
                // The message appears in the second dialog, after the Lanjut answer to the first.
                Assert.Contains("piksel gambarnya tidak terbaca", p.Dengan("Tracing IMG to DWG")[1].SemuaTeks);
                Assert.Empty(Impor(s.Doc));
            }
        }

        [Fact]
        public void CmdDwgLayer0_DuaLayerJadiLayer0GeometriSama()
        {
            Langganan.Aktifkan();
            // DWG 2D di denah: garis dan busur di layer DINDING, lingkaran dan polyline di layer PINTU.
            string dxf = Temp("denah.dxf");
            // DXF group codes: 0 entity type, 8 layer, 10/20/30 and 11/21/31 points, 40 radius,
            // 50/51 start and end angles, 90 vertex count and 70 flags, here an open polyline.
            File.WriteAllText(dxf, string.Join("\r\n", new[] {
                "0", "SECTION", "2", "ENTITIES",
                "0", "LINE", "8", "DINDING", "10", "0", "20", "0", "30", "0", "11", "12", "21", "0", "31", "0",
                "0", "ARC", "8", "DINDING", "10", "6", "20", "4", "30", "0", "40", "2", "50", "0", "51", "90",
                "0", "CIRCLE", "8", "PINTU", "10", "3", "20", "8", "30", "0", "40", "1.5",
                "0", "LWPOLYLINE", "8", "PINTU", "90", "3", "70", "0", "10", "9", "20", "6", "10", "11", "20", "6", "10", "11", "20", "9",
                "0", "ENDSEC", "0", "EOF", "" }));
            using (var s = new Sesi())
            {
                ImportInstance asli = s.Ubah(d =>
                {
                    ElementId id;
                    // `ThisViewOnly` makes the import owned by the plan, and feet units keep DXF
                    // coordinates equal to model lengths before centering.
                    Assert.True(d.Import(dxf, new DWGImportOptions { ThisViewOnly = true, Placement = ImportPlacement.Centered, Unit = ImportUnit.Foot }, Denah(d), out id));
                    return (ImportInstance)d.GetElement(id);
                });
                s.Pilih(asli.Id);
                var p = new Pengemudi();
                p.Dialog("All Layer DWG to 0").Klik("Lanjut");
                p.Dialog("All Layer DWG to 0").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdDwgLayer0())));

                // The original import stays in the model; the new one is told apart from it by Id.
                ImportInstance baru = Impor(s.Doc).Single(x => x.Id != asli.Id);
                Assert.Equal(asli.OwnerViewId, baru.OwnerViewId);
                Assert.Equal(new[] { "0" }, baru.Category.SubCategories.Cast<Category>().Select(c => c.Name));
                Assert.All(Isi(baru, true), o => Assert.Equal("0", Lapis(s.Doc, o)));
                // The original keeps both layers in the order its entities appear in the DXF.
                Assert.Equal(new[] { "DINDING", "DINDING", "PINTU", "PINTU" }, Isi(asli, true).Select(o => Lapis(s.Doc, o)));
                // Geometri yang sama di tempat yang sama: titik-titik tiap benda, urut.
                Func<ImportInstance, List<XYZ>> titik = ii => Isi(ii, false).SelectMany(o =>
                    o is PolyLine ? ((PolyLine)o).GetCoordinates() :
                    o is Arc && !((Arc)o).IsBound ? new[] { ((Arc)o).Center, ((Arc)o).Center + XYZ.BasisX * ((Arc)o).Radius } :
                    (IEnumerable<XYZ>)new[] { ((Curve)o).GetEndPoint(0), ((Curve)o).GetEndPoint(1) }).ToList();
                List<XYZ> a = titik(asli), b = titik(baru);
                Assert.Equal(a.Count, b.Count);
                for (int i = 0; i < a.Count; i++) Dekat(a[i], b[i], TOL);
                // The circle arrives as an unbound `Arc`, so two `Arc` types appear between the
                // line and the polyline.
                Assert.Equal(new[] { typeof(Line), typeof(Arc), typeof(Arc), typeof(PolyLine) }, Isi(baru, false).Select(o => o.GetType()));
            }
        }

        [Fact]
        public void CmdDwgLayer0_TanpaDwgTerpilihBatal()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // `Tunjuk` is given no element here, so no DWG is picked; only the Lanjut answer
                // is queued and the command cancels without creating an import.
                s.Tunjuk();
                var p = new Pengemudi();
                p.Dialog("All Layer DWG to 0").Klik("Lanjut");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdDwgLayer0())));
                Assert.Empty(Impor(s.Doc));
            }
        }
    }
}
