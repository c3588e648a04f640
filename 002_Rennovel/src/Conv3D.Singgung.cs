/*
 * Works on flat triangle lists with nine coordinates per triangle, for two jobs. GarisSinggung
 * welds vertices, flood-fills coplanar neighbours into faces, and emits each shared edge between
 * two different faces whose normal angle lies in a band and where at least one face is large and
 * thick enough; GeserKeluar pushes each such edge outward. LoftSumbu tries the axes Z, X and Y in
 * that order. For each axis, LoftArah slices the mesh into rings, densifies them with Rapatkan,
 * checks volume, and checks deviation with Periksa, then attaches an evenly spaced variant from
 * Merata. Periksa records the nearest failure in LoftSimpang and LoftBatas, which LoftSumbu resets
 * first and reads at the end to pick its reason.
 */
using System;
using System.Collections.Generic;

namespace Rennovel
{
    /// <summary>
    /// Pengolahan daftar segitiga (9 angka per segitiga): garis singgung antar bidang,
    /// ukuran sisi khas, warna garis, dan loft sepanjang sumbu badan.
    /// </summary>
    static partial class Conv3D
    {
        // Arah geser = jumlah normal kedua segitiga, masing-masing dibalik supaya menghadap keluar
        // dari pusat; kalau normalnya nyaris tegak lurus arah ke pusat, tanda Z normal yang dipakai.
        static void GeserKeluar(double[] tri, int a, int b, List<double[]> normal, double[] pusat, double g, List<double> keluaran, int arah)
        {
            // pus runs from the centre to the edge midpoint. Its length pl scales the threshold
            // for a normal being nearly perpendicular to it.
            double[] pus = { (tri[a] + tri[b]) / 2 - pusat[0], (tri[a + 1] + tri[b + 1]) / 2 - pusat[1], (tri[a + 2] + tri[b + 2]) / 2 - pusat[2] };
            double pl = Math.Sqrt(pus[0] * pus[0] + pus[1] * pus[1] + pus[2] * pus[2]);
            double[] jumlah = new double[3];
            foreach (double[] m in normal)
            {
                double pt = m[0] * pus[0] + m[1] * pus[1] + m[2] * pus[2];
                // A nonzero arah forces one sign on every normal. Otherwise each normal takes the
                // sign of its dot with pus, unless that dot is within 0.1% of pl. In that case Z
                // decides: for m=(0,0,1) and pus=(5,0,0), pt=0 and m[2]≥0, so the sign is +1.
                double jr = arah != 0 ? arah : (Math.Abs(pt) > 0.001 * pl ? Math.Sign(pt) : (m[2] < 0 ? -1 : 1));
                for (int k = 0; k < 3; k++) jumlah[k] += jr * m[k];
            }
            double pjg = Math.Sqrt(jumlah[0] * jumlah[0] + jumlah[1] * jumlah[1] + jumlah[2] * jumlah[2]);
            // When the two signed normals cancel, the sum has no usable direction, so the shift
            // falls back to +Z.
            if (pjg > 1e-9) { for (int k = 0; k < 3; k++) jumlah[k] /= pjg; }
            else { jumlah[0] = 0; jumlah[1] = 0; jumlah[2] = 1; }
            // Both edge endpoints move by the same vector, so each emitted edge adds exactly six
            // numbers.
            for (int k = 0; k < 3; k++) keluaran.Add(tri[a + k] + jumlah[k] * g);
            for (int k = 0; k < 3; k++) keluaran.Add(tri[b + k] + jumlah[k] * g);
        }

        /// <summary>
        /// Tepi tempat dua bidang datar yang berbeda bertemu dengan sudut antara 3° dan 45°, bila salah satu
        /// bidangnya cukup luas dan tebal. Tiap tepi dikembalikan sebagai 6 angka (dua titik) yang digeser keluar.
        /// </summary>
        public static double[] GarisSinggung(double[] tri, double mmPerUnit, double geserMm)
        {
            List<double> keluaran = new List<double>();
            // At least two triangles (18 numbers) and a positive scale are required. The negated
            // test also rejects a NaN scale.
            if (tri == null || tri.Length < 18 || !(mmPerUnit > 0)) return keluaran.ToArray();
            // Numbers left over beyond a multiple of nine are ignored.
            int n = tri.Length / 9;

            // Satukan titik kembar per koordinat (dibulatkan ke 0,01 mm) dan buang segitiga ganda.
            Dictionary<string, int> pemetaan = new Dictionary<string, int>();
            HashSet<string> wajah = new HashSet<string>();
            List<int[]> triIndeks = new List<int[]>();
            List<double[]> triNormal = new List<double[]>();
            List<double> triLuas = new List<double>();
            double[] minB = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] maxB = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i < n; i++)
            {
                int t = i * 9;
                double ax = tri[t + 3] - tri[t], ay = tri[t + 4] - tri[t + 1], az = tri[t + 5] - tri[t + 2];
                double bx = tri[t + 6] - tri[t], by = tri[t + 7] - tri[t + 1], bz = tri[t + 8] - tri[t + 2];
                // Cross product of two edges; its length m is twice the area. Zero-area or NaN
                // triangles fail the next test and are skipped.
                double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
                double m = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (!(m > 0)) continue;
                int[] idx = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    // The bounding box only grows from non-degenerate triangles, including ones
                    // later dropped as duplicates.
                    for (int q = 0; q < 3; q++) { minB[q] = Math.Min(minB[q], tri[t + k * 3 + q]); maxB[q] = Math.Max(maxB[q], tri[t + k * 3 + q]); }
                    // Weld key in hundredths of a millimetre per axis. For x=1.234567 units and
                    // mmPerUnit=10, 12.34567 mm × 100 = 1234.567 rounds to 1235. Points very close
                    // together on opposite sides of a rounding boundary still get different keys.
                    string kunci = (Math.Round(tri[t + k * 3] * mmPerUnit * 100)) + "," + (Math.Round(tri[t + k * 3 + 1] * mmPerUnit * 100)) + "," + (Math.Round(tri[t + k * 3 + 2] * mmPerUnit * 100));
                    int nid;
                    // A vertex id is the offset in tri of the first occurrence's x value, so
                    // tri[id], tri[id+1] and tri[id+2] later read its position.
                    if (!pemetaan.TryGetValue(kunci, out nid)) { nid = t + k * 3; pemetaan[kunci] = nid; }
                    idx[k] = nid;
                }
                // Triangles whose corners merge after welding are dropped.
                if (idx[0] == idx[1] || idx[1] == idx[2] || idx[0] == idx[2]) continue;
                int[] urut = (int[])idx.Clone(); Array.Sort(urut);
                // Sorted ids make the duplicate test ignore corner order and winding. The first
                // copy is kept.
                if (!wajah.Add(urut[0] + "," + urut[1] + "," + urut[2])) continue;
                triIndeks.Add(idx);
                // The unit normal follows the triangle's own winding.
                triNormal.Add(new double[] { nx / m, ny / m, nz / m });
                triLuas.Add(m * 0.5);
            }
            int segitiga = triIndeks.Count;
            if (segitiga < 2) return keluaran.ToArray();

            // Edge key min*len+max is unique because every id is below tri.Length. The list holds
            // all triangles sharing that edge, possibly more than two.
            Dictionary<long, List<int>> sisi = new Dictionary<long, List<int>>();
            for (int i = 0; i < segitiga; i++) for (int k = 0; k < 3; k++)
            {
                long a = Math.Min(triIndeks[i][k], triIndeks[i][(k + 1) % 3]), b = Math.Max(triIndeks[i][k], triIndeks[i][(k + 1) % 3]);
                long kunci = a * tri.Length + b;
                List<int> daftar;
                if (!sisi.TryGetValue(kunci, out daftar)) { daftar = new List<int>(2); sisi[kunci] = daftar; }
                daftar.Add(i);
            }

            // Kelompokkan segitiga bersebelahan yang sebidang; catat luas dan tebal tiap bidang.
            double bl = Math.Sqrt((maxB[0] - minB[0]) * (maxB[0] - minB[0]) + (maxB[1] - minB[1]) * (maxB[1] - minB[1]) + (maxB[2] - minB[2]) * (maxB[2] - minB[2]));
            int[] komp = new int[segitiga];
            for (int i = 0; i < segitiga; i++) komp[i] = -1;
            List<double> luasKomp = new List<double>(), tebalKomp = new List<double>();
            double luasBangunan = 0;
            foreach (double v in triLuas) luasBangunan += v;
            // Each unassigned triangle seeds a depth-first flood fill. The component number is the
            // next index in luasKomp.
            for (int mulai = 0; mulai < segitiga; mulai++)
            {
                if (komp[mulai] >= 0) continue;
                double[] nrm = triNormal[mulai];
                // rujukan is the seed plane offset, the normal dotted with the seed's first
                // vertex.
                double rujukan = nrm[0] * tri[triIndeks[mulai][0]] + nrm[1] * tri[triIndeks[mulai][0] + 1] + nrm[2] * tri[triIndeks[mulai][0] + 2];
                int bagian = luasKomp.Count;
                double luas = 0;
                // kotak8 and kotakA are the component's min and max corners.
                double[] kotak8 = { double.MaxValue, double.MaxValue, double.MaxValue }, kotakA = { double.MinValue, double.MinValue, double.MinValue };
                Stack<int> susun = new Stack<int>();
                komp[mulai] = bagian; susun.Push(mulai);
                while (susun.Count > 0)
                {
                    int ini = susun.Pop();
                    luas += triLuas[ini];
                    for (int k = 0; k < 3; k++) for (int q = 0; q < 3; q++) { kotak8[q] = Math.Min(kotak8[q], tri[triIndeks[ini][k] + q]); kotakA[q] = Math.Max(kotakA[q], tri[triIndeks[ini][k] + q]); }
                    for (int k = 0; k < 3; k++)
                    {
                        long a = Math.Min(triIndeks[ini][k], triIndeks[ini][(k + 1) % 3]), b = Math.Max(triIndeks[ini][k], triIndeks[ini][(k + 1) % 3]);
                        foreach (int c in sisi[a * tri.Length + b])
                        {
                            // A neighbour joins only if it is still unassigned and its normal dot
                            // is at least 0.99999. Facing the same way is required, so opposite
                            // faces never merge.
                            if (komp[c] >= 0 || triNormal[c][0] * nrm[0] + triNormal[c][1] * nrm[1] + triNormal[c][2] * nrm[2] < 0.99999) continue; // seragam
                            bool datar = true;
                            // All three corners must lie within bl*1e-5 of the seed plane, not the
                            // neighbour's plane, so small tilts cannot accumulate along a chain.
                            for (int q = 0; q < 3 && datar; q++) if (Math.Abs(nrm[0] * tri[triIndeks[c][q]] + nrm[1] * tri[triIndeks[c][q] + 1] + nrm[2] * tri[triIndeks[c][q] + 2] - rujukan) > bl * 1e-5) datar = false;
                            if (datar) { komp[c] = bagian; susun.Push(c); }
                        }
                    }
                }
                luasKomp.Add(luas);
                double pita = Math.Sqrt((kotakA[0] - kotak8[0]) * (kotakA[0] - kotak8[0]) + (kotakA[1] - kotak8[1]) * (kotakA[1] - kotak8[1]) + (kotakA[2] - kotak8[2]) * (kotakA[2] - kotak8[2]));
                // Thickness is area divided by box diagonal. A 10×2 rectangle gives 20/√104 ≈
                // 1.96, close to its width for long strips.
                tebalKomp.Add(pita > 0 ? luas / pita : 0);
            }
            // The outward reference point is the bounding box centre, not a mass centre.
            double[] pusat = { (minB[0] + maxB[0]) / 2, (minB[1] + maxB[1]) / 2, (minB[2] + maxB[2]) / 2 };
            // Angle limits become cosines, so smaller angles give larger values.
            double cosBangun = Math.Cos(SINGGUNG_MIN_DERAJAT * Math.PI / 180.0), cosBatas = Math.Cos(SINGGUNG_MAKS_DERAJAT * Math.PI / 180.0);
            double luasMin = SINGGUNG_LUAS * luasBangunan;
            // The shift is converted from millimetres into mesh units.
            double geser = geserMm / mmPerUnit;

            // The result is passed as arah to GeserKeluar, where any nonzero value fixes the sign
            // of both normals.
            int orientasi = Orientasi(tri);
            foreach (KeyValuePair<long, List<int>> p in sisi)
            {
                // Only edges shared by exactly two triangles qualify. Boundary and non-manifold
                // edges are skipped.
                if (p.Value.Count != 2) continue;
                int x = p.Value[0], y = p.Value[1];
                // Edges inside one flat face are not creases.
                if (komp[x] == komp[y]) continue;
                // The absolute dot ignores normal orientation, folding the angle into 0–90°.
                double c = Math.Abs(triNormal[x][0] * triNormal[y][0] + triNormal[x][1] * triNormal[y][1] + triNormal[x][2] * triNormal[y][2]);
                // An edge is kept when cosBatas < c ≤ cosBangun, meaning the angle is at least the
                // minimum and strictly below the maximum.
                if (c > cosBangun || c <= cosBatas) continue;
                // Each side qualifies on both area share and thickness relative to bl; one
                // qualifying side is enough.
                bool o1 = luasKomp[komp[x]] >= luasMin && tebalKomp[komp[x]] >= SINGGUNG_LEBAR * bl, o2 = luasKomp[komp[y]] >= luasMin && tebalKomp[komp[y]] >= SINGGUNG_LEBAR * bl;
                if (!(o1 || o2)) continue;
                // The edge key is decoded back into its two vertex offsets.
                GeserKeluar(tri, (int)(p.Key / tri.Length), (int)(p.Key % tri.Length), new List<double[]> { triNormal[x], triNormal[y] }, pusat, geser, keluaran, orientasi);
            }
            return keluaran.ToArray();
        }

        /// <summary>Sisi segitiga sama sisi yang luasnya sama dengan rata-rata luas segitiga = ukuran khas jala.</summary>
        public static double SisiKhas(double[] tri)
        {
            if (tri == null) return 0;
            double jumlah = 0; int n = 0;
            // The t+8 bound skips a trailing partial triangle.
            for (int t = 0; t + 8 < tri.Length; t += 9)
            {
                double ax = tri[t + 3] - tri[t], ay = tri[t + 4] - tri[t + 1], az = tri[t + 5] - tri[t + 2];
                double bx = tri[t + 6] - tri[t], by = tri[t + 7] - tri[t + 1], bz = tri[t + 8] - tri[t + 2];
                double nx = ay * bz - az * by, ny = az * bx - ax * bz, nz = ax * by - ay * bx;
                double luas = 0.5 * Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (luas > 0) { jumlah += luas; n++; }
            }
            // An equilateral triangle has area √3/4·s², so s = √(4A/√3). A mean area of 0.433
            // gives s ≈ 1. No positive areas gives 0.
            return n == 0 ? 0 : Math.Sqrt(4 * jumlah / (Math.Sqrt(3) * n));
        }

        /// <summary>
        /// Median berbobot: nilai pertama (diurutkan naik) yang bobot kumulatifnya mencapai separuh total.
        /// Bobot negatif dihitung nol.
        /// </summary>
        public static double MedianTimbang(double[] nilai, double[] bobot)
        {
            if (nilai == null || bobot == null || nilai.Length == 0 || nilai.Length != bobot.Length) return 0;
            int[] urut = new int[nilai.Length];
            double total = 0;
            for (int i = 0; i < urut.Length; i++) { urut[i] = i; total += Math.Max(0, bobot[i]); }
            // Sorting a copy of the values with urut as the companion array reorders only urut,
            // leaving indices in value order and nilai untouched.
            Array.Sort((double[])nilai.Clone(), urut);
            double acc = 0;
            // Values {3,1,2} with weights {1,1,2} sort to 1, 2, 3 and the total is 4. After value
            // 1, acc=1 (2<4); after value 2, acc=3 (6≥4), so 2 is returned. All-zero weights
            // return the smallest value.
            foreach (int i in urut) { acc += Math.Max(0, bobot[i]); if (acc * 2 >= total) return nilai[i]; }
            return nilai[urut[urut.Length - 1]];
        }

        /// <summary>
        /// Garis digambar hanya kalau sisinya pendek, warnanya cukup berwarna, dan cukup berbeda
        /// dari warna muka setelah tembus pandangnya diperhitungkan.
        /// </summary>
        public static bool CatGaris(byte[] muka, int tembus, byte[] garis, double sisiMm)
        {
            if (muka == null || muka.Length < 3 || garis == null || garis.Length < 3) return false;
            // Only edges with a positive length below GARIS_RAPAT_MM get lines; NaN fails as well.
            if (!(sisiMm > 0) || sisiMm >= GARIS_RAPAT_MM) return false;
            // Chroma is the spread between the strongest and weakest channel, so greys are
            // rejected.
            int terang = Math.Max(garis[0], Math.Max(garis[1], garis[2])), gelap = Math.Min(garis[0], Math.Min(garis[1], garis[2]));
            if ((terang - gelap) < GARIS_KROMA) return false;
            // Transparency is clamped to 0–100 and becomes a fraction used to blend the face
            // colour toward white.
            double t = Math.Max(0, Math.Min(100, tembus)) / 100.0;
            double jt = 0;
            // Face (200,0,0) at t=0.5 becomes (227.5,127.5,127.5). Against line (0,0,255) the
            // distance is √84269 ≈ 290, which passes the 100 threshold.
            for (int i = 0; i < 3; i++) { double d = muka[i] * (1 - t) + 255 * t - garis[i]; jt += d * d; }
            return Math.Sqrt(jt) >= 100;
        }

        /// <summary>
        /// The translated prefix text is followed by the example and a closing parenthesis.
        /// </summary>
        public static string Contoh(string ex) => Lang.T(" (contoh: ") + ex + ")";

        /// <summary>Teks alasan, ditambah jejak teknis dalam kurung kalau ada.</summary>
        public static string Rinci(string sebab)
        {
            string teks = TeksSebab(sebab);
            // The trace is appended, translated, only when Jejak is non-empty.
            if (Jejak.Length <= 0) return teks;
            return teks + " (" + Lang.T(Jejak) + ")";
        }

        /// <summary>Perkiraan jumlah muka loft dari jumlah profil dan titik per profil.</summary>
        public static int MukaLoft(Loft L)
        {
            if (L == null || L.Profil == null || L.Profil.Length == 0 || L.Profil[0] == null) return 0;
            // Two triangles per ring point per gap, plus two. Five profiles of 12 points give
            // 2·4·12+2 = 98.
            return 2 * (L.Profil.Length - 1) * L.Profil[0].Length + 2;
        }

        /// <summary>Loft dianggap menggembung kalau mukanya lebih banyak dari segitiga aslinya.</summary>
        public static bool Gembung(Loft L, int triAsli)
        {
            // A non-positive original count never counts as bulging.
            return triAsli > 0 && MukaLoft(L) > triAsli;
        }

        #region Loft sumbu

        /// <summary>
        /// Coba selimuti badan dengan gelang-gelang penampang tegak lurus sumbu Z, lalu X, lalu Y.
        /// Loft pertama yang lolos dikembalikan; kalau tidak ada, <paramref name="sebab"/> berisi alasannya.
        /// </summary>
        public static Loft LoftSumbu(double[] tri, out string sebab)
        {
            // This resets the shared nearest-failure record that Periksa updates. A nonzero
            // LoftBatas afterwards means some axis reached the deviation check.
            LoftSimpang = 0; LoftBatas = 0;
            List<double[]> P;
            List<int[]> T;
            double[][] N;
            List<double> luasT;
            double diag;
            if (!Siapkan(tri, out P, out T, out N, out luasT, out diag)) { sebab = SEBAB_KOSONG; return null; }
            // The volume sign depends on winding, so only its size is used.
            double volJala = Math.Abs(VolumeJala(P, T));
            if (!(volJala > 0)) { sebab = SEBAB_KOSONG; return null; }
            sebab = SEBAB_LOFT;
            // Sumbu Z dulu, baru X dan Y.
            string[] namaArah = { "Z", "X", "Y" };
            double[][] arah = { new double[] { 0, 0, 1 }, new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 } };
            // The first axis giving a loft wins, so Z is preferred whenever it works.
            for (int k = 0; k < arah.Length; k++)
            {
                Loft L = LoftArah(P, T, N, arah[k], diag, volJala, tri);
                if (L == null) continue;
                L.Arah = namaArah[k];
                // Rata may be null when Merata found no passing spacing.
                if (L.Rata != null) L.Rata.Arah = namaArah[k];
                sebab = "";
                return L;
            }
            // The reason changes only if a loft failed the deviation check, not when slicing or
            // volume failed first.
            if (LoftBatas > 0) sebab = SEBAB_LOFT_SIMPANG;
            return null;
        }

        private static Loft LoftArah(List<double[]> P, List<int[]> T, double[][] N, double[] d, double diag, double volJala, double[] tri)
        {
            double[] u, v;
            double lo = double.MaxValue, hi = double.MinValue;
            // lo and hi are the mesh extent along d, from welded points.
            foreach (double[] p in P) { double s = Dot(p, d); lo = Math.Min(lo, s); hi = Math.Max(hi, s); }
            double panjang = hi - lo;
            // Badan datar (papan) tidak punya sumbu tebal untuk dipotong.
            if (!(panjang > diag * 0.001)) return null;
            Basis(d, out u, out v);
            double tolC = Math.Max(panjang * SINGGUNG_LUAS, diag * 1e-5);
            // buat maps a fraction 0..1 to a single-ring slice at lo+f*panjang along d, reusing
            // the same basis and tolerance.
            Func<double, Iris> buat = (f) => IrisGelang(P, T, N, Kali(d, lo + f * panjang), d, u, v, tolC, true);
            // Tiap irisan di antara ujung harus menjadi satu gelang utuh.
            List<double> posisi = new List<double>();
            List<Iris> rn = new List<Iris>();
            double tempat = 0;
            // Interior fractions 1/16 through 15/16 must all slice into one ring; any failure
            // rejects this axis. tempat keeps the largest slice area.
            for (int i = 1; i < 16; i++)
            {
                double f = (double)i / 16;
                Iris r = buat(f);
                if (r == null) return null;
                posisi.Add(f); rn.Add(r);
                tempat = Math.Max(tempat, r.Luas);
            }
            // Ujung bawah dan atas: irisan terdekat ke ujung yang luasnya masih berarti.
            double[] jangkauan = { 0.005, 0.01, RUNTUH_LUAS, SILUET_RANGKAI, 0.05 };
            Iris ruang = null, puncakBawah = null; double jarak = 0, jarakAtas = 1;
            foreach (double mulai in jangkauan)
            {
                Iris J = buat(mulai);
                if (J != null && J.Luas >= tempat * 0.0025) { ruang = J; jarak = mulai; break; }
            }
            foreach (double bersih in jangkauan)
            {
                Iris J = buat(1 - bersih);
                if (J != null && J.Luas >= tempat * 0.0025) { puncakBawah = J; jarakAtas = 1 - bersih; break; }
            }
            if (ruang == null || puncakBawah == null) return null;
            // The two end slices bracket the interior ones so positions and slices stay paired
            // index by index.
            posisi.Insert(0, jarak); rn.Insert(0, ruang);
            posisi.Add(jarakAtas); rn.Add(puncakBawah);
            Rapatkan(posisi, rn, buat);
            double vol = 0;
            // Trapezoid rule over fractions, scaled by panjang. Areas 4 and 6 at 0.1 and 0.2 with
            // panjang 50 add 0.5·10·0.1·50 = 25.
            for (int i = 0; i + 1 < rn.Count; i++) vol += 0.5 * (rn[i].Luas + rn[i + 1].Luas) * (posisi[i + 1] - posisi[i]) * panjang;
            // The sliced volume must agree with the mesh volume within SILUET_RANGKAI.
            if (!Sepadan(vol, volJala, SILUET_RANGKAI)) return null;
            Loft L = Rakit(rn, vol);
            if (L == null || !Periksa(tri, L, diag)) return null;
            // The evenly spaced variant spans the same end fractions and reuses the trapezoid
            // volume.
            L.Rata = Merata(tri, buat, jarak, jarakAtas, vol, diag);
            return L;
        }

        /// <summary>Loft dengan irisan berjarak sama; jumlah irisan dari LOFT_RATA dicoba berurutan.</summary>
        private static Loft Merata(double[] tri, Func<double, Iris> buat, double fa, double fb, double vol, double diag)
        {
            foreach (int jumlah in LOFT_RATA)
            {
                List<Iris> daftar = new List<Iris>();
                // A count of jumlah gives jumlah+1 slices from fa to fb inclusive. One failed
                // slice abandons that count.
                for (int i = 0; i <= jumlah && daftar != null; i++)
                {
                    Iris r = buat(fa + (fb - fa) * i / jumlah);
                    if (r == null) daftar = null; else daftar.Add(r);
                }
                if (daftar == null) continue;
                Loft L = Rakit(daftar, vol);
                // The first count whose loft passes Periksa is returned; failures still update the
                // nearest-failure record.
                if (L != null && Periksa(tri, L, diag)) return L;
            }
            return null;
        }

        /// <summary>
        /// Sisipkan irisan di tengah selang yang irisan tengahnya paling menyimpang dari pita kedua
        /// tetangganya, sampai semua simpangan di bawah 4% tebal median atau irisan mencapai LOFT_PROFIL.
        /// </summary>
        private static void Rapatkan(List<double> pos, List<Iris> iris, Func<double, Iris> buat)
        {
            // The split threshold is 4% of the median ring thickness; a zero or NaN threshold
            // disables refinement.
            double batas = TebalMedian(iris) * 0.04;
            if (!(batas > 0)) return;
            List<double> simpang = new List<double>();
            List<Iris> tengah = new List<Iris>();
            // Each gap caches its deviation, with NaN meaning not yet measured, and its midpoint
            // slice, so the slice is reused when the gap is split.
            for (int i = 0; i + 1 < iris.Count; i++) { simpang.Add(double.NaN); tengah.Add(null); }
            // Refinement stops once the slice count reaches LOFT_PROFIL.
            while (iris.Count < LOFT_PROFIL)
            {
                int terburuk = -1;
                double maks = batas;
                for (int i = 0; i < simpang.Count; i++)
                {
                    if (double.IsNaN(simpang[i]))
                    {
                        Iris r = buat((pos[i] + pos[i + 1]) / 2);
                        tengah[i] = r;
                        // A failed midpoint scores -1, which never beats the positive threshold,
                        // so that gap is never split.
                        simpang[i] = r == null ? -1 : Menyimpang(iris[i], r, iris[i + 1]);
                    }
                    // Only gaps strictly above the threshold compete; the worst one wins.
                    if (simpang[i] > maks) { maks = simpang[i]; terburuk = i; }
                }
                if (terburuk < 0) return;
                // Splitting one gap marks both halves for re-measuring. The other gaps keep their
                // cached values as the lists shift together.
                pos.Insert(terburuk + 1, (pos[terburuk] + pos[terburuk + 1]) / 2);
                iris.Insert(terburuk + 1, tengah[terburuk]);
                simpang[terburuk] = double.NaN; tengah[terburuk] = null;
                simpang.Insert(terburuk + 1, double.NaN); tengah.Insert(terburuk + 1, null);
            }
        }

        private static double[] PusatIris(Iris r)
        {
            return Titik3(r.Q, r.U, r.V, r.Cx, r.Cy);
        }

        private static double TebalMedian(List<Iris> iris)
        {
            double[] tebal = new double[iris.Count];
            for (int i = 0; i < tebal.Length; i++) tebal[i] = Tebal(iris[i]);
            Array.Sort(tebal);
            // For an even count this picks the upper middle: {1,2,3,4} gives 3. An empty list
            // gives 0.
            return tebal.Length > 0 ? tebal[tebal.Length / 2] : 0;
        }

        /// <summary>Tebal rata-rata gelang: 2 x luas / keliling.</summary>
        private static double Tebal(Iris r)
        {
            double keliling = 0;
            // The perimeter includes the closing edge from the last point back to the first.
            for (int i = 0; i < r.Gelang.Length; i++) keliling += Jarak(r.Gelang[i], r.Gelang[(i + 1) % r.Gelang.Length]);
            // A circle of radius r gives 2πr²/2πr = r. A square of side 2 gives 2·4/8 = 1.
            return keliling > 0 ? 2 * r.Luas / keliling : 0;
        }

        /// <summary>Jarak terjauh titik irisan tengah ke pita yang menyambung irisan a dan b; -1 kalau titiknya tidak bisa dibuat.</summary>
        private static double Menyimpang(Iris a, Iris m, Iris b)
        {
            // All three slices are resampled to LOFT_TITIK points so the band can pair them index
            // by index.
            double[][] pa = Titik3D(a, LOFT_TITIK), pm = Titik3D(m, LOFT_TITIK), pb = Titik3D(b, LOFT_TITIK);
            if (pa == null || pm == null || pb == null) return -1;
            double[] pita = Pita(pa, pb);
            double terjauh = 0;
            foreach (double[] p in pm)
            {
                double dekat = double.MaxValue;
                // Each midpoint takes its nearest band triangle. The square root is applied once,
                // to the largest of those minimums.
                for (int t = 0; t + 8 < pita.Length; t += 9) dekat = Math.Min(dekat, JarakSegitiga2(p[0], p[1], p[2], pita, t));
                terjauh = Math.Max(terjauh, dekat);
            }
            return Math.Sqrt(terjauh);
        }

        /// <summary>Segitiga-segitiga yang menyambung dua gelang bertitik sama banyak.</summary>
        private static double[] Pita(double[][] a, double[][] b)
        {
            int n = a.Length;
            // Two triangles per point and 18 numbers per point: a three-point ring gives 6
            // triangles and 54 numbers. Indices of b wrap like those of a.
            double[] hasil = new double[n * 18];
            int o = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                // The quad a[i], a[j], b[j], b[i] is split along the diagonal a[i]–b[j].
                o = Isi9(hasil, o, a[i], a[j], b[j]);
                o = Isi9(hasil, o, a[i], b[j], b[i]);
            }
            return hasil;
        }

        private static int Isi9(double[] r, int o, double[] p, double[] q, double[] s)
        {
            // Writes one triangle at offset o and returns the next free offset.
            for (int k = 0; k < 3; k++) { r[o + k] = p[k]; r[o + 3 + k] = q[k]; r[o + 6 + k] = s[k]; }
            return o + 9;
        }

        /// <summary>Loft sebagai daftar segitiga: pita antar profil plus penutup kipas di kedua ujung.</summary>
        public static double[] LoftLurus(Loft L)
        {
            List<double> hasil = new List<double>();
            int n = L.Profil.Length;
            // Bands join each consecutive pair of profiles.
            for (int i = 0; i + 1 < n; i++) hasil.AddRange(Pita(L.Profil[i], L.Profil[i + 1]));
            for (int ujung = 0; ujung < 2; ujung++)
            {
                int p = ujung == 0 ? 0 : n - 1;
                double[][] gelang = L.Profil[p];
                double[] muka = new double[9];
                for (int k = 0; k < gelang.Length; k++)
                {
                    // Each end is capped by a fan from that profile's centre. The buffer is
                    // reused, but AddRange copies its values each time.
                    Isi9(muka, 0, L.Pusat[p], gelang[k], gelang[(k + 1) % gelang.Length]);
                    hasil.AddRange(muka);
                }
            }
            return hasil.ToArray();
        }

        /// <summary>Loft lolos kalau simpangannya dari jala asli tidak lebih dari batas; kegagalan terdekat dicatat.</summary>
        private static bool Periksa(double[] tri, Loft L, double diag)
        {
            // Deviation between the original and the loft triangles, as measured by Simpangan.
            double simpang = Simpangan(tri, LoftLurus(L), 240);
            // The tolerance is the larger of 8% of L.Jari and 0.1% of the diagonal.
            double batas = Math.Max(L.Jari * 0.08, diag * 0.001);
            if (simpang <= batas) return true;
            // The failure with the smallest simpang/batas ratio is kept; LoftBatas of 0 means none
            // is stored yet. A 3/2 failure (1.5) is replaced by a later 5/4 (1.25).
            if (LoftBatas == 0 || simpang / batas < LoftSimpang / LoftBatas) { LoftSimpang = simpang; LoftBatas = batas; }
            return false;
        }

        private static bool Siapkan(double[] tri, out List<double[]> P, out List<int[]> T, out double[][] N, out List<double> luasT, out double diag)
        {
            // Every out value is assigned before any early return.
            T = new List<int[]>();
            N = new double[0][];
            luasT = new List<double>();
            diag = 0;
            int[] indeks;
            if (!Satukan(tri, out P, out indeks)) return false;
            diag = Diag(tri);
            if (!(diag > 0)) return false;
            List<double[]> normal = new List<double[]>();
            for (int t = 0; t + 2 < indeks.Length; t += 3)
            {
                int a = indeks[t], b = indeks[t + 1], c = indeks[t + 2];
                // Triangles that collapse after welding or have no normal are left out, so T, N
                // and luasT stay aligned.
                if (a == b || b == c || a == c) continue;
                double[] nr = Normal(P[a], P[b], P[c]);
                if (nr == null) continue;
                T.Add(new int[] { a, b, c });
                normal.Add(nr);
                // Area is half the cross-product length.
                luasT.Add(Panjang(Silang(Kurang(P[b], P[a]), Kurang(P[c], P[a]))) / 2);
            }
            N = normal.ToArray();
            // At least eight usable triangles are required.
            return T.Count >= 8;
        }

        private static double VolumeJala(List<double[]> P, List<int[]> T)
        {
            double vol = 0;
            // Each triangle adds p0·(p1×p2), six times the signed tetrahedron it forms with the
            // origin. The sum is the enclosed volume, signed by winding.
            foreach (int[] t in T) vol += Dot(P[t[0]], Silang(P[t[1]], P[t[2]]));
            return vol / 6;
        }

        /// <summary>
        /// Irisan bidang di titik q dengan normal n, dirangkai jadi satu gelang. Dengan <paramref name="tunggal"/>
        /// dipilih kelompok terluas dan irisan ditolak kalau ada kelompok lain yang berarti; tanpa itu
        /// dipilih kelompok yang pusatnya paling dekat ke sumbu.
        /// </summary>
        private static Iris IrisGelang(List<double[]> P, List<int[]> T, double[][] N, double[] q, double[] n, double[] u, double[] v, double tolC, bool tunggal)
        {
            List<double[]> seg = Potong(P, T, N, q, n, u, v);
            // Fewer than three segments cannot enclose an area.
            if (seg.Count < 3) return null;
            int[] induk = Kelompok(seg, tolC);
            Dictionary<int, double[]> total = Jumlah(seg, induk);
            int pilih = -1;
            double nilaiPilih = double.MaxValue, luasPilih = 0, luasLain = 0;
            foreach (KeyValuePair<int, double[]> kv in total)
            {
                // Value[0] is used as twice the signed area, and Value[1] and Value[2] are divided
                // by three times that, as in the polygon centroid formula.
                double dua = kv.Value[0];
                double luas = Math.Abs(dua) / 2;
                // Groups with an area at or below tolC² are ignored as noise.
                if (luas <= tolC * tolC) continue;
                double cx = kv.Value[1] / (3 * dua), cy = kv.Value[2] / (3 * dua);
                // With tunggal the largest area wins, negated so that smaller is better; otherwise
                // the centroid nearest the u,v origin on the slicing plane wins.
                double nilai = tunggal ? -luas : Math.Sqrt(cx * cx + cy * cy);
                if (nilai < nilaiPilih)
                {
                    // A displaced choice moves into luasLain, so luasLain ends as the largest
                    // unchosen area.
                    if (pilih >= 0) luasLain = Math.Max(luasLain, luasPilih);
                    nilaiPilih = nilai; pilih = kv.Key; luasPilih = luas;
                }
                else luasLain = Math.Max(luasLain, luas);
            }
            if (pilih < 0) return null;
            // A single ring is refused when a second group exceeds the RUNTUH_LUAS fraction of the
            // chosen area.
            if (tunggal && luasLain > luasPilih * RUNTUH_LUAS) return null;
            List<double[]> milik = new List<double[]>();
            double panjang = 0;
            for (int i = 0; i < seg.Count; i++)
            {
                if (Akar(induk, i) != pilih) continue;
                milik.Add(seg[i]);
                panjang += Panjang2(seg[i]);
            }
            // The joining tolerance is the larger of tolC and 5% of the square root of the chosen
            // area.
            double[][] gelang = Rangkai(milik, Math.Max(tolC, Math.Sqrt(luasPilih) * 0.05), panjang);
            if (gelang == null) return null;
            double bertanda = LuasBertanda(gelang);
            // The chained ring must enclose about the same area as its group, or segments were
            // lost.
            if (!Sepadan(Math.Abs(bertanda), luasPilih, SILUET_RANGKAI)) return null;
            // The ring is reversed when needed so every returned ring has positive LuasBertanda.
            if (bertanda < 0) Array.Reverse(gelang);
            double luasG, px, py;
            PusatLuas(gelang, out luasG, out px, out py);
            return new Iris { Q = q, N = n, U = u, V = v, Gelang = gelang, Luas = luasG, Cx = px, Cy = py };
        }

        /// <summary>
        /// Rangkai potongan garis 2D jadi satu gelang tertutup, mulai dari potongan terpanjang dan
        /// selalu menyambung ke potongan terdekat. Gagal kalau tidak menutup atau panjangnya kurang dari 90%.
        /// </summary>
        private static double[][] Rangkai(List<double[]> seg, double tol, double panjangSemua)
        {
            int n = seg.Count;
            if (n < 3 || !(panjangSemua > 0)) return null;
            bool[] dipakai = new bool[n];
            int awal = 0;
            // The chain starts from the longest segment.
            for (int i = 1; i < n; i++) if (Panjang2(seg[i]) > Panjang2(seg[awal])) awal = i;
            dipakai[awal] = true;
            double x0 = seg[awal][0], y0 = seg[awal][1], x = seg[awal][2], y = seg[awal][3];
            double panjang = Panjang2(seg[awal]);
            // The first point is the start segment's start. Each later point is the midpoint
            // between the current end and the next segment's start, which averages small gaps
            // away.
            List<double[]> titik = new List<double[]> { new double[] { x0, y0 } };
            bool tertutup = false;
            // A chain can have at most n steps, one per segment.
            for (int langkah = 0; langkah < n; langkah++)
            {
                int dekat = -1;
                double jarak = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    if (dipakai[i]) continue;
                    double dx = seg[i][0] - x, dy = seg[i][1] - y;
                    double d2 = dx * dx + dy * dy;
                    if (d2 < jarak) { jarak = d2; dekat = i; }
                }
                jarak = dekat < 0 ? double.MaxValue : Math.Sqrt(jarak);
                double tutup = Math.Sqrt((x - x0) * (x - x0) + (y - y0) * (y - y0));
                // The chain closes when it has at least three points, the gap back to the start is
                // within tol, and no unused segment is nearer than that gap.
                if (titik.Count >= 3 && tutup <= tol && tutup <= jarak) { tertutup = true; break; }
                // No candidate, or a nearest one beyond tol, ends the chain unclosed.
                if (dekat < 0 || jarak > tol) break;
                dipakai[dekat] = true;
                titik.Add(new double[] { (x + seg[dekat][0]) / 2, (y + seg[dekat][1]) / 2 });
                x = seg[dekat][2]; y = seg[dekat][3];
                panjang += Panjang2(seg[dekat]);
            }
            // With segments totalling 100, a closed chain using only 85 is rejected by the 90%
            // rule.
            if (!tertutup || panjang < panjangSemua * 0.9) return null;
            return titik.ToArray();
        }

        #endregion
    }
}
