/*
 * Geometry and formatting helpers for a 3D conversion. Line segments are welded at nearby
 * endpoints, walked into chains, simplified and emitted again as segments. Triangle soups are
 * measured by bounding-box diagonal and area, and Muka groups welded faces into regions that
 * Poligon turns into boundary loops (outer loop first, holes after) through Gelangkan, falling
 * back to single triangles where the boundary is not a clean set of loops. The rest are stateless
 * helpers: a drop count, a majority vote, a family budget, reason strings joined by a separator,
 * and edge colors picked or darkened by luminance.
 */
namespace Rennovel
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Forms;
    using Autodesk.Revit.DB;

    static partial class Conv3D
    {
        /// <summary>
        /// Takes segments as six doubles each (two endpoints) and returns the same layout.
        /// Endpoints within distance las are merged into one node at their average position.
        /// Segments are then walked into chains through nodes of degree two, each chain is thinned
        /// by DP3 with tolerance tol, and each kept span is shifted by the average of its segments'
        /// three-value entries in arah, when arah is given.
        /// </summary>
        public static double[] RantaiRuas(double[] seg, double[] arah,
            double las, double tol)
        {
            // A non-positive or NaN las fails the test and returns the input array itself. Values
            // past the last full group of six are ignored.
            if (seg == null || seg.Length < 6 || !(las > 0.0)) return seg;
            int m = seg.Length / 6;
            int sisi = 2 * m;

            // Union-find over the 2m endpoints: endpoint i is coordinate offset (i/2)*6 + (i%2)*3,
            // so the even index is a segment's start and the odd index its end.
            int[] akar = new int[sisi];
            for (int i = 0; i < sisi; i++) akar[i] = i;
            Func<int, int> cari = null;
            cari = delegate(int z)
            {
                // Path halving: each step points z at its grandparent, which keeps later lookups
                // short.
                while (akar[z] != z) { akar[z] = akar[akar[z]]; z = akar[z]; }
                return z;
            };
            // Spatial hash with cell size las. Each endpoint is tested only against endpoints
            // already inserted, then inserted itself, so every pair is compared once.
            var kotak = new Dictionary<long, List<int>>();
            for (int i = 0; i < sisi; i++)
            {
                int a = (i / 2) * 6 + (i % 2) * 3;
                long kx = (long)Math.Floor(seg[a] / las);
                long ky = (long)Math.Floor(seg[a + 1] / las);
                long kz = (long)Math.Floor(seg[a + 2] / las);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            List<int> sel;
                            // Each cell index is masked to 21 bits and packed into one long. Cells
                            // whose indices differ by a multiple of 2^21 share a key, but the
                            // distance test below still decides every union.
                            if (!kotak.TryGetValue(((kx + dx) & 0x1FFFFF) << 42
                                | ((ky + dy) & 0x1FFFFF) << 21 | ((kz + dz) & 0x1FFFFF), out sel))
                                continue;
                            foreach (int j in sel)
                            {
                                int b = (j / 2) * 6 + (j % 2) * 3;
                                double ex = seg[a] - seg[b], ey = seg[a + 1] - seg[b + 1],
                                    ez = seg[a + 2] - seg[b + 2];
                                // Merging is transitive: A and C end up in one node when A is near
                                // B and B is near C, even if A and C are more than las apart.
                                if (ex * ex + ey * ey + ez * ez <= las * las)
                                    akar[cari(i)] = cari(j);
                            }
                        }
                long kunci = ((kx & 0x1FFFFF) << 42) | ((ky & 0x1FFFFF) << 21) | (kz & 0x1FFFFF);
                List<int> list;
                if (!kotak.TryGetValue(kunci, out list)) { list = new List<int>(); kotak[kunci] = list; }
                list.Add(i);
            }

            // Each union-find root becomes a compact node index s. titik first sums the member
            // coordinates and bil counts them, and the loop after this divides to give the
            // average. sim maps every endpoint to its node.
            var simpul = new Dictionary<int, int>();
            var titik = new List<double[]>();
            var bil = new List<int>();
            var sim = new int[sisi];
            for (int i = 0; i < sisi; i++)
            {
                int r = cari(i);
                int s;
                if (!simpul.TryGetValue(r, out s))
                {
                    s = titik.Count;
                    simpul[r] = s;
                    titik.Add(new double[] { 0, 0, 0 });
                    bil.Add(0);
                }
                int a = (i / 2) * 6 + (i % 2) * 3;
                titik[s][0] += seg[a]; titik[s][1] += seg[a + 1]; titik[s][2] += seg[a + 2];
                bil[s]++;
                sim[i] = s;
            }
            for (int s = 0; s < titik.Count; s++)
            { titik[s][0] /= bil[s]; titik[s][1] /= bil[s]; titik[s][2] /= bil[s]; }

            var simpulSeg = new List<int>[titik.Count];
            for (int s = 0; s < titik.Count; s++) simpulSeg[s] = new List<int>(2);
            for (int i = 0; i < m; i++)
            {
                int s1 = sim[2 * i], s2 = sim[2 * i + 1];
                // A segment whose two ends fell into the same node is left out of every adjacency
                // list, so it is never walked or emitted.
                if (s1 != s2) { simpulSeg[s1].Add(i); simpulSeg[s2].Add(i); }
            }

            var diguna = new bool[m];
            var hasil = new List<double>();
            var simpulAwal = new List<int>();
            // Nodes of degree other than two, meaning ends and junctions, are used as start points
            // first, so open chains run end to end. Degree-two nodes come afterwards only to pick
            // up closed loops that have no such node.
            for (int i = 0; i < titik.Count; i++)
                if (simpulSeg[i].Count != 2 && simpulSeg[i].Count > 0) simpulAwal.Add(i);
            for (int i = 0; i < titik.Count; i++)
                if (simpulSeg[i].Count == 2) simpulAwal.Add(i);

            foreach (int mula in simpulAwal)
                foreach (int segAwal in simpulSeg[mula])
                {
                    if (diguna[segAwal]) continue;
                    var jalur = new List<int> { mula };
                    var jalurSeg = new List<int>();
                    int sebelum = mula, skrg = segAwal;
                    // Walks from node to node. jalur collects nodes and jalurSeg collects
                    // segments, so jalur always holds one more entry than jalurSeg.
                    while (true)
                    {
                        diguna[skrg] = true;
                        jalurSeg.Add(skrg);
                        int lain = sim[2 * skrg] == sebelum ? sim[2 * skrg + 1] : sim[2 * skrg];
                        jalur.Add(lain);
                        // Stops on returning to the start (a closed loop, whose last node repeats
                        // the first), at a junction or end, or when the next segment was already
                        // walked.
                        if (lain == mula || simpulSeg[lain].Count != 2) break;
                        int nxt = simpulSeg[lain][0] == skrg ? simpulSeg[lain][1] : simpulSeg[lain][0];
                        if (diguna[nxt]) break;
                        sebelum = lain; skrg = nxt;
                    }
                    // simpan holds indices into jalur. Each consecutive pair becomes one output
                    // segment, so the segments between them are replaced by a straight span.
                    var simpan = DP3(jalur, titik, tol);
                    for (int t = 0; t + 1 < simpan.Count; t++)
                    {
                        double[] p = titik[jalur[simpan[t]]], q = titik[jalur[simpan[t + 1]]];
                        double gx = 0, gy = 0, gz = 0;
                        // The offset for a span is the mean of the arah entries of the original
                        // segments it covers. For example, a span covering two segments with z
                        // offsets 1 and 3 is shifted by 2 in z.
                        if (arah != null)
                        {
                            for (int u = simpan[t]; u < simpan[t + 1]; u++)
                            { gx += arah[3 * jalurSeg[u]]; gy += arah[3 * jalurSeg[u] + 1];
                              gz += arah[3 * jalurSeg[u] + 2]; }
                            int d2 = simpan[t + 1] - simpan[t];
                            gx /= d2; gy /= d2; gz /= d2;
                        }
                        hasil.Add(p[0] + gx); hasil.Add(p[1] + gy); hasil.Add(p[2] + gz);
                        hasil.Add(q[0] + gx); hasil.Add(q[1] + gy); hasil.Add(q[2] + gz);
                    }
                }
            return hasil.ToArray();
        }

        /// <summary>
        /// Iterative Douglas–Peucker over the points t[idx[k]]. It returns the sorted positions in
        /// idx that are kept; the first and last are always kept, and lists of two or fewer points
        /// are returned whole.
        /// </summary>
        private static List<int> DP3(List<int> idx, List<double[]> t, double tol)
        {
            int n = idx.Count;
            if (n <= 2)
            {
                var aw = new List<int>();
                for (int i = 0; i < n; i++) aw.Add(i);
                return aw;
            }
            var sim = new bool[n];
            sim[0] = sim[n - 1] = true;
            var tugas = new Stack<int[]>();
            tugas.Push(new int[] { 0, n - 1 });
            while (tugas.Count > 0)
            {
                var b = tugas.Pop();
                double[] pa = t[idx[b[0]]], pb = t[idx[b[1]]];
                double dx = pb[0] - pa[0], dy = pb[1] - pa[1], dz = pb[2] - pa[2];
                double panjang = dx * dx + dy * dy + dz * dz;
                int pak = -1;
                double rtj = tol;
                for (int i = b[0] + 1; i < b[1]; i++)
                {
                    double[] p = t[idx[i]];
                    double px = p[0] - pa[0], py = p[1] - pa[1], pz = p[2] - pa[2];
                    double d;
                    // When the span's end points coincide, as in a closed chain, the distance is
                    // measured to the start point instead of to a line.
                    if (panjang < 1e-24)
                        d = Math.Sqrt(px * px + py * py + pz * pz);
                    else
                    {
                        // The cross product of (p − pa) with (pb − pa) has length equal to the
                        // perpendicular distance times the chord length, so dividing its square by
                        // panjang and taking the root gives the distance.
                        double cx = py * dz - pz * dy, cy = pz * dx - px * dz,
                            cz = px * dy - py * dx;
                        d = Math.Sqrt((cx * cx + cy * cy + cz * cz) / panjang);
                    }
                    // rtj starts at tol, so only a point strictly farther than tol is split on,
                    // and the farthest such point wins.
                    if (d > rtj) { rtj = d; pak = i; }
                }
                if (pak >= 0)
                {
                    sim[pak] = true;
                    tugas.Push(new int[] { b[0], pak });
                    tugas.Push(new int[] { pak, b[1] });
                }
            }
            var keluar = new List<int>();
            for (int i = 0; i < n; i++) if (sim[i]) keluar.Add(i);
            return keluar;
        }

        /// <summary>
        /// Length of the diagonal of the axis-aligned bounding box over points stored as three
        /// doubles each. Trailing values that do not make a full point are skipped.
        /// </summary>
        public static double Diagonal(double[] tri)
        {
            if (tri == null || tri.Length < 3) return 0.0;
            double[] kecil = { double.MaxValue, double.MaxValue, double.MaxValue },
                besar = { double.MinValue, double.MinValue, double.MinValue };
            for (int b = 0; b + 2 < tri.Length; b += 3)
                for (int d = 0; d < 3; d++)
                {
                    kecil[d] = Math.Min(kecil[d], tri[b + d]);
                    besar[d] = Math.Max(besar[d], tri[b + d]);
                }
            return Math.Sqrt((besar[0] - kecil[0]) * (besar[0] - kecil[0])
                + (besar[1] - kecil[1]) * (besar[1] - kecil[1])
                + (besar[2] - kecil[2]) * (besar[2] - kecil[2]));
        }

        /// <summary>
        /// Number of items to drop: ceil(lebih / per), with per floored at 1, then clamped to
        /// between 1 and ada. For example, lebih 250 and per 100 give 3, and lebih 0 still gives 1.
        /// </summary>
        public static int JumlahBuang(long lebih, double per, int ada)
        {
            if (ada <= 0) return 0;
            double ikut = Math.Ceiling(lebih / Math.Max(1.0, per));
            return (int)Math.Max(1, Math.Min(ada, ikut));
        }

        /// <summary>
        /// Total area of triangles stored as nine doubles each, counting each distinct triangle
        /// once.
        /// </summary>
        public static double LuasUnik(double[] tri)
        {
            if (tri == null || tri.Length < 9) return 0.0;
            // Vertices are snapped to a grid of one millionth of the bounding diagonal, with 1e-12
            // as the floor, so near-equal coordinates give the same key.
            double las = Math.Max(Diagonal(tri) * 1e-6, 1e-12);
            double hasil = 0.0;
            var ada = new HashSet<string>();
            var d = new string[3];
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                for (int v = 0; v < 3; v++)
                    d[v] = ((long)Math.Round(tri[i + 3 * v] / las)).ToString(
                        CultureInfo.InvariantCulture) + ","
                        + ((long)Math.Round(tri[i + 3 * v + 1] / las)).ToString(CultureInfo.InvariantCulture)
                        + "," + ((long)Math.Round(tri[i + 3 * v + 2] / las)).ToString(
                        CultureInfo.InvariantCulture);
                // Sorting the three vertex strings makes the key independent of vertex order, so a
                // triangle listed again with reversed winding also counts as a duplicate.
                Array.Sort(d, StringComparer.Ordinal);
                if (!ada.Add(d[0] + ";" + d[1] + ";" + d[2])) continue;

                double ax = tri[i + 3] - tri[i], ay = tri[i + 4] - tri[i + 1],
                    az = tri[i + 5] - tri[i + 2],
                    bx = tri[i + 6] - tri[i], by = tri[i + 7] - tri[i + 1],
                    bz = tri[i + 8] - tri[i + 2];
                double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
                hasil += Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2.0;
            }
            return hasil;
        }

        /// <summary>
        /// Plain sum of triangle areas (half the length of the edge cross product), with no
        /// duplicate check.
        /// </summary>
        public static double LuasJala(double[] tri)
        {
            double jumlah = 0;
            if (tri == null) return 0;
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                double ax = tri[i + 3] - tri[i], ay = tri[i + 4] - tri[i + 1],
                    az = tri[i + 5] - tri[i + 2],
                    bx = tri[i + 6] - tri[i], by = tri[i + 7] - tri[i + 1],
                    bz = tri[i + 8] - tri[i + 2];
                double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
                jumlah += System.Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2.0;
            }
            return jumlah;
        }

        /// <summary>
        /// Returns polygons, each an array of loops of points: either one triangle or an outer loop
        /// followed by any hole loops. lubang allows holes and keras is passed through to Kawasan.
        /// </summary>
        private static double[][][][] Muka(double[] tri, bool lubang, Func<double[], double[], bool> keras)
        {
            var hasil = new List<double[][][]>();
            List<double[]> satu; int[] gantikan;
            if (!Satukan(tri, out satu, out gantikan)) return hasil.ToArray();
            double diag = Diag(tri);
            var muka = new List<int[]>();
            var normal = new List<double[]>();
            for (int i = 0; i + 2 < gantikan.Length; i += 3)
            {
                int a = gantikan[i], b = gantikan[i + 1], c = gantikan[i + 2];
                // Triangles that collapse after Satukan merges their vertices, or that Normal
                // rejects, are left out before any grouping.
                if (a == b || b == c || a == c) continue;
                var n = Normal(satu[a], satu[b], satu[c]);
                if (n == null) continue;
                muka.Add(new int[] { a, b, c });
                normal.Add(n);
            }
            if (muka.Count == 0) return hasil.ToArray();
            var arr = normal.ToArray();
            // The welded vertex count is passed to Ek, which builds the edge keys from it.
            int mulaiSimpul = satu.Count;
            foreach (var komp in Kawasan(satu, muka, arr, diag * 1e-5, keras))
                Poligon(satu, muka, arr, komp, mulaiSimpul, hasil, 0, lubang);
            return hasil.ToArray();
        }

        /// <summary>
        /// Turns one group of faces kw into output polygons. It recurses at most three levels
        /// through dalam and falls back to emitting single triangles.
        /// </summary>
        private static void Poligon(List<double[]> P, List<int[]> T, double[][] N,
            List<int> kw, int nv, List<double[][][]> hasil, int dalam, bool lubang)
        {
            if (kw.Count == 1) { Segitiga3(P, T, kw[0], hasil); return; }

            // Counts how many faces of the group use each edge key. A count of one marks an edge
            // on the group's boundary.
            var kerusakan = new Dictionary<long, int>();
            foreach (int f in kw)
                for (int j = 0; j < 3; j++)
                {
                    long e = Ek(T[f][j], T[f][(j + 1) % 3], nv);
                    int lama;
                    kerusakan.TryGetValue(e, out lama);
                    kerusakan[e] = lama + 1;
                }

            // Builds the directed boundary graph: keluar lists each vertex's successors and masuk
            // counts its predecessors, both following the faces' winding.
            var keluar = new Dictionary<int, List<int>>();
            var masuk = new Dictionary<int, int>();
            foreach (int f in kw)
                for (int j = 0; j < 3; j++)
                {
                    int u = T[f][j], v = T[f][(j + 1) % 3];
                    if (kerusakan[Ek(u, v, nv)] != 1) continue;   // hanya sisi tepi
                    List<int> lst;
                    if (!keluar.TryGetValue(u, out lst)) { lst = new List<int>(); keluar[u] = lst; }
                    lst.Add(v);
                    int hm;
                    masuk.TryGetValue(v, out hm);
                    masuk[v] = hm + 1;
                }
            // A vertex is irregular when it does not have exactly one boundary edge in and one
            // out. Such a vertex pinches or branches the boundary, so it cannot be traced as
            // simple loops.
            var bentuk_bengkok = new HashSet<int>();
            foreach (var bp in keluar)
            {
                int q;
                masuk.TryGetValue(bp.Key, out q);
                if (bp.Value.Count != 1 || q != 1) bentuk_bengkok.Add(bp.Key);
            }
            foreach (int v in masuk.Keys)
                if (!keluar.ContainsKey(v)) bentuk_bengkok.Add(v);

            if (bentuk_bengkok.Count == 0)
            {
                var g = Gelangkan(P, keluar, N[kw[0]], T.Count);
                // Loops are used only if Gelangkan succeeds and there is a single loop, or holes
                // are allowed. Otherwise the group falls through.
                if (g != null && (lubang || g.Length == 1)) { hasil.Add(g); return; }
            }

            // A clean boundary that was still rejected, or the depth limit, sends every face out
            // as its own triangle.
            if (bentuk_bengkok.Count == 0 || dalam >= 3)
                { foreach (int s in kw) Segitiga3(P, T, s, hasil); return; }

            // Faces touching an irregular vertex go out as triangles. The rest (pegun) are
            // regrouped and retried.
            var pegun = new List<int>();
            foreach (int s in kw)
                if (bentuk_bengkok.Contains(T[s][0]) || bentuk_bengkok.Contains(T[s][1])
                    || bentuk_bengkok.Contains(T[s][2]))
                    Segitiga3(P, T, s, hasil);
                else pegun.Add(s);

            var per = new Dictionary<long, List<int>>();
            foreach (int s in pegun)
                for (int j = 0; j < 3; j++)
                {
                    long e = Ek(T[s][j], T[s][(j + 1) % 3], nv);
                    List<int> lst;
                    if (!per.TryGetValue(e, out lst)) { lst = new List<int>(); per[e] = lst; }
                    lst.Add(s);
                }
            // Depth-first flood over the remaining faces, linking faces that share an edge key.
            // Each connected part is handed back to Poligon one level deeper.
            var lawatan = new HashSet<int>();
            foreach (int akar in pegun)
            {
                if (lawatan.Contains(akar)) continue;
                var komp = new List<int>();
                var longgok = new Stack<int>();
                longgok.Push(akar);
                lawatan.Add(akar);
                while (longgok.Count > 0)
                {
                    int s = longgok.Pop();
                    komp.Add(s);
                    for (int j = 0; j < 3; j++)
                        foreach (int x in per[Ek(T[s][j], T[s][(j + 1) % 3], nv)])
                            if (lawatan.Add(x)) longgok.Push(x);
                }
                Poligon(P, T, N, komp, nv, hasil, dalam + 1, lubang);
            }
        }

        private static void Segitiga3(List<double[]> P, List<int[]> T, int s, List<double[][][]> hasil)
        {
            hasil.Add(new double[][][] {
                new double[][] { P[T[s][0]], P[T[s][1]], P[T[s][2]] }});
        }

        /// <summary>
        /// Traces boundary loops from the successor map and orders them outer first. It returns
        /// null when a chain breaks, a loop runs too long or has fewer than three vertices, or the
        /// loops do not yield exactly one outer loop.
        /// </summary>
        private static double[][][] Gelangkan(List<double[]> P,
            Dictionary<int, List<int>> keluar, double[] n0, int batas)
        {
            var masuk = new Dictionary<int, int>();
            // Only the first successor is taken. Poligon calls this only when every vertex has
            // exactly one successor.
            foreach (var bp in keluar) masuk[bp.Key] = bp.Value[0];
            var gelang = new List<int[]>();
            var luas2 = new List<double>();
            while (masuk.Count > 0)
            {
                // Starting each loop at the smallest remaining vertex makes the output order
                // repeatable.
                int mula = int.MaxValue;
                foreach (int v in masuk.Keys) if (v < mula) mula = v;
                var g = new List<int>();
                int s = mula;
                while (true)
                {
                    int nx;
                    if (!masuk.TryGetValue(s, out nx)) return null;
                    masuk.Remove(s);
                    g.Add(s);
                    s = nx;
                    if (s == mula) break;
                    // batas is the face count. A walk longer than three times that is treated as a
                    // failure rather than looping on.
                    if (g.Count > batas * 3) return null;
                }
                if (g.Count < 3) return null;
                double[] lilit = { 0, 0, 0 };
                for (int k = 0; k < g.Count; k++)
                    lilit = Tambah(lilit, Silang(P[g[k]], P[g[(k + 1) % g.Count]]));
                gelang.Add(g.ToArray());
                // The sum of P[k] × P[k+1] around a closed loop is twice its vector area. Dotting
                // it with the first face's normal gives a signed area: positive when the loop
                // winds like the faces, as an outer loop does.
                luas2.Add(Dot(lilit, n0) / 2.0);
            }
            // Exactly one loop may have a positive (or NaN) signed area. It becomes element 0, and
            // the rest follow as holes in the order they were found.
            int luar = -1;
            for (int i = 0; i < gelang.Count; i++)
                if (!(luas2[i] <= 0.0))
                {
                    if (luar >= 0) return null;
                    luar = i;
                }
            if (luar < 0) return null;
            var hasil = new double[gelang.Count][][];
            int lubang = 1;
            for (int i = 0; i < gelang.Count; i++)
            {
                var g = new double[gelang[i].Length][];
                for (int j = 0; j < g.Length; j++) g[j] = P[gelang[i][j]];
                if (i == luar) hasil[0] = g; else hasil[lubang++] = g;
            }
            return hasil;
        }

        /// <summary>
        /// Returns the most frequent value if it occurs in at least 30% of n, otherwise gagal. For
        /// n = 10 and values {5,5,5,7}, 5 appears 3 times and 3·10 ≥ 10·3, so 5 is returned. In a
        /// tie, the value that first reached the top count wins.
        /// </summary>
        public static long Menang(IList<long> pilihan, int n, long gagal)
        {
            if (pilihan == null || n <= 0) return gagal;
            var kira = new Dictionary<long, int>();
            long menang = gagal;
            int kerataan = 0;
            foreach (long k in pilihan)
            {
                int v;
                kira.TryGetValue(k, out v);
                kira[k] = v = v + 1;
                if (v > kerataan) { kerataan = v; menang = k; }
            }
            return kerataan > 0 && kerataan * 10 >= n * 3 ? menang : gagal;
        }

        /// <summary>
        /// Family limit: the smaller of BATAS_FAMILY and what BATAS_TOTAL leaves after the reserve,
        /// but never below SINGGUNG_MAKS_DERAJAT.
        /// </summary>
        public static double BatasFamily(int nBenda)
        {
            return Math.Max(SINGGUNG_MAKS_DERAJAT,
                Math.Min(CmdConvert3D.BATAS_FAMILY, CmdConvert3D.BATAS_TOTAL - CadanganFamily(nBenda)));
        }

        /// <summary>
        /// Reserve grows linearly with the object count. For example, 1000 objects give 30 + 35 =
        /// 65.
        /// </summary>
        public static double CadanganFamily(int nBenda)
        {
            return 30.0 + 0.035 * Math.Max(0, nBenda);
        }

        /// <summary>
        /// True exactly when the remainder after the reserve is below SINGGUNG_MAKS_DERAJAT, which
        /// is the case where BatasFamily is held up by its floor.
        /// </summary>
        public static bool LewatJanji(int nBenda)
        {
            return CmdConvert3D.BATAS_TOTAL - CadanganFamily(nBenda) < SINGGUNG_MAKS_DERAJAT;
        }

        /// <summary>
        /// Shortest edge over all loops, including each loop's closing edge from last point to
        /// first. It returns double.MaxValue for null input or when no loop has two points.
        /// </summary>
        public static double RuasMin(double[][][] profil)
        {
            double min = double.MaxValue;
            if (profil == null) return min;
            foreach (double[][] g in profil)
            {
                if (g == null || g.Length < 2) continue;
                for (int i = 0; i < g.Length; i++)
                {
                    double[] s = g[i], seterusnya = g[(i + 1) % g.Length];
                    double dx = s[0] - seterusnya[0], dy = s[1] - seterusnya[1],
                        dz = s[2] - seterusnya[2];
                    double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (d < min) min = d;
                }
            }
            return min;
        }

        /// <summary>
        /// True when MukaDatar counts more than half of the nine-value triangles. Empty input or a
        /// zero count gives false.
        /// </summary>
        public static bool JalaSaja(double[] tri)
        {
            int muka = tri == null ? 0 : tri.Length / 9;
            if (muka <= 0) return false;
            int datar = MukaDatar(tri);
            if (datar <= 0) return false;
            return datar * 2 > muka;
        }

        /// <summary>
        /// Appends baru to the SAMBUNG_SEBAB-separated list lama unless an identical piece is
        /// already there. A null or empty baru leaves lama, or "" when lama is null.
        /// </summary>
        public static string TambahSebab(string lama, string baru)
        {
            if (string.IsNullOrEmpty(baru)) return lama ?? "";
            if (string.IsNullOrEmpty(lama)) return baru;
            foreach (string p in lama.Split(new string[] { SAMBUNG_SEBAB },
                StringSplitOptions.None))
                if (p == baru) return lama;
            return lama + SAMBUNG_SEBAB + baru;
        }

        /// <summary>
        /// Translates each separated piece with Lang.T and joins them with the translated
        /// separator.
        /// </summary>
        public static string TeksSebab(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var p = s.Split(new string[] { SAMBUNG_SEBAB }, StringSplitOptions.None);
            for (int i = 0; i < p.Length; i++) p[i] = Lang.T(p[i]);
            return string.Join(Lang.T(SAMBUNG_SEBAB), p);
        }

        /// <summary>
        /// The byte channels are summed as int, so nothing overflows. A colour is accepted only if
        /// the sum exceeds 24; (8,8,8) is rejected.
        /// </summary>
        public static bool WarnaBoleh(byte r, byte g, byte b)
        {
            return r + g + b > 24;
        }

        /// <summary>
        /// Picks the edge colour in priority order: material, then own colour, then line colour,
        /// each only if acceptable. Otherwise it returns a grey with every channel set to
        /// JALUR_TITIK.
        /// </summary>
        public static byte[] WarnaTepi(bool adaGaris, byte gr, byte gg, byte gb,
            byte[] mat, bool adaWarna, byte r, byte g, byte b)
        {
            if (mat != null && mat.Length >= 3 && WarnaBoleh(mat[0], mat[1], mat[2]))
                return new byte[] { mat[0], mat[1], mat[2] };
            if (adaWarna && WarnaBoleh(r, g, b)) return new byte[] { r, g, b };
            if (adaGaris && WarnaBoleh(gr, gg, gb)) return new byte[] { gr, gg, gb };
            return new byte[] { (byte)JALUR_TITIK, (byte)JALUR_TITIK, (byte)JALUR_TITIK };
        }

        public static byte[] WarnaHalus(byte[] muka)
        {
            // A missing or short face colour defaults to light grey before darkening.
            return Gelapkan(muka != null && muka.Length >= 3 ? muka : new byte[] { 192, 192, 192 });
        }

        /// <summary>
        /// Caps a colour's luminance at TERANG_TEPI. A null or short input is returned unchanged.
        /// </summary>
        public static byte[] Gelapkan(byte[] w)
        {
            if (w == null || w.Length < 3) return w;
            // Luminance with Rec. 709 weights, on the same 0–255 scale as the channels.
            double l = 0.2126 * w[0] + 0.7152 * w[1] + 0.0722 * w[2];
            if (l <= TERANG_TEPI) return new byte[] { w[0], w[1], w[2] };
            // Scaling all channels by one factor keeps their ratios. k is below 1 here, so the
            // byte casts cannot overflow.
            double k = TERANG_TEPI / l;
            return new byte[] { (byte)Math.Round(w[0] * k), (byte)Math.Round(w[1] * k),
                (byte)Math.Round(w[2] * k) };
        }

        /// <summary>
        /// Uses the layer colour only when its luminance is at most TERANG_LAPIS. Otherwise, or
        /// when it is missing, cadangan is returned.
        /// </summary>
        public static byte[] GarisTepi(byte[] lapis, byte[] cadangan)
        {
            if (lapis == null || lapis.Length < 3) return cadangan;
            double l = 0.2126 * lapis[0] + 0.7152 * lapis[1] + 0.0722 * lapis[2];
            if (l > TERANG_LAPIS) return cadangan;
            return new byte[] { lapis[0], lapis[1], lapis[2] };
        }

        public static long KodeWarna(byte r, byte g, byte b)
        {
            // Packs RGB as −2 − 0xRRGGBB, so every code lies between −2 and −16777217 and never
            // equals −1 or any non-negative value. For example, (1,2,3) gives −66053.
            return -2L - ((r << 16) | (g << 8) | b);
        }

        /// <summary>
        /// Inverse of KodeWarna. Codes above −2 or below the 24-bit range return false with all
        /// channels zero; −66053 gives back (1,2,3).
        /// </summary>
        public static bool WarnaKode(long kode, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (kode > -2L) return false;
            long p = -2L - kode;
            if (p > 0xFFFFFFL) return false;
            r = (byte)((p >> 16) & 0xFF);
            g = (byte)((p >> 8) & 0xFF);
            b = (byte)(p & 0xFF);
            return true;
        }

        /// <summary>
        /// Takes a box as min x, y, z then max x, y, z and returns bounds centred in X and Y with Z
        /// starting at 0. For example, {0,0,0,4,6,2} gives {−2,2,−3,3,0,2}.
        /// </summary>
        public static double[] Tepi(double[] kotak)
        {
            if (kotak == null || kotak.Length < 6) return null;
            double satu = (kotak[3] - kotak[0]) / 2.0, dua = (kotak[4] - kotak[1]) / 2.0;
            return new double[] { -satu, satu, -dua, dua, 0, kotak[5] - kotak[2] };
        }
    }
}
