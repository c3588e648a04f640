/*
 * Fits a two-cap sweep either by flattening its path and reading how far it rises between the
 * caps, or by choosing how the corners of profile A pair with those of profile B so that the
 * blended surface best matches slices of a triangle mesh. Naik uses UrutSeputar to give B the same
 * winding and a matching start vertex as A. PetaSudut scores corner pairs against mesh slices and
 * runs a dynamic program over each start offset of B. The 2D ring helpers prepare a slice ring:
 * MulaiDari picks its start, Sudut finds its corners and Sampel2 resamples it. Simpangan measures
 * point-to-triangle deviation, and PilihTemplat ranks template file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Autodesk.Revit.DB;

namespace Rennovel
{
    internal static partial class Conv3D
    {
        // Sapuan tanpa Bidang: jalur diratakan ke bidang datar yang sejajar kedua tutup profil, lalu dibaca naiknya.
        public static SapuanNaik Naik(Sapuan S, out string sebab)
        {
            sebab = "";
            // These early exits return null with sebab left empty, so the caller gets no reason;
            // only the later geometric checks set one.
            if (S == null || S.Bidang != null || S.Jalur == null || S.Jalur.Length < 4
                || S.ProfilA == null || S.ProfilB == null || S.ProfilA.Length < 3 || S.ProfilB.Length < 3)
                return null;
            // Newell normals are unit length, so the cross product below has length equal to the
            // sine of the angle between the caps.
            double[] cA = NormalPoligon(S.ProfilA), cB = NormalPoligon(S.ProfilB);
            if (cA == null || cB == null) return null;
            double[] N = Silang(cA, cB);                    // sejajar jalur datar
            // A length of 0.05 means the cap normals are within about 2.9 degrees of each other,
            // too close to give a stable N.
            if (Panjang(N) < 0.05)
            {
                sebab = "kedua tutupnya sejajar, jadi bidang jalur datarnya tidak bisa dibaca";
                return null;
            }
            N = Satuan(N);
            // These are plain vertex averages, not area centroids, so unevenly spaced profile
            // vertices shift them.
            double[] padaA = RataTitik(S.ProfilA), padaB = RataTitik(S.ProfilB);
            double a = Dot(padaA, N), b = Dot(padaB, N);    // ketinggian naik kedua tutup profil di bidang jalur datar
            // b may be below a; only the size of the rise is checked here, and the normalisation
            // of U later works for either sign.
            if (Math.Abs(b - a) < S.JariMin * TAMBAL_LUAS_MAKS)
            {
                sebab = "profil ujungnya tidak terangkat dari bidang jalur";
                return null;
            }
            int n = S.Jalur.Length;
            double[][] J = new double[n][];
            double[] h = new double[n];
            for (int i = 0; i < n; i++)
            {
                // h keeps each node's original height before flattening; U is read from it later.
                h[i] = Dot(S.Jalur[i], N);
                J[i] = Tambah(S.Jalur[i], Kali(N, a - h[i])); // tiap titik jalur diratakan ke bidang jalur datar
            }
            J[0] = padaA;                                   // tutup jalur pertama & terakhir tetap di proyeksi profil
            // Cap B's centre is lowered by a - b along N so that it lies in the same flat plane as
            // cap A.
            J[n - 1] = Tambah(padaB, Kali(N, a - b));
            // Pinning the end heights to the cap heights makes U start at exactly 0.
            h[0] = a; h[n - 1] = b;
            double[] A = Satuan(Kurang(J[1], J[0])), B = Satuan(Kurang(J[n - 1], J[n - 2]));
            // Requiring |dot| of at least 0.97 lets each cap normal lean up to about 14 degrees
            // from the flattened end direction, in either sense.
            if (Math.Abs(Dot(cA, A)) < 0.97 || Math.Abs(Dot(cB, B)) < 0.97)
            {
                sebab = "tutupnya tidak tegak lurus jalur datarnya";
                return null;
            }
            double[] tau = new double[n];                   // panjang busur kumulatif sepanjang jalur
            for (int i = 1; i < n; i++) tau[i] = tau[i - 1] + Panjang(Kurang(J[i], J[i - 1]));
            // The negated test also rejects NaN, which would otherwise spread into every tau.
            if (!(tau[n - 1] > 0.0)) return null;
            double[] U = new double[n];
            double naik = 0;
            for (int i = 0; i < n; i++)
            {
                // tau[n-1] is divided last, so every earlier entry is divided by the full length;
                // the last entry becomes 1.
                tau[i] /= tau[n - 1];
                U[i] = Math.Max(0.0, Math.Min(1.0, (h[i] - a) / (b - a)));
                // U is made non-decreasing and naik records the largest drop, e.g. with a=0, b=2
                // and heights 0, 0.5, 0.4, 2 the values go 0, 0.25, 0.2, 1; the 0.2 is raised to
                // 0.25 and naik is 0.05.
                if (i > 0 && U[i] < U[i - 1]) { naik = Math.Max(naik, U[i - 1] - U[i]); U[i] = U[i - 1]; }
            }
            // Forced to 1 so the last node lands fully on profile B even if rounding left it
            // short.
            U[n - 1] = 1; // tutup jalur terakhir di profil B
            // A drop larger than a tenth of the total rise is treated as a path that goes up and
            // down rather than a blend.
            if (naik > 0.1)
            {
                sebab = "tinggi jalurnya naik-turun, bukan dicampur dari satu tutup ke tutup lain";
                return null;
            }
            return new SapuanNaik
            {
                N = N, Jalur = J, Tau = tau, U = U, ArahA = A, ArahB = B,
                Tinggi = b - a, ProfilA = S.ProfilA,
                ProfilB = UrutSeputar(S.ProfilA, padaA, A, S.ProfilB, padaB, B, N)
            };
        }

        // Dicermin ulang & diputar agar gelang tertutupnya searah arah proyeksi profil A, berawalan titik ujung terdekat dengan titik A.
        private static double[][] UrutSeputar(double[][] A, double[] cA, double[] tA, double[][] B, double[] cB, double[] tB, double[] n)
        {
            // Projects a ring into a 2D frame centred at c, with axis w across the path and N as
            // the second axis.
            System.Func<double[][], double[], double[], double[][]> dd = (g, c, w) =>
            {
                double[][] q = new double[g.Length][];
                for (int k = 0; k < g.Length; k++) { double[] d = Kurang(g[k], c); q[k] = new double[] { Dot(d, w), Dot(d, n) }; }
                return q;
            };
            // Each in-plane axis is perpendicular to both N and that cap's end direction, so both
            // rings are read in comparable frames.
            double[] A1 = Satuan(Silang(n, tA)), A2 = Satuan(Silang(n, tB));
            double[][] Da = dd(A, cA, A1), Db = dd(B, cB, A2);
            List<double[]> urutanB = new List<double[]>(B);
            // If the signed areas disagree, B is reversed; Db is reversed with it so that its
            // indices still match urutanB.
            if (Math.Sign(Luas2(Da)) != Math.Sign(Luas2(Db)))
            {
                urutanB.Reverse();
                Array.Reverse(Db);
            }
            // mulai dari titik ujung yang sudutnya paling dekat dengan sudut proyeksi pertama
            double sudut = Math.Atan2(Da[0][1], Da[0][0]);
            int mula = 0;
            double kecil = double.MaxValue;
            for (int i = 0; i < Db.Length; i++)
            {
                // IEEERemainder wraps the angle difference into [-π, π], e.g. angles 3.1 and -3.1
                // differ by 6.2, which wraps to about -0.08, so those vertices count as near.
                double c = Math.Abs(Math.IEEERemainder(Math.Atan2(Db[i][1], Db[i][0]) - sudut, 2 * Math.PI));
                if (c < kecil) { kecil = c; mula = i; }
            }
            double[][] Dp = new double[urutanB.Count][];
            // Rotates the (possibly reversed) B list so that the chosen vertex comes first while
            // keeping cyclic order.
            for (int i = 0; i < urutanB.Count; i++) Dp[i] = urutanB[(mula + i) % urutanB.Count];
            return Dp;
        }

        /// <summary>
        /// Newell's method: summing over edges gives the area-weighted normal even for slightly
        /// non-planar rings, and a zero vector, for example from collinear points, returns null.
        /// </summary>
        private static double[] NormalPoligon(double[][] p)
        {
            double[] n = new double[3];
            for (int i = 0; i < p.Length; i++)
            {
                double[] u = p[i], v = p[(i + 1) % p.Length];
                n[0] += (u[1] - v[1]) * (u[2] + v[2]);
                n[1] += (u[2] - v[2]) * (u[0] + v[0]);
                n[2] += (u[0] - v[0]) * (u[1] + v[1]);
            }
            return Panjang(n) > 0 ? Satuan(n) : null;
        }

        private static double[] RataTitik(double[][] p)
        {
            double[] s = new double[3];
            foreach (double[] q in p) s = Tambah(s, q);
            return Kali(s, 1.0 / p.Length);
        }

        // Sapuan dengan Bidang: pasangkan sudut profil A dan B sehingga permukaan di antaranya paling dekat
        // dengan irisan mesh tri di sepanjang jalur. simpang = simpangan terbesar irisan ke hasilnya.
        public static int[][] PetaSudut(double[] tri, Sapuan S, out double simpang)
        {
            // Any null return leaves simpang at double.MaxValue.
            simpang = double.MaxValue;
            if (S == null || S.Bidang == null || S.Jalur == null || S.Jalur.Length < 4 || S.ProfilA == null || S.ProfilB == null)
                return null;
            int na = S.ProfilA.Length, nb = S.ProfilB.Length;
            // The search below runs nb start offsets over an (na+1)×(nb+1) grid, with three steps
            // each and a sum over every slice, so the corner counts are capped.
            if (na < 3 || nb < 3 || na > PETA_SUDUT_MAKS || nb > PETA_SUDUT_MAKS) return null;
            List<double[]> titik;
            List<int[]> segitiga;
            double[][] normal;
            List<double> nilai;
            double skala;
            // Siapkan supplies the mesh data that Potong slices; if it fails, the result is null.
            if (!Siapkan(tri, out titik, out segitiga, out normal, out nilai, out skala)) return null;
            double[][] J = S.Jalur;
            int n = J.Length;
            double[] s = new double[n];
            for (int i = 1; i < n; i++) s[i] = s[i - 1] + Panjang(Kurang(J[i], J[i - 1]));
            if (!(s[n - 1] > 0.0)) return null;
            double[] X = Satuan(S.Bidang);
            double[][] Pa = Datar2(S.ProfilA, J, 0, X), Pb = Datar2(S.ProfilB, J, n - 1, X);
            int[] urutB = new int[nb];
            // If the projected caps wind in opposite senses, urutB reads B backwards, e.g. nb=4
            // gives 3, 2, 1, 0.
            bool balik = Math.Sign(Luas2(Pa)) != Math.Sign(Luas2(Pb));
            for (int i = 0; i < nb; i++) urutB[i] = balik ? nb - 1 - i : i;
            double r = 0;
            foreach (double[] p in Pa) r = Math.Max(r, Math.Sqrt(p[0] * p[0] + p[1] * p[1]));
            foreach (double[] p in Pb) r = Math.Max(r, Math.Sqrt(p[0] * p[0] + p[1] * p[1]));
            // 6.25 is 2.5 squared, so squared endpoint distances are compared against (2.5·r)²
            // without taking square roots.
            double batas = 6.25 * r * r; // ruas irisan di luar 2,5 × jari profil diabaikan

            // irisan mesh tegak lurus jalur di 16 titik sampel, ujung-ujungnya dilewati
            List<double> tIris = new List<double>();
            List<List<double[]>> ruasIris = new List<List<double[]>>();
            for (int x = 0; x < 16; x++)
            {
                double y = (x + 0.5) / 16.0;
                // Sample fractions are 1/32, 3/32, … 31/32; only the first (0.03125) and the last
                // (0.96875) fall outside [0.05, 0.95], leaving 14 slices.
                if (y < 0.05 || y > 0.95) continue;
                int z = 1;
                while (z < n - 2 && s[z] / s[n - 1] < y) z++;
                double[] u = Satuan(Kurang(J[z + 1], J[z - 1]));
                double[] w = Silang(X, u);
                List<double[]> ruas = new List<double[]>();
                foreach (double[] q in Potong(titik, segitiga, normal, J[z], u, X, w))
                    if (q[0] * q[0] + q[1] * q[1] < batas && q[2] * q[2] + q[3] * q[3] < batas) ruas.Add(q);
                if (ruas.Count == 0) continue;
                // The blend parameter is the arc-length fraction of node z itself, not the sample
                // fraction y, so it matches where the slice was actually taken.
                tIris.Add(s[z] / s[n - 1]);
                ruasIris.Add(ruas);
            }
            int m = tIris.Count;
            if (m < 3) return null;

            // biaya tiap pasangan sudut A-B: jumlah jarak garis campurannya ke irisan
            double[,] biaya = new double[na, nb];
            for (int i = 0; i < na; i++)
                for (int j = 0; j < nb; j++)
                {
                    double jum = 0;
                    double[] pa = Pa[i], pb = Pb[urutB[j]];
                    for (int k = 0; k < m; k++)
                    {
                        double t = tIris[k];
                        // Sums, over slices, the distance from the straight blend of corner pa
                        // towards corner pb to the nearest segment of that slice.
                        jum += KeSegmen((1 - t) * pa[0] + t * pb[0], (1 - t) * pa[1] + t * pb[1], ruasIris[k]);
                    }
                    biaya[i, j] = jum;
                }

            // pemrograman dinamis atas tiap geseran awal profil B; langkah: maju A, maju B, atau keduanya
            int[] langkahA = { 1, 0, 1 }, langkahB = { 0, 1, 1 };
            double terbaik = double.MaxValue;
            int[][] hasil = null;
            // Each offset geser fixes which B corner pairs with A corner 0, so every cyclic
            // alignment is tried.
            for (int geser = 0; geser < nb; geser++)
            {
                double[,] D = new double[na + 1, nb + 1];
                int[,] asal = new int[na + 1, nb + 1];
                for (int i = 0; i <= na; i++)
                    for (int j = 0; j <= nb; j++) { D[i, j] = double.MaxValue; asal[i, j] = -1; }
                // The start cell already pays for pair (0, geser).
                D[0, 0] = biaya[0, geser];
                for (int i = 0; i <= na; i++)
                    for (int j = 0; j <= nb; j++)
                    {
                        if (D[i, j] == double.MaxValue) continue;
                        for (int l = 0; l < 3; l++)
                        {
                            int i2 = i + langkahA[l], j2 = j + langkahB[l];
                            if (i2 > na || j2 > nb) continue;
                            // Indices are taken modulo the counts, so the step into row na or
                            // column nb wraps back to corner 0 or to the start offset, closing the
                            // loop.
                            double[] a0 = Pa[i % na], a1 = Pa[i2 % na];
                            double[] b0 = Pb[urutB[(geser + j) % nb]], b1 = Pb[urutB[(geser + j2) % nb]];
                            double c = D[i, j];
                            for (int k = 0; k < m; k++)
                            {
                                double t = tIris[k];
                                // The step cost blends the midpoints of the A edge and the B edge
                                // just crossed; on a single-side step one of the edges has zero
                                // length.
                                c += KeSegmen((1 - t) * (a0[0] + a1[0]) / 2 + t * (b0[0] + b1[0]) / 2,
                                              (1 - t) * (a0[1] + a1[1]) / 2 + t * (b0[1] + b1[1]) / 2, ruasIris[k]);
                            }
                            // The final cell (na, nb) is the start pair again, whose cost was
                            // already counted in D[0,0].
                            if (i2 != na || j2 != nb) c += biaya[i2 % na, (geser + j2) % nb];
                            if (c < D[i2, j2]) { D[i2, j2] = c; asal[i2, j2] = l; }
                        }
                    }
                // The strict comparison keeps the earliest offset when totals tie.
                if (D[na, nb] < terbaik)
                {
                    terbaik = D[na, nb];
                    List<int[]> pasang = new List<int[]>();
                    int pi = na, pj = nb;
                    // Backtracking records the cell each step left from, so the list includes (0,
                    // geser) and not the closing (na, nb); e.g. na=nb=3 with all diagonal steps
                    // gives three pairs.
                    while (pi != 0 || pj != 0)
                    {
                        int l = asal[pi, pj];
                        pi -= langkahA[l];
                        pj -= langkahB[l];
                        // B indices are mapped back through urutB, so the result refers to the
                        // original ProfilB order.
                        pasang.Add(new int[] { pi % na, urutB[(geser + pj) % nb] });
                    }
                    pasang.Reverse();
                    hasil = pasang.ToArray();
                }
            }
            if (hasil == null) return null;

            double mak = 0;
            for (int k = 0; k < m; k++)
            {
                double t = tIris[k];
                double[][] poli = new double[hasil.Length][];
                // For each slice, the paired corners are blended at that slice's t into a closed
                // polygon.
                for (int h = 0; h < hasil.Length; h++)
                {
                    double[] pa = Pa[hasil[h][0]], pb = Pb[hasil[h][1]];
                    poli[h] = new double[] { (1 - t) * pa[0] + t * pb[0], (1 - t) * pa[1] + t * pb[1] };
                }
                foreach (double[] q in ruasIris[k])
                    mak = Math.Max(mak, Math.Max(KePoligon(q[0], q[1], poli), KePoligon(q[2], q[3], poli)));
            }
            simpang = mak;
            return hasil;
        }

        // Proyeksi profil ke bidang 2D di simpul jalur ke-k: sumbu X dan silang X dengan singgung jalur, berpusat di rata-rata titik.
        private static double[][] Datar2(double[][] g, double[][] J, int k, double[] X)
        {
            int n = J.Length;
            // The tangent is a central difference clamped at the ends, so k=0 uses J[1]-J[0] and
            // the last node uses its final edge.
            double[] u = Satuan(Kurang(J[Math.Min(k + 1, n - 1)], J[Math.Max(k - 1, 0)])), v = Silang(X, u);
            double[] o = new double[3];
            foreach (double[] p in g) o = Tambah(o, p);
            o = Kali(o, 1.0 / g.Length);
            double[][] q = new double[g.Length][];
            // Coordinates are relative to the ring's vertex average, so both caps are compared
            // about their own centres.
            for (int i = 0; i < g.Length; i++) { double[] d = Kurang(g[i], o); q[i] = new double[] { Dot(d, X), Dot(d, v) }; }
            return q;
        }
        // Luas bertanda poligon 2D (berlawanan-jam = positif)
        private static double Luas2(double[][] p)
        {
            double s = 0;
            for (int i = 0; i < p.Length; i++) { double[] a = p[i], b = p[(i + 1) % p.Length]; s += a[0] * b[1] - b[0] * a[1]; }
            return s / 2;
        }

        // Jarak titik ke ruas, ke kumpulan ruas, dan ke poligon tertutup
        private static double KeRuas2D(double x, double y, double ax, double ay, double bx, double by)
        {
            // The projection parameter is clamped to [0, 1] so points beyond either end measure to
            // the endpoint; a zero-length segment measures to a.
            double vx = bx - ax, vy = by - ay, t = vx * vx + vy * vy, q = t > 0 ? Math.Max(0, Math.Min(1, ((x - ax) * vx + (y - ay) * vy) / t)) : 0;
            double a = x - (ax + q * vx), b = y - (ay + q * vy);
            return Math.Sqrt(a * a + b * b);
        }

        private static double KeSegmen(double x, double y, List<double[]> seg)
        {
            // An empty segment list gives double.MaxValue.
            double t = double.MaxValue;
            foreach (double[] s in seg) t = Math.Min(t, KeRuas2D(x, y, s[0], s[1], s[2], s[3]));
            return t;
        }

        private static double KePoligon(double x, double y, double[][] p)
        {
            double t = double.MaxValue;
            // The modulo includes the closing edge from the last vertex back to the first.
            for (int i = 0; i < p.Length; i++)
            {
                double[] a = p[i], b = p[(i + 1) % p.Length];
                t = Math.Min(t, KeRuas2D(x, y, a[0], a[1], b[0], b[1]));
            }
            return t;
        }

        private static double[][] Datar(Iris r, int M)
        {
            double[][] sky = MulaiDari(r.Gelang, r.Cx, r.Cy); // mulai dari perpotongan terjauh di kanan pusat
            // The corner tolerance scales with ring size, e.g. an area of 100 gives 10 × 0.003 =
            // 0.03.
            return Sampel2(sky, Sudut(sky, Math.Sqrt(r.Luas) * 0.003), M);
        }

        private static double[][] Titik3D(Iris r, int M)
        {
            double[][] g = Datar(r, M);
            // Datar yields null when the ring has no positive perimeter.
            if (g == null) return null;
            double[][] P = new double[M][];
            for (int i = 0; i < M; i++) P[i] = Titik3(r.Q, r.U, r.V, g[i][0], g[i][1]);
            return P;
        }

        // Benar bila ada dua tepi poligon yang saling memotong
        private static bool Bersilang(double[][] g)
        {
            int n = g.Length;
            for (int i = 0; i < n; i++)
            {
                double[] a = g[i], b = g[(i + 1) % n];
                // Starting at i+2 skips the edge that shares a vertex with edge i.
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue; // tepi saling berbagi ujung
                    double[] c = g[j], d = g[(j + 1) % n];
                    double d1 = Silang2(a, b, c), d2 = Silang2(a, b, d), d3 = Silang2(c, d, a), d4 = Silang2(c, d, b);
                    // Strict signs mean that touching or collinear edges do not count as a
                    // crossing.
                    if (d1 * d2 < 0 && d3 * d4 < 0) return true;
                }
            }
            return false;
        }

        // Hasil kali silang 2D (b - a) × (c - a); positif bila a, b, c berlawanan-jam
        private static double Silang2(double[] a, double[] b, double[] c)
        {
            return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
        }

        private static double[][] MulaiDari(double[][] g, double cx, double cy)
        {
            int n = g.Length;
            int sisi = -1; double sjk = 0, box = 0;
            for (int i = 0; i < n; i++)
            {
                double[] a = g[i], b = g[(i + 1) % n];
                double ya = a[1] - cy, yb = b[1] - cy;
                // Edges entirely above or below the horizontal line through the centre are
                // skipped, as are edges with equal end heights, which includes edges lying on the
                // line.
                if ((ya > 0 && yb > 0) || (ya < 0 && yb < 0) || ya == yb) continue;
                double x = a[0] + (b[0] - a[0]) * (ya / (ya - yb));
                // sjk starts at 0, so only crossings strictly to the right of cx can be chosen,
                // and the farthest one wins.
                if (x - cx > sjk) { sjk = x - cx; sisi = i; box = x; }
            }
            List<double[]> H = new List<double[]>(n + 1);
            if (sisi < 0) // tak ada perpotongan di kanan pusat: mulai dari titik paling kanan
            {
                int m = 0;
                for (int i = 1; i < n; i++) if (g[i][0] > g[m][0]) m = i;
                for (int k = 0; k < n; k++) H.Add(g[(m + k) % n]);
                return H.ToArray();
            }
            H.Add(new double[] { box, cy });
            // The ring starts at the crossing point and runs round to the start of the crossed
            // edge, giving n+1 points; e.g. the square (±1,±1) centred at the origin starts at
            // (1,0) and ends at (1,-1).
            for (int k = 1; k <= n; k++) H.Add(g[(sisi + k) % n]);
            return H.ToArray();
        }

        private static List<int> Sudut(double[][] g, double eps)
        {
            int n = g.Length, A = 0; double jau = -1;
            // The vertex farthest from vertex 0 is the second anchor, which splits the closed ring
            // into two open runs.
            for (int i = 1; i < n; i++) { double d = Jarak(g[0], g[i]); if (d > jau) { jau = d; A = i; } }
            bool[] ada = new bool[n];
            ada[0] = ada[A] = true;
            Stack<int[]> antre = new Stack<int[]>();
            // The second run ends at index n, which is read modulo n as vertex 0 so the ring
            // closes.
            if (A > 0) { antre.Push(new int[] { 0, A }); antre.Push(new int[] { A, n }); }
            while (antre.Count > 0)
            {
                int[] s = antre.Pop();
                double[] a = g[s[0]], b = g[s[1] % n];
                int idx = -1; double bes = eps;
                for (int i = s[0] + 1; i < s[1]; i++)
                {
                    double d = KeRuas(g[i], a, b);
                    if (d > bes) { bes = d; idx = i; }
                }
                // A vertex is kept only if it lies strictly farther than eps from the chord; each
                // split pushes both halves for further checking.
                if (idx >= 0) { ada[idx] = true; antre.Push(new int[] { s[0], idx }); antre.Push(new int[] { idx, s[1] }); }
            }
            List<int> soal = new List<int>();
            // Indices come out sorted and always include 0.
            for (int i = 0; i < n; i++) if (ada[i]) soal.Add(i);
            return soal;
        }

        private static double[][] Sampel2(double[][] g, List<int> sudut, int M)
        {
            int n = g.Length;
            double[] s = new double[n + 1];
            // The cumulative length includes the closing edge, so s[n] is the full perimeter.
            for (int i = 0; i < n; i++) s[i + 1] = s[i] + Jarak(g[i], g[(i + 1) % n]);
            double P = s[n];
            if (!(P > 0)) return null;
            double[][] U = new double[M][];
            int at = 0;
            for (int j = 0; j < M; j++)
            {
                // Samples are spaced evenly along the perimeter from g[0]; the sample at the full
                // perimeter is not included because it would repeat the start.
                double t = P * j / M;
                while (at < n - 1 && s[at + 1] < t) at++;
                // A zero-length edge gives u = 0 and reuses its start point.
                double seg = s[at + 1] - s[at], u = seg > 0 ? (t - s[at]) / seg : 0;
                double[] a = g[at], b = g[(at + 1) % n];
                U[j] = new double[] { a[0] + (b[0] - a[0]) * u, a[1] + (b[1] - a[1]) * u };
            }
            bool[] ada = new bool[M];
            // Slot 0 is reserved because it already holds g[0].
            ada[0] = true;
            foreach (int i in sudut)
            {
                if (i == 0) continue;
                // Each corner replaces its nearest sample, e.g. P=10, M=20 and a corner at arc
                // length 3.26 give j = round(6.52) = 7; a slot already taken or one that rounds to
                // M is skipped.
                int j = (int)Math.Round(s[i] / P * M);
                if (j > 0 && j < M && !ada[j]) { ada[j] = true; U[j] = g[i]; }
            }
            return U;
        }

        private static double LuasBertanda(double[][] g)
        {
            double s = 0;
            // Shoelace sum, positive for counter-clockwise order.
            for (int i = 0; i < g.Length; i++) { double[] a = g[i], b = g[(i + 1) % g.Length]; s += a[0] * b[1] - b[0] * a[1]; }
            return s / 2;
        }

        private static double Panjang2(double[] s)
        {
            // Length of a segment stored as x0, y0, x1, y1.
            double dx = s[2] - s[0], dy = s[3] - s[1]; return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double KeRuas(double[] p, double[] a, double[] b)
        {
            // Point-to-segment distance with the projection clamped to the segment; a zero-length
            // segment measures to a.
            double dx = b[0] - a[0], dy = b[1] - a[1]; double t = dx * dx + dy * dy; double u = t > 0 ? ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / t : 0; u = Math.Max(0, Math.Min(1, u)); double ex = a[0] + dx * u - p[0], ey = a[1] + dy * u - p[1]; return Math.Sqrt(ex * ex + ey * ey);
        }

        // Simpangan terbesar titik contoh (x, y, z berurutan) ke segitiga muka (9 angka tiap segitiga): jarak terdekat ke tiap segitiga.
        public static double Simpangan(double[] contoh, double[] muka, int maks)
        {
            if (contoh == null || muka == null || contoh.Length < 3 || muka.Length < 9) return double.MaxValue;
            int n = contoh.Length / 3;
            // The integer stride thins the samples, e.g. n=1000 and maks=300 give a stride of 3
            // and 334 points checked; a maks of zero or less gives a stride of n.
            int jeda = Math.Max(1, n / Math.Max(1, maks));
            double mak = 0;
            for (int c = 0; c < n; c += jeda)
            {
                double px = contoh[c * 3], py = contoh[c * 3 + 1], pz = contoh[c * 3 + 2];
                double terdekat = double.MaxValue;
                // Trailing values that do not fill a whole triangle are ignored.
                for (int t = 0; t + 8 < muka.Length; t += 9)
                {
                    double d = JarakSegitiga2(px, py, pz, muka, t);
                    if (d < terdekat) terdekat = d;
                }
                if (terdekat > mak) mak = terdekat;
            }
            // Squared distances are compared throughout and the root is taken once at the end.
            return Math.Sqrt(mak);
        }

        // Kuadrat jarak titik ke segitiga m[t..t+8]
        private static double JarakSegitiga2(double px, double py, double pz, double[] m, int t)
        {
            double ax = m[t], ay = m[t + 1], az = m[t + 2], bx = m[t + 3], by = m[t + 4], bz = m[t + 5], cx = m[t + 6], cy = m[t + 7], cz = m[t + 8];
            double e0x = bx - ax, e0y = by - ay, e0z = bz - az, e1x = cx - ax, e1y = cy - ay, e1z = cz - az;
            double vx = px - ax, vy = py - ay, vz = pz - az;
            double d1 = e0x * vx + e0y * vy + e0z * vz, d2 = e1x * vx + e1y * vy + e1z * vz;
            double qx, qy, qz;
            // The closest point is chosen by region: each vertex, then each edge, then the
            // interior through barycentric weights, testing dot products so that no square roots
            // are needed.
            if (d1 <= 0 && d2 <= 0) { qx = ax; qy = ay; qz = az; }
            else
            {
                double ux = px - bx, uy = py - by, uz = pz - bz;
                double d3 = e0x * ux + e0y * uy + e0z * uz, d4 = e1x * ux + e1y * uy + e1z * uz;
                double wx = px - cx, wy = py - cy, wz = pz - cz;
                double d5 = e0x * wx + e0y * wy + e0z * wz, d6 = e1x * wx + e1y * wy + e1z * wz;
                double vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
                if (d3 >= 0 && d4 <= d3) { qx = bx; qy = by; qz = bz; }
                else if (d6 >= 0 && d5 <= d6) { qx = cx; qy = cy; qz = cz; }
                else if (vc <= 0 && d1 >= 0 && d3 <= 0) { double w = d1 / (d1 - d3); qx = ax + w * e0x; qy = ay + w * e0y; qz = az + w * e0z; }
                else if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); qx = ax + w * e1x; qy = ay + w * e1y; qz = az + w * e1z; }
                else if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { double w = (d4 - d3) / (d4 - d3 + (d5 - d6)); qx = bx + w * (cx - bx); qy = by + w * (cy - by); qz = bz + w * (cz - bz); }
                else
                {
                    // A degenerate triangle with zero total weight returns double.MaxValue, so it
                    // never becomes the nearest while any other triangle is valid.
                    double den = va + vb + vc; if (!(Math.Abs(den) > 0)) return double.MaxValue;
                    double w2 = vb / den, w3 = vc / den;
                    qx = ax + e0x * w2 + e1x * w3; qy = ay + e0y * w2 + e1y * w3; qz = az + e0z * w2 + e1z * w3;
                }
            }
            double dx = px - qx, dy = py - qy, dz = pz - qz;
            return dx * dx + dy * dy + dz * dz;
        }

        // Pilih templat famili "generic model": yang bernama metric didahulukan, lalu yang namanya terpendek.
        public static int PilihTemplat(string[] jalur)
        {
            if (jalur == null) return -1;
            int terbaik = -1;
            int skor = int.MinValue;
            for (int i = 0; i < jalur.Length; i++)
            {
                string nama = "";
                // Entries whose names cannot be read are skipped instead of ending the search.
                try { nama = Path.GetFileNameWithoutExtension(jalur[i]) ?? ""; } catch { continue; }
                string dasar = Huruf(nama);
                // Matching runs on letters only in lower case, so "Generic Model" and
                // "generic_model" both pass.
                if (dasar.IndexOf("genericmodel", StringComparison.Ordinal) < 0) continue;
                int s = -dasar.Length; // nama terpendek didahulukan
                // The metric bonus outranks a shorter name only when TAMPAK_MAKS exceeds the
                // difference in letter counts, e.g. "genericmodel" (−12) against
                // "metricgenericmodel" (−18 plus the bonus).
                if (dasar.IndexOf("metric", StringComparison.Ordinal) >= 0) s += TAMPAK_MAKS;
                // The strict comparison keeps the first entry on a tie; -1 is returned when no
                // name matches.
                if (s > skor) { skor = s; terbaik = i; }
            }
            return terbaik;
        }

        private static string Huruf(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            char[] c = new char[s.Length];
            int n = 0;
            foreach (char ch in s)
                if (char.IsLetter(ch)) c[n++] = char.ToLowerInvariant(ch);
            return new string(c, 0, n);
        }

        private static long sf(long x) { return x; }
        private static int sg(int x) { return x; }
    }
}
