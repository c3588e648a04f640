/*
 * Narrows a list of elements to the sheets in folders the user ticks under a chosen Browser
 * Organization scheme. Saring takes the ViewSheets out of a mixed element list, passes them to
 * Pilih and rebuilds the list. Pilih runs two dialogs in turn: first a scheme choice, with the
 * active scheme preselected and a last entry that skips filtering, then a tick list of that
 * scheme's folder paths. A cancel in either dialog returns null up through both methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel
{
    /// <summary>Pilih sheet menurut folder Browser Organization, di awal workflow.</summary>
    internal static class PilihSheet
    {
        public const string SEMUA = "Semua sheet (tanpa Browser Organization)";

        /// <summary>Subset element yang lolos pilih folder (elemen non-sheet dibiarkan).
        /// Kembali null bila user batal.</summary>
        public static List<Element> Saring(Document doc, string judul, List<Element> el)
        {
            var sheets = el.OfType<ViewSheet>().ToList();
            // With no sheets there is nothing to filter, so the list comes back unchanged and no
            // dialog is shown.
            if (sheets.Count == 0) return el;
            List<ViewSheet> lolos = Pilih(doc, judul, sheets);
            if (lolos == null) return null;
            var ok = new HashSet<ElementId>(lolos.Select(s => s.Id));
            // Non-sheet elements always pass, sheets pass only if chosen, and the original order
            // of el is kept.
            return el.Where(e => !(e is ViewSheet) || ok.Contains(e.Id)).ToList();
        }

        /// <summary>Dialog 2 langkah: pilih skema, centang folder, serahkan sheet-nya.
        /// Kembali null bila user batal.</summary>
        public static List<ViewSheet> Pilih(Document doc, string judul, List<ViewSheet> sheets)
        {
            Autodesk.Revit.DB.BrowserOrganization aktif;
            List<BrowserOrganization> skema = CmdSheetOrder.SkemaSheet(doc, out aktif);
            var pemetaan = new Dictionary<string, BrowserOrganization>();
            var labels = new List<string>();
            string terpilih = null;
            foreach (BrowserOrganization bo in skema)
            {
                string nama = CmdSheetOrder.SafeName(bo);
                if (nama.Length == 0) continue;
                bool dipakai = aktif != null && bo.Id == aktif.Id;
                string lbl = dipakai ? Lang.F("{0} (dipakai sekarang)", nama) : nama;
                // When two schemes give the same label, the first one is kept and later ones are
                // skipped, so combo entries stay unique.
                if (pemetaan.ContainsKey(lbl)) continue;
                pemetaan[lbl] = bo; labels.Add(lbl);
                if (dipakai) terpilih = lbl;
            }
            // SEMUA is never put in pemetaan, so picking it makes the lookup below fail and
            // returns every sheet unfiltered.
            labels.Add(SEMUA);
            Dictionary<string, string> step1 = Ui.Ask(judul, new[] {
                Field.Combo("bo", "Browser Organization", labels.ToArray(), terpilih ?? labels[0]),
                Field.Note("Sesudah Lanjut, centang folder sheet dari susunan ini. Folder induk = semua subfoldernya.") });
            if (step1 == null) return null;
            BrowserOrganization bo2;
            if (!pemetaan.TryGetValue(step1["bo"], out bo2)) return sheets;
            var jalur = new Dictionary<ElementId, string>();
            var folders = new List<string>();
            foreach (ViewSheet s in sheets)
            {
                // Sheets rejected by the scheme get no entry in jalur and so are left out of the
                // final result.
                if (!CmdSheetOrder.Lolos(bo2, s)) continue;
                string f = CmdSheetOrder.Folder(bo2, s);
                // A sheet with an empty folder path gets a placeholder folder name, so it can
                // still be ticked.
                if (f.Length == 0) f = Lang.T("(tanpa folder)");
                jalur[s.Id] = f;
                var bagian = f.Split(new[] { " > " }, StringSplitOptions.None);
                // Every leading part of the path is listed, e.g. "A > B > C" adds "A", "A > B" and
                // "A > B > C", so a parent folder can be ticked and DiFolder matches everything
                // below it.
                for (int n = 1; n <= bagian.Length; n++)
                {
                    var sub = string.Join(" > ", bagian, 0, n);
                    if (!folders.Contains(sub)) folders.Add(sub);
                }
            }
            folders.Sort(new NaturalComparer());
            List<string> pilihFolder = Ui.PickMany(judul,
                Lang.F("Folder sheet di Browser Organization '{0}'", CmdSheetOrder.SafeName(bo2)), folders);
            // Cancelling the folder step also returns null, not the unfiltered list.
            if (pilihFolder == null) return null;
            return sheets.Where(s => jalur.ContainsKey(s.Id)
                && SkalaTeks.DiFolder(jalur[s.Id], pilihFolder)).ToList();
        }
    }
}
