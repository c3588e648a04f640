/*
 * Rebuilds a triangle mesh as Revit family geometry. SapuLengkung tries to turn a mesh into a
 * curved sweep whose path lies in one plane. It projects the path onto that plane and fits a
 * spline through it, then rejects the shape early from the corner-map deviation or an in-memory
 * volume test. After that it tries a plain sweep and then swept blends in four profile
 * orientations. PasangSudut, with Letak or Urutan, pairs the blend's corners, and each attempt
 * must pass Sesuai, which checks volume and then surface deviation. Padat and Bangun build closed
 * solids, with a T-junction repair retry, and Jala builds open meshes; the static counters, _isu
 * and Conv3D.Jejak carry results between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Rennovel
{
    public partial class CmdConvert3D
    {
        // Counts each reason a curved sweep failed and keeps one example per reason.
        static void CatatLengkung(string sebab, double[] tri)
        {
            // An empty reason is replaced by a fixed default text, so all unexplained failures are
            // counted under one key.
            if (string.IsNullOrEmpty(sebab))
                sebab = "jalurnya tidak bisa ditelusuri dari tutup ke tutup";
            // Reasons are keyed after SchedIO.OneLine, so two texts that become equal after it
            // share one count and one example.
            sebab = SchedIO.OneLine(sebab);
            int jumlah;
            // The first occurrence of a reason starts at 1 and each later one adds 1.
            _gagalLengkung[sebab] = _gagalLengkung.TryGetValue(sebab, out jumlah) ? jumlah + 1 : 1;
            // Only the first example per reason is stored: the mesh size from UkuranTri, plus
            // Conv3D.Jejak when that trace is not empty.
            if (!_contohLengkung.ContainsKey(sebab))
                _contohLengkung[sebab] = Lang.T(UkuranTri(tri)) + (Conv3D.Jejak.Length > 0 ? ", " + Lang.T(Conv3D.Jejak) : "");
        }

        // Builds a sweep (3) or swept blend (4) along a planar curved path; 0 when nothing fits.
        static int SapuLengkung(Document fd, double[] tri, double volTahu, List<string> log, out string sebab, out Conv3D.Sapuan tigaD)
        {
            // Stays null when Conv3D.Selubung finds no sweep, so the caller can tell "not a sweep"
            // from "a sweep that failed".
            tigaD = null;
            var sapuan = Conv3D.Selubung(tri, out sebab);
            if (sapuan == null) return 0;
            // Set before the planarity check, so the caller still receives the detected sweep when
            // it is rejected as non-planar.
            tigaD = sapuan;
            if (sapuan.Bidang == null)
            {
                sebab = "jalur sapuannya melengkung tiga dimensi, sedangkan family biasa di Revit hanya menerima jalur sapuan yang sebidang";
                // Keluar is in feet and 304.8 converts it to mm; for example, 0.1 ft is reported
                // as "30 mm".
                Conv3D.Jejak = string.Format(CultureInfo.InvariantCulture, "jalurnya keluar {0:0} mm dari satu bidang", sapuan.Keluar * 304.8);
                return 0;
            }
            try
            {
                // 0.003 ft is used when the document's short-curve tolerance cannot be read; 1.5
                // times this value is later the minimum gap between kept profile points.
                double pendek = 0.003;
                try { pendek = fd.Application.ShortCurveTolerance; }
                catch { }
                XYZ normal = V(sapuan.Bidang);
                XYZ asal = V(sapuan.Jalur[0]);
                var titik = new List<XYZ>();
                foreach (double[] p in sapuan.Jalur)
                {
                    XYZ q = V(p);
                    // Each path point is moved along the normal onto the plane through the first
                    // path point. With normal (0,0,1), a point 0.02 ft above that point drops to
                    // its height, so the spline is exactly planar.
                    titik.Add(q.Subtract(normal.Multiply(q.Subtract(asal).DotProduct(normal))));
                }
                // The end tangents are flattened as well, so the spline does not leave the sketch
                // plane at its ends.
                XYZ arahA = Rata(V(sapuan.ArahA), normal);
                XYZ arahB = Rata(V(sapuan.ArahB), normal);
                var tangen = new HermiteSplineTangents();
                tangen.StartTangent = arahA;
                tangen.EndTangent = arahB;
                HermiteSpline jalur = HermiteSpline.Create(titik, false, tangen);
                SketchPlane bidang = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(normal, asal));
                // A positive volTahu from the caller overrides the sweep's own volume estimate as
                // the target for every check below.
                double vol = volTahu > 0d ? volTahu : sapuan.Volume;
                // The profiles are anchored at the projected first and last path points, which are
                // the spline's ends.
                XYZ oA = titik[0];
                XYZ oB = titik[titik.Count - 1];
                double simpangPeta;
                int[][] peta = Conv3D.PetaSudut(tri, sapuan, out simpangPeta);
                string galatPasang = "";
                double batas = BatasSimpang(sapuan.JariMin);
                // If the best corner pairing from the source mesh already deviates more than twice
                // the allowed amount, Revit is not tried at all. With JariMin 1 ft, batas is 0.1
                // ft, so a deviation of 0.25 ft is rejected. MaxValue means no deviation was
                // measured and does not reject.
                if (peta != null && simpangPeta < double.MaxValue && simpangPeta > 2d * batas)
                {
                    sebab = SEBAB_SAPU_BEDA;
                    Conv3D.Jejak = string.Format(CultureInfo.InvariantCulture,
                        "pasangan sudut terbaik dari jala aslinya sendiri sudah menyimpang {0:0} mm, lebih dari dua kali batas {1:0} mm, jadi tidak dicoba di Revit",
                        simpangPeta * 304.8, batas * 304.8);
                    log.Add("[INFO] " + Lang.F("Satu benda dikenali sebagai sapuan lengkung sebidang, tetapi {0}.", Conv3D.Rinci(sebab)));
                    return 0;
                }
                // UjiSapuan returns -1 when it cannot build the test solid; in that case the
                // volume check is skipped and the real attempts still run.
                double uji = UjiSapuan(jalur, oA, oB, arahA, arahB, sapuan, pendek);
                // A test volume outside UJI_SAPU of the target counts as a discarded test and ends
                // the attempt without creating any element.
                if (uji > 0d && !Conv3D.Sepadan(uji, vol, UJI_SAPU))
                {
                    _ujiBuang++;
                    CatatMeleset("swept blend", uji, vol, log);
                    sebab = SEBAB_SAPU_BEDA;
                    return 0;
                }
                string galat = "";
                // A plain sweep needs one constant profile, so it is only tried when both end
                // areas match within TOL_VOLUME and both profiles have the same point count.
                if (Conv3D.Sepadan(sapuan.LuasA, sapuan.LuasB, TOL_VOLUME) && sapuan.ProfilA.Length == sapuan.ProfilB.Length)
                {
                    // Each orientation w picks a sign of the profile axes in ProfilXY. The first
                    // sweep that passes Sesuai wins and returns 3.
                    for (int w = 0; w < 4; w++)
                    {
                        try
                        {
                            var lintasan = new CurveArray();
                            lintasan.Append(jalur);
                            SweepProfile profil = fd.Application.Create.NewCurveLoopsProfile(ProfilXY(sapuan.ProfilA, oA, arahA, normal, w, pendek));
                            Sweep sweep = fd.FamilyCreate.NewSweep(true, lintasan, bidang, profil, 0, ProfilePlaneLocation.Start);
                            if (Sesuai(fd, sweep, vol, tri, sapuan.JariMin, "sweep lengkung", log))
                                return 3;
                        }
                        catch (Exception ex)
                        {
                            // Only the first Revit error message is kept for the final reason.
                            if (galat.Length == 0) galat = ex.Message;
                        }
                    }
                }
                // This is the distance for matching Revit's blend vertices to profile corners:
                // JariMin times TOL_VOLUME, but never below 1 mm.
                double tol = System.Math.Max(sapuan.JariMin * TOL_VOLUME, 0.0032808398950131233);
                for (int w = 0; w < 4; w++)
                {
                    // Without a corner map there is nothing to vary, so each orientation gets one
                    // try.
                    int jumlahCara = peta != null ? URUTAN_SUDUT.Length : 1;
                    for (int cara = 0; cara < jumlahCara; cara++)
                    {
                        try
                        {
                            int[] asalA, asalB;
                            CurveArrArray gelungA = ProfilXY(sapuan.ProfilA, oA, arahA, normal, w, pendek, out asalA);
                            CurveArrArray gelungB = ProfilXY(sapuan.ProfilB, oB, arahB, normal, w, pendek, out asalB);
                            List<XYZ> xyA = Awal(gelungA);
                            List<XYZ> xyB = Awal(gelungB);
                            SweepProfile profilA = fd.Application.Create.NewCurveLoopsProfile(gelungA);
                            SweepProfile profilB = fd.Application.Create.NewCurveLoopsProfile(gelungB);
                            SweptBlend blend = fd.FamilyCreate.NewSweptBlend(true, jalur, bidang, profilA, profilB);
                            // PasangSudut returns "letak" when it paired the corners by position,
                            // a name from URUTAN_SUDUT when it used an assumed order, or "" when
                            // no map was set.
                            string pasang = peta != null
                                ? PasangSudut(fd, blend, peta, xyA, xyB, asalA, asalB, sapuan.ProfilA, sapuan.ProfilB, cara, tol, ref galatPasang)
                                : "";
                            string jenis = pasang.Length > 0 ? "swept blend (sudut dipasangkan menurut " + pasang + ")" : "swept blend";
                            if (Sesuai(fd, blend, vol, tri, sapuan.JariMin, jenis, log))
                                return 4;
                            // Positional pairing and an unset map do not depend on cara, so trying
                            // the other orderings would repeat the same blend; the loop moves to
                            // the next orientation.
                            if (pasang.Length == 0 || pasang == "letak") break;
                        }
                        catch (Exception ex)
                        {
                            if (galat.Length == 0) galat = ex.Message;
                            // A Revit exception abandons the remaining orderings for this
                            // orientation but still lets the next orientation run.
                            break;
                        }
                    }
                }
                // Revit's first error message takes priority; otherwise the generic mismatch
                // reason is used.
                sebab = galat.Length > 0 ? "Revit menolak sapuan lengkungnya (" + galat + ")" : SEBAB_SAPU_BEDA;
                // A rejected corner pairing is reported in the trace in preference to the measured
                // deviation of the source mesh.
                if (galatPasang.Length > 0)
                    Conv3D.Jejak = "pasangan sudutnya ditolak Revit (" + galatPasang + ")";
                else if (peta != null && simpangPeta < double.MaxValue)
                    Conv3D.Jejak = string.Format(CultureInfo.InvariantCulture, "pasangan sudut dari jala aslinya sendiri menyimpang {0:0} mm", simpangPeta * 304.8);
            }
            catch (Exception ex)
            {
                // Failures while creating the sketch plane, the spline or the profiles end here
                // with Revit's message.
                sebab = "Revit menolak sapuan lengkungnya (" + ex.Message + ")";
            }
            // Every failed path that reaches this point logs the same info line with the detailed
            // reason.
            log.Add("[INFO] " + Lang.F("Satu benda dikenali sebagai sapuan lengkung sebidang, tetapi {0}.", Conv3D.Rinci(sebab)));
            return 0;
        }

        // Volume of a swept blend built in memory only; -1 when it cannot be built.
        static double UjiSapuan(Curve jalur, XYZ oA, XYZ oB, XYZ tA, XYZ tB, Conv3D.Sapuan S, double pendek)
        {
            try
            {
                // The tangents are normalized because GelungDatar projects along t with a dot
                // product, which is only a true distance for unit length.
                CurveLoop gelungA = GelungDatar(S.ProfilA, oA, tA.Normalize(), pendek);
                CurveLoop gelungB = GelungDatar(S.ProfilB, oB, tB.Normalize(), pendek);
                if (gelungA == null || gelungB == null) return -1d;
                // There are two sections: profile A at the start parameter and profile B at the
                // end parameter of the path.
                var parameter = new List<double> { jalur.GetEndParameter(0), jalur.GetEndParameter(1) };
                Solid padat = GeometryCreationUtilities.CreateSweptBlendGeometry(jalur, parameter, new List<CurveLoop> { gelungA, gelungB }, null);
                // A missing solid or a non-positive volume is reported as -1, the same as a build
                // failure.
                return padat != null && padat.Volume > 0d ? padat.Volume : -1d;
            }
            catch
            {
                return -1d;
            }
        }

        /// <summary>
        /// Projects the profile points onto the plane through o perpendicular to unit t and builds
        /// a closed loop of lines, with the last point joined back to the first. It returns null
        /// when fewer than three distinct points remain.
        /// </summary>
        static CurveLoop GelungDatar(double[][] g, XYZ o, XYZ t, double pendek)
        {
            var titik = new List<XYZ>();
            foreach (double[] p in g)
            {
                XYZ q = V(p);
                q = q.Subtract(t.Multiply(q.Subtract(o).DotProduct(t)));
                // Points within 1.5 times pendek of the previous kept point are skipped. With
                // pendek 0.003 ft, a point 0.004 ft away is dropped, so Revit never receives a
                // line that is too short.
                if (titik.Count == 0 || q.DistanceTo(titik[titik.Count - 1]) > pendek * 1.5)
                    titik.Add(q);
            }
            // A last point that repeats the first is removed, but only when more than three points
            // are left, so the loop keeps at least three corners.
            if (titik.Count > 3 && titik[0].DistanceTo(titik[titik.Count - 1]) <= pendek * 1.5)
                titik.RemoveAt(titik.Count - 1);
            if (titik.Count < 3) return null;
            var gelung = new CurveLoop();
            for (int i = 0; i < titik.Count; i++)
                gelung.Append(Line.CreateBound(titik[i], titik[(i + 1) % titik.Count]));
            return gelung;
        }

        /// <summary>
        /// Overload for callers that do not need the map from kept points to source corners.
        /// </summary>
        static CurveArrArray ProfilXY(double[][] g, XYZ o, XYZ t, XYZ nb, int w, double pendek)
        {
            int[] asal;
            return ProfilXY(g, o, t, nb, w, pendek, out asal);
        }

        // Profile in the sketch's own XY; w picks one of the four orientations of the profile axes.
        static CurveArrArray ProfilXY(double[][] g, XYZ o, XYZ t, XYZ nb, int w, double pendek, out int[] asal)
        {
            // Odd w flips X and w of 2 or more flips Y, so w 0 to 3 cover all four sign
            // combinations of the profile axes.
            XYZ sumbuY = w < 2 ? nb : nb.Negate();
            XYZ sumbuX = w % 2 == 0 ? nb.CrossProduct(t).Normalize() : t.CrossProduct(nb).Normalize();
            var titik = new List<XYZ>();
            var indeks = new List<int>();
            for (int i = 0; i < g.Length; i++)
            {
                XYZ d = V(g[i]).Subtract(o);
                // Each corner becomes 2D coordinates relative to o along the chosen axes, with Z
                // set to 0, in the sketch's own plane.
                XYZ q = new XYZ(d.DotProduct(sumbuX), d.DotProduct(sumbuY), 0d);
                // indeks records the source corner index of each kept point, so asal[i] says which
                // original corner the i-th loop point came from.
                if (titik.Count == 0 || q.DistanceTo(titik[titik.Count - 1]) > pendek * 1.5)
                {
                    titik.Add(q);
                    indeks.Add(i);
                }
            }
            // The closing duplicate is removed from both lists together, so asal stays aligned
            // with the loop's points.
            if (titik.Count > 3 && titik[0].DistanceTo(titik[titik.Count - 1]) <= pendek * 1.5)
            {
                titik.RemoveAt(titik.Count - 1);
                indeks.RemoveAt(indeks.Count - 1);
            }
            // asal is what Letak and Urutan use to translate Revit's vertex positions back to
            // source corners.
            asal = indeks.ToArray();
            var garis = new CurveArray();
            for (int i = 0; i < titik.Count; i++)
                garis.Append(Line.CreateBound(titik[i], titik[(i + 1) % titik.Count]));
            var hasil = new CurveArrArray();
            hasil.Append(garis);
            return hasil;
        }

        // Sets the swept blend's vertex connection map; returns how the corners were paired, or "".
        static string PasangSudut(Document fd, SweptBlend sbl, int[][] peta, List<XYZ> xyA, List<XYZ> xyB, int[] asalA, int[] asalB, double[][] gA, double[][] gB, int cara, double tol, ref string galat)
        {
            try
            {
                List<XYZ> bawah = null;
                List<XYZ> atas = null;
                try
                {
                    // Revit's own vertex order is read from the blend's profiles; if reading
                    // fails, only the assumed orderings remain.
                    bawah = Awal(sbl.BottomProfile);
                    atas = Awal(sbl.TopProfile);
                }
                catch { }
                int[] urutA = null;
                int[] urutB = null;
                bool tukar = false;
                string menurut = "";
                if (bawah != null && atas != null)
                {
                    // The first try assumes profile A is Revit's bottom and B its top.
                    urutA = Letak(bawah, xyA, asalA, gA, tol);
                    urutB = Letak(atas, xyB, asalB, gB, tol);
                    if (urutA == null || urutB == null)
                    {
                        // If that fails, the roles are swapped; tukar records that A matched the
                        // top so that the pair order is reversed below.
                        urutA = Letak(atas, xyA, asalA, gA, tol);
                        urutB = Letak(bawah, xyB, asalB, gB, tol);
                        tukar = urutA != null && urutB != null;
                    }
                    if (urutA != null && urutB != null)
                        menurut = "letak";
                }
                if (menurut.Length == 0)
                {
                    // A cara outside URUTAN_SUDUT leaves the blend without a map.
                    if (cara < 0 || cara >= URUTAN_SUDUT.Length) return "";
                    // This guesses a swap from point counts only: the bottom profile has B's count
                    // but not A's.
                    tukar = bawah != null && bawah.Count == asalB.Length && bawah.Count != asalA.Length;
                    urutA = Urutan(asalA, cara);
                    urutB = Urutan(asalB, cara);
                    menurut = URUTAN_SUDUT[cara];
                }
                VertexIndexPairArray pasangan = fd.Application.Create.NewVertexIndexPairArray();
                // Each peta entry pairs source corner h[0] of profile A with source corner h[1] of
                // profile B.
                foreach (int[] h in peta)
                {
                    // If any paired corner has no Revit vertex, for example one dropped as a
                    // near-duplicate, the whole map is abandoned before it is applied.
                    if (h[0] >= urutA.Length || h[1] >= urutB.Length || urutA[h[0]] < 0 || urutB[h[1]] < 0)
                        return "";
                    int iA = urutA[h[0]];
                    int iB = urutB[h[1]];
                    // Pairs are built bottom-first, so iB comes first unless A was found to be the
                    // bottom profile.
                    pasangan.Append(tukar ? fd.Application.Create.NewVertexIndexPair(iA, iB) : fd.Application.Create.NewVertexIndexPair(iB, iA));
                }
                sbl.SetVertexConnectionMap(pasangan);
                return menurut;
            }
            catch (Exception ex)
            {
                // Only the first rejection message is kept, for the trace in SapuLengkung.
                if (galat.Length == 0) galat = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// The start point of each curve in the first loop gives the vertices in Revit's loop
        /// order.
        /// </summary>
        static List<XYZ> Awal(CurveArrArray p)
        {
            var hasil = new List<XYZ>();
            CurveArray gelung = p.get_Item(0);
            for (int i = 0; i < gelung.Size; i++)
                hasil.Add(gelung.get_Item(i).GetEndPoint(0));
            return hasil;
        }

        // Maps each corner of the source profile to the vertex index Revit gave it, by position.
        static int[] Letak(List<XYZ> revit, List<XYZ> xy, int[] asal, double[][] g, double tol)
        {
            // A vertex count that differs from the kept corners cannot be a one-to-one match.
            if (revit.Count != asal.Length) return null;
            // The first pass compares against the sketch-plane points and the second against the
            // original 3D corners, to cover either coordinate frame Revit may report.
            for (int cara = 0; cara < 2; cara++)
            {
                var hasil = new int[g.Length];
                for (int i = 0; i < hasil.Length; i++) hasil[i] = -1;
                bool lengkap = true;
                for (int r = 0; r < revit.Count && lengkap; r++)
                {
                    int terdekat = -1;
                    // Starting the minimum at tol means that only candidates closer than tol can
                    // match.
                    double jarakMin = tol;
                    for (int i = 0; i < asal.Length; i++)
                    {
                        XYZ titik = cara == 0 ? xy[i] : V(g[asal[i]]);
                        double jarak = revit[r].DistanceTo(titik);
                        if (jarak < jarakMin)
                        {
                            jarakMin = jarak;
                            terdekat = i;
                        }
                    }
                    // A Revit vertex with no corner within tol, or one whose nearest corner is
                    // already taken, fails the whole pass.
                    if (terdekat < 0 || hasil[asal[terdekat]] >= 0)
                        lengkap = false;
                    else
                        hasil[asal[terdekat]] = r;
                }
                // The result is indexed by source corner and holds a Revit vertex index. For
                // example, with asal [0,1,3,4] and g of length 5, entry 2 stays -1.
                if (lengkap) return hasil;
            }
            return null;
        }

        /// <summary>
        /// Assumes an order of Revit vertices from each corner's position k in the kept loop of n
        /// points. For k 0 with n 4, cara 0 to 3 give 3, 1, 0 and 0; for k 1 they give 0, 0, 1 and
        /// 3.
        /// </summary>
        static int[] Urutan(int[] asal, int cara)
        {
            int n = asal.Length;
            int[] balik = Balik(asal);
            var hasil = new int[balik.Length];
            for (int i = 0; i < balik.Length; i++)
            {
                int k = balik[i];
                // Source corners dropped as near-duplicates stay -1, so PasangSudut rejects any
                // pair that uses them.
                if (k < 0)
                {
                    hasil[i] = -1;
                    continue;
                }
                switch (cara)
                {
                    case 0: hasil[i] = (k - 1 + n) % n; break;
                    case 1: hasil[i] = (n + 1 - k) % n; break;
                    case 2: hasil[i] = k; break;
                    default: hasil[i] = (n - k) % n; break;
                }
            }
            return hasil;
        }

        /// <summary>
        /// Inverts asal from kept position to source corner into source corner to kept position,
        /// with -1 for gaps. For example, [0,1,3] becomes [0,1,-1,2].
        /// </summary>
        static int[] Balik(int[] asal)
        {
            int n = 0;
            foreach (int k in asal)
                n = System.Math.Max(n, k + 1);
            var hasil = new int[n];
            for (int i = 0; i < n; i++) hasil[i] = -1;
            for (int i = 0; i < asal.Length; i++)
                hasil[asal[i]] = i;
            return hasil;
        }

        static bool LoftRingan(Conv3D.Loft rata, int triAsli, List<string> log)
        {
            // The loft is allowed unless Conv3D.Gembung holds for the flattened loft and the
            // original triangle count.
            if (!Conv3D.Gembung(rata, triAsli)) return true;
            // Each skipped loft is counted before the once-only log message.
            _loftBerat++;
            Sekali(log, "[INFO] " + Lang.T("Loft massing dilewati untuk benda yang jalanya lebih ringan daripada loft-nya sendiri - loft Revit menghaluskan tiap penampang jadi permukaan lengkung, jadi untuk benda seperti itu ia lebih lambat dibuat, lebih berat di view, dan lebih sering ditolak Revit. Bendanya langsung dibuat dengan cara berikutnya."));
            return false;
        }

        static bool LoftBisaDigaris(Conv3D.Loft rata, double garisMin, List<string> log)
        {
            // If the shortest segment of any profile reaches garisMin, the loft may be tried.
            if (Conv3D.RuasMin(rata.Profil) >= garisMin) return true;
            Sekali(log, "[INFO] " + Lang.T("Loft massing dilewati untuk benda yang penampangnya memuat garis lebih pendek daripada batas terkecil Revit - Revit pasti menolak garis itu, jadi bendanya langsung dibuat dengan cara berikutnya."));
            return false;
        }

        // Allowed surface deviation: a tenth of the smallest radius, at least 5 mm.
        static double BatasSimpang(double jari)
        {
            // For example, a radius of 0.3 ft gives 0.03 ft, which is below 5 mm, so 5 mm is used.
            return System.Math.Max(jari * 0.1, 0.016404199475065617);
        }

        static bool Sesuai(Document fd, Element el, double vol, double[] tri, double jari, string jenis, List<string> log)
        {
            // Volume must match first within 0.03; only then is the surface deviation sampled,
            // with at most 240 passed to Conv3D.Simpangan.
            if (!Cocok(fd, el, vol, jenis, log, 0.03)) return false;
            double batas = BatasSimpang(jari);
            double simpang = Simpang(el, tri, 240);
            if (simpang <= batas) return true;
            // A volume match with too much deviation deletes the element, and a failed delete is
            // ignored.
            try { fd.Delete(el.Id); }
            catch { }
            // The deviation is capped at 1e9 ft before conversion, so an unmeasurable MaxValue
            // does not print an enormous number.
            log.Add("[INFO] " + Lang.F("Satu benda dicoba dibuat sebagai {0} dan volumenya cocok, tetapi permukaannya menyimpang {1:0} mm dari aslinya (batas {2:0} mm) - jadi percobaan itu dibuang.",
                Lang.T(jenis), System.Math.Min(simpang, 1e+09) * 304.8, batas * 304.8));
            return false;
        }

        static double Simpang(Element el, double[] tri, int maks)
        {
            var hasil = new List<double>();
            try
            {
                // Triangles are gathered from every solid in the element's geometry; other
                // geometry objects are ignored.
                foreach (GeometryObject obj in el.get_Geometry(new Options()))
                {
                    Solid padat = obj as Solid;
                    if (padat != null)
                        hasil.AddRange(Segitiga(padat));
                }
            }
            catch
            {
                // MaxValue always exceeds any limit, so an unreadable geometry fails Sesuai.
                return double.MaxValue;
            }
            return Conv3D.Simpangan(tri, hasil.ToArray(), maks);
        }

        static XYZ V(double[] p)
        {
            return new XYZ(p[0], p[1], p[2]);
        }

        // The tangent flattened into the plane with normal n, or left as it is when it is the normal.
        static XYZ Rata(XYZ t, XYZ n)
        {
            XYZ datar = t.Subtract(n.Multiply(t.DotProduct(n)));
            // The negated test also returns t unchanged when the length is NaN.
            if (!(datar.GetLength() > 1e-09)) return t;
            return datar.Normalize();
        }

        static string UkuranTri(double[] tri)
        {
            double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] max = { double.MinValue, double.MinValue, double.MinValue };
            // Nine doubles form one triangle, with three per vertex; the bounding box is taken
            // over every vertex.
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    min[k] = System.Math.Min(min[k], tri[i + k]);
                    max[k] = System.Math.Max(max[k], tri[i + k]);
                }
            }
            // This is checked after the loop, so the untouched MaxValue and MinValue bounds of a
            // mesh with less than one triangle are never formatted.
            if (tri.Length < 9) return "0 segitiga, 0 x 0 x 0 mm";
            double[] ukuran = { (max[0] - min[0]) * 304.8, (max[1] - min[1]) * 304.8, (max[2] - min[2]) * 304.8 };
            // The sides are sorted ascending, so the size reads smallest to largest whatever the
            // axes.
            Array.Sort(ukuran);
            return string.Format(CultureInfo.InvariantCulture, "{0} segitiga, {1:0} x {2:0} x {3:0} mm", tri.Length / 9, ukuran[0], ukuran[1], ukuran[2]);
        }

        static bool CukupBesar(Solid s)
        {
            try
            {
                // The volume in cubic feet is converted to mm³ by cubing 304.8; any exception
                // counts as too small.
                return s.Volume * 304.8 * 304.8 * 304.8 >= MIN_MM3;
            }
            catch
            {
                return false;
            }
        }

        // A closed solid from the triangles; T-junctions and small holes are closed when the first try fails.
        static Solid Padat(List<XYZ[]> seg, List<string> log)
        {
            // The first attempt uses the triangles as given, with the Mesh fallback.
            Solid padat = Bangun(seg, TessellatedShapeBuilderFallback.Mesh);
            if (padat != null) return padat;
            int lubang, bolong;
            // The joining distance is Conv3D.SAMBUNG_T_MM divided by Conv3D.KAKI_KE_MM. lubang and
            // bolong report the holes closed and the edges left open.
            double[][][] rapat = Conv3D.SambungT(TriDari(seg), Conv3D.SAMBUNG_T_MM / Conv3D.KAKI_KE_MM, out lubang, out bolong);
            if (rapat == null)
            {
                // A failure is only recorded for meshes of at least 200 triangles whose open edges
                // are fewer than a quarter of the triangle count; for example, 400 triangles with
                // 50 open edges.
                if (seg.Count >= 200 && bolong > 0 && bolong < seg.Count / 4)
                    Gagal(log, seg, bolong + " tepi tetap bolong sesudah sambungan-T dan lubang kecilnya dirapatkan");
                return null;
            }
            var segBaru = new List<XYZ[]>(rapat.Length);
            foreach (double[][] muka in rapat)
            {
                var titik = new XYZ[muka.Length];
                for (int i = 0; i < muka.Length; i++)
                    titik[i] = V(muka[i]);
                segBaru.Add(titik);
            }
            // If the repaired faces are rejected, they are tried again after Kipas.
            padat = Bangun(segBaru, TessellatedShapeBuilderFallback.Mesh) ?? Bangun(Kipas(segBaru), TessellatedShapeBuilderFallback.Mesh);
            if (padat != null)
            {
                Sekali(log, "[INFO] Jala segitiga dari import ini retak di sambungan antar muka (titik sudut satu segitiga duduk di tengah tepi tetangganya). Titik itu disisipkan ke tepi tetangganya, jadi jalanya tertutup rapat dan bentuknya persis aslinya.");
                if (lubang > 0)
                    log.Add("[INFO] Jala " + seg.Count + " segitiga punya " + lubang + " lubang kecil (segitiga yang tidak ikut terbaca Revit dari import) - lubangnya ditutup.");
                return padat;
            }
            // _isu holds the reason from the last Bangun call, so it describes the final failed
            // attempt.
            Gagal(log, seg, "sambungannya sudah rapat tetapi Revit menolak gumpalannya" + (_isu.Length > 0 ? " (" + _isu + ")" : ""));
            return null;
        }

        static Solid Bangun(List<XYZ[]> seg, TessellatedShapeBuilderFallback cara)
        {
            // _isu is reset on every call, so a stale reason is never reported for a later
            // success.
            _isu = "";
            try
            {
                var builder = new TessellatedShapeBuilder();
                builder.Target = TessellatedShapeBuilderTarget.AnyGeometry;
                if (!builder.AreTargetAndFallbackCompatible(builder.Target, cara)) return null;
                builder.Fallback = cara;
                Isi(builder, seg, true);
                TessellatedShapeBuilderResult hasil = builder.GetBuildResult();
                if (hasil == null) return null;
                // A result that is not a clean solid records its issues, but its geometry is still
                // searched for a usable solid.
                if (hasil.Outcome != TessellatedShapeBuilderOutcome.Solid)
                    _isu = Isu(hasil);
                foreach (GeometryObject obj in hasil.GetGeometricalObjects())
                {
                    Solid padat = obj as Solid;
                    if (padat == null) continue;
                    try
                    {
                        // Zero-volume solids are skipped and noted; the first solid with positive
                        // volume is returned.
                        if (padat.Volume <= 0d)
                        {
                            _isu = "volume gumpalannya nol";
                            continue;
                        }
                    }
                    catch
                    {
                        continue;
                    }
                    return padat;
                }
                return null;
            }
            catch (Exception ex)
            {
                _isu = ex.Message;
                return null;
            }
        }

        static GeometryObject Jala(List<XYZ[]> seg)
        {
            return Jala(seg, ElementId.InvalidElementId);
        }

        static GeometryObject Jala(List<XYZ[]> seg, ElementId mat)
        {
            return Jala(seg, mat, ElementId.InvalidElementId);
        }

        // An open mesh from the triangles; unusable triangles are dropped and counted.
        static GeometryObject Jala(List<XYZ[]> seg, ElementId mat, ElementId gaya)
        {
            try
            {
                var builder = new TessellatedShapeBuilder();
                builder.Target = TessellatedShapeBuilderTarget.Mesh;
                // The graphics style is only set for a real element id.
                if (gaya != null && gaya != ElementId.InvalidElementId)
                    builder.GraphicsStyleId = gaya;
                if (!builder.AreTargetAndFallbackCompatible(builder.Target, TessellatedShapeBuilderFallback.Salvage)) return null;
                builder.Fallback = TessellatedShapeBuilderFallback.Salvage;
                // Isi returns a count that is added to the defect total below, alongside the
                // builder's own issue count.
                int dibuang = Isi(builder, seg, false, mat);
                TessellatedShapeBuilderResult hasil = builder.GetBuildResult();
                if (hasil == null) return null;
                int cacat = 0;
                try
                {
                    // Only issues on the first face set that make data unusable are counted;
                    // errors while reading them are ignored.
                    if (hasil.HasInvalidData && hasil.GetNumberOfFaceSets() > 0)
                    {
                        foreach (TessellatedBuildIssue isu in hasil.GetIssuesForFaceSet(0))
                            if (isu.MakesDataUnusable()) cacat++;
                    }
                }
                catch { }
                // Each mesh with any defect adds one to _blokCacat and its defect count to
                // _blokCacatTri.
                if (dibuang + cacat > 0)
                {
                    _blokCacat++;
                    _blokCacatTri += dibuang + cacat;
                }
                foreach (GeometryObject obj in hasil.GetGeometricalObjects())
                    if (obj != null) return obj;
                return null;
            }
            catch
            {
                return null;
            }
        }

        static double LuasHasil(GeometryObject g)
        {
            Mesh jala = g as Mesh;
            // -1 marks geometry that is not a Mesh or a mesh that could not be read.
            if (jala == null) return -1d;
            double luas = 0d;
            try
            {
                for (int i = 0; i < jala.NumTriangles; i++)
                {
                    MeshTriangle segitiga = jala.get_Triangle(i);
                    XYZ p0 = segitiga.get_Vertex(0);
                    XYZ p1 = segitiga.get_Vertex(1);
                    XYZ p2 = segitiga.get_Vertex(2);
                    // Each triangle adds half the length of the cross product of two edges; for
                    // (0,0,0), (1,0,0) and (0,1,0) that is 0.5.
                    luas += (p1 - p0).CrossProduct(p2 - p0).GetLength() / 2d;
                }
            }
            catch
            {
                return -1d;
            }
            return luas;
        }
    }
}
