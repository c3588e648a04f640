/*
 * Simplifies triangle soups by quadric-error edge collapse, and finds the edges of a mesh that
 * show when it is viewed along one coordinate axis. Runtuhkan welds the soup and gives each vertex
 * the summed plane quadrics of its faces. It locks vertices on boundary, branching and hard
 * coplanar edges. It then repeatedly pops the cheapest candidate from a binary min-heap
 * (Dorong/Ambil): Calon prices each edge, and BolehRuntuh rejects collapses that break
 * manifoldness, flip faces or change area. TepiArah welds on its own grid, keeps boundary,
 * silhouette and optionally sharp edges, drops edges that are short or occluded on both sides
 * using the Halangan grid, and offsets the rest sideways.
 */
using System;
using System.Collections.Generic;

namespace Rennovel
{
    internal static partial class Conv3D
    {
        /// <summary>Kaki ke milimeter, sama dengan Util.FT_TO_MM.</summary>
        public const double KAKI_KE_MM = 304.8;

        #region runtuh

        /// <summary>
        /// Toleransi runtuh tepi dalam kaki: RUNTUH_MM, tetapi untuk benda kecil paling besar
        /// RUNTUH_DIAGONAL dari diagonal kotak batasnya. Contoh: diagonal 0,1 kaki memberi 0,0005 kaki.
        /// </summary>
        public static double TolRuntuh(double[] tri, double mmPerFt)
        {
            // A non-positive or NaN mmPerFt falls back to KAKI_KE_MM.
            double mutlak = RUNTUH_MM / (mmPerFt > 0 ? mmPerFt : KAKI_KE_MM);
            double diag = Diagonal(tri);
            // A diagonal of zero or less leaves only the absolute value. Otherwise the smaller of
            // the two wins, so large objects use the millimetre limit.
            return diag > 0 ? Math.Min(mutlak, RUNTUH_DIAGONAL * diag) : mutlak;
        }

        /// <summary>
        /// Meringankan jala segitiga dengan meruntuhkan tepi (kuadrik galat): titik baru tidak boleh
        /// bergeser lebih dari tol dari bidang muka asalnya. Tepi batas jala terbuka dan tepi yang
        /// oleh keras dinyatakan tepi tegas tidak pernah diruntuhkan; titiknya tetap di tempat.
        /// Mengembalikan larik yang sama bila tidak ada yang berubah.
        /// </summary>
        public static double[] Runtuhkan(double[] tri, double tol, Func<double[], double[], bool> keras)
        {
            // A null input, too few triangles, or a tolerance that is zero, negative or NaN
            // returns the input unchanged; the !(tol > 0) form is what catches NaN.
            if (tri == null || tri.Length / 9 < SEDERHANA_MIN || !(tol > 0)) return tri;
            List<double[]> P; int[] indeks;
            // Satukan fills P with positions and indeks with three indices per triangle; if it
            // reports failure, the input is returned as is.
            if (!Satukan(tri, out P, out indeks)) return tri;
            int nV = P.Count;
            var muka = new List<int[]>();
            for (int t = 0; t + 2 < indeks.Length; t += 3)
            {
                int a = indeks[t], b = indeks[t + 1], c = indeks[t + 2];
                // Welded-flat triangles carry no area and are left out of the result.
                if (a == b || b == c || a == c || Normal(P[a], P[b], P[c]) == null) continue;
                muka.Add(new[] { a, b, c });
            }
            // The count is checked again because welding can flatten enough triangles to fall
            // below SEDERHANA_MIN.
            if (muka.Count < SEDERHANA_MIN) return tri;

            // hidup marks live faces, mukaDi lists the faces around each vertex, Q holds each
            // vertex's ten-entry quadric, and pakaiTepi maps each edge key to the faces using it.
            // The collapse loop updates all of these together.
            var hidup = new bool[muka.Count];
            var mukaDi = new List<int>[nV];
            for (int v = 0; v < nV; v++) mukaDi[v] = new List<int>();
            var Q = new double[nV][];
            for (int v = 0; v < nV; v++) Q[v] = new double[10];
            var pakaiTepi = new Dictionary<long, List<int>>();
            for (int f = 0; f < muka.Count; f++)
            {
                hidup[f] = true;
                int[] m = muka[f];
                double[] n = Normal(P[m[0]], P[m[1]], P[m[2]]);
                // With face normal n, d makes n·p + d zero on the face plane; TambahKuadrik
                // accumulates this plane into each corner's quadric.
                double d = -Dot(n, P[m[0]]);
                for (int k = 0; k < 3; k++)
                {
                    mukaDi[m[k]].Add(f);
                    TambahKuadrik(Q[m[k]], n, d);
                    // Edge keys are decoded later as key / nV and key % nV to recover both
                    // endpoints.
                    long e = Ek(m[k], m[(k + 1) % 3], nV);
                    List<int> l;
                    if (!pakaiTepi.TryGetValue(e, out l)) { l = new List<int>(); pakaiTepi[e] = l; }
                    l.Add(f);
                }
            }

            // Titik terkunci: ujung tepi batas, tepi bercabang, dan tepi tegas di antara muka sebidang.
            var kunci = new bool[nV];
            foreach (var kv in pakaiTepi)
            {
                int a = (int)(kv.Key / nV), b = (int)(kv.Key % nV);
                // An edge used by one face is an open boundary and one used by three or more is a
                // branch. Both cases lock their ends, so outlines and junctions keep their exact
                // positions.
                bool kunciTepi = kv.Value.Count != 2;
                if (!kunciTepi && keras != null)
                {
                    int[] f1 = muka[kv.Value[0]], f2 = muka[kv.Value[1]];
                    double[] n1 = Normal(P[f1[0]], P[f1[1]], P[f1[2]]), n2 = Normal(P[f2[0]], P[f2[1]], P[f2[2]]);
                    // Only nearly parallel neighbours (normal dot at least 0.99999) are offered to
                    // keras, so edges between faces meeting at an angle are never locked by it.
                    if (Dot(n1, n2) >= 0.99999 && keras(P[a], P[b])) kunciTepi = true;
                }
                if (kunciTepi) { kunci[a] = true; kunci[b] = true; }
            }

            // versi counts changes to each vertex and buang marks vertices merged away. A queued
            // candidate stores the versions it saw, so stale entries are skipped when popped
            // instead of being removed from the heap.
            var versi = new int[nV];
            var buang = new bool[nV];
            var antre = new List<CalonRuntuh>();
            foreach (long e in pakaiTepi.Keys)
            {
                CalonRuntuh c;
                // Each initial edge is priced once. Calon refuses edges with both ends locked or
                // with a cost above tol squared.
                if (Calon((int)(e / nV), (int)(e % nV), P, Q, kunci, versi, tol, out c)) Dorong(antre, c);
            }

            int runtuh = 0;
            double tol2 = tol * tol;
            while (antre.Count > 0)
            {
                CalonRuntuh c = Ambil(antre);
                // The heap is ordered by cost, so once the cheapest entry exceeds tol squared, no
                // later entry can pass.
                if (c.Biaya > tol2) break;
                // Example: if V moved after this candidate was made, versi[V] is one higher than
                // CapV and the entry is dropped; a fresh candidate was pushed when V moved.
                if (buang[c.U] || buang[c.V] || versi[c.U] != c.CapU || versi[c.V] != c.CapV) continue;
                double[] sasaran = { c.X, c.Y, c.Z };
                if (!BolehRuntuh(c.U, c.V, sasaran, muka, hidup, mukaDi, P)) continue;

                // U dilebur ke V: muka bersama tepi U-V hilang, muka U yang lain pindah ke V.
                foreach (int f in mukaDi[c.U])
                {
                    if (!hidup[f]) continue;
                    int[] m = muka[f];
                    // A face that already holds V shares the collapsing edge and would become
                    // degenerate, so it dies instead of being remapped.
                    if (m[0] == c.V || m[1] == c.V || m[2] == c.V) { hidup[f] = false; continue; }
                    for (int k = 0; k < 3; k++) if (m[k] == c.U) m[k] = c.V;
                    mukaDi[c.V].Add(f);
                }
                mukaDi[c.U].Clear();
                // Faces that just died because they held both U and V are still listed under V and
                // are pruned here.
                mukaDi[c.V].RemoveAll(f => !hidup[f]);
                buang[c.U] = true;
                P[c.V] = sasaran;
                // Adding U's quadric to V's keeps every original plane of both vertices in later
                // costs, so error is measured against the initial surface.
                for (int i = 0; i < 10; i++) Q[c.V][i] += Q[c.U][i];
                versi[c.V]++;
                runtuh++;

                // Calon baru untuk semua tepi di sekitar titik yang bertahan.
                var tetangga = new HashSet<int>();
                foreach (int f in mukaDi[c.V])
                    foreach (int w in muka[f]) if (w != c.V) tetangga.Add(w);
                foreach (int w in tetangga)
                {
                    CalonRuntuh baru;
                    if (Calon(c.V, w, P, Q, kunci, versi, tol, out baru)) Dorong(antre, baru);
                }
            }
            // With no collapse the original array is returned, so triangles dropped as degenerate
            // during welding are removed only when something else changed.
            if (runtuh == 0) return tri;

            // Surviving faces are written back as nine coordinates each, using the moved positions
            // in P.
            var hasil = new List<double>(tri.Length);
            for (int f = 0; f < muka.Count; f++)
            {
                if (!hidup[f]) continue;
                foreach (int v in muka[f]) { hasil.Add(P[v][0]); hasil.Add(P[v][1]); hasil.Add(P[v][2]); }
            }
            return hasil.ToArray();
        }

        /// <summary>
        /// Index layout for normal (a,b,c) and offset d: 0 aa, 1 ab, 2 ac, 3 ad, 4 bb, 5 bc, 6 bd,
        /// 7 cc, 8 cd, 9 dd.
        /// </summary>
        private static void TambahKuadrik(double[] q, double[] n, double d)
        {
            // Upper triangle of the 4x4 plane quadric [a b c d]^T [a b c d].
            q[0] += n[0] * n[0]; q[1] += n[0] * n[1]; q[2] += n[0] * n[2]; q[3] += n[0] * d;
            q[4] += n[1] * n[1]; q[5] += n[1] * n[2]; q[6] += n[1] * d;
            q[7] += n[2] * n[2]; q[8] += n[2] * d;
            q[9] += d * d;
        }

        private static double GalatKuadrik(double[] q, double x, double y, double z)
        {
            // Evaluates [x y z 1] Q [x y z 1]^T, doubling off-diagonal terms because only one
            // triangle is stored. For the plane z = 2 with n = (0,0,1) and d = -2, the point z = 5
            // gives 25 - 20 + 4 = 9, which is 3 squared.
            return q[0] * x * x + 2 * q[1] * x * y + 2 * q[2] * x * z + 2 * q[3] * x
                + q[4] * y * y + 2 * q[5] * y * z + 2 * q[6] * y
                + q[7] * z * z + 2 * q[8] * z + q[9];
        }

        /// <summary>Calon runtuh tepi a-b: titik sasaran dan biayanya (jarak kuadrat ke bidang asal).</summary>
        private static bool Calon(int a, int b, List<double[]> P, double[][] Q, bool[] kunci, int[] versi, double tol, out CalonRuntuh c)
        {
            c = new CalonRuntuh();
            // With both ends locked neither may move, so the edge gets no candidate.
            if (kunci[a] && kunci[b]) return false;
            // The vertex that goes is never a locked one.
            int u = kunci[a] ? b : a, v = kunci[a] ? a : b;
            var q = new double[10];
            for (int i = 0; i < 10; i++) q[i] = Q[u][i] + Q[v][i];
            double[] sasaran = null;
            if (!kunci[v])
            {
                // Optimum of the summed quadric; kept only when it stays near the edge.
                double[] opt = Selesai3(q[0], q[1], q[2], q[1], q[4], q[5], q[2], q[5], q[7], -q[3], -q[6], -q[8]);
                if (opt != null)
                {
                    double panjang = Panjang(Kurang(P[u], P[v]));
                    double[] tengah = { (P[u][0] + P[v][0]) / 2, (P[u][1] + P[v][1]) / 2, (P[u][2] + P[v][2]) / 2 };
                    // Example: an edge of length 2 accepts an optimum at most 2 away from its
                    // midpoint.
                    if (Panjang(Kurang(opt, tengah)) <= panjang) sasaran = opt;
                }
            }
            // When V is locked, its own position is the only target, so a locked vertex never
            // moves.
            var pilihan = new List<double[]> { P[v] };
            if (!kunci[v])
            {
                pilihan.Add(P[u]);
                pilihan.Add(new[] { (P[u][0] + P[v][0]) / 2, (P[u][1] + P[v][1]) / 2, (P[u][2] + P[v][2]) / 2 });
                if (sasaran != null) pilihan.Add(sasaran);
            }
            double terbaik = double.MaxValue;
            foreach (double[] p in pilihan)
            {
                // Rounding can make the quadric slightly negative, so it is clamped at zero.
                // Because the comparison is a strict <, the earlier choice wins ties, which
                // favours P[v].
                double g = Math.Max(0, GalatKuadrik(q, p[0], p[1], p[2]));
                if (g < terbaik) { terbaik = g; sasaran = p; }
            }
            if (terbaik > tol * tol) return false;
            c.Biaya = terbaik; c.X = sasaran[0]; c.Y = sasaran[1]; c.Z = sasaran[2];
            // CapU and CapV snapshot the versions, so the main loop can tell whether either vertex
            // changed afterwards.
            c.U = u; c.V = v; c.CapU = versi[u]; c.CapV = versi[v];
            return true;
        }

        /// <summary>
        /// Runtuh sah bila sambungannya tetap manifold (tetangga bersama U dan V hanya titik ketiga
        /// muka bersama), tidak ada muka yang terbalik atau jadi pipih, dan luas kipasnya tidak berubah
        /// lebih dari RUNTUH_LUAS.
        /// </summary>
        private static bool BolehRuntuh(int u, int v, double[] sasaran, List<int[]> muka, bool[] hidup, List<int>[] mukaDi, List<double[]> P)
        {
            // tU and tV collect the other corners of live faces around u and v; ketiga holds the
            // opposite corners of faces containing both.
            var tU = new HashSet<int>(); var tV = new HashSet<int>(); var ketiga = new HashSet<int>();
            foreach (int f in mukaDi[u])
            {
                if (!hidup[f]) continue;
                int[] m = muka[f];
                bool bersama = m[0] == v || m[1] == v || m[2] == v;
                foreach (int w in m)
                {
                    if (w == u || w == v) continue;
                    tU.Add(w);
                    if (bersama) ketiga.Add(w);
                }
            }
            foreach (int f in mukaDi[v])
            {
                if (!hidup[f]) continue;
                foreach (int w in muka[f]) if (w != u && w != v) tV.Add(w);
            }
            tU.IntersectWith(tV);
            // A common neighbour that is not such a corner would turn two edges into one edge used
            // by more faces. An empty ketiga means the edge has no live face left.
            if (!tU.SetEquals(ketiga) || ketiga.Count == 0) return false;

            double luasLama = 0, luasBaru = 0;
            var kipas = new HashSet<int>();
            // The fan is every live face touching u or v, each counted once through the set.
            foreach (int f in mukaDi[u]) if (hidup[f]) kipas.Add(f);
            foreach (int f in mukaDi[v]) if (hidup[f]) kipas.Add(f);
            foreach (int f in kipas)
            {
                int[] m = muka[f];
                double[] nLama = Silang(Kurang(P[m[1]], P[m[0]]), Kurang(P[m[2]], P[m[0]]));
                double pLama = Panjang(nLama);
                // The old area includes the faces on the edge that vanish, while the new area
                // leaves them out.
                luasLama += pLama / 2;
                bool adaU = m[0] == u || m[1] == u || m[2] == u, adaV = m[0] == v || m[1] == v || m[2] == v;
                // Faces on the edge itself disappear.
                if (adaU && adaV) continue;
                var baru = new double[3][];
                for (int k = 0; k < 3; k++) baru[k] = m[k] == u || m[k] == v ? sasaran : P[m[k]];
                double[] nBaru = Silang(Kurang(baru[1], baru[0]), Kurang(baru[2], baru[0]));
                double pBaru = Panjang(nBaru);
                // Rejects a face whose new doubled area is zero or negligible next to its old one;
                // the !(...) form also rejects NaN.
                if (!(pBaru > 1e-12 * Math.Max(1e-12, pLama))) return false;
                // A cosine below 0.2 between old and new normals, about 78 degrees or more, counts
                // as a flipped or badly turned face.
                if (Dot(nLama, nBaru) / (pLama * pBaru) < 0.2) return false;
                luasBaru += pBaru / 2;
            }
            // A fan with no old area passes. Otherwise the relative change must stay within
            // RUNTUH_LUAS; for example, old area 10 and new 10.3 is a change of 0.03.
            return luasLama <= 0 || Math.Abs(luasBaru - luasLama) <= RUNTUH_LUAS * luasLama;
        }

        /// <summary>
        /// Binary min-heap kept in a list: the new item is swapped upward while its parent costs
        /// more, so h[0] stays the cheapest.
        /// </summary>
        private static void Dorong(List<CalonRuntuh> h, CalonRuntuh c)
        {
            h.Add(c);
            int i = h.Count - 1;
            while (i > 0)
            {
                int induk = (i - 1) / 2;
                if (h[induk].Biaya <= h[i].Biaya) break;
                CalonRuntuh x = h[induk]; h[induk] = h[i]; h[i] = x;
                i = induk;
            }
        }

        /// <summary>
        /// Takes the root, moves the last item to the top and swaps it down toward its cheaper
        /// child; the caller checks for emptiness first.
        /// </summary>
        private static CalonRuntuh Ambil(List<CalonRuntuh> h)
        {
            CalonRuntuh atas = h[0];
            h[0] = h[h.Count - 1];
            h.RemoveAt(h.Count - 1);
            int i = 0;
            while (true)
            {
                int kiri = 2 * i + 1, kanan = kiri + 1, kecil = i;
                if (kiri < h.Count && h[kiri].Biaya < h[kecil].Biaya) kecil = kiri;
                if (kanan < h.Count && h[kanan].Biaya < h[kecil].Biaya) kecil = kanan;
                if (kecil == i) break;
                CalonRuntuh x = h[kecil]; h[kecil] = h[i]; h[i] = x;
                i = kecil;
            }
            return atas;
        }

        #endregion

        #region tepi arah

        /// <summary>
        /// Tepi jala yang tampak bila dilihat sepanjang sumbu (0 = X, 1 = Y, 2 = Z): tepi batas,
        /// siluet (muka di kedua sisinya menghadap berlawanan), dan - bila semuaTepi - lipatan tajam
        /// (lebih dari 45° dan tidak sebidang dalam rata). Titik dilas dalam las; ruas yang dari arah
        /// itu lebih pendek dari rata dilewati; ruas yang tertutup benda itu sendiri dari kedua arah
        /// dilewati dan dihitung di SiluetTertutup. geser memindah ruas keluar dari permukaannya.
        /// Hasil: ruas 3D {x1,y1,z1,x2,y2,z2}.
        /// </summary>
        private static List<double[]> TepiArah(double[] tri, int sumbu, double las, double rata, bool semuaTepi, double geser)
        {
            var hasil = new List<double[]>();
            if (tri == null || tri.Length < 9 || sumbu < 0 || sumbu > 2) return hasil;
            // A non-positive weld distance still needs a grid step, so a tiny one is used instead.
            double kisi = las > 0 ? las : 1e-9;
            var P = new List<double[]>();
            var peta = new Dictionary<string, int>();
            var T = new List<int[]>();
            var N = new List<double[]>();
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                var id = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    int o = i + 3 * k;
                    string kunci = Q(tri[o], kisi) + "," + Q(tri[o + 1], kisi) + "," + Q(tri[o + 2], kisi);
                    int x;
                    // Vertices whose three Q values agree share one index, and the first
                    // coordinates seen are kept as the position.
                    if (!peta.TryGetValue(kunci, out x)) { x = P.Count; peta[kunci] = x; P.Add(new[] { tri[o], tri[o + 1], tri[o + 2] }); }
                    id[k] = x;
                }
                // Triangles welded to a line or point, or with no normal, are skipped. T and N
                // stay aligned, so N[f] is the normal of T[f].
                if (id[0] == id[1] || id[1] == id[2] || id[0] == id[2]) continue;
                double[] n = Normal(P[id[0]], P[id[1]], P[id[2]]);
                if (n == null) continue;
                T.Add(id);
                N.Add(n);
            }
            if (T.Count == 0) return hasil;
            // d is the unit vector of the view axis; for example, sumbu 2 gives (0,0,1).
            var d = new double[3]; d[sumbu] = 1;
            var tepi = new Dictionary<long, List<int>>();
            int nV = P.Count;
            for (int f = 0; f < T.Count; f++)
                for (int k = 0; k < 3; k++)
                {
                    long e = Ek(T[f][k], T[f][(k + 1) % 3], nV);
                    List<int> l;
                    if (!tepi.TryGetValue(e, out l)) { l = new List<int>(); tepi[e] = l; }
                    l.Add(f);
                }
            var halang = new Halangan(P, T, sumbu);
            foreach (var kv in tepi)
            {
                int a = (int)(kv.Key / nV), b = (int)(kv.Key % nV);
                List<int> f = kv.Value;
                bool pakai;
                if (f.Count != 2) pakai = true;   // tepi batas atau bercabang
                else
                {
                    int s1 = Hadap(N[f[0]], d), s2 = Hadap(N[f[1]], d);
                    // A sign change between the two faces marks a silhouette, and this includes a
                    // face seen edge-on (sign 0) next to one facing either way. Nearly coplanar
                    // pairs are excluded even then.
                    pakai = s1 != s2 && !Sebidang(P, T[f[0]], T[f[1]], N[f[0]], rata);
                    if (!pakai && semuaTepi)
                        pakai = Dot(N[f[0]], N[f[1]]) < SILUET_TAJAM && !Sebidang(P, T[f[0]], T[f[1]], N[f[0]], rata);
                }
                if (!pakai) continue;
                double[] pa = P[a], pb = P[b];
                // Length of the segment as seen along the axis.
                double dx = 0, dy = 0;
                int s = 0;
                for (int k = 0; k < 3; k++)
                {
                    if (k == sumbu) continue;
                    if (s++ == 0) dx = pb[k] - pa[k]; else dy = pb[k] - pa[k];
                }
                // Example: along Z, an edge from (0,0,0) to (0,0,5) has projected length 0 and is
                // dropped for any positive rata.
                if (Math.Sqrt(dx * dx + dy * dy) < rata) continue;
                double[] tengah = { (pa[0] + pb[0]) / 2, (pa[1] + pb[1]) / 2, (pa[2] + pb[2]) / 2 };
                // The midpoint is tested with a depth margin of at least ten weld distances,
                // ignoring the edge's own faces.
                if (halang.Tertutup(tengah, f, Math.Max(rata, las * 10)))
                {
                    SiluetTertutup++;
                    continue;
                }
                double[] g = { 0, 0, 0 };
                if (geser > 0)
                {
                    foreach (int x in f) g = Tambah(g, N[x]);
                    // Outward perpendicular to the view, so the line stays in front of its own faces.
                    g[sumbu] = 0;
                    // If the summed normals have no sideways part, the first face's normal is
                    // tried alone; if that also fails, the segment is not moved.
                    if (Panjang(g) < 1e-9) { g = (double[])N[f[0]].Clone(); g[sumbu] = 0; }
                    g = Panjang(g) < 1e-9 ? new double[3] : Kali(Satuan(g), geser);
                }
                hasil.Add(new[] { pa[0] + g[0], pa[1] + g[1], pa[2] + g[2], pb[0] + g[0], pb[1] + g[1], pb[2] + g[2] });
            }
            return hasil;
        }

        /// <summary>+1 menghadap searah sumbu, -1 berlawanan, 0 muka tegak terhadap arah lihat.</summary>
        private static int Hadap(double[] n, double[] d)
        {
            double s = Dot(n, d);
            // Values within SILUET_SEJAJAR of zero count as perpendicular, so small tilts do not
            // flip the sign.
            return s > SILUET_SEJAJAR ? 1 : s < -SILUET_SEJAJAR ? -1 : 0;
        }

        /// <summary>Kedua muka sebidang bila titik ketiga muka kedua berjarak paling jauh rata dari bidang muka pertama.</summary>
        private static bool Sebidang(List<double[]> P, int[] f1, int[] f2, double[] n1, double rata)
        {
            double d1 = Dot(n1, P[f1[0]]);
            foreach (int v in f2)
                if (Math.Abs(Dot(n1, P[v]) - d1) > rata) return false;
            return true;
        }

        /// <summary>Segitiga jala dalam kisi 2D tegak lurus sumbu lihat, untuk uji tertutup.</summary>
        private sealed class Halangan
        {
            /// <summary>
            /// _s is the view axis, _u and _v are the other two axes in cyclic order, _ou and _ov
            /// are the grid origin, _sel is the square cell size, _n is the number of cells per
            /// side, and _isi holds the triangle list per cell (null when the cell is empty).
            /// </summary>
            readonly List<double[]> _p;
            readonly List<int[]> _t;
            readonly int _s, _u, _v;
            readonly double _ou, _ov, _sel;
            readonly int _n;
            readonly List<int>[] _isi;

            public Halangan(List<double[]> p, List<int[]> t, int sumbu)
            {
                _p = p; _t = t; _s = sumbu; _u = (sumbu + 1) % 3; _v = (sumbu + 2) % 3;
                double u0 = double.MaxValue, v0 = double.MaxValue, u1 = double.MinValue, v1 = double.MinValue;
                foreach (double[] q in p) { u0 = Math.Min(u0, q[_u]); u1 = Math.Max(u1, q[_u]); v0 = Math.Min(v0, q[_v]); v1 = Math.Max(v1, q[_v]); }
                // The grid side grows with the square root of the triangle count, capped at 64:
                // 100 triangles give 10 by 10 cells, and 10000 give 64 by 64.
                _n = Math.Max(1, Math.Min(64, (int)Math.Sqrt(t.Count)));
                _ou = u0; _ov = v0;
                // Cells are square and sized from the larger extent, so the shorter axis may fill
                // only some rows. The 1e-9 floor avoids division by zero for a flat or
                // single-point projection.
                _sel = Math.Max(Math.Max(u1 - u0, v1 - v0) / _n, 1e-9);
                _isi = new List<int>[_n * _n];
                for (int f = 0; f < t.Count; f++)
                {
                    double a0 = double.MaxValue, b0 = double.MaxValue, a1 = double.MinValue, b1 = double.MinValue;
                    foreach (int w in t[f]) { a0 = Math.Min(a0, p[w][_u]); a1 = Math.Max(a1, p[w][_u]); b0 = Math.Min(b0, p[w][_v]); b1 = Math.Max(b1, p[w][_v]); }
                    // Each triangle is listed in every cell its 2D bounding box overlaps, so a
                    // point lookup only needs to read its own cell.
                    for (int i = Sel(a0, _ou); i <= Sel(a1, _ou); i++)
                        for (int j = Sel(b0, _ov); j <= Sel(b1, _ov); j++)
                        {
                            int k = i * _n + j;
                            if (_isi[k] == null) _isi[k] = new List<int>();
                            _isi[k].Add(f);
                        }
                }
            }

            /// <summary>
            /// Clamping puts points on or beyond the far border into the last cell and keeps
            /// indices valid.
            /// </summary>
            int Sel(double x, double o) { return Math.Max(0, Math.Min(_n - 1, (int)Math.Floor((x - o) / _sel))); }

            /// <summary>Benar bila titik m terhalang muka lain (bukan milik tepinya) dari depan dan dari belakang.</summary>
            public bool Tertutup(double[] m, List<int> milik, double jarak)
            {
                List<int> calon = _isi[Sel(m[_u], _ou) * _n + Sel(m[_v], _ov)];
                if (calon == null) return false;
                bool depan = false, belakang = false;
                foreach (int f in calon)
                {
                    if (milik.Contains(f)) continue;
                    double h;
                    if (!Tembus(f, m, out h)) continue;
                    // Hits farther than jarak on the positive side of the axis count as in front,
                    // and those on the negative side as behind. Hits within jarak count as
                    // neither.
                    if (h > jarak) depan = true;
                    else if (h < -jarak) belakang = true;
                    // Occlusion needs hits on both sides; one-sided hits leave the edge visible.
                    if (depan && belakang) return true;
                }
                return false;
            }

            /// <summary>Garis lewat m sejajar sumbu menembus segitiga f di ketinggian m + h.</summary>
            bool Tembus(int f, double[] m, out double h)
            {
                h = 0;
                double[] a = _p[_t[f][0]], b = _p[_t[f][1]], c = _p[_t[f][2]];
                double x = m[_u], y = m[_v];
                // d is the determinant of the triangle in the u,v plane; near zero means the
                // triangle is seen edge-on and cannot be hit.
                double d = (b[_v] - c[_v]) * (a[_u] - c[_u]) + (c[_u] - b[_u]) * (a[_v] - c[_v]);
                if (Math.Abs(d) < 1e-18) return false;
                // Example: for a=(0,0), b=(1,0), c=(0,1) and m at (0.25,0.25), d is 1, l1 is 0.5,
                // l2 is 0.25 and l3 is 0.25.
                double l1 = ((b[_v] - c[_v]) * (x - c[_u]) + (c[_u] - b[_u]) * (y - c[_v])) / d;
                double l2 = ((c[_v] - a[_v]) * (x - c[_u]) + (a[_u] - c[_u]) * (y - c[_v])) / d;
                double l3 = 1 - l1 - l2;
                const double e = 1e-9;
                // The small tolerance lets points on a triangle's border count as inside.
                if (l1 < -e || l2 < -e || l3 < -e) return false;
                // h interpolates the axis coordinate at m from the three corners and subtracts m's
                // own, so its sign gives the side the surface lies on.
                h = l1 * a[_s] + l2 * b[_s] + l3 * c[_s] - m[_s];
                return true;
            }
        }

        #endregion
    }
}
