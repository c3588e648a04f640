using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using RevitMcpJaltelin;

namespace Rennovel
{
    // Perhitungan di server Rennovel gagal (jaringan, batas waktu, langganan, galat server, jawaban
    // yang tidak sesuai). Pesannya sudah diterjemahkan dan ditampilkan apa adanya oleh Ui.Error.
    internal class HitungGagal : Exception
    {
        public HitungGagal(string pesan) : base(pesan) { }
    }

    // Akun Rennovel di komputer ini: sesi masuk (token disimpan per pengguna di %APPDATA%\Rennovel),
    // gerbang langganan untuk setiap fitur, dan panggilan hitung ke server. Alamat server diambil
    // dari variabel lingkungan RENNOVEL_SERVER.
    internal static class Akun
    {
        // Fitur jendela Akun sendiri: satu-satunya yang terbuka tanpa langganan, karena di sanalah
        // pengguna masuk.
        public const string FITUR = "Akun";

        const string JAWABAN_ANEH = "Jawaban server Rennovel tidak sesuai. Coba lagi.";
        const string SESI_HABIS = "Sesi akun Rennovel di komputer ini sudah berakhir. Masuk lagi lewat tombol \"Akun\" di panel Client Login.";

        // Hasil pemeriksaan terakhir ke server (Periksa).
        public static bool Aktif { get; private set; }
        public static DateTime? AktifSampai { get; private set; }

        private static string Berkas
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Rennovel", "akun.txt");
            }
        }

        // E-mail akun yang sedang masuk di komputer ini, atau null.
        public static string Email
        {
            get { string e, t; return BacaSesi(out e, out t) ? e : null; }
        }

        public static bool SudahMasuk { get { return Email != null; } }

        // Berkas sesi dibaca setiap kali, jadi keluar atau masuk dari tempat lain langsung berlaku.
        private static bool BacaSesi(out string email, out string token)
        {
            email = token = null;
            try
            {
                string f = Berkas;
                if (!File.Exists(f)) return false;
                string[] b = File.ReadAllLines(f, Encoding.UTF8);
                if (b.Length < 2 || b[0].Trim().Length == 0 || b[1].Trim().Length == 0) return false;
                email = b[0].Trim();
                token = b[1].Trim();
                return true;
            }
            catch { return false; }
        }

        private static void Lupakan()
        {
            Aktif = false;
            AktifSampai = null;
            try { File.Delete(Berkas); } catch { }
        }

        // Masuk dengan e-mail dan sandi; token sesi disimpan. Status langganan diambil lewat Periksa.
        public static bool Masuk(string email, string sandi, out string galat)
        {
            email = (email ?? "").Trim();
            if (email.Length == 0 || string.IsNullOrEmpty(sandi))
            {
                galat = Lang.T("Isi e-mail dan kata sandi akun Rennovel.");
                return false;
            }
            object j; int kode;
            if (!Kirim("akun/masuk", null, new Dictionary<string, object> { { "email", email }, { "sandi", sandi } },
                    30000, out j, out kode, out galat))
            {
                if (kode == 401) galat = Lang.T("E-mail atau kata sandi salah.");
                return false;
            }
            string token = Json.Get(j, "token") as string;
            if (string.IsNullOrEmpty(token))
            {
                galat = Lang.T(JAWABAN_ANEH);
                return false;
            }
            Lupakan();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Berkas));
                File.WriteAllLines(Berkas, new[] { email, token }, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                galat = Lang.F("Sesi masuk tidak dapat disimpan di komputer ini: {0}", e.Message);
                return false;
            }
            return true;
        }

        // Keluar di komputer ini. Sesi lokal dihapus walaupun server tidak terjangkau.
        public static void Keluar()
        {
            string email, token;
            if (BacaSesi(out email, out token))
            {
                object j; int kode; string galat;
                Kirim("akun/keluar", token, new Dictionary<string, object>(), 10000, out j, out kode, out galat);
            }
            Lupakan();
        }

        // Tanya server status langganan akun yang sedang masuk; mengisi Aktif dan AktifSampai.
        // Sesi yang ditolak server (401) dihapus dari komputer ini.
        public static bool Periksa(out string galat)
        {
            string email, token;
            if (!BacaSesi(out email, out token))
            {
                Aktif = false;
                AktifSampai = null;
                galat = Lang.T("Belum masuk ke akun Rennovel. Masuk dulu lewat tombol \"Akun\" di panel Client Login.");
                return false;
            }
            object j; int kode;
            if (!Kirim("akun/status", token, new Dictionary<string, object>(), 20000, out j, out kode, out galat))
            {
                if (kode == 401) Lupakan();
                return false;
            }
            object aktif = Json.Get(j, "aktif");
            string s = Json.Get(j, "sampai") as string;
            DateTime sampai = DateTime.MinValue;
            if (!(aktif is bool) || ((bool)aktif && s == null)
                || (s != null && !DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out sampai)))
            {
                galat = Lang.T(JAWABAN_ANEH);
                return false;
            }
            Aktif = (bool)aktif;
            AktifSampai = s == null ? (DateTime?)null : sampai;
            galat = null;
            return true;
        }

        // Gerbang langganan: setiap fitur (kecuali jendela Akun) hanya jalan untuk akun yang
        // berlangganan aktif menurut server. Bila tidak, pengguna diberi tahu dan diarahkan ke tombol
        // Akun.
        public static bool Boleh(string fitur)
        {
            if (fitur == FITUR) return true;
            string email = Email;
            if (email == null)
            {
                Ui.Error(Lang.F("Fitur \"{0}\" hanya untuk akun Rennovel yang berlangganan. Masuk dulu lewat tombol \"Akun\" di panel Client Login.", Lang.T(fitur)));
                return false;
            }
            string galat;
            if (!Periksa(out galat))
            {
                Ui.Error(galat);
                return false;
            }
            if (Aktif) return true;
            if (AktifSampai == null)
                Ui.Error(Lang.F("Akun {0} belum punya langganan Rennovel yang aktif, jadi fitur \"{1}\" belum bisa dipakai. Setelah berlangganan, periksa lagi lewat tombol \"Akun\" di panel Client Login.", email, Lang.T(fitur)));
            else
                Ui.Error(Lang.F("Langganan Rennovel akun {0} sudah berakhir pada {1}, jadi fitur \"{2}\" belum bisa dipakai. Setelah diperpanjang, periksa lagi lewat tombol \"Akun\" di panel Client Login.", email, Tanggal(AktifSampai.Value), Lang.T(fitur)));
            return false;
        }

        // Tanggal panjang dalam bahasa tampilan.
        public static string Tanggal(DateTime t)
        {
            int b = Lang.B;
            var c = new CultureInfo(Lang.Budaya[Math.Max(0, Math.Min(Lang.Budaya.Length - 1, b))]);
            return t.ToString("d MMMM yyyy", c);
        }

        // Kirim args sebagai JSON ke endpoint hitung server dan kembalikan jawabannya (objek sebagai
        // Dictionary<string, object>, daftar sebagai List<object>, angka sebagai double; null juga
        // jawaban yang sah). Setiap kegagalan menjadi HitungGagal.
        public static object Hitung(string endpoint, object args, int timeoutMs)
        {
            string email, token;
            if (!BacaSesi(out email, out token))
                throw new HitungGagal(Lang.T("Belum masuk ke akun Rennovel. Masuk dulu lewat tombol \"Akun\" di panel Client Login."));
            object j; int kode; string galat;
            if (Kirim("hitung/" + Uri.EscapeDataString(endpoint), token, args, timeoutMs, out j, out kode, out galat))
                return j;
            if (kode == 401) Lupakan();
            if (kode == 404) galat = Lang.F("Server Rennovel tidak mengenal perhitungan \"{0}\".", endpoint);
            throw new HitungGagal(galat);
        }

        // Satu permintaan POST berbadan JSON ke server. Benar bila server menjawab 200 dengan JSON
        // (jawabannya di j). Bila salah: kode = status HTTP (0 bila tidak ada jawaban) dan galat =
        // pesan untuk pengguna.
        private static bool Kirim(string jalur, string token, object isi, int batasMs,
            out object j, out int kode, out string galat)
        {
            j = null; kode = 0; galat = null;
            string dasar = (Environment.GetEnvironmentVariable("RENNOVEL_SERVER") ?? "").Trim();
            if (dasar.Length == 0)
            {
                galat = Lang.T("Alamat server Rennovel belum diatur di komputer ini (RENNOVEL_SERVER).");
                return false;
            }
            Uri alamat;
            if (!Uri.TryCreate(dasar.TrimEnd('/') + "/" + jalur, UriKind.Absolute, out alamat)
                || (alamat.Scheme != Uri.UriSchemeHttp && alamat.Scheme != Uri.UriSchemeHttps))
            {
                galat = Lang.T("Alamat server Rennovel (RENNOVEL_SERVER) tidak sah.");
                return false;
            }
            string teks;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(alamat);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = batasMs;
                req.ReadWriteTimeout = batasMs;
                if (token != null) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                byte[] b = new UTF8Encoding(false).GetBytes(Json.Write(isi));
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var res = (HttpWebResponse)req.GetResponse()) teks = Baca(res);
            }
            catch (WebException e)
            {
                var res = e.Response as HttpWebResponse;
                if (res == null)
                {
                    galat = e.Status == WebExceptionStatus.Timeout
                        ? Lang.F("Server Rennovel tidak menjawab dalam {0} detik. Coba lagi.", Math.Max(1, batasMs / 1000))
                        : Lang.T("Server Rennovel tidak dapat dihubungi. Periksa sambungan internet, lalu coba lagi.");
                    return false;
                }
                string pesan = null;
                using (res)
                {
                    kode = (int)res.StatusCode;
                    try { pesan = Json.Get(Json.Parse(Baca(res)), "galat") as string; } catch { }
                }
                galat = kode == 401 ? Lang.T(SESI_HABIS)
                    : kode == 403 ? Lang.T("Langganan Rennovel akun ini tidak aktif. Periksa langganan lewat tombol \"Akun\" di panel Client Login.")
                    : kode == 400 && !string.IsNullOrEmpty(pesan) ? Lang.F("Server Rennovel menolak permintaan ini: {0}", Lang.T(pesan))
                    : Lang.T("Server Rennovel sedang bermasalah. Coba lagi nanti.");
                return false;
            }
            catch (IOException)
            {
                galat = Lang.T("Sambungan ke server Rennovel terputus. Coba lagi.");
                return false;
            }
            kode = 200;
            try { j = Json.Parse(teks); }
            catch (Exception)
            {
                galat = Lang.T(JAWABAN_ANEH);
                return false;
            }
            return true;
        }

        private static string Baca(HttpWebResponse res)
        {
            using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }
    }
}
