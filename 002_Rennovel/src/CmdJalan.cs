/*
 * Builds a road on a chosen floor or toposolid type from a chain of selected lines, slopes it
 * evenly between a start and an end elevation, and reshapes the picked site so it meets the road
 * edges. Execute loops Run while the UI asks to repeat; Run collects types, levels, wall types and
 * dialog input, then picks the path, the start end and the site. The path is sent to Akun.Hitung,
 * which returns arc stations, samples, normals and left/right edge points. One transaction then
 * creates the slab, sets its shape points, fills or cuts the site and places retaining walls, and
 * rolls back everything if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    // Jalan.
    //
    // Hampir semuanya geometri dasar - dinding, lantai, shape editing -
    // yang hasilnya bisa dilihat dan diperiksa di Revit.
    [Transaction(TransactionMode.Manual)]
    public class CmdJalan : IExternalCommand
    {
        const string JUDUL = "Road with Gradient Maker";

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // True once any repeated run succeeded; it outlives the loop so a later cancelled run
            // does not hide an earlier change.
            bool wrote = false;
            Result r;
            // Reset before the gate so a write flag from a previous command cannot leak into this
            // result.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            // Set for the whole loop and cleared in the finally below, even when Run throws.
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { r = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(JUDUL, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); r = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    // Each failure is caught per pass, so one bad pass neither ends the repeat
                    // loop nor clears the success of an earlier pass.
                    wrote = wrote || r == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Succeeded if any pass succeeded or the UI reported a write; otherwise the last
            // pass's result, e.g. Cancelled.
            return wrote || Ui.Wrote ? Result.Succeeded : r;
        }

        static bool Site(Element e)
        {
            // Toposolid is matched by type name, so this compiles and runs where the API has no
            // such class.
            return e is Floor || (e != null && e.GetType().Name == "Toposolid");
        }

        // Toposolid (Revit 2024+) diambil waktu jalan.
        static Type TipeTopo
        {
            // Returns null where the Revit API assembly has no Toposolid type; callers test for
            // that.
            get { return typeof(Floor).Assembly.GetType("Autodesk.Revit.DB.Toposolid"); }
        }

        static Type TipeTopoType
        {
            get { return typeof(Floor).Assembly.GetType("Autodesk.Revit.DB.ToposolidType"); }
        }

        /// <summary>
        /// Parses a millimetre value and returns NaN when it is not a number or lies outside
        /// [bawah, atas]. Spaces are removed and a comma becomes a decimal point, so "1 000,5"
        /// turns into "1000.5" and gives 1000.5, while "1,000" gives 1.
        /// </summary>
        static double Mm(string s, double bawah, double atas)
        {
            double v;
            string t = (s ?? "").Trim().Replace(" ", "").Replace(",", ".");
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return double.NaN;
            if (v < bawah || v > atas) return double.NaN;
            return v;
        }

        const string TANPA_TURAP = "(tanpa turap)";

        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                Ui.Error("Road with Gradient Maker bekerja di proyek, bukan di family."); return Result.Cancelled;
            }

            // Keys are shown in the dialog as "Floor: name" or "Toposolid: name"; on a duplicate
            // name the first type found keeps the slot.
            Dictionary<string, ElementId> tipes = new Dictionary<string, ElementId>();
            HashSet<string> topoKeys = new HashSet<string>();
            foreach (FloorType ft in new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>())
            {
                try
                {
                    // Only floor types in the Floors category are offered; any type whose category
                    // cannot be read is skipped.
                    if (ft.Category == null || Util.Eid(ft.Category.Id) != (long)BuiltInCategory.OST_Floors)
                        continue;
                }
                catch { continue; }
                string key0 = "Floor: " + ft.Name;
                if (!tipes.ContainsKey(key0)) tipes[key0] = ft.Id;
            }
            // Toposolid types are gathered only when the running API has the class; their keys are
            // also recorded so the choice can be routed to Toposolid creation later.
            if (TipeTopoType != null)
                foreach (Element tt in new FilteredElementCollector(doc).OfClass(TipeTopoType))
                {
                    string key1 = "Toposolid: " + tt.Name;
                    if (!tipes.ContainsKey(key1)) { tipes[key1] = tt.Id; topoKeys.Add(key1); }
                }
            if (tipes.Count == 0)
            {
                Ui.Error("Proyek ini belum punya tipe floor maupun toposolid."); return Result.Cancelled;
            }
            // Sorted by elevation so the fallback default is the lowest level.
            List<Level> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(
                delegate (Level x) { return x.Elevation; }).ToList();
            if (levels.Count == 0)
            {
                Ui.Error("Proyek ini belum punya level."); return Result.Cancelled;
            }
            // The default level is the active plan's level, else the lowest; a view without a
            // level leaves the fallback in place.
            string levelAktif = levels[0].Name;
            try
            {
                ViewPlan vp = doc.ActiveView as ViewPlan;
                if (vp != null && vp.GenLevel != null) levelAktif = vp.GenLevel.Name;
            }
            catch { }

            // The no-wall entry is always first; the default is the first basic wall type when one
            // exists.
            List<string> turaps = new List<string> { TANPA_TURAP };
            Dictionary<string, WallType> turapTipe = new Dictionary<string, WallType>();
            foreach (WallType w in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>())
                if (w.Kind == WallKind.Basic && !turapTipe.ContainsKey(w.Name))
                {
                    turapTipe[w.Name] = w; turaps.Add(w.Name);
                }

            List<string> ks = tipes.Keys.ToList();
            // Toposolid seharusnya pilihan pertama
            string tipeDefault = ks.FirstOrDefault(delegate (string x) { return x.StartsWith("Toposolid"); })
                ?? ks[0];
            Dictionary<string, string> ans = Ui.Ask(JUDUL, new[] {
                Field.Combo("tipe", "Elemen jalan (kategori: tipe)", ks.ToArray(), tipeDefault),
                Field.Combo("level", "Level acuan elevasi", levels.Select(
                    delegate (Level x) { return x.Name; }).ToArray(), levelAktif),
                Field.Text("lebar", "Lebar jalan (mm)", "5000"),
                Field.Text("z0", "Elevasi titik awal dari level (mm)", "0"),
                Field.Text("z1", "Elevasi titik akhir dari level (mm)", "1000"),
                Field.Text("urug", "Lebar urugan sampai turap (mm)", "1000"),
                Field.Combo("turap", "Tipe dinding turap", turaps.ToArray(),
                    turaps.Count > 1 ? turaps[1] : turaps[0]),
                Field.Note("Sesudah Lanjut: pilih garis jalur (model/detail line) lalu Finish, klik dekat titik AWAL jalan, lalu pilih site (toposolid atau floor). Kerjakan di denah."),
                Field.Note("Jalan lebih tinggi dari site: site diurug selebar urugan lalu turap di ujungnya. Lebih rendah: site digali sampai tepi jalan, turap di tepi jalan menahan tanah. Bentuk site diubah lewat titik shape-editing (bisa Undo).")});
            if (ans == null) return Result.Cancelled;

            // Width must be 500 to 100000 mm and fill width 0 to 100000 mm; elevations may be any
            // number within plus or minus 1000000 mm.
            double lebar = Mm(ans["lebar"], 500, 100000);
            double z0 = Mm(ans["z0"], -1000000, 1000000);
            double z1 = Mm(ans["z1"], -1000000, 1000000);
            double urug = Mm(ans["urug"], 0, 100000);
            if (double.IsNaN(lebar) || double.IsNaN(z0) || double.IsNaN(z1) || double.IsNaN(urug))
            {
                Ui.Error("Isian angka tidak sah. Lebar jalan 500 sampai 100000 mm, urugan 0 sampai 100000 mm, elevasi berupa angka mm.");
                return Result.Cancelled;
            }
            bool topo = topoKeys.Contains(ans["tipe"]);
            ElementId tipeId = tipes[ans["tipe"]];
            // Level names are matched against the dialog answer; the first level with that name is
            // used.
            Level lv = levels.First(delegate (Level x) { return x.Name == ans["level"]; });
            // Null means no retaining walls are built further on.
            WallType turapW = ans["turap"] == TANPA_TURAP ? null : turapTipe[ans["turap"]];

            // jalur - garis yang sudah dipilih menjadi rantai tunggal
            var curves = new List<Curve>();
            try
            {
                // Lines already selected before the command are used first, so the pick prompt
                // appears only when none of the selection is a curve element.
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    CurveElement ce = doc.GetElement(id) as CurveElement;
                    if (ce != null && ce.GeometryCurve != null) curves.Add(ce.GeometryCurve);
                }
            }
            catch { }
            if (curves.Count == 0)
            {
                try
                {
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element,
                        new SaringGaris(), Lang.T("Pilih garis jalur jalan, lalu tekan Finish")))
                        curves.Add(((CurveElement)doc.GetElement(r)).GeometryCurve);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }
            string why;
            // The tolerance is 10 mm expressed in feet; a null or one-point result means the lines
            // did not join into one unbranched chain.
            List<XYZ> jalur = Jalan.Rantai(curves, 1.0 / 304.8 * 10, out why);
            if (jalur == null || jalur.Count < 2)
            {
                Ui.Error("Garis jalurnya tidak menyambung jadi satu rantai (ujung ke ujung, tanpa cabang). Rapatkan sambungannya lalu jalankan lagi."); return Result.Cancelled;
            }
            XYZ klikAwal;
            try
            {
                klikAwal = uidoc.Selection.PickPoint(Lang.T("Klik dekat titik AWAL jalan"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                Ui.Error("Revit tidak menerima klik titik di view ini. Buka denah, lalu jalankan lagi.", ex); return Result.Cancelled;
            }
            // Distances are compared in plan by giving both ends the click's Z; if the click is
            // nearer the last point the chain is reversed, so jalur[0] is always the start and
            // equal distances keep the order.
            if (klikAwal.DistanceTo(new XYZ(jalur[jalur.Count - 1].X, jalur[jalur.Count - 1].Y, klikAwal.Z))
                < klikAwal.DistanceTo(new XYZ(jalur[0].X, jalur[0].Y, klikAwal.Z)))
                jalur.Reverse();

            Element site;
            try
            {
                site = doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new SaringSite(),
                    Lang.T("Pilih site utama (toposolid atau floor)")));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }

            List<string> trans = new List<string>();
            trans.Add("[INFO] " + Lang.F("Rennovel versi {0} - Revit {1}.", "1.17", Api.Year(cd.Application.Application)));
            // Revit works in feet, so every millimetre input is divided by 304.8.
            double lebarFt = lebar / 304.8;
            double urugFt = urug / 304.8;
            double zd = lv.ProjectElevation;
            double w2 = lebarFt / 2;
            // Absolute start and end elevations in feet: with a level at 0, z0 = 0 and z1 = 1000
            // give a0 = 0 and a1 about 3.281.
            double a0 = zd + z0 / 304.8;
            double a1 = zd + z1 / 304.8;

            object hasil;
            double[] arc, offs;
            List<XYZ> sampel, normal, kiri, kanan;
            try
            {
                // The request carries the path in plan, a sample spacing of 2000 mm in feet and
                // the full road width.
                hasil = Akun.Hitung("jalur-jalan", new Dictionary<string, object>
                {
                    { "jalur", jalur.Select(delegate (XYZ p) { return new double[] { p.X, p.Y }; }).ToArray() },
                    { "jarak", 2000 / 304.8 },
                    { "lebar", w2 * 2 }}, 60000);
                arc = AngkaJalur(hasil, "s");
                offs = AngkaJalur(hasil, "ss");
                sampel = TitikJalur(hasil, "sampel");
                normal = TitikJalur(hasil, "normal");
                kiri = TitikJalur(hasil, "kiri");
                kanan = TitikJalur(hasil, "kanan");
                // Arc stations and edge points must match the path point count, offsets and
                // normals must match the sample count, and at least two samples are needed;
                // anything else is treated as a bad reply.
                if (arc.Length != jalur.Count || offs.Length != sampel.Count || normal.Count != sampel.Count
                    || kiri.Count != jalur.Count || kanan.Count != jalur.Count || sampel.Count < 2)
                    throw JawabanJalan();
            }
            catch (HitungGagal e) { Ui.Error(e); return Result.Cancelled; }
            // The last arc station is the total path length in feet.
            double panjang = arc[arc.Length - 1];
            trans.Add("[INFO] " + Lang.F("Jalur {0} m, beda tinggi {1} mm, kemiringan {2}%.",
                (panjang * 304.8 / 1000.0).ToString("0.00", CultureInfo.InvariantCulture),
                Math.Round(z1 - z0).ToString(CultureInfo.InvariantCulture),
                (panjang < 1e-9 ? 0 : ((a1 - a0) / panjang * 100.0)).ToString("0.00", CultureInfo.InvariantCulture)));
            // Built before the transaction, so every terrain height below is read from the site as
            // it was before any edit.
            Medan medan = new Medan(site);
            Kemajuan.Mulai(JUDUL); Kemajuan.Tahap("Membuat jalan", 0.05, 0.95);

            Element lantai = null;
            int moved = 0, added = 0, nTurun = 0, nNaik = 0, nLuar = 0, nBuat = 0;

            using (Transaction tx = new Transaction(doc, "Rennovel - Road with Gradient Maker"))
            {
                tx.Start();
                try
                {
                    // Left edge forward and right edge backward form one closed outline around the
                    // road.
                    var loop = new List<XYZ>(kiri);
                    for (int i = kanan.Count - 1; i >= 0; i--) loop.Add(kanan[i]);
                    CurveLoop cl = new CurveLoop();
                    for (int i = 0; i < loop.Count; i++)
                    {
                        // All outline points are flattened to the level elevation; segments
                        // shorter than 1e-6 ft are dropped so no degenerate line is appended.
                        XYZ a = new XYZ(loop[i].X, loop[i].Y, zd), b = new XYZ(loop[(i + 1) % loop.Count].X, loop[(i + 1) % loop.Count].Y, zd);
                        if (a.DistanceTo(b) > 1e-6) cl.Append(Line.CreateBound(a, b));
                    }
                    // bentuk sama seperti jalur, datar di level lalu dibentuk ulang
                    lantai = BuatLantai(doc, cl, tipeId, lv, topo);
                    Parameter pOffset = lantai.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                    // Zero offset keeps the slab top at the level, which the shape offsets below
                    // are measured from.
                    if (pOffset != null && !pOffset.IsReadOnly) pOffset.Set(0.0);
                    doc.Regenerate();

                    SlabShapeEditor ed = Editor(lantai);
                    Aktifkan(ed);
                    doc.Regenerate();
                    // baseL is the top elevation a zero shape offset gives; the fallback point is
                    // nudged toward the path so it lands inside the slab.
                    double baseL = Dasar(doc, ed, null, Dalam(loop[0], jalur));
                    List<SlabShapeVertex> vs = SemuaTitik(ed);
                    // Outline corners without an existing shape vertex within 1 mm get one; a
                    // corner that cannot be added is skipped.
                    foreach (XYZ c in loop)
                    {
                        if (Cari(vs, c) == null)
                        {
                            var kecil = TambahAman(ed, c, jalur);
                            if (kecil != null) vs.Add(kecil);
                        }
                    }
                    foreach (SlabShapeVertex v in vs)
                    {
                        double s; int side; double d0 = Jalan.Proyeksi(jalur, arc, v.Position, out s, out side);
                        // Offsets are relative to baseL, so each vertex ends at the absolute road
                        // elevation for its station.
                        ed.ModifySubElement(v, Jalan.Z(s, panjang, a0, a1) - baseL);
                    }
                    Kemajuan.Tahap("Menyesuaikan site", 0.3, 0.95);

                    SlabShapeEditor ds = Editor(site);
                    Aktifkan(ds);
                    doc.Regenerate();
                    // Same base reading for the site; the first sample point is the fallback if
                    // the site has no shape vertex.
                    double baseS = Dasar(doc, ds, null, sampel[0]);
                    // mode per titik tepi jalan - +1 urug, -1 gali, 0 terapkan asli
                    int[,] modes = new int[sampel.Count, 2];
                    // For each sample and side, the terrain height the retaining wall must reach:
                    // the original ground beyond the fill or cut, or the road height when no
                    // ground was found there.
                    double[,] rujukan = new double[sampel.Count, 2];
                    var titikMedan = new List<KeyValuePair<XYZ, double>>();
                    for (int j = 0; j < sampel.Count; j++)
                    {
                        Kemajuan.Langkah(j, sampel.Count);
                        double tZ = Jalan.Z(offs[j], panjang, a0, a1);
                        titikMedan.Add(new KeyValuePair<XYZ, double>(sampel[j], tZ));
                        // Side 0 offsets along the sample normal, side 1 against it.
                        for (int sis = 0; sis < 2; sis++)
                        {
                            double sgn = sis == 0 ? 1 : -1;
                            XYZ ujung = normal[j] * sgn;
                            XYZ tv = sampel[j] + ujung * w2;
                            int mode = Jalan.Mode(tZ, medan.Z(tv));
                            modes[j, sis] = mode;
                            // A road edge with no site surface under it is counted so the log can
                            // report it.
                            if (medan.Z(tv) == null) nLuar++;
                            if (mode > 0)
                            {
                                nTurun++;
                                // Fill case: the road edge and the point at the end of the fill
                                // width are set to road height, and a point a fixed small step
                                // further out keeps the original ground height so the slope starts
                                // there.
                                XYZ dalam = sampel[j] + ujung * (w2 + urugFt);
                                XYZ dalam2 = sampel[j] + ujung * (w2 + urugFt + 0.16404199475065617);
                                double? dalamZ = medan.Z(dalam2);
                                titikMedan.Add(new KeyValuePair<XYZ, double>(tv, tZ));
                                // With zero fill width the road edge already marks the fill end,
                                // so no second point is added.
                                if (urugFt > 1e-6) titikMedan.Add(new KeyValuePair<XYZ, double>(dalam, tZ));
                                if (dalamZ != null) titikMedan.Add(new KeyValuePair<XYZ, double>(dalam2, dalamZ.Value));
                                rujukan[j, sis] = dalamZ != null ? dalamZ.Value : tZ;
                            }
                            else if (mode < 0)
                            {
                                nNaik++;
                                // Cut case: the road edge goes to road height and a point a fixed
                                // small step outside keeps the original ground, giving a steep
                                // step at the edge.
                                XYZ luar = sampel[j] + ujung * (w2 + 0.16404199475065617);
                                double? luarZ = medan.Z(luar);
                                titikMedan.Add(new KeyValuePair<XYZ, double>(tv, tZ));
                                if (luarZ != null) titikMedan.Add(new KeyValuePair<XYZ, double>(luar, luarZ.Value));
                                rujukan[j, sis] = luarZ != null ? luarZ.Value : tZ;
                            }
                            else
                            {
                                double? aslZ = medan.Z(tv);
                                // Neutral case: the edge is pinned to road height only where the
                                // site actually has a surface.
                                if (aslZ != null) titikMedan.Add(new KeyValuePair<XYZ, double>(tv, tZ));
                            }
                        }
                    }
                    var vsS = new List<SlabShapeVertex>();
                    // Copied first so the vertex collection is not read while vertices are being
                    // modified.
                    foreach (SlabShapeVertex v in ds.SlabShapeVertices) vsS.Add(v);
                    foreach (SlabShapeVertex v in vsS)
                    {
                        double s; int side;
                        // d is the plan distance from the path and s the station; the nearest
                        // sample's mode decides whether the fill width widens the corridor on that
                        // side.
                        double d = Jalan.Proyeksi(jalur, arc, v.Position, out s, out side);
                        int k = Terdekat(offs, s);
                        // side > 0 is mapped to column 0, the same column filled for the +normal
                        // offsets above.
                        int b = side > 0 ? 0 : 1;
                        double batas = w2 + (modes[k, b] > 0 ? urugFt : 0);
                        if (d > batas) continue;
                        // Vertices at or beyond either path end are left alone, so the site is
                        // flattened only along the corridor.
                        if (s <= 0 || s >= panjang) continue;
                        ds.ModifySubElement(v, Jalan.Z(s, panjang, a0, a1) - baseS);
                        moved++;
                    }
                    foreach (var kv in titikMedan)
                    {
                        double posZ = kv.Value - baseS;
                        SlabShapeVertex v = null;
                        // Points that cannot be added, for example outside the site, are skipped
                        // silently; only points both added and offset are counted.
                        try { v = TambahTitik(ds, new XYZ(kv.Key.X, kv.Key.Y, kv.Value)); } catch { }
                        if (v != null)
                            try { ds.ModifySubElement(v, posZ); added++; } catch { }
                    }

                    if (turapW != null)
                    {
                        Kemajuan.Tahap("Membuat turap", 0.7, 0.95);
                        double tebal = turapW.Width;
                        for (int sis = 0; sis < 2; sis++)
                        {
                            for (int j = 0; j + 1 < sampel.Count; j++)
                            {
                                int m0 = modes[j, sis], m1 = modes[j + 1, sis];
                                // A wall piece is built only where both samples share the same
                                // nonzero mode; a change between fill, cut and neutral leaves a
                                // gap.
                                if (m0 == 0 || m1 != m0) continue;
                                // The wall centre sits half its thickness beyond the fill end or
                                // the road edge, so its face lines up with that edge.
                                double sgn = sis == 0 ? 1 : -1, offZ = w2 + (m0 > 0 ? urugFt : 0) + tebal / 2;
                                XYZ ka = sampel[j] + normal[j] * (sgn * offZ), kb = sampel[j + 1] + normal[j + 1] * (sgn * offZ);
                                // perkiraan ketinggian tanah beda tipis, di bawah 0.050 m, anggap satu garis rata
                                double za = Jalan.Z(offs[j], panjang, a0, a1), zb = Jalan.Z(offs[j + 1], panjang, a0, a1);
                                double rA = rujukan[j, sis], rB = rujukan[j + 1, sis];
                                // Bottom and top at each end are the lower and higher of road
                                // height and reference ground height.
                                double bawah2 = Math.Min(za, rA), bawah3 = Math.Min(zb, rB);
                                double atas2 = Math.Max(za, rA), atas3 = Math.Max(zb, rB);
                                // Pieces where both ends differ by less than Jalan.RATA_FT are
                                // skipped.
                                if (atas2 - bawah2 < Jalan.RATA_FT && atas3 - bawah3 < Jalan.RATA_FT) continue;
                                // Pieces shorter than 0.1 ft are not built.
                                if (ka.DistanceTo(kb) < 1e-1) continue;
                                try
                                {
                                    // empat titik direntang naik dari dasar sampai
                                    // permukaan tiap ujung
                                    var turapL = new List<Curve>();
                                    // A minimum height of 0.05 ft keeps the profile from
                                    // collapsing when top and bottom coincide.
                                    double atas2k = Math.Max(atas2, bawah2 + 0.05);
                                    double atas3k = Math.Max(atas3, bawah3 + 0.05);
                                    var tl = new XYZ(ka.X, ka.Y, bawah2); var tr = new XYZ(kb.X, kb.Y, bawah3);
                                    var br = new XYZ(kb.X, kb.Y, atas3k); var bl = new XYZ(ka.X, ka.Y, atas2k);
                                    turapL.Add(Line.CreateBound(tl, tr));
                                    turapL.Add(Line.CreateBound(tr, br));
                                    turapL.Add(Line.CreateBound(br, bl));
                                    turapL.Add(Line.CreateBound(bl, tl));
                                    // Profile-based wall on the chosen level, not structural; each
                                    // failed piece is logged and the rest continue.
                                    Wall.Create(doc, turapL, turapW.Id, lv.Id, false);
                                    nBuat++;
                                }
                                catch (Exception ex)
                                {
                                    trans.Add("[PERIKSA] " + Lang.F("Satu potongan turap tidak bisa dibuat ({0}).", SchedIO.OneLine(ex.Message)));
                                }
                            }
                        }
                    }
                }
                catch (Exception exAll)
                {
                    // Reflection calls wrap Revit errors in TargetInvocationException, so the
                    // inner exception is shown when present.
                    Exception rootAll = exAll is TargetInvocationException && exAll.InnerException != null
                        ? exAll.InnerException : exAll;
                    // Rollback discards the slab, every shape edit and every wall together.
                    tx.RollBack();
                    Ui.Error("Jalan tidak bisa dibuat, jadi model tidak berubah. Kirim pesan di bawah ini kalau masih terjadi.", rootAll);
                    return Result.Failed;
                }
                // A commit that does not end Committed is reported as failure even though no
                // exception was thrown.
                if (tx.Commit() != TransactionStatus.Committed)
                {
                    Ui.Error("Revit membatalkan pekerjaan ini, jadi model tidak berubah.");
                    return Result.Failed;
                }
                // Marks a write so Execute reports success even if a later repeated pass is
                // cancelled.
                Ui.Wrote = true;
            }

            trans.Add("[SELESAI] " + Lang.F("Jalan dibuat ({0}, id {1}) mengikuti elevasi {2} mm ke {3} mm dari {4}.",
                ans["tipe"], Util.EidText(lantai.Id),
                Math.Round(z0).ToString(CultureInfo.InvariantCulture), Math.Round(z1).ToString(CultureInfo.InvariantCulture), lv.Name));
            trans.Add("[INFO] " + Lang.F("Site: {0} titik ditambah, {1} titik lama di koridor jalan diratakan. Sampel tepi: {2} diurug, {3} digali.", added, moved, nTurun, nNaik));
            // The 2 m in the message matches the sample spacing sent to Akun.Hitung.
            if (turapW != null) trans.Add("[INFO] " + Lang.F("{0} potongan turap '{1}' dibuat (tiap +-2 m), tingginya mengikuti beda tinggi jalan dan site.", nBuat, turapW.Name));
            if (nLuar > 0) trans.Add("[PERIKSA] " + Lang.F("{0} titik tepi jalan berada di luar site yang dipilih - di situ site tidak diubah dan tidak ada turap.", nLuar));
            trans.Add("[INFO] " + Lang.T("Semua perubahan satu langkah Undo. Tinggi site yang dipakai dibaca dari permukaan atas site sebelum diubah."));
            Ui.ShowLog(JUDUL, Lang.F("Jalan sepanjang {0} m dibuat; site disesuaikan di {1} titik; {2} potongan turap.",
                (panjang * 304.8 / 1000.0).ToString("0.0", CultureInfo.InvariantCulture), added + moved, nBuat), trans, null);
            return Result.Succeeded;
        }

        /// <summary>
        /// Linear scan for the index whose value is closest to v; ties keep the earlier index and
        /// an empty or single array gives 0. For s = {0, 6.56, 13.12} and v = 7 it returns 1.
        /// </summary>
        static int Terdekat(double[] s, double v)
        {
            int best = 0;
            for (int i = 1; i < s.Length; i++)
                if (Math.Abs(s[i] - v) < Math.Abs(s[best] - v)) best = i;
            return best;
        }

        // ----- API waktu jalan: Floor/Toposolid -----

        // Create(Document, IList<CurveLoop>, ElementId, ElementId) dicari lewat
        // reflection. Kalau tidak ada, floor dibuat lewat NewFloor (API lama).
        static Element BuatLantai(Document doc, CurveLoop loop, ElementId tipeId, Level lv, bool topo)
        {
            // A Toposolid choice where the API lacks the class is refused before any element is
            // created.
            Type tipe = topo ? TipeTopo : typeof(Floor);
            if (tipe == null) throw new InvalidOperationException(Lang.T("Toposolid baru ada sejak Revit 2024 - pilih tipe Floor."));
            var step = tipe.GetMethod("Create", new[] { typeof(Document), typeof(IList<CurveLoop>), typeof(ElementId), typeof(ElementId) });
            if (step != null)
                return (Element)step.Invoke(null, new object[] { doc, new List<CurveLoop> { loop }, tipeId, lv.Id });
            // Toposolids have no legacy fallback.
            if (topo) throw new InvalidOperationException("Toposolid.Create");
            CurveArray ca = new CurveArray();
            foreach (Curve c in loop) ca.Append(c);
            // Fallback for APIs without Floor.Create; the last argument makes the floor
            // non-structural.
            MethodInfo nf = doc.Create.GetType().GetMethod("NewFloor", new[] { typeof(CurveArray), typeof(FloorType), typeof(Level), typeof(bool) });
            return (Element)nf.Invoke(doc.Create, new object[] { ca, doc.GetElement(tipeId) as FloorType, lv, false });
        }

        static SlabShapeEditor Editor(Element e)
        {
            // The method form is tried first, then a property of the same name; anything else
            // throws and rolls back the transaction.
            MethodInfo m = e.GetType().GetMethod("GetSlabShapeEditor", Type.EmptyTypes);
            if (m != null) return m.Invoke(e, null) as SlabShapeEditor;
            PropertyInfo p = e.GetType().GetProperty("SlabShapeEditor");
            if (p != null) return p.GetValue(e, null) as SlabShapeEditor;
            throw new InvalidOperationException(Lang.T("elemen ini tidak punya shape editing"));
        }

        static void Aktifkan(SlabShapeEditor ed)
        {
            // Shape editing is switched on only where an Enable method exists; otherwise the call
            // is skipped.
            MethodInfo en = typeof(SlabShapeEditor).GetMethod("Enable", Type.EmptyTypes);
            if (en != null) en.Invoke(ed, null);
        }

        /// <summary>
        /// Snapshot of the vertices so Run can append newly added ones without touching the live
        /// collection.
        /// </summary>
        static List<SlabShapeVertex> SemuaTitik(SlabShapeEditor ed)
        {
            var hasil = new List<SlabShapeVertex>();
            foreach (SlabShapeVertex v in ed.SlabShapeVertices) hasil.Add(v);
            return hasil;
        }

        static SlabShapeVertex Cari(List<SlabShapeVertex> vs, XYZ q)
        {
            // Vertices match in plan within 1 mm; height is ignored.
            const double d = 1.0 / 304.8;
            foreach (SlabShapeVertex v in vs)
                if (Math.Abs(v.Position.X - q.X) < d && Math.Abs(v.Position.Y - q.Y) < d) return v;
            return null;
        }

        // Titik digeser sedikit ke arah titik jalur terdekat.
        static XYZ Dalam(XYZ q, List<XYZ> jalur)
        {
            // Nearest path vertex in plan; the point is then moved 5 mm toward it, or returned
            // unchanged when it already sits on that vertex.
            XYZ titik = jalur[0];
            foreach (XYZ t in jalur)
                if (t.DistanceTo(new XYZ(q.X, q.Y, 0)) < titik.DistanceTo(new XYZ(q.X, q.Y, 0))) titik = t;
            XYZ d = new XYZ(titik.X - q.X, titik.Y - q.Y, 0);
            if (d.GetLength() < 1e-9) return q;
            return q + d.Normalize() * (5.0 / 304.8);
        }

        // Titik tepi di luar site tidak boleh menggagalkan seluruh jalan.
        static SlabShapeVertex TambahAman(SlabShapeEditor ed, XYZ q, List<XYZ> jalur)
        {
            // First try the exact point, then a point nudged toward the path; null means both
            // failed.
            try
            {
                SlabShapeVertex v = TambahTitik(ed, q);
                if (v != null) return v;
            }
            catch { }
            try { return TambahTitik(ed, Dalam(q, jalur)); }
            catch { return null; }
        }

        static SlabShapeVertex TambahTitik(SlabShapeEditor ed, XYZ q)
        {
            // AddPoint is preferred and DrawPoint used where AddPoint is missing.
            MethodInfo m = typeof(SlabShapeEditor).GetMethod("AddPoint", new[] { typeof(XYZ) });
            if (m == null) m = typeof(SlabShapeEditor).GetMethod("DrawPoint", new[] { typeof(XYZ) });
            if (m == null) throw new InvalidOperationException("SlabShapeEditor.AddPoint");
            try { return m.Invoke(ed, new object[] { q }) as SlabShapeVertex; }
            catch (TargetInvocationException tie) { throw tie.InnerException ?? tie; }
        }

        // Tinggi acuan shape editing: satu titik diset ke 0, tingginya dibaca,
        // lalu titik itu dikembalikan ke posisi semula.
        static double Dasar(Document doc, SlabShapeEditor ed, SlabShapeVertex v, XYZ cadangan)
        {
            // With no vertex given, the first existing one is used, else one is added at the
            // fallback point.
            if (v == null) foreach (SlabShapeVertex x in ed.SlabShapeVertices) { v = x; break; }
            if (v == null && cadangan != null) { v = TambahTitik(ed, cadangan); doc.Regenerate(); }
            if (v == null) throw new InvalidOperationException(Lang.T("shape editing tidak punya titik"));
            XYZ p0 = v.Position;
            // Setting the offset to 0 and regenerating exposes the base height at that point.
            ed.ModifySubElement(v, 0.0);
            doc.Regenerate();
            double baseZ = v.Position.Z;
            // The vertex is looked up again by plan position after regeneration, and that one is
            // restored.
            foreach (SlabShapeVertex x in ed.SlabShapeVertices)
                if (Math.Abs(x.Position.X - p0.X) < 1e-6 && Math.Abs(x.Position.Y - p0.Y) < 1e-6)
                { baseZ = x.Position.Z; v = x; break; }
            // Restores the original height: a vertex at 12.0 that reads 10.0 at zero offset is set
            // back to 2.0, and 10.0 is returned.
            ed.ModifySubElement(v, p0.Z - baseZ);
            return baseZ;
        }

        static HitungGagal JawabanJalan() { return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi.")); }
        static double[] AngkaJalur(object hasil, string nama)
        {
            List<object> isi = Konektor.Json.Get(hasil, nama) as List<object>;
            // Every entry must be a double; one other value rejects the whole reply.
            if (isi == null || isi.Any(delegate (object v) { return !(v is double); })) throw JawabanJalan();
            return isi.Cast<double>().ToArray();
        }
        static List<XYZ> TitikJalur(object hasil, string nama)
        {
            List<object> isi = Konektor.Json.Get(hasil, nama) as List<object>;
            if (isi == null) throw JawabanJalan();
            var titik = new List<XYZ>(isi.Count);
            foreach (object baris in isi)
            {
                List<object> t = baris as List<object>;
                // Each row must be an [x, y] pair of doubles; points get Z = 0 and lie in plan.
                if (t == null || t.Count != 2 || !(t[0] is double) || !(t[1] is double)) throw JawabanJalan();
                titik.Add(new XYZ((double)t[0], (double)t[1], 0));
            }
            return titik;
        }

        class SaringGaris : ISelectionFilter
        {
            /// <summary>
            /// Only curve elements with geometry can be picked; picking by reference is refused.
            /// </summary>
            public bool AllowElement(Element e) { return e is CurveElement && ((CurveElement)e).GeometryCurve != null; }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }

        class SaringSite : ISelectionFilter
        {
            /// <summary>
            /// Same test as Site, so only floors and toposolids can be chosen as the site.
            /// </summary>
            public bool AllowElement(Element e) { return CmdJalan.Site(e); }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }

        // Permukaan atas site dicari dengan menembus body solid-nya -
        // untuk toposolid maupun floor.
        class Medan
        {
            readonly List<Face> _muka;
            /// <summary>
            /// Vertical range of the probe line, replaced by the site's bounding box plus 10 ft
            /// each way when one exists.
            /// </summary>
            readonly double _bawah;
            readonly double _atas;

            public Medan(Element site)
            {
                _muka = new List<Face>();
                _bawah = -10000.0;
                _atas = 10000.0;
                Options o = new Options();
                o.DetailLevel = ViewDetailLevel.Fine;
                // Solids are taken directly or from geometry instances; other geometry objects are
                // ignored.
                foreach (GeometryObject geo in site.get_Geometry(o))
                {
                    Solid so = geo as Solid;
                    if (so == null)
                    {
                        GeometryInstance gi = geo as GeometryInstance;
                        if (gi != null)
                            foreach (GeometryObject gg in gi.GetInstanceGeometry())
                            {
                                Solid x = gg as Solid;
                                if (x != null) Ambil(x);
                            }
                        continue;
                    }
                    Ambil(so);
                }
                BoundingBoxXYZ bb = site.get_BoundingBox(null);
                if (bb != null) { _bawah = bb.Min.Z - 10; _atas = bb.Max.Z + 10; }
            }

            void Ambil(Solid so)
            {
                if (so.Faces.Size == 0) return;
                foreach (Face f in so.Faces)
                {
                    try
                    {
                        BoundingBoxUV uv = f.GetBoundingBox();
                        // The normal at the centre of each face's UV box decides: faces with Z
                        // above 0.05 count as top faces; faces that fail to evaluate are skipped.
                        XYZ n = f.ComputeNormal((uv.Min + uv.Max) / 2.0);
                        if (n.Z > 0.05) _muka.Add(f);
                    }
                    catch { }
                }
            }

            public double? Z(XYZ q)
            {
                // A vertical line through the plan point crosses every kept top face.
                Line garis = Line.CreateBound(new XYZ(q.X, q.Y, _bawah), new XYZ(q.X, q.Y, _atas));
                double? terbawah = null;
                foreach (Face f in _muka)
                {
                    IntersectionResultArray hasil;
                    if (f.Intersect(garis, out hasil) == SetComparisonResult.Overlap && hasil != null)
                        foreach (IntersectionResult hp in hasil)
                            if (terbawah == null || hp.XYZPoint.Z > terbawah.Value) terbawah = hp.XYZPoint.Z;
                }
                return terbawah;
            }
        }
    }
}
