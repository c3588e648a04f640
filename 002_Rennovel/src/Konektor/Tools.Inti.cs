/*
 * Executes one MCP tool request on the Revit thread and turns its outcome into a single JSON line.
 * Jalankan parses {tool, args}, and Panggil then routes by tool name in three stages: first tools
 * that choose their own document, then selection tools that need the on-screen document, then
 * tools that work on the target document or, for read tools, on a link picked through Taut. UiDok
 * finds the target by honouring a "__target" title lock before falling back to the active
 * document. The argument helpers throw Oops with user-facing text, and every exception is caught
 * in Jalankan and written as {ok:false, error}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel.Konektor {

    // Inti alat MCP: satu garis JSON {tool, args} masuk, satu garis {ok, result|error} keluar.
    internal static partial class Tools {

        // Faktor satuan internal Revit (kaki) ke metrik.
        private const double MM_PER_FT = Util.FT_TO_MM;
        /// <summary>
        /// Derived once from the millimetre factor; squaring and cubing it give the area and volume
        /// factors, so each conversion from ft² or ft³ is a single multiplication.
        /// </summary>
        private const double M_PER_FT = MM_PER_FT / 1000.0;
        private const double M2_PER_FT2 = M_PER_FT * M_PER_FT;
        private const double M3_PER_FT3 = M2_PER_FT2 * M_PER_FT;

        // Alat baca yang boleh membaca model link lewat 'link'.
        private static readonly HashSet<string> BACA_LINK = new HashSet<string> {
            "revit_query_elements", "revit_get_element_parameters", "revit_get_schedule",
            "revit_model_health", "revit_quantity_takeoff",
        };

        /// <summary>Jalankan satu permintaan di thread Revit. Tidak pernah melempar: pendengar
        /// socket menunggu hasilnya, jadi setiap kegagalan menjadi garis {ok:false, error}.</summary>
        internal static string Jalankan(UIApplication app, string baris) {
            try {
                // Arrays, bare strings or numbers fail this cast and get the request-shape
                // message.
                var req = Json.Parse(baris) as Dictionary<string, object>;
                if (req == null) throw new Oops("Permintaan harus objek JSON {tool, args}.");
                var tool = Json.Get(req, "tool") as string;
                if (string.IsNullOrEmpty(tool)) throw new Oops("Permintaan tanpa 'tool'.");
                // Missing or non-object args become an empty dictionary, so tools see absent keys
                // instead of a null.
                var a = Json.Get(req, "args") as Dictionary<string, object> ?? new Dictionary<string, object>();
                var hasil = Panggil(app, tool, a);
                return Json.Write(new Dictionary<string, object> { { "ok", true }, { "result", hasil } });
            } catch (Exception ex) {
                // This catch is what keeps the no-throw promise; the text itself comes from Pesan.
                return Gagal(Pesan(ex));
            }
        }

        internal static string Gagal(string pesan) {
            // A null or empty message is replaced, so the error field always carries some text.
            return Json.Write(new Dictionary<string, object> {
                { "ok", false }, { "error", string.IsNullOrEmpty(pesan) ? "Gagal (tanpa keterangan)." : pesan } });
        }

        /// <summary>
        /// The three switches run in order, and each stage adds a requirement: no document, then
        /// the on-screen document, then the target or link document.
        /// </summary>
        private static object Panggil(UIApplication app, string tool, Dictionary<string, object> a) {
            // Alat yang memilih atau membuat dokumennya sendiri.
            switch (tool) {
                // These four run before any document lookup, so, for example, revit_new_project
                // works with no file open.
                case "revit_info": return Info(app, a);
                case "revit_new_family": return FamilyBaru(app, a);
                case "revit_new_project": return ProjectBaru(app, a);
                case "revit_run_code": return JalankanKode(app, a);
            }
            // UiDok throws when a locked target is not open; null here only means there is no lock
            // and no active document.
            var ui = UiDok(app, a);
            if (ui == null) throw new Oops("Belum ada dokumen terbuka di Revit. Buka project atau family dulu.");
            var doc = ui.Document;
            // Seleksi hanya ada di jendela yang tampil di layar.
            switch (tool) {
                // Layar refuses when the target is a background document, because only the shown
                // document has a meaningful selection.
                case "revit_get_selection": return Pilihan(doc, Layar(app, ui));
                case "revit_select_elements": return Pilihkan(doc, Layar(app, ui), a);
            }
            // A write tool given 'link' stops here, before Taut can swap doc for another document.
            if (Json.Get(a, "link") != null && !BACA_LINK.Contains(tool))
                throw new Oops("'link' hanya untuk alat baca (query, parameter, kuantitas, schedule, health).");
            doc = Taut(doc, a);
            switch (tool) {
                case "revit_query_elements": return Kueri(doc, a);
                case "revit_get_element_parameters": return ParameterElemen(doc, a);
                case "revit_set_element_parameters": return Ubah(doc, a);
                case "revit_get_schedule": return Schedule(doc, a);
                case "revit_family_add_geometry": return TambahGeometri(doc, a);
                case "revit_place_views_on_sheet": return TaruhView(doc, a);
                case "revit_add_revision": return Revisi(doc, a);
                case "revit_tag_elements": return Tag(doc, a);
                case "revit_override_graphics": return Warna(doc, a);
                case "revit_delete_elements": return Hapus(doc, a);
                case "revit_create_elements": return BuatElemen(doc, a);
                case "revit_transform_elements": return Geser(doc, a);
                case "revit_export": return Ekspor(doc, a);
                case "revit_load_families": return MuatFamily(doc, a);
                case "revit_draw_detail": return GambarDetail(doc, a);
                case "revit_model_health": return Kesehatan(doc, a);
                case "revit_quantity_takeoff": return Kuantitas(doc, a);
                case "revit_create_sheets": return BuatSheet(doc, a);
                case "revit_create_views": return BuatView(doc, a);
            }
            // Every name not handled above ends here, and the message points to a mismatch between
            // the add-in and the server.
            throw new Oops("Tool '" + tool + "' tidak dikenal add-in ini. Pasang ulang Rennovel supaya add-in dan server MCP sama versinya.");
        }

        // ===== dokumen sasaran =====

        /// <summary>Dokumen tempat alat bekerja: file yang dikunci lewat __target, selain itu dokumen
        /// aktif (null bila tak ada).</summary>
        private static UIDocument UiDok(UIApplication app, Dictionary<string, object> a) {
            // The lock is a document title; a blank or whitespace-only value means no lock.
            var t = (Json.Get(a, "__target") as string ?? "").Trim();
            var aktif = app.ActiveUIDocument;
            if (t.Length == 0) return aktif;
            // The active document is checked first, so a locked target that is already on screen
            // keeps the application's own UIDocument.
            if (aktif != null && Judul(aktif.Document, t)) return aktif;
            foreach (Document d in app.Application.Documents)
                if (!d.IsLinked && Judul(d, t)) return new UIDocument(d);
            throw new Oops("File sasaran '" + t + "' tidak terbuka di Revit ini. Buka file itu lagi, atau panggil revit_info dengan target=\"\" untuk memakai file yang tampil di layar.");
        }

        // Judul sama tanpa peduli huruf besar/kecil, dengan atau tanpa ekstensi Revit (Title
        // memuat ekstensi hanya kalau Windows menampilkannya).
        private static bool Judul(Document d, string t) {
            // For example, the title "Rumah.rvt" and the target "rumah" both reduce to the same
            // text and compare equal regardless of case.
            return string.Equals(TanpaEkstensi(d.Title), TanpaEkstensi(t), StringComparison.OrdinalIgnoreCase);
        }

        private static string TanpaEkstensi(string s) {
            s = (s ?? "").Trim();
            // Only the first matching extension is stripped, so "a.rfa.rvt" becomes "a.rfa".
            foreach (var x in new[] { ".rvt", ".rfa", ".rte", ".rft" })
                if (s.EndsWith(x, StringComparison.OrdinalIgnoreCase)) return s.Substring(0, s.Length - x.Length);
            return s;
        }

        private static UIDocument Layar(UIApplication app, UIDocument ui) {
            // Documents are compared instead of UIDocument objects, because UiDok may have created
            // a new wrapper.
            var aktif = app.ActiveUIDocument;
            if (aktif != null && aktif.Document.Equals(ui.Document)) return aktif;
            throw new Oops("Seleksi hanya bisa di file yang tampil di layar; aktifkan '" + ui.Document.Title
                + "' di Revit atau lepas kunci dengan revit_info target=\"\".");
        }

        // ===== revit_info =====

        private static object Info(UIApplication app, Dictionary<string, object> a) {
            var r = new Dictionary<string, object>();
            r["revit"] = app.Application.VersionName;
            r["revit_version"] = Api.Year(app.Application);
            var aktif = app.ActiveUIDocument;
            r["active_document"] = aktif == null ? null : aktif.Document.Title;

            var daftar = new List<object>();
            var judul = new List<string>();
            // This uses the same non-linked filter as UiDok, so the list shows exactly the titles
            // a lock can match.
            foreach (Document d in app.Application.Documents) {
                if (d.IsLinked) continue;
                judul.Add(d.Title);
                var x = new Dictionary<string, object> {
                    { "title", d.Title },
                    { "path", d.PathName },
                    { "kind", d.IsFamilyDocument ? "family" : "project" },
                    { "active", aktif != null && aktif.Document.Equals(d) },
                    { "modified", d.IsModified },
                };
                // A family document can lack an owner family or category, so both are checked
                // before reading the name.
                if (d.IsFamilyDocument && d.OwnerFamily != null && d.OwnerFamily.FamilyCategory != null)
                    x["family_category"] = d.OwnerFamily.FamilyCategory.Name;
                daftar.Add(x);
            }
            r["documents"] = daftar;

            // Kunci yang tidak ketemu bukan kegagalan: server melepas kunci baru yang tak
            // terkonfirmasi lewat target_document.
            var kunci = (Json.Get(a, "__target") as string ?? "").Trim();
            // Only Oops is caught here; the missing-target text lists the open titles so the
            // caller can pick a valid one.
            UIDocument ui = null;
            try { ui = UiDok(app, a); } catch (Oops g) {
                r["target_missing"] = g.Message + " Yang terbuka: " + (judul.Count == 0 ? "(tidak ada)" : string.Join(", ", judul.ToArray())) + ".";
            }
            // target_document is set only when a lock was given and resolved; without a lock it
            // stays null, even though 'document' still describes the active file.
            r["target_document"] = kunci.Length > 0 && ui != null ? ui.Document.Title : null;
            // A screen UIDocument is passed only when the target is the shown file, so
            // selection_count appears only then.
            if (ui != null) r["document"] = Dokumen(ui.Document, aktif != null && aktif.Document.Equals(ui.Document) ? aktif : null);
            return r;
        }

        // Ringkasan dokumen tempat alat bekerja; seleksi hanya untuk dokumen yang tampil di layar.
        private static Dictionary<string, object> Dokumen(Document doc, UIDocument layar) {
            var r = new Dictionary<string, object> {
                { "title", doc.Title },
                { "path", doc.PathName },
                { "kind", doc.IsFamilyDocument ? "family" : "project" },
                { "read_only", doc.IsReadOnly },
            };
            var v = doc.ActiveView;
            r["active_view"] = v == null ? null : new Dictionary<string, object> {
                { "id", Id(v.Id) }, { "name", v.Name }, { "type", v.ViewType.ToString() } };
            if (layar != null) r["selection_count"] = layar.Selection.GetElementIds().Count;
            // Family documents return here without links or levels.
            if (doc.IsFamilyDocument) return r;
            // An unloaded link has no link document, so the instance name is used and loaded is
            // false.
            r["links"] = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Select(x => {
                    var ld = x.GetLinkDocument();
                    return (object)new Dictionary<string, object> {
                        { "id", Id(x.Id) }, { "name", ld == null ? x.Name : ld.Title }, { "loaded", ld != null } };
                }).ToList();
            // Levels are sorted by elevation and capped at 200; feet are multiplied by MM_PER_FT
            // and rounded to one decimal.
            r["levels"] = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(x => x.ProjectElevation).Take(200)
                .Select(x => (object)new Dictionary<string, object> {
                    { "id", Id(x.Id) }, { "name", x.Name }, { "elevation_mm", Math.Round(x.ProjectElevation * MM_PER_FT, 1) } })
                .ToList();
            return r;
        }

        // ===== revit_query_elements =====

        /// <summary>Cari elemen menurut kategori dan/atau id, saring dengan 'where'; geometry=true
        /// menambah letak dan kotak batas dalam mm. Tipe ikut terdaftar (element_type: true), supaya
        /// id tipe bisa dipakai alat lain.</summary>
        private static object Kueri(Document doc, Dictionary<string, object> a) {
            var cat = Str(a, "category");
            var adaIds = Json.Get(a, "ids") != null;
            // At least one of the two is required, so when ids are absent a category is always
            // known.
            if (string.IsNullOrEmpty(cat) && !adaIds) throw new Oops("Isi 'category' (mis. OST_Walls) atau 'ids'.");
            // The default is 200, and the value is clamped to 1..5000: 0 becomes 1, and 9000
            // becomes 5000.
            int batas = Int(a, "limit", 200, 1, 5000);
            bool diView = Bool(a, "view_only"), geo = Bool(a, "geometry");
            var where = Json.Get(a, "where") as Dictionary<string, object>;
            // An empty 'where' object is treated as no filter.
            if (where != null && where.Count == 0) where = null;
            // An unknown category name throws here, before any collecting starts.
            ElementId kat = string.IsNullOrEmpty(cat) ? null : Kategori(doc, cat);

            var calon = new List<Element>();
            var tak = new List<object>();
            if (adaIds) {
                // With view_only, the ids visible in the active view are gathered once, so each
                // requested id costs one lookup.
                HashSet<long> tampak = diView ? new HashSet<long>(Kumpulan(doc, true).ToElementIds().Select(Id)) : null;
                foreach (long id in Ids(a, "ids", 5000)) {
                    var e = doc.GetElement(Eid(id));
                    // Only ids that resolve to no element are reported in not_found; ids dropped
                    // by the view or category filters disappear silently.
                    if (e == null) { tak.Add(id); continue; }
                    if (tampak != null && !tampak.Contains(id)) continue;
                    if (kat != null && (e.Category == null || e.Category.Id != kat)) continue;
                    calon.Add(e);
                }
            } else {
                // The collector has no instance-or-type filter, so types in the category are
                // returned alongside instances.
                calon.AddRange(Kumpulan(doc, diView).OfCategoryId(kat));
            }

            var keluaran = new List<object>();
            int total = 0;
            // The loop continues past the limit so that 'total' counts every match; for example,
            // 750 matches with a limit of 200 give total 750 and returned 200.
            foreach (var e in calon) {
                var ring = Ringkas(doc, e);
                if (where != null && !Cocok(doc, e, ring, where)) continue;
                total++;
                if (keluaran.Count >= batas) continue;
                if (e is ElementType) ring["element_type"] = true;
                if (geo) Letak(e, ring);
                keluaran.Add(ring);
            }
            var r = new Dictionary<string, object> {
                { "document", doc.Title },
                { "total", total },
                { "returned", keluaran.Count },
                { "elements", keluaran },
            };
            if (tak.Count > 0) r["not_found"] = tak;
            return r;
        }

        // ===== pembantu argumen =====

        private static string Str(Dictionary<string, object> a, string k) {
            var v = Json.Get(a, k);
            if (v is string) return (string)v;
            // Numbers are accepted as text in invariant form, so 2.5 becomes "2.5".
            if (v is double) return ((double)v).ToString(CultureInfo.InvariantCulture);
            return null;
        }

        /// <summary>Angka bulat dengan batas: tanpa nilai = def, di luar [min, max] dipangkas.</summary>
        private static int Int(Dictionary<string, object> a, string k, int def, int min, int max) {
            var v = Json.Get(a, k);
            if (v == null) return def;
            // Non-numeric values and NaN are errors rather than a silent fall back to the default.
            if (!(v is double) || double.IsNaN((double)v)) throw new Oops("'" + k + "' harus angka bulat.");
            // The value is truncated toward zero and then clamped; 7.9 gives 7, and -3.2 gives -3
            // before the minimum is applied.
            return (int)Math.Max(min, Math.Min(max, Math.Truncate((double)v)));
        }

        private static bool Bool(Dictionary<string, object> a, string k) {
            // Only a JSON true counts; the string "true" or the number 1 reads as false.
            return Json.Get(a, k) is bool && (bool)Json.Get(a, k);
        }

        // Satu teks atau daftar teks menjadi daftar nama yang tidak kosong.
        private static List<string> Teks(object v) {
            var hasil = new List<string>();
            // Values are trimmed, and blank or non-string items are dropped; any other input type
            // yields an empty list.
            if (v is string) { if (((string)v).Trim().Length > 0) hasil.Add(((string)v).Trim()); return hasil; }
            var l = v as List<object>;
            if (l != null)
                foreach (var x in l)
                    if (x is string && ((string)x).Trim().Length > 0) hasil.Add(((string)x).Trim());
            return hasil;
        }

        /// <summary>Id dari angka JSON (bulat) atau teks angka; "Level 1" bukan id.</summary>
        private static bool TryLong(object v, out long n) {
            n = 0;
            if (v is long) { n = (long)v; return true; }
            if (v is int) { n = (int)v; return true; }
            if (v is double) {
                var d = (double)v;
                // The value must be whole and within ±9e15, which stays below 2^53 (about
                // 9.007e15), where doubles hold whole numbers exactly.
                if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d) || Math.Abs(d) > 9.0e15) return false;
                n = (long)d;
                return true;
            }
            var s = v as string;
            // Text such as " 12345 " parses after trimming; "Level 1" fails.
            return s != null && long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        private static List<long> Ids(Dictionary<string, object> a, string k, int max) {
            // A single bare id is refused; 'k' must be a list.
            var l = Json.Get(a, k) as List<object>;
            if (l == null) throw new Oops("Isi '" + k + "' dengan daftar id elemen (angka).");
            // The count is checked before any item is parsed.
            if (l.Count > max) throw new Oops("Paling banyak " + max + " id di '" + k + "' sekali panggil.");
            var hasil = new List<long>();
            foreach (var x in l) {
                long n;
                // The first bad item aborts the whole call instead of being skipped.
                if (!TryLong(x, out n)) throw new Oops("'" + k + "' harus berisi id elemen (angka bulat), dapat: " + Json.Write(x));
                hasil.Add(n);
            }
            return hasil;
        }

        private static ElementId Eid(long n) { return Util.NewEid(n); }

        private static long Id(ElementId id) { return Util.Eid(id); }

        /// <summary>Elemen berjenis T dari id di argumen 'nama'.</summary>
        private static T Elemen<T>(Document doc, object v, string nama) where T : Element {
            long id;
            if (!TryLong(v, out id)) throw new Oops("'" + nama + "' harus id elemen (angka), dapat: " + Json.Write(v));
            var e = doc.GetElement(Eid(id));
            if (e == null) throw new Oops("'" + nama + "' " + id + " tidak ditemukan di dokumen aktif.");
            var t = e as T;
            // The error names the element's actual type, to help correct the id.
            if (t == null) throw new Oops("'" + nama + "' " + id + " bukan " + typeof(T).Name + " (melainkan " + e.GetType().Name + ").");
            return t;
        }

        // ===== pembantu model =====

        /// <summary>OST_... atau nama bawaannya (Walls), atau nama kategori di dokumen ini.</summary>
        private static ElementId Kategori(Document doc, string cat) {
            var s = (cat ?? "").Trim();
            if (s.Length == 0) throw new Oops("Isi kategori, mis. OST_Walls.");
            BuiltInCategory bic;
            // The name is tried as given and then with the OST_ prefix, ignoring case, so "walls"
            // matches OST_Walls. IsDefined rejects numeric text that TryParse would accept as any
            // integer.
            foreach (var nama in new[] { s, "OST_" + s })
                if (Enum.TryParse(nama, true, out bic) && Enum.IsDefined(typeof(BuiltInCategory), bic))
                    return new ElementId(bic);
            // The fallback compares against category names as this document shows them.
            foreach (Category c in doc.Settings.Categories)
                if (string.Equals(c.Name, s, StringComparison.OrdinalIgnoreCase)) return c.Id;
            throw new Oops("Kategori '" + cat + "' tidak dikenal; pakai nama OST_..., mis. OST_Walls, atau nama kategori seperti di Revit.");
        }

        private static FilteredElementCollector Kumpulan(Document doc, bool viewOnly) {
            // Without viewOnly the collector covers the whole document, including types.
            if (!viewOnly) return new FilteredElementCollector(doc);
            if (doc.ActiveView == null) throw new Oops("Tidak ada view aktif untuk view_only.");
            return new FilteredElementCollector(doc, doc.ActiveView.Id);
        }

        // Parameter instance dulu, lalu parameter tipenya.
        private static Parameter Param(Document doc, Element e, string nama) {
            return string.IsNullOrEmpty(nama) ? null : Util.FindParam(e, doc, nama);
        }

        /// <summary>Nilai parameter seperti tampil di palet Properties; null bila tak bernilai.</summary>
        private static string Nilai(Document doc, Parameter p) {
            if (p == null || !p.HasValue) return null;
            switch (p.StorageType) {
                case StorageType.String:
                    return p.AsString();
                case StorageType.Double:
                    // The unit-formatted display text is used first; the raw internal number is
                    // the fallback when no display form exists.
                    return p.AsValueString() ?? p.AsDouble().ToString(CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    // An ElementId parameter falls back from display text to the referenced
                    // element's name, and then to the bare id number.
                    var teks = p.AsValueString();
                    if (!string.IsNullOrEmpty(teks)) return teks;
                    var id = p.AsElementId();
                    var e = id == null ? null : doc.GetElement(id);
                    return e != null ? e.Name : Id(id).ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>{id, name, category, family, type, level}: teks, supaya bisa disaring dan dikelompokkan.</summary>
        private static Dictionary<string, object> Ringkas(Document doc, Element e) {
            var r = new Dictionary<string, object> { { "id", Id(e.Id) } };
            string nama = null;
            // The Name getter can throw for some elements; name then stays null instead of failing
            // the whole query.
            try { nama = e.Name; } catch { }
            r["name"] = nama;
            if (e.Category != null) r["category"] = e.Category.Name;
            // A type describes itself, and an instance looks up its type; an element without a
            // type gets no family or type keys.
            var jenis = e as ElementType ?? doc.GetElement(e.GetTypeId()) as ElementType;
            if (jenis != null) {
                r["family"] = jenis.FamilyName;
                r["type"] = jenis.Name;
            }
            var lv = Util.LevelName(e, doc);
            if (!string.IsNullOrEmpty(lv)) r["level"] = lv;
            return r;
        }

        /// <summary>Semua parameter seperti urutan di Properties: 'value' tampilan, 'raw' satuan internal.</summary>
        private static object DaftarParameter(Document doc, Element e) {
            var hasil = new List<object>();
            foreach (Parameter p in e.GetOrderedParameters()) {
                var d = new Dictionary<string, object> {
                    { "name", p.Definition.Name },
                    { "value", Nilai(doc, p) },
                };
                if (p.HasValue) {
                    // 'raw' is in internal units, for example feet for lengths; string parameters
                    // get no 'raw' because 'value' already holds it.
                    if (p.StorageType == StorageType.Double) d["raw"] = p.AsDouble();
                    else if (p.StorageType == StorageType.Integer) d["raw"] = p.AsInteger();
                    else if (p.StorageType == StorageType.ElementId) d["raw"] = Id(p.AsElementId());
                }
                d["storage"] = p.StorageType.ToString();
                if (p.IsReadOnly) d["read_only"] = true;
                hasil.Add(d);
            }
            return hasil;
        }

        /// <summary>Semua kunci 'where' harus cocok: kunci ringkasan (name, type, family, level,
        /// category, id) atau nama parameter; dibandingkan sebagai teks tampilan, tanpa beda huruf
        /// besar/kecil. null berarti kosong atau tidak ada.</summary>
        private static bool Cocok(Document doc, Element e, Dictionary<string, object> ring, Dictionary<string, object> where) {
            foreach (var kv in where) {
                object ada;
                // Summary keys take precedence over parameters, so where {"name": …} compares the
                // element name, not a parameter called Name.
                var nyata = ring.TryGetValue(kv.Key, out ada)
                    ? Convert.ToString(ada, CultureInfo.InvariantCulture)
                    : Nilai(doc, Param(doc, e, kv.Key));
                // Booleans become Yes/No to match the display text of yes/no parameters, and
                // numbers use invariant text, so 3 becomes "3".
                var mau = kv.Value == null ? null
                    : kv.Value is bool ? ((bool)kv.Value ? "Yes" : "No")
                    : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                // Null and empty both trim to "", so where {"level": null} matches elements that
                // have no level.
                if (!string.Equals((nyata ?? "").Trim(), (mau ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
    }
}
