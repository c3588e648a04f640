/*
 * Reads and writes Revit element parameters for rows of schedule data, and rebuilds the grouped
 * layout a schedule shows around those rows. Lookup helpers find a schedule by name, map its
 * fields to parameter ids and headings, and build per-element maps of instance and type parameters
 * that Resolve and FindParamByPid search in a fixed order. Kelompok and Gabung merge rows that
 * share key columns into one row, with "<varies>" where values differ. SusunGrup interleaves
 * detail row indices with header, footer, blank and total rows. SetParam converts a cell value to
 * the parameter's storage type and skips the write when the value is already equal; element-id
 * values are resolved through a name index that stays in a static field until ResetCaches clears
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel
{
    internal static class SchedIO
    {
        public const string COL_ID      = "__ID";
        public const string COL_EID     = "__ElementId";
        public const string RO          = "RO:";
        /// <summary>
        /// Header prefix, matched case-insensitively in FindParam and FindParamByPid; it strips to
        /// the parameter name and makes the lookup skip the instance parameter.
        /// </summary>
        public const string TYPE_       = "TYPE:";
        public const string COL_CT      = "CHANGETYPE";
        public const string VARIES      = "<varies>";
        public const string PISAH_ID    = ";";

        /// <summary>
        /// Matched against the trimmed, lower-cased cell in SetParam's Integer branch, so "Yes" or
        /// "X" write 1 and "No" or "-" write 0; any other text must parse as a number.
        /// </summary>
        private static readonly string[] TRUE_WORDS  = { "1", "yes", "y", "true", "ya", "benar", "ada", "x" };
        private static readonly string[] FALSE_WORDS = { "0", "no", "n", "false", "tidak", "-" };

        public static string Txt(object v) { return Xlsx.Txt(v); }

        /// <summary>
        /// Matching is trimmed and case-insensitive, and the first match wins. The loop still runs
        /// to the end so that available lists every non-template schedule name. A schedule whose
        /// Name throws is left out of both.
        /// </summary>
        public static ViewSchedule FindSchedule(Document doc, string name, out List<string> available)
        {
            available = new List<string>();
            string want = (name ?? "").Trim().ToLowerInvariant();
            ViewSchedule found = null;
            foreach (ViewSchedule vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                try { if (vs.IsTemplate) continue; } catch { }
                string n;
                try { n = vs.Name; } catch { continue; }
                available.Add(n);
                if (found == null && n.Trim().ToLowerInvariant() == want) found = vs;
            }
            return found;
        }

        /// <summary>
        /// Returns null when the element has no type (id not above zero) or when any call throws.
        /// </summary>
        public static Element TypeOf(Document doc, Element el)
        {
            try
            {
                ElementId id = el.GetTypeId();
                if (id != null && Util.Eid(id) > 0) return doc.GetElement(id);
            }
            catch { }
            return null;
        }

        // Nama elemen; bila Name kosong, ambil dari parameter nama bawaan
        public static string ElemName(Element e)
        {
            // Uses the first non-empty value: Name, then the four built-in name parameters in the
            // order listed; otherwise "".
            if (e == null) return "";
            try { if (!string.IsNullOrEmpty(e.Name)) return e.Name; } catch { }
            BuiltInParameter[] cand = {
                BuiltInParameter.ELEM_NAME_PARAM,
                BuiltInParameter.DATUM_TEXT,
                BuiltInParameter.ALL_MODEL_TYPE_NAME,
                BuiltInParameter.SYMBOL_NAME_PARAM
            };
            foreach (BuiltInParameter b in cand)
            {
                try
                {
                    Parameter p = e.get_Parameter(b);
                    if (p != null) { string s = p.AsString(); if (!string.IsNullOrEmpty(s)) return s; }
                }
                catch { }
            }
            return "";
        }

        // Nilai tersimpan <-> nilai yang muncul di dialog Revit
        public static double FromInternal(Parameter p, double v)
        { return Api.FromInternal(p, v); }

        public static double ToInternal(Parameter p, double v)
        { return Api.ToInternal(p, v); }

        /// <summary>
        /// Result by storage type: string as is, integer boxed as long, double converted to display
        /// units and rounded to 6 places, element id as its visible text. Null for an empty id, an
        /// unknown storage type, or any exception.
        /// </summary>
        public static object ReadParam(Document doc, Parameter p)
        {
            if (p == null) return null;
            StorageType st;
            try { st = p.StorageType; } catch { return null; }
            try
            {
                if (st == StorageType.String) return p.AsString();
                if (st == StorageType.Integer) return (long)p.AsInteger();
                // The rounding strips float noise after conversion, e.g. 1.2000000001 becomes 1.2.
                if (st == StorageType.Double) return Math.Round(FromInternal(p, p.AsDouble()), 6);
                if (st == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    if (id == null || Util.Eid(id) <= 0) return null;
                    // utamakan nilai TAMPAK (AsValueString)
                    try
                    {
                        string via = p.AsValueString();
                        if (!string.IsNullOrEmpty(via)) return via;
                    }
                    catch { }
                    string nm = ElemName(doc.GetElement(id));
                    // When the referenced element has no name either, the raw id number is
                    // returned as invariant text.
                    return nm.Length > 0 ? nm : Util.Eid(id).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch { return null; }
            return null;
        }

        /// <summary>
        /// Keys are trimmed, lower-cased names; each list holds every element id with that name. It
        /// is built on the first ByName call and reused on later calls until ResetCaches sets it
        /// back to null.
        /// </summary>
        private static Dictionary<string, List<ElementId>> _names;   // nama -> elemen, sampai ResetCaches

        /// <summary>
        /// Settings for one grouping level read by SusunGrup; Kol -1 means the level has no column,
        /// so its key and title are always "".
        /// </summary>
        public sealed class Tingkat { public bool Header, Footer, Judul, Hitung, Kosong; public int Kol = -1; }

        public static void ResetCaches()
        { _names = null; }

        /// <summary>
        /// On a miss this returns the shared NO_MATCH list, and on a hit the cache's own list, so
        /// callers must not modify the result.
        /// </summary>
        public static List<ElementId> ByName(Document doc, string s)
        {
            // indeks nama dibangun sekali, bukan pindai ulang seluruh proyek per pencarian
            string key = (s ?? "").Trim().ToLowerInvariant();
            // The first call indexes every type and instance element in the document once.
            if (_names == null)
            {
                _names = new Dictionary<string, List<ElementId>>();
                // elemen tipe dulu, baru instance
                FilteredElementCollector[] koleksi = {
                    new FilteredElementCollector(doc).WhereElementIsElementType(),
                    new FilteredElementCollector(doc).WhereElementIsNotElementType()
                };
                foreach (FilteredElementCollector col in koleksi)
                {
                    try
                    {
                        // An exception inside one collector stops only that collector's pass;
                        // names already added stay in the index.
                        foreach (Element el in col.ToElements())
                        {
                            string nm = ElemName(el);
                            if (string.IsNullOrEmpty(nm)) continue;
                            Add(nm, el.Id);
                            // Revit menampilkan nama TIPE sebagai "Family: Tipe" — ikuti bentuk yang ditampilkan
                            string fam = "";
                            try { ElementType et = el as ElementType; if (et != null) fam = et.FamilyName ?? ""; } catch { }
                            // Type elements get a second key in the form Revit displays, e.g.
                            // family "Basic Wall" with type "Generic 200" is also found under
                            // "basic wall: generic 200".
                            if (fam.Length > 0) Add(fam.Trim() + ": " + nm, el.Id);
                        }
                    }
                    catch { }
                }
            }
            List<ElementId> hit;
            return _names.TryGetValue(key, out hit) ? hit : NO_MATCH;
        }

        private static readonly List<ElementId> NO_MATCH = new List<ElementId>();

        private static void Add(string name, ElementId id)
        {
            string key = (name ?? "").Trim().ToLowerInvariant();
            if (key.Length == 0) return;
            List<ElementId> l;
            if (!_names.TryGetValue(key, out l)) { l = new List<ElementId>(); _names[key] = l; }
            // Keeps each id at most once per name, so adding the same element twice does not
            // duplicate it.
            if (!l.Contains(id)) l.Add(id);
        }

        // Kelompokkan indeks baris yang nilai kuncinya sama, menurut urutan kemunculan pertama
        public static List<int[]> Kelompok(IList<string[]> baris, int[] kunci)
        {
            // Each row's key joins "\x01" plus every key column's cell, with a missing column
            // counting as "". The separator keeps ("ab","c") apart from ("a","bc"). For example,
            // with kunci {0}, rows A, B, A give the groups [0,2] and [1], in order of first
            // appearance.
            Dictionary<string, List<int>> peta = new Dictionary<string, List<int>>();
            List<List<int>> urut = new List<List<int>>();
            for (int i = 0; i < baris.Count; i++)
            {
                string s = "";
                foreach (int k in kunci) s += "\x01" + (k < baris[i].Length ? (baris[i][k] ?? "") : "");
                List<int> g;
                if (!peta.TryGetValue(s, out g))
                {
                    g = new List<int>();
                    peta[s] = g;
                    urut.Add(g);
                }
                g.Add(i);
            }
            List<int[]> hasil = new List<int[]>();
            foreach (List<int> g in urut) hasil.Add(g.ToArray());
            return hasil;
        }

        // Gabungkan baris-baris satu grup jadi satu: nilai yang sama dipertahankan, yang berbeda jadi "<varies>"
        public static string[] Gabung(IList<string[]> baris, int[] anggota)
        {
            // Width is the widest member row, and anggota must not be empty. Per column, all
            // members must equal the first: "3","3" gives "3", while "3","4" gives "<varies>". A
            // short row counts as "" in its missing columns.
            int kol = 0;
            foreach (int i in anggota) kol = Math.Max(kol, baris[i].Length);
            string[] g = new string[kol];
            for (int c = 0; c < kol; c++)
            {
                string dasar = c < baris[anggota[0]].Length ? (baris[anggota[0]][c] ?? "") : "";
                string pilih = dasar;
                foreach (int i in anggota)
                {
                    string v = c < baris[i].Length ? (baris[i][c] ?? "") : "";
                    if (v != pilih) { pilih = VARIES; break; }
                }
                g[c] = pilih;
            }
            return g;
        }

        // tk: per level — Kol (-1 = bukan bidang), Header (baris #header), Footer (#footer), Judul, Hitung, Kosong (baris kosong sesudah grup)
        // hasil: indeks baris detail (int) diselingi baris ringkasan (string[]); grandTitle = judul baris #total
        public static List<object> SusunGrup(IList<string[]> teks, IList<int> jumlah, IList<Tingkat> tk,
                                              int kolJudul, IList<int> kolTotal, bool grand, bool grandJudul, bool grandHitung, string grandTitle)
        {
            // Entries are boxed int row indices for detail rows and string[] for generated rows.
            // Generated rows carry their kind ("#header", "#footer", "#total") in column 0.
            List<object> r = new List<object>();
            int n = teks.Count, d = tk.Count;
            // Generated rows take the width of the first text row. With no rows, they are just
            // wide enough to hold kolJudul.
            int w = n > 0 ? teks[0].Length : kolJudul + 1;
            int[] start = new int[d];
            // The key for level lv covers levels 0 through lv, so a change at an outer level also
            // counts as a change at every inner level.
            Func<int, int, string> kunci = delegate(int i, int lv)
            {
                string s = "";
                for (int t = 0; t <= lv; t++)
                {
                    int k = tk[t].Kol;
                    s += "\x01" + (k < 0 || k >= teks[i].Length ? "" : (teks[i][k] ?? ""));
                }
                return s;
            };
            // The count adds jumlah[i] for each row in a..b, or 1 where jumlah is shorter. For
            // example, jumlah {2,3} gives 5.
            Func<string, int, int, string, bool, bool, string[]> ringkas = delegate(string jenis, int a, int b, string judul, bool pakaiJudul, bool pakaiHitung)
            {
                string[] baris = new string[w];
                for (int c = 0; c < w; c++) baris[c] = "";
                baris[0] = jenis;
                int cacah = 0;
                for (int i = a; i <= b; i++) cacah += i < jumlah.Count ? jumlah[i] : 1;
                foreach (int k in kolTotal)
                {
                    // Column 0 holds the row kind, so it is never totalled; columns outside the
                    // width are skipped.
                    if (k <= 0 || k >= w) continue;
                    double sum = 0;
                    bool ada = false;
                    for (int i = a; i <= b; i++)
                    {
                        double? v = Num.ToNum(k < teks[i].Length ? teks[i][k] : null);
                        if (v.HasValue) { sum += v.Value; ada = true; }
                    }
                    // A total is written only when at least one cell parsed as a number. For
                    // example, "1.5" and "2" give "3.5", and the "0.###" format shows 1.23456 as
                    // "1.235".
                    if (ada) baris[k] = sum.ToString("0.###", CultureInfo.InvariantCulture);
                }
                // label "Judul: Count" bila keduanya dipakai; tanpa judul -> "Count" saja
                string label = pakaiJudul ? (pakaiHitung ? judul + ": " + cacah : judul) : (pakaiHitung ? cacah.ToString(CultureInfo.InvariantCulture) : "");
                if (label.Length > 0 && kolJudul < w) baris[kolJudul] = label;
                return baris;
            };
            Func<int, int, string> nilai = delegate(int i, int lv)
            {
                int k = tk[lv].Kol;
                return k < 0 || k >= teks[i].Length ? "" : (teks[i][k] ?? "");
            };

            // Closes level lv over rows a..b. The footer title is the group value taken from the
            // group's first row.
            Action<int, int, int> selesai = delegate(int lv, int a, int b)
            {
                if (tk[lv].Footer) r.Add(ringkas("#footer", a, b, nilai(a, lv), tk[lv].Judul, tk[lv].Hitung));
                if (tk[lv].Kosong)
                {
                    string[] k = new string[w];
                    for (int c = 0; c < w; c++) k[c] = "";
                    r.Add(k);
                }
            };

            for (int i = 0; i < n; i++)
            {
                // mulai ends as the outermost level whose key changed since the previous row. It
                // stays d when nothing changed, so only the detail index is added.
                int mulai = d;
                if (i == 0) mulai = 0;
                else
                    for (int lv = 0; lv < d; lv++)
                        if (kunci(i, lv) != kunci(i - 1, lv)) { mulai = lv; break; }
                // Closes levels from the deepest up to mulai, so inner footers come before outer
                // ones. For example, with keys (A,1),(A,2),(B,2), row 1 closes only level 1, and
                // row 2 closes level 1 and then level 0 for rows 0–1.
                if (i > 0) for (int lv = d - 1; lv >= mulai; lv--) selesai(lv, start[lv], i - 1);
                // baris "#header" memuat nilai bidang kelompok di kolom judul
                for (int lv = mulai; lv < d; lv++)
                {
                    // start records each reopened group's first row, which later bounds the count
                    // and totals of its footer.
                    start[lv] = i;
                    if (tk[lv].Header)
                    {
                        string[] h = new string[w];
                        for (int c = 0; c < w; c++) h[c] = "";
                        h[0] = "#header";
                        if (kolJudul < w) h[kolJudul] = nilai(i, lv);
                        r.Add(h);
                    }
                }
                r.Add(i);
            }
            // After the last row, every level still open is closed, deepest first.
            if (n > 0) for (int lv = d - 1; lv >= 0; lv--) selesai(lv, start[lv], n - 1);
            // The grand total spans all rows and is only added when there is at least one row.
            if (grand && n > 0) r.Add(ringkas("#total", 0, n - 1, grandTitle ?? "", grandJudul, grandHitung));
            return r;
        }

        /// <summary>
        /// True when the schedule shows a grand total or any sort/group field shows a header,
        /// footer or blank line. Any exception yields false.
        /// </summary>
        public static bool AdaBarisGrup(ViewSchedule vs)
        {
            try
            {
                ScheduleDefinition def = vs.Definition;
                if (def.ShowGrandTotal) return true;
                for (int i = 0; i < def.GetSortGroupFieldCount(); i++)
                {
                    ScheduleSortGroupField ss = def.GetSortGroupField(i);
                    if (ss.ShowHeader || ss.ShowFooter || ss.ShowBlankLine) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Collects the field names of every sort/group entry; if a call throws, the names gathered
        /// so far are returned.
        /// </summary>
        public static HashSet<string> SortNames(ViewSchedule vs)
        {
            HashSet<string> s = new HashSet<string>();
            try
            {
                ScheduleDefinition def = vs.Definition;
                for (int i = 0; i < def.GetSortGroupFieldCount(); i++)
                    s.Add(def.GetField(def.GetSortGroupField(i).FieldId).GetName());
            }
            catch { }
            return s;
        }

        // kolom "Count" (bidang hitung)
        public static bool IsCount(ScheduleField f)
        {
            // Returns false for null or when reading FieldType throws.
            try { return f != null && f.FieldType == ScheduleFieldType.Count; }
            catch { return false; }
        }

        // GetName() (kanonis) + Heading() (judul kolom) — keduanya mesti dianggap "Count"
        public static HashSet<string> CountHeads(ViewSchedule vs)
        {
            // Both the flattened canonical name and the column heading are stored lower-cased, so
            // either form of a Count header is recognised.
            HashSet<string> s = new HashSet<string>();
            try
            {
                ScheduleDefinition def = vs.Definition;
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    ScheduleField f = def.GetField(fid);
                    if (!IsCount(f)) continue;
                    string a = OneLine(f.GetName()).ToLowerInvariant();
                    string b = Heading(f).ToLowerInvariant();
                    if (a.Length > 0) s.Add(a);
                    if (b.Length > 0) s.Add(b);
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Uses the column heading flattened to one line, or the field name when the heading is
        /// empty.
        /// </summary>
        public static string Heading(ScheduleField f)
        {
            string h = null;
            try { h = f.ColumnHeading; } catch { }
            h = OneLine(h);
            if (h.Length > 0) return h;
            try { return OneLine(f.GetName()); } catch { return ""; }
        }

        // ganti pindah baris dan tab dengan spasi, rapatkan spasi ganda
        public static string OneLine(string s)
        {
            // For example, "Area\r\n  (m2)" becomes "Area (m2)". The loop repeats until no double
            // spaces remain.
            if (string.IsNullOrEmpty(s)) return "";
            string t = s.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            return t.Trim();
        }

        // ParameterId bidang jadwal per nama bidang, lalu per judul kolom
        public static Dictionary<string, long> SchedulePids(ViewSchedule vs)
        {
            // Two passes give field names priority over headings: a heading that equals another
            // field's name never replaces that entry. Within each pass the first field wins, and a
            // field that throws is skipped.
            Dictionary<string, long> peta = new Dictionary<string, long>();
            try
            {
                ScheduleDefinition def = vs.Definition;
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    try
                    {
                        ScheduleField f = def.GetField(fid);
                        string nm = (f.GetName() ?? "").Trim().ToLowerInvariant();
                        if (nm.Length > 0 && !peta.ContainsKey(nm)) peta[nm] = Util.Eid(f.ParameterId);
                    }
                    catch { }
                }
                foreach (ScheduleFieldId fid in def.GetFieldOrder())
                {
                    try
                    {
                        ScheduleField f = def.GetField(fid);
                        string h = Heading(f).ToLowerInvariant();
                        if (h.Length > 0 && !peta.ContainsKey(h)) peta[h] = Util.Eid(f.ParameterId);
                    }
                    catch { }
                }
            }
            catch { }
            return peta;
        }

        // ---------- Peta parameter per elemen ----------
        // Parameter instance dan tipe dipetakan sekali per elemen menurut id
        public static void PMaps(Document doc, Element el, out Dictionary<long, Parameter> imap, out Dictionary<long, Parameter> tmap, out Element te)
        {
            // Both maps are keyed by parameter id number; a later parameter with the same id
            // overwrites an earlier one. te is the type element, or null when there is none.
            imap = new Dictionary<long, Parameter>();
            tmap = new Dictionary<long, Parameter>();
            try { foreach (Parameter p in el.Parameters) imap[Util.Eid(p.Id)] = p; } catch { }
            te = TypeOf(doc, el);
            if (te != null)
                try { foreach (Parameter p in te.Parameters) tmap[Util.Eid(p.Id)] = p; } catch { }
        }

        // Urutannya sengaja: id instance -> id tipe -> nama instance -> nama tipe
        public static Parameter Resolve(Element el, Dictionary<long, Parameter> imap, Dictionary<long, Parameter> tmap, Element te, long pid, string fname)
        {
            // Id hits in the maps come first, then name lookup on the instance and then on the
            // type. Returns null when nothing matches or the type lookup throws.
            Parameter p;
            if (imap.TryGetValue(pid, out p)) return p;
            if (tmap.TryGetValue(pid, out p)) return p;
            try { p = el.LookupParameter(fname); } catch { p = null; }
            if (p != null) return p;
            if (te != null) try { return te.LookupParameter(fname); } catch { }
            return null;
        }

        /// <summary>
        /// scope reports "instance", "type" (when asked for with TYPE:) or "type-auto" (when found
        /// on the type without being asked). how reports "id" or "nama". Both stay null when
        /// nothing is found.
        /// </summary>
        public static Parameter FindParamByPid(Element el, Dictionary<long, Parameter> imap, Dictionary<long, Parameter> tmap,
                                               Element te, string header, long? pid, out string scope, out string how)
        {
            scope = null;
            how = null;
            string fname = header;
            bool wantsType = false;
            if (fname.ToUpperInvariant().StartsWith(TYPE_)) { fname = fname.Substring(TYPE_.Length).Trim(); wantsType = true; }
            // A missing pid, the invalid id or -1 skips the id maps, so only the name is used.
            long invalid = Util.Eid(ElementId.InvalidElementId);

            if (pid.HasValue && pid.Value != invalid && pid.Value != -1)
            {
                Parameter p;
                if (!wantsType && imap.TryGetValue(pid.Value, out p)) { scope = "instance"; how = "id"; return p; }
                // Reached when the header asks for the type, or when the id is not among the
                // instance parameters.
                if (tmap.TryGetValue(pid.Value, out p)) { scope = wantsType ? "type" : "type-auto"; how = "id"; return p; }
            }
            if (!wantsType)
            {
                Parameter p = null;
                try { p = el.LookupParameter(fname); } catch { }
                if (p != null) { scope = "instance"; how = "nama"; return p; }
            }
            if (te != null)
            {
                Parameter p = null;
                try { p = te.LookupParameter(fname); } catch { }
                if (p != null) { scope = wantsType ? "type" : "type-auto"; how = "nama"; return p; }
            }
            return null;
        }

        /// <summary>
        /// Name-only version of FindParamByPid that fetches the type on each call instead of using
        /// prebuilt maps.
        /// </summary>
        public static Parameter FindParam(Document doc, Element el, string header, out string scope)
        {
            scope = null;
            string fname = header;
            bool wantsType = false;
            if (fname.ToUpperInvariant().StartsWith(TYPE_)) { fname = fname.Substring(TYPE_.Length).Trim(); wantsType = true; }

            if (!wantsType)
            {
                Parameter p = null;
                try { p = el.LookupParameter(fname); } catch { }
                if (p != null) { scope = "instance"; return p; }
            }

            Element te = TypeOf(doc, el);
            if (te != null)
            {
                Parameter pt = null;
                try { pt = te.LookupParameter(fname); } catch { }
                if (pt != null) { scope = wantsType ? "type" : "type-auto"; return pt; }
            }
            return null;
        }

        /// <summary>
        /// Returns "?" when the storage type cannot be read.
        /// </summary>
        public static string StName(Parameter p)
        {
            try { return p.StorageType.ToString(); } catch { return "?"; }
        }

        // Apakah parameter ini parameter FASE?
        private static bool WantsPhase(Document doc, Parameter p, long before)
        {
            // Four fixed parameter ids count as phase parameters directly. Otherwise the parameter
            // counts as one only when its current value refers to a Phase element.
            long kode = -1;
            try { kode = Util.Eid(p.Id); } catch { }
            if (kode == -1012100L || kode == -1012101L
                || kode == -1012102L || kode == -1012113L)
                return true;
            if (before > 0)
                try { return doc.GetElement(Util.NewEid(before)) is Phase; } catch { }
            return false;
        }

        /// <summary>
        /// Case-insensitive, trimmed match against the document's phases; null for empty input or
        /// no match.
        /// </summary>
        private static ElementId PhaseByName(Document doc, string s)
        {
            string key = (s ?? "").Trim().ToLowerInvariant();
            if (key.Length == 0) return null;
            try
            {
                foreach (Phase ph in doc.Phases)
                {
                    string nm;
                    try { nm = ph.Name ?? ""; } catch { continue; }
                    if (nm.Trim().ToLowerInvariant() == key) return ph.Id;
                }
            }
            catch { }
            return null;
        }

        private static string PhaseList(Document doc)
        {
            List<string> nm = new List<string>();
            try { foreach (Phase ph in doc.Phases) nm.Add(ph.Name); }
            catch { }
            return string.Join(", ", nm.ToArray());
        }

        // --- penyelesaian nama untuk bidang Reference ---
        private static bool SameKind(Element cand, Element cur)
        {
            // The candidate must have the same .NET class and the same category id as the current
            // value. Two elements that both lack a category compare equal, since both ids stay -1.
            if (cur == null) return cand != null;               // tadinya kosong -> elemen apa pun diterima
            if (cand == null) return false;
            if (cand.GetType() != cur.GetType()) return false;
            long a = -1, b = -1;
            try { if (cand.Category != null) a = Util.Eid(cand.Category.Id); } catch { }
            try { if (cur.Category != null) b = Util.Eid(cur.Category.Id); } catch { }
            return a == b;
        }

        /// <summary>
        /// Builds the kind label for error text: "tipe" plus the category for types, else the
        /// category name, else the class name.
        /// </summary>
        private static string KindName(Element cur)
        {
            if (cur == null) return "tipe atau elemen";
            string c = null; try { if (cur.Category != null) c = cur.Category.Name; } catch { }
            if (cur is ElementType) return "tipe" + (string.IsNullOrEmpty(c) ? "" : " " + c);
            return !string.IsNullOrEmpty(c) ? c : cur.GetType().Name;
        }

        /// <summary>
        /// Collects up to 12 distinct names of elements with the current value's class and
        /// category, sorted case-insensitively. ", dst" is appended once the limit is reached.
        /// </summary>
        private static string KindList(Document doc, Element cur)
        {
            if (cur == null) return "";
            List<string> nm = new List<string>();
            try
            {
                FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(cur.GetType());
                try { if (cur.Category != null) col = col.OfCategoryId(cur.Category.Id); } catch { }
                foreach (Element e in col.ToElements())
                {
                    string n = ElemName(e);
                    if (n.Length == 0 || nm.Contains(n)) continue;
                    nm.Add(n);
                    if (nm.Count >= 12) break;
                }
                nm.Sort(StringComparer.OrdinalIgnoreCase);
                return string.Join(", ", nm.ToArray()) + (nm.Count >= 12 ? ", dst" : "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// Puts back the previous id, or the invalid id when there was none. Exceptions are
        /// ignored.
        /// </summary>
        private static void Restore(Parameter p, long before)
        {
            try { p.Set(before > 0 ? Util.NewEid(before) : ElementId.InvalidElementId); }
            catch { }
        }

        /// <summary>
        /// Dispatches on the boxed type, so the int branch needs an int, not a long. A false result
        /// from Set becomes an exception with a message that depends on the value kind.
        /// </summary>
        private static void DoSet(Parameter p, object v)
        {
            bool ok;
            if (v is string) ok = p.Set((string)v);
            else if (v is int) ok = p.Set((int)v);
            else if (v is double) ok = p.Set((double)v);
            else if (v is ElementId) ok = p.Set((ElementId)v);
            else throw new Exception("tipe nilai tidak didukung");
            if (!ok) throw new Exception(v is ElementId
                ? "Revit menolak nilai ini walaupun jenisnya sudah cocok. Biasanya elemen atau "
                  + "workset-nya terkunci, atau tujuan itu memang tidak dapat dipasang pada "
                  + "elemen ini. Nilai lama di Revit dipertahankan."
                : "Revit menolak penulisan (Parameter.Set mengembalikan False). Penyebab tersering: workset tidak editable, elemen dikunci / dimiliki pengguna lain, atau model read-only. Periksa status workset di kanan bawah jendela Revit.");
        }

        /// <summary>
        /// Returns true only after a write. Returns false when the value is unchanged or cannot be
        /// used, and then error is set only in the second case. Exceptions from DoSet and reading
        /// StorageType propagate to the caller. Audit.NilaiLama runs before any conversion.
        /// </summary>
        public static bool SetParam(Document doc, Parameter p, object raw, List<string> notes, out string error)
        {
            error = null;
            Audit.NilaiLama(p);   // rekam nilai lama
            StorageType st = p.StorageType;

            if (st == StorageType.String)
            {
                string s = Txt(raw);
                // "<KOSONG>" -> hapus isinya
                string trim = s.Trim();
                string nilai;
                // A blank cell or one of the three marker words clears the text. Otherwise the
                // untrimmed original is written.
                if (trim.Length == 0) nilai = "";
                else if (trim.ToUpperInvariant() == "<KOSONG>" || trim.ToUpperInvariant() == "<EMPTY>" || trim.ToUpperInvariant() == "<HAPUS>")
                    nilai = "";
                else nilai = s;
                string lama = p.AsString() ?? "";
                if (lama == nilai) return false;
                DoSet(p, nilai);
                return true;
            }
            if (st == StorageType.Integer)
            {
                // Empty cells leave integer parameters untouched rather than writing 0.
                if (raw == null || Txt(raw).Trim().Length == 0) return false;
                int v;
                if (raw is bool) v = (bool)raw ? 1 : 0;
                else
                {
                    string t = Txt(raw).Trim().ToLowerInvariant();
                    if (TRUE_WORDS.Contains(t)) v = 1;
                    else if (FALSE_WORDS.Contains(t)) v = 0;
                    else
                    {
                        double? n = Num.ToNum(raw);
                        if (n == null) { error = "'" + Txt(raw) + "' bukan angka / Yes-No"; return false; }
                        // Math.Round rounds midpoints to even, so "2.6" writes 3 and "2.5" writes
                        // 2.
                        v = (int)Math.Round(n.Value);
                    }
                }
                if (p.AsInteger() == v) return false;
                DoSet(p, v);
                return true;
            }
            if (st == StorageType.Double)
            {
                if (raw == null || Txt(raw).Trim().Length == 0) return false;
                double? num = Num.ToNum(raw);
                if (num == null)
                {
                    // coba format teks bawaan Revit (mis. "5 m")
                    try { if (p.SetValueString(Txt(raw))) return true; } catch { }
                    error = "'" + Txt(raw) + "' tidak terbaca sebagai angka";
                    return false;
                }
                // The cell is taken in display units and converted; a difference under 1e-9 counts
                // as equal and is not written.
                double nilai = ToInternal(p, num.Value);
                if (Math.Abs(p.AsDouble() - nilai) < 1e-9) return false;
                DoSet(p, nilai);
                return true;
            }
            if (st == StorageType.ElementId)
            {
                string key = Txt(raw).Trim();
                if (key.Length == 0) return false;
                // cocokkan nilai TAMPAK dulu
                string nowVal = Txt(ReadParam(doc, p)).Trim();
                if (nowVal.Length > 0 && nowVal.ToLowerInvariant() == key.ToLowerInvariant()) return false;

                long curId = Util.Eid(p.AsElementId());

                // FASE — dicari menurut nama fase di proyek
                if (WantsPhase(doc, p, curId))
                {
                    // Phase parameters resolve the text only against phase names; a missing phase
                    // reports the available ones.
                    ElementId phId = PhaseByName(doc, key);
                    if (phId == null)
                    {
                        string ada = PhaseList(doc);
                        error = "tidak ada fase bernama '" + key + "' di proyek ini"
                              + (ada.Length > 0 ? ". Fase yang tersedia: " + ada : "")
                              + ". Buat fasenya lebih dulu lewat Manage > Phases. Nilai lama di Revit dipertahankan";
                        return false;
                    }
                    if (curId == Util.Eid(phId)) return false;
                    DoSet(p, phId);
                    return true;
                }

                // kelas nilai saat ini = acuan; cocokkan dalam kelas itu
                Element curElem = null;
                // The current target sets the accepted kind. When it is empty, curElem stays null
                // and SameKind accepts any element.
                if (curId > 0) { try { curElem = doc.GetElement(Util.NewEid(curId)); } catch { } }

                ElementId target = null;
                // A numeric cell is tried first as an element id and is accepted only if that
                // element is of the same kind.
                long? num = Num.ToLong(key);
                if (num.HasValue)
                {
                    ElementId cand = Util.NewEid(num.Value);
                    Element ce = null;
                    try { ce = doc.GetElement(cand); } catch { }
                    if (SameKind(ce, curElem)) target = cand;
                }
                // Otherwise the first indexed element with that name and of the same kind is
                // taken.
                if (target == null)
                    foreach (ElementId id in ByName(doc, key))
                    {
                        Element ce = null;
                        try { ce = doc.GetElement(id); } catch { }
                        if (SameKind(ce, curElem)) { target = id; break; }
                    }

                if (target == null)
                {
                    // uji sendiri: SetValueString mungkin bisa (mis. nilai yang tampak di dialog Revit)
                    try
                    {
                        // If SetValueString changes the id to an element of the same kind, that
                        // counts as a write. A different kind is undone through Restore, and an
                        // unchanged id falls through to the error.
                        if (p.SetValueString(key))
                        {
                            long after = Util.Eid(p.AsElementId());
                            if (after != curId)
                            {
                                Element ae = null;
                                try { ae = doc.GetElement(Util.NewEid(after)); } catch { }
                                if (SameKind(ae, curElem)) return true;    // kelasnya tetap -> diterima
                                Restore(p, curId);                          // bisa, tapi jenis lain
                            }
                        }
                    }
                    catch { }
                    string ada = KindList(doc, curElem);
                    error = "tidak ada " + KindName(curElem) + " bernama '" + key + "' di proyek ini"
                          + (ada.Length > 0 ? ". Yang tersedia: " + ada : "")
                          + ". Buat dulu di Revit, lalu impor ulang. Nilai lama di Revit dipertahankan";
                    return false;
                }
                // The resolved target is already the current value, so nothing is written.
                if (curId == Util.Eid(target)) return false;
                DoSet(p, target);
                return true;
            }
            // Reached only for storage types outside the four handled above.
            error = "tipe parameter tidak didukung"; return false;
        }
    }
}
