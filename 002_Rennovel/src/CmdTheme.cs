/*
 * Lets the user switch the plugin windows between a dark and a light color mode and choose the
 * text language. Run loads the saved Theme settings and uses them as dialog defaults. When either
 * setting changes, it updates Theme, relabels the ribbon only if the language changed, and saves.
 * A failed save is reported, but the new choice stays in effect for the session. Execute uses the
 * same repeat-and-error loop as CmdSteelCutting.Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RUI = Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    /// <summary>
    /// ReadOnly mode suffices because no transaction is opened on the model.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
    public class CmdTheme : IExternalCommand
    {
        /// <summary>
        /// The option text is also the value that Run compares the dialog answer against.
        /// </summary>
        const string GELAP = "Gelap - untuk ruang kerja redup dan Revit bertema gelap";
        const string TERANG = "Terang - untuk ruang terang dan layar yang silau";

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Tampilan Jendela", false)) return Result.Cancelled;
            Bug.Fitur = "Tampilan Jendela";
            Result hasil = Result.Cancelled; bool ada_hasil = false;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { hasil = Run(cd, ref msg, els); }
                    catch (Exception e) { Bug.Galat("Tampilan Jendela", e); Ui.Error("Gagal, semua perubahan dibatalkan."); hasil = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    ada_hasil |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            if (!ada_hasil && !Ui.Wrote) return hasil;
            return Result.Succeeded;
        }

        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Loading first makes Dark and Bahasa reflect the stored choice before they are used
            // as defaults.
            Theme.Load();
            bool gelap = Theme.Dark; int bahasa = Theme.Bahasa;
            string JUDUL = "Tampilan Jendela";

            Dictionary<string, string> v = Ui.Ask(JUDUL,
                Field.Combo("mode", "Mode warna", new[] { GELAP, TERANG }, gelap ? GELAP : TERANG),
                Field.Combo("lang", "Bahasa", Lang.Daftar, Lang.Daftar[Math.Max(0, Math.Min(Lang.Daftar.Length - 1, bahasa))]),
                Field.Note("Berlaku untuk SEMUA jendela plugin ini: kotak isian, tabel hasil, catatan, dan tabel Preview / Edit. Jendela Revit sendiri tidak ikut berubah - itu diatur dari Revit."),
                Field.Note("Tulisan pada tombol ribbon ikut berganti seketika begitu Lanjut ditekan. Revit tidak perlu ditutup."),
                Field.Note("Pilihannya disimpan di komputer ini, jadi bertahan setelah Revit ditutup dan berlaku di semua proyek."),
                Field.Note(Util.ABOUT));
            if (v == null) return Result.Cancelled;

            bool baru_gelap = v["mode"] == GELAP;
            // An unknown language value gives IndexOf -1, which is clamped to index 0.
            int bahasa_baru = Math.Max(0, Array.IndexOf(Lang.Daftar, v["lang"]));
            // Nothing is assigned or saved when both choices match the current settings.
            if (baru_gelap == gelap && bahasa_baru == bahasa) return Result.Succeeded;            // tidak ada yang diganti

            Theme.Dark = baru_gelap;
            Theme.Bahasa = bahasa_baru;
            // Ribbon labels are rebuilt only when the language actually changed.
            if (bahasa_baru != bahasa) App.Relabel();

            string he;
            // On failure, he holds the reason, which is included in the message.
            if (!Theme.Save(out he))
                Ui.Error("Tampilannya sudah berganti, tetapi pilihannya belum dapat disimpan: " + he + " Ia kembali seperti semula setelah Revit ditutup.");
            return Result.Succeeded;
        }
    }
}
