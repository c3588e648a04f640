/*
 * Runs the clash report command end to end on two models. In the first, the host model holds a
 * concrete beam and a duct, and a linked model holds a wall. In the second, the model holds only a
 * duct. Each test builds its geometry inside Sesi edits, answers the command's dialogs through a
 * Pengemudi queue, and checks the summary text of the last dialog shown. The first test also reads
 * back the PDF, RTF-based .doc and .xls written under one base path. Each test works in a fresh
 * GUID-named temp folder, which it deletes after the Sesi is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using NPOI.HSSF.UserModel;
using UglyToad.PdfPig;
using Xunit;

namespace Rennovel.Tests
{
    // Clash Detection Report (CmdClashReport): clash dicari di model aktif dan link-nya, report ditulis server
    // sebagai PDF, DOC dan XLS.
    public class ClashTests
    {
        /// <summary>
        /// Picks the level whose project elevation is 0. First throws when no such level exists, so
        /// every helper that places elements depends on it.
        /// </summary>
        static Level Level1(Document d)
        {
            return new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().First(l => l.ProjectElevation == 0);
        }

        // Balok beton 300 x 600 mm melintang sumbu Y di x = 10 ft (bentuk langsung berkategori Structural Framing).
        static DirectShape Balok(Document d)
        {
            // Builds a rectangle in the XZ plane, 1 ft wide (x 9.5 to 10.5) and 2 ft tall (z 9 to
            // 11). Extruded 10 ft along +Y, it fills y 0 to 10, so the duct at y = 5, z = 10
            // passes straight through it.
            var sudut = new[] { new XYZ(9.5, 0, 9), new XYZ(10.5, 0, 9), new XYZ(10.5, 0, 11), new XYZ(9.5, 0, 11) };
            var loop = new CurveLoop();
            // The index (i + 1) % 4 joins corner 3 back to corner 0, so the loop is closed, as
            // extrusion geometry requires.
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(sudut[i], sudut[(i + 1) % 4]));
            var b = DirectShape.CreateElement(d, new ElementId(BuiltInCategory.OST_StructuralFraming));
            b.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisY, 10) });
            return b;
        }

        // Duct 400 x 300 mm sepanjang sumbu X pada ketinggian 10 ft.
        static Duct DuctX(Document d)
        {
            // Takes the first mechanical system type and the first duct type the model offers.
            // Only their validity matters to Duct.Create.
            ElementId sistem = new FilteredElementCollector(d).OfClass(typeof(MechanicalSystemType)).First().Id;
            ElementId tipe = new FilteredElementCollector(d).OfClass(typeof(DuctType)).First().Id;
            // The duct runs from x = 0 to 30 ft, so it crosses the beam band at x 9.5 to 10.5 and
            // the linked wall line at x = 20.
            return Duct.Create(d, sistem, tipe, Level1(d).Id, new XYZ(0, 5, 10), new XYZ(30, 5, 10));
        }

        // Perintah dijalankan dengan jawaban bawaan; report disimpan ke berkas dasar; isi jendela ringkasan.
        static string Jalankan(Sesi s, string dasar)
        {
            // Steps are queued in the order the dialogs are expected: the intro, the logo page,
            // the signature page, the save dialog, and finally the summary, which is closed.
            var p = new Pengemudi();
            p.Dialog("Clash Detection Report").Klik("Lanjut");
            p.Dialog("Clash Detection Report - Logo").Isi("pt0", "PT Pemilik").Klik("Lanjut");
            p.Dialog("Clash Detection Report - Tanda Tangan").Isi("tn0", "Budi").Klik("Lanjut");
            // Pemilih berkas Mono: nama berkas diketik di kotak isian yang bisa diketik (pilihan lain hanya daftar).
            var simpan = p.Dialog("Save As");
            // This action runs on the shown save form and types the .pdf path into its one
            // editable combo box. Single fails the run at once if there are zero or several such
            // boxes. The .doc and .xls are later expected beside it under the same base name.
            simpan.Aksi.Add(f => f.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = dasar + ".pdf");
            simpan.Klik("Save");
            p.Dialog("Clash Detection Report").Klik("Tutup");
            // The queued steps answer the dialogs while the command runs, and the command must end
            // with Succeeded.
            Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdClashReport())));
            // Terlihat keeps the shown dialogs in order. The last one is the summary, and its full
            // text is returned for the substring checks.
            return p.Terlihat.Last().SemuaTeks;
        }

        [Fact]
        public void CmdClashReport_DuctMenembusBalokDanDindingLink()
        {
            Langganan.Aktifkan();
            string dir = Path.Combine(Path.GetTempPath(), "rennovel-clash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (var s = new Sesi())
            {
                // Link arsitektur: dinding non-struktural di x = 20 ft.
                string berkasLink = Path.Combine(dir, "Arsitektur.rvt");
                // The linked model is built, saved and closed as its own document before linking,
                // because RevitLinkType.Create loads it from the saved path.
                Document ld = s.App.Application.NewProjectDocument(null);
                Wall dinding;
                using (var t = new Transaction(ld, "dinding"))
                {
                    t.Start();
                    dinding = Wall.Create(ld, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 10, 0)), Level1(ld).Id, false);
                    t.Commit();
                }
                ld.SaveAs(berkasLink);
                ld.Close(false);

                // Link dulu, supaya ID balok dan duct di model aktif lain dari ID dinding di link.
                Element balok = null, duct = null;
                s.Ubah(d =>
                {
                    // The false argument creates the link with an absolute path rather than a
                    // relative one.
                    var tipe = RevitLinkType.Create(d, ModelPathUtils.ConvertUserVisiblePathToModelPath(berkasLink), new RevitLinkOptions(false));
                    RevitLinkInstance.Create(d, tipe.ElementId);
                    balok = Balok(d);
                    return duct = DuctX(d);
                });
                // All three ids must differ. Otherwise an "ID n" claim could match the wrong
                // element, and the per-ID checks below would prove nothing.
                Assert.Equal(3, new[] { balok.Id, duct.Id, dinding.Id }.Distinct().Count());

                string dasar = Path.Combine(dir, "Report");
                string ringkas = Jalankan(s, dasar);
                // The duct against the beam and the duct against the linked wall give two clashes.
                // The summary splits them into one Kritis and one Mayor and reports both as having
                // a picture.
                Assert.Contains("Clash: 2 (Kritis 1, Mayor 1, Minor 0); bergambar 2", ringkas);

                // Tiap berkas memuat kedua clash dengan ID elemennya.
                var klaim = new[] { "CL-0001", "CL-0002", "ID " + balok.Id.Value, "ID " + duct.Id.Value, "ID " + dinding.Id.Value };
                // Every PDF page is rebuilt from its words joined by single spaces, so "ID" and
                // the number come back as "ID 123". Each claim must appear in both the PDF and the
                // .doc.
                string pdf;
                using (var dok = PdfDocument.Open(dasar + ".pdf"))
                    pdf = string.Join("\n", dok.GetPages().Select(h => string.Join(" ", h.GetWords().Select(w => w.Text))));
                // The .doc is read as ASCII and must open with the RTF header, so its contents are
                // RTF text.
                string rtf = File.ReadAllText(dasar + ".doc", Encoding.ASCII);
                Assert.StartsWith("{\\rtf1", rtf);
                foreach (string k in klaim)
                {
                    Assert.Contains(k, pdf);
                    Assert.Contains(k, rtf);
                }
                using (var f = File.OpenRead(dasar + ".xls"))
                {
                    // Row 0 of sheet Data is the header, so LastRowNum 2 (zero-based) means
                    // exactly two clash rows.
                    var data = new HSSFWorkbook(f).GetSheet("Data");
                    Assert.Equal(2, data.LastRowNum);
                    // Zero-based cells 7 and 12 hold the ids of each clash's two elements, and the
                    // duct appears in both rows. Both sides are sorted before comparing, so the
                    // row and column order of the ids is not checked.
                    var id = new[] { 1, 2 }.SelectMany(r => new[] { data.GetRow(r).GetCell(7).NumericCellValue, data.GetRow(r).GetCell(12).NumericCellValue });
                    Assert.Equal(new double[] { balok.Id.Value, duct.Id.Value, dinding.Id.Value, duct.Id.Value }.OrderBy(x => x), id.OrderBy(x => x));
                }
            }
            Directory.Delete(dir, true);
        }

        // Model dengan satu disiplin saja (hanya duct): tidak ada pasangan yang bisa bertabrakan, report satu
        // halaman ringkasan dengan nol clash.
        [Fact]
        public void CmdClashReport_SatuDisiplinNolClash()
        {
            Langganan.Aktifkan();
            string dir = Path.Combine(Path.GetTempPath(), "rennovel-clash-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (var s = new Sesi())
            {
                // DuctX is passed straight in as the edit, which leaves a model with a single duct
                // and nothing else to clash with.
                s.Ubah(DuctX);
                string ringkas = Jalankan(s, Path.Combine(dir, "Report"));
                Assert.Contains("0 clash ditemukan, report 1 halaman.", ringkas);
                // The one duct is the only element checked. The summary's one-page claim is
                // confirmed below by the PDF page count.
                Assert.Contains("Element diperiksa: 1 (V 1)", ringkas);
                using (var dok = PdfDocument.Open(Path.Combine(dir, "Report.pdf")))
                    Assert.Equal(1, dok.NumberOfPages);
            }
            Directory.Delete(dir, true);
        }
    }
}
