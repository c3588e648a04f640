/*
 * Shared Revit helpers used across the add-in. They build the version banner by comparing the
 * loaded version with the one in the current user's uninstall registry key. They convert element
 * ids to and from long through reflection, so one build works whether ElementId exposes Value or
 * IntegerValue. They read and write parameters as text, looking on the instance first and then on
 * its type, and collect parameter names for pickers, tagging type parameters with TYPE_TAG when
 * only writable ones are wanted. Smaller helpers find an element's point and level, write
 * semicolon-separated CSV, estimate text width in millimetres, and join or pad strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace Rennovel
{
    internal static class Util
    {
        /// <summary>
        /// Revit stores lengths internally in feet, and one foot is exactly 304.8 mm.
        /// </summary>
        public const double FT_TO_MM = 304.8;
        public const string VERSION = "1.17";
        public const string PUBLISHER = "Ixlarex";
        /// <summary>
        /// Awalan label di daftar parameter untuk parameter yang berada pada Type elemen,
        /// bukan pada Instance-nya.
        /// </summary>
        public const string TYPE_TAG = "TYPE: ";
        /// <summary>
        /// CsvEscape quotes any field that contains this character.
        /// </summary>
        public const char CSV_SEP = ';';

        // Tajuk ringkas berisi versi add-in dan Revit, ditambah peringatan bila versi
        // terpasang berbeda dari yang sedang dimuat.
        public static string Banner(Document doc)
        {
            string rv = "?";
            // If the Revit year cannot be read, the banner shows "?" instead of failing.
            try { rv = Api.Year(doc.Application); } catch { }
            string msg = "[INFO] Rennovel versi " + VERSION + " - Revit " + rv + ".";
            if (Basi.Length > 0) msg += "\n[PERIKSA] " + Basi;
            return msg;
        }

        // Basi dibaca dari registri saat pertama kali dibutuhkan.
        private static string _basi;
        public static string Basi
        {
            get
            {
                if (_basi != null) return _basi;
                // Setting the cache to empty before the lookup means a failed registry read is not
                // retried on later calls.
                _basi = "";
                try
                {
                    string terpasang = Terpasang();
                    if (terpasang.Length > 0 && terpasang != VERSION)   // "1.17a" ≠ "1.17"
                        _basi = "Versi " + terpasang + " sudah terpasang di komputer ini, " +
                            "tetapi Revit masih memakai versi " + VERSION + " yang dimuatnya saat dibuka. " +
                            "Tutup Revit lalu buka lagi supaya versi barunya dipakai.";
                }
                catch { }
                return _basi;
            }
        }

        /// <summary>
        /// Reads DisplayVersion from the per-user uninstall key named Rennovel; a missing key, a
        /// missing value or any exception yields an empty string, which Basi treats as nothing to
        /// report.
        /// </summary>
        static string Terpasang()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rennovel"))
                    return k == null ? "" : (k.GetValue("DisplayVersion") ?? "").ToString().Trim();
            }
            catch { return ""; }
        }

        public static string ABOUT { get { return "Rennovel v" + VERSION + " - " + PUBLISHER + "."; } }

        public static double FeetToMm(double ft) { return ft * FT_TO_MM; }

        // Id elemen, agnostik versi: Value (long) bila tersedia, selain itu IntegerValue.
        private static readonly Func<ElementId, long> _eid = MakeEid();
        /// <summary>
        /// Both reflection results are computed once, when the class is first used.
        /// </summary>
        private static readonly ConstructorInfo _eidNew = FindEidCtor();

        private static Func<ElementId, long> MakeEid()
        {
            // Open-instance delegates over the property getters avoid reflection cost on every
            // call; when neither property exists, every id maps to -1.
            PropertyInfo vp = typeof(ElementId).GetProperty("Value");
            if (vp != null && vp.PropertyType == typeof(long))
                return (Func<ElementId, long>)Delegate.CreateDelegate(typeof(Func<ElementId, long>), vp.GetGetMethod());
            PropertyInfo ip = typeof(ElementId).GetProperty("IntegerValue");
            if (ip == null) return id => -1L;
            Func<ElementId, int> f = (Func<ElementId, int>)Delegate.CreateDelegate(typeof(Func<ElementId, int>), ip.GetGetMethod());
            return id => f(id);
        }

        private static ConstructorInfo FindEidCtor()
        {
            ConstructorInfo c = typeof(ElementId).GetConstructor(new[] { typeof(long) });
            // The long constructor is preferred; if neither constructor exists, NewEid returns
            // InvalidElementId.
            return c != null ? c : typeof(ElementId).GetConstructor(new[] { typeof(int) });
        }

        public static long Eid(ElementId id) { return id == null ? -1L : _eid(id); }

        public static ElementId NewEid(long v)
        {
            if (_eidNew == null) return ElementId.InvalidElementId;
            // Invoke needs the argument to match the constructor's parameter type, so the value is
            // boxed as long or narrowed to int accordingly.
            object arg = _eidNew.GetParameters()[0].ParameterType == typeof(long) ? (object)v : (int)v;
            return (ElementId)_eidNew.Invoke(new object[] { arg });
        }

        public static string EidText(ElementId id)
        {
            return Eid(id).ToString(CultureInfo.InvariantCulture);
        }

        public static string ParamToString(Parameter p)
        {
            // A null parameter, or one without a value, gives an empty string.
            if (p == null || !p.HasValue) return "";
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString() ?? "";
                case StorageType.Integer:
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    // AsValueString gives the project-formatted value with units; only when it is
                    // empty is the raw internal value printed, e.g. 2.5 feet as "2.5".
                    string vs = p.AsValueString();
                    if (!string.IsNullOrEmpty(vs)) return vs;
                    return p.AsDouble().ToString("0.####", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    ElementId id = p.AsElementId();
                    // Element id parameters are printed as their numeric id, not as the referenced
                    // element's name.
                    return id == null ? "" : Eid(id).ToString(CultureInfo.InvariantCulture);
            }
            return "";
        }

        public static bool SetParamFromString(Parameter p, string raw)
        {
            if (p == null || p.IsReadOnly) return false;
            // Audit.NilaiLama receives the parameter before any conversion, so it runs even when
            // the new text is later rejected.
            Audit.NilaiLama(p);
            raw = (raw ?? "").Trim();
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.Set(raw);
                    case StorageType.Integer:
                        // An empty cell sets an integer parameter to 0, whereas an empty value for
                        // a double parameter is rejected below.
                        if (raw.Length == 0) return p.Set(0);
                        int iv;
                        if (int.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out iv))
                            return p.Set(iv);
                        // Yes/No text is accepted case-insensitively for integer parameters; any
                        // other non-numeric text leaves the value unchanged and returns false.
                        if (raw.Equals("yes", StringComparison.OrdinalIgnoreCase) || raw == "1") return p.Set(1);
                        if (raw.Equals("no", StringComparison.OrdinalIgnoreCase) || raw == "0") return p.Set(0);
                        return false;
                    case StorageType.Double:
                        if (raw.Length == 0) return false;
                        // SetValueString reads the text with the project's display units first.
                        // Only if that fails or throws is the number, with a comma turned into a
                        // point, set as a raw internal value, so "1,5" becomes 1.5 in internal
                        // units.
                        try { if (p.SetValueString(raw)) return true; } catch { }
                        double dv;
                        if (double.TryParse(raw.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out dv))
                            return p.Set(dv);
                        return false;
                    case StorageType.ElementId:
                        long idv;
                        if (long.TryParse(raw, out idv))
                            return p.Set(NewEid(idv));
                        return false;
                }
            }
            catch { }
            return false;
        }

        public static List<string> ParamNames(IEnumerable<Element> pool, Document doc, int sample)
        {
            return CollectParamNames(pool, doc, sample, false);
        }

        public static List<string> WritableParamNames(IEnumerable<Element> pool, Document doc, int sample)
        {
            return CollectParamNames(pool, doc, sample, true);
        }

        /// <summary>
        /// Resolves a label in the form WritableParamNames produces. Read-only status is not
        /// checked here; SetParamFromString turns read-only parameters away.
        /// </summary>
        public static Parameter FindWritable(Element e, Document doc, string label)
        {
            if (e == null || string.IsNullOrEmpty(label)) return null;
            string nama = label;
            bool diTipe = false;
            // A label such as "TYPE: Mark" is looked up only on the element's type, as "Mark"; the
            // prefix match ignores case.
            if (nama.StartsWith(TYPE_TAG, StringComparison.OrdinalIgnoreCase))
            { nama = nama.Substring(TYPE_TAG.Length).Trim(); diTipe = true; }
            // Instance dulu, kecuali label menunjuk parameter Type.
            if (!diTipe) { Parameter pe = null; try { pe = e.LookupParameter(nama); } catch { } if (pe != null) return pe; }
            ElementId tid = null; try { tid = e.GetTypeId(); } catch { }
            if (tid != null && tid != ElementId.InvalidElementId)
            {
                Element t = doc.GetElement(tid);
                if (t != null) { try { return t.LookupParameter(nama); } catch { } }
            }
            return null;
        }

        /// <summary>
        /// Gathers parameter names from the first sample non-null elements of the pool and from
        /// each one's type, returned without duplicates and sorted ignoring case.
        /// </summary>
        static List<string> CollectParamNames(IEnumerable<Element> pool, Document doc, int sample, bool writableOnly)
        {
            var set = new HashSet<string>();
            int n = 0;
            foreach (Element e in pool)
            {
                if (e == null) continue;
                // With sample 3, elements one to three are read and the fourth stops the loop;
                // null entries are skipped without counting, and a sample of 0 reads nothing.
                if (n++ >= sample) break;
                try
                {
                    foreach (Parameter p in e.Parameters)
                    {
                        if (p == null || p.Definition == null) continue;
                        if (writableOnly && p.IsReadOnly) continue;
                        set.Add(p.Definition.Name);
                    }
                }
                catch { }
                ElementId tid = e.GetTypeId();
                if (tid != null && tid != ElementId.InvalidElementId)
                {
                    Element t = doc.GetElement(tid);
                    if (t != null)
                    {
                        try
                        {
                            foreach (Parameter p in t.Parameters)
                            {
                                if (p == null || p.Definition == null) continue;
                                if (writableOnly && p.IsReadOnly) continue;
                                // Only the writable list tags type parameters; in the full list, a
                                // type parameter sharing an instance parameter's name becomes a
                                // single entry. The set itself compares names case-sensitively.
                                set.Add(writableOnly ? TYPE_TAG + p.Definition.Name : p.Definition.Name);
                            }
                        }
                        catch { }
                    }
                }
            }
            return set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Unlike FindWritable, the name is used as given, with no TYPE_TAG handling: instance
        /// first, then type.
        /// </summary>
        public static Parameter FindParam(Element e, Document doc, string name)
        {
            if (e == null) return null;
            Parameter p = e.LookupParameter(name);
            if (p != null) return p;
            ElementId tid = e.GetTypeId();
            if (tid != null && tid != ElementId.InvalidElementId)
            {
                Element t = doc.GetElement(tid);
                if (t != null) return t.LookupParameter(name);
            }
            return null;
        }

        /// <summary>
        /// Returns a representative point in internal units: the placement point, the midpoint of a
        /// location curve at normalized parameter 0.5, the bounding-box centre, or the origin when
        /// none of these is available.
        /// </summary>
        public static XYZ GetPoint(Element e)
        {
            Location loc = e.Location;
            LocationPoint lp = loc as LocationPoint;
            if (lp != null) return lp.Point;
            LocationCurve lc = loc as LocationCurve;
            if (lc != null && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
            BoundingBoxXYZ bb = e.get_BoundingBox(null);
            if (bb != null) return (bb.Min + bb.Max) * 0.5;
            return XYZ.Zero;
        }

        // Level elemen: LevelId bila ada, selain itu parameter level bawaan pertama yang terisi.
        public static ElementId LevelIdOf(Element e)
        {
            if (e == null) return ElementId.InvalidElementId;
            ElementId lid = e.LevelId;
            if (lid != null && lid != ElementId.InvalidElementId) return lid;
            BuiltInParameter[] cands = new[]
            {
                BuiltInParameter.FAMILY_LEVEL_PARAM,
                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
                BuiltInParameter.WALL_BASE_CONSTRAINT,
                BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM
            };
            // Candidates are tried in array order and the first valid element id wins.
            foreach (BuiltInParameter bip in cands)
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null || p.StorageType != StorageType.ElementId) continue;
                ElementId id = p.AsElementId();
                if (id != null && id != ElementId.InvalidElementId) return id;
            }
            return ElementId.InvalidElementId;
        }

        public static string LevelName(Element e, Document doc)
        {
            ElementId lid = LevelIdOf(e);
            if (lid == ElementId.InvalidElementId) return "";
            Level lv = doc.GetElement(lid) as Level;
            return lv != null ? lv.Name : "";
        }

        public static double LevelElevation(Element e, Document doc)
        {
            ElementId lid = LevelIdOf(e);
            // Elements with no resolvable level get double.MaxValue, which places them after every
            // real level in an ascending sort.
            if (lid == ElementId.InvalidElementId) return double.MaxValue;
            Level lv = doc.GetElement(lid) as Level;
            return lv != null ? lv.Elevation : double.MaxValue;
        }

        public static string CsvEscape(string s)
        {
            if (s == null) s = "";
            // A field is quoted when it holds the separator, a quote or a line break, and inner
            // quotes are doubled: a"b becomes "a""b".
            if (s.IndexOf(CSV_SEP) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        public static void WriteCsv(string path, IEnumerable<string[]> rows)
        {
            var sb = new StringBuilder();
            foreach (string[] r in rows)
                sb.AppendLine(string.Join(CSV_SEP.ToString(), r.Select(CsvEscape).ToArray()));
            // UTF8Encoding(true) writes a byte order mark before the text; each row ends with
            // Environment.NewLine.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        // Lebar teks dalam mm, diukur dengan GDI; bila gagal, ditaksir dari jumlah huruf.
        public static double MeasureMm(string s, string font, double textHmm, double wf)
        {
            if (string.IsNullOrEmpty(s)) return 0d;
            try
            {
                // The text is measured at a 200-pixel font, so width/200 is its width per unit of
                // height; e.g. 1000 px with textHmm 2.5 and wf 1 gives 5 × 2.5 × 1.4 = 17.5 mm.
                using (var f = new System.Drawing.Font(font, 200f, System.Drawing.GraphicsUnit.Pixel))
                using (var bmp = new System.Drawing.Bitmap(1, 1))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    System.Drawing.SizeF sz = g.MeasureString(s, f, int.MaxValue, System.Drawing.StringFormat.GenericTypographic);
                    if (sz.Width > 0f) return sz.Width / 200f * textHmm * 1.4 * wf;
                }
            }
            catch { }
            // Fallback estimate: 10 characters at 2.5 mm height and wf 1 give 10 × 2.5 × 0.75 =
            // 18.75 mm.
            return s.Length * textHmm * 0.75 * wf;
        }

        public static string SafeFileName(string s)
        {
            // Each character the file system forbids becomes an underscore, and surrounding
            // whitespace is trimmed afterwards.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        /// <summary>
        /// For a line, returns the signed distance in internal units from its start point along its
        /// direction, which is negative or exceeds the length for points beyond the ends; a line
        /// shorter than 1e-9 gives 0.
        /// </summary>
        public static double AlongCurve(Curve c, XYZ p)
        {
            if (c == null || p == null) return 0d;
            Line ln = c as Line;
            if (ln != null)
            {
                XYZ a = ln.GetEndPoint(0);
                XYZ d = ln.GetEndPoint(1) - a;
                double len = d.GetLength();
                if (len < 1e-9) return 0d;
                return (p - a).DotProduct(d / len);
            }
            try
            {
                // Other curves return the projection's curve parameter rather than a measured
                // distance, and a failed projection gives 0.
                IntersectionResult ir = c.Project(p);
                if (ir != null) return ir.Parameter;
            }
            catch { }
            return 0d;
        }

        public static string Combine(string a, string sep, string b)
        {
            a = a ?? "";
            b = b ?? "";
            // The separator appears only when both parts are non-empty: Combine("A", "-", "") is
            // "A".
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            return a + (sep ?? "") + b;
        }

        public static string Pad(int n, int zeros)
        {
            if (zeros < 0) zeros = 0;
            // Exactly zeros characters are prepended regardless of the number's length: Pad(7, 2)
            // is "007" and Pad(123, 2) is "00123".
            return new string('0', zeros) + n.ToString(CultureInfo.InvariantCulture);
        }
    }
}
