/*
 * Converts harvested import geometry into Revit elements and hides the source imports afterwards.
 * BlokFamily works inside a family document: it first turns each qualifying solid into a
 * FreeFormElement, then gathers what is left into one DirectShape, with extra edge lines on a
 * second DirectShape and fallbacks that rebuild the main shape when styled edges fail. Panen and
 * Ambil walk an element's geometry through nested instances, collecting solids and meshes and
 * storing import line segments in the shared _garisImpor list, which Keras later turns into a
 * hit-test delegate. Sembunyi hides the source imports view by view, and the remaining helpers
 * list imports and allowed categories, create plain DirectShapes and log messages. Many static
 * counters are shared across these steps, so fallback passes save and restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Rennovel {

    public partial class CmdConvert3D : IExternalCommand {

        // Di family: padat per-item jadi FreeFormElement, sisanya satu DirectShape; garis tepi halus/singgung
        // masuk DirectShape kedua.
        static void BlokFamily(Document fd, Document doc, Tugas t, Transform ke0, List<string> log) {
            var olah = new List<GeometryObject>();
            var matBlok = new List<ElementId>();
            var gayaSub = new List<ElementId>();
            var mataPolos = new List<GeometryObject>();
            var matHalus = new List<ElementId>();
            // Collects the solids that became FreeFormElements; they are moved out of t.Sisa only
            // after the loop, so t.Sisa is not changed while it is being enumerated.
            var dulu = new List<GeometryObject>();

            foreach (GeometryObject g in t.Sisa) {
                Solid W0 = g as Solid;
                // Only solids without a Mentah result are tried here; everything else stays in
                // t.Sisa for the DirectShape pass below.
                if (W0 == null || Mentah(g) != null) continue;
                int muka0 = 0;
                // If reading the face count throws, muka0 stays 0 and the solid is skipped by the
                // next check.
                try { muka0 = W0.Faces.Size; } catch { }
                // While _entourage is set, no solid becomes a FreeFormElement and all of them fall
                // through to the DirectShape.
                if (muka0 == 0 || _entourage) continue;
                // Solids with more faces than PADAT_MUKA_MAKS are counted in _padatBesar and left
                // for the DirectShape.
                if (muka0 > PADAT_MUKA_MAKS) { _padatBesar++; continue; }
                if (BersegiLandai(W0)) continue;
                Solid W;
                // The solid is moved into family coordinates with ke0; if that transform throws,
                // the item simply stays in t.Sisa.
                try { W = SolidUtils.CreateTransformed(W0, ke0); } catch { continue; }
                FreeFormElement ff = null;
                try { ff = FreeFormElement.Create(fd, W); }
                catch (Exception ex) { if (_padatSebab.Length == 0) _padatSebab = SchedIO.OneLine(ex.Message); }
                // A rejected solid is counted in _padatTolak and stays in t.Sisa, so it still ends
                // up in the DirectShape.
                if (ff == null) { _padatTolak++; continue; }

                var rp = RupaDari(g);
                ElementId bmat = MatFam(fd, doc, rp, log);
                Category sub = SubTepi(fd, rp, bmat);
                if (bmat != ElementId.InvalidElementId) {
                    // The material is written only when the parameter exists and is writable; any
                    // error is swallowed and the element keeps its default material.
                    try { var pm = ff.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM); if (pm != null && !pm.IsReadOnly) pm.Set(bmat); } catch { }
                }
                if (sub != null) { try { ff.Subcategory = sub; } catch { } }
                // The record links the new element id back to the source object, together with its
                // material and the edge style of the subcategory (or InvalidElementId when there
                // is none).
                t.Padat.Add(new PadatRekam(ff.Id, g, bmat, sub != null ? GayaDari(sub) : ElementId.InvalidElementId));
                Akhir(g, "padat-family"); Hasil(g, W);
                dulu.Add(g);
            }
            // Each converted object moves from t.Sisa into both t.SisaFam and t.Biasa, so the
            // second pass below no longer sees it.
            foreach (GeometryObject g in dulu) { t.Sisa.Remove(g); t.SisaFam.Add(g); t.Biasa.Add(g); }
            t.Blok += dulu.Count; _padatAsli += dulu.Count;

            var sisa = new List<GeometryObject>();
            int singgung = 0;
            // Second pass: every object still left, including rejected solids and meshes, is moved
            // into the family and gathered for one shared DirectShape.
            foreach (GeometryObject g in t.Sisa) {
                var rp = RupaDari(g);
                ElementId bmat = MatFam(fd, doc, rp, log);
                double[] m1 = Mentah(g) ?? TriGeom(g);
                int berisik;
                double miringDrj, serabutDrj;
                // UkurBerisik returns a noise code. Codes 1 and 2 are both treated as noisy; code
                // 0 only gets tangent edge lines, and any other code adds no extra lines.
                berisik = Conv3D.UkurBerisik(m1, Conv3D.KAKI_KE_MM, out miringDrj, out serabutDrj);
                if (berisik == 1) _halusKasar++; else if (berisik == 2) _halusRapat++;
                CatatBerisik(g, berisik, miringDrj, serabutDrj, m1);
                bool halusLebur = berisik == 1 || berisik == 2;
                // For noisy items, SubTepi is passed 1 for both codes 1 and 2; otherwise the code
                // itself is passed.
                ElementId bsub = GayaDari(SubTepi(fd, rp, bmat, halusLebur ? 1 : berisik));
                // _triAsal is cleared before Pindahkan, so dxy holds only what this call leaves
                // there and never a value from the previous item.
                _triAsal = null;
                GeometryObject moved = Pindahkan(g, t.Geser, ke0, bmat, bsub);
                double[] dxy = _triAsal;
                Akhir(g, "blok-family"); Hasil(g, moved);
                // When Pindahkan returns null, the item is finalised but not added to the lists,
                // so it stays in t.Sisa.
                if (moved == null) continue;
                if (halusLebur) {
                    ElementId gayaTepi = GayaDari(SubTepi(fd, rp, bmat));
                    // Noisy items get both real edge lines and tangent lines; both are appended to
                    // sisa, while singgung counts only the tangent ones.
                    GarisNyata(fd, moved, gayaTepi, sisa, dxy);
                    singgung += Singgung(fd, moved, gayaTepi, sisa, dxy);
                } else if (berisik == 0) {
                    singgung += Singgung(fd, moved, bsub, sisa, dxy);
                }
                olah.Add(moved); mataPolos.Add(g); matBlok.Add(bmat); gayaSub.Add(bsub);
                // matHalus keeps the plain edge style for each noisy item, so that if the separate
                // edge shape fails, the main block can be rebuilt with that style. The lists olah,
                // mataPolos, matBlok, gayaSub and matHalus are always filled together, so the
                // same index means the same item in each.
                matHalus.Add(halusLebur ? GayaDari(SubTepi(fd, rp, bmat)) : ElementId.InvalidElementId);
            }
            // Nothing was moved, so no DirectShape is created and t is left unchanged.
            if (olah.Count == 0) return;
            try {
                ElementId dsKat = KatBlok(fd);
                // Without a usable category the method returns before recording anything, and the
                // items remain in t.Sisa.
                if (dsKat == ElementId.InvalidElementId) return;
                var ds = DirectShape.CreateElement(fd, dsKat);
                if (ds == null) return;
                bool lolos = true;
                // The first attempt uses the shapes that carry edge styles.
                try { ds.SetShape(olah); }
                catch (Exception shapeEx) {
                    // Gagal dengan gaya garis tepi: pasang ulang tanpa gaya, hitungan cacat tetap.
                    lolos = false;
                    var olehMentah = new List<GeometryObject>();
                    // The defect counters are saved because calling Pindahkan again would count
                    // the same defects a second time; they are restored right after the loop.
                    int cBlokCacat = _blokCacat, cCacat = _blokCacatTri;
                    for (int i = 0; i < mataPolos.Count; i++) {
                        // This overload is called without an edge style, giving shapes with
                        // material only.
                        var p = Pindahkan(mataPolos[i], t.Geser, ke0, matBlok[i]);
                        if (p != null) olehMentah.Add(p);
                    }
                    _blokCacat = cBlokCacat; _blokCacatTri = cCacat;
                    try { ds.SetShape(olehMentah); }
                    catch { try { fd.Delete(ds.Id); } catch { } throw; }
                    log.Add("[INFO] " + Lang.F("Garis tepi blok kaku tidak bisa disamakan warnanya dengan bendanya ({0}), jadi tetap memakai warna garis kategorinya.", new object[] { SchedIO.OneLine(shapeEx.Message) }));
                }
                foreach (GeometryObject g in mataPolos) { t.Sisa.Remove(g); t.SisaFam.Add(g); t.Biasa.Add(g); }
                t.Blok += mataPolos.Count;
                // The edge-style list is stored only when the first SetShape worked; after the
                // fallback the shapes carry no edge styles, so passing gayaSub would describe
                // styles that are not on the element.
                t.Rekam.Add(new BlokRekam(ds.Id, mataPolos, matBlok, lolos ? gayaSub : null));
                // The second DirectShape for edge lines is made only when the styled shapes were
                // accepted and there are lines to place.
                if (lolos && sisa.Count > 0) {
                    DirectShape ds2 = null;
                    try {
                        ds2 = DirectShape.CreateElement(fd, dsKat);
                        ds2.SetShape(sisa);
                        // Example: with 10 lines in sisa of which 4 came from Singgung,
                        // _garisNyata grows by 6 and _singgung by 4.
                        _garisNyata += sisa.Count - singgung; _singgung += singgung;
                    } catch (Exception ex) {
                        // A partly built edge-line element is removed, so no empty DirectShape is
                        // left in the family.
                        if (ds2 != null) { try { fd.Delete(ds2.Id); } catch { } }
                        if (_garisNyataSebab.Length == 0) _garisNyataSebab = SchedIO.OneLine(ex.Message);
                        try {
                            // Garis tepi terpisah gagal: pakai gaya tepi halus langsung di blok utama,
                            // tanpa mengubah hitungan rakitan.
                            var olehMentah = new List<GeometryObject>();
                            int nGanti = 0;
                            // Every counter that Pindahkan may change is saved here and restored
                            // after the loop, so the rebuild leaves the totals exactly as before.
                            long triMasuknya = _triMasuk, triKeluarnya = _triKeluar;
                            int rkCadangan = _rakitCadangan, rkAsli = _rakitAsli, rkKurang = _rakitKurang;
                            int blokCacatSimpan = _blokCacat, cacatSimpan = _blokCacatTri;
                            for (int i = 0; i < mataPolos.Count; i++) {
                                GeometryObject bentuk = olah[i];
                                // Only noisy items have a stored plain edge style; all others keep
                                // the shape already built in olah.
                                if (matHalus[i] != ElementId.InvalidElementId) {
                                    var p = Pindahkan(mataPolos[i], t.Geser, ke0, matBlok[i], matHalus[i]);
                                    // gayaSub is updated for each item whose shape was rebuilt, so
                                    // the list matches the style now on the element.
                                    if (p != null) { bentuk = p; gayaSub[i] = matHalus[i]; nGanti++; }
                                }
                                olehMentah.Add(bentuk);
                            }
                            _triMasuk = triMasuknya; _triKeluar = triKeluarnya;
                            _rakitCadangan = rkCadangan; _rakitAsli = rkAsli; _rakitKurang = rkKurang;
                            _blokCacat = blokCacatSimpan; _blokCacatTri = cacatSimpan;
                            // The main shape is replaced only when at least one item changed, and
                            // those items are counted in _putihHitam.
                            if (nGanti > 0) { ds.SetShape(olehMentah); _putihHitam += nGanti; }
                        } catch { }
                    }
                }
            } catch (Exception ex) {
                // _dsFam is set to -1 to mark that placing the shapes in the family failed; the
                // log tells the user they will be placed as a separate block in the project.
                _dsFam = -1;
                log.Add("[INFO] " + Lang.F("Jala tidak jadi dipasang di dalam family ({0}), jadi ia menyusul sebagai blok kaku tersendiri di proyek.", new object[] { ex.Message }));
            }
        }

        // Apa yg ditumpahkan ke blok kaku: kalau belum dipilah, semua bentuk; kalau sudah, sisanya
        // (plus yg biasa kalau tidak ada simbol).
        static List<GeometryObject> SisaBlok(Tugas t) {
            var O = new List<GeometryObject>();
            // Before sorting, every shape goes to the block.
            if (!t.Dipilah) { foreach (GeometryObject g in t.Bentuk) O.Add(g); return O; }
            O.AddRange(t.Sisa);
            // Biasa items are added only when there is no symbol to carry them.
            if (t.Sym == null) O.AddRange(t.Biasa);
            return O;
        }
        /// <summary>
        /// Linear search by reference identity, so only the very same object counts as a match, not
        /// an equal-looking copy.
        /// </summary>
        static bool Ada(List<GeometryObject> daftar, GeometryObject g) {
            foreach (GeometryObject x in daftar) if (ReferenceEquals(x, g)) return true;
            return false;
        }

        /// <summary>
        /// Convenience overload that throws away the created element.
        /// </summary>
        static bool Blok(Document doc, List<GeometryObject> bentuk, Category kat, string nama, List<string> log) {
            DirectShape dibuat;
            return Blok(doc, bentuk, kat, nama, log, out dibuat);
        }

        static bool Blok(Document doc, List<GeometryObject> bentuk, Category kat, string nama, List<string> log, out DirectShape dibuat) {
            dibuat = null;
            try {
                // The category is checked first, so nothing is created for a category that Revit
                // rejects.
                if (!DirectShape.IsValidCategoryId(kat.Id, doc)) {
                    log.Add("[PERIKSA] Kategori '" + Nama(kat) + "' ditolak Revit untuk elemen model, jadi '" + nama + "' dilewati.");
                    return false;
                }
                var ds = DirectShape.CreateElement(doc, kat.Id);
                if (ds == null) return false;
                var f = new List<GeometryObject>();
                // Each shape is replaced by the Berwarna result before it goes into the element.
                foreach (GeometryObject g in bentuk) { var v = Berwarna(doc, g, log); Hasil(g, v); f.Add(v); }
                ds.SetShape(f);
                // A failure to set the name does not make the whole creation fail.
                try { ds.SetName(nama); } catch { }
                dibuat = ds;
                return true;
            } catch (Exception ex) { log.Add("[PERIKSA] Item '" + nama + "' gagal dibuat: " + ex.Message); return false; }
        }

        /// <summary>
        /// Returns the number of views where at least one source element was hidden or was already
        /// hidden; nBarang counts the source elements hidden in at least one view.
        /// </summary>
        internal static int Sembunyi(Document doc, List<Element> asal, List<string> log, out int nBarang) {
            nBarang = 0;
            View aktif = null;
            try { aktif = doc.ActiveView; } catch { }
            long idAktif = (aktif != null) ? Util.Eid(aktif.Id) : -1L;
            List<ElementId> semua = asal.Select(x => x.Id).ToList();

            // In a family document only a temporary hide in the active view is possible, so at
            // most one view is reported.
            if (doc.IsFamilyDocument) {
                try {
                    // A missing active view is thrown so it reaches the same catch, which logs a
                    // message for each element.
                    if (aktif == null) throw new InvalidOperationException(Lang.T("tidak ada view aktif"));
                    aktif.HideElementsTemporary(semua);
                    nBarang = asal.Count;
                    log.Add("[INFO] " + Lang.T("Di Family Editor barang import aslinya cuma bisa disembunyikan sementara di view ini - begitu view-nya ditutup, ia tampil lagi."));
                    return 1;
                } catch (Exception ex) {
                    foreach (Element e in asal)
                        log.Add("[PERIKSA] " + Lang.F("Barang import '{0}' tidak bisa disembunyikan di view mana pun ({1}), jadi ia masih tampil bertumpuk tepat dengan item-nya. Sembunyikan sendiri (klik kanan, Hide in View, Elements) sebelum membandingkan hasilnya.", new object[] { Label(e), SchedIO.OneLine(ex.Message) }));
                    return 0;
                }
            }

            bool berbagi = false;
            try { berbagi = doc.IsWorkshared; } catch { }

            var kena = new HashSet<long>();
            int kenaView = 0;
            string gAktif = "", gLain = "";
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()) {
                if (v.IsTemplate) continue;
                bool viewAktif = Util.Eid(v.Id) == idAktif;
                if (berbagi) {
                    CheckoutStatus stVw;
                    try { stVw = WorksharingUtils.GetCheckoutStatus(doc, v.Id); } catch { continue; }
                    // Views checked out by another user are always skipped; other views are used
                    // only when the current user owns them, except for the active view.
                    if (stVw == CheckoutStatus.OwnedByOtherUser) continue;
                    if (!viewAktif && stVw != CheckoutStatus.OwnedByCurrentUser) continue;
                }
                bool dapat = false;
                var boleh = new List<ElementId>();
                foreach (var e in asal) {
                    try {
                        // An element that is already hidden counts as done for this view.
                        if (e.IsHidden(v)) { kena.Add(Util.Eid(e.Id)); dapat = true; continue; }
                        // In the active view CanBeHidden is not checked, so HideElements itself is
                        // tried and its error can be reported.
                        if (viewAktif || e.CanBeHidden(v)) boleh.Add(e.Id);
                    } catch { }
                }
                var kawanan = new List<List<ElementId>>();
                if (boleh.Count > 0) kawanan.Add(boleh);
                // kawanan grows while the loop runs: a failed batch of, say, 3 ids appends three
                // single-id lists, which are then tried one by one, so the valid ids still get
                // hidden.
                for (int i = 0; i < kawanan.Count; i++) {
                    try {
                        v.HideElements(kawanan[i]);
                        foreach (ElementId id in kawanan[i]) kena.Add(Util.Eid(id));
                        dapat = true;
                    } catch (Exception ex) {
                        if (kawanan[i].Count > 1) { // coba satu-satu, biar yg sah tetap tersembunyi
                            foreach (ElementId id in kawanan[i]) kawanan.Add(new List<ElementId> { id });
                            continue;
                        }
                        string m = SchedIO.OneLine(ex.Message);
                        // Only the first error is kept, separately for the active view and for
                        // other views.
                        if (viewAktif) { if (gAktif.Length == 0) gAktif = m; } else if (gLain.Length == 0) gLain = m;
                    }
                }
                if (dapat) kenaView++;
            }
            nBarang = asal.Count(x => kena.Contains(Util.Eid(x.Id)));

            // This warns about the active view only when the elements were hidden somewhere else,
            // so the same elements are not also reported as hidden nowhere.
            if (gAktif.Length > 0 && nBarang > 0)
                log.Add("[PERIKSA] " + Lang.F("Barang import aslinya tidak bisa disembunyikan di view aktif '{0}' ({1}), jadi di view ini ia masih tampil bertumpuk tepat dengan item-nya. Sembunyikan sendiri (klik kanan, Hide in View, Elements) sebelum membandingkan hasilnya.", new object[] { aktif.Name, gAktif }));
            foreach (var e in asal) {
                if (kena.Contains(Util.Eid(e.Id))) continue;
                // For elements hidden nowhere, the active-view error is preferred, then any other
                // error, then a generic text.
                string m = gAktif.Length > 0 ? gAktif : gLain;
                log.Add("[PERIKSA] " + Lang.F("Barang import '{0}' tidak bisa disembunyikan di view mana pun ({1}), jadi ia masih tampil bertumpuk tepat dengan item-nya. Sembunyikan sendiri (klik kanan, Hide in View, Elements) sebelum membandingkan hasilnya.", new object[] { Label(e), m.Length > 0 ? m : Lang.T("Revit tidak mengizinkannya") }));
            }
            if (berbagi && nBarang > 0)
                log.Add("[INFO] " + Lang.T("Model ini workshared, jadi selain view aktif import aslinya cuma disembunyikan di view yang sudah kamu pinjam - menyembunyikannya di view lain berarti meminjam view itu dari rekan kerjamu."));
            return kenaView;
        }

        static void PeriksaTampak(Document doc, Category kat, List<string> log) {
            try {
                View v = doc.ActiveView;
                if (v == null) return;
                // A null category falls back to Generic Model.
                Category d = kat ?? Category.GetCategory(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                if (d == null || !v.GetCategoryHidden(d.Id)) return;
                log.Add("[PERIKSA] " + Lang.F("Kategori '{0}' sedang disembunyikan di view '{1}', jadi item-nya belum kelihatan di sini. Nyalakan kategorinya lewat Visibility/Graphics (VV).", new object[] { Nama(d), v.Name }));
            } catch { }
        }

        static List<GeometryObject> Panen(Element e, ref int solid, ref int mesh, List<string> log) {
            var hasil = new List<GeometryObject>();
            try {
                var op = new Options();
                // No references and no invisible objects are requested, at Fine detail, so only
                // the visible shape is read.
                op.ComputeReferences = false;
                op.IncludeNonVisibleObjects = false;
                op.DetailLevel = ViewDetailLevel.Fine;
                // Ambil starts at depth 0 and adds to the solid and mesh counters passed in by the
                // caller.
                Ambil(e.Document, e.get_Geometry(op), hasil, ref solid, ref mesh, 0);
            } catch (Exception ex) { log.Add("[PERIKSA] Bentuk 3D '" + Label(e) + "' tidak terbaca: " + ex.Message); }
            return hasil;
        }

        static void Ambil(Document doc, GeometryElement ge, List<GeometryObject> keluar, ref int solid, ref int mesh, int dalam) {
            // Recursion stops below depth 8, which bounds the walk through nested instances.
            if (ge == null || dalam > 8) return;
            foreach (GeometryObject g in ge) {
                var gi = g as GeometryInstance;
                // If reading the instance geometry throws, ke stays null and the recursive call
                // returns at once.
                if (gi != null) { GeometryElement ke = null; try { ke = gi.GetInstanceGeometry(); } catch { } Ambil(doc, ke, keluar, ref solid, ref mesh, dalam + 1); continue; }
                var sd = g as Solid;
                if (sd != null) {
                    double vol = 0; int muka = 0;
                    try { vol = sd.Volume; muka = sd.Faces.Size; } catch { continue; }
                    // Only solids with faces and a positive volume are kept; empty solids are
                    // dropped silently.
                    if (muka != 0 && vol > 0) { keluar.Add(sd); solid++; Tandai(sd, RupaAsal(doc, sd)); }
                    continue;
                }
                var ms = g as Mesh;
                if (ms != null) {
                    int tr = 0; try { tr = ms.NumTriangles; } catch { continue; }
                    if (tr != 0) { keluar.Add(ms); mesh++; Tandai(ms, RupaAsal(doc, ms)); }
                    continue;
                }
                // Garis impor (PolyLine/Curve) disimpan sebagai ruas, paling banyak GARIS_IMPOR_MAKS.
                try {
                    IList<XYZ> titik = null;
                    var pl = g as PolyLine;
                    var lg = g as Curve;
                    if (pl != null) titik = pl.GetCoordinates();
                    else if (lg != null && lg.IsBound) titik = lg.Tessellate();
                    if (titik != null) {
                        // Consecutive points become segments, so 4 points give 3 segments; the cap
                        // applies to _garisImpor as a whole, across all calls.
                        for (int i = 1; i < titik.Count && _garisImpor.Count < GARIS_IMPOR_MAKS; i++)
                            _garisImpor.Add(new[] { titik[i - 1].X, titik[i - 1].Y, titik[i - 1].Z, titik[i].X, titik[i].Y, titik[i].Z });
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Returns null when no import lines were collected. Otherwise it builds the shared
        /// TepiKeras index once, on first use, and returns a delegate that tests against it.
        /// </summary>
        static Func<double[], double[], bool> Keras() {
            if (_garisImpor.Count == 0) return null;
            if (_keras == null) {
                _keras = new TepiKeras(KERAS_SEL_MM / Conv3D.KAKI_KE_MM, KERAS_TOL_MM / Conv3D.KAKI_KE_MM);
                foreach (var l in _garisImpor) _keras.Tambah(l);
            }
            // The index and the current _kerasGeser coordinates are copied into locals, so later
            // changes to _kerasGeser do not affect a delegate that has already been returned.
            var T = _keras; double gx = _kerasGeser.X, gy = _kerasGeser.Y, gz = _kerasGeser.Z;
            return (a, b) => T.Kena(a, b, gx, gy, gz);
        }

        static List<Element> Impor(Document doc) {
            var hasil = new List<Element>();
            try {
                // Only placed import instances are listed, not their types; any error leaves a
                // partial or empty list.
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType())
                    hasil.Add(e);
            } catch { }
            // Sorting is ordinal by label, so the list order is stable and does not depend on
            // culture.
            hasil.Sort((a, b) => string.Compare(Label(a), Label(b), StringComparison.Ordinal));
            return hasil;
        }

        static List<Category> Kategori(Document doc) {
            var hasil = new List<Category>();
            try {
                foreach (Category c in doc.Settings.Categories) {
                    // Keeps model categories only and leaves out one fixed category id; a category
                    // is listed only if DirectShape accepts it.
                    if (c == null || c.Id == null || c.CategoryType != CategoryType.Model) continue;
                    if (Util.Eid(c.Id) == -2000269L) continue;
                    bool ok; try { ok = DirectShape.IsValidCategoryId(c.Id, doc); } catch { continue; }
                    if (ok) hasil.Add(c);
                }
            } catch { }
            hasil.Sort((a, b) => string.Compare(Nama(a), Nama(b), StringComparison.Ordinal));
            return hasil;
        }

        static string Nama(Category c) { try { return c.Name ?? ""; } catch { return ""; } }

        // Tiap pesan cuma dicatat sekali.
        static void Sekali(List<string> log, string s) { if (log == null) return; if (!_kabar.Add(s)) return; log.Add(s); }
        static bool KatPotong(Category c) { try { return c != null && c.IsCuttable; } catch { return false; } }
        static bool KatEnt(Category c) {
            if (c == null) return false;
            try {
                var i = Util.Eid(c.Id);
                // True only for the Entourage and Planting categories.
                return i == (long)BuiltInCategory.OST_Entourage || i == (long)BuiltInCategory.OST_Planting;
            } catch { return false; }
        }

        static string Label(Element e) {
            string nm = ""; try { nm = e.Name ?? ""; } catch { }
            string kat = ""; try { if (e.Category != null) kat = e.Category.Name ?? ""; } catch { }
            if (nm.Length == 0) nm = Util.EidText(e.Id);
            // Gives "Category: Name" when the category is known, and uses the id text when the
            // name is empty.
            return kat.Length > 0 ? kat + ": " + nm : nm;
        }
    }
}
