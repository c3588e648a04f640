/*
 * Works out a Rona (colour and material) for each geometry object: directly from its material and
 * its graphics-style category, or by drawing 3D views with Revit's CustomExporter into a
 * PetaRender and matching point keys of each shape against the drawn points. Results go into the
 * static maps _rupa (per shape) and _ronaTri (per mesh triangle), read back through RupaDari and
 * RonaTri. RenderProyek builds the project map before WarnaRender uses it, and WarnaRender records
 * a PetaPakai per element in _petaEl, which WarnaBenda needs later. Family documents opened by
 * BukaFamily stay open and cached until TutupFamily closes them and clears every cache holding
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel
{
    public partial class CmdConvert3D
    {
        private static bool Lewat(double detik)
        {
            // A stopped clock means no deadline is being timed, so nothing counts as overdue.
            if (_jam.IsRunning) return _jam.Elapsed.TotalSeconds > detik;
            return false;
        }

        /// <summary>Saya masukkan benda massing ke tugas, kecuali batas waktu family sudah lewat.</summary>
        private static void Massa(Tugas t, BendaMassa b)
        {
            // Once the family time limit has passed, the source goes to t.Sisa instead of t.Massa,
            // is counted in _hematMassa and is closed with the reason "batas-waktu".
            if (Lewat(_batasFam))
            {
                t.Sisa.Add(b.Asal);
                _hematMassa++;
                Akhir(b.Asal, "batas-waktu");
                return;
            }
            Akhir(b.Asal, "massing-dicoba");
            t.Massa.Add(b);
        }

        private static void Tandai(GeometryObject g, Rona r)
        {
            // Null shapes or colours are ignored, and a later call for the same shape replaces the
            // earlier Rona.
            if (g != null && r != null) _rupa[g] = r;
        }

        private static Rona RupaDari(GeometryObject g)
        {
            Rona yang;
            // Returns null both for a null shape and for a shape that was never tagged.
            if (g == null || !_rupa.TryGetValue(g, out yang)) return null;
            return yang;
        }

        private static bool MatSah(Document doc, ElementId id)
        {
            // Reports false for a null or invalid id, for a lookup that throws, and for any
            // element that is not a Material.
            if (id == null || id == ElementId.InvalidElementId) return false;
            try { return doc.GetElement(id) is Material; }
            catch { return false; }
        }

        /// <summary>Saya pilih material yang menutupi luas bidang terbesar pada sebuah solid.</summary>
        private static ElementId MatDominan(Document doc, Solid s)
        {
            // Face areas are summed per material id, because one material can cover several
            // separate faces.
            Dictionary<long, double> luasPer = new Dictionary<long, double>();
            ElementId menang = ElementId.InvalidElementId;
            double terluas = 0d;
            try
            {
                foreach (Face bidang in s.Faces)
                {
                    ElementId mat = null;
                    // Faces whose material cannot be read stay null and are skipped by MatSah.
                    try { mat = bidang.MaterialElementId; } catch { }
                    if (!MatSah(doc, mat)) continue;
                    double luas = 0d;
                    // If the area cannot be read, it counts as zero, so that face adds nothing to
                    // its material's total.
                    try { luas = bidang.Area; } catch { }
                    long kunci = Util.Eid(mat);
                    double jumlah;
                    luasPer.TryGetValue(kunci, out jumlah);
                    jumlah += luas;
                    luasPer[kunci] = jumlah;
                    // The winner is checked after every face, against the running total. For faces
                    // A=2, B=3 and A=2, A leads first, then B at 3, then A at 4. Because the test
                    // is strict, a tie keeps whichever material reached that total first, and a
                    // total of zero never wins.
                    if (jumlah > terluas)
                    {
                        terluas = jumlah;
                        menang = mat;
                    }
                }
            }
            catch { }
            // If no face has a valid material with positive area, this returns InvalidElementId.
            return menang;
        }

        private static ElementId GayaSah(ElementId id)
        {
            // Turns null into InvalidElementId, so GetElement always receives a real id.
            if (id == null || id == ElementId.InvalidElementId) return ElementId.InvalidElementId;
            return id;
        }

        /// <summary>Saya baca rona bawaan sebuah bentuk dari material dan kategori gayanya.</summary>
        private static Rona RupaAsal(Document doc, GeometryObject g)
        {
            Rona r = new Rona();
            try
            {
                ElementId mat = ElementId.InvalidElementId;
                Mesh jala = g as Mesh;
                if (jala != null)
                {
                    try { mat = jala.MaterialElementId; } catch { }
                }
                Solid padat = g as Solid;
                // For a solid, the material covering the largest area replaces the single mesh
                // material.
                if (padat != null) mat = MatDominan(doc, padat);
                Category kat = null;
                try
                {
                    GraphicsStyle gaya = doc.GetElement(GayaSah(g.GraphicsStyleId)) as GraphicsStyle;
                    if (gaya != null) kat = gaya.GraphicsStyleCategory;
                }
                catch { }
                // The category is applied first, and the shape's own valid material then overrides
                // r.Mat, so geometry material beats category material.
                IsiRona(r, kat);
                if (MatSah(doc, mat)) r.Mat = mat;
                // _sumberRona[0] counts shapes that got a non-empty Kunci from this direct route,
                // while Terapkan counts the render route in slot 1.
                if (r.Kunci.Length > 0) _sumberRona[0]++;
            }
            catch { }
            // Any failure still returns a Rona, possibly empty, and never null.
            return r;
        }

        private static void IsiRona(Rona r, Category c)
        {
            if (r == null || c == null) return;
            try
            {
                Color warna = null;
                try { warna = c.LineColor; } catch { }
                // The line colour is used only if it is valid and Conv3D.WarnaBoleh accepts it.
                bool adaWarna = warna != null && warna.IsValid && Conv3D.WarnaBoleh(warna.Red, warna.Green, warna.Blue);
                if (adaWarna)
                {
                    r.GR = warna.Red;
                    r.GG = warna.Green;
                    r.GB = warna.Blue;
                    r.AdaGaris = true;
                }
                Material mat = null;
                try { mat = c.Material; } catch { }
                // A category material takes priority, so the fill colour and name below are set
                // only when the category has no material.
                if (mat != null)
                {
                    r.Mat = mat.Id;
                    return;
                }
                if (adaWarna)
                {
                    r.R = warna.Red;
                    r.G = warna.Green;
                    r.B = warna.Blue;
                    r.AdaWarna = true;
                    string nama = "";
                    try { nama = c.Name ?? ""; } catch { }
                    // The name falls back to the RGB triple, so an unnamed category with colour
                    // 255,0,0 gives "Import - 255,0,0" before Bersih is applied.
                    r.Nama = Conv3D.Bersih("Import - " + (nama.Length > 0 ? nama : r.R + "," + r.G + "," + r.B));
                }
            }
            catch { }
        }

        /// <summary>Saya tutup semua family yang dibuka untuk membaca warna, dari yang terakhir.</summary>
        private static void TutupFamily()
        {
            // Documents are closed in reverse opening order. A family opened from within an
            // earlier-opened family document is therefore closed before its parent. Close(false)
            // discards any changes.
            for (int i = _famUrut.Count - 1; i >= 0; i--)
            {
                try
                {
                    Document fd = _famUrut[i];
                    if (fd != null && fd.IsValidObject) fd.Close(false);
                }
                catch { }
            }
            // Every cache below can hold references to the documents just closed, so all of them
            // are emptied together.
            _famUrut.Clear();
            _famBuka.Clear();
            _petaFam.Clear();
            _petaEl.Clear();
            _lapisDok.Clear();
        }

        private static Document BukaFamily(Document induk, Family fam, List<string> log)
        {
            if (induk == null || fam == null) return null;
            string kunci = "";
            try { kunci = (induk.Title ?? "") + "|" + (induk.PathName ?? ""); } catch { }
            // The cache key combines the parent's title, its path and the family id, so the same
            // family opened from different parents gets separate entries.
            kunci = kunci + ":" + Util.EidText(fam.Id);
            Document fd;
            // A cached null is returned as-is, so a family that failed to open is neither retried
            // nor logged again.
            if (_famBuka.TryGetValue(kunci, out fd)) return fd;
            fd = null;
            string nama = "";
            try { nama = fam.Name ?? ""; } catch { }
            try
            {
                fd = induk.EditFamily(fam);
                // Only documents that actually opened are recorded for TutupFamily.
                if (fd != null) _famUrut.Add(fd);
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] " + Lang.F("Family '{0}' tidak bisa dibuka untuk membaca warnanya ({1}), jadi bendanya tetap tanpa warna.", new object[] { nama, SchedIO.OneLine(ex.Message) }));
            }
            _famBuka[kunci] = fd;
            return fd;
        }

        private static double SisaBaca()
        {
            // The render limit is the time left before BATAS_BACA, capped at BATAS_RENDER and
            // never below one second, even after the deadline has passed.
            return Math.Max(1d, Math.Min(BATAS_RENDER, BATAS_BACA - _jam.Elapsed.TotalSeconds));
        }

        /// <summary>Saya gambar sebuah view 3D lewat penggambar Revit ke peta render.</summary>
        private static bool Gambar(Document d, View3D v, PetaRender pr, List<string> log)
        {
            if (!_renderCek)
            {
                // The support check runs only once per run. If the check itself throws,
                // _renderGagal keeps its previous value.
                _renderCek = true;
                try { _renderGagal = !CustomExporter.IsRenderingSupported(); } catch { }
                if (_renderGagal)
                    log.Add("[INFO] " + Lang.T("Revit ini tidak memuat pustaka render, jadi warna tidak bisa dibaca lewat penggambar Revit."));
            }
            if (_renderGagal || v == null || pr == null) return false;
            pr.NamaView = v.Name ?? "";
            pr.Batas = SisaBaca();
            try
            {
                // With ShouldStopOnError off, errors in single elements do not abort the whole
                // export.
                CustomExporter pengekspor = new CustomExporter(d, pr) { ShouldStopOnError = false };
                pengekspor.Export(new List<ElementId> { v.Id });
                return true;
            }
            catch (Exception ex)
            {
                string sebab = SchedIO.OneLine(ex.Message);
                // Each distinct error text is logged once, because HashSet.Add returns false for
                // repeats.
                if (_renderKabar.Add(sebab))
                    log.Add("[INFO] " + Lang.F("View '{0}' tidak bisa digambar untuk membaca warna ({1}).", new object[] { pr.NamaView, sebab }));
                return false;
            }
        }

        /// <summary>Saya pilih paling banyak 3 view 3D yang menampakkan salah satu benda kerja,
        /// dimulai dari view yang sedang aktif.</summary>
        private static List<View3D> ViewUntuk(Document doc, List<Element> kerja)
        {
            List<View3D> hasil = new List<View3D>();
            try
            {
                View3D aktif = doc.ActiveView as View3D;
                IEnumerable<View3D> semua = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>();
                // The active view is put in front of all other 3D views. It comes up again from
                // the collector, and the duplicate check below skips it. If the active view is not
                // 3D, it is null and skipped.
                foreach (View3D v in new View3D[] { aktif }.Concat(semua))
                {
                    if (v == null || v.IsTemplate) continue;
                    if (hasil.Any(x => x.Id == v.Id)) continue;
                    bool tampak = false;
                    foreach (Element e in kerja)
                    {
                        try
                        {
                            // An element counts as visible when neither the element nor its
                            // category is hidden in the view. An element that throws is simply not
                            // counted.
                            if (e.IsHidden(v)) continue;
                            if (e.Category != null && v.GetCategoryHidden(e.Category.Id)) continue;
                            tampak = true;
                            break;
                        }
                        catch { }
                    }
                    if (tampak)
                    {
                        hasil.Add(v);
                        if (hasil.Count >= 3) break;
                    }
                }
            }
            catch { }
            return hasil;
        }

        private static PetaRender RenderProyek(Document doc, List<Element> kerja, List<string> log)
        {
            PetaRender pr = new PetaRender(null);
            // sisa holds the ids of work elements not yet drawn in any view. One PetaRender
            // collects the results from all views.
            HashSet<long> sisa = new HashSet<long>(kerja.Select(x => Util.Eid(x.Id)));
            foreach (View3D v in ViewUntuk(doc, kerja))
            {
                // The loop stops once rendering is unsupported, every element has been drawn, or
                // the reading deadline has passed.
                if (_renderGagal || sisa.Count == 0 || Lewat(BATAS_BACA)) break;
                // Before each drawing, pr receives only the still-missing ids.
                pr.Hanya(sisa);
                // After a successful drawing, any id that now has meshes in JalaPer is removed, so
                // later views are tried only for elements that are still missing.
                if (Gambar(doc, v, pr, log)) sisa.ExceptWith(pr.JalaPer.Keys);
            }
            return pr;
        }

        /// <summary>Saya cari atau buat view 3D di dalam family, tanpa template, kotak potong
        /// dan kategori impor yang tersembunyi.</summary>
        private static View3D View3DDi(Document fd, List<string> log)
        {
            View3D view = null;
            string sebab = "";
            // Creating or changing a view needs an open transaction in the family document.
            using (Transaction t = new Transaction(fd, "Rennovel - view 3D"))
            {
                try
                {
                    t.Start();
                    view = new FilteredElementCollector(fd).OfClass(typeof(View3D)).Cast<View3D>()
                        .FirstOrDefault(x => !x.IsTemplate);
                    if (view == null)
                    {
                        ViewFamilyType jenis = new FilteredElementCollector(fd).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                        if (jenis != null) view = View3D.CreateIsometric(fd, jenis.Id);
                        else sebab = Lang.T("tidak ada jenis view 3D");
                    }
                    if (view != null)
                    {
                        // The template is detached, so it cannot override the settings made below.
                        // Import categories are shown and the section box is turned off, so no
                        // geometry is hidden or clipped.
                        if (view.ViewTemplateId != ElementId.InvalidElementId)
                            view.ViewTemplateId = ElementId.InvalidElementId;
                        try { view.AreImportCategoriesHidden = false; } catch { }
                        try { view.IsSectionBoxActive = false; } catch { }
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // On failure, the transaction is rolled back if it is still open, and the
                        // method returns no view.
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    }
                    catch { }
                    view = null;
                    sebab = SchedIO.OneLine(ex.Message);
                }
            }
            if (view == null)
                log.Add("[INFO] " + Lang.F("View 3D untuk membaca warna tidak bisa dibuat di dalam family ({0}).", new object[] { sebab }));
            return view;
        }

        private static PetaRender PetaFamily(Document fd, List<string> log)
        {
            // Documents are compared by reference identity, so each open family document gets
            // exactly one entry.
            foreach (KeyValuePair<Document, PetaRender> kv in _petaFam)
                if (object.ReferenceEquals(kv.Key, fd)) return kv.Value;
            PetaRender pr = new PetaRender(null);
            // A failed drawing is cached as null, so that family is not drawn again.
            if (!Gambar(fd, View3DDi(fd, log), pr, log)) pr = null;
            _petaFam.Add(new KeyValuePair<Document, PetaRender>(fd, pr));
            return pr;
        }

        /// <summary>Saya buat kunci titik untuk mencocokkan bentuk dengan peta render: titik
        /// tengah segitiga ("c"), atau titik sudut ("t") bila diminta atau bentuknya solid.</summary>
        private static List<string> KunciRender(GeometryObject g, Transform balik, bool sudut, int maks)
        {
            List<string> kunci = new List<string>();
            try
            {
                Mesh jala = g as Mesh;
                // The "c" and "t" prefixes keep centroid keys and vertex keys separate in the same
                // Titik map.
                if (jala != null && !sudut)
                {
                    int jumlah = jala.NumTriangles;
                    // Triangles are sampled at a fixed step. With 1000 triangles and maks 400, the
                    // step is 2 and 500 centroids are keyed. With 300 triangles, the step is 1 and
                    // all 300 are keyed.
                    int langkah = Math.Max(1, jumlah / maks);
                    for (int i = 0; i < jumlah; i += langkah)
                    {
                        MeshTriangle tri = jala.get_Triangle(i);
                        XYZ p0 = tri.get_Vertex(0);
                        XYZ p1 = tri.get_Vertex(1);
                        XYZ p2 = tri.get_Vertex(2);
                        // The transform maps points into the space of the render map before the
                        // key is built.
                        if (balik != null)
                        {
                            p0 = balik.OfPoint(p0);
                            p1 = balik.OfPoint(p1);
                            p2 = balik.OfPoint(p2);
                        }
                        kunci.Add("c" + KunciXyz((p0 + p1 + p2) / 3d));
                    }
                    return kunci;
                }
                List<XYZ> titik = new List<XYZ>();
                if (jala != null) titik.AddRange(jala.Vertices);
                Solid padat = g as Solid;
                if (padat != null)
                {
                    foreach (Face bidang in padat.Faces)
                    {
                        Mesh m = null;
                        try { m = bidang.Triangulate(); } catch { }
                        if (m != null) titik.AddRange(m.Vertices);
                        // Triangulation stops collecting once there are more than four times maks
                        // points, which is 1600 for maks 400.
                        if (titik.Count > maks * 4) break;
                    }
                }
                // The sampling step is count divided by maks, with a minimum of 1.
                int loncat = Math.Max(1, titik.Count / maks);
                for (int i = 0; i < titik.Count; i += loncat)
                    kunci.Add("t" + KunciXyz(balik != null ? balik.OfPoint(titik[i]) : titik[i]));
            }
            catch { }
            return kunci;
        }

        private static long Suara(List<string> kunci, PetaRender pr, out int kena)
        {
            kena = 0;
            List<long> suara = new List<long>();
            foreach (string k in kunci)
            {
                long kode;
                if (pr.Titik.TryGetValue(k, out kode))
                {
                    // kena counts every key found in the map, including negative codes, but only
                    // non-negative codes are passed as votes.
                    kena++;
                    if (kode >= 0L) suara.Add(kode);
                }
            }
            return Conv3D.Menang(suara, kunci.Count, KODE_KOSONG);
        }

        private static Rona RonaKode(Document doc, Document fd, long kode, Dictionary<long, Rona> cache)
        {
            // Negative codes give null without being cached.
            if (kode < 0L) return null;
            Rona r;
            if (cache.TryGetValue(kode, out r)) return r;
            r = null;
            ElementId id = Util.NewEid(kode);
            // The material is checked in the family document when there is one, and the Rona is
            // then passed through PindahRona with both documents.
            if (MatSah(fd ?? doc, id))
            {
                r = new Rona();
                r.Mat = id;
                if (fd != null) r = PindahRona(doc, fd, r);
                // A Rona with an empty Kunci is dropped.
                if (r != null && r.Kunci.Length == 0) r = null;
            }
            // Null results are cached too, so an unusable code is looked up only once per cache.
            cache[kode] = r;
            return r;
        }

        /// <summary>Saya tandai setiap bentuk polos dengan material pemenang dari peta render.
        /// Hasilnya: [0] bentuk yang dapat material, [1] bentuk tanpa satu titik pun tergambar.</summary>
        private static int[] Terapkan(Document doc, Document fd, Transform balik, List<GeometryObject> polos, PetaRender pr)
        {
            int[] hitung = new int[2];
            Dictionary<long, Rona> cache = new Dictionary<long, Rona>();
            foreach (GeometryObject g in polos)
            {
                if (!Polos(g)) continue;
                int kena;
                long kode = Suara(KunciRender(g, balik, false, 400), pr, out kena);
                // When the centroid vote finds no winner for a mesh, the vote is repeated with
                // vertex keys, and both hit counts are added together.
                if (kode == KODE_KOSONG && g is Mesh)
                {
                    int kenaSudut;
                    kode = Suara(KunciRender(g, balik, true, 400), pr, out kenaSudut);
                    kena += kenaSudut;
                }
                // hitung[1] counts shapes that had no key found in either pass.
                if (kena == 0) hitung[1]++;
                Mesh jala = g as Mesh;
                // Per-triangle colouring runs for every mesh, whether or not the shape as a whole
                // gets a material.
                if (jala != null) RonaSegitiga(doc, fd, balik, jala, pr, cache);
                Rona r = RonaKode(doc, fd, kode, cache);
                if (r != null)
                {
                    Tandai(g, r);
                    hitung[0]++;
                    _sumberRona[1]++;
                }
            }
            return hitung;
        }

        /// <summary>Saya beri rona per segitiga bila satu jala memuat lebih dari satu material
        /// dan hampir semua segitiganya tergambar.</summary>
        private static void RonaSegitiga(Document doc, Document fd, Transform balik, Mesh m, PetaRender pr, Dictionary<long, Rona> cache)
        {
            int jumlah = 0;
            try { jumlah = m.NumTriangles; }
            catch { return; }
            if (jumlah < 2 || pr == null) return;
            Rona[] perTri = new Rona[jumlah];
            HashSet<long> ragam = new HashSet<long>();
            int kena = 0;
            for (int i = 0; i < jumlah; i++)
            {
                long kode;
                try
                {
                    MeshTriangle tri = m.get_Triangle(i);
                    XYZ p0 = tri.get_Vertex(0);
                    XYZ p1 = tri.get_Vertex(1);
                    XYZ p2 = tri.get_Vertex(2);
                    if (balik != null)
                    {
                        p0 = balik.OfPoint(p0);
                        p1 = balik.OfPoint(p1);
                        p2 = balik.OfPoint(p2);
                    }
                    // Triangles whose centroid is not in the map, or that throw, are skipped and
                    // not counted as hits.
                    if (!pr.Titik.TryGetValue("c" + KunciXyz((p0 + p1 + p2) / 3d), out kode)) continue;
                }
                catch { continue; }
                kena++;
                // The shared cache returns one Rona instance per code, so counting by Rona below
                // groups triangles by code.
                Rona r = RonaKode(doc, fd, kode, cache);
                if (r != null)
                {
                    perTri[i] = r;
                    ragam.Add(kode);
                }
            }
            _rsJala++;
            _rsTri += jumlah;
            _rsKena += kena;
            // A single material needs no per-triangle split.
            if (ragam.Count < 2) return;
            // Coverage must reach a ratio of kena to jumlah of at least 9 to NASIB_SIMPAN.
            // Otherwise the mesh only counts toward _rsRagu.
            if (kena * NASIB_SIMPAN < jumlah * 9)
            {
                _rsRagu++;
                return;
            }
            Dictionary<Rona, int> banyak = new Dictionary<Rona, int>();
            Rona terbanyak = null;
            foreach (Rona r in perTri)
            {
                if (r == null) continue;
                int n;
                banyak.TryGetValue(r, out n);
                banyak[r] = n = n + 1;
                // Because the comparison is strict, a tie keeps the Rona that reached that count
                // first.
                if (terbanyak == null || n > banyak[terbanyak]) terbanyak = r;
            }
            // Triangles that were not drawn inherit the most frequent Rona, so every entry is
            // filled.
            for (int i = 0; i < jumlah; i++)
                if (perTri[i] == null) perTri[i] = terbanyak;
            // _jalaCampur counts each mesh once, even if it is processed again.
            if (!_ronaTri.ContainsKey(m)) _jalaCampur++;
            _ronaTri[m] = perTri;
            _campurMaks = Math.Max(_campurMaks, ragam.Count);
        }

        private static Rona[] RonaTri(GeometryObject g)
        {
            Rona[] perTri;
            if (g == null || !_ronaTri.TryGetValue(g, out perTri)) return null;
            return perTri;
        }

        /// <summary>Saya pecah segitiga sebuah jala menjadi pulau-pulau per material.</summary>
        private static void PecahMaterial(List<XYZ[]> semua, double[] tri, Rona[] rt, List<List<XYZ[]>> per, List<Rona> perRona)
        {
            List<Rona> daftar = new List<Rona>();
            Dictionary<Rona, int> nomor = new Dictionary<Rona, int>();
            int[] kode = new int[semua.Count];
            for (int i = 0; i < kode.Length; i++)
            {
                // Triangles beyond the length of rt, or without a Rona, get code -1. Each distinct
                // Rona is numbered in the order it first appears.
                Rona r = i < rt.Length ? rt[i] : null;
                int n = -1;
                if (r != null && !nomor.TryGetValue(r, out n))
                {
                    n = daftar.Count;
                    nomor[r] = n;
                    daftar.Add(r);
                }
                kode[i] = n;
            }
            // PulauServer returns an island index for each triangle. per and perRona are grown so
            // that index is valid.
            int[] pulau = PulauServer(tri, kode);
            for (int h = 0; h < pulau.Length && h < semua.Count; h++)
            {
                while (per.Count <= pulau[h])
                {
                    per.Add(new List<XYZ[]>());
                    perRona.Add(null);
                }
                per[pulau[h]].Add(semua[h]);
                // The island's Rona is set by the last triangle in it that has a code, and it
                // stays null if none has one.
                if (kode[h] >= 0) perRona[pulau[h]] = daftar[kode[h]];
            }
        }

        /// <summary>Saya baca warna benda proyek lewat penggambar Revit dan laporkan hasilnya.</summary>
        private static void WarnaRender(Element e, List<GeometryObject> mentah, PetaRender pr, List<string> log)
        {
            List<GeometryObject> polos = mentah.Where(Polos).ToList();
            if (polos.Count == 0 || pr == null || _renderGagal) return;
            long id = Util.Eid(e.Id);
            int jala;
            // Elements that were not drawn are logged and left untouched.
            if (!pr.JalaPer.TryGetValue(id, out jala))
            {
                log.Add("[INFO] " + Lang.F("'{0}' tidak tergambar di view 3D proyek mana pun yang dicoba (paling banyak 3), jadi warnanya tidak bisa dibaca lewat penggambar Revit di proyek.", new object[] { Label(e) }));
                return;
            }
            HashSet<long> mat;
            pr.MatPer.TryGetValue(id, out mat);
            PetaPakai pakai = new PetaPakai();
            // Only Pr is recorded, with no family document or transform, so WarnaBenda later reads
            // the project map as drawn.
            pakai.Pr = pr;
            _petaEl[id] = pakai;
            int[] hitung = Terapkan(e.Document, null, null, polos, pr);
            log.Add("[INFO] " + Lang.F("Warna '{0}' dibaca lewat penggambar Revit di view '{1}': {2} jala tergambar dengan {3} material, {4} dari {5} benda dapat materialnya, {6} benda tidak satu pun titiknya tergambar.", new object[] { Label(e), pr.ViewPer[id], jala, mat == null ? 0 : mat.Count, hitung[0], polos.Count, hitung[1] }));
        }

        /// <summary>Saya tandai ulang bentuk sebuah benda dengan material dari peta render
        /// yang sudah dicatat untuknya.</summary>
        private static void WarnaBenda(Element e, List<GeometryObject> bentuk)
        {
            PetaPakai pakai;
            if (e == null || !_petaEl.TryGetValue(Util.Eid(e.Id), out pakai) || pakai.Pr == null) return;
            Dictionary<long, Rona> cache = new Dictionary<long, Rona>();
            foreach (GeometryObject g in bentuk)
            {
                // Mentah gives a flat array of nine doubles per triangle, holding x, y and z for
                // three vertices. A 36-value array therefore means four triangles.
                double[] d = Mentah(g);
                if (d == null || d.Length < 9) continue;
                int jumlah = d.Length / 9;
                // At most about 400 centroids are keyed. With 1000 triangles, the step is 2 and
                // 500 centroids are sampled.
                int langkah = Math.Max(1, jumlah / 400);
                List<string> kunci = new List<string>();
                for (int i = 0; i < jumlah; i += langkah)
                {
                    int j = i * 9;
                    XYZ tengah = new XYZ((d[j] + d[j + 3] + d[j + 6]) / 3d,
                        (d[j + 1] + d[j + 4] + d[j + 7]) / 3d,
                        (d[j + 2] + d[j + 5] + d[j + 8]) / 3d);
                    if (pakai.Balik != null) tengah = pakai.Balik.OfPoint(tengah);
                    kunci.Add("c" + KunciXyz(tengah));
                }
                int kena;
                Rona r = RonaKode(e.Document, pakai.Fd, Suara(kunci, pakai.Pr, out kena), cache);
                if (r == null) continue;
                _bendaBaca++;
                Rona lama = RupaDari(g);
                // A shape is retagged only when the new Kunci differs, so _bendaGanti counts real
                // changes, while _bendaBaca counts every read.
                if (lama == null || lama.Kunci != r.Kunci)
                {
                    Tandai(g, r);
                    _bendaGanti++;
                }
            }
        }
    }
}
