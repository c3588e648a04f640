/*
 * Turns triangle and polygon data into Revit mesh geometry through TessellatedShapeBuilder, and
 * keeps one Nasib record per geometry object: the path it took, what it ended as and why it
 * failed. JalaMuka and Isi feed faces to a builder, and JalaBaca tries Jala first, then falls back
 * to polygon faces. Catat creates a record and registers it in _nasibUrut and _nasib, and
 * SebabNasib, Akhir, Hasil and CatatBerisik later find it by the same geometry object, so they do
 * nothing unless Catat ran first. TulisNasib writes every record as a tab-separated file in the
 * folder from FolderJala, where SimpanTri also writes triangle dumps. Other helpers collect family
 * templates and family names, build visible and tangent lines capped by GARIS_NYATA_MAKS, and
 * classify all-planar solids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        /// <summary>
        /// Builds one mesh from polygon faces: each face is an array of loops, each loop an array
        /// of points, and each point is read from its first three doubles. Faces the builder
        /// rejects are skipped. It returns null if no face is accepted, the result has invalid
        /// data, or any exception escapes. Otherwise it returns the first non-null object of the
        /// build result.
        /// </summary>
        private static GeometryObject JalaMuka(double[][][][] muka, ElementId mat,
            ElementId gaya)
        {
            if (muka == null || muka.Length == 0) return null;
            try
            {
                var b = new TessellatedShapeBuilder();
                // Mesh as both target and fallback, so the faces do not have to form a closed
                // solid.
                b.Target = TessellatedShapeBuilderTarget.Mesh;
                b.Fallback = TessellatedShapeBuilderFallback.Mesh;
                // A style is assigned only when it is a real id; null or InvalidElementId leaves
                // the builder's default.
                if (gaya != null && gaya != ElementId.InvalidElementId) b.GraphicsStyleId = gaya;
                // false opens the set as not closed, matching the mesh target.
                b.OpenConnectedFaceSet(false);
                int masuk = 0;
                foreach (var raut in muka)
                {
                    try
                    {
                        b.AddFace(new TessellatedFace(GelangXyz(raut), mat ?? ElementId.InvalidElementId));
                        masuk++;
                    }
                    catch { }
                }
                // Close and Build are skipped when nothing was added, so an empty face set is
                // never built.
                if (masuk == 0) return null;
                b.CloseConnectedFaceSet();
                b.Build();
                var hasil = b.GetBuildResult();
                if (hasil == null || hasil.HasInvalidData) return null;
                foreach (var g0 in hasil.GetGeometricalObjects())
                    if (g0 != null) return g0;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps loop order and point order. A point with fewer than three values throws here, and
        /// JalaMuka catches that per face, so only that face is dropped.
        /// </summary>
        private static List<IList<XYZ>> GelangXyz(double[][][] f)
        {
            var raut = new List<IList<XYZ>>();
            foreach (var gelang in f)
            {
                var xyz = new List<XYZ>();
                foreach (var v in gelang) xyz.Add(new XYZ(v[0], v[1], v[2]));
                raut.Add(xyz);
            }
            return raut;
        }

        /// <summary>
        /// Overload that adds the triangles with no material.
        /// </summary>
        static void Isi(TessellatedShapeBuilder b, List<XYZ[]> seg, bool tertutup)
        {
            Isi(b, seg, tertutup, ElementId.InvalidElementId);
        }
        // Kembalikan jumlah segitiga yang ditolak Revit (bukan exception).
        static int Isi(TessellatedShapeBuilder b, List<XYZ[]> seg, bool tertutup,
            ElementId mat)
        {
            // Opens one face set with tertutup as its closed flag and adds each triangle as its
            // own face. Unlike JalaMuka it always closes and builds, even when every face was
            // rejected. The build result stays on the builder for the caller to read, and the
            // count of rejected faces is returned.
            int ditolak = 0;
            b.OpenConnectedFaceSet(tertutup);
            foreach (var t in seg)
            {
                try
                {
                    // The triangle array is copied into a list for TessellatedFace; a null
                    // material becomes InvalidElementId.
                    b.AddFace(new TessellatedFace(new List<XYZ>(t), mat ?? ElementId.InvalidElementId));
                }
                catch { ditolak++; }
            }
            b.CloseConnectedFaceSet();
            b.Build();
            return ditolak;
        }

        // Simpan contoh segitiga dan catat beserta alasan gagalnya.
        static void Gagal(List<string> log, List<XYZ[]> seg, string sebab)
        {
            // The path stays empty unless a sample is written. _disimpanN.Add returns false for a
            // triangle count already seen, so each count is saved at most once: two failing meshes
            // of 48 triangles produce only jala-48.txt. Once _disimpan reaches 20, Add is not
            // called at all. _disimpan counts only writes that returned a path.
            string path = "";
            if (_disimpan < 20 && _disimpanN.Add(seg.Count))
            {
                path = SimpanTri("jala-" + seg.Count, "segitiga benda yang gagal dirapatkan",
                                 TriDari(seg));
                if (path.Length > 0) _disimpan++;
            }
            log.Add("[INFO] Jala " + seg.Count + " segitiga tidak bisa dijadikan gumpalan padat: "
                + sebab + (path.Length > 0 ? ". Segitiganya disimpan di " + path : "") + ".");
        }

        /// <summary>
        /// Returns false for a null object or one that has no record. Records on the JALUR_KECIL
        /// path are small. An "entourage" record counts as small when its box's longest side,
        /// converted by KAKI_KE_MM, is under KECIL_ENT_MM; without a box it is not small.
        /// </summary>
        static bool Kecil(GeometryObject g)
        {
            Nasib n;
            if (g == null || !_nasib.TryGetValue(g, out n)) return false;
            if (n.Jalur == JALUR_KECIL) return true;
            if (n.Jalur != "entourage" || n.Lo == null) return false;
            double ld = Math.Max(n.Hi[0] - n.Lo[0],
                Math.Max(n.Hi[1] - n.Lo[1], n.Hi[2] - n.Lo[2]));
            return ld * Conv3D.KAKI_KE_MM < KECIL_ENT_MM;
        }

        static string FolderJala()
        {
            // The folder is created on every call; CreateDirectory leaves an existing folder as it
            // is.
            var folder = Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Rennovel"), "jala");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The box comes from the triangle vertices when triangles are given, else from a solid's
        /// bounding box. For any other geometry Lo and Hi are never set here. Each call is appended
        /// to _nasibUrut, but only a non-null object goes into _nasib. A second call for the same
        /// object replaces its map entry, while both records stay in the list.
        /// </summary>
        static Nasib Catat(GeometryObject g, List<XYZ[]> seg, string jalur)
        {
            var n = new Nasib();
            n.G = g;
            n.Jalur = jalur;
            if (seg != null && seg.Count > 0)
            {
                n.Tri = seg.Count;
                // Lo starts at MaxValue and Hi at MinValue, so the first vertex sets both bounds.
                n.Lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
                n.Hi = new[] { double.MinValue, double.MinValue, double.MinValue };
                foreach (var t in seg) foreach (var v in t)
                {
                    n.Lo[0] = Math.Min(n.Lo[0], v.X); n.Hi[0] = Math.Max(n.Hi[0], v.X);
                    n.Lo[1] = Math.Min(n.Lo[1], v.Y); n.Hi[1] = Math.Max(n.Hi[1], v.Y);
                    n.Lo[2] = Math.Min(n.Lo[2], v.Z); n.Hi[2] = Math.Max(n.Hi[2], v.Z);
                }
            }
            else
            {
                var s = g as Solid;
                if (s != null) try
                    {
                        var bb = s.GetBoundingBox();
                        n.Lo = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
                        n.Hi = new[] { double.MinValue, double.MinValue, double.MinValue };
                        // The three low bits of c choose min or max per axis: c = 5 (binary 101)
                        // gives Max.X, Min.Y, Max.Z. Each corner goes through the box's Transform
                        // before the min/max, so Lo and Hi end up axis-aligned in model
                        // coordinates.
                        for (int c = 0; c < 8; c++)
                        {
                            var v = bb.Transform.OfPoint(new XYZ(
                                (c & 1) == 0 ? bb.Min.X : bb.Max.X,
                                (c & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                                (c & 4) == 0 ? bb.Min.Z : bb.Max.Z));
                            n.Lo[0] = Math.Min(n.Lo[0], v.X); n.Hi[0] = Math.Max(n.Hi[0], v.X);
                            n.Lo[1] = Math.Min(n.Lo[1], v.Y); n.Hi[1] = Math.Max(n.Hi[1], v.Y);
                            n.Lo[2] = Math.Min(n.Lo[2], v.Z); n.Hi[2] = Math.Max(n.Hi[2], v.Z);
                        }
                    }
                    catch { n.Lo = null; n.Hi = null; }
            }
            _nasibUrut.Add(n);
            if (g != null) _nasib[g] = n;
            return n;
        }
        /// <summary>
        /// Only the first non-empty reason is kept; later calls leave it unchanged.
        /// </summary>
        static void SebabNasib(GeometryObject g, string sebab)
        {
            Nasib n;
            if (g != null && !string.IsNullOrEmpty(sebab) && _nasib.TryGetValue(g, out n)
                && n.Sebab.Length == 0) n.Sebab = sebab;
        }
        /// <summary>
        /// Steps are chained in call order: "a" and then "b" give "a&gt;b".
        /// </summary>
        static void Akhir(GeometryObject g, string akhir)
        {
            Nasib n;
            if (g != null && _nasib.TryGetValue(g, out n))
                n.Akhir = n.Akhir.Length == 0 ? akhir : n.Akhir + ">" + akhir;
        }
        /// <summary>
        /// Stores a short summary such as "mesh 120" or "solid 6", or the type name for other
        /// geometry. For a mesh it also copies the current _luasAkhir and _cadanganAkhir, so it
        /// records whatever the latest step left in them.
        /// </summary>
        static void Hasil(GeometryObject g, GeometryObject p)
        {
            Nasib n;
            if (g == null || !_nasib.TryGetValue(g, out n)) return;
            try
            {
                var mesh = p as Mesh;
                var solid = p as Solid;
                n.Hasil = p == null ? "null" : mesh != null ? "mesh " + mesh.NumTriangles
                    : solid != null ? "solid " + solid.Faces.Size : p.GetType().Name;
                if (mesh != null) { n.Luas = _luasAkhir; n.Cadangan = _cadanganAkhir; }
            }
            catch { n.Hasil = "?"; }
        }

        private static GeometryObject JalaBaca(List<XYZ[]> seg)
        {
            // _blokCacat and _blokCacatTri are restored after Jala, so this call leaves those
            // counters as they were.
            int mulaiGagal = _blokCacat, mulaiTri = _blokCacatTri;
            GeometryObject h = Jala(seg);
            _blokCacat = mulaiGagal; _blokCacatTri = mulaiTri;
            if (h != null) return h;
            // Fallback when Jala gives null: polygon faces from Conv3D.MukaPoligon, with no
            // material and no style.
            return JalaMuka(Conv3D.MukaPoligon(TriDari(seg)),
                ElementId.InvalidElementId, ElementId.InvalidElementId);
        }

        // Catat benda yang tidak dipasang beserta ukurannya; beberapa yang pertama
        // disimpan sebagai contoh.
        static void Hilang(List<XYZ[]> seg, string sebab)
        {
            // Counts the object and records it with null geometry on the "HILANG" path. It
            // therefore appears in the report but cannot be looked up by object.
            _hilang++;
            var nb = Catat(null, seg, "HILANG");
            nb.Sebab = sebab ?? "";
            // At most three examples. An entry is added even when saving fails, just without a
            // path.
            if (_hilangContoh.Count >= 3) return;
            string ps = SimpanTri("hilang-" + seg.Count, "segitiga benda yang tidak bisa dipasang sama sekali", TriDari(seg));
            _hilangContoh.Add(Lang.T(Ukuran(seg)) + (ps.Length > 0 ? ", " + ps : ""));
        }

        static string NamaRona(Document doc, Rona r)
        {
            // Prefers the name of the material, looked up in r.Asal or else doc. It falls back to
            // r.Nama, or to an empty string, when there is no material or the lookup throws.
            if (r == null) return "";
            try
            {
                if (r.Mat != null && r.Mat != ElementId.InvalidElementId)
                {
                    var m = (r.Asal ?? doc).GetElement(r.Mat) as Material;
                    if (m != null) return m.Name;
                }
            }
            catch { }
            return r.Nama ?? "";
        }

        static string TulisNasib(Document doc)
        {
            // Returns "" when there are no records or anything fails; otherwise returns the path
            // of the new file.
            if (_nasibUrut.Count == 0) return "";
            try
            {
                var ci = CultureInfo.InvariantCulture;
                var folder = FolderJala();
                // The fixed-width timestamp goes down to milliseconds, so an ordinal sort of the
                // names is also chronological.
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", ci);
                var path = Path.Combine(folder, "nasib-benda-" + ts + ".tsv");
                try
                {
                    var lama = Directory.GetFiles(folder, "nasib-benda-*.tsv");
                    Array.Sort(lama, StringComparer.Ordinal);
                    // Keeps only the newest nine older reports: with twelve, indices 0 to 2 are
                    // deleted, leaving ten files once the new one is written.
                    for (int i = 0; i < lama.Length - 9; i++) File.Delete(lama[i]);
                }
                catch { }
                // Copies _mentah into a dictionary using the SamaRef comparer, so that each row
                // can look up its triangle data by geometry object.
                var cacat = new Dictionary<GeometryObject, double[]>(new SamaRef());
                foreach (var kv in _mentah) cacat[kv.Key] = kv.Value;
                using (var tw = new StreamWriter(path, false))
                {
                    tw.WriteLine("# Rennovel 1.17 - Converter 3D " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", ci)
                        + " - mm");
                    tw.WriteLine("no\tjalur\takhir\thasil\tsegitiga\tx0\ty0\tz0\tdx\tdy\tdz\tsisi_mm\tmaterial\tdicat_dari\tgaris\tsebab\tberisik\tluas_persen\tcadangan");
                    int no = 0;
                    foreach (var n in _nasibUrut)
                    {
                        var r = RupaDari(n.G);
                        double[] tri = null;
                        if (n.G != null) cacat.TryGetValue(n.G, out tri);
                        // Nineteen columns match the header. Columns 5 to 7 hold the box minimum
                        // in whole mm, 8 to 10 the box sizes with one decimal, and 11 the
                        // Conv3D.SisiKhas value of the triangles. Rows come out in the order Catat
                        // created them.
                        var bar = new string[19];
                        bar[0] = (++no).ToString(ci);
                        bar[1] = n.Jalur; bar[2] = n.Akhir; bar[3] = n.Hasil;
                        bar[4] = n.Tri.ToString(ci);
                        for (int c = 0; c < 3; c++)
                        {
                            bar[5 + c] = n.Lo == null ? "" : (n.Lo[c] * Conv3D.KAKI_KE_MM).ToString("0", ci);
                            bar[8 + c] = n.Lo == null ? "" : ((n.Hi[c] - n.Lo[c]) * Conv3D.KAKI_KE_MM).ToString("0.#", ci);
                        }
                        bar[11] = tri == null ? "" : (Conv3D.SisiKhas(tri) * Conv3D.KAKI_KE_MM).ToString("0.#", ci);
                        bar[12] = NamaRona(doc, r);
                        bar[13] = r != null ? (r.Dari ?? "") : "";
                        bar[14] = r != null && r.AdaGaris ? r.GR + "," + r.GG + "," + r.GB : "";
                        // The reason goes through SchedIO.OneLine before being joined into the
                        // tab-separated row.
                        bar[15] = SchedIO.OneLine(n.Sebab ?? "");
                        bar[16] = n.Berisik ?? "";
                        // A negative Luas leaves the column blank.
                        bar[17] = n.Luas >= 0 ? n.Luas.ToString("0.#", ci) : "";
                        bar[18] = n.Cadangan ?? "";
                        tw.WriteLine(string.Join("\t", bar));
                    }
                }
                return path;
            }
            catch { return ""; }
        }

        // Simpan segitiga ke berkas teks, 9 angka per baris (koordinat mm).
        static string SimpanTri(string nama, string judul, double[] tri)
        {
            // An existing file with the same name is overwritten. Each line holds one triangle of
            // nine converted values, and trailing values that do not fill nine are dropped: 20
            // values give two lines. Callers check the returned string's Length, since failure
            // returns "".
            try
            {
                var path = Path.Combine(FolderJala(), nama + ".txt");
                using (var tw = new StreamWriter(path, false))
                {
                    tw.WriteLine("# " + judul + " - mm, 9 angka per baris");
                    var isi = new string[9];
                    for (int c = 0; c + 8 < tri.Length; c += 9)
                    {
                        for (int i = 0; i < 9; i++)
                            isi[i] = (tri[c + i] * Conv3D.KAKI_KE_MM)
                                .ToString("0.######", CultureInfo.InvariantCulture);
                        tw.WriteLine(string.Join(" ", isi));
                    }
                }
                return path;
            }
            catch { return ""; }
        }

        static string Isu(TessellatedShapeBuilderResult r)
        {
            // An issue that makes the data unusable is returned at once. Otherwise the first
            // non-empty description is returned, and with none, the builder outcome. Descriptions
            // are trimmed and lose their trailing periods.
            var utama = "";
            try
            {
                for (int i = 0; i < r.GetNumberOfFaceSets(); i++)
                    foreach (var isu in r.GetIssuesForFaceSet(i))
                    {
                        string d = isu.GetIssueDescription();
                        if (string.IsNullOrEmpty(d)) continue;
                        d = d.Trim().TrimEnd('.');
                        if (isu.MakesDataUnusable()) return d;
                        if (utama.Length == 0) utama = d;
                    }
            }
            catch { }
            if (utama.Length > 0) return utama;
            try { return "hasil Revit: " + r.Outcome; } catch { return ""; }
        }

        // Poligon lebih dari tiga titik dipecah jadi kipas segitiga dari titik tengahnya.
        private static List<XYZ[]> Kipas(List<XYZ[]> poli)
        {
            // Triangles pass through as the same array. A polygon of n points becomes n triangles
            // around the average of its points, so a quad gives four triangles sharing its centre.
            var hasil = new List<XYZ[]>(poli.Count * 2);
            foreach (var p in poli)
            {
                if (p.Length == 3) { hasil.Add(p); continue; }
                var tengah = XYZ.Zero;
                foreach (var v in p) tengah = tengah.Add(v);
                tengah = tengah.Divide(p.Length);
                for (int i = 0; i < p.Length; i++)
                    hasil.Add(new[] { tengah, p[i], p[(i + 1) % p.Length] });
            }
            return hasil;
        }

        private static HashSet<string> NamaFamily(Document doc)
        {
            // Case-insensitive set. A name that throws is skipped, and a null name is stored as
            // "".
            var nama = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
                {
                    try { nama.Add(f.Name ?? ""); } catch { }
                }
            }
            catch { }
            return nama;
        }

        private static string Templat(Autodesk.Revit.ApplicationServices.Application app, List<string> log)
        {
            // Conv3D.PilihTemplat gives an index into the candidates; a negative index means none
            // was picked, and an empty path is returned after logging.
            var calon = CalonTemplat(app);
            int pilih = Conv3D.PilihTemplat(calon.ToArray());
            if (pilih < 0)
            {
                log.Add("[PERIKSA] Templat family Generic Model tidak ketemu sendiri di komputer ini, jadi isian templatnya dibiarkan kosong.");
                return "";
            }
            log.Add("[INFO] Templat family: " + calon[pilih]);
            return calon[pilih];
        }

        internal static List<string> CalonTemplat(Autodesk.Revit.ApplicationServices.Application app)
        {
            // Searches FamilyTemplatePath recursively for .rft files. The common application data
            // Autodesk folder is searched only when that gives nothing. Errors leave the list as
            // it is, possibly empty.
            var calon = new List<string>();
            try
            {
                string folder = app.FamilyTemplatePath;
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    calon.AddRange(Directory.GetFiles(folder, "*.rft", SearchOption.AllDirectories));
            }
            catch { }
            if (calon.Count == 0)
            {
                try
                {
                    string umum = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk");
                    if (Directory.Exists(umum))
                        calon.AddRange(Directory.GetFiles(umum, "*.rft", SearchOption.AllDirectories));
                }
                catch { }
            }
            return calon;
        }

        private static Conv3D.Loft Rancang(double[] tri, Conv3D.Sapuan tigaD,
            ref string sebab)
        {
            // On success sebab is left unchanged. On failure, a reason from Conv3D.LoftSumbu is
            // appended through TambahSebab.
            string gagal = "";
            var loft = Conv3D.LoftSumbu(tri, out gagal);
            if (loft == null && !string.IsNullOrEmpty(gagal))
                sebab = Conv3D.TambahSebab(sebab, gagal);
            return loft;
        }

        private static void GarisNyata(Document fd, GeometryObject p, ElementId gaya,
            List<GeometryObject> garis, double[] asal)
        {
            // The given triangles are used when present; otherwise they are read from the
            // geometry, and nothing is added if that fails.
            double[] tri = asal ?? TriGeom(p);
            if (tri == null) return;
            // The lines are computed twice, unshifted and shifted by GARIS_NYATA_GESER_MM, and
            // Ramping joins them; each six values form one segment.
            var grs = Ramping(Conv3D.GarisNyata(tri, Conv3D.KAKI_KE_MM, 0),
                Conv3D.GarisNyata(tri, Conv3D.KAKI_KE_MM, GARIS_NYATA_GESER_MM), tri);
            double tol = fd.Application.ShortCurveTolerance;
            for (int c = 0; c + 5 < grs.Length; c += 6)
            {
                var a = new XYZ(grs[c], grs[c + 1], grs[c + 2]);
                var b = new XYZ(grs[c + 3], grs[c + 4], grs[c + 5]);
                // Segments no longer than ShortCurveTolerance are skipped, since Line.CreateBound
                // would reject them.
                if (a.DistanceTo(b) <= tol) continue;
                // The cap counts _garisNyata plus every line already in the list, including lines
                // from earlier calls. Segments past it are only counted in _garisNyataLebih.
                if (_garisNyata + garis.Count >= GARIS_NYATA_MAKS) { _garisNyataLebih++; continue; }
                try
                {
                    var l = Line.CreateBound(a, b);
                    if (gaya != ElementId.InvalidElementId) l.SetGraphicsStyleId(gaya);
                    garis.Add(l);
                }
                catch { }
            }
        }

        // Garis singgung benda lengkung; kembalikan jumlah garis yang ditambahkan.
        private static int Singgung(Document fd, GeometryObject p, ElementId gaya,
            List<GeometryObject> garis, double[] asal)
        {
            // Same flow as GarisNyata, using tangent lines with a shift of 1. Its cap also
            // includes _singgung, and it returns only the lines this call added.
            double[] tri = asal ?? TriGeom(p);
            if (tri == null) return 0;
            var grs = Ramping(Conv3D.GarisSinggung(tri, Conv3D.KAKI_KE_MM, 0),
                Conv3D.GarisSinggung(tri, Conv3D.KAKI_KE_MM, 1), tri);
            double tol = fd.Application.ShortCurveTolerance;
            int jumlah = 0;
            for (int c = 0; c + 5 < grs.Length; c += 6)
            {
                var a = new XYZ(grs[c], grs[c + 1], grs[c + 2]);
                var b = new XYZ(grs[c + 3], grs[c + 4], grs[c + 5]);
                if (a.DistanceTo(b) <= tol) continue;
                if (_garisNyata + _singgung + garis.Count >= GARIS_NYATA_MAKS) { _garisNyataLebih++; continue; }
                try
                {
                    var l = Line.CreateBound(a, b);
                    if (gaya != ElementId.InvalidElementId) l.SetGraphicsStyleId(gaya);
                    garis.Add(l);
                    jumlah++;
                }
                catch { }
            }
            return jumlah;
        }

        // Sambung ruas garis yang segaris; batas simpangan paling besar 0,5 mm.
        private static double[] Ramping(double[] polos, double[] geser, double[] tri)
        {
            // When the inputs are missing or differ in length, geser is returned as it is. arah
            // takes three values per six-value segment: the shifted first endpoint minus the plain
            // one.
            if (polos == null || geser == null || polos.Length != geser.Length) return geser;
            var arah = new double[polos.Length / 2];
            for (int s = 0; s < polos.Length / 6; s++)
                for (int c = 0; c < 3; c++)
                    arah[3 * s + c] = geser[6 * s + c] - polos[6 * s + c];
            // The limit is the smaller of GARIS_RAMPING_MM converted by KAKI_KE_MM and
            // GARIS_RAMPING_REL times the triangles' diagonal.
            double batas = Math.Min(GARIS_RAMPING_MM / Conv3D.KAKI_KE_MM, GARIS_RAMPING_REL * Conv3D.Diagonal(tri));
            return Conv3D.RantaiRuas(polos, arah, 0.01 / Conv3D.KAKI_KE_MM, batas);
        }

        private static double[] TriGeom(GeometryObject g)
        {
            // Solids go through Segitiga, and meshes are copied triangle by triangle with three
            // vertices each. Any other geometry, or any exception, gives null.
            try
            {
                var s = g as Solid;
                if (s != null) return Segitiga(s);
                var m = g as Mesh;
                if (m == null) return null;
                var seg = new List<XYZ[]>();
                for (int i = 0; i < m.NumTriangles; i++)
                {
                    var t = m.get_Triangle(i);
                    seg.Add(new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) });
                }
                return TriDari(seg);
            }
            catch { return null; }
        }

        private static void CatatBerisik(GeometryObject g, int bs, double landai,
            double tajam, double[] tri)
        {
            Nasib n;
            if (g == null || !_nasib.TryGetValue(g, out n)) return;
            var ci = CultureInfo.InvariantCulture;
            // Produces text such as "kasar 12/45": bs 2 gives "rapat", 1 gives "kasar", anything
            // else "tidak", followed by landai and tajam rounded to whole numbers.
            n.Berisik = (bs == 2 ? "rapat" : bs == 1 ? "kasar" : "tidak")
                + " " + landai.ToString("0", ci) + "/" + tajam.ToString("0", ci);
            if (tri == null || _berisikSimpan >= BERISIK_SIMPAN_MAKS) return;
            // Triangles are saved only while under BERISIK_SIMPAN_MAKS and when SisiKhas converted
            // by KAKI_KE_MM is at least 50; the saved file name is appended.
            if (Conv3D.SisiKhas(tri) * Conv3D.KAKI_KE_MM < 50) return;
            var path = SimpanTri("berisik-" + (++_berisikSimpan),
                "segitiga calon lengkungan kasar (" + n.Berisik + ")", tri);
            if (path.Length > 0) n.Berisik += " " + Path.GetFileName(path);
        }

        // Benda yang semua mukanya datar dan tepinya lebih banyak (menurut panjang)
        // di antara muka yang hampir sejajar daripada di antara muka yang bersudut.
        private static bool BersegiLandai(Solid s)
        {
            // Any non-planar face gives false, as does any exception. Edge lengths are summed by
            // the angle between the edge's two faces, and the result is true only when the
            // near-parallel total is strictly larger. In a cube every edge joins perpendicular
            // faces (dot 0), so all length goes to landai and the result is false.
            double tegak = 0, landai = 0;
            try
            {
                foreach (Face muka in s.Faces) if (!(muka is PlanarFace)) return false;
                // The threshold is cos 30 degrees, about 0.866; Abs treats
                // opposite normals as parallel.
                double batasTegak = Math.Cos(Math.PI / 6.0);      // normal berselisih kurang dari 30 derajat
                foreach (Edge tepi in s.Edges)
                {
                    var f1 = tepi.GetFace(0) as PlanarFace;
                    var f2 = tepi.GetFace(1) as PlanarFace;
                    if (f1 == null || f2 == null) continue;
                    double dot = Math.Abs(f1.FaceNormal.DotProduct(f2.FaceNormal));
                    double panj = tepi.ApproximateLength;
                    if (dot > batasTegak) tegak += panj; else landai += panj;
                }
            }
            catch { return false; }
            return tegak > landai;
        }
    }
}
