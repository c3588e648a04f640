/*
 * Turns Revit meshes into Revit geometry objects. PulauJala flattens a mesh's triangles into
 * groups, stored in per with a matching Rona entry at the same index in perRona. ProsesPulau then
 * tries, for each group, a solid from Padat, then a thickened solid from Tebalkan, then a plain
 * mesh from JalaBaca, and logs counts per outcome. Every object it produces is stored in _mentah
 * with its flat triangle array. Pindahkan later finds those triangles by reference through Mentah,
 * shifts them and rebuilds them through JalaRuntuh and JalaDari. DsBisaDiFamily probes once, with
 * the answer cached in _dsFam, whether a DirectShape mesh survives inside the family document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        /// <summary>
        /// Sums the lengths of all curves in the loop, giving 0 for an empty loop; Tebalkan uses it
        /// to take the longer of two offset loops as the outer boundary.
        /// </summary>
        private static double Keliling(CurveLoop c)
        {
            double k = 0;
            foreach (Curve cu in c) k += cu.Length;
            return k;
        }

        /// <summary>
        /// Appends new groups to per and keeps perRona the same length, so index g in both lists
        /// describes the same group.
        /// </summary>
        static void PulauJala(Mesh m, List<List<XYZ[]>> per, List<Rona> perRona)
        {
            int n;
            // If reading the triangle count throws, the mesh is skipped and neither list changes.
            try { n = m.NumTriangles; } catch { return; }
            List<XYZ[]> seg = new List<XYZ[]>(n);
            // Flat layout is nine doubles per triangle: vertex k of triangle i starts at i*9+k*3,
            // so the X of vertex 1 of triangle 2 is at index 21.
            double[] tri = new double[n * 9];
            for (int i = 0; i < n; i++)
            {
                MeshTriangle t = m.get_Triangle(i);
                XYZ[] s = { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) };
                seg.Add(s);
                for (int k = 0; k < 3; k++)
                {
                    tri[i * 9 + k * 3] = s[k].X;
                    tri[i * 9 + k * 3 + 1] = s[k].Y;
                    tri[i * 9 + k * 3 + 2] = s[k].Z;
                }
            }
            Rona[] ro = RonaTri(m);
            if (ro == null)
            {
                // Without Rona data, PulauServer returns one group number per triangle, and null
                // is passed as its second argument.
                int[] sp = PulauServer(tri, null);
                // Group numbers are offset by baru, the count before this mesh, so groups from
                // earlier meshes are never mixed in. If per held 3 lists and sp[j] is 2, lists are
                // added up to index 5. Any skipped group number stays an empty list, and perRona
                // is padded with null to match.
                int baru = per.Count;
                for (int j = 0; j < sp.Length; j++)
                {
                    while (per.Count <= baru + sp[j]) per.Add(new List<XYZ[]>());
                    per[baru + sp[j]].Add(seg[j]);
                }
                while (perRona.Count < per.Count) perRona.Add(null);
            }
            else
            {
                List<List<XYZ[]>> pecah = new List<List<XYZ[]>>();
                List<Rona> baris = new List<Rona>();
                // PecahMaterial fills pecah and baris, which are appended as they are; the lists
                // stay aligned only if it adds one baris entry per pecah list.
                PecahMaterial(seg, tri, ro, pecah, baris);
                per.AddRange(pecah);
                perRona.AddRange(baris);
            }
        }

        /// <summary>
        /// Returns at most one geometry object per group; a group for which every attempt fails is
        /// passed to Hilang and adds nothing to gs.
        /// </summary>
        static List<GeometryObject> ProsesPulau(List<List<XYZ[]>> per, List<Rona> perRona, double tebal, double pendek, List<string> log)
        {
            List<GeometryObject> gs = new List<GeometryObject>();
            int ditebalkan = 0, prisma = 0, kulitCount = 0;
            // thickSebab counts mesh fallbacks per reason text; thickCh keeps the size text of the
            // first group seen with each reason, to serve as its example in the log.
            Dictionary<string, int> thickSebab = new Dictionary<string, int>();
            Dictionary<string, string> thickCh = new Dictionary<string, string>();
            for (int g = 0; g < per.Count; g++)
            {
                List<XYZ[]> seg = per[g];
                Rona baris = perRona[g];
                // In entourage mode, or when Lewat(BATAS_BACA) holds, the solid attempts are
                // skipped and the group goes straight to JalaBaca; only the non-entourage case
                // adds to _hematBaca.
                if (_entourage || Lewat(BATAS_BACA))
                {
                    GeometryObject go = JalaBaca(seg);
                    // The flat triangles stored in _mentah under the object's reference let
                    // Pindahkan rebuild from the source triangles instead of from the Revit
                    // object.
                    if (go != null) { gs.Add(go); Tandai(go, baris); _mentah.Add(new System.Collections.Generic.KeyValuePair<GeometryObject, double[]>(go, TriDari(seg))); if (!_entourage) _hematBaca++; Catat(go, seg, _entourage ? "entourage" : "batas-baca"); }
                    else Hilang(seg, "");
                    continue;
                }
                Solid pad = Padat(seg, log);
                // A solid that fails CukupBesar is still kept, but it is counted in _kecilN and
                // tagged JALUR_KECIL.
                if (pad != null) { gs.Add(pad); Tandai(pad, baris); _mentah.Add(new System.Collections.Generic.KeyValuePair<GeometryObject, double[]>(pad, TriDari(seg))); bool kecil = !CukupBesar(pad); if (kecil) _kecilN++; Catat(pad, seg, kecil ? JALUR_KECIL : "padat"); continue; }
                bool pBocor = false, pTipis = false; Solid tb = null;
                string sebab = Conv3D.SEBAB_ORGANIK;
                // Meshes that Conv3D.JalaSaja flags are not thickened and keep the default reason
                // text in sebab.
                if (!Conv3D.JalaSaja(TriDari(seg))) tb = Tebalkan(seg, tebal, pendek, out sebab, out pBocor, out pTipis);
                // Each thickened result adds to exactly one counter: leaky prism first, then thin
                // shell, otherwise plain thickening.
                if (tb != null) { gs.Add(tb); Tandai(tb, baris); _mentah.Add(new System.Collections.Generic.KeyValuePair<GeometryObject, double[]>(tb, TriDari(seg))); if (pBocor) prisma++; else if (pTipis) kulitCount++; else ditebalkan++; Catat(tb, seg, pBocor ? "prisma-bocor" : pTipis ? "kulit" : "tipis"); }
                else { sebab = SchedIO.OneLine(sebab); GeometryObject j = JalaBaca(seg); if (j != null) { gs.Add(j); Tandai(j, baris); _mentah.Add(new System.Collections.Generic.KeyValuePair<GeometryObject, double[]>(j, TriDari(seg))); Catat(j, seg, "jala").Sebab = sebab; thickSebab[sebab] = thickSebab.TryGetValue(sebab, out int c0) ? c0 + 1 : 1; if (!thickCh.ContainsKey(sebab)) thickCh[sebab] = Ukuran(seg); } else { Hilang(seg, sebab); } }
            }
            if (prisma > 0) log.Add("[INFO] " + prisma + " benda berbentuk prisma yang jalanya bocor atau tanpa tutup ujung dibangun ulang dari sketsa alasnya.");
            if (kulitCount > 0) log.Add("[INFO] " + kulitCount + " benda berupa cangkang terbuka yang melengkung (panel bodi, kulit tipis) diberi tebal dari permukaannya sendiri, lalu dibuat ulang seperti benda padat lainnya. Tanpa ini bentuknya hilang dan bendanya cuma jadi kotak seukuran benda.");
            // tebal is in feet and is converted at 304.8 mm per foot, so 0.05 is written as 15.2.
            if (ditebalkan > 0) log.Add("[INFO] " + ditebalkan + " benda berupa permukaan tanpa tebal (garis atau polyline bertebal, 3DFACE, bidang tipis) ditebalkan " + (tebal * 304.8).ToString("0.#", CultureInfo.InvariantCulture) + " mm, lalu dibuat ulang seperti benda padat lainnya.");
            if (thickSebab.Count > 0)
            {
                int n = 0;
                List<string> parts = new List<string>();
                // Reasons are listed from most to least frequent, and n is the total number of
                // groups that fell back to a mesh.
                foreach (var kv in thickSebab.OrderByDescending(x => x.Value))
                {
                    n += kv.Value;
                    parts.Add(kv.Value + " " + Conv3D.TeksSebab(kv.Key) + Conv3D.Contoh(Lang.T(thickCh[kv.Key])));
                }
                log.Add("[INFO] " + Lang.F("{0} benda tidak bisa dirapatkan maupun ditebalkan: {1}. Di dalam family ia masih dicoba sebagai sapuan lengkung lalu loft massing; yang tetap gagal jadi blok kaku.", new object[] { n, string.Join("; ", parts.ToArray()) }));
            }
            return gs;
        }

        /// <summary>
        /// Tries to turn a thin or open triangle set into a solid. sebab returns the failure
        /// reason, or an empty string for a shell result; prisma mirrors pr.Padat, and kulit is set
        /// only on the shell path.
        /// </summary>
        static Solid Tebalkan(List<XYZ[]> seg, double tebal, double pendek, out string sebab, out bool prisma, out bool kulit)
        {
            prisma = false; kulit = false;
            double[] tri = new double[seg.Count * 9];
            for (int i = 0; i < seg.Count; i++)
                for (int k = 0; k < 3; k++)
                {
                    tri[i * 9 + k * 3] = seg[i][k].X; tri[i * 9 + k * 3 + 1] = seg[i][k].Y; tri[i * 9 + k * 3 + 2] = seg[i][k].Z;
                }
            // benda tipis (lembar datar) diprisma seperti ini; benda tipis yang tertekuk
            // ditangani kemudian dengan menyintesis cangkang bertebal
            Conv3D.Lembar pr = Conv3D.Tipis(tri, pendek, out sebab);
            XYZ o, u, v, xv;
            List<CurveLoop> loops;
            double tinggi;
            double tsV, tol;
            // When Conv3D.Tipis finds no sheet, Conv3D.Cangkang makes a thickened shell that is
            // rebuilt through Bangun, with Abort as the fallback.
            if (pr == null)
            {
                Solid go;
                string sK;
                double luasK, tebalK;
                double[] kTri = Conv3D.Cangkang(tri, tebal, out sK, out luasK, out tebalK);
                if (kTri == null) { sebab = sK; return null; }
                List<XYZ[]> k0 = new List<XYZ[]>(kTri.Length / 9);
                for (int i = 0; i + 8 < kTri.Length; i += 9) k0.Add(new XYZ[] { new XYZ(kTri[i], kTri[i + 1], kTri[i + 2]), new XYZ(kTri[i + 3], kTri[i + 4], kTri[i + 5]), new XYZ(kTri[i + 6], kTri[i + 7], kTri[i + 8]) });
                go = Bangun(k0, TessellatedShapeBuilderFallback.Abort);
                if (go == null) { sebab = "kulit bertebalnya ditolak Revit"; return null; }
                // Sanity check on the shell: its volume must fall between 0.2 and 3 times area
                // times thickness. With luasK 10 and tebalK 0.05 the target is 0.5, so 0.1 to 1.5
                // passes. The test !(tsK > 0) also rejects NaN, and a throwing Volume gets the
                // same reason.
                double tsK = luasK * tebalK;
                try
                {
                    if (!(tsK > 0) || go.Volume < tsK * 0.2 || go.Volume > tsK * 3) { sebab = "kulit bertebalnya melipat kacau saat ditebalkan"; return null; }
                }
                catch { sebab = "kulit bertebalnya melipat kacau saat ditebalkan"; return null; }
                kulit = true; sebab = ""; return go;
            }
            prisma = pr.Padat;
            // Any exception from building the loops or the extrusion is caught and becomes a
            // reason that includes its message.
            try
            {
                o = new XYZ(pr.Asal[0], pr.Asal[1], pr.Asal[2]);
                u = new XYZ(pr.U[0], pr.U[1], pr.U[2]);
                v = new XYZ(pr.V[0], pr.V[1], pr.V[2]);
                xv = new XYZ(pr.Arah[0], pr.Arah[1], pr.Arah[2]);
                loops = new List<CurveLoop>();
                // A solid prism extrudes the base loops as given, checked against LuasAlas times
                // Tinggi with TOL_VOLUME.
                if (pr.Padat)
                {
                    for (int i = 0; i < pr.Garis.Count; i++)
                    {
                        CurveLoop cl = Rangkai(pr.Garis[i], o, u, v, true);
                        // Winding rule: the first loop is made counterclockwise about xv and every
                        // later loop clockwise, so the later loops act as holes in the extrusion.
                        if ((i == 0) != cl.IsCounterclockwise(xv)) cl.Flip();
                        loops.Add(cl);
                    }
                    tinggi = pr.Tinggi; tsV = pr.LuasAlas * pr.Tinggi; tol = TOL_VOLUME;
                }
                else if (pr.Tinggi <= 0)
                {
                    // A flat sheet with no height moves its origin back by half of tebal, so the
                    // extrusion is centred on the sheet; tebal 0.1 spans -0.05 to +0.05 along xv.
                    XYZ o0 = o.Add(xv.Multiply(-tebal / 2));
                    for (int i = 0; i < pr.Garis.Count; i++)
                    {
                        CurveLoop cl = Rangkai(pr.Garis[i], o0, u, v, true);
                        if ((i == 0) != cl.IsCounterclockwise(xv)) cl.Flip();
                        loops.Add(cl);
                    }
                    tinggi = tebal; tsV = pr.Luas * tebal;
                    tol = 0.05;
                }
                else
                {
                    // For line work, an open path is thickened into a closed band, while a closed
                    // path is offset by half of tebal both ways to form a ring.
                    for (int i = 0; i < pr.Garis.Count; i++)
                    {
                        CurveLoop cl = Rangkai(pr.Garis[i], o, u, v, pr.Tertutup[i]);
                        if (!pr.Tertutup[i]) loops.Add(CurveLoop.CreateViaThicken(cl, tebal, xv));
                        else
                        {
                            CurveLoop a = CurveLoop.CreateViaOffset(cl, tebal / 2, xv), b = CurveLoop.CreateViaOffset(cl, -tebal / 2, xv);
                            // The offset loop with the larger perimeter becomes the
                            // counterclockwise outer loop and the other the clockwise inner loop;
                            // on a tie, a is outer.
                            CurveLoop luar = (Keliling(a) >= Keliling(b)) ? a : b, dalam = (luar == a) ? b : a;
                            if (!luar.IsCounterclockwise(xv)) luar.Flip();
                            if (dalam.IsCounterclockwise(xv)) dalam.Flip();
                            loops.Add(luar); loops.Add(dalam);
                        }
                    }
                    tinggi = pr.Tinggi; tsV = pr.Luas * tebal; tol = 0.05;
                }
                // A null extrusion, or a volume that Conv3D.Sepadan rejects against tsV within
                // tol, is reported as SEBAB_VOLUME.
                Solid big = GeometryCreationUtilities.CreateExtrusionGeometry(loops, xv, tinggi);
                if (big == null || !Conv3D.Sepadan(big.Volume, tsV, tol)) { sebab = SEBAB_VOLUME; return null; }
                return big;
            }
            catch (Exception ex) { sebab = "ditolak Revit saat ditebalkan (" + ex.Message + ")"; return null; }
        }

        /// <summary>
        /// Maps 2D points into 3D as o + u*x + v*y and joins them with lines: n points give n lines
        /// when tutup is true (the last joins back to the first), otherwise n-1.
        /// </summary>
        static CurveLoop Rangkai(double[][] g, XYZ o, XYZ u, XYZ v, bool tutup)
        {
            CurveLoop cl = new CurveLoop();
            int n = g.Length;
            int k = tutup ? n : n - 1;
            for (int i = 0; i < k; i++)
            {
                double[] a = g[i], b = g[(i + 1) % n];
                cl.Append(Line.CreateBound(o.Add(u.Multiply(a[0])).Add(v.Multiply(a[1])), o.Add(u.Multiply(b[0])).Add(v.Multiply(b[1]))));
            }
            return cl;
        }

        /// <summary>
        /// Describes the bounding box as a triangle count plus its three extents in mm, from
        /// smallest to largest. Extents of 1, 0.5 and 2 ft give 152 x 305 x 610.
        /// </summary>
        static string Ukuran(List<XYZ[]> seg)
        {
            double xn = double.MaxValue, yn = double.MaxValue, zn = double.MaxValue;
            double xt = double.MinValue, yt = double.MinValue, zt = double.MinValue;
            foreach (XYZ[] s in seg) foreach (XYZ p in s)
                {
                    if (p.X < xn) xn = p.X; if (p.X > xt) xt = p.X;
                    if (p.Y < yn) yn = p.Y; if (p.Y > yt) yt = p.Y;
                    if (p.Z < zn) zn = p.Z; if (p.Z > zt) zt = p.Z;
                }
            // The empty case returns before the sentinel min and max values would be subtracted.
            if (seg.Count == 0) return "0 segitiga, 0 x 0 x 0 mm";
            double[] d = { (xt - xn) * 304.8, (yt - yn) * 304.8, (zt - zn) * 304.8 };
            Array.Sort(d);
            return string.Format(CultureInfo.InvariantCulture, "{0} segitiga, {1:0} x {2:0} x {3:0} mm", seg.Count, d[0], d[1], d[2]);
        }

        /// <summary>
        /// _dsFam is a cached three-way state: 0 untested, 1 allowed, -1 not allowed. Only the
        /// first call probes and logs; later calls return the cached answer.
        /// </summary>
        private static bool DsBisaDiFamily(Document fd, List<string> log)
        {
            if (_dsFam != 0) return _dsFam > 0;
            // Set to -1 before probing, so an exception or a probe with no geometry leaves the
            // answer negative.
            _dsFam = -1;
            string alasan = "";
            SubTransaction st = null;
            try
            {
                st = new SubTransaction(fd);
                st.Start();
                ElementId kat = KatBlok(fd);
                if (kat != ElementId.InvalidElementId)
                {
                    DirectShape ds = DirectShape.CreateElement(fd, kat);
                    if (ds != null)
                    {
                        GeometryObject uji = Jala(Tetra());
                        if (uji != null)
                        {
                            ds.SetShape(new List<GeometryObject> { uji });
                            // Regeneration comes before the geometry is read back, and the probe
                            // passes only if a Mesh or Solid comes out.
                            fd.Regenerate();
                            foreach (GeometryObject go in ds.get_Geometry(new Options()))
                            {
                                if (go is Mesh || go is Solid) { _dsFam = 1; break; }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { alasan = ex.Message; }
            finally
            {
                if (st != null)
                {
                    // The subtransaction is always rolled back, so the test shape never stays in
                    // the document. Each cleanup call has its own try so one failure does not skip
                    // the other.
                    try { st.RollBack(); } catch { }
                    try { st.Dispose(); } catch { }
                }
            }
            if (_dsFam > 0)
                log.Add("[INFO] " + Lang.T("Jala yang tidak bisa jadi bentuk bersketsa dipasang DI DALAM family-nya sendiri, jadi satu barang import tetap jadi satu elemen."));
            else
                log.Add("[INFO] " + Lang.F("Revit tidak mengizinkan jala dipasang di dalam dokumen family ({0}), jadi bentuk yang tidak bisa jadi sketsa menyusul sebagai elemen blok kaku tersendiri di proyek.", new object[] { alasan.Length > 0 ? alasan : Lang.T("tidak disebutkan Revit") }));
            return _dsFam > 0;
        }

        /// <summary>
        /// Unit tetrahedron whose four faces are wound so the right-hand normals point outward; for
        /// example a,c,b gives (0,0,-1) on the z=0 face.
        /// </summary>
        private static List<XYZ[]> Tetra()
        {
            XYZ a = XYZ.Zero;
            XYZ b = new XYZ(1, 0, 0);
            XYZ c = new XYZ(0, 1, 0);
            XYZ d = new XYZ(0, 0, 1);
            return new List<XYZ[]> { new XYZ[] { a, c, b }, new XYZ[] { a, b, d }, new XYZ[] { b, c, d }, new XYZ[] { a, d, c } };
        }

        /// <summary>
        /// Prefers the family's own category when DirectShape accepts it, then Generic Model, and
        /// otherwise returns InvalidElementId, which makes DsBisaDiFamily skip the probe.
        /// </summary>
        private static ElementId KatBlok(Document d)
        {
            try
            {
                Family f = d.OwnerFamily;
                if (f != null && DirectShape.IsValidCategoryId(f.FamilyCategoryId, d)) return f.FamilyCategoryId;
            }
            catch { }
            try
            {
                ElementId umum = new ElementId(BuiltInCategory.OST_GenericModel);
                if (DirectShape.IsValidCategoryId(umum, d)) return umum;
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private static GeometryObject Pindahkan(GeometryObject g, XYZ geser, Transform ke0)
        { return Pindahkan(g, geser, ke0, ElementId.InvalidElementId); }
        private static GeometryObject Pindahkan(GeometryObject g, XYZ geser, Transform ke0, ElementId mat)
        { return Pindahkan(g, geser, ke0, mat, ElementId.InvalidElementId); }
        private static GeometryObject Pindahkan(GeometryObject g, XYZ geser, Transform ke0, ElementId mat, ElementId gaya)
        {
            // The shift, with null read as zero, is kept in a shared field before any rebuilding.
            _kerasGeser = geser ?? XYZ.Zero;
            bool tandai = mat == ElementId.InvalidElementId;
            // Registered objects rebuild from their raw triangles, which are only shifted by geser
            // and not transformed by ke0.
            double[] tri = Mentah(g);
            if (tri == null)
            {
                Solid s = g as Solid;
                if (s != null)
                {
                    // An unregistered solid is transformed by ke0. It is returned unchanged when
                    // no material is given and _kecilkan is off, or when it has no full triangle;
                    // if the mesh rebuild returns null, the transformed solid is returned instead.
                    Solid d; try { d = SolidUtils.CreateTransformed(s, ke0); } catch { return null; }
                    if (tandai && !_kecilkan) return d;
                    tri = Segitiga(d);
                    if (tri.Length < 3 * 3) return d;
                    GeometryObject hasil = JalaRuntuh(tri, mat, gaya);
                    return hasil ?? (GeometryObject)d;
                }
                // Unregistered meshes are read without applying ke0; any other geometry type, or a
                // read that throws, yields null.
                Mesh m = g as Mesh;
                if (m == null) return null;
                List<XYZ[]> seg = new List<XYZ[]>();
                try { for (int n = 0; n < m.NumTriangles; n++) { MeshTriangle t = m.get_Triangle(n); seg.Add(new XYZ[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }); } }
                catch { return null; }
                tri = TriDari(seg);
            }
            return JalaRuntuh(Geser(tri, geser), mat, gaya);
        }

        /// <summary>
        /// Collapses the triangles with a tolerance from Conv3D.TolRuntuh and adds to the in and
        /// out triangle counts. The original array is passed on as an alternative only when
        /// Runtuhkan returned a different array.
        /// </summary>
        private static GeometryObject JalaRuntuh(double[] tri, ElementId mat, ElementId gaya)
        {
            _triAsal = tri;
            double[] kC = Conv3D.Runtuhkan(tri, Conv3D.TolRuntuh(tri, 304.8), Keras());
            _triMasuk += tri.Length / 9; _triKeluar += kC.Length / 9;
            return JalaDari(kC, object.ReferenceEquals(kC, tri) ? null : tri, mat, gaya);
        }
        private static GeometryObject JalaDari(double[] tri)
        { return JalaDari(tri, ElementId.InvalidElementId); }
        private static GeometryObject JalaDari(double[] tri, ElementId mat)
        { return JalaDari(tri, mat, ElementId.InvalidElementId); }
        private static GeometryObject JalaDari(double[] tri, ElementId mat, ElementId gaya)
        { return JalaDari(tri, null, mat, gaya); }
        /// <summary>
        /// Makes up to four attempts: r 0 and 1 use tri, r 2 and 3 use asli, and even r tries
        /// polygon faces first. The loop stops at r 2 when asli is null.
        /// </summary>
        private static GeometryObject JalaDari(double[] tri, double[] asli, ElementId mat, ElementId gaya)
        {
            _luasAkhir = -1; _cadanganAkhir = "";
            GeometryObject terbaik = null; double luas = -1;
            string[] nama = { "", "per-segitiga", "jala-asli", "jala-asli-per-segitiga" };
            // The defect counters are reset before each attempt and restored afterwards to the
            // values from the attempt that was kept.
            int b0 = _blokCacat, t0 = _blokCacatTri;
            int bBaik = b0, tBaik = t0;
            for (int r = 0; r < 4; r++)
            {
                double[] s = r < 2 ? tri : asli;
                if (s == null) break;
                _blokCacat = b0; _blokCacatTri = t0;
                GeometryObject h = JalaRakit(s, mat, gaya, r % 2 == 0);
                if (h == null) continue;
                double itu = Conv3D.LuasUnik(s), hasil = LuasHasil(h);
                // Coverage is KECIL_ENT_MM times result area over source area, capped at
                // KECIL_ENT_MM, so an attempt covering half the area scores half of it.
                double cakup = itu > 0 && hasil >= 0 ? Math.Min(KECIL_ENT_MM, KECIL_ENT_MM * hasil / itu) : KECIL_ENT_MM;
                // A later attempt replaces the best only if it beats it by more than 0.5, and the
                // search stops once coverage is within 2 of full.
                if (terbaik == null || cakup > luas + 0.5)
                { luas = cakup; terbaik = h; _cadanganAkhir = nama[r]; bBaik = _blokCacat; tBaik = _blokCacatTri; }
                if (cakup >= KECIL_ENT_MM - 2) break;
            }
            _blokCacat = bBaik; _blokCacatTri = tBaik;
            if (terbaik == null) return null;
            _luasAkhir = luas;
            // nama[0] is empty, so the first attempt is not counted as a fallback; the asli
            // variants add the extra triangles of asli over tri to _triKeluar.
            if (_cadanganAkhir.Length > 0) { _rakitCadangan++; if (_cadanganAkhir.StartsWith("jala-asli", StringComparison.Ordinal)) { _rakitAsli++; _triKeluar += (asli.Length - tri.Length) / 9; } }
            if (luas < KECIL_ENT_MM - 2) { _rakitKurang++; _rakitPersenMin = Math.Min(_rakitPersenMin, luas); }
            return terbaik;
        }

        private static GeometryObject JalaRakit(double[] tri, ElementId mat, ElementId gaya, bool muka0)
        {
            // Runs Conv3D.RapatT with RAPAT_T_MM converted through Conv3D.KAKI_KE_MM, and counts
            // the changes and the objects affected.
            int rbk; tri = Conv3D.RapatT(tri, Conv3D.RAPAT_T_MM / Conv3D.KAKI_KE_MM, out rbk);
            if (rbk > 0) { _rapatT += rbk; _rapatBenda++; }
            Func<double[], double[], bool> keras = Keras();
            double[][][][] muka = muka0 ? Conv3D.MukaPoligon(tri, keras) : new double[0][][][];
            GeometryObject hasil = muka0 ? JalaMuka(muka, mat, gaya) : null;
            if (hasil != null)
            {
                // Only when some face has holes is the result area compared with the source area.
                if (muka.Any(f => f.Length > 1))
                {
                    _lubangCek++;
                    double itu = Conv3D.LuasJala(tri), luas = LuasHasil(hasil);
                    // A gap over 1% rebuilds the faces without holes, so an area of 10.2 against
                    // 10 triggers it.
                    if (itu > 0 && luas > 0 && Math.Abs(luas - itu) > 0.01 * itu)
                    { _lubangTutup++; _lubangPersen = Math.Max(_lubangPersen, KECIL_ENT_MM * (luas - itu) / itu); muka = Conv3D.MukaTanpaLubang(tri, keras); hasil = JalaMuka(muka, mat, gaya); }
                }
            }
            if (hasil != null)
            {
                // _mukaRata counts results that needed fewer faces than triangles.
                if (muka.Length < tri.Length / 9) _mukaRata++;
                return hasil;
            }
            // If the face path is skipped or fails, one mesh face per triangle is built; null is
            // returned when there is no full triangle.
            List<XYZ[]> h = new List<XYZ[]>();
            for (int i = 0; i + 8 < tri.Length; i += 9) h.Add(new XYZ[] { new XYZ(tri[i], tri[i + 1], tri[i + 2]), new XYZ(tri[i + 3], tri[i + 4], tri[i + 5]), new XYZ(tri[i + 6], tri[i + 7], tri[i + 8]) });
            if (h.Count <= 0) return null;
            return Jala(h, mat, gaya);
        }

        /// <summary>
        /// Looks up by reference identity, not equality, in a linear scan; the first match wins and
        /// null means not registered.
        /// </summary>
        private static double[] Mentah(GeometryObject g)
        {
            foreach (KeyValuePair<GeometryObject, double[]> kv in _mentah)
            {
                if (object.ReferenceEquals(kv.Key, g)) return kv.Value;
            }
            return null;
        }

        private static double[] TriDari(List<XYZ[]> seg)
        {
            double[] tri = new double[seg.Count * 9];
            for (int i = 0; i < seg.Count; i++) for (int k = 0; k < 3; k++) { tri[i * 9 + k * 3] = seg[i][k].X; tri[i * 9 + k * 3 + 1] = seg[i][k].Y; tri[i * 9 + k * 3 + 2] = seg[i][k].Z; }
            return tri;
        }

        /// <summary>
        /// Writes into a new array and leaves the input untouched; any tail shorter than three
        /// values stays zero.
        /// </summary>
        private static double[] Geser(double[] tri, XYZ g)
        {
            double[] h = new double[tri.Length];
            for (int i = 0; i + 2 < tri.Length; i += 3) { h[i] = tri[i] - g.X; h[i + 1] = tri[i + 1] - g.Y; h[i + 2] = tri[i + 2] - g.Z; } return h;
        }
    }
}
