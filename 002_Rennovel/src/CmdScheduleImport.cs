/*
 * Revit command that writes an edited .xlsx workbook back into the elements of a chosen schedule.
 * Execute wraps Run in the same gate, repeat loop and result rule as the export command. Run picks
 * the file and preselects the schedule whose name matches the file name. It then asks for options,
 * shows a confirmation built from them, and runs SchedRun.DoImport inside one transaction, so
 * Ctrl+Z undoes the whole import. Cells that DoImport could not write are gathered and shown in a
 * warning table before the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    /// <summary>
    /// Manual mode lets Run open its own single transaction around the import.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdScheduleImport : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result r;
            bool ok = false;
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Import Schedule", true)) return Result.Cancelled;
            Bug.Fitur = "Import Schedule";
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { r = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat("Import Schedule", ex); Ui.Error("Gagal, semua perubahan dibatalkan."); r = Result.Failed; }
                    finally { Rennovel.Kemajuan.Selesai(); }
                    ok |= (r == Result.Succeeded);
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Because Ui.Wrote is set after a commit, a later failed or cancelled pass still
            // reports Succeeded once any import has reached the model.
            return (!ok && !Ui.Wrote) ? r : Result.Succeeded;
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Document doc = cd.Application.ActiveUIDocument.Document;
            List<string> names = SchedPick.Names(doc);
            if (names.Count == 0) { Ui.Error("Model ini tidak punya schedule."); return Result.Cancelled; }

            string path = Ui.PickOpenFile("Excel Workbook (*.xlsx)|*.xlsx|Semua file (*.*)|*.*");
            if (string.IsNullOrEmpty(path)) return Result.Cancelled;

            // Preselection example: "Door Schedule.xlsx" gives the guess "Door Schedule". It is
            // compared case-insensitively with Util.SafeFileName of each schedule name, so a file
            // saved by export under its sanitized name matches again. Without a match, the first
            // name in alphabetical order is used.
            string guess = Path.GetFileNameWithoutExtension(path);
            string pre = names.FirstOrDefault(n => string.Equals(Util.SafeFileName(n), guess, StringComparison.OrdinalIgnoreCase))
                       ?? names[0];

            Dictionary<string, string> cfg = Ui.Ask("Import Schedule", new Field[]
            {
        Field.Combo("sched", "Cocokkan ke schedule", names.ToArray(), pre),
        Field.Check("createMissing", "Buat parameter baru untuk kolom yang belum ada di model", true),
        Field.Check("syncOrder", "Samakan urutan kolom schedule dengan urutan kolom berkas", true),
        Field.Note(
          "Sel yang kamu kosongkan akan MENGHAPUS isi parameter teksnya. " +
          "Isi seluruh kolom yang tidak ingin dikosongkan. " +
          "Ctrl+Z mengembalikan seluruh impor sekaligus bila hasilnya meleset."),
        Field.Note(
          "Kolom merah di berkas ekspor dikunci lewat validasi data: mengetik ditolak, " +
          "tetapi tombol Delete dan tempel (paste) masih bisa mengubahnya. " +
          "Isi kolom merah tetap dilewati, dan baris yang __ElementId-nya terhapus dilewati lalu disebut di catatan."),
        Field.Note(SchedPick.RO_NOTE)
            });
            if (cfg == null) return Result.Cancelled;

            string sched = cfg["sched"];
            // Check fields return "1" when ticked.
            bool createMissing = cfg["createMissing"] == "1";
            bool syncOrder = cfg["syncOrder"] == "1";

            // The confirmation text changes with createMissing and syncOrder, so the user sees
            // exactly which column handling will apply.
            string ask = "Mengimpor '" + Path.GetFileName(path) + "' ke schedule '" + sched + "'.\n\n" +
              "Sel kosong MENGHAPUS isi parameter teks.\nIsi seluruh kolom yang tidak ingin dikosongkan.\n" +
              "Angka dan Element ID tidak dapat dikosongkan.\n\n" +
              "RO: = Read Only Parameter, tidak dapat diubah.\n" +
              "Kolom RO: selalu dilewati, apa pun isinya.\n" +
              "Kolom Type memindahkan elemen ke tipe yang sudah ada.\n" +
              "Nama tipe yang belum ada akan ditolak, bukan dibuat.\n" +
              "Isi yang ditolak tidak menghapus data; nilai lama tetap dipakai.\n" +
              (createMissing ? "Kolom baru dibuat sebagai parameter teks di Identity Data.\n"
                             : "Kolom yang belum ada di model akan dilewati.\n") +
              (syncOrder ? "Urutan kolom schedule disamakan dengan berkas.\n" : "") +
              "\nLangkah ini mengubah model. Lanjutkan?";
            // Declining here returns before any transaction exists, so the model stays untouched.
            if (!Ui.Confirm(ask)) return Result.Cancelled;

            List<string> missing = new List<string>();
            // DoImport fills this with one row per unwritten cell, laid out as
            // SchedRun.REJECT_COLS.
            List<string[]> rejected = new List<string[]>();
            string log;
            using (Transaction t = new Transaction(doc, "Rennovel - Import Schedule"))
            {
                try
                {
                    Rennovel.Kemajuan.Mulai("Import Schedule");
                    Rennovel.Kemajuan.Tahap("Membaca berkas Excel", 0, 0.1);
                    // Start sits inside the try so that any failure from here on is rolled back by
                    // the handlers below.
                    t.Start();
                    log = SchedRun.DoImport(cd.Application, doc, path, sched, missing, createMissing, syncOrder, rejected);
                    Rennovel.Kemajuan.Tahap("Menyimpan perubahan ke model", 0.95, 1);
                    t.Commit();
                    // Set only after Commit has returned, so a rolled-back import never counts as
                    // written.
                    Ui.Wrote = true;
                }
                catch (HitungGagal hg)
                {
                    // Rollback only when the transaction is open. If Start itself threw,
                    // HasStarted is false and nothing is rolled back.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    Ui.Error(hg);
                    return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    // msg carries the exception text back to Revit as the command's failure
                    // message.
                    msg = ex.Message;
                    Ui.Error("Import gagal, semua perubahan dibatalkan.", ex);
                    return Result.Failed;
                }
            }
            // Rejected cells do not fail the command: the transaction is already committed, and
            // the old values of those cells were kept in the model.
            if (rejected.Count > 0)
            {
                string warn = "Impor telah selesai, tetapi " + rejected.Count + " sel belum dapat ditulis. Cell yang kamu isi pada Excel belum pernah kamu buat di model Revit. INGAT! Untuk mengubah cell pada item kolom warna KUNING, isinya harus terlebih dulu dibuat dari model Revit, kemudian baru bisa diakses via Excel. NILAI LAMA DI MODEL DIPERTAHANKAN - tidak ada data yang hilang. Perbaiki sel yang terdaftar di bawah, lalu impor ulang berkasnya.";
                Ui.ShowTable("Import Schedule - Peringatan", SchedRun.REJECT_COLS, rejected, warn, missing);
            }
            Ui.ShowLog("Import Schedule", log, missing, null);
            return Result.Succeeded;
        }
    }
}
