// Stand-in for the maker's online Rennovel server: the table of compute endpoints; not the real server.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RennovelServer
{
    // Satu endpoint = satu metode statis bertanda [Endpoint("nama")], di berkasnya sendiri:
    //
    //     [Endpoint("sheet-urut")]
    //     static object SheetUrut(Dictionary<string, object> a) { ... }
    //
    // a = badan permintaan (objek JSON lewat Json.Parse: angka double, daftar List<object>, objek
    // Dictionary<string, object>). Yang dikembalikan dikirim lewat Json.Write (null pun boleh).
    // Permintaan yang tidak bisa dikerjakan: throw new Tolak("pesan untuk pengguna") -> HTTP 400.
    // Pengecualian lain -> HTTP 500.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class EndpointAttribute : Attribute
    {
        public readonly string Nama;
        public EndpointAttribute(string nama) { Nama = nama; }
    }

    // Penolakan dengan pesan untuk pengguna (bahasa Indonesia) dan kode HTTP-nya.
    internal sealed class Tolak : Exception
    {
        public readonly int Kode;
        public Tolak(string pesan, int kode = 400) : base(pesan) { Kode = kode; }
    }

    internal static class Hitung
    {
        static Dictionary<string, Func<Dictionary<string, object>, object>> _tabel;
        static readonly object _kunci = new object();

        // Tabel dikumpulkan sekali dari semua metode bertanda di rakitan ini.
        public static Dictionary<string, Func<Dictionary<string, object>, object>> Tabel
        {
            get
            {
                lock (_kunci)
                {
                    if (_tabel == null) _tabel = Kumpulkan();
                    return _tabel;
                }
            }
        }

        public static Func<Dictionary<string, object>, object> Cari(string nama)
        {
            Func<Dictionary<string, object>, object> f;
            return Tabel.TryGetValue(nama, out f) ? f : null;
        }

        static Dictionary<string, Func<Dictionary<string, object>, object>> Kumpulkan()
        {
            var t = new Dictionary<string, Func<Dictionary<string, object>, object>>(StringComparer.Ordinal);
            foreach (Type jenis in typeof(Hitung).Assembly.GetTypes())
                foreach (MethodInfo m in jenis.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var e = m.GetCustomAttribute<EndpointAttribute>();
                    if (e == null) continue;
                    if (t.ContainsKey(e.Nama))
                        throw new InvalidOperationException("Endpoint \"" + e.Nama + "\" terdaftar dua kali (" + jenis.FullName + "." + m.Name + ").");
                    // Tanda tangan yang salah gagal di sini, saat server mulai, bukan saat dipanggil.
                    t[e.Nama] = (Func<Dictionary<string, object>, object>)Delegate.CreateDelegate(
                        typeof(Func<Dictionary<string, object>, object>), m);
                }
            return t;
        }
    }
}
