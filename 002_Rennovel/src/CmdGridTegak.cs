/*
 * Revit external command that turns the Grid1Angle and Grid2Angle of every curtain grid face in
 * the chosen curtain systems until each face's U and V grid lines lie flat or run parallel to an X
 * or Y axis of the mass. Execute wraps Run in a repeatable pass with error handling. Run gathers
 * curtain systems and opens one transaction. For each system it derives the mass axes from the
 * panel normals of every face, then pairs each grid direction with an axis. Luruskan tunes a face
 * by measuring with Ukur and Sisa after each Regenerate. All angle changes are written straight
 * onto the grids, and a table of before and after tilts reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    /// <summary>
    /// Manual mode is needed because Run starts, commits and rolls back its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdGridTegak : IExternalCommand
    {
        /// <summary>
        /// Serves as the gate title, the error-log feature name, the progress caption and the
        /// result table title.
        /// </summary>
        public const string JUDUL = "Pembuat Tegak Lurus Grid Curtain System";

        /// <summary>
        /// The command reports Succeeded if any pass succeeded or if any committed write set
        /// Ui.Wrote; otherwise it returns the last pass's result.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            bool berhasil = false;
            // Reset so that a flag left over from an earlier command cannot turn this run into a
            // success; Run sets it only after commit.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            Result r;
            try
            {
                do
                {
                    // Cleared before each pass so the loop ends unless something during the pass
                    // sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        try
                        {
                            r = Run(cd, ref msg, els);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions that escape Run are logged and become Failed; Run's own
                            // catch blocks handle the transaction rollback.
                            Bug.Galat(JUDUL, ex);
                            Ui.Error("Gagal, semua perubahan dibatalkan.");
                            r = Result.Failed;
                        }
                    }
                    finally
                    {
                        // Runs in finally so the progress display closes even when Run throws.
                        Kemajuan.Selesai();
                    }
                    berhasil = berhasil || r == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally
            {
                // Cleared in finally so later errors are not tagged with this feature.
                Bug.Fitur = "";
            }
            // For example, a first pass that succeeded followed by a cancelled second pass still
            // returns Succeeded.
            return berhasil || Ui.Wrote ? Result.Succeeded : r;
        }

        /// <summary>
        /// Bidang grid ke-i (mulai dari 0) pada curtain system, atau null kalau tidak ada.
        /// </summary>
        private static CurtainGrid Grid(CurtainSystem cs, int i)
        {
            // CurtainGrids is only enumerable, so each lookup walks from the start. An index
            // outside the range gives null. Callers re-fetch with Grid(cs, i) after every change
            // instead of keeping the reference.
            int n = 0;
            foreach (CurtainGrid g in cs.CurtainGrids)
                if (n++ == i) return g;
            return null;
        }

        private static int Jumlah(CurtainSystem cs)
        {
            int n = 0;
            foreach (object o in cs.CurtainGrids) n++;
            return n;
        }

        /// <summary>
        /// Pusat dan normal tiap sel panel pada grid, dalam koordinat proyek, dibaca dari loop kurva
        /// pertama tiap sel.
        /// </summary>
        private static List<double[]> Sel(CurtainGrid g)
        {
            // Each row holds six values, [cx, cy, cz, nx, ny, nz]. If GetCurtainCells throws, the
            // list is empty, and a cell whose loop cannot be read is skipped.
            List<double[]> h = new List<double[]>();
            ICollection<CurtainCell> sel;
            try { sel = g.GetCurtainCells(); } catch { return h; }
            foreach (CurtainCell c in sel)
            {
                List<double[]> pt = new List<double[]>();
                try
                {
                    foreach (CurveArray b in c.CurveLoops)
                    {
                        foreach (Curve k in b)
                        {
                            IList<XYZ> p = k.Tessellate();
                            // In a closed loop, the end of each curve is the start of the next, so
                            // dropping the last tessellated point avoids duplicate vertices; a
                            // straight edge that tessellates to two points contributes only its
                            // start.
                            for (int i = 0; i + 1 < p.Count; i++)
                                pt.Add(new double[] { p[i].X, p[i].Y, p[i].Z });
                        }
                        // Only the first loop of the cell is used; any further loops are ignored.
                        break;
                    }
                }
                catch { continue; }
                // Fewer than three vertices cannot define a plane normal.
                if (pt.Count < 3) continue;
                double[] normal = GridTegak.Newell(pt);
                // The centre is the plain average of the vertices, so densely tessellated curved
                // edges pull it toward themselves.
                double pusatx = 0, pusaty = 0, pusatz = 0;
                foreach (double[] p in pt) { pusatx += p[0]; pusaty += p[1]; pusatz += p[2]; }
                h.Add(new double[] { pusatx / pt.Count, pusaty / pt.Count, pusatz / pt.Count,
                                     normal[0], normal[1], normal[2] });
            }
            return h;
        }

        /// <summary>Normal bidang terdekat dengan titik pusat garis yang sedang diukur.</summary>
        private static double[] Normal(List<double[]> sel, XYZ p)
        {
            // Compares squared distances, so no square root is needed. On a tie the first cell
            // wins. An empty list gives null.
            double[] terdekat = null;
            double dekat = double.MaxValue;
            foreach (double[] b in sel)
            {
                double dx = b[0] - p.X, dy = b[1] - p.Y, dz = b[2] - p.Z;
                double d = dx * dx + dy * dy + dz * dz;
                if (d < dekat) { dekat = d; terdekat = b; }
            }
            return terdekat == null ? null : new double[] { terdekat[3], terdekat[4], terdekat[5] };
        }

        /// <summary>
        /// Kemiringan garis-garis di satu arah terhadap sumbu massa, diukur pada tiga titik tiap garis:
        /// rata-rata mutlak, rata-rata bertanda, minimum dan maksimum. Null kalau tidak ada yang terukur.
        /// </summary>
        private static double[] Ukur(Document doc, CurtainGrid g, bool u, double[] sumbu)
        {
            // Samples each line at 25, 50 and 75 percent of its parameter, so n counts samples,
            // not lines. Each sample takes the curve tangent and the normal of the nearest panel
            // cell, then gets the signed angle to the axis. For example, samples of 2, -2 and 1
            // degrees give [1.67, 0.33, -2, 2].
            List<double[]> sel = Sel(g);
            double jmlMiring = 0d, jmlBertanda = 0d, min = double.MaxValue, max = double.MinValue;
            int n = 0;
            ICollection<ElementId> ids;
            // u selects the U grid lines; otherwise the V lines are measured.
            try { ids = u ? g.GetUGridLineIds() : g.GetVGridLineIds(); }
            catch { return null; }
            foreach (ElementId id in ids)
            {
                CurtainGridLine l = doc.GetElement(id) as CurtainGridLine;
                Curve c = null;
                try { c = l == null ? null : l.FullCurve; } catch { /* Revit menolak kurva garis ini */ }
                // An element that is not a CurtainGridLine, or whose full curve cannot be read,
                // adds no samples.
                if (c == null) continue;
                foreach (double u01 in new double[] { 0.25, 0.5, 0.75 })
                {
                    Transform tr;
                    // With normalized set to true, 0..1 spans the whole curve; Origin is the point
                    // on the curve and BasisX is the first derivative, which gives the line
                    // direction.
                    try { tr = c.ComputeDerivatives(u01, true); }
                    catch { continue; }
                    double[] bidang = Normal(sel, tr.Origin);
                    if (bidang == null) continue;
                    double miring = GridTegak.SudutBertanda(new double[] { tr.BasisX.X, tr.BasisX.Y, tr.BasisX.Z },
                        bidang, sumbu);
                    // A sample that yields NaN is left out of all four statistics.
                    if (double.IsNaN(miring)) continue;
                    jmlMiring += Math.Abs(miring);
                    jmlBertanda += miring;
                    n++;
                    min = Math.Min(min, miring);
                    max = Math.Max(max, miring);
                }
            }
            if (n == 0) return null;
            return new double[] { jmlMiring / n, jmlBertanda / n, min, max };
        }

        /// <summary>Rata-rata kemiringan mutlak pada sumbu massa tertentu, atau NaN kalau tidak ada garis yang terukur.</summary>
        private static double Mutlak(Document doc, CurtainGrid g, bool u, double[] sumbu)
        {
            double[] h = Ukur(doc, g, u, sumbu);
            return h == null ? double.NaN : h[0];
        }

        /// <summary>
        /// Angles are in radians. Any k other than 1 maps to Grid 2, both here and in Atur.
        /// </summary>
        private static double Ambil(CurtainGrid g, int k) { return k == 1 ? g.Grid1Angle : g.Grid2Angle; }
        private static void Atur(CurtainGrid g, int k, double v)
        {
            if (k == 1) g.Grid1Angle = v;
            else g.Grid2Angle = v;
        }

        /// <summary>
        /// The residual vector holds the signed mean tilt of each paired direction in the same
        /// order as kelompok. If any direction is unmeasurable, the whole vector is null.
        /// </summary>
        private static double[] Sisa(Document doc, CurtainSystem cs, int i,
            List<bool> kelompok, List<double[]> sasaran)
        {
            double[] hasil = new double[kelompok.Count];
            for (int b = 0; b < kelompok.Count; b++)
            {
                double[] uj = Ukur(doc, Grid(cs, i), kelompok[b], sasaran[b]);
                if (uj == null) return null;
                hasil[b] = uj[1];
            }
            return hasil;
        }

        /// <summary>
        /// The sum of absolute residuals; for example, [1.5, -0.5] gives 2.0. Candidate steps are
        /// judged by this value.
        /// </summary>
        private static double Total(double[] r)
        {
            double t = 0;
            foreach (double b in r) t += Math.Abs(b);
            return t;
        }

        /// <summary>
        /// Penyetelan siklis per bidang: coba geser Grid 1 dan Grid 2 sedikit, lihat respons gabungan
        /// keduanya, lalu hitung langkah terbaik lewat Gauss-Newton ber-redaman.
        /// </summary>
        private static double[][] Luruskan(Document doc, CurtainSystem cs, int i,
            List<bool> kelompok, List<double[]> sasaran)
        {
            // Returns the Jacobian from the last cycle, with one row per direction and columns for
            // the tilt response to Grid 1 and Grid 2 in degrees per degree. It returns an empty
            // array if the face was already within tolerance, and null if the first measurement
            // fails.
            double[][] jacobian = null;
            double[] sisa = Sisa(doc, cs, i, kelompok, sasaran);
            if (sisa == null) return null;

            // Up to six measure-and-step cycles are run.
            for (int lingkaran = 0; lingkaran < 6; lingkaran++)
            {
                bool semuaLurus = true;
                // Stops once every residual is within 0.25 degree.
                foreach (double b in sisa) if (Math.Abs(b) > 0.25) semuaLurus = false;
                if (semuaLurus) break;

                double[] asal = { Ambil(Grid(cs, i), 1), Ambil(Grid(cs, i), 2) };
                jacobian = new double[kelompok.Count][];
                for (int g = 0; g < kelompok.Count; g++) jacobian[g] = new double[2];

                // Forward difference: each angle is bumped in turn, measured, then restored and
                // regenerated before the other angle is bumped, so each column reflects one angle
                // only.
                for (int elemen = 0; elemen < 2; elemen++)
                {
                    // 0.03490658503988659 rad = 2 derajat.
                    Atur(Grid(cs, i), elemen + 1, asal[elemen] + 0.03490658503988659d);
                    doc.Regenerate();
                    double[] coba = Sisa(doc, cs, i, kelompok, sasaran);
                    Atur(Grid(cs, i), elemen + 1, asal[elemen]);
                    doc.Regenerate();
                    for (int k = 0; k < kelompok.Count; k++)
                        jacobian[k][elemen] = coba == null ? 0 : Lipat(coba[k] - sisa[k]) / 2.0;
                }

                // The step is in degrees, because it is added to the start angles after conversion
                // to degrees below. A zero step ends tuning.
                double[] langkah = GridTegak.Langkah(sisa, jacobian);
                if (langkah[0] == 0 && langkah[1] == 0) break;

                bool berhasil = false;
                int kali = 0;
                while (kali < 4 && !berhasil)
                {
                    // The step is applied to the start angle, not the last trial, and clamped to
                    // ±89 degrees. For example, 30 degrees plus a step of 70 is set to 89.
                    for (int elemen = 0; elemen < 2; elemen++)
                        Atur(Grid(cs, i), elemen + 1,
                            Math.Max(-89, Math.Min(89, asal[elemen] * 180 / Math.PI + langkah[elemen])) * Math.PI / 180);
                    doc.Regenerate();
                    double[] baru = Sisa(doc, cs, i, kelompok, sasaran);
                    // A trial is accepted only if the total tilt drops by more than 0.01.
                    // Otherwise the step is halved, so at most four trials run, at full, 1/2, 1/4
                    // and 1/8 of the step.
                    if (baru != null && Total(baru) < Total(sisa) - 0.01)
                    {
                        sisa = baru;
                        berhasil = true;
                    }
                    kali++;
                    langkah[0] /= 2; langkah[1] /= 2; // perkecil lalu coba lagi
                }

                if (!berhasil)
                {
                    // If no trial helped, the face goes back to its start angles before the loop
                    // ends.
                    for (int elemen = 0; elemen < 2; elemen++)
                        Atur(Grid(cs, i), elemen + 1, asal[elemen]);
                    doc.Regenerate();
                    break; // langkah terbaik tidak mengurangi sisa: kemungkinan sudah mentok atau terbatas
                }
            }
            return jacobian ?? new double[0][];
        }

        /// <summary>Selisih sudut dibawa ke rentang -90..+90 derajat.</summary>
        private static double Lipat(double v)
        {
            while (v > 90) v -= 180;
            while (v <= -90) v += 180;
            // The result lies in (-90, 90]. For example, 170 becomes -10 and -90 becomes 90.
            return v;
        }

        private static string D(double v)
        {
            // Formats with one decimal and invariant culture, and shows "-" for NaN.
            return double.IsNaN(v) ? "-" : v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null)
            {
                Ui.Error("Buka dulu sebuah proyek Revit.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;

            // Pre-selected curtain systems are used first. An error while reading the selection is
            // ignored, so the code falls back to picking.
            List<CurtainSystem> pilihan = new List<CurtainSystem>();
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    CurtainSystem cs = doc.GetElement(id) as CurtainSystem;
                    if (cs != null) pilihan.Add(cs);
                }
            }
            catch { }
            if (pilihan.Count == 0)
            {
                try
                {
                    // Pressing Esc during picking cancels the whole command.
                    foreach (Reference acuan in uidoc.Selection.PickObjects(ObjectType.Element,
                        new SaringCS(), Lang.T("Pilih curtain system yang gridnya mau diluruskan, lalu tekan Finish")))
                    {
                        CurtainSystem cs = doc.GetElement(acuan) as CurtainSystem;
                        if (cs != null) pilihan.Add(cs);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }
            if (pilihan.Count == 0)
            {
                Ui.Error("Belum ada curtain system yang dipilih.");
                return Result.Cancelled;
            }

            List<string> laporan = new List<string>();
            laporan.Add(Util.Banner(doc));
            laporan.Add("[INFO] " + Lang.T("Tegak lurus = garis grid di tiap bidang, juga bidang hasil potongan void, dibuat jadi lanjutan grid massa sebelum dipotong: garis datar tetap datar, garis lainnya sejajar arah X atau Y massa. Arah X/Y massa dibaca dari dinding massa yang terluas."));
            List<string[]> rincian = new List<string[]>();
            // These counters count each direction on a face, U or V, separately, not each face.
            int beres = 0, sudahLurus = 0, gagal = 0, dilewati = 0;

            // One transaction covers every system, so an uncaught exception rolls back all faces
            // together.
            using (Transaction t = new Transaction(doc, "Rennovel - Grid Tegak Lurus"))
            {
                try
                {
                    Kemajuan.Mulai(JUDUL);
                    t.Start();
                    for (int cs = 0; cs < pilihan.Count; cs++)
                    {
                        CurtainSystem curSys = pilihan[cs];
                        string nama = Pad.Label(curSys);
                        int jumlahGrid = Jumlah(curSys);

                        // Arah X dan Y massa dicari dari semua bidang di sistem ini, dari geometri panelnya.
                        List<double[]> geom = new List<double[]>();
                        // Panel normals from every face of the system feed the mass direction
                        // estimate, which is reported in degrees from project X.
                        for (int i = 0; i < jumlahGrid; i++)
                            foreach (double[] g in Sel(Grid(curSys, i))) geom.Add(new double[] { g[3], g[4], g[5] });
                        double arahX = GridTegak.ArahDenah(geom);
                        double[][] massaX = GridTegak.Sumbu(arahX);
                        laporan.Add("[INFO] " + Lang.F("{0}: arah X massa {1} derajat dari sumbu X proyek (dibaca dari {2} sel panel).",
                            nama, D(arahX), geom.Count));

                        for (int i = 0; i < jumlahGrid; i++)
                        {
                            // Each system gets a 1000-unit slice of the progress bar, and face i
                            // sits at offset i within it.
                            Kemajuan.Langkah(cs * 1000 + i, pilihan.Count * 1000);
                            if (Grid(curSys, i).IsReadOnly)
                            {
                                rincian.Add(new string[] { nama, (i + 1).ToString(), "-", "-", "-",
                                    Lang.T("Grid bidang ini dikunci Revit, dilewati") });
                                dilewati++;
                                continue;
                            }
                            double[] curL = new double[3], curM = new double[3];
                            // Measures the mean absolute tilt of U and of V against each of the
                            // three mass axes. Pasangkan turns these into an axis index for U and
                            // for V, where a negative index means no axis.
                            for (int a = 0; a < 3; a++)
                            {
                                curL[a] = Mutlak(doc, Grid(curSys, i), true, massaX[a]);
                                curM[a] = Mutlak(doc, Grid(curSys, i), false, massaX[a]);
                            }
                            int[] jajaran = GridTegak.Pasangkan(curL, curM);

                            List<bool> kelompok = new List<bool>();
                            List<double[]> sumbuPasangan = new List<double[]>(), awal = new List<double[]>();
                            // true means U and false means V. kelompok, sumbuPasangan and awal
                            // stay index-aligned for Luruskan and the report.
                            foreach (bool k in new bool[] { true, false })
                            {
                                // Arah grid yang tidak mendapat pasangan sumbu massa dilewati.
                                int a = k ? jajaran[0] : jajaran[1];
                                if (a < 0)
                                {
                                    rincian.Add(new string[] { nama, (i + 1).ToString(), k ? Lang.T("Grid U") : Lang.T("Grid V"), "-", "-",
                                        Lang.T("Tidak ada garis yang bisa diukur - dilewati") });
                                    dilewati++;
                                    continue;
                                }
                                kelompok.Add(k);
                                sumbuPasangan.Add(massaX[a]);
                                awal.Add(Ukur(doc, Grid(curSys, i), k, massaX[a]));
                            }
                            if (kelompok.Count == 0) continue;
                            bool perluSetel = false;
                            // Tuning runs only if some paired direction starts with a mean
                            // absolute tilt above TOL; otherwise the face's angles stay untouched.
                            foreach (double[] b in awal) if (b != null && b[0] > GridTegak.TOL) perluSetel = true;

                            double[][] jacob = null;
                            string gagalSetel = null;
                            if (perluSetel)
                            {
                                // An exception during tuning becomes this face's result text
                                // instead of aborting the transaction.
                                try { jacob = Luruskan(doc, curSys, i, kelompok, sumbuPasangan); }
                                catch (Exception ex) { gagalSetel = ex.Message; }
                            }

                            List<string> ket = new List<string>();
                            for (int a = 0; a < kelompok.Count; a++)
                            {
                                bool un = kelompok[a];
                                int sumbuA = un ? jajaran[0] : jajaran[1];
                                string nP = un ? Lang.T("Grid U") : Lang.T("Grid V");
                                // Axis index 2 is labelled flat; indices 0 and 1 are labelled
                                // parallel to mass X or Y.
                                string ciri = nP + " (" + (sumbuA != 2 ? Lang.F("sejajar {0} massa", NAMA_SUMBU[sumbuA]) : Lang.T("datar")) + ")";
                                double[] lama = awal[a], baru = Ukur(doc, Grid(curSys, i), un, sumbuPasangan[a]);
                                if (lama == null || baru == null)
                                {
                                    rincian.Add(new string[] { nama, (i + 1).ToString(), ciri, "-", "-",
                                        Lang.T("Tidak ada garis yang bisa diukur - dilewati") });
                                    dilewati++;
                                    continue;
                                }
                                // True when Grid 1 or Grid 2 moved this direction by more than
                                // RESPONS in the last Jacobian.
                                bool cobaSaja = jacob != null && jacob.Length > a &&
                                    (Math.Abs(jacob[a][0]) > GridTegak.RESPONS || Math.Abs(jacob[a][1]) > GridTegak.RESPONS);
                                string hasil;
                                // The order of checks decides the outcome. Already straight comes
                                // first, then a tuning exception, then straight now. Next comes a
                                // spread above 1 degree with a centred mean, so no single angle
                                // can straighten every line. Then comes a measured lack of
                                // response, and last an improvement that still falls short.
                                if (lama[0] <= GridTegak.TOL) { hasil = Lang.T("Sudah tegak lurus"); sudahLurus++; }
                                else if (gagalSetel != null) { hasil = gagalSetel; gagal++; }
                                else if (baru[0] <= GridTegak.TOL) { hasil = Lang.T("Diluruskan"); beres++; }
                                else if (baru[3] - baru[2] > 1 && Math.Abs(baru[1]) <= GridTegak.TOL)
                                {
                                    hasil = Lang.F("Garis bidang ini menyebar {0} sampai {1} derajat - satu sudut grid memutar semuanya bersama, jadi tidak bisa lurus semua. Diambil tengahnya.",
                                        D(baru[2]), D(baru[3]));
                                    gagal++;
                                }
                                else if (jacob != null && jacob.Length > a && !cobaSaja)
                                { hasil = Lang.T("Sudut Grid 1 maupun Grid 2 tidak menggerakkan garis ini - Revit menolak"); gagal++; }
                                else { hasil = Lang.F("Lebih lurus, sisa miring masih di atas {0} derajat", 0.5d.ToString(CultureInfo.InvariantCulture)); gagal++; }
                                rincian.Add(new string[] { nama, (i + 1).ToString(), ciri, D(lama[0]), D(baru[0]), hasil });
                                ket.Add(Lang.F("{0}: miring bertanda {1} -> {2}, sebaran {3} sampai {4}",
                                    ciri, D(lama[1]), D(baru[1]), D(baru[2]), D(baru[3])) +
                                    (jacob == null || jacob.Length <= a ? "" : "; " + Lang.F("respons ke sudut Grid 1 / Grid 2 = {0} / {1}", jacob[a][0].ToString("0.00", CultureInfo.InvariantCulture), jacob[a][1].ToString("0.00", CultureInfo.InvariantCulture))));
                            }
                            // The final angles are converted from radians to degrees for the log.
                            CurtainGrid cg = Grid(curSys, i);
                            laporan.Add("[INFO] " + Lang.F("{0} bidang {1}: sudut akhir Grid 1 = {2}, Grid 2 = {3} derajat.", nama, i + 1,
                                D(cg.Grid1Angle * 180.0 / Math.PI), D(cg.Grid2Angle * 180.0 / Math.PI)) + " " + string.Join(" | ", ket.ToArray()));
                        }
                    }
                    t.Commit();
                    // Set only after Commit, so Execute reports success once changes are really
                    // written.
                    Ui.Wrote = true;
                }
                catch (HitungGagal ex)
                {
                    // A HitungGagal exception rolls back and ends as Cancelled with its own
                    // message; other exceptions end as Failed and pass their message to Revit
                    // through msg.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    Ui.Error(ex);
                    return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    msg = ex.Message;
                    Ui.Error("Gagal, semua perubahan dibatalkan.", ex);
                    return Result.Failed;
                }
            }
            // The count of directions still tilted goes in the log, and the per-row reasons are in
            // the Hasil column.
            if (gagal > 0) laporan.Add("[PERIKSA] " + Lang.F("{0} keluarga garis belum lurus - lihat kolom Hasil.", gagal));
            laporan.Add("[INFO] " + Lang.T("Sudut per bidang ditulis langsung ke grid bidangnya. Kalau Angle curtain system diubah lagi di Properties, Revit bisa menimpa sudut ini - jalankan fitur ini lagi sesudahnya."));
            string ringkasan = Lang.F("{0} keluarga garis diluruskan, {1} sudah lurus, {2} belum berhasil, {3} dilewati.",
                beres, sudahLurus, gagal, dilewati);
            Ui.ShowTable(JUDUL, new string[] { "Curtain system", "Bidang", "Grid (sasaran)",
                "Miring sebelum (derajat)", "Miring sesudah (derajat)", "Hasil" }, rincian, ringkasan, laporan);
            return Result.Succeeded;
        }

        /// <summary>
        /// Indexed by the same axis numbers that Sumbu and Pasangkan use.
        /// </summary>
        private static readonly string[] NAMA_SUMBU = { "X", "Y", "Z" };

        /// <summary>
        /// Only curtain system elements can be picked; AllowReference returns false, so sub-element
        /// references are rejected.
        /// </summary>
        private sealed class SaringCS : ISelectionFilter
        {
            public bool AllowElement(Element e) { return e is CurtainSystem; }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }
}
