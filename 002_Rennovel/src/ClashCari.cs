/*
 * Finds clashes between building disciplines across the host model and every loaded link, then
 * optionally renders pictures of chosen clashes and collects logo images. Cari gathers qualifying
 * elements with world-space bounding boxes and bins them into 10 ft cells. It prunes pairs by
 * discipline and box overlap, then intersects the cached solids of each surviving pair. Results
 * are ranked and grouped, and ClashHasil is filled with parallel lists (Semua, EA, EB, TA, TB, Lv,
 * Pusat) that share one index per clash. AmbilGambar relies on that index to rebuild geometry and
 * views, all inside a transaction group that is rolled back at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Rennovel.Lapor;
using Color = Autodesk.Revit.DB.Color;

namespace Rennovel
{
    /// <summary>
    /// Pemeriksa tabrakan antar disiplin pada model induk dan semua link.
    /// Aturan ClashAturan dipakai saat menyaring pasangan, menentukan prioritas
    /// dan menyusun saran.
    /// </summary>
    public static class ClashCari
    {
        /// <summary>
        /// Revit internal lengths are feet, so dividing millimetres by this gives feet: for
        /// example, 25 mm / 304.8 ≈ 0.082 ft.
        /// </summary>
        const double FT = 304.8;                       // mm per satuan internal
        // Jalan & perkerasan (disiplin C), diurai dari namanya.
        static readonly string[] KAT_SIPIL = { "OST_Roads", "OST_Hardscape" };

        /// <summary>
        /// Together with the additions in Kategori, this is the full set the collector accepts;
        /// Disiplin must map each of these categories.
        /// </summary>
        static readonly BuiltInCategory[] KAT = {
            // struktur: balok, kolom, fondasi, dinding, lantai
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
            // arsitektur: plafon, atap
            BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Roofs,
            // mekanikal & perpipaan
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            // elektrikal: cable tray & conduit
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting
        };

        /// <summary>
        /// Builds the multicategory filter list: the fixed array, plus mechanical equipment, plus
        /// whichever civil names parse in the running API.
        /// </summary>
        static List<BuiltInCategory> Kategori()
        {
            var l = KAT.ToList();
            l.Add(BuiltInCategory.OST_MechanicalEquipment);
            foreach (string s in KAT_SIPIL) { BuiltInCategory b; if (Enum.TryParse(s, out b)) l.Add(b); }
            return l;
        }

        /// <summary>
        /// True when the element's category matches any civil name that parses; these elements get
        /// discipline code C.
        /// </summary>
        static bool Sipil(Element e)
        {
            foreach (string a in KAT_SIPIL) { BuiltInCategory b; if (Enum.TryParse(a, out b) && Kat(e, b)) return true; }
            return false;
        }

        /// <summary>
        /// Compares the category id, as returned by Util.Eid, with the integer value of the enum;
        /// the caller must ensure the category is not null.
        /// </summary>
        static bool Kat(Element e, BuiltInCategory b) { return Util.Eid(e.Category.Id) == (int)b; }

        /// <summary>Kode disiplin satu huruf. Null = tidak termasuk perbandingan.</summary>
        static string Disiplin(Element e)
        {
            // Elements with no category are excluded outright, which also keeps Kat from
            // dereferencing a null Category.
            if (e.Category == null) return null;
            // Checks run in order and the first match wins. Because the collector only passes
            // Kategori(), whatever reaches the final E is a cable tray, conduit or their fittings.
            if (Kat(e, BuiltInCategory.OST_StructuralColumns) || Kat(e, BuiltInCategory.OST_StructuralFraming)
                || Kat(e, BuiltInCategory.OST_StructuralFoundation)) return "S";
            if (Kat(e, BuiltInCategory.OST_Walls))
            {   // dinding pemikul beban/geser = struktur, sisanya arsitektur
                Wall w = e as Wall;
                // Curtain, stacked and other non-basic walls return null and so are never
                // compared.
                if (w == null || w.WallType.Kind != WallKind.Basic) return null;
                Parameter p = e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                return (p != null && p.AsInteger() == 1) ? "S" : "A";
            }
            if (Kat(e, BuiltInCategory.OST_Floors))
            {   // lantai tipe struktur = S
                Parameter p = e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                return (p != null && p.AsInteger() == 1) ? "S" : "A";
            }
            if (Kat(e, BuiltInCategory.OST_Ceilings) || Kat(e, BuiltInCategory.OST_Roofs)) return "A";
            if (Kat(e, BuiltInCategory.OST_DuctCurves) || Kat(e, BuiltInCategory.OST_DuctFitting)) return "V";
            if (Kat(e, BuiltInCategory.OST_MechanicalEquipment)) return "M";
            // Checked before pipes; civil categories cannot overlap pipe categories, so this order
            // only affects which test runs first.
            if (Sipil(e)) return "C";  // jalan & perkerasan
            if (Kat(e, BuiltInCategory.OST_PipeCurves) || Kat(e, BuiltInCategory.OST_PipeFitting)) return "P";
            return "E";
        }

        static string NamaBerkas(Document d)
        {
            // Unsaved documents have an empty PathName, so the document title is used instead.
            string n = Path.GetFileName(d.PathName);
            return string.IsNullOrEmpty(n) ? d.Title : n;
        }

        // buang tab & baris baru dari isi sel di tab clash (workset, level, kategori, tipe, grid).
        static string Bersih(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        // ambil solid dari element, sertakan geometri instance di dalamnya
        // dan terapkan transform link supaya semua dalam koordinat model induk
        static List<Solid> Solids(Element e, Transform t, Options opt)
        {
            // geo grows while it is being walked by index. Each nested GeometryInstance is
            // appended and unpacked on a later pass, so instances at any depth are reached without
            // recursion.
            List<Solid> hasil = new List<Solid>();
            List<GeometryElement> geo = new List<GeometryElement>();
            GeometryElement g = e.get_Geometry(opt);
            if (g != null) geo.Add(g);
            for (int i = 0; i < geo.Count; i++)
                foreach (GeometryObject o in geo[i])
                {
                    Solid s = o as Solid;
                    // Solids at or under 1e-6 cubic feet are dropped as empty. Non-identity link
                    // transforms produce a transformed copy so that every solid lands in host
                    // coordinates.
                    if (s != null && s.Volume > 1e-6) hasil.Add(t.IsIdentity ? s : SolidUtils.CreateTransformed(s, t));
                    GeometryInstance gi = o as GeometryInstance;
                    if (gi != null) geo.Add(gi.GetInstanceGeometry());
                }
            return hasil;
        }

        /// <summary>
        /// tolMm is both the minimum box overlap and the minimum penetration depth in millimetres;
        /// pasangan holds the allowed discipline-pair codes as produced by ClashAturan.Pasangan.
        /// </summary>
        public static ClashHasil Cari(Document doc, double tolMm, ICollection<string> pasangan)
        {
            ClashHasil h = new ClashHasil();
            // sumber = dokumen induk + setiap link beserta transformnya
            List<Document> sumber = new List<Document> { doc };
            // sumber and sT stay index-aligned: entry s of sT maps document s into host
            // coordinates, and the host itself uses identity.
            List<Transform> sT = new List<Transform> { Transform.Identity };
            h.Model = NamaBerkas(doc);
            foreach (RevitLinkInstance ri in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document ld = ri.GetLinkDocument();
                // Unloaded links return no document and are ignored. A link loaded several times
                // is scanned once per instance with its own transform, while its name is listed
                // once.
                if (ld != null)
                {
                    sumber.Add(ld); sT.Add(ri.GetTotalTransform());
                    string nama = NamaBerkas(ld);
                    if (!h.Link.Contains(nama)) h.Link.Add(nama);
                }
            }
            foreach (Document d in sumber) if (d.IsWorkshared) h.AdaWorkset = true;

            // 1) kumpulkan element + kotak batas (feet, koordinat induk)
            Kemajuan.Tahap(Lang.T("Mengumpulkan element model dan link"), 0.0, 0.10);
            List<int> eSum = new List<int>();
            List<Element> eEl = new List<Element>();
            List<string> eDis = new List<string>();
            List<double[]> bx = new List<double[]>(); // min xyz, max xyz (feet)
            // eSum, eEl, eDis and bx are parallel lists; an element's index in them is used as its
            // identity for the rest of the method.
            for (int s = 0; s < sumber.Count; s++)
            {
                foreach (Element e in new FilteredElementCollector(sumber[s])
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(Kategori())))
                {
                    string d = Disiplin(e);
                    if (d == null) continue;
                    BoundingBoxXYZ b = e.get_BoundingBox(null);
                    if (b == null) continue;
                    double[] p = { 1e9, 1e9, 1e9, -1e9, -1e9, -1e9 };
                    // All eight corners are transformed, not just Min and Max, because a rotated
                    // link transform can make any corner the new extreme; the result is an
                    // axis-aligned box in host space.
                    for (int k = 0; k < 8; k++)
                    {
                        XYZ u = new XYZ((k & 1) == 0 ? b.Min.X : b.Max.X,
                                        (k & 2) == 0 ? b.Min.Y : b.Max.Y,
                                        (k & 4) == 0 ? b.Min.Z : b.Max.Z);
                        XYZ w = sT[s].OfPoint(u);
                        p[0] = Math.Min(p[0], w.X); p[1] = Math.Min(p[1], w.Y); p[2] = Math.Min(p[2], w.Z);
                        p[3] = Math.Max(p[3], w.X); p[4] = Math.Max(p[4], w.Y); p[5] = Math.Max(p[5], w.Z);
                    }
                    eSum.Add(s); eEl.Add(e); eDis.Add(d); bx.Add(p);
                    int n;
                    // TryGetValue leaves n at 0 for a discipline not seen yet, so the first
                    // element gives a count of 1.
                    h.PerDisiplin.TryGetValue(d, out n);
                    h.PerDisiplin[d] = n + 1;
                }
            }
            h.JmlElement = eEl.Count;
            Kemajuan.Tahap(Lang.T("Menyaring pasangan element yang berdekatan"), 0.10, 0.15);

            // 2) saring pasangan dengan kotak batas berpetak.
            double tol = tolMm / FT;
            const double SEL = 10.0; // feet
            Dictionary<long, List<int>> petak = new Dictionary<long, List<int>>();
            for (int i = 0; i < eEl.Count; i++)
            {
                double[] p = bx[i];
                // Each element is registered in every 10 ft cell its box touches. For example, x
                // from -3 to 12 ft gives floor(-0.3) = -1 through floor(1.2) = 1, so three
                // columns.
                for (long x = (long)Math.Floor(p[0] / SEL); x <= (long)Math.Floor(p[3] / SEL); x++)
                 for (long y = (long)Math.Floor(p[1] / SEL); y <= (long)Math.Floor(p[4] / SEL); y++)
                  for (long z = (long)Math.Floor(p[2] / SEL); z <= (long)Math.Floor(p[5] / SEL); z++)
                  {   // kunci 64-bit tanpa tabrakan antar koordinat negatif/positif
                      // The offsets shift negative cell indices before mixing. The z term stays
                      // separate from y only while z+1000 is within 0..2002, and y likewise within
                      // its larger multiplier. For example, cell (0,0,0) gives
                      // ((100000·200003+100000)·2003)+1000.
                      long k = (((x + 100000) * 200003 + (y + 100000)) * 2003) + (z + 1000);
                      List<int> l;
                      if (!petak.TryGetValue(k, out l)) { l = new List<int>(); petak[k] = l; }
                      l.Add(i);
                  }
            }
            HashSet<long> calon = new HashSet<long>();
            // Two elements sharing several cells meet more than once, so the HashSet of pair keys
            // removes the repeats.
            foreach (List<int> l in petak.Values)
                for (int a = 0; a < l.Count; a++)
                    for (int b = a + 1; b < l.Count; b++)
                    {
                        // Ordering the pair with i < j makes the same pair produce the same key
                        // whichever cell finds it.
                        int i = Math.Min(l[a], l[b]), j = Math.Max(l[a], l[b]);
                        if (eDis[i] == eDis[j]) continue;
                        if (!pasangan.Contains(ClashAturan.Pasangan(eDis[i], eDis[j]))) continue;
                        double[] bi = bx[i], bj = bx[j];
                        // Each axis overlap must reach tol, so boxes that merely touch or lie
                        // closer than tol are rejected. For example, with tol 0.082 ft, boxes
                        // meeting at one face have an overlap of 0 and fail.
                        if (Math.Min(bi[3], bj[3]) - Math.Max(bi[0], bj[0]) < tol) continue;
                        if (Math.Min(bi[4], bj[4]) - Math.Max(bi[1], bj[1]) < tol) continue;
                        if (Math.Min(bi[5], bj[5]) - Math.Max(bi[2], bj[2]) < tol) continue;
                        // The pair is packed as i·N+j with N the element count. Since j < N it
                        // decodes uniquely: with N = 500, i = 3 and j = 7, the key is 1507, and
                        // 1507/500 = 3, 1507%500 = 7.
                        calon.Add((long)i * eEl.Count + j);
                    }
            h.Calon = calon.Count;

            // 3) solid dicache per element; boolean intersection per pasangan
            Options opt = new Options { DetailLevel = ViewDetailLevel.Fine };
            Dictionary<int, List<Solid>> cache = new Dictionary<int, List<Solid>>();
            // Solids are extracted lazily on first use and reused, because one element usually
            // appears in many candidate pairs.
            Func<int, List<Solid>> SolidsIdx = delegate(int i)
            {
                List<Solid> s;
                if (!cache.TryGetValue(i, out s)) { s = Solids(eEl[i], sT[eSum[i]], opt); cache[i] = s; }
                return s;
            };

            List<int> pA = new List<int>(), pB = new List<int>();
            List<double[]> pBx = new List<double[]>();
            List<double> pTembus = new List<double>();
            Kemajuan.Tahap(Lang.T("Memeriksa irisan solid"), 0.15, 0.85);
            int kerjaKe = 0;
            foreach (long k in calon)
            {
                // Progress is reported every 200 candidates rather than for each one.
                if ((++kerjaKe % 200) == 0) Kemajuan.Langkah(kerjaKe, calon.Count);
                int i = (int)(k / eEl.Count), j = (int)(k % eEl.Count);
                Element ea = eEl[i], eb = eEl[j];
                // Host and join checks only make sense inside one document, so they run only when
                // both elements come from the same source.
                if (eSum[i] == eSum[j])
                {
                    FamilyInstance fa = ea as FamilyInstance, fb = eb as FamilyInstance;
                    // A hosted instance touching its own host, or two geometrically joined
                    // elements, is an intended connection and is skipped. A failing join query is
                    // ignored and the pair is still checked.
                    if ((fa != null && fa.Host != null && fa.Host.Id == eb.Id) ||
                        (fb != null && fb.Host != null && fb.Host.Id == ea.Id)) continue;
                    try { if (JoinGeometryUtils.AreElementsJoined(ea.Document, ea, eb)) continue; } catch { }
                }
                h.Diperiksa++;
                double[] kotak = { 1e9, 1e9, 1e9, -1e9, -1e9, -1e9 };
                double vol = 0;
                foreach (Solid s1 in SolidsIdx(i))
                    foreach (Solid s2 in SolidsIdx(j))
                    {
                        Solid irisan;
                        // A boolean failure on one solid pair skips only that pair of solids; the
                        // other solids of the two elements are still intersected.
                        try { irisan = BooleanOperationsUtils.ExecuteBooleanOperation(s1, s2, BooleanOperationsType.Intersect); }
                        catch { continue; }
                        if (irisan == null || irisan.Volume < 1e-6) continue;
                        vol += irisan.Volume;
                        BoundingBoxXYZ bb = irisan.GetBoundingBox();
                        // Both transformed corners are compared with min/max because the box
                        // transform can swap which corner is smaller on an axis.
                        XYZ q1 = bb.Transform.OfPoint(bb.Min), q2 = bb.Transform.OfPoint(bb.Max);
                        kotak[0] = Math.Min(kotak[0], Math.Min(q1.X, q2.X));
                        kotak[1] = Math.Min(kotak[1], Math.Min(q1.Y, q2.Y));
                        kotak[2] = Math.Min(kotak[2], Math.Min(q1.Z, q2.Z));
                        kotak[3] = Math.Max(kotak[3], Math.Max(q1.X, q2.X));
                        kotak[4] = Math.Max(kotak[4], Math.Max(q1.Y, q2.Y));
                        kotak[5] = Math.Max(kotak[5], Math.Max(q1.Z, q2.Z));
                    }
                if (vol <= 0) continue;
                // Penetration is the smallest extent of the combined intersection box, in mm. For
                // example, 0.1 × 0.3 × 2 ft gives 0.1 ft = 30.48 mm, which passes a 25 mm
                // tolerance.
                double dalam = Math.Min(kotak[3] - kotak[0], Math.Min(kotak[4] - kotak[1], kotak[5] - kotak[2])) * FT;
                if (dalam < tolMm) continue; // irisan hanya menyentuh permukaan
                // The element with the lower ClashAturan.Urut rank goes to side A; equal ranks
                // keep the collection order.
                if (ClashAturan.Urut(eDis[i]) <= ClashAturan.Urut(eDis[j])) { pA.Add(i); pB.Add(j); }
                else { pA.Add(j); pB.Add(i); }
                pBx.Add(kotak); pTembus.Add(dalam);
            }

            // 4) urut prioritas tertinggi dulu, lalu daftar clash
            Kemajuan.Tahap(Lang.T("Menyusun daftar clash"), 0.85, 0.90);
            // Prioritas receives one entry per clash (discipline A, discipline B, whether A is a
            // ceiling, and penetration). It returns one string array per clash, read below as
            // priority, Geser and SaranPola at indexes 0, 1 and 2.
            string[][] aturan = ClashAturan.Prioritas(
                pA.Select(k => eDis[k]).ToList(),
                pB.Select(k => eDis[k]).ToList(),
                pA.Select(k => Kat(eEl[k], BuiltInCategory.OST_Ceilings)).ToList(),
                pTembus);
            // Clashes are sorted by the numeric value of their priority code, and within one
            // priority the deepest penetration comes first; this order sets the CL numbers and
            // group numbering.
            List<int> urut = Enumerable.Range(0, pA.Count)
                .OrderBy(k => ClashAturan.NilaiPrio(aturan[k][0])).ThenByDescending(k => pTembus[k]).ToList();

            // hitung berapa kali tiap elemen muncul: penyebab bersama jadi inti group
            var kemunculan = new Dictionary<int, int>();
            // Counts how many accepted clashes each element index appears in, on either side.
            foreach (int k in urut)
            {
                int x; kemunculan.TryGetValue(pA[k], out x); kemunculan[pA[k]] = x + 1;
                kemunculan.TryGetValue(pB[k], out x); kemunculan[pB[k]] = x + 1;
            }

            // grid bangunan: hanya grid lurus yang tidak vertikal, nama unik dari model & link
            List<string> namaGrid = new List<string>();
            List<XYZ> titikGrid = new List<XYZ>(), arahGrid = new List<XYZ>();
            for (int s = 0; s < sumber.Count; s++)
                foreach (Grid g in new FilteredElementCollector(sumber[s]).OfClass(typeof(Grid)).Cast<Grid>())
                {
                    Line ln = g.Curve as Line;
                    // Curved grids are skipped. When a grid name repeats, the first occurrence
                    // wins, and the host model is scanned first because sumber[0] is doc.
                    if (ln == null || namaGrid.Contains(g.Name)) continue;
                    // Only the horizontal part of the transformed direction is kept; the line is
                    // later treated as a 2D line through its transformed start point.
                    XYZ d = sT[s].OfVector(ln.Direction);
                    var d2 = new XYZ(d.X, d.Y, 0);
                    if (d2.GetLength() < 1e-9) continue; // garis grid vertikal: bukan grid lantai
                    namaGrid.Add(g.Name); titikGrid.Add(sT[s].OfPoint(ln.GetEndPoint(0))); arahGrid.Add(d2.Normalize());
                }

            var namaGroup = new Dictionary<int, string>();
            int nG = 0;
            int urutan = 0;
            foreach (int k in urut)
            {
                int i = pA[k], j = pB[k];
                // The element involved in more clashes becomes the group core, with ties going to
                // side A. Every clash sharing that core shares a G-nn label, and labels are
                // numbered in the order cores first appear in the sorted list.
                int inti = kemunculan[i] >= kemunculan[j] ? i : j; // group pada penyebab bersama
                string grp;
                if (!namaGroup.TryGetValue(inti, out grp)) { nG++; grp = "G-" + nG.ToString("00"); namaGroup[inti] = grp; }
                double[] kotak = pBx[k];
                XYZ pusat = new XYZ((kotak[0] + kotak[3]) / 2, (kotak[1] + kotak[4]) / 2, (kotak[2] + kotak[5]) / 2);
                Level level = null;
                // Levels are sorted by elevation. The first level is always taken, then replaced
                // by each level at or below the clash centre plus 0.01 ft. The result is the
                // highest level not above the centre, or the lowest level if all are above. For
                // example, with levels at 0, 12 and 24 ft and z = 15, level 12 is chosen.
                foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(delegate(Level x) { return x.ProjectElevation; }))
                    if (l.ProjectElevation <= pusat.Z + 0.01 || level == null) level = l;
                ClashItem it = new ClashItem();
                it.No = "CL-" + (++urutan).ToString("0000");
                it.Grup = grp;
                it.Prio = aturan[k][0]; it.Geser = aturan[k][1]; it.SaranPola = aturan[k][2];
                it.DA = eDis[i]; it.DB = eDis[j];
                it.Level = level == null ? "-" : Bersih(level.Name);
                it.LvZ = level == null ? 0 : level.ProjectElevation;
                it.Grid = GridDi(pusat, namaGrid, titikGrid, arahGrid);
                // Workset, category, type and file names pass through Bersih so that tabs and line
                // breaks cannot break the tab-separated cells.
                it.IdA = Util.Eid(eEl[i].Id); it.WsA = Ws(eEl[i]); it.KatA = Bersih(eEl[i].Category.Name); it.TipeA = Tipe(eEl[i]); it.BerkasA = NamaBerkas(sumber[eSum[i]]);
                it.IdB = Util.Eid(eEl[j].Id); it.WsB = Ws(eEl[j]); it.KatB = Bersih(eEl[j].Category.Name); it.TipeB = Tipe(eEl[j]); it.BerkasB = NamaBerkas(sumber[eSum[j]]);
                // Penetration is stored in whole millimetres, and the centre is stored in metres:
                // feet × 304.8 / 1000, so 10 ft becomes 3.048 m.
                it.Tembus = (int)Math.Round(pTembus[k]);
                it.X = pusat.X * FT / 1000; it.Y = pusat.Y * FT / 1000; it.Z = pusat.Z * FT / 1000;
                h.Semua.Add(it);
                // These lists are appended in step with Semua, so entry k of each belongs to clash
                // k; AmbilGambar depends on this alignment.
                h.EA.Add(eEl[i]); h.EB.Add(eEl[j]);
                h.TA.Add(sT[eSum[i]]); h.TB.Add(sT[eSum[j]]);
                h.Lv.Add(level); h.Pusat.Add(pusat);
            }
            return h;
        }

        /// <summary>Nama grid bangunan paling dekat pada masing-masing arah horizontal tersebut.</summary>
        static string GridDi(XYZ p, List<string> nama, List<XYZ> titik, List<XYZ> arah)
        {
            string X = "", Y = "";
            double dx = 1e9, dy = 1e9;
            for (int i = 0; i < nama.Count; i++)
            {
                // The perpendicular distance from p to the grid line is the 2D cross product of (p
                // − start) with the unit direction. For example, a grid running along X at y = 20
                // and a point at y = 23 give 3.
                double jarak = Math.Abs((p.X - titik[i].X) * arah[i].Y - (p.Y - titik[i].Y) * arah[i].X);
                // Grids running mostly along X are compared in the X slot and the rest in the Y
                // slot; ties between the two direction components count as X.
                if (Math.Abs(arah[i].X) >= Math.Abs(arah[i].Y)) { if (jarak < dx) { dx = jarak; X = nama[i]; } }
                else { if (jarak < dy) { dy = jarak; Y = nama[i]; } }
            }
            if (X == "" && Y == "") return "-";
            // Both slots found gives "X-Y", one slot gives that name alone, and none gives "-".
            return Bersih(X == "" ? Y : Y == "" ? X : X + "-" + Y);
        }

        static string Ws(Element e)
        {
            // Non-workshared documents have no meaningful workset, so "-" is returned.
            if (!e.Document.IsWorkshared) return "-";
            Workset w = e.Document.GetWorksetTable().GetWorkset(e.WorksetId);
            return w == null ? "-" : Bersih(w.Name);
        }

        static string Tipe(Element e)
        {
            ElementType t = e.Document.GetElement(e.GetTypeId()) as ElementType;
            return t == null ? "-" : Bersih(t.FamilyName + " : " + t.Name);
        }

        /// <summary>Gambar clash terpilih di view sementara (hanya di memori, tanpa modifikasi).</summary>
        public static void AmbilGambar(Document doc, ClashHasil h, List<int> pilih, List<string> catatan)
        {
            // pilih holds indexes into h.Semua and the parallel lists filled by Cari.
            if (pilih.Count == 0) return;
            // A random eight-character suffix gives each run its own folder, so a prefix search in
            // Ekspor only sees files from this run.
            string dir = Path.Combine(Path.GetTempPath(), "RennovelClash-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            ViewFamilyType vft3 = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(delegate(ViewFamilyType x) { return x.ViewFamily == ViewFamily.ThreeDimensional; });
            ViewFamilyType vftPlan = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(delegate(ViewFamilyType x) { return x.ViewFamily == ViewFamily.FloorPlan; });
            FillPatternElement padat = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(delegate(FillPatternElement x) { return x.GetFillPattern().IsSolidFill; });
            // tipe teks default untuk label nomor clash di denah
            ElementId tipeTeks = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            // When no solid fill pattern exists, no fill colour is applied and only the line
            // colours change.
            Func<Color, OverrideGraphicSettings> Warnai = delegate(Color w)
            {
                OverrideGraphicSettings o = new OverrideGraphicSettings();
                if (padat != null) Api.IsiWarna(o, padat.Id, w);
                o.SetProjectionLineColor(new Color(60, 60, 60));  // siluet di view 2D tetap hitam
                o.SetCutLineColor(w);                            // hanya bidang terpotong yang dicat
                return o;
            };
            OverrideGraphicSettings warnaA = Warnai(new Color(0xC0, 0x39, 0x2B));
            OverrideGraphicSettings warnaB = Warnai(new Color(0x2E, 0x75, 0xB6));
            OverrideGraphicSettings pudar = new OverrideGraphicSettings();
            pudar.SetSurfaceTransparency(65); pudar.SetHalftone(true);
            OverrideGraphicSettings titik = new OverrideGraphicSettings();
            titik.SetProjectionLineColor(new Color(0xDC, 0x1E, 0x1E));
            titik.SetProjectionLineWeight(8);
            ViewDetailLevel tinggi = ViewDetailLevel.Fine;
            Options opt = new Options { DetailLevel = tinggi };
            // The group wraps every per-clash transaction and is rolled back in finally, so views,
            // shapes and curves never survive in the model even though each clash commits its own
            // transaction for export.
            TransactionGroup tg = new TransactionGroup(doc, "Clash report sementara");
            tg.Start();
            try
            {
                for (int u = 0; u < pilih.Count; u++)
                {
                    Kemajuan.Langkah(u, pilih.Count);
                    int k = pilih[u]; ClashItem it = h.Semua[k]; XYZ p = h.Pusat[k]; Level level = h.Lv[k];
                    List<ElementId> buatan = new List<ElementId>();
                    View3D v3 = null; ViewPlan vp = null;
                    // Each clash gets its own transaction. On failure its message is recorded, the
                    // transaction is rolled back if still open, and the loop moves to the next
                    // clash.
                    using (Transaction t = new Transaction(doc, "gambar " + it.No))
                    {
                        t.Start();
                        try
                        {
                            // The two clashing elements are recreated as enlarged DirectShapes in
                            // host coordinates; this works for link elements too, which cannot be
                            // overridden directly in the host view.
                            DirectShape dsA = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                            dsA.SetShape(Besar(Solids(h.EA[k], h.TA[k], opt))); buatan.Add(dsA.Id);
                            DirectShape dsB = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                            dsB.SetShape(Besar(Solids(h.EB[k], h.TB[k], opt))); buatan.Add(dsB.Id);

                            if (vft3 != null)
                            {
                                v3 = View3D.CreateIsometric(doc, vft3.Id); buatan.Add(v3.Id);
                                v3.DisplayStyle = DisplayStyle.ShadingWithEdges; v3.DetailLevel = ViewDetailLevel.Fine;
                                XYZ arah = new XYZ(-1, 1, -0.75).Normalize(); // dilihat dari tenggara-atas
                                XYZ kanan = arah.CrossProduct(XYZ.BasisZ).Normalize(); XYZ atas = kanan.CrossProduct(arah);
                                // The eye is placed 60 ft back from the clash centre along the
                                // view direction. The up vector is right × direction, which keeps
                                // it perpendicular to the view and pointing upward.
                                v3.SetOrientation(new ViewOrientation3D(p - arah * 60, atas, arah));
                                // section box 3 m x 3 m x 2.2 m di sekitar titik clash
                                XYZ setengah = new XYZ(1500 / FT, 1500 / FT, 1100 / FT);
                                BoundingBoxXYZ kotak = new BoundingBoxXYZ();
                                kotak.Min = p - setengah; kotak.Max = p + setengah;
                                v3.SetSectionBox(kotak); v3.IsSectionBoxActive = true;
                                // anotasi & garis section box disembunyikan; kategori model lain dipudarkan,
                                // kecuali generic model (bentuk clash)
                                v3.AreAnnotationCategoriesHidden = true;
                                // Hiding the section box category may fail in some contexts; the
                                // view is still usable, so the error is swallowed.
                                try { v3.SetCategoryHidden(new ElementId(BuiltInCategory.OST_SectionBox), true); } catch { }
                                foreach (Category cat in doc.Settings.Categories)
                                    if (cat.CategoryType == CategoryType.Model
                                        && Util.Eid(cat.Id) != (int)BuiltInCategory.OST_GenericModel)
                                        try { v3.SetCategoryOverrides(cat.Id, pudar); } catch { }
                                v3.SetElementOverrides(dsA.Id, warnaA); v3.SetElementOverrides(dsB.Id, warnaB);
                            }

                            if (vftPlan != null && level != null)
                            {
                                vp = ViewPlan.Create(doc, vftPlan.Id, level.Id); buatan.Add(vp.Id);
                                // skala 1:100, detail sedang
                                vp.Scale = 100; vp.DetailLevel = ViewDetailLevel.Medium;
                                PlanViewRange r = vp.GetViewRange();
                                // The cut plane sits 0.5 ft above the clash centre relative to the
                                // level, but never lower than 1 ft. For example, a clash 8 ft
                                // above the level gives a cut at 8.5 ft and a top clip at 9.5 ft.
                                double top = Math.Max(p.Z - level.ProjectElevation + 0.5, 1);
                                r.SetLevelId(PlanViewPlane.TopClipPlane, level.Id); r.SetOffset(PlanViewPlane.TopClipPlane, top + 1);
                                r.SetLevelId(PlanViewPlane.CutPlane, level.Id); r.SetOffset(PlanViewPlane.CutPlane, top);
                                r.SetLevelId(PlanViewPlane.BottomClipPlane, level.Id); r.SetOffset(PlanViewPlane.BottomClipPlane, 0);
                                r.SetLevelId(PlanViewPlane.ViewDepthPlane, level.Id); r.SetOffset(PlanViewPlane.ViewDepthPlane, 0);
                                try { vp.SetViewRange(r); } catch (Exception ex2) { catatan.Add(it.No + " view range: " + ex2.Message); }
                                BoundingBoxXYZ box = vp.CropBox;
                                // The crop box is in the view's own coordinates, so the clash
                                // point is converted into them before the box is centred on it.
                                XYZ lokal = box.Transform.Inverse.OfPoint(p);
                                double hk = 7000 / FT, ht = 7700 / FT; // crop 14 m x 15.4 m
                                box.Min = new XYZ(lokal.X - hk, lokal.Y - ht, box.Min.Z);
                                box.Max = new XYZ(lokal.X + hk, lokal.Y + ht, box.Max.Z);
                                vp.CropBox = box; vp.CropBoxActive = true; vp.CropBoxVisible = false;
                                vp.SetElementOverrides(dsA.Id, warnaA); vp.SetElementOverrides(dsB.Id, warnaB);
                                // lingkaran penanda titik clash (Ø1.8 m) langsung di view & ikut terekspor
                                XYZ pusat = new XYZ(p.X, p.Y, level.ProjectElevation);
                                double jari = 900 / FT; // 900 mm dalam feet
                                List<Curve> bentuknya = new List<Curve>();
                                // Two half-arcs form the full circle; the two lines extend 1.5
                                // radii each way to make a cross through the centre.
                                bentuknya.Add(Arc.Create(pusat, jari, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
                                bentuknya.Add(Arc.Create(pusat, jari, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
                                bentuknya.Add(Line.CreateBound(pusat - XYZ.BasisX * jari * 1.5, pusat + XYZ.BasisX * jari * 1.5));
                                bentuknya.Add(Line.CreateBound(pusat - XYZ.BasisY * jari * 1.5, pusat + XYZ.BasisY * jari * 1.5));
                                foreach (Curve c in bentuknya)
                                    vp.SetElementOverrides(doc.Create.NewDetailCurve(vp, c).Id, titik);
                                // The clash number text is placed 1.2 radii to the right of and
                                // below the circle's centre.
                                vp.SetElementOverrides(TextNote.Create(doc, vp.Id, pusat + new XYZ(jari * 1.2, -jari * 1.2, 0), it.No, tipeTeks).Id, titik);
                            }
                            t.Commit();
                        }
                        catch (Exception ex) { catatan.Add(it.No + ": " + ex.Message); if (t.HasStarted() && !t.HasEnded()) t.RollBack(); continue; }
                    }
                    // Export runs after the commit so that the new views and overrides exist in
                    // the document when the images are taken.
                    if (v3 != null) it.G3 = Ekspor(doc, v3, dir, it.No + "-3d", 1400, catatan);
                    if (vp != null) it.GD = Ekspor(doc, vp, dir, it.No + "-denah", 900, catatan);
                    // Helper elements are deleted right away so that the next clash's views do not
                    // show the previous clash's shapes.
                    using (Transaction t = new Transaction(doc, "buang bantu " + it.No)) { t.Start(); doc.Delete(buatan); t.Commit(); }
                }
            }
            finally { tg.RollBack(); try { Directory.Delete(dir, true); } catch { } }
        }

        // ekspor satu view ke PNG di folder sementara lalu baca sebagai Gambar
        static Gambar Ekspor(Document doc, View v, string dir, string nama, int px, List<string> catatan)
        {
            // Any failure is recorded in catatan and null is returned, so the clash simply has no
            // image.
            try
            {
                ImageExportOptions opsi = new ImageExportOptions();
                opsi.ExportRange = ExportRange.SetOfViews;
                opsi.SetViewsAndSheets(new List<ElementId> { v.Id });
                opsi.FilePath = Path.Combine(dir, nama);
                opsi.FitDirection = FitDirectionType.Horizontal; opsi.ZoomType = ZoomFitType.FitToPage; opsi.PixelSize = px;
                opsi.HLRandWFViewsFileType = ImageFileType.PNG; opsi.ShadowViewsFileType = ImageFileType.PNG;
                opsi.ImageResolution = ImageResolution.DPI_150;
                doc.ExportImage(opsi);
                // The exported file name can carry extra text after the given base name, so the
                // file is found by prefix; First throws if nothing was written, and that is
                // handled by the catch below.
                string jalan = Directory.GetFiles(dir, nama + "*").First();
                // The image is read through Gambar.Dari while the file still exists, because the
                // folder is deleted when AmbilGambar ends.
                using (Bitmap asli = new Bitmap(jalan)) return Gambar.Dari(asli);
            }
            catch (Exception ex) { catatan.Add(nama + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// Scaling by 1.004 about the box centre c maps a point x to c + 1.004·(x − c), because the
        /// origin is set to c − 1.004·c. When a transform fails, the original solid is used.
        /// </summary>
        static List<GeometryObject> Besar(List<Solid> ss)
        {
            List<GeometryObject> o = new List<GeometryObject>();
            foreach (Solid s in ss)
            {
                // perbesar 0.4% dari pusatnya supaya dua shell sama-sama tampak
                BoundingBoxXYZ kb = s.GetBoundingBox();
                XYZ pusat = kb.Transform.OfPoint((kb.Min + kb.Max) / 2);
                Transform u = Transform.Identity.ScaleBasisAndOrigin(1.004);
                u.Origin = pusat - pusat * 1.004;
                try { o.Add(SolidUtils.CreateTransformed(s, u)); } catch { o.Add(s); }
            }
            return o;
        }

        /// <summary>Gambar logo dari image di dokumen & di semua family title block.</summary>
        public static Dictionary<string, Gambar> Logo(Document doc, List<string> catatan)
        {
            // Keys are image names, prefixed with "family : " for images inside title block
            // families. When a key repeats, the first image read is kept.
            Dictionary<string, Gambar> r = new Dictionary<string, Gambar>();
            Action<Document, string> baca = delegate(Document d, string awal)
            {
                foreach (Element e in new FilteredElementCollector(d).OfClass(typeof(ImageType)))
                {
                    string nama = e.Name ?? "";
                    // Names ending in _typeImage or containing .pdf are skipped and never
                    // converted.
                    if (nama.EndsWith("_typeImage", StringComparison.OrdinalIgnoreCase) || nama.IndexOf(".pdf", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    try
                    {
                        Bitmap bm = Api.GambarImage(e);
                        // A null bitmap means the image could not be read here; a note is added
                        // and the loop moves on.
                        if (bm == null) { catatan.Add(string.Format(Lang.T("Gambar '{0}' tidak bisa dibaca di versi Revit ini"), nama)); continue; }
                        using (bm) { string k = awal + e.Name; if (!r.ContainsKey(k)) r[k] = Gambar.Dari(bm); }
                    }
                    catch (Exception ex) { catatan.Add(e.Name + ": " + ex.Message); }
                }
            };
            baca(doc, "");
            // Several title block types share one family, so family ids are tracked to open each
            // editable family only once.
            HashSet<long> sudah = new HashSet<long>();
            foreach (FamilySymbol s in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().OfType<FamilySymbol>())
            {
                Family f = s.Family;
                if (f == null || !sudah.Add(Util.Eid(f.Id)) || !f.IsEditable) continue;
                Document fd = null;
                // Each family document is opened for reading and then closed without saving, even
                // when reading its images fails.
                try { fd = doc.EditFamily(f); baca(fd, f.Name + " : "); }
                catch (Exception ex) { catatan.Add(f.Name + ": " + ex.Message); }
                finally { if (fd != null) fd.Close(false); }
            }
            return r;
        }
    }
}
