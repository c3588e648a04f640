/*
 * Builds reference lines inside a family document from triangle geometry, and counts how many
 * placed instances in the project expose the references expected of them. GarisLuar draws a plan
 * silhouette and the plan edges of the other objects, taken from Lekuk, on a horizontal plane.
 * GarisTampak draws front and side edges on the two vertical planes. Both shift points by the task
 * offset and give each line the weak reference value that TeraLemah finds once. UtuhDiDenah and
 * TanpaPotong try to stop the family being cut in plan. Pecah splits the input into solid volumes
 * and mesh islands, and Lengkapi, PulauServer, KirimJala and BacaPulau send base64 meshes to the
 * Rennovel server and check its group indices.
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
        /// Counts instances in _tepiInst that return at least one reference for each of Left,
        /// Right, Front, Back, Bottom and Top; an instance is not counted if it lacks any one of
        /// these, is not a FamilyInstance, or throws.
        /// </summary>
        static int TepiTerbaca(Document doc)
        {
            int hasil = 0;
            foreach (var id in _tepiInst)
                try
                {
                    var fi = doc.GetElement(id) as FamilyInstance;
                    if (fi == null) continue;
                    bool cukup = true;
                    foreach (FamilyInstanceReferenceType jenis in new[] {
                        FamilyInstanceReferenceType.Left, FamilyInstanceReferenceType.Right,
                        FamilyInstanceReferenceType.Front, FamilyInstanceReferenceType.Back,
                        FamilyInstanceReferenceType.Bottom, FamilyInstanceReferenceType.Top })
                        if (fi.GetReferences(jenis).Count == 0) { cukup = false; break; }
                    if (cukup) hasil++;
                }
                catch { }
            return hasil;
        }

        /// <summary>Garis acuan dari siluet atas benda dan dari lekuk benda lain, digambar di bidang datar keluarga.</summary>
        static int GarisLuar(Document fd, Tugas t)
        {
            // Each entry is a flat triangle array of nine doubles per triangle; Mentah's raw data
            // is preferred, Segitiga is the fallback for solids only, and arrays shorter than nine
            // values are dropped.
            var tri = new List<double[]>();
            foreach (GeometryObject g in t.Bentuk)
            {
                var tr = Mentah(g);
                var s2 = g as Solid;
                if (tr == null && s2 != null) tr = Segitiga(s2);
                if (tr != null && tr.Length >= 9) tri.Add(tr);
            }
            double gisFt, tolFt;
            int titik;
            // Sizes are given in millimetres and divided by KAKI_KE_MM to get feet; Siluet returns
            // chains of x,y pairs and reports the cell, the tolerance and a point count through
            // the out parameters.
            var cin = Conv3D.Siluet(tri, Conv3D.SILUET_SEL_MM / Conv3D.KAKI_KE_MM, Conv3D.SILUET_TOL_MM / Conv3D.KAKI_KE_MM, Conv3D.SILUET_MAKS, out gisFt, out tolFt, out titik);
            // In entourage mode the plan edges of the other objects are not collected.
            var lekuk = _entourage ? new List<double[]>() : Lekuk(t);
            if (cin.Count == 0 && lekuk.Count == 0) return 0;
            _garisTempel += titik;
            _garisTitik += cin.Sum(c => c.Length / 2);
            // int.MinValue marks that the weak value has not been looked up yet, so TeraLemah runs
            // only while it is still unset.
            if (_nilaiLemah == int.MinValue) TeraLemah(fd);

            int hasil = 0;
            using (Transaction tr = new Transaction(fd, "Garis luar dari atas"))
            {
                tr.Start(); CmdDoorLegend.Hush(tr, _bungkam, true);
                // Both line sets go on one horizontal sketch plane through the origin, so every
                // point has Z = 0.
                var bd = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                foreach (double[] c in cin)
                    for (int i = 0; i + 1 < c.Length; i += 2)
                    {
                        // Chains are treated as closed: the index wraps, so with 8 values (4
                        // points) the last segment runs from the pair at index 6 back to index 0.
                        int j = (i + 2) % c.Length;
                        // Points are moved by t.Geser so the lines sit relative to the family
                        // origin.
                        var o1 = new XYZ(c[i] - t.Geser.X, c[i + 1] - t.Geser.Y, 0);
                        var o2 = new XYZ(c[j] - t.Geser.X, c[j + 1] - t.Geser.Y, 0);
                        // 1/304.8 ft is 1 mm; shorter segments are skipped.
                        if (o1.DistanceTo(o2) < 1.0 / 304.8) continue;
                        try
                        {
                            var mc = fd.FamilyCreate.NewModelCurve(Line.CreateBound(o1, o2), bd);
                            if (mc == null) continue;
                            mc.ChangeToReferenceLine();
                            // Before/after text is requested only while _garisDiag is empty, and
                            // because _garisDiag is static it is filled once, by the first line
                            // drawn over all tasks.
                            var d = AcuanLemah(mc, _garisDiag.Length == 0);
                            if (d != null) _garisDiag = d;
                            hasil++;
                        }
                        catch { }
                    }

                int lekuk0 = 0;
                var ida = new List<ElementId>();
                // Each lekuk entry is a single segment x1,y1,x2,y2, not a chain, so there is no
                // wrap-around here.
                foreach (var g in lekuk)
                {
                    var p1 = new XYZ(g[0] - t.Geser.X, g[1] - t.Geser.Y, 0);
                    var p2 = new XYZ(g[2] - t.Geser.X, g[3] - t.Geser.Y, 0);
                    if (p1.DistanceTo(p2) < 1.0 / 304.8) continue;
                    try
                    {
                        var mc = fd.FamilyCreate.NewModelCurve(Line.CreateBound(p1, p2), bd);
                        if (mc == null) continue;
                        mc.ChangeToReferenceLine();
                        AcuanLemah(mc);
                        hasil++; lekuk0++;
                        // The ids are added to t.AcuanLekuk only after a successful commit, so a
                        // rolled-back transaction leaves no ids for deleted lines on the task.
                        ida.Add(mc.Id);
                    }
                    catch { }
                }
                // If the commit fails, every line made here is discarded and 0 is returned.
                if (tr.Commit() != TransactionStatus.Committed) return 0;
                // _lekukGaris counts plan-edge lines, and _lekukItem counts the tasks that got at
                // least one of them.
                if (lekuk0 > 0) { _lekukGaris += lekuk0; _lekukItem++; }
                t.AcuanLekuk.AddRange(ida);
            }
            // Feet are converted back to millimetres at 304.8 mm per foot, and only the largest
            // cell and tolerance seen over all tasks are kept.
            _garisSel = Math.Max(_garisSel, gisFt * 304.8);
            _garisTol = Math.Max(_garisTol, tolFt * 304.8);
            return hasil;
        }

        /// <summary>Menyetel parameter Is Reference garis acuan ke nilai lemah hasil tera;
        /// kalau rinci, nilai sebelum dan sesudahnya dikembalikan sebagai teks.</summary>
        static string AcuanLemah(ModelCurve mc, bool rinci = false)
        {
            // The diagnostic text names this parameter ELEM_IS_REFERENCE; a failed lookup is
            // treated like a missing parameter.
            Parameter p = null;
            try { p = mc.get_Parameter((BuiltInParameter)(-1004001)); }
            catch { }
            // If the parameter is absent, read-only or not an integer, nothing is set; with rinci,
            // "-" stands in for the values and the calibration text is appended.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Integer)
                return rinci ? "ELEM_IS_REFERENCE -; tera " + _teraLemah : null;
            string asal = rinci ? NilaiAcuan(p) : null;
            bool disetel = false;
            // If Set returns false or throws, disetel stays false and the " set" marker is left
            // out of the text.
            try { disetel = p.Set(_nilaiLemah); } catch { }
            return rinci ? "ELEM_IS_REFERENCE " + asal + " -> " + NilaiAcuan(p)
                + (disetel ? " set" : "") + "; tera " + _teraLemah : null;
        }

        /// <summary>
        /// Writes the integer in invariant culture and adds the display text in brackets when there
        /// is one; an integer 2 with display text X becomes "2 (X)".
        /// </summary>
        static string NilaiAcuan(Parameter p)
        {
            string tampil = null;
            try { tampil = p.AsValueString(); }
            catch { }
            return p.AsInteger().ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(tampil) ? "" : " (" + tampil + ")");
        }

        /// <summary>Mencari nilai Is Reference yang bertuliskan "Weak" pada garis acuan contoh
        /// di transaksi yang dibatalkan; parameter berangka garis itu ikut dicatat.</summary>
        static void TeraLemah(Document fd)
        {
            // nilai starts at NASIB_SIMPAN and stays there when no trial value shows "Weak".
            int nilai = NASIB_SIMPAN;
            bool kena = false;
            var enum0 = new List<string>();
            var pnb = new List<string>();
            try
            {
                // The finally block always rolls the transaction back, so the sample line and all
                // trial values leave the family unchanged.
                using (Transaction tr = new Transaction(fd, "Tera Is Reference"))
                {
                    tr.Start(); CmdDoorLegend.Hush(tr, _bungkam);
                    try
                    {
                        var bd = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
                        var mc = fd.FamilyCreate.NewModelCurve(
                            Line.CreateBound(XYZ.Zero, XYZ.BasisX), bd);
                        mc.ChangeToReferenceLine();
                        // Every integer parameter of the sample line is logged as name, built-in
                        // id for internal ones, and value, for the summary text.
                        foreach (Parameter p in mc.Parameters)
                            try
                            {
                                if (p.StorageType != StorageType.Integer) continue;
                                var def1 = p.Definition as InternalDefinition;
                                pnb.Add(p.Definition.Name
                                    + (def1 != null ? "[" + def1.BuiltInParameter + "]" : "")
                                    + "=" + NilaiAcuan(p));
                            }
                            catch { }
                        var par = mc.get_Parameter((BuiltInParameter)(-1004001));
                        // Values 0 to 15 are tried in order; each value Set accepts is logged with
                        // its display text, and the first whose text contains "Weak" in any letter
                        // case is chosen, while later matches are only logged.
                        if (par != null && !par.IsReadOnly && par.StorageType == StorageType.Integer)
                            for (int n = 0; n <= 15; n++)
                            {
                                try
                                {
                                    if (!par.Set(n)) continue;
                                    var teks = par.AsValueString() ?? "";
                                    enum0.Add(n + "=" + teks);
                                    if (!kena && teks.IndexOf("Weak", StringComparison.OrdinalIgnoreCase) >= 0)
                                    { nilai = n; kena = true; }
                                }
                                catch { }
                            }
                    }
                    finally { tr.RollBack(); }
                }
            }
            catch { }
            // This is stored even when something above threw, and the default is kept in that
            // case; _teraLemah shows "?" when no Weak value was found.
            _nilaiLemah = nilai;
            _teraLemah = "Weak=" + (kena ? nilai.ToString(CultureInfo.InvariantCulture) : "?")
                + " {" + string.Join(", ", enum0.ToArray()) + "}"
                + "; parameter angka {" + string.Join(", ", pnb.ToArray()) + "}";
        }

        /// <summary>Jumlah instance yang acuan lemahnya paling sedikit sebanyak garis yang dibuat.</summary>
        static int GarisTerbaca(Document doc)
        {
            // _garisInst maps an instance id to the number of lines drawn for it; the instance
            // counts when its weak references reach that number, so 12 weak references for 10
            // lines counts and 9 does not.
            int hasil = 0;
            foreach (var it in _garisInst)
                try
                {
                    var fi = doc.GetElement(it.Key) as FamilyInstance;
                    if (fi == null) continue;
                    int weak = fi.GetReferences(FamilyInstanceReferenceType.WeakReference).Count;
                    // Only the first instance read fills _garisBaca, which gives one sample of the
                    // weak, strong and expected counts.
                    if (_garisBaca.Length == 0)
                        _garisBaca = "instance weak=" + weak + " strong="
                            + fi.GetReferences(FamilyInstanceReferenceType.StrongReference).Count
                            + " lines=" + it.Value;
                    if (weak >= it.Value) hasil++;
                }
                catch { }
            return hasil;
        }

        /// <summary>Tepi denah benda lain di keluarga, yang paling luas lebih dulu, sampai 1500 garis.</summary>
        static List<double[]> Lekuk(Tugas t)
        {
            // Each entry pairs an object's mesh area with its plan edges, so larger objects can be
            // taken first.
            var daftar = new List<KeyValuePair<double, List<double[]>>>();
            foreach (GeometryObject g in t.SisaFam)
            {
                var tri = Mentah(g);
                var s2 = g as Solid;
                if (tri == null && s2 != null) tri = Segitiga(s2);
                if (tri == null || tri.Length < 9) continue;
                // Objects with more triangles than LEKUK_SEGITIGA are skipped whole.
                if (tri.Length / 9 > Conv3D.LEKUK_SEGITIGA) continue;
                var cin = Conv3D.TepiDenah(tri, Conv3D.LEKUK_MIN_MM / Conv3D.KAKI_KE_MM, Conv3D.LEKUK_MUKA);
                if (cin.Count > 0) daftar.Add(new KeyValuePair<double, List<double[]>>(
                    Conv3D.LuasJala(tri), cin));
            }
            var hasil = new List<double[]>();
            // Larger areas come first, and an object whose edges would push the total past
            // LEKUK_MAKS is skipped whole while smaller ones after it may still fit: with a cap of
            // 1500 and objects of 1200, 400 and 200 edges, 1200 and 200 are taken, 1400 in all.
            foreach (var it in daftar.OrderByDescending(x => x.Key))
            {
                if (hasil.Count + it.Value.Count > Conv3D.LEKUK_MAKS) continue;
                hasil.AddRange(it.Value);
            }
            return hasil;
        }

        /// <summary>Garis acuan dari tepi tampak depan dan samping benda lain di keluarga.</summary>
        static int GarisTampak(Document fd, Tugas t)
        {
            // Nothing is drawn in entourage mode or when the task has no other objects.
            if (_entourage || t.SisaFam.Count == 0) return 0;
            if (_nilaiLemah == int.MinValue) TeraLemah(fd);
            // FIT, WEAK and SAMPING_MIN are millimetre values in feet, passed unchanged to
            // Conv3D.TepiTampak.
            const double FIT = 2.0 / 304.8;       // 2 mm
            const double WEAK = 3.280839895013123e-05; // 0,01 mm
            const double SAMPING_MIN = 5.0 / 304.8;
            int hasil = 0;
            // Per-axis line counts: index 0 is the plane with normal X, index 1 the plane with
            // normal Y.
            var garis = new int[2];
            var ida = new List<KeyValuePair<long, ElementId>>();
            using (Transaction tr = new Transaction(fd, "Garis acuan tampak"))
            {
                tr.Start(); CmdDoorLegend.Hush(tr, _bungkam, true);
                // Both axes share one transaction, so a single failed commit drops the lines of
                // both.
                for (int sumbu = 0; sumbu < 2; sumbu++)
                {
                    var bulatan = new List<KeyValuePair<double, List<double[]>>>();
                    foreach (GeometryObject g in t.SisaFam)
                    {
                        var tri = Mentah(g);
                        var s2 = g as Solid;
                        if (tri == null && s2 != null) tri = Segitiga(s2);
                        if (tri == null || tri.Length < 9) continue;
                        var cin = Conv3D.TepiTampak(tri, sumbu, WEAK, FIT, SAMPING_MIN);
                        if (cin.Count > 0) bulatan.Add(new KeyValuePair<double,
                            List<double[]>>(Conv3D.LuasJala(tri), cin));
                    }
                    var siluet = new List<double[]>();
                    foreach (var b in bulatan.OrderByDescending(x => x.Key))
                    {
                        // This is the same largest-first selection as Lekuk, with a cap of 1000
                        // segments per axis; each object skipped adds one to _tampakLewat for that
                        // axis.
                        if (siluet.Count + b.Value.Count > 1000) { _tampakLewat[sumbu]++; continue; }
                        siluet.AddRange(b.Value);
                    }
                    if (siluet.Count == 0) continue;
                    // Axis 1 draws on the XZ plane (normal Y) and axis 0 on the YZ plane (normal
                    // X); the second coordinate of each point becomes Z.
                    var bd = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(
                        sumbu == 1 ? XYZ.BasisY : XYZ.BasisX, XYZ.Zero));
                    int dibuat = 0;
                    foreach (double[] c in siluet)
                    {
                        // lacak packs position and axis as index*2+axis, so even keys belong to
                        // axis 0 and odd keys to axis 1: index 3 on axis 1 gives 7. dibuat
                        // advances before the length check, so a skipped segment still uses up its
                        // index.
                        long lacak = dibuat++ * 2L + sumbu;
                        // Axis 1 puts the first coordinate on X with Y = 0, and axis 0 puts it on
                        // Y with X = 0; each is shifted by Geser.
                        var o1 = sumbu == 1 ? new XYZ(c[0] - t.Geser.X, 0, c[1] - t.Geser.Z)
                            : new XYZ(0, c[0] - t.Geser.Y, c[1] - t.Geser.Z);
                        var o2 = sumbu == 1 ? new XYZ(c[2] - t.Geser.X, 0, c[3] - t.Geser.Z)
                            : new XYZ(0, c[2] - t.Geser.Y, c[3] - t.Geser.Z);
                        if (o1.DistanceTo(o2) < 1.0 / 304.8) continue;
                        try
                        {
                            var mc = fd.FamilyCreate.NewModelCurve(Line.CreateBound(o1, o2), bd);
                            if (mc == null) continue;
                            mc.ChangeToReferenceLine();
                            AcuanLemah(mc);
                            garis[sumbu]++; hasil++;
                            ida.Add(new KeyValuePair<long, ElementId>(lacak, mc.Id));
                        }
                        catch { }
                    }
                }
                // If the commit fails, nothing is added to t.AcuanTampak or to the counters.
                if (tr.Commit() != TransactionStatus.Committed) return 0;
            }
            t.AcuanTampak.AddRange(ida);
            // The shared totals change only when at least one line was made; _tampakItem counts
            // tasks.
            if (hasil > 0)
            {
                _tampakGaris[0] += garis[0]; _tampakGaris[1] += garis[1]; _tampakItem++;
            }
            return hasil;
        }

        /// <summary>Kalau kategori keluarga memotong denah, dicoba kategori sumber, Generic Models,
        /// lalu Furniture sampai ada yang tidak memotong.</summary>
        static void UtuhDiDenah(Document fd)
        {
            // Nothing changes when there is no owner family or when its category already leaves
            // plan uncut.
            Family of = null;
            try { of = fd.OwnerFamily; } catch { }
            if (of == null || TanpaPotong(of)) return;
            var katAsal = of.FamilyCategoryId;
            string katNama = "";
            try { katNama = Nama(of.FamilyCategory); } catch { }
            var coba = new List<ElementId>();
            // The source category is tried first, but only when its id is negative (a built-in
            // category); Generic Models and then Furniture follow.
            if (_katAsal != null && Util.Eid(_katAsal.Id) < 0) coba.Add(_katAsal.Id);
            coba.Add(new ElementId(BuiltInCategory.OST_GenericModel));
            coba.Add(new ElementId(BuiltInCategory.OST_Furniture));
            foreach (var id in coba)
            {
                // The family's current category is skipped, since it is the one that cuts.
                if (Util.Eid(id) == Util.Eid(katAsal)) continue;
                // Assigning a category can throw; only the first message is kept in _katTolak, and
                // the next candidate is tried.
                try { of.FamilyCategoryId = id; }
                catch (Exception ex) { if (_katTolak.Length == 0) _katTolak = SchedIO.OneLine(ex.Message); continue; }
                // TanpaPotong may itself set the category parameter to 0, so success can come from
                // that parameter and not from the category change alone.
                if (TanpaPotong(of))
                {
                    // On success the old and new category names are recorded and the family keeps
                    // the new category.
                    _katPindah = katNama;
                    try { _katJadi = Nama(of.FamilyCategory); } catch { }
                    return;
                }
            }
            // kategori tak bisa diganti: kembalikan, catat untuk ringkasan
            try { of.FamilyCategoryId = katAsal; } catch { }
            // Each category name is added only once, and an empty name is not added.
            if (katNama.Length > 0 && !_denahPotong.Contains(katNama)) _denahPotong.Add(katNama);
        }

        /// <summary>True kalau kategori keluarga tak memotong denah atau parameternya bisa dinolkan.</summary>
        static bool TanpaPotong(Family of)
        {
            // Any exception makes the result false, so the caller goes on to the next candidate.
            try
            {
                if (!KatPotong(of.FamilyCategory)) return true;
                // One category id is reported as cutting without the parameter being tried.
                if (Util.Eid(of.FamilyCategory.Id) == -2003400L)
                    return false;
                // The integer parameter counts as fine if it is already 0 or can be set to 0; only
                // a successful set adds to _denahUtuh, so this check changes the family as a side
                // effect.
                var p = of.get_Parameter((BuiltInParameter)(-1013442));
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Integer) return false;
                if (p.AsInteger() == 0) return true;
                if (!p.Set(0)) return false;
                _denahUtuh++;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Padat dipisah per volume; mesh dikumpulkan per pulau, digabung lewat server
        /// bila bersinggungan, lalu diproses.</summary>
        static List<GeometryObject> Pecah(List<GeometryObject> bentuk, double tebal, double pendek,
            List<string> log)
        {
            // Solid pieces go straight into hasil, while mesh islands collect in per with their
            // appearances at the same index in perRona and are processed after merging, so solids
            // come before islands in the result.
            var hasil = new List<GeometryObject>();
            var per = new List<List<XYZ[]>>();
            var perRona = new List<Rona>();
            foreach (GeometryObject g in bentuk)
            {
                // The source appearance is read before splitting so that pieces and islands can
                // inherit it.
                var rupa = RupaDari(g);
                int awalSolid = hasil.Count;
                try
                {
                    var mesh = g as Mesh;
                    if (mesh != null)
                    {
                        int awal = per.Count;
                        PulauJala(mesh, per, perRona);
                        // Only the islands added for this mesh are checked, and those PulauJala
                        // left without an appearance get the source one.
                        for (int i = awal; i < perRona.Count; i++)
                            if (perRona[i] == null) perRona[i] = rupa;   // sisi mesh asal apa adanya
                        // continue still runs the finally block, but no solid was added, so its
                        // loop does nothing.
                        continue;
                    }
                    var solid = g as Solid;
                    if (solid == null) continue;
                    IList<Solid> bagian = null;
                    // If SplitVolumes throws or returns nothing, the whole solid is kept as one
                    // piece.
                    try { bagian = SolidUtils.SplitVolumes(solid); }
                    catch { }
                    if (bagian == null || bagian.Count == 0)
                        bagian = new List<Solid> { solid };
                    foreach (Solid b in bagian)
                    {
                        // Small pieces are counted in _kecilN and logged under JALUR_KECIL, and
                        // every piece is kept either way.
                        bool besar = CukupBesar(b);
                        if (!besar) _kecilN++;
                        hasil.Add(b);
                        Catat(b, null, besar ? "padat-asli" : JALUR_KECIL);
                    }
                }
                finally
                {
                    // This runs even when the body threw, so each piece added for this object that
                    // has no appearance of its own gets the source one.
                    for (int k = awalSolid; k < hasil.Count; k++)
                        if (RupaDari(hasil[k]) == null) Tandai(hasil[k], rupa);
                }
            }
            // If merging throws, the islands stay as they were and are processed one by one; the
            // failure is only logged.
            try { Lengkapi(per, perRona, log); }
            catch (Exception ex) { log.Add("[INFO] " + Lang.F("Cangkang terbuka tidak bisa digabung ({0}); tiap bagian diproses sendiri.", ex.Message)); }
            hasil.AddRange(ProsesPulau(per, perRona, tebal, pendek, log));
            return hasil;
        }

        /// <summary>Pulau jala yang oleh server dinyatakan satu benda digabung; sisinya diambil
        /// dari bagian yang paling luas.</summary>
        static void Lengkapi(List<List<XYZ[]>> per, List<Rona> perRona, List<string> log)
        {
            // Merging needs at least two islands and is skipped in entourage mode.
            if (_entourage || per.Count < 2) return;
            var tri = new List<double[]>(per.Count);
            foreach (var b in per) tri.Add(TriDari(b));
            // Each island is sent as a base64 mesh together with the weld distance in feet;
            // BacaPulau checks that the reply holds one group index per island.
            var jawab = Akun.Hitung("converter-lengkap",
                new Dictionary<string, object> {
                    { "jala", tri.Select(KirimJala).ToArray() },
                    { "las", LENGKAP_LAS_MM / Conv3D.KAKI_KE_MM } },   // 0,01 mm
                120000) as List<object>;
            var ind = BacaPulau(jawab, per.Count);
            var gabung = new List<List<XYZ[]>>();
            var gabungRona = new List<Rona>();
            var posisi = new Dictionary<int, int>();
            var luasMaks = new Dictionary<int, double>();
            int digabung = 0;
            // Groups are laid out in order of first appearance, later members add their triangles,
            // and each group takes the appearance of its largest-area island: ind [0,1,0,0] with
            // areas 2, 5, 9, 4 gives group 0 made of islands 0, 2 and 3 with island 2's
            // appearance, and digabung = 2.
            for (int i = 0; i < per.Count; i++)
            {
                int k = ind[i];
                double luas = Conv3D.LuasJala(tri[i]);
                int pos;
                if (!posisi.TryGetValue(k, out pos))
                {
                    posisi[k] = gabung.Count;
                    luasMaks[k] = luas;
                    gabung.Add(new List<XYZ[]>(per[i]));
                    gabungRona.Add(perRona[i]);
                }
                else
                {
                    gabung[pos].AddRange(per[i]);
                    if (luas > luasMaks[k]) { luasMaks[k] = luas; gabungRona[pos] = perRona[i]; }
                    digabung++;
                }
            }
            // When no island joined another, per and perRona are left unchanged.
            if (digabung == 0) return;
            int grup = CountGroups(ind);
            _lengkapBenda += grup;
            // digabung + grup is the number of islands in merged groups: for ind [0,1,0,0] it is 2
            // + 1 = 3.
            _lengkapPulau += digabung + grup;
            // The lists are replaced in place, so the caller's per and perRona now hold the merged
            // groups, still aligned by index.
            per.Clear();
            per.AddRange(gabung);
            perRona.Clear();
            perRona.AddRange(gabungRona);
        }

        /// <summary>
        /// Counts the distinct indices that occur more than once; [0,1,0,2,2] gives 2.
        /// </summary>
        static int CountGroups(int[] ind)
        {
            var jumlah = new Dictionary<int, int>();
            foreach (int k in ind)
            {
                int c;
                jumlah[k] = jumlah.TryGetValue(k, out c) ? c + 1 : 1;
            }
            int hasil = 0;
            foreach (int v in jumlah.Values)
                if (v > 1) hasil++;
            return hasil;
        }

        /// <summary>
        /// Asks the server for one island index per triangle; an empty mesh gets an empty array
        /// with no request, and the reply must have tri.Length / 9 entries.
        /// </summary>
        static int[] PulauServer(double[] tri, int[] material)
        {
            if (tri.Length == 0) return new int[0];
            var par = new Dictionary<string, object> { { "jala", KirimJala(tri) }, { "mat", material } };
            var hasil = Akun.Hitung("converter-pulau", par, 120000) as List<object>;
            return BacaPulau(hasil, tri.Length / 9);
        }

        static string KirimJala(double[] tri)
        {
            // Eight bytes per double; checked turns an overflowing length into an
            // OverflowException, and the block copy keeps the machine byte order, so one triangle
            // gives 72 bytes and 96 base64 characters.
            var isi = new byte[checked(tri.Length * 8)];
            Buffer.BlockCopy(tri, 0, isi, 0, isi.Length);
            return Convert.ToBase64String(isi);
        }

        static int[] BacaPulau(List<object> hasil, int n)
        {
            // A null reply, or one whose count is not n, fails the whole call with HitungGagal.
            if (hasil == null || hasil.Count != n) throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            var a = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Each entry must be a double in [0, n) and is truncated to int; for n = 3, 2.0
                // becomes 2, while 3.0 or -1 throws.
                if (!(hasil[i] is double) || (double)hasil[i] < 0 || (double)hasil[i] >= n)
                    throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
                a[i] = (int)(double)hasil[i];
            }
            return a;
        }
    }
}
