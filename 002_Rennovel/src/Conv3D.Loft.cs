/*
 * Turns stacks of planar slices into a loft of point-matched 3D profiles, welds a flat triangle
 * list into a closed polygon mesh, and recognizes meshes shaped like a box. Rakit samples every
 * slice with one shared point count, then Sejajarkan rotates each profile's start to match the
 * profile before it. SambungT merges near vertices through a spatial hash grid, splits
 * T-junctions, patches the remaining holes with fans, and returns faces only when every directed
 * edge meets its opposite exactly once. KotakMassa works on SambungT's output: it finds eight
 * corners from angle defects, links them by sharp creases, checks the six quads against the input
 * in both directions, and takes its volume from VolumeMuka.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Rennovel
{
    internal static partial class Conv3D
    {
    #region loft melengkung
    /// <summary>
    /// Returns null for fewer than two slices, for any slice with under three ring points, when
    /// Datar fails, or when profiles still cross after the doubled retry. The radius is the middle
    /// value of the sorted per-slice Tebal results, the upper middle one for an even n.
    /// </summary>
    static Loft Rakit(List<Iris> iris, double volume)
    {
        int n = iris.Count;
        if (n < 2) return null;

        // usulTitik is the largest point count that Sudut yields for any slice, with a tolerance
        // scaled by the square root of that slice's area.
        int usulTitik = 0;
        double[] usulJari = new double[n];
        for (int j = 0; j < n; j++)
        {
            Iris ir = iris[j];
            if (ir == null || ir.Gelang == null || ir.Gelang.Length < 3) return null;
            usulTitik = Math.Max(usulTitik, Sudut(MulaiDari(ir.Gelang, ir.Cx, ir.Cy),
                Math.Sqrt(ir.Luas) * 0.003).Count);
            usulJari[j] = Tebal(ir);
        }
        // jumlah titik kelipatan 4, dibatasi LOFT_TITIK_MIN..LOFT_TITIK
        int titik = 4 * (int)Math.Ceiling(usulTitik * 1.5 / 4);
        titik = Math.Max(LOFT_TITIK_MIN, Math.Min(LOFT_TITIK, titik));
        // profil yang bersilang dicoba sekali lagi dengan titik dua kali lipat
        for (int coba = 0; coba < 2; coba++)
        {
            // A fresh Loft is built on each attempt, so profiles from a failed first attempt are
            // not carried over.
            Loft l = new Loft();
            l.Profil = new double[n][][]; l.Pusat = new double[n][]; l.Normal = new double[n][];
            bool silang = false;
            for (int j = 0; j < n && !silang; j++)
            {
                Iris ir = iris[j];
                // Every slice is sampled with the same titik, which Sejajarkan relies on because
                // it indexes the previous and current profiles with one length.
                double[][] t = Datar(ir, titik);
                if (t == null) return null;
                // A crossing in any single slice abandons the whole attempt for all slices.
                if (Bersilang(t)) { silang = true; break; }
                l.Profil[j] = new double[titik][];
                for (int i = 0; i < titik; i++)
                    l.Profil[j][i] = Titik3(ir.Q, ir.U, ir.V, t[i][0], t[i][1]);
                l.Pusat[j] = PusatIris(ir);
                l.Normal[j] = ir.N;
            }
            if (!silang)
            {
                // After sorting, the median sits at index n / 2; for radii 1, 2, 3, 5 this picks
                // 3. The sort is in place, which is harmless because the per-slice order is no
                // longer needed.
                Array.Sort(usulJari);
                l.Jari = usulJari[n / 2]; l.Volume = volume;
                // Alignment runs only after every profile exists, so each one can be shifted
                // against its already shifted predecessor.
                Sejajarkan(l.Profil);
                return l;
            }
            titik *= 2;
        }
        return null;
    }

    // urutan titik tiap profil digeser supaya paling dekat dengan profil sebelumnya
    static void Sejajarkan(double[][][] prof)
    {
        // Profile j is compared with profile j - 1 after that one has moved, so the alignment
        // chains outward from the first profile, which never moves. Only cyclic shifts are tried;
        // the direction of the points is never reversed.
        for (int j = 1; j < prof.Length; j++)
        {
            double[][] awal = prof[j - 1], ini = prof[j];
            int n = ini.Length;
            int geser = 0; double terbaik = double.MaxValue;
            for (int k = 0; k < n; k++)
            {
                double beda = 0;
                // The sum stops early once it reaches the best shift so far, because that shift
                // can no longer win; a cut-off sum is never below terbaik, so it is not chosen.
                for (int i = 0; i < n && beda < terbaik; i++)
                {
                    double[] a = awal[i], b = ini[(i + k) % n];
                    beda += (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]);
                }
                // The strict comparison keeps the smallest k among equal sums, so a tie with the
                // unshifted order leaves the profile as it is.
                if (beda < terbaik) { terbaik = beda; geser = k; }
            }
            if (geser == 0) continue;
            // A new array is built because rotating in place through ini would overwrite entries
            // that are still to be read.
            double[][] baru = new double[n][];
            for (int i = 0; i < n; i++) baru[i] = ini[(i + geser) % n];
            prof[j] = baru;
        }
    }

    // isi bertanda: jumlah hasil kali tripel tiap kipas muka, dibagi 6
    public static double VolumeMuka(IList<double[][]> muka)
    {
        // For a closed mesh the contributions relative to the origin cancel, so the origin's
        // position does not matter. The sign follows the face winding, which is why KotakMassa
        // takes the absolute value.
        double isi = 0;
        foreach (double[][] m in muka)
            for (int i = 1; i + 1 < m.Length; i++)
                isi += Dot(m[0], Silang(m[i], m[i + 1]));
        return isi / 6;
    }

    // tertutup bila tiap sisi berarah muncul tepat sekali dan pasangannya yang berlawanan ada
    public static bool Tertutup(double[][][] muka)
    {
        // Points are keyed by their exact round-trip text, so two vertices match only when all
        // three coordinates are identical doubles, with no tolerance. A directed edge that appears
        // twice, from two faces wound the same way along it or from a repeated face, fails the
        // count test.
        var sambunganL = new Dictionary<string, int>();
        foreach (double[][] m in muka)
            for (int i = 0; i < m.Length; i++)
            {
                string k = KunciTitik(m[i]) + ">" + KunciTitik(m[(i + 1) % m.Length]);
                int c; sambunganL.TryGetValue(k, out c); sambunganL[k] = c + 1;
            }
        foreach (var kv in sambunganL)
        {
            if (kv.Value != 1) return false;
            // Splitting on '>' recovers the start and end keys, since the numeric text written by
            // KunciTitik never contains that character.
            string[] ua = kv.Key.Split('>');
            if (!sambunganL.ContainsKey(ua[1] + ">" + ua[0])) return false;
        }
        return true;
    }

    /// <summary>
    /// The "R" format with the invariant culture makes the text round-trip the double and keeps it
    /// independent of the thread's decimal separator.
    /// </summary>
    static string KunciTitik(double[] p)
    {
        return p[0].ToString("R", CultureInfo.InvariantCulture) + "," +
               p[1].ToString("R", CultureInfo.InvariantCulture) + "," +
               p[2].ToString("R", CultureInfo.InvariantCulture);
    }
    #endregion
    #region sambung & ukur
    /// <summary>
    /// Overload for callers that need neither the hole count nor the open-edge count.
    /// </summary>
    public static double[][][] SambungT(double[] tri, double tol) { int l, b; return SambungT(tri, tol, out l, out b); }

    /// <summary>
    /// Input is a flat triangle list of nine doubles per triangle. At least four triangles and a
    /// positive tol are required, and a NaN tol is rejected because the test is written as !(tol
    /// &gt; 0). On success lubang is the number of patched holes and bolong is reset to 0; when the
    /// hole stage returns null, bolong holds the open edges counted up to that point.
    /// </summary>
    public static double[][][] SambungT(double[] tri, double tol, out int lubang, out int bolong)
    {
        lubang = 0; bolong = 0;
        if (tri == null || tri.Length < 36 || !(tol > 0)) return null;
        List<double[]> V = new List<double[]>();
        var sel = new Dictionary<long, List<int>>();
        List<List<int>> muka = new List<List<int>>();
        for (int i = 0; i + 8 < tri.Length; i += 9)
        {
            // Las maps each corner to a welded vertex index, so corners within tol of an earlier
            // vertex share its index and its coordinate array.
            int a = Las(V, sel, tri, i, tol), b = Las(V, sel, tri, i + 3, tol), c = Las(V, sel, tri, i + 6, tol);
            // Triangles that collapse after welding, with two corners on one vertex, are dropped.
            if (a == b || b == c || a == c) continue;
            double[] ab = Kurang(V[b], V[a]), ac = Kurang(V[c], V[a]), bc = Kurang(V[c], V[b]);
            double p = Math.Max(Panjang(ab), Math.Max(Panjang(ac), Panjang(bc)));
            // |ab × ac| equals the longest edge times the height onto it, so this drops triangles
            // whose height is below tol. For example, with a longest edge of 10 and tol 0.01, a
            // cross length under 0.1 means the triangle is thinner than 0.01.
            if (Panjang(Silang(ab, ac)) < tol * p) continue;
            muka.Add(new List<int> { a, b, c });
        }
        // Fewer than four surviving faces cannot enclose a volume, since a tetrahedron already
        // needs four.
        if (muka.Count < 4) return null;
        // nV stays fixed until patching adds vertices, so a * nV + b is a unique long key for each
        // directed edge.
        long nV = V.Count;
        // sisi tanpa pasangan: titik tepi lain yang terletak di atas sisi itu disisipkan ke mukanya
        for (int putar = 0; putar < 8; putar++)
        {
            // An edge is open when its reverse is missing. Both ends of each open edge become
            // candidates that may lie on another face's open edge, which is a T-junction. Repair
            // runs at most eight rounds and stops when nothing is open or nothing changed.
            var tepi = SisiBerarah(muka, nV);
            var berlubang = new List<int>();
            var ada = new HashSet<int>();
            foreach (long kv in tepi)
            {
                int a = (int)(kv / nV), b = (int)(kv % nV);
                if (tepi.Contains(b * nV + a)) continue;
                if (ada.Add(a)) berlubang.Add(a);
                if (ada.Add(b)) berlubang.Add(b);
            }
            if (berlubang.Count == 0) break;
            bool berubah = false;
            foreach (var muk in muka)
            {
                List<int> isi = null;
                for (int i = 0; i < muk.Count; i++)
                {
                    int a = muk[i], b = muk[(i + 1) % muk.Count];
                    // isi stays null until the first split in this face. It then copies the
                    // vertices up to i, and after that each later vertex is appended at the top of
                    // its iteration, before its own edge is examined.
                    if (isi != null) isi.Add(a);
                    if (tepi.Contains(b * nV + a)) continue;
                    double[] ab = Kurang(V[b], V[a]); double pj = Dot(ab, ab);
                    if (!(pj > 0)) continue;
                    double jarak = Math.Sqrt(pj);
                    var dapat = new List<KeyValuePair<double, int>>();
                    foreach (int c in berlubang)
                    {
                        if (c == a || c == b) continue;
                        double[] ac = Kurang(V[c], V[a]);
                        // ko is c's position along a→b, 0 at a and 1 at b. Points within tol of
                        // either end along the line are skipped, and tren, the perpendicular part,
                        // must be shorter than tol. Example: a=(0,0,0), b=(10,0,0), c=(4,0.001,0)
                        // and tol 0.01 give ko 0.4 and an offset of 0.001, so c is inserted.
                        double ko = Dot(ac, ab) / pj;
                        if (ko * jarak < tol || (1 - ko) * jarak < tol) continue;
                        double[] tren = Kurang(ac, Kali(ab, ko));
                        if (Dot(tren, tren) < tol * tol) dapat.Add(new KeyValuePair<double, int>(ko, c));
                    }
                    if (dapat.Count == 0) continue;
                    if (isi == null)
                    {
                        isi = new List<int>();
                        for (int j = 0; j <= i; j++) isi.Add(muk[j]);
                    }
                    // Sorting by ko inserts several split points in order from a to b, which keeps
                    // the polygon's winding.
                    dapat.Sort((x, y) => x.Key.CompareTo(y.Key));
                    foreach (var kv in dapat) isi.Add(kv.Value);
                }
                // The face list is replaced in place, so faces can become polygons with more than
                // three vertices and later rounds see the new edges.
                if (isi != null) { muk.Clear(); muk.AddRange(isi); berubah = true; }
            }
            if (!berubah) break;
        }
        // Whatever stays open must form simple loops. A vertex with two outgoing open edges is
        // non-manifold there, and the whole weld fails.
        var sisaLubang = SisiBerarah(muka, nV);
        // tepi lubang: tiap titik paling banyak punya satu sisi keluar
        var lanjut = new Dictionary<int, int>();
        foreach (long kv in sisaLubang)
        {
            int a = (int)(kv / nV), b = (int)(kv % nV);
            if (sisaLubang.Contains(b * nV + a)) continue;
            bolong++;
            if (lanjut.ContainsKey(a)) return null;
            lanjut[a] = b;
        }
        if (bolong > 0)
        {
            // The bounding-box diagonal of the welded vertices sets the scale for the flatness
            // tolerance and for the 5% reach allowed to non-flat patches.
            double[] kecil = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] besar = { double.MinValue, double.MinValue, double.MinValue };
            foreach (double[] q in V)
                for (int d = 0; d < 3; d++)
                {
                    kecil[d] = Math.Min(kecil[d], q[d]);
                    besar[d] = Math.Max(besar[d], q[d]);
                }
            double diag = Panjang(Kurang(besar, kecil));
            double jauh = 0.05 * diag;
            double luasPermukaan = 0;
            // Surface area is summed from the raw input triangles, including those dropped as
            // degenerate, and later caps the total patched area through TAMBAL_LUAS_MAKS.
            for (int i = 0; i + 8 < tri.Length; i += 9)
            {
                double[] v0 = { tri[i], tri[i + 1], tri[i + 2] }, v1 = { tri[i + 3], tri[i + 4], tri[i + 5] }, v2 = { tri[i + 6], tri[i + 7], tri[i + 8] };
                luasPermukaan += Panjang(Silang(Kurang(v1, v0), Kurang(v2, v0))) / 2;
            }
            double luasHilang = 0;
            var sudah = new HashSet<int>();
            var tambah = new List<List<int>>();
            // tiap lubang dirangkai jadi lingkaran tepi lalu ditambal dengan kipas dari pusatnya
            foreach (int awal in lanjut.Keys)
            {
                if (sudah.Contains(awal)) continue;
                List<int> rantai = new List<int>();
                int cur = awal;
                // The walk follows lanjut until it returns to its start. It fails if a vertex has
                // no onward open edge, if the loop grows past LUBANG_TEPI_BATAS, or if it enters a
                // vertex already used by another loop.
                for (; ; )
                {
                    rantai.Add(cur); sudah.Add(cur);
                    int nx;
                    if (!lanjut.TryGetValue(cur, out nx) || rantai.Count > LUBANG_TEPI_BATAS) return null;
                    cur = nx;
                    if (cur == awal) break;
                    if (sudah.Contains(cur)) return null;
                }
                int k = rantai.Count;
                double[] pst = new double[3];
                foreach (int ix in rantai) pst = Tambah(pst, V[ix]);
                pst = Kali(pst, 1.0 / k);
                // nrm sums the cross products taken around the centroid, giving twice the vector
                // area of the loop, so half its length is the hole's area when the hole is flat; a
                // flat square of side 2 gives 4.
                double[] nrm = new double[3];
                for (int i = 0; i < k; i++)
                    nrm = Tambah(nrm, Silang(Kurang(V[rantai[i]], pst), Kurang(V[rantai[(i + 1) % k]], pst)));
                double pA = Panjang(nrm);
                double luas = pA / 2;
                bool bidang = false;
                if (pA > 0)
                {
                    double[] nsat = Kali(nrm, 1.0 / pA);
                    double dev = 0;
                    foreach (int ix in rantai) dev = Math.Max(dev, Math.Abs(Dot(Kurang(V[ix], pst), nsat)));
                    // A hole counts as flat when no rim vertex lies farther from the centroid's
                    // plane than the larger of 2·tol and SINGGUNG_LUAS·diag, and when every rim
                    // edge has the centroid on its positive side, so the fan from the centroid
                    // cannot fold over.
                    if (dev <= Math.Max(tol * 2, SINGGUNG_LUAS * diag))
                    {
                        bidang = true;
                        for (int i = 0; i < k && bidang; i++)
                            if (Dot(Silang(Kurang(V[rantai[(i + 1) % k]], V[rantai[i]]), Kurang(pst, V[rantai[i]])), nsat) <= 0)
                                bidang = false;
                    }
                }
                if (!bidang)
                {
                    // lubang yang tidak datar hanya ditambal bila kecil
                    if (k > LUBANG_TEPI_MAKS) return null;
                    // Besides the limit on edge count, every rim vertex must lie within 5% of the
                    // diagonal from the centroid. The area is then the sum of the fan triangles
                    // rather than the flat projected area.
                    foreach (int ix in rantai) if (Panjang(Kurang(V[ix], pst)) > jauh) return null;
                    luas = 0;
                    for (int i = 0; i < k; i++)
                        luas += Panjang(Silang(Kurang(V[rantai[i]], pst), Kurang(V[rantai[(i + 1) % k]], pst))) / 2;
                }
                luasHilang += luas;
                // Patch faces list the rim in reverse (b, a), so each new edge opposes the open
                // edge a→b it closes. A three-vertex hole becomes one reversed triangle; larger
                // holes become a fan around a new centroid vertex.
                if (k == 3) tambah.Add(new List<int> { rantai[2], rantai[1], rantai[0] });
                else
                {
                    V.Add(pst); int cx = V.Count - 1;
                    for (int i = 0; i < k; i++)
                        tambah.Add(new List<int> { rantai[(i + 1) % k], rantai[i], cx });
                }
                lubang++;
            }
            // Holes are patched all together or not at all: if their summed area exceeds
            // TAMBAL_LUAS_MAKS of the surface area, null is returned and no patch is kept.
            if (luasPermukaan > 0 && luasHilang > TAMBAL_LUAS_MAKS * luasPermukaan) return null;
            muka.AddRange(tambah);
            // nV is updated because the centroid vertices widen the index range used in the edge
            // keys.
            nV = V.Count;
        }
        var hit = new Dictionary<long, int>();
        foreach (var muk in muka)
            for (int i = 0; i < muk.Count; i++)
            {
                long kv = (long)muk[i] * nV + muk[(i + 1) % muk.Count];
                int c; hit.TryGetValue(kv, out c); hit[kv] = c + 1;
            }
        // This repeats Tertutup's closure rule on indices: each directed edge must appear exactly
        // once with its reverse present. Key % nV * nV + Key / nV swaps the edge's two ends.
        foreach (var kv in hit) if (kv.Value != 1 || !hit.ContainsKey(kv.Key % nV * nV + kv.Key / nV)) return null;
        bolong = 0;
        var hasil = new double[muka.Count][][];
        for (int i = 0; i < muka.Count; i++)
        {
            hasil[i] = new double[muka[i].Count][];
            // Output faces hold the arrays from V directly, so faces sharing a vertex refer to the
            // same array. KotakMassa relies on these equal coordinates to rebuild the vertex
            // indices.
            for (int j = 0; j < muka[i].Count; j++) hasil[i][j] = V[muka[i][j]];
        }
        return hasil;
    }

    /// <summary>
    /// Duplicate directed edges collapse in the set, so the result tells only whether an edge
    /// exists, not how often it occurs.
    /// </summary>
    static HashSet<long> SisiBerarah(List<List<int>> muka, long nV)
    {
        var tepi = new HashSet<long>();
        foreach (var m in muka)
            for (int i = 0; i < m.Count; i++)
                tepi.Add((long)m[i] * nV + m[(i + 1) % m.Count]);
        return tepi;
    }

    /// <summary>
    /// Cells are tol wide, so any earlier vertex within tol lies in the 3×3×3 block around the
    /// point's cell. The first vertex found within tol is returned rather than the nearest.
    /// Comparisons use stored positions, so merging never drifts along a chain of close points.
    /// </summary>
    static int Las(List<double[]> V, Dictionary<long, List<int>> sel, double[] tri, int o, double tol)
    {
        long a0 = (long)Math.Floor(tri[o] / tol), b0 = (long)Math.Floor(tri[o + 1] / tol), c0 = (long)Math.Floor(tri[o + 2] / tol);
        for (long a = -1; a <= 1; a++)
            for (long b = -1; b <= 1; b++)
                for (long c = -1; c <= 1; c++)
                {
                    List<int> l;
                    // Different cells can share a hash key. The distance test stops such
                    // collisions from causing false merges; they only add candidates.
                    if (!sel.TryGetValue(KunciRuang(a0 + a, b0 + b, c0 + c), out l)) continue;
                    foreach (int ix in l)
                    {
                        double[] q = V[ix];
                        double dx = q[0] - tri[o], dy = q[1] - tri[o + 1], dz = q[2] - tri[o + 2];
                        if (dx * dx + dy * dy + dz * dz < tol * tol) return ix;
                    }
                }
        // A new vertex is registered only in its own cell; later points find it through their
        // 27-cell search.
        V.Add(new[] { tri[o], tri[o + 1], tri[o + 2] });
        long kk = KunciRuang(a0, b0, c0);
        List<int> sl;
        if (!sel.TryGetValue(kk, out sl)) { sl = new List<int>(); sel[kk] = sl; }
        sl.Add(V.Count - 1);
        return V.Count - 1;
    }

    static long KunciRuang(long x, long y, long z)
    {
        // Each cell coordinate is multiplied by a large constant and the products are XORed
        // together; unchecked lets the products wrap instead of throwing.
        unchecked { return (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L); }
    }
    #endregion
    #region runtuh
    // Massa berbentuk kotak: delapan sudut dicari dari kelengkungan titik, dijalin lewat tepi lipat,
    // enam muka dicocokkan ke jejaring asli, lalu sepasang muka yang berhadapan dipilih jadi bawah dan atas.
    public static Kotak KotakMassa(double[] tri, double tol)
    {
        // Rejects fewer than four or more than KOTAK_SEGITIGA_MAKS triangles, which bounds the
        // per-pair triangle scans in TepiLipat.
        if (tri == null || tri.Length < 36 || tri.Length > 9 * KOTAK_SEGITIGA_MAKS || !(tol > 0)) return null;
        double[][][] muka = SambungT(tri, tol);
        if (muka == null) return null;
        double diag = Diag(tri);
        var baca = new Dictionary<string, int>();
        var V = new List<double[]>(); var luas = new List<double>();
        // luas accumulates, for each vertex, the interior angle of every face corner at it, with
        // the cosine clamped for Acos. Welded vertices are re-indexed by their exact coordinate
        // text.
        for (int a = 0; a < muka.Length; a++)
        {
            double[][] face = muka[a];
            int k = face.Length;
            for (int j = 0; j < k; j++)
            {
                string id = KunciTitik(face[j]);
                int ix;
                if (!baca.TryGetValue(id, out ix)) { ix = V.Count; baca[id] = ix; V.Add(face[j]); luas.Add(0); }
                double[] u = Kurang(face[(j - 1 + k) % k], face[j]), v = Kurang(face[(j + 1) % k], face[j]);
                double pu = Panjang(u), pv = Panjang(v);
                if (pu > 0 && pv > 0) luas[ix] += Math.Acos(Math.Max(-1, Math.Min(1, Dot(u, v) / (pu * pv))));
            }
        }
        double tepi = diag * 0.015;
        // cacat sudut tiap titik: 2π dikurangi jumlah sudut muka di sekitarnya
        var sudut = new double[V.Count];
        var calonSudut = new List<int>();
        for (int i = 0; i < V.Count; i++)
        {
            sudut[i] = 2 * Math.PI - luas[i];
            // On flat or smooth parts the angles sum to about 2π. A box corner meets three right
            // angles, 3π/2, which leaves a defect of π/2, about 1.57.
            if (Math.Abs(sudut[i]) > .01) calonSudut.Add(i);
        }
        if (calonSudut.Count > SILUET_MAKS) return null;
        var sil = new List<int>();
        var kv = new double[V.Count];
        foreach (int a in calonSudut)
        {
            double s = 0;
            // The defects of all candidates within tepi (1.5% of the diagonal, the vertex itself
            // included) are summed, so a corner that is rounded or split across several nearby
            // vertices still scores its full defect.
            foreach (int c in calonSudut) if (Panjang(Kurang(V[a], V[c])) <= tepi) s += sudut[c];
            kv[a] = s;
            if (Math.Abs(s) >= .05) sil.Add(a);
        }
        // delapan sudut terkuat yang saling berjauhan
        sil.Sort((x, y) => Math.Abs(kv[y]).CompareTo(Math.Abs(kv[x])));
        // Corners are picked greedily in order of strength. A vertex closer than 2·tepi to an
        // already chosen corner is skipped, and exactly eight corners must be found.
        var titik = new List<double[]>();
        foreach (int i in sil)
        {
            bool dekat = false;
            foreach (double[] q in titik)
                if (Panjang(Kurang(q, V[i])) <= 2 * tepi) { dekat = true; break; }
            if (dekat) continue;
            titik.Add(V[i]);
            if (titik.Count == 8) break;
        }
        if (titik.Count != 8) return null;
        // tiap sudut harus tersambung tepi lipat ke tepat tiga sudut lain
        double selang = Math.Max(tol * 5, diag * 0.0005);
        // Each of the 28 corner pairs is tested once and marked in both directions; a box has 12
        // such edges, three at each corner.
        var tepiAda = new bool[8, 8];
        var derajat = new int[8];
        for (int a = 0; a < 8; a++)
            for (int c = a + 1; c < 8; c++)
                if (TepiLipat(titik[a], titik[c], tri, selang))
                { tepiAda[a, c] = tepiAda[c, a] = true; derajat[a]++; derajat[c]++; }
        for (int i = 0; i < 8; i++) if (derajat[i] != 3) return null;
        // A face is found as corner a, two of its neighbours b and c, and a corner d joined to
        // both; the order a, b, d, c walks around the quad. The sorted-index key drops the same
        // quad found again from its other corners, and exactly six faces must remain.
        var muka6 = new List<int[]>();
        var kumpul = new HashSet<string>();
        for (int a = 0; a < 8; a++)
            for (int b = 0; b < 8; b++)
            {
                if (!tepiAda[a, b]) continue;
                for (int c = b + 1; c < 8; c++)
                {
                    if (!tepiAda[a, c]) continue;
                    for (int d = 0; d < 8; d++)
                    {
                        if (d == a || !tepiAda[b, d] || !tepiAda[c, d]) continue;
                        int[] m = { a, b, d, c };
                        int[] kunci = (int[])m.Clone();
                        Array.Sort(kunci);
                        if (kumpul.Add(String.Join(",", kunci))) muka6.Add(m);
                    }
                }
            }
        if (muka6.Count != 6) return null;
        // muka kotak dijaring 16x16 lalu dibandingkan dua arah dengan jejaring asli
        double selangUji = Math.Max(tol * 3, diag * 0.001);
        // Each quad is treated as a bilinear patch sampled on a 17×17 grid. The 64 odd-odd samples
        // per face are tested against the input triangles. The 16×16 cells, split into two
        // triangles each, form a triangulated box against which the welded vertices are tested. A
        // deviation above selangUji in either direction rejects the box.
        var contoh = new List<double>();
        var mentah = new List<double>();
        foreach (var m in muka6)
        {
            double[] a = titik[m[0]], b = titik[m[1]], c = titik[m[2]], d = titik[m[3]];
            var H = new double[3][,];
            for (int k = 0; k < 3; k++) H[k] = new double[17, 17];
            for (int i = 0; i <= 16; i++)
                for (int a2 = 0; a2 <= 16; a2++)
                {
                    double s = i / 16.0, t = a2 / 16.0;
                    for (int k = 0; k < 3; k++)
                    {
                        H[k][i, a2] = (1 - s) * (1 - t) * a[k] + s * (1 - t) * b[k] + s * t * c[k] + (1 - s) * t * d[k];
                        if (i % 2 == 1 && a2 % 2 == 1) contoh.Add(H[k][i, a2]);
                    }
                }
            for (int i = 0; i < 16; i++)
                for (int j = 0; j < 16; j++)
                {
                    int[,] quad6 = { { i, j }, { i+1, j }, { i+1, j+1 }, { i, j }, { i+1, j+1 }, { i, j+1 } };
                    for (int s = 0; s < 6; s++)
                        for (int k = 0; k < 3; k++)
                            mentah.Add(H[k][quad6[s, 0], quad6[s, 1]]);
                }
        }
        if (Simpangan(contoh.ToArray(), tri, int.MaxValue) > selangUji) return null;
        // Packs the welded vertices as flat x, y, z triples for the reverse comparison.
        double[] pasanganVol = new double[V.Count * 3];
        for (int i = 0; i < V.Count; i++) { pasanganVol[i*3]=V[i][0]; pasanganVol[i*3+1]=V[i][1]; pasanganVol[i*3+2]=V[i][2]; }
        if (Simpangan(pasanganVol, mentah.ToArray(), LEKUK_SEGITIGA) > selangUji) return null;
        // pasangan muka berhadapan dengan jumlah panjang tepi penghubung terpendek
        int[] mukaBawah = null, mukaAtas = null;
        double terbaik = double.MaxValue;
        // For each face pair, every corner of u1 must have an edge to a corner of u2 and share no
        // corner with it; on a box only opposite faces pass. ket keeps each corner's matched
        // partner, so Atas[i] is joined by an edge to Bawah[i]. The pair with the smallest total
        // connecting length wins, which puts bottom and top across the box's shortest dimension.
        for (int u1 = 0; u1 < 6; u1++)
            for (int u2 = u1 + 1; u2 < 6; u2++)
            {
                int[] ket = new int[4];
                double jumlah = 0;
                bool ok = true;
                for (int i = 0; i < 4 && ok; i++)
                {
                    int a = muka6[u1][i];
                    int par = -1;
                    foreach (int c in muka6[u2]) { if (c == a) { ok = false; break; } if (tepiAda[a, c]) par = c; }
                    if (par < 0) { ok = false; break; }
                    ket[i] = par;
                    jumlah += Panjang(Kurang(titik[a], titik[par]));
                }
                if (ok && jumlah < terbaik) { terbaik = jumlah; mukaBawah = muka6[u1]; mukaAtas = ket; }
            }
        if (mukaBawah == null) return null;
        var h = new Kotak();
        h.Bawah = new[] { titik[mukaBawah[0]], titik[mukaBawah[1]], titik[mukaBawah[2]], titik[mukaBawah[3]] };
        h.Atas = new[] { titik[mukaAtas[0]], titik[mukaAtas[1]], titik[mukaAtas[2]], titik[mukaAtas[3]] };
        // The volume comes from the welded and patched mesh, not from the eight corners; the
        // absolute value removes the sign that depends on winding.
        h.Volume = Math.Abs(VolumeMuka(muka));
        h.Jari = diag * RUNTUH_LUAS;
        return h;
    }

    // ruas a-b dianggap tepi lipat bila di sedikitnya 4 dari 7 titik uji ada segitiga dekat
    // yang normalnya berbeda lebih dari KOTAK_LIPAT; titik uji tanpa segitiga dekat menggagalkan
    static bool TepiLipat(double[] a, double[] b, double[] tri, double tol)
    {
        // The seven test points sit at eighths of the segment, with both ends excluded. Normals
        // are compared by absolute dot product, so a triangle facing the other way in the same
        // plane is not seen as a crease. Degenerate triangles that give no normal are skipped but
        // still count as a nearby hit.
        double batas = Math.Cos(KOTAK_LIPAT);
        int tajam = 0;
        for (int j = 1; j < 8; j++)
        {
            double f = j / 8.0;
            double qx = a[0] + (b[0] - a[0]) * f, qy = a[1] + (b[1] - a[1]) * f, qz = a[2] + (b[2] - a[2]) * f;
            double[] n0 = null;
            bool kena = false, tajamnya = false;
            for (int i = 0; i + 8 < tri.Length && !tajamnya; i += 9)
            {
                if (JarakSegitiga2(qx, qy, qz, tri, i) > tol * tol) continue;
                kena = true;
                double[] v0 = { tri[i], tri[i + 1], tri[i + 2] }, v1 = { tri[i + 3], tri[i + 4], tri[i + 5] }, v2 = { tri[i + 6], tri[i + 7], tri[i + 8] };
                double[] n = Normal(v0, v1, v2);
                if (n == null) continue;
                if (n0 == null) n0 = n;
                else if (Math.Abs(Dot(n0, n)) < batas) tajamnya = true;
            }
            if (!kena) return false;
            if (tajamnya) tajam++;
        }
        return tajam >= 4;
    }
    #endregion
    }
}
