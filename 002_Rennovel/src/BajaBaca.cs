/*
 * Collects steel shop-drawing data for the current Revit model and every loaded linked model.
 * Kumpul takes each document in turn. Structural framing and column instances go to Batang and
 * become member items. Connection plates, connections and steel generic models go to Pelat one
 * solid at a time and become plate items. Both builders pull solids through Solids and map
 * tessellated edges into a local frame in millimetres. They project those edges to 2D line sets,
 * merge duplicate bolt holes, weigh the part at RHO, and build a Tanda string from rounded size,
 * volume, ends and holes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Rennovel
{
    public static class BajaBaca
    {
        /// <summary>
        /// Every local coordinate, length and radius below is multiplied by this, so limits such as
        /// 0.5, 2 and 60 are millimetres.
        /// </summary>
        const double FT = 304.8;           // feet → mm
        const double RHO = 7850;           // kg/m3 baja struktural

        /// <summary>
        /// Falls back to the document Title when PathName yields no file name, for example in an
        /// unsaved model.
        /// </summary>
        static string NamaBerkas(Document d) { string n = Path.GetFileName(d.PathName); return string.IsNullOrEmpty(n) ? d.Title : n; }

        /// <summary>
        /// Flattens an element's geometry into its solids. Solids of 1e-9 cubic feet or less are
        /// dropped.
        /// </summary>
        static List<Solid> Solids(Element e)
        {
            Options op = new Options { DetailLevel = ViewDetailLevel.Fine };
            var raw = new List<Solid>();
            var q = new List<GeometryElement>();
            GeometryElement g0 = e.get_Geometry(op);
            if (g0 != null) q.Add(g0);
            // q grows while the loop runs, because nested GeometryInstance geometry is appended
            // and visited later, so an index loop is used instead of foreach.
            for (int i = 0; i < q.Count; i++)
                foreach (GeometryObject go in q[i])
                {
                    Solid s = go as Solid;
                    if (s != null && s.Volume > 1e-9) raw.Add(s);
                    GeometryInstance gi = go as GeometryInstance;
                    if (gi != null) q.Add(gi.GetInstanceGeometry());
                }
            return raw;
        }

        // ------------- kumpulkan data gambar kerja baja -------------

        public static List<BajaItem> Kumpul(Document doc, List<string> catatan)
        {
            var hasil = new List<BajaItem>();
            // The host comes first. Each link document is added once, so several instances of one
            // link are read once, and unloaded links with a null document are skipped.
            var docs = new List<Document> { doc };
            foreach (RevitLinkInstance li in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document ld = li.GetLinkDocument();
                if (ld != null && !docs.Contains(ld)) docs.Add(ld);
            }
            foreach (Document d in docs)
            {
                // Marks whether an item comes from the open model or from a link.
                bool host = d == doc;
                // batang struktural: balok, brace & kolom
                foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns })
                    foreach (FamilyInstance fi in new FilteredElementCollector(d).OfCategory(bic).WhereElementIsNotElementType().OfType<FamilyInstance>())
                    {
                        // The try is per element, so a failure only adds a "file ID id: message"
                        // note to catatan and the scan goes on.
                        try
                        {
                            // The column category gives "C", framing with a Brace structural type
                            // gives "BR", and other framing gives "B". Passing null makes Batang
                            // read the geometry itself.
                            string jenis = (long)bic == (long)BuiltInCategory.OST_StructuralColumns ? "C" :
                                (fi.StructuralType == StructuralType.Brace ? "BR" : "B");
                            BajaItem it = Batang(fi, jenis, null);
                            if (it == null) continue;
                            it.Host = host; it.Berkas = NamaBerkas(d);
                            hasil.Add(it);
                        }
                        catch (Exception exx) { catatan.Add(NamaBerkas(d) + " ID " + Util.Eid(fi.Id) + ": " + exx.Message); }
                    }
                // pelat sambungan, sambungan, dan model generik baja
                foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_StructConnectionPlates, BuiltInCategory.OST_StructConnections, BuiltInCategory.OST_GenericModel })
                    foreach (Element e in new FilteredElementCollector(d).OfCategory(bic).WhereElementIsNotElementType())
                    {
                        try
                        {
                            // Each solid of the element is tested and may become its own plate
                            // item.
                            foreach (Solid s in Solids(e))
                            {
                                // Connection plates skip the material test. Other categories need
                                // Baja to return true; a face without material counts as steel
                                // only for structural connections.
                                if ((long)bic != (long)BuiltInCategory.OST_StructConnectionPlates && !Baja(d, s, (long)bic == (long)BuiltInCategory.OST_StructConnections)) continue;
                                BajaItem it = Pelat(e, s);
                                if (it != null) { it.Host = host; it.Berkas = NamaBerkas(d); hasil.Add(it); }
                            }
                        }
                        catch (Exception exx) { catatan.Add(NamaBerkas(d) + " ID " + Util.Eid(e.Id) + ": " + exx.Message); }
                    }
            }
            return hasil;
        }

        /// <summary>
        /// Judges only the first face, because both branches return inside the first iteration. A
        /// lower-cased material class plus name containing any of the four words means steel, and a
        /// solid with no faces gives false.
        /// </summary>
        static bool Baja(Document d, Solid s, bool kosongBaja)
        {
            foreach (Face f in s.Faces)
            {
                Material mat = d.GetElement(f.MaterialElementId) as Material;
                if (mat == null) return kosongBaja;
                string nm = (mat.MaterialClass + " " + mat.Name).ToLowerInvariant();
                return nm.Contains("steel") || nm.Contains("metal") || nm.Contains("baja") || nm.Contains("besi");
            }
            return false;
        }

        // ------------- gambar kerja batang baja: model lokal -------------
        internal static BajaItem Batang(FamilyInstance fi, string jenis, List<Solid> solid)
        {
            // Uses solids passed in by the caller when given, otherwise reads the instance
            // geometry.
            List<Solid> raw = solid ?? Solids(fi);
            if (raw.Count == 0) return null;
            Transform ti = fi.GetTransform();
            XYZ sf, arah;
            LocationCurve lc = fi.Location as LocationCurve;
            // Curve-based members take their origin at the curve start and their axis along the
            // curve. Point-based ones use the location point and world Z.
            if (lc != null && lc.Curve != null) { sf = lc.Curve.GetEndPoint(0); arah = (lc.Curve.GetEndPoint(1) - sf).Normalize(); }
            else
            {
                LocationPoint lp = fi.Location as LocationPoint;
                if (lp == null) return null;
                sf = lp.Point; arah = XYZ.BasisZ;
            }
            // Uses the instance Z axis as the reference unless it is nearly parallel to the member
            // (|dot| ≥ 0.9), then instance Y instead.
            XYZ refV = Math.Abs(ti.BasisZ.DotProduct(arah)) < 0.9 ? ti.BasisZ : ti.BasisY;
            // Removes the axis component from the reference to get a perpendicular unit vector,
            // which the cross product then completes into a right-angled frame.
            XYZ bY = (refV - arah * refV.DotProduct(arah)).Normalize();
            XYZ bZ = bY.CrossProduct(arah).Normalize();
            Transform tdl = Transform.Identity;
            // Local X runs along the member and local Z is the reference direction. inv maps model
            // points into this frame.
            tdl.Origin = sf; tdl.BasisX = arah; tdl.BasisY = bZ; tdl.BasisZ = bY;
            Transform inv = tdl.Inverse;

            BajaItem it = new BajaItem { Jenis = jenis, El = fi, Id = Util.Eid(fi.Id) };
            FamilySymbol sym = fi.Symbol;
            // Uses the type name alone when it has a digit and more than two characters, otherwise
            // "family : type".
            it.Profil = (sym == null) ? "-" :
                (sym.Name.Any(char.IsDigit) && sym.Name.Length > 2 ? sym.Name : sym.FamilyName + " : " + sym.Name);

            var seg = new List<double[]>();         // ujung[2x3], koordinat lokal mm
            double volmm3 = 0;
            var muka = new List<double[]>();        // [x min, nx, ny, nz, luas, x maks]
            var lubR = new List<double[]>();        // [s, t, diameter, sumbu]

            foreach (Solid s in raw)
            {
                volmm3 += s.Volume;
                foreach (Edge ed in s.Edges)
                {
                    IList<XYZ> pts = ed.Tessellate();
                    for (int i = 1; i < pts.Count; i++)
                    {
                        // Each piece of a tessellated edge becomes one local segment in mm.
                        XYZ a1 = inv.OfPoint(pts[i - 1]) * FT, a2 = inv.OfPoint(pts[i]) * FT;
                        seg.Add(new[] { a1.X, a1.Y, a1.Z, a2.X, a2.Y, a2.Z });
                    }
                }
                foreach (Face fc in s.Faces)
                {
                    PlanarFace pf = fc as PlanarFace;
                    if (pf != null)
                    {
                        XYZ n = inv.OfVector(pf.FaceNormal);
                        // Faces whose local normal has |X| > 0.3 point along the member and are
                        // treated as end faces. Each stores its smallest and largest local X.
                        if (Math.Abs(n.X) > 0.3)
                        {
                            double v1 = double.MaxValue, v2 = double.MinValue;
                            foreach (EdgeArray el in pf.EdgeLoops)
                                foreach (Edge ed in el)
                                    foreach (XYZ p in ed.Tessellate())
                                    {
                                        double vv = inv.OfPoint(p).X * FT;
                                        v1 = Math.Min(v1, vv); v2 = Math.Max(v2, vv);
                                    }
                            muka.Add(new[] { v1, n.X, n.Y, n.Z, pf.Area, v2 });
                        }
                    }
                    CylindricalFace cf = fc as CylindricalFace;
                    if (cf != null)
                    {
                        XYZ ax = inv.OfVector(cf.Axis).Normalize();
                        // This is the radius vector's length in mm. Holes need radius ≤ 60 and an
                        // axis nearly square to the member (|X| ≤ 0.2), and twice it is stored as
                        // diameter.
                        double dia = cf.get_Radius(0).GetLength() * FT;
                        if (Math.Abs(ax.X) <= 0.2 && dia <= 60)
                        {
                            XYZ o = inv.OfPoint(cf.Origin) * FT;
                            // An axis along local Y records local Z as the second coordinate with
                            // flag 0. An axis along Z records local Y with flag 1.
                            bool pakaiY = Math.Abs(ax.Y) >= Math.Abs(ax.Z);
                            lubR.Add(new[] { o.X, pakaiY ? o.Z : o.Y, 2 * dia, pakaiY ? 0.0 : 1.0 });
                        }
                    }
                }
            }
            if (seg.Count == 0) return null;

            // geser origin ke ujung-X minimum batang
            double X0 = seg.Min(q => Math.Min(q[0], q[3])), X1 = seg.Max(q => Math.Max(q[0], q[3]));
            it.Panjang = X1 - X0;
            // Extent along X under 1 mm is rejected.
            if (it.Panjang < 1) return null;
            // Shifts segments so the member starts at x = 0. The muka entries are not shifted and
            // are compared against X0 later.
            foreach (double[] q in seg) { q[0] -= X0; q[3] -= X0; }

            Proyeksi(it, seg);

            // lubang baut
            var ld = new Dictionary<string, double[]>();
            foreach (double[] h in lubR)
            {
                h[0] -= X0;
                // Cylinders rounding to the same x and second coordinate (1 mm), diameter (0.5 mm)
                // and axis flag collapse into one hole, keeping the first.
                string k = BajaHitung.Bulat(h[0], 1) + "|" + BajaHitung.Bulat(h[1], 1) + "|" + BajaHitung.Bulat(h[2], 0.5) + "|" + h[3];
                if (!ld.ContainsKey(k)) ld[k] = h;
            }
            // Sorts holes by axis flag, then x, then second coordinate.
            it.Lubang = ld.Values.OrderBy(h => h[3]).ThenBy(h => h[0]).ThenBy(h => h[1]).ToList();
            if (it.Lubang.Count > 0)
                it.LubangTeks = string.Join(", ", it.Lubang.GroupBy(h => BajaHitung.Bulat(h[2], 0.5))
                    .Select(g => g.Count() + "-Ø" + g.Key));

            // ujung potongan: kemiringan terbesar bidang ujung di masing-masing ujung,
            // dalam pola sayap/badan.
            string[] pasang = new string[2];
            // di 0 is the start end and di 1 is the far end.
            for (int di = 0; di < 2; di++)
            {
                double bSayap = 0, bBadan = 0;
                foreach (double[] m in muka)
                {
                    // A face belongs to the start when its smallest x is within 2 mm of X0, and to
                    // the far end when its largest x is within 2 mm of X1.
                    if (di == 0 && m[0] - X0 > 2) continue;
                    if (di == 1 && X1 - m[5] > 2) continue;
                    // Angle of the face normal away from the member axis, in the local X-Z plane
                    // for bSayap and the X-Y plane for bBadan. A square cut has a normal of
                    // (1,0,0) and gives 0 for both.
                    bSayap = Math.Max(bSayap, Math.Atan2(Math.Abs(m[3]), Math.Abs(m[1])) * 180.0 / Math.PI);
                    bBadan = Math.Max(bBadan, Math.Atan2(Math.Abs(m[2]), Math.Abs(m[1])) * 180.0 / Math.PI);
                }
                // Tilts under 0.25° give "90°". Otherwise the cut angle is 90 minus the tilt
                // rounded to 0.5, so a 30° tilt gives "60°", and two tilts give "a°/b°".
                pasang[di] = bSayap < 0.25 && bBadan < 0.25 ? "90°" :
                    (bSayap >= 0.25 ? BajaHitung.Bulat(90 - bSayap, 0.5) + "°" : "") + (bSayap >= 0.25 && bBadan >= 0.25 ? "/" : "") +
                    (bBadan >= 0.25 ? BajaHitung.Bulat(90 - bBadan, 0.5) + "°" : "");
            }
            it.Ujung = pasang[0] + " | " + pasang[1];

            // Volume in cubic feet times 0.3048³ gives m³, and times RHO gives kg.
            it.BeratBersih = volmm3 * Math.Pow(0.3048, 3) * RHO;
            double luas = 0;
            // Section area in ft² is converted to m². Without it, the largest face whose normal
            // lies along the axis (|nx| > 0.999) serves as the section.
            Parameter ap = sym == null ? null : sym.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_AREA);
            if (ap != null && ap.HasValue) luas = ap.AsDouble() * Math.Pow(0.3048, 2);
            if (luas <= 0)
                foreach (double[] m in muka)
                    if (Math.Abs(m[1]) > 0.999) luas = Math.Max(luas, m[4] * Math.Pow(0.3048, 2));
            // Area m² × length mm / 1000 × RHO: 0.005 m² over 6000 mm gives 0.03 m³, or 235.5 kg.
            // With no area this equals the net weight.
            it.BeratKotor = luas > 0 ? luas * it.Panjang / 1000 * RHO : it.BeratBersih;

            // tanda: profil, panjang, volume, ujung potongan dan lubang
            it.Tanda = it.Profil + "|" + BajaHitung.Bulat(it.Panjang, 1) + "|" + BajaHitung.Bulat(volmm3 * Math.Pow(30.48, 3), 5) +
                "|" + it.Ujung + "|" + string.Join(";", it.Lubang.Select(h =>
                    BajaHitung.Bulat(h[0], 1) + "," + BajaHitung.Bulat(h[1], 1) + "," + BajaHitung.Bulat(h[2], 0.5) + "," + h[3]));
            // In Tanda the volume is in cm³ (30.48³ per ft³) rounded to 5.
            return it;
        }

        // proyeksi ortografis ke tiga tampak; garis duplikat dibuang lalu digabung.
        static void Proyeksi(BajaItem it, List<double[]> seg)
        {
            // View 0 plots local X against Z, view 1 X against Y, and view 2 the end view Y
            // against Z.
            int[][] poros = new[] { new[] { 0, 2 }, new[] { 0, 1 }, new[] { 1, 2 } };
            for (int b = 0; b < 3; b++)
            {
                var kunci = new HashSet<string>();
                foreach (double[] t in seg)
                {
                    double a = t[poros[b][0]], v = t[poros[b][1]], a2 = t[3 + poros[b][0]], v2 = t[3 + poros[b][1]];
                    // Drops segments whose projection spans under 0.5 mm, such as edges running
                    // along the viewing direction.
                    if (Math.Abs(a - a2) + Math.Abs(v - v2) < 0.5) continue;
                    // Orders the endpoints by a then v, so a reversed copy of a segment gives the
                    // same key.
                    if (a2 < a || (a2 == a && v2 < v)) { double p = a; a = a2; a2 = p; p = v; v = v2; v2 = p; }
                    // The key is rounded to 0.5 mm, but the line kept is the first one with
                    // unrounded coordinates.
                    string k = BajaHitung.Bulat(a, 0.5) + "," + BajaHitung.Bulat(v, 0.5) + "," + BajaHitung.Bulat(a2, 0.5) + "," + BajaHitung.Bulat(v2, 0.5);
                    if (kunci.Add(k)) it.Tampak[b].Add(new Garis2 { X1 = a, Y1 = v, X2 = a2, Y2 = v2 });
                }
                // The view is replaced by the list BajaHitung.Gabung returns.
                it.Tampak[b] = BajaHitung.Gabung(it.Tampak[b]);
            }
        }

        // ------------- gambar kerja pelat baja: model lokal -------------
        static BajaItem Pelat(Element e, Solid s)
        {
            // The largest planar face is taken as the plate face, and its normal becomes local Z,
            // the thickness direction.
            PlanarFace ba = null;
            foreach (Face f in s.Faces)
            {
                PlanarFace pf = f as PlanarFace;
                if (pf != null && (ba == null || pf.Area > ba.Area)) ba = pf;
            }
            if (ba == null) return null;
            XYZ nrm = ba.FaceNormal, arah = null;
            double pjg = 0;
            // The longest straight edge of that face sets local X. With no straight edge the face
            // XVector is used, then projected onto the face plane.
            foreach (EdgeArray el in ba.EdgeLoops)
                foreach (Edge ed in el)
                {
                    Line gl = ed.AsCurve() as Line;
                    if (gl != null && gl.Length > pjg) { pjg = gl.Length; arah = gl.Direction; }
                }
            if (arah == null) arah = ba.XVector;
            arah = (arah - nrm * arah.DotProduct(nrm)).Normalize();
            Transform tdl = Transform.Identity;
            tdl.Origin = ba.Origin; tdl.BasisX = arah; tdl.BasisY = nrm.CrossProduct(arah); tdl.BasisZ = nrm;
            Transform inv = tdl.Inverse;
            List<double[]> seg = new List<double[]>();
            foreach (Edge ed in s.Edges)
            {
                IList<XYZ> pts = ed.Tessellate();
                for (int i = 1; i < pts.Count; i++)
                {
                    XYZ a = inv.OfPoint(pts[i - 1]) * FT, b = inv.OfPoint(pts[i]) * FT;
                    seg.Add(new[] { a.X, a.Y, a.Z, b.X, b.Y, b.Z });
                }
            }
            if (seg.Count == 0) return null;
            // Local bounding box in mm. lO and lB are the in-plane sizes and tb is the thickness.
            double[] mn = new double[3], mx = new double[3];
            for (int k = 0; k < 3; k++)
            {
                mn[k] = seg.Min(q => Math.Min(q[k], q[3 + k]));
                mx[k] = seg.Max(q => Math.Max(q[k], q[3 + k]));
            }
            double lO = mx[0] - mn[0], lB = mx[1] - mn[1], tb = mx[2] - mn[2];
            // Keeps thickness between 0.5 and 60 mm and at most a quarter of the smaller side. 10
            // × 200 × 300 passes, while 50 thick by 150 wide fails because 50 > 37.5.
            if (tb > 60 || tb > 0.25 * Math.Min(lO, lB) || tb < 0.5) return null;
            // Shifts coordinates so the box corner is the origin.
            foreach (double[] q in seg) for (int k = 0; k < 3; k++) { q[k] -= mn[k]; q[3 + k] -= mn[k]; }
            BajaItem it = new BajaItem { Jenis = "PL", El = e, Id = Util.Eid(e.Id), Panjang = lO, Lebar = lB, Tebal = tb };
            it.Profil = "PL " + BajaHitung.Bulat(tb, 0.5);
            var tmp = new List<double[]>();
            // The plan view keeps only x and y of each segment.
            foreach (double[] q in seg) tmp.Add(new[] { q[0], q[1], q[3], q[4] });
            var kunci = new HashSet<string>();
            foreach (double[] t in tmp)
            {
                if (Math.Abs(t[0] - t[2]) + Math.Abs(t[1] - t[3]) < 0.5) continue;
                // The key puts the smaller-x endpoint first, so a segment and its reverse match.
                string k = BajaHitung.Bulat(Math.Min(t[0], t[2]), 0.5) + "," + BajaHitung.Bulat(t[0] < t[2] ? t[1] : t[3], 0.5) + "," +
                    BajaHitung.Bulat(Math.Max(t[0], t[2]), 0.5) + "," + BajaHitung.Bulat(t[0] < t[2] ? t[3] : t[1], 0.5);
                if (kunci.Add(k)) it.Tampak[0].Add(new Garis2 { X1 = t[0], Y1 = t[1], X2 = t[2], Y2 = t[3] });
            }
            it.Tampak[0] = BajaHitung.Gabung(it.Tampak[0]);
            // lubang baut: sumbu silinder searah tebal pelat
            foreach (Face f in s.Faces)
            {
                CylindricalFace cf = f as CylindricalFace;
                // Only cylinders whose axis is within |Z| ≥ 0.98 of the plate normal count as
                // holes.
                if (cf == null || Math.Abs(inv.OfVector(cf.Axis).Normalize().Z) < 0.98) continue;
                XYZ o = inv.OfPoint(cf.Origin) * FT;
                double dia = 2 * cf.get_Radius(0).GetLength() * FT;
                string k = BajaHitung.Bulat(o.X - mn[0], 1) + "|" + BajaHitung.Bulat(o.Y - mn[1], 1);
                // Merges holes by position rounded to 1 mm, ignoring diameter.
                if (!it.Lubang.Any(h => BajaHitung.Bulat(h[0], 1) + "|" + BajaHitung.Bulat(h[1], 1) == k))
                    it.Lubang.Add(new[] { o.X - mn[0], o.Y - mn[1], dia, 0 });
            }
            if (it.Lubang.Count > 0)
                it.LubangTeks = string.Join(", ", it.Lubang.GroupBy(h => BajaHitung.Bulat(h[2], 0.5))
                    .Select(g => g.Count() + "-Ø" + g.Key));
            // Net weight comes from the solid volume. Gross weight uses the box: 200 × 300 × 10
            // mm³ / 1e9 = 0.0006 m³, or about 4.71 kg.
            it.BeratBersih = s.Volume * Math.Pow(0.3048, 3) * RHO;
            it.BeratKotor = (lO * lB * tb) / 1e9 * RHO;
            // Tanda joins profile, rounded length × width, volume in cm³ and the holes sorted by x
            // then y.
            it.Tanda = it.Profil + "|" + BajaHitung.Bulat(lO, 1) + "x" + BajaHitung.Bulat(lB, 1) + "|" + BajaHitung.Bulat(s.Volume * Math.Pow(30.48, 3), 5) +
                "|" + string.Join(";", it.Lubang.OrderBy(h => h[0]).ThenBy(h => h[1]).Select(h => BajaHitung.Bulat(h[0], 1) + "," + BajaHitung.Bulat(h[1], 1) + "," + BajaHitung.Bulat(h[2], 0.5)));
            return it;
        }
    }
}
