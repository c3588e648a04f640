/*
 * Checks that `Theme.Bahasa` controls the language of command dialogs. With value 1 it opens
 * Window Appearance, Account and Bug Detector and compares their titles, texts, fields and buttons
 * with English strings. With value 0 it checks Window Appearance as written in Indonesian.
 * `Bug.Bersihkan` empties the log first, so `BelumTerjemah` sees only entries produced by these
 * dialogs. Each setting is saved with `Theme.Save` before a new `Sesi` opens, and `finally` saves
 * dark mode with `Bahasa` 0 again.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // Bahasa tampilan (Lang dengan kamus Lang.Isi): dengan English dipilih di Tampilan, dialog dan
    // pesan perintah keluar dalam bahasa Inggris dan tidak ada teks yang tercatat belum
    // diterjemahkan (Bug.Terjemahan, yang ditampilkan Cek Bug); dengan Bahasa Indonesia teksnya
    // tampil seperti tertulis di kode.
    public class BahasaTests
    {
        static List<BugCatatan> BelumTerjemah()
        {
            // Keeps only log entries of the untranslated-text kind; an empty result means every
            // text shown had a translation.
            return Bug.Semua().FindAll(c => c.Jenis == Bug.TERJEMAHAN);
        }

        static string Judul(string fitur)
        {
            // For example `Judul("Account")` gives "Rennovel v" + `Util.VERSION` + " - Account",
            // the title form both languages share.
            return "Rennovel v" + Util.VERSION + " - " + fitur;
        }

        [Fact]
        public void Inggris_DialogDanPesanTerjemahan_IndonesiaApaAdanya()
        {
            Langganan.Aktifkan();
            string galat;
            try
            {
                Theme.Dark = true;
                Theme.Bahasa = 1;
                // `galat` becomes the failure message if saving the settings fails.
                Assert.True(Theme.Save(out galat), galat);
                Bug.Bersihkan();
                using (var s = new Sesi())
                {
                    var p = new Pengemudi();
                    p.Dialog("Window Appearance").Klik("Cancel");
                    Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdTheme())));
                    Pengemudi.Tampilan t = p.Terlihat[0];
                    Assert.Equal(Judul("Window Appearance"), t.Judul);
                    Assert.Contains("Colour mode", t.Teks);
                    Assert.Contains("Language", t.Teks);
                    Assert.Contains("The ribbon button captions change immediately once Continue is pressed. Revit does not need to be closed.", t.Teks);
                    // `Dark` was set to true above, so the mode field shows the dark option in
                    // English.
                    Assert.Equal("Dark - for dim workspaces and Revit with a dark theme", t.Isian["mode"]);
                    Assert.Equal(new[] { "Continue", "Cancel" }, t.Tombol.ToArray());

                    // Akun uji sudah masuk: status langganan lalu tawaran keluar, dijawab No.
                    p = new Pengemudi();
                    p.Dialog("Account").Klik("No");
                    Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdAkun())));
                    t = p.Terlihat[0];
                    Assert.Equal(Judul("Account"), t.Judul);
                    // Only the prefix and suffix are compared, with ordinal comparison, because
                    // the expiry text between them isn't fixed by the test.
                    Assert.Contains(t.Teks, x => x.StartsWith("Signed in as " + Langganan.EMAIL + ".\nSubscription active until ", StringComparison.Ordinal)
                        && x.EndsWith("\n\nSign out of this account on this computer?", StringComparison.Ordinal));
                    Assert.Contains("Yes", t.Tombol);
                    Assert.Contains("No", t.Tombol);

                    p = new Pengemudi();
                    p.Dialog("Bug Detector").Klik("Close");
                    Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdBug())));
                    t = p.Terlihat[0];
                    Assert.Equal(new[] { "Time", "Feature", "Kind", "Description", "How many times" }, t.Kolom.ToArray());
                    Assert.Contains("No defects have been recorded in version 1.17. This list fills itself when a feature runs into a problem.", t.Teks);
                }
                // Checked after the English session is disposed, so every dialog opened in it has
                // had the chance to log missing translations.
                Assert.Empty(BelumTerjemah());

                Theme.Bahasa = 0;
                Assert.True(Theme.Save(out galat), galat);
                using (var s = new Sesi())
                {
                    var p = new Pengemudi();
                    p.Dialog("Tampilan Jendela").Klik("Batal");
                    Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdTheme())));
                    Pengemudi.Tampilan t = p.Terlihat[0];
                    Assert.Equal(Judul("Tampilan Jendela"), t.Judul);
                    Assert.Contains("Mode warna", t.Teks);
                    Assert.Contains("Tulisan pada tombol ribbon ikut berganti seketika begitu Lanjut ditekan. Revit tidak perlu ditutup.", t.Teks);
                    Assert.Equal("Gelap - untuk ruang kerja redup dan Revit bertema gelap", t.Isian["mode"]);
                    Assert.Equal(new[] { "Lanjut", "Batal" }, t.Tombol.ToArray());
                }
                Assert.Empty(BelumTerjemah());
            }
            finally
            {
                Theme.Dark = true;
                Theme.Bahasa = 0;
                // The result of `Save` is ignored here so cleanup can't hide the test's own
                // failure.
                Theme.Save(out galat);
            }
        }
    }
}
