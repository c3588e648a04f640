/*
 * Tests for drawing and presentation commands. Each test activates a subscription with
 * Langganan.Aktifkan, opens a Sesi, and builds a small model with the helpers below: families from
 * named templates, doors in a wall, a title block and legend components. It scripts the expected
 * dialogs on a Pengemudi, runs the command through s.Klik, and reads sheets, schedules, tags, text
 * notes and marks back from s.Doc. Most tests first run the command on a model that lacks
 * something it needs and expect Result.Cancelled with a message in one of the visible windows. The
 * last test calls Akun.Hitung directly and checks the spacing, layout and nesting numbers it
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // Perintah penyajian: lewat Gerbang dengan akun uji berlangganan, dialog dijawab Pengemudi, hasilnya
    // (view, sheet, schedule, tag, teks, mark) dibaca kembali dari model stand-in yang dibuat uji sendiri.
    public class PenyajianTests
    {
        /// <summary>
        /// Converts millimetres to Revit internal feet, since one foot is 304.8 mm; for example 900
        /// mm * MM is about 2.953 ft.
        /// </summary>
        const double MM = 1 / 304.8;

        /// <summary>
        /// Creates a new directory under the temp path on every call and returns a path inside it
        /// without creating the file, so two calls with the same name never share a file.
        /// </summary>
        static string Sementara(string nama)
        {
            // The "N" format gives the GUID as 32 hex digits with no hyphens, so the directory
            // name contains no braces or dashes.
            string d = Path.Combine(Path.GetTempPath(), "rennovel-saji-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return Path.Combine(d, nama);
        }

        // Family dari templat bernama (kategori dari namanya) dengan tipe-tipe dan parameter tipe panjang (mm);
        // gambar(fd) menambah isi family (di dalam transaksi family).
        static Family Keluarga(Sesi s, string templat, Action<Document> gambar, params Tuple<string, double, double>[] tipe)
        {
            // Only the template's file name differs between calls, for example "Metric Door.rft";
            // an empty file is written so that the path exists before NewFamilyDocument opens it.
            string rft = Sementara("Metric " + templat + ".rft");
            File.WriteAllText(rft, "");
            Document fd = s.App.Application.NewFamilyDocument(rft);
            using (var t = new Transaction(fd, "isi"))
            {
                t.Start();
                FamilyManager fm = fd.FamilyManager;
                // Width and Height are added only when at least one type is requested, so the
                // title block and door tag families get no parameters or types.
                if (tipe.Length > 0)
                {
                    FamilyParameter w = fm.AddParameter("Width", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    FamilyParameter h = fm.AddParameter("Height", GroupTypeId.Geometry, SpecTypeId.Length, false);
                    foreach (var x in tipe)
                    {
                        // NewType makes the new type current in the FamilyManager, so the two Set
                        // calls that follow write to this type; for D2, Width is 1200 * MM, about
                        // 3.937 ft.
                        fm.NewType(x.Item1);
                        fm.Set(w, x.Item2 * MM);
                        fm.Set(h, x.Item3 * MM);
                    }
                }
                // The geometry callback runs inside the same transaction after the types are set,
                // so it runs once and all types share its geometry.
                if (gambar != null) gambar(fd);
                t.Commit();
            }
            // The family is loaded into the session document before the family document is closed
            // without saving; the loaded Family is what the callers use.
            Family f = fd.LoadFamily(s.Doc);
            fd.Close(false);
            return f;
        }

        // Ekstrusi penampang l x t (mm, berpusat di titik asal, pada bidang yang normalnya arah) sejauh h mm ke arah itu.
        static void Balok(Document fd, double l, double t, double h, XYZ arah = null)
        {
            // With no direction given, the extrusion goes up along +Z.
            arah = arah ?? XYZ.BasisZ;
            // u is an in-plane axis (X when extruding along Z, otherwise Y), and v = arah × u
            // completes the profile frame; for arah = BasisX, u = Y and v = X × Y = Z, so the
            // profile lies in the YZ plane.
            XYZ u = arah.IsAlmostEqualTo(XYZ.BasisZ) ? XYZ.BasisX : XYZ.BasisY, v = arah.CrossProduct(u);
            var ca = new CurveArray();
            // Corners go around the origin at ±l/2 along u and ±t/2 along v; for l = 900 and t =
            // 50 they sit at ±450 and ±25 mm.
            var p = new[] { -u * l / 2 - v * t / 2, u * l / 2 - v * t / 2, u * l / 2 + v * t / 2, -u * l / 2 + v * t / 2 };
            // Corners are kept in mm until this point and scaled by MM here; (i + 1) % 4 closes
            // the loop from corner 3 back to corner 0.
            for (int i = 0; i < 4; i++) ca.Append(Line.CreateBound(p[i] * MM, p[(i + 1) % 4] * MM));
            var profil = new CurveArrArray();
            profil.Append(ca);
            // Makes a solid extrusion on a sketch plane through the origin with normal arah, h *
            // MM deep; a 6000 mm beam gives about 19.685 ft.
            fd.FamilyCreate.NewExtrusion(true, profil, SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(arah, XYZ.Zero)), h * MM);
        }

        static FamilySymbol Simbol(Sesi s, Family f, string nama)
        {
            // Returns the first symbol whose name matches, or simply the first symbol when nama is
            // null; First throws InvalidOperationException when none match.
            return f.GetFamilySymbolIds().Select(id => (FamilySymbol)s.Doc.GetElement(id)).First(x => nama == null || x.Name == nama);
        }

        static Level Lantai(Document d)
        {
            // The lowest level by elevation is the one the walls, doors, floors and rooms are
            // placed on; First throws when the document has no level.
            return new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).First();
        }

        // Kop A1 (841 x 594) berbingkai 20 mm di kiri dan 10 mm di sisi lain, digambar garis model.
        static FamilySymbol Kop(Sesi s)
        {
            // The title block family has no types, and its only content is model lines for two
            // rectangles.
            Family f = Keluarga(s, "Title Block", fd =>
            {
                SketchPlane sp = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                // Each array is x0, y0, x1, y1 in mm: the sheet edge, then the border inset 20 mm
                // on the left and 10 mm on the other sides (831 = 841 − 10, 584 = 594 − 10).
                foreach (double[] r in new[] { new double[] { 0, 0, 841, 594 }, new double[] { 20, 10, 831, 584 } })
                {
                    var p = new[] { new XYZ(r[0], r[1], 0), new XYZ(r[2], r[1], 0), new XYZ(r[2], r[3], 0), new XYZ(r[0], r[3], 0) };
                    for (int i = 0; i < 4; i++) fd.FamilyCreate.NewModelCurve(Line.CreateBound(p[i] * MM, p[(i + 1) % 4] * MM), sp);
                }
            });
            // The title block has only its default type, so a null name takes the first symbol.
            return Simbol(s, f, null);
        }

        // Dua tipe pintu (D1 900 x 2100 kayu, D2 1200 x 2400 kaca) dengan keynote P1/P2; dua pintu D1 dan satu D2 di satu
        // dinding.
        static List<FamilySymbol> Pintu(Sesi s)
        {
            // Both door types share one 900 x 50 x 2100 mm body; D2's 1200 x 2400 exists only as
            // parameter values.
            Family f = Keluarga(s, "Door", fd => Balok(fd, 900, 50, 2100), Tuple.Create("D1", 900.0, 2100.0), Tuple.Create("D2", 1200.0, 2400.0));
            var tipe = new List<FamilySymbol> { Simbol(s, f, "D1"), Simbol(s, f, "D2") };
            // The lambda's return value is what Ubah returns; here it is ignored, so 0 is
            // returned.
            s.Ubah(d =>
            {
                Level lv = Lantai(d);
                // A 30 ft wall along X from the origin hosts every door; the Enlarge test closes
                // rooms against it.
                Wall w = Wall.Create(d, Line.CreateBound(XYZ.Zero, new XYZ(30, 0, 0)), lv.Id, false);
                for (int i = 0; i < 2; i++)
                {
                    // A symbol must be active before instances can be placed from it, and it is
                    // activated before its type parameters are written.
                    tipe[i].Activate();
                    // These keynotes, descriptions and type comments are the values the door
                    // legend schedule cells and the keynote legend test later expect.
                    tipe[i].get_Parameter(BuiltInParameter.KEYNOTE_PARAM).Set("P" + (i + 1));
                    tipe[i].get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).Set(i == 0 ? "Kayu" : "Kaca");
                    tipe[i].get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS).Set("Kusen " + (i + 1));
                }
                // Two D1 doors at x = 5 and 12 ft and one D2 at x = 20 ft give type counts 2 and
                // 1; the schedule cells and the per-room tag counts in the Enlarge test depend on
                // these positions.
                foreach (double x in new[] { 5.0, 12.0 }) d.Create.NewFamilyInstance(new XYZ(x, 0, 0), tipe[0], w, lv, StructuralType.NonStructural);
                d.Create.NewFamilyInstance(new XYZ(20, 0, 0), tipe[1], w, lv, StructuralType.NonStructural);
                return 0;
            });
            return tipe;
        }

        // Isi semua jendela yang terlihat, untuk pesan gagal.
        static string Lihat(Pengemudi p)
        {
            // Joins every visible window's full text and its table rows (cells separated by " | ")
            // into one string, used as the assertion message and for searching text across all
            // windows.
            return string.Join("\n---\n", p.Terlihat.Select(t => t.SemuaTeks + "\n" + string.Join("\n", t.Baris.Select(b => string.Join(" | ", b)))));
        }

        static string Sel(ViewSchedule v)
        {
            TableSectionData b = v.GetTableData().GetSectionData(SectionType.Body);
            // A body with no rows yields "" instead of throwing on GetCellText; otherwise it
            // returns the text of the top-left body cell.
            return b.NumberOfRows == 0 ? "" : b.GetCellText(0, 0);
        }

        [Fact]
        public void CmdDoorLegend_KartuTiapTipeScheduleHidupDanSheet()
        {
            // The subscription is activated before each Sesi so that the commands pass the gate.
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilySymbol> tipe = Pintu(s);
                // belum ada title block: berhenti dengan pesan, model tidak berubah
                int awal = new FilteredElementCollector(s.Doc).WhereElementIsNotElementType().GetElementCount();
                var p = new Pengemudi();
                // The dialogs are listed in the order the command is expected to show them; here
                // only the message box titled "Rennovel" is answered with Tutup.
                p.Dialog("Rennovel").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik<CmdDoorLegend>()));
                Assert.Contains("tidak punya title block", p.Terlihat[0].SemuaTeks);
                // The count of non-type elements taken before the cancelled run must equal the
                // count after it.
                Assert.Equal(awal, new FilteredElementCollector(s.Doc).WhereElementIsNotElementType().GetElementCount());

                Kop(s);
                View legend = s.Ubah(d =>
                {
                    // Legend view at scale 50 with one D1 component at the origin, which the
                    // command later places on the sheet.
                    View v = View.LegendaBaru(d, "Legend Pintu", 50);
                    KomponenLegenda.Buat(d, v, tipe[0], XYZ.Zero);
                    return v;
                });

                p = new Pengemudi();
                p.Dialog("Gambar Schedule Pintu Otomatis (1/3)").Klik("Lanjut");
                // Two data rows per card, filled on the next page with the Description and Type
                // Comments parameters.
                p.Dialog("Gambar Schedule Pintu Otomatis (2/3)").Isi("nRow", "2").Klik("Lanjut");
                p.Dialog("Gambar Schedule Pintu Otomatis (3/3)").Isi("p0", "Description").Isi("p1", "Type Comments").Klik("Lanjut");
                p.Dialog("Gambar Schedule Pintu Otomatis").Klik("Tutup");
                Result r = p.Jalankan(() => s.Klik<CmdDoorLegend>());
                // Passing Lihat(p) as the message shows the dialog contents if the command did not
                // succeed.
                Assert.True(r == Result.Succeeded, Lihat(p));

                Document doc = s.Doc;
                // Single also asserts that exactly one sheet exists after the run.
                ViewSheet sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single();
                Assert.Equal("Door Schedule", sheet.Name);
                Assert.Equal("A101", sheet.SheetNumber);
                Assert.Contains(legend.Id, sheet.GetAllPlacedViews());
                // dua kartu: tiap kartu tiga gambar legend component (tampak, samping, denah) bertipe pintunya
                var komp = new FilteredElementCollector(doc, legend.Id).OfCategory(BuiltInCategory.OST_LegendComponents).ToElements();
                // For each door type, counts the legend components whose LEGEND_COMPONENT refers
                // to it; both must be 3.
                Assert.Equal(new[] { 3, 3 }, tipe.Select(t => komp.Count(k => k.get_Parameter(BuiltInParameter.LEGEND_COMPONENT).AsElementId() == t.Id)).ToArray());
                // The three components in a card differ in LEGEND_COMPONENT_VIEW, so exactly three
                // distinct view values occur across all components.
                Assert.Equal(3, komp.Select(k => k.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW).AsInteger()).Distinct().Count());
                var teks = new FilteredElementCollector(doc, legend.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();
                Assert.Contains("DOOR SCHEDULE", teks);
                // One "SHAPE" label per card, so two cards give two.
                Assert.Equal(2, teks.Count(t => t == "SHAPE"));
                Assert.NotEmpty(new FilteredElementCollector(doc, legend.Id).OfClass(typeof(Dimension)).ToElements());
                // sel-sel tabel adalah schedule hidup di sheet: TYPE (keynote, jumlah) dan dua baris parameter per kartu
                var sel = new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                    .Select(i => Sel((ViewSchedule)doc.GetElement(i.ScheduleId))).ToList();
                // Eight schedule instances: per card, keynote and count in the TYPE block plus the
                // two parameter rows, so 2 cards × 4 = 8.
                Assert.Equal(8, sel.Count);
                // Contains only checks that each value is present somewhere; the order of the
                // cells is not checked.
                foreach (string isi in new[] { "P1", "P2", "2", "1", "Kayu", "Kaca", "Kusen 1", "Kusen 2" }) Assert.Contains(isi, sel);

                // jalan kedua menggantikan hasil pertama: tetap satu sheet, schedule lama terhapus
                int jadwal = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).GetElementCount();
                p = new Pengemudi();
                p.Dialog("Gambar Schedule Pintu Otomatis (1/3)").Klik("Lanjut");
                p.Dialog("Gambar Schedule Pintu Otomatis (2/3)").Isi("nRow", "2").Klik("Lanjut");
                p.Dialog("Gambar Schedule Pintu Otomatis (3/3)").Isi("p0", "Description").Isi("p1", "Type Comments").Klik("Lanjut");
                p.Dialog("Gambar Schedule Pintu Otomatis").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik<CmdDoorLegend>()));
                // After the second run there is still a single sheet and the same number of
                // schedules, so the first run's output was replaced rather than added to.
                Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).ToElements());
                Assert.Equal(jadwal, new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).GetElementCount());
            }
        }

        [Fact]
        public void CmdAutoTag_TagPintuTanpaSalingTimpa()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // denah kosong: tidak ada yang bisa ditag
                var p = new Pengemudi();
                p.Dialog("Rennovel").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik<CmdAutoTag>()));
                // The first run happens before any door exists, so the plan has nothing to tag.
                Assert.Contains("Tidak ada elemen di view ini yang bisa ditag", p.Terlihat[0].SemuaTeks);

                Pintu(s);
                // A door tag family with no types or geometry is loaded so that the doors can
                // receive tags.
                Keluarga(s, "Door Tag", null);
                // The plan view is captured before the model changes; tags and text are collected
                // from it afterwards.
                View denah = s.Doc.ActiveView;
                var pintu = new FilteredElementCollector(s.Doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().ToElements();
                s.Ubah(d =>
                {
                    // Marks are D-01 to D-03 in collector order; the tag texts are compared after
                    // sorting, so that order does not matter.
                    for (int i = 0; i < pintu.Count; i++) pintu[i].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("D-0" + (i + 1));
                    // teks yang sudah ada di atas pintu pertama menjadi halangan
                    TextNote.Create(d, denah.Id, new XYZ(5, 1, 0), "CATATAN", d.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));
                    return 0;
                });

                p = new Pengemudi();
                p.Dialog("Automatic Tagging").Klik("Lanjut");
                // The second dialog page selects every option and continues.
                p.Dialog("Automatic Tagging").Klik("Centang semua").Klik("Lanjut");
                p.Dialog("Automatic Tagging").Klik("Tutup");
                Result r = p.Jalankan(() => s.Klik<CmdAutoTag>());
                Assert.True(r == Result.Succeeded, Lihat(p));

                var tag = new FilteredElementCollector(s.Doc, denah.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
                // Sorting both sides makes the check independent of the order in which the tags
                // were created.
                Assert.Equal(new[] { "D-01", "D-02", "D-03" }, tag.Select(t => t.TagText).OrderBy(x => x).ToArray());
                // Each tag must reference exactly one local element, and the tagged ids must equal
                // the door ids as sets.
                Assert.Equal(pintu.Select(e => e.Id.Value).OrderBy(x => x), tag.Select(t => t.GetTaggedLocalElementIds().Single().Value).OrderBy(x => x));
                // kotak tag tidak saling timpa dan tidak menimpa teks yang sudah ada
                var kotak = tag.Select(t => t.get_BoundingBox(denah)).ToList();
                // The plan holds only the one text note, so First picks the obstacle and adds its
                // box to the list.
                kotak.Add(new FilteredElementCollector(s.Doc, denah.Id).OfClass(typeof(TextNote)).First().get_BoundingBox(denah));
                for (int i = 0; i < kotak.Count; i++)
                    for (int j = i + 1; j < kotak.Count; j++)
                        Assert.False(kotak[i].Min.X < kotak[j].Max.X && kotak[j].Min.X < kotak[i].Max.X && kotak[i].Min.Y < kotak[j].Max.Y && kotak[j].Min.Y < kotak[i].Max.Y, "kotak " + i + " menimpa " + j);
                // Some visible window must mention "Walls".
                Assert.Contains("Walls", Lihat(p));
            }
        }

        // Legend berisi satu legend component tiap tipe pintu, berjajar; legend menjadi view aktif.
        static List<Element> LegendAktif(Sesi s, List<FamilySymbol> tipe)
        {
            var komp = s.Ubah(d =>
            {
                View v = View.LegendaBaru(d, "Legend Pintu", 50);
                // Components are placed 10 ft apart along X (x = i * 10), so the first type is at
                // x = 0 and the second at x = 10.
                return tipe.Select((t, i) => (Element)KomponenLegenda.Buat(d, v, t, new XYZ(i * 10, 0, 0))).ToList();
            });
            // The legend becomes the active view through the owner view of the first component; an
            // empty tipe list would make komp[0] throw.
            s.Ui.ActiveView = (View)s.Doc.GetElement(komp[0].OwnerViewId);
            return komp;
        }

        // Isi catatan teks di view itu, terurut.
        static List<string> Tulisan(Document d, View v)
        {
            // Sorted texts let tests compare the set of notes regardless of creation order.
            return new FilteredElementCollector(d, v.Id).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).OrderBy(x => x).ToList();
        }

        [Fact]
        public void CmdLegendTag_TypeMarkBerleaderTiapKomponen()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilySymbol> tipe = Pintu(s);
                // belum di legend view
                var p = new Pengemudi();
                p.Dialog("Rennovel").Klik("Tutup");
                // The active view is still the plan, so the command refuses before any legend
                // exists.
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik<CmdLegendTag>()));
                Assert.Contains("Buka dulu legend view", p.Terlihat[0].SemuaTeks);

                // Only D1 receives a Type Mark, so D2's remains empty.
                s.Ubah(d => tipe[0].get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).Set("PT-1"));
                List<Element> komp = LegendAktif(s, tipe);
                View legend = s.Doc.ActiveView;
                // For each component, the element pick is followed by the point for its text: (3,
                // 8) for the component at x = 0 and (14, 8) for the one at x = 10.
                s.Tunjuk(komp[0].Id); s.TunjukTitik(new XYZ(3, 8, 0));
                s.Tunjuk(komp[1].Id); s.TunjukTitik(new XYZ(14, 8, 0));
                s.Tunjuk();
                p = new Pengemudi();
                p.Dialog("Tag Legend Component").Klik("Lanjut");
                p.Dialog("Tag Legend Component").Klik("Tutup");
                Result r = p.Jalankan(() => s.Klik<CmdLegendTag>());
                Assert.True(r == Result.Succeeded, Lihat(p));

                // Type Mark D2 kosong: ditulis "?" dan dicatat
                Assert.Equal(new[] { "?", "PT-1" }, Tulisan(s.Doc, legend));
                Assert.Contains("Type Mark kosong", Lihat(p));
                TextNote t1 = new FilteredElementCollector(s.Doc, legend.Id).OfClass(typeof(TextNote)).Cast<TextNote>().First(t => t.Text == "PT-1");
                // The PT-1 note has a single leader whose end lies within 1e-6 ft of the first
                // component's location point.
                Assert.True(t1.GetLeaders().Single().End.DistanceTo(((LocationPoint)komp[0].Location).Point) < 1e-6);
            }
        }

        [Fact]
        public void CmdLegendKeynote_NomorDanTeksDariKeynoteFile()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilySymbol> tipe = Pintu(s);
                List<Element> komp = LegendAktif(s, tipe);
                View legend = s.Doc.ActiveView;
                // keynote file belum dimuat
                var p = new Pengemudi();
                p.Dialog("Rennovel").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik<CmdLegendKeynote>()));
                // Components exist, but no keynote file has been loaded yet, so the command stops
                // with a message.
                Assert.Contains("belum memuat keynote file", p.Terlihat[0].SemuaTeks);

                s.Ubah(d =>
                {
                    // Loads tab-separated key and text lines, one entry per line, for P1 and P2.
                    KeynoteTable.Muat(d, "P1\tPintu kayu\nP2\tPintu kaca\n");
                    // Clearing D2's keynote makes the command ask for one; Ubah returns Set's
                    // result, which is unused.
                    return tipe[1].get_Parameter(BuiltInParameter.KEYNOTE_PARAM).Set("");
                });
                s.Tunjuk(komp[0].Id); s.TunjukTitik(new XYZ(3, 8, 0));
                s.Tunjuk(komp[1].Id); s.TunjukTitik(new XYZ(14, 8, 0));
                s.Tunjuk();
                p = new Pengemudi();
                // Text is shown as both number and keynote text.
                p.Dialog("Keynote Legend Component").Isi("tampil", "Nomor dan teks keynote").Klik("Lanjut");
                // keynote D2 kosong: dipilih dari daftar, lalu ditulis ke tipenya
                p.Dialog("Keynote Legend Component").Isi("key", "P2").Klik("Lanjut");
                p.Dialog("Keynote Legend Component").Klik("Tutup");
                Result r = p.Jalankan(() => s.Klik<CmdLegendKeynote>());
                Assert.True(r == Result.Succeeded, Lihat(p));

                // The expected format is key, two spaces, a hyphen, two spaces, then the keynote
                // text.
                Assert.Equal(new[] { "P1  -  Pintu kayu", "P2  -  Pintu kaca" }, Tulisan(s.Doc, legend));
                // The chosen key "P2" is written back to D2's type parameter.
                Assert.Equal("P2", tipe[1].get_Parameter(BuiltInParameter.KEYNOTE_PARAM).AsString());
            }
        }

        [Fact]
        public void CmdSteelCutting_MarkTabelDanRencanaPotong()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                Kop(s);
                // belum ada baja
                var p = new Pengemudi();
                p.Dialog("Steel Cutting List Drawing").Klik("Lanjut");
                p.Dialog("Rennovel").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik<CmdSteelCutting>()));
                // The first window is the options dialog, so the message appears in window index
                // 1.
                Assert.Contains("Tidak ada structural framing", p.Terlihat[1].SemuaTeks);

                // dua balok WF 6 m, satu kolom H 3,5 m, dua pelat 300 x 200 x 12
                FamilySymbol wf = Simbol(s, Keluarga(s, "Structural Framing", fd => Balok(fd, 150, 300, 6000, XYZ.BasisX), Tuple.Create("WF 300x150", 150.0, 300.0)), null);
                // Column family: a 200 x 200 mm profile extruded 3500 mm up along Z; the beam
                // family above extrudes 6000 mm along X.
                FamilySymbol h = Simbol(s, Keluarga(s, "Structural Column", fd => Balok(fd, 200, 200, 3500), Tuple.Create("H 200x200", 200.0, 200.0)), null);
                // The returned list is ordered as beam, beam, column, plate, plate, which is the
                // order of the marks asserted below.
                var baja = s.Ubah(d =>
                {
                    Level lv = Lantai(d);
                    wf.Activate(); h.Activate();
                    var el = new List<Element>();
                    foreach (double y in new[] { 0.0, 5000.0 })
                        el.Add(d.Create.NewFamilyInstance(Line.CreateBound(new XYZ(0, y, 3500) * MM, new XYZ(6000, y, 3500) * MM), wf, lv, StructuralType.Beam));
                    // The column stands at x = 8000 mm, apart from the two beams at y = 0 and y =
                    // 5000 mm.
                    el.Add(d.Create.NewFamilyInstance(new XYZ(8000, 0, 0) * MM, h, lv, StructuralType.Column));
                    // Two identical plates, 300 x 200 mm from y = −2000 to −1800 and 12 mm thick,
                    // at x = 0 and x = 1000 mm, so they share one mark.
                    foreach (double x in new[] { 0.0, 1000.0 })
                    {
                        // The loop starts empty and is filled by Append with four edges that close
                        // back at corner 0.
                        var loop = CurveLoop.Create(new List<Curve>());
                        var q = new[] { new XYZ(x, -2000, 0), new XYZ(x + 300, -2000, 0), new XYZ(x + 300, -1800, 0), new XYZ(x, -1800, 0) };
                        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(q[i] * MM, q[(i + 1) % 4] * MM));
                        // The plates are DirectShapes in the structural connection plate category,
                        // so they are not family instances like the beams and column.
                        DirectShape ds = DirectShape.CreateElement(d, new ElementId(BuiltInCategory.OST_StructConnectionPlates));
                        ds.SetShape(new List<GeometryObject> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, 12 * MM) });
                        el.Add(ds);
                    }
                    return el;
                });

                p = new Pengemudi();
                // Indonesian is chosen, which is why the expected texts use "buah" and Indonesian
                // number formatting.
                p.Dialog("Steel Cutting List Drawing").Isi("bahasa", "Bahasa Indonesia").Klik("Lanjut");
                p.Dialog("Steel Cutting List Drawing").Klik("Tutup");
                Result r = p.Jalankan(() => s.Klik<CmdSteelCutting>());
                Assert.True(r == Result.Succeeded, Lihat(p));

                // balok kembar bertanda sama, juga pelat kembar; kolom bertanda sendiri
                Assert.Equal(new[] { "B1", "B1", "C1", "PL1", "PL1" }, baja.Select(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString()).ToArray());
                var sheet = new FilteredElementCollector(s.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
                Assert.NotEmpty(sheet);
                // Every created sheet must have a number starting with "SCL-".
                Assert.All(sheet, x => Assert.StartsWith("SCL-", x.SheetNumber));
                // shop detail tiap mark dan rencana potong: dua balok 6 m habis di dua batang stok 6 m
                var teks = new FilteredElementCollector(s.Doc).OfClass(typeof(TextNote)).Cast<TextNote>().Select(t => t.Text).ToList();
                Assert.Contains(teks, t => t.StartsWith("B1   WF 300x150   2 buah"));
                Assert.Contains(teks, t => t.StartsWith("PL1   PL 12   2 buah"));
                // Two 6000 mm beams use up two 6000 mm stock bars with zero offcut; "6.000" and
                // "0,0%" use the dot as thousands separator and the comma as decimal mark.
                Assert.Contains("WF 300x150: stok 6.000 mm x 2 batang, sisa 0 mm (0,0%)", teks);
                Assert.Contains("3 mark digambar di 1 sheet.", Lihat(p));
            }
        }

        [Fact]
        public void CmdMaterialDetector_KlikMukaMencatatMaterialWarnaDanTekstur()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // di sheet tidak ada benda yang bisa ditunjuk
                s.Ui.ActiveView = s.Ubah(d => ViewSheet.Create(d, ElementId.InvalidElementId));
                var p = new Pengemudi();
                p.Dialog("Rennovel").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik<CmdMaterialDetector>()));
                Assert.Contains("Buka dulu view model", p.Terlihat[0].SemuaTeks);

                // lantai dengan muka atas dicat "Bata Merah" (tekstur bata-merah.png); dinding tanpa cat memakai material
                // kategori Walls
                Face atas = null, sisi = null;
                // These are assigned inside the Ubah lambda and read after it returns.
                Element lantai = null, dinding = null;
                View3D v = s.Ubah(d =>
                {
                    // The bitmap asset holds the texture path and is connected to the
                    // generic_diffuse property, which the detector is expected to report as the
                    // file name only.
                    var bmp = new Asset("UnifiedBitmapSchema");
                    bmp.Tambah(new AssetPropertyString("unifiedbitmap_Bitmap", "C:\\Tekstur\\bata-merah.png"));
                    var difus = new AssetProperty("generic_diffuse");
                    difus.Sambung(bmp);
                    var aset = new Asset("Generic");
                    aset.Tambah(difus);
                    var bata = (Material)d.GetElement(Material.Create(d, "Bata Merah"));
                    // RGB 178, 34, 34 is hex B2 22 22, matching the expected "#B22222".
                    bata.Color = new Color(178, 34, 34);
                    bata.AppearanceAssetId = AppearanceAssetElement.Create(d, "Bata", aset).Id;

                    Level lv = Lantai(d);
                    var loop = new CurveLoop();
                    var q = new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 10, 0), new XYZ(0, 10, 0) };
                    for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(q[i], q[(i + 1) % 4]));
                    lantai = Floor.Create(d, new List<CurveLoop> { loop }, new FilteredElementCollector(d).OfClass(typeof(FloorType)).First().Id, lv.Id);
                    dinding = Wall.Create(d, Line.CreateBound(new XYZ(0, 20, 0), new XYZ(10, 20, 0)), lv.Id, false);
                    // ComputeReferences is needed so that the faces have references that can be
                    // handed to the picker.
                    var opsi = new Options { ComputeReferences = true };
                    // The floor's top face is the planar face whose normal points up (Z > 0.9).
                    atas = lantai.get_Geometry(opsi).OfType<Solid>().SelectMany(x => x.Faces.Cast<Face>()).OfType<PlanarFace>().First(f => f.FaceNormal.Z > 0.9);
                    // The wall runs along X, so its side faces have normals along ±Y.
                    sisi = dinding.get_Geometry(opsi).OfType<Solid>().SelectMany(x => x.Faces.Cast<Face>()).OfType<PlanarFace>().First(f => Math.Abs(f.FaceNormal.Y) > 0.9);
                    // Only the floor's top face is painted; the wall face keeps its category
                    // material.
                    d.Paint(lantai.Id, atas, bata.Id);
                    // The Walls category material is set to "Concrete", so the unpainted wall face
                    // reports that material with its category as the source.
                    d.Settings.Categories.get_Item(BuiltInCategory.OST_Walls).Material = new FilteredElementCollector(d).OfClass(typeof(Material)).Cast<Material>().First(m => m.Name == "Concrete");
                    return View3D.CreateIsometric(d, new FilteredElementCollector(d).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional).Id);
                });
                s.Ui.ActiveView = v;
                // The top face is queued before the side face, which is the row order checked
                // below.
                Inang.TitipPilih(atas.Reference);
                Inang.TitipPilih(sisi.Reference);
                s.Tunjuk();
                p = new Pengemudi();
                p.Dialog("Pendeteksi Material dan Warna").Klik("Tutup");
                Result r = p.Jalankan(() => s.Klik<CmdMaterialDetector>());
                Assert.True(r == Result.Succeeded, Lihat(p));

                // The result table in the last visible window has one row per picked face.
                List<string[]> baris = p.Terlihat.Last().Baris;
                Assert.Equal(2, baris.Count);
                // The first cell of each row is skipped; the rest are material, color with hex,
                // texture file name and source.
                Assert.Equal(new[] { "Bata Merah", "178, 34, 34 (#B22222)", "bata-merah.png", "dicat pada muka ini" }, baris[0].Skip(1).ToArray());
                // The wall row's first cell starts with the category name, its material is in cell
                // 1 and its source in cell 4.
                Assert.StartsWith("Walls", baris[1][0]);
                Assert.Equal(new[] { "Concrete", "kategori Walls" }, new[] { baris[1][1], baris[1][4] });
            }
        }

        [Fact]
        public void CmdEnlarge_CalloutSectionDanSheetTiapRuang()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                Kop(s);
                List<FamilySymbol> tipe = Pintu(s);
                Keluarga(s, "Door Tag", null);
                // denah belum punya ruang: pesan, lalu dialognya dibatalkan
                var p = new Pengemudi();
                p.Dialog("Enlarge and Detail Drawing Automation").Klik("Lanjut");
                p.Dialog("Rennovel").Klik("Tutup");
                // After the message closes, the dialog shows again and is cancelled, so the run
                // returns Cancelled.
                p.Dialog("Enlarge and Detail Drawing Automation").Klik("Batal");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik<CmdEnlarge>()));
                // The message is in window index 1, after the first dialog page.
                Assert.Contains("tidak memuat satu pun ruang", p.Terlihat[1].SemuaTeks);

                // dua ruang 101 dan 102 di utara dinding berpintu (pintu di x = 5, 12, 20 kaki)
                s.Ubah(d =>
                {
                    Level lv = Lantai(d);
                    // These three walls, with the door wall along y = 0, close a 30 x 12 ft
                    // rectangle.
                    var q = new[] { new XYZ(30, 0, 0), new XYZ(30, 12, 0), new XYZ(0, 12, 0), new XYZ(0, 0, 0) };
                    for (int i = 0; i < 3; i++) Wall.Create(d, Line.CreateBound(q[i], q[i + 1]), lv.Id, false);
                    // A wall at x = 15 splits the rectangle into two rooms: 101 around (7, 6) and
                    // 102 around (22, 6).
                    Wall.Create(d, Line.CreateBound(new XYZ(15, 0, 0), new XYZ(15, 12, 0)), lv.Id, false);
                    d.Create.NewRoom(lv, new UV(7, 6)).Number = "101";
                    d.Create.NewRoom(lv, new UV(22, 6)).Number = "102";
                    return 0;
                });
                p = new Pengemudi();
                p.Dialog("Enlarge and Detail Drawing Automation").Klik("Lanjut");
                p.Dialog("Enlarge and Detail Drawing Automation").Klik("Centang semua").Klik("Lanjut");
                p.Dialog("Enlarge and Detail Drawing Automation").Klik("Tutup");
                Result r = p.Jalankan(() => s.Klik<CmdEnlarge>());
                Assert.True(r == Result.Succeeded, Lihat(p));

                // tiap ruang: callout denah dan dua section, pintunya ditag di callout masing-masing
                Document doc = s.Doc;
                // New views are recognised by names starting with the room numbers "10".
                var baru = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.Name.StartsWith("10")).ToList();
                Assert.Equal(new[] { "101 - Room - Enlarge", "101 - Room - Section 1", "101 - Room - Section 2",
                    "102 - Room - Enlarge", "102 - Room - Section 1", "102 - Room - Section 2" }, baru.Select(v => v.Name).OrderBy(n => n).ToArray());
                Func<string, int> tag = n => new FilteredElementCollector(doc, baru.First(v => v.Name == n).Id).OfClass(typeof(IndependentTag)).GetElementCount();
                // Room 101 spans x = 0 to 15 and holds the doors at 5 and 12, so 2 tags; room 102
                // holds only the door at 20, so 1 tag.
                Assert.Equal(new[] { 2, 1 }, new[] { tag("101 - Room - Enlarge"), tag("102 - Room - Enlarge") });
                // satu sheet memuat keenam gambar dan tabel keynote
                ViewSheet sheet = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single();
                Assert.True(baru.All(v => sheet.GetAllPlacedViews().Contains(v.Id)));
                // Exactly one schedule instance is on the sheet, and its name identifies the
                // keynote table.
                Assert.Equal("Keynote Legend - Enlarge", new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Single().Name);
            }
        }

        /// <summary>
        /// Every element must be a boxed double: Cast&lt;double&gt; unboxes and does not convert
        /// other numeric types.
        /// </summary>
        static double[] Angka(object o) { return ((List<object>)o).Cast<double>().ToArray(); }

        // Aturan hitungan server yang menjadi sandaran perintah di atas, lewat Akun.Hitung seperti add-in.
        [Fact]
        public void Hitung_RenggangTagSusunKartuDanPotongPelat()
        {
            Langganan.Aktifkan();
            // enlarge-tag: dua tag bertumpuk di tepi yang sama direnggangkan sampai berjarak sedikitnya gap;
            // tag ketiga yang sudah lega tidak bergeser
            var g = (List<object>)Akun.Hitung("enlarge-tag", new Dictionary<string, object> {
                { "grup", new[] { new[] { new[] { 0, 1, 0, 0.5 }, new[] { 0, 1, 0.1, 0.6 }, new[] { 0, 1, 5, 5.5 } } } }, { "gap", 0.2 } }, 10000);
            double[] geser = Angka(g[0]);
            // After shifting, one of the first two tags must clear the other by at least 0.2; for
            // example shifts 0 and 0.6 give 0.7 − 0.5 = 0.2.
            Assert.True(Math.Max(0.1 + geser[1] - (0.5 + geser[0]), 0 + geser[0] - (0.6 + geser[1])) >= 0.2 - 1e-9, string.Join(" ", geser));
            // The third tag starts 4.4 past the second's end (5 − 0.6), so its shift is 0.
            Assert.Equal(0, geser[2]);

            // door-susun: kolom dinaikkan dari 2 ke 3 selama tiga kartu muat selebar tabel; baris kedua pindah halaman
            var d = (Dictionary<string, object>)Akun.Hitung("door-susun", new Dictionary<string, object> {
                { "widths", new[] { 100.0, 100, 100, 100, 100 } }, { "heights", new[] { 50.0, 50, 50, 50, 50 } },
                { "tableWidth", 350.0 }, { "typeHeight", 8.0 }, { "dataHeight", 6.0 }, { "spacing", 10.0 },
                { "availableHeight", 100.0 }, { "titleHeight", 10.0 }, { "dataCount", 2 }, { "requested", 2 } }, 10000);
            // Three 100-wide cards need 300 (320 with two 10 spacings) within the 350 table, while
            // four need at least 400, so perRow becomes 3 even though 2 was requested.
            Assert.Equal(new object[] { 3.0, 3.0, 80.0 }, new[] { d["perRow"], d["fit"], d["need"] });
            // Five cards give a row of 3 followed by a row of 2.
            Assert.Equal(new[] { 3.0, 2 }, Angka(d["rows"]));
            Assert.Equal(new[] { 1.0, 1 }, Angka(d["pages"]));

            // baja-lembaran: pelat yang terlalu besar untuk semua stok dilaporkan; sisanya di dalam lembaran, tidak bertumpuk
            var l = (Dictionary<string, object>)Akun.Hitung("baja-lembaran", new Dictionary<string, object> {
                { "p", new[] { 1000.0, 500, 7000, 1000 } }, { "l", new[] { 500.0, 400, 100, 500 } },
                { "stok", new[] { new[] { 2438.0, 1219 }, new[] { 6096.0, 1524 } } }, { "kerf", 3.0 } }, 10000);
            Assert.Equal(new[] { 2.0 }, Angka(l["tidakMuat"]));
            // The 2438 x 1219 sheet is the stock size selected.
            Assert.Equal(2438.0, l["stok"]);
            var letak = ((List<object>)l["batang"]).Cast<Dictionary<string, object>>()
                .SelectMany(b => ((List<object>)b["letak"]).Select(Angka).Select(x => new { b, x })).ToList();
            // The three plates that fit are all placed.
            Assert.Equal(3, letak.Count);
            foreach (var a in letak)
            {
                // Each placement starts at or after 0 and ends within the 2438 x 1219 sheet.
                Assert.True(a.x[0] >= 0 && a.x[1] >= 0 && a.x[0] + a.x[2] <= 2438 && a.x[1] + a.x[3] <= 1219);
                foreach (var b in letak)
                    if (a != b && a.b == b.b)
                        Assert.False(a.x[0] < b.x[0] + b.x[2] && b.x[0] < a.x[0] + a.x[2] && a.x[1] < b.x[1] + b.x[3] && b.x[1] < a.x[1] + a.x[3]);
            }
        }
    }
}
