/*
 * Reads the scale of every view placed on each chosen sheet, passes those scale lists to
 * Akun.Hitung, and writes the string returned for each sheet into a user-chosen text parameter in
 * one transaction. Execute runs Run in a loop that repeats while Ui.Repeat is set, and remembers
 * whether any pass succeeded or wrote. Run collects sheets and candidate string parameters, asks
 * for parameter, separator and sheet scope, writes the values, then shows a table with one row per
 * sheet and its outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    [Transaction(TransactionMode.Manual)]
    public class CmdSkalaSheet : IExternalCommand
    {
        private const string JUDUL = "Informasi Skala Otomatis";

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Cleared before the loop so the final result reflects only this invocation; Run sets
            // it after a successful commit.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            Result res;
            bool ada = false;
            try
            {
                do
                {
                    // Cleared on each pass, so another pass runs only if something during this
                    // pass sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        res = Run(cd, ref msg, els);
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat(JUDUL, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        res = Result.Failed;
                    }
                    finally { Kemajuan.Selesai(); }
                    // Accumulates across passes, so a later cancelled pass does not hide an
                    // earlier success.
                    ada |= (res == Result.Succeeded);
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Example: pass one Succeeded, pass two Cancelled gives Succeeded; with no success and
            // nothing written, the last pass's result is returned.
            return (ada || Ui.Wrote) ? Result.Succeeded : res;
        }

        private const string SEMUA = "Semua sheet";
        private const string PILIH = "Sheet yang dipilih di Project Browser";
        private const string FOLDER = "Per folder Browser Organization";

        /// <summary>
        /// Returns each placed view's positive scale in GetAllPlacedViews order, keeping
        /// duplicates; non-View elements and perspective 3D views are skipped, and a scale read
        /// that throws is ignored.
        /// </summary>
        private static List<int> SkalaDi(Document doc, ViewSheet sh)
        {
            var hasil = new List<int>();
            foreach (ElementId vid in sh.GetAllPlacedViews())
            {
                var v = doc.GetElement(vid) as View;
                if (v == null) continue;
                var v3 = v as View3D;
                if (v3 != null && v3.IsPerspective) continue;
                try { if (v.Scale > 0) hasil.Add(v.Scale); } catch { }
            }
            return hasil;
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Placeholder sheets are excluded, and the list is ordered by sheet number as text.
            var semua = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber).ToList();
            if (semua.Count == 0) { Ui.Error("Proyek ini belum punya sheet."); return Result.Cancelled; }

            var terpilih = new List<ViewSheet>();
            try
            {
                // A failure reading the selection is swallowed, leaving terpilih empty.
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    var s = doc.GetElement(id) as ViewSheet;
                    if (s != null && !s.IsPlaceholder) terpilih.Add(s);
                }
            }
            catch { }

            var parameter = new List<string>();
            // Only names whose parameter on the first sheet stores a String are offered, so the
            // storage type is judged from semua[0] alone.
            foreach (string n in Util.WritableParamNames(semua, doc, 50))
            {
                Parameter prm = Util.FindParam(semua[0], doc, n);
                if (prm != null && prm.StorageType == StorageType.String) parameter.Add(n);
            }
            if (parameter.Count == 0)
            {
                Ui.Error("Sheet belum punya parameter teks yang bisa ditulis. Tambahkan dulu project parameter (Text) untuk kategori Sheets.");
                return Result.Cancelled;
            }
            // Defaults to the first name containing "skala" or "scale" in any case, otherwise the
            // first candidate.
            string pilihan = parameter.FirstOrDefault(n =>
                n.IndexOf("skala", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("scale", StringComparison.OrdinalIgnoreCase) >= 0) ?? parameter[0];

            Dictionary<string, string> opsi = Ui.Ask("Informasi Skala Otomatis",
                Field.Combo("param", "Tulis ke parameter", parameter.ToArray(), pilihan),
                Field.ComboEditable("pisah", "Pemisah antar skala",
                    new[] { ", ", " / ", " ; ", " + ", " & " }, ", "),
                Field.Combo("sheet", "Sheet", new[] { SEMUA, PILIH, FOLDER },
                    terpilih.Count > 0 ? PILIH : SEMUA),
                Field.Note("Skala dibaca dari view di tiap sheet, contohnya \"1:20, 1:100\". Sheet tanpa view dibiarkan."));
            if (opsi == null) return Result.Cancelled;
            // Selected sheets are used for PILIH; FOLDER is replaced by the PilihSheet result,
            // where null means the user cancelled.
            List<ViewSheet> pakai = opsi["sheet"] == PILIH ? terpilih : semua;
            if (opsi["sheet"] == FOLDER)
            {
                pakai = PilihSheet.Pilih(doc, JUDUL, semua);
                if (pakai == null) return Result.Cancelled;
            }
            // Reached with an empty list when PILIH is chosen without a sheet selection.
            if (pakai.Count == 0) { Ui.Error("Belum ada sheet yang dipilih di Project Browser."); return Result.Cancelled; }

            string pisah = opsi["pisah"];
            // An emptied editable combo falls back to the default separator.
            if (string.IsNullOrEmpty(pisah)) pisah = ", ";

            var contoh = new List<string[]>();
            int ditulis = 0, samaAda = 0, kosong = 0, gagal = 0;
            Kemajuan.Mulai(JUDUL);
            Kemajuan.Tahap("Membaca skala tiap sheet", 0.05, 0.95);
            List<object> bal;
            try
            {
                var data = new Dictionary<string, object>();
                data.Add("pisah", pisah);
                // One scale list per sheet, in the same order as pakai, so reply entry i belongs
                // to pakai[i].
                data.Add("skala", pakai.Select(sh => SkalaDi(doc, sh)).ToArray());
                bal = Akun.Hitung("skala-sheet", data, 60000) as List<object>;
                // The reply must be a list of strings with exactly one entry per sheet; anything
                // else ends the run as cancelled, while other exceptions reach Execute.
                if (bal == null || bal.Count != pakai.Count || bal.Any(x => !(x is string)))
                    throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            }
            catch (HitungGagal ex) { Ui.Error(ex); return Result.Cancelled; }

            using (Transaction tx = new Transaction(doc, "Rennovel - Informasi Skala Otomatis"))
            {
                tx.Start();
                for (int i = 0; i < pakai.Count; i++)
                {
                    Kemajuan.Langkah(i, pakai.Count);
                    ViewSheet sh = pakai[i];
                    string isi = (string)bal[i];
                    string ket;
                    // An empty string means no usable scale, so the sheet is left untouched.
                    if (isi.Length == 0)
                    {
                        kosong++; ket = Lang.T("tanpa view - dibiarkan");
                    }
                    else
                    {
                        Parameter prm = Util.FindParam(sh, doc, opsi["param"]);
                        // A missing value counts as "", so an empty parameter differs from any
                        // scale; an equal value is counted and not rewritten.
                        if (prm != null && (prm.AsString() ?? "") == isi) { samaAda++; ket = Lang.T("sudah sama"); }
                        else if (Util.SetParamFromString(prm, isi)) { ditulis++; ket = Lang.T("ditulis"); }
                        else { gagal++; ket = Lang.T("parameternya tidak bisa ditulis"); }
                    }
                    contoh.Add(new[] { sh.SheetNumber, sh.Name, isi, ket });
                }
                // Nothing is committed when no sheet was written, and a refused commit returns
                // Failed before the table is shown.
                if (ditulis == 0) tx.RollBack();
                else if (tx.Commit() != TransactionStatus.Committed)
                {
                    Ui.Error("Revit membatalkan pekerjaan ini, jadi model tidak berubah.");
                    return Result.Failed;
                }
                else Ui.Wrote = true;
            }

            Ui.ShowTable(JUDUL,
                new[] { "Nomor", "Nama sheet", "Skala", "Keterangan" },
                contoh,
                Lang.F("{0} sheet ditulis ke '{1}', {2} sudah sama, {3} tanpa view dibiarkan, {4} gagal.",
                    ditulis, opsi["param"], samaAda, kosong, gagal));
            // Cancelled when nothing was written, so Execute reports success only if another pass
            // wrote.
            return ditulis > 0 ? Result.Succeeded : Result.Cancelled;
        }
    }
}
