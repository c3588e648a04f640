/*
 * Shows the Rennovel account sign-in form, or the current subscription status with an offer to
 * sign out. Execute passes Gerbang, then repeats Run while Ui.Repeat asks for another pass. Run
 * first re-checks a stored session with Akun.Periksa, then either signs in through Akun.Masuk and
 * Periksa, or confirms and calls Akun.Keluar. Status builds the message from Akun.Aktif and
 * AktifSampai.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    /// <summary>
    /// Client Login: masuk ke akun Rennovel, melihat sampai kapan langganan aktif, atau keluar dari
    /// akun di komputer ini. Model tidak dibaca maupun diubah.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdAkun : IExternalCommand
    {
        // Nama fitur ini yang dibiarkan Akun.Boleh lewat tanpa langganan.
        const string JUDUL = Akun.FITUR;

        /// <summary>
        /// Each pass resets Ui.Repeat and starts the progress display. An exception is recorded
        /// with Bug.Galat and becomes Failed. The command reports Succeeded if any pass succeeded
        /// or anything was written.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Ui.Wrote = false;
            // Bug.Fitur is set only after the gate passes and is always cleared in finally, so a
            // galat outside this command is not recorded under it.
            if (!Gerbang.Boleh(cd, JUDUL, false)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            Result hasil = Result.Cancelled; bool ada_hasil = false;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { hasil = Run(); }
                    catch (Exception e) { Bug.Galat(JUDUL, e); Ui.Error("Gagal, semua perubahan dibatalkan."); hasil = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    ada_hasil |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            if (!ada_hasil && !Ui.Wrote) return hasil;
            return Result.Succeeded;
        }

        Result Run()
        {
            string galat;
            // Sesi yang ditolak server sudah dihapus oleh Periksa, jadi jendela masuk yang muncul.
            if (Akun.SudahMasuk && !Akun.Periksa(out galat) && Akun.SudahMasuk)
            {
                // The check failed but the session is still stored, so the error from Periksa is
                // shown and nothing else happens.
                Ui.Error(galat);
                return Result.Cancelled;
            }

            if (!Akun.SudahMasuk)
            {
                Dictionary<string, string> v = Ui.Ask(JUDUL,
                    Field.Note("Masuk dengan akun Rennovel yang berlangganan. Selama langganannya aktif, semua fitur Rennovel bisa dipakai di komputer ini."),
                    Field.Text("email", "E-mail", ""),
                    Field.Sandi("sandi", "Kata sandi"));
                if (v == null) return Result.Cancelled;
                // Periksa runs only when Masuk succeeds, so galat holds the error from whichever
                // step failed.
                if (!Akun.Masuk(v["email"], v["sandi"], out galat) || !Akun.Periksa(out galat))
                {
                    Ui.Error(galat);
                    return Result.Cancelled;
                }
                Ui.Info(Status());
                return Result.Succeeded;
            }

            // The address is read before Keluar so the message can name the account that was
            // signed out.
            string email = Akun.Email;
            if (Ui.Confirm(Status() + "\n\n" + Lang.T("Keluar dari akun ini di komputer ini?")))
            {
                Akun.Keluar();
                Ui.Info(Lang.F("Akun {0} sudah keluar dari komputer ini. Fitur Rennovel terbuka lagi setelah masuk kembali lewat tombol \"Akun\".", email));
            }
            return Result.Succeeded;
        }

        // Siapa yang masuk dan sampai kapan langganannya, menurut pemeriksaan terakhir.
        static string Status()
        {
            string email = Akun.Email;
            // Active shows the end date, an expired subscription shows when it ended, and no date
            // at all means no subscription.
            if (Akun.Aktif)
                return Lang.F("Masuk sebagai {0}.\nLangganan aktif sampai {1}.", email, Akun.Tanggal(Akun.AktifSampai.Value));
            if (Akun.AktifSampai != null)
                return Lang.F("Masuk sebagai {0}.\nLangganan berakhir pada {1}. Fitur Rennovel terbuka lagi setelah langganan diperpanjang.", email, Akun.Tanggal(Akun.AktifSampai.Value));
            return Lang.F("Masuk sebagai {0}.\nAkun ini belum punya langganan aktif, jadi fitur Rennovel belum bisa dipakai.", email);
        }
    }
}
