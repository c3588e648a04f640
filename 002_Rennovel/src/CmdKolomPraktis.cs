/*
 * Places non-structural column instances along the walls of the open Revit model, at wall ends and
 * junctions and at evenly spaced points between them. Execute runs Run once, then again for as
 * long as Ui.Repeat is true after a pass. Run asks for the options, then filters the walls. Inside
 * one transaction it can delete the marked columns from an earlier run, and it measures where
 * other walls meet each wall. It sends the wall lengths and meeting points to Akun.Hitung to get
 * distances along each wall, and sends the resulting points back to pick one per coincident group.
 * Each column it places gets TANDA written into Comments, so a later run can find it again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Rennovel
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so Run has to open, commit
    /// and roll back its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdKolomPraktis : IExternalCommand
    {
        /// <summary>
        /// The title is used in several places: the dialogs, the Gerbang check, the progress bar,
        /// the error reports and Bug.Fitur.
        /// </summary>
        private const string JUDUL = "Pembuat Kolom Praktis Otomatis";
        /// <summary>
        /// This is the first entry of the level combo. Picking it makes pilihLevel null, which
        /// applies no level filter and widens the old-column sweep to the whole model.
        /// </summary>
        private const string SEMUA_LEVEL = "(semua level)";

        /// <summary>Penanda kolom hasil fitur ini. Disimpan di Comments kolom itu sendiri, jadi setiap
        ///jalan ulang kolom lamanya ditemukan lagi tanpa ada catatan yang bisa hilang atau tersalin.</summary>
        public const string TANDA = "Kolom Praktis (Rennovel)";

        /// <summary>
        /// Runs one or more passes of Run and merges their results into the single Result that
        /// Revit receives.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Diulang selama pengguna memilih "Kerjakan lagi" di layar hasil.
            bool sudah = false;
            // Each pass assigns r in either the try or the catch, so it holds a value by the time
            // the return line reads it.
            Result r;
            // Run sets Ui.Wrote only right after a commit, so clearing it here makes it report on
            // this invocation alone.
            Ui.Wrote = false;
            // A refusal ends the command before any model work is done and before Bug.Fitur is
            // set.
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            // The outer finally clears Bug.Fitur again, even if the loop itself throws.
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    // This is cleared at the start of every pass, so the loop stops unless the
                    // pass sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        r = Run(cd, ref msg, els);
                    }
                    catch (Exception e)
                    {
                        // Run rolls back its own transaction in its catches, so an exception that
                        // reaches this point came from outside that block.
                        Bug.Galat(JUDUL, e);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        r = Result.Failed;
                    }
                    finally
                    {
                        // This runs after every pass, including passes that were cancelled before
                        // Kemajuan.Mulai was ever reached.
                        Kemajuan.Selesai();
                    }
                    // The |= keeps success sticky across passes.
                    sudah |= (r == Result.Succeeded);
                } while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }
            // Example: pass one commits columns and pass two is cancelled, so sudah is true and
            // the result is Succeeded. If every pass was cancelled and nothing was written, the
            // last r is returned.
            return (sudah || Ui.Wrote) ? Result.Succeeded : r;
        }

        // ---------------------------------------------------------------- inti

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // ActiveUIDocument is null when no project is open.
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null) { Ui.Error("Buka dulu sebuah proyek Revit."); return Result.Cancelled; }
            Document doc = uidoc.Document;
            List<string> log = new List<string>();
            // log gathers the [INFO] and [PERIKSA] lines from the helpers below and is shown with
            // the result table.
            log.Add(Util.Banner(doc));

            // ------------------------------------------------ tipe + daftar level + pilihan
            List<FamilySymbol> tipe = new List<FamilySymbol>();
            // OST_Columns is the architectural column category. Structural column types are not
            // offered.
            foreach (FamilySymbol s in new FilteredElementCollector(doc)
                     .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_Columns).Cast<FamilySymbol>())
                tipe.Add(s);
            // Sorting ordinally by "Family : Type" gives a stable combo order and decides which
            // type becomes the default nTipe[0].
            tipe.Sort(delegate (FamilySymbol a, FamilySymbol b) { return string.Compare(Penuh(a), Penuh(b), StringComparison.Ordinal); });

            // This guard has to stay before the fields are built, because nTipe[0] below would
            // throw on an empty list.
            if (tipe.Count == 0)
            {
                Ui.Error("Model ini belum punya satu pun tipe Column: Architecture, jadi kolomnya belum bisa dipasang. "
                    + "Muat dulu family kolomnya lewat Insert > Load Family, lalu jalankan lagi.");
                return Result.Cancelled;
            }

            List<Level> lvs = new List<Level>();
            foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()) lvs.Add(l);
            // The levels are listed lowest elevation first, after the SEMUA_LEVEL entry that sits
            // at index 0.
            lvs.Sort(delegate (Level a, Level b) { return a.Elevation.CompareTo(b.Elevation); });
            List<string> lvNama = new List<string>();
            lvNama.Add(SEMUA_LEVEL);
            foreach (Level l in lvs) lvNama.Add(SafeName(l));

            List<ElementId> aw = new List<ElementId>();
            // If the selection cannot be read, aw stays empty and the "pilih" checkbox is not
            // offered.
            try { aw = new List<ElementId>(uidoc.Selection.GetElementIds()); } catch { }

            List<string> nTipe = new List<string>();
            foreach (FamilySymbol s in tipe) nTipe.Add(Penuh(s));

            List<Field> fields = new List<Field>();
            fields.Add(Field.Combo("tipe", "Tipe kolom praktis", nTipe.ToArray(), nTipe[0]));
            fields.Add(Field.Combo("level", "Level dinding yang dikerjakan", lvNama.ToArray(), lvNama[0]));
            fields.Add(Field.Text("jarak", "Jarak antar kolom paling jauh (mm)", "3000"));
            fields.Add(Field.Check("sudut", "Pasang di tiap pertemuan dan ujung dinding", true));
            fields.Add(Field.Check("antara", "Pasang lagi di antaranya menurut jarak di atas", true));
            // This field exists only when something is selected, which is why the line that reads
            // it first checks ContainsKey.
            if (aw.Count > 0) fields.Add(Field.Check("pilih", "Hanya dinding yang sedang terpilih di layar", true));
            fields.Add(Field.Check("timpa", "Timpa kolom praktis hasil jalan sebelumnya", true));
            fields.Add(Field.Note("Kolom dipasang di tiap pertemuan dinding dan di antaranya menurut jarak di atas. "
                + "Tinggi dan level tiap kolom mengikuti dinding tempatnya berdiri. MENGUBAH MODEL."));
            fields.Add(Field.Note("Jaraknya dibagi RATA di tiap penggal, bukan dipasang tiap kelipatan lalu "
                + "menyisakan potongan pendek di ujung - dinding 7 m jadi tiga sela 2,33 m, bukan 3 + 3 + 1."));
            fields.Add(Field.Note("Curtain wall dilewati: rangkanya sudah jadi strukturnya sendiri, jadi kolom "
                + "praktis di situ tidak ada gunanya."));
            fields.Add(Field.Note("Menimpa hanya mengenai kolom yang dipasang fitur ini - dikenali dari tulisan "
                + "penanda di kolom Comments-nya. Kolom yang kamu pasang sendiri tidak pernah ikut terhapus."));

            // A null answer means the dialog was cancelled. Otherwise the keys are the field ids,
            // and a ticked checkbox reads "1".
            Dictionary<string, string> opt = Ui.Ask(JUDUL, fields.ToArray());
            if (opt == null) return Result.Cancelled;

            // ----------------------------------------------------------- pembacaan pilihan
            FamilySymbol sym = tipe.FirstOrDefault(delegate (FamilySymbol s2) { return Penuh(s2) == opt["tipe"]; });
            if (sym == null) { Ui.Error("Tipe kolom itu tidak ditemukan lagi."); return Result.Cancelled; }

            // ParseJarak signals an unusable entry with a negative value.
            double jarakMm = KolomName.ParseJarak(opt["jarak"]);
            if (jarakMm < 0) { Ui.Error("Jarak antar kolom harus angka antara 200 dan 20000 mm. Isi 3000 kalau mau memakai jarak yang lazim."); return Result.Cancelled; }
            bool tempatSudut = (opt["sudut"] == "1");
            bool tempatAntara = (opt["antara"] == "1");
            // With both placement kinds switched off, every candidate point would be skipped, so
            // the run stops here.
            if (!tempatSudut && !tempatAntara)
            {
                Ui.Error("Kedua tempat pemasangan dimatikan, jadi tidak ada yang bisa dipasang. Nyalakan salah satunya.");
                return Result.Cancelled;
            }

            bool hanyaTerpilih = opt.ContainsKey("pilih") && opt["pilih"] == "1";
            bool timpa = (opt["timpa"] == "1");

            Level pilihLevel = (opt["level"] == SEMUA_LEVEL) ? null
                : lvs.FirstOrDefault(delegate (Level lv) { return SafeName(lv) == opt["level"]; });

            // The selection is passed only when the checkbox is ticked. Null tells Dinding to
            // collect every wall in the model.
            List<Wall> dinding = Dinding(doc, pilihLevel, hanyaTerpilih ? aw : null, log);
            if (dinding.Count == 0)
            {
                Ui.Error("Tidak ada dinding yang cocok dengan pilihanmu. Periksa levelnya, dan ingat bahwa curtain wall memang dilewati.");
                return Result.Cancelled;
            }

            // Revit stores lengths internally in feet, and a foot is 304.8 mm. For example, 3000
            // mm becomes about 9.843 ft.
            double jarakFeet = jarakMm / 304.8;
            // This one tolerance, in feet, is used for the end-of-wall test, the splitting in
            // Pecah, the merging of coincident points and the sweep match.
            double tol = KolomName.TOL_MM / Util.FT_TO_MM;
            List<string[]> rekap = new List<string[]>();
            // These counters feed only the summary line under the table.
            int dipasang = 0, ditimpa = 0, ditolak = 0;

            // Everything between Start and Commit is one undo step. A rollback also restores any
            // columns that Sapu deleted.
            using (Transaction t = new Transaction(doc, "Rennovel - Kolom Praktis"))
            {
                try
                {
                    // The progress bar is split into stages: deleting takes 0–5%, computing 5–40%
                    // and placing 40–97%.
                    Kemajuan.Mulai(JUDUL);
                    Kemajuan.Tahap("Menghapus kolom praktis lama", 0.00, 0.05);
                    t.Start();

                    // The sweep covers the whole model only when neither a level nor the selection
                    // narrows the walls. Otherwise only marked columns standing on the chosen
                    // walls go. It runs before placement, so the new columns are never swept.
                    if (timpa) ditimpa = Sapu(doc, (pilihLevel == null && !hanyaTerpilih) ? null : dinding, tol, log);

                    // The type must be active before NewFamilyInstance can use it, and Regenerate
                    // applies the activation. A failure here is ignored and shows up later as
                    // columns that Pasang rejects.
                    try { if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); } } catch { }

                    // -------------------------------------------------- perhitungan di server
                    List<double[]> ptXy = new List<double[]>();
                    List<Wall> ptDinding = new List<Wall>();
                    List<Autodesk.Revit.DB.XYZ> ptDir = new List<Autodesk.Revit.DB.XYZ>();

                    Kemajuan.Tahap("Menghitung titik kolom di tiap dinding", 0.05, 0.40);
                    // These four lists are parallel too. They keep only walls with a readable
                    // curve and a positive length, so answer i belongs to sDinding[i].
                    List<Dictionary<string, object>> sedia = new List<Dictionary<string, object>>();
                    List<Wall> sDinding = new List<Wall>();
                    List<Curve> sKurv = new List<Curve>();
                    List<double> sPanjang = new List<double>();
                    int urut = 0;
                    foreach (Wall w in dinding)
                    {
                        Kemajuan.Langkah(urut++, dinding.Count);
                        Curve cv = Kurva(w);
                        // A wall whose curve cannot be read still gets a table row. A zero-length
                        // wall is skipped without a row.
                        if (cv == null) { rekap.Add(new string[] { Label(w), "-", "-", Lang.T("Garis dindingnya tidak terbaca") }); continue; }
                        double panjangF = 0;
                        try { panjangF = cv.Length; } catch { }
                        if (panjangF <= 0) continue;

                        // Junction splits only matter when columns are placed between the ends, so
                        // otherwise an empty array is sent.
                        double[] pecah = tempatAntara ? Pecah(w, cv, dinding, tol) : new double[0];

                        sedia.Add(new Dictionary<string, object> {
                            { "panjang", panjangF }, { "pecah", pecah }
                        });
                        sDinding.Add(w); sKurv.Add(cv); sPanjang.Add(panjangF);
                    }

                    // All lengths are in feet. "maks" is 0 when in-between placement is off.
                    object jawabDindingO = Akun.Hitung("kolom-dinding", new Dictionary<string, object> {
                        { "maks", tempatAntara ? jarakFeet : 0.0 }, { "walls", sedia }
                    }, 60000);
                    List<object> jawabDinding = jawabDindingO as List<object>;
                    // A count mismatch would pair answers with the wrong walls, so it aborts the
                    // whole run.
                    if (jawabDinding == null || jawabDinding.Count != sDinding.Count) throw JawabanKolom();

                    for (int i = 0; i < sDinding.Count; i++)
                    {
                        Wall w = sDinding[i];
                        Curve cv = sKurv[i];
                        double panjangF = sPanjang[i];
                        List<object> jar = jawabDinding[i] as List<object>;
                        // Each answer is a list of distances along the wall, in feet.
                        if (jar == null || jar.Any(delegate (object v) { return !(v is double); })) throw JawabanKolom();

                        int dpt = 0;
                        foreach (double jf1 in jar)
                        {
                            // A distance within tol of either end counts as an end point. Example:
                            // on a 20 ft wall, 0 and 20 are ends and 6.5 is an in-between point.
                            bool iniSudut = (jf1 <= tol || jf1 >= panjangF - tol);
                            if (iniSudut && !tempatSudut) continue;
                            if (!iniSudut && !tempatAntara) continue;
                            // The distance becomes a fraction of the length for the normalized
                            // Evaluate, for example 6.5 / 20 = 0.325. Clamping to 0–1 keeps
                            // rounding just past an end from throwing.
                            double fr1 = panjangF > 0 ? jf1 / panjangF : 0;
                            XYZ p1 = null, d1 = null;
                            try { p1 = cv.Evaluate(Math.Min(Math.Max(fr1, 0.0), 1.0), true); } catch { }
                            try
                            {
                                // BasisX of the derivative frame is the curve tangent, which Putar
                                // uses to turn the column along the wall. If it cannot be found,
                                // the column stays unrotated.
                                Transform tr1 = cv.ComputeDerivatives(Math.Min(Math.Max(fr1, 0.0), 1.0), true);
                                if (tr1 != null && tr1.BasisX != null && tr1.BasisX.GetLength() > 1e-9)
                                    d1 = tr1.BasisX.Normalize();
                            }
                            catch { }
                            // A point whose position could not be evaluated is dropped, and dpt
                            // counts only the points that were kept.
                            if (p1 == null) continue;
                            ptXy.Add(new double[] { p1.X, p1.Y });
                            ptDinding.Add(w);
                            ptDir.Add(d1);
                            dpt++;
                        }

                        // The length column is in millimetres. For example, 22.966 ft becomes
                        // 7000.
                        rekap.Add(new string[] {
                        Label(w),
                        Math.Round(panjangF * 304.8).ToString(CultureInfo.InvariantCulture),
                        dpt.ToString(CultureInfo.InvariantCulture),
                        Lang.T("Selesai")
                    });
                    }

                    // ----------------------------------------- pasangan yang akan ditempati
                    object wakilO = Akun.Hitung("kolom-wakil", new Dictionary<string, object> {
                        { "xy", ptXy }, { "tol", tol }
                    }, 60000);
                    // Each entry is the index, stored as a double, of the point chosen to stand
                    // for that point's group.
                    List<object> wakil = wakilO as List<object>;
                    // wakil must line up one to one with ptXy, and every entry must be a double,
                    // because of the cast to double and the index comparison in the placing loop.
                    if (wakil == null || wakil.Count != ptXy.Count
                        || wakil.Any(delegate (object v) { return !(v is double); })) throw JawabanKolom();

                    // Only a point that is its own representative gets a column. Example: for
                    // points 0, 1 and 2 where 2 coincides with 0, the entries are [0, 1, 0], so
                    // columns are placed at 0 and 1 and point 2 is skipped.
                    Kemajuan.Tahap("Memasang kolom", 0.40, 0.97);
                    for (int i = 0; i < ptXy.Count; i++)
                    {
                        Kemajuan.Langkah(i, ptXy.Count);
                        if ((double)wakil[i] != i) continue;
                        // The column takes its level and height from the wall of the
                        // representative point.
                        if (Pasang(doc, sym, ptDinding[i], ptXy[i], ptDir[i], log)) dipasang++; else ditolak++;
                    }

                    // Ui.Wrote is set only after a successful commit, and Execute reads it to
                    // decide the final result.
                    t.Commit();
                    Ui.Wrote = true;
                }
                catch (HitungGagal hg)
                {
                    // The HasStarted/HasEnded check avoids rolling back a transaction that never
                    // started or already ended. A HitungGagal counts as a cancel, not a failure.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    Ui.Error(hg);
                    return Result.Cancelled;
                }
                catch (Exception e)
                {
                    // Any other exception rolls everything back, hands its message to Revit
                    // through msg and returns Failed.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    msg = e.Message;
                    Ui.Error("Gagal, semua perubahan dibatalkan.", e);
                    return Result.Failed;
                }
            }

            List<string> hasil = new List<string>();
            // The wall count includes walls that received no points.
            hasil.Add(Lang.F("{0} kolom praktis dipasang di {1} dinding.", dipasang, dinding.Count));
            if (ditimpa > 0) hasil.Add(Lang.F("{0} kolom jalan sebelumnya ditimpa.", ditimpa));
            // A point is rejected when Pasang returned false: either no base level was found or
            // Revit failed to create the instance.
            if (ditolak > 0) hasil.Add(Lang.F("{0} titik ditolak Revit.", ditolak));
            Ui.ShowTable(JUDUL, new string[] { "Dinding", "Panjang (mm)", "Titik kolom", "Hasil" },
                rekap, string.Join("  ", hasil.ToArray()), log);
            return Result.Succeeded;
        }

        /// <summary>
        /// Every malformed answer raises this one error. Because it is a HitungGagal, it takes
        /// Run's cancel path instead of the failure path.
        /// </summary>
        private static HitungGagal JawabanKolom()
        {
            return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }

        // --------------------------------------------------------------- pemasangan

        private static bool Pasang(Document doc, FamilySymbol sym, Wall w, double[] xy,
                                     Autodesk.Revit.DB.XYZ dir, List<string> log)
        {
            // Returns true as soon as the instance exists. Failures while setting its height,
            // rotation or marker are absorbed and do not change the result.
            try
            {
                // The base level comes from the wall's base constraint, falling back to the wall's
                // LevelId.
                Level lv = Level0(doc, w);
                if (lv == null) return false;

                // The point sits at the level's elevation. The wall's base offset is added
                // afterwards through the parameter set in Tinggi.
                XYZ pt = new XYZ(xy[0], xy[1], lv.Elevation);
                FamilyInstance fi = doc.Create.NewFamilyInstance(pt, sym, lv, StructuralType.NonStructural);
                if (fi == null) return false;

                // Height is set before rotation. Rotation turns the column about a vertical axis
                // and leaves its height unchanged.
                Tinggi(doc, fi, w, lv, log);
                Putar(doc, fi, pt, dir);

                // Penanda di Comments - satu-satunya tempat fitur ini bisa mengenali miliknya sendiri.
                try
                {
                    // If Comments cannot be written, this column carries no marker, so a later run
                    // cannot sweep it.
                    Parameter pc = fi.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (pc != null && !pc.IsReadOnly) pc.Set(TANDA);
                }
                catch { }
                return true;
            }
            catch (Exception e)
            {
                log.Add("[PERIKSA] Satu kolom di dinding '" + Label(w) + "' tidak dapat dipasang: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the wall's vertical extent onto the column. A wall with a top constraint passes
        /// on its top level and top offset. An unconnected wall uses its base level as the top,
        /// with top offset = base offset + unconnected height. Example: a base offset of 0.5 ft and
        /// a height of 9 ft give a top offset of 9.5 ft.
        /// </summary>
        private static void Tinggi(Document doc, FamilyInstance fi, Wall w, Level lv, List<string> log)
        {
            try
            {
                Set(fi, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, lv.Id);
                Set(fi, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM,
                    Angka(w, BuiltInParameter.WALL_BASE_OFFSET));

                ElementId bw = Id(w, BuiltInParameter.WALL_HEIGHT_TYPE);
                // This value is InvalidElementId for an unconnected wall, which sends the code to
                // the else branch.
                if (bw != null && bw != ElementId.InvalidElementId && doc.GetElement(bw) is Level)
                {
                    Set(fi, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, bw);
                    Set(fi, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM,
                        Angka(w, BuiltInParameter.WALL_TOP_OFFSET));
                }
                else
                {
                    Set(fi, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, lv.Id);
                    Set(fi, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM,
                        Angka(w, BuiltInParameter.WALL_BASE_OFFSET) + Angka(w, BuiltInParameter.WALL_USER_HEIGHT_PARAM));
                }
            }
            catch (Exception e)
            {
                log.Add("[PERIKSA] Tinggi satu kolom tidak dapat disamakan dengan dindingnya: " + e.Message);
            }
        }

        /// <summary>
        /// The angle is Atan2 of the tangent. For example, a tangent of (0, 1) gives π/2. An angle
        /// of zero needs no rotation, and any failure leaves the column as placed.
        /// </summary>
        private static void Putar(Document doc, FamilyInstance fi, XYZ p, Autodesk.Revit.DB.XYZ dir)
        {
            if (dir == null) return;
            try
            {
                double putar = Math.Atan2(dir.Y, dir.X);
                if (Math.Abs(putar) < 1e-9) return;
                // The axis is a vertical line through the insertion point, so the column turns in
                // place.
                ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(p, p.Add(XYZ.BasisZ)), putar);
            }
            catch { }
        }

        // --------------------------------------------------------- akses parameter

        private static void Set(Element e, BuiltInParameter bp, ElementId v)
        {
            // A parameter that is missing or read-only is skipped silently, for example a family
            // without top-level parameters.
            Parameter p = e.get_Parameter(bp);
            if (p != null && !p.IsReadOnly) p.Set(v);
        }

        private static void Set(Element e, BuiltInParameter bp, double v)
        {
            Parameter p = e.get_Parameter(bp);
            if (p != null && !p.IsReadOnly) p.Set(v);
        }

        /// <summary>
        /// A missing or unreadable value reads as 0, so a wall without an offset contributes none.
        /// </summary>
        private static double Angka(Element e, BuiltInParameter bp)
        {
            try { Parameter p = e.get_Parameter(bp); return p == null ? 0 : p.AsDouble(); }
            catch { return 0; }
        }

        /// <summary>
        /// A missing or unreadable parameter yields InvalidElementId instead of null.
        /// </summary>
        private static ElementId Id(Element e, BuiltInParameter bp)
        {
            try { Parameter p = e.get_Parameter(bp); return p == null ? ElementId.InvalidElementId : p.AsElementId(); }
            catch { return ElementId.InvalidElementId; }
        }

        private static Level Level0(Document doc, Wall w)
        {
            // A wall without a readable base constraint falls back to its LevelId.
            ElementId id = Id(w, BuiltInParameter.WALL_BASE_CONSTRAINT);
            Level lv = doc.GetElement(id) as Level;
            if (lv != null) return lv;
            try { return doc.GetElement(w.LevelId) as Level; } catch { return null; }
        }

        // ------------------------------------------------------------- pembacaan

        private static List<Wall> Dinding(Document doc, Level lv, List<ElementId> hanya, List<string> log)
        {
            // Returns the walls that are not curtain walls, optionally kept to one base level and
            // to the selection, sorted by label.
            List<Wall> hasil = new List<Wall>();
            int lewat = 0;
            try
            {
                IEnumerable<Wall> semua;
                // Selected elements that are not walls are dropped here.
                if (hanya != null)
                {
                    List<Wall> terpilih = new List<Wall>();
                    foreach (ElementId id in hanya)
                    {
                        Wall w = doc.GetElement(id) as Wall;
                        if (w != null) terpilih.Add(w);
                    }
                    semua = terpilih;
                }
                else
                {
                    semua = new FilteredElementCollector(doc).OfClass(typeof(Wall))
                        .WhereElementIsNotElementType().Cast<Wall>();
                }

                foreach (Wall w in semua)
                {
                    if (Curtain(w)) { lewat++; continue; }
                    if (lv != null)
                    {
                        ElementId dilevel = Id(w, BuiltInParameter.WALL_BASE_CONSTRAINT);
                        // Levels are compared by their numeric id from Util.Eid.
                        if (Util.Eid(dilevel) != Util.Eid(lv.Id)) continue;
                    }
                    hasil.Add(w);
                }
            }
            catch (Exception e)
            {
                // If reading the walls fails partway, the walls gathered so far are still
                // returned, along with a log entry.
                log.Add("[PERIKSA] Daftar dinding tidak lengkap: " + e.Message);
            }

            if (lewat > 0) log.Add("[INFO] " + lewat + " curtain wall dilewati - rangkanya sudah jadi strukturnya sendiri.");

            // Sorting by label gives the walls and their table rows a fixed order from run to run.
            hasil.Sort(delegate (Wall a, Wall b) { return string.Compare(Label(a), Label(b), StringComparison.Ordinal); });
            return hasil;
        }

        private static bool Curtain(Wall w)
        {
            // A wall counts as a curtain wall if it has a curtain grid or if its type's kind is
            // Curtain.
            try { if (w.CurtainGrid != null) return true; } catch { }
            try
            {
                WallType t = w.WallType;
                if (t != null && t.Kind == WallKind.Curtain) return true;
            }
            catch { }
            return false;
        }

        private static Curve Kurva(Wall w)
        {
            try
            {
                // A wall without a location curve yields null, and callers treat null as
                // unreadable.
                LocationCurve lc = w.Location as LocationCurve;
                return lc == null ? null : lc.Curve;
            }
            catch { return null; }
        }

        /// <summary>Jarak di sepanjang w, satu angka per ujung dinding lain yang menempel di garis w
        ///(tidak lebih jauh dari tebal w), tanpa ujung-ujung w sendiri.</summary>
        private static double[] Pecah(Wall w, Curve cv, List<Wall> sekitar, double tol)
        {
            // Projects both ends of every other wall in sekitar onto w's curve. An end is kept
            // when it lies no farther from w's line than w's thickness, and it is recorded as a
            // distance along w. Only walls that passed the filter can split w. Example: a 20 ft
            // wall 0.5 ft thick, with a neighbour ending 0.2 ft off its line at 8 ft along, gives
            // 8.
            List<double> hasil = new List<double>();
            double len;
            try { len = cv.Length; } catch { return hasil.ToArray(); }
            if (len <= 0) return hasil.ToArray();

            // The reach is never smaller than tol, so even an unreadable or very thin type still
            // catches ends that touch the line.
            double tebalW = tol;
            try
            {
                WallType tw = w.WallType;
                if (tw != null) tebalW = Math.Max(tol, tw.Width);
            }
            catch { }

            long id = Util.Eid(w.Id);
            foreach (Wall o in sekitar)
            {
                if (Util.Eid(o.Id) == id) continue;
                Curve co = Kurva(o);
                if (co == null) continue;

                for (int ik = 0; ik < 2; ik++)
                {
                    XYZ ep = null;
                    try { ep = co.GetEndPoint(ik); } catch { continue; }
                    if (ep == null) continue;
                    XYZ ep2 = new XYZ(ep.X, ep.Y, 0);
                    IntersectionResult ir = null;
                    try
                    {
                        // The point is moved to the Z of w's start before projecting, so a
                        // neighbour whose base sits at a different height still projects onto the
                        // curve.
                        ir = cv.Project(new XYZ(ep.X, ep.Y, cv.GetEndPoint(0).Z));
                    }
                    catch { }
                    if (ir == null || ir.XYZPoint == null) continue;
                    XYZ near = ir.XYZPoint;
                    // Only the horizontal gap is measured.
                    double jd = (near.X - ep2.X), jdy = (near.Y - ep2.Y);
                    double jd2 = Math.Sqrt(jd * jd + jdy * jdy);
                    if (jd2 > tebalW) continue;

                    double ft;
                    try
                    {
                        // ComputeNormalizedParameter maps the raw curve parameter onto 0–1, and
                        // multiplying by the length gives the distance along the wall in feet.
                        ft = cv.ComputeNormalizedParameter(ir.Parameter) * len;
                    }
                    catch { continue; }
                    // Hits at w's own ends are left out because end points are placed separately.
                    if (ft <= tol || ft >= len - tol) continue;

                    hasil.Add(ft);
                }
            }
            return hasil.ToArray();
        }

        // ------------------------------------------------------- pembedaan & sapu

        // With walls given, only marked columns standing on those walls are deleted.
        private static int Sapu(Document doc, List<Wall> dinding, double tol, List<string> log)
        {
            // The ids are collected first and deleted afterwards, so the collector is never
            // iterated while elements are being removed.
            List<ElementId> ids = new List<ElementId>();
            try
            {
                foreach (Element ex in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Columns)
                         .WhereElementIsNotElementType())
                {
                    Parameter pc = ex.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (pc == null) continue;
                    string s = "";
                    try { s = pc.AsString() ?? ""; } catch { }
                    // Only an exact match with TANDA, ignoring surrounding spaces, counts as a
                    // column from this feature.
                    if (s.Trim() == TANDA && (dinding == null || DiDinding(doc, ex, dinding, tol))) ids.Add(ex.Id);
                }
            }
            catch (Exception e)
            {
                log.Add("[PERIKSA] Kolom jalan sebelumnya tidak dapat didaftar: " + e.Message);
            }

            int hapus = 0;
            foreach (ElementId id in ids)
            {
                try
                {
                    Element ex = doc.GetElement(id);
                    // An id whose element no longer exists or is no longer valid is skipped, so it
                    // is neither deleted nor counted.
                    if (ex == null || !ex.IsValidObject) continue;
                    doc.Delete(id);
                    hapus++;
                }
                catch (Exception e)
                {
                    log.Add("[PERIKSA] Satu kolom lama tidak dapat ditimpa: " + e.Message);
                }
            }
            if (hapus > 0) log.Add("[INFO] " + hapus + " kolom praktis jalan sebelumnya ditimpa.");
            return hapus;
        }

        /// <summary>
        /// A column belongs to one of the walls when it shares the wall's base level and its point
        /// lies within tol of the wall line, measured horizontally.
        /// </summary>
        private static bool DiDinding(Document doc, Element ex, List<Wall> dinding, double tol)
        {
            try
            {
                LocationPoint lp = ex.Location as LocationPoint;
                if (lp == null) return false;
                XYZ p = lp.Point;
                // An unreadable base level gives InvalidElementId, which should match no wall
                // level.
                long lvId = Util.Eid(Id(ex, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM));
                foreach (Wall w in dinding)
                {
                    Level lw = Level0(doc, w);
                    Curve cv = Kurva(w);
                    if (lw == null || cv == null || Util.Eid(lw.Id) != lvId) continue;
                    IntersectionResult ir = null;
                    try { ir = cv.Project(new XYZ(p.X, p.Y, cv.GetEndPoint(0).Z)); } catch { }
                    if (ir == null || ir.XYZPoint == null) continue;
                    double dx = ir.XYZPoint.X - p.X, dy = ir.XYZPoint.Y - p.Y;
                    if (Math.Sqrt(dx * dx + dy * dy) <= tol) return true;
                }
            }
            catch { }
            return false;
        }

        // ---------------------------------------------------------------- nama

        private static string SafeName(Element e) { try { return e.Name ?? ""; } catch { return ""; } }

        /// <summary>
        /// Builds "Family : Type". If either part is empty, the other part is returned on its own.
        /// </summary>
        private static string Penuh(FamilySymbol s)
        {
            string f = "", n = "";
            try { if (s.Family != null) f = s.Family.Name ?? ""; } catch { }
            try { n = s.Name ?? ""; } catch { }
            return (f.Length > 0 && n.Length > 0) ? f + " : " + n : f + n;
        }

        /// <summary>
        /// Gives "TypeName [id]", using the id text from Util.EidText. If the type name is empty,
        /// the id text alone is returned.
        /// </summary>
        private static string Label(Wall w)
        {
            string ty = "";
            try { if (w.WallType != null) ty = w.WallType.Name ?? ""; } catch { }
            string kode = Util.EidText(w.Id);
            return ty.Length > 0 ? ty + " [" + kode + "]" : kode;
        }
    }
}
