// Stand-in for the maker's online Rennovel server: endpoint baja-lembaran (susunan pelat baja pada lembaran stok).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class BajaLembaranServer
    {
        // Rak (shelf) first-fit: pelat diurut menurut sisi pendeknya (terbesar dulu), sisi panjang sepanjang
        // lembaran bila muat (boleh diputar 90°). Kerf ditambahkan pada pelat dan lembaran; letak dilaporkan
        // dengan ukuran asli [x, y, w, h] dari sudut kiri bawah. Pelat yang tidak muat di lembaran terbesar
        // (kedua arah) masuk tidakMuat. Dipilih ukuran lembaran dengan sisa luas terkecil, lalu lembaran tersedikit.
        [Endpoint("baja-lembaran")]
        static object Rencana(Dictionary<string, object> a)
        {
            double[] p = BajaBatangServer.Angka(a, "p"), l = BajaBatangServer.Angka(a, "l");
            double kerf = BajaBatangServer.Satu(a, "kerf");
            if (p.Length != l.Length) throw new Tolak("Daftar p dan l harus sama panjang.");
            if (p.Any(x => x <= 0) || l.Any(x => x <= 0) || kerf < 0) throw new Tolak("Ukuran pelat dan kerf tidak sah.");
            object o;
            List<object> sl = a.TryGetValue("stok", out o) ? o as List<object> : null;
            if (sl == null) throw new Tolak("Isian \"stok\" harus daftar [panjang, lebar].");
            List<double[]> stok = sl.Select(x =>
            {
                List<object> s = x as List<object>;
                if (s == null || s.Count != 2 || s.Any(v => !(v is double)) || (double)s[0] <= 0 || (double)s[1] <= 0)
                    throw new Tolak("Tiap stok harus [panjang, lebar] positif.");
                double u = (double)s[0], v = (double)s[1];
                return new[] { Math.Max(u, v), Math.Min(u, v) };
            }).ToList();
            if (stok.Count == 0) throw new Tolak("Stok lembaran kosong.");

            Func<int, double[], bool> muat = (i, s) => (p[i] <= s[0] && l[i] <= s[1]) || (p[i] <= s[1] && l[i] <= s[0]);
            List<int> tidak = Enumerable.Range(0, p.Length).Where(i => !stok.Any(s => muat(i, s))).ToList();
            List<int> urut = Enumerable.Range(0, p.Length).Where(i => !tidak.Contains(i))
                .OrderByDescending(i => Math.Min(p[i], l[i])).ThenByDescending(i => Math.Max(p[i], l[i])).ThenBy(i => i).ToList();

            List<Lembar> pilih = null;
            double[] pilihStok = stok.OrderByDescending(s => s[0] * s[1]).First();
            double pilihSisa = 0;
            foreach (double[] s in stok.OrderBy(s => s[0] * s[1]))
            {
                if (urut.Any(i => !muat(i, s))) continue;
                List<Lembar> hasil = Susun(urut, p, l, s, kerf);
                double sisa = hasil.Count * s[0] * s[1] - urut.Sum(i => p[i] * l[i]);
                if (pilih == null || sisa < pilihSisa - 1e-6 || (Math.Abs(sisa - pilihSisa) <= 1e-6 && hasil.Count < pilih.Count))
                {
                    pilih = hasil; pilihStok = s; pilihSisa = sisa;
                }
            }
            if (pilih == null) pilih = new List<Lembar>();
            return new Dictionary<string, object>
            {
                { "stok", pilihStok[0] }, { "stokLebar", pilihStok[1] }, { "sisa", pilihSisa },
                { "tidakMuat", tidak.Select(i => (object)(double)i).ToList() },
                { "batang", pilih.Select(b => (object)new Dictionary<string, object>
                    {
                        { "panjang", pilihStok[0] }, { "lebar", pilihStok[1] },
                        { "terpakai", b.Isi.Sum(i => p[i] * l[i]) },
                        { "isi", b.Isi.Select(i => (object)(double)i).ToList() },
                        { "letak", b.Letak.Select(t => (object)t.Cast<object>().ToList()).ToList() }
                    }).ToList() }
            };
        }

        sealed class Rak { public double Y, H, X; }

        sealed class Lembar
        {
            public readonly List<Rak> Rak = new List<Rak>();
            public double Tinggi;
            public readonly List<int> Isi = new List<int>();
            public readonly List<double[]> Letak = new List<double[]>();
        }

        static List<Lembar> Susun(List<int> urut, double[] p, double[] l, double[] s, double kerf)
        {
            double L = s[0] + kerf, W = s[1] + kerf;
            var lembar = new List<Lembar>();
            foreach (int i in urut)
            {
                // arah: sisi panjang sepanjang lembaran bila muat, selain itu diputar
                double w = Math.Max(p[i], l[i]), h = Math.Min(p[i], l[i]);
                if (w > s[0] || h > s[1]) { double t = w; w = h; h = t; }
                double wk = w + kerf, hk = h + kerf;
                bool taruh = false;
                foreach (Lembar b in lembar)
                {
                    Rak r = b.Rak.FirstOrDefault(x => x.H >= hk - 1e-9 && x.X + wk <= L + 1e-9);
                    if (r == null && b.Tinggi + hk <= W + 1e-9)
                    {
                        r = new Rak { Y = b.Tinggi, H = hk };
                        b.Rak.Add(r);
                        b.Tinggi += hk;
                    }
                    if (r == null) continue;
                    b.Isi.Add(i);
                    b.Letak.Add(new[] { r.X, r.Y, w, h });
                    r.X += wk;
                    taruh = true;
                    break;
                }
                if (taruh) continue;
                Lembar baru = new Lembar();
                baru.Rak.Add(new Rak { Y = 0, H = hk, X = wk });
                baru.Tinggi = hk;
                baru.Isi.Add(i);
                baru.Letak.Add(new[] { 0.0, 0.0, w, h });
                lembar.Add(baru);
            }
            return lembar;
        }
    }
}
