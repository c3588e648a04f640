/*
 * Exports a Revit schedule view to a styled Excel sheet and imports edited values back into
 * element parameters. Export collects the schedule's elements and reorders them to match the
 * displayed table, first by matching cell text and otherwise by replaying the Sorting/Grouping
 * rules. It then classifies each field as writable, read-only, type or reference, and reads a
 * value per element. Before writing, it can merge non-itemized rows, insert group header/footer
 * rows and drop hidden columns. Element rows carry their id(s) in a locked __ElementId column,
 * which import uses to find each element regardless of row order. Import splits ';'-joined rows,
 * writes non-'RO:' columns through SchedIO and summarises the outcomes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Rennovel
{
    /// <summary>Cetak schedule Revit ke Excel dan impor kembali. Kolomnya ditulis dari field
    /// schedule, nilainya dibaca lewat field.ParameterId, dan kunci __ElementId memungkinkan
    /// baris yang urutannya berubah tetap pas saat diimpor.</summary>
    internal static class SchedRun
    {
        /// <summary>
        /// Upper bound on entries that reject adds to the caller's rejection list. Past this count,
        /// rejected cells still appear in the aggregated log summary but are no longer listed
        /// individually.
        /// </summary>
        const int REJECT_CAP = 500;

        /// <summary>Pemisah bagian kunci agregat laporan impor ("tag", "kolom", "pesan").</summary>
        static readonly string PISAH = ((char)0x01).ToString();

        /// <summary>
        /// Titles for the rows built by reject, in the same order: row number, column name, raw
        /// text from the file, the value kept in Revit, and the reason for the rejection.
        /// </summary>
        public static readonly string[] REJECT_COLS = new string[] { "Baris", "Kolom", "Isi di berkas", "Nilai lama yang dipertahankan", "Sebab ditolak" };

        // ---------- bantuan ----------

        internal static Element ViewPhase(Document doc, ViewSchedule vs)
        {
            // Resolves the view's phase parameter to an element. A missing parameter or any API
            // exception yields null, which RoomOf treats as "no phase" by falling back to the
            // phase-less FromRoom/ToRoom properties.
            try
            {
                Parameter p = vs.get_Parameter(BuiltInParameter.VIEW_PHASE);
                if (p != null) return doc.GetElement(p.AsElementId());
            }
            catch { }
            return null;
        }

        private static string FieldSource(ScheduleField field, string fname)
        {
            // Decides whether a field reads from the row element itself ("self") or from the room
            // on its From or To side. The field type is checked first. If the type is neither From
            // nor To, or reading it throws, the lowercased name prefix decides: "From Room: Name"
            // gives "from" and "Area" gives "self".
            try
            {
                ScheduleFieldType ft = field.FieldType;
                if (ft == ScheduleFieldType.FromRoom) return "from";
                if (ft == ScheduleFieldType.ToRoom) return "to";
            }
            catch { }
            string n = (fname ?? "").Trim().ToLowerInvariant();
            if (n.StartsWith("from room:") || n.StartsWith("from space:")) return "from";
            if (n.StartsWith("to room:") || n.StartsWith("to space:")) return "to";
            return "self";
        }

        private static Room RoomOf(Element el, string which, Element phase)
        {
            // Only family instances have From/To rooms, so every other element yields null. With a
            // Phase the phase-specific getter is tried first. If it throws, or no phase was given,
            // the default FromRoom/ToRoom property is used, and a failure there also returns null.
            FamilyInstance fi = el as FamilyInstance;
            if (fi == null) return null;
            Phase ph = phase as Phase;
            if (ph != null)
            {
                try { return which == "from" ? fi.get_FromRoom(ph) : fi.get_ToRoom(ph); }
                catch { }
            }
            try { return which == "from" ? fi.FromRoom : fi.ToRoom; }
            catch { return null; }
        }

        private static string SubParamName(string fname)
        {
            string s = fname ?? "";
            int idx = s.IndexOf(':');
            if (idx < 0) return s.Trim();
            return s.Substring(idx + 1).Trim();
        }

        private static string ScheduleCell(ViewSchedule vs, TableSectionData body, int r, int c)
        {
            // Tries the section data's cell text first and uses the view-level GetCellText only
            // when that result is null or empty. The result is never null, so callers can Trim it
            // without a null check.
            string t = null;
            try { t = body.GetCellText(r, c); } catch { }
            if (!string.IsNullOrEmpty(t)) return t;
            try { t = vs.GetCellText(SectionType.Body, r, c); }
            catch { return ""; }
            return t ?? "";
        }

        /// <summary>Perkiraan jumlah baris tabel yang berasal dari model link.</summary>
        internal static int LinkGap(ViewSchedule vs, int nHost)
        {
            // Estimates link rows as body rows minus the title and header rows minus host
            // elements: 30 body rows with 20 host elements give 30 - 2 - 20 = 8. Returns 0 when
            // links are not included, the body is empty, the difference is not positive, or
            // reading throws.
            try
            {
                if (!vs.Definition.IncludeLinkedFiles) return 0;
                TableSectionData body = vs.GetTableData().GetSectionData(SectionType.Body);
                int rows = body.NumberOfRows;
                if (rows <= 0) return 0;
                int gap = rows - 2 - nHost;
                return gap > 0 ? gap : 0;
            }
            catch { return 0; }
        }

        /// <summary>Baris tabel tanpa baris kosong dan tanpa baris yang sama dengan judul kolom.</summary>
        internal static List<string[]> TableRows(IList<IList<string>> raw, IList<string> heads)
        {
            // A null input gives an empty list, and null rows are skipped rather than failing.
            var hasil = new List<string[]>();
            if (raw == null) return hasil;
            foreach (IList<string> row in raw)
            {
                if (row == null) continue;
                bool kosong = true;
                foreach (string s in row)
                {
                    // A row counts as blank only when every cell is null, empty or whitespace.
                    if (!string.IsNullOrEmpty(s) && s.Trim().Length > 0) { kosong = false; break; }
                }
                if (kosong) continue;
                if (heads != null && heads.Count > 0)
                {
                    // Drops repeated heading rows. Cells are compared after NormCell over only the
                    // positions both lists share, and positions empty on both sides are ignored. A
                    // row that equals the headings but has extra trailing cells is therefore still
                    // dropped.
                    bool samaJudul = true;
                    for (int c = 0; c < row.Count && c < heads.Count; c++)
                    {
                        string a = NormCell(row[c]);
                        string b = NormCell(heads[c]);
                        if (a.Length == 0 && b.Length == 0) continue;
                        if (a != b) { samaJudul = false; break; }
                    }
                    if (samaJudul) continue;
                }
                // Null cells become empty strings so later code can index and trim the arrays
                // without null checks.
                string[] arr = new string[row.Count];
                for (int c = 0; c < row.Count; c++) arr[c] = row[c] ?? "";
                hasil.Add(arr);
            }
            return hasil;
        }

        internal static List<string[]> TableText(ViewSchedule vs, IList<string> heads, out string why)
        {
            // Failures are reported through why with a null return rather than an exception, and
            // callers log why. Columns are limited to the smaller of the heading count and the
            // body's column count.
            why = null;
            TableSectionData body;
            int nRows;
            try
            {
                body = vs.GetTableData().GetSectionData(SectionType.Body);
                nRows = body.NumberOfRows;
            }
            catch (Exception ex)
            {
                why = "tabel schedule tidak bisa dibaca (" + ex.Message + ")";
                return null;
            }
            if (nRows <= 0) { why = "tabel schedule kosong"; return null; }
            int nCols = heads.Count;
            // If NumberOfColumns throws, the heading count is kept as the column limit.
            try { if (body.NumberOfColumns < nCols) nCols = body.NumberOfColumns; } catch { }
            if (nCols <= 0) { why = "tabel schedule tidak punya kolom"; return null; }

            var raw = new List<IList<string>>();
            bool adaTeks = false;
            for (int r = 0; r < nRows; r++)
            {
                var row = new List<string>(nCols);
                for (int c = 0; c < nCols; c++)
                {
                    string t = ScheduleCell(vs, body, r, c);
                    if (!adaTeks && !string.IsNullOrEmpty(t) && t.Trim().Length > 0) adaTeks = true;
                    row.Add(t);
                }
                raw.Add(row);
            }
            // When every cell read back as blank, the table is reported as unreadable instead of
            // being returned as empty rows.
            if (!adaTeks)
            {
                why = "teks tabel terbaca KOSONG, kemungkinan GetCellText tidak tersedia di versi Revit ini";
                return null;
            }
            List<string[]> rows = TableRows(raw, heads);
            if (rows.Count == 0) { why = "tidak ada baris data di tabel"; return null; }
            return rows;
        }

        private static string FieldValue(Document doc, Element el, ScheduleField f, Element phase)
        {
            long pid;
            string fname;
            try
            {
                // Returns null when the field's id or name cannot be read, or it has no usable
                // parameter id (invalid or -1). Callers treat null as "this field cannot be
                // compared" and drop the field, whereas "" means the value is simply empty.
                pid = Util.Eid(f.ParameterId);
                fname = f.GetName() ?? "";
            }
            catch { return null; }
            if (pid == Util.Eid(ElementId.InvalidElementId) || pid == -1) return null;

            // Self fields resolve against the element's instance and type parameter maps. From/To
            // fields resolve against the room on that side, using the name after the colon. A
            // missing room gives "" rather than null, so the column stays comparable.
            string src = FieldSource(f, fname);
            Parameter p;
            if (src == "self")
            {
                Dictionary<long, Parameter> pInst, pType; Element typeEl;
                SchedIO.PMaps(doc, el, out pInst, out pType, out typeEl);
                p = SchedIO.Resolve(el, pInst, pType, typeEl, pid, fname);
            }
            else
            {
                Room rm = RoomOf(el, src, phase);
                if (rm == null) return "";
                Dictionary<long, Parameter> rInst, rType; Element rTypeEl;
                SchedIO.PMaps(doc, rm, out rInst, out rType, out rTypeEl);
                p = SchedIO.Resolve(rm, rInst, rType, rTypeEl, pid, SubParamName(fname));
            }
            // The value is turned into trimmed text so it can be compared with trimmed table cells
            // after NormCell.
            return SchedIO.Txt(SchedIO.ReadParam(doc, p)).Trim();
        }

        internal static List<string> VisibleHeads(ViewSchedule vs)
        {
            // One heading per field returned by VisibleFields, in that order. An empty heading
            // falls back to the field name, and an unreadable name falls back to "".
            var heads = new List<string>();
            foreach (ScheduleField f in VisibleFields(vs))
            {
                string h = SchedIO.Heading(f);
                if (h.Length == 0)
                {
                    try { h = f.GetName() ?? ""; } catch { h = ""; }
                }
                heads.Add(h);
            }
            return heads;
        }

        private static List<ScheduleField> VisibleFields(ViewSchedule vs)
        {
            // Collects fields in display order and skips hidden ones. A field that throws is
            // skipped. A failure reading the definition itself returns whatever was gathered up to
            // that point.
            var fields = new List<ScheduleField>();
            try
            {
                ScheduleDefinition def = vs.Definition;
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    try
                    {
                        ScheduleField f = def.GetField(fid);
                        if (!f.IsHidden) fields.Add(f);
                    }
                    catch { }
                }
            }
            catch { }
            return fields;
        }

        // ---------- urutan baris ----------

        private static List<Element> OrderByTable(Document doc, ViewSchedule vs, List<Element> elems, Element phase, List<ScheduleField> vis, out string why)
        {
            // Reorders elements by matching their computed parameter text against the text shown
            // in the body table, column by column.
            why = null;
            TableSectionData body;
            int nRows;
            try
            {
                body = vs.GetTableData().GetSectionData(SectionType.Body);
                nRows = body.NumberOfRows;
            }
            catch (Exception ex)
            {
                why = "tabel schedule tidak bisa dibaca (" + ex.Message + ")";
                return null;
            }
            if (nRows <= 0) { why = "tabel schedule kosong"; return null; }

            // At most the first 8 visible fields are tried. The field index ci is also used as the
            // body column index, so visible fields are taken to line up with table columns.
            int nCol = Math.Min(vis.Count, 8);
            var valsPerCol = new List<IList<string>>();
            var cellsPerCol = new List<IList<string>>();
            bool adaTeks = false;
            for (int ci = 0; ci < nCol; ci++)
            {
                ScheduleField f = vis[ci];
                List<string> vals = elems.Select(el => FieldValue(doc, el, f, phase)).ToList();
                // A field that yields null for any element keeps a null slot, so list positions
                // still line up with vis and the indexes in dipakai map back to field names.
                if (vals.Any(v => v == null))
                {
                    valsPerCol.Add(null);
                    cellsPerCol.Add(null);
                    continue;
                }
                var cells = new List<string>(nRows);
                for (int r = 0; r < nRows; r++)
                {
                    string t = ScheduleCell(vs, body, r, ci);
                    if (!adaTeks && !string.IsNullOrEmpty(t) && t.Trim().Length > 0) adaTeks = true;
                    cells.Add(t);
                }
                valsPerCol.Add(vals);
                cellsPerCol.Add(cells);
            }

            int cocok;
            List<int> dipakai;
            List<int> urut = BestOrder(valsPerCol, cellsPerCol, elems.Count, out cocok, out dipakai);
            if (urut == null)
            {
                why = "tidak ada kolom yang nilainya bisa dibandingkan";
                return null;
            }
            // At least half the elements must match a table cell. With 10 elements, 4 matches is
            // rejected (8 < 10) and 5 is accepted (10 is not below 10).
            if (cocok * 2 < elems.Count)
            {
                why = "cuma " + cocok + " dari " + elems.Count + " baris yang cocok";
                if (!adaTeks) why = why + "; teks tabel terbaca KOSONG, kemungkinan GetCellText tidak tersedia di versi Revit ini";
                return null;
            }
            // The success message names the fields that formed the matching key. An unreadable
            // name appears as "#" followed by its column index.
            var patokan = new List<string>();
            foreach (int c in dipakai)
            {
                try { patokan.Add(vis[c].GetName()); }
                catch { patokan.Add("#" + c); }
            }
            why = "dibaca dari tabel, patokan " + string.Join(" + ", patokan.ToArray()) + ", " + cocok + " dari " + elems.Count + " baris cocok";
            // urut holds element indexes: matched ones in table order, followed by unmatched ones
            // in their original order.
            return urut.Select(ix => elems[ix]).ToList();
        }

        private static string NormCell(string s)
        {
            // Normalises text for comparison. Non-breaking and narrow no-break spaces become plain
            // spaces, then SchedIO.OneLine is applied and the result is lower-cased invariantly,
            // so table text and parameter text compare on equal terms.
            if (string.IsNullOrEmpty(s)) return "";
            string t = s.Replace('\u00A0', ' ').Replace('\u202F', ' ');
            return SchedIO.OneLine(t).ToLowerInvariant();
        }

        private static List<string> Gabung(IList<IList<string>> src, List<int> pakai, int n)
        {
            var hasil = new List<string>(n);
            for (int i = 0; i < n; i++)
            {
                var sb = new StringBuilder();
                foreach (int c in pakai)
                {
                    if (src[c] != null && i < src[c].Count) sb.Append(src[c][i]);
                    sb.Append('\u0001');
                }
                hasil.Add(sb.ToString());
            }
            return hasil;
        }

        internal static List<int> BestOrder(IList<IList<string>> valsPerCol, IList<IList<string>> cellsPerCol, int nElem, out int cocok, out List<int> dipakai)
        {
            // Scores each comparable column with MatchOrder and keeps the highest score. Because
            // bestScore starts at -1, even a zero-score column can win. A column also qualifies
            // (layak) when it matches at least one element and at least half of them, e.g. 3 of 6.
            cocok = 0;
            dipakai = new List<int>();
            if (valsPerCol == null || cellsPerCol == null) return null;

            List<int> best = null;
            int bestScore = -1;
            int bestCol = -1;
            var layak = new List<int>();
            int n = Math.Min(valsPerCol.Count, cellsPerCol.Count);
            for (int c = 0; c < n; c++)
            {
                if (valsPerCol[c] == null || cellsPerCol[c] == null) continue;
                int skor;
                List<int> urut = MatchOrder(valsPerCol[c], cellsPerCol[c], out skor);
                if (skor > bestScore)
                {
                    bestScore = skor;
                    bestCol = c;
                    best = urut;
                }
                if (skor > 0 && skor * 2 >= nElem) layak.Add(c);
            }
            // null means no column had both values and cells to compare.
            if (best == null) return null;
            cocok = bestScore;
            dipakai.Add(bestCol);

            // beberapa kolom yang cukup cocok digabung jadi satu kunci
            if (layak.Count > 1)
            {
                // Joining all qualifying columns can tell apart elements a single column cannot,
                // such as two doors both marked "D1" on different levels. Cell keys span the
                // longest cell list and value keys span nElem. The combined order replaces the
                // single-column one when it scores at least as high.
                int nCells = 0;
                foreach (int c in layak)
                {
                    if (cellsPerCol[c] != null) nCells = Math.Max(nCells, cellsPerCol[c].Count);
                }
                List<string> kunciVals = Gabung(valsPerCol, layak, nElem);
                List<string> kunciCells = Gabung(cellsPerCol, layak, nCells);
                int skorGab;
                List<int> urutGab = MatchOrder(kunciVals, kunciCells, out skorGab);
                if (skorGab >= bestScore)
                {
                    best = urutGab;
                    cocok = skorGab;
                    dipakai = new List<int>(layak);
                }
            }
            return best;
        }

        internal static List<int> MatchOrder(IList<string> vals, IList<string> cells, out int cocok)
        {
            cocok = 0;
            var urut = new List<int>();
            if (vals == null) return urut;

            // Indexes element positions by normalised value. Blank values are not indexed, so
            // elements with a blank value can only land among the unmatched ones.
            var posisi = new Dictionary<string, List<int>>();
            for (int i = 0; i < vals.Count; i++)
            {
                string k = NormCell(vals[i]);
                if (k.Length == 0) continue;
                if (!posisi.ContainsKey(k)) posisi[k] = new List<int>();
                posisi[k].Add(i);
            }

            // Each non-blank table cell consumes the next unused element with the same value, so
            // duplicates match in table order. vals ["A","B","A"] against cells
            // ["Mark","B","A","A"] give urut [1,0,2] and cocok 3, and the heading cell "Mark" is
            // ignored because no value matches it.
            var terpakai = new HashSet<int>();
            if (cells != null)
            {
                foreach (string cell in cells)
                {
                    string k = NormCell(cell);
                    if (k.Length == 0) continue;
                    List<int> antre;
                    if (!posisi.TryGetValue(k, out antre)) continue;
                    while (antre.Count > 0)
                    {
                        int i = antre[0];
                        antre.RemoveAt(0);
                        if (terpakai.Add(i))
                        {
                            urut.Add(i);
                            cocok++;
                            break;
                        }
                    }
                }
            }
            // Unmatched elements are appended in their original order, so urut is a complete
            // permutation of 0..vals.Count-1.
            for (int i = 0; i < vals.Count; i++)
            {
                if (!terpakai.Contains(i)) urut.Add(i);
            }
            return urut;
        }

        private static List<Element> OrderBySorting(Document doc, ViewSchedule vs, List<Element> elems, Element phase, out string why)
        {
            // Replays the schedule's Sorting/Grouping rules in code; DisplayOrder uses this when
            // table matching fails.
            why = null;
            ScheduleDefinition def;
            IList<ScheduleSortGroupField> sorts;
            try
            {
                def = vs.Definition;
                sorts = def.GetSortGroupFields();
            }
            catch (Exception ex)
            {
                why = "aturan Sorting/Grouping tidak bisa dibaca (" + ex.Message + ")";
                return null;
            }
            if (sorts == null || sorts.Count == 0)
            {
                why = "schedule ini tidak punya aturan Sorting/Grouping";
                return null;
            }

            var fields = new List<ScheduleField>();
            var desc = new List<bool>();
            // Sort fields that cannot be resolved are skipped. A sort order that cannot be read
            // counts as ascending.
            foreach (ScheduleSortGroupField sg in sorts)
            {
                ScheduleField f;
                try { f = def.GetField(sg.FieldId); }
                catch { continue; }
                bool turun = false;
                try { turun = sg.SortOrder == ScheduleSortOrder.Descending; } catch { }
                fields.Add(f);
                desc.Add(turun);
            }
            if (fields.Count == 0)
            {
                why = "field sorting tidak bisa dipetakan";
                return null;
            }

            // diurutkan dari kunci terakhir ke pertama; OrderBy stabil
            var hasil = new List<Element>(elems);
            // With keys Level then Mark, the loop sorts by Mark first and then stably by Level.
            // The result is ordered by Level, with Mark breaking ties inside each level.
            for (int k = fields.Count - 1; k >= 0; k--)
            {
                ScheduleField f = fields[k];
                var vals = new Dictionary<long, string>();
                bool lengkap = true;
                foreach (Element el in hasil)
                {
                    string v = FieldValue(doc, el, f, phase);
                    if (v == null) { lengkap = false; break; }
                    vals[Util.Eid(el.Id)] = v;
                }
                // A key that yields null for any element is skipped entirely, leaving the order
                // set by the keys processed after it in place.
                if (!lengkap) continue;
                // Values are looked up by element id. SortKey puts numbers before text and text
                // before blanks, so "9" sorts ahead of "10" numerically.
                Func<Element, SortKey> key = e =>
                {
                    string y;
                    vals.TryGetValue(Util.Eid(e.Id), out y);
                    return new SortKey(y ?? "");
                };
                // For a descending key, OrderByDescending reverses the whole SortKey order, so
                // blanks come first and numbers last.
                hasil = desc[k] ? hasil.OrderByDescending(key).ToList() : hasil.OrderBy(key).ToList();
            }

            // The explanation lists each resolved sort field, adding " (desc)" for descending
            // keys.
            var nama = new List<string>();
            for (int r = 0; r < fields.Count; r++)
            {
                try { nama.Add(fields[r].GetName() + (desc[r] ? " (desc)" : "")); } catch { }
            }
            why = "mengikuti Sorting/Grouping: " + string.Join(", ", nama.ToArray());
            return hasil;
        }

        /// <summary>Untuk tiap elemen, nomor baris tabel yang cocok (-1 bila tak ketemu).</summary>
        internal static int[] BarisElemen(IList<IList<string>> valsPerCol, IList<IList<string>> cellsPerCol, int nElem)
        {
            // The result starts with every slot at -1. Null inputs or zero elements return it
            // unchanged.
            int[] baris = new int[nElem];
            for (int i = 0; i < nElem; i++) baris[i] = -1;
            if (valsPerCol == null || cellsPerCol == null || nElem == 0) return baris;

            int n = Math.Min(valsPerCol.Count, cellsPerCol.Count);
            int bestCol = -1;
            int bestScore = 0;
            int nCells = 0;
            var layak = new List<int>();
            // Uses the same qualifying rule as BestOrder (score above zero and at least half the
            // elements), but MatchOrder's order is discarded and only its score is used. nCells
            // grows to the longest cell list so every table row gets a key.
            for (int c = 0; c < n; c++)
            {
                if (valsPerCol[c] == null || cellsPerCol[c] == null) continue;
                int skor;
                MatchOrder(valsPerCol[c], cellsPerCol[c], out skor);
                if (skor > bestScore)
                {
                    bestScore = skor;
                    bestCol = c;
                }
                if (skor > 0 && skor * 2 >= nElem) layak.Add(c);
                nCells = Math.Max(nCells, cellsPerCol[c].Count);
            }
            // When no column qualifies, the single best-scoring column is used alone. If no column
            // matched anything, every element stays at -1.
            if (layak.Count == 0 && bestCol >= 0) layak.Add(bestCol);
            if (layak.Count == 0) return baris;

            List<string> kunciVals = Gabung(valsPerCol, layak, nElem);
            List<string> kunciCells = Gabung(cellsPerCol, layak, nCells);
            // Maps each composite cell key to the table rows carrying it. Keys that are empty once
            // the separators are removed, meaning all chosen columns are blank, are not indexed.
            var posisi = new Dictionary<string, List<int>>();
            for (int r = 0; r < nCells; r++)
            {
                string k = NormCell(kunciCells[r]);
                if (k.Replace(PISAH, "").Length == 0) continue;
                List<int> daftar;
                if (!posisi.TryGetValue(k, out daftar))
                {
                    daftar = new List<int>();
                    posisi[k] = daftar;
                }
                daftar.Add(r);
            }

            // Elements with the same key take the listed rows in turn, and once the list runs out
            // the last row is reused: rows [3,7] for three equal elements give 3, 7, 7. Elements
            // with blank or unknown keys keep -1.
            var dipakai = new Dictionary<string, int>();
            for (int i = 0; i < nElem; i++)
            {
                string k = NormCell(kunciVals[i]);
                List<int> daftar;
                if (k.Replace(PISAH, "").Length != 0 && posisi.TryGetValue(k, out daftar))
                {
                    int ke;
                    dipakai.TryGetValue(k, out ke);
                    baris[i] = daftar[Math.Min(ke, daftar.Count - 1)];
                    dipakai[k] = ke + 1;
                }
            }
            return baris;
        }

        /// <summary>Teks tabel schedule per elemen (kunci: id elemen), kolom mengikuti field yang tampil.</summary>
        internal static Dictionary<long, string[]> TeksPerElemen(Document doc, ViewSchedule vs, IList<Element> elems, Element phase, out List<ScheduleField> vis, out string why)
        {
            // Gives the displayed cell text for each element, keyed by element id, so that values
            // which are not parameters of the element itself can be copied from the table.
            why = null;
            vis = VisibleFields(vs);
            TableSectionData body;
            int nRows;
            int nCols = vis.Count;
            try
            {
                body = vs.GetTableData().GetSectionData(SectionType.Body);
                nRows = body.NumberOfRows;
                nCols = Math.Min(nCols, body.NumberOfColumns);
            }
            catch (Exception ex)
            {
                why = "tabel schedule tidak bisa dibaca (" + ex.Message + ")";
                return null;
            }
            if (nRows <= 0 || nCols <= 0)
            {
                why = "tabel schedule kosong";
                return null;
            }

            var cellsPerCol = new List<IList<string>>();
            var valsPerCol = new List<IList<string>>();
            bool adaTeks = false;
            // Every visible column's cells are read. A column's element values are kept only when
            // FieldValue succeeds for all elements; otherwise its slot is null and BarisElemen
            // ignores it.
            for (int c = 0; c < nCols; c++)
            {
                var cells = new List<string>(nRows);
                for (int r = 0; r < nRows; r++)
                {
                    string t = ScheduleCell(vs, body, r, c) ?? "";
                    if (!adaTeks && t.Trim().Length > 0) adaTeks = true;
                    cells.Add(t);
                }
                cellsPerCol.Add(cells);

                var vals = new List<string>(elems.Count);
                bool lengkap = true;
                foreach (Element el in elems)
                {
                    string v = FieldValue(doc, el, vis[c], phase);
                    if (v == null) { lengkap = false; break; }
                    vals.Add(v);
                }
                valsPerCol.Add(lengkap ? vals : null);
            }
            // All-blank table text is reported as unreadable rather than as a result with no
            // matches.
            if (!adaTeks)
            {
                why = "teks tabel terbaca KOSONG, kemungkinan GetCellText tidak tersedia di versi Revit ini";
                return null;
            }

            int[] baris = BarisElemen(valsPerCol, cellsPerCol, elems.Count);
            var hasil = new Dictionary<long, string[]>();
            for (int i = 0; i < elems.Count; i++)
            {
                // Elements without a matched row are left out. Each returned array holds trimmed
                // text for the first nCols visible fields.
                if (baris[i] < 0) continue;
                string[] isi = new string[nCols];
                for (int c = 0; c < nCols; c++) isi[c] = (cellsPerCol[c][baris[i]] ?? "").Trim();
                hasil[Util.Eid(elems[i].Id)] = isi;
            }
            // An empty dictionary, not null, comes back when nothing matched, with why explaining
            // it.
            if (hasil.Count == 0) why = "tidak ada baris tabel yang cocok dengan elemennya";
            return hasil;
        }

        internal static List<Element> DisplayOrder(Document doc, ViewSchedule vs, List<Element> elems, Element phase, List<string> log)
        {
            // With fewer than two elements or no visible fields, the model order is kept and
            // nothing is logged.
            if (elems.Count < 2) return elems;
            List<ScheduleField> vis = VisibleFields(vs);
            if (vis.Count == 0) return elems;

            string whyTabel;
            // Table matching is tried first and replaying the sort rules second. If both fail, the
            // model order is kept and both reasons are logged under a check tag.
            List<Element> urut = OrderByTable(doc, vs, elems, phase, vis, out whyTabel);
            if (urut != null)
            {
                log.Add("[OK] Urutan baris disamakan dengan schedule (" + whyTabel + ").");
                return urut;
            }
            string whySort;
            urut = OrderBySorting(doc, vs, elems, phase, out whySort);
            if (urut != null)
            {
                log.Add("[OK] Urutan baris disamakan dengan schedule (" + whySort + ").");
                log.Add("[INFO] Cara baca tabel tidak dipakai: " + whyTabel + ".");
                return urut;
            }
            log.Add("[PERIKSA] Urutan baris TIDAK sama dengan schedule; yang dipakai urutan model. Baca tabel: " + whyTabel + ". Replikasi sorting: " + whySort + ".");
            return elems;
        }

        // ---------- gaya sel ----------

        private static Xlsx.Cell CellStyleOf(ViewSchedule vs, SectionType sec, int row, int col, bool boldFallback, double sizeFallback)
        {
            // Starts from the fallback bold and size, so a missing section, an out-of-range row, a
            // null style or any exception still yields a usable style.
            Xlsx.Cell st = new Xlsx.Cell(null);
            st.Bold = boldFallback;
            st.Size = sizeFallback;
            try
            {
                TableSectionData data = vs.GetTableData().GetSectionData(sec);
                if (data == null || row >= data.NumberOfRows) return st;
                TableCellStyle cs = data.GetTableCellStyle(row, col);
                if (cs == null) return st;
                if (!string.IsNullOrEmpty(cs.FontName)) st.Font = cs.FontName;
                if (cs.TextSize > 0) st.Size = PointsOf(cs.TextSize);
                st.Bold = cs.IsFontBold;
                st.Italic = cs.IsFontItalic;
                string fg = HexOf(cs.TextColor);
                // A text or fill colour equal to FFFFFF is not copied, leaving that property unset
                // on the cell.
                if (fg != null && fg != "FFFFFF") st.Fg = fg;
                string bg = HexOf(cs.BackgroundColor);
                if (bg != null && bg != "FFFFFF") st.Bg = bg;
            }
            catch { }
            return st;
        }

        private static double PointsOf(double raw)
        {
            // Values from 4 to 72 are taken as points already. Anything else is multiplied by 12 ×
            // 72: 0.0104 × 864 ≈ 9.0. A product outside 6–48 falls back to 11.
            if (raw >= 4 && raw <= 72) return Math.Round(raw, 1);
            double pt = Math.Round(raw * 12 * 72, 1);
            if (pt < 6 || pt > 48) return 11;
            return pt;
        }

        private static string HexOf(Color c)
        {
            try
            {
                // Invalid or unreadable colours return null, which callers treat as "no colour".
                // Valid ones become six upper-case hex digits in red, green, blue order:
                // (255,128,0) gives "FF8000".
                if (c == null || !c.IsValid) return null;
                return c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2");
            }
            catch { return null; }
        }

        private static string AlignOf(ScheduleField f)
        {
            // Only Center and Right map to their own names. Every other alignment, a null field or
            // an exception gives "left".
            if (f == null) return "left";
            try
            {
                switch (f.HorizontalAlignment)
                {
                    case ScheduleHorizontalAlignment.Center: return "center";
                    case ScheduleHorizontalAlignment.Right: return "right";
                    default: return "left";
                }
            }
            catch { return "left"; }
        }

        private static double WidthOf(ScheduleField f)
        {
            // The field's grid width is scaled by 120 and clamped to 8–60: 0.1 gives 12, and 0.7
            // gives 84, which is capped at 60. A null field or an exception gives 14.
            if (f == null) return 14;
            try
            {
                double w = f.GridColumnWidth * 120;
                if (w < 8) w = 8;
                if (w > 60) w = 60;
                return Math.Round(w, 2);
            }
            catch { return 14; }
        }

        // ---------- cetak ----------

        /// <summary>Menyalin isi tabel schedule apa adanya (semua kolom read-only). Dipakai bila
        /// sebagian baris berasal dari model link atau tidak ada elemen dokumen ini.</summary>
        private static string ExportTable(ViewSchedule vs, string path, int linkGap, int nHost, List<string> log, bool kunci)
        {
            // Copies the visible table text instead of reading parameters, so rows coming from
            // linked models appear as shown.
            List<ScheduleField> vis = VisibleFields(vs);
            List<string> heads = VisibleHeads(vs);
            if (heads.Count == 0) return null;
            string why;
            // When the table text cannot be read this returns null, and DoExport carries on with
            // the element-based export.
            List<string[]> teks = TableText(vs, heads, out why);
            if (teks == null)
            {
                log.Add("[PERIKSA] Isi tabel schedule tidak bisa disalin (" + why + "), jadi yang terekspor hanya baris milik dokumen ini. Baris dari model link tidak ikut.");
                return null;
            }

            int nCol = heads.Count;
            // The title style comes from the header section's first cell, and the heading and data
            // styles from body rows 0 and 1. Backgrounds are cleared so only the fills set below
            // appear.
            Xlsx.Cell sTitle = CellStyleOf(vs, SectionType.Header, 0, 0, true, 14);
            Xlsx.Cell sHdr = CellStyleOf(vs, SectionType.Body, 0, 0, true, 11);
            Xlsx.Cell sData = CellStyleOf(vs, SectionType.Body, 1, 0, false, 11);
            sTitle.Bg = null; sHdr.Bg = null; sData.Bg = null;

            var rows = new List<Xlsx.Cell[]>();
            Xlsx.Cell[] rowTitle = new Xlsx.Cell[nCol];
            rowTitle[0] = sTitle.Clone(vs.Name);
            rowTitle[0].Align = "center";
            for (int i = 1; i < nCol; i++) rowTitle[i] = sTitle.Clone(null);
            rows.Add(rowTitle);

            Xlsx.Cell[] rowH = new Xlsx.Cell[nCol];
            for (int i = 0; i < nCol; i++)
            {
                // This sheet has no __ElementId column and every heading carries "RO:", so
                // DoImport cannot use it: it throws when the key column is missing.
                rowH[i] = sHdr.Clone("RO:" + heads[i]);
                rowH[i].Align = "center";
                rowH[i].Fg = null;
                rowH[i].Bg = "FF0000";
                rowH[i].Locked = true;
            }
            rows.Add(rowH);

            string[] colAlign = new string[nCol];
            // Alignment follows visible fields by position. Columns beyond vis keep a null
            // alignment.
            for (int i = 0; i < nCol && i < vis.Count; i++) colAlign[i] = AlignOf(vis[i]);

            foreach (string[] t in teks)
            {
                Xlsx.Cell[] row = new Xlsx.Cell[nCol];
                for (int c = 0; c < nCol; c++)
                {
                    row[c] = sData.Clone(c < t.Length ? t[c] : "");
                    row[c].Align = colAlign[c];
                    row[c].Bg = "FF0000";
                    row[c].Locked = true;
                }
                rows.Add(row);
            }

            // Each column is as wide as its longest text plus 3, at least the field's own width,
            // and clamped to 10–55. A longest text of 20 characters with a field width of 14 gives
            // 23.
            var widths = new List<double>();
            for (int c = 0; c < nCol; c++)
            {
                int maxLen = 0;
                for (int r = 1; r < rows.Count; r++)
                {
                    if (c < rows[r].Length && rows[r][c] != null)
                    {
                        int len = Xlsx.Txt(rows[r][c].V).Length;
                        if (len > maxLen) maxLen = len;
                    }
                }
                double w = maxLen + 3;
                if (c < vis.Count) w = Math.Max(w, WidthOf(vis[c]));
                widths.Add(Math.Round(Math.Min(Math.Max(w, 10), 55), 2));
            }

            var merges = new List<string>();
            // The title row is merged across all columns. ".xlsx" is appended when the path does
            // not already end with it (checked case-insensitively).
            merges.Add("A1:" + Xlsx.ColLetter(nCol) + "1");
            if (!path.ToLowerInvariant().EndsWith(".xlsx")) path += ".xlsx";
            Kemajuan.Tahap("Menulis berkas Excel", 0.9, 1.0);
            Xlsx.WriteStyled(path, vs.Name, rows, merges, widths, 2, 2, kunci);

            if (linkGap > 0)
                log.Add("[INFO] Schedule ini mengaktifkan 'Include elements in links', dan sekitar " + linkGap
                    + " barisnya berasal dari model link. Elemen link bukan milik dokumen ini, jadi isi tabelnya disalin apa adanya - hasilnya sama persis dengan yang terlihat di Revit, termasuk baris dari link.");
            else
                log.Add("[INFO] Tidak ada elemen dokumen ini di schedule tersebut, jadi isi tabelnya disalin apa adanya - hasilnya sama persis dengan tampilan di Revit.");
            log.Add("[PERINGATAN] Karena isinya salinan tampilan, seluruh kolom ditandai 'RO:' dan berkas ini tidak bisa di-import. Parameter elemen link memang tidak bisa diubah dari dokumen host - itu aturan Revit, bukan batasan plugin ini.");
            log.Add("[OK] " + teks.Count + " baris, " + nCol + " kolom (salinan tampilan) -> " + path);
            return "Ekspor telah selesai. Schedule '" + vs.Name + "' disalin apa adanya sebanyak " + teks.Count
                + " baris, sama seperti yang terlihat di Revit. Isinya hanya untuk dibaca karena sebagian barisnya milik model link.";
        }

        /// <summary>Menyusun skema lalu menulis berkas Excel dari satu ViewSchedule ke path.
        /// kunci memasang proteksi sheet.</summary>
        public static string DoExport(Document doc, string schedName, string path, List<string> log, bool kunci)
        {
            List<string> allNames;
            ViewSchedule ws = SchedIO.FindSchedule(doc, schedName, out allNames);
            if (ws == null)
                throw new Exception("Schedule '" + schedName + "' tidak ditemukan. Yang tersedia: "
                    + string.Join(" | ", allNames.OrderBy(s => s).Take(25).ToArray()));

            ScheduleDefinition def = ws.Definition;
            // Every field is taken, hidden ones included, so hidden values can still drive
            // grouping and footers before those columns are dropped near the end.
            var usedFields = new List<ScheduleField>();
            try
            {
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    try { usedFields.Add(def.GetField(fid)); } catch { }
                }
            }
            catch { }

            List<Element> elems;
            try
            {
                // Rows come from the elements the schedule view itself collects, with nulls
                // removed.
                elems = new FilteredElementCollector(doc, ws.Id).ToElements().Where(e => e != null).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Gagal mengambil elemen dari schedule: " + ex.Message);
            }

            // Baris dari model link (atau tanpa elemen dokumen ini): tabelnya disalin apa adanya.
            int linkGap = LinkGap(ws, elems.Count);
            // Link rows or an empty host set go to the copied-table export. If that returns null,
            // the element export below still runs with the elements that were found.
            if (linkGap > 0 || elems.Count == 0)
            {
                string via = ExportTable(ws, path, linkGap, elems.Count, log, kunci);
                if (via != null) return via;
            }

            try
            {
                // Diagnostics only. Displayed body rows minus title and header are compared with
                // the collected elements. A surplus with links included is explained, and a
                // surplus above one without group rows is flagged for checking. Exceptions are
                // ignored.
                TableSectionData bodySec = ws.GetTableData().GetSectionData(SectionType.Body);
                int nBody = bodySec.NumberOfRows;
                int linkLeak = nBody > 0 ? nBody - 2 - elems.Count : 0;   // - 2 = judul + header
                if (linkLeak > 0 && linkGap > 0)
                    log.Add("[INFO] Schedule ini mengaktifkan 'Include elements in links', "
                        + "jadi sekitar " + linkLeak + " baris berasal dari model link. Itu normal: "
                        + "parameter elemen link tidak bisa diubah dari dokumen host.");
                else if (linkLeak > 1 && !SchedIO.AdaBarisGrup(ws))
                    log.Add("[PERIKSA] Sekitar " + linkLeak + " baris yang tampil di Revit tidak terambil. "
                        + "Biasanya karena Phase view, elemen belum ter-place, atau ada baris grup/subtotal di schedule.");
            }
            catch { }

            long invId = Util.Eid(ElementId.InvalidElementId);
            Element phExport = ViewPhase(doc, ws);
            Kemajuan.Tahap("Menyamakan urutan baris dengan schedule", 0.05, 0.25);
            // Rows are emitted in elems order, so the display order has to be settled before any
            // row is built.
            elems = DisplayOrder(doc, ws, elems, phExport, log);
            // The first element is the probe used to classify each field. If elements carry
            // different parameters, the classification follows this one element.
            Element probe = elems.Count > 0 ? elems[0] : null;
            var probeI = new Dictionary<long, Parameter>();   // parameter instance
            var probeS = new Dictionary<long, Parameter>();   // parameter tipe
            Element probeTypeEl = null;
            if (probe != null) SchedIO.PMaps(doc, probe, out probeI, out probeS, out probeTypeEl);

            var wsHeaders = new List<string> { "__ElementId" };
            // tiap kandidat: header, paramId, nama field, sumber, field, menunjuk elemen lain, Count
            var candidates = new List<object[]>();
            var seenH = new HashSet<string>();
            // Counters feeding the closing log messages: writable columns, room-side columns, type
            // columns and reference columns.
            int writable = 0, roomCols = 0, typeCols = 0, refCols = 0;
            foreach (ScheduleField f in usedFields)
            {
                if (f == null) continue;
                string fname;
                try { fname = f.GetName() ?? ""; } catch { continue; }
                long fpid = invId;
                try { fpid = Util.Eid(f.ParameterId); } catch { }
                string src = FieldSource(f, fname);
                bool isType = false;
                bool hitung = SchedIO.IsCount(f);
                // A field without a parameter id starts, and stays, read-only.
                bool readOnly = fpid == invId || fpid == -1;
                bool isRef = false;
                if (src != "self")
                {
                    // milik ruangan di sisi pintu, bukan elemen baris ini
                    readOnly = true;
                    roomCols++;
                }
                else if (!readOnly && probe != null)
                {
                    Parameter pInst, pType;
                    // Looks in the instance map and then the type map by parameter id. When the id
                    // is absent, it looks up by field name on the probe element and on its type
                    // element.
                    if (!probeI.TryGetValue(fpid, out pInst))
                    {
                        try { pInst = probe.LookupParameter(fname); } catch { pInst = null; }
                    }
                    if (!probeS.TryGetValue(fpid, out pType))
                    {
                        pType = null;
                        if (probeTypeEl != null)
                        {
                            try { pType = probeTypeEl.LookupParameter(fname); } catch { }
                        }
                    }
                    Parameter pAny = pInst != null ? pInst : pType;
                    // A parameter found only on the type is treated as a type parameter and later
                    // forced read-only. One found on neither makes the column read-only. An
                    // IsReadOnly that throws counts as writable.
                    isType = pInst == null && pType != null;
                    readOnly = pAny == null;
                    if (!readOnly)
                    {
                        try { readOnly = pAny.IsReadOnly; } catch { readOnly = false; }
                    }
                    // nilainya menunjuk elemen lain (Type/Level/Phase Created)
                    if (!readOnly && pAny != null)
                    {
                        try { isRef = pAny.StorageType == StorageType.ElementId; } catch { }
                    }
                }
                // Type columns lose the reference flag so they get the read-only fill and lock
                // instead of the reference fill.
                if (isType) { readOnly = true; isRef = false; typeCols++; }

                string hdr = SchedIO.Heading(f);
                if (hdr.Length == 0) hdr = fname;
                string header = readOnly ? "RO:" + hdr : hdr;
                if (!readOnly) writable++;
                if (isRef) refCols++;

                // Header wajib unik per kolom
                string baseH = header;
                // Comparison ignores case and includes any "RO:" prefix: a second "Mark" becomes
                // "Mark (2)" and a third becomes "Mark (3)".
                int nomor = 2;
                while (seenH.Contains(header.ToLowerInvariant()))
                {
                    header = baseH + " (" + nomor + ")";
                    nomor++;
                }
                seenH.Add(header.ToLowerInvariant());
                wsHeaders.Add(header);
                // Candidate slots by index: 0 header, 1 parameter id, 2 field name, 3 source, 4
                // field, 5 reference flag, 6 count flag. Later code reads them by these positions.
                candidates.Add(new object[] { header, fpid, fname, src, f, isRef, hitung });
                if (hitung)
                    log.Add("[INFO] " + Lang.F("Kolom '{0}' (Count) diisi 1 per baris: berkas ini satu baris per elemen, jadi jumlahnya di Excel sama dengan hitungan Revit. Kolomnya read-only - Revit sendiri yang menghitungnya.", new object[] { hdr }));
            }

            Xlsx.Cell sTitle = CellStyleOf(ws, SectionType.Header, 0, 0, true, 14);
            Xlsx.Cell sHdr = CellStyleOf(ws, SectionType.Body, 0, 0, true, 11);
            Xlsx.Cell sData = CellStyleOf(ws, SectionType.Body, 1, 0, false, 11);
            sTitle.Bg = null; sHdr.Bg = null; sData.Bg = null;

            int nCol = wsHeaders.Count;
            var rows = new List<Xlsx.Cell[]>();
            Xlsx.Cell[] rowTitle = new Xlsx.Cell[nCol];
            rowTitle[0] = sTitle.Clone(ws.Name);
            rowTitle[0].Align = "center";
            for (int i = 1; i < nCol; i++) rowTitle[i] = sTitle.Clone(null);
            rows.Add(rowTitle);

            // Column 0 is the element id key and is read-only. Other columns are read-only when
            // their final header starts with "RO:". Reference columns are those still writable
            // with the reference flag set.
            bool[] colRO = new bool[nCol];
            bool[] colRef = new bool[nCol];
            colRO[0] = true;
            for (int i = 1; i < nCol; i++)
            {
                colRO[i] = wsHeaders[i].ToUpperInvariant().StartsWith("RO:");
                colRef[i] = !colRO[i] && (bool)candidates[i - 1][5];
            }

            Xlsx.Cell[] rowH = new Xlsx.Cell[nCol];
            for (int i = 0; i < nCol; i++)
            {
                rowH[i] = sHdr.Clone(wsHeaders[i]);
                rowH[i].Align = "center";
                if (colRO[i])
                {
                    rowH[i].Fg = null;
                    rowH[i].Bg = "FF0000";
                    rowH[i].Locked = true;
                }
                else if (colRef[i])
                {
                    rowH[i].Fg = null;
                    rowH[i].Bg = "FFFF00";
                }
            }
            rows.Add(rowH);

            string[] colAlign = new string[nCol];
            colAlign[0] = "left";
            for (int i = 0; i < candidates.Count; i++)
                colAlign[i + 1] = AlignOf(candidates[i][4] as ScheduleField);

            Kemajuan.Tahap("Membaca nilai tiap baris", 0.25, 0.9);
            int kerja = 0;
            // firstData marks where element rows begin, after the title and heading rows, so
            // merging and grouping replace exactly that range.
            int firstData = rows.Count;
            Dictionary<long, string[]> tabelTeks = null;     // id elemen -> isi sel tabel
            var kolomTabel = new Dictionary<int, int>();      // FieldId -> kolom tabel
            bool tabelDibaca = false;
            var dariTabel = new HashSet<string>();
            foreach (Element el in elems)
            {
                Kemajuan.Langkah(kerja++, elems.Count);
                var row = new Xlsx.Cell[nCol];
                // The element id text is the key DoImport uses to find the element again. It is
                // locked so editing the sheet does not break the match.
                row[0] = sData.Clone(Util.EidText(el.Id));
                row[0].Align = "left";
                row[0].Bg = "FF0000";
                row[0].Locked = true;   // kunci impor

                Dictionary<long, Parameter> pInst, pType;
                Element typeEl;
                // Parameter maps are built once per element and reused for every column. Rooms are
                // cached per side, so each element's From or To room is resolved at most once.
                SchedIO.PMaps(doc, el, out pInst, out pType, out typeEl);
                var rooms = new Dictionary<string, Room>();
                for (int i = 0; i < candidates.Count; i++)
                {
                    object[] cand = candidates[i];
                    long cpid = (long)cand[1];
                    string cname = (string)cand[2];
                    string csrc = (string)cand[3];
                    object vm;
                    // Count columns hold 1 per element, so summing the column in Excel gives the
                    // same total Revit counts.
                    if ((bool)cand[6])
                    {
                        vm = 1.0;   // Count = 1 per baris
                    }
                    else if (csrc == "self")
                    {
                        Parameter par = SchedIO.Resolve(el, pInst, pType, typeEl, cpid, cname);
                        vm = SchedIO.ReadParam(doc, par);
                        // The table text is read lazily, at the first field that is not a
                        // parameter of its element, and only once per export even when that read
                        // fails.
                        if (par == null)
                        {
                            // bukan parameter elemen ini: pakai teks yang tampil di tabel schedule
                            if (!tabelDibaca)
                            {
                                tabelDibaca = true;
                                List<ScheduleField> visF;
                                string why;
                                tabelTeks = TeksPerElemen(doc, ws, elems, phExport, out visF, out why);
                                for (int j = 0; j < visF.Count; j++)
                                {
                                    // Maps each visible field's id to its table column index, so a
                                    // candidate's cell can be found through its FieldId.
                                    try { kolomTabel[visF[j].FieldId.IntegerValue] = j; } catch { }
                                }
                                if (tabelTeks == null)
                                    log.Add("[PERIKSA] " + Lang.F("Sebagian kolom bukan parameter elemennya sendiri dan isinya tidak bisa disalin dari tabel schedule ({0}), jadi kolom itu kosong.", new object[] { why }));
                            }
                            var candF = cand[4] as ScheduleField;
                            string[] cell;
                            int cc;
                            // The table text is used only when the element was matched to a table
                            // row and the field is visible. Otherwise vm keeps what ReadParam
                            // returned for the null parameter. Headers filled this way are
                            // collected for the log.
                            if (tabelTeks != null && candF != null
                                && tabelTeks.TryGetValue(Util.Eid(el.Id), out cell)
                                && kolomTabel.TryGetValue(candF.FieldId.IntegerValue, out cc)
                                && cc < cell.Length)
                            {
                                vm = cell[cc];
                                dariTabel.Add(wsHeaders[i + 1]);
                            }
                        }
                    }
                    else
                    {
                        // milik RUANGAN di sisi pintu (From Room / To Room)
                        if (!rooms.ContainsKey(csrc)) rooms[csrc] = RoomOf(el, csrc, phExport);
                        Room fr = rooms[csrc];
                        if (fr == null)
                        {
                            vm = null;
                        }
                        else
                        {
                            Dictionary<long, Parameter> rInst, rType;
                            Element rTypeEl;
                            SchedIO.PMaps(doc, fr, out rInst, out rType, out rTypeEl);
                            vm = SchedIO.ReadParam(doc, SchedIO.Resolve(fr, rInst, rType, rTypeEl, cpid, SubParamName(cname)));
                        }
                    }

                    // Each cell clones the data style with its value, then gets the read-only fill
                    // and lock or the reference fill from its column flags.
                    row[i + 1] = sData.Clone(vm);
                    row[i + 1].Align = colAlign[i + 1];
                    if (colRO[i + 1])
                    {
                        row[i + 1].Bg = "FF0000";
                        row[i + 1].Locked = true;
                    }
                    else if (colRef[i + 1])
                    {
                        row[i + 1].Bg = "FFFF00";
                    }
                }
                rows.Add(row);
            }
            if (dariTabel.Count > 0)
                log.Add("[INFO] " + Lang.F("{0} kolom bukan parameter milik elemen barisnya (mis. Project Information, Revision, Room, formula) - isinya disalin dari tabel schedule, sama dengan yang tampil di Revit, dan terkunci: {1}.",
                    new object[] { dariTabel.Count, string.Join(", ", dariTabel.ToArray()) }));

            // Schedule tidak itemized: elemen digabung per kelompok Sorting/Grouping.
            bool gabung = false;
            List<int> jumlahPerBaris = null;
            // If IsItemized cannot be read, rows stay one per element.
            try { gabung = !def.IsItemized; } catch { }
            if (gabung && rows.Count > firstData)
            {
                jumlahPerBaris = new List<int>();
                // Columns whose field name is a sort/group field form the grouping key. Count
                // columns are recomputed per group instead of merged.
                HashSet<string> sortNames = SchedIO.SortNames(ws);
                var kunciKol = new List<int>();
                var countKol = new List<int>();
                for (int i = 0; i < candidates.Count; i++)
                {
                    if ((bool)candidates[i][6]) countKol.Add(i + 1);
                    else if (sortNames.Contains((string)candidates[i][2])) kunciKol.Add(i + 1);
                }
                // Merging works on each cell's displayed text, not on the original typed values.
                var teks = new List<string[]>();
                for (int r = firstData; r < rows.Count; r++)
                {
                    string[] t = new string[rows[r].Length];
                    for (int c = 0; c < t.Length; c++) t[c] = rows[r][c] == null ? "" : Xlsx.Txt(rows[r][c].V);
                    teks.Add(t);
                }
                List<int[]> kelompok = SchedIO.Kelompok(teks, kunciKol.ToArray());
                var hasil = new List<Xlsx.Cell[]>();
                foreach (int[] anggota in kelompok)
                {
                    string[] gab = SchedIO.Gabung(teks, anggota);
                    // The group's first member row supplies the styles for the merged row.
                    Xlsx.Cell[] asal = rows[firstData + anggota[0]];
                    Xlsx.Cell[] baru = new Xlsx.Cell[asal.Length];
                    var ids = new List<string>();
                    foreach (int m in anggota) ids.Add(teks[m][0]);
                    for (int c = 0; c < asal.Length; c++)
                    {
                        if (asal[c] == null) continue;
                        // Column 0 lists every member id joined by ';', which DoImport splits
                        // again: members 101, 102, 103 give "101;102;103" and a count of 3. Other
                        // cells keep the first member's cell when the merged text equals it, and
                        // otherwise take the merged text.
                        if (c == 0) baru[c] = asal[c].Clone(string.Join(";", ids.ToArray()));
                        else if (countKol.Contains(c)) baru[c] = asal[c].Clone((double)anggota.Length);
                        else baru[c] = gab[c] == teks[anggota[0]][c] ? asal[c] : asal[c].Clone(gab[c]);
                    }
                    hasil.Add(baru);
                    // Member counts per merged row are passed to SusunGrup so group footers can
                    // reflect how many elements each row stands for.
                    jumlahPerBaris.Add(anggota.Length);
                }
                log.Add("[INFO] " + Lang.F("Schedule ini tidak itemized: {0} elemen digabung jadi {1} baris persis seperti tampilan Revit (dikelompokkan menurut Sorting/Grouping). __ElementId berisi semua elemen barisnya dipisah ';', Count = jumlahnya, dan kolom yang isinya berbeda-beda ditulis <varies>.",
                    new object[] { teks.Count, hasil.Count }));
                rows.RemoveRange(firstData, rows.Count - firstData);
                rows.AddRange(hasil);
            }

            // Baris header / footer / baris kosong / grand total seperti di Revit.
            try
            {
                // One Tingkat is built per sort/group field. Its Kol is assigned only when a
                // candidate's field name exactly matches the sort field's name.
                var tingkat = new List<SchedIO.Tingkat>();
                bool adaGrup = false;
                for (int s = 0; s < def.GetSortGroupFieldCount(); s++)
                {
                    ScheduleSortGroupField sg = def.GetSortGroupField(s);
                    var tk = new SchedIO.Tingkat();
                    string nama = "";
                    try { nama = def.GetField(sg.FieldId).GetName(); } catch { }
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        if ((string)candidates[i][2] == nama) { tk.Kol = i + 1; break; }
                    }
                    tk.Header = sg.ShowHeader;
                    tk.Footer = sg.ShowFooter;
                    tk.Judul = sg.ShowFooterTitle;
                    tk.Hitung = sg.ShowFooterCount;
                    tk.Kosong = sg.ShowBlankLine;
                    // Group rows are built when any level shows a header, footer or blank line, or
                    // when a grand total is on.
                    adaGrup |= tk.Header || tk.Footer || tk.Kosong;
                    tingkat.Add(tk);
                }
                bool grandTotal = def.ShowGrandTotal;
                if ((adaGrup || grandTotal) && rows.Count > firstData)
                {
                    // Fields displayed as totals are passed by column so footers can total them.
                    var totalKol = new List<int>();
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        var sf = candidates[i][4] as ScheduleField;
                        try
                        {
                            if (sf != null && sf.DisplayType == ScheduleFieldDisplayType.Totals) totalKol.Add(i + 1);
                        }
                        catch { }
                    }
                    var teks = new List<string[]>();
                    for (int r = firstData; r < rows.Count; r++)
                    {
                        string[] t = new string[rows[r].Length];
                        for (int c = 0; c < t.Length; c++) t[c] = rows[r][c] == null ? "" : Xlsx.Txt(rows[r][c].V);
                        teks.Add(t);
                    }
                    // Without a prior merge, each row stands for exactly one element.
                    if (jumlahPerBaris == null)
                    {
                        jumlahPerBaris = new List<int>();
                        for (int r = 0; r < teks.Count; r++) jumlahPerBaris.Add(1);
                    }
                    // SusunGrup returns a mixed list. An int is the index of an existing data row
                    // to keep in place; a string array is a new group row to insert at that point.
                    List<object> susun = SchedIO.SusunGrup(teks, jumlahPerBaris, tingkat, 1, totalKol, grandTotal,
                        def.ShowGrandTotalTitle, def.ShowGrandTotalCount, def.GrandTotalTitle);
                    var hasil = new List<Xlsx.Cell[]>();
                    int nGrup = 0;
                    foreach (object item in susun)
                    {
                        if (item is int)
                        {
                            hasil.Add(rows[firstData + (int)item]);
                            continue;
                        }
                        string[] isi = (string[])item;
                        // Inserted group rows are locked with the E7E6E6 fill. They are bold only
                        // when their first cell has text, and DoImport skips rows whose key cell
                        // starts with '#'.
                        Xlsx.Cell[] grupRow = new Xlsx.Cell[nCol];
                        for (int c = 0; c < nCol; c++)
                        {
                            grupRow[c] = sData.Clone(c < isi.Length ? isi[c] : "");
                            grupRow[c].Bg = "E7E6E6";
                            grupRow[c].Bold = isi[0].Length > 0;
                            grupRow[c].Locked = true;
                            if (c == 0) grupRow[c].Align = "left";
                        }
                        hasil.Add(grupRow);
                        nGrup++;
                    }
                    rows.RemoveRange(firstData, rows.Count - firstData);
                    rows.AddRange(hasil);
                    log.Add("[INFO] " + Lang.F("Baris grup schedule ikut diekspor persis seperti di Revit: {0} baris header / footer / baris kosong / grand total (berlatar abu-abu, kolom __ElementId diawali '#'). Import melewatinya.",
                        new object[] { nGrup }));
                }
            }
            catch (Exception ex)
            {
                // On failure the rows stay as built above, with element rows only.
                log.Add("[PERIKSA] " + Lang.F("Baris header / footer / grand total schedule tidak bisa disusun ({0}), jadi berkasnya cuma berisi baris elemen.", new object[] { ex.Message }));
            }

            // Kolom tersembunyi (Hidden field) tidak ikut ke berkas.
            var keep = new List<int> { 0 };
            // Hidden columns are removed only now, after merging and group footers have used their
            // values. Column 0, the id key, is kept unconditionally.
            var keepCand = new List<object[]>();
            var hidden = new List<string>();
            for (int i = 0; i < candidates.Count; i++)
            {
                var sf = candidates[i][4] as ScheduleField;
                bool hid = false;
                try { hid = sf != null && sf.IsHidden; } catch { }
                if (hid)
                {
                    hidden.Add((string)candidates[i][0]);
                }
                else
                {
                    keep.Add(i + 1);
                    keepCand.Add(candidates[i]);
                }
            }
            if (hidden.Count > 0)
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    Xlsx.Cell[] srcRow = rows[r];
                    Xlsx.Cell[] dst = new Xlsx.Cell[keep.Count];
                    for (int j = 0; j < keep.Count; j++) dst[j] = keep[j] < srcRow.Length ? srcRow[keep[j]] : null;
                    rows[r] = dst;
                }
                // candidates is replaced so its positions line up with the reduced columns when
                // widths are computed below.
                candidates = keepCand;
                nCol = keep.Count;
                log.Add("[INFO] " + Lang.F("{0} kolom yang disembunyikan di schedule (Hidden field) tidak ikut ke berkas, sama seperti tampilannya di Revit: {1}. Nilainya tetap dipakai untuk pengelompokan dan footer.",
                    new object[] { hidden.Count, string.Join(", ", hidden.ToArray()) }));
            }

            // Column 0 is sized from its text only. Other columns also take the field's own width,
            // using the same 10–55 clamp as the copied-table export.
            var widths = new List<double>();
            for (int c = 0; c < nCol; c++)
            {
                int maxLen = 0;
                for (int r = 1; r < rows.Count; r++)
                {
                    if (c < rows[r].Length && rows[r][c] != null)
                    {
                        int len = Xlsx.Txt(rows[r][c].V).Length;
                        if (len > maxLen) maxLen = len;
                    }
                }
                double w = maxLen + 3;
                if (c > 0 && c <= candidates.Count) w = Math.Max(w, WidthOf(candidates[c - 1][4] as ScheduleField));
                widths.Add(Math.Round(Math.Min(Math.Max(w, 10), 55), 2));
            }

            var merges = new List<string>();
            merges.Add("A1:" + Xlsx.ColLetter(nCol) + "1");
            if (!path.ToLowerInvariant().EndsWith(".xlsx")) path += ".xlsx";
            Kemajuan.Tahap("Menulis berkas Excel", 0.9, 1.0);
            Xlsx.WriteStyled(path, ws.Name, rows, merges, widths, 2, 2, kunci);

            // Closing notes explain the reference, type and room-side columns, warn when nothing
            // is writable, and report the row and column totals with the output path.
            if (refCols > 0)
                log.Add("[INFO] Sebanyak " + refCols + " kolom berlatar kuning karena nilainya menunjuk elemen lain, misalnya Type, Level, atau Phase Created. Kolom itu tetap dapat diisi, tetapi mengubahnya memindahkan elemen tersebut ke tipe atau level lain - bukan sekadar mengganti teks.");
            if (typeCols > 0)
                log.Add("[INFO] Sebanyak " + typeCols + " kolom merupakan parameter type dan ditandai 'RO:'. Menulisnya akan mengubah seluruh instance tipe tersebut sekaligus, jadi perubahannya dilakukan langsung di Type Properties milik Revit.");
            if (roomCols > 0)
                log.Add("[INFO] " + roomCols + " kolom mengambil data dari RUANGAN di sisi pintu (From Room / To Room), bukan dari elemen di baris itu. Kolom tersebut diberi prefiks 'RO:' supaya import tidak mengubah data ruangan secara tidak sengaja. Phase yang dipakai: "
                    + (SchedIO.ElemName(phExport).Length > 0 ? SchedIO.ElemName(phExport) : "(bawaan)") + ".");
            if (writable == 0)
                log.Add("[PERINGATAN] Tidak ada kolom yang bisa diisi di schedule ini (semua field berprefix RO:), jadi file ini tidak bisa di-import.");
            log.Add("[OK] " + (rows.Count - 1) + " baris, " + wsHeaders.Count + " kolom (" + writable + " kolom bisa diisi) -> " + path);
            return "Ekspor telah selesai. Schedule '" + ws.Name + "' menghasilkan " + elems.Count
                + " baris data dengan " + writable + " kolom yang dapat diisi kembali.";
        }

        // ---------- impor ----------

        private static Element RowElement(Document doc, object[] row, int iUid, int iEid)
        {
            // Prefers the __ID cell, resolved as a unique id string, and falls back to a numeric
            // __ElementId parsed by Num.ToLong. Returns null when neither resolves, including when
            // both columns are absent (index -1).
            Element found = null;
            if (iUid >= 0 && iUid < row.Length && row[iUid] != null)
            {
                try { found = doc.GetElement(SchedIO.Txt(row[iUid]).Trim()); } catch { }
            }
            if (found == null && iEid >= 0 && iEid < row.Length && row[iEid] != null)
            {
                long? id = Num.ToLong(row[iEid]);
                if (id.HasValue)
                {
                    try { found = doc.GetElement(Util.NewEid(id.Value)); } catch { }
                }
            }
            return found;
        }

        private static void reject(List<string[]> to, int xl, string col, object raw, object kept, string why)
        {
            // Nothing is added when no list was passed or the list already holds REJECT_CAP
            // entries. An empty kept value is shown as "(kosong)".
            if (to == null || to.Count >= REJECT_CAP) return;
            string lama = SchedIO.Txt(kept).Trim();
            to.Add(new string[]
            {
                xl.ToString(CultureInfo.InvariantCulture),
                col,
                SchedIO.Txt(raw).Trim(),
                lama.Length > 0 ? lama : "(kosong)",
                why
            });
        }

        private static List<string> EnsureParams(Document doc, Autodesk.Revit.ApplicationServices.Application app, ViewSchedule vs, List<string> wanted, List<string> log)
        {
            var made = new List<string>();
            if (wanted.Count == 0) return made;
            Category cat = null;
            // Parameters are created for the schedule's category. If the category cannot be read,
            // nothing is created and the wanted names are logged.
            try { cat = Category.GetCategory(doc, vs.Definition.CategoryId); } catch { }
            if (cat == null)
            {
                log.Add("[TERKENDALA] Kategori schedule belum terbaca, sehingga kolom berikut belum dapat dijadikan parameter: " + string.Join(", ", wanted.ToArray()));
                return made;
            }
            var specs = new List<ProjParam.Spec>();
            // Every requested parameter is created as a text parameter.
            foreach (string w in wanted) specs.Add(new ProjParam.Spec(w, Api.Spec("Text")));
            made = ProjParam.Ensure(doc, app, cat, specs, log);

            // Each newly made parameter is added as a schedule field unless a field with exactly
            // that name is already present. A failure affects only that name.
            foreach (string name in made)
            {
                try
                {
                    ScheduleDefinition def = vs.Definition;
                    bool ada = false;
                    for (int i = 0; i < def.GetFieldCount(); i++)
                    {
                        if (def.GetField(i).GetName() == name) { ada = true; break; }
                    }
                    if (ada) continue;
                    SchedulableField sf = def.GetSchedulableFields().FirstOrDefault(x => x.GetName(doc) == name);
                    if (sf != null) def.AddField(sf);
                }
                catch { }
            }
            return made;
        }

        private static int SyncFieldOrder(Document doc, ViewSchedule vs, string[] header, List<string> log)
        {
            try
            {
                // Returns how many fields were placed in the new order, or 0 when there is nothing
                // to reorder or something fails (failures are logged).
                ScheduleDefinition def = vs.Definition;
                var wanted = new List<string>();
                foreach (string h in header)
                {
                    // Blank, "__" and CHANGETYPE headers are ignored. One "RO:" or "TYPE:" prefix
                    // is stripped so the header matches the field name.
                    string n = (h ?? "").Trim();
                    if (n.Length == 0 || n.StartsWith("__") || n.ToUpperInvariant() == "CHANGETYPE") continue;
                    if (n.ToUpperInvariant().StartsWith("RO:")) n = n.Substring("RO:".Length).Trim();
                    else if (n.ToUpperInvariant().StartsWith("TYPE:")) n = n.Substring("TYPE:".Length).Trim();
                    if (n.Length > 0 && !wanted.Contains(n)) wanted.Add(n);
                }
                if (wanted.Count == 0) return 0;

                IList<ScheduleFieldId> order = def.GetFieldOrder();
                // Name lookup ignores case. When names repeat, the first field in the current
                // order wins.
                var byName = new Dictionary<string, ScheduleFieldId>(StringComparer.OrdinalIgnoreCase);
                foreach (ScheduleFieldId fid in order)
                {
                    try
                    {
                        string nm = def.GetField(fid).GetName();
                        if (!string.IsNullOrEmpty(nm) && !byName.ContainsKey(nm)) byName[nm] = fid;
                    }
                    catch { }
                }

                // Fields named in the file come first, in file order, and the rest follow in their
                // current order: current [A,B,C] with file headers [C,A] gives [C,A,B].
                var baru = new List<ScheduleFieldId>();
                var seen = new HashSet<int>();
                foreach (string n in wanted)
                {
                    ScheduleFieldId fid;
                    if (byName.TryGetValue(n, out fid) && !seen.Contains(fid.IntegerValue))
                    {
                        seen.Add(fid.IntegerValue);
                        baru.Add(fid);
                    }
                }
                foreach (ScheduleFieldId fid in order)
                {
                    if (!seen.Contains(fid.IntegerValue))
                    {
                        seen.Add(fid.IntegerValue);
                        baru.Add(fid);
                    }
                }
                // The new order is applied only when it has exactly as many entries as the current
                // one.
                if (baru.Count != order.Count) return 0;
                def.SetFieldOrder(baru);
                return baru.Count;
            }
            catch (Exception ex)
            {
                log.Add("[TERKENDALA] Urutan kolom schedule belum dapat disamakan: " + ex.Message);
                return 0;
            }
        }

        public static string DoImport(UIApplication uiapp, Document doc, string path, string schedName, List<string> log, bool createMissing, bool syncOrder, List<string[]> rejected)
        {
            // Cached lookups are reset before this import resolves anything.
            SchedIO.ResetCaches();
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            List<string> allNames;
            ViewSchedule ws = SchedIO.FindSchedule(doc, schedName, out allNames);
            if (ws == null)
                throw new Exception("Schedule '" + schedName + "' tidak ditemukan. Yang tersedia: "
                    + string.Join(" | ", allNames.OrderBy(s => s).Take(25).ToArray()));

            // UniqueIds of the schedule's own elements. If collecting fails the set stays empty,
            // and the membership check below is skipped.
            var anggota = new HashSet<string>();
            try
            {
                foreach (Element e in new FilteredElementCollector(doc, ws.Id).ToElements())
                {
                    if (e != null) anggota.Add(e.UniqueId);
                }
            }
            catch { }

            // The sheet is looked up by the schedule's name.
            Xlsx.Sheet sheet = Xlsx.Read(path, ws.Name);
            List<object[]> data = sheet.Rows;
            if (data.Count < 2) throw new Exception("Sheet '" + sheet.Name + "' tidak memuat baris data.");

            int hdrRow = -1;
            // The key header is searched for in the first ten rows, accepting "__ElementId" or
            // "__ID", because title rows come before it.
            for (int r = 0; r < Math.Min(data.Count, 10); r++)
            {
                foreach (object cell in data[r])
                {
                    string t = SchedIO.Txt(cell).Trim();
                    if (t == "__ElementId" || t == "__ID") { hdrRow = r; break; }
                }
                if (hdrRow >= 0) break;
            }
            if (hdrRow < 0)
                throw new Exception("Kolom kunci __ElementId tidak ditemukan di sheet '" + sheet.Name + "'. Kolom itu wajib ada agar tiap baris dapat dicocokkan dengan elemen Revit. Lakukan ekspor ulang untuk memperolehnya.");

            string[] header = data[hdrRow].Select(o => o == null ? "" : SchedIO.Txt(o).Trim()).ToArray();
            // Either index is -1 when that column is absent; RowElement checks the bounds before
            // using them.
            int iUid = Array.IndexOf(header, "__ID");
            int iEid = Array.IndexOf(header, "__ElementId");

            // baris gabungan (beberapa __ElementId dipisah ';') dipecah per elemen
            int gabungan = 0;
            // A row whose __ElementId holds "101;102" becomes two copies that differ only in the
            // key cell. Rows at or above the header row are never split, and empty pieces such as
            // a trailing ';' are dropped.
            if (iEid >= 0)
            {
                var split = new List<object[]>(data.Count);
                for (int r = 0; r < data.Count; r++)
                {
                    object[] row = data[r];
                    string ids = r > hdrRow && iEid < row.Length && row[iEid] != null ? SchedIO.Txt(row[iEid]) : "";
                    if (ids.IndexOf(';') < 0)
                    {
                        split.Add(row);
                        continue;
                    }
                    gabungan++;
                    foreach (string id in ids.Split(';'))
                    {
                        if (id.Trim().Length == 0) continue;
                        object[] copy = (object[])row.Clone();
                        copy[iEid] = id.Trim();
                        split.Add(copy);
                    }
                }
                data = split;
            }
            if (gabungan > 0)
                log.Add("[INFO] " + Lang.F("{0} baris gabungan (beberapa __ElementId dipisah ';') ditulis ke semua elemennya. Sel <varies> tidak diubah.", new object[] { gabungan }));

            var writeCols = new List<KeyValuePair<int, string>>();
            var skipCols = new List<KeyValuePair<int, string>>();
            int changeTypeCol = -1;
            HashSet<string> countHeads = SchedIO.CountHeads(ws);
            // Blank and "__" headers are ignored. CHANGETYPE is only noted for a log message.
            // Count headings (matched lowercased), "RO:" and "TYPE:" columns are skipped. Every
            // other column is written.
            for (int c = 0; c < header.Length; c++)
            {
                string h = header[c];
                if (h.Length == 0 || h.StartsWith("__")) continue;
                if (h.ToUpperInvariant() == "CHANGETYPE")
                {
                    changeTypeCol = c;
                }
                else if (countHeads.Contains(h.ToLowerInvariant()))
                {
                    skipCols.Add(new KeyValuePair<int, string>(c, h));
                    log.Add("[INFO] " + Lang.F("Kolom '{0}' adalah Count schedule - jumlah elemen yang dihitung Revit, bukan parameter. Ia dilewati, dan tidak dibuat jadi parameter baru.", new object[] { h }));
                }
                else if (h.ToUpperInvariant().StartsWith("RO:"))
                {
                    skipCols.Add(new KeyValuePair<int, string>(c, h.Substring("RO:".Length).Trim()));
                }
                else if (h.ToUpperInvariant().StartsWith("TYPE:"))
                {
                    skipCols.Add(new KeyValuePair<int, string>(c, h.Substring("TYPE:".Length).Trim()));
                }
                else
                {
                    writeCols.Add(new KeyValuePair<int, string>(c, h));
                }
            }

            Element probe = null;
            // The first data row that resolves to an element becomes the probe for detecting
            // missing parameters.
            for (int r = hdrRow + 1; r < data.Count; r++)
            {
                probe = RowElement(doc, data[r], iUid, iEid);
                if (probe != null) break;
            }
            if (createMissing && probe != null)
            {
                var missing = new List<string>();
                foreach (KeyValuePair<int, string> wc in writeCols)
                {
                    string how;
                    // A column counts as missing when FindParam finds nothing by that name on the
                    // probe. Each name is listed once.
                    if (SchedIO.FindParam(doc, probe, wc.Value, out how) == null && !missing.Contains(wc.Value))
                        missing.Add(wc.Value);
                }
                if (missing.Count > 0)
                {
                    List<string> made = EnsureParams(doc, app, ws, missing, log);
                    if (made.Count > 0)
                        log.Add("[BARU] " + made.Count + " parameter dibuat dan ditambahkan ke schedule '" + ws.Name + "': " + string.Join(", ", made.ToArray()));
                }
            }

            if (skipCols.Count > 0)
                log.Add("[INFO] " + skipCols.Count + " kolom read-only telah dilewati: " + string.Join(", ", skipCols.Select(sc => sc.Value).ToArray()) + ".");
            // Throws when no column is writable, so nothing is attempted.
            if (writeCols.Count == 0)
                throw new Exception("Tidak ada kolom yang dapat ditulis di sheet '" + sheet.Name + "'. Seluruh " + skipCols.Count
                    + " kolom data bertanda 'RO:' alias read-only, yaitu parameter type atau nilai yang dihitung otomatis. Tambahkan kolom baru di berkas bila ingin menuliskan data.");
            if (changeTypeCol >= 0)
                log.Add("[LEWAT] Kolom CHANGETYPE dari berkas lama telah dilewati. Kolom itu sudah tidak dipakai; ganti tipe langsung lewat kolom parameternya.");

            // Counts non-empty cells per writable column over all data rows, including group rows
            // and rows that do not resolve.
            var terisi = new List<string>();
            foreach (KeyValuePair<int, string> wc in writeCols)
            {
                int n = 0;
                for (int r = hdrRow + 1; r < data.Count; r++)
                {
                    object[] row = data[r];
                    if (wc.Key < row.Length && row[wc.Key] != null && SchedIO.Txt(row[wc.Key]).Trim().Length > 0) n++;
                }
                if (n > 0) terisi.Add(wc.Value + "=" + n);
            }

            // Blank cells are counted only on rows that resolve to an element. The log warns that
            // these blanks will clear the matching text parameters.
            var kosong = new List<string>();
            int totalKosong = 0;
            foreach (KeyValuePair<int, string> wc in writeCols)
            {
                int n = 0;
                for (int r = hdrRow + 1; r < data.Count; r++)
                {
                    object[] row = data[r];
                    if (RowElement(doc, row, iUid, iEid) == null) continue;
                    if (wc.Key >= row.Length || row[wc.Key] == null || SchedIO.Txt(row[wc.Key]).Trim().Length == 0) n++;
                }
                if (n > 0)
                {
                    kosong.Add(wc.Value + "=" + n);
                    totalKosong += n;
                }
            }
            if (totalKosong > 0)
                log.Add("[KOSONG] Sebanyak " + totalKosong + " sel kosong akan mengosongkan parameter teks terkait: " + string.Join(", ", kosong.ToArray()));
            if (terisi.Count > 0)
                log.Add("[DATA] Sel terisi yang terbaca dari file: " + string.Join(", ", terisi.ToArray()));
            else
                log.Add("[DATA] TIDAK ADA satu pun sel terisi yang terbaca pada kolom yang bisa ditulis. Kalau kamu sudah mengisi sel di Excel, biasanya filenya BELUM DISIMPAN, tersimpan sebagai .ods, atau yang dibaca file lain.");

            // laporan diringkas per (tag, kolom, pesan) dengan maksimal 3 contoh baris
            var agg = new Dictionary<string, Agg>();
            // aggOrder keeps first-seen order, so the closing summary lists problems in the order
            // they arose.
            var aggOrder = new List<string[]>();
            Action<string, string, string, int> catat = (tag, kolom, pesan, baris) =>
            {
                // The control-character separator keeps different parts apart, so ("a","bc") and
                // ("ab","c") produce different keys.
                string key = tag + PISAH + kolom + PISAH + pesan;
                Agg a;
                if (!agg.TryGetValue(key, out a))
                {
                    a = new Agg();
                    agg[key] = a;
                    aggOrder.Add(new string[] { key, tag, kolom, pesan });
                }
                a.Count++;
                if (a.Examples.Count < 3) a.Examples.Add(baris);
            };

            Dictionary<string, long> pidMap = SchedIO.SchedulePids(ws);
            // Strips a leading "TYPE:" and then "RO:", trims and lowercases the name, and looks it
            // up among the schedule's parameter ids. Returns null when the name is not there.
            Func<string, long?> pidOf = nama =>
            {
                string t = nama ?? "";
                if (t.ToUpperInvariant().StartsWith("TYPE:")) t = t.Substring("TYPE:".Length);
                if (t.ToUpperInvariant().StartsWith("RO:")) t = t.Substring("RO:".Length);
                long pid;
                if (pidMap.TryGetValue(t.Trim().ToLowerInvariant(), out pid)) return pid;
                return null;
            };

            var lewatNama = new Dictionary<string, int>();
            // changed counts values written. failed counts rows and cells that could not be
            // written. read counts processed data rows. detailed counts changes logged one by one.
            int changed = 0, failed = 0, read = 0, detailed = 0;
            var cols = new List<KeyValuePair<int, string>>(writeCols);
            Kemajuan.Tahap("Menulis nilai tiap baris", 0.1, 0.95);
            for (int r = hdrRow + 1; r < data.Count; r++)
            {
                Kemajuan.Langkah(r - hdrRow - 1, data.Count - hdrRow - 1);
                object[] row = data[r];
                read++;
                // The row number in messages is r + 1, counted over data after merged rows were
                // split.
                int xl = r + 1;
                // baris grup hasil ekspor (__ElementId diawali '#')
                if (iEid >= 0 && iEid < row.Length && row[iEid] != null && SchedIO.Txt(row[iEid]).Trim().StartsWith("#"))
                {
                    // Group rows written by the export do not count as read.
                    read--;
                    continue;
                }

                Element el = RowElement(doc, row, iUid, iEid);
                if (el == null)
                {
                    // Wholly blank rows are dropped without counting. Rows with content are
                    // counted as failed, and the message depends on whether a usable key (any __ID
                    // text or a numeric __ElementId) was present.
                    bool adaIsi = false, adaKunci = false;
                    for (int c = 0; c < row.Length; c++)
                    {
                        if (row[c] == null || SchedIO.Txt(row[c]).Trim().Length == 0) continue;
                        adaIsi = true;
                        if (c == iUid || (c == iEid && Num.ToLong(row[c]).HasValue)) adaKunci = true;
                    }
                    if (!adaIsi)
                    {
                        read--;
                    }
                    else
                    {
                        failed++;
                        catat("LEWAT", "", adaKunci ? "elemen tidak ada di model"
                            : "kolom __ElementId kosong atau rusak - sel kuncinya terhapus atau tertimpa di Excel, jadi baris ini tidak bisa dicocokkan. Salin lagi nilainya dari berkas ekspor asli", xl);
                    }
                    continue;
                }
                // Elements that exist but are not in this schedule are refused, unless the
                // membership set could not be built.
                if (anggota.Count > 0 && !anggota.Contains(el.UniqueId))
                {
                    failed++;
                    catat("LEWAT", "", "elemen bukan anggota schedule '" + ws.Name + "'", xl);
                    continue;
                }

                Dictionary<long, Parameter> pInst, pType;
                Element typeEl;
                // Parameter maps are built once per row and reused for every writable column.
                SchedIO.PMaps(doc, el, out pInst, out pType, out typeEl);
                foreach (KeyValuePair<int, string> col in cols)
                {
                    int ci = col.Key;
                    string name = col.Value;
                    object raw = ci < row.Length ? row[ci] : null;
                    // A "<varies>" cell from a merged row leaves the parameter untouched on every
                    // element of that row.
                    if (SchedIO.Txt(raw).Trim() == "<varies>") continue;

                    string jenis, cara;
                    Parameter par = SchedIO.FindParamByPid(el, pInst, pType, typeEl, name, pidOf(name), out jenis, out cara);
                    // cara "nama" means the parameter was found by name rather than by schedule
                    // parameter id. Such columns are tallied for a warning.
                    if (cara == "nama") lewatNama[name] = (lewatNama.ContainsKey(name) ? lewatNama[name] : 0) + 1;

                    if (par == null)
                    {
                        failed++;
                        catat("LEWAT", name, "parameter tidak ada pada elemen ini", xl);
                    }
                    else if (jenis == "type-auto")
                    {
                        failed++;
                        catat("LEWAT", name, "ini parameter TYPE. Eksport ulang (header akan otomatis jadi 'TYPE:" + name + "'), atau ubah sendiri header itu di Excel", xl);
                    }
                    else if (par.IsReadOnly)
                    {
                        failed++;
                        catat("READ-ONLY", name, "tidak bisa diubah (terhitung otomatis / terkunci rumus)", xl);
                    }
                    else
                    {
                        object lama = null;
                        try
                        {
                            lama = SchedIO.ReadParam(doc, par);
                            var notes = new List<string>();
                            string warn;
                            // SetParam reports through three channels: notes are logged as-is, a
                            // warning marks the cell rejected with the old value kept, and ok
                            // means the value changed.
                            bool ok = SchedIO.SetParam(doc, par, raw, notes, out warn);
                            foreach (string note in notes) log.Add(Lang.F("{0} (baris {1})", new object[] { note, xl }));
                            if (warn != null)
                            {
                                failed++;
                                catat("WARN", name, warn, xl);
                                reject(rejected, xl, name, raw, lama, warn);
                            }
                            else if (ok)
                            {
                                changed++;
                                // Only the first 300 changes are logged individually; the rest are
                                // summarised in a single count.
                                if (detailed < 300)
                                {
                                    detailed++;
                                    log.Add("[UBAH] baris " + xl + " '" + name + "': " + SchedIO.Txt(lama) + " -> " + SchedIO.Txt(SchedIO.ReadParam(doc, par)));
                                }
                            }
                            else if (SchedIO.Txt(raw).Trim().Length > 0)
                            {
                                // A non-empty cell that produced no change is reported but not
                                // counted as failed. Blank cells that change nothing are not
                                // reported.
                                catat("TIDAK BERUBAH", name, "sel terisi tapi nilai tidak berubah (tipe=" + SchedIO.StName(par)
                                    + ", di Revit='" + SchedIO.Txt(lama) + "', di file='" + SchedIO.Txt(raw) + "')", xl);
                            }
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            catat("ERROR", name, ex.Message, xl);
                            reject(rejected, xl, name, raw, lama, ex.Message);
                        }
                    }
                }
            }

            // Field order is synced only after all values are written, and only when the caller
            // asked for it.
            if (syncOrder)
            {
                int nSync = SyncFieldOrder(doc, ws, header, log);
                if (nSync > 0) log.Add("[SELESAI] Urutan " + nSync + " kolom schedule telah disamakan dengan urutan kolom di berkas.");
            }
            if (lewatNama.Count > 0)
                log.Add("[PERIKSA] Kolom berikut tidak bisa dicocokkan lewat ParameterId schedule, jadi dicari lewat NAMA: "
                    + string.Join(", ", lewatNama.Keys.OrderBy(s => s).ToArray())
                    + ". Kalau di proyek ada dua parameter dengan nama sama, nilainya bisa masuk ke parameter yang salah.");
            if (changed > detailed)
                log.Add("[INFO] " + (changed - detailed) + " perubahan lain tidak dirinci agar log tidak terlalu panjang.");
            // Each aggregate becomes one line with up to three example rows: a count of 5 with
            // examples 4, 7, 9 reads "5 baris (mis. baris 4, 7, 9 dst)".
            foreach (string[] ao in aggOrder)
            {
                Agg a = agg[ao[0]];
                string kol = ao[2].Length > 0 ? "kolom '" + ao[2] + "': " : "";
                string contoh = string.Join(", ", a.Examples.Select(x => x.ToString()).ToArray());
                string dst = a.Count > a.Examples.Count ? " dst" : "";
                log.Add("[" + ao[1] + "] " + kol + ao[3] + " -- " + a.Count + " baris (mis. baris " + contoh + dst + ")");
            }
            return "Impor telah selesai. Sebanyak " + read + " baris telah dibaca dan " + changed + " nilai telah diubah."
                + (failed > 0 ? " Sebanyak " + failed + " sel belum dapat ditulis." : "");
        }

        /// <summary>Kunci urut: angka dulu, lalu teks, lalu kosong.</summary>
        private class SortKey : IComparable<SortKey>
        {
            /// <summary>
            /// Rank 0 is numeric, 1 text and 2 blank. N holds the number for rank 0 and S the
            /// lowercased text for rank 1.
            /// </summary>
            public int Rank;
            public double N;
            public string S;

            public SortKey(string v)
            {
                // "" and whitespace become rank 2. Text that Num.ToNum parses becomes rank 0.
                // Everything else becomes rank 1, so "10", "9", "abc" and "" sort as 9, 10, abc,
                // blank.
                string t = (v ?? "").Trim();
                if (t.Length == 0)
                {
                    Rank = 2; N = 0; S = "";
                    return;
                }
                double? num = Num.ToNum(t);
                if (num.HasValue)
                {
                    Rank = 0; N = num.Value; S = "";
                    return;
                }
                Rank = 1; N = 0; S = t.ToLowerInvariant();
            }

            public int CompareTo(SortKey o)
            {
                // Rank decides first. Numbers compare by value, while text, and blanks against
                // blanks, compare ordinally on the lowercased text.
                if (Rank != o.Rank) return Rank - o.Rank;
                if (Rank == 0) return N.CompareTo(o.N);
                return string.CompareOrdinal(S, o.S);
            }
        }

        private class Agg
        {
            /// <summary>
            /// Count is the total number of occurrences. Examples holds at most the first three row
            /// numbers, as limited by catat.
            /// </summary>
            public int Count;
            public List<int> Examples = new List<int>();
        }
    }
}
