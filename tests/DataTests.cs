/*
 * Tests the numbering and data commands: marks for doors, windows, curtain walls and general
 * elements; schedule export to .xlsx and import from it; grid editing with a fill handle; text
 * joined from doors into rooms; sheet scale text; sheet reordering; and refusals. Shared helpers
 * rebuild the same fixture each time: a 20 x 10 ft plan split into rooms 101 and 102, three
 * openings on its bottom edge at x = 3, 7 and 15, and a door schedule. Each test queues dialog
 * answers on a Pengemudi and runs the command through Jalankan. It then reads results back from
 * element parameters or from the written file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace Rennovel.Tests
{
    // Penomoran dan data: perintah lewat Gerbang dengan akun uji berlangganan, dialognya
    // dijawab Pengemudi, hasilnya dibaca kembali dari model atau dari berkas yang ditulis.
    public class DataTests
    {
        /// <summary>
        /// Each call makes its own GUID-named folder, so two files with the same name do not
        /// overwrite each other.
        /// </summary>
        static string Sementara(string nama)
        {
            string d = Path.Combine(Path.GetTempPath(), "rennovel-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return Path.Combine(d, nama);
        }

        // Tipe family kategori templat itu (mis. "Door"), dimuat dari dokumen family baru.
        static FamilySymbol Tipe(Sesi s, string templat)
        {
            // The .rft file is created empty, so NewFamilyDocument can draw on nothing but its
            // path, whose name embeds the template word.
            string rft = Sementara("Metric " + templat + ".rft");
            File.WriteAllText(rft, "");
            Document fd = s.App.Application.NewFamilyDocument(rft);
            // The family is loaded into the test document and its family document is closed
            // unsaved. The type used is the first one that family lists.
            Family f = fd.LoadFamily(s.Doc);
            fd.Close(false);
            var t = (FamilySymbol)s.Doc.GetElement(f.GetFamilySymbolIds().First());
            // A type must be activated before instances can be placed from it. The lambda returns
            // 0 only because Ubah takes a value-returning function.
            s.Ubah(d => { t.Activate(); return 0; });
            return t;
        }

        static Level Lantai(Document d, int i)
        {
            // Levels are ordered by elevation, so index 0 is the lowest and index 1 the next.
            // ElementAt throws when there are fewer levels.
            return new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ElementAt(i);
        }

        // Denah 20 x 10 kaki dibagi dinding x = 10: ruang 101 (kiri) dan 102 (kanan). Dinding bawah
        // dipecah di titik-titik potong (bertipe dinding bawah); mengembalikan dinding-dinding bawah itu.
        static List<Wall> DuaRuang(Document d, ElementId tipeBawah, params double[] potong)
        {
            Level lv = Lantai(d, 0);
            var bawah = new List<Wall>();
            var x = new List<double> { 0 };
            x.AddRange(potong);
            x.Add(20);
            // Cut points become breakpoints between 0 and 20. With cuts 4 and 10, the bottom walls
            // run 0-4, 4-10 and 10-20 and are returned left to right. With no cuts, there is a
            // single wall from 0 to 20.
            for (int i = 0; i + 1 < x.Count; i++)
                bawah.Add(Wall.Create(d, Line.CreateBound(new XYZ(x[i], 0, 0), new XYZ(x[i + 1], 0, 0)), tipeBawah, lv.Id, 10, 0, false, false));
            var p = new[] { new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0), new XYZ(0, 0, 0) };
            // The right, top and left walls go from (20,0) around to (0,0) using the default wall
            // type. Together with the bottom walls they close the outline.
            for (int i = 0; i < 3; i++) Wall.Create(d, Line.CreateBound(p[i], p[i + 1]), lv.Id, false);
            Wall.Create(d, Line.CreateBound(new XYZ(10, 0, 0), new XYZ(10, 10, 0)), lv.Id, false);
            // Each room point lies inside one half of the plan, so room 101 is x < 10 and room 102
            // is x > 10.
            d.Create.NewRoom(lv, new UV(5, 5)).Number = "101";
            d.Create.NewRoom(lv, new UV(15, 5)).Number = "102";
            return bawah;
        }

        // Dua pintu/jendela di dinding bawah ruang 101 dan satu di ruang 102, menghadap ke dalam (sisi To).
        static List<FamilyInstance> TigaBukaan(Sesi s, string templat)
        {
            FamilySymbol t = Tipe(s, templat);
            return s.Ubah(d =>
            {
                // With no cuts, the first bottom wall spans the whole 0-20 edge, so it can host
                // all three openings.
                Wall w = DuaRuang(d, d.GetDefaultElementTypeId(ElementTypeGroup.WallType))[0];
                // The openings at x = 3 and 7 fall in room 101 and the one at x = 15 in room 102.
                // The list keeps that order, and every later assertion indexes by it.
                return new[] { 3.0, 7.0, 15.0 }
                    .Select(x => d.Create.NewFamilyInstance(new XYZ(x, 0, 0), t, w, Lantai(d, 0), StructuralType.NonStructural)).ToList();
            });
        }

        // Dialog berkas Mono ("Save As"/"Open"): jalur lengkap diketik di kotak nama berkas, lalu tombolnya diklik.
        static void Berkas(Pengemudi p, string judul, string tombol, string jalur)
        {
            Pengemudi.Langkah l = p.Dialog(judul);
            // Anak searches nested controls as well as direct children. The first combo box in
            // DropDown style is the one typed into.
            l.Aksi.Add(f => Anak(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = jalur);
            l.Klik(tombol);
        }

        /// <summary>
        /// Depth-first walk: each control is yielded before its own descendants.
        /// </summary>
        static IEnumerable<Control> Anak(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control a in Anak(k)) yield return a;
            }
        }

        /// <summary>
        /// AsString gives null for an unset text parameter. It is mapped to "" so unset values
        /// compare equal to "" in the expected arrays.
        /// </summary>
        static string Nilai(Element e, BuiltInParameter bip) { return e.get_Parameter(bip).AsString() ?? ""; }

        [Fact]
        public void CmdDoorNumber_MarkDariRuangDanNomorUrutPerRuang()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilyInstance> pintu = TigaBukaan(s, "Door");
                var p = new Pengemudi();
                p.Dialog("Penomoran Pintu").Isi("seq", "1").Klik("Lanjut");
                p.Dialog("Penomoran Pintu - Nomor Urut per Ruang").Isi("seqParam", "Comments").Isi("seqDigits", "1").Klik("Lanjut");
                p.Dialog("Penomoran Pintu").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdDoorNumber())));
                // Marks come from the room each door faces: two doors in room 101 and one in room
                // 102.
                Assert.Equal(new[] { "101", "101", "102" }, pintu.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_MARK)));
                // The sequence restarts per room: 01 and 02 in room 101, then 01 in room 102,
                // following the list order.
                Assert.Equal(new[] { "01", "02", "01" }, pintu.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)));
                // The third dialog shown lists one row per numbered door.
                Assert.Equal(3, p.Terlihat[2].Baris.Count);
            }
        }

        [Fact]
        public void CmdWindowNumber_MarkDariTypeMarkDanRuang()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilyInstance> jendela = TigaBukaan(s, "Window");
                // Only the first window's type receives Type Mark J1. Every window was placed from
                // that same type, so all three marks start with J1.
                s.Ubah(d => jendela[0].Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).Set("J1"));
                var p = new Pengemudi();
                // The prefix comes from Type Mark, followed by the separator and the room number;
                // for example, J1 + "-" + 101 gives J1-101.
                p.Dialog("Penomoran Jendela").Isi("prefix", "Type Mark").Isi("sepPre", "-").Klik("Lanjut");
                p.Dialog("Penomoran Jendela").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdWindowNumber())));
                Assert.Equal(new[] { "J1-101", "J1-101", "J1-102" }, jendela.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_MARK)));
            }
        }

        [Fact]
        public void CmdCurtainWallNumber_RuangDariSisiDindingDanNomorUrut()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<Wall> kaca = s.Ubah(d =>
                {
                    WallType cw = new FilteredElementCollector(d).OfClass(typeof(WallType)).Cast<WallType>().First(t => t.Kind == WallKind.Curtain);
                    // Cuts at 4 and 10 split the curtain wall into 0-4 and 4-10, both in room 101,
                    // and 10-20 in room 102.
                    return DuaRuang(d, cw.Id, 4, 10);
                });
                var p = new Pengemudi();
                p.Dialog("Penomoran Curtain Wall").Isi("seq", "1").Klik("Lanjut");
                p.Dialog("Penomoran Curtain Wall - Nomor Urut per Ruang").Isi("seqParam", "Comments").Klik("Lanjut");
                p.Dialog("Penomoran Curtain Wall").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdCurtainWallNumber())));
                Assert.Equal(new[] { "101", "101", "102" }, kaca.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_MARK)));
                // The per-room sequence runs 1, 2 in room 101 and restarts at 1 in room 102.
                Assert.Equal(new[] { "1", "2", "1" }, kaca.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)));
            }
        }

        [Fact]
        public void CmdElementNumber_UrutXDanMulaiUlangPerLevel()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                FamilySymbol meja = Tipe(s, "Furniture");
                // Dua meja di Level 1 (x = 9 lalu 2) dan satu di Level 2.
                List<FamilyInstance> semua = s.Ubah(d => new[] { 9.0, 2.0, 5.0 }.Select((x, i) =>
                    d.Create.NewFamilyInstance(new XYZ(x, 0, 0), meja, Lantai(d, i < 2 ? 0 : 1), StructuralType.NonStructural)).ToList());
                var p = new Pengemudi();
                p.Dialog("Penomoran Elemen - Sumber").Isi("cat", "Furniture").Klik("Lanjut");
                p.Dialog("Penomoran Elemen - Pengaturan").Isi("prefix", "M-").Isi("digits", "1").Isi("nGroup", "1").Klik("Lanjut");
                p.Dialog("Penomoran Elemen - Syarat Mulai Ulang").Klik("Lanjut");
                p.Dialog("Penomoran Elemen").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdElementNumber())));
                // The list is in creation order x = 9, 2, 5. On Level 1 numbering follows x, so x
                // = 2 gets M-01 and x = 9 gets M-02. Level 2 restarts at M-01.
                Assert.Equal(new[] { "M-02", "M-01", "M-01" }, semua.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_MARK)));
            }
        }

        // Schedule pintu "Jadwal Pintu": Mark, Comments, Type Mark (parameter tipe) dan Count.
        static ViewSchedule JadwalPintu(Document d)
        {
            // Fields are added in the order Mark, Comments, Type Mark, Count. The export test
            // expects exactly this column order after the key column.
            ViewSchedule vs = ViewSchedule.CreateSchedule(d, new ElementId(BuiltInCategory.OST_Doors));
            vs.Name = "Jadwal Pintu";
            foreach (BuiltInParameter b in new[] { BuiltInParameter.ALL_MODEL_MARK, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS })
                vs.Definition.AddField(ScheduleFieldType.Instance, new ElementId(b));
            vs.Definition.AddField(ScheduleFieldType.ElementType, new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK));
            vs.Definition.AddField(ScheduleFieldType.Count);
            return vs;
        }

        /// <summary>
        /// Cells with DataType "s" hold an index into the shared string table, which is then looked
        /// up. Other cells give their raw text, or "" when they have no value.
        /// </summary>
        static List<string> Baris(WorkbookPart wb, X.Row r)
        {
            var bersama = wb.SharedStringTablePart.SharedStringTable.Elements<X.SharedStringItem>().Select(i => i.InnerText).ToList();
            return r.Elements<X.Cell>().Select(c => c.DataType != null && c.DataType.InnerText == "s"
                ? bersama[int.Parse(c.CellValue.Text)] : c.CellValue == null ? "" : c.CellValue.Text).ToList();
        }

        [Fact]
        public void CmdScheduleExport_BerkasXlsxDenganKunciDanIdElemen()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilyInstance> pintu = TigaBukaan(s, "Door");
                s.Ubah(d =>
                {
                    // Marks are set in reverse (P-3, P-2, P-1), so the export can be shown to
                    // follow element order rather than mark order.
                    for (int i = 0; i < 3; i++) pintu[i].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("P-" + (3 - i));
                    return JadwalPintu(d);
                });
                string berkas = Sementara("Jadwal Pintu.xlsx");
                var p = new Pengemudi();
                p.Dialog("Export Schedule").Klik("Lanjut");
                Berkas(p, "Save As", "Save", berkas);
                p.Dialog("Export Schedule").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdScheduleExport())));

                using (var x = SpreadsheetDocument.Open(berkas, false))
                {
                    WorkbookPart wb = x.WorkbookPart;
                    Assert.Equal("Jadwal Pintu", wb.Workbook.Sheets.Elements<X.Sheet>().Single().Name.Value);
                    X.Worksheet ws = wb.WorksheetParts.Single().Worksheet;
                    List<X.Row> baris = ws.GetFirstChild<X.SheetData>().Elements<X.Row>().ToList();
                    Assert.Equal("Jadwal Pintu", Baris(wb, baris[0])[0]);
                    // Row 0 is the title and row 1 the headers: the key column first, then the
                    // fields. Type Mark and Count carry the "RO:" prefix, while the instance
                    // fields Mark and Comments carry none.
                    Assert.Equal(new[] { "__ElementId", "Mark", "Comments", "RO:Type Mark", "RO:Count" }, Baris(wb, baris[1]));
                    // Data starts at row 2, with one row per door in element order, and column A
                    // holds the element id.
                    Assert.Equal(pintu.Select(e => e.Id.Value.ToString()), baris.Skip(2).Select(r => Baris(wb, r)[0]));
                    Assert.Equal(new[] { "P-3", "P-2", "P-1" }, baris.Skip(2).Select(r => Baris(wb, r)[1]));
                    // The panes are split below the two top rows. The filter covers A2:E5, which
                    // is the header plus three doors across five columns. A single data validation
                    // covers the id cells A2:A5.
                    Assert.Equal(2.0, ws.Descendants<X.Pane>().Single().VerticalSplit.Value);
                    Assert.Equal("A2:E5", ws.GetFirstChild<X.AutoFilter>().Reference.Value);
                    Assert.Contains("A2:A5", ws.Descendants<X.DataValidation>().Single().SequenceOfReferences.InnerText);
                }
            }
        }

        // Lembar seperti hasil ekspor: judul, kepala, lalu satu baris per pintu.
        static string LembarImpor(string nama, string[] kepala, params object[][] isi)
        {
            string berkas = Sementara(nama);
            // Row 0 holds the title and row 1 the headers, in the same layout the export writes.
            var rows = new List<Xlsx.Cell[]> { new[] { new Xlsx.Cell("Jadwal Pintu") }, kepala.Select(k => new Xlsx.Cell(k)).ToArray() };
            rows.AddRange(isi.Select(r => r.Select(v => new Xlsx.Cell(v)).ToArray()));
            Xlsx.WriteStyled(berkas, "Jadwal Pintu", rows, new List<string>(), new List<double>(), 2, 2, false);
            return berkas;
        }

        [Fact]
        public void CmdScheduleImport_NilaiMasukSelKosongMenghapusKolomBaruJadiParameter()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilyInstance> pintu = TigaBukaan(s, "Door");
                s.Ubah(d =>
                {
                    pintu[0].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("lama");
                    pintu[0].Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK).Set("T1");
                    return JadwalPintu(d);
                });
                // The sheet holds rows only for doors 0 and 1; door 2 has none. Lantai Finish is a
                // column with no existing parameter behind it.
                string berkas = LembarImpor("Jadwal Pintu.xlsx", new[] { "__ElementId", "Mark", "Comments", "RO:Type Mark", "Lantai Finish", "Elevation from Level" },
                    new object[] { pintu[0].Id.Value.ToString(), "P-1", null, "X9", "Granit", "1,5" },
                    new object[] { pintu[1].Id.Value.ToString(), "P-2", "baru", "X9", "Kayu", null });
                var p = new Pengemudi();
                Berkas(p, "Open", "Open", berkas);
                p.Dialog("Import Schedule").Klik("Lanjut");
                p.Dialog("Import Schedule").Klik("Ya");
                p.Dialog("Import Schedule").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdScheduleImport())));

                // Door 2 had no row, so its mark stays empty.
                Assert.Equal(new[] { "P-1", "P-2", "" }, pintu.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_MARK)));
                // Door 0's "lama" comment is cleared by its empty cell, and door 1 takes "baru".
                Assert.Equal(new[] { "", "baru", "" }, pintu.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)));
                // Type Mark stays T1 even though the sheet says X9: the "RO:" column is not
                // written back.
                Assert.Equal("T1", Nilai(pintu[0].Symbol, BuiltInParameter.ALL_MODEL_TYPE_MARK));
                // Both listed doors now have a Lantai Finish parameter, filled from the sheet.
                Assert.Equal(new[] { "Granit", "Kayu" }, pintu.Take(2).Select(x => x.LookupParameter("Lantai Finish").AsString()));
                // koma tunggal adalah pemisah desimal: "1,5" mm, bukan 15 mm
                Assert.Equal(1.5 / 304.8, pintu[0].get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).AsDouble(), 9);
            }
        }

        static int Kolom(DataGridView g, string judul)
        {
            // Finds a column's index by its header text. First throws when no column has that
            // header.
            return g.Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText == judul).Index;
        }

        [Fact]
        public void CmdPreviewEdit_SelDiubahDanDeretDilanjutkanKlikGandaGagang()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilyInstance> pintu = TigaBukaan(s, "Door");
                s.Ubah(d =>
                {
                    pintu[0].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("D-01");
                    pintu[1].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("D-02");
                    pintu[2].get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("tetap");
                    return JadwalPintu(d);
                });
                var p = new Pengemudi();
                p.Dialog("Preview / Edit").Klik("Lanjut");
                Pengemudi.Langkah tabel = p.Dialog("Preview / Edit - Schedule: Jadwal Pintu");
                tabel.Aksi.Add(f =>
                {
                    var g = Anak(f).OfType<PeGrid>().Single();
                    // Row 0's Comments is edited directly in the grid cell.
                    g.Rows[0].Cells[Kolom(g, "Comments")].Value = "cat ulang";
                    // Blok Mark baris 1-2 dipilih, lalu gagang isiannya diklik ganda: deret sampai baris terakhir.
                    int mark = Kolom(g, "Mark");
                    // Rows 0-1 of the Mark column (D-01 and D-02) are selected as a block. Refresh
                    // is called before the private _grip rectangle is read, so the handle position
                    // reflects this selection.
                    PeGrid.PilihBlok(g, 0, mark, 1, mark);
                    g.Refresh();
                    var gagang = (System.Drawing.Rectangle)typeof(PeGrid).GetField("_grip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g);
                    // Invokes OnMouseDown by reflection with a left-button double click (clicks =
                    // 2) placed 4 px inside the handle. The series continues from D-01, D-02 down
                    // to D-03 in the last row.
                    typeof(PeGrid).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(g, new object[] { new MouseEventArgs(MouseButtons.Left, 2, gagang.X + 4, gagang.Y + 4, 0) });
                });
                tabel.Klik("Tulis ke model");
                p.Dialog("Preview / Edit - Schedule: Jadwal Pintu").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdPreviewEdit())));
                Assert.Equal(new[] { "D-01", "D-02", "D-03" }, pintu.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_MARK)));
                Assert.Equal(new[] { "cat ulang", "", "tetap" }, pintu.Select(x => Nilai(x, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)));
                // Door 0's Comments and door 2's Mark changed, which gives two cells on two
                // elements. D-01 and D-02 were unchanged.
                Assert.Contains(p.Terlihat[2].Teks, t => t.Contains("2 sel ditulis ke model pada 2 elemen"));
            }
        }

        [Fact]
        public void CmdFilterTextJoin_MarkPintuDigabungKeRuangnya()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<FamilyInstance> pintu = TigaBukaan(s, "Door");
                List<Room> ruang = s.Ubah(d =>
                {
                    for (int i = 0; i < 3; i++) pintu[i].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("D" + (i + 1));
                    JadwalPintu(d);
                    ViewSchedule vr = ViewSchedule.CreateSchedule(d, new ElementId(BuiltInCategory.OST_Rooms));
                    vr.Name = "Jadwal Ruang";
                    vr.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ROOM_NUMBER));
                    return new FilteredElementCollector(d).OfClass(typeof(SpatialElement)).Cast<Room>().ToList();
                });
                var p = new Pengemudi();
                p.Dialog("Filter + TextJoin (1/2)").Klik("Lanjut");
                // Door Mark values are grouped by the door's To Room number and matched to rooms
                // by Number. The joined text goes into each room's Comments.
                p.Dialog("Filter + TextJoin (2/2)").Isi("valParam", "Mark").Isi("keySrc", "To Room: Number").Isi("keyTgt", "Number")
                    .Isi("outParam", "Comments").Klik("Lanjut");
                p.Dialog("Filter + TextJoin").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdFilterTextJoin())));
                // Room 101 gets "D1, D2", joined with a comma and a space, and room 102 gets "D3".
                Assert.Equal(new[] { "D1, D2", "D3" }, ruang.Select(r => Nilai(r, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)));
            }
        }

        // Sheet bernomor itu dengan view drafting berskala itu tertempel di atasnya.
        static ViewSheet Sheet(Document d, string nomor, params int[] skala)
        {
            // InvalidElementId creates the sheet without a title block.
            ViewSheet sh = ViewSheet.Create(d, ElementId.InvalidElementId);
            sh.SheetNumber = nomor;
            ElementId vft = new FilteredElementCollector(d).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.Drafting).Id;
            // One drafting view is made per scale and placed at x = i on the sheet. With no
            // scales, the sheet stays empty.
            for (int i = 0; i < skala.Length; i++)
            {
                ViewDrafting v = ViewDrafting.Create(d, vft);
                v.Scale = skala[i];
                Viewport.Create(d, sh.Id, v.Id, new XYZ(i, 0, 0));
            }
            return sh;
        }

        [Fact]
        public void CmdSkalaSheet_SkalaViewTertulisDiParameterSheet()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                List<ViewSheet> sheet = s.Ubah(d =>
                {
                    // Skala must exist as a text parameter on sheets so the command has somewhere
                    // to write.
                    ProjParam.Ensure(d, s.App.Application, Category.GetCategory(d, BuiltInCategory.OST_Sheets),
                        new List<ProjParam.Spec> { new ProjParam.Spec("Skala", SpecTypeId.String.Text) }, new List<string>());
                    return new List<ViewSheet> { Sheet(d, "A-101", 100, 50, 100), Sheet(d, "A-102", 20), Sheet(d, "A-103") };
                });
                var p = new Pengemudi();
                p.Dialog("Informasi Skala Otomatis").Klik("Lanjut");
                p.Dialog("Informasi Skala Otomatis").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdSkalaSheet())));
                // A-101's scales 100, 50, 100 become "1:50, 1:100": duplicates are dropped and the
                // rest sorted ascending. A-102 gives "1:20", and A-103, with no views, stays
                // empty.
                Assert.Equal(new[] { "1:50, 1:100", "1:20", "" }, sheet.Select(x => x.LookupParameter("Skala").AsString() ?? ""));
            }
        }

        [Fact]
        public void CmdSheetOrder_PindahDanSisipMengikutiSusunanBrowser()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // Susunan Project Browser: folder menurut parameter sheet "Disiplin", urut nomor sheet.
                List<ViewSheet> sheet = s.Ubah(d =>
                {
                    ProjParam.Ensure(d, s.App.Application, Category.GetCategory(d, BuiltInCategory.OST_Sheets),
                        new List<ProjParam.Spec> { new ProjParam.Spec("Disiplin", SpecTypeId.String.Text) }, new List<string>());
                    // Sheet order: A-102 Tampak, S-101 Pondasi (the only STR sheet), A-101 Denah,
                    // A-103 Potongan.
                    var l = new List<ViewSheet> { Sheet(d, "A-102", 50), Sheet(d, "S-101"), Sheet(d, "A-101"), Sheet(d, "A-103") };
                    string[] nama = { "Tampak", "Pondasi", "Denah", "Potongan" };
                    for (int i = 0; i < 4; i++)
                    {
                        l[i].Name = nama[i];
                        l[i].LookupParameter("Disiplin").Set(i == 1 ? "STR" : "ARS");
                    }
                    ElementId disiplin = l[0].LookupParameter("Disiplin").Id;
                    // The browser organization groups sheets by Disiplin and sorts them by sheet
                    // number. It is made current so the command sees the folders ARS and STR.
                    BrowserOrganization.Buat(d, BrowserOrganizationType.Sheets, "Disiplin", new[] { disiplin },
                        new ElementId(BuiltInParameter.SHEET_NUMBER), SortingOrder.Ascending).JadikanKini();
                    return l;
                });
                var p = new Pengemudi();
                p.Dialog("Kelola Sheet").Klik("Lanjut");
                p.Dialog("Kelola Sheet - Kelompok").Isi("kelompok", "Folder: ARS (3 sheet)").Klik("Lanjut");
                // Tabel: A-101 Denah, A-102 Tampak, A-103 Potongan. Potongan naik satu, lalu sheet baru di bawah Denah.
                p.Dialog("Kelola Sheet").PilihBaris(2).Klik("Naik").PilihBaris(0).Klik("Sisipkan").Klik("Terapkan");
                p.Dialog("Kelola Sheet").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdSheetOrder())));

                // Tampak moved from A-102 to A-104, and S-101 in the other folder is untouched.
                Assert.Equal(new[] { "A-104", "S-101", "A-101", "A-103" }, sheet.Select(x => x.SheetNumber));
                ViewSheet baru = new FilteredElementCollector(s.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single(x => !sheet.Contains(x));
                Assert.Equal("A-102", baru.SheetNumber);
                Assert.Equal("Sheet baru", baru.Name);
                // The fourth dialog shown lists four rows numbered 1 to 4, which is the ARS folder
                // after the insertion.
                Assert.Equal(new[] { "1", "2", "3", "4" }, p.Terlihat[3].Baris.Select(r => r[0]));
                // Tampak keeps its one placed view after being renumbered.
                Assert.Single(sheet[0].GetAllPlacedViews());
            }
        }

        // Perintah berhenti dengan pesan itu; langkah dialog sebelumnya diantre lebih dulu.
        static void Tolak(Sesi s, IExternalCommand perintah, string pesan, Action<Pengemudi> sebelum = null, Result hasil = Result.Cancelled)
        {
            var p = new Pengemudi();
            // Steps from sebelum are queued before the final Tutup. The result must equal hasil,
            // which is Cancelled unless the caller passes another value.
            if (sebelum != null) sebelum(p);
            p.Dialog("").Klik("Tutup");
            Assert.Equal(hasil, p.Jalankan(() => s.Klik(perintah)));
            Assert.Contains(pesan, p.Terlihat.Last().SemuaTeks);
        }

        [Fact]
        public void Kesalahan_DitolakTanpaMengubahModel()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // These refusals run on an empty model, before any door, schedule or sheet exists.
                Tolak(s, new CmdDoorNumber(), "Tidak ada pintu di model ini.");
                Tolak(s, new CmdWindowNumber(), "Tidak ada jendela di model ini.");
                Tolak(s, new CmdCurtainWallNumber(), "Tidak ada curtain wall di model ini.");
                Tolak(s, new CmdScheduleExport(), "Model ini tidak punya schedule.");
                Tolak(s, new CmdFilterTextJoin(), "Model ini tidak punya schedule.");
                Tolak(s, new CmdSheetOrder(), "Tidak ada sheet di model ini.");
                Tolak(s, new CmdElementNumber(), "Kategori 'Pintu Ajaib' tidak dikenal.",
                    p => p.Dialog("Penomoran Elemen - Sumber").Isi("cat", "Pintu Ajaib").Klik("Lanjut"));
                Tolak(s, new CmdPreviewEdit(), "Sumber data 'Kategori: Pintu Ajaib' tidak dikenali.",
                    p => p.Dialog("Preview / Edit").Isi("src", "Kategori: Pintu Ajaib").Klik("Lanjut"));

                // The remaining refusals need content, so doors, a sheet and a schedule are added
                // first. Door 0 gets P-1 so the end of the test can show it was not overwritten.
                List<FamilyInstance> pintu = TigaBukaan(s, "Door");
                s.Ubah(d => { Sheet(d, "A-101"); JadwalPintu(d); return pintu[0].get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("P-1"); });
                Tolak(s, new CmdSkalaSheet(), "Belum ada sheet yang dipilih di Project Browser.",
                    p => p.Dialog("Informasi Skala Otomatis").Isi("sheet", "Sheet yang dipilih di Project Browser").Klik("Lanjut"));
                // The header says "Id", not "__ElementId", so the key column is missing. This
                // refusal returns Failed rather than Cancelled.
                string tanpaKunci = LembarImpor("Tanpa kunci.xlsx", new[] { "Id", "Mark" }, new object[] { pintu[0].Id.Value.ToString(), "P-9" });
                Tolak(s, new CmdScheduleImport(), "Kolom kunci __ElementId tidak ditemukan", p =>
                {
                    Berkas(p, "Open", "Open", tanpaKunci);
                    p.Dialog("Import Schedule").Klik("Lanjut");
                    p.Dialog("Import Schedule").Klik("Ya");
                }, Result.Failed);
                // Impor yang gagal tercatat sebagai kegagalan fitur (Bug); catatannya dibersihkan untuk uji lain.
                Bug.Bersihkan();
                // Door 0 keeps P-1 even though the rejected sheet asked for P-9.
                Assert.Equal("P-1", Nilai(pintu[0], BuiltInParameter.ALL_MODEL_MARK));
            }
        }
    }
}
