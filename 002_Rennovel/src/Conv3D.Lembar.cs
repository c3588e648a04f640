/*
 * Turns a flat triangle array into parametric shapes using only arithmetic on the numbers. Tipis
 * handles sheets. A flat sheet becomes closed outlines in its own plane. Otherwise each candidate
 * thickness direction goes to CobaArah, which accepts either a prism with matching top and bottom
 * areas or side faces chained into open or closed lines. Selubung handles swept bodies: UjungDari
 * turns planar regions into end caps, then Telusuri walks slice by slice from one cap centre
 * toward another, calling Irisan for each section's centre and area. Failures return null and
 * report the reason from the attempt that got furthest.
 */
namespace Rennovel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Dari kumpulan segitiga terpisah satu lembaran (vertex+indeks) ke geometri
    /// parametrik. Ini logika murni atas angka: tidak menyentuh API Revit.
    /// </summary>
    internal static partial class Conv3D
    {
        /// <summary>
        /// Returns a Lembar, or null with sebab explaining why. sebab starts as SEBAB_KOSONG and
        /// becomes "" only on success. pendek is handed unchanged to Lurus and LurusTerbuka as
        /// their short-segment length.
        /// </summary>
        public static Lembar Tipis(double[] tri, double pendek, out string sebab)
        {
            sebab = SEBAB_KOSONG;
            List<double[]> P;
            int[] idx;
            if (!Satukan(tri, out P, out idx))
                return null;
            double diag = Diag(tri);
            if (!(diag > 0))
                return null;
            // All planarity and two-plane tests scale with the model size: a diagonal of 10 gives
            // a tolerance of 0.0001.
            double tol = diag * 1e-5;

            // segitiga kembar dan segitiga runtuh dibuang
            var sudah = new HashSet<string>();
            var T = new List<int[]>();
            var luasT = new List<double>();
            double luas = 0, terbesar = 0;
            int iBesar = -1;
            for (int j = 0; j + 2 < idx.Length; j += 3)
            {
                // t keeps the original vertex order for the area and later edge walks. The sorted
                // copy s only builds the duplicate key, so the same three vertices in any order
                // count once.
                int[] t = { idx[j], idx[j + 1], idx[j + 2] };
                int[] s = (int[])t.Clone();
                Array.Sort(s);
                // Sorting puts equal indices side by side, so these two comparisons catch any
                // repeated vertex.
                if (s[0] == s[1] || s[1] == s[2]) continue;
                if (!sudah.Add(s[0] + "," + s[1] + "," + s[2])) continue;
                // The area is half the length of Silang of two edge vectors. The negated test
                // below also drops zero and NaN areas.
                double ls = Panjang(Silang(Kurang(P[t[1]], P[t[0]]),
                                           Kurang(P[t[2]], P[t[0]]))) / 2.0;
                if (!(ls > 0)) continue;
                T.Add(t);
                luasT.Add(ls);
                luas += ls;
                // Strict comparison keeps the earliest triangle on ties. iBesar indexes T, not
                // idx.
                if (ls > terbesar) { terbesar = ls; iBesar = T.Count - 1; }
            }
            if (T.Count == 0)
                return null;

            var titik = new HashSet<int>();
            foreach (int[] t in T)
            {
                titik.Add(t[0]); titik.Add(t[1]); titik.Add(t[2]);
            }

            int[] tb = T[iBesar];
            // The largest kept triangle's normal is the reference n for the flatness test and for
            // building the crosswise candidate direction later.
            double[] n = Normal(P[tb[0]], P[tb[1]], P[tb[2]]);
            if (n == null)
                return null;
            Lembar hasil = new Lembar();
            hasil.Luas = luas;
            double tinggi = Dot(n, P[tb[0]]);
            bool datar = true;
            // The sheet counts as flat only if every used vertex is within tol of the plane
            // through tb[0]. The first outlier stops the scan.
            foreach (int i in titik)
            {
                if (Math.Abs(Dot(n, P[i]) - tinggi) > tol) { datar = false; break; }
            }

            // lembaran datar: tepinya langsung jadi gelang tertutup
            if (datar)
            {
                double[] u, v;
                Basis(n, out u, out v);
                double[] asal = P[tb[0]];
                // Every edge of every triangle, interior ones included, is projected into (u,v)
                // relative to asal as one segment [x0, y0, x1, y1]. Gelang then forms loops from
                // all of them with a tolerance a tenth of tol.
                var ruas = new List<double[]>();
                foreach (int[] t in T)
                    for (int k = 0; k < 3; k++)
                    {
                        double[] a = Kurang(P[t[k]], asal);
                        double[] b = Kurang(P[t[(k + 1) % 3]], asal);
                        ruas.Add(new double[]{ Dot(a,u), Dot(a,v), Dot(b,u), Dot(b,v) });
                    }
                foreach (double[][] g in Gelang(ruas.ToArray(), diag * 1e-6))
                {
                    double[][] garis = Lurus(g, pendek);
                    // Outlines that keep fewer than three points after Lurus cannot form a closed
                    // region and are dropped.
                    if (garis.Length >= 3)
                    {
                        hasil.Garis.Add(garis);
                        hasil.Tertutup.Add(true);
                    }
                }
                if (hasil.Garis.Count == 0) { sebab = SEBAB_TEPI; return null; }
                hasil.Asal = asal;
                hasil.U = u;
                hasil.V = v;
                hasil.Arah = n;
                // Tinggi 0 marks a flat sheet. Arah is then the plane normal, not a thickness
                // direction.
                hasil.Tinggi = 0;
                sebab = "";
                return hasil;
            }

            // calon arah tebal: normal segitiga dari yang terluas, ditambah
            // satu arah melintang terhadap normal segitiga terbesar
            var urut = new List<int>();
            // Triangle indices are sorted by area, largest first, with ties broken by index so the
            // candidate order is always the same.
            for (int k = 0; k < T.Count; k++) urut.Add(k);
            urut.Sort((x, y) => { int z = luasT[y].CompareTo(luasT[x]);
                                  return z != 0 ? z : x.CompareTo(y); });
            var arah = new List<double[]>();
            double[] lintang = null;
            foreach (int k in urut)
            {
                // Triangles smaller than 1e-4 of the largest are ignored; with a largest area of
                // 2.0 the cut-off is 0.0002. Because the list is sorted, the first one below ends
                // the scan.
                if (luasT[k] < terbesar * 1e-4) break;
                double[] nk = Normal(P[T[k][0]], P[T[k][1]], P[T[k][2]]);
                if (nk == null) continue;
                if (lintang == null)
                {
                    // lintang is the first unit cross product of n with a normal that differs
                    // enough from it, a length above 0.01. It is only added after all face
                    // normals.
                    double[] s = Silang(n, nk);
                    if (Panjang(s) > 0.01) lintang = Satuan(s);
                }
                // Sejajar uses the absolute dot product, so a normal and its reverse count as one
                // candidate.
                if (!Sejajar(arah, nk)) arah.Add(nk);
            }
            if (lintang != null && !Sejajar(arah, lintang)) arah.Add(lintang);

            // alasan yang dilaporkan berasal dari arah yang lolos paling jauh
            int tahapTerbaik = -1;
            sebab = SEBAB_BENTUK;
            foreach (double[] d in arah)
            {
                string alasan;
                int tahap;
                Lembar l = CobaArah(P, T, luasT, titik, d, tol, pendek, luas,
                                    out alasan, out tahap);
                if (l != null) { sebab = ""; return l; }
                // tahap ranks how far a failed direction got. The reason from the highest stage is
                // reported, and on equal stages the earlier direction wins.
                if (tahap > tahapTerbaik) { tahapTerbaik = tahap; sebab = alasan; }
            }
            return null;
        }

        /// <summary>
        /// Tries one thickness direction d. tahap records how far it got: 0 for the two-plane test,
        /// 1 for a slanted side face, 2 for the prism base and side checks, 3 for a branching
        /// outline.
        /// </summary>
        static Lembar CobaArah(List<double[]> P, List<int[]> T, List<double> luasT,
                               HashSet<int> titik, double[] d, double tol,
                               double pendek, double luas,
                               out string sebab, out int tahap)
        {
            sebab = SEBAB_BENTUK;
            tahap = 0;
            double bawah = double.MaxValue, atas = double.MinValue;
            foreach (int i in titik)
            {
                double h = Dot(d, P[i]);
                if (h < bawah) bawah = h;
                if (h > atas) atas = h;
            }
            // A span along d no larger than tol means the mesh has no thickness in this direction.
            if (atas - bawah <= tol)
                return null;
            // semua titik harus duduk di salah satu dari dua bidang sejajar
            foreach (int i in titik)
            {
                double h = Dot(d, P[i]);
                // Every vertex must lie within tol of either the lowest or the highest plane along
                // d. A single vertex in between rejects d at stage 0.
                if (Math.Abs(h - bawah) > tol && Math.Abs(h - atas) > tol)
                    return null;
            }

            double[] u, v;
            Basis(d, out u, out v);
            double[] p0 = P[T[0][0]];
            // asal is p0 moved along d onto the bottom plane. With d = (0,0,1), p0 at z = 5 and
            // bawah = 2, geser is 3 and asal sits at z = 2.
            double geser = Dot(d, p0) - bawah;
            double[] asal = { p0[0] - d[0] * geser, p0[1] - d[1] * geser,
                              p0[2] - d[2] * geser };

            // id and Q2 hold the shared 2D points. tetangga and ruasSisi hold the lines traced by
            // side faces, tepiAlas holds bottom edges as segments, and hitungRuas counts how many
            // bottom triangles use each edge.
            var id = new Dictionary<string, int>();
            var Q2 = new List<double[]>();
            var tetangga = new Dictionary<int, List<int>>();
            var ruasSisi = new HashSet<string>();
            var tepiAlas = new List<double[]>();
            var hitungRuas = new Dictionary<string, int>();
            double luasBawah = 0, luasAtas = 0;
            for (int t = 0; t < T.Count; t++)
            {
                int[] tr = T[t];
                int[] w = new int[3];
                bool diBawah = true, diAtas = true;
                for (int k = 0; k < 3; k++)
                {
                    // Projection ignores d, so a top vertex and the bottom vertex under it receive
                    // the same number. Side faces therefore collapse onto lines.
                    w[k] = Titik2(P[tr[k]], asal, u, v, tol, id, Q2);
                    double h = Dot(d, P[tr[k]]);
                    if (Math.Abs(h - bawah) > tol) diBawah = false;
                    if (Math.Abs(h - atas) > tol) diAtas = false;
                }
                if (diAtas)
                {
                    luasAtas += luasT[t];
                }
                else if (diBawah)
                {
                    luasBawah += luasT[t];
                    for (int k = 0; k < 3; k++)
                    {
                        int i0 = w[k], i1 = w[(k + 1) % 3];
                        if (i0 == i1) continue;
                        string kunci = KunciRuas(i0, i1);
                        int c;
                        // An edge counted once is on the boundary of the bottom face; an edge
                        // counted twice is shared by two bottom triangles.
                        hitungRuas[kunci] = hitungRuas.TryGetValue(kunci, out c) ? c + 1 : 1;
                        tepiAlas.Add(new double[]{ Q2[i0][0], Q2[i0][1],
                                                   Q2[i1][0], Q2[i1][1] });
                    }
                }
                else
                {
                    // muka sisi: dilihat searah tebal harus tinggal sebuah garis
                    var beda = new List<int>();
                    foreach (int i in w)
                        if (!beda.Contains(i)) beda.Add(i);
                    if (beda.Count == 1) continue;
                    if (beda.Count == 3)
                    {
                        double[] p1 = Q2[beda[0]], p2 = Q2[beda[1]], p3 = Q2[beda[2]];
                        // luas2 is twice the projected area, so luas2 divided by the longest side
                        // is the height off that side. For (0,0), (4,0), (2,0.1) that is 0.4/4 =
                        // 0.1. A height above tol means the side wall is not parallel to d, which
                        // fails at stage 1.
                        double luas2 = Math.Abs((p2[0] - p1[0]) * (p3[1] - p1[1])
                                              - (p2[1] - p1[1]) * (p3[0] - p1[0]));
                        double d12 = Jarak(p1, p2), d13 = Jarak(p1, p3), d23 = Jarak(p2, p3);
                        double sisi = Math.Max(d12, Math.Max(d23, d13));
                        if (luas2 > tol * sisi)
                        {
                            sebab = SEBAB_MIRING;
                            tahap = 1;
                            return null;
                        }
                        // urutkan ketiganya dari salah satu ujung garis itu
                        double[] ujung = d12 >= d13 ? (d12 >= d23 ? p1 : p2)
                                                    : (d13 >= d23 ? p1 : p3);
                        // ujung is an end of the longest side. Sorting by distance from it orders
                        // the three nearly collinear points along the line, giving two consecutive
                        // segments.
                        beda.Sort((x, y) => Jarak(ujung, Q2[x]).CompareTo(Jarak(ujung, Q2[y])));
                        Ruas(beda[0], beda[1], ruasSisi, tetangga);
                        Ruas(beda[1], beda[2], ruasSisi, tetangga);
                    }
                    else
                    {
                        // Two distinct points: the face projects to a single segment.
                        Ruas(beda[0], beda[1], ruasSisi, tetangga);
                    }
                }
            }

            Lembar hasil = new Lembar();
            hasil.Luas = luas;
            hasil.Asal = asal;
            hasil.U = u;
            hasil.V = v;
            hasil.Arah = d;
            hasil.Tinggi = atas - bawah;

            // prisma padat: kedua alas sama luas dan sisinya menutup tepi alas
            if (luasBawah > 0 || luasAtas > 0)
            {
                // Any triangle lying wholly in the top or bottom plane makes this a solid prism.
                // Its two base areas must agree under Sepadan with RUNTUH_LUAS.
                tahap = 2;
                if (!Sepadan(luasBawah, luasAtas, RUNTUH_LUAS))
                {
                    sebab = SEBAB_ALAS;
                    return null;
                }
                // keliling is the bottom boundary length, and tertutup is the part of it that side
                // faces also trace. At least 90% must be covered: 9 of 10 passes, 8.5 of 10 fails.
                double keliling = 0, tertutup = 0;
                foreach (var kv in hitungRuas)
                {
                    if (kv.Value != 1) continue;
                    // The keys are read back from the "a|b" form that KunciRuas writes.
                    string[] ij = kv.Key.Split('|');
                    int i0 = int.Parse(ij[0], CultureInfo.InvariantCulture);
                    int i1 = int.Parse(ij[1], CultureInfo.InvariantCulture);
                    double panjang = Jarak(Q2[i0], Q2[i1]);
                    keliling += panjang;
                    if (ruasSisi.Contains(kv.Key)) tertutup += panjang;
                }
                if (!(keliling > 0) || tertutup < keliling * 0.9)
                {
                    sebab = SEBAB_SISI;
                    return null;
                }
                // The outline is built from all bottom edges, using tol as the joining tolerance
                // rather than the finer one of the flat case.
                foreach (double[][] g in Gelang(tepiAlas.ToArray(), tol))
                {
                    double[][] garis = Lurus(g, pendek);
                    if (garis.Length >= 3)
                    {
                        hasil.Garis.Add(garis);
                        hasil.Tertutup.Add(true);
                    }
                }
                if (hasil.Garis.Count == 0) { sebab = SEBAB_TEPI; return null; }
                hasil.Padat = true;
                hasil.LuasAlas = luasBawah;
                sebab = "";
                return hasil;
            }

            // lembaran tipis tanpa alas: sisi-sisinya dirangkai jadi garis
            if (tetangga.Count < 2)
                return null;
            // Any point with more than two neighbours is a branch that one line cannot follow, so
            // this fails at stage 3.
            foreach (var kv in tetangga)
            {
                if (kv.Value.Count > 2)
                {
                    sebab = SEBAB_CABANG;
                    tahap = 3;
                    return null;
                }
            }
            // Start points are sorted so the chains come out in a fixed order.
            var urutTitik = new List<int>(tetangga.Keys);
            urutTitik.Sort();
            var lewat = new HashSet<string>();
            // putaran pertama mulai dari ujung bebas (garis terbuka),
            // putaran kedua merangkai sisanya (gelang tertutup)
            for (int putaran = 0; putaran < 2; putaran++)
            {
                // In the first round only points with a single neighbour start a chain, giving
                // open lines. In the second round any point with an unused edge starts one, giving
                // loops. lewat is shared by both rounds, so each edge is walked once, and a loop
                // stops on returning to mula without repeating it.
                foreach (int mula in urutTitik)
                {
                    if (putaran == 0 && tetangga[mula].Count != 1) continue;
                    var rantai = new List<int>();
                    rantai.Add(mula);
                    int kini = mula;
                    while (true)
                    {
                        int lanjut = -1;
                        foreach (int j in tetangga[kini])
                        {
                            if (!lewat.Contains(KunciRuas(kini, j))) { lanjut = j; break; }
                        }
                        if (lanjut < 0) break;
                        lewat.Add(KunciRuas(kini, lanjut));
                        kini = lanjut;
                        if (kini == mula) break;
                        rantai.Add(kini);
                    }
                    // A start whose edges were all used earlier yields a one-point chain and is
                    // skipped.
                    if (rantai.Count < 2) continue;
                    bool tutup = putaran == 1;
                    double[][] pts = new double[rantai.Count][];
                    for (int k = 0; k < pts.Length; k++)
                        pts[k] = Q2[rantai[k]];
                    double[][] garis = tutup ? Lurus(pts, pendek) : LurusTerbuka(pts, pendek);
                    // Closed outlines need three points and open ones two.
                    if (garis.Length >= (tutup ? 3 : 2))
                    {
                        hasil.Garis.Add(garis);
                        hasil.Tertutup.Add(tutup);
                    }
                }
            }
            // Reaching here leaves tahap at 0 and sebab at SEBAB_BENTUK.
            if (hasil.Garis.Count == 0)
                return null;
            sebab = "";
            return hasil;
        }

        /// <summary>
        /// Vectors count as parallel when the absolute dot product exceeds 0.999999, so opposite
        /// vectors match too.
        /// </summary>
        static bool Sejajar(List<double[]> daftar, double[] n)
        {
            foreach (double[] a in daftar)
                if (Math.Abs(Dot(a, n)) > 0.999999) return true;
            return false;
        }

        // titik dipetakan ke bidang (u,v) lalu dirapatkan ke kisi, jadi titik
        // kembar berbagi satu nomor
        static int Titik2(double[] p, double[] o, double[] u, double[] v, double kisi,
                          Dictionary<string, int> id, List<double[]> daftar)
        {
            // Coordinates are taken relative to o in the (u,v) basis. Points whose coordinates
            // give the same keys from Q with kisi share one number, and a new number equals the
            // point's position in daftar.
            double[] r = Kurang(p, o);
            double x = Dot(r, u), y = Dot(r, v);
            string kunci = Q(x, kisi) + "," + Q(y, kisi);
            int nomor;
            if (!id.TryGetValue(kunci, out nomor))
            {
                nomor = daftar.Count;
                id[kunci] = nomor;
                daftar.Add(new double[]{ x, y });
            }
            return nomor;
        }

        /// <summary>
        /// The key is the same for either order: (7,3) and (3,7) both give "3|7".
        /// </summary>
        static string KunciRuas(int a, int b)
        {
            return a < b ? a + "|" + b : b + "|" + a;
        }

        /// <summary>
        /// Stores each undirected edge once. Self edges and repeats are ignored, so no neighbour
        /// list holds the same point twice.
        /// </summary>
        static void Ruas(int a, int b, HashSet<string> ruas, Dictionary<int, List<int>> tg)
        {
            if (a == b || !ruas.Add(KunciRuas(a, b)))
                return;
            List<int> daftar;
            if (!tg.TryGetValue(a, out daftar)) { daftar = new List<int>(); tg[a] = daftar; }
            daftar.Add(b);
            if (!tg.TryGetValue(b, out daftar)) { daftar = new List<int>(); tg[b] = daftar; }
            daftar.Add(a);
        }

        static double[][] LurusTerbuka(double[][] pts, double pendek)
        {
            // The collinearity tolerance is 5% of pendek, but never below 1e-5; pendek 0.02 gives
            // 0.001.
            double tolGaris = Math.Max(pendek * 0.05, 1e-5);
            var hasil = new List<double[]>();
            for (int i = 0; i < pts.Length; i++)
            {
                double[] p = pts[i];
                while (hasil.Count >= 2 &&
                       Segaris(hasil[hasil.Count - 2], hasil[hasil.Count - 1], p, tolGaris))
                    hasil.RemoveAt(hasil.Count - 1);
                // A point within pendek of the last kept point is skipped. The final point instead
                // replaces that last kept point so the line still ends where it should, unless
                // fewer than two points are kept.
                if (hasil.Count > 0 && Jarak(hasil[hasil.Count - 1], p) <= pendek)
                {
                    // titik yang terlalu dekat dilewati; ujung akhir menggantikan
                    // titik sebelumnya
                    if (i < pts.Length - 1 || hasil.Count < 2) continue;
                    hasil.RemoveAt(hasil.Count - 1);
                }
                hasil.Add(p);
            }
            return hasil.ToArray();
        }

        /// <summary>
        /// Jejak is reset here and later holds the reason from the furthest failed walk.
        /// </summary>
        public static Sapuan Selubung(double[] tri, out string sebab)
        {
            sebab = SEBAB_KOSONG;
            Jejak = "";
            List<double[]> P;
            List<int[]> T;
            double[][] N;
            List<double> luasT;
            double diag;
            if (!Siapkan(tri, out P, out T, out N, out luasT, out diag))
                return null;
            double tol = diag * 1e-5;

            // Each region is a list of triangle indices; its area is the sum of their luasT
            // values.
            List<List<int>> kawasan = Kawasan(P, T, N, tol);
            List<double> luasK = new List<double>();
            foreach (var k in kawasan)
            {
                double ls = 0;
                foreach (int ti in k)
                    ls += luasT[ti];
                luasK.Add(ls);
            }
            // kawasan terluas dicoba lebih dulu sebagai tutup
            List<int> urut = new List<int>();
            for (int k = 0; k < kawasan.Count; k++) urut.Add(k);
            urut.Sort((x, y) => { int z = luasK[y].CompareTo(luasK[x]);
                                   return z != 0 ? z : x.CompareTo(y); });
            var utama = new List<Ujung>();
            // At most the 40 largest regions are examined, and no more than 8 caps are kept.
            for (int k = 0; k < urut.Count && k < 40 && utama.Count < 8; k++)
            {
                var m = kawasan[urut[k]];
                // The normal of the region's first triangle stands for the whole region.
                Ujung u = UjungDari(P, T, m, N[m[0]], tol, diag);
                if (u != null) utama.Add(u);
            }
            if (utama.Count < 2) { sebab = SEBAB_TUTUP; return null; }
            sebab = SEBAB_JALUR;

            // Susur satu-satu semua pasangan utama, bukan hanya depan-belakang.
            // Bila semuanya gagal, alasan dari telusur yang paling jauh disimpan.
            string jalur = "";
            int bestL = -1;
            // Ordered pairs are tried because Telusuri always starts at A, so 8 caps give 56
            // walks. The first successful walk is returned.
            for (int a = 0; a < utama.Count; a++)
                for (int b = 0; b < utama.Count; b++)
                {
                    if (a == b) continue;
                    string alasan;
                    int lg;
                    Sapuan t = Telusuri(P, T, N, utama[a], utama[b], diag, tol,
                                        out alasan, out lg);
                    if (t != null) { sebab = ""; Jejak = ""; return t; }
                    if (lg > bestL) { bestL = lg; jalur = alasan; }
                }
            Jejak = jalur;
            return null;
        }

        static Ujung UjungDari(List<double[]> P, List<int[]> T, List<int> mem,
                               double[] n, double tolB, double diag)
        {
            double[] u, v;
            Basis(n, out u, out v);
            double[] awal = P[T[mem[0]][0]];
            var derek = new List<double[]>();
            foreach (int ti in mem)
                for (int k = 0; k < 3; k++)
                {
                    double[] a = Kurang(P[T[ti][k]], awal);
                    double[] b = Kurang(P[T[ti][(k + 1) % 3]], awal);
                    derek.Add(new double[]{ Dot(a,u), Dot(a,v), Dot(b,u), Dot(b,v) });
                }
            // Region edges are projected into the cap plane. Exactly one resulting loop is
            // required.
            double[][][] gelang = Gelang(derek.ToArray(), diag * 1e-6);
            if (gelang.Length != 1) return null;       // tutup bolong: bukan
            // The loop is simplified with ten times tolB before its area and centroid are
            // computed.
            double[][] g = Lurus(gelang[0], tolB * 10);
            if (g.Length < 3) return null;
            double luas, sx, sy;
            PusatLuas(g, out luas, out sx, out sy);
            if (!(luas > 0)) return null;
            Ujung uj = new Ujung();
            uj.Luas = luas;
            uj.Pusat = Titik3(awal, u, v, sx, sy);
            uj.N = n;
            uj.Gelang = new double[g.Length][];
            for (int k = 0; k < g.Length; k++)
            {
                uj.Gelang[k] = Titik3(awal, u, v, g[k][0], g[k][1]);
                double dx = g[k][0] - sx, dy = g[k][1] - sy;
                // Jari is the largest distance from the centroid to a loop vertex, measured in the
                // cap plane.
                uj.Jari = Math.Max(uj.Jari, Math.Sqrt(dx * dx + dy * dy));
            }
            return uj;
        }

        // Sapu murni di dalam Conv3D: tidak menyentuh API Revit. Mulai dari pusat
        // tutup pertama, iris tegak lurus arah berjalan, pindah ke pusat
        // penampang, luruskan arah ke sana, ulang sampai mencapai tutup seberang.
        static Sapuan Telusuri(List<double[]> P, List<int[]> T, double[][] N,
                               Ujung A, Ujung B, double diag, double tolB,
                               out string alasan, out int langkah)
        {
            // langkah counts accepted slices and lets Selubung rank failed walks.
            alasan = ""; langkah = 0;
            double[] a = A.Pusat, b = B.Pusat;
            double[] n = A.N;                 // ke arah tutup seberang
            // The start direction is A's normal, flipped if needed so it points toward B's centre.
            if (Dot(Kurang(b, a), n) < 0) n = Kali(n, -1.0);
            double[] awalN = n;               // sikap awal, untuk profil penampang
            double r = Math.Min(A.Jari, B.Jari), rB = Math.Max(A.Jari, B.Jari);
            // The step is 30% of the smaller cap radius, but at least diag/1000; diag 10 with r
            // 0.5 gives 0.15. kisi sets the grouping tolerance for slice points.
            double step = Math.Max(diag * 1e-3, r * 0.3);
            double kisi = Math.Max(r * 0.05, diag * 1e-5);
            // The slice limit is capped at 4000.
            int maks = (int)Math.Min(4000, 8 * diag / step + TEBAL_BAWAAN_MM);

            var jalur = new List<double[]>();
            jalur.Add(a);
            double[] titiktengah = a;
            bool sampai = false;
            double luasDiujung = 0;
            for (int k = 0; k < maks; k++)
            {
                double[] o = null; double lsn = 0;
                // langkah dibelah dua bila irisan tidak mengenai badan atau
                // pusat penampangnya hampir tidak maju
                double ss = step;
                bool kena = false;
                // Up to five tries, halving each time: 0.15, 0.075 down to 0.009375. A try
                // succeeds only if Irisan finds a section and its centre advanced at least ss
                // times ORIENTASI_YAKIN from the current centre.
                for (int koreksi = 0; koreksi < 5 && !kena; koreksi++)
                {
                    double[] ct = Tambah(titiktengah, Kali(n, ss));
                    kena = Irisan(P, T, N, ct, n, kisi, rB*2, out o, out lsn)
                        && Panjang(Kurang(o, titiktengah)) >= ss*ORIENTASI_YAKIN;
                    if (!kena) ss /= 2.0;
                }
                if (!kena) {
                    // Losing the section within twice the step of cap B counts as arrival, not
                    // failure.
                    if (DiUjung(titiktengah, n, B, 2*step)) { sampai = true; break; }
                    alasan = "penampang hilang di irisan ke-" + (k + 1);
                    return null;
                }
                // The first section must match cap A's area, so the walk is known to start inside
                // the intended body.
                if (k == 0 && !Sepadan(lsn, A.Luas, 0.3)) {
                    alasan = string.Format(CultureInfo.InvariantCulture,
                        "penampang pertama {0:0} mm2 tidak sebesar tutup awalnya " +
                        "{1:0} mm2", lsn*FT2_MM2, A.Luas*FT2_MM2);
                    return null;
                }
                langkah = k + 1;
                luasDiujung = lsn;
                double[] lanjut = Kurang(o, titiktengah);
                // The new direction is the normalised sum of the old direction and the unit step
                // direction, so each turn goes only partway toward where the centre actually
                // moved.
                n = Satuan(Tambah(n, Satuan(lanjut)));
                titiktengah = o;
                jalur.Add(o);
                if (DiUjung(titiktengah, n, B, 1.5 * step)) { sampai = true; break; }
            }
            if (!sampai) {
                alasan = "tidak sampai ke tutup seberang sesudah " + maks
                       + " irisan";
                return null;
            }
            if (!Sepadan(luasDiujung, B.Luas, 0.3)) {
                alasan = string.Format(CultureInfo.InvariantCulture,
                    "penampang terakhir {0:0} mm2 tidak sebesar tutup ujungnya " +
                    "{1:0} mm2", luasDiujung*FT2_MM2, B.Luas*FT2_MM2);
                return null;
            }
            jalur.Add(b);
            // dua ulang: jalur dihaluskan lalu diiris ulang tegak lurus arahnya
            double[] lsk = null;
            // Each of the two rounds smooths the path with Haluskan and re-slices every interior
            // point perpendicular to the central difference of its neighbours. The ends stay at
            // the cap centres with the cap areas, and slices that miss are dropped, keeping lsk
            // aligned with jalur.
            for (int ul = 0; ul < 2; ul++)
            {
                var hal = Haluskan(jalur, 3);
                var uOut = new List<double[]>(); var lOut = new List<double>();
                uOut.Add(a); lOut.Add(A.Luas);
                for (int k = 1; k + 1 < hal.Length; k++)
                {
                    double[] ti = Satuan(Kurang(hal[k + 1], hal[k - 1]));
                    double[] pusat; double ls2;
                    if (Irisan(P, T, N, hal[k], ti, kisi, rB * 2, out pusat, out ls2))
                    {
                        uOut.Add(pusat); lOut.Add(ls2);
                    }
                }
                uOut.Add(b); lOut.Add(B.Luas);
                jalur = uOut; lsk = lOut.ToArray();
            }
            // Four points means the two cap centres plus at least two surviving sections.
            if (jalur.Count < 4) {
                alasan = "penampang hilang saat jalurnya dihaluskan";
                return null;
            }

            double volume = 0, panjang = 0;
            // The trapezoid rule gives the volume: areas 2 and 4 over a length of 3 contribute 9.
            for (int k = 0; k + 1 < jalur.Count; k++)
            {
                double ds = Panjang(Kurang(jalur[k + 1], jalur[k]));
                panjang += ds;
                volume += (lsk[k] + lsk[k + 1]) / 2.0 * ds;
            }

            // --- bidang pemotong ---
            double[] bn = B.N;                 // ke luar tutup ujung
            // bn must point out of cap B, away from the last interior path point.
            if (Dot(bn, Kurang(b, jalur[jalur.Count - 2])) < 0) bn = Kali(bn, -1.0);
            // ax is perpendicular to both cap normals. When they are nearly parallel, the path
            // point furthest from the chord a→b decides ax instead.
            double[] ax = Silang(A.N, B.N);
            if (Panjang(ax) < 1e-3)            // normal tutup nyaris searah
            {
                double[] selar = Kurang(b, a);
                double balk = 0; ax = null;
                // Among path points, the one giving the longest cross product with the chord is
                // used; its result then has its A.N component removed. The plane basis of A.N is
                // the fallback.
                for (int k = 1; k + 1 < jalur.Count; k++)
                {
                    double[] s = Silang(selar, Kurang(jalur[k], a));
                    if (Panjang(s) > balk) { balk = Panjang(s); ax = s; }
                }
                if (ax != null)
                    ax = Kurang(ax, Kali(A.N, Dot(ax, A.N)));  // tegak pada A.N
                if (ax == null || Panjang(ax) < 1e-9)
                {
                    double[] u, v; Basis(A.N, out u, out v); ax = u;
                }
            }
            ax = Satuan(ax);

            // jA and jBa bound both cap loops along ax, and jMin and jMax bound every mesh vertex.
            double jA, jBa, jMin, jMax;
            jA = double.MaxValue; jBa = double.MinValue;
            foreach (double[] g in A.Gelang) { double t = Dot(ax, g); jA = Math.Min(jA, t); jBa = Math.Max(jBa, t); }
            foreach (double[] g in B.Gelang) { double t = Dot(ax, g); jA = Math.Min(jA, t); jBa = Math.Max(jBa, t); }
            jMin = double.MaxValue; jMax = double.MinValue;
            foreach (int[] t in T) foreach (int i in t)
            {
                double d = Dot(ax, P[i]);
                jMin = Math.Min(jMin, d); jMax = Math.Max(jMax, d);
            }
            // keluar is the larger of two distances: how far the path strays from a along ax, and
            // how far the mesh reaches past the caps' range along ax.
            double keluar = 0;
            foreach (double[] t in jalur)
                keluar = Math.Max(keluar, Math.Abs(Dot(ax, Kurang(t, a))));
            keluar = Math.Max(keluar,
                  Math.Max(0, Math.Max(jA - jMin, jMax - jBa)));

            Sapuan hasil = new Sapuan();
            hasil.Keluar = keluar;
            // A cutting plane is offered only when that stray is within the largest of 10% of r,
            // ten times tolB and SAPU_KELUAR_MM.
            hasil.Bidang = keluar <= Math.Max(Math.Max(r * 0.1, tolB * 10), SAPU_KELUAR_MM / KAKI_KE_MM)
                ? ax : null;                   // 5 mm dalam kaki
            // The number of path samples is about two per larger cap radius plus 2, kept within 6
            // to 160; a length of 10 with rB 0.5 gives 42.
            int seruas = (int)Math.Max(6,
                Math.Min(160, panjang / (0.5 * rB) + 2));
            hasil.Jalur = Sampel(jalur, seruas);
            hasil.ArahA = awalN;               // sikap awal, ke arah tutup seberang
            hasil.ArahB = bn;
            hasil.ProfilA = Searah(A.Gelang, A.Pusat, awalN);
            hasil.ProfilB = Searah(B.Gelang, B.Pusat, bn);
            hasil.LuasA = A.Luas; hasil.LuasB = B.Luas;
            hasil.Volume = volume; hasil.JariMin = r;
            return hasil;
        }

        /// <summary>
        /// Slices the mesh with the plane through q with normal n. The chosen outline's centre
        /// comes back in 3D and its area is half of the absolute l.
        /// </summary>
        static bool Irisan(List<double[]> P, List<int[]> T, double[][] N,
                           double[] q, double[] n, double tolC, double jauh,
                           out double[] pusat, out double luas)
        {
            pusat = null; luas = 0;
            double[] u, v;
            Basis(n, out u, out v);
            var titik = Potong(P, T, N, q, n, u, v);
            if (titik.Count < 3) return false;
            // Points are grouped using tolC. Per group, Jumlah returns l plus two sums that,
            // divided by 3l, give the centroid in (u,v) relative to q.
            int[] kelompok = Kelompok(titik, tolC);
            var g = Jumlah(titik, kelompok);
            double tol2 = tolC * tolC;
            double terbaik = double.MaxValue;
            bool ada = false;
            foreach (var kv in g)
            {
                // Groups with l no larger than tolC squared are too small to count.
                double l = kv.Value[0];
                if (Math.Abs(l) <= tol2) continue;
                // ambil gelang yang pusat luasnya paling dekat ke titik irisan
                double px = kv.Value[1] / (3.0 * l), py = kv.Value[2] / (3.0 * l);
                double jarak = Math.Sqrt(px * px + py * py);
                // Since the centroid is relative to q, its length is the distance from the slice
                // point. Outlines beyond jauh are skipped, and the nearest remaining one wins.
                if (jarak > jauh) continue;   // terlalu jauh dari titik irisan
                if (jarak < terbaik)
                { terbaik = jarak; luas = Math.Abs(l) / 2.0; pusat = Titik3(q, u, v, px, py); ada = true; }
            }
            return ada;
        }
    }
}
