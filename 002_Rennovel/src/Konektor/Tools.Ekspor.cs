/*
 * Implements Revit handlers that take a JSON-style argument dictionary, act on a document and
 * return a dictionary describing the result: exporting views to DWG, IFC or PDF, creating and
 * saving a project from a template, loading family files in bulk, and drawing 2D detail items in a
 * view. The batch handlers pass Transaksi a name, an item count and a per-item callback, and each
 * callback records its outcome in the dictionary r it receives. Drawing turns [u, v] millimetre
 * pairs into model points on the view plane through TitikView. Region items get their Filled
 * Region type from TipeArsir, which sets version-dependent properties by reflection through Isi.
 * Line items are kept by index so that a later dimension item in the same call can reference them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel.Konektor
{
    internal static partial class Tools
    {
        /// <summary>Ekspor view atau sheet ke DWG, IFC, atau PDF ke folder yang ditentukan pengguna. Berkas yang sudah ada dicatat dulu, jadi hasil yang dilaporkan cuma berkas yang benar-benar baru atau berubah.</summary>
        private static object Ekspor(Document doc, Dictionary<string, object> a)
        {
            // A missing format becomes an empty string so ToLowerInvariant cannot fail on null;
            // the empty value then falls to the default case and raises the format error.
            string format = (Str(a, "format") ?? "").ToLowerInvariant();
            string folder = Str(a, "folder");
            // The folder must be an absolute path, because the same path is both the export target
            // and the directory scanned before and after the export.
            if (string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder))
                throw new Oops("Isi 'folder' dengan path lengkap, mis. D:\\Ekspor.");
            Directory.CreateDirectory(folder);
            string name = Str(a, "name");
            // Without a name, the document title minus its last extension is used, so a title of
            // Tower.rvt gives Tower.
            if (string.IsNullOrEmpty(name)) name = Path.GetFileNameWithoutExtension(doc.Title);
            // Without view_ids only the active view is exported, or nothing if there is none; the
            // DWG and PDF cases reject an empty list.
            List<ElementId> ids = Json.Get(a, "view_ids") == null
                ? (doc.ActiveView == null ? new List<ElementId>() : new List<ElementId> { doc.ActiveView.Id })
                : Ids(a, "view_ids", 1000).Select(n => Eid(n)).ToList();
            Dictionary<string, DateTime> sebelum = new Dictionary<string, DateTime>();
            foreach (string f in Directory.GetFiles(folder)) sebelum[f] = File.GetLastWriteTimeUtc(f);

            Boolean ok;
            switch (format)
            {
                case "dwg":
                    if (ids.Count == 0) throw new Oops("Isi 'view_ids' (view atau sheet) untuk DWG.");
                    ok = doc.Export(folder, name, ids, new DWGExportOptions());
                    break;
                case "ifc":
                    // IFC export runs inside a transaction that is always rolled back, so any
                    // model changes made during the export are discarded. A read-only or linked
                    // document is refused here.
                    if (doc.IsReadOnly || doc.IsLinked) throw new Oops("Ekspor IFC butuh dokumen yang bisa diubah sementara; dokumen ini read-only. Buka biasa lalu ulangi.");
                    IFCExportOptions ifc = new IFCExportOptions();
                    IFCVersion iv;
                    // ifc_version is matched case-insensitively against IFCVersion member names. A
                    // value that does not parse is ignored, and the default version is kept
                    // without an error.
                    if (Str(a, "ifc_version") != null && Enum.TryParse(Str(a, "ifc_version"), true, out iv)) ifc.FileVersion = iv;
                    using (var t = new Transaction(doc, "MCP: Export IFC"))
                    {
                        t.Start();
                        // Unlike DWG, the IFC call gets the file name with its extension.
                        ok = doc.Export(folder, name + ".ifc", ifc);
                        t.RollBack();
                    }
                    break;
                case "pdf":
                    // PDF export is found by reflection, so this code also runs against API
                    // versions without PDFExportOptions. It needs both that type and the
                    // Export(string, IList<ElementId>, options) overload; a null pdf means one of
                    // them is absent.
                    Type pdfType = typeof(Document).Assembly.GetType("Autodesk.Revit.DB.PDFExportOptions");
                    MethodInfo pdf = pdfType == null ? null :
                        typeof(Document).GetMethod("Export", new[] { typeof(string), typeof(IList<ElementId>), pdfType });
                    if (pdf == null) throw new Oops("Ekspor PDF lewat API baru ada sejak Revit 2022. Di versi ini pakai Print ke PDF.");
                    if (ids.Count == 0) throw new Oops("Isi 'view_ids' (sheet atau view) untuk PDF.");
                    object opt = Activator.CreateInstance(pdfType);
                    pdfType.GetProperty("FileName").SetValue(opt, name, null);
                    // Combine is the inverse of separate_files: when separate_files is false, all
                    // views go into one PDF.
                    pdfType.GetProperty("Combine").SetValue(opt, !Bool(a, "separate_files"), null);
                    ok = (bool)pdf.Invoke(doc, new object[] { folder, ids, opt });
                    break;
                default: throw new Oops("'format' harus dwg, ifc, atau pdf.");
            }
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["ok"] = ok;
            r["format"] = format;
            // A file is reported when its path was not in the snapshot or its write time changed.
            // Files deleted during the export do not appear.
            r["files"] = Directory.GetFiles(folder).Where(f =>
            {
                DateTime t;
                return !sebelum.TryGetValue(f, out t) || File.GetLastWriteTimeUtc(f) != t;
            }).Select(f => (object)f).ToList();
            return r;
        }

        /// <summary>Buat project baru dari satu template .rte dan simpan ke path yang pengguna tentukan. Berkas yang sudah ada tidak ditimpa.</summary>
        private static object ProjectBaru(UIApplication app, Dictionary<string, object> a)
        {
            string template = Str(a, "template");
            // Falls back to the application's default project template; if that is also empty, the
            // check below throws.
            if (string.IsNullOrEmpty(template)) template = app.Application.DefaultProjectTemplate;
            if (string.IsNullOrEmpty(template) || !template.EndsWith(".rte", StringComparison.OrdinalIgnoreCase) || !File.Exists(template))
                throw new Oops("Isi 'template' dengan path berkas .rte yang ada, mis. C:\\ProgramData\\Autodesk\\RVT 2024\\Templates\\English\\DefaultMetric.rte");
            string save = Str(a, "save_as");
            if (string.IsNullOrEmpty(save) || !save.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) || !Path.IsPathRooted(save))
                throw new Oops("Isi 'save_as' dengan path lengkap berkas .rvt baru, mis. D:\\Proyek\\Detail Lantai.rvt");
            // Refuses to overwrite an existing .rvt, so the call fails before any document is
            // created.
            if (File.Exists(save)) throw new Oops("Berkas sudah ada: " + save + ". Pakai nama lain; berkas yang ada tidak ditimpa.");
            Directory.CreateDirectory(Path.GetDirectoryName(save));
            Document doc = app.Application.NewProjectDocument(template);
            if (doc == null) throw new Oops("Revit gagal membuat project dari template itu.");
            // The new document is saved and closed first, then reopened through the UI so it
            // becomes the active document. Close(false) skips a second save because the file was
            // just written.
            doc.SaveAs(save);
            doc.Close(false);
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["path"] = save;
            r["template"] = template;
            try
            {
                // opened is set to true before the attempt; the catch sets it back to false. A
                // failure to open leaves the saved file in place and returns its path with the
                // error.
                r["opened"] = true;
                r["title"] = app.OpenAndActivateDocument(save).Document.Title;
            }
            catch (Exception e) { r["opened"] = false; r["error"] = "Project sudah tersimpan, tapi gagal dibuka otomatis (" + e.Message + "). Buka berkasnya manual di Revit."; }
            return r;
        }

        /// <summary>Muat banyak family .rfa sekaligus. Kalau Revit melapor gagal tapi family dengan nama yang sama sudah ada, berkas itu dianggap sudah dimuat.</summary>
        private static object MuatFamily(Document doc, Dictionary<string, object> a)
        {
            // Reads up to 100 paths; an empty list is an error before any transaction starts.
            List<object> items = Daftar(a, "paths", 100);
            if (items.Count == 0) throw new Oops("Isi 'paths' dengan path lengkap berkas .rfa.");
            if (doc.IsFamilyDocument) throw new Oops("Dokumen aktif family; muat family dari project.");
            // Each path is handled by index in its own callback, so an invalid path throws for
            // that item and its result records the path it tried.
            return Transaksi(doc, "MCP: Load family", items.Count, (i, r) =>
            {
                string path = items[i] as string;
                r["path"] = path;
                if (string.IsNullOrEmpty(path) || !path.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    throw new Oops("Bukan berkas .rfa yang ada: " + path);
                // The file name without extension is the only key for finding an already-loaded
                // family. A family whose name differs from its file name is not found, and the
                // item fails.
                string nama = Path.GetFileNameWithoutExtension(path);
                Family fam;
                if (!doc.LoadFamily(path, out fam))
                {
                    // Revit melapor gagal kalau family itu sudah ada; cari family dengan nama berkasnya.
                    fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(x => string.Equals(x.Name, nama, StringComparison.OrdinalIgnoreCase));
                    if (fam == null) throw new Oops("Revit menolak memuat " + path + ".");
                    r["already_loaded"] = true;
                }
                r["id"] = Id(fam.Id);
                r["family"] = fam.Name;
                // Lists the name of every type in the family, whether it was just loaded or
                // already present.
                r["types"] = fam.GetFamilySymbolIds().Select(x => (object)doc.GetElement(x).Name).ToList();
            });
        }

        /// <summary>Titik [u, v] dalam mm di bidang view menjadi koordinat model.</summary>
        private static XYZ TitikView(View v, object o, string nama)
        {
            List<object> l = o as List<object>;
            // Each coordinate must already be a boxed double; any other type, or a list whose
            // length is not 2, is rejected and the error quotes the value it got.
            if (l == null || l.Count != 2 || !(l[0] is double) || !(l[1] is double))
                throw new Oops("'" + nama + "' harus [u, v] dalam mm, dapat: " + Json.Write(o));
            double u = (double)l[0] / MM_PER_FT, w = (double)l[1] / MM_PER_FT;
            // The in-plane origin is the model origin projected onto the view plane, not v.Origin.
            // [0, 0] maps to the point of the plane nearest the model origin, at the view's depth
            // along ViewDirection.
            XYZ c = v.ViewDirection;
            // u ke kanan layar, v ke atas layar, pada bidang yang sekedalaman dengan titik asal view.
            return v.RightDirection * u + v.UpDirection * w + c * v.Origin.DotProduct(c);
        }

        /// <summary>
        /// Reads the "points" list, needs at least min entries, and converts each one, labelling it
        /// as in points[2] so an error names the bad entry.
        /// </summary>
        private static List<XYZ> TitikBanyak(View v, Dictionary<string, object> s, int min)
        {
            List<object> p = Json.Get(s, "points") as List<object>;
            if (p == null || p.Count < min) throw new Oops("'points' harus daftar minimal " + min + " titik [u, v] mm.");
            List<XYZ> r = new List<XYZ>();
            for (int i = 0; i < p.Count; i++) r.Add(TitikView(v, p[i], "points[" + i + "]"));
            return r;
        }

        /// <summary>Isi properti pertama yang ada dan bisa ditulis; nama propertinya beda antar versi Revit.</summary>
        private static void Isi(Object o, Object nilai, params String[] nama)
        {
            // Property names are tried in order, and the first one that exists and is writable
            // gets the value. If none does, it throws with all the names joined, for example
            // ForegroundPatternId/FillPatternId.
            foreach (String n in nama)
            {
                PropertyInfo p = o.GetType().GetProperty(n);
                if (p != null && p.CanWrite) { p.SetValue(o, nilai, null); return; }
            }
            throw new Oops("Versi Revit ini tidak punya isian " + String.Join("/", nama) + ".");
        }

        /// <summary>Filled Region type berdasarkan nama; kalau belum ada dan minta fill pattern, duplikat type pertama lalu atur pola dan warnanya.</summary>
        private static ElementId TipeArsir(Document doc, Dictionary<String, object> s)
        {
            List<FilledRegionType> jenis = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            // At least one type is required, since the first type is both the default and the
            // template that is duplicated.
            if (jenis.Count == 0) throw new Oops("Project ini tidak punya Filled Region type.");
            String nama = Str(s, "region_type");
            String pola = Str(s, "pattern");
            // Lookup order: no region_type gives the first type; an exact case-insensitive name
            // match is reused; without a pattern the name goes to Temukan; only when a pattern is
            // given is a new type created.
            if (String.IsNullOrEmpty(nama)) return jenis[0].Id;
            FilledRegionType ada = jenis.FirstOrDefault(x => String.Equals(x.Name, nama, StringComparison.OrdinalIgnoreCase));
            if (ada != null) return ada.Id;
            if (String.IsNullOrEmpty(pola)) return Temukan(jenis, nama, x => x.Name, "Filled Region type").Id;

            // Only drafting-target fill patterns are candidates, so model patterns with a matching
            // name are not picked.
            List<FillPatternElement> pola2 = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .Where(x => x.GetFillPattern().Target == FillPatternTarget.Drafting).ToList();
            // "solid" is special-cased to the first drafting pattern with a solid fill; any other
            // value is looked up by name.
            FillPatternElement p = String.Equals(pola, "solid", StringComparison.OrdinalIgnoreCase)
                ? pola2.FirstOrDefault(x => x.GetFillPattern().IsSolidFill)
                : Temukan(pola2, pola, x => x.Name, "Fill pattern (drafting)");
            if (p == null) throw new Oops("Fill pattern solid tidak ada di project ini.");
            // The new type is duplicated from the first type and keeps that type's other settings.
            FilledRegionType baru = (FilledRegionType)jenis[0].Duplicate(nama);
            Isi(baru, p.Id, "ForegroundPatternId", "FillPatternId");
            // Without color, the foreground is black; otherwise Rgb converts the given value.
            Isi(baru, Json.Get(s, "color") == null ? new Color(0, 0, 0) : Rgb(Json.Get(s, "color"), "color"), "ForegroundPatternColor", "Color");
            PropertyInfo bg = baru.GetType().GetProperty("BackgroundPatternId");
            // If this API exposes a background pattern, it is cleared so only the foreground
            // pattern shows.
            if (bg != null) bg.SetValue(baru, ElementId.InvalidElementId, null);
            return baru.Id;
        }

        /// <summary>Gambar elemen 2D di satu view: garis, polyline, area arsir, teks, dan dimensi.</summary>
        private static object GambarDetail(Document doc, Dictionary<string, object> a)
        {
            View v = ViewDari(doc, a);
            if (v.IsTemplate || v is View3D || v is ViewSchedule)
                throw new Oops("View '" + v.Name + "' tidak bisa diberi gambar 2D (template, 3D, atau schedule).");
            // Accepts up to 2000 items in one call.
            List<object> items = Daftar(a, "items", 2000);
            if (items.Count == 0) throw new Oops("Isi 'items' dengan [{type: line|polyline|region|text|dimension, ...}].");

            // Maps item index to the curve made by a "line" item. Only line items are stored, so
            // polyline segments cannot be dimension references.
            Dictionary<int, DetailCurve> garis = new Dictionary<int, DetailCurve>();
            List<GraphicsStyle> gaya = new List<GraphicsStyle>();
            Category ctg = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            // Collects the projection graphics style of each Lines subcategory so line_style can
            // be looked up by name.
            if (ctg != null) foreach (Category s in ctg.SubCategories)
            {
                GraphicsStyle g = s.GetGraphicsStyle(GraphicsStyleType.Projection);
                if (g != null) gaya.Add(g);
            }
            List<TextNoteType> teks = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();

            Action<DetailCurve, Dictionary<string, object>> beriGaya = (c, s) =>
            {
                // The curve keeps its default style unless line_style is given.
                if (Str(s, "line_style") != null) c.LineStyle = Temukan(gaya, Str(s, "line_style"), x => x.Name, "Line style");
            };

            return Transaksi(doc, "MCP: Draw detail", items.Count, (i, r) =>
            {
                Dictionary<string, object> s = Obj(items[i]);
                String h = (Str(s, "type") ?? "").ToLowerInvariant();
                r["type"] = h;
                switch (h)
                {
                    case "line":
                        var c = doc.Create.NewDetailCurve(v, Line.CreateBound(TitikView(v, Json.Get(s, "start"), "start"), TitikView(v, Json.Get(s, "end"), "end")));
                        beriGaya(c, s);
                        garis[i] = c;
                        r["id"] = Id(c.Id);
                        break;
                    case "polyline":
                        var p = TitikBanyak(v, s, 2);
                        // A closed polyline repeats its first point so the loop below also draws
                        // the closing segment; three points become four and give three segments.
                        if (Bool(s, "closed")) p.Add(p[0]);
                        List<object> ids = new List<object>();
                        for (int k = 0; k + 1 < p.Count; k++)
                        {
                            var d = doc.Create.NewDetailCurve(v, Line.CreateBound(p[k], p[k + 1]));
                            beriGaya(d, s);
                            ids.Add(Id(d.Id));
                        }
                        // id holds the first segment, and ids holds every segment in drawing
                        // order.
                        r["id"] = ids[0];
                        r["ids"] = ids;
                        break;
                    case "region":
                        var n = TitikBanyak(v, s, 3);
                        CurveLoop loop = new CurveLoop();
                        // The modulo closes the region without a closed flag; four points give
                        // edges 0-1, 1-2, 2-3 and 3-0.
                        for (int k = 0; k < n.Count; k++) loop.Append(Line.CreateBound(n[k], n[(k + 1) % n.Count]));
                        FilledRegion fr = FilledRegion.Create(doc, TipeArsir(doc, s), v.Id, new List<CurveLoop> { loop });
                        r["id"] = Id(fr.Id);
                        r["region_type"] = doc.GetElement(fr.GetTypeId()).Name;
                        break;
                    case "text":
                        String txt = Str(s, "text");
                        if (String.IsNullOrEmpty(txt)) throw new Oops("Isi 'text'.");
                        // Without text_type, the document's default text note type is used.
                        ElementId tt = Str(s, "text_type") == null ? doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)
                            : Temukan(teks, Str(s, "text_type"), x => x.Name, "Text type").Id;
                        XYZ at = TitikView(v, Json.Get(s, "at"), "at");
                        // Line breaks are normalized to a bare carriage return, so "\r\n" and "\n"
                        // both become "\r".
                        TextNote tn = TextNote.Create(doc, v.Id, at, txt.Replace("\r\n", "\r").Replace("\n", "\r"), tt);
                        r["id"] = Id(tn.Id);
                        if (Json.Get(s, "leader_to") != null)
                        {
                            XYZ ke = TitikView(v, Json.Get(s, "leader_to"), "leader_to");
                            // The leader leaves from the left when the target lies to the left of
                            // the anchor along the view's right direction, otherwise from the
                            // right.
                            Boolean kiri = (ke - at).DotProduct(v.RightDirection) < 0;
                            Leader ld = tn.AddLeader(kiri ? TextNoteLeaderTypes.TNLT_STRAIGHT_L : TextNoteLeaderTypes.TNLT_STRAIGHT_R);
                            ld.End = ke;
                        }
                        break;
                    case "dimension":
                        List<object> rl = Json.Get(s, "refs") as List<object>;
                        if (rl == null || rl.Count < 2) throw new Oops("'refs' harus minimal 2 indeks item 'line' di panggilan ini.");
                        // Regenerates before the references of curves created earlier in this call
                        // are read.
                        doc.Regenerate();
                        ReferenceArray ra = new ReferenceArray();
                        foreach (object o in rl)
                        {
                            long li;
                            DetailCurve dc;
                            // Each ref must be an integer index of a line item already created in
                            // this call. With refs [0, 2], items 0 and 2 must be lines; a later
                            // index is not in the map yet and fails.
                            if (!TryLong(o, out li) || !garis.TryGetValue((int)li, out dc))
                                throw new Oops("refs " + Json.Write(o) + " bukan indeks item 'line' yang berhasil dibuat sebelumnya.");
                            ra.Append(dc.GeometryCurve.Reference);
                        }
                        // start and end set where the dimension line is placed, in the same [u, v]
                        // mm form.
                        Line garis2 = Line.CreateBound(TitikView(v, Json.Get(s, "start"), "start"), TitikView(v, Json.Get(s, "end"), "end"));
                        Dimension dim = doc.Create.NewDimension(v, garis2, ra);
                        if (dim == null) throw new Oops("Revit menolak dimensi ini (garis tidak sejajar / jalur dimensi tidak tegak lurus garis).");
                        r["id"] = Id(dim.Id);
                        break;
                    default: throw new Oops("'type' harus line, polyline, region, text, atau dimension.");
                }
            });
        }

        /// <summary>
        /// UTF-8 encoder that writes no byte order mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    }
}
