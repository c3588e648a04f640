/*
 * Handles tool requests that arrive as parsed JSON argument dictionaries, changes or reads a Revit
 * document, and returns plain dictionaries and lists for the caller. TambahGeometri creates and
 * deletes family forms in one transaction and keeps a result row for each item. JalankanKode
 * compiles a C# snippet, runs it with or without a wrapping transaction, converts its return value
 * with Aman and logs each run through CatatKode. Transaksi gives other editing tools one
 * SubTransaction per item, so a failing item does not undo the others. The remaining helpers
 * convert millimetre lists to feet, look up levels, types, views and links by id or name, and
 * describe where an element is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel.Konektor {
    internal static partial class Tools {
        /// <summary>
        /// Needs an editable family document. Forms and meshes come from the arguments or from the
        /// .json file named by 'file'. Every form or mesh gets its own result row, and a failure is
        /// written into that row instead of stopping the batch. Deletions and creations are
        /// committed or rolled back together.
        /// </summary>
        private static object TambahGeometri(Document doc, Dictionary<string, object> a) {
            if (!doc.IsFamilyDocument) throw new Oops(
                "Dokumen aktif bukan family. Buka family dulu, atau buat lewat revit_new_family.");
            if (doc.IsReadOnly) throw new Oops("Dokumen aktif read-only, tidak bisa diubah.");

            // When 'file' is given, src replaces the arguments for forms and meshes only;
            // delete_ids and save are still read from a.
            var src = a;
            var file = Str(a, "file");
            if (!string.IsNullOrEmpty(file)) {
                if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                    throw new Oops("'file' harus path berkas .json yang ada: " + file);
                src = Json.Parse(File.ReadAllText(file, Utf8)) as Dictionary<string, object>;
                if (src == null) throw new Oops("Isi berkas bukan objek JSON {\"extrusions\": [...], \"meshes\": [...]}.");
            }

            // "extrusions" dipertahankan supaya contoh yang sudah ada tetap jalan.
            var extrs = Json.Get(src, "forms") as List<object>
                     ?? Json.Get(src, "extrusions") as List<object>
                     ?? new List<object>();
            var meshes = Json.Get(src, "meshes") as List<object> ?? new List<object>();
            // delete_ids is parsed only when the key is present, so a missing key gives an empty
            // list.
            var deletes = Json.Get(a, "delete_ids") == null ? new List<long>() : Ids(a, "delete_ids", 5000);
            // An empty request is rejected before any transaction is opened.
            if (extrs.Count + meshes.Count + deletes.Count == 0)
                throw new Oops("Tidak ada yang dikerjakan: isi forms (atau extrusions), meshes, file, atau delete_ids.");
            if (extrs.Count > 5000 || meshes.Count > 500) throw new Oops("Paling banyak 5000 form dan 500 mesh sekali panggil.");

            // hasil holds one row per requested form or mesh, in input order. dibuat pairs each
            // row that produced an element with that element, so later steps write into the same
            // dictionary that is already in hasil.
            var hasil = new List<object>();
            var dibuat = new List<KeyValuePair<Dictionary<string, object>, Element>>();
            var skip = new List<object>();
            int dihapus = 0;
            bool commit = false;
            List<object> gabungan = null;

            using (var t = new Transaction(doc, "MCP: Add geometry")) {
                t.Start();

                // Deletion runs before creation. Only ids that resolve to a GenericForm are
                // deleted; any other id, including one with no element, is returned as
                // not_deleted.
                var habis = new List<ElementId>();
                foreach (var n in deletes) {
                    var e = doc.GetElement(Eid(n));
                    if (e is GenericForm) habis.Add(e.Id); else skip.Add(n);
                }
                if (habis.Count > 0) { doc.Delete(habis); dihapus = habis.Count; }

                // One loop covers both lists: indices below extrs.Count are forms and the rest are
                // meshes. With 3 forms and 2 meshes, i = 4 gives mesh ix 1. Each list restarts
                // "index" at 0, and "kind" tells the rows apart.
                for (int i = 0; i < extrs.Count + meshes.Count; i++) {
                    var isExtr = i < extrs.Count;
                    int ix = isExtr ? i : i - extrs.Count;
                    var g = new Dictionary<string, object>();
                    var jenis = "mesh";
                    g["index"] = ix;
                    var m = (isExtr ? extrs[ix] : meshes[ix]) as Dictionary<string, object>;
                    // A form's kind is its lowercased "type", defaulting to "extrusion"; a
                    // non-object item still gets "extrusion" so its error row has a kind. Meshes
                    // are always "mesh".
                    if (isExtr) jenis = m == null ? "extrusion"
                        : (((Json.Get(m, "type") as string) ?? "extrusion").ToLowerInvariant());
                    g["kind"] = jenis;
                    var nama = Json.Get(m, "name");
                    if (nama != null) g["name"] = nama;
                    var join = m == null ? null : Json.Get(m, "join") as string;
                    if (!string.IsNullOrEmpty(join)) g["join"] = join;
                    // Oops messages are kept as written; any other exception is prefixed with its
                    // type name.
                    try {
                        if (m == null) throw new Oops("Tiap item harus objek JSON.");
                        Element elem = isExtr ? Bentuk(doc, m, jenis) : MeshSolid(doc, m);
                        g["id"] = Id(elem.Id);
                        dibuat.Add(new KeyValuePair<Dictionary<string, object>, Element>(g, elem));
                    } catch (Oops err) {
                        g["error"] = err.Message;
                    } catch (Exception ex) {
                        g["error"] = ex.GetType().Name + ": " + ex.Message;
                    }
                    hasil.Add(g);
                }

                // With nothing created and nothing deleted the transaction is rolled back, and
                // commit stays false.
                if (dibuat.Count == 0 && dihapus == 0) { t.RollBack(); }
                else {
                    // Regenerate so the new forms are up to date before IsSolid is read and Gabung
                    // runs.
                    doc.Regenerate();
                    var voids = new List<GenericForm>();
                    var jgrup = new Dictionary<string, List<GenericForm>>();
                    // Only GenericForm results take part. Forms with the same join name are
                    // grouped, and non-solid forms are flagged as void.
                    foreach (var p in dibuat) {
                        var bForm = p.Value as GenericForm;
                        if (bForm == null) continue;
                        var j = p.Key.ContainsKey("join") ? p.Key["join"] as string : null;
                        if (!string.IsNullOrEmpty(j)) {
                            if (!jgrup.ContainsKey(j)) jgrup[j] = new List<GenericForm>();
                            jgrup[j].Add(bForm);
                        }
                        if (!bForm.IsSolid) { p.Key["void"] = true; voids.Add(bForm); }
                    }
                    // Gabung runs only when there are voids or join groups; its result is reported
                    // only after a successful commit.
                    if (voids.Count > 0 || jgrup.Count > 0) gabungan = Gabung(doc, voids, jgrup);
                    // A second regenerate after combining, so the bounding boxes and volumes read
                    // next show the combined shapes.
                    doc.Regenerate();
                    foreach (var p in dibuat) {
                        p.Key["bbox_mm"] = Bbox(p.Value);            // dibaca sebelum commit
                        var bForm = p.Value as GenericForm;
                        // Voids get no volume; solid forms and elements that are not forms do.
                        if (bForm == null || bForm.IsSolid) p.Key["volume_m3"] = VolumeM3(p.Value);
                    }
                    // commit is true only when Commit reports Committed.
                    commit = t.Commit() == TransactionStatus.Committed;
                }
            }

            if (!commit) foreach (var p in dibuat) p.Key.Remove("id");   // ElementId tak berlaku lagi

            // Revit kadang baru menolak geometrinya saat commit: profil yang menyeberang
            // atau menyentuh sumbu revolve, sweep terlipat, profil berpotongan sendiri.
            // Bentuk itu tak ada lagi di model, jadi id-nya dikabarkan padam — laporkan.
            int gagalSimpan = 0;
            // Rows whose element did not survive the commit move from the created count to the
            // failed count.
            if (commit) foreach (var p in dibuat)
                if (!p.Value.IsValidObject) {
                    gagalSimpan++;
                    p.Key.Remove("id"); p.Key.Remove("bbox_mm"); p.Key.Remove("volume_m3");
                    p.Key["error"] =
                        "Revit menghapus bentuk ini saat commit: geometrinya tidak sah (mis. profil revolve " +
                        "menyeberang/menyentuh sumbu tidak persis, sweep terlipat, profil berpotongan sendiri).";
                }

            // created and failed are derived counts. With 10 items, 8 built and 1 dropped at
            // commit: created 7, failed 2 + 1 = 3. deleted counts only when committed.
            var r = new Dictionary<string, object> {
                { "committed", commit },
                { "created", commit ? dibuat.Count - gagalSimpan : 0 },
                { "failed", hasil.Count - dibuat.Count + gagalSimpan },
                { "deleted", commit ? dihapus : 0 }
            };
            if (skip.Count > 0) r["not_deleted"] = skip;
            if (commit && gabungan != null) r["combinations"] = gabungan;
            // Saving is tried only after a successful commit; a family with an empty PathName is
            // not saved, and a message is returned instead.
            if (commit && Bool(a, "save")) {
                if (string.IsNullOrEmpty(doc.PathName)) r["saved"] = "Family belum pernah disimpan; simpan manual (Save As).";
                else { doc.Save(); r["saved"] = doc.PathName; }
            }
            r["results"] = hasil;
            return r;
        }

        /// <summary>
        /// Compiles the snippet, then calls the static method Jalan on type KodeAi with (active
        /// document, UI document, application). With no_transaction the snippet runs unwrapped and
        /// manages its own transactions; otherwise it runs inside one transaction that is rolled
        /// back if it throws. Every outcome is logged with CatatKode.
        /// </summary>
        private static object JalankanKode(UIApplication app, Dictionary<string, object> a) {
            var code = Str(a, "code");
            if (string.IsNullOrWhiteSpace(code)) throw new Oops("'code' kosong.");
            // Code is capped at 200000 characters.
            if (code.Length > 200000) throw new Oops("'code' terlalu panjang.");
            bool noTag = Bool(a, "no_transaction");
            var ui = UiDok(app, a);
            var aktif = ui == null ? null : ui.Document;
            // An open document is required unless no_transaction is set; in that mode aktif may be
            // null and is passed to the snippet as null.
            if (aktif == null && !noTag)
                throw new Oops("Belum ada dokumen terbuka. Pakai no_transaction=true kalau kodenya membuka/membuat dokumen sendiri.");

            string galat;
            byte[] dll = KompilerKode.Kompilasi(code, out galat);
            // A compile failure is logged before the exception is thrown.
            if (dll == null) { CatatKode(aktif, code, "COMPILE ERROR: " + galat); throw new Oops("Compile failed (C# 5):\n" + galat); }
            // The compiled assembly must contain type KodeAi with a method Jalan; the null target
            // means it is invoked as static with the three arguments in arg.
            var metode = Assembly.Load(dll).GetType("KodeAi").GetMethod("Jalan");
            var arg = new object[] { aktif, ui, app };

            var info = new Dictionary<string, object>();
            object hasil;
            try {
                if (noTag) {
                    hasil = metode.Invoke(null, arg);
                    info["committed"] = null;
                } else {
                    var peredam = new Peredam();
                    using (var t = new Transaction(aktif, "MCP: Run code")) {
                        // Peredam collects Revit failures raised during this transaction; its
                        // lists are reported after the transaction closes.
                        t.SetFailureHandlingOptions(
                            t.GetFailureHandlingOptions().SetFailuresPreprocessor(peredam).SetClearAfterRollback(true));
                        t.Start();
                        // The snippet may end the transaction itself, so rollback is attempted
                        // only while it is still open; the exception is rethrown to the outer
                        // handler.
                        try { hasil = metode.Invoke(null, arg); }
                        catch { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); throw; }
                        // If the snippet already ended the transaction, no commit is attempted and
                        // committed is false.
                        info["committed"] = t.HasStarted() && !t.HasEnded()
                            && t.Commit() == TransactionStatus.Committed;
                    }
                    if (peredam.Galat.Count > 0) info["revit_errors"] = peredam.Galat;
                    if (peredam.Peringatan.Count > 0) info["revit_warnings"] = peredam.Peringatan;
                }
            } catch (Exception ex) {
                // Pesan unwraps the TargetInvocationException added by reflection, so the
                // snippet's own message is reported.
                var pesan = Pesan(ex);
                CatatKode(aktif, code, "ERROR: " + pesan);
                throw new Oops((noTag ? "Code threw (no_transaction: changes it already committed stay in the model): " : "Code threw, changes rolled back: ") + pesan);
            }
            // The return value is converted after the transaction has closed, so an element
            // removed by rollback or commit shows as "(element no longer exists)".
            info["result"] = Aman(hasil, 0);
            CatatKode(aktif, code, "OK committed=" + Json.Write(info["committed"]));
            return info;
        }

        // Hasil script biasa: kamus, daftar, angka, teks. Elemen Revit diubah jadi id/nama,
        // titik jadi [ft -> mm]. Pohon besar dipangkas, bukan dicetak utuh.
        private static object Aman(object v, int dalam) {
            // Strings are handled here, before the IEnumerable check, so they are not split into
            // characters. Numeric types not listed here, such as decimal, fall through to
            // ToString.
            if (v == null || v is string || v is bool || v is double || v is float || v is int || v is long) return v;
            var idv = v as ElementId; if (idv != null) return Id(idv);
            var e = v as Element;
            if (e != null) {
                if (!e.IsValidObject) return "(element no longer exists)";
                return new Dictionary<string, object>{
                    { "id", Id(e.Id) }, { "name", e.Name },
                    { "category", e.Category == null ? (object)null : e.Category.Name } };
            }
            var pt = v as XYZ;
            if (pt != null) return new List<object>{ pt.X * MM_PER_FT, pt.Y * MM_PER_FT, pt.Z * MM_PER_FT };
            // Collections are expanded only while dalam is below 4. A collection nested deeper
            // becomes its ToString text.
            if (dalam < 4) {
                var kamus = v as System.Collections.IDictionary;
                if (kamus != null) {
                    var o = new Dictionary<string, object>();
                    // Keys are turned into strings, so two keys with the same text keep only the
                    // last value.
                    foreach (DictionaryEntry z in kamus) o[Convert.ToString(z.Key)] = Aman(z.Value, dalam + 1);
                    return o;
                }
                // IDictionary is tested first because a dictionary is enumerable as well.
                var daftar = v as System.Collections.IEnumerable;
                if (daftar != null) {
                    var o = new List<object>();
                    foreach (var z in daftar) {
                        // A list of 5000 items returns 2000 converted items plus this marker, 2001
                        // entries in all.
                        if (o.Count == 2000) { o.Add("... truncated at 2000 items"); break; }
                        o.Add(Aman(z, dalam + 1));
                    }
                    return o;
                }
            }
            return v.ToString();
        }

        /// <summary>
        /// Appends each run to kode.log under LocalApplicationData\Rennovel\mcp. A file over 2 MB
        /// is deleted first, so the log starts again rather than growing. Every exception is
        /// swallowed, so logging never changes the result of the tool call.
        /// </summary>
        private static void CatatKode(Document doc, string kode, string hasil) {
            try {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rennovel", "mcp");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "kode.log");
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024) File.Delete(path);
                File.AppendAllText(path,
                    "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + (doc == null ? "(no document)" : doc.Title) + " | " + hasil + "\r\n"
                    + kode + "\r\n\r\n", Encoding.UTF8);
            } catch { }
        }

        // Buka TargetInvocationException sampai ke penyebabnya, dan sebut jenisnya kecuali Oops.
        private static string Pesan(Exception x) {
            while (x is TargetInvocationException && x.InnerException != null) x = x.InnerException;
            // The loop stops at a TargetInvocationException with no inner exception and reports
            // that wrapper itself.
            return x is Oops ? x.Message : (x.GetType().Name + ": " + x.Message);
        }

        /// <summary>
        /// A missing or non-list value gives an empty list; a list longer than max is rejected.
        /// </summary>
        private static List<object> Daftar(Dictionary<string, object> a, string k, int max) {
            var l = Json.Get(a, k) as List<object>;
            if (l == null) return new List<object>();
            if (l.Count > max) throw new Oops("Paling banyak " + max + " item di '" + k + "' sekali panggil.");
            return l;
        }

        /// <summary>
        /// Rejects anything that is not a JSON object and includes the value in the message.
        /// </summary>
        private static Dictionary<string, object> Obj(object o) {
            var d = o as Dictionary<string, object>;
            if (d == null) throw new Oops("Tiap item harus objek JSON, dapat: " + Json.Write(o));
            return d;
        }

        // Cara kerja umum semua alat ubah: setiap item disimpan lewat SubTransaction sendiri,
        // sehingga item yang gagal tak mengganggu yang lain.
        private static Dictionary<string, object> Transaksi(Document doc, string nama, int jumlah, Action<int, Dictionary<string, object>> kerja) {
            // kerja gets the item index and that item's result row. If it stores a long under
            // "id", the element is checked again after commit.
            if (doc.IsReadOnly) throw new Oops("Dokumen aktif read-only, tidak bisa diubah.");
            // Dokumen link tidak bisa diubah dari host.
            if (doc.IsLinked) throw new Oops("Dokumen link tidak bisa diubah dari host.");

            var hasil = new List<Dictionary<string, object>>();
            int ok = 0;
            bool commit = false;
            var peredam = new Peredam();
            using (var t = new Transaction(doc, nama)) {
                // Peredam menampung peringatan dan error Revit selama transaksi.
                t.SetFailureHandlingOptions(
                    t.GetFailureHandlingOptions().SetFailuresPreprocessor(peredam).SetClearAfterRollback(true));
                t.Start();
                for (int i = 0; i < jumlah; i++) {
                    var r = new Dictionary<string, object>();
                    r["index"] = i;
                    using (var s = new SubTransaction(doc)) {
                        s.Start();
                        // ok counts only items whose SubTransaction committed; a failed item loses
                        // any "id" it had set.
                        try { kerja(i, r); s.Commit(); r["ok"] = true; ok++; }
                        catch (Exception ex) { if (s.HasStarted() && !s.HasEnded()) s.RollBack(); r["ok"] = false; r["error"] = Pesan(ex); r.Remove("id"); }
                    }
                    hasil.Add(r);
                }
                // The outer transaction is rolled back when no item succeeded.
                if (ok == 0) t.RollBack(); else commit = t.Commit() == TransactionStatus.Committed;
            }

            // SubTransaction yang lulus mengandalkan transaksi luar; kalau transaksi luar batal,
            // perubahannya ikut batal. Laporkan jujur, bukan "ok: true" sementara.
            if (!commit)
                foreach (var r in hasil)
                    if (r["ok"] is bool && (bool)r["ok"]) { r["ok"] = false; r["error"] = "tidak disimpan (transaksi batal)"; r.Remove("id"); }

            // Sub-transaksi lulus ditarik balik diam-diam oleh proses gagal-transaksi Revit;
            // laporkan itu, bukan "ok: true" atau "not found" yang membingungkan.
            if (commit)
                foreach (var r in hasil) {
                    object idObj;
                    // A row is demoted when its recorded id no longer resolves after commit. ok is
                    // lowered so "done" counts only the survivors. The message joins every error
                    // Peredam collected, not only this item's.
                    if (r["ok"] is bool && (bool)r["ok"] && r.TryGetValue("id", out idObj) && idObj is long
                        && doc.GetElement(Eid((long)idObj)) == null) {
                        r["ok"] = false; r.Remove("id"); ok--;
                        r["error"] = "Revit menghapusnya saat menyimpan: " + string.Join(" | ", peredam.Galat.ToArray());
                    }
                }
            // With 5 items, 3 ok and 1 removed at commit: done 2, failed 3. Without a commit, done
            // is 0 and every item counts as failed.
            var res = new Dictionary<string, object> {
                { "committed", commit }, { "done", commit ? ok : 0 }, { "failed", hasil.Count - (commit ? ok : 0) } };
            if (peredam.Galat.Count > 0) res["revit_errors"] = peredam.Galat;
            if (peredam.Peringatan.Count > 0) res["revit_warnings"] = peredam.Peringatan;
            res["results"] = hasil.Cast<object>().ToList();
            return res;
        }

        /// <summary>x dan y wajib, z opsional; default z dipilih pemanggil.</summary>
        private static XYZ Xy(object o, double zDef, string nama) {
            // Every entry must be a double. x and y are millimetres divided by MM_PER_FT. zDef is
            // used as given, so the caller must pass it in feet.
            var l = o as List<object>;
            if (l == null || (l.Count != 2 && l.Count != 3) || l.Any(v => !(v is double)))
                throw new Oops("'" + nama + "' harus [x, y] atau [x, y, z] dalam mm, dapat: " + Json.Write(o));
            return new XYZ((double)l[0] / MM_PER_FT, (double)l[1] / MM_PER_FT,
                           l.Count == 3 ? (double)l[2] / MM_PER_FT : zDef);
        }

        /// <summary>
        /// Converts feet to millimetres, rounded to 0.1 mm per axis.
        /// </summary>
        private static List<double> Mm(XYZ p) => new List<double> {
            Math.Round(p.X * MM_PER_FT, 1), Math.Round(p.Y * MM_PER_FT, 1), Math.Round(p.Z * MM_PER_FT, 1) };

        // Kebanyakan elemen memakai LocationPoint/LocationCurve; Grid dan ReferencePlane
        // dibaca lewat kelasnya, level ditambah elevasinya.
        private static void Letak(Element e, Dictionary<string, object> r) {
            // A curve comes from LocationCurve, then from a Grid, then from a reference plane's
            // bubble and free ends. It is skipped when those ends coincide, since a bound line
            // cannot have zero length.
            var lp = e.Location as LocationPoint;
            var lc = e.Location as LocationCurve;
            var rp = e as ReferencePlane;
            Curve c = lc != null ? lc.Curve
                 : e is Grid ? ((Grid)e).Curve
                 : (rp == null || rp.BubbleEnd.IsAlmostEqualTo(rp.FreeEnd)) ? null
                 : Autodesk.Revit.DB.Line.CreateBound(rp.BubbleEnd, rp.FreeEnd);
            if (lp != null) {
                r["location_mm"] = Mm(lp.Point);
                // A failing Rotation read only leaves out rotation_deg.
                try { r["rotation_deg"] = Math.Round(lp.Rotation * 180.0 / Math.PI, 3); } catch { }
            }
            else if (c != null && c.IsBound) { r["start_mm"] = Mm(c.GetEndPoint(0)); r["end_mm"] = Mm(c.GetEndPoint(1)); }
            if (e is Level) r["elevation_mm"] = Math.Round(((Level)e).ProjectElevation * MM_PER_FT, 1);
            var bb = Bbox(e);
            if (bb != null) r["bbox_mm"] = bb;
        }

        private static View ViewDari(Document doc, Dictionary<string, object> a) {
            // Without view_id the active view is used, and its absence is an error.
            if (Json.Get(a, "view_id") == null) {
                if (doc.ActiveView == null) throw new Oops("Tidak ada view aktif; isi view_id.");
                return doc.ActiveView;
            }
            return Elemen<View>(doc, Json.Get(a, "view_id"), "view_id");
        }

        /// <summary>
        /// Matches by numeric id first, then by exact name ignoring case, then by a substring
        /// match, but only if that match is unique. "Level" against "Level 1" and "Level 2" matches
        /// twice and throws; the error lists up to 40 names.
        /// </summary>
        private static T Temukan<T>(IEnumerable<T> semua, object v, Func<T, string> nama, string jenis) where T : Element {
            var daftar = semua.ToList();
            long id;
            if (TryLong(v, out id)) {
                var x = daftar.FirstOrDefault(e => Id(e.Id) == id);
                if (x != null) return x;
            }
            var s = v as string;
            if (!string.IsNullOrEmpty(s)) {
                var tepat = daftar.FirstOrDefault(e => string.Equals(nama(e), s, StringComparison.OrdinalIgnoreCase));
                if (tepat != null) return tepat;
                var mirip = daftar.Where(e => (nama(e) ?? "").IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (mirip.Count == 1) return mirip[0];
            }
            throw new Oops(jenis + " '" + ((v as string) ?? Json.Write(v)) + "' tidak ditemukan. Ada: "
                + string.Join(", ", daftar.Take(40).Select(nama).ToArray()) + (daftar.Count > 40 ? ", ..." : ""));
        }

        private static Level LevelDari(Document doc, object v) {
            if (v == null) throw new Oops("Isi 'level' (nama atau id level).");
            return Temukan(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>(), v, e => e.Name, "Level");
        }

        // Dicari lewat id atau "Family: Tipe"; tanpa nilai, pakai default bila ada.
        private static ElementId TipeDari(Document doc, Type kelas, object v, ElementId def, string jenis) {
            // A null value falls back to def, which must be a valid id.
            if (v == null) {
                if (def == null || def == ElementId.InvalidElementId) throw new Oops("Isi tipe " + jenis + ".");
                return def;
            }
            // Types are matched on "FamilyName: Name" text or by id.
            return ((Element)Temukan(new FilteredElementCollector(doc).OfClass(kelas).Cast<ElementType>(),
                v, x => x.FamilyName + ": " + x.Name, "Tipe " + jenis)).Id;
        }

        /// <summary>
        /// Dokumen link bila 'link' diisi; selain itu dokumen host.
        /// </summary>
        private static Document Taut(Document doc, Dictionary<string, object> a) {
            // With no 'link' the host document is returned; otherwise the link instance is matched
            // by its document title, or by its instance name when unloaded, and an unloaded link
            // is rejected.
            var l = Json.Get(a, "link");
            if (l == null) return doc;
            if (Bool(a, "view_only")) throw new Oops("view_only tidak bisa digabung dengan link; baca link tanpa view_only.");
            var link = Temukan(new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>(),
                l, x => { var dok = x.GetLinkDocument(); return dok == null ? x.Name : dok.Title; }, "Link");
            var ld = link.GetLinkDocument();
            if (ld == null) throw new Oops("Link '" + link.Name + "' belum dimuat (unloaded). Muat dulu di Manage Links.");
            return ld;
        }
    }
}
