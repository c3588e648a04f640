/*
 * Runs commands that work through dialogs inside a Sesi with a subscribed test account, scripting
 * each dialog with a Pengemudi. Dialog(title) queues the next expected dialog along with the
 * fields to fill and the button to press, Jalankan runs the command while those answers are given,
 * and Terlihat then lists what each dialog showed, in order. Tests that change shared state,
 * namely the theme file and the bug list, set it to a known value first and restore or clear it
 * afterwards.
 */
using System;
using System.IO;
using System.Threading;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // Perintah yang hidup di lapisan dialog: Tampilan (CmdTheme), Cek Bug (CmdBug), dan fitur
    // yang menyusul. Semua lewat Gerbang dengan akun uji berlangganan; dialognya dijawab Pengemudi.
    public class UiTests
    {
        const string GELAP = "Gelap - untuk ruang kerja redup dan Revit bertema gelap";
        const string TERANG = "Terang - untuk ruang terang dan layar yang silau";

        /// <summary>
        /// The click runs inside the driver, so the queued answers are given while the command's
        /// dialogs are open.
        /// </summary>
        static Result Jalan(Pengemudi p, Sesi s, IExternalCommand perintah)
        {
            return p.Jalankan(() => s.Klik(perintah));
        }

        [Fact]
        public void CmdTheme_PilihanTersimpanLaluTerbacaLagi()
        {
            Langganan.Aktifkan();
            string galat;
            // Starts from a saved dark theme with language 0, so the first dialog's starting
            // values are known.
            Theme.Dark = true;
            Theme.Bahasa = 0;
            Assert.True(Theme.Save(out galat), galat);
            using (var s = new Sesi())
            try
            {
                var p = new Pengemudi();
                // The labels are in Indonesian because language 0 is active; choosing English sets
                // Theme.Bahasa to 1.
                p.Dialog("Tampilan Jendela").Isi("mode", TERANG).Isi("lang", "English").Klik("Lanjut");
                Assert.Equal(Result.Succeeded, Jalan(p, s, new CmdTheme()));
                // Terlihat holds what the dialog showed before it was filled, so it still reads
                // dark and Indonesian.
                Assert.Equal(GELAP, p.Terlihat[0].Isian["mode"]);
                Assert.Equal("Bahasa Indonesia", p.Terlihat[0].Isian["lang"]);
                Assert.False(Theme.Dark);
                Assert.Equal(1, Theme.Bahasa);
                // Keeps the bytes of the light-plus-English file so they can be written back
                // later.
                byte[] tersimpan = File.ReadAllBytes(Theme.Berkas);

                // Dialog berikutnya membuka pilihan yang tersimpan; dikembalikan ke gelap + Indonesia.
                string terang = Lang.Coba(TERANG);
                p = new Pengemudi();
                p.Dialog(Lang.T("Tampilan Jendela")).Isi("mode", Lang.Coba(GELAP)).Isi("lang", "Bahasa Indonesia").Klik(Lang.T("Lanjut"));
                Assert.Equal(Result.Succeeded, Jalan(p, s, new CmdTheme()));
                Assert.Equal(terang, p.Terlihat[0].Isian["mode"]);
                Assert.Equal("English", p.Terlihat[0].Isian["lang"]);
                Assert.True(Theme.Dark);
                Assert.Equal(0, Theme.Bahasa);

                // Berkas pilihan pertama ditulis lagi (seperti oleh sesi Revit lain): Load membacanya.
                File.WriteAllBytes(Theme.Berkas, tersimpan);
                // Moves the write time a minute ahead and sleeps just over a second, so the
                // rewritten file's timestamp clearly differs from the last save before Load runs.
                File.SetLastWriteTimeUtc(Theme.Berkas, DateTime.UtcNow.AddMinutes(1));
                Thread.Sleep(1100);
                Theme.Load();
                Assert.False(Theme.Dark);
                Assert.Equal(1, Theme.Bahasa);
            }
            finally
            {
                // Restores dark with language 0 and saves it even when an assertion failed, so
                // other tests start from the same state.
                Theme.Dark = true;
                Theme.Bahasa = 0;
                Theme.Save(out galat);
            }
        }

        [Fact]
        public void CmdBug_FiturGagalTercatatLaluDikosongkan()
        {
            Langganan.Aktifkan();
            // An empty bug list first, so the counts below are exact.
            Bug.Bersihkan();

            // Perintah tanpa data perintah Revit gagal di dalam Run-nya, dua kali.
            var p = new Pengemudi();
            p.Dialog("Clash Detection Report").Klik("Tutup");
            p.Dialog("Clash Detection Report").Klik("Tutup");
            string pesan = "";
            p.Jalankan(() =>
            {
                // With null command data Execute fails inside Run; the first result is checked
                // here and the second is returned to Jalankan.
                Assert.Equal(Result.Failed, new CmdClashReport().Execute(null, ref pesan, null));
                return new CmdClashReport().Execute(null, ref pesan, null);
            });
            Assert.Contains("Gagal, semua perubahan dibatalkan.", p.Terlihat[0].Teks);

            p = new Pengemudi();
            // Kosongkan asks for confirmation, Ya confirms it, and the emptied list is closed with
            // Tutup, so Terlihat[1] is the confirmation and Terlihat[2] is the empty list.
            p.Dialog("Pendeteksi Bug").Klik("Kosongkan");
            p.Dialog("Pendeteksi Bug").Klik("Ya");
            p.Dialog("Pendeteksi Bug").Klik("Tutup");
            using (var s = new Sesi()) Assert.Equal(Result.Succeeded, Jalan(p, s, new CmdBug()));

            // Satu baris untuk kegagalan yang sama, dihitung dua kali, tanpa pesan exception-nya.
            Pengemudi.Tampilan daftar = p.Terlihat[0];
            // Column 1 is the feature title, 2 the kind, 3 a summary starting with the exception
            // type's name, and 4 the count.
            string[] baris = Assert.Single(daftar.Baris.FindAll(b => b[1] == "Clash Detection Report" && b[2] == Bug.GALAT));
            Assert.StartsWith("NullReferenceException", baris[3]);
            Assert.Equal("2", baris[4]);
            // The exception's own message must not appear anywhere in the saved bug file.
            Assert.DoesNotContain(new NullReferenceException().Message, File.ReadAllText(Bug.Berkas));

            Assert.Contains("Kosongkan seluruh daftar cacat di komputer ini? Catatannya tidak bisa dikembalikan.", p.Terlihat[1].Teks);
            Assert.Empty(p.Terlihat[2].Baris);
            Assert.Empty(Bug.Semua().FindAll(c => c.Jenis == Bug.GALAT));
        }

        // Kembali di langkah ketiga wizard: langkah pertama dijawab ulang sendiri, langkah kedua
        // tampil lagi; Kembali hanya ada mulai langkah kedua.
        [Fact]
        public void Wizard_KembaliMenampilkanLangkahSebelumnya()
        {
            Langganan.Aktifkan();
            var p = new Pengemudi();
            p.Dialog("Clash Detection Report").Klik("Lanjut");
            p.Dialog("Clash Detection Report - Logo").Isi("pt0", "PT Uji").Klik("Lanjut");
            p.Dialog("Clash Detection Report - Tanda Tangan").Klik("Kembali");
            p.Dialog("Clash Detection Report - Logo").Klik("Batal");
            using (var s = new Sesi())
                Assert.Equal(Result.Cancelled, Jalan(p, s, new CmdClashReport()));
            // Four dialogs are seen in order: step one, Logo, Tanda Tangan, then Logo again with
            // PT Uji still filled in.
            Assert.Equal(4, p.Terlihat.Count);
            Assert.Equal("PT Uji", p.Terlihat[3].Isian["pt0"]);
            Assert.DoesNotContain("Kembali", p.Terlihat[0].Tombol);
            Assert.Contains("Kembali", p.Terlihat[2].Tombol);
        }

        [Fact]
        public void TeksBelumDiterjemahkan_DihitungDanDaftarnyaTerbatas()
        {
            Langganan.Mulai();
            Bug.Bersihkan();
            // 400 different untranslated texts plus a repeat of number 0: the list keeps 300
            // entries, and the repeat raises number 0's count to 2 instead of adding a row.
            for (int i = 0; i < 400; i++) Lang.T("Teks uji yang tidak ada di kamus nomor " + i);
            Lang.T("Teks uji yang tidak ada di kamus nomor 0");
            var teks = Bug.Semua().FindAll(c => c.Jenis == Bug.TERJEMAHAN);
            Assert.Equal(300, teks.Count);
            Assert.Equal(2, teks.Find(c => c.Ringkas == "Teks uji yang tidak ada di kamus nomor 0").Jumlah);
            // Cleared again so these entries do not carry over into other tests.
            Bug.Bersihkan();
        }

        [Theory]
        [InlineData(typeof(CmdKbm), "KBM Automation")]
        [InlineData(typeof(CmdFamilyLama), "Turunkan Versi Family")]
        [InlineData(typeof(CmdLinkExplorer), "Baca Link Model")]
        [InlineData(typeof(CmdDim3D), "Dimensi dari View 3D")]
        public void FiturMenyusul_MemberitahuVersiBerikutnya(Type perintah, string judul)
        {
            Langganan.Aktifkan();
            var p = new Pengemudi();
            // Each of these commands shows one dialog saying the feature arrives in a later
            // version, and returns Cancelled after Tutup.
            p.Dialog(judul).Klik("Tutup");
            using (var s = new Sesi())
                Assert.Equal(Result.Cancelled, Jalan(p, s, (IExternalCommand)Activator.CreateInstance(perintah)));
            Assert.Contains(judul + " masih dalam pengembangan dan akan tersedia di versi berikutnya.", p.Terlihat[0].Teks);
        }
    }
}
