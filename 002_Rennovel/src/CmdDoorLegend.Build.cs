/*
 * Builds the door schedule sheets: a static constructor sets up the row and field name tables,
 * FrameRatio and Paper work out the paper and the title-block frame, PurgeTargets and CloseViews
 * find and close the previous run's sheets, legends and schedules, and Build ties it all together
 * inside an already open transaction. Build purges old output, fills one card per door group in
 * the seed legend, measures each card in paper millimetres, asks DoorPlanServer how to split the
 * cards into rows and pages, then draws each page's table with DrawCard and places the legend and
 * cell schedules on a sheet. FrameRatio and CloseViews run outside any transaction, before Build.
 * Each table cell is a separate schedule from CellSchedule, filtered down to one card's type and
 * group values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    // Penjahit Gambar Schedule Pintu: teks tetap tabel, bingkai kop dari family title block, kertas sheet,
    // pembersihan hasil jalan sebelumnya, dan pembangun utama di dalam transaksi (Build).
    public partial class CmdDoorLegend : IExternalCommand
    {
        /// <summary>
        /// Revit works in feet, so half a millimetre becomes 0.5 / 304.8 ft; it is the slack for
        /// "same X or Y" tests on frame lines and for the paper-bounds checks.
        /// </summary>
        const double TOL_FT = 0.5 / 304.8;    // setengah milimeter, untuk garis yang dianggap tegak/mendatar
        /// <summary>
        /// Applied on each side: Build adds it to Left and Top and takes 2 × 10 mm off TableW and
        /// AvailH.
        /// </summary>
        const double SELA_BINGKAI = 10;       // mm, tabel disisakan sejauh ini dari garis bingkai kop

        /// <summary>
        /// Runs once, before the class's static tables are first used, so every command run sees
        /// the same arrays.
        /// </summary>
        static CmdDoorLegend()
        {
            // Pemisah isi bidang di kunci kelompok pintu: karakter kendali yang tidak muncul di isi parameter.
            PISAH = ((char)0x1F).ToString();
            // Baris parameter bawaan tabel, atas ke bawah; tiap baris boleh memakai nama field pengganti.
            ROW_FIELD = new string[][] {
                new[] { "Width" }, new[] { "Height" }, new[] { "Frame Material", "Frame Type" },
                new[] { "Finish" }, new[] { "Fire Rating" }, new[] { "Comments", "Type Comments" } };
            // Paired by index with ROW_FIELD (six entries each), so the two arrays must keep the
            // same length and order.
            ROW_LABEL = new[] { "WIDTH", "HEIGHT", "FRAME", "FINISH", "FIRE RATING", "REMARKS" };
            // Field yang wajib: isi baris TYPE, jumlah pintu, dan penyaring tipe tiap schedule.
            F_KEYNOTE = new[] { "Keynote", "Type Mark" };
            // Like F_KEYNOTE, these candidate lists are handed to Pick with the job's field map in
            // DrawCard and CellSchedule.
            F_COUNT = new[] { "Count" };
            F_TYPE = new[] { "Type", "Type Name" };
        }

        // ================================================================= bingkai kop

        /// <summary>
        /// Bingkai kop dibaca dari family title block-nya (dibuka hanya untuk dibaca, lalu ditutup tanpa disimpan).
        /// Kertas = Sheet Width/Height tipe kop bila semua garis berada di dalamnya (titik asal family di sudut kiri
        /// bawah kertas), selain itu luas seluruh garisnya. Bingkai = garis panjang (setengah ukuran kertas atau lebih)
        /// terluar yang masih di dalam tepi kertas, di keempat sisi. Hasilnya jarak bingkai dari tepi kertas sebagai
        /// pecahan ukuran kertas. Harus dipanggil di luar transaksi.
        /// </summary>
        internal static bool FrameRatio(Document doc, FamilySymbol tb, out double left, out double right,
            out double top, out double bottom, out string why)
        {
            // Outputs start at zero; the incomplete-frame branch below resets them too, so a false
            // return from these checks leaves all four ratios at 0.
            left = right = top = bottom = 0;
            why = "";
            Family fam = null;
            try { fam = tb == null ? null : tb.Family; } catch { }
            if (fam == null) { why = Lang.T("family title block-nya tidak ditemukan"); return false; }
            Document fd = null;
            try
            {
                // EditFamily opens a separate family document; the finally block closes it on
                // every return path.
                try { fd = doc.EditFamily(fam); }
                catch (Exception ex) { why = Lang.F("family title block tidak dapat dibuka: {0}", ex.Message); return false; }
                List<Line> garis = new List<Line>();
                // Only CurveElements whose curve is a Line are kept; arcs and other curves play no
                // part in the paper or frame search.
                foreach (Element e in new FilteredElementCollector(fd).OfClass(typeof(CurveElement)).ToElements())
                {
                    Line l = null;
                    try { l = ((CurveElement)e).GeometryCurve as Line; } catch { }
                    if (l != null) garis.Add(l);
                }
                if (garis.Count == 0) { why = Lang.T("family title block tidak memuat garis"); return false; }
                // The overall extent of all line endpoints is the fallback paper when the Sheet
                // Width/Height check below fails.
                double x0 = garis.Min(l => Math.Min(l.GetEndPoint(0).X, l.GetEndPoint(1).X));
                double x1 = garis.Max(l => Math.Max(l.GetEndPoint(0).X, l.GetEndPoint(1).X));
                double y0 = garis.Min(l => Math.Min(l.GetEndPoint(0).Y, l.GetEndPoint(1).Y));
                double y1 = garis.Max(l => Math.Max(l.GetEndPoint(0).Y, l.GetEndPoint(1).Y));
                double w = UkuranKop(tb, BuiltInParameter.SHEET_WIDTH, "Sheet Width");
                double h = UkuranKop(tb, BuiltInParameter.SHEET_HEIGHT, "Sheet Height");
                // Example: a sheet type 841 × 594 mm whose lines all lie within 0..w and 0..h
                // (half a millimetre of slack) snaps the paper to (0,0)-(w,h), so an inner frame
                // gives non-zero ratios; any line outside it makes the outermost lines the paper
                // edge.
                if (w > 0 && h > 0 && x0 >= -TOL_FT && y0 >= -TOL_FT && x1 <= w + TOL_FT && y1 <= h + TOL_FT)
                { x0 = 0; y0 = 0; x1 = w; y1 = h; }
                double pw = x1 - x0, ph = y1 - y0;
                // Also guards the divisions by pw and ph below.
                if (pw <= TOL_FT || ph <= TOL_FT) { why = Lang.T("garis family title block tidak membentuk kertas"); return false; }

                List<double> tegak = new List<double>(), datar = new List<double>();
                foreach (Line l in garis)
                {
                    XYZ a = l.GetEndPoint(0), b = l.GetEndPoint(1);
                    // Vertical means X differs by under half a millimetre and the line spans at
                    // least half the paper height; its X is recorded. Horizontals are tested the
                    // same way against half the width.
                    if (Math.Abs(a.X - b.X) < TOL_FT && Math.Abs(a.Y - b.Y) >= ph / 2) tegak.Add(a.X);
                    else if (Math.Abs(a.Y - b.Y) < TOL_FT && Math.Abs(a.X - b.X) >= pw / 2) datar.Add(a.Y);
                }
                // Positions must lie strictly inside the paper edge, so the border line at x0/x1
                // or y0/y1 is dropped; the remaining minimum and maximum are the two frame sides.
                List<double> kiri = tegak.Where(x => x > x0 + TOL_FT && x < x1 - TOL_FT).ToList();
                List<double> bawah = datar.Where(y => y > y0 + TOL_FT && y < y1 - TOL_FT).ToList();
                if (kiri.Count == 0 || bawah.Count == 0)
                { why = Lang.T("tidak ada garis bingkai di dalam tepi kertas"); return false; }
                // Example: pw = 841 mm with verticals 20 mm and 831 mm from x0 gives left = 20/841
                // ≈ 0.0238 and right = 10/841 ≈ 0.0119.
                left = (kiri.Min() - x0) / pw;
                right = (x1 - kiri.Max()) / pw;
                bottom = (bawah.Min() - y0) / ph;
                top = (y1 - bawah.Max()) / ph;
                // Satu garis di tiap arah belum membentuk bingkai: sisi seberangnya jatuh di tepi kertas.
                if (kiri.Max() - kiri.Min() < TOL_FT || bawah.Max() - bawah.Min() < TOL_FT)
                {
                    left = right = top = bottom = 0;
                    why = Lang.T("garis bingkai kop tidak lengkap di keempat sisi");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                return false;
            }
            finally
            {
                // Closed without saving so the title block family in the project is left
                // unchanged.
                if (fd != null) { try { fd.Close(false); } catch { } }
            }
        }

        /// <summary>
        /// Tries the built-in parameter, then the named one; returns the value in feet only when it
        /// is stored as a double, otherwise 0, which every caller treats as "unknown".
        /// </summary>
        static double UkuranKop(Element e, BuiltInParameter bip, string nama)
        {
            try
            {
                Parameter p = e.get_Parameter(bip) ?? e.LookupParameter(nama);
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            catch { }
            return 0;
        }

        // Kertas sheet dari title block yang terpasang: sudut kiri atas (ox, oy) serta tepi kanan dan bawah, dalam
        // kaki sheet. Kotak instance kop dipakai bila ada; selain itu letak kop dan ukuran kertasnya.
        static bool Paper(Document doc, ViewSheet sheet, out double ox, out double oy, out double right, out double bottom)
        {
            // Results are in sheet feet: ox and oy are the top-left corner, right and bottom the
            // opposite edges. Only the first title block the collector returns on the sheet is
            // used.
            ox = oy = right = bottom = 0;
            Element tb = null;
            try
            {
                tb = new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType().ToElements().FirstOrDefault();
            }
            catch { }
            if (tb == null) return false;
            BoundingBoxXYZ bb = null;
            try { bb = tb.get_BoundingBox(sheet); } catch { }
            // The instance's bounding box in the sheet is preferred when it is wider and taller
            // than half a millimetre.
            if (bb != null && bb.Max.X - bb.Min.X > TOL_FT && bb.Max.Y - bb.Min.Y > TOL_FT)
            {
                // Build turns these into millimetres as (right - ox) / MM and (oy - bottom) / MM.
                ox = bb.Min.X; oy = bb.Max.Y; right = bb.Max.X; bottom = bb.Min.Y;
                return true;
            }
            // Fallback order for the size: instance parameters, then type parameters, then the
            // sheet outline.
            Element tipe = doc.GetElement(tb.GetTypeId());
            double w = UkuranKop(tb, BuiltInParameter.SHEET_WIDTH, "Sheet Width"), h = UkuranKop(tb, BuiltInParameter.SHEET_HEIGHT, "Sheet Height");
            if (w <= 0 && tipe != null) w = UkuranKop(tipe, BuiltInParameter.SHEET_WIDTH, "Sheet Width");
            if (h <= 0 && tipe != null) h = UkuranKop(tipe, BuiltInParameter.SHEET_HEIGHT, "Sheet Height");
            if (w <= 0 || h <= 0)
            {
                BoundingBoxUV o = sheet.Outline;
                w = o.Max.U - o.Min.U; h = o.Max.V - o.Min.V;
            }
            if (w <= 0 || h <= 0) return false;
            XYZ asal = XYZ.Zero;
            LocationPoint lp = tb.Location as LocationPoint;
            if (lp != null) asal = lp.Point;
            // The location point is taken as the lower-left corner, so the top edge is its Y plus
            // the height; with no point the origin is used.
            ox = asal.X; bottom = asal.Y; right = asal.X + w; oy = asal.Y + h;
            return true;
        }

        // ================================================================= hasil jalan sebelumnya

        // Hasil jalan sebelumnya: sheet bernama sheetName, legend yang ditempel di sana (kecuali legend bibit), dan
        // schedule yang ditempel di sana.
        static HashSet<long> PurgeTargets(Document doc, string sheetName, ElementId keepLegend,
            out int nSheets, out int nViews, out int nSchedules)
        {
            // One set collects sheet, legend and schedule ids together, so an element reached
            // through two matching sheets is counted and deleted once.
            nSheets = nViews = nSchedules = 0;
            HashSet<long> ids = new HashSet<long>();
            // The seed legend's id is excluded so it survives the purge and can be filled again.
            long simpan = Util.Eid(keepLegend);
            foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                // Every non-template sheet whose trimmed name matches, ignoring case, is a target,
                // not just the first.
                if (s.IsTemplate || !string.Equals(SafeName(s).Trim(), sheetName, StringComparison.OrdinalIgnoreCase)) continue;
                if (ids.Add(Util.Eid(s.Id))) nSheets++;
                // Collects the elements owned by that sheet view: its viewports and schedule
                // instances.
                foreach (Element e in new FilteredElementCollector(doc, s.Id).ToElements())
                {
                    Viewport vp = e as Viewport;
                    ScheduleSheetInstance si = e as ScheduleSheetInstance;
                    if (vp != null)
                    {
                        View v = doc.GetElement(vp.ViewId) as View;
                        // Only legend views are taken; other views placed on the sheet are left
                        // alone.
                        if (v != null && v.ViewType == ViewType.Legend && Util.Eid(v.Id) != simpan && ids.Add(Util.Eid(v.Id))) nViews++;
                    }
                    else if (si != null && ids.Add(Util.Eid(si.ScheduleId))) nSchedules++;
                }
            }
            return ids;
        }

        // Tab view yang akan dihapus ditutup lebih dulu (di luar transaksi). View aktif yang ikut terhapus diganti dulu
        // ke view lain yang tetap ada, karena Revit tidak menutup tab terakhir.
        internal static int CloseViews(UIDocument ud, Document d, HashSet<long> ids)
        {
            // Returns how many open tabs were closed.
            if (ud == null || ids == null || ids.Count == 0) return 0;
            View aktif = null;
            try { aktif = ud.ActiveView; } catch { }
            if (aktif != null && ids.Contains(Util.Eid(aktif.Id)))
            {
                View ganti = null;
                // An already open view outside the delete set is preferred; otherwise the first
                // printable non-template view that is not a schedule or browser, in collector
                // order.
                foreach (UIView u in ud.GetOpenUIViews())
                    if (!ids.Contains(Util.Eid(u.ViewId))) { ganti = d.GetElement(u.ViewId) as View; if (ganti != null) break; }
                if (ganti == null)
                    ganti = new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>()
                        .FirstOrDefault(v => !v.IsTemplate && v.CanBePrinted && !ids.Contains(Util.Eid(v.Id))
                            && v.ViewType != ViewType.Schedule && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.SystemBrowser);
                if (ganti != null) ud.ActiveView = ganti;
            }
            int n = 0;
            // Open views are read again after the active view may have changed, so the list
            // reflects current tabs; a failed Close is skipped and not counted.
            foreach (UIView u in ud.GetOpenUIViews())
            {
                if (!ids.Contains(Util.Eid(u.ViewId))) continue;
                try { u.Close(); n++; } catch { }
            }
            return n;
        }

        // ================================================================= pembangun

        /// <summary>
        /// Pembangun di dalam transaksi yang sudah terbuka: buang hasil lama, siapkan legend bibit, isi satu kartu per
        /// kelompok pintu, ukur kartunya, minta susunan baris dan halaman (door-susun), lalu per halaman gambar tabel,
        /// buat schedule tiap sel, sheet baru dengan legend dan schedulenya. made = sheet pertama. Hasilnya ringkasan
        /// untuk tabel laporan.
        /// </summary>
        static string Build(Document d, Job job, Lay lo, List<string> log, List<string[]> lp, out ElementId made)
        {
            // Stays invalid if anything throws before the first sheet is created.
            made = ElementId.InvalidElementId;
            int S = lo.Scale;
            // Stored on the job because Measure and DrawCard read j.TextH rather than recomputing
            // it.
            job.TextH = TextHOf(job.Tnt);
            double th = job.TextH;
            // The same default name drives the purge, so a rerun finds the sheets of the previous
            // run.
            string sheetName = job.SheetName.Length > 0 ? job.SheetName : "Door Schedule";

            // 1) hasil jalan sebelumnya
            if (job.Purge)
            {
                int pN, pV, pS;
                HashSet<long> lama = PurgeTargets(d, sheetName, job.SeedLegend.Id, out pN, out pV, out pS);
                int hapus = 0;
                foreach (long id in lama)
                {
                    ElementId eid = Util.NewEid(id);
                    // Ids that no longer resolve are skipped; hapus counts actual deletions, while
                    // the log reports the counts found by PurgeTargets.
                    if (d.GetElement(eid) == null) continue;
                    try { d.Delete(eid); hapus++; } catch { }
                }
                if (hapus > 0)
                    log.Add("[SELESAI] " + Lang.F("Hasil jalan sebelumnya dihapus: {0} sheet, {1} legend, {2} schedule.", pN, pV, pS));
            }

            // latar teks transparan supaya garis tabel tidak tertutup
            foreach (TextNoteType t in new[] { job.Tnt, job.TitleTnt })
            {
                try
                {
                    Parameter bg = t == null ? null : t.get_Parameter(BuiltInParameter.TEXT_BACKGROUND);
                    // Written only when the value differs, so types already set are not modified;
                    // null types are skipped.
                    if (bg != null && !bg.IsReadOnly && bg.AsInteger() != 1) bg.Set(1);
                }
                catch { }
            }

            // 2) legend bibit dan kartunya
            Kemajuan.Tahap("Menyiapkan legend dan kartu", 0.05, 0.3);
            List<Element> seeds;
            Prepare(d, job.SeedLegend, job.LegendName, S, out seeds, log);
            // Without components in the seed legend there is nothing to copy into cards, so Build
            // stops here by throwing.
            if (seeds.Count == 0) throw new InvalidOperationException(Lang.T("Legend contohnya tidak memuat legend component."));
            List<Card> kartu = new List<Card>();
            // Cards keep the order of job.Groups; the page split below takes consecutive ranges in
            // that order.
            foreach (Grp g in job.Groups) kartu.Add(new Card { G = g });
            string firstWhy = null;
            // All cards go into the seed legend as one page first; cards that end up on later
            // pages are cleared and refilled in their own legends further down. firstWhy keeps the
            // first problem reported.
            Fill(d, job, job.SeedLegend, seeds, new List<List<Card>> { kartu }, log, ref firstWhy);
            if (firstWhy != null) log.Add("[PERIKSA] " + Lang.F("Sebagian gambar kartu belum sempurna: {0}.", firstWhy));
            // Regenerate so the component bounding boxes read by Measure are current.
            d.Regenerate();

            // 3) ukuran kartu di kertas (mm)
            double gDim = GapDim(job, th), gFree = GapFree(th), gap = ViewGap(job);
            double bar = th * BOX;
            // job.Groups must be non-empty here, since Max throws on an empty sequence; the
            // largest door count sets one count-cell width shared by every card.
            int maxN = job.Groups.Max(g => g.N);
            double countW = CountCellW(job.Tnt, th, maxN);
            List<string> label = new List<string> { "TYPE", "SHAPE" };
            label.AddRange(job.Labels);
            // The label column fits the widest of TYPE, SHAPE and the job's row labels, plus an
            // inset each side.
            lo.LabelW = label.Max(s => TextW(s, job.Tnt, th)) + 2 * INSET;
            lo.TypeH = bar + 2 * INSET;
            lo.DataH = bar + 2 * INSET;
            CardMeasure ukur = new CardMeasure { pad = gap, padS = gap, L = lo };
            // Every card is measured before any width is taken, because Width reads the measured
            // sizes.
            foreach (Card c in kartu) Measure(d, job, c, S, gap, gDim, gFree, countW);
            foreach (Card c in kartu) c.W = ukur.Width(c);

            // 4) sheet pertama: kertas dan bingkai menentukan ruang tabel
            Kemajuan.Tahap("Menyusun halaman", 0.3, 0.4);
            string noPertama = job.SheetNo.Length > 0 ? job.SheetNo : "A101";
            // If the requested number is already taken, NextSheetNo supplies the next one.
            ViewSheet sheet = NewSheet(d, job.TitleBlock, Terpakai(d, noPertama) ? NextSheetNo(d, noPertama) : noPertama, sheetName);
            made = sheet.Id;
            double ox, oy, pr, pb;
            // An 841 × 594 mm paper is assumed when Paper cannot read the sheet.
            double kertasW = 841, kertasH = 594;
            if (Paper(d, sheet, out ox, out oy, out pr, out pb)) { kertasW = (pr - ox) / MM; kertasH = (oy - pb) / MM; }
            // With no readable frame the ratios become zero, so the table sits only SELA_BINGKAI
            // from the paper edge.
            if (!job.AutoFrame)
            {
                job.LR = job.RR = job.TR = job.BR = 0;
                log.Add("[PERIKSA] " + Lang.F("Bingkai kop tidak terbaca ({0}), jadi tabel disisakan {1} mm dari tepi kertas.", job.FrameWhy, F(SELA_BINGKAI)));
            }
            // Example: kertasW 841 and LR 0.0238 give Left = 20 + 10 = 30 mm; with RR 0.0119,
            // TableW = 841 × 0.9643 − 20 ≈ 791 mm.
            lo.Left = kertasW * job.LR + SELA_BINGKAI;
            lo.Top = kertasH * job.TR + SELA_BINGKAI;
            lo.TableW = kertasW * (1 - job.LR - job.RR) - 2 * SELA_BINGKAI;
            lo.AvailH = kertasH * (1 - job.TR - job.BR) - 2 * SELA_BINGKAI;
            // Room for the title is reserved only when a title is set.
            double titleH = job.Title.Length > 0 ? TextHOf(job.TitleTnt) * BOX + GAP : 0;
            double[] lebar = kartu.Select(c => c.W).ToArray();
            double[] tinggi = kartu.Select(c => c.CompH + ukur.pad + ukur.padS).ToArray();
            // From the plan, Halaman holds the row count per page and Baris the card count per
            // row, both in sequence; PerBaris, Perlu and Muat are only reported.
            DoorPlan rencana = DoorPlanServer(lebar, tinggi, lo.TableW, lo.TypeH, lo.DataH, GAP, lo.AvailH, titleH,
                job.RowField.Length, lo.PerRow);
            if (rencana.PerBaris > lo.PerRow)
                log.Add("[INFO] " + Lang.F("Kertasnya masih muat, jadi jumlah kolom dinaikkan dari {0} menjadi {1}.", lo.PerRow, rencana.PerBaris));
            // Half a millimetre of slack before warning that a row is taller than the frame
            // allows.
            if (rencana.Perlu > lo.AvailH + 0.5)
                log.Add("[PERIKSA] " + Lang.F("Satu baris kartu butuh {0} mm, lebih dari jatah {1} mm di dalam bingkai kop. Perbesar angka skala legend supaya gambar pintunya mengecil.", F(Math.Round(rencana.Perlu, 1)), F(Math.Round(lo.AvailH, 1))));

            // kartu -> baris -> halaman menurut rencana
            List<List<List<Card>>> halaman = new List<List<List<Card>>>();
            // k walks the cards and b walks Baris across all pages. Example: Halaman {2, 1} with
            // Baris {3, 3, 2} gives page 1 cards 0–2 and 3–5, page 2 cards 6–7. The Baris totals
            // must not exceed the card count or GetRange throws.
            int k = 0, b = 0;
            foreach (int nBaris in rencana.Halaman)
            {
                List<List<Card>> hal = new List<List<Card>>();
                for (int i = 0; i < nBaris; i++, b++)
                {
                    hal.Add(kartu.GetRange(k, rencana.Baris[b]));
                    k += rencana.Baris[b];
                }
                halaman.Add(hal);
            }
            if (halaman.Count > 1)
                log.Add("[INFO] " + Lang.F("{0} kartu dibagi ke {1} sheet, paling banyak {2} kartu sehalaman.", kartu.Count, halaman.Count, rencana.Muat));

            // komponen kartu halaman berikutnya dipindah ke legend lanjutan masing-masing
            List<View> legends = new List<View> { job.SeedLegend };
            // These cards' components were placed in the seed legend by the first Fill; they are
            // deleted and Comps/Kinds emptied so the refill in their own legend starts clean.
            foreach (List<List<Card>> hal in halaman.Skip(1))
                foreach (List<Card> band in hal)
                    foreach (Card c in band)
                    {
                        foreach (Element e in c.Comps) { try { d.Delete(e.Id); } catch { } }
                        c.Comps.Clear(); c.Kinds.Clear();
                    }
            // One extra legend per page after the first, so legends[p] matches halaman[p].
            for (int p = 1; p < halaman.Count; p++)
            {
                List<Element> bibit;
                View lg = ExtraLegend(d, job.SeedLegend, out bibit, log);
                if (lg == null) throw new InvalidOperationException(Lang.T("Legend lanjutan untuk halaman berikutnya tidak dapat dibuat."));
                string why2 = null;
                Fill(d, job, lg, bibit, halaman[p], log, ref why2);
                legends.Add(lg);
            }
            d.Regenerate();

            // 5) tiap halaman: gambar tabel, schedule sel, sheet
            int nBand = 0, nKartu = 0, nText = 0, nDim = 0, nSched = 0;
            string sheetNo = sheet.SheetNumber;
            for (int p = 0; p < halaman.Count; p++)
            {
                // Progress 0.4–0.95 is split evenly per page; with two pages, page 1 covers
                // 0.4–0.675 and page 2 0.675–0.95.
                Kemajuan.Tahap(Lang.F("Menggambar halaman {0}", p + 1), 0.4 + 0.55 * p / halaman.Count, 0.4 + 0.55 * (p + 1) / halaman.Count);
                View lg = legends[p];
                if (p > 0)
                {
                    // Page 0 uses the sheet made earlier; each later page takes the number after
                    // the previous sheet's.
                    sheetNo = NextSheetNo(d, sheetNo);
                    sheet = NewSheet(d, job.TitleBlock, sheetNo, sheetName);
                }
                List<Cell> cells = new List<Cell>();
                double y = 0;
                // The title is centred in its reserved strip; y runs negative downward, so drawing
                // continues at −titleH.
                if (titleH > 0)
                {
                    Text(d, lg, job.TitleTnt, S, 0, -titleH / 2 + GAP / 2, TextHOf(job.TitleTnt), job.Title, HorizontalTextAlignment.Left);
                    nText++;
                    y = -titleH;
                }
                foreach (List<Card> band in halaman[p])
                {
                    nBand++;
                    // Every card in a row shares the tallest picture plus both pads, so the row's
                    // lines stay straight.
                    double tinggiGambar = band.Max(c => c.CompH) + ukur.pad + ukur.padS;
                    double tinggiBand = lo.TypeH + tinggiGambar + job.RowField.Length * lo.DataH;
                    double x = 0;
                    int ke = 0;
                    foreach (Card c in band)
                    {
                        nKartu++; ke++;
                        // x starts at 0 for each row, which tells DrawCard to draw the first
                        // card's left line; x then advances by each card width.
                        nText += DrawCard(d, lg, job, lo, c, S, x, y, tinggiGambar, countW, gap, gDim, gFree, cells, sheetName, log, ref nDim);
                        lp.Add(new[] { nBand.ToString(CultureInfo.InvariantCulture), ke.ToString(CultureInfo.InvariantCulture),
                            NamaTipe(c.G.Type), c.G.Distinct(), F(Math.Round(c.W, 1)) });
                        x += c.W;
                    }
                    // garis mendatar baris tabel selebar seluruh kartu baris ini
                    List<double> batas = new List<double> { y, y - lo.TypeH, y - lo.TypeH - tinggiGambar };
                    for (int r = 1; r <= job.RowField.Length; r++) batas.Add(y - lo.TypeH - tinggiGambar - r * lo.DataH);
                    foreach (double gy in batas) Line(d, lg, job.Gs, S, 0, gy, x, gy);
                    y -= tinggiBand + GAP;
                }
                d.Regenerate();
                // After the last row y is −(height + GAP), so adding GAP back gives the table
                // height; one row of 100 mm with no title gives 100.
                double tableH = -(y + GAP);
                nSched += cells.Count;
                Place(d, sheet, lg, cells, tableH, th, lo, S, log);
            }

            log.Add("[SELESAI] " + Lang.F("{0} kartu tipe pintu digambar dalam {1} baris di {2} sheet, dengan {3} schedule hidup, {4} teks, dan {5} dimensi.",
                nKartu, nBand, halaman.Count, nSched, nText, nDim));
            return Lang.F("{0} kartu tipe pintu di sheet '{1}' ({2} halaman). Isi tiap sel adalah schedule, jadi tabelnya ikut berubah bila parameter pintunya diubah.",
                nKartu, sheetName, halaman.Count);
        }

        /// <summary>
        /// Report label "Family: Type", or just the type name when the family name is empty.
        /// </summary>
        static string NamaTipe(ElementType t)
        {
            string fam = "";
            try { fam = t.FamilyName ?? ""; } catch { }
            return fam.Length > 0 ? fam + ": " + SafeName(t) : SafeName(t);
        }

        /// <summary>
        /// Sheet numbers are compared ignoring case.
        /// </summary>
        static bool Terpakai(Document d, string no)
        {
            return new FilteredElementCollector(d).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Any(s => string.Equals(s.SheetNumber, no, StringComparison.OrdinalIgnoreCase));
        }

        static ViewSheet NewSheet(Document d, FamilySymbol tb, string no, string nama)
        {
            // A title block symbol must be active before a sheet can use it; Regenerate applies
            // the activation first.
            if (tb != null && !tb.IsActive) { tb.Activate(); d.Regenerate(); }
            ViewSheet s = ViewSheet.Create(d, tb == null ? ElementId.InvalidElementId : tb.Id);
            // If the number cannot be set, NextSheetNo picks another one.
            try { s.SheetNumber = no; } catch { s.SheetNumber = NextSheetNo(d, no); }
            s.Name = nama;
            return s;
        }

        // Ukuran tiap gambar kartu (mm kertas): kotak nyata komponen, tepi untuk dimensi dan label Inside/Outside,
        // lalu bentang susunan gambarnya (Span) dan lebar isi sel nilainya.
        static void Measure(Document d, Job j, Card c, int S, double gap, double gDim, double gFree, double countW)
        {
            // One entry per component in each size array; Span and Width later read these arrays.
            int n = c.Comps.Count;
            double th = j.TextH, bar = th * BOX;
            double dim = j.WantDims ? DIM_OFF + DIM_EXT + th : 0;
            c.Ws = new double[n]; c.Hs = new double[n]; c.Rw = new double[n]; c.Rh = new double[n];
            c.Lm = new double[n]; c.Tm = new double[n];
            for (int i = 0; i < n; i++)
            {
                BoundingBoxXYZ bb = null;
                try { bb = c.Comps[i].get_BoundingBox(j.SeedLegend); } catch { }
                // Bounding boxes come from the seed legend in model feet; dividing by S × MM gives
                // paper millimetres at scale 1:S.
                double w = bb == null ? 0 : (bb.Max.X - bb.Min.X) / (S * MM), h = bb == null ? 0 : (bb.Max.Y - bb.Min.Y) / (S * MM);
                // A component without a recorded kind is treated as "tampak".
                string kind = i < c.Kinds.Count ? c.Kinds[i] : "tampak";
                // Dimension room goes on the left and bottom only when dimensions are wanted.
                double kiri = dim, kanan = 0, atas = 0, bawah = dim;
                if (kind == "samping")
                {
                    // Side views need room for the "Inside" label on the left and "Outside" on the
                    // right.
                    kiri = Math.Max(dim, gDim + TextW("Inside", j.Tnt, th));
                    kanan = gFree + TextW("Outside", j.Tnt, th);
                }
                else if (kind == "denah")
                {
                    // Plan views reserve a text bar above and the larger of dimension room or gap
                    // plus bar below.
                    atas = gFree + bar;
                    bawah = Math.Max(dim, gDim + bar);
                }
                c.Rw[i] = w; c.Rh[i] = h; c.Lm[i] = kiri; c.Tm[i] = atas;
                // Rw/Rh are the bare drawing, Lm/Tm its offset inside the footprint, Ws/Hs the
                // full footprint with margins.
                c.Ws[i] = kiri + w + kanan; c.Hs[i] = atas + h + bawah;
            }
            Span(c, gap);
            // Vals[0] shares its row with the count cell, so countW is added to it alone; other
            // rows need only their text width.
            double nilai = TextW(c.G.Vals[0], j.Tnt, th) + 2 * INSET + countW;
            for (int r = 1; r < c.G.Vals.Length; r++) nilai = Math.Max(nilai, TextW(c.G.Vals[r], j.Tnt, th) + 2 * INSET);
            c.ValW = nilai;
        }

        // Satu kartu di legend: garis tegak, label baris, gambar pintu (dengan dimensi), dan sel schedule tiap baris.
        // Titik (x0, y0) = sudut kiri atas kartu dalam mm kertas relatif titik nol legend (y ke bawah negatif).
        static int DrawCard(Document d, View lg, Job j, Lay lo, Card c, int S, double x0, double y0, double tinggiGambar,
            double countW, double gap, double gDim, double gFree, List<Cell> cells, string sheetName, List<string> log, ref int nDim)
        {
            // All positions are in paper millimetres relative to the legend origin.
            double th = j.TextH;
            int nText = 0;
            double x1 = x0 + c.W, xl = x0 + lo.LabelW;
            double yGambar = y0 - lo.TypeH, yData = yGambar - tinggiGambar;
            double yBawah = yData - j.RowField.Length * lo.DataH;
            // garis kiri kartu hanya untuk kartu pertama baris; kartu berikutnya berbagi garis kanan kartu sebelumnya
            if (x0 <= 0) Line(d, lg, j.Gs, S, x0, y0, x0, yBawah);
            Line(d, lg, j.Gs, S, xl, y0, xl, yBawah);
            Line(d, lg, j.Gs, S, x1, y0, x1, yBawah);
            // Splits off the count cell in the TYPE row only.
            Line(d, lg, j.Gs, S, x1 - countW, y0, x1 - countW, y0 - lo.TypeH);

            // label baris
            List<string> label = new List<string> { "TYPE", "SHAPE" };
            label.AddRange(j.Labels);
            // Row centres in order TYPE, SHAPE, then each data row; labels index into this list,
            // so j.Labels needs as many entries as RowField.
            List<double> tengah = new List<double> { y0 - lo.TypeH / 2, yGambar - tinggiGambar / 2 };
            for (int r = 0; r < j.RowField.Length; r++) tengah.Add(yData - (r + 0.5) * lo.DataH);
            for (int i = 0; i < label.Count; i++)
            {
                Text(d, lg, j.Tnt, S, x0 + INSET, tengah[i], th, label[i], HorizontalTextAlignment.Left);
                nText++;
            }

            // baris TYPE: isi keynote dan jumlah pintunya
            string namaTipe = SafeName(c.G.Type);
            // The TYPE row holds two schedules: keynote from the label column to the count column,
            // and the count in the last countW millimetres.
            cells.Add(new Cell { Vs = CellSchedule(d, j, c, Pick(j.Fields, F_KEYNOTE), sheetName, namaTipe, "TYPE"), L = xl, R = x1 - countW, MidY = tengah[0], A = ScheduleHorizontalAlignment.Left });
            cells.Add(new Cell { Vs = CellSchedule(d, j, c, Pick(j.Fields, F_COUNT), sheetName, namaTipe, "COUNT"), L = x1 - countW, R = x1, MidY = tengah[0], A = ScheduleHorizontalAlignment.Right });
            // The number column is at least 2.5 text heights wide, or the width of the largest
            // count's digits, and "UNIT" follows it.
            double kolomAngka = Math.Max(TextW(Digits(j.Groups.Max(g => g.N)), j.Tnt, th), th * 2.5);
            Text(d, lg, j.Tnt, S, x1 - countW + INSET + kolomAngka + th * 0.5, tengah[0], th, "UNIT", HorizontalTextAlignment.Left);
            nText++;

            // baris SHAPE: gambar pintu di tengah selnya
            double cx = xl + (x1 - xl) / 2, cy = tengah[1];
            PlaceViews(d, lg, j, c, S, cx, cy, gap, th, gDim, gFree, ref nText);
            if (j.WantDims)
            {
                // Regenerate so the freshly placed views have geometry before MarkDims reads it.
                d.Regenerate();
                List<Pending> pend = new List<Pending>();
                foreach (Element comp in c.Comps) MarkDims(d, lg, comp, S, j.Inv, pend);
                foreach (Pending p in pend) if (MakeDim(d, lg, j.DimType, p)) nDim++;
            }

            // baris parameter
            for (int r = 0; r < j.RowField.Length; r++)
                cells.Add(new Cell { Vs = CellSchedule(d, j, c, j.RowField[r], sheetName, namaTipe, j.Labels[r]), L = xl, R = x1, MidY = tengah[r + 2], A = ScheduleHorizontalAlignment.Left });
            return nText;
        }

        // Schedule satu sel: satu field tampak, disaring ke tipe kartu ini (field tipe tersembunyi) dan ke isi pembeda
        // kelompoknya, tidak per elemen, tanpa judul dan kepala kolom.
        static ViewSchedule CellSchedule(Document d, Job j, Card c, string field, string sheetName, string namaTipe, string baris)
        {
            // Each cell gets its own door schedule; filters reduce it to this card's doors.
            ViewSchedule vs = ViewSchedule.CreateSchedule(d, new ElementId(BuiltInCategory.OST_Doors));
            ScheduleDefinition def = vs.Definition;
            // The indexer requires the field to exist, while the group filter fields below are
            // skipped when missing.
            ScheduleField isi = def.AddField(j.Fields[field]);
            ScheduleField tipe = def.AddField(j.Fields[Pick(j.Fields, F_TYPE)]);
            tipe.IsHidden = true;
            // The built-in type parameter is filtered by element id; any other type field by the
            // type name text.
            if (tipe.ParameterId == new ElementId(BuiltInParameter.ELEM_TYPE_PARAM))
                def.AddFilter(new ScheduleFilter(tipe.FieldId, ScheduleFilterType.Equal, c.G.Type.Id));
            else def.AddFilter(new ScheduleFilter(tipe.FieldId, ScheduleFilterType.Equal, namaTipe));
            for (int i = 0; i < c.G.FilterField.Count; i++)
            {
                SchedulableField sf;
                if (!j.Fields.TryGetValue(c.G.FilterField[i], out sf)) continue;
                ScheduleField saring = def.AddField(sf);
                saring.IsHidden = true;
                // An empty group value becomes a HasNoValue filter, so doors with that parameter
                // blank match.
                if (c.G.FilterValue[i].Length == 0) def.AddFilter(new ScheduleFilter(saring.FieldId, ScheduleFilterType.HasNoValue));
                else def.AddFilter(new ScheduleFilter(saring.FieldId, ScheduleFilterType.Equal, c.G.FilterValue[i]));
            }
            // Not itemized, so matching doors are grouped rather than listed one per row.
            def.IsItemized = false;
            def.ShowTitle = false;
            def.ShowHeaders = false;
            // Count fields align right, everything else left, matching the cell's alignment.
            try { isi.HorizontalAlignment = isi.FieldType == ScheduleFieldType.Count ? ScheduleHorizontalAlignment.Right : ScheduleHorizontalAlignment.Left; } catch { }
            string pembeda = c.G.FilterField.Count > 0 ? " (" + c.G.Distinct() + ")" : "";
            // The name joins sheet, type, group text and row label; UniqueViewName is given the
            // whole string.
            vs.Name = UniqueViewName(d, sheetName + " - " + namaTipe + pembeda + " - " + baris);
            return vs;
        }
    }
}
