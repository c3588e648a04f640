/*
 * Lets the user pick a schedule or a category, shows every matching element's parameters in an
 * editable table, and writes back only the cells that changed. Execute wraps Run in a retry loop
 * and turns any exception into a failed pass. Run builds the column list with BuildCols, reads
 * each row through Maps and Find, and fills dropdowns with FillPicks. For non-itemized schedules,
 * GabungBaris merges rows by their Sort fields. The table then reopens after every write until the
 * form is closed, and all writes in one pass go through a single transaction. Schedules whose rows
 * come partly from linked models are copied as read-only text instead of being read parameter by
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    /// <summary>
    /// PREVIEW / EDIT - tabel editable dari schedule apa pun.
    /// Semua parameter ikut ditampilkan (yang terkunci diberi tanda), pengeditan
    /// langsung pada sel. Yang ditulis hanya sel yang berubah.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdPreviewEdit : IExternalCommand
    {
        /// <summary>
        /// Caps the rows shown on both paths: for example, 2500 elements or pasted schedule rows
        /// become the first 2000, and a [PERIKSA] log line records the real count.
        /// </summary>
        const int MAX_ROW = 2000;
        /// <summary>
        /// Only this many leading elements are inspected to discover columns and dropdown targets,
        /// so a parameter that appears only on later elements is not found when there is no
        /// schedule field list.
        /// </summary>
        const int SAMPLE = 60;

        /// <summary>
        /// Runs Run repeatedly for as long as Ui.Repeat is set after a pass. It reports Succeeded
        /// whenever any pass succeeded or Ui.Wrote is set, so Revit keeps changes that earlier
        /// passes already committed.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result r;
            // Both write flags are cleared before the gate, so a value left over from an earlier
            // command cannot make this run report success.
            bool wrote = false; Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Preview / Edit", true)) return Result.Cancelled;
            Bug.Fitur = "Preview / Edit";
            try
            {
                do
                {
                // Cleared before each pass, so the loop repeats only if something during this pass
                // sets it again.
                Ui.Repeat = false;
                Ui.MulaiJalan();
                // An exception escaping Run becomes Failed for this pass only, and the finally
                // closes the progress display every time.
                try { r = Run(cd, ref msg, els); }
                catch (Exception ex)
                {
                    Bug.Galat("Preview / Edit", ex);
                    Ui.Error("Gagal, semua perubahan dibatalkan.");
                    r = Result.Failed;
                }
                finally { Kemajuan.Selesai(); }
                // This flag is sticky: once any pass succeeds, the command's final result stays
                // Succeeded.
                if (r == Result.Succeeded) wrote = true;
                }
                while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Example: pass one writes and succeeds, then pass two is cancelled; the command still
            // returns Succeeded rather than Cancelled.
            if (wrote || Ui.Wrote) return Result.Succeeded;
            return r;
        }

        /// <summary>
        /// Builds the source list, asks for the source, resolves it to a schedule (vs) or a
        /// category (cat), and then loops through read, show and write until the table is closed.
        /// </summary>
        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uid = cd.Application.ActiveUIDocument;
            Document doc = uid.Document;
            // Selected ids are stored as longs for the selection-only filter, and only the first
            // selected element that resolves is kept, for preselecting its category.
            var sel = new HashSet<long>();
            Element selEl = null;
            try
            {
                foreach (ElementId id in uid.Selection.GetElementIds())
                {
                    sel.Add(Util.Eid(id));
                    if (selEl == null) { try { selEl = doc.GetElement(id); } catch { } }
                }
            }
            catch { }

            // The chosen combo text is parsed later by these same translated prefixes, so they
            // must match the labels built here.
            string L1 = Lang.T("Schedule: "), L2 = Lang.T("Kategori: ");
            var sources = new List<string>();
            foreach (string n in SchedPick.Names(doc)) sources.Add(L1 + n);

            var catOf = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            var countOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts non-type elements per category name. Keys ignore case, so categories whose
            // names differ only in case share one entry, and the first Category seen is kept.
            foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
            {
                if (e == null || e.Category == null) continue;
                string nm; try { nm = e.Category.Name; } catch { continue; }
                if (string.IsNullOrEmpty(nm)) continue;
                if (!catOf.ContainsKey(nm)) { catOf[nm] = e.Category; countOf[nm] = 0; }
                countOf[nm]++;
            }
            var cats = catOf.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            // Each label has the form prefix + name + " (" + count + ")", for example "Kategori:
            // Doors (12)". The parser below strips the last " (" to recover the name.
            foreach (string c in cats) sources.Add(L2 + c + " (" + countOf[c] + ")");

            // Reached only when the model has neither schedules nor categorized elements.
            if (sources.Count == 0)
            {
                Ui.Error(Lang.T("Model ini belum berisi elemen maupun schedule yang bisa ditampilkan."));
                return Result.Cancelled;
            }

            // The first schedule is the default. If the first selected element's category label
            // matches a category entry, that entry is preselected instead.
            string initSrc = sources[0];
            string selCat = Cats.LabelOf(selEl);
            if (selCat != null)
                foreach (string s in sources)
                    if (s.StartsWith(L2 + selCat + " (", StringComparison.OrdinalIgnoreCase))
                    { initSrc = s; break; }

            var fd = new List<Field>();
            // The combo is editable, so the user can type text that matches no entry; the category
            // branch below handles that case.
            fd.Add(Field.ComboEditable("src", "Sumber data", sources.ToArray(), initSrc));
            // The selection-only option appears only when something is selected, and it starts
            // checked.
            if (sel.Count > 0)
                fd.Add(Field.Check("selOnly",
                    Lang.F("Hanya {0} elemen yang sedang terpilih di model, bukan seluruh isinya", sel.Count), true));
            fd.Add(Field.Note("Isi tabelnya bisa langsung kamu ubah. Yang ditulis ke model hanya sel yang benar-benar berubah, jadi membuka lalu menutup tabel tanpa mengetik apa pun tidak mengubah model sama sekali."));
            fd.Add(Field.Note("SELURUH parameter ikut ditampilkan - yang bisa diubah maupun yang terkunci. Arti warnanya dijelaskan di jendela tabelnya."));
            fd.Add(Field.Note("Ctrl+Z di Revit mengembalikan seluruh perubahan sekaligus kalau hasilnya meleset."));

            Dictionary<string, string> d = Ui.Ask("Preview / Edit", fd.ToArray());
            if (d == null) return Result.Cancelled;

            string src = (d["src"] ?? "").Trim();
            // Without a selection, or without the value "1", the whole source is used.
            bool selOnly = sel.Count > 0 && d.ContainsKey("selOnly") && d["selOnly"] == "1";

            var log = new List<string>();
            log.Add(Util.Banner(doc));

            // Exactly one of vs and cat ends up set. want receives schedule field names in display
            // order, and headOf maps a field name to its heading only where the two differ.
            ViewSchedule vs = null;
            Category cat = null;
            List<string> want = null;
            var headOf = new Dictionary<string, string>();
            string title = src;

            if (src.StartsWith(L1, StringComparison.OrdinalIgnoreCase))
            {
                string name = src.Substring(L1.Length).Trim();
                // Null here means the schedule named in the list no longer exists, for example
                // after a rename while the dialog was open.
                vs = SchedIO.FindSchedule(doc, name, out List<string> _);
                if (vs == null)
                {
                    Ui.Error(Lang.F("Schedule '{0}' tidak ditemukan lagi di model ini.", name));
                    return Result.Cancelled;
                }
                want = new List<string>();
                try
                {
                    ScheduleDefinition vd = vs.Definition;
                    foreach (ScheduleFieldId lfid in vd.GetFieldOrder())
                    {
                        try
                        {
                            ScheduleField lf = vd.GetField(lfid);
                            string ln = lf.GetName();
                            // Empty and repeated field names are skipped, so want holds unique
                            // names in field order.
                            if (string.IsNullOrEmpty(ln) || want.Contains(ln)) continue;
                            want.Add(ln);
                            string h = SchedIO.Heading(lf);
                            if (h.Length > 0 && h != ln) headOf[ln] = h;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            else
            {
                // Strips the prefix, then cuts at the last " (" so names that contain brackets
                // survive. For example, "Kategori: Casework (A) (7)" becomes "Casework (A)". The
                // par > 0 check avoids cutting a name that starts with " (".
                string c = src;
                if (c.StartsWith(L2, StringComparison.OrdinalIgnoreCase)) c = c.Substring(L2.Length).Trim();
                int par = c.LastIndexOf(" (", StringComparison.Ordinal);
                if (par > 0) c = c.Substring(0, par).Trim();
                // Free text that does not resolve to a collected category name,
                // case-insensitively, ends the run here.
                if (!catOf.TryGetValue(c, out cat))
                {
                    Ui.Error(Lang.F("Sumber data '{0}' tidak dikenali. Pilih satu dari daftarnya.", src));
                    return Result.Cancelled;
                }
                title = Lang.T("Kategori ") + c;
            }

            // Carries a status message into the next opening of the table.
            string trayNote = "";

            List<Element> elems;
            // Each pass re-reads elements and values from the model, so the reopened table shows
            // what was actually written.
            for (;;) // tabel dibuka lagi setelah perubahan ditulis
            {
            // The log is reset on every pass so messages from earlier passes do not pile up.
            log.Clear(); log.Add(Util.Banner(doc));
            Kemajuan.Mulai("Preview / Edit");
            Kemajuan.Tahap("Membaca elemen", 0, 0.1);

            try
            {
                // A schedule source uses the elements visible in that schedule view, while a
                // category source uses Cats.Collect.
                elems = vs != null
                    ? new FilteredElementCollector(doc, vs.Id).ToElements()
                        .Where(e => e != null).ToList()
                    : Cats.Collect(doc, cat);
            }
            catch (Exception ex) { Ui.Error("Elemennya belum dapat dibaca.", ex); return Result.Cancelled; }

            Kemajuan.Tahap("Menyamakan urutan baris dengan schedule", 0.1, 0.3);

            // Urutkan sesuai tampilan schedule.
            if (vs != null)
            {
                try
                {
                    // If reordering fails, the collector order is kept and the failure is only
                    // logged.
                    elems = SchedRun.DisplayOrder(doc, vs, elems, SchedRun.ViewPhase(doc, vs), log);
                }
                catch (Exception ex)
                {
                    log.Add("[PERIKSA] Urutan baris tidak dapat disamakan: " + ex.Message);
                }
            }

            // Filtering happens after ordering, so the selected rows keep the schedule's display
            // order.
            if (selOnly) { elems = elems.Where(e => sel.Contains(Util.Eid(e.Id))).ToList();
                           log.Add("[INFO] Dibatasi ke elemen yang sedang terpilih di model."); }

            // Schedule yang sebagian barisnya milik model link (atau tanpa elemen di
            // dokumen ini): isi tabelnya disalin langsung dari tampilan schedule dan terkunci.
            bool tablePaste = false;
            // totalGroup starts at the element count and is replaced by the row count when rows
            // are pasted or merged.
            List<PeCol> cols = null; List<PeRow> rows = new List<PeRow>(); int totalGroup = elems.Count;

            // The pasted path is taken only for a whole schedule, when LinkGap is positive or no
            // elements were found in this document.
            if (vs != null && !selOnly && (SchedRun.LinkGap(vs, elems.Count) > 0 || elems.Count == 0))
            {
                // Kalau gagal disalin, baris milik dokumen ini tetap ditampilkan
                // lewat jalur biasa di bawah.
                string tErr = "tidak ada kolom yang tampil di schedule ini";
                var tHeads = SchedRun.VisibleHeads(vs);
                List<string[]> tCells = null;
                // When no heads are visible, tCells stays null and tErr keeps its default message.
                if (tHeads.Count > 0) tCells = SchedRun.TableText(vs, tHeads, out tErr);

                if (tCells != null)
                {
                    cols = new List<PeCol>();
                    foreach (string hd in tHeads)
                    {
                        var c = new PeCol();
                        c.Name = hd; c.Ro = true; c.Ptr = false;
                        c.Header = "RO:" + hd;
                        cols.Add(c);
                    }
                    foreach (string[] tr in tCells)
                    {
                        var rw = new PeRow();
                        // Pasted rows have Id 0, so they map to no element, and their name comes
                        // from the first cell. Short rows are padded with "", and cells beyond the
                        // column count are dropped.
                        rw.Id = 0; rw.Name = tr.Length > 0 ? tr[0] : "";
                        rw.Orig = new string[cols.Count];
                        for (int i = 0; i < cols.Count; i++)
                            rw.Orig[i] = i < tr.Length ? (tr[i] ?? "") : "";
                        rows.Add(rw);
                    }
                    totalGroup = rows.Count;
                    tablePaste = true;
                    log.Add("[INFO] Sebagian baris schedule ini berasal dari model link, jadi isi tabelnya disalin apa adanya - sama persis dengan tampilan di Revit. Seluruh kolom terkunci: parameter elemen link tidak bisa diubah dari dokumen host.");
                    trayNote = Lang.T("Isi tabel ini disalin dari tampilan schedule di Revit karena sebagian barisnya milik model link. Hanya untuk dibaca.");
                }
                else
                    log.Add("[PERIKSA] Isi tabel schedule tidak bisa disalin (" + tErr + "), jadi yang tampil hanya baris milik dokumen ini.");
            }

            if (tablePaste && rows.Count > MAX_ROW)
            {
                log.Add("[PERIKSA] " + rows.Count + " baris terbaca, ditampilkan " + MAX_ROW + " yang pertama supaya tabelnya tetap ringan.");
                rows = rows.Take(MAX_ROW).ToList();
            }

            if (!tablePaste)
            {
            // On the element path, an empty list ends the run. This covers a selection filter that
            // matched nothing and a paste attempt that failed.
            if (elems.Count == 0) { Ui.Error(Lang.T("Tidak ada elemen yang bisa ditampilkan untuk pilihan itu.")); return Result.Cancelled; }

            if (elems.Count > MAX_ROW)
            {
                log.Add("[PERIKSA] " + elems.Count + " elemen terbaca, ditampilkan " + MAX_ROW + " yang pertama supaya tabelnya tetap ringan.");
                elems = elems.Take(MAX_ROW).ToList();
            }

            // Columns are discovered only from the capped element list.
            cols = BuildCols(doc, elems, want, headOf, log);
            if (cols.Count == 0) { Ui.Error(Lang.T("Elemen ini tidak punya parameter yang bisa ditampilkan.")); return Result.Cancelled; }

            Kemajuan.Tahap("Membaca nilai tiap baris", 0.3, 1.0);
            int idx = 0;
            // Teks tabel per parameter, untuk field tanpa parameter dengan nama yang
            // sama di elemen barisnya (Project Information, Revision, Room, formula).
            Dictionary<long, string[]> tabTeks = null;
            // Maps a field name to its first index in tabFlds. tabTeks is keyed by element id and
            // is fetched only when some column is marked Tabel.
            var tabIdx = new Dictionary<string, int>();
            if (vs != null)
                if (cols.Any(c => c.Tabel))
                {
                    tabTeks = SchedRun.TeksPerElemen(doc, vs, elems,
                        SchedRun.ViewPhase(doc, vs), out List<ScheduleField> tabFlds, out string tabKet);
                    for (int h = 0; h < tabFlds.Count; h++)
                        try { string hn = tabFlds[h].GetName(); if (!string.IsNullOrEmpty(hn) && !tabIdx.ContainsKey(hn)) tabIdx[hn] = h; }
                        catch { }
                    if (tabTeks == null)
                        log.Add("[PERIKSA] " + Lang.F("Sebagian kolom bukan parameter elemennya sendiri dan isinya tidak bisa disalin dari tabel schedule ({0}), jadi kolom itu kosong.", tabKet));
                    else
                        log.Add("[INFO] " + Lang.F("{0} kolom bukan parameter milik elemen barisnya (mis. Project Information, Revision, Room, formula) - isinya disalin dari tabel schedule, sama dengan yang tampil di Revit, dan terkunci: {1}.",
                            cols.Count(c => c.Tabel),
                            string.Join(", ", cols.Where(c => c.Tabel).Select(c => c.Header).ToArray())));
                }

            // Every element yields one row whose Orig array is index-aligned with cols. The write
            // loop compares against Orig by that same index.
            foreach (Element el in elems)
            {
                Kemajuan.Langkah(idx++, elems.Count);
                Dictionary<string, Parameter> inst, type;
                Maps(doc, el, out inst, out type);
                var r = new PeRow();
                r.Id = Util.Eid(el.Id);
                r.Name = SchedIO.ElemName(el);
                r.Orig = new string[cols.Count];
                for (int i = 0; i < cols.Count; i++)
                {
                    // Cross columns are read through RoomRef. Tabel cells take schedule text, or
                    // "" when the element id, the field or the index is missing. Every other cell
                    // comes from the parameter Find returns, or "" when there is none.
                    if (RoomRef.IsCross(cols[i].Name))
                    {
                        // Kolom paduan Element/Host: nilainya ikut ke tuan rumah
                        r.Orig[i] = RoomRef.Read(doc, el, cols[i].Name);
                        continue;
                    }
                    if (cols[i].Tabel)
                    {
                        string[] tTeks;
                        int tI;
                        r.Orig[i] = tabTeks != null && tabTeks.TryGetValue(r.Id, out tTeks)
                            && tabIdx.TryGetValue(cols[i].Name, out tI) && tI < tTeks.Length
                            ? tTeks[tI] : "";
                        continue;
                    }
                    Parameter par = Find(cols[i], inst, type);
                    r.Orig[i] = par == null ? "" : SchedIO.Txt(SchedIO.ReadParam(doc, par));
                }
                rows.Add(r);
            }
            // Fills the dropdown candidate lists for the pointer columns.
            FillPicks(doc, cols, elems);

            // Schedule yang barisnya dikelompokkan field Sort - gabungkan per nilai,
            // persis seperti tampilannya di Revit
            if (vs != null && !selOnly)
            {
                GabungBaris(vs, cols, rows, log);
                totalGroup = rows.Count;
            }
            }

            Kemajuan.Selesai();
            List<string[]> now;
            // A false result leaves the loop. Otherwise now holds the edited text for each row,
            // indexed like rows and cols.
            if (!PeForm.Show(title, cols, rows, totalGroup, trayNote, out now)) break;

            // A pasted table has nothing writable, so it simply reopens with the same note.
            if (tablePaste) { trayNote = Lang.T("Isi tabel ini disalin dari tampilan schedule di Revit karena sebagian barisnya milik model link. Hanya untuk dibaca."); continue; }

            SchedIO.ResetCaches();
            var rejected = new List<string[]>();
            int written = 0, rowsHit = 0, skippedItem = 0;

            // All cells of this pass go into one transaction, so any exception discards the whole
            // pass and one undo reverts it.
            using (var tx = new Transaction(doc, "Rennovel - Preview / Edit"))
            {
                try
                {
                    Kemajuan.Mulai("Preview / Edit");
                    Kemajuan.Tahap("Menulis perubahan ke model", 0, 0.95);
                    tx.Start();
                    for (int ri = 0; ri < rows.Count; ri++)
                    {
                        Kemajuan.Langkah(ri, rows.Count);
                        string[] edited = now[ri];
                        PeRow r = rows[ri];
                        // Schedule yang dikelompokkan satu baris tetapi memodifikasi semua
                        // elemen di dalamnya: tulis ke satu per satu
                        long[] targets = r.Ids ?? new[] { r.Id };
                        foreach (long tid in targets)
                        {
                        Element el = null;
                        try { el = doc.GetElement(Util.NewEid(tid)); } catch { }
                        // Elements that have vanished are counted and skipped without being listed
                        // as rejected.
                        if (el == null || !el.IsValidObject) { skippedItem++; continue; }
                        Dictionary<string, Parameter> inst, type;
                        Maps(doc, el, out inst, out type);
                        bool rowDone = false;

                        for (int i = 0; i < cols.Count; i++)
                        {
                            // Read-only columns, cells whose text exactly equals the value read at
                            // opening, and untouched "<varies>" merged cells are all skipped. The
                            // comparison is plain string equality, so changing "1" to "1.0" counts
                            // as an edit.
                            if (cols[i].Ro) continue;
                            string was = r.Orig[i] ?? "", now2 = edited[i] ?? "";
                            if (was == now2) continue;
                            if (now2 == "<varies>") continue; // nilai gabungan yang tidak diubah

                            Parameter par = Find(cols[i], inst, type);
                            // A missing or read-only parameter is rejected. The row is reported
                            // 1-based (ri + 1) to match the table.
                            if (par == null || par.IsReadOnly)
                            { Reject(rejected, ri + 1, cols[i].Header, now2, was, "parameter itu tidak ada lagi pada elemen ini"); continue; }

                            bool ok; string why;
                            try { ok = SchedIO.SetParam(doc, par, now2, log, out why); }
                            catch (Exception ex) { ok = false; why = ex.Message; }

                            // A false result with an empty reason is neither counted nor rejected.
                            if (!ok && !string.IsNullOrEmpty(why)) Reject(rejected, ri + 1, cols[i].Header, now2, was, why);
                            else if (ok) { written++; rowDone = true; }
                        }
                        // Counts elements that received at least one cell, so each member of a
                        // merged row counts separately.
                        if (rowDone) rowsHit++;
                        } // setiap elemen dalam kelompok
                    }
                    // Rejected cells do not block the commit; the cells that were accepted are
                    // still written.
                    tx.Commit();
                    Ui.Wrote = true;
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction that started and has not ended. Execute may
                    // still return Succeeded if an earlier pass wrote.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    msg = ex.Message;
                    Ui.Error("Gagal menulis, semua perubahan dibatalkan.", ex);
                    return Result.Failed;
                }
            }

            // Example: 5 cells written on 2 elements with 1 vanished element gives the written
            // message plus the skipped note; zero writes gives the "nothing changed" note.
            trayNote = written > 0
                ? Lang.F("{0} sel ditulis ke model pada {1} elemen.", written, rowsHit)
                    + (skippedItem > 0 ? Lang.F("  {0} baris dilewati - elemennya sudah tidak ada lagi di model.", skippedItem) : "")
                : Lang.T("Tidak ada yang berubah, model tidak disentuh.");

            if (rejected.Count > 0)
            {
                trayNote += Lang.F("  {0} sel ditolak.", rejected.Count);
                // The rejection table appears after the commit, and the loop then reopens the main
                // table so the user can correct those cells.
                Ui.ShowTable(Lang.T("Preview / Edit - Peringatan"), SchedRun.REJECT_COLS, rejected,
                    Lang.F("Perubahan sudah ditulis, tetapi {0} sel belum dapat diterima Revit. Isian kolom kuning harus berupa nama yang SUDAH ada di model - nama yang belum ada ditolak, bukan dibuat. NILAI LAMA DIPERTAHANKAN, tidak ada data yang hilang. Betulkan sel di bawah lalu lanjutkan di tabelnya.", rejected.Count), log);
            }
            }

            if (PeForm.Ditutup) return Result.Succeeded;
            Ui.Mundur(2);
            return Result.Succeeded;
        }

        /// <summary>
        /// Keeps at most 500 rejections, so the count in the status note never exceeds 500. An
        /// empty old value is shown as "(kosong)".
        /// </summary>
        static void Reject(List<string[]> to, int row, string col, string isNow, string was, string why)
        {
            if (to.Count >= 500) return;
            to.Add(new[] { row.ToString(), col, isNow, was.Length > 0 ? was : "(kosong)", why });
        }

        /// <summary>
        /// Builds case-insensitive name-to-parameter maps for the element and for the type returned
        /// by SchedIO.TypeOf. The type map stays empty when there is no type.
        /// </summary>
        static void Maps(Document doc, Element el, out Dictionary<string, Parameter> inst, out Dictionary<string, Parameter> type)
        {
            inst = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
            type = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
            Add(el, inst);
            Element t = SchedIO.TypeOf(doc, el);
            if (t != null) Add(t, type);
        }

        /// <summary>
        /// The first parameter with a given name wins, so later duplicates are ignored. An
        /// exception during enumeration leaves the map partly filled.
        /// </summary>
        static void Add(Element e, Dictionary<string, Parameter> map)
        {
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p == null || p.Definition == null) continue;
                    string nm = p.Definition.Name;
                    if (!string.IsNullOrEmpty(nm) && !map.ContainsKey(nm)) map[nm] = p;
                }
            }
            catch { }
        }

        /// <summary>Cocokkan kolom dengan parameter di elemennya; kolom tipe lewat pawang tipe.</summary>
        static Parameter Find(PeCol c, Dictionary<string, Parameter> inst, Dictionary<string, Parameter> type)
        {
            // Read-only "TYPE:" columns look in the type map first. Every other column tries the
            // instance map first. For example, a "TYPE:Width" column on an element that also has
            // an instance Width reads the type value.
            Parameter p;
            if (!c.Ro || !c.Header.StartsWith("TYPE:", StringComparison.Ordinal))
                if (inst.TryGetValue(c.Name, out p)) return p;
            if (type.TryGetValue(c.Name, out p)) return p;
            if (inst.TryGetValue(c.Name, out p)) return p;
            return null;
        }

        /// <summary>Kolom tampilan: kalau schedule-nya schedule parameter kita ikuti field-nya, selain itu dari beberapa elemen contoh.</summary>
        static List<PeCol> BuildCols(Document doc, List<Element> elems, List<string> want,
            Dictionary<string, string> headOf, List<string> log)
        {
            var cols = new List<PeCol>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var skipped = new List<string>();

            var samples = elems.Take(SAMPLE).ToList();
            var imap = new List<Dictionary<string, Parameter>>();
            var tmap = new List<Dictionary<string, Parameter>>();
            foreach (Element e in samples)
            {
                Dictionary<string, Parameter> inst, type;
                Maps(doc, e, out inst, out type);
                imap.Add(inst); tmap.Add(type);
            }

            var ordered = new List<string>();
            if (want != null && want.Count > 0)
            {
                foreach (string n in want) if (!ordered.Contains(n)) ordered.Add(n);
            }
            else
            {
                var insts = new List<string>();
                var types = new List<string>();
                foreach (var m in imap) foreach (string k in m.Keys) if (!insts.Contains(k)) insts.Add(k);
                foreach (var m in tmap) foreach (string k in m.Keys) if (!types.Contains(k)) types.Add(k);
                insts.Sort(StringComparer.OrdinalIgnoreCase);
                types.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string n in insts) if (!ordered.Contains(n)) ordered.Add(n);
                foreach (string n in types) if (!ordered.Contains(n)) ordered.Add(n);
            }

            foreach (string nm in ordered)
            {
                // seen ignores case, so names that differ only in case produce a single column.
                if (string.IsNullOrEmpty(nm) || seen.Contains(nm)) continue;
                if (RoomRef.IsCross(nm))
                {
                    // Kolom paduan Element/Host (mis. Name/Number dari tuan rumah
                    // yang terpilih di Revit) - nilai aslinya ikut ke tuan rumah,
                    // bukan ruang bebasnya.
                    var rc = new PeCol();
                    rc.Name = nm; rc.Ro = true; rc.Ptr = false;
                    string rdn = nm;
                    if (headOf != null && headOf.ContainsKey(nm)) rdn = headOf[nm];
                    rc.Header = "RO:" + rdn;
                    cols.Add(rc); seen.Add(nm);
                    continue;
                }
                Parameter sample = null;
                bool fromType = false;
                // Takes the first sample element that has the name, checking instance before type
                // for each element. If element 1 has it as a type parameter and element 2 as an
                // instance parameter, the column counts as a type column.
                for (int i = 0; i < imap.Count; i++)
                {
                    if (imap[i].TryGetValue(nm, out sample)) { fromType = false; break; }
                    if (tmap[i].TryGetValue(nm, out sample)) { fromType = true; break; }
                    sample = null;
                }
                // An unknown name on a schedule becomes a read-only Tabel column filled from
                // schedule text. Without a schedule it is skipped and reported in the log.
                if (sample == null)
                {
                    // Kolom schedule parameter yang tidak dikenali tetap ditampilkan -
                    // isinya disalin dari tabel schedule sendiri.
                    if (want != null && want.Count > 0)
                    {
                        var tc = new PeCol();
                        tc.Name = nm; tc.Ro = true; tc.Ptr = false; tc.Tabel = true;
                        string tdn = nm;
                        if (headOf != null && headOf.ContainsKey(nm)) tdn = headOf[nm];
                        tc.Header = "RO:" + tdn;
                        cols.Add(tc); seen.Add(nm);
                        continue;
                    }
                    skipped.Add(nm); continue;
                }
                var c = new PeCol();
                c.Name = nm;
                // Type parameters, parameters that are read-only on the sample, and parameters
                // that throw are all locked. Only writable ElementId parameters become pointer
                // columns with dropdowns.
                bool roNow = fromType;
                try { if (sample.IsReadOnly) roNow = true; } catch { roNow = true; }
                c.Ro = roNow;
                string dn = nm;
                if (headOf != null && headOf.ContainsKey(nm)) dn = headOf[nm];
                c.Header = fromType ? "TYPE:" + dn : (roNow ? "RO:" + dn : dn);
                try { c.Ptr = !roNow && sample.StorageType == StorageType.ElementId; }
                catch { c.Ptr = false; }
                cols.Add(c); seen.Add(nm);
            }

            // Names at most 12 skipped columns and appends the remaining count.
            if (skipped.Count > 0)
                log.Add("[INFO] " + Lang.F("{0} kolom tidak ditampilkan karena bukan parameter elemen yang bisa dibaca satu per satu (mis. kolom hitungan schedule seperti Count, atau parameter milik ruangan): {1}{2}.",
                    skipped.Count, string.Join(", ", skipped.Take(12).ToArray()), skipped.Count > 12 ? Lang.F(", dan {0} lagi", skipped.Count - 12) : ""));
            log.Add("[INFO] " + cols.Count + " kolom ditampilkan" + ((want != null && want.Count > 0) ? ", mengikuti field schedule" : ", seluruh parameter elemen") + ": "
                + cols.Count(c => c.Ro) + " terkunci, " + cols.Count(c => c.Ptr) + " menunjuk elemen lain, "
                + cols.Count(c => !c.Ro && !c.Ptr) + " bebas diisi.");
            return cols;
        }

        /// <summary>Isi dropdown untuk kolom yang menunjuk elemen lain dengan nama elemen-elemen di dokumennya.</summary>
        static void FillPicks(Document doc, List<PeCol> cols, List<Element> elems)
        {
            foreach (PeCol c in cols)
            {
                if (!c.Ptr) continue;
                Element target = null;
                foreach (Element e in elems.Take(SAMPLE))
                {
                    Dictionary<string, Parameter> inst, type;
                    Maps(doc, e, out inst, out type);
                    Parameter par = Find(c, inst, type);
                    if (par == null) continue;
                    try
                    {
                        ElementId id = par.AsElementId();
                        if (id != null && Util.Eid(id) > 0)
                            target = doc.GetElement(id);
                    }
                    catch { }
                    if (target != null) break;
                }
                if (target == null) continue;

                // Kandidat: semua elemen dengan kategori/kelas yang sama dengan rujukan pertama
                var list = new List<string>();
                try
                {
                    long cat = target.Category != null ? Util.Eid(target.Category.Id) : 0;
                    var col = new FilteredElementCollector(doc).OfClass(target.GetType());
                    foreach (Element e in col)
                    {
                        if (e == null) continue;
                        long ec = e.Category != null ? Util.Eid(e.Category.Id) : 0;
                        // A category of 0 means the target has no category, so only the class
                        // filter applies.
                        if (cat != 0 && ec != cat) continue;
                        string nm = SchedIO.ElemName(e);
                        if (nm.Length > 0 && !list.Contains(nm)) list.Add(nm);
                        // Collection stops at MAX_PICK names before sorting, so the list holds the
                        // first 400 in collector order, sorted afterwards.
                        if (list.Count >= MAX_PICK) break;
                    }
                }
                catch { }
                if (list.Count > 0) { list.Sort(StringComparer.OrdinalIgnoreCase); c.Picks = list; }
            }
        }

        /// <summary>Tambah kolom hitungan schedule, lalu pada schedule yang tidak itemized gabungkan baris per nilai field Sort.</summary>
        static void GabungBaris(ViewSchedule vs, List<PeCol> cols, List<PeRow> rows, List<string> log)
        {
            string countHead = null;
            try
            {
                ScheduleDefinition def = vs.Definition;
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    ScheduleField f = def.GetField(fid);
                    if (!SchedIO.IsCount(f)) continue;
                    countHead = SchedIO.Heading(f);
                    if (countHead.Length == 0) countHead = f.GetName();
                    break;
                }
            }
            catch { }

            if (countHead != null)
            {
                var cc = new PeCol();
                cc.Name = countHead; cc.Ro = true;
                cc.Header = "RO:" + countHead;
                cols.Add(cc);
                foreach (PeRow r in rows)
                {
                    // The column is added after the rows were built, so each Orig array is grown
                    // to keep it index-aligned with cols.
                    Array.Resize(ref r.Orig, cols.Count);
                    r.Orig[cols.Count - 1] = "1";
                }
            }

            bool grouped = false;
            try { grouped = !vs.Definition.IsItemized; } catch { }
            // Itemized schedules and empty row lists stop after the count column.
            if (!grouped || rows.Count == 0) return;

            HashSet<string> sortNames = SchedIO.SortNames(vs);
            var keys = new List<int>();
            // Only columns whose name appears among the schedule's sort fields act as grouping
            // keys.
            for (int i = 0; i < cols.Count; i++)
                if (sortNames.Contains(cols[i].Name)) keys.Add(i);

            var orig = new List<string[]>();
            foreach (PeRow r in rows) orig.Add(r.Orig);

            var merged = new List<PeRow>();
            foreach (int[] g in SchedIO.Kelompok(orig, keys.ToArray()))
            {
                var m = new PeRow();
                // The merged row takes the first member's Id and Name and all members' Ids. Its
                // count cell becomes the group size, for example "3" for three doors.
                m.Id = rows[g[0]].Id;
                m.Name = rows[g[0]].Name;
                m.Ids = new long[g.Length];
                for (int k = 0; k < g.Length; k++) m.Ids[k] = rows[g[k]].Id;
                m.Orig = SchedIO.Gabung(orig, g);
                if (countHead != null) m.Orig[cols.Count - 1] = g.Length.ToString(CultureInfo.InvariantCulture);
                merged.Add(m);
            }

            log.Add("[INFO] " + Lang.F("Schedule ini tidak itemized: {0} elemen ditampilkan jadi {1} baris seperti di Revit. Mengubah satu baris menulis ke semua elemennya; sel <varies> berarti isinya berbeda-beda dan tidak diubah kalau tidak disentuh.", rows.Count, merged.Count));
            rows.Clear();
            rows.AddRange(merged);
        }

        /// <summary>
        /// Upper bound on the names offered in one dropdown.
        /// </summary>
        const int MAX_PICK = 400;
    }
}
