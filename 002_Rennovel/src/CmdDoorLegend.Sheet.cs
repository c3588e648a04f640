/*
 * Builds door legend sheets in Revit. A legend view is trimmed down to its legend components and
 * given a name and scale. It is then placed on a sheet as a viewport, and schedule instances are
 * aligned to cells measured from the legend's real model origin on paper. View-direction options
 * for legend components are found either from elements of the same class as the current ElementId
 * value or by trying integer values in a rolled-back subtransaction, and they are written back
 * with a read-back check. Further sheet numbers and legends come from NextSheetNo and ExtraLegend,
 * and the seed helpers find, check and extract a .rvt seed project embedded in the assembly into
 * the user's application data folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Rennovel
{
    // COMMAND - DOOR LEGEND.
    //
    // Komponen legend pintu disiapkan di legend view, lalu legend itu beserta schedule captionnya ditempel ke sheet.
    public partial class CmdDoorLegend : IExternalCommand
    {
        // Nomor sheet berikutnya: angka di ujung nomor sebelumnya dinaikkan sampai nomornya belum terpakai di proyek.
        private static string NextSheetNo(Document doc, string prev)
        {
            // Sheets whose SheetNumber read throws give null and are filtered out. The set ignores
            // case, so "a101" counts as taken when "A101" exists.
            HashSet<string> used = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Select(s => { try { return s.SheetNumber; } catch { return null; } })
                .Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            // A null previous number is treated as empty, giving no prefix and no digits, so the
            // first candidate is "1".
            string value = prev ?? "";
            // The scan walks back over trailing digits only. For "A-105", split stops at 2, which
            // gives prefix "A-" and digits "105".
            int split = value.Length;
            while (split > 0 && char.IsDigit(value[split - 1])) split--;
            string prefix = value.Substring(0, split);
            string digits = value.Substring(split);
            long number = 0;
            // If the digit run does not fit in a long, TryParse leaves number at 0, so counting
            // restarts at 1, padded to the original width.
            if (digits.Length > 0) long.TryParse(digits, out number);
            // The width keeps zero padding, so "A-009" gives "A-010". PadLeft never truncates, so
            // "A-99" gives "A-100".
            int width = digits.Length;
            // At most 500 increments are tried before falling back to the prefix plus four hex
            // characters of a new GUID.
            for (int i = 0; i < 500; i++)
            {
                number = number + 1;
                string candidate = prefix + number.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
                if (!used.Contains(candidate)) return candidate;
            }
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        // Legend lanjutan dibuat dengan menduplikat legend sumber beserta komponennya. Elemen lain milik
        // duplikat itu yang bukan komponen legend lalu dihapus.
        private static View ExtraLegend(Document doc, View src, out List<Element> seeds, List<string> log)
        {
            // seeds is assigned up front so the out parameter is set even when the method returns
            // null.
            seeds = new List<Element>();
            View created = null;
            // WithDetailing is tried first, then a plain Duplicate. A mode is accepted only if its
            // copy contains at least one legend component.
            foreach (ViewDuplicateOption mode in new[] { ViewDuplicateOption.WithDetailing, ViewDuplicateOption.Duplicate })
            {
                try
                {
                    // Duplicate can throw for a mode the view does not support. The error is
                    // logged and the next mode is tried.
                    ElementId newId = src.Duplicate(mode);
                    created = doc.GetElement(newId) as View;
                }
                catch (Exception ex)
                {
                    log.Add("[TERKENDALA] Legend lanjutan (" + mode + "): " + ex.Message);
                    continue;
                }
                if (created == null) continue;
                // The document is regenerated before SeedList reads the elements of the new copy.
                doc.Regenerate();
                seeds = SeedList(doc, created);
                if (seeds.Count > 0) break;          // mode ini benar-benar membawa komponennya serta
                // A copy without components is deleted (delete errors are ignored) and created is
                // reset, so the next mode or the final check sees no view.
                try { doc.Delete(created.Id); } catch { }
                created = null;
            }
            // Returns null when both modes fail or give no components.
            if (created == null || seeds.Count == 0) return null;

            // Elemen milik legend baru yang bisa dibersihkan dan bukan komponen legend dihapus.
            List<ElementId> stale = new List<ElementId>();
            // The collector is scoped to the new view. Only elements that pass Clearable and whose
            // owner view is this legend are candidates, so elements owned by other views are left
            // alone.
            foreach (Element el in new FilteredElementCollector(doc, created.Id).ToElements())
            {
                if (el == null || !Clearable(el)) continue;
                if (Util.Eid(el.OwnerViewId) != Util.Eid(created.Id)) continue;
                bool keep = false;
                // An element is kept when its id matches one of the seed components.
                foreach (Element s in seeds) if (s.Id == el.Id) { keep = true; break; }
                if (!keep) stale.Add(el.Id);
            }
            // Each deletion is attempted on its own, so one failure does not stop the rest.
            foreach (ElementId s in stale) { try { doc.Delete(s); } catch { } }

            // The name is the source name plus " 2", passed through UniqueViewName. Rename and
            // scale failures are ignored and the view is still returned.
            try { created.Name = UniqueViewName(doc, src.Name + " 2"); } catch { }
            try { created.Scale = src.Scale; } catch { }
            return created;
        }

        // Viewport ditempel sehingga titik nol model legend jatuh di sudut kiri atas area isi halaman.
        // Setelah Revit memberi kotak viewport yang sebenarnya, letaknya dikoreksi dan semua schedule
        // ditempatkan berdasarkan titik nol model yang nyata itu.
        private static int Place(Document doc, ViewSheet sheet, View legend, List<Cell> cells,
            double tableH, double textH, Lay L, double S, List<string> log)
        {
            double ox, oy, r, b;
            // Paper supplies the ox, oy reference used for the top-left target. When it returns
            // false, a check message is logged and placement still goes ahead from those values.
            bool hasPaper = Paper(doc, sheet, out ox, out oy, out r, out b);
            // tableH is compared with L.AvailH with 0.5 of slack. With AvailH 180, a tableH of
            // 180.3 still reports OK, while 181 reports that the bottom row crosses the frame.
            if (!hasPaper) log.Add("[PERIKSA] Title block belum terbaca, jadi jarak dari tepi kertas dihitung dari titik nol sheet. Geser sendiri bila melenceng.");
            else if (tableH > L.AvailH + 0.5)
                log.Add("[PERIKSA] Isi halaman ini setinggi " + F(Math.Round(tableH, 1)) + " mm, " +
                    "sedangkan jatah di dalam bingkai kop hanya " + F(Math.Round(L.AvailH, 1)) + " mm - " +
                    "baris terbawahnya akan menembus bingkai. Perbesar angka skala legend supaya gambar pintunya mengecil.");
            else log.Add("[OK] Isi halaman ini setinggi " + F(Math.Round(tableH, 1)) + " mm, " +
                "dari jatah " + F(Math.Round(L.AvailH, 1)) + " mm di dalam bingkai kop.");

            // Bounds model dihitung dari seluruh elemen legend, lalu pusatnya dipakai untuk titik tempel viewport.
            XYZ initial = new XYZ(ox + L.Left * MM, oy - L.Top * MM, 0);
            // min and max accumulate the union of the bounding boxes of all elements in the
            // legend, with Z flattened to 0. Elements without a box in this view are skipped.
            XYZ min = null, max = null;
            foreach (Element el in new FilteredElementCollector(doc, legend.Id).ToElements())
            {
                BoundingBoxXYZ bb = null;
                try { bb = el.get_BoundingBox(legend); } catch { }
                if (bb == null) continue;
                min = min == null ? bb.Min : new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), 0);
                max = max == null ? bb.Max : new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), 0);
            }
            // An empty legend gets a zero box, so its expected centre is the model origin.
            if (min == null) { min = XYZ.Zero; max = XYZ.Zero; }
            // The centre is offset from the target by expectedCenter / S. With initial (1, 2),
            // expectedCenter (0.5, -0.3) and S 50, viewCenter is (1.01, 1.994).
            XYZ expectedCenter = new XYZ((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0);
            XYZ viewCenter = new XYZ(initial.X - (0 - expectedCenter.X) / S,
                initial.Y - (0 - expectedCenter.Y) / S, 0);

            Viewport vp;
            // If the viewport cannot be created, the method returns 0 without placing any
            // schedule.
            try { vp = Viewport.Create(doc, sheet.Id, legend.Id, viewCenter); }
            catch (Exception ex) { log.Add("[TERKENDALA] Legend belum dapat ditempel: " + ex.Message); return 0; }
            // The type is changed before Regenerate, so the outline read below reflects the type
            // change.
            NoTitle(doc, vp); doc.Regenerate();

            // GetBoxOutline memberi kotak viewport di kertas. Dari kotak itu dan bounds model dibagi skala,
            // letak titik nol model di kertas dapat dihitung.
            XYZ actualModelOrigin = initial;
            // If anything in this block throws, actualModelOrigin stays at initial and the
            // schedules are placed relative to the requested point.
            try
            {
                Outline outline = vp.GetBoxOutline();
                // The model origin on paper is the box's left edge plus (0 − min.X) / S and its
                // top edge minus max.Y / S. For example, min.X = -2 with S 50 puts it 0.04 right
                // of the left edge.
                double actualX = outline.MinimumPoint.X + (0 - min.X) / S;
                double actualY = outline.MaximumPoint.Y - (max.Y - 0) / S;
                XYZ fix = new XYZ(initial.X - actualX, initial.Y - actualY, 0);
                // The viewport is moved only when the error is larger than 1e-9.
                if (fix.GetLength() > 1e-9)
                {
                    ElementTransformUtils.MoveElement(doc, vp.Id, fix);
                    doc.Regenerate();
                }
                // The outline is read again after the move, and the origin it yields becomes the
                // reference for every schedule. A leftover offset above 0.5 after dividing by MM
                // is logged.
                Outline moved = vp.GetBoxOutline();
                actualModelOrigin = new XYZ(
                    moved.MinimumPoint.X + (0 - min.X) / S,
                    moved.MaximumPoint.Y - (max.Y - 0) / S,
                    0);
                double shiftX = (actualModelOrigin.X - initial.X) / MM;
                double shiftY = (actualModelOrigin.Y - initial.Y) / MM;
                if (Math.Abs(shiftX) > 0.5 || Math.Abs(shiftY) > 0.5)
                    log.Add("[INFO] Viewport legend berhenti " + F(Math.Round(shiftX, 1)) + " mm mendatar " +
                        "dan " + F(Math.Round(shiftY, 1)) + " mm tegak dari titik yang diminta. " +
                        "Schedule mengikuti letak nyata itu, jadi tetap sejajar dengan tabelnya.");
            }
            catch { }

            // instances and cellPerInstance are kept parallel, so index idx pairs a schedule with
            // its cell. A failed creation adds to neither list.
            int placed = 0;
            List<ScheduleSheetInstance> instances = new List<ScheduleSheetInstance>();
            List<Cell> cellPerInstance = new List<Cell>();
            foreach (Cell cell in cells)
            {
                // The first insertion point is the cell's left edge at its vertical middle. The
                // loop below corrects it once real boxes exist.
                XYZ pt = new XYZ(actualModelOrigin.X + cell.L * MM, actualModelOrigin.Y + cell.MidY * MM, 0);
                try
                {
                    ScheduleSheetInstance si = ScheduleSheetInstance.Create(doc, sheet.Id, cell.Vs.Id, pt);
                    if (si != null)
                    {
                        instances.Add(si);
                        cellPerInstance.Add(cell);
                        placed++;
                    }
                }
                catch (Exception ex) { log.Add("[TERKENDALA] Schedule '" + cell.Vs.Name + "': " + ex.Message); }
            }
            // The document is regenerated before the bounding boxes of the new instances are read.
            doc.Regenerate();

            // Setiap schedule digeser supaya sudut kiri atasnya pas di selnya. Tinggi baris diambil dari textH × BOX;
            // bila nilainya tidak wajar atau melebihi tinggi bbox schedule, tinggi bbox yang dipakai.
            for (int idx = 0; idx < instances.Count; idx++)
            {
                Cell cell = cellPerInstance[idx];
                BoundingBoxXYZ bbx = null;
                try { bbx = instances[idx].get_BoundingBox(sheet); } catch { }
                if (bbx == null) continue;
                double height = bbx.Max.Y - bbx.Min.Y;
                double rowH = textH * BOX * MM;
                // If textH × BOX × MM is not positive or is taller than the whole schedule box,
                // the box height is used instead.
                if (rowH <= 0 || rowH > height) rowH = height;
                // The target top edge is half a row above MidY, and the left edge is INSET in from
                // the cell's L. fix moves the box's Min.X and Max.Y onto that corner.
                double y = actualModelOrigin.Y + cell.MidY * MM + rowH / 2;
                double x = actualModelOrigin.X + (cell.L + INSET) * MM;
                XYZ fix = new XYZ(x - bbx.Min.X, y - bbx.Max.Y, 0);
                if (fix.GetLength() > 1e-9)
                {
                    // A failed move leaves that schedule at its first insertion point.
                    try { instances[idx].Point = instances[idx].Point + fix; } catch { }
                }
            }
            // The count covers created instances, whether or not their later move succeeded.
            return placed;
        }

        // Viewport diganti ke tipe tanpa judul bila tipe semacam itu tersedia.
        private static void NoTitle(Document doc, Viewport vp)
        {
            try
            {
                // The first valid type whose lower-cased name contains either phrase is applied.
                // If none matches, or anything throws, the type is unchanged.
                foreach (ElementId id in vp.GetValidTypes())
                {
                    Element et = doc.GetElement(id);
                    string n = SafeName(et).ToLowerInvariant();
                    if (n.Contains("no title") || n.Contains("tanpa judul")) { vp.ChangeTypeId(id); return; }
                }
            }
            catch { }
        }

        // Legend pilihan dipakai apa adanya: komponen legend di dalamnya menjadi bibit, elemen lain yang bisa
        // dibersihkan dihapus, lalu nama dan skalanya diatur.
        private static double Prepare(Document doc, View lg, string rename, int scale, out List<Element> seeds, List<string> log)
        {
            // The components already in the chosen legend are the seeds, and they are never
            // deleted below.
            seeds = SeedList(doc, lg);

            // Hapus elemen milik legend ini yang bukan bibit.
            List<ElementId> stale = new List<ElementId>();
            // This uses the same rule as ExtraLegend: only clearable elements owned by this legend
            // that are not seeds are removed. Successful deletions are counted for the log.
            foreach (Element el in new FilteredElementCollector(doc, lg.Id).ToElements())
            {
                if (el == null || !Clearable(el)) continue;
                if (Util.Eid(el.OwnerViewId) != Util.Eid(lg.Id)) continue;
                bool keep = false;
                foreach (Element s in seeds) if (s.Id == el.Id) { keep = true; break; }
                if (!keep) stale.Add(el.Id);
            }
            int removed = 0;
            foreach (ElementId id in stale) { try { doc.Delete(id); removed++; } catch { } }
            if (removed > 0) log.Add("[SELESAI] " + removed + " elemen lama di legend '" + lg.Name + "' " +
                "telah dihapus supaya gambarnya bersih. Ctrl+Z mengembalikan semuanya bersama seluruh hasil.");

            double seedH = 0;
            // rename must not be null, because its Length is read outside any try. An empty string
            // skips renaming.
            if (rename.Length > 0) { try { lg.Name = UniqueViewName(doc, rename); } catch { log.Add("[TERKENDALA] Nama legend belum dapat diganti."); } }
            try { lg.Scale = scale; } catch { log.Add("[TERKENDALA] Skala legend belum dapat diatur ke 1 : " + scale + "."); }
			return seedH;
		}

        /// <summary>
        /// Returns the first component in collector order, or null when the legend has none.
        /// </summary>
        private static Element SeedOf(Document doc, View lg)
        {
            List<Element> seeds = SeedList(doc, lg);
            return seeds.Count > 0 ? seeds[0] : null;
        }

        /// <summary>
        /// Only element instances in the legend-component category found by a collector scoped to
        /// the view are returned. The list can be empty.
        /// </summary>
        private static List<Element> SeedList(Document doc, View lg)
        {
            List<Element> list = new List<Element>();
            foreach (Element el in new FilteredElementCollector(doc, lg.Id)
                .OfCategory(BuiltInCategory.OST_LegendComponents).WhereElementIsNotElementType().ToElements())
                if (el != null) list.Add(el);
            return list;
        }

        // Parameter arah pandang ("View Direction") milik komponen legend.
        private static Parameter DirParam(Element e)
        {
            // Returns null when the parameter is missing or the lookup throws.
            try { return e.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_VIEW); }
            catch { return null; }
        }

        // Daftar arah pandang yang bisa dipakai komponen legend. Bila parameternya berupa ElementId, pilihannya
        // diambil dari elemen sekelas nilai sekarang. Bila berupa angka, rentang angka di sekitar angka yang
        // sudah terpakai dicoba satu per satu, lalu arah yang gambarnya kembar dibuang.
        private static List<DirOpt> DirList(Document doc, View view, List<Element> seeds, List<string> log)
        {
            List<DirOpt> raw = new List<DirOpt>();
            Parameter dp = null;
            // The first seed that has the parameter decides the storage type, and the others are
            // not inspected. With no seeds, dp stays null and an empty list is returned.
            foreach (Element s in seeds) { dp = DirParam(s); if (dp != null) break; }
            if (dp == null) { log.Add("[PERIKSA] Legend component di proyek ini tidak punya parameter arah pandang, " +
                "jadi ketiga gambar tidak dapat dibedakan."); return raw; }
            log.Add("[INFO] Parameter arah pandang tersimpan sebagai " + dp.StorageType +
                ", read-only " + (dp.IsReadOnly ? "ya" : "tidak") + ".");

            // In the ElementId branch, the options are every element of the same runtime class as
            // the current value's element. An invalid or unresolved current id gives no options.
            if (dp.StorageType == StorageType.ElementId)
            {
                ElementId cur = null;
                try { cur = dp.AsElementId(); } catch { }
                Element curEl = null;
                try { if (cur != null && cur != ElementId.InvalidElementId) curEl = doc.GetElement(cur); } catch { }
                log.Add("[INFO] Arah pandang sekarang: id " + Util.EidText(cur) +
                    (curEl != null ? " -> '" + SafeName(curEl) + "' (" + curEl.GetType().Name + ")" : " (tidak terhubung ke elemen dokumen)"));
                if (curEl != null)
                {
                    foreach (Element otype in new FilteredElementCollector(doc).OfClass(curEl.GetType()).ToElements())
                    {
                        if (otype == null) continue;
                        DirOpt d = new DirOpt(); d.IsEid = true; d.Eid = otype.Id; d.Name = SafeName(otype);
                        raw.Add(d);
                    }
                    string names = "";
                    foreach (DirOpt d in raw) names = names + (names.Length > 0 ? ", " : "") + d.Name;
                    log.Add("[INFO] Pilihan arah pandang yang terbaca: " + names + ".");
                }
            }
            else if (dp.StorageType == StorageType.Integer)
            {
                // Angka arah pandang yang sudah terpakai oleh komponen di semua legend proyek.
                List<int> known = new List<int>();
                // Collects the distinct integer values used by components in every non-template
                // legend view of the project.
                foreach (View lgv in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(vv => vv != null && !vv.IsTemplate && vv.ViewType == ViewType.Legend))
                    foreach (Element s in SeedList(doc, lgv))
                    {
                        Parameter p = DirParam(s);
                        if (p != null && p.StorageType == StorageType.Integer) { int v0 = 0; try { v0 = p.AsInteger(); } catch { continue; } if (!known.Contains(v0)) known.Add(v0); }
                    }
                // Rentang yang dicoba: enam angka di luar angka terendah dan tertinggi yang terpakai,
                // atau rentang tetap bila belum ada yang terpakai.
                int lo, hi;
                // Example: with known values {-3, -7}, the range is -13 to 3. With none, it is -14
                // to -1.
                if (known.Count > 0)
                {
                    lo = known[0]; hi = known[0];
                    foreach (int v in known) { if (v < lo) lo = v; if (v > hi) hi = v; }
                    lo -= 6; hi += 6;
                }
                else { lo = -14; hi = -1; }
                string knownTxt = "", named = "";
                foreach (int v in known) knownTxt = knownTxt + (knownTxt.Length > 0 ? ", " : "") + v;
                log.Add("[INFO] Angka arah pandang yang sudah terpakai di proyek: " + (knownTxt.Length > 0 ? knownTxt : "(tidak ada)") +
                    ". Yang dijelajahi " + lo + " sampai " + hi + ".");
                // vScale is at least 1, so the logged sizes never divide by zero.
                double vScale = Math.Max(1, view.Scale);
                List<DirOpt> found = new List<DirOpt>();
                // Values are scanned from high to low and tried only on seeds[0].
                for (int i = hi; i >= lo; i--)
                {
                    double w, h; string lbl;
                    if (!TryDir(doc, view, seeds[0], i, out w, out h, out lbl)) continue;
                    // The shape decides the kind. A 900 × 2100 box (ratio 0.43) is "tampak", 900 ×
                    // 50 (ratio 18) is "denah", and 50 × 2100 (ratio 0.02) is "samping". Zero
                    // height counts as ratio 1.
                    double ratio = h > 1e-9 ? w / h : 1;
                    DirOpt d = new DirOpt(); d.IsEid = false; d.Num = i; d.W = w; d.H = h; d.Label = lbl;
                    d.Kind = ratio >= 0.8 ? "denah" : (ratio <= 0.25 ? "samping" : "tampak");
                    // The name uses the label when Revit gives one, otherwise the kind, with the
                    // number in parentheses.
                    d.Name = lbl.Length > 0 ? lbl + " (" + i + ")" : d.Kind + " (" + i + ")";
                    found.Add(d);
                    named += (named.Length > 0 ? "; " : "") + i + ": " + (lbl.Length > 0 ? lbl + ", " : "") +
                        F(Math.Round(w / MM / vScale, 0)) + " x " + F(Math.Round(h / MM / vScale, 0)) + " mm";
                }
                log.Add("[INFO] Arah pandang yang diterima Revit beserta ukuran gambarnya - " + (named.Length > 0 ? named : "(tidak ada)") + ".");
                // Angka yang sudah terpakai didahulukan. Arah yang labelnya sama, atau tanpa label dengan ukuran
                // gambar yang sama, dengan arah yang sudah diambil dibuang sebagai kembar.
                List<DirOpt> ordered = new List<DirOpt>();
                // Reordering keeps the descending scan order within each group, with values
                // already used in the project first.
                foreach (DirOpt d in found) if (known.Contains(d.Num)) ordered.Add(d);
                foreach (DirOpt d in found) if (!known.Contains(d.Num)) ordered.Add(d);
                foreach (DirOpt d in ordered)
                {
                    bool dup = false;
                    // When both labels are non-empty, they are compared ignoring case. Otherwise
                    // width and height within 1e-6 mark a duplicate. The first option is always
                    // kept, since raw starts empty.
                    foreach (DirOpt o in raw)
                    {
                        if (d.Label.Length > 0 && o.Label.Length > 0)
                        { if (string.Equals(o.Label, d.Label, StringComparison.OrdinalIgnoreCase)) { dup = true; break; } }
                        else if (Math.Abs(o.W - d.W) < 1e-6 && Math.Abs(o.H - d.H) < 1e-6) { dup = true; break; }
                    }
                    if (!dup) raw.Add(d);
                }
                string kept = "";
                foreach (DirOpt d in raw) kept = kept + (kept.Length > 0 ? ", " : "") + d.Name;
                log.Add("[INFO] Setelah yang gambarnya kembar dibuang, tersisa " + raw.Count + " arah pandang berbeda: " + kept + ".");
            }
            // The list can be empty, for example when no value passes TryDir.
            return raw;
        }

        // Mencoba satu nilai arah pandang di dalam subtransaksi yang selalu dibatalkan, jadi tidak menyisakan jejak.
        // Ukuran gambar dan label nilainya dikembalikan.
        private static bool TryDir(Document doc, View v, Element comp, int val, out double w, out double h, out string label)
        {
            w = 0; h = 0; label = "";
            // The subtransaction is rolled back on every path, so neither the parameter write nor
            // the regeneration persists. It needs an open outer transaction.
            SubTransaction st = new SubTransaction(doc);
            try
            {
                st.Start();
                Parameter dp = DirParam(comp);
                // A missing or read-only parameter means the value cannot be tried.
                if (dp == null || dp.IsReadOnly) { st.RollBack(); return false; }
                bool ok = false;
                try { ok = dp.Set(val); } catch { ok = false; }
                // A value is rejected when Set fails or the read-back differs, which covers values
                // Revit silently changes.
                if (!ok || dp.AsInteger() != val) { st.RollBack(); return false; }
                try { label = dp.AsValueString() ?? ""; } catch { label = ""; }
                // The document is regenerated so the bounding box reflects the new direction
                // before it is measured.
                doc.Regenerate();
                BoundingBoxXYZ bb = null;
                try { bb = comp.get_BoundingBox(v); } catch { }
                if (bb != null) { w = bb.Max.X - bb.Min.X; h = bb.Max.Y - bb.Min.Y; }
                st.RollBack();
                // True only when the component has a box in this view with positive width and
                // height.
                return w > 0 && h > 0;
            }
            catch { try { st.RollBack(); } catch { } return false; }
        }

        // Menulis arah pandang ke komponen: ElementId atau angka, sesuai pilihannya. Hasilnya selalu diverifikasi
        // dengan membaca ulang nilai parameter.
        private static bool DirSet(Element comp, DirOpt d)
        {
            Parameter dp = DirParam(comp);
            // A null option, or a missing or read-only parameter, returns false before any write.
            if (dp == null || dp.IsReadOnly || d == null) return false;
            try
            {
                if (d.IsEid)
                {
                    // The ElementId write is checked by comparing the read-back id through
                    // Util.Eid.
                    if (!dp.Set(d.Eid)) return false;
                    return Util.Eid(dp.AsElementId()) == Util.Eid(d.Eid);
                }
                // The integer write is checked by reading the value back with AsInteger.
                if (!dp.Set(d.Num)) return false;
                return dp.AsInteger() == d.Num;
            }
            catch { return false; }
        }

        /// <summary>
        /// Label keywords take priority in order: "plan" gives "denah", then "left", "right" or
        /// "section" gives "samping", and any other label gives "tampak". "Plan Section" is
        /// therefore "denah". Without a label, the ratio-based Kind is used, defaulting to
        /// "tampak".
        /// </summary>
        private static string KindOf(DirOpt d)
        {
            string lbl = d.Label ?? "";
            if (lbl.Length > 0)
            {
                if (lbl.IndexOf("plan", StringComparison.OrdinalIgnoreCase) >= 0) return "denah";
                if (lbl.IndexOf("left", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    lbl.IndexOf("right", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    lbl.IndexOf("section", StringComparison.OrdinalIgnoreCase) >= 0) return "samping";
                return "tampak";
            }
            return string.IsNullOrEmpty(d.Kind) ? "tampak" : d.Kind;
        }

        /// <summary>
        /// Keys are tried in the order given, and for each key the first untaken option in list
        /// order whose Name contains it wins. Key priority beats list position, and null means
        /// nothing matched.
        /// </summary>
        private static DirOpt DirBy(List<DirOpt> all, List<DirOpt> taken, params string[] keys)
        {
            foreach (string key in keys)
                foreach (DirOpt d in all)
                    if (!taken.Contains(d) && d.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) return d;
            return null;
        }

        /// <summary>
        /// The built-in parameter is read first. The named lookup is used only when that parameter
        /// is missing or has no value and alt is given. A missing or non-double value returns 0,
        /// otherwise the value is divided by MM.
        /// </summary>
        private static double TypeMm(ElementType et, BuiltInParameter bip, string alt)
        {
            Parameter p = null;
            try { p = et.get_Parameter(bip); } catch { }
            if (p == null || !p.HasValue) if (alt != null) try { p = et.LookupParameter(alt); } catch { }
            if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return 0;
            try { return p.AsDouble() / MM; } catch { return 0; }
        }

        /// <summary>
        /// A result of 0 means the door type has no readable width.
        /// </summary>
        private static double DoorWmm(ElementType et) { return TypeMm(et, BuiltInParameter.DOOR_WIDTH, "Width"); }

        // =================================================================================================
        // BIBIT BAWAAN PLUGIN. Plugin membawa proyek Revit bibit sebagai resource tertanam. Bila diperlukan,
        // resource itu diekstrak ke folder data aplikasi di profil user.
        // =================================================================================================

        // Lokasi file bibit .rvt di folder data aplikasi user; foldernya dibuat bila belum ada.
        private static string SeedFile()
        {
            // A failure to create the folder is ignored, and the path is returned regardless.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rennovel");
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "BibitLegend.rvt");
        }

        /// <summary>
        /// Only checks whether any manifest resource name contains "BibitLegend", ignoring case.
        /// Nothing is extracted.
        /// </summary>
        private static bool HasSeedResource()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string rn in asm.GetManifestResourceNames())
                    if (rn.IndexOf("BibitLegend", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch { }
            return false;
        }

        // File bibit dianggap utuh bila cukup besar dan diawali tanda file compound OLE.
        private static bool SeedOk(string f)
        {
            try
            {
                FileInfo fi = new FileInfo(f);
                // Missing files and files under 1024 bytes are rejected before the header is read.
                if (!fi.Exists || fi.Length < 1024) return false;
                byte[] hd = new byte[4];
                using (FileStream fs = File.OpenRead(f)) { if (fs.Read(hd, 0, 4) < 4) return false; }
                // The first four bytes must match a fixed signature. A short read or any IO error
                // counts as not valid.
                return hd[0] == 0xD0 && hd[1] == 0xCF && hd[2] == 0x11 && hd[3] == 0xE0;
            }
            catch { return false; }
        }

        private static bool ExtractSeed(List<string> log)
        {
            string f = SeedFile();
            // A valid existing file is reused without being rewritten.
            if (SeedOk(f)) return true;
            // An invalid file is deleted first, so a partial or old copy does not remain if
            // extraction fails.
            try { if (File.Exists(f)) File.Delete(f); } catch { }
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // The first matching resource whose stream opens is copied, and File.Create
                // overwrites any file at that path. The method returns true right after that copy.
                foreach (string rn in asm.GetManifestResourceNames())
                    if (rn.IndexOf("BibitLegend", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        using (Stream s = asm.GetManifestResourceStream(rn))
                        {
                            if (s == null) continue;
                            using (FileStream fs = File.Create(f)) s.CopyTo(fs);
                        }
                        log.Add("[INFO] Bibit legend bawaan plugin dipasang ke bank, jadi proyek ini tidak perlu disiapkan apa pun.");
                        return true;
                    }
            }
            catch (Exception ex) { log.Add("[PERIKSA] Bibit bawaan belum dapat dipasang: " + ex.Message); }
            // Returns false when no resource matched or the copy threw.
            return false;
        }
    }
}
