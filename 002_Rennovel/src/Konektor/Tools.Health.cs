/*
 * Builds dictionary-and-list results for Revit tools: a model health summary, per-category
 * quantity totals, and batch creation of sheets and views. Each tool reads its arguments from a
 * dictionary through helpers such as Int, Str, Daftar and Json.Get. The sheet and view creators
 * collect lookup data, such as titleblocks, view family types and templates, once before calling
 * Transaksi. Transaksi then calls a callback with each item's index and a result dictionary r.
 * Satuan detects a parameter's unit kind so that Kuantitas can convert area, volume and length
 * sums to metric.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Rennovel.Konektor
{
    internal static partial class Tools
    {
        /// <summary>
        /// Returns a flat summary of counts for the document, plus the largest warning groups.
        /// </summary>
        private static object Kesehatan(Document doc, Dictionary<string, object> a)
        {
            // Caps how many warning groups are returned; 30 is the default when the argument is
            // absent.
            int batas = Int(a, "max_warning_groups", 30, 1, 500);
            var r = new Dictionary<string, object> { ["document"] = doc.Title };

            // The path is empty for a document that was never saved, and the file may not exist on
            // disk, so the size is reported only when both checks pass. The result is in
            // mebibytes: 52,428,800 bytes gives 50.0.
            if (!string.IsNullOrEmpty(doc.PathName) && File.Exists(doc.PathName))
                r["file_size_mb"] = Math.Round(new FileInfo(doc.PathName).Length / 1048576.0, 1);

            IList<FailureMessage> peringatan = doc.GetWarnings();
            r["warnings_total"] = peringatan.Count;
            var grup = new List<object>();
            // Warnings are grouped by description text, largest group first, and only the first
            // batas groups are kept. For example, groups of 80, 30 and 10 with batas 2 return only
            // the 80 and 30 groups.
            foreach (var g in peringatan.GroupBy(x => x.GetDescriptionText()).OrderByDescending(x => x.Count()).Take(batas))
            {
                // Severity is read from the first message in the group only.
                FailureSeverity sev = g.First().GetSeverity();
                // element_ids merges the failing elements of every message in the group, removes
                // duplicates, and keeps at most 20.
                grup.Add(new Dictionary<string, object>
                {
                    ["description"] = g.Key,
                    ["severity"] = sev.ToString(),
                    ["count"] = g.Count(),
                    ["element_ids"] = g.SelectMany(m => m.GetFailingElements()).Select(i => (object)Id(i)).Distinct().Take(20).ToList(),
                });
            }
            r["warning_groups"] = grup;

            var families = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().ToList();
            r["families"] = families.Count;
            r["in_place_families"] = families.Count(f => f.IsInPlace);

            var cad = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
            // ImportInstance covers both linked and imported CAD, and IsLinked splits them into
            // two counts.
            r["cad_linked"] = cad.Count(c => c.IsLinked);
            r["cad_imported"] = cad.Count(c => !c.IsLinked);
            // Only group instances are counted; WhereElementIsNotElementType excludes group types.
            r["model_groups"] = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSModelGroups).WhereElementIsNotElementType().GetElementCount();
            r["detail_groups"] = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_IOSDetailGroups).WhereElementIsNotElementType().GetElementCount();

            var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            r["revit_links"] = links.Count;
            // A link instance whose linked document is null is counted as unloaded.
            r["revit_links_unloaded"] = links.Count(l => l.GetLinkDocument() == null);

            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Room>().ToList();
            r["rooms"] = rooms.Count;
            // A room with no location has not been placed in the model.
            r["rooms_unplaced"] = rooms.Count(x => x.Location == null);
            r["rooms_not_enclosed"] = rooms.Count(x => x.Location != null && x.Area <= 0); // NotEnclosed / RedundantInTheScheme

            // Collects the ids of every view and schedule placed on any sheet. It must be filled
            // before views_not_on_sheets is computed.
            var pernahKartu = new HashSet<long>();
            foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport))) pernahKartu.Add(Id(vp.ViewId));
            foreach (ScheduleSheetInstance si in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance))) pernahKartu.Add(Id(si.ScheduleId));
            // Templates, non-printable views and the sheets themselves are excluded, so views
            // counts only views that could be placed.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted && v.ViewType != ViewType.DrawingSheet).ToList();
            r["views"] = views.Count;
            // Schedules count as placed because their ScheduleId was added above.
            r["views_not_on_sheets"] = views.Count(v => !pernahKartu.Contains(Id(v.Id)));
            r["sheets"] = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount();
            // The worksets key is present only for workshared documents.
            if (doc.IsWorkshared) r["worksets"] = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).Count();
            r["design_options"] = new FilteredElementCollector(doc).OfClass(typeof(DesignOption)).GetElementCount();
            return r;
        }

        /// <summary>
        /// Returns "area", "volume", "length", "angle" or null. Kuantitas uses the result to choose
        /// a metric conversion.
        /// </summary>
        private static string Satuan(Parameter p)
        {
            // Revit 2022+: SpecTypeId dari GetDataType(); lebih lama: ParameterType. Refleksi agar satu kode untuk semua versi.
            try
            {
                // If the definition has no GetDataType method, gdt stays null and the
                // ParameterType fallback is used.
                MethodInfo gdt = p.Definition.GetType().GetMethod("GetDataType", Type.EmptyTypes);
                string tid = null;
                if (gdt != null)
                {
                    object st = gdt.Invoke(p.Definition, null);
                    // Reads the TypeId string from the object that GetDataType returns.
                    PropertyInfo ti = st == null ? null : st.GetType().GetProperty("TypeId");
                    tid = ti == null ? null : ti.GetValue(st, null) as string;
                }
                if (string.IsNullOrEmpty(tid))
                {
                    PropertyInfo pt = p.Definition.GetType().GetProperty("ParameterType");
                    // The enum value is turned into its name; for example, Length is lowered to
                    // "length" and matches exactly.
                    tid = pt == null ? null : Convert.ToString(pt.GetValue(p.Definition, null));
                }
                tid = (tid ?? "").ToLowerInvariant();
                // The kinds are checked in order, and the first match wins. An id such as
                // "autodesk.spec.aec:length-2.0.0" matches ":length-" and returns "length".
                foreach (string jenis in new[] { "area", "volume", "length", "angle" })
                    if (tid == jenis || tid.Contains(":" + jenis + "-") || tid.EndsWith(":" + jenis))
                        return jenis;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Sums numeric parameters over the non-type elements of one category, optionally filtered
        /// by where and grouped by group_by.
        /// </summary>
        private static object Kuantitas(Document doc, Dictionary<string, object> a)
        {
            string cat = Str(a, "category");
            if (string.IsNullOrEmpty(cat)) throw new Oops("Isi 'category', mis. OST_Walls.");
            List<string> suml = Teks(Json.Get(a, "sum"));
            if (suml.Count == 0) throw new Oops("Isi 'sum' dengan nama parameter angka, mis. [\"Area\", \"Volume\"].");
            string gby = Str(a, "group_by");
            var where = Json.Get(a, "where") as Dictionary<string, object>;
            // An empty where object is treated as no filter.
            if (where != null && where.Count == 0) where = null;

            // hasil holds the running sums per group key and parameter name, jumlah holds the
            // element count per key, and satuan holds the unit kind per parameter name. belum
            // counts every element that passes the filter.
            var hasil = new Dictionary<string, Dictionary<string, double>>();
            var jumlah = new Dictionary<string, int>();
            var satuan = new Dictionary<string, string>();
            int belum = 0;

            foreach (Element e in Kumpulan(doc, Bool(a, "view_only")).OfCategoryId(Kategori(doc, cat)).WhereElementIsNotElementType())
            {
                // The Ringkas summary is used both for the where filter and as the first source of
                // the group key.
                Dictionary<string, object> ring = Ringkas(doc, e);
                if (where != null && !Cocok(doc, e, ring, where)) continue;

                string kunci = "(all)";
                // The key is taken from the summary when it has that field; a non-string value
                // there becomes null. Otherwise the key comes from the parameter value. A null key
                // becomes "(empty)"; without group_by, every element falls into "(all)".
                if (!string.IsNullOrEmpty(gby))
                { object kv; string k2 = ring.TryGetValue(gby, out kv) ? kv as string : Nilai(doc, Param(doc, e, gby)); kunci = k2 ?? "(empty)"; }

                // The first time a key appears, it gets an empty sums dictionary and a count of
                // zero.
                if (!hasil.ContainsKey(kunci)) { hasil[kunci] = new Dictionary<string, double>(); jumlah[kunci] = 0; }
                jumlah[kunci]++;
                // Each element that passes the filter is counted, even if none of its requested
                // parameters could be summed.
                belum++;

                foreach (string nama in suml)   // satu per satu: satu parameter tak ada tidak membunuh yang lain
                {
                    Parameter p = Param(doc, e, nama);
                    // Only double-storage parameters that have a value are summed, so integer and
                    // text parameters are skipped.
                    if (p == null || !p.HasValue || p.StorageType != StorageType.Double) continue;
                    // The unit kind for each name is fixed by the first element that has a usable
                    // value for it.
                    if (!satuan.ContainsKey(nama)) satuan[nama] = Satuan(p);
                    // TryGetValue leaves v at 0 when the name is new, so the first value starts
                    // the sum. Areas of 10.0 and 15.5 accumulate to 25.5 in internal units.
                    double v; hasil[kunci].TryGetValue(nama, out v);
                    hasil[kunci][nama] = v + p.AsDouble();
                }
            }

            var groups = new List<object>();
            // Groups are returned sorted by key, ignoring case.
            foreach (var g in hasil.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                var s = new Dictionary<string, object>();
                s["group"] = g.Key; s["count"] = jumlah[g.Key];
                var sums = new Dictionary<string, object>();
                // A parameter that never had a usable value in a group is absent from that group's
                // sums.
                foreach (var kv in g.Value)
                {
                    string jen; satuan.TryGetValue(kv.Key, out jen);
                    var nilai = new Dictionary<string, object>();
                    // Area, volume and length sums are converted to metric and rounded to three
                    // decimals.
                    if (jen == "area")        { nilai["value"] = Math.Round(kv.Value * M2_PER_FT2, 3); nilai["unit"] = "m2"; }
                    else if (jen == "volume") { nilai["value"] = Math.Round(kv.Value * M3_PER_FT3, 3); nilai["unit"] = "m3"; }
                    else if (jen == "length") { nilai["value"] = Math.Round(kv.Value * M_PER_FT, 3); nilai["unit"] = "m"; }
                    else { nilai["value"] = kv.Value; nilai["unit"] = "raw"; } // angka murni, sudut, hitung - jangan dikonversi
                    sums[kv.Key] = nilai;
                }
                s["sums"] = sums;
                groups.Add(s);
            }
            var r = new Dictionary<string, object>();
            // elements is the total number of filtered elements across all groups.
            r["category"] = cat; r["elements"] = belum; r["groups"] = groups;
            return r;
        }

        // ================================================================ penerbitan

        private static object BuatSheet(Document doc, Dictionary<string, object> a)
        {
            // Reads the list of requested sheets, passing 500 to Daftar as a limit.
            List<object> items = Daftar(a, "sheets", 500);
            if (items.Count == 0) throw new Oops("Isi 'sheets' dengan [{number, name, titleblock?}].");
            // Titleblock types are collected once and shared by every item's lookup.
            var tb = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            // kop resolves a titleblock. Null picks the first titleblock found, "none" (in any
            // case) means no titleblock, and any other value is matched against "Family: Type"
            // names by Temukan.
            Func<object, ElementId> kop = v =>
            {
                if (v == null) return tb.Count == 0 ? ElementId.InvalidElementId : tb[0].Id; // tanpa kop praktis tak mungkin diterbitkan
                if (string.Equals(v as string, "none", StringComparison.OrdinalIgnoreCase)) return ElementId.InvalidElementId;
                return Temukan(tb, v, x => x.FamilyName + ": " + x.Name, "Titleblock").Id;
            };
            // A top-level titleblock applies to every sheet unless an item gives its own.
            object kopUmum = Json.Get(a, "titleblock");
            return Transaksi(doc, "MCP: Create sheets", items.Count, (i, r) =>
            {
                var it = Obj(items[i]);
                // An invalid id makes GetElement return no FamilySymbol, so the sheet is created
                // without a titleblock.
                FamilySymbol tipe = doc.GetElement(kop(Json.Get(it, "titleblock") ?? kopUmum)) as FamilySymbol;
                // An inactive symbol is activated and the document regenerated before the sheet
                // uses it.
                if (tipe != null && !tipe.IsActive) { tipe.Activate(); doc.Regenerate(); }
                ViewSheet vs = ViewSheet.Create(doc, tipe == null ? ElementId.InvalidElementId : tipe.Id);
                r["id"] = Id(vs.Id);
                // The number is converted with the invariant culture, so a JSON number such as 101
                // becomes "101" whatever the machine's locale.
                string no = Json.Get(it, "number") == null ? null : Convert.ToString(Json.Get(it, "number"), System.Globalization.CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(no)) vs.SheetNumber = no;
                string nama = Str(it, "name");
                if (!string.IsNullOrEmpty(nama)) vs.Name = nama;
                // The values reported are read back from the sheet. If no number was given, this
                // is the number the sheet was created with.
                r["number"] = vs.SheetNumber; r["name"] = vs.Name;
                if (tipe != null) r["titleblock"] = tipe.FamilyName + ": " + tipe.Name;
            });
        }

        /// <summary>
        /// Creates views of the requested kinds, then optionally renames each one, applies a
        /// template and sets a scale.
        /// </summary>
        private static object BuatView(Document doc, Dictionary<string, object> a)
        {
            List<object> items = Daftar(a, "views", 200);
            if (items.Count == 0) throw new Oops("Isi 'views' dengan [{kind, level?, view_id?, name?, template?, scale?}].");
            // View family types and templates are collected once, before the transaction.
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
            var templates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
            // With no type given, tipe uses the first view family type of that family; otherwise
            // it matches by name. It throws if the project has no type of that family.
            Func<ViewFamily, object, ViewFamilyType> tipe = (vf, v) =>
            {
                List<ViewFamilyType> punya = vft.Where(t => t.ViewFamily == vf).ToList();
                if (punya.Count == 0) throw new Oops("Tidak ada view type " + vf + " di project ini.");
                return v == null ? punya[0] : Temukan(punya, v, x => x.Name, "View type");
            };
            return Transaksi(doc, "MCP: Create views", items.Count, (i, r) =>
            {
                var it = Obj(items[i]);
                // kind is lowered, so matching is case-insensitive; a missing kind falls to the
                // default error.
                string jenis = (Str(it, "kind") ?? "").ToLowerInvariant();
                r["kind"] = jenis;
                View baru;
                switch (jenis)
                {
                    case "floor_plan": baru = ViewPlan.Create(doc, tipe(ViewFamily.FloorPlan, Json.Get(it, "type")).Id, LevelDari(doc, Json.Get(it, "level")).Id); break;
                    case "ceiling_plan": baru = ViewPlan.Create(doc, tipe(ViewFamily.CeilingPlan, Json.Get(it, "type")).Id, LevelDari(doc, Json.Get(it, "level")).Id); break;
                    case "structural_plan": baru = ViewPlan.Create(doc, tipe(ViewFamily.StructuralPlan, Json.Get(it, "type")).Id, LevelDari(doc, Json.Get(it, "level")).Id); break;
                    // The 3D kind creates an isometric view.
                    case "3d": baru = View3D.CreateIsometric(doc, tipe(ViewFamily.ThreeDimensional, Json.Get(it, "type")).Id); break;
                    case "drafting": baru = ViewDrafting.Create(doc, tipe(ViewFamily.Drafting, Json.Get(it, "type")).Id); break;
                    case "legend": // Revit API tak bisa membuat view Legend dari nol; duplikasi yang sudah ada.
                        {
                            // The first non-template legend found is used as the source for every
                            // new legend.
                            var src = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => x.ViewType == ViewType.Legend && !x.IsTemplate);
                            if (src == null) throw new Oops("Project ini belum punya legend, dan Revit API tidak bisa membuat legend dari nol. Buat satu sekali (View > Legends > Legend), lalu panggil lagi - legend berikutnya diduplikasi dari situ.");
                            if (!src.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                                throw new Oops("Legend '" + src.Name + "' tidak bisa diduplikasi.");
                            baru = (View)doc.GetElement(src.Duplicate(ViewDuplicateOption.Duplicate));
                            break;
                        }
                    case "duplicate":
                        {
                            View sumber = Elemen<View>(doc, Json.Get(it, "view_id"), "view_id");
                            // "with_detailing" and "dependent" map to their own options; any other
                            // text, or none, means a plain duplicate.
                            string opsi = (Str(it, "option") ?? "duplicate").ToLowerInvariant();
                            ViewDuplicateOption dupl = opsi == "with_detailing" ? ViewDuplicateOption.WithDetailing
                                : opsi == "dependent" ? ViewDuplicateOption.AsDependent : ViewDuplicateOption.Duplicate;
                            // The check comes before Duplicate so that an unsupported option
                            // produces a readable message.
                            if (!sumber.CanViewBeDuplicated(dupl))
                                throw new Oops("View '" + sumber.Name + "' tidak bisa diduplikasi dengan opsi " + opsi + ".");
                            baru = (View)doc.GetElement(sumber.Duplicate(dupl));
                            break;
                        }
                    default: throw new Oops("'kind' harus floor_plan, ceiling_plan, structural_plan, 3d, drafting, legend, atau duplicate.");
                }
                // The id is recorded right after creation, before the rename, template and scale
                // steps.
                r["id"] = Id(baru.Id);
                string nama = Str(it, "name");
                if (!string.IsNullOrEmpty(nama)) baru.Name = nama;
                object cetakan = Json.Get(it, "template");
                // The template is matched by name among the templates collected before the
                // transaction.
                if (cetakan != null) baru.ViewTemplateId = Temukan(templates, cetakan, x => x.Name, "View template").Id;
                object skala = Json.Get(it, "scale");
                // The scale is applied only when it arrives as a double, and the cast truncates
                // it: 100.0 gives 1:100, and 50.7 gives 50.
                if (skala is double) baru.Scale = (int)(double)skala;
                // The name is read back from the view, so it reflects any rename above.
                r["name"] = baru.Name;
            });
        }
    }
}
