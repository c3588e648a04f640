/*
 * Handlers that read and change a Revit document for a request held in a Dictionary<string,
 * object>. They read element and type parameters, read or replace the canvas selection, write
 * parameter values in one transaction, read the body cells of a schedule, save a new family file
 * from a template, and build family-editor solids or voids from millimetre point lists. Each
 * handler returns plain dictionaries and lists, and reports bad input by throwing Oops with a
 * message. For geometry, Uv and TitikUv map [u, v] pairs onto an axis plane, Kurva turns point
 * lists into lines and arcs, Larik and Loops wrap them into Revit curve arrays, and Bentuk passes
 * those to the FamilyCreate methods. Ubah opens its own transaction; Bentuk opens none itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel.Konektor {

    internal static partial class Tools {

        /// <summary>Parameter setiap id (paling banyak 50), bernilai kalau ada. Dengan
        /// include_type=true parameter tipenya ikut disertakan.</summary>
        private static object ParameterElemen(Document doc, Dictionary<string, object> a) {
            // include_type is read once and decides, for every id, whether the element's type is
            // also looked up.
            bool tipe = Bool(a, "include_type");
            List<object> keluaran = new List<object>();
            foreach (long id in Ids(a, "ids", 50)) {
                Element e = doc.GetElement(Eid(id));
                // A missing id does not stop the batch; it adds an entry with only id and error,
                // so the output keeps one entry per requested id, in request order.
                if (e == null) {
                    keluaran.Add(new Dictionary<string, object> {
                        { "id", id },
                        { "error", "Elemen tidak ditemukan di dokumen aktif." },
                    });
                    continue;
                }
                Dictionary<string, object> item = Ringkas(doc, e);
                item["parameters"] = DaftarParameter(doc, e);
                if (tipe) {
                    // When the element has no type element, the lookup gives null and type_id and
                    // type_parameters are simply left out of that entry.
                    Element jenis = doc.GetElement(e.GetTypeId());
                    if (jenis != null) {
                        item["type_id"] = Id(jenis.Id);
                        item["type_parameters"] = DaftarParameter(doc, jenis);
                    }
                }
                keluaran.Add(item);
            }
            return keluaran;
        }

        // ===== seleksi =====

        /// <summary>Seleksi aktif di kanvas. Tak menyentuh dokumen — tak butuh transaksi.</summary>
        private static object Pilihan(Document doc, UIDocument ui) {
            // count reports the whole selection even when the element list is cut short below.
            var terpilih = ui.Selection.GetElementIds();
            var elemen = new List<object>();
            foreach (var idn in terpilih) {
                // With 800 elements selected, count is 800 but elements holds at most 500, and
                // fewer if some ids no longer resolve.
                if (elemen.Count >= 500) break;
                Element e = doc.GetElement(idn);
                if (e != null) elemen.Add(Ringkas(doc, e));
            }
            return new Dictionary<string, object> {
                { "count", terpilih.Count },
                { "elements", elemen },
            };
        }

        /// <summary>Sorot sebuah set elemen di kanvas. Daftar kosong menghapus seleksi — tak ada
        /// yang diubah. zoom: tampilkan elemen terpilih di tampilan.</summary>
        private static object Pilihkan(Document doc, UIDocument ui, Dictionary<string, object> a) {
            var b = new List<ElementId>();
            var tak = new List<object>();
            // Ids that do not resolve go to not_found and are never passed to SetElementIds.
            foreach (long id in Ids(a, "ids", 5000)) {
                ElementId eid = Eid(id);
                if (doc.GetElement(eid) == null) tak.Add(id);
                else b.Add(eid);
            }
            // This replaces the whole selection, so an empty b clears whatever was selected
            // before.
            ui.Selection.SetElementIds(b);
            // ShowElements is skipped when no valid id remains, because there is nothing to bring
            // into view.
            if (Bool(a, "zoom") && b.Count > 0) {
                ui.ShowElements(b);
            }
            return new Dictionary<string, object> {
                { "selected", b.Count },
                { "not_found", tak },
            };
        }

        /// <summary>
        /// Ubah parameter elemen dalam satu Transaction. changed = jumlah perubahan yang berhasil,
        /// hanya bila transaksinya benar-benar tersimpan.
        /// </summary>
        private static object Ubah(Document doc, Dictionary<string, object> a) {
            // All request-level checks run before the transaction starts, so a malformed call
            // never opens one.
            if (!(Json.Get(a, "changes") is List<object> daftar) || daftar.Count == 0)
                throw new Oops("Isi 'changes' dengan daftar {id, parameter, value}.");
            if (daftar.Count > 5000) throw new Oops("Paling banyak 5000 perubahan sekali panggil.");
            if (doc.IsReadOnly) throw new Oops("Dokumen aktif read-only, tidak bisa diubah.");

            var hasil = new List<object>();
            int ok = 0;
            bool dilepas = false;

            // Every change shares this one transaction, and each change's failure is caught per
            // item, so one bad entry does not stop the others.
            using (Transaction t = new Transaction(doc, "MCP: Set parameters")) {
                t.Start();
                foreach (object mentah in daftar) {
                    var b = mentah as Dictionary<string, object>;
                    var item = new Dictionary<string, object>();
                    try {
                        if (b == null) throw new Oops("Tiap perubahan harus objek {id, parameter, value}.");
                        if (!TryLong(Json.Get(b, "id"), out long id))
                            throw new Oops("'id' kosong atau tidak sah.");
                        string pnama = Json.Get(b, "parameter") as string;
                        // id and parameter are stored before any lookup, so an error entry still
                        // identifies which change failed.
                        item["id"] = id;
                        item["parameter"] = pnama;

                        Element e = doc.GetElement(Eid(id));
                        if (e == null) throw new Oops("Elemen tidak ditemukan.");
                        // LookupParameter searches only the instance's parameters by name; a type
                        // parameter needs the type element's id, as the error text says.
                        Parameter p = string.IsNullOrEmpty(pnama) ? null : e.LookupParameter(pnama);
                        if (p == null) throw new Oops($"Parameter '{pnama}' tidak ada di elemen ini. Kalau itu parameter type, pakai type_id dari revit_get_element_parameters (include_type=true).");
                        if (p.IsReadOnly) throw new Oops($"Parameter '{pnama}' read-only.");
                        // before is read ahead of Isi, so a successful item shows the old and new
                        // value side by side.
                        item["before"] = Nilai(doc, p);
                        if (!Isi(p, Json.Get(b, "value")))
                            throw new Oops($"Nilai ditolak Revit (parameter {p.StorageType}). Untuk panjang/luas coba tulis dengan satuan, mis. '2500 mm'.");
                        item["after"] = Nilai(doc, p);
                        item["ok"] = true;
                        ok++;
                    } catch (Oops g) {
                        item["ok"] = false;
                        item["error"] = g.Message;
                    } catch (Exception g) {
                        item["ok"] = false;
                        item["error"] = g.GetType().Name + ": " + g.Message;
                    }
                    hasil.Add(item);
                }
                // If nothing succeeded, the transaction is rolled back and the reply says changed
                // 0 and committed false, with no top-level error.
                if (ok == 0) { t.RollBack(); }
                else { dilepas = t.Commit() == TransactionStatus.Committed; }
            }
            // When the commit did not go through, every item that looked successful is turned to
            // ok false and loses its after value, because those values were not kept; before is
            // left in place.
            if (ok > 0 && !dilepas) {
                foreach (object o in hasil) {
                    var item = (Dictionary<string, object>)o;
                    if (Json.Get(item, "ok") is bool b && b) { item["ok"] = false; item.Remove("after"); }
                }
            }
            // changed equals ok only when the commit succeeded; otherwise it is 0.
            var balasan = new Dictionary<string, object> {
                { "changed", dilepas ? ok : 0 },
                { "committed", dilepas },
            };
            if (ok > 0 && !dilepas)
                balasan["error"] = "Revit menolak menyimpan transaksi; tidak ada yang berubah.";
            balasan["results"] = hasil;
            return balasan;
        }

        /// <summary>Isi satu parameter; berbagai bentuk nilai yang datang ditipekan ke storage type-nya.</summary>
        private static bool Isi(Parameter p, object v) {
            // Every incoming value becomes text first: true becomes "1", false "0", and numbers
            // are formatted with the invariant culture, so 2.5 becomes "2.5" whatever the user's
            // locale.
            string teks = v == null ? null
                : v is bool ? ((bool)v ? "1" : "0")
                : Convert.ToString(v, CultureInfo.InvariantCulture);
            switch (p.StorageType) {
                case StorageType.String:
                    // A null value writes an empty string instead of being rejected.
                    return p.Set(teks ?? "");
                case StorageType.Integer:
                    if (teks == null) return false;
                    // Words are matched after trimming and lowercasing, so " True " sets 1 and
                    // "Tidak" sets 0.
                    string huruf = teks.Trim().ToLowerInvariant();
                    if (huruf == "yes" || huruf == "true" || huruf == "ya") return p.Set(1);
                    if (huruf == "no" || huruf == "false" || huruf == "tidak") return p.Set(0);
                    // Plain integers are set directly; anything else, such as "3.0", falls through
                    // to Revit's own SetValueString parsing.
                    if (int.TryParse(huruf, NumberStyles.Integer, CultureInfo.InvariantCulture, out int bi))
                        return p.Set(bi);
                    return p.SetValueString(teks);
                // A null value returns false here without calling Revit.
                case StorageType.Double:
                    // Satuan disertakan ("2500 mm"): dikonversi ke satuan internal feet
                    // oleh Revit — angka mentah diartikan sesuai satuan tampilan pengguna.
                    return teks != null && p.SetValueString(teks);
                case StorageType.ElementId:
                    // The text must parse as a long id, so "12345" is set as an element id while a
                    // non-numeric value returns false.
                    return TryLong(teks, out long lid) && p.Set(Eid(lid));
                // Other storage types, such as None, cannot be written and return false, which
                // Ubah reports as a rejected value.
                default:
                    return false;
            }
        }

        /// <summary>Isi sebuah schedule view dari data tabelnya: hingga max_rows baris badan
        /// pertama. Tanpa nama yang cocok, kembalikan daftar nama schedule.</summary>
        private static object Schedule(Document doc, Dictionary<string, object> a) {
            string nama = Str(a, "name");
            // max_rows defaults to 200, and Int is given 1 and 5000 as its bounds.
            int maks = Int(a, "max_rows", 200, 1, 5000);
            // Templates and titleblock revision schedules are dropped, and names are sorted
            // case-insensitively so the listing comes back in a stable order.
            var semua = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule)
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The name match is exact but ignores case; if two schedules differ only in case, the
            // first in sorted order wins.
            ViewSchedule pilih = string.IsNullOrEmpty(nama) ? null
                : semua.FirstOrDefault(v => string.Equals(v.Name, nama, StringComparison.OrdinalIgnoreCase));
            // With no name the reply is only the list of schedules; with an unknown name it also
            // carries an error.
            if (pilih == null) {
                var hasil = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(nama))
                    hasil["error"] = $"Schedule '{nama}' tidak ditemukan. Pilih salah satu nama di bawah.";
                hasil["schedules"] = semua.Select(v => (object)v.Name).ToList();
                return hasil;
            }

            // Only the Body section is read, so header and title rows are not part of the output.
            TableSectionData t = pilih.GetTableData().GetSectionData(SectionType.Body);
            var baris = new List<object>();
            // Reading stops once maks rows are collected, while total_rows still reports the full
            // body; 350 rows with max_rows 200 gives returned 200 and total_rows 350.
            for (int r = t.FirstRowNumber; r <= t.LastRowNumber && baris.Count < maks; r++) {
                var sel = new List<object>();
                for (int c = t.FirstColumnNumber; c <= t.LastColumnNumber; c++)
                    sel.Add(t.GetCellText(r, c));
                baris.Add(sel);
            }
            return new Dictionary<string, object> {
                { "name", pilih.Name },
                { "id", Id(pilih.Id) },
                { "total_rows", t.NumberOfRows },
                { "returned", baris.Count },
                { "rows", baris },
            };
        }

        /// <summary>Buat family dari template .rft lalu simpan sebagai berkas .rfa baru di path
        /// yang diminta. Berkas yang sudah ada tidak ditimpa. Sesudah disimpan, family dicoba
        /// dibuka dan diaktifkan di Revit.</summary>
        private static object FamilyBaru(UIApplication app, Dictionary<string, object> a) {
            string templat = Str(a, "template"), simpan = Str(a, "save_as");
            // The template must end in .rft and already exist on disk.
            if (string.IsNullOrEmpty(templat) || !templat.EndsWith(".rft", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(templat))
                throw new Oops("Isi 'template' dengan path berkas .rft yang ada, mis. C:\\ProgramData\\Autodesk\\RVT 2024\\Family Templates\\English\\Metric Generic Model.rft");
            // save_as must be a rooted .rfa path, so a relative name is never resolved against the
            // process's current directory.
            if (string.IsNullOrEmpty(simpan) || !simpan.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)
                || !Path.IsPathRooted(simpan))
                throw new Oops("Isi 'save_as' dengan path lengkap berkas .rfa baru, mis. D:\\Family\\Lemari.rfa");
            if (File.Exists(simpan))
                throw new Oops($"Berkas sudah ada: {simpan}. Pakai nama lain; berkas yang ada tidak ditimpa.");
            // Missing parent folders are created; existing ones are left as they are.
            Directory.CreateDirectory(Path.GetDirectoryName(simpan));

            Document doc = app.Application.NewFamilyDocument(templat);
            if (doc == null) throw new Oops("Revit gagal membuat family dari template itu.");
            // The category is read before the document is closed, because the closed document can
            // no longer be queried.
            string kategori = doc.OwnerFamily.FamilyCategory?.Name;
            // The family is saved and closed without saving again, then reopened through the UI so
            // it becomes the active document.
            doc.SaveAs(simpan);
            doc.Close(false);

            var hasil = new Dictionary<string, object> { { "path", simpan }, { "category", kategori } };
            // A failure to open does not undo the save: the file stays on disk, and the reply says
            // opened false with the reason.
            try {
                UIDocument ui = app.OpenAndActivateDocument(simpan);
                hasil["opened"] = true;
                hasil["title"] = ui.Document.Title;
            } catch (Exception exbuka) {
                hasil["opened"] = false;
                hasil["error"] = $"Family sudah tersimpan, tapi gagal dibuka otomatis ({exbuka.Message}). Buka berkasnya manual di Revit.";
            }
            return hasil;
        }

        // ===== family editor — geometri parametrik =====

        // Geometri family editor dibangun dari titik profil [u, v] di sebuah bidang:
        //   axis "z": profil [u,v] → (u, v, offset).
        //   axis "x": profil [u,v] → (offset, u, v).
        //   axis "y": profil [u,v] → (u, offset, v).
        // Uv(ax, u, v, off) memetakannya (mm → kaki di dalam).

        private static double Num(Dictionary<string, object> d, string k) {
            // Required number: a missing or non-double value throws instead of defaulting.
            object nilai = Json.Get(d, k);
            if (!(nilai is double)) throw new Oops($"'{k}' harus angka (mm).");
            return (double)nilai;
        }

        /// <summary>
        /// Converts an [x, y, z] list in millimetres to a Revit XYZ by dividing each value by
        /// MM_PER_FT.
        /// </summary>
        private static XYZ Titik(object o) {
            var p = o as List<object>;
            if (p == null || p.Count != 3 || !(p[0] is double) || !(p[1] is double) || !(p[2] is double))
                throw new Oops("Titik harus [x, y, z] dalam mm, dapat: " + Json.Write(o));
            return new XYZ((double)p[0] / MM_PER_FT, (double)p[1] / MM_PER_FT, (double)p[2] / MM_PER_FT);
        }

        /// <summary>
        /// Passing null as the view gives the model bounding box; the result is null when there is
        /// none, otherwise Min X, Y, Z then Max X, Y, Z in millimetres, rounded to 2 decimals.
        /// </summary>
        private static List<double> Bbox(Element e) {
            BoundingBoxXYZ kotak = e.get_BoundingBox(null);
            if (kotak == null) return null;
            return new List<double> {
                Math.Round(kotak.Min.X * MM_PER_FT, 2), Math.Round(kotak.Min.Y * MM_PER_FT, 2), Math.Round(kotak.Min.Z * MM_PER_FT, 2),
                Math.Round(kotak.Max.X * MM_PER_FT, 2), Math.Round(kotak.Max.Y * MM_PER_FT, 2), Math.Round(kotak.Max.Z * MM_PER_FT, 2),
            };
        }

        /// <summary>
        /// Any axis other than "z" or "y" falls through to the x mapping, so callers pass values
        /// already checked by Sumbu. For axis "y", u 100, v 200 and off 50 give the point (100, 50,
        /// 200) mm before conversion.
        /// </summary>
        private static XYZ Uv(string ax, double u, double v, double off) {
            u /= MM_PER_FT;
            v /= MM_PER_FT;
            double w = off / MM_PER_FT;
            if (ax == "z") return new XYZ(u, v, w);
            if (ax == "y") return new XYZ(u, w, v);
            return new XYZ(w, u, v);
        }

        /// <summary>
        /// A missing key defaults to "z", and the value is lowercased so "X" is accepted.
        /// </summary>
        private static string Sumbu(Dictionary<string, object> d, string k) {
            string ax = (Json.Get(d, k) as string ?? "z").ToLowerInvariant();
            if (ax != "x" && ax != "y" && ax != "z") throw new Oops($"'{k}' harus x, y, atau z.");
            return ax;
        }

        /// <summary>
        /// A missing key returns def, but a value that is present and not a number throws.
        /// </summary>
        private static double Opt(Dictionary<string, object> d, string k, double def) {
            object nilai = Json.Get(d, k);
            if (nilai == null) return def;
            if (!(nilai is double)) throw new Oops($"'{k}' harus angka.");
            return (double)nilai;
        }

        /// <summary>
        /// The plane's normal is the chosen axis and its origin sits at off along that axis, so
        /// profile points mapped by Uv with the same off lie on it.
        /// </summary>
        private static SketchPlane Bidang(Document doc, string ax, double off) {
            XYZ normal = ax == "x" ? XYZ.BasisX : ax == "y" ? XYZ.BasisY : XYZ.BasisZ;
            return SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(normal, Uv(ax, 0, 0, off)));
        }

        /// <summary>
        /// peta turns the validated u and v into a 3D point, which keeps this check shared by every
        /// plane mapping.
        /// </summary>
        private static XYZ TitikUv(object p, Func<double, double, XYZ> peta, string nama) {
            var uv = p as List<object>;
            if (uv == null || uv.Count != 2 || !(uv[0] is double) || !(uv[1] is double))
                throw new Oops($"Titik di '{nama}' harus [u, v] dalam mm, dapat: " + Json.Write(p));
            return peta((double)uv[0], (double)uv[1]);
        }

        /// <summary>Daftar titik [u, v] menjadi garis; {"via": [u, v]} sesudah sebuah titik
        /// membuat segmen itu busur.</summary>
        private static List<Curve> Kurva(object o, Func<double, double, XYZ> peta, bool tertutup, string nama) {
            var daftar = o as List<object>;
            if (daftar == null)
                throw new Oops("'" + nama + "' harus daftar titik [u, v] (boleh diselingi {\"via\": [u, v]} untuk busur).");
            var titik = new List<XYZ>();
            var via = new List<XYZ>();
            foreach (object item in daftar) {
                if (item is Dictionary<string, object> sisip) {
                    // via runs parallel to titik, and null means a straight segment; a via must
                    // directly follow a point, and only one is allowed per point.
                    if (titik.Count == 0 || via[via.Count - 1] != null)
                        throw new Oops("{\"via\"} di '" + nama + "' harus tepat sesudah sebuah titik, satu via per segmen.");
                    // The via fills the null slot of the last point, which makes the segment
                    // leaving that point an arc.
                    via[via.Count - 1] = TitikUv(Json.Get(sisip, "via"), peta, nama);
                } else {
                    titik.Add(TitikUv(item, peta, nama));
                    via.Add(null);
                }
            }
            int n = titik.Count;
            if (n < 2) throw new Oops("'" + nama + "' minimal 2 titik.");
            // On an open path the last point starts no segment, so a via there would have nothing
            // to bend.
            if (!tertutup && via[n - 1] != null)
                throw new Oops("Path terbuka '" + nama + "' tidak boleh diakhiri {\"via\"}.");
            var kurva = new List<Curve>();
            // A closed loop of n points gives n segments and an open one n - 1; with 4 closed
            // points, i = 3 joins titik[3] back to titik[0] through the modulo.
            for (int i = 0; i < (tertutup ? n : n - 1); i++) {
                XYZ awal = titik[i], akhir = titik[(i + 1) % n];
                // Arc.Create takes the start, the end and a point on the arc, so the via point
                // fixes the curve's bend.
                kurva.Add(via[i] != null ? (Curve)Arc.Create(awal, akhir, via[i]) : Line.CreateBound(awal, akhir));
            }
            return kurva;
        }

        private static CurveArray Larik(List<Curve> c) {
            var larik = new CurveArray();
            foreach (Curve k in c) larik.Append(k);
            return larik;
        }

        private static CurveArrArray Loops(Dictionary<string, object> d, string satu, string banyak, Func<double, double, XYZ> peta) {
            // A list of loops under the banyak key wins; otherwise the single loop under satu is
            // used, and nama names the key that was actually read in error messages.
            var daftar = banyak == null ? null : Json.Get(d, banyak) as List<object>;
            string nama = daftar == null ? satu : banyak;
            if (daftar == null) daftar = new List<object> { Json.Get(d, satu) };
            var hasil = new CurveArrArray();
            foreach (object loop in daftar)
                hasil.Append(Larik(Kurva(loop, peta, true, nama)));
            return hasil;
        }

        private static SweepProfile ProfilSweep(Document doc, Dictionary<string, object> d, string satu, string banyak) {
            // Sweep profiles are always mapped to the XY plane at z = 0, whatever the path axis.
            return doc.Application.Create.NewCurveLoopsProfile(
                Loops(d, satu, banyak, (u, v) => new XYZ(u / MM_PER_FT, v / MM_PER_FT, 0)));
        }

        /// <summary>Satu bentuk family: extrusion, blend, revolve, sweep, swept_blend atau loft.
        /// "void": true membuat bentuk void alih-alih solid.</summary>
        private static Element Bentuk(Document doc, Dictionary<string, object> d, string jenis) {
            // void defaults to false, so a shape is solid unless asked otherwise.
            bool solid = !Bool(d, "void");
            switch (jenis) {
                case "extrusion": {
                    string ax = Sumbu(d, "axis");
                    double s = Num(d, "start"), en = Num(d, "end");
                    // start and end are swapped when reversed, so the sketch plane sits at the
                    // lower value and the depth is positive; start 300 and end 100 give a plane at
                    // 100 and a depth of 200 mm.
                    if (en < s) { double tukar = s; s = en; en = tukar; }
                    if (en - s < 0.5) throw new Oops("Tebal extrusion (end - start) minimal 0.5 mm.");
                    CurveArrArray loop = Loops(d, "profile", "loops", (u, v) => Uv(ax, u, v, s));
                    return doc.FamilyCreate.NewExtrusion(solid, loop, Bidang(doc, ax, s), (en - s) / MM_PER_FT);
                }
                case "blend": {
                    string ax = Sumbu(d, "axis");
                    double s = Num(d, "start"), en = Num(d, "end");
                    // Blend values are not swapped: the base stays at start, the top at end, and
                    // only the gap's absolute size is checked.
                    if (Math.Abs(en - s) < 0.5) throw new Oops("Jarak blend (end - start) minimal 0.5 mm.");
                    CurveArray bawah = Larik(Kurva(Json.Get(d, "base"), (u, v) => Uv(ax, u, v, s), true, "base"));
                    CurveArray atas = Larik(Kurva(Json.Get(d, "top"), (u, v) => Uv(ax, u, v, en), true, "top"));
                    // NewBlend takes the top profile before the base, which is why atas is passed
                    // first.
                    return doc.FamilyCreate.NewBlend(solid, atas, bawah, Bidang(doc, ax, s));
                }
                case "revolve": {
                    string ax = Sumbu(d, "axis");
                    double off = Opt(d, "offset", 0);
                    Func<double, double, XYZ> peta = (u, v) => Uv(ax, u, v, off);
                    CurveArrArray profil = Loops(d, "profile", "loops", peta);
                    var sumbu = Json.Get(d, "axis_line") as List<object>;
                    // The revolution axis is given as two [u, v] points mapped onto the same plane
                    // as the profile.
                    if (sumbu == null || sumbu.Count != 2)
                        throw new Oops("'axis_line' harus dua titik [[u, v], [u, v]] di bidang profil.");
                    Line garis = Line.CreateBound(TitikUv(sumbu[0], peta, "axis_line"), TitikUv(sumbu[1], peta, "axis_line"));
                    // Angles arrive in degrees and are converted to radians; the defaults of 0 and
                    // 360 make a full revolution.
                    double mulai = Opt(d, "start_angle", 0), hingga = Opt(d, "end_angle", 360);
                    return doc.FamilyCreate.NewRevolution(solid, profil, Bidang(doc, ax, off), garis,
                        mulai * Math.PI / 180.0, hingga * Math.PI / 180.0);
                }
                case "sweep": {
                    string ax = Sumbu(d, "path_axis");
                    double off = Opt(d, "path_offset", 0);
                    List<Curve> jalur = Kurva(Json.Get(d, "path"), (u, v) => Uv(ax, u, v, off),
                        Bool(d, "path_closed"), "path");
                    // profile_segment is truncated to an integer and picks the path segment where
                    // the profile is placed, at its start.
                    int seg = (int)Opt(d, "profile_segment", 0);
                    if (seg < 0 || seg >= jalur.Count)
                        throw new Oops($"'profile_segment' harus 0..{jalur.Count - 1}.");
                    return doc.FamilyCreate.NewSweep(solid, Larik(jalur), Bidang(doc, ax, off),
                        ProfilSweep(doc, d, "profile", "loops"), seg, ProfilePlaneLocation.Start);
                }
                case "swept_blend": {
                    string ax = Sumbu(d, "path_axis");
                    double off = Opt(d, "path_offset", 0);
                    // A swept blend path is always treated as open, so two points make exactly one
                    // segment.
                    List<Curve> jalur = Kurva(Json.Get(d, "path"), (u, v) => Uv(ax, u, v, off), false, "path");
                    if (jalur.Count != 1)
                        throw new Oops("Path swept_blend harus SATU segmen (2 titik, boleh dengan satu via).");
                    return doc.FamilyCreate.NewSweptBlend(solid, jalur[0], Bidang(doc, ax, off),
                        ProfilSweep(doc, d, "start_profile", null), ProfilSweep(doc, d, "end_profile", null));
                }
                case "loft": {
                    var daftar = Json.Get(d, "sections") as List<object>;
                    if (daftar == null || daftar.Count < 2)
                        throw new Oops("'sections' minimal 2 penampang (tiap penampang: daftar titik [x, y, z] mm).");
                    // smooth is true when the key is absent and follows the given flag when
                    // present.
                    bool mulus = Json.Get(d, "smooth") == null || Bool(d, "smooth");
                    var penampang = new ReferenceArrayArray();
                    for (int i = 0; i < daftar.Count; i++)
                        penampang.Append(Penampang(doc, daftar[i], mulus, $"sections[{i}]"));
                    return doc.FamilyCreate.NewLoftForm(solid, penampang);
                }
                default:
                    // Any other type string is rejected with the list of supported shapes.
                    throw new Oops("'type' harus extrusion, blend, revolve, sweep, swept_blend, atau loft.");
            }
        }
    }
}
