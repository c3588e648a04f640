using System;
using System.IO;

namespace Rennovel.Tests
{
    // Akun uji yang berlangganan, untuk uji perintah add-in (semua perintah lewat Gerbang -> Akun.Boleh).
    // Server pengganti (stubs/RennovelServer) dimulai sekali di proses uji; akun uji ditandai
    // berlangganan lewat panggilan langsung Pengguna.Langganan; RENNOVEL_SERVER menunjuk ke server itu;
    // add-in masuk lewat Akun.Masuk miliknya sendiri. %APPDATA% (di Mono: XDG_CONFIG_HOME, yang dibaca
    // ulang setiap GetFolderPath) dialihkan ke folder sementara, kecuali sudah dialihkan ke sana oleh
    // uji lain.
    //
    //     Langganan.Aktifkan();   // sebelum menjalankan perintah
    internal static class Langganan
    {
        public const string EMAIL = "uji@rennovel.test";
        public const string SANDI = "sandi-uji";

        static RennovelServer.Server _server;
        static readonly object _kunci = new object();

        // Server jalan, RENNOVEL_SERVER dan %APPDATA% diatur; belum masuk. Mengembalikan alamat server.
        public static string Mulai()
        {
            lock (_kunci)
            {
                if (_server == null)
                {
                    string x = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(x) || !x.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
                    {
                        string rumah = Path.Combine(Path.GetTempPath(), "rennovel-uji-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(Path.Combine(rumah, ".config"));
                        Environment.SetEnvironmentVariable("HOME", rumah);
                        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(rumah, ".config"));
                        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(rumah, ".config"));
                    }
                    _server = RennovelServer.Server.Mulai(0);
                }
                Environment.SetEnvironmentVariable("RENNOVEL_SERVER", _server.Alamat);
                return _server.Alamat;
            }
        }

        // Add-in masuk sebagai akun uji yang berlangganan sampai setahun lagi.
        public static void Aktifkan()
        {
            Mulai();
            RennovelServer.Pengguna.Langganan(EMAIL, DateTime.Today.AddYears(1));
            if (Akun.Email == EMAIL) return;
            Akun.Keluar();
            string galat;
            if (!Akun.Masuk(EMAIL, SANDI, out galat)) throw new InvalidOperationException(galat);
        }
    }
}
