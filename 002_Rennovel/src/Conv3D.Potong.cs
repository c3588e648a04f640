/*
 * Slices a triangle mesh with a plane and turns the crossings into oriented 2D segments in the
 * plane's (u, v) frame. Kelompok joins segments whose endpoints lie within a tolerance, and Jumlah
 * uses its parent array to sum signed area and centroid moments per joined group. Kawasan
 * flood-fills triangles into coplanar regions across shared edges, and MukaDatar counts those
 * regions. Further helpers smooth, resample and re-orient point chains, and extract deduplicated
 * 2D edges for plan and view outputs. The extraction methods build on Muka and TepiArah.
 */
using System;
using System.Collections.Generic;

namespace Rennovel
{
    internal static partial class Conv3D
    {
        /// <summary>
        /// For each triangle, finds the signed offset of each vertex from the plane through q along
        /// n, and skips triangles with every vertex on one side. On each of the two crossing edges
        /// it interpolates the crossing point, takes it relative to q and projects it onto u and v.
        /// Each segment is stored as {x0, y0, x1, y1}.
        /// </summary>
        private static List<double[]> Potong(List<double[]> P, List<int[]> T, double[][] N,
            double[] q, double[] n, double[] u, double[] v)
        {
            var seg = new List<double[]>();
            var dj = new double[3];
            var seg4 = new double[4];
            for (int t = 0; t < T.Count; t++)
            {
                int[] tr = T[t];
                for (int d = 0; d < 3; d++)
                {
                    double[] p = P[tr[d]];
                    dj[d] = n[0] * (p[0] - q[0]) + n[1] * (p[1] - q[1]) + n[2] * (p[2] - q[2]);
                }
                // A vertex exactly on the plane counts as the nonnegative side, so a triangle that
                // only touches the plane at one vertex is skipped.
                bool lp0 = dj[0] >= 0, lp1 = dj[1] >= 0, lp2 = dj[2] >= 0;
                if (lp0 == lp1 && lp1 == lp2) continue;
                int k = 0;
                for (int e = 0; e < 3 && k < 2; e++)
                {
                    int f = (e + 1) % 3;
                    if ((dj[e] >= 0) == (dj[f] >= 0)) continue;
                    // Linear interpolation parameter along edge e to f: with dj[e] = 2 and dj[f] =
                    // -6, w = 2 / 8 = 0.25, a quarter of the way from pe to pf.
                    double w = dj[e] / (dj[e] - dj[f]);
                    double[] pe = P[tr[e]];
                    double[] pf = P[tr[f]];
                    double rx = pe[0] + (pf[0] - pe[0]) * w - q[0];
                    double ry = pe[1] + (pf[1] - pe[1]) * w - q[1];
                    double rz = pe[2] + (pf[2] - pe[2]) * w - q[2];
                    seg4[2 * k] = rx * u[0] + ry * u[1] + rz * u[2];
                    seg4[2 * k + 1] = rx * v[0] + ry * v[1] + rz * v[2];
                    k++;
                }
                // A partial segment is not emitted; seg4 is reused between triangles, so a stale
                // second point must not leak.
                if (k != 2) continue;
                double[] arah = Silang(n, N[t]);
                double ax = Dot(arah, u), ay = Dot(arah, v);
                // Swaps the endpoints when the segment runs against the projection of Silang(n,
                // N[t]). Every segment's direction then comes from the triangle's own N entry, not
                // from the order in which its edges were visited.
                if ((seg4[2] - seg4[0]) * ax + (seg4[3] - seg4[1]) * ay < 0)
                    seg.Add(new[] { seg4[2], seg4[3], seg4[0], seg4[1] });
                else
                    seg.Add(new[] { seg4[0], seg4[1], seg4[2], seg4[3] });
            }
            return seg;
        }

        /// <summary>
        /// Union-find over segments. Each endpoint is hashed into a grid of cells of side tolC. It
        /// is compared against the endpoints of segments already filed in the 3x3 block around its
        /// cell, and any pair within tolC is merged with Gabung. The returned parent array is meant
        /// for Akar.
        /// </summary>
        private static int[] Kelompok(List<double[]> seg, double tolC)
        {
            int m = seg.Count;
            var induk = new int[m];
            for (int t = 0; t < m; t++) induk[t] = t;
            var grid = new Dictionary<long, List<int>>();
            double tolC2 = tolC * tolC;
            for (int t = 0; t < m; t++)
                for (int u = 0; u < 2; u++)
                {
                    double px = seg[t][2 * u], py = seg[t][2 * u + 1];
                    // Because the cell side equals tolC, any point within tolC differs by at most
                    // one cell index per axis, so the 3x3 search cannot miss a match.
                    long kx = (long)Math.Floor(px / tolC);
                    long ky = (long)Math.Floor(py / tolC);
                    for (long dx = -1; dx <= 1; dx++)
                        for (long dy = -1; dy <= 1; dy++)
                        {
                            List<int> sel;
                            if (!grid.TryGetValue(KunciSel(kx + dx, ky + dy), out sel)) continue;
                            foreach (int r in sel)
                                for (int v = 0; v < 2; v++)
                                {
                                    double ex = seg[r][2 * v] - px, ey = seg[r][2 * v + 1] - py;
                                    // A cell entry names a whole segment, so both endpoints of r
                                    // are tested. For its second endpoint, segment t can meet its
                                    // own earlier entry and be merged with itself.
                                    if (ex * ex + ey * ey <= tolC2) Gabung(induk, t, r);
                                }
                        }
                    List<int> daf;
                    long ak = KunciSel(kx, ky);
                    if (!grid.TryGetValue(ak, out daf)) grid[ak] = daf = new List<int>();
                    daf.Add(t);
                }
            return induk;
        }

        /// <summary>
        /// Per group root, accumulates the shoelace cross product of each segment and its centroid
        /// moments. For the unit square traversed counterclockwise, pk[0] = 2 (twice the area) and
        /// pk[1] = 3, so the x centroid is pk[1] / (3 * pk[0]) = 0.5.
        /// </summary>
        private static Dictionary<int, double[]> Jumlah(List<double[]> seg, int[] induk)
        {
            var hasil = new Dictionary<int, double[]>();
            for (int t = 0; t < seg.Count; t++)
            {
                double[] s = seg[t];
                double px = s[0] * s[3] - s[2] * s[1];
                int akar = Akar(induk, t);
                double[] pk;
                if (!hasil.TryGetValue(akar, out pk)) hasil[akar] = pk = new double[3];
                pk[0] += px;
                pk[1] += (s[0] + s[2]) * px;
                pk[2] += (s[1] + s[3]) * px;
            }
            return hasil;
        }

        /// <summary>
        /// Packs two cell indices into one dictionary key by scaling kx by 4194304 and adding ky.
        /// </summary>
        private static long KunciSel(long kx, long ky) { return kx * 4194304L + ky; }

        /// <summary>
        /// True when p is within jarak of B.Pusat measured along B.N, lies within B.Jari + jarak of
        /// B.Pusat, and d has a component along B.N above 0.5 (within 60 degrees if both are unit
        /// length).
        /// </summary>
        private static bool DiUjung(double[] p, double[] d, Conv3D.Ujung B, double jarak)
        {
            double[] s = Kurang(B.Pusat, p);
            return Math.Abs(Dot(s, B.N)) <= jarak && Panjang(s) <= B.Jari + jarak
                && Math.Abs(Dot(d, B.N)) > 0.5;
        }

        /// <summary>
        /// Shoelace area and centroid of a closed 2D polygon, with coordinates taken relative to
        /// r[0] to limit cancellation. For (0,0), (2,0), (0,2): a = 4, luas = 2, sxa = 8, cx = 8 /
        /// 12 = 2/3. The polygon needs at least one vertex.
        /// </summary>
        private static void PusatLuas(double[][] r, out double luas, out double cx, out double cy)
        {
            int m = r.Length;
            double t0x = r[0][0], t0y = r[0][1];
            double a = 0, sxa = 0, sya = 0;
            for (int t = 0; t < m; t++)
            {
                double ex = r[t][0] - t0x, ey = r[t][1] - t0y;
                double fx = r[(t + 1) % m][0] - t0x, fy = r[(t + 1) % m][1] - t0y;
                double cp = ex * fy - fx * ey;
                a += cp;
                sxa += (ex + fx) * cp;
                sya += (ey + fy) * cp;
            }
            luas = Math.Abs(a) * 0.5;
            // A zero-area polygon has no defined centroid, so the first vertex is returned in
            // place of dividing by zero.
            if (Math.Abs(a) > 0) { cx = t0x + sxa / (3 * a); cy = t0y + sya / (3 * a); }
            else { cx = t0x; cy = t0y; }
        }

        /// <summary>
        /// Moving average with window radius k, clamped at the ends, so windows near the ends are
        /// asymmetric and shorter. The first and last points are kept as the same input arrays; k =
        /// 0 yields fresh copies of the interior points.
        /// </summary>
        private static double[][] Haluskan(List<double[]> j, int k)
        {
            var hasil = new double[j.Count][];
            for (int t = 0; t < j.Count; t++)
            {
                if (t == 0 || t == j.Count - 1) { hasil[t] = j[t]; continue; }
                int p = Math.Max(0, t - k), q = Math.Min(j.Count - 1, t + k);
                double sx = 0, sy = 0, sz = 0;
                for (int u = p; u <= q; u++) { sx += j[u][0]; sy += j[u][1]; sz += j[u][2]; }
                int b = q - p + 1;
                hasil[t] = new[] { sx / b, sy / b, sz / b };
            }
            return hasil;
        }

        /// <summary>
        /// Resamples a polyline into m points evenly spaced by arc length, using cumulative lengths
        /// in lek. For points at x = 0, 1, 3 and m = 3, sample 1 targets length 1.5, lands on
        /// segment 1 with f = 0.25, and gives x = 1.5. It needs at least two points and m of at
        /// least 2.
        /// </summary>
        private static double[][] Sampel(List<double[]> j, int m)
        {
            var lek = new double[j.Count];
            for (int t = 1; t < j.Count; t++)
                lek[t] = lek[t - 1] + Panjang(Kurang(j[t], j[t - 1]));
            var hasil = new double[m][];
            int fas = 0;
            for (int t = 0; t < m; t++)
            {
                double sas = lek[j.Count - 1] * t / (m - 1);   // panjang sasaran sampel ke-t
                while (fas < j.Count - 2 && lek[fas + 1] < sas) fas++;
                // A zero-length segment gives f = 0; the clamp guards against rounding outside the
                // segment.
                double pj = lek[fas + 1] - lek[fas];
                double f = pj > 0 ? (sas - lek[fas]) / pj : 0;
                f = Math.Max(0, Math.Min(1, f));
                double[] p = j[fas], q = j[fas + 1];
                hasil[t] = new[] { p[0] + (q[0] - p[0]) * f, p[1] + (q[1] - p[1]) * f, p[2] + (q[2] - p[2]) * f };
            }
            // The endpoints are pinned to the exact input points, so interpolation rounding cannot
            // move them.
            hasil[0] = j[0];
            hasil[m - 1] = j[j.Count - 1];
            return hasil;
        }

        /// <summary>
        /// Sums the triple products around c, which is twice the loop's area projected on arah. A
        /// negative sum reverses the vertex order. Otherwise the same array is returned, not a
        /// copy.
        /// </summary>
        private static double[][] Searah(double[][] g, double[] c, double[] arah)
        {
            double sum = 0;
            for (int t = 0; t < g.Length; t++)
                sum += Dot(Silang(Kurang(g[t], c), Kurang(g[(t + 1) % g.Length], c)), arah);
            if (sum >= 0) return g;
            var balik = new double[g.Length][];
            for (int t = 0; t < g.Length; t++) balik[t] = g[g.Length - 1 - t];
            return balik;
        }

        private static List<List<int>> Kawasan(List<double[]> P, List<int[]> T, double[][] N,
            double tolB)
        {
            return Kawasan(P, T, N, tolB, null);
        }

        /// <summary>
        /// Flood-fills triangles into regions through shared edges, using a map from Ek keys of
        /// each edge to the triangles that use it. Each region is measured against its seed's N
        /// entry and plane offset, not its neighbours', so tilt cannot drift across a long chain.
        /// Triangles with a null N entry belong to no region.
        /// </summary>
        private static List<List<int>> Kawasan(List<double[]> P, List<int[]> T, double[][] N,
            double tolB, Func<double[], double[], bool> keras)
        {
            int mP = P.Count;
            var perTepi = new Dictionary<long, List<int>>();
            for (int t = 0; t < T.Count; t++)
                for (int d = 0; d < 3; d++)
                {
                    long kunci = Ek(T[t][d], T[t][(d + 1) % 3], mP);
                    List<int> daf;
                    if (!perTepi.TryGetValue(kunci, out daf)) perTepi[kunci] = daf = new List<int>();
                    daf.Add(t);
                }
            var kawasan = new int[T.Count];
            for (int t = 0; t < kawasan.Length; t++) kawasan[t] = -1;
            var kelompok = new List<List<int>>();
            for (int mula = 0; mula < T.Count; mula++)
            {
                if (kawasan[mula] >= 0 || N[mula] == null) continue;
                double[] nj = N[mula];
                double jj = Dot(nj, P[T[mula][0]]);
                var rang = new List<int>();
                var tumpukan = new Stack<int>();
                // A triangle is labelled when pushed, not when popped, so it can never enter the
                // stack twice.
                kawasan[mula] = kelompok.Count;
                tumpukan.Push(mula);
                while (tumpukan.Count > 0)
                {
                    int t = tumpukan.Pop();
                    rang.Add(t);
                    for (int d = 0; d < 3; d++)
                        foreach (int w in perTepi[Ek(T[t][d], T[t][(d + 1) % 3], mP)])
                        {
                            // Rejects neighbours already labelled (including t itself, which is
                            // listed on its own edges) and those whose N entry has a dot product
                            // below 0.99999 with the seed's.
                            if (kawasan[w] >= 0 || N[w] == null || Dot(N[w], nj) < 0.99999) continue;
                            if (Math.Abs(Dot(nj, P[T[w][0]]) - jj) > tolB
                                || Math.Abs(Dot(nj, P[T[w][1]]) - jj) > tolB
                                || Math.Abs(Dot(nj, P[T[w][2]]) - jj) > tolB) continue;
                            // When keras returns true for the two endpoints of the shared edge,
                            // flood filling does not cross that edge, even between coplanar
                            // triangles.
                            if (keras != null && keras(P[T[t][d]], P[T[t][(d + 1) % 3]])) continue;
                            kawasan[w] = kelompok.Count;
                            tumpukan.Push(w);
                        }
                }
                kelompok.Add(rang);
            }
            return kelompok;
        }

        private static double[] Tambah(double[] a, double[] b)
        { return new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }

        private static double[] Kali(double[] a, double s)
        { return new[] { a[0] * s, a[1] * s, a[2] * s }; }

        /// <summary>
        /// Lifts plane coordinates (x, y) back into space as o + x*u + y*v. When u and v are
        /// orthonormal, this undoes the projection in Potong.
        /// </summary>
        private static double[] Titik3(double[] o, double[] u, double[] v, double x, double y)
        {
            return new[] { o[0] + u[0] * x + v[0] * y, o[1] + u[1] * x + v[1] * y,
                o[2] + u[2] * x + v[2] * y };
        }

        /// <summary>
        /// Returns -1 when Siapkan fails; otherwise counts regions, using a plane tolerance 1e-5
        /// times the tolB it reports.
        /// </summary>
        public static int MukaDatar(double[] tri)
        {
            List<double[]> P; List<int[]> T; double[][] N; List<double> we; double tolB;
            if (!Siapkan(tri, out P, out T, out N, out we, out tolB)) return -1;
            return Kawasan(P, T, N, tolB * 1e-5).Count;
        }

        /// <summary>
        /// These overloads forward to Muka, setting its flag to true for MukaPoligon and false for
        /// MukaTanpaLubang, with the keras callback or null.
        /// </summary>
        public static double[][][][] MukaPoligon(double[] tri) { return Muka(tri, true, null); }
        public static double[][][][] MukaPoligon(double[] tri, Func<double[], double[], bool> keras) { return Muka(tri, true, keras); }
        public static double[][][][] MukaTanpaLubang(double[] tri) { return Muka(tri, false, null); }
        public static double[][][][] MukaTanpaLubang(double[] tri, Func<double[], double[], bool> keras) { return Muka(tri, false, keras); }

        /// <summary>
        /// Returns no edges when there are no faces or more than maksMuka. Otherwise it straightens
        /// each loop, drops edges shorter than minLen in x and y, and keeps only x and y of each
        /// endpoint.
        /// </summary>
        public static List<double[]> TepiDenah(double[] tri, double minLen, int maksMuka)
        {
            List<double[]> T = new List<double[]>();
            double[][][][] mk = MukaPoligon(tri);
            if (mk.Length == 0 || mk.Length > maksMuka) return T;
            var lihat = new HashSet<string>();
            double sel = Math.Max(minLen / 5.0, 1e-9);
            foreach (double[][][] bang in mk)
                foreach (double[][] gelung in bang)
                {
                    double[][] g = Luruskan(gelung);
                    for (int h = 0; h < g.Length; h++)
                    {
                        double[] a = g[h], b = g[(h + 1) % g.Length];
                        double ex = b[0] - a[0], ey = b[1] - a[1];
                        if (Math.Sqrt(ex * ex + ey * ey) < minLen) continue;
                        // Endpoints are snapped to cells of minLen / 5 for deduplication. With
                        // minLen = 1, both (1.03, 2) and (0.97, 2) key as "5,10". The pair is
                        // ordered, so an edge shared by two faces in either direction is emitted
                        // once, with its first-seen unsnapped coordinates.
                        string ca = Math.Round(a[0] / sel) + "," + Math.Round(a[1] / sel);
                        string cb = Math.Round(b[0] / sel) + "," + Math.Round(b[1] / sel);
                        if (lihat.Add(string.CompareOrdinal(ca, cb) < 0 ? ca + "|" + cb : cb + "|" + ca))
                            T.Add(new[] { a[0], a[1], b[0], b[1] });
                    }
                }
            return T;
        }

        /// <summary>
        /// Drops vertices where the incoming and outgoing edges continue straight ahead. Each test
        /// uses the original neighbours, so a whole run of collinear points is removed. Loops under
        /// four vertices, and results under three, return the input unchanged.
        /// </summary>
        private static double[][] Luruskan(double[][] g)
        {
            if (g.Length < 4) return g;
            var lulus = new List<double[]>();
            for (int h = 0; h < g.Length; h++)
            {
                double[] a = g[(h + g.Length - 1) % g.Length], b = g[h], c = g[(h + 1) % g.Length];
                double ex = b[0] - a[0], ey = b[1] - a[1], ez = b[2] - a[2];
                double fx = c[0] - b[0], fy = c[1] - b[1], fz = c[2] - b[2];
                double px = ey * fz - ez * fy, py = ez * fx - ex * fz, pz = ex * fy - ey * fx;
                double p1 = Math.Sqrt(ex * ex + ey * ey + ez * ez), p2 = Math.Sqrt(fx * fx + fy * fy + fz * fz);
                // Straight means both edges have nonzero length, the sine of the turn angle is at
                // most 1e-9, and the edges point the same way; a reversal or a repeated point is
                // kept.
                bool lurus = p1 > 0 && p2 > 0
                    && Math.Sqrt(px * px + py * py + pz * pz) <= 1e-9 * p1 * p2
                    && ex * fx + ey * fy + ez * fz > 0;
                if (!lurus) lulus.Add(b);
            }
            return lulus.Count >= 3 ? lulus.ToArray() : g;
        }

        public static List<double[]> SiluetArah(double[] tri, int sumbu, double las, double rata)
        { return TepiArah(tri, sumbu, las, rata, false, 0); }

        public static List<double[]> SiluetKeluar(double[] tri, int sumbu, double las, double rata, double geser)
        { return TepiArah(tri, sumbu, las, rata, false, geser); }

        /// <summary>
        /// Each TepiArah segment holds two 3D points in six values. The horizontal coordinate is
        /// index 0 when sumbu is 1 and index 1 otherwise, while the vertical coordinate is always
        /// index 2. The same length filter and snapped, order-free deduplication as TepiDenah then
        /// apply.
        /// </summary>
        public static List<double[]> TepiTampak(double[] tri, int sumbu, double las, double rata, double minLen)
        {
            List<double[]> T = new List<double[]>();
            var lihat = new HashSet<string>();
            double sel = Math.Max(minLen / 5.0, 1e-9);
            int sd = (sumbu == 1) ? 0 : 1;
            foreach (double[] s in TepiArah(tri, sumbu, las, rata, true, 0))
            {
                double x1 = s[sd], y1 = s[2], x2 = s[3 + sd], y2 = s[5];
                if (Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) < minLen) continue;
                string ca = Math.Round(x1 / sel) + "," + Math.Round(y1 / sel);
                string cb = Math.Round(x2 / sel) + "," + Math.Round(y2 / sel);
                if (lihat.Add(string.CompareOrdinal(ca, cb) < 0 ? ca + "|" + cb : cb + "|" + ca))
                    T.Add(new[] { x1, y1, x2, y2 });
            }
            return T;
        }
    }
}
