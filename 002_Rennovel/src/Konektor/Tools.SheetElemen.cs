/*
 * Implements Revit tool handlers that take a JSON-style argument dictionary and act on the active
 * document: placing views and schedules on sheets, adding revisions, tagging elements, overriding
 * element graphics, and deleting, creating or moving elements. Each handler first validates and
 * gathers its inputs. It then hands an item count and a per-item callback to Transaksi, and the
 * callback receives the item index and a result dictionary to fill. Lengths arrive in millimetres
 * and are divided by MM_PER_FT before they reach Revit. Where the Revit API differs between
 * versions, the code looks up methods and properties by reflection and falls back to older names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using R = Rennovel.Konektor.Json;

namespace Rennovel.Konektor
{
    internal static partial class Tools
    {
        // =========================================================================
        // SHEET: taruh view, revisi
        // =========================================================================
        // Model to Sheet. Ukuran per view dibiarkan — mengatur skala dan
        // posisi viewport adalah soal penilaian desain, bukan kewajiban satu tool.
        private static object TaruhView(Document doc, Dictionary<string, object> a)
        {
            // The target sheet is resolved first because its Outline gives the paper extent in
            // sheet U/V coordinates, which the default placement below uses.
            var sh = Elemen<ViewSheet>(doc, R.Get(a, "sheet_id"), "sheet_id");
            // Takes at most 100 entries from 'views', and an empty list is rejected before any
            // transaction starts.
            var items = Daftar(a, "views", 100);
            if (items.Count == 0) throw new Oops("Isi 'views' dengan [{view_id, x_mm?, y_mm?}].");

            // Read once outside the callback so that every item is spread across the same sheet
            // extent.
            var bb = sh.Outline;
            return Transaksi(doc, "MCP: Place views on sheet", items.Count, (i, r) =>
            {
                var it = Obj(items[i]);
                var v = Elemen<View>(doc, R.Get(it, "view_id"), "view_id");
                // Stored before placement, so a failing item still reports which view it
                // concerned.
                r["view"] = v.Name;
                // Tanpa x/y, simpel: dibagi rata ke bawah-tengah kertas.
                double x = R.Get(it, "x_mm") is double xm ? xm / MM_PER_FT
                         : bb.Min.U + (bb.Max.U - bb.Min.U) * (i + 1) / (items.Count + 1);
                // By default item i sits at (i+1)/(n+1) of the sheet width, so three views on a U
                // range of 0..3 land at 0.75, 1.5 and 2.25. Default y is the vertical middle of
                // the outline. An explicit x_mm or y_mm overrides its own coordinate
                // independently.
                double y = R.Get(it, "y_mm") is double ym ? ym / MM_PER_FT
                         : (bb.Min.V + bb.Max.V) / 2;
                var pusat = new XYZ(x, y, 0);

                // Schedule items return right after placement, so they skip the viewport
                // eligibility check below.
                if (v is ViewSchedule jadwal)
                {
                    // Jadwal punya jalurnya sendiri; ia bukan viewport.
                    r["id"] = Id(ScheduleSheetInstance.Create(doc, sh.Id, jadwal.Id, pusat).Id);
                    return;
                }
                // Aturan Revit: tiap view hanya boleh berada di SATU sheet, view
                // template tidak bisa dipasang, dan jenis view tertentu tidak boleh.
                if (!Viewport.CanAddViewToSheet(doc, sh.Id, v.Id))
                    throw new Oops("View '" + v.Name + "' tidak bisa ditaruh di sheet ini "
                        + "(sudah ada di sheet lain, template, atau jenisnya tidak boleh).");
                // The viewport is created centred on pusat, in sheet coordinates.
                r["id"] = Id(Viewport.Create(doc, sh.Id, v.Id, pusat).Id);
            });
        }

        // Revision — di Revit revisi dilampirkan ke sheet, bukan digambar.
        private static object Revisi(Document doc, Dictionary<string, object> a)
        {
            // Without 'sheet_ids', the transaction has a single step that only creates the
            // revision. Otherwise up to 1000 sheets follow as steps 1..n.
            var sheets = R.Get(a, "sheet_ids") == null ? new List<long>() : Ids(a, "sheet_ids", 1000);
            // Shared across callback invocations: step 0 stores the new revision's id here, and
            // every later step reads it.
            long revId = 0;
            var r = Transaksi(doc, "MCP: Add revision", 1 + sheets.Count, (i, r2) =>
            {
                // Step 0 is reserved for creating the revision, so sheet steps address their sheet
                // with index i - 1.
                if (i == 0)
                {
                    var rev = Revision.Create(doc);
                    // Only fields present in the arguments are written; absent ones keep the
                    // values the new revision was created with.
                    if (Str(a, "description") != null) rev.Description = Str(a, "description");
                    if (Str(a, "date") != null) rev.RevisionDate = Str(a, "date");
                    if (Str(a, "issued_to") != null) rev.IssuedTo = Str(a, "issued_to");
                    if (Str(a, "issued_by") != null) rev.IssuedBy = Str(a, "issued_by");
                    revId = Id(rev.Id);
                    r2["revision_id"] = revId;
                    r2["sequence"] = rev.SequenceNumber;   // 1, 2, 3... urutan di table
                }
                else
                {
                    // Guards the sheet steps when step 0 left no revision id, so each sheet
                    // reports an error instead of attaching an id of 0.
                    if (revId == 0) throw new Oops("revisi gagal dibuat");
                    // Example: with sheet_ids [501, 502], step 1 handles 501 and step 2 handles
                    // 502.
                    var sh = Elemen<ViewSheet>(doc, (double)sheets[i - 1], "sheet_id");
                    // Tambahkan, bukan timpa: daftar lampiran yang sudah ada dipertahankan.
                    var daftar = sh.GetAdditionalRevisionIds().ToList();
                    daftar.Add(Eid(revId));
                    sh.SetAdditionalRevisionIds(daftar);
                    // Sheet number and name are reported together so the caller can recognise each
                    // attached sheet.
                    r2["sheet"] = sh.SheetNumber + " - " + sh.Name;
                }
            });
            return r;
        }

        // =========================================================================
        // TAG INSTAN
        // =========================================================================
        private static HashSet<long> SudahBertag(Document doc, View v)
        {
            // Kumpulkan id elemen yang sudah punya tag di view ini. API-nya berbeda
            // per versi Revit, jadi dicek lewat refleksi: pakai metode daftar tag
            // jamak bila ada, kalau tidak pakai properti tag tunggal bila ada,
            // selain itu diabaikan. Dibungkus try per-tag agar satu tag yang aneh
            // tidak menggagalkan tool.
            var s = new HashSet<long>();
            // An empty Type array requests only the parameterless overload, and a null result
            // means this Revit version has no such method.
            var mGtl = typeof(IndependentTag).GetMethod("GetTaggedLocalElementIds",
                                                        new Type[0]);
            // This single-tag property is used only when the plural method is absent.
            var pTag = typeof(IndependentTag).GetProperty("TaggedLocalElementId");
            // Because the collector is scoped to the view, only tags in this view count, and an
            // element tagged elsewhere stays eligible.
            foreach (IndependentTag ta in new FilteredElementCollector(doc, v.Id)
                     .OfClass(typeof(IndependentTag)))
            {
                try
                {
                    if (mGtl != null)
                        foreach (ElementId id in (ICollection<ElementId>)
                                 mGtl.Invoke(ta, null)) s.Add(Id(id));
                    else if (pTag != null)
                        s.Add(Id((ElementId)pTag.GetValue(ta, null)));
                }
                catch { /* satu tag yang aneh tak menggagalkan cek ini */ }
            }
            // Room tags are SpatialElementTag rather than IndependentTag, so the loop above never
            // sees them, and their room ids are added here instead.
            foreach (Element e in new FilteredElementCollector(doc, v.Id)
                     .OfClass(typeof(SpatialElementTag)))
                if (e is Autodesk.Revit.DB.Architecture.RoomTag rt)
                    s.Add(Id(rt.TaggedLocalRoomId));
            // The set holds the ids of tagged elements, not the ids of the tags themselves.
            return s;
        }

        /// <summary>
        /// Finds a tag anchor by trying, in order: the centre of the element's bounding box in the
        /// view, its model bounding box, its location point, and the midpoint of its location
        /// curve.
        /// </summary>
        private static XYZ Tengah(Element e, View v)
        {
            var bb = e.get_BoundingBox(v) ?? e.get_BoundingBox(null);
            if (bb != null) return (bb.Min + bb.Max) / 2;
            if (e.Location is LocationPoint lp) return lp.Point;
            // Parameter 0.5 with normalized set to true gives the curve midpoint whatever the
            // curve's length.
            if (e.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
            // Called only inside Tag's per-item callback, so this throw fails just that one
            // element.
            throw new Oops("Elemen tidak punya letak untuk ditaruhi tag.");
        }

        private static object Tag(Document doc, Dictionary<string, object> a)
        {
            var v = ViewDari(doc, a);
            // Templates, sheets and schedules are rejected before anything is collected.
            if (v.IsTemplate || v is ViewSheet || v is ViewSchedule)
                throw new Oops("View '" + v.Name + "' tidak bisa diberi tag; pakai denah, potongan, atau tampak.");

            var semua = new List<Element>();
            // Explicit ids take precedence over 'category'. Ids that resolve to no element are
            // dropped silently and appear in no count.
            if (R.Get(a, "ids") != null)
                foreach (long id in Ids(a, "ids", 2000))
                { var e = doc.GetElement(Eid(id)); if (e != null) semua.Add(e); }
            else
            {
                string cat = Str(a, "category");
                if (string.IsNullOrEmpty(cat)) throw new Oops("Isi 'ids' atau 'category' (mis. OST_Doors).");
                // The category path takes at most 2000 non-type elements visible in the view, and
                // the category name is resolved by Kategori.
                semua = new FilteredElementCollector(doc, v.Id).OfCategoryId(Kategori(doc, cat))
                            .WhereElementIsNotElementType().Take(2000).ToList();
            }
            // Setting include_tagged swaps in an empty set so that nothing is filtered; otherwise
            // elements already tagged in this view are skipped.
            var ada = Bool(a, "include_tagged") ? new HashSet<long>() : SudahBertag(doc, v);
            var kerja = semua.Where(e => !ada.Contains(Id(e.Id))).ToList();
            // The leader flag is passed only to IndependentTag.Create; room tags ignore it.
            bool leader = Bool(a, "leader");

            var r = Transaksi(doc, "MCP: Tag elements", kerja.Count, (i, r2) =>
            {
                var e = kerja[i];
                r2["element_id"] = Id(e.Id);
                var pusat = Tengah(e, v);
                // Rooms take the room-tag path, which needs a placed room and a UV point in the
                // view. All other elements get a by-category tag at their centre.
                if (e is Autodesk.Revit.DB.Architecture.Room rm)
                {
                    if (rm.Location == null) throw new Oops("Room belum ditempatkan.");
                    // The Z of pusat is dropped, and only X and Y form the UV.
                    var tag = doc.Create.NewRoomTag(new LinkElementId(rm.Id), new UV(pusat.X, pusat.Y), v.Id);
                    r2["id"] = Id(tag.Id);
                }
                else
                    r2["id"] = Id(IndependentTag.Create(doc, v.Id, new Reference(e), leader,
                                  TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, pusat).Id);
            });
            r["view"] = v.Name;
            // Example: if 50 elements are collected and 12 are already tagged, this is 12 and only
            // 38 items run.
            r["skipped_already_tagged"] = semua.Count - kerja.Count;
            // Reads the per-item records built by Transaksi. The code expects each record to carry
            // an 'ok' flag and, when it failed, an 'error' text.
            var hasil = ((List<object>)r["results"]).Cast<Dictionary<string, object>>().ToList();
            // Failures with identical error text merge into one entry with a count and at most 20
            // element ids. For example, 300 elements failing with the same message become one
            // entry with count 300 and 20 ids.
            r["errors"] = hasil.Where(rr => !(bool)rr["ok"]).GroupBy(rr => (string)rr["error"])
                .Select(g => (object)new Dictionary<string, object> { { "error", g.Key }, { "count", g.Count() },
                    { "element_ids", g.Select(rr => R.Get(rr, "element_id")).Take(20).ToList() } }).ToList();
            // Only the grouped errors remain, so the ids of the created tags are not returned.
            r.Remove("results"); // satu sampel kesalahan per pola sudah cukup
            return r;
        }

        // =========================================================================
        // WARNA
        // =========================================================================
        // Warna diatur lewat OverrideGraphicSettings per elemen: warna dan pola isian
        // untuk permukaan dan potongan. Nama metodenya berbeda antar versi Revit, jadi
        // dipilih yang tersedia di versi aktif via refleksi.
        private static Autodesk.Revit.DB.Color Rgb(object o, string nama)
        {
            // Terima "#RRGGBB" atau [r,g,b] (masing-masing 0..255).
            if (o is string s && s.StartsWith("#") && s.Length == 7)
            {
                // Example: "#FF8000" parses to 0xFF8000, and shifting by 16 and 8 bits and masking
                // each byte gives red 255, green 128, blue 0.
                int v;
                if (int.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber,
                                 System.Globalization.CultureInfo.InvariantCulture, out v))
                    return new Autodesk.Revit.DB.Color((byte)((v >> 16) & 255), (byte)((v >> 8) & 255), (byte)(v & 255));
            }
            // A hex string that fails to parse falls through to this check and then to the error.
            // A list must hold exactly three values that are all doubles, and each value is cast
            // to byte.
            if (o is List<object> l && l.Count == 3 && l.All(x => x is double))
                return new Autodesk.Revit.DB.Color((byte)(double)l[0], (byte)(double)l[1], (byte)(double)l[2]);
            // The rejected value is echoed back as serialized by R.Write, so the caller sees what
            // arrived.
            throw new Oops("'" + nama + "' harus \"#RRGGBB\" atau [r, g, b], dapat: " + R.Write(o));
        }

        // Atur warna isian permukaan + potongan pada satu OverrideGraphicSettings.
        // Bila pola null, pola isian tidak disetel.
        private static void Isian(Autodesk.Revit.DB.OverrideGraphicSettings o, Autodesk.Revit.DB.Color c,
                                  ElementId pola)
        {
            // Refleksi versi: permukaan (projection fill) dan potongan (cut fill).
            var tipe = typeof(Autodesk.Revit.DB.OverrideGraphicSettings);
            // Each group holds the colour and pattern setters for one of surface and cut. Indices
            // 0 and 1 are tried first, and indices 2 and 3 are their fallbacks.
            var namaSetter = new[] { 
                // permukaan: nama baru dulu, lalu nama lama
                new[] { "SetSurfaceForegroundPatternColor", "SetSurfaceForegroundPatternId",
                        "SetProjectionFillColor", "SetProjectionFillPatternId" },
                // potongan: nama baru dulu, lalu nama lama
                new[] { "SetCutForegroundPatternColor",   "SetCutForegroundPatternId",
                        "SetCutFillColor",   "SetCutFillPatternId" } };
            foreach (var grup in namaSetter)
            {
                // Lookup matches the exact parameter type, so only a single-argument Color
                // overload qualifies.
                var warnanya = tipe.GetMethod(grup[0], new Type[] { typeof(Autodesk.Revit.DB.Color) })
                               ?? tipe.GetMethod(grup[2], new Type[] { typeof(Autodesk.Revit.DB.Color) });
                var polanya = tipe.GetMethod(grup[1], new Type[] { typeof(ElementId) })
                              ?? tipe.GetMethod(grup[3], new Type[] { typeof(ElementId) });
                // When neither name exists in this Revit version, the setting is skipped without
                // error.
                if (warnanya != null) warnanya.Invoke(o, new object[] { c });
                // A null pattern leaves the pattern unset while the colour still applies.
                if (polanya != null && pola != null) polanya.Invoke(o, new object[] { pola });
            }
        }

        private static object Warna(Document doc, Dictionary<string, object> a)
        {
            var v = ViewDari(doc, a);
            // Accepts up to 5000 ids. Their existence is checked per item inside the transaction,
            // not beforehand.
            var ids = Ids(a, "ids", 5000);

            // With reset, o stays a fresh OverrideGraphicSettings, and applying it replaces
            // whatever overrides the elements had in this view.
            bool reset = Bool(a, "reset");
            var o = new Autodesk.Revit.DB.OverrideGraphicSettings();
            if (!reset)
            {
                // The fill colour is applied together with a solid fill pattern; if the document
                // has none, only the colour is set.
                if (R.Get(a, "color") != null)
                {
                    // Pola "solid fill": cari yang IsSolidFill == true (BUKAN sekadar
                    // baris pertama — urutannya tak menjamin solid).
                    FillPatternElement pola = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                        .Cast<FillPatternElement>()
                        .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
                    Isian(o, Rgb(R.Get(a, "color"), "color"), pola != null ? pola.Id : null);
                }
                // A single line colour is used for both projection lines and cut lines.
                if (R.Get(a, "line_color") != null)
                {
                    var lc = Rgb(R.Get(a, "line_color"), "line_color");
                    o.SetProjectionLineColor(lc);
                    o.SetCutLineColor(lc);
                }
                // Example: 150 clamps to 100, -5 clamps to 0, and 42.7 truncates to 42.
                if (R.Get(a, "transparency") is double d)
                    o.SetSurfaceTransparency(Math.Max(0, Math.Min(100, (int)d)));
                // Halftone can only be switched on here; false leaves it unset.
                if (Bool(a, "halftone")) o.SetHalftone(true);
            }

            // The same settings object o is applied to every element in the list.
            var r = Transaksi(doc, reset ? "MCP: Reset graphics" : "MCP: Override graphics", ids.Count, (i, r2) =>
            {
                r2["element_id"] = ids[i];
                var e = doc.GetElement(Eid(ids[i]));
                // A missing element fails only its own item, and its element_id is already
                // recorded for the report.
                if (e == null) throw new Oops("Elemen tidak ditemukan.");
                v.SetElementOverrides(e.Id, o);
            });
            r["view"] = v.Name;
            // Kalau view memasang template, override per elemen kadang ditimpa template;
            // catat supaya user tahu.
            if (v.ViewTemplateId != ElementId.InvalidElementId)
                r["note"] = "View ini memakai view template; override per elemen tetap berlaku, tapi cek kalau template mengunci V/G.";
            return r;
        }

        // =========================================================================
        // MENCIPTA ELEMEN
        // =========================================================================
        private static object Hapus(Document doc, Dictionary<string, object> a)
        {
            // Returns up to 5000 ids, and the same order is kept for the per-item results.
            var ids = Ids(a, "ids", 5000);
            // Holds the requested ids so that extra removals can be told apart from requested ones
            // at the end.
            var diminta = new HashSet<long>(ids);
            // Accumulates every id Revit has removed so far, across all items.
            var terhapus = new HashSet<long>();
            var r = Transaksi(doc, "MCP: Delete elements", ids.Count, (i, r2) =>
            {
                r2["id_requested"] = ids[i];
                // An id already removed as a dependent of an earlier item is reported here instead
                // of failing as not found.
                if (terhapus.Contains(ids[i])) { r2["deleted_with_earlier_item"] = true; return; }
                var e = doc.GetElement(Eid(ids[i]));
                if (e == null) throw new Oops("Tidak ditemukan di dokumen aktif.");
                r2["category"] = e.Category == null ? null : e.Category.Name;
                // Delete mengembalikan semua id yang ikut terhapus, termasuk yang bergantung.
                foreach (var x in doc.Delete(e.Id)) terhapus.Add(Id(x));
            });
            // Example: ids [10, 20], where deleting 10 also removes 20 and 30. Item 20 is marked
            // deleted_with_earlier_item, and this count is 1, for element 30.
            r["dependents_also_deleted"] = terhapus.Count(x => !diminta.Contains(x));
            return r;
        }

        /// <summary>
        /// Builds a floor from a closed polygon, choosing the API by reflection. It uses
        /// Floor.Create with a CurveLoop when that method exists, and otherwise the older NewFloor
        /// with a CurveArray.
        /// </summary>
        private static Element Lantai(Document doc, List<XYZ> pts, ElementId tipe, Level lv)
        {
            // Revit 2022+: Floor.Create(doc, curveLoops, typeId, levelId)
            var fc = typeof(Floor).GetMethod("Create", new[] { typeof(Document), typeof(IList<CurveLoop>),
                                                               typeof(ElementId), typeof(ElementId) });
            if (fc != null)
            {
                var loop = new CurveLoop();
                // The modulo closes the polygon: with four points the last segment runs from
                // pts[3] back to pts[0]. Consecutive points, including the last and the first,
                // must differ for Line.CreateBound.
                for (int i = 0; i < pts.Count; i++)
                    loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                // Invoked with a null target because Create is static. The loop list holds one
                // outer boundary and no openings.
                return (Element)fc.Invoke(null, new object[] { doc, new List<CurveLoop> { loop }, tipe, lv.Id });
            }
            // Versi lama: NewFloor(CurveArray, FloorType, Level, structural)
            var ca = new CurveArray();
            for (int i = 0; i < pts.Count; i++) ca.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            var nf = doc.Create.GetType().GetMethod("NewFloor",
                new[] { typeof(CurveArray), typeof(FloorType), typeof(Level), typeof(bool) });
            if (nf == null) throw new Oops("Revit ini tidak punya API pembuat lantai yang dikenal.");
            // The FloorType is fetched from the type id, and the final false requests a
            // non-structural floor.
            return (Element)nf.Invoke(doc.Create, new object[] { ca, doc.GetElement(tipe) as FloorType, lv, false });
        }

        private static object BuatElemen(Document doc, Dictionary<string, object> a)
        {
            // Family documents are rejected up front, before any item is read.
            if (doc.IsFamilyDocument)
                throw new Oops("Tool ini untuk project; di family pakai revit_family_add_geometry.");
            var items = new List<KeyValuePair<string, Dictionary<string, object>>>();
            // Items are flattened in this fixed kind order whatever their order in the JSON, so
            // result index i follows levels, grids, walls, floors, instances and then rooms.
            foreach (string jenis in new[] { "levels", "grids", "walls", "floors", "instances", "rooms" })
                foreach (var n in Daftar(a, jenis, 2000))
                    items.Add(new KeyValuePair<string, Dictionary<string, object>>(jenis, n as Dictionary<string, object>));
            if (items.Count == 0) throw new Oops("Isi minimal satu: levels, grids, walls, floors, instances, rooms.");
            // Each kind may supply up to 2000 entries, but the combined total is capped at 2000 as
            // well.
            if (items.Count > 2000) throw new Oops("Paling banyak 2000 elemen sekali panggil.");

            FamilySymbol sym = null; // cache: instance sering berulang untuk satu jenis
            return Transaksi(doc, "MCP: Create elements", items.Count, (i, r) =>
            {
                var it = items[i];
                Dictionary<string, object> n = it.Value;
                // An entry that is not a JSON object becomes null through the 'as' cast and fails
                // only its own item, numbered from 1.
                if (n == null) throw new Oops("Elemen ke-" + (i + 1) + " bukan object JSON.");
                r["type"] = it.Key;
                switch (it.Key)
                {
                    case "levels":
                    {
                        var lv = Level.Create(doc, Num(n, "elevation_mm") / MM_PER_FT);
                        // Example: elevation_mm 3000 with no name yields a level named "Level
                        // 3000".
                        lv.Name = Str(n, "name") ?? "Level " + Num(n, "elevation_mm");
                        r["id"] = Id(lv.Id);
                        break;
                    }
                    case "grids":
                    {
                        // Both grid endpoints are placed at z 0.
                        var p1 = Xy(n["from_mm"], 0, "from_mm");
                        var p2 = Xy(n["to_mm"], 0, "to_mm");
                        Grid g = Grid.Create(doc, Line.CreateBound(p1, p2));
                        if (Str(n, "name") != null) g.Name = Str(n, "name");
                        r["id"] = Id(g.Id);
                        break;
                    }
                    case "walls":
                    {
                        // Walls need type_id as well as level_id.
                        var tipe = n.ContainsKey("type_id") ? Elemen<WallType>(doc, n["type_id"], "type_id") : null;
                        if (tipe == null) throw new Oops("'type_id' wajib.");
                        var lv = n.ContainsKey("level_id") ? Elemen<Level>(doc, n["level_id"], "level_id") : null;
                        if (lv == null) throw new Oops("'level_id' wajib.");
                        // Height is converted from millimetres. The call uses base offset 0, no
                        // flip and a non-structural wall.
                        Wall w = Wall.Create(doc, Line.CreateBound(Xy(n["from_mm"], 0, "from_mm"),
                                                                   Xy(n["to_mm"], 0, "to_mm")), tipe.Id, lv.Id,
                            Num(n, "height_mm") / MM_PER_FT, 0, false, false);
                        r["id"] = Id(w.Id);
                        break;
                    }
                    case "floors":
                    {
                        // z_mm lifts every boundary point to the same height and defaults to 0.
                        double z = n.ContainsKey("z_mm") ? Num(n, "z_mm") : 0;
                        var pts = new List<XYZ>();
                        foreach (var o in ((System.Collections.IEnumerable)n["points_mm"]).Cast<object>())
                            pts.Add(Xy(o, z, "points_mm[]"));
                        // Fewer than three points cannot enclose an area.
                        if (pts.Count < 3) throw new Oops("Lantai butuh minimal tiga titik.");
                        // Without type_id, the first FloorType the collector returns is used.
                        var tipe = n.ContainsKey("type_id")
                            ? Elemen<FloorType>(doc, n["type_id"], "type_id")
                            : new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                                .Cast<FloorType>().FirstOrDefault();
                        if (tipe == null) throw new Oops("Tidak ada jenis lantai di dokumen ini.");
                        var lv = Elemen<Level>(doc, n["level_id"], "level_id");
                        r["id"] = Id(Lantai(doc, pts, tipe.Id, lv).Id);
                        break;
                    }
                    case "instances":
                    {
                        // The cached symbol is reused only when type_id matches the previous
                        // instance; otherwise it is looked up again.
                        if (sym == null || Id(sym.Id) != (long)Num(n, "type_id"))
                            sym = Elemen<FamilySymbol>(doc, n["type_id"], "type_id");
                        // An inactive symbol must be activated before instances of it can be
                        // placed; checked each time, because a failed item rolls its activation back.
                        if (!sym.IsActive) sym.Activate();
                        // The insertion point takes z_mm when it is given, and 0 otherwise.
                        var titik = Xy(n["location_mm"], n.ContainsKey("z_mm") ? Num(n, "z_mm") : 0,
                                       "location_mm");
                        Level lv; FamilyInstance fi;
                        // Work-plane-based families are rejected. All other families are placed on
                        // the given level as non-structural instances.
                        if (sym.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
                            throw new Oops("Keluarga workplane-based belum didukung; pakai family lain.");
                        lv = Elemen<Level>(doc, n["level_id"], "level_id");
                        fi = doc.Create.NewFamilyInstance(titik, sym, lv,
                            Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                        // Rotation turns about a vertical axis through the insertion point, with
                        // degrees converted to radians, so 90 gives π/2.
                        if (n.ContainsKey("rotation_deg"))
                            ElementTransformUtils.RotateElement(doc, fi.Id,
                                Line.CreateBound(titik, titik + XYZ.BasisZ),
                                Num(n, "rotation_deg") * Math.PI / 180);
                        r["id"] = Id(fi.Id);
                        break;
                    }
                    case "rooms":
                    {
                        var lv = Elemen<Level>(doc, n["level_id"], "level_id");
                        var p = Xy(n["location_mm"], 0, "location_mm");
                        Autodesk.Revit.DB.Architecture.Room rm =
                            doc.Create.NewRoom(lv, new UV(p.X, p.Y));
                        // A null result from NewRoom is turned into an error for this item.
                        if (rm == null) throw new Oops("Room gagal dibuat: lokasi tidak tepat di dalam denah.");
                        if (Str(n, "name") != null) rm.Name = Str(n, "name");
                        // The room name is set only when one is given, so an unnamed room keeps
                        // its default name.
                        r["id"] = Id(rm.Id);
                        break;
                    }
                }
            });
        }

        private static object Geser(Document doc, Dictionary<string, object> a)
        {
            // Ids not found in the document are dropped before the transaction, and the call fails
            // only when none remain.
            var ids = Ids(a, "ids", 5000).Select(n => Eid(n))
                          .Where(x => doc.GetElement(x) != null).ToList();
            if (ids.Count == 0) throw new Oops("Tidak ada id elemen yang ditemukan di dokumen aktif.");
            // A missing action becomes an empty string and reaches the default error, and matching
            // ignores case.
            string act = (Str(a, "action") ?? "").ToLowerInvariant();
            // A single step handles all elements at once, so the whole set moves, copies or
            // rotates together and the action text appears in the transaction name.
            var r = Transaksi(doc, "MCP: " + act + " elements", 1, (i, r2) =>
            {
                switch (act)
                {
                    case "move":
                        // The vector is read with z 0, so moves and copies stay horizontal.
                        ElementTransformUtils.MoveElements(doc, ids, Xy(R.Get(a, "vector_mm"), 0, "vector_mm"));
                        break;
                    case "copy":
                        // Copying returns the ids of the new elements, and they are reported in
                        // the order Revit returns them.
                        r2["new_ids"] = ElementTransformUtils.CopyElements(doc, ids, Xy(R.Get(a, "vector_mm"), 0, "vector_mm"))
                            .Select(x => (object)Id(x)).ToList();
                        break;
                    case "rotate":
                        // The rotation axis is vertical through center_mm at z 0, and angle_deg is
                        // converted to radians, so 180 gives π.
                        var pusat = Xy(R.Get(a, "center_mm"), 0, "center_mm");
                        ElementTransformUtils.RotateElements(doc, ids, Line.CreateBound(pusat, pusat + XYZ.BasisZ),
                            Num(a, "angle_deg") * Math.PI / 180);
                        break;
                    default:
                        throw new Oops("'action' harus move, copy, atau rotate.");
                }
                // Counts the elements passed to the operation, after missing ids were dropped.
                r2["elements"] = ids.Count;
            });
            return r;
        }
    }
}
