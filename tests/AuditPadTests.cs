/*
 * Runs the Model Auditor and Pad Maker commands end to end in a `Sesi`. Each test first starts the
 * add-in through `App.OnStartup` so its Idling handlers are attached. It then builds floors with
 * `Lantai`, queues dialog answers on a `Pengemudi` and clicks the command. Results that depend on
 * Idling are only asserted after `s.Pompa`: the pad test shows the cut stays unchanged after a
 * move until `Pompa` runs. The audit test points `Ingatan.FolderPaksa` at a fresh temp folder and
 * puts the old value back in `finally`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // Auditor Model (CmdAudit) dan Pad Maker (CmdPadMaker dengan PadJaga). Add-in dimulai lewat
    // App.OnStartup, jadi Audit dan PadJaga terpasang dan berdetak di Idling seperti di Revit.
    public class AuditPadTests
    {
        // OnStartup memasang peristiwa lalu berhenti di ikon ribbon pertama di Mono (WPF tidak ada).
        static void MulaiAddIn(Sesi s)
        {
            // The filter swallows only file-not-found and type-load errors, so the event hooks
            // attached before the ribbon icons stay in place while any other startup exception
            // still fails the test.
            try { new App().OnStartup(s.Kendali); }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException) { }
        }

        static Floor Lantai(Document d, double x0, double y0, double x1, double y1)
        {
            // Corners go from (x0, y0) around the rectangle, and `(i + 1) % 4` closes the loop:
            // for i = 3 the last edge runs from (x0, y1) back to (x0, y0).
            var p = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
            // Takes the first floor type and first level the collectors return, so the document
            // must already hold at least one of each or `First` throws.
            var tipe = new FilteredElementCollector(d).OfClass(typeof(FloorType)).First().Id;
            var level = new FilteredElementCollector(d).OfClass(typeof(Level)).First().Id;
            return Floor.Create(d, new List<CurveLoop> { loop }, tipe, level);
        }

        static double Volume(Element e)
        {
            // Only top-level `Solid` objects are summed, so a void cut shows up as a smaller total
            // while other geometry kinds are ignored.
            return e.get_Geometry(new Options()).OfType<Solid>().Sum(x => x.Volume);
        }

        // Fitur penulis Mark seperti fitur penomoran: lewat Gerbang, menulis lewat Util.
        [Transaction(TransactionMode.Manual)]
        class TulisMark : IExternalCommand
        {
            /// <summary>
            /// `Sasaran` and `Nilai` are filled by an object initializer before the command is
            /// clicked.
            /// </summary>
            public ElementId Sasaran;
            public string Nilai;

            public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
            {
                // The same gate and feature name as numbering make the auditor list this run as
                // "Penomoran Elemen". `Bug.Fitur` is cleared in `finally` even when the assert
                // below throws.
                if (!Gerbang.Boleh(cd, "Penomoran Elemen", true)) return Result.Cancelled;
                Bug.Fitur = "Penomoran Elemen";
                try
                {
                    var doc = cd.Application.ActiveUIDocument.Document;
                    using (var t = new Transaction(doc, "Rennovel - Penomoran"))
                    {
                        t.Start();
                        // If this assert fails it throws before `Commit`, so the transaction is
                        // disposed uncommitted and the mark is not written.
                        Assert.True(Util.SetParamFromString(doc.GetElement(Sasaran).get_Parameter(BuiltInParameter.ALL_MODEL_MARK), Nilai));
                        t.Commit();
                    }
                    return Result.Succeeded;
                }
                finally { Bug.Fitur = ""; }
            }
        }

        [Fact]
        public void CmdAudit_RunningTercatatDanNilaiDipulihkan()
        {
            Langganan.Aktifkan();
            string folderLama = Ingatan.FolderPaksa;
            // A GUID-named folder keeps this test's recorded runs separate from any earlier ones.
            Ingatan.FolderPaksa = Path.Combine(Path.GetTempPath(), "rennovel-audit-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var s = new Sesi())
                {
                    MulaiAddIn(s);
                    Floor a = null, b = null;
                    s.Ubah(d =>
                    {
                        a = Lantai(d, 0, 0, 10, 10);
                        b = Lantai(d, 20, 0, 30, 10);
                        a.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("L-1");
                        return b.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("L-2");
                    });
                    // Two distinct marks give no warnings, so the single warning checked below
                    // comes only from the duplicate written by `TulisMark`.
                    Assert.Empty(s.Doc.GetWarnings());

                    // Mark kembar: Revit memberi peringatan, running-nya perlu diperiksa.
                    Assert.Equal(Result.Succeeded, s.Klik(new TulisMark { Sasaran = b.Id, Nilai = "L-1" }));
                    Assert.Single(s.Doc.GetWarnings());
                    s.Pompa();

                    var p = new Pengemudi();
                    // Answers are queued in the order the dialogs appear: pick row 0 of the run
                    // list and restore, confirm with Ya, close the result dialog, then close the
                    // list.
                    p.Dialog("Auditor Model").PilihBaris(0).Klik("Pulihkan nilai");
                    p.Dialog("Auditor Model").Klik("Ya");
                    p.Dialog("Auditor Model").Klik("Tutup");
                    p.Dialog("Auditor Model").Klik("Tutup");
                    Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdAudit())));

                    var daftar = p.Dengan("Auditor Model")[0];
                    Assert.Equal(new[] { "Waktu", "Fitur", "Lama", "+", "~", "-", "Peringatan", "Status" }, daftar.Kolom);
                    // `Skip(1)` drops Waktu, and `i != 1` then drops the Lama column, leaving
                    // Fitur, +, ~, -, Peringatan and Status: one changed element and warnings
                    // going from 0 to 1.
                    Assert.Equal(new[] { "Penomoran Elemen", "0", "~1", "0", "0 → 1", "Periksa" }, daftar.Baris[0].Skip(1).Where((x, i) => i != 1));
                    Assert.Equal("L-2", b.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
                    // Dialog index 2 is the result of the restore, whose row shows the old and new
                    // mark with Dipulihkan.
                    Assert.Contains(p.Dengan("Auditor Model")[2].Baris, r => r.Contains("L-1") && r.Contains("L-2") && r.Contains("Dipulihkan"));

                    // Pemulihannya sendiri tercatat sebagai running Auditor yang menulis nilai itu kembali.
                    s.Pompa();
                    // Index 0 of `Audit.Daftar` is the newest run, here the restore itself, which
                    // changed one element from L-1 back to L-2.
                    var terakhir = Audit.Daftar(s.Doc)[0];
                    Assert.Equal("Auditor Model", terakhir.Fitur);
                    Assert.Equal(1, terakhir.Ubah);
                    Assert.Equal("L-1", terakhir.Nilai.Single().Lama);
                    Assert.Equal("L-2", terakhir.Nilai.Single().Baru);
                }
            }
            finally
            {
                Ingatan.FolderPaksa = folderLama;
            }
        }

        [Fact]
        public void CmdPadMaker_GalianMengikutiPenggali()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                MulaiAddIn(s);
                Floor lantai = null, penggali = null;
                s.Ubah(d =>
                {
                    lantai = Lantai(d, 0, 0, 10, 10);
                    return penggali = Lantai(d, 3, 3, 7, 7);
                });
                // Volume and thickness are measured before any cut, so each expected volume below
                // is the whole volume minus the cut area times the thickness.
                double utuh = Volume(lantai);
                var bb = lantai.get_BoundingBox(null);
                double tebal = bb.Max.Z - bb.Min.Z;

                s.Pilih(lantai.Id);
                s.Tunjuk(penggali.Id);
                var p = new Pengemudi();
                p.Dialog("Pad Maker").Klik("Lanjut");
                p.Dialog("Pad Maker").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdPadMaker())));

                var pad = Pad.Cari(s.Doc, penggali.UniqueId);
                Assert.NotNull(pad.Inst);
                Assert.True(InstanceVoidCutUtils.InstanceVoidCutExists(lantai, pad.Inst));
                // The cutter spans x and y from 3 to 7 inside the 10 by 10 floor, so 4 × 4 = 16
                // square feet of thickness `tebal` is removed.
                Assert.Equal(utuh - 16 * tebal, Volume(lantai), 6);

                // Penggali digeser separuh keluar lantai: galiannya ikut saat Revit menganggur.
                s.Ubah(d => { ElementTransformUtils.MoveElement(d, penggali.Id, new XYZ(5, 0, 0)); return 0; });
                Assert.Equal(utuh - 16 * tebal, Volume(lantai), 6);
                s.Pompa();
                // After `Pompa` only x 8 to 10 overlaps the floor: 2 × 4 = 8 square feet are cut.
                Assert.Equal(utuh - 8 * tebal, Volume(lantai), 6);

                // Penggali dihapus: family void-nya ikut hilang dan lantainya utuh lagi.
                s.Ubah(d => d.Delete(penggali.Id));
                s.Pompa();
                // Once the cutter is deleted and Idling runs, `Pad.Cari` finds no pad for its
                // UniqueId and the floor volume is whole again.
                Assert.Null(Pad.Cari(s.Doc, penggali.UniqueId));
                Assert.Equal(utuh, Volume(lantai), 6);
            }
        }
    }
}
