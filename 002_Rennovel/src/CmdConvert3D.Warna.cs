/*
 * Assigns materials and colours to converted geometry objects, each tracked by a Rona record that
 * RupaDari reads and Tandai writes. CatLapis swaps materials listed in _garisLapis for a table
 * colour. WarnaKategori and WarnaFamily fill objects that have no Rona key, either from the
 * category material, the nearest coloured neighbour, or a render map read from the opened family
 * document. WarnaHilang reports drawn materials that no output object uses, reading the PetaPakai
 * entries WarnaFamily stores in _petaEl. MatFam, MatProyek and MatWarna find, copy or create the
 * material a target document needs, and Berwarna rebuilds an object as a mesh carrying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        /// <summary>
        /// Works in two passes. The first collects objects whose material name is a _garisLapis key
        /// and whose material does not use its render appearance for shading. The second gives each
        /// name a weighted median size, and retags only those objects that Conv3D.CatGaris accepts.
        /// </summary>
        private static void CatLapis(Document doc, List<GeometryObject> bentuk)
        {
            List<BendaCat> terkenal = new List<BendaCat>();
            foreach (GeometryObject g in bentuk)
            {
                Rona ru = RupaDari(g);
                if (ru == null || ru.Mat == ElementId.InvalidElementId) continue;
                double[] mentah = Mentah(g);
                // Each triangle takes 9 values (3 vertices of 3 coordinates), so fewer than 9
                // means there is not even one triangle to measure.
                if (mentah == null || mentah.Length < 9) continue;
                Material mat = null;
                // Asal, when set, is the document that owns the material id. Otherwise the id
                // belongs to doc.
                try { mat = (ru.Asal ?? doc).GetElement(ru.Mat) as Material; } catch { }
                if (mat == null) continue;
                string nama = ""; try { nama = mat.Name ?? ""; } catch { }
                if (nama.Length == 0 || !_garisLapis.ContainsKey(nama)) continue;
                bool lurus = false; try { lurus = mat.UseRenderAppearanceForShading; } catch { }
                if (lurus) continue;
                BendaCat b = new BendaCat();
                // Multiplying by 304.8 turns the SisiKhas result from feet into millimetres. T is
                // the triangle count, so 90 raw values give T = 10.
                b.G = g; b.M = mat; b.N = nama; b.S = Conv3D.SisiKhas(mentah) * 304.8; b.T = mentah.Length / 9;
                terkenal.Add(b);
            }
            Dictionary<string, double> sisi = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Objects are grouped by name without regard to case. Each group's median is weighted
            // by triangle count, so larger meshes pull it harder.
            foreach (var grup in terkenal.GroupBy(x => x.N, StringComparer.OrdinalIgnoreCase))
                sisi[grup.Key] = Conv3D.MedianTimbang(grup.Select(x => x.S).ToArray(), grup.Select(x => x.T).ToArray());
            foreach (BendaCat b in terkenal)
            {
                int trans = 0; try { trans = b.M.Transparency; } catch { }
                byte[] ru = _garisLapis[b.N];
                // The object's own size is used when it is smaller than its group median, and the
                // median otherwise. For example, S = 2 with a median of 5 gives 2, and S = 8 gives
                // 5.
                double ukur = Math.Min(b.S, sisi[b.N]);
                // If reading Transparency throws, it stays 0. Objects that CatGaris rejects keep
                // their current Rona.
                if (!Conv3D.CatGaris(WarnaMat(b.M), trans, ru, ukur)) continue;
                Rona baru = new Rona(); baru.R = ru[0]; baru.G = ru[1]; baru.B = ru[2]; baru.AdaWarna = true;
                baru.GR = ru[0]; baru.GG = ru[1]; baru.GB = ru[2]; baru.AdaGaris = true;
                // Dari keeps the source material name, so WarnaHilang can still count this object
                // as using that material after Mat is dropped.
                baru.Nama = Conv3D.Bersih("Import - " + b.N); baru.Dari = b.N;
                Tandai(b.G, baru);
                // TryGetValue leaves n at 0 on the first hit, so the count starts at 1.
                int n; _catGaris.TryGetValue(b.N, out n); _catGaris[b.N] = n + 1;
                _catSisi[b.N] = sisi[b.N];
            }
        }

        /// <summary>
        /// Sums triangle counts per material name over the render maps in _petaEl. It then removes
        /// every name that some output object still carries, and logs what remains, largest first.
        /// It also logs how many meshes were drawn without a material, with a few of their colours.
        /// </summary>
        private static void WarnaHilang(Document doc, List<Tugas> tugas, List<string> log)
        {
            Dictionary<string, long> hilang = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            HashSet<PetaRender> dipakai = new HashSet<PetaRender>();
            int tanpaWarna = 0; HashSet<long> warnaTanpa = new HashSet<long>();
            foreach (PetaPakai pp in _petaEl.Values)
            {
                // Several elements can share one PetaRender. HashSet.Add returns false for a
                // repeat, so each map is counted only once.
                if (pp.Pr == null || !dipakai.Add(pp.Pr)) continue;
                tanpaWarna += pp.Pr.TanpaMat; warnaTanpa.UnionWith(pp.Pr.WarnaTanpa);
                Document d = pp.Fd ?? doc;
                foreach (var kv in pp.Pr.TriPer)
                {
                    // Negative keys are never looked up as materials.
                    if (kv.Key < 0) continue;
                    string nama = NamaMat(d, Util.NewEid(kv.Key));
                    if (nama.Length == 0) continue;
                    // The same material name coming from different documents merges into one
                    // total.
                    long n; hilang.TryGetValue(nama, out n); hilang[nama] = n + kv.Value;
                }
            }
            if (hilang.Count == 0) return;
            HashSet<string> dalambenda = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Tugas mana in tugas) foreach (GeometryObject g in mana.Bentuk)
            {
                Rona ru = RupaDari(g);
                // An object counts by its material's name, or by Dari when it has no material id.
                if (ru != null && ru.Mat != ElementId.InvalidElementId) dalambenda.Add(NamaMat(ru.Asal ?? doc, ru.Mat));
                else if (ru != null && ru.Dari.Length > 0) dalambenda.Add(ru.Dari);
            }
            List<string> pakai = new List<string>();
            foreach (var kv in hilang.OrderByDescending(x => x.Value))
                if (!dalambenda.Contains(kv.Key)) pakai.Add(kv.Key + " (" + kv.Value + ")");
            if (pakai.Count > 0)
                log.Add("[PERIKSA] " + Lang.F("{0} material tergambar di import aslinya tetapi tidak dipakai satu benda hasil pun (jumlah segitiganya di gambar Revit): {1}.", new object[] { pakai.Count, string.Join(", ", pakai.Take(12).ToArray()) + (pakai.Count > 12 ? ", +" + (pakai.Count - 12) : "") }));
            else log.Add("[INFO] " + Lang.F("Ke-{0} material yang tergambar di import aslinya dipakai benda hasil.", new object[] { hilang.Count }));
            if (tanpaWarna > 0)
            {
                List<string> warna = new List<string>();
                // At most 6 colours are shown, taken in the set's own enumeration order. Only
                // codes that WarnaKode decodes are listed.
                foreach (long w in warnaTanpa.Take(6))
                {
                    byte r, g, b;
                    if (Conv3D.WarnaKode(w, out r, out g, out b)) warna.Add(r + "," + g + "," + b);
                }
                log.Add("[INFO] " + Lang.F("{0} jala digambar Revit tanpa material (warna bawaannya {1}) - bagian itu ikut warna benda di sekitarnya.", new object[] { tanpaWarna, string.Join("; ", warna.ToArray()) }));
            }

        }

        /// <summary>
        /// Fills objects whose Rona has no key. If the element's category has a material, every
        /// such object gets that material. Otherwise each one copies the Rona of the coloured
        /// object whose bounding-box centre is closest.
        /// </summary>
        private static void WarnaKategori(Element e, List<GeometryObject> bentuk, List<string> log)
        {
            List<GeometryObject> tanpa = bentuk.Where(Polos).ToList();
            if (e == null || tanpa.Count == 0) return;
            string namaKat = "";
            Material matKat = null;
            // If the category is missing or its properties throw, namaKat stays empty and matKat
            // stays null, so the nearest-neighbour path runs instead.
            try
            {
                namaKat = e.Category.Name ?? "";
                matKat = e.Category.Material;
            }
            catch { }
            if (matKat != null)
            {
                Rona ruKat = new Rona();
                ruKat.Mat = matKat.Id; ruKat.Nama = matKat.Name ?? "";
                // A single Rona instance is shared by every object tagged here.
                foreach (GeometryObject g in tanpa) Tandai(g, ruKat);
                log.Add("[INFO] " + Lang.F("{0} benda tidak membawa material di berkas asalnya. Revit menggambarnya dengan material kategori {1} ('{2}'), jadi benda itu memakai material yang sama - kalau tidak, di kategori tujuan ia tampil putih.", new object[] { tanpa.Count, namaKat, ruKat.Nama }));
                return;
            }
            List<GeometryObject> bawa = bentuk.Where(g => !Polos(g)).ToList();
            // With no coloured objects there is nothing to copy from.
            if (bawa.Count == 0) return;
            Dictionary<string, int> pakai = new Dictionary<string, int>();
            int dipetakan = 0;
            foreach (GeometryObject g in tanpa)
            {
                double[] pusat = PusatBenda(g);
                if (pusat == null) continue;
                GeometryObject dekat = null; double terbaik = double.MaxValue;
                foreach (GeometryObject o in bawa)
                {
                    double[] q = PusatBenda(o);
                    if (q == null) continue;
                    // Squared distance is enough for choosing the closest, so no square root is
                    // taken.
                    double d2 = (pusat[0] - q[0]) * (pusat[0] - q[0]) + (pusat[1] - q[1]) * (pusat[1] - q[1]) + (pusat[2] - q[2]) * (pusat[2] - q[2]);
                    if (d2 < terbaik) { terbaik = d2; dekat = o; }
                }
                Rona ru = RupaDari(dekat);
                if (ru == null) continue;
                // The neighbour's Rona object itself is attached, not a copy.
                Tandai(g, ru);
                dipetakan++;
                // This name is used only for the log summary, and "?" stands in when it is empty.
                string nama = ru.Mat != ElementId.InvalidElementId ? NamaMat(ru.Asal ?? e.Document, ru.Mat) : ru.Nama;
                if (nama.Length == 0) nama = "?";
                int c; pakai.TryGetValue(nama, out c); pakai[nama] = c + 1;
            }
            if (dipetakan > 0)
                log.Add("[INFO] " + Lang.F("{0} benda tidak membawa material di berkas asalnya dan kategori {1} pun tidak bermaterial, jadi tiap benda ikut material benda berwarna terdekatnya ({2}) - tangkai daun ikut daunnya, bukan tampil putih.", new object[] { dipetakan, namaKat, string.Join(", ", pakai.OrderByDescending(x => x.Value).Select(x => x.Key + " " + x.Value).ToArray()) }));
        }

        /// <summary>
        /// Returns the midpoint of the Lo/Hi bounds stored in _nasib, so Lo (0,0,0) and Hi (2,4,6)
        /// give (1,2,3). It returns null if the object is null, untracked, or missing either bound.
        /// </summary>
        private static double[] PusatBenda(GeometryObject g)
        {
            Nasib n;
            if (g == null || !_nasib.TryGetValue(g, out n) || n.Lo == null || n.Hi == null) return null;
            return new double[] { (n.Lo[0] + n.Hi[0]) / 2, (n.Lo[1] + n.Hi[1]) / 2, (n.Lo[2] + n.Hi[2]) / 2 };
        }

        /// <summary>
        /// Returns "" for a missing element, a non-material element, or any exception, so callers
        /// only need to test Length.
        /// </summary>
        private static string NamaMat(Document d, Autodesk.Revit.DB.ElementId id)
        {
            try { Material m = d.GetElement(id) as Material; return m != null ? (m.Name ?? "") : ""; } catch { return ""; }
        }

        /// <summary>
        /// Rounds each coordinate to 1/10000 of a unit so that nearly equal points share a key. For
        /// example, X = 1.23456 becomes 12346.
        /// </summary>
        private static string KunciXyz(XYZ p)
        {
            return (long)Math.Round(p.X * 10000) + "," + (long)Math.Round(p.Y * 10000) + "," + (long)Math.Round(p.Z * 10000);
        }

        /// <summary>
        /// An object counts as uncoloured when it has no Rona or its Kunci is empty.
        /// </summary>
        private static bool Polos(GeometryObject g)
        {
            Rona ru = RupaDari(g);
            return ru == null || ru.Kunci.Length == 0;
        }

        /// <summary>
        /// Copies the colour fields of a family-side Rona. The material is matched by name in doc;
        /// if no match is found, the family id is kept with Asal = fd so later lookups go to the
        /// family document.
        /// </summary>
        private static Rona PindahRona(Document doc, Document fd, Rona rf)
        {
            if (rf == null || rf.Kunci.Length == 0) return null;
            Rona ru = new Rona();
            ru.R = rf.R; ru.G = rf.G; ru.B = rf.B; ru.AdaWarna = rf.AdaWarna; ru.Nama = rf.Nama;
            ru.GR = rf.GR; ru.GG = rf.GG; ru.GB = rf.GB; ru.AdaGaris = rf.AdaGaris;
            if (rf.Mat != ElementId.InvalidElementId)
            {
                string nama = "";
                try { Material m = fd.GetElement(rf.Mat) as Material; if (m != null) nama = m.Name ?? ""; } catch { }
                ElementId cari = nama.Length > 0 ? CariMat(doc, nama) : ElementId.InvalidElementId;
                if (cari != ElementId.InvalidElementId) ru.Mat = cari;
                else { ru.Mat = rf.Mat; ru.Asal = fd; }
            }
            return ru;
        }

        /// <summary>
        /// Runs only for a FamilyInstance while Lewat(BATAS_BACA) is false. It opens the family,
        /// builds its render map, and stores it in _petaEl under the element id with the inverse
        /// instance transform. It then lets Terapkan colour the plain objects and logs a diagnostic
        /// for one object still left plain.
        /// </summary>
        private static void WarnaFamily(Element e, List<GeometryObject> mentah, List<string> log)
        {
            List<GeometryObject> tanpa = mentah.Where(Polos).ToList();
            if (tanpa.Count == 0) return;
            Document doc = e.Document;
            FamilyInstance fi = e as FamilyInstance;
            Document fd = null; string nama = ""; Transform balik = null;
            if (fi != null && !Lewat(BATAS_BACA))
            {
                Family keluar = null;
                try { keluar = fi.Symbol.Family; nama = keluar.Name ?? ""; balik = fi.GetTotalTransform(); } catch { }
                fd = BukaFamily(doc, keluar, log);
            }
            if (fd != null && balik != null && !Lewat(BATAS_BACA))
            {
                PetaRender pr = PetaFamily(fd, log);
                if (pr != null)
                {
                    // GetTotalTransform maps family coordinates into the project, so its inverse
                    // carries instance geometry back into family space where the render map lives.
                    PetaPakai pp = new PetaPakai(); pp.Pr = pr; pp.Balik = balik.Inverse; pp.Fd = fd;
                    _petaEl[Util.Eid(e.Id)] = pp;
                    int[] hasil = Terapkan(doc, fd, balik.Inverse, tanpa, pr);
                    // In the hasil array returned by Terapkan, index 0 is the number of objects
                    // that got a material and index 1 is the number that matched nothing.
                    log.Add("[INFO] " + Lang.F("Warna di dalam family '{0}' dibaca lewat penggambar Revit: {1} jala tergambar dengan {2} material, {3} dari {4} benda dapat materialnya, {5} benda tidak satu pun titiknya tergambar.", new object[] { nama, pr.Jala, pr.Material.Count, hasil[0], tanpa.Count, hasil[1] }));
                    if (hasil[0] > 0)
                        log.Add("[INFO] " + Lang.F("Warna {0} dari {1} benda dibaca dari dalam family '{2}': import di dalam family tidak menyerahkan materialnya lewat proyek, jadi family-nya dibuka sebentar (tanpa diubah) untuk membacanya.", new object[] { hasil[0], tanpa.Count, nama }));
                }
            }
            // Polos is checked again because Terapkan may have tagged some objects in the
            // meantime.
            GeometryObject contoh = tanpa.FirstOrDefault(Polos);
            if (contoh == null) return;
            log.Add("[INFO] " + Lang.F("{0} dari {1} benda '{2}' tetap tanpa warna. Yang terbaca pada salah satunya: {3}.", new object[] { tanpa.Count(Polos), mentah.Count, Label(e), Urai(doc, contoh) }));
        }

        /// <summary>
        /// Builds diagnostic text from the material id (for a Mesh, or the first face of a Solid)
        /// and from the graphics style category's parent, material and line colour. Each part
        /// starts with a "none" text, which survives any exception.
        /// </summary>
        private static string Urai(Document d, GeometryObject g)
        {
            string mat = Lang.T("tidak ada");
            try
            {
                ElementId m = ElementId.InvalidElementId;
                Mesh me = g as Mesh; if (me != null) m = me.MaterialElementId;
                Solid s = g as Solid;
                if (s != null) { foreach (Face f in s.Faces) { m = f.MaterialElementId; break; } }
                if (m != null && m != ElementId.InvalidElementId)
                {
                    Element em = d.GetElement(m);
                    mat = Util.EidText(m) + " = " + (em is Material ? "'" + em.Name + "'" : em == null ? Lang.T("tidak ada di dokumen ini") : em.GetType().Name);
                }
            }
            catch { }
            string gaya = Lang.T("tidak ada");
            try
            {
                if (g.GraphicsStyleId != null && g.GraphicsStyleId != ElementId.InvalidElementId)
                {
                    GraphicsStyle gs = d.GetElement(g.GraphicsStyleId) as GraphicsStyle;
                    Category k = gs != null ? gs.GraphicsStyleCategory : null;
                    if (k == null) gaya = Util.EidText(g.GraphicsStyleId) + " = " + Lang.T("tidak ada di dokumen ini");
                    else
                    {
                        string induk = "-"; try { if (k.Parent != null) induk = k.Parent.Name; } catch { }
                        string km = "-"; try { if (k.Material != null) km = k.Material.Name; } catch { }
                        string kw = "-";
                        try { Autodesk.Revit.DB.Color wg = k.LineColor; if (wg != null && wg.IsValid) kw = wg.Red + "," + wg.Green + "," + wg.Blue; } catch { }
                        gaya = Lang.F("kategori '{0}' (induk '{1}', material '{2}', warna garis {3})", new object[] { k.Name, induk, km, kw });
                    }
                }
            }
            catch { }
            return Lang.F("material {0}, gaya grafis {1}", new object[] { mat, gaya });
        }

        /// <summary>
        /// Scans every material and returns the first whose name matches exactly, with case
        /// counted. It returns an invalid id when there is no match or an error occurs.
        /// </summary>
        private static ElementId CariMat(Document d, string nama)
        {
            try
            {
                foreach (Material m in new FilteredElementCollector(d).OfClass(typeof(Material)).Cast<Material>())
                    if (m != null && m.Name == nama) return m.Id;
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Reuses an existing material with the same name, otherwise creates one with the given
        /// colour. Material.Create needs an open transaction on d, and any failure returns an
        /// invalid id.
        /// </summary>
        private static ElementId MatWarna(Document d, string nama, byte r, byte g, byte b)
        {
            ElementId cocok = CariMat(d, nama);
            if (cocok != ElementId.InvalidElementId) return cocok;
            try
            {
                ElementId id = Material.Create(d, nama);
                Material m = d.GetElement(id) as Material;
                if (m != null) m.Color = new Autodesk.Revit.DB.Color(r, g, b);
                return id;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Resolves the material for a Rona inside target fd. The order is: reuse a same-named
        /// material, then copy it across when both documents are the same kind, then build a plain
        /// colour material. Distinct failure notes go into _matGagal, capped at 12.
        /// </summary>
        private static ElementId MatFam(Document fd, Document doc, Rona ru, List<string> log)
        {
            if (ru == null || ru.Kunci.Length == 0) return ElementId.InvalidElementId;
            if (ru.Mat == ElementId.InvalidElementId) return MatWarna(fd, ru.Nama, ru.R, ru.G, ru.B);
            Document f1 = ru.Asal ?? doc;
            Material m = null;
            try { m = f1.GetElement(ru.Mat) as Material; } catch { }
            if (m == null) return ElementId.InvalidElementId;
            string nama = ""; try { nama = m.Name ?? ""; } catch { }
            ElementId cocok = CariMat(fd, nama);
            if (cocok != ElementId.InvalidElementId) return cocok;
            bool fam = false;
            if (f1.IsFamilyDocument == fd.IsFamilyDocument)
            {
                try
                {
                    CopyPasteOptions opt = new CopyPasteOptions();
                    // When a duplicate type name is met during the copy, the handler keeps the
                    // destination's type.
                    opt.SetDuplicateTypeNamesHandler(new CmdDoorLegend.KeepDest());
                    ICollection<ElementId> baru = ElementTransformUtils.CopyElements(f1, new List<ElementId> { ru.Mat }, fd, Transform.Identity, opt);
                    if (baru != null) foreach (ElementId x in baru)
                            if (fd.GetElement(x) is Material) return x;
                }
                catch (Exception ex)
                {
                    string catat = nama + " (" + SchedIO.OneLine(ex.Message) + ")";
                    if (!_matGagal.Contains(catat) && _matGagal.Count < 12) _matGagal.Add(catat);
                }
            }
            else if (fd.IsFamilyDocument) fam = true;
            else
            {
                string gagal = nama + " (" + Lang.T("Revit tidak mengizinkan salinan antara family dan proyek") + ")";
                if (!_matGagal.Contains(gagal) && _matGagal.Count < 12) _matGagal.Add(gagal);
            }
            // If the material colour cannot be read, grey 128,128,128 is used. Only a family
            // target accepts that grey; a project target then returns an invalid id.
            byte r = 128, g = 128, b = 128; bool ada = false;
            try
            {
                Autodesk.Revit.DB.Color wm = m.Color;
                if (wm != null && wm.IsValid) { r = wm.Red; g = wm.Green; b = wm.Blue; ada = true; }
            }
            catch { }
            if (!ada && !fam) return ElementId.InvalidElementId;
            ElementId baru2 = MatWarna(fd, nama, r, g, b);
            // Names created this way for a family are recorded once in _matNama.
            if (fam && baru2 != ElementId.InvalidElementId && !_matNama.Contains(nama)) _matNama.Add(nama);
            return baru2;
        }

        /// <summary>
        /// A material id that belongs to doc is used as it is. One owned by another document goes
        /// through MatFam with doc as the target. A colour-only Rona gets a named colour material.
        /// </summary>
        private static ElementId MatProyek(Document doc, Rona ru)
        {
            if (ru == null) return ElementId.InvalidElementId;
            if (ru.Mat != ElementId.InvalidElementId)
                return ru.Asal != null ? MatFam(doc, doc, ru, null) : ru.Mat;
            if (!ru.AdaWarna) return ElementId.InvalidElementId;
            return MatWarna(doc, ru.Nama, ru.R, ru.G, ru.B);
        }

        /// <summary>
        /// Rebuilds g as a mesh carrying the resolved material, using Mentah data or else triangles
        /// from the Solid or Mesh. g is returned unchanged when there is no Rona, no material,
        /// fewer than 9 coordinates, or when JalaDari yields null.
        /// </summary>
        private static GeometryObject Berwarna(Document doc, GeometryObject g, List<string> log)
        {
            Rona ru = RupaDari(g);
            if (ru == null) return g;
            ElementId m = MatProyek(doc, ru);
            if (m == ElementId.InvalidElementId) return g;
            double[] w = Mentah(g);
            if (w == null)
            {
                Solid s = g as Solid;
                if (s != null) w = Segitiga(s);
                Mesh me = g as Mesh;
                if (me != null)
                {
                    List<XYZ[]> tri = new List<XYZ[]>();
                    // If reading throws partway through, the triangles gathered so far are still
                    // used.
                    try { for (int i = 0; i < me.NumTriangles; i++) { MeshTriangle t = me.get_Triangle(i); tri.Add(new XYZ[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }); } }
                    catch { }
                    w = TriDari(tri);
                }
            }
            if (w == null || w.Length < 9) return g;
            return JalaDari(w, m) ?? g;
        }

        /// <summary>
        /// Collects the ids of every GenericForm in d. An exception leaves whatever was gathered
        /// before it.
        /// </summary>
        private static HashSet<long> IdBentuk(Document d)
        {
            HashSet<long> ids = new HashSet<long>();
            try { foreach (Element e in new FilteredElementCollector(d).OfClass(typeof(GenericForm))) ids.Add(Util.Eid(e.Id)); } catch { }
            return ids;
        }
    }
}
