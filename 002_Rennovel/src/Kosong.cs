/*
 * Runs Revit external commands: several placeholder commands that only report that the feature is
 * not ready yet, and a Pad Maker command that cuts floors or toposolids with void families built
 * from a chosen cutter element, or removes those cuts. Both kinds of command use the same Execute
 * wrapper. It resets Ui.Wrote, stops if Gerbang.Boleh refuses, sets Bug.Fitur for error reports,
 * and reruns Run while Ui.Repeat is set. Pad Maker takes its targets from the current selection or
 * a pick, asks for the mode, picks cutters that are not targets, then calls Gali or Hapus, which
 * fill the rows of a result table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    // Fitur yang belum dikerjakan: kalau dijalankan cuma bilang belum ada.
    public abstract class Menyusul : IExternalCommand
    {
        /// <summary>
        /// Title used for the gate check, as the error context in Bug.Galat, and inside the
        /// translated notice shown by Run.
        /// </summary>
        protected abstract string Judul { get; }

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Cleared first so that writes from an earlier command cannot make this run report
            // success on the last line of Execute.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, Judul, false))
            {
                return Result.Cancelled;
            }

            // Set for the whole run and cleared in the outer finally, even if a pass throws
            // something that is not caught.
            Bug.Fitur = Judul;
            var result = Result.Succeeded;
            var ditulis = false;
            try
            {
                // Ui.Repeat is reset before each pass, so the loop ends unless something during
                // Run sets it again.
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        // An exception ends only this pass: it is reported, the pass counts as
                        // Failed, and the loop continues only if Ui.Repeat was already set.
                        result = Run(cd, ref msg, els);
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat(Judul, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        result = Result.Failed;
                    }
                    finally
                    {
                        // Runs after every pass, including failed ones, so the progress display is
                        // always closed.
                        Kemajuan.Selesai();
                    }

                    // Accumulates over passes, so a single succeeded pass is enough for the whole
                    // run to count as succeeded.
                    ditulis |= result == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }

            // Example: pass one Succeeded, pass two Cancelled gives Succeeded; a single Cancelled
            // pass with Ui.Wrote still false gives Cancelled.
            return ditulis || Ui.Wrote ? Result.Succeeded : result;
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Both the template and the title go through Lang.T, so the title is shown in the
            // current language as well.
            Ui.Info(string.Format(Lang.T("{0} masih dalam pengembangan dan akan tersedia di versi berikutnya."), Lang.T(Judul)));
            // Returning Cancelled means Execute also returns Cancelled, because nothing sets
            // Ui.Wrote here.
            return Result.Cancelled;
        }
    }

    /// <summary>
    /// Read-only, since the placeholder never changes the model.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdKbm : Menyusul
    {
        protected override string Judul { get { return "KBM Automation"; } }
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class CmdFamilyLama : Menyusul
    {
        protected override string Judul { get { return "Turunkan Versi Family"; } }
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class CmdLinkExplorer : Menyusul
    {
        protected override string Judul { get { return "Baca Link Model"; } }
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class CmdDim3D : Menyusul
    {
        protected override string Judul { get { return "Dimensi dari View 3D"; } }
    }

    /// <summary>
    /// Manual mode, because Gali and Hapus open and commit their own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdPadMaker : IExternalCommand
    {
        public const string JUDUL = "Pad Maker";

        /// <summary>
        /// These strings are both the combo choices and the values that Run compares against
        /// cv["mode"], so they must stay identical.
        /// </summary>
        private const string GALI = "Gali";
        private const string HAPUS = "Hapus galian";

        /// <summary>
        /// Same wrapper as Menyusul.Execute, but the gate check is called with true as its third
        /// argument.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, true))
            {
                return Result.Cancelled;
            }
            Bug.Fitur = JUDUL;
            var result = Result.Succeeded;
            var ditulis = false;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        result = Run(cd, ref msg, els);
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat(JUDUL, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        result = Result.Failed;
                    }
                    finally
                    {
                        Kemajuan.Selesai();
                    }

                    ditulis |= result == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }

            return ditulis || Ui.Wrote ? Result.Succeeded : result;
        }

        /// <summary>
        /// Validates the document, gathers targets, asks for the mode, picks cutters, then runs
        /// Gali or Hapus and shows the table.
        /// </summary>
        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            var uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null)
            {
                Ui.Error("Buka dulu sebuah proyek Revit.");
                return Result.Cancelled;
            }
            var doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                Ui.Error("Pad Maker bekerja di proyek, bukan di family.");
                return Result.Cancelled;
            }

            // Pilihan yang sudah aktif saat tombol ditekan dibaca duluan. Yang bukan
            // floor atau toposolid dibuang di sini tanpa sebut-sebut.
            var digali = new List<Element>();
            // If reading the selection throws, whatever was gathered so far is kept and the
            // picking steps below fill in the rest.
            try
            {
                foreach (var id in uidoc.Selection.GetElementIds())
                {
                    var e = doc.GetElement(id);
                    if (Pad.BisaDigali(e))
                    {
                        digali.Add(e);
                    }
                }
            }
            catch
            {
            }

            var f = new List<Field>();
            f.Add(Field.Combo("mode", "Yang dikerjakan", new string[] { GALI, HAPUS }, GALI));
            f.Add(Field.Note("Gali: floor atau toposolid yang digali dibuang tegak di dalam batas penggalinya, dari dasar penggali ke atas - seperti Excavate toposolid Revit 2025, tapi floor juga bisa digali. MENGUBAH MODEL."));
            f.Add(Field.Note("Sesudah Lanjut: kalau belum ada yang terpilih, klik floor atau toposolid yang mau digali lalu Finish; sesudah itu klik penggalinya (floor, roof, atau toposolid) lalu Finish."));
            f.Add(Field.Note("Galian ikut berubah sendiri kalau penggali atau yang digali diubah, sesaat sesudahnya, sebagai langkah Undo tersendiri. Penggali dihapus = galiannya ikut hilang."));
            f.Add(Field.Note("Hapus galian: klik penggali yang galiannya mau dihapus lalu Finish - semua yang digalinya kembali utuh. Kalau floor atau toposolid sudah terpilih sebelumnya, hanya galian di situ yang dihapus."));
            var cv = Ui.Ask(JUDUL, f.ToArray());
            if (cv == null)
            {
                return Result.Cancelled;
            }

            // In Hapus mode an empty target list is allowed and means every cut of each picked
            // cutter.
            var hapus = cv["mode"] == HAPUS;

            // The target pick is skipped in Hapus mode and whenever the selection already supplied
            // targets.
            if (digali.Count == 0 && !hapus)
            {
                try
                {
                    foreach (var r in uidoc.Selection.PickObjects(ObjectType.Element, new SaringDigali(),
                        Lang.T("Pilih floor atau toposolid yang mau digali, lalu tekan Finish")))
                    {
                        digali.Add(doc.GetElement(r));
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }
            // Checked again because the pick can finish with nothing chosen.
            if (digali.Count == 0 && !hapus)
            {
                Ui.Error("Belum ada floor atau toposolid yang dipilih untuk digali.");
                return Result.Cancelled;
            }

            // The target ids are passed to SaringPenggali so that no target can also be picked as
            // its own cutter.
            var digaliId = new HashSet<long>();
            foreach (var e in digali)
            {
                digaliId.Add(Util.Eid(e.Id));
            }

            var penggali = new List<Element>();
            try
            {
                foreach (var r in uidoc.Selection.PickObjects(ObjectType.Element,
                    new SaringPenggali(digaliId), Lang.T("Klik penggalinya (floor, roof, atau toposolid), lalu tekan Finish")))
                {
                    penggali.Add(doc.GetElement(r));
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (penggali.Count == 0)
            {
                Ui.Error("Belum ada penggali yang dipilih.");
                return Result.Cancelled;
            }

            var log = new List<string> { Util.Banner(doc) };
            var rows = new List<string[]>();
            string ringkas;
            // Set for the duration of the edit and cleared in finally, together with
            // PadJaga.Lupakan(doc), even when Gali or Hapus throws.
            PadJaga.Sibuk = true;
            try
            {
                // Started here; Execute closes it with Kemajuan.Selesai after Run returns.
                Kemajuan.Mulai(JUDUL);
                ringkas = hapus
                    ? Hapus(doc, digali, penggali, rows, log)
                    : Gali(cd.Application.Application, doc, digali, penggali, rows, log);
            }
            catch (Exception ex)
            {
                // Work already committed by earlier per-cutter transactions in Gali stays in the
                // model and can be undone.
                msg = ex.Message;
                Ui.Error("Pad Maker gagal di tengah jalan. Bagian yang sudah jadi tetap ada dan bisa di-Undo.", ex);
                return Result.Failed;
            }
            finally
            {
                PadJaga.Sibuk = false;
                PadJaga.Lupakan(doc);
            }
            Ui.ShowTable(JUDUL, new[] { "Yang digali", "Penggali", "Volume galian (m3)", "Hasil" }, rows, ringkas, log);
            return Result.Succeeded;
        }

        /// <summary>
        /// Converts cubic feet to cubic metres using 0.3048 cubed; for example 100 ft3 gives
        /// "2.832", always with a dot because of the invariant culture.
        /// </summary>
        private static string M3(double ft3)
        {
            return (ft3 * 0.0283168465920).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Handles each cutter in turn. The void family is built or rebuilt outside any
        /// transaction, then one transaction places the instance if needed and cuts each target. A
        /// failure in either step marks all targets of that cutter as failed and moves on to the
        /// next cutter.
        /// </summary>
        private static string Gali(Autodesk.Revit.ApplicationServices.Application app, Document doc,
            List<Element> digali, List<Element> penggali, List<string[]> rows, List<string> log)
        {
            // Looked up only once and reused for every cutter; an empty string means the template
            // was not found.
            string templat = null;
            int buat = 0, gagal = 0;
            double volume = 0;
            for (var i = 0; i < penggali.Count; i++)
            {
                Kemajuan.Langkah(i, penggali.Count);
                var pg = penggali[i];
                // An existing record for this cutter, found by its UniqueId, means its family is
                // rebuilt instead of created.
                var asal = Pad.Cari(doc, pg.UniqueId);
                // Yang sudah digali penggali ini sebelumnya ikut diperhitungkan saat
                // menentukan puncak void-nya.
                var gali = new List<Element>(digali);
                // The merged list is used only for Pad.Atas below; the cutting loop still works on
                // the original targets only.
                if (asal != null)
                {
                    foreach (var e in Pad.Digali(doc, asal.Inst))
                    {
                        if (!gali.Any(x => Util.Eid(x.Id) == Util.Eid(e.Id)))
                        {
                            gali.Add(e);
                        }
                    }
                }
                // Height in feet; the log converts it to millimetres, for example 10 ft times
                // 304.8 gives 3048 mm.
                var atas = Pad.Atas(gali, pg);
                // Taken before any change and later combined with the instance location in the
                // value that PadJaga.Ingat stores.
                var siap = Pad.Tanda(pg);
                var inst = asal == null ? null : asal.Inst;

                // Family dulu, sebelum transaksi apa pun dibuka: templatnya baru dicari
                // saat pertama kali perlu.
                FamilyInstance sisip = null;
                FamilySymbol tipe = null;
                string sebab = null;
                int banyak = 0;
                try
                {
                    if (asal == null)
                    {
                        if (templat == null)
                        {
                            templat = Pad.Templat(app, log);
                        }
                        if (templat.Length == 0)
                        {
                            sebab = Lang.T("Templat family Generic Model tidak ditemukan di komputer ini");
                        }
                        else
                        {
                            // A null type means the cutter's base could not be turned into a void;
                            // banyak receives the void count that is written to the log.
                            tipe = Pad.BuatBaru(app, doc, templat, pg, atas, Pad.Titik0(pg), log, out banyak);
                            if (tipe == null)
                            {
                                sebab = Lang.T("Dasar penggali tidak bisa dijadikan void");
                            }
                        }
                    }
                    else
                    {
                        // Dari sistem koordinat proyek ke titik nol family: kalau
                        // instance-nya sudah ada lewat invers transformasinya, kalau
                        // belum cukup geser ke sisi negatif titik nolnya.
                        var bawa = inst != null
                            ? inst.GetTransform().Inverse
                            : Transform.CreateTranslation(Pad.Titik0(pg).Negate());
                        // The transform bawa maps project coordinates into the family's own space
                        // so that the rebuilt void lines up with the cutter.
                        if (!Pad.BangunUlang(doc, asal.Fam, pg, atas, bawa, log, out banyak))
                        {
                            sebab = Lang.T("Dasar penggali tidak bisa dijadikan void");
                        }
                        else if (inst == null)
                        {
                            // The family exists but has no instance, so its first FamilySymbol
                            // becomes the type that is placed below.
                            foreach (var id in asal.Fam.GetFamilySymbolIds())
                            {
                                tipe = doc.GetElement(id) as FamilySymbol;
                                if (tipe != null) break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the family step becomes the reason shown in the Hasil
                    // column.
                    sebab = ex.Message;
                }
                // No transaction is open yet at this point, so recording a failure for each target
                // and continuing leaves the model untouched for this cutter.
                if (sebab != null)
                {
                    foreach (var e in digali)
                    {
                        rows.Add(new[] { Pad.Label(e), Pad.Label(pg), "-", sebab });
                    }
                    gagal += digali.Count;
                    continue;
                }
                log.Add("[INFO] " + Lang.F("{0}: {1} void, puncaknya {2} mm.", Pad.Label(pg), banyak, Math.Round(atas * 304.8)));

                // One transaction per cutter, so a failure rolls back only this cutter's placement
                // and cuts.
                using (var tg = new Transaction(doc, "Rennovel - Pad Maker"))
                {
                    tg.Start();
                    try
                    {
                        // Instance baru hanya ditaruh kalau belum ada.
                        if (inst == null)
                        {
                            inst = Pad.Taruh(doc, tipe, Pad.Titik0(pg));
                        }
                        foreach (var e in digali)
                        {
                            var selisih = 0.0;
                            string hasil;
                            // Counted as a failure, but the transaction is still committed for the
                            // other targets.
                            if (!InstanceVoidCutUtils.CanBeCutWithVoid(e))
                            {
                                hasil = Lang.T("Revit menolak elemen ini dipotong void");
                                gagal++;
                            }
                            else if (InstanceVoidCutUtils.InstanceVoidCutExists(e, inst))
                            {
                                // Family-nya baru dibangun ulang di atas: cukup regenerasi
                                // supaya potongannya mengikuti bentuk baru.
                                doc.Regenerate();
                                hasil = Lang.T("Sudah digali penggali ini - bentuknya diperbarui");
                                buat++;
                            }
                            else
                            {
                                // The removed volume is measured as before minus after, which
                                // needs a regeneration; for example 5.0 ft3 before and 4.2 ft3
                                // after gives 0.8 ft3, shown as "0.023".
                                var sebelum = Pad.Volume(e);
                                InstanceVoidCutUtils.AddInstanceVoidCut(doc, e, inst);
                                doc.Regenerate();
                                selisih = sebelum - Pad.Volume(e);
                                volume += selisih;
                                // Below 1e-6 ft3 the cut exists but removes nothing, so it is
                                // reported as not touching the cutter and adds nothing to the
                                // total.
                                hasil = selisih > 1e-6
                                    ? Lang.T("Digali")
                                    : Lang.T("Digali, tapi saat ini tidak bersinggungan dengan penggalinya");
                                buat++;
                            }
                            rows.Add(new[] { Pad.Label(e), Pad.Label(pg), M3(selisih), hasil });
                        }
                        // Family yang baru dibuat tapi tidak menggali apa pun dihapus lagi.
                        if (asal == null && Pad.Digali(doc, inst).Count == 0)
                        {
                            doc.Delete(inst.Symbol.Family.Id);
                        }
                        tg.Commit();
                        Ui.Wrote = true;
                    }
                    catch (Exception ex)
                    {
                        // Rolls back only if the transaction is still open, then records the error
                        // for every target and skips remembering this cutter.
                        if (tg.HasStarted() && !tg.HasEnded())
                        {
                            tg.RollBack();
                        }
                        foreach (var e in digali)
                        {
                            rows.Add(new[] { Pad.Label(e), Pad.Label(pg), "-", ex.Message });
                        }
                        gagal += digali.Count;
                        continue;
                    }
                }
                // Dicatat sesudah transaksinya selesai.
                if (inst.IsValidObject)
                {
                    PadJaga.Ingat(doc, pg.UniqueId, siap + Pad.Letak(inst), atas);
                }
            }
            log.Add("[INFO] " + Lang.T("Galian ikut berubah sendiri kalau penggali atau yang digali diubah. Family void-nya bernama 'Rennovel Pad - ...' (Generic Models, tak terlihat) - jangan dihapus manual selama galiannya dipakai."));
            if (gagal > 0)
            {
                log.Add("[PERIKSA] " + Lang.F("{0} pasangan tidak bisa digali - sebabnya di kolom Hasil.", gagal));
            }
            // The count includes targets whose existing cut was only refreshed.
            return Lang.F("{0} galian dibuat, volume total {1} m3.", buat, M3(volume));
        }

        /// <summary>
        /// Removes cuts in a single transaction for all cutters. If it throws, the transaction is
        /// disposed without a commit and the whole removal is rolled back; Run then reports the
        /// error.
        /// </summary>
        private static string Hapus(Document doc, List<Element> digali, List<Element> penggali, List<string[]> rows, List<string> log)
        {
            int batal = 0, family = 0;
            using (var tg = new Transaction(doc, "Rennovel - Pad Maker: hapus galian"))
            {
                tg.Start();
                foreach (var pg in penggali)
                {
                    var pad = Pad.Cari(doc, pg.UniqueId);
                    // Kalau yang digali sudah dipilih, hanya galian di situ yang dihapus.
                    var kena = digali.Count > 0 ? digali : Pad.Digali(doc, pad == null ? null : pad.Inst);
                    // The row is added only when there is nothing to check; a target that is not
                    // cut still gets its own row below.
                    if (kena.Count == 0)
                    {
                        rows.Add(new[] { "-", Pad.Label(pg), "-", Lang.T("Penggali ini tidak punya galian Pad Maker") });
                    }
                    foreach (var e in kena)
                    {
                        string hasil;
                        // A missing record, a missing instance, or no cut between this target and
                        // the instance all give the same "not cut" result.
                        if (pad == null || pad.Inst == null || !InstanceVoidCutUtils.InstanceVoidCutExists(e, pad.Inst))
                        {
                            hasil = Lang.T("Tidak digali penggali ini");
                        }
                        else
                        {
                            var sebelum = Pad.Volume(e);
                            InstanceVoidCutUtils.RemoveInstanceVoidCut(doc, e, pad.Inst);
                            doc.Regenerate();
                            // Computed as after minus before, so the restored volume comes out
                            // positive.
                            hasil = Lang.F("Galian dihapus, {0} m3 kembali", M3(Pad.Volume(e) - sebelum));
                            batal++;
                        }
                        rows.Add(new[] { Pad.Label(e), Pad.Label(pg), "-", hasil });
                    }
                    // Family void yang sudah tidak menggali apa pun ikut dihapus.
                    if (pad != null && (pad.Inst == null || Pad.Digali(doc, pad.Inst).Count == 0))
                    {
                        doc.Delete(pad.Fam.Id);
                        family++;
                    }
                }
                tg.Commit();
                Ui.Wrote = true;
            }
            if (family > 0)
            {
                log.Add("[INFO] " + Lang.F("{0} family void yang tidak menggali apa pun lagi ikut dihapus.", family));
            }
            return Lang.F("{0} galian dihapus.", batal);
        }

        /// <summary>
        /// Accepts only whole elements that Pad.BisaDigali allows; returning false from
        /// AllowReference blocks picking faces or edges.
        /// </summary>
        private sealed class SaringDigali : ISelectionFilter
        {
            public bool AllowElement(Element e) { return Pad.BisaDigali(e); }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }

        /// <summary>
        /// Accepts elements that Pad.BisaMenggali allows, except those whose ids are in the target
        /// set passed to the constructor.
        /// </summary>
        private sealed class SaringPenggali : ISelectionFilter
        {
            private readonly HashSet<long> _kecuali;
            public SaringPenggali(HashSet<long> kecuali) { _kecuali = kecuali; }
            public bool AllowElement(Element e) { return Pad.BisaMenggali(e) && !_kecuali.Contains(Util.Eid(e.Id)); }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }
}
