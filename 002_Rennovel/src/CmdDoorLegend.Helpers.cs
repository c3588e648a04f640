/*
 * Supports a Revit command that draws a door legend. It groups the project's door instances by
 * type and by schedule field values, then draws detail lines, text notes, moved components and
 * dimensions in a view. Layout positions are given in millimetres and scaled by a factor S through
 * P, while the dimension aid lines take internal units directly. Fields reads the schedulable door
 * fields from a temporary schedule that is rolled back, and DoorGroups uses Pick and ReadField
 * with those names to build the groups. A page plan comes from Akun.Hitung and is checked before
 * use. The nested handlers silence Revit warnings and dialogs while elements are copied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdDoorLegend : IExternalCommand
    {
        /// <summary>
        /// Returns the type's TEXT_FONT value, falling back to "Arial" when the parameter is
        /// missing, empty or throws on read.
        /// </summary>
        static string FontOf(TextNoteType tnt)
        {
            // Lebar diukur dengan font yang sama seperti yang dipakai Revit, juga parameter WIDTH_FACTOR milik tipe teks proyek,
            // bukan skala tetap berdasarkan angka tinggi.
            try {
                Parameter p = tnt.get_Parameter(BuiltInParameter.TEXT_FONT);
                if (p != null) { string f = p.AsString(); if (!string.IsNullOrEmpty(f)) return f; }
            } catch { }
            return "Arial";
        }
        /// <summary>
        /// Measures a string's width in mm with the type's font and its own width factor. An empty
        /// or null string returns 0 without measuring. The factor is used only when it is a Double
        /// strictly between 0.05 and 20; otherwise the scale stays 1.0, so a factor of 0.8 gives
        /// 0.8 while 0 or 25 gives 1.0.
        /// </summary>
        static double TextW(string s, TextNoteType tnt, double textHmm)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            string f = FontOf(tnt);
            double scale = 1.0;
            try
            {
                Parameter wf = tnt.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);   // "Lebar Huruf" tipe teks itu sendiri
                if (wf != null && wf.StorageType == StorageType.Double)
                {
                    double v = wf.AsDouble();
                    if (v > 0.05 && v < 20) scale = v;
                }
            }
            catch { }
            return Util.MeasureMm(s, f, textHmm, scale);
        }

        // koordinat mm dikali skala S, diterjemahkan ke satuan Revit
        static XYZ P(double S, double xmm, double ymm)
        {
            // Z is always 0, so every point lies in the view plane; for example S=100 and xmm=12
            // gives an X of 1200 * MM.
            return new XYZ(xmm * S * MM, ymm * S * MM, 0);
        }

        static void Line(Document doc, View v, GraphicsStyle gs, double S,
                         double x1, double y1, double x2, double y2)
        {
            XYZ a = P(S, x1, y1), b = P(S, x2, y2);
            // Two points closer than 1e-7 would make a degenerate line that Line.CreateBound
            // rejects, so nothing is drawn.
            if (a.DistanceTo(b) < 1e-7) return;
            DetailCurve dc = doc.Create.NewDetailCurve(v, Autodesk.Revit.DB.Line.CreateBound(a, b));
            // If the style cannot be applied, the line keeps whatever style Revit assigns by
            // default and drawing continues.
            if (gs != null) { try { dc.LineStyle = gs; } catch { } }
        }

        // Teks yang tegak di tengah kotaknya: titik sisip digeser setengah tinggi kotak teks ke atas.
        static void Text(Document doc, View v, TextNoteType tnt, double S,
                         double xmm, double ymmMid, double textH, string s, HorizontalTextAlignment align)
        {
            if (string.IsNullOrEmpty(s)) return;
            // BOX turns the text height into the height of its box; the shift is added in mm
            // before scaling by S.
            XYZ p = P(S, xmm, ymmMid + textH * BOX / 2);
            TextNoteOptions opt = new TextNoteOptions(tnt.Id);
            opt.HorizontalAlignment = align; opt.Rotation = 0;
            // A failed text note is skipped so that one bad string does not stop the rest of the
            // legend.
            try { TextNote.Create(doc, v.Id, p, s, opt); } catch { }
        }

        // Pindahkan komponen sehingga pusat kotak batasnya di view berada di titik (xmm, ymm)
        static void Center(Document doc, View v, Element comp, double S,
                           double xmm, double ymm)
        {
            BoundingBoxXYZ bb = null;
            try { bb = comp.get_BoundingBox(v); } catch { }
            if (bb == null) return;
            // Only X and Y are moved toward the target; for example a box from (0,0) to (2,4) has
            // its centre at (1,2), and a target of (5,5) gives a move of (4,3).
            XYZ c = (bb.Min + bb.Max) / 2.0;
            XYZ t = P(S, xmm, ymm);
            try {
                ElementTransformUtils.MoveElement(doc, comp.Id, new XYZ(t.X - c.X, t.Y - c.Y, 0));
            } catch { }
        }

        // Dimensi tinggi dan lebar di sekeliling komponen pintu, diukur dari kotak batasnya di view
        static void MarkDims(Document doc, View v, Element comp, double S,
                             GraphicsStyle inv, List<Pending> pend)
        {
            BoundingBoxXYZ bb = null;
            try { bb = comp.get_BoundingBox(v); } catch { }
            if (bb == null) return;
            // The box corners are already in internal units, not mm, and go straight to MarkBox
            // together with the pending list.
            MarkBox(doc, v, S, inv, pend, bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);
        }

        // Garis bantu yang menjadi acuan dimensi
        static DetailCurve Aid(Document doc, View v, GraphicsStyle inv,
                               double x1, double y1, double x2, double y2)
        {
            // Unlike Line, the coordinates here are internal units and are not passed through P.
            // The method returns null for a zero-length line or any failure, so callers must check
            // before making a Pending from it.
            try
            {
                XYZ a = new XYZ(x1, y1, 0), b = new XYZ(x2, y2, 0);
                if (a.DistanceTo(b) < 1e-7) return null;
                DetailCurve dc = doc.Create.NewDetailCurve(v, Autodesk.Revit.DB.Line.CreateBound(a, b));
                if (inv != null) { try { dc.LineStyle = inv; } catch { } }
                return dc;
            }
            catch { return null; }
        }
        /// <summary>
        /// Builds a dimension between the references of the two aid curves, placed along the
        /// segment P1 to P2. When dt is null the document's default dimension type is used. Any
        /// exception, or a null result, returns false instead of throwing.
        /// </summary>
        static bool MakeDim(Document doc, View v, DimensionType dt, Pending p)
        {
            try
            {
                ReferenceArray refs = new ReferenceArray();
                refs.Append(p.A.GeometryCurve.Reference);
                refs.Append(p.B.GeometryCurve.Reference);
                Line dline = Autodesk.Revit.DB.Line.CreateBound(p.P1, p.P2);
                Dimension d = (dt != null)
                    ? doc.Create.NewDimension(v, dline, refs, dt)
                    : doc.Create.NewDimension(v, dline, refs);
                return d != null;
            }
            catch { return false; }
        }

        // Field jadwal pintu yang tersedia, dibaca dari jadwal sementara yang dibatalkan lagi
        static bool Fields(Document doc, out Dictionary<string, SchedulableField> map,
                           out List<string> missing)
        {
            // A case-insensitive map lets "Keynote" and "KEYNOTE" find the same field.
            map = new Dictionary<string, SchedulableField>(StringComparer.OrdinalIgnoreCase);
            missing = new List<string>();
            // The temporary door schedule exists only to list its schedulable fields. The finally
            // block always rolls it back, even after the early return in catch, so no schedule is
            // left in the project.
            using (Transaction tx = new Transaction(doc, "Rennovel - baca field"))
            {
                try
                {
                    tx.Start();
                    ViewSchedule vs = ViewSchedule.CreateSchedule(doc,
                        new ElementId(BuiltInCategory.OST_Doors));
                    foreach (SchedulableField f in vs.Definition.GetSchedulableFields())
                    {
                        // A field whose name cannot be read is skipped; when two fields share a
                        // name, the first one found is kept.
                        string n; try { n = f.GetName(doc); } catch { continue; }
                        if (!string.IsNullOrEmpty(n) && !map.ContainsKey(n)) map[n] = f;
                    }
                }
                catch { return false; }
                finally { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); }
            }
            // An empty map counts as a failure, while missing required fields still return true
            // and are only reported through missing.
            if (map.Count == 0) return false;
            List<string[]> kebutuhan = new List<string[]>();
            kebutuhan.Add(F_KEYNOTE);
            kebutuhan.Add(F_COUNT);
            kebutuhan.Add(F_TYPE);
            // Each requirement is a list of alternative names; when none is present, the list is
            // joined with " atau " into a single missing entry.
            foreach (string[] k in kebutuhan)
                if (Pick(map, k) == null) missing.Add(string.Join(" atau ", k));
            return true;
        }
        static string Pick(Dictionary<string, SchedulableField> map, string[] wanted)
        {
            // Alternatives are tried in the order given, and the spelling from wanted is returned,
            // not the map key's case.
            foreach (string w in wanted) if (map.ContainsKey(w)) return w;
            return null;
        }

        // Elemen gambar di Legend yang boleh dihapus sebelum daftar digambar ulang
        static bool Clearable(Element e)
        {
            // Views are never cleared; text, curves, dimensions, filled regions and tags always
            // are.
            if (e == null || e is View) return false;
            if (e is TextNote || e is CurveElement || e is Dimension || e is FilledRegion
                || e is IndependentTag) return true;
            // komponen detail di Legend
            try { if (e.Category != null && Util.Eid(e.Category.Id) == (long)BuiltInCategory.OST_DetailComponents) return true; } catch { }
            return false;
        }
        // Bangun daftar tipe pintu proyek, dikelompokkan per isi kolom Daftar.
        // Pintu setipe yang isinya tidak seragam menjadi kelompok terpisah, misalnya Hardware Set
        // A dan B pada tipe yang sama.
        static List<Grp> DoorGroups(Document doc, Dictionary<string, SchedulableField> fields,
                                    string[] rowField, List<string> log)
        {
            // bidang yang dibaca, urutan sesuai Daftar
            List<string> names = new List<string>();
            // The keynote name can be null when no alternative exists, and ReadField then gives ""
            // for that column.
            names.Add(Pick(fields, F_KEYNOTE));
            foreach (string n in rowField) names.Add(n);

            // The key joins the type id with every field value, so doors of one type with the same
            // values fall into one group.
            Dictionary<string, Grp> byKey = new Dictionary<string, Grp>();
            List<Grp> groups = new List<Grp>();
            foreach (Element e in new FilteredElementCollector(doc)
                     .OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().ToElements())
            {
                ElementType et = null;
                try { et = doc.GetElement(e.GetTypeId()) as ElementType; } catch { }
                if (et == null) continue;
                string[] vals = new string[names.Count];
                for (int i = 0; i < names.Count; i++) vals[i] = ReadField(e, et, names[i]);
                // For example, two doors of type 123 with Hardware Set A and one with B give two
                // keys and two groups, with N of 2 and 1.
                string key = Util.Eid(et.Id) + "|" + string.Join(PISAH, vals);
                Grp g;
                if (!byKey.TryGetValue(key, out g))
                {
                    // Every group shares the same names list instance, and Vals follows its order.
                    g = new Grp(); g.Type = et; g.Names = names; g.Vals = vals;
                    byKey[key] = g; groups.Add(g);
                }
                g.N++;
            }

            // bidang yang tidak seragam di dalam satu tipe menjadi penyaring kelompoknya
            Dictionary<long, List<Grp>> byType = new Dictionary<long, List<Grp>>();
            foreach (Grp g in groups)
            {
                long tid = Util.Eid(g.Type.Id);
                if (!byType.ContainsKey(tid)) byType[tid] = new List<Grp>();
                byType[tid].Add(g);
            }
            // split counts the extra groups beyond the first one per type; in the example above it
            // becomes 1.
            int split = 0;
            foreach (KeyValuePair<long, List<Grp>> kv in byType)
            {
                if (kv.Value.Count < 2) continue;     // sudah sendirian, tidak perlu ditandai
                split += kv.Value.Count - 1;
                // Only fields whose values differ within a type, compared as exact strings, become
                // filters, and every group of that type gets the field name and its own value.
                for (int i = 0; i < names.Count; i++)
                {
                    string first = kv.Value[0].Vals[i];
                    bool vary = false; foreach (Grp g in kv.Value) if (g.Vals[i] != first) { vary = true; break; }
                    if (!vary) continue;
                    foreach (Grp g in kv.Value)
                    {
                        g.FilterField.Add(names[i]);
                        g.FilterValue.Add(g.Vals[i]);
                    }
                }
            }
            if (split > 0)
                log.Add("[INFO] " + split + " kartu tambahan dibuat karena ada pintu setipe yang isi parameternya berbeda. "
                    + "Tanpa pemisahan itu selnya akan berbunyi '<varies>'.");
            // urut menurut nama tipe (urutan alami), lalu menurut isi bidangnya
            return groups.OrderBy(g => SafeName(g.Type), new NaturalComparer())
                         .ThenBy(g => string.Join("|", g.Vals), StringComparer.OrdinalIgnoreCase).ToList();
        }
        sealed class Grp
        {
            public ElementType Type;
            public List<string> Names;
            public string[] Vals;                        // isi setiap bidang, urut seperti Names
            public int N;                                // jumlah pintu dalam kelompok
            public List<string> FilterField = new List<string>();
            public List<string> FilterValue = new List<string>();
            /// <summary>
            /// Returns "-" for a group without filters; otherwise it gives field=value pairs joined
            /// by commas, with an empty value shown as the translated "(kosong)".
            /// </summary>
            public string Distinct()
            {
                if (FilterField.Count == 0) return "-";
                List<string> bits = new List<string>();
                for (int i = 0; i < FilterField.Count; i++)
                    bits.Add(FilterField[i] + "=" + (FilterValue[i].Length > 0 ? FilterValue[i] : Lang.T("(kosong)")));
                return string.Join(", ", bits.ToArray());
            }
        }

        /// <summary>
        /// An instance parameter that exists and has a value wins. Otherwise the type parameter
        /// replaces it only when the instance one is missing or the type one has a value, so an
        /// empty instance parameter is kept over an empty type parameter.
        /// </summary>
        static string ReadField(Element inst, ElementType et, string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // parameter instance dulu; parameter tipe dipakai bila instance tidak ada atau tidak berisi
            Parameter p = null;
            try { p = inst.LookupParameter(name); } catch { }
            if (p == null || !p.HasValue)
            {
                if (et != null)
                {
                    Parameter tp = null;
                    try { tp = et.LookupParameter(name); } catch { }
                    if (tp != null && (p == null || tp.HasValue)) p = tp;
                }
            }
            // With no parameter at all, the names "Type" and "Type Name" (any case) fall back to
            // the type's own name, and every other name gives "".
            if (p == null)
            {
                // "Type" / "Type Name" tanpa parameter: pakai nama tipe itu sendiri
                if (et != null && (name.Equals("Type", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Type Name", StringComparison.OrdinalIgnoreCase)))
                    return SafeName(et);
                return "";
            }
            // The value is trimmed so that stray spaces do not split doors into separate groups.
            return Util.ParamToString(p).Trim();
        }

        // nama view yang belum dipakai
        static string UniqueViewName(Document doc, string want)
        {
            // View names are compared ignoring case; a view whose name cannot be read is skipped.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            { try { used.Add(v.Name); } catch { } }
            if (!used.Contains(want)) return want;
            // If "Legend" and "Legend 2" are both taken, "Legend 3" is returned; after 998 tries a
            // six-character Guid suffix is used instead.
            for (int i = 2; i < 999; i++) { if (!used.Contains(want + " " + i)) return want + " " + i; }
            return want + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        static string[] LineStyleNames(Document doc)
        {
            List<string> names = new List<string>();
            try
            {
                Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                // Only subcategories of Lines that have a projection graphics style are listed,
                // sorted ignoring case.
                foreach (Category sub in cat.SubCategories)
                    if (sub != null && sub.GetGraphicsStyle(GraphicsStyleType.Projection) != null)
                        names.Add(sub.Name);
            }
            catch { }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            // The placeholder keeps the list from being empty; since it matches no subcategory,
            // LineStyleByName returns null for it and the lines keep their default style.
            if (names.Count == 0) names.Add("(bawaan)");
            return names.ToArray();
        }

        static GraphicsStyle LineStyleByName(Document doc, string name)
        {
            try
            {
                Category cat = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                // Names are matched exactly and case-sensitively; no match, or any exception,
                // returns null.
                foreach (Category sub in cat.SubCategories)
                    if (sub != null && sub.Name == name)
                        return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { }
            return null;
        }

        static bool Alive(Element e)
        {
            if (e == null) return false;
            // An element counts as alive only while its object is valid and its id is positive;
            // any exception counts as not alive.
            try { return e.IsValidObject && Util.Eid(e.Id) > 0; } catch { return false; }
        }
        static bool IsLinear(DimensionType d)
        {
            // Any exception while reading the style type is treated as not linear.
            try { return d.StyleType == DimensionStyleType.Linear; } catch { return false; }
        }
        static string SafeName(Element e)
        {
            if (e == null) return "";
            // Returns "" for a null element, a null name or an exception, so sorting and keys
            // never see null.
            try { return e.Name ?? ""; } catch { return ""; }
        }
        static string F(double v)
        {
            // Uses the invariant culture with at most two decimals, so 12.345 gives "12.35" and
            // 3.0 gives "3".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // Rencana susunan halaman Daftar Detail Pintu dihitung oleh layanan Rennovel
        //
        // Metode: door-susun
        //   Masukan: lebar dan tinggi tiap data, lebar tabel, tinggi tipe, tinggi data,
        //           jarak, tinggi tersedia, tinggi judul, jumlah data, jumlah diminta
        //   Hasil: kebutuhan terkecil, jumlah data muatan satu halaman,
        //          jumlah data per baris, jumlah data per baris gambar, dan jumlah baris per halaman
        sealed class DoorPlan
        {
            public double Perlu;                         // kebutuhan terkecil
            public int Muat;                             // muatan satu halaman
            public int PerBaris;                         // jumlah data per baris
            public int[] Baris;                          // banyak data di setiap baris
            public int[] Halaman;                        // banyak baris di setiap halaman
        }
        static DoorPlan DoorPlanServer(double[] lebar, double[] tinggi,
            double tabel, double tipe, double data, double sela, double tersedia, double judul,
            int nData, int diminta)
        {
            // All layout inputs go to the "door-susun" method as named values; any result that is
            // not a string-keyed dictionary is rejected.
            object hasil = Akun.Hitung("door-susun", new Dictionary<string, object> {
                { "widths", lebar },     { "heights", tinggi },
                { "tableWidth", tabel },   { "typeHeight", tipe },
                { "dataHeight", data },  { "spacing", sela },
                { "availableHeight", tersedia }, { "titleHeight", judul },
                { "dataCount", nData },     { "requested", diminta } }, 120000);
            var d = hasil as Dictionary<string, object>;
            if (d == null) throw DoorJawaban();
            DoorPlan r = new DoorPlan
            {
                Perlu = DoorBil(d, "need"),
                Muat = (int)DoorBil(d, "fit"),
                PerBaris = (int)DoorBil(d, "perRow"),
                Baris = DoorDaftar(d, "rows"),
                Halaman = DoorDaftar(d, "pages"),
            };
            // The plan is accepted only if need is positive, fit and perRow are at least 1, and
            // every row and page holds at least one item. Rows must add up to the number of
            // widths, and pages must add up to the number of rows; for example 5 widths with rows
            // [3,2] and pages [2] passes. Any other answer throws HitungGagal.
            if (r.Perlu <= 0 || r.Muat < 1 || r.PerBaris < 1 || r.Baris.Length == 0
                || r.Halaman.Length == 0 || r.Baris.Sum() != lebar.Length
                || r.Halaman.Sum() != r.Baris.Length
                || r.Baris.Any(x => x < 1) || r.Halaman.Any(x => x < 1))
                throw DoorJawaban();
            return r;
        }
        static double DoorBil(Dictionary<string, object> d, string nama)
        {
            // The value must be a boxed double; a missing key or any other type throws, and an
            // integer value is rejected too.
            object v; if (!d.TryGetValue(nama, out v) || !(v is double)) throw DoorJawaban();
            return (double)v;
        }
        static int[] DoorDaftar(Dictionary<string, object> d, string nama)
        {
            object v; List<object> l;
            if (!d.TryGetValue(nama, out v) || (l = v as List<object>) == null
                || l.Any(x => !(x is double))) throw DoorJawaban();
            // Each element must be a double and is truncated toward zero, so 2.9 becomes 2.
            return l.Select(x => (int)(double)x).ToArray();
        }
        /// <summary>
        /// Builds the single translated error shared by every malformed server answer.
        /// </summary>
        static HitungGagal DoorJawaban()
        {
            return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }

        static double Or(string s, double def)
        {
            double? n = Num.ToNum(s);
            // Only a parsed value above zero is used, so "0", "-3" or text that does not parse all
            // give def.
            return (n.HasValue && n.Value > 0) ? n.Value : def;
        }

        sealed class Card
        {
            /// <summary>
            /// Comps and Kinds are parallel lists and must be added to together.
            /// </summary>
            public Grp G;                                 // kelompok pintu yang digambar kartu ini
            public List<Element> Comps = new List<Element>();  // komponen yang ditaruh di kartu
            public List<string> Kinds = new List<string>();    // jenis tiap komponen, urut seperti Comps
            public double[] Ws, Hs;
            public double[] Rw, Rh;
            public double[] Lm, Tm;
            public double CompW, CompH, ValW, W;
        }

        sealed class Job
        {
            public View SeedLegend;
            public bool NeedSeed;
            public List<DirOpt> DirCache;
            public string LegendName, SheetNo, SheetName;
            public string[] Labels;
            public string[] RowField;
            public List<Grp> Groups;
            public Dictionary<string, SchedulableField> Fields;
            /// <summary>
            /// Text height defaults to 2.5 until it is set from the user's choices.
            /// </summary>
            public double TextH = 2.5;
            public TextNoteType Tnt;
            public TextNoteType TitleTnt;
            public string Title;
            public GraphicsStyle Gs;                   // gaya garis tabel
            /// <summary>
            /// Inv is the line style given to Aid curves, so that the dimensions have something to
            /// reference.
            /// </summary>
            public GraphicsStyle Inv;                  // gaya garis bantu dimensi
            public bool WantDims;
            public DimensionType DimType;
            public FamilySymbol TitleBlock;
            public bool Purge;
            public bool AutoFrame;
            public double LR, RR, TR, BR;     // bingkai luar
            public string FrameWhy;
            public HashSet<long> OpenViews;
        }

        // Ukuran tata letak yang dihitung sebelum menggambar
        sealed class Lay
        {
            public double TableW, LabelW, TypeH, DataH, Left, Top, AvailH;
            public int PerRow, Scale;
        }

        sealed class Cell
        {
            public ViewSchedule Vs;
            /// <summary>
            /// L and R bound the cell horizontally and MidY is its vertical centre, which is what
            /// Text expects as ymmMid.
            /// </summary>
            public double L, R, MidY;
            public ScheduleHorizontalAlignment A;
        }

        // pasangan garis bantu dan letak garis dimensi yang masih menunggu dibuat
        sealed class Pending
        {
            /// <summary>
            /// A and B come from Aid, and P1 to P2 is the line MakeDim uses to place the dimension.
            /// </summary>
            public DetailCurve A, B;
            public XYZ P1, P2;
        }

        sealed class DirOpt
        {
            public string Name;
            public ElementId Eid;
            public int Num;
            public bool IsEid;
            public double W, H;
            public string Kind;
            public string Label;
        }

        // Saat menyalin elemen, tipe dengan nama sama memakai tipe milik proyek
        internal class KeepDest : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                // The same answer is given for every duplicate name, so a copied element never
                // brings in a renamed duplicate type.
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }

        // Peringatan dihapus dan dicatat; error dibiarkan, kecuali sambungan yang boleh dilepas
        class Quiet : IFailuresPreprocessor
        {
            private readonly List<string> _pesan;   // tempat mencatat pesan, boleh null
            private readonly bool _lepas;           // lepas sambungan bila error bisa diselesaikan begitu
            /// <summary>
            /// Without a list nothing is recorded, and without lepas errors are never resolved.
            /// </summary>
            public Quiet() { }
            public Quiet(List<string> pesan) { _pesan = pesan; }
            public Quiet(List<string> pesan, bool lepas) { _pesan = pesan; _lepas = lepas; }
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                // bebas records whether any error was resolved. ProceedWithCommit then lets Revit
                // apply the detach resolutions, while Continue leaves the transaction as it is.
                bool bebas = false;
                foreach (FailureMessageAccessor f in a.GetFailureMessages())
                {
                    try
                    {
                        if (f.GetSeverity() != FailureSeverity.Warning)
                        {
                            // Only errors that offer DetachElements are resolved, and only when
                            // detaching was enabled; every other error is left for Revit to
                            // handle.
                            if (_lepas && f.GetSeverity() == FailureSeverity.Error
                                && f.HasResolutionOfType(FailureResolutionType.DetachElements))
                            {
                                f.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                                a.ResolveFailure(f);
                                bebas = true;
                                string d = Lang.T("Revit tidak bisa mempertahankan sambungan antar garis - sambungannya dilepas (Unjoin Elements).");
                                // The unjoin notice is added at most once, however many joins are
                                // released.
                                if (_pesan != null && !_pesan.Contains(d)) _pesan.Add(d);
                            }
                            continue;   // error lain dibiarkan
                        }
                        // Warnings are logged once per distinct text and then deleted so that
                        // Revit does not show them.
                        if (_pesan != null)
                        {
                            string d = f.GetDescriptionText();
                            if (!string.IsNullOrEmpty(d) && !_pesan.Contains(d)) _pesan.Add(d);
                        }
                        a.DeleteWarning(f);
                    }
                    catch { }
                }
                return bebas ? FailureProcessingResult.ProceedWithCommit
                             : FailureProcessingResult.Continue;
            }
        }

        // Selama hidup, kotak dialog Revit dijawab sendiri dengan OK dan jumlahnya dicatat
        internal class Mute : IDisposable
        {
            UIApplication ua;
            List<string> log;
            int n;
            internal Mute(UIApplication a, List<string> lg)
            {
                log = lg; ua = a;
                if (ua != null)
                {
                    // If subscribing fails, ua is cleared so that Dispose does nothing.
                    try { ua.DialogBoxShowing += On; }
                    catch { ua = null; }
                }
            }
            void On(object sender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs e)
            {
                // 1 = OK
                try { e.OverrideResult(1); n++; }
                catch { }
            }
            public void Dispose()
            {
                // A second Dispose returns here because ua is already null, so the handler is
                // removed only once.
                if (ua == null) return;
                try { ua.DialogBoxShowing -= On; } catch { }
                ua = null;
                // The count is logged only when at least one dialog was answered, and the object
                // should be disposed through using so the handler is always removed.
                if (n > 0 && log != null)
                    log.Add("[INFO] " + n + " kotak pertanyaan Revit saat menyalin bibit dijawab sendiri dengan OK. "
                        + "Tipe milik proyekmu yang dipakai, bukan bawaan berkas contoh.");
            }
        }

        static bool HasComp(Document doc, View legend)
        {
            try
            {
                // Returns true as soon as any detail component owned by the legend view is found;
                // an empty view or an exception gives false.
                foreach (Element e in new FilteredElementCollector(doc, legend.Id)
                         .OfCategory(BuiltInCategory.OST_DetailComponents)
                         .WhereElementIsNotElementType().ToElements())
                    if (e != null) return true;
            }
            catch { }
            return false;
        }
    }
}
