// Stand-in for Autodesk Revit's API (RevitAPI.dll): inti polihedra untuk Solid (sel cembung, BSP, boolean, batas, triangulasi).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Sel cembung: poligon-poligon muka (berlawanan jarum jam dilihat dari luar). Solid dipecah
    /// menjadi sel cembung yang saling lepas; dengan itu irisan, selisih dan gabungan dihitung
    /// persis untuk segala polihedron tertutup (permukaan lengkung sudah berupa faset).
    /// </summary>
    [Serializable]
    internal sealed class Sel
    {
        internal const double EPS = 1e-8;
        internal List<List<XYZ>> Muka = new List<List<XYZ>>();

        internal static Sel Kotak(XYZ a, XYZ b)
        {
            Func<int, XYZ> s = k => new XYZ((k & 1) == 0 ? a.X : b.X, (k & 2) == 0 ? a.Y : b.Y, (k & 4) == 0 ? a.Z : b.Z);
            int[][] f = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            Sel r = new Sel();
            foreach (int[] m in f) r.Muka.Add(m.Select(s).ToList());
            return r;
        }

        internal IEnumerable<XYZ> Titik() { return Muka.SelectMany(m => m); }

        /// <summary>Volume lewat teorema divergensi (tetrahedron dari titik asal).</summary>
        internal double Volume() { return Geo.VolumeTertanda(Muka.SelectMany(Geo.Kipas)); }

        /// <summary>Bidang tiap muka: (normal satuan, d) dengan n.x = d.</summary>
        internal List<KeyValuePair<XYZ, double>> Bidang()
        {
            List<KeyValuePair<XYZ, double>> r = new List<KeyValuePair<XYZ, double>>();
            foreach (List<XYZ> m in Muka)
            {
                XYZ n = Geo.Newell(m).Normalize();
                r.Add(new KeyValuePair<XYZ, double>(n, n.DotProduct(Geo.Rata(m))));
            }
            return r;
        }

        /// <summary>Sisakan bagian n.x &lt;= d; null bila tak bervolume.</summary>
        internal Sel Potong(XYZ n, double d)
        {
            bool adaLuar = false, adaDalam = false;
            foreach (XYZ p in Titik())
            {
                double s = n.DotProduct(p) - d;
                if (s > EPS) adaLuar = true;
                if (s < -EPS) adaDalam = true;
            }
            if (!adaLuar) return this;
            if (!adaDalam) return null;
            Sel r = new Sel();
            List<XYZ> tutup = new List<XYZ>();
            foreach (List<XYZ> m in Muka)
            {
                List<XYZ> q = Geo.PotongPoligon(m, n, d, tutup);
                if (q.Count >= 3 && Geo.Newell(q).GetLength() > EPS * EPS) r.Muka.Add(q);
            }
            List<XYZ> cap = Geo.HullDatar(tutup, n);
            if (cap.Count >= 3) r.Muka.Add(cap);
            if (r.Muka.Count < 4 || r.Volume() < 1e-12) return null;
            return r;
        }

        /// <summary>Irisan dengan sel cembung lain (potong oleh semua bidang mukanya).</summary>
        internal Sel Iris(Sel b)
        {
            Sel r = this;
            foreach (var bd in b.Bidang())
            {
                r = r.Potong(bd.Key, bd.Value);
                if (r == null) return null;
            }
            return r;
        }

        /// <summary>Sel ini dikurangi sel cembung b: potongan-potongan cembung yang saling lepas.</summary>
        internal List<Sel> Kurangi(Sel b)
        {
            List<Sel> r = new List<Sel>();
            Sel sisa = this;
            foreach (var bd in b.Bidang())
            {
                Sel luar = sisa.Potong(-bd.Key, -bd.Value);
                if (luar != null) r.Add(luar);
                sisa = sisa.Potong(bd.Key, bd.Value);
                if (sisa == null) break;
            }
            return r;
        }

        internal Sel Ubah(Transform t)
        {
            Sel r = new Sel();
            bool balik = t.Determinant < 0;
            foreach (List<XYZ> m in Muka)
            {
                List<XYZ> q = m.Select(t.OfPoint).ToList();
                if (balik) q.Reverse();
                r.Muka.Add(q);
            }
            return r;
        }
    }

    /// <summary>Pembantu geometri polihedra.</summary>
    internal static class Geo
    {
        internal static XYZ Rata(IList<XYZ> p)
        {
            XYZ s = XYZ.Zero;
            foreach (XYZ q in p) s += q;
            return s / p.Count;
        }

        internal static XYZ Newell(IList<XYZ> p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Count; i++)
            {
                XYZ a = p[i], b = p[(i + 1) % p.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        internal static IEnumerable<XYZ[]> Kipas(List<XYZ> p)
        {
            for (int i = 1; i + 1 < p.Count; i++) yield return new[] { p[0], p[i], p[i + 1] };
        }

        internal static double VolumeTertanda(IEnumerable<XYZ[]> segitiga)
        {
            double v = 0;
            foreach (XYZ[] s in segitiga) v += s[0].DotProduct(s[1].CrossProduct(s[2]));
            return v / 6;
        }

        internal static double Luas(XYZ[] s) { return (s[1] - s[0]).CrossProduct(s[2] - s[0]).GetLength() / 2; }

        /// <summary>Titik berat kali volume (jumlah atas tetrahedron dari titik asal).</summary>
        internal static XYZ MomenVolume(IEnumerable<XYZ[]> segitiga)
        {
            XYZ m = XYZ.Zero;
            foreach (XYZ[] s in segitiga)
            {
                double v = s[0].DotProduct(s[1].CrossProduct(s[2])) / 6;
                m += (s[0] + s[1] + s[2]) * (v / 4);
            }
            return m;
        }

        /// <summary>Sutherland-Hodgman: bagian poligon dengan n.x &lt;= d; titik di bidang masuk ke 'dibidang'.</summary>
        internal static List<XYZ> PotongPoligon(List<XYZ> m, XYZ n, double d, List<XYZ> dibidang)
        {
            List<XYZ> q = new List<XYZ>();
            for (int i = 0; i < m.Count; i++)
            {
                XYZ a = m[i], b = m[(i + 1) % m.Count];
                double sa = n.DotProduct(a) - d, sb = n.DotProduct(b) - d;
                if (sa <= Sel.EPS) { q.Add(a); if (sa >= -Sel.EPS && dibidang != null) dibidang.Add(a); }
                if ((sa < -Sel.EPS && sb > Sel.EPS) || (sa > Sel.EPS && sb < -Sel.EPS))
                {
                    XYZ x = a + (b - a) * (sa / (sa - sb));
                    q.Add(x);
                    if (dibidang != null) dibidang.Add(x);
                }
            }
            return Bersih(q);
        }

        /// <summary>Buang titik berimpit beruntun.</summary>
        internal static List<XYZ> Bersih(List<XYZ> q)
        {
            List<XYZ> r = new List<XYZ>();
            foreach (XYZ p in q)
                if (r.Count == 0 || !r[r.Count - 1].IsAlmostEqualTo(p, Sel.EPS)) r.Add(p);
            while (r.Count > 1 && r[0].IsAlmostEqualTo(r[r.Count - 1], Sel.EPS)) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>Hull cembung titik-titik sebidang (rantai monoton), berlawanan jarum jam terhadap n.</summary>
        internal static List<XYZ> HullDatar(List<XYZ> titik, XYZ n)
        {
            if (titik.Count < 3) return new List<XYZ>();
            XYZ u = Plane.SumbuTegakLurus(n), v = n.CrossProduct(u);
            List<XYZ> p = titik.OrderBy(q => q.DotProduct(u)).ThenBy(q => q.DotProduct(v)).ToList();
            Func<XYZ, XYZ, XYZ, double> silang = (o, a, b) => (a - o).CrossProduct(b - o).DotProduct(n);
            List<XYZ> h = new List<XYZ>();
            for (int pass = 0; pass < 2; pass++)
            {
                int awal = h.Count;
                foreach (XYZ q in p)
                {
                    while (h.Count >= awal + 2 && silang(h[h.Count - 2], h[h.Count - 1], q) <= 1e-14) h.RemoveAt(h.Count - 1);
                    h.Add(q);
                }
                h.RemoveAt(h.Count - 1);
                p.Reverse();
            }
            return Bersih(h);
        }

        internal static bool SamaBidang(XYZ n1, double d1, XYZ n2, double d2)
        {
            return n1.IsAlmostEqualTo(n2, 1e-7) && Math.Abs(d1 - d2) < 1e-6;
        }

        // ===== BSP: solid tertutup -> sel cembung saling lepas =====

        /// <summary>
        /// Pohon BSP berdaun padat atas segitiga batas (normal keluar). Bidang pemisah diambil
        /// dari poligon; sisi depan tanpa poligon = luar, sisi belakang tanpa poligon = dalam.
        /// Sel daun dalam = kotak batas yang dipotong semua setengah-ruang di jalurnya.
        /// </summary>
        internal static List<Sel> Bsp(List<XYZ[]> segitiga)
        {
            List<Sel> hasil = new List<Sel>();
            if (segitiga.Count < 4) return hasil;
            BoundingBoxXYZ b = BoundingBoxXYZ.Dari(segitiga.SelectMany(s => s));
            XYZ k = new XYZ(1, 1, 1);
            List<List<XYZ>> poli = segitiga.Where(s => Luas(s) > 1e-14).Select(s => s.ToList()).ToList();
            BspTurun(poli, Sel.Kotak(b.Min - k, b.Max + k), hasil, 0);
            return hasil;
        }

        static void BspTurun(List<List<XYZ>> poli, Sel ruang, List<Sel> hasil, int dalam)
        {
            if (ruang == null) return;
            if (dalam > 2000) throw new InvalidOperationException("BSP terlalu dalam.");
            // pemisah: poligon yang bidangnya paling banyak dipakai poligon lain (muka datar besar dulu)
            List<XYZ> pm = poli[0];
            XYZ n = Newell(pm).Normalize();
            double d = n.DotProduct(Rata(pm));
            List<List<XYZ>> depan = new List<List<XYZ>>(), belakang = new List<List<XYZ>>();
            foreach (List<XYZ> p in poli)
            {
                bool plus = false, minus = false;
                foreach (XYZ q in p)
                {
                    double s = n.DotProduct(q) - d;
                    if (s > Sel.EPS) plus = true;
                    if (s < -Sel.EPS) minus = true;
                }
                if (!plus && !minus) continue;
                if (!minus) { depan.Add(p); continue; }
                if (!plus) { belakang.Add(p); continue; }
                List<XYZ> b = PotongPoligon(p, n, d, null), f = PotongPoligon(p, -n, -d, null);
                if (b.Count >= 3) belakang.Add(b);
                if (f.Count >= 3) depan.Add(f);
            }
            if (depan.Count > 0) BspTurun(depan, ruang.Potong(-n, -d), hasil, dalam + 1);
            Sel bel = ruang.Potong(n, d);
            if (belakang.Count > 0) BspTurun(belakang, bel, hasil, dalam + 1);
            else if (bel != null) hasil.Add(bel);
        }

        // ===== batas dari sel: muka-muka datar =====

        /// <summary>
        /// Poligon batas gabungan sel yang saling lepas: tiap muka sel dikurangi muka sel lain
        /// yang sebidang dan berlawanan arah (muka dalam hilang), lalu dikelompokkan per bidang.
        /// </summary>
        internal static List<KeyValuePair<XYZ, List<List<XYZ>>>> Batas(List<Sel> sel)
        {
            var muka = new List<Tuple<List<XYZ>, XYZ, double, int>>();
            for (int i = 0; i < sel.Count; i++)
                foreach (List<XYZ> m in sel[i].Muka)
                {
                    XYZ n = Newell(m).Normalize();
                    muka.Add(Tuple.Create(m, n, n.DotProduct(Rata(m)), i));
                }
            var kelompok = new List<Tuple<XYZ, double, List<List<XYZ>>>>();
            foreach (var a in muka)
            {
                List<List<XYZ>> potong = new List<List<XYZ>> { a.Item1 };
                foreach (var b in muka)
                {
                    if (b.Item4 == a.Item4 || !SamaBidang(a.Item2, a.Item3, -b.Item2, -b.Item3)) continue;
                    List<List<XYZ>> baru = new List<List<XYZ>>();
                    foreach (List<XYZ> p in potong) baru.AddRange(KurangiPoligon(p, b.Item1, b.Item2));
                    potong = baru;
                    if (potong.Count == 0) break;
                }
                if (potong.Count == 0) continue;
                var g = kelompok.FirstOrDefault(k => SamaBidang(k.Item1, k.Item2, a.Item2, a.Item3));
                if (g == null) { g = Tuple.Create(a.Item2, a.Item3, new List<List<XYZ>>()); kelompok.Add(g); }
                g.Item3.AddRange(potong);
            }
            var hasil = new List<KeyValuePair<XYZ, List<List<XYZ>>>>();
            foreach (var g in kelompok)
                foreach (List<List<XYZ>> wajah in Gabung(g.Item3, g.Item1))
                    hasil.Add(new KeyValuePair<XYZ, List<List<XYZ>>>(g.Item1, wajah));
            return hasil;
        }

        /// <summary>Poligon cembung p dikurangi poligon cembung q sebidang (q berorientasi nq).</summary>
        static List<List<XYZ>> KurangiPoligon(List<XYZ> p, List<XYZ> q, XYZ nq)
        {
            List<List<XYZ>> r = new List<List<XYZ>>();
            List<XYZ> sisa = p;
            for (int i = 0; i < q.Count; i++)
            {
                XYZ a = q[i], b = q[(i + 1) % q.Count];
                // bagian dalam q ada di kiri tepi a->b terhadap nq
                XYZ m = nq.CrossProduct(b - a).Normalize();
                double dm = m.DotProduct(a);
                List<XYZ> luar = PotongPoligon(sisa, m, dm, null);
                if (luar.Count >= 3 && Newell(luar).GetLength() > 1e-12) r.Add(luar);
                sisa = PotongPoligon(sisa, -m, -dm, null);
                if (sisa.Count < 3 || Newell(sisa).GetLength() <= 1e-12) return r;
            }
            return r;
        }

        /// <summary>
        /// Gabung poligon-poligon sebidang: tepi dipecah di titik-T, tepi berlawanan saling hapus,
        /// sisanya dirangkai jadi loop. Hasil: tiap muka = loop luar (pertama) + lubang-lubangnya.
        /// </summary>
        internal static List<List<List<XYZ>>> Gabung(List<List<XYZ>> poli, XYZ n)
        {
            List<XYZ> semua = poli.SelectMany(p => p).ToList();
            var tepi = new List<KeyValuePair<XYZ, XYZ>>();
            foreach (List<XYZ> p in poli)
                for (int i = 0; i < p.Count; i++)
                {
                    XYZ a = p[i], b = p[(i + 1) % p.Count];
                    XYZ ab = b - a;
                    double l2 = ab.DotProduct(ab);
                    // titik lain yang terletak di dalam tepi memecahnya
                    List<KeyValuePair<double, XYZ>> sela = new List<KeyValuePair<double, XYZ>>();
                    foreach (XYZ q in semua)
                    {
                        double t = (q - a).DotProduct(ab) / l2;
                        if (t <= 1e-9 || t >= 1 - 1e-9) continue;
                        if ((a + ab * t).DistanceTo(q) < 1e-7 && !sela.Any(s => s.Value.IsAlmostEqualTo(q, 1e-7)))
                            sela.Add(new KeyValuePair<double, XYZ>(t, q));
                    }
                    XYZ awal = a;
                    foreach (var s in sela.OrderBy(s => s.Key)) { tepi.Add(new KeyValuePair<XYZ, XYZ>(awal, s.Value)); awal = s.Value; }
                    tepi.Add(new KeyValuePair<XYZ, XYZ>(awal, b));
                }
            // hapus pasangan berlawanan
            List<KeyValuePair<XYZ, XYZ>> sisa = new List<KeyValuePair<XYZ, XYZ>>();
            bool[] hapus = new bool[tepi.Count];
            for (int i = 0; i < tepi.Count; i++)
            {
                if (hapus[i]) continue;
                for (int j = i + 1; j < tepi.Count; j++)
                    if (!hapus[j] && tepi[i].Key.IsAlmostEqualTo(tepi[j].Value, 1e-7) && tepi[i].Value.IsAlmostEqualTo(tepi[j].Key, 1e-7))
                    { hapus[i] = hapus[j] = true; break; }
                if (!hapus[i]) sisa.Add(tepi[i]);
            }
            // rangkai loop
            List<List<XYZ>> loop = new List<List<XYZ>>();
            bool[] pakai = new bool[sisa.Count];
            for (int i = 0; i < sisa.Count; i++)
            {
                if (pakai[i]) continue;
                List<XYZ> l = new List<XYZ>();
                int k = i;
                while (k >= 0 && !pakai[k])
                {
                    pakai[k] = true;
                    l.Add(sisa[k].Key);
                    XYZ ujung = sisa[k].Value;
                    k = -1;
                    for (int j = 0; j < sisa.Count; j++)
                        if (!pakai[j] && sisa[j].Key.IsAlmostEqualTo(ujung, 1e-7)) { k = j; break; }
                }
                l = Lurus(l);
                if (l.Count >= 3) loop.Add(l);
            }
            // loop luar (luas positif terhadap n) dan lubang
            XYZ u = Plane.SumbuTegakLurus(n), v = n.CrossProduct(u);
            var luar = loop.Where(l => Newell(l).DotProduct(n) > 0).OrderBy(l => Newell(l).GetLength()).ToList();
            var lubang = loop.Where(l => Newell(l).DotProduct(n) <= 0).ToList();
            var hasil = luar.Select(l => new List<List<XYZ>> { l }).ToList();
            foreach (List<XYZ> h in lubang)
            {
                UV t = new UV(h[0].DotProduct(u), h[0].DotProduct(v));
                var wadah = hasil.FirstOrDefault(w => DiDalam(w[0].Select(q => new UV(q.DotProduct(u), q.DotProduct(v))).ToList(), t));
                if (wadah != null) wadah.Add(h);
            }
            return hasil;
        }

        /// <summary>Buang titik segaris.</summary>
        internal static List<XYZ> Lurus(List<XYZ> l)
        {
            bool ubah = true;
            while (ubah && l.Count >= 3)
            {
                ubah = false;
                for (int i = 0; i < l.Count; i++)
                {
                    XYZ a = l[(i - 1 + l.Count) % l.Count], b = l[i], c = l[(i + 1) % l.Count];
                    XYZ ab = b - a, bc = c - b;
                    if (ab.CrossProduct(bc).GetLength() <= 1e-9 * Math.Max(1e-9, ab.GetLength() * bc.GetLength()) && ab.DotProduct(bc) > 0)
                    { l.RemoveAt(i); ubah = true; break; }
                }
            }
            return l;
        }

        internal static bool DiDalam(List<UV> p, UV t)
        {
            bool dalam = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                if ((p[i].V > t.V) != (p[j].V > t.V) && t.U < (p[j].U - p[i].U) * (t.V - p[i].V) / (p[j].V - p[i].V) + p[i].U)
                    dalam = !dalam;
            return dalam;
        }

        // ===== triangulasi poligon berlubang (ear clipping dengan jembatan) =====

        /// <summary>Segitiga (indeks ke daftar gabungan titik loop) untuk loop luar + lubang di bidang normal n.</summary>
        internal static List<XYZ[]> Segitiga(List<List<XYZ>> loop, XYZ n)
        {
            XYZ u = Plane.SumbuTegakLurus(n), v = n.CrossProduct(u);
            Func<XYZ, UV> ke2 = q => new UV(q.DotProduct(u), q.DotProduct(v));
            List<List<XYZ>> l = loop.Where(x => x.Count >= 3).Select(x => Bersih(x.ToList())).Where(x => x.Count >= 3).ToList();
            if (l.Count == 0) return new List<XYZ[]>();
            // luar berlawanan jarum jam, lubang searah
            if (Newell(l[0]).DotProduct(n) < 0) l[0].Reverse();
            for (int i = 1; i < l.Count; i++) if (Newell(l[i]).DotProduct(n) > 0) l[i].Reverse();
            List<XYZ> poli = l[0];
            foreach (List<XYZ> h in l.Skip(1).OrderByDescending(h => h.Max(q => ke2(q).U)))
                poli = Jembatan(poli, h, ke2);
            return Telinga(poli, ke2);
        }

        static List<XYZ> Jembatan(List<XYZ> poli, List<XYZ> lubang, Func<XYZ, UV> ke2)
        {
            int mi = 0;
            for (int i = 1; i < lubang.Count; i++) if (ke2(lubang[i]).U > ke2(lubang[mi]).U) mi = i;
            UV m = ke2(lubang[mi]);
            int terbaik = -1;
            double jarak = double.MaxValue;
            for (int i = 0; i < poli.Count; i++)
            {
                UV p = ke2(poli[i]);
                double dd = p.DistanceTo(m);
                if (dd >= jarak) continue;
                bool bebas = true;
                for (int j = 0; j < poli.Count && bebas; j++)
                {
                    int j2 = (j + 1) % poli.Count;
                    if (j == i || j2 == i) continue;
                    if (RuasSilang(m, p, ke2(poli[j]), ke2(poli[j2]))) bebas = false;
                }
                for (int j = 0; j < lubang.Count && bebas; j++)
                {
                    int j2 = (j + 1) % lubang.Count;
                    if (j == mi || j2 == mi) continue;
                    if (RuasSilang(m, p, ke2(lubang[j]), ke2(lubang[j2]))) bebas = false;
                }
                if (bebas) { jarak = dd; terbaik = i; }
            }
            if (terbaik < 0) terbaik = 0;
            List<XYZ> r = new List<XYZ>();
            for (int i = 0; i <= terbaik; i++) r.Add(poli[i]);
            for (int k = 0; k <= lubang.Count; k++) r.Add(lubang[(mi + k) % lubang.Count]);
            for (int i = terbaik; i < poli.Count; i++) r.Add(poli[i]);
            return r;
        }

        static bool RuasSilang(UV a, UV b, UV c, UV d)
        {
            Func<UV, UV, UV, double> o = (p, q, r) => (q - p).CrossProduct(r - p);
            double d1 = o(a, b, c), d2 = o(a, b, d), d3 = o(c, d, a), d4 = o(c, d, b);
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }

        static List<XYZ[]> Telinga(List<XYZ> poli, Func<XYZ, UV> ke2)
        {
            List<XYZ[]> r = new List<XYZ[]>();
            List<int> idx = Enumerable.Range(0, poli.Count).ToList();
            List<UV> p = poli.Select(ke2).ToList();
            int jaga = 0;
            while (idx.Count > 3 && jaga++ < 100000)
            {
                int n = idx.Count, pilih = -1;
                for (int i = 0; i < n && pilih < 0; i++)
                {
                    int a = idx[(i - 1 + n) % n], b = idx[i], c = idx[(i + 1) % n];
                    if ((p[b] - p[a]).CrossProduct(p[c] - p[b]) <= 1e-14) continue;
                    bool kosong = true;
                    for (int k = 0; k < n && kosong; k++)
                    {
                        int q = idx[k];
                        if (q == a || q == b || q == c) continue;
                        if (p[q].IsAlmostEqualTo(p[a], 1e-9) || p[q].IsAlmostEqualTo(p[b], 1e-9) || p[q].IsAlmostEqualTo(p[c], 1e-9)) continue;
                        if (DalamSegitiga(p[q], p[a], p[b], p[c])) kosong = false;
                    }
                    if (kosong) pilih = i;
                }
                if (pilih < 0)
                {
                    // tak ada telinga bersih (presisi): ambil sudut cembung pertama, atau buang titik segaris
                    for (int i = 0; i < n && pilih < 0; i++)
                        if ((p[idx[i]] - p[idx[(i - 1 + n) % n]]).CrossProduct(p[idx[(i + 1) % n]] - p[idx[i]]) > 0) pilih = i;
                    if (pilih < 0) { idx.RemoveAt(0); continue; }
                }
                int ia = idx[(pilih - 1 + n) % n], ib = idx[pilih], ic = idx[(pilih + 1) % n];
                r.Add(new[] { poli[ia], poli[ib], poli[ic] });
                idx.RemoveAt(pilih);
            }
            if (idx.Count == 3 && (p[idx[1]] - p[idx[0]]).CrossProduct(p[idx[2]] - p[idx[1]]) > 1e-14)
                r.Add(new[] { poli[idx[0]], poli[idx[1]], poli[idx[2]] });
            return r;
        }

        static bool DalamSegitiga(UV t, UV a, UV b, UV c)
        {
            double d1 = (b - a).CrossProduct(t - a), d2 = (c - b).CrossProduct(t - b), d3 = (a - c).CrossProduct(t - c);
            return d1 >= -1e-12 && d2 >= -1e-12 && d3 >= -1e-12;
        }
    }
}
