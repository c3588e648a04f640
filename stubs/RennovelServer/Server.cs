// Stand-in for the maker's online Rennovel server: HTTP on 127.0.0.1 (account and compute transport); not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RevitMcpJaltelin;

namespace RennovelServer
{
    // Semua permintaan POST dengan badan JSON; token sesi di kepala "Authorization: Bearer <token>".
    //   /akun/masuk     {email, sandi}   -> {token, email}          (401 bila sandi salah)
    //   /akun/status    (token)          -> {email, aktif, sampai}  (sampai "yyyy-MM-dd" atau null)
    //   /akun/keluar    (token)          -> {}
    //   /hitung/<nama>  (token, objek)   -> jawaban endpoint <nama> (lihat Hitung.cs)
    // Galat: kode HTTP dan {"galat": "..."}: 400 permintaan tak bisa dikerjakan, 401 belum masuk atau
    // sesi berakhir, 403 tanpa langganan aktif, 404 jalur atau endpoint tak dikenal, 500 endpoint gagal.
    internal sealed class Server
    {
        readonly HttpListener _dengar = new HttpListener();
        public readonly string Alamat;

        Server(int port)
        {
            Alamat = "http://127.0.0.1:" + port + "/";
            _dengar.Prefixes.Add(Alamat);
        }

        // Mulai mendengar di 127.0.0.1:port (0 = port yang bebas); permintaan dilayani di utas lain.
        public static Server Mulai(int port)
        {
            // Endpoint yang salah tanda tangan atau terdaftar dua kali menggagalkan start.
            _ = Hitung.Tabel;
            var s = new Server(port == 0 ? PortBebas() : port);
            s._dengar.Start();
            var t = new Thread(s.Putar) { IsBackground = true, Name = "RennovelServer" };
            t.Start();
            return s;
        }

        static int PortBebas()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        void Putar()
        {
            while (true)
            {
                HttpListenerContext k;
                try { k = _dengar.GetContext(); }
                catch (HttpListenerException) { continue; }
                ThreadPool.QueueUserWorkItem(_ => Layani(k));
            }
        }

        void Layani(HttpListenerContext k)
        {
            int kode = 200;
            object jawab;
            try { jawab = Jawab(k.Request); }
            catch (Tolak t) { kode = t.Kode; jawab = Galat(t.Message); }
            catch (Exception e)
            {
                Console.Error.WriteLine("RennovelServer: " + k.Request.Url.AbsolutePath + ": " + e);
                kode = 500;
                jawab = Galat("Server gagal mengerjakan permintaan ini.");
            }
            try
            {
                byte[] b = new UTF8Encoding(false).GetBytes(Json.Write(jawab));
                k.Response.StatusCode = kode;
                k.Response.ContentType = "application/json; charset=utf-8";
                k.Response.ContentLength64 = b.Length;
                k.Response.OutputStream.Write(b, 0, b.Length);
                k.Response.OutputStream.Close();
            }
            catch (Exception) { }   // klien sudah pergi (batas waktunya habis)
        }

        static Dictionary<string, object> Galat(string pesan)
        {
            return new Dictionary<string, object> { { "galat", pesan } };
        }

        static object Jawab(HttpListenerRequest r)
        {
            if (r.HttpMethod != "POST") throw new Tolak("Hanya POST.", 405);
            string jalur = r.Url.AbsolutePath.TrimEnd('/');
            string teks;
            using (var s = new StreamReader(r.InputStream, Encoding.UTF8)) teks = s.ReadToEnd();
            Dictionary<string, object> isi;
            try { isi = Json.Parse(teks) as Dictionary<string, object>; }
            catch (FormatException) { isi = null; }
            if (isi == null) throw new Tolak("Badan permintaan harus objek JSON.");

            if (jalur == "/akun/masuk")
            {
                string email = (Json.Get(isi, "email") as string ?? "").Trim();
                string sandi = Json.Get(isi, "sandi") as string ?? "";
                if (email.IndexOf('@') <= 0 || email.IndexOf('@') == email.Length - 1) throw new Tolak("E-mail tidak sah.");
                if (sandi.Length == 0) throw new Tolak("Kata sandi kosong.");
                string token = Pengguna.Masuk(email, sandi);
                if (token == null) throw new Tolak("E-mail atau kata sandi salah.", 401);
                return new Dictionary<string, object> { { "token", token }, { "email", email } };
            }

            string token2 = TokenDari(r);
            if (jalur == "/akun/keluar")
            {
                Pengguna.Keluar(token2);
                return new Dictionary<string, object>();
            }
            string pemilik = Pengguna.Dari(token2);
            if (jalur == "/akun/status")
            {
                if (pemilik == null) throw new Tolak("Belum masuk atau sesi sudah berakhir.", 401);
                DateTime? sampai;
                bool aktif = Pengguna.Aktif(pemilik, out sampai);
                return new Dictionary<string, object> {
                    { "email", pemilik }, { "aktif", aktif },
                    { "sampai", sampai == null ? null : sampai.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) } };
            }
            if (jalur.StartsWith("/hitung/", StringComparison.Ordinal))
            {
                if (pemilik == null) throw new Tolak("Belum masuk atau sesi sudah berakhir.", 401);
                DateTime? sampai;
                if (!Pengguna.Aktif(pemilik, out sampai)) throw new Tolak("Tidak ada langganan aktif.", 403);
                string nama = Uri.UnescapeDataString(jalur.Substring("/hitung/".Length));
                var f = Hitung.Cari(nama);
                if (f == null) throw new Tolak("Endpoint tidak dikenal: " + nama, 404);
                return f(isi);
            }
            throw new Tolak("Jalur tidak dikenal.", 404);
        }

        static string TokenDari(HttpListenerRequest r)
        {
            string h = r.Headers["Authorization"];
            if (h == null || !h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            return h.Substring(7).Trim();
        }
    }
}
