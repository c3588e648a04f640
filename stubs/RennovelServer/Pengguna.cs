// Stand-in for the maker's online Rennovel server: its accounts (sign-in, tokens, subscription); not the real server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RennovelServer
{
    // Akun-akun server, di memori. Pendaftaran ada di situs pembuat; di pengganti ini e-mail yang
    // belum dikenal terdaftar pada saat masuk pertama dengan sandinya, dan sesudahnya hanya sandi itu
    // yang diterima. Tidak ada akun yang berlangganan: satu-satunya jalan menandai langganan adalah
    // Langganan(), yang dipanggil uji di dalam prosesnya sendiri. Server tidak memanggilnya.
    internal static class Pengguna
    {
        sealed class Data
        {
            public byte[] Garam;
            public byte[] Sandi;      // SHA-256 dari garam + sandi; null sebelum masuk pertama
            public DateTime? Sampai;  // langganan aktif sampai tanggal ini (termasuk)
        }

        static readonly object _kunci = new object();
        static readonly Dictionary<string, Data> _akun = new Dictionary<string, Data>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> _token = new Dictionary<string, string>(StringComparer.Ordinal);

        // Token sesi baru, atau null bila sandinya salah.
        public static string Masuk(string email, string sandi)
        {
            lock (_kunci)
            {
                Data d = Ambil(email);
                if (d.Sandi == null) d.Sandi = Hash(d.Garam, sandi);
                else if (!d.Sandi.SequenceEqual(Hash(d.Garam, sandi))) return null;
                byte[] b = new byte[24];
                using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
                string t = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
                _token[t] = email;
                return t;
            }
        }

        // E-mail pemilik token, atau null bila token tak dikenal atau sudah keluar.
        public static string Dari(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            lock (_kunci) { string e; return _token.TryGetValue(token, out e) ? e : null; }
        }

        public static void Keluar(string token)
        {
            if (token == null) return;
            lock (_kunci) _token.Remove(token);
        }

        // Langganan aktif hari ini? sampai = tanggal akhirnya (null bila tak pernah berlangganan).
        public static bool Aktif(string email, out DateTime? sampai)
        {
            lock (_kunci)
            {
                Data d;
                sampai = _akun.TryGetValue(email, out d) ? d.Sampai : null;
                return sampai != null && DateTime.Today <= sampai.Value.Date;
            }
        }

        // Hanya untuk uji, dipanggil langsung di proses yang sama: akun ini berlangganan sampai
        // tanggal itu (tanggal lampau = langganan sudah berakhir).
        internal static void Langganan(string email, DateTime sampai)
        {
            lock (_kunci) Ambil(email).Sampai = sampai.Date;
        }

        static Data Ambil(string email)
        {
            Data d;
            if (!_akun.TryGetValue(email, out d))
            {
                d = new Data { Garam = Guid.NewGuid().ToByteArray() };
                _akun[email] = d;
            }
            return d;
        }

        static byte[] Hash(byte[] garam, string sandi)
        {
            byte[] s = Encoding.UTF8.GetBytes(sandi);
            byte[] g = new byte[garam.Length + s.Length];
            Buffer.BlockCopy(garam, 0, g, 0, garam.Length);
            Buffer.BlockCopy(s, 0, g, garam.Length, s.Length);
            using (var h = SHA256.Create()) return h.ComputeHash(g);
        }
    }
}
