/*
 * Traces the outer outline of a triangle mesh projected onto the XY plane and returns each outline
 * as a flat x,y polygon. Siluet rasterises the triangles into a boolean grid and flood-fills the
 * empty cells reachable from the border, so interior holes count as covered. It then walks the
 * cell edges between covered and outside cells into corner loops, simplifies them with DpTutup at
 * a tolerance that doubles until the vertex budget fits, and snaps the vertices onto nearby mesh
 * corners or edges collected by TitikTepi. PetaTepi welds 3D vertices and gathers face normals per
 * edge, which UkurBerisik and GarisNyata use to classify edges by fold angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennovel
{
    internal static partial class Conv3D
    {
        // Siluet: wilayah yang ditutupi jala pada bidang, dilipat dulu ke kisi (isi, tanpa lubang).
        // Tepi luarnya disusutkan lalu simpulnya ditempelkan kembali ke tepi jala.
        public static List<double[]> Siluet(List<double[]> jala, double sel, double tol, int maks,
            out double selAkhir, out double tolAkhir, out int tempel)
        {
            // Outputs are set first so that every early return still reports the starting cell
            // size, the starting tolerance and zero snapped vertices.
            selAkhir = sel; tolAkhir = tol; tempel = 0;
            var hasil = new List<double[]>();
            // A null mesh, or a cell size that is zero, negative or NaN, gives an empty list.
            if (jala == null || !(sel > 0)) return hasil;
            // Triangles are stored as 9 doubles (three x,y,z vertices), but the bounding box steps
            // by 3 and reads only x and y, so the outline lives in the XY plane.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var tri in jala)
                if (tri != null)
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        x0 = Math.Min(x0, tri[i]);     x1 = Math.Max(x1, tri[i]);
                        y0 = Math.Min(y0, tri[i + 1]); y1 = Math.Max(y1, tri[i + 1]);
                    }
            // If no coordinates were read, x1 is still below x0 and nothing is produced; a NaN
            // coordinate also fails this test.
            if (!(x1 >= x0)) return hasil;
            int nx, ny;
            while (true)
            {
                // The extra 3 cells leave room for an empty border around the mesh. SelKisi clamps
                // every index to 1..n-2, so row 0, column 0 and the last row and column are never
                // filled.
                nx = (int)Math.Ceiling((x1 - x0) / sel) + 3;
                ny = (int)Math.Ceiling((y1 - y0) / sel) + 3;
                // The grid is capped at 4,000,000 cells by growing the cell by 1.5x. Example: a
                // 4000×4000 extent at sel 1 needs 4003² cells, at 1.5 it needs 2670², and at 2.25
                // it needs 1781² = 3,171,961, which fits, so selAkhir is 2.25.
                if ((long)nx * ny <= 4000000L) break;
                sel *= 1.5;
            }
            selAkhir = sel;
            // The grid origin sits one cell below and to the left of the bounding box, so the mesh
            // starts in cell 1.
            double ox = x0 - sel, oy = y0 - sel;

            // Cells are indexed i + j*nx. IsiSegitiga marks cells crossed by the triangle edges
            // and cells whose centres lie inside a triangle.
            bool[] isi = new bool[nx * ny];
            foreach (var tri in jala)
                if (tri != null)
                    for (int i = 0; i + 8 < tri.Length; i += 9)
                        IsiSegitiga(isi, nx, ny, ox, oy, sel, tri[i], tri[i + 1], tri[i + 3], tri[i + 4], tri[i + 6], tri[i + 7]);

            // Petak yang terjangkau dari luar tanpa melewati petak isi; petak tak terjangkau
            // (lubang di dalam) dengan sendirinya ikut tertutup.
            bool[] luar = new bool[nx * ny];
            var jalur = new Queue<int>();
            // Cell 0 is always empty because of the clamped border, so it is a valid seed, and the
            // border ring connects it to every outside cell.
            luar[0] = true; jalur.Enqueue(0);
            while (jalur.Count > 0)
            {
                int c = jalur.Dequeue();
                // The flood fill is 4-connected, so two covered cells touching only at a corner
                // still block it.
                int ci = c % nx, cj = c / nx;
                for (int arah = 0; arah < 4; arah++)
                {
                    int i = ci + (arah == 0 ? -1 : arah == 1 ? 1 : 0);
                    int j = cj + (arah == 2 ? -1 : arah == 3 ? 1 : 0);
                    if (i < 0 || j < 0 || i >= nx || j >= ny) continue;
                    int d = i + j * nx;
                    if (isi[d] || luar[d]) continue;
                    luar[d] = true; jalur.Enqueue(d);
                }
            }
            // Loop vertices are grid corners, and there are nx+1 corners per row, so corner (i,j)
            // is encoded as i + j*pl.
            int pl = nx + 1;
            var ruasDari = new List<int>(); var ruasKe = new List<int>();
            var dari = new Dictionary<int, List<int>>();
            // The boundary ring is skipped because it is never filled. Only covered cells with an
            // outside neighbour emit edges.
            for (int j = 1; j < ny - 1; j++)
                for (int i = 1; i < nx - 1; i++)
                {
                    if (!isi[i + j * nx]) continue;
                    // The four edges go counter-clockwise around the covered cell with y up, so
                    // every emitted edge keeps the covered side on its left and the loops join
                    // head to tail.
                    if (luar[i + (j - 1) * nx]) Ruas(ruasDari, ruasKe, dari, i + j * pl, (i + 1) + j * pl);             // bawah
                    if (luar[(i + 1) + j * nx]) Ruas(ruasDari, ruasKe, dari, (i + 1) + j * pl, (i + 1) + (j + 1) * pl); // kanan
                    if (luar[i + (j + 1) * nx]) Ruas(ruasDari, ruasKe, dari, (i + 1) + (j + 1) * pl, i + (j + 1) * pl); // atas
                    if (luar[(i - 1) + j * nx]) Ruas(ruasDari, ruasKe, dari, i + (j + 1) * pl, i + j * pl);             // kiri
                }
            // Each edge is consumed once. A loop ends when it comes back to an edge that is
            // already used, or when the end corner has no outgoing edge.
            var terpakai = new bool[ruasDari.Count];
            var hasilMentah = new List<double[]>();
            for (int m = 0; m < ruasDari.Count; m++)
            {
                if (terpakai[m]) continue;
                var luk = new List<int>();
                int cur = m;
                while (!terpakai[cur])
                {
                    terpakai[cur] = true; luk.Add(ruasDari[cur]);
                    // The direction of the current edge is rebuilt from the encoded corners:
                    // column = index % pl, row = index / pl.
                    int dx = ruasKe[cur] % pl - ruasDari[cur] % pl, dy = ruasKe[cur] / pl - ruasDari[cur] / pl;
                    int nd = -1, sudut = int.MinValue;
                    // dari maps a start corner to the edges that leave it. Where two outlines
                    // touch at one corner, there are two candidates.
                    if (!dari.TryGetValue(ruasKe[cur], out List<int> cand)) break;
                    foreach (var c in cand)
                    {
                        int cx2 = ruasKe[c] % pl - ruasDari[c] % pl, cy = ruasKe[c] / pl - ruasDari[c] / pl;
                        // The candidate with the largest cross product wins. Example: heading
                        // (1,0), going up (0,1) gives 1, going straight (1,0) gives 0 and going
                        // down (0,-1) gives -1, so the walk turns up.
                        int cross = dx * cy - dy * cx2; // belok PALING KE KIRI
                        if (cross > sudut) { sudut = cross; nd = c; }
                    }
                    if (nd < 0) break;
                    cur = nd;
                }
                var luar2 = new List<double>();
                int sA = luk.Count;
                double luas = 0;
                // Each corner is looked at together with its predecessor and successor, wrapping
                // around the loop.
                for (int i = 0; i < sA; i++)
                {
                    int dpa = luk[(i + sA - 1) % sA], tgh = luk[i], blk = luk[(i + 1) % sA];
                    // The shoelace sum runs over every corner, including the ones dropped below,
                    // so luas is twice the signed area in cell units.
                    luas += (tgh % pl) * (double)(blk / pl) - (blk % pl) * (double)(tgh / pl);
                    int ax = tgh % pl - dpa % pl, ay2 = tgh / pl - dpa / pl, bx = blk % pl - tgh % pl, by = blk / pl - tgh / pl;
                    // A zero cross product means the corner lies on a straight run, so only real
                    // turns become polygon vertices, converted back to world units through ox, oy
                    // and sel.
                    if (ax * by - ay2 * bx == 0) continue; // titik tengah garis lurus
                    luar2.Add(ox + tgh % pl * sel); luar2.Add(oy + tgh / pl * sel);
                }
                // Loops under 4 cells of area, or with fewer than 3 turning corners, are
                // discarded.
                if (Math.Abs(luas) / 2d < 4 || luar2.Count < 6) continue;
                hasilMentah.Add(luar2.ToArray());
            }
            // Simplification is retried with a doubled tolerance until the total vertex count fits
            // maks, for at most LUBANG_TEPI_MAKS tries. Example: with maks 100 and tol 0.5, 180
            // vertices move to tol 1, then tol 2, and so on.
            for (int percobaan = 0; percobaan < LUBANG_TEPI_MAKS; percobaan++)
            {
                hasil.Clear(); int simpul = 0;
                foreach (var bentuk in hasilMentah)
                {
                    var dp = DpTutup(bentuk, tol);
                    if (dp.Length < 6) continue;
                    hasil.Add(dp); simpul += dp.Length / 2;
                }
                // A maks of zero or less disables the budget, so the first pass is kept.
                if (simpul <= maks || maks <= 0) break;
                tol *= 2;
            }
            tolAkhir = tol;
            // Snapping needs at least one shape; without one the empty list is returned before
            // building the edge lookups.
            if (hasil.Count == 0) return hasil;
            Dictionary<int, List<double>> titik = new Dictionary<int, List<double>>(), ruas = new Dictionary<int, List<double>>();
            // The lookups use the same grid, origin and cell size as the outline, so a vertex's
            // cell index is valid in both.
            TitikTepi(jala, isi, luar, nx, ny, ox, oy, sel, titik, ruas);
            for (int i = 0; i < hasil.Count; i++)
            {
                var hasilTempel = Tempel(hasil[i], titik, ruas, nx, ny, ox, oy, sel, out int ok);
                // Tempel returns null when snapping leaves fewer than three vertices or a
                // zero-area shape; the simplified shape is then kept unsnapped and adds nothing to
                // tempel.
                if (hasilTempel == null) continue;
                hasil[i] = hasilTempel;
                tempel += ok;
            }
            return hasil;
        }

        // Sudut dan ruas setiap segitiga jala yang jatuh di petak isi dekat bagian luar,
        // dikelompokkan per petak, untuk menempelkan simpul bentuk ke tepi jala.
        static void TitikTepi(List<double[]> jala, bool[] isi, bool[] luar, int nx, int ny,
            double ox, double oy, double sel,
            Dictionary<int, List<double>> titik, Dictionary<int, List<double>> ruas)
        {
            // The lookups are keyed by cell index. titik holds x,y pairs of triangle start
            // corners, and ruas holds x0,y0,x1,y1 segments, both only for covered cells within one
            // cell of the outside.
            foreach (var tri in jala)
            {
                if (tri == null) continue;
                for (int i = 0; i + 8 < tri.Length; i += 9)
                    for (int t = 0; t < 3; t++)
                    {
                        double x0 = tri[i + 3 * t], y0 = tri[i + 3 * t + 1];
                        double x1 = tri[i + 3 * ((t + 1) % 3)], y1 = tri[i + 3 * ((t + 1) % 3) + 1];
                        // Each of the three triangle edges contributes its start vertex, so every
                        // corner of the triangle is visited once per triangle.
                        int ci = SelKisi(x0, ox, sel, nx), cj = SelKisi(y0, oy, sel, ny);
                        int id = ci + cj * nx;
                        if (isi[id] && DekatLuar(luar, nx, ny, ci, cj))
                            Taruh(titik, id, x0, y0);
                        double panjang = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                        // Segments are sampled every half cell so that no crossed cell is skipped.
                        // Example: a length-3 edge with sel 1 gives bagi 6 and seven samples.
                        int bagi = Math.Max(1, (int)Math.Ceiling(panjang / (sel * 0.5)));
                        int ciAkhir = -1;
                        for (int s = 0; s <= bagi; s++)
                        {
                            double k = (double)s / bagi;
                            int i2 = SelKisi(x0 + (x1 - x0) * k, ox, sel, nx), j2 = SelKisi(y0 + (y1 - y0) * k, oy, sel, ny);
                            int id2 = i2 + j2 * nx;
                            // Consecutive samples in the same cell are collapsed so that a segment
                            // is usually stored once per cell it crosses.
                            if (id2 == ciAkhir) continue;   // jangan ulangi dari petak yang sama
                            ciAkhir = id2;
                            if (isi[id2] && DekatLuar(luar, nx, ny, i2, j2))
                                Taruh(ruas, id2, x0, y0, x1, y1);
                        }
                    }
            }
        }
        /// <summary>
        /// Values are appended flat under the cell key, so readers step by 2 for points and by 4
        /// for segments.
        /// </summary>
        static void Taruh(Dictionary<int, List<double>> d, int c, params double[] v)
        {
            if (!d.TryGetValue(c, out List<double> l)) { l = new List<double>(); d[c] = l; }
            l.AddRange(v);
        }

        /// <summary>
        /// Tests the 3×3 block around the cell, the cell itself included, for any outside cell, and
        /// ignores positions off the grid.
        /// </summary>
        static bool DekatLuar(bool[] luar, int nx, int ny, int ci, int cj)
        {
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    int i = ci + di, j = cj + dj;
                    if (i < 0 || j < 0 || i >= nx || j >= ny) continue;
                    if (luar[i + j * nx]) return true;
                }
            return false;
        }

        // Tiap simpul bentuk digeser ke titik tepi jala terdekat (sudut segitiga, atau titik
        // pada ruasnya) dalam jarak 1,5 petak. Simpul yang bergeser dihitung dalam kena.
        static double[] Tempel(double[] p, Dictionary<int, List<double>> dekat, Dictionary<int, List<double>> ruas,
            int nx, int ny, double ox, double oy, double sel, out int kena)
        {
            // Shape vertices sit on grid corners, so rounding gives the corner index c, and the
            // window c-2..c+1 covers the cells on each side of that corner.
            kena = 0;
            int n = p.Length / 2;
            var ulang = new List<double>();
            var geser = new List<bool>();
            for (int i = 0; i < n; i++)
            {
                double x = p[2 * i], y = p[2 * i + 1];
                double bx = x, by = y;
                // The search radius is 1.5 cells, stored squared (2.25·sel²) so it can be compared
                // with squared distances.
                double best = 2.25 * sel * sel;
                bool ada = false;
                int ci = (int)Math.Round((x - ox) / sel), cj = (int)Math.Round((y - oy) / sel);

                // sudut segitiga terdekat di tepi jala
                for (int jj = cj - 2; jj <= cj + 1; jj++)
                    for (int ii = ci - 2; ii <= ci + 1; ii++)
                    {
                        if (ii < 0 || jj < 0 || ii >= nx || jj >= ny) continue;
                        if (!dekat.TryGetValue(ii + jj * nx, out List<double> t)) continue;
                        // Entries are x,y pairs; the nearest corner within the radius replaces the
                        // vertex.
                        for (int k = 0; k + 1 < t.Count; k += 2)
                        {
                            double d = (t[k] - x) * (t[k] - x) + (t[k + 1] - y) * (t[k + 1] - y);
                            if (d < best) { best = d; bx = t[k]; by = t[k + 1]; ada = true; }
                        }
                    }
                double rbx = x, rby = y;
                double rbest = 2.25 * sel * sel;
                bool radaRuas = false;
                for (int jj = cj - 2; jj <= cj + 1; jj++)
                    for (int ii = ci - 2; ii <= ci + 1; ii++)
                    {
                        if (ii < 0 || jj < 0 || ii >= nx || jj >= ny) continue;
                        if (!ruas.TryGetValue(ii + jj * nx, out List<double> z)) continue;
                        for (int k = 0; k + 3 < z.Count; k += 4)
                        {
                            double dx = z[k + 2] - z[k], dy = z[k + 3] - z[k + 1], l2 = dx * dx + dy * dy;
                            // u is the projection parameter clamped to the segment, so the nearest
                            // point is an endpoint when the projection falls outside. A
                            // zero-length segment uses its start point.
                            double u = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - z[k]) * dx + (y - z[k + 1]) * dy) / l2)) : 0;
                            double cxp = z[k] + u * dx, cyp = z[k + 1] + u * dy;
                            double jarak = (cxp - x) * (cxp - x) + (cyp - y) * (cyp - y);
                            if (jarak < rbest) { rbest = jarak; rbx = cxp; rby = cyp; radaRuas = true; }
                        }
                    }
                // titik pada ruas dipakai bila tak ada sudut, atau bila sudut terdekat lebih jauh
                // daripada titik ruas ditambah TAMBAL_LUAS_MAKS petak
                if (radaRuas && (!ada || Math.Sqrt(best) > Math.Sqrt(rbest) + TAMBAL_LUAS_MAKS * sel))
                { bx = rbx; by = rby; ada = true; }
                int m = ulang.Count;
                // A vertex that snaps onto the same point as the one before is merged into it; the
                // kept point is marked moved if either of them moved.
                if (m >= 2 && Math.Abs(ulang[m - 2] - bx) < 1e-9 && Math.Abs(ulang[m - 1] - by) < 1e-9)
                {
                    if (ada) geser[geser.Count - 1] = true;  // salah satunya bergerak, satunya lagi tetap di tepi jala
                }
                else { ulang.Add(bx); ulang.Add(by); geser.Add(ada); }
            }
            // When the first and last points coincide after snapping, the closing duplicates are
            // trimmed so that the ring does not repeat its start.
            while (ulang.Count >= 4 && Math.Abs(ulang[0] - ulang[ulang.Count - 2]) < 1e-9 && Math.Abs(ulang[1] - ulang[ulang.Count - 1]) < 1e-9) { ulang.RemoveRange(ulang.Count - 2, 2); geser.RemoveAt(geser.Count - 1); }
            // kena counts the kept vertices that moved, not every input vertex that snapped.
            kena = geser.Count(b => b);
            if (ulang.Count < 6) return null;
            double luas = 0;
            // Shoelace over the snapped ring; a near-zero result, relative to the cell area, means
            // the vertices collapsed onto a line.
            for (int i = 0; i < ulang.Count / 2; i++)
            {
                int j = (i + 1) % (ulang.Count / 2);
                luas += ulang[2 * i] * ulang[2 * j + 1] - ulang[2 * j] * ulang[2 * i + 1];
            }
            if (Math.Abs(luas) < 1e-9 * sel * sel) return null; // bentuk merosot menjadi garis
            return ulang.ToArray();
        }

        /// <summary>
        /// Stores the edge a→b at the next index in ruasDari and ruasKe, and files that index under
        /// its start corner a for the leftmost-turn walk.
        /// </summary>
        static void Ruas(List<int> ruasDari, List<int> ruasKe, Dictionary<int, List<int>> dari, int a, int b)
        {
            if (!dari.TryGetValue(a, out List<int> daftar)) { daftar = new List<int>(); dari[a] = daftar; }
            daftar.Add(ruasDari.Count); ruasDari.Add(a); ruasKe.Add(b);
        }

        /// <summary>
        /// Edges are drawn first so that thin or degenerate triangles still mark the cells they
        /// touch.
        /// </summary>
        static void IsiSegitiga(bool[] isi, int nx, int ny, double ox, double oy, double sel,
            double ax, double ay, double bx, double by, double cx, double cy)
        {
            TandaiRuas(isi, nx, ny, ox, oy, sel, ax, ay, bx, by);
            TandaiRuas(isi, nx, ny, ox, oy, sel, bx, by, cx, cy);
            TandaiRuas(isi, nx, ny, ox, oy, sel, cx, cy, ax, ay);
            // ganda is twice the signed area. Its sign tells the winding, so the interior test
            // below accepts both clockwise and counter-clockwise triangles.
            double ganda = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            // Near-zero-area triangles stop here, after their edges are drawn.
            if (Math.Abs(ganda) < 1e-12 * sel * sel) return;
            // The scan is limited to the clamped cell range of the triangle's bounding box.
            int i0 = SelKisi(Math.Min(ax, Math.Min(bx, cx)), ox, sel, nx), i1 = SelKisi(Math.Max(ax, Math.Max(bx, cx)), ox, sel, nx);
            int j0 = SelKisi(Math.Min(ay, Math.Min(by, cy)), oy, sel, ny), j1 = SelKisi(Math.Max(ay, Math.Max(by, cy)), oy, sel, ny);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    // A cell counts as inside when its centre has all three edge functions on the
                    // same side as the winding; zero counts as inside, so centres on an edge are
                    // filled.
                    double x = ox + (i + 0.5) * sel, y = oy + (j + 0.5) * sel;
                    double w1 = (bx - ax) * (y - ay) - (by - ay) * (x - ax);
                    double w2 = (cx - bx) * (y - by) - (cy - by) * (x - bx);
                    double w3 = (ax - cx) * (y - cy) - (ay - cy) * (x - cx);
                    if (ganda > 0 ? (w1 >= 0 && w2 >= 0 && w3 >= 0) : (w1 <= 0 && w2 <= 0 && w3 <= 0))
                        isi[i + j * nx] = true;
                }
        }

        static void TandaiRuas(bool[] isi, int nx, int ny, double ox, double oy, double sel,
            double ax, double ay, double bx, double by)
        {
            double panjang = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // The segment is sampled every half cell, end points included, and each sample's cell
            // is marked.
            int bagi = Math.Max(1, (int)Math.Ceiling(panjang / (sel * 0.5)));
            for (int s = 0; s <= bagi; s++)
            {
                double k = (double)s / bagi;
                isi[SelKisi(ax + (bx - ax) * k, ox, sel, nx) + SelKisi(ay + (by - ay) * k, oy, sel, ny) * nx] = true;
            }
        }

        /// <summary>
        /// Maps a coordinate to a cell index by flooring its offset from the origin in cells.
        /// </summary>
        static int SelKisi(double v, double o, double sel, int n)
        {
            int i = (int)Math.Floor((v - o) / sel);
            // The clamp keeps the outermost ring of cells empty; that ring is what lets the flood
            // fill start at cell 0 and reach everything outside.
            return Math.Max(1, Math.Min(n - 2, i)); // dijepit ke dalam kisi, di luar tepi satu petak
        }

        // Penyusutan Douglas–Peucker pada loop tertutup: titik yang meleset dari garis
        // selama kurang dari tol dibuang (RDP iteratif, dengan tumpukan).
        public static double[] DpTutup(double[] p, double tol)
        {
            // Fewer than four points cannot be reduced further, so they are returned unchanged,
            // and null becomes an empty array.
            int n = p != null ? p.Length / 2 : 0;
            if (n < 4) return p ?? new double[0];
            // The loop is split at point 0 and at the point farthest from it, giving two open
            // chains 0..jauh and jauh..n.
            int jauh = 0;
            double jauhMaks = -1;
            for (int i = 1; i < n; i++)
            {
                double d = (p[2 * i] - p[0]) * (p[2 * i] - p[0]) + (p[2 * i + 1] - p[1]) * (p[2 * i + 1] - p[1]);
                if (d > jauhMaks) { jauhMaks = d; jauh = i; }
            }
            // Index n stands for point 0 again, read through % n, so the second chain closes the
            // loop. It is never written out, because the output loop stops at n-1.
            var simpan = new bool[n + 1];
            simpan[0] = simpan[jauh] = simpan[n] = true;
            var tumpuk = new Stack<int>();
            // Each range is pushed as a start, end pair and popped end first.
            tumpuk.Push(0); tumpuk.Push(jauh);
            tumpuk.Push(jauh); tumpuk.Push(n);
            while (tumpuk.Count > 0)
            {
                int akhir = tumpuk.Pop(), awal = tumpuk.Pop();
                double ax = p[2 * (awal % n)], ay = p[2 * (awal % n) + 1];
                double bx = p[2 * (akhir % n)], by = p[2 * (akhir % n) + 1];
                double dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
                double maks = -1;
                int pilih = -1;
                // Finds the interior point with the largest distance to the chord, measured
                // against the segment clamped to its ends.
                for (int t = awal + 1; t < akhir; t++)
                {
                    double ux = p[2 * t] - ax, uy = p[2 * t + 1] - ay;
                    double u = l2 > 0 ? Math.Max(0, Math.Min(1, (ux * dx + uy * dy) / l2)) : 0;
                    double ex = ux - u * dx, ey = uy - u * dy;
                    double jarak = Math.Sqrt(ex * ex + ey * ey);
                    if (jarak > maks) { maks = jarak; pilih = t; }
                }
                // A point farther than tol is kept and both halves are queued. The negated test
                // also keeps a point when its distance is NaN.
                if (pilih >= 0 && !(maks <= tol))
                {
                    simpan[pilih] = true;
                    tumpuk.Push(awal); tumpuk.Push(pilih);
                    tumpuk.Push(pilih); tumpuk.Push(akhir);
                }
            }
            var hasil = new List<double>();
            // Kept points are written in their original order, so the loop keeps its winding.
            for (int i = 0; i < n; i++)
                if (simpan[i]) { hasil.Add(p[2 * i]); hasil.Add(p[2 * i + 1]); }
            return hasil.ToArray();
        }

        // Tepi jala dari segitiga, dengan normal setiap facet yang bertemu di tepi itu dan
        // kosinus terkecil antarnormal tersebut.
        static List<TepiJala> PetaTepi(double[] tri, double mmPerUnit)
        {
            // Edges are keyed by "low|high" vertex id, so both triangles that share an edge land
            // on the same entry.
            var tepi = new Dictionary<string, TepiJala>();
            // Simpul dilas lewat koordinat yang dibulatkan ke 0,01 mm.
            var bulir = new Dictionary<string, int>();
            var identitas = new HashSet<string>();
            // A vertex id is the flat offset of the first triangle corner seen at that welded
            // position, so tri[id], tri[id+1] and tri[id+2] give its coordinates.
            for (int i = 0, n = tri.Length / 9; i < n; i++)
            {
                int b = i * 9;
                double u = tri[b + 3] - tri[b], v = tri[b + 4] - tri[b + 1], w = tri[b + 5] - tri[b + 2];
                double x = tri[b + 6] - tri[b], y = tri[b + 7] - tri[b + 1], z = tri[b + 8] - tri[b + 2];
                // The face normal is the cross product of two triangle sides; p is its length,
                // which is twice the triangle's area.
                double nx = v * z - w * y, ny = w * x - u * z, nz = u * y - v * x, p = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // Zero-area or NaN triangles have no usable normal and are skipped.
                if (!(p > 0)) continue;
                var id = new int[3];
                for (int s = 0; s < 3; s++)
                {
                    // Example weld: with mmPerUnit 1, x = 1.2345 becomes 123, so corners within
                    // about 0.01 mm share a key.
                    string k = Math.Round(tri[b + s * 3] * mmPerUnit * 100) + "," + Math.Round(tri[b + s * 3 + 1] * mmPerUnit * 100) + "," + Math.Round(tri[b + s * 3 + 2] * mmPerUnit * 100);
                    if (!bulir.TryGetValue(k, out int a)) { a = b + s * 3; bulir[k] = a; }
                    id[s] = a;
                }
                // Triangles whose corners weld together are dropped before they can create
                // zero-length edges.
                if (id[0] == id[1] || id[1] == id[2] || id[0] == id[2]) continue; // segitiga merosot
                var susun = (int[])id.Clone(); Array.Sort(susun);
                // The sorted id triple ignores winding, so the same triangle listed again with
                // reversed order is also skipped.
                if (!identitas.Add(susun[0] + "," + susun[1] + "," + susun[2])) continue; // segitiga kembar dilewati
                for (int s = 0; s < 3; s++)
                {
                    int iA = Math.Min(id[s], id[(s + 1) % 3]), iB = Math.Max(id[s], id[(s + 1) % 3]);
                    string k = iA + "|" + iB;
                    // The length is taken in mesh units from the welded corner coordinates and is
                    // computed only when the edge is first seen.
                    if (!tepi.TryGetValue(k, out TepiJala t)) { t = new TepiJala { A = iA, B = iB, Panjang = Math.Sqrt((tri[iB] - tri[iA]) * (tri[iB] - tri[iA]) + (tri[iB + 1] - tri[iA + 1]) * (tri[iB + 1] - tri[iA + 1]) + (tri[iB + 2] - tri[iA + 2]) * (tri[iB + 2] - tri[iA + 2])) }; tepi[k] = t; }
                    // Every face that touches the edge adds its unit normal, so edges shared by
                    // more than two faces collect more than two normals.
                    t.N.Add(new[] { nx / p, ny / p, nz / p });
                }
            }
            var daftar = new List<TepiJala>(tepi.Values);
            foreach (var t in daftar)
            {
                // Edges with a single normal get no Cos from this method.
                if (t.N.Count < 2) continue;
                double cos = 1;
                // Cos is the smallest absolute dot product over all pairs of normals, so the
                // sharpest fold decides, and opposite windings on two faces do not change the
                // value.
                for (int i = 0; i < t.N.Count; i++)
                    for (int j = i + 1; j < t.N.Count; j++)
                        cos = Math.Min(cos, Math.Abs(t.N[i][0] * t.N[j][0] + t.N[i][1] * t.N[j][1] + t.N[i][2] * t.N[j][2]));
                t.Cos = cos;
            }
            return daftar;
        }

        // Metrik berisik: 2 = sisi khas rapat dan jala kecil; 1 = panjang tepi yang terlipat
        // landai (2–30°) melebihi tepi yang terlipat tajam; 0 = lainnya.
        public static int UkurBerisik(double[] tri, double mmPerUnit, out double landai, out double tajam)
        {
            landai = 0; tajam = 0;
            // Fewer than 18 values means fewer than two triangles.
            if (tri == null || tri.Length < 18 || !(mmPerUnit > 0)) return BERISIK_TIDAK;
            double sisi = SisiKhas(tri) * mmPerUnit;
            double[] x0 = { double.MaxValue, double.MaxValue, double.MaxValue }, x1 = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i + 2 < tri.Length; i += 3)
                for (int s = 0; s < 3; s++) { x0[s] = Math.Min(x0[s], tri[i + s]); x1[s] = Math.Max(x1[s], tri[i + s]); }
            // kaki is the largest bounding-box extent in millimetres.
            double kaki = Math.Max(x1[0] - x0[0], Math.Max(x1[1] - x0[1], x1[2] - x0[2])) * mmPerUnit;
            if (sisi > 0 && sisi <= BERISIK_RAPAT_MM && kaki <= BERISIK_KECIL_MM) return BERISIK_RAPAT;
            double cosKecil = Math.Cos(BERISIK_DATAR_DERAJAT * Math.PI / 180.0), cosBesar = Math.Cos(BERISIK_TAJAM_DERAJAT * Math.PI / 180.0);
            foreach (var t in PetaTepi(tri, mmPerUnit))
            {
                // Cos values set by PetaTepi lie between 0 and 1, so only edges whose normals
                // differ by more than the flat limit are counted, split into gentle and sharp by
                // length.
                if (t.Cos < 0 || t.Cos >= cosKecil) continue;               // <2°: rata
                if (t.Cos >= cosBesar) landai += t.Panjang * mmPerUnit;     // ≤30°: landai
                else tajam += t.Panjang * mmPerUnit;                        // sudut lipat tajam
            }
            // The mesh counts as rough only when gentle folds are present and outweigh sharp folds
            // by total length, and then only if the typical side or the gentle length is large
            // enough.
            if (!(landai > 0) || !(landai > tajam)) return BERISIK_TIDAK;
            if (!(sisi >= BERISIK_KASAR_MM) && !(landai >= BERISIK_LANDAI_MIN_MM)) return BERISIK_TIDAK;
            return BERISIK_KASAR;
        }

        // Orientasi jala: jumlah volume bertanda ÷ jumlah volume mutlak terhadap pusat kotak
        // batas; 1 = searah, -1 = terbalik, 0 = tak yakin.
        public static int Orientasi(double[] tri)
        {
            // At least one full triangle is needed.
            if (tri == null || tri.Length < 9) return 0;
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i + 2 < tri.Length; i += 3)
                for (int s = 0; s < 3; s++) { lo[s] = Math.Min(lo[s], tri[i + s]); hi[s] = Math.Max(hi[s], tri[i + s]); }
            // Volumes are measured from the bounding-box centre, not from the origin, so a mesh
            // far from the origin still gives stable signs.
            double cx = (lo[0] + hi[0]) / 2, cy = (lo[1] + hi[1]) / 2, cz = (lo[2] + hi[2]) / 2;
            double v = 0, abs = 0;
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                double ax = tri[i] - cx, ay = tri[i + 1] - cy, az = tri[i + 2] - cz;
                double bx = tri[i + 3] - cx, by = tri[i + 4] - cy, bz = tri[i + 5] - cz;
                double kx = tri[i + 6] - cx, ky = tri[i + 7] - cy, kz = tri[i + 8] - cz;
                // det is the triple product a·(b×k), six times the signed volume of the
                // tetrahedron from the centre to the face.
                double det = ax * (by * kz - bz * ky) - ay * (bx * kz - bz * kx) + az * (bx * ky - by * kx);
                v += det; abs += Math.Abs(det);
            }
            if (!(abs > 0)) return 0;
            // r lies in [-1,1]. Example: a convex closed mesh with outward winding around its
            // centre gives all positive dets and r = 1; mixed windings pull r toward 0.
            double r = v / abs;
            return r >= Conv3D.ORIENTASI_YAKIN ? 1 : r <= -Conv3D.ORIENTASI_YAKIN ? -1 : 0;
        }

        // Garis nyata jala: tepi yang lipatannya 30° atau lebih, diteruskan ke GeserKeluar
        // dengan pusat kotak batas, jarak geser dalam satuan jala, dan orientasi jala.
        public static double[] GarisNyata(double[] tri, double mmPerUnit, double geserMm)
        {
            var daftar = new List<double>();
            if (tri == null || tri.Length < 9 || !(mmPerUnit > 0)) return daftar.ToArray();
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue }, hi = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i + 2 < tri.Length; i += 3)
                for (int s = 0; s < 3; s++) { lo[s] = Math.Min(lo[s], tri[i + s]); hi[s] = Math.Max(hi[s], tri[i + s]); }
            double[] pusat = { (lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2 };
            // The limit is fixed at 30° here, so cosKaku is about 0.866. Edges whose sharpest fold
            // is smaller than that are skipped.
            double cosKaku = Math.Cos(30 * Math.PI / 180.0);
            // The shift is converted from millimetres to mesh units. Example: geserMm 0.5 with
            // mmPerUnit 25.4 gives about 0.0197.
            double geser = geserMm / mmPerUnit;
            int orientasi = Orientasi(tri);
            foreach (var t in PetaTepi(tri, mmPerUnit))
            {
                // Each remaining edge is passed with its welded vertex offsets, its collected
                // normals, the centre and the orientation, and its output is appended to daftar.
                if (t.Cos >= cosKaku) continue;                             // lipatan <30°
                GeserKeluar(tri, t.A, t.B, t.N, pusat, geser, daftar, orientasi);
            }
            return daftar.ToArray();
        }
    }
}
