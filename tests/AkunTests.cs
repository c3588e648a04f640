/*
 * Each test puts the substitute server into a known state first, with Langganan.Mulai or
 * Langganan.Aktifkan, and several also call Akun.Keluar so that no sign-in is left over from an
 * earlier test. Commands are then run through a Sesi, and a Pengemudi supplies the answers. Each
 * Dialog(title) call queues the answer for the next dialog with that title, and the dialogs that
 * actually appeared are read back from Terlihat in the order they were shown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // Gerbang langganan (Gerbang.Boleh -> Akun.Boleh, Bug.Halangan), jendela Akun (CmdAkun) dan
    // galat Akun.Hitung, terhadap server pengganti di proses uji (Langganan.cs).
    public class AkunTests
    {
        /// <summary>
        /// This account can sign in (Akun.Masuk returns true), but the tests expect it to be
        /// treated as having no active subscription.
        /// </summary>
        const string TANPA = "tanpa-langganan@rennovel.test";

        [Fact]
        public void Gerbang_TanpaLanggananDitolakKeTombolAkun_DenganLanggananJalan()
        {
            Langganan.Mulai();
            using (var s = new Sesi())
            {
                // Belum masuk: fitur ditolak di gerbang, pesannya menunjuk tombol Akun.
                Akun.Keluar();
                var p = new Pengemudi();
                p.Dialog("Rennovel").Klik("Tutup");
                // Cancelled together with exactly one dialog, the gate's own, shows that CmdKbm
                // stopped at the gate and showed nothing itself.
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdKbm())));
                Assert.Single(p.Terlihat);
                Assert.Contains("tombol \"Akun\" di panel Client Login", p.Terlihat[0].SemuaTeks);

                // Masuk, tetapi akunnya tidak berlangganan: tetap ditolak.
                string galat;
                Assert.True(Akun.Masuk(TANPA, "sandi", out galat), galat);
                p = new Pengemudi();
                p.Dialog("Rennovel").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdKbm())));
                Assert.Single(p.Terlihat);
                Assert.Contains("belum punya langganan Rennovel yang aktif", p.Terlihat[0].SemuaTeks);
                Assert.Contains("tombol \"Akun\" di panel Client Login", p.Terlihat[0].SemuaTeks);

                // Berlangganan: fitur jalan sampai pemberitahuannya sendiri.
                Langganan.Aktifkan();
                p = new Pengemudi();
                p.Dialog("KBM Automation").Klik("Tutup");
                // No Result is asserted here; the presence of the command's own "versi berikutnya"
                // dialog is the proof that it got past the gate.
                p.Jalankan(() => s.Klik(new CmdKbm()));
                Assert.Contains("versi berikutnya", p.Terlihat[0].SemuaTeks);
            }
        }

        [Fact]
        public void Gerbang_HalanganTanpaDokumenHanyaMembatalkanFiturYangMenulis()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // Closes the session's document, so both commands below run with no project or
                // family open.
                Inang.Tutup(s.Doc);

                var p = new Pengemudi();
                p.Dialog("Rennovel").Klik("Tutup");
                // CmdPadMaker writes to the model, so without a document it must be cancelled
                // before doing any work, while CmdKbm below still runs.
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdPadMaker())));
                Assert.Single(p.Terlihat);
                Assert.Contains("\"Pad Maker\" dibatalkan sebelum mengerjakan apa pun", p.Terlihat[0].SemuaTeks);
                Assert.Contains("Belum ada proyek atau family yang terbuka", p.Terlihat[0].SemuaTeks);

                // Fitur yang tidak menulis ke model tetap jalan tanpa dokumen.
                p = new Pengemudi();
                p.Dialog("KBM Automation").Klik("Tutup");
                p.Jalankan(() => s.Klik(new CmdKbm()));
                Assert.Contains("versi berikutnya", p.Terlihat[0].SemuaTeks);
            }
        }

        [Fact]
        public void CmdAkun_MasukLihatSampaiKapanLaluKeluar()
        {
            Langganan.Aktifkan();
            Akun.Keluar();
            using (var s = new Sesi())
            {
                // Sandi salah: tetap belum masuk.
                var p = new Pengemudi();
                p.Dialog("Akun").Isi("email", Langganan.EMAIL).Isi("sandi", "bukan-sandinya").Klik("Lanjut");
                p.Dialog("Akun").Klik("Tutup");
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdAkun())));
                // Terlihat[1] is the second dialog, the one shown after "Lanjut" on the login
                // form; the wrong password leaves the account signed out and the result Cancelled.
                Assert.Contains("E-mail atau kata sandi salah.", p.Terlihat[1].SemuaTeks);
                Assert.False(Akun.SudahMasuk);

                // Masuk: jendela berikutnya bilang sampai kapan langganannya aktif.
                p = new Pengemudi();
                p.Dialog("Akun").Isi("email", Langganan.EMAIL).Isi("sandi", Langganan.SANDI).Klik("Lanjut");
                p.Dialog("Akun").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdAkun())));
                // The expected text is built with Akun.Tanggal, the same formatter that produces
                // it, so the check follows whatever date format Akun uses. It assumes the server
                // reports a subscription that ends one year from today.
                string sampai = "Langganan aktif sampai " + Akun.Tanggal(DateTime.Today.AddYears(1)) + ".";
                Assert.Contains(sampai, p.Terlihat[1].SemuaTeks);
                Assert.Equal(Langganan.EMAIL, Akun.Email);

                // Dibuka lagi: status, lalu keluar.
                p = new Pengemudi();
                // The first dialog now shows the status; answering "Ya" signs out, and the second
                // dialog confirms that.
                p.Dialog("Akun").Klik("Ya");
                p.Dialog("Akun").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdAkun())));
                Assert.Contains("Masuk sebagai " + Langganan.EMAIL, p.Terlihat[0].SemuaTeks);
                Assert.Contains(sampai, p.Terlihat[0].SemuaTeks);
                Assert.Contains("sudah keluar dari komputer ini", p.Terlihat[1].SemuaTeks);
                Assert.False(Akun.SudahMasuk);
                // After signing out, Hitung must fail even though the server still has an active
                // subscription.
                Assert.Throws<HitungGagal>(() => Akun.Hitung("sheet-urut", new Dictionary<string, object>(), 10000));
            }
        }

        [Fact]
        public void Hitung_TanpaLanggananAtauTanpaServer_HitungGagal()
        {
            Langganan.Mulai();
            Akun.Keluar();
            string galat;
            Assert.True(Akun.Masuk(TANPA, "sandi", out galat), galat);
            var e = Assert.Throws<HitungGagal>(() => Akun.Hitung("sheet-urut", new Dictionary<string, object>(), 10000));
            Assert.Contains("Langganan Rennovel akun ini tidak aktif", e.Message);

            Langganan.Aktifkan();
            // Binding to port 0 makes the system assign a free loopback port. The listener is
            // stopped at once, so nothing is listening there when Hitung connects, and the
            // connection is refused.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int mati = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // The test depends on Akun reading RENNOVEL_SERVER for the server address; the finally
            // block below runs Langganan.Mulai even if an assertion fails.
            Environment.SetEnvironmentVariable("RENNOVEL_SERVER", "http://127.0.0.1:" + mati + "/");
            try
            {
                e = Assert.Throws<HitungGagal>(() => Akun.Hitung("sheet-urut", new Dictionary<string, object>(), 10000));
                Assert.Contains("Server Rennovel tidak dapat dihubungi", e.Message);
            }
            finally { Langganan.Mulai(); }
        }
    }
}
