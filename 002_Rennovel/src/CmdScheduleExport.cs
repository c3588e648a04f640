/*
 * Revit command that exports one chosen schedule to an .xlsx workbook. Execute checks access
 * through Gerbang, then calls Run repeatedly while Ui.Repeat stays set, and closes the progress
 * display after each pass. Run lists the schedules, asks which one to export and whether to lock
 * the red columns, and asks for a save path. It then hands the work to SchedRun.DoExport and shows
 * the returned log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, and Run opens none itself.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdScheduleExport : IExternalCommand
    {
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result r;
            bool ok = false;
            // Reset before the gate so a previous command's write flag cannot turn this run into
            // Succeeded.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Export Schedule", false)) return Result.Cancelled;
            Bug.Fitur = "Export Schedule";
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { r = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat("Export Schedule", ex); Ui.Error("Gagal, semua perubahan dibatalkan."); r = Result.Failed; }
                    finally { Rennovel.Kemajuan.Selesai(); }
                    // Passes are OR-ed together: if any repeated pass succeeds, the command counts
                    // as successful.
                    ok |= (r == Result.Succeeded);
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Returns the last pass's result only when no pass succeeded and nothing was written.
            // For example, a first pass that is Succeeded followed by a second that is Cancelled
            // returns Succeeded.
            return (!ok && !Ui.Wrote) ? r : Result.Succeeded;
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Document doc = cd.Application.ActiveUIDocument.Document;
            List<string> names = SchedPick.Names(doc);
            if (names.Count == 0) { Ui.Error("Model ini tidak punya schedule."); return Result.Cancelled; }

            Dictionary<string, string> choice = Ui.Ask("Export Schedule", new Field[]
            {
        Field.Combo("sched", "Schedule", names.ToArray(), names[0]),
        Field.Check("kunci", "Kunci kolom merah supaya tidak bisa diketik", true),
        Field.Note(
          "Kuncinya berupa validasi data, bukan proteksi lembar: Excel dan LibreOffice " +
          "menolak isian baru di kolom merah, sedangkan lebar kolom, tinggi baris, dan " +
          "huruf tetap bisa kamu atur. Tempel (paste) masih bisa menimpanya, tetapi " +
          "kolom merah tetap aman: impor selalu melewatinya."),
        Field.Note(SchedPick.RO_NOTE)
            });
            // A null answer means the dialog was dismissed.
            if (choice == null) return Result.Cancelled;

            string sched = choice["sched"];
            string path = Ui.PickSaveFile("Excel Workbook (*.xlsx)|*.xlsx", Util.SafeFileName(sched) + ".xlsx");
            if (string.IsNullOrEmpty(path)) return Result.Cancelled;

            List<string> missing = new List<string>();
            string log;
            try
            {
                Rennovel.Kemajuan.Mulai("Export Schedule");
                Rennovel.Kemajuan.Tahap("Membaca schedule", 0, 0.05);
                // Check fields come back as the string "1" when ticked.
                log = SchedRun.DoExport(doc, sched, path, missing, choice["kunci"] == "1");
            }
            catch (HitungGagal hg) { Ui.Error(hg); return Result.Cancelled; }
            catch (Exception ex) { Ui.Error("Export gagal.", ex); return Result.Failed; }
            // The extension is added only to the path shown in the log, after DoExport has already
            // received the path exactly as picked.
            if (!path.ToLowerInvariant().EndsWith(".xlsx")) path += ".xlsx";
            Ui.ShowLog("Export Schedule", log, missing, path);
            return Result.Succeeded;
        }
    }
}
