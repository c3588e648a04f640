using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        // ================= FAMILY PER ITEM =================

        /// <summary>
        /// Membuat satu family dari benda-benda tugas t di dokumen family baru dari templat: tiap benda
        /// padat dibangun ulang sebagai extrusion, blend, sweep, atau swept blend; yang tidak bisa
        /// jadi blok kaku di dalam family (atau di proyek, kalau Revit tidak mengizinkan jala di
        /// family). Family-nya diberi bidang acuan tepi dan garis acuan, disimpan, lalu dimuat ke
        /// proyek. Mengembalikan tipenya, atau null dengan alasannya di t.Sebab.
        /// </summary>
        private static FamilySymbol BuatFamily(Autodesk.Revit.ApplicationServices.Application app, Document doc, Tugas t,
            Category kategori, string templat, List<string> catatan)
        {
            Document fd = null;
            string folder = Path.Combine(Path.GetTempPath(), "RennovelConvert3D_" + Guid.NewGuid().ToString("N"));
            bool jadi = false;
            try
            {
                fd = app.NewFamilyDocument(templat);
                // The family origin sits under the middle of the item's box, at its lowest point,
                // so the instance is placed back at exactly that point.
                t.Geser = Pusat(t.Bentuk);
                Transform ke0 = Transform.CreateTranslation(t.Geser.Negate());
                t.Dipilah = true;
                double pendek = 0.003;
                try { pendek = app.ShortCurveTolerance; } catch { }

                using (Transaction tr = new Transaction(fd, "Rennovel - kategori family"))
                {
                    tr.Start(); CmdDoorLegend.Hush(tr, _bungkam);
                    Kategorikan(fd, kategori, catatan);
                    UtuhDiDenah(fd);
                    tr.Commit();
                }

                foreach (GeometryObject g in t.Bentuk) BentukFamily(fd, doc, t, g, ke0, pendek, catatan);

                // Calon massing tidak bisa disimpan di family biasa, jadi jadi blok kaku di dalamnya.
                foreach (BendaMassa b in t.Massa)
                {
                    t.Sisa.Add(b.Asal);
                    SebabNasib(b.Asal, b.Sebab);
                    _massaBlok++;
                }

                if (t.Sisa.Count > 0)
                    using (Transaction tr = new Transaction(fd, "Rennovel - blok kaku"))
                    {
                        tr.Start(); CmdDoorLegend.Hush(tr, _bungkam);
                        if (DsBisaDiFamily(fd, catatan))
                        {
                            BlokFamily(fd, doc, t, ke0, catatan);
                            // Benda yang jalanya pun tidak bisa dirakit jadi kotak seukurannya.
                            foreach (GeometryObject g in t.Sisa.ToList())
                            {
                                double[] tri = Mentah(g) ?? TriGeom(g);
                                if (tri == null || !KotakDarurat(fd, t, g, Geser(tri, t.Geser), catatan)) continue;
                                t.Sisa.Remove(g);
                                Akhir(g, "kotak-darurat");
                            }
                        }
                        tr.Commit();
                    }
                SiluetTampak(fd, t, AsalJala(t), catatan);

                if (IdBentuk(fd).Count == 0 && !new FilteredElementCollector(fd).OfClass(typeof(DirectShape)).Any())
                {
                    t.Sebab = Lang.T("Tidak ada bentuk yang bisa dipasang di dalam family, dipakai blok kaku");
                    return null;
                }

                _tepiCoba++;
                bool tepiLengkap = BidangTepi(fd, t) == 6;
                int garis = GarisLuar(fd, t);
                GarisTampak(fd, t);

                Directory.CreateDirectory(folder);
                string rfa = Path.Combine(folder, t.NamaFamily + ".rfa");
                fd.SaveAs(rfa);
                long besar = new FileInfo(rfa).Length;
                if (besar > BATAS_RFA) Kecilkan(fd, t, rfa, besar, templat, catatan);

                Family fam = null;
                MuatFamily opsi = new MuatFamily();
                using (Transaction tr = new Transaction(doc, "Rennovel - muat family item"))
                {
                    tr.Start(); CmdDoorLegend.Hush(tr, _bungkam);
                    if (!doc.LoadFamily(rfa, opsi, out fam)) fam = null;
                    if (tr.Commit() != TransactionStatus.Committed) fam = null;
                }
                if (fam == null)
                {
                    t.Sebab = opsi.Bentrok
                        ? Lang.F("Family bernama '{0}' sudah ada di proyek, dipakai blok kaku", t.NamaFamily)
                        : Lang.T("Revit menolak memuat family-nya, dipakai blok kaku");
                    return null;
                }
                FamilySymbol sym = null;
                foreach (ElementId id in fam.GetFamilySymbolIds())
                {
                    sym = doc.GetElement(id) as FamilySymbol;
                    if (sym != null) break;
                }
                if (sym == null) { t.Sebab = Lang.T("Family-nya dimuat tanpa tipe, dipakai blok kaku"); return null; }
                long idFam = Util.Eid(fam.Id);
                if (tepiLengkap) _tepiFam.Add(idFam);
                if (garis > 0) _garisFam[idFam] = garis;
                else _garisKosong++;
                jadi = true;
                return sym;
            }
            catch (Exception ex)
            {
                t.Sebab = Lang.F("Family gagal dibuat ({0}), dipakai blok kaku", SchedIO.OneLine(ex.Message));
                return null;
            }
            finally
            {
                // Without a family every body goes to the project block (SisaBlok takes Sisa and Biasa),
                // so the counts of shapes that were inside the family no longer apply.
                if (!jadi)
                {
                    t.Extrusion = t.Blend = t.Sweep = t.SweptBlend = t.Darurat = t.Blok = 0;
                    t.SisaFam.Clear();
                }
                try { if (fd != null && fd.IsValidObject) fd.Close(false); } catch { }
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
            }
        }

        /// <summary>
        /// Satu benda ke dalam family: benda padat dicoba jadi bentuk bersketsa (materialnya dan
        /// subkategori tepinya ikut), calon loft dicatat sebagai massing, sisanya menunggu jadi blok kaku.
        /// </summary>
        private static void BentukFamily(Document fd, Document doc, Tugas t, GeometryObject g, Transform ke0, double pendek, List<string> log)
        {
            Solid asal = g as Solid;
            // Meshes, entourage pieces, and anything past the family time limit go straight to the
            // rigid block.
            if (_entourage || asal == null) { t.Sisa.Add(g); return; }
            if (Lewat(_batasFam)) { t.Sisa.Add(g); _hematFamily++; Akhir(g, "batas-waktu"); return; }
            Solid s = SolidUtils.CreateTransformed(asal, ke0);
            int jenis = 0;
            Conv3D.Sapuan tigaD = null;
            HashSet<long> sebelum = IdBentuk(fd);
            using (Transaction tr = new Transaction(fd, "Rennovel - bentuk bersketsa"))
            {
                tr.Start(); CmdDoorLegend.Hush(tr, _bungkam);
                try { jenis = Rupa(fd, s, log, out tigaD); }
                catch (Exception ex) { jenis = 0; SebabNasib(g, SchedIO.OneLine(ex.Message)); }
                if (jenis > 0)
                {
                    Rona rp = RupaDari(g);
                    ElementId bmat = MatFam(fd, doc, rp, log);
                    Category sub = SubTepi(fd, rp, bmat);
                    foreach (long id in IdBentuk(fd))
                    {
                        if (sebelum.Contains(id)) continue;
                        GenericForm bentuk = fd.GetElement(Util.NewEid(id)) as GenericForm;
                        if (bentuk == null) continue;
                        if (bmat != ElementId.InvalidElementId)
                        {
                            try { Parameter pm = bentuk.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM); if (pm != null && !pm.IsReadOnly) pm.Set(bmat); } catch { }
                        }
                        if (sub != null) { try { bentuk.Subcategory = sub; } catch { } }
                    }
                }
                // A failed attempt leaves nothing behind, not even its sketch planes.
                if (jenis == 0) tr.RollBack();
                else if (tr.Commit() != TransactionStatus.Committed) jenis = 0;
            }
            switch (jenis)
            {
                case JADI_EXTRUSION: t.Extrusion++; break;
                case JADI_BLEND: t.Blend++; break;
                case JADI_SWEEP: t.Sweep++; break;
                case JADI_SWEPTBLEND: t.SweptBlend++; break;
            }
            if (jenis > 0)
            {
                t.Biasa.Add(g);
                Akhir(g, jenis == JADI_EXTRUSION ? "extrusion" : jenis == JADI_BLEND ? "blend" : jenis == JADI_SWEEP ? "sweep" : "swept-blend");
                return;
            }

            // Tidak ada bentuk bersketsa yang cocok: dicoba sebagai loft penampang.
            double[] tri = Segitiga(s);
            string sebab = "";
            Conv3D.Loft L = tri.Length >= 9 ? Rancang(tri, tigaD, ref sebab) : null;
            if (L != null && LoftRingan(L, tri.Length / 9, log) && LoftBisaDigaris(L.Rata ?? L, pendek, log))
            {
                double vol = 0; try { vol = s.Volume; } catch { }
                var b = new BendaMassa(g, tri, L, vol, s);
                b.Jari = L.Jari;
                b.Kotak = Conv3D.KotakMassa(tri, 1.0 / Conv3D.KAKI_KE_MM);
                if (tigaD != null) { string sn; b.Naik = Conv3D.Naik(tigaD, out sn); }
                b.Sebab = Lang.T("loft massing tidak bisa disimpan di family biasa");
                Massa(t, b);
                return;
            }
            CatatLengkung(sebab, tri);
            SebabNasib(g, Conv3D.TeksSebab(sebab));
            Akhir(g, "blok");
            t.Sisa.Add(g);
        }

        // ================= SUBKATEGORI TEPI =================

        /// <summary>
        /// Subkategori tepi sebuah benda di family: satu per lapisan atau material (SUB_POLOS bila tidak
        /// punya), garisnya hitam supaya lekuknya tegas; kelas 1 ("... - mulus", permukaan lengkung
        /// bersegitiga berisik) bergaris putih supaya zigzag segitiganya tidak tampak.
        /// </summary>
        private static Category SubTepi(Document fd, Rona rp, ElementId bmat, int kelas = 0)
        {
            try
            {
                Family pemilik = fd.OwnerFamily;
                Category induk = pemilik == null ? null : pemilik.FamilyCategory;
                if (induk == null) return null;
                string dasar = "";
                if (bmat != null && bmat != ElementId.InvalidElementId) dasar = NamaMat(fd, bmat);
                if (dasar.Length == 0 && rp != null) dasar = rp.Nama ?? "";
                dasar = Conv3D.Bersih(dasar);
                if (dasar.Length == 0) dasar = SUB_POLOS;
                string nama = kelas == 0 ? dasar : dasar + " - mulus";
                byte[] warna = kelas == 0 ? new byte[] { 0, 0, 0 } : new byte[] { 255, 255, 255 };
                Category sub = induk.SubCategories.Contains(nama) ? induk.SubCategories.get_Item(nama)
                    : fd.Settings.Categories.NewSubcategory(induk, nama);
                Color lama = sub.LineColor;
                if (lama == null || !lama.IsValid || lama.Red != warna[0] || lama.Green != warna[1] || lama.Blue != warna[2])
                    sub.LineColor = new Color(warna[0], warna[1], warna[2]);
                Material m = bmat == null ? null : fd.GetElement(bmat) as Material;
                if (m != null && sub.Material == null) sub.Material = m;
                _warnaSub[nama] = warna;
                return sub;
            }
            catch { return null; }
        }

        private static ElementId GayaDari(Category sub)
        {
            if (sub == null) return ElementId.InvalidElementId;
            try
            {
                GraphicsStyle gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                return gs != null ? gs.Id : ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>Warna material {R, G, B}; null bila warnanya tidak terbaca.</summary>
        private static byte[] WarnaMat(Material m)
        {
            if (m == null) return null;
            try
            {
                Color w = m.Color;
                if (w != null && w.IsValid) return new byte[] { w.Red, w.Green, w.Blue };
            }
            catch { }
            return null;
        }

        // ================= LAPISAN IMPORT =================

        /// <summary>
        /// Membaca lapisan import (subkategori kategori import-nya): lapisan bermaterial memberi warna
        /// garisnya ke _garisLapis menurut nama materialnya; lapisan tanpa material dicatat di
        /// _lapisPolos. Import di dalam family dibaca dari dokumen family-nya, sekali per dokumen.
        /// </summary>
        private static void Lapisan(Element item, List<string> catatan)
        {
            if (item == null) return;
            var kat = new List<Category>();
            Document asal = item.Document;
            if (item is ImportInstance)
            {
                if (item.Category != null) kat.Add(item.Category);
            }
            else
            {
                FamilyInstance fi = item as FamilyInstance;
                if (fi == null || Lewat(BATAS_BACA)) return;
                Family fam = null;
                try { fam = fi.Symbol.Family; } catch { }
                Document fd = BukaFamily(item.Document, fam, catatan);
                if (fd == null || !_lapisDok.Add(fd)) return;
                _lapisFam++;
                asal = fd;
                try
                {
                    foreach (Element e in new FilteredElementCollector(fd).OfClass(typeof(ImportInstance)).WhereElementIsNotElementType())
                        if (e.Category != null && !kat.Any(k => k.Id == e.Category.Id)) kat.Add(e.Category);
                }
                catch { }
            }
            foreach (Category k in kat)
            {
                CategoryNameMap subs = null;
                try { subs = k.SubCategories; } catch { }
                if (subs == null) continue;
                foreach (Category lapis in subs)
                {
                    Color w = null;
                    try { w = lapis.LineColor; } catch { }
                    if (w == null || !w.IsValid) continue;
                    byte[] rgb = { w.Red, w.Green, w.Blue };
                    Material m = null;
                    try { m = lapis.Material; } catch { }
                    if (m != null)
                    {
                        if (Conv3D.WarnaBoleh(rgb[0], rgb[1], rgb[2])) _garisLapis[m.Name ?? ""] = rgb;
                        continue;
                    }
                    string teks = Nama(lapis) + " (" + rgb[0] + "," + rgb[1] + "," + rgb[2] + ")";
                    if (!_lapisPolos.Contains(teks)) _lapisPolos.Add(teks);
                }
            }
        }

        // ================= SESUDAH DIMUAT =================

        /// <summary>
        /// Warna garis subkategori item di Object Styles proyek disamakan dengan yang dipasang di
        /// family-nya (proyek tetap memakai pengaturan subkategori yang sudah ada). Mengembalikan jumlah
        /// subkategori yang diubah.
        /// </summary>
        private static int SegarkanGaris(Document doc, List<Tugas> tugas)
        {
            if (_warnaSub.Count == 0) return 0;
            int diubah = 0;
            var kategori = new HashSet<long>();
            foreach (Tugas t in tugas)
            {
                Category k = null;
                try { if (t.Sym != null && t.Sym.Family != null) k = t.Sym.Family.FamilyCategory; } catch { }
                if (k == null || !kategori.Add(Util.Eid(k.Id))) continue;
                foreach (KeyValuePair<string, byte[]> kv in _warnaSub)
                {
                    try
                    {
                        Category sub = k.SubCategories.get_Item(kv.Key);
                        if (sub == null) continue;
                        Color lama = sub.LineColor;
                        if (lama != null && lama.IsValid && lama.Red == kv.Value[0] && lama.Green == kv.Value[1] && lama.Blue == kv.Value[2]) continue;
                        sub.LineColor = new Color(kv.Value[0], kv.Value[1], kv.Value[2]);
                        diubah++;
                    }
                    catch { }
                }
            }
            return diubah;
        }

        /// <summary>Ringkasan bentuk item sebuah import untuk kolom "Bentuk", mis. "2 extrusion, 1 blok kaku".</summary>
        private static string Rangkum(List<Tugas> ini)
        {
            var jadi = ini.Where(x => x.Jadi).ToList();
            var bagian = new List<string>();
            int n;
            if ((n = jadi.Sum(x => x.Extrusion)) > 0) bagian.Add(Lang.F("{0} extrusion", n));
            if ((n = jadi.Sum(x => x.Blend)) > 0) bagian.Add(Lang.F("{0} blend", n));
            if ((n = jadi.Sum(x => x.Sweep)) > 0) bagian.Add(Lang.F("{0} sweep", n));
            if ((n = jadi.Sum(x => x.SweptBlend)) > 0) bagian.Add(Lang.F("{0} swept blend", n));
            if ((n = jadi.Sum(x => x.Darurat)) > 0) bagian.Add(Lang.F("{0} kotak", n));
            if ((n = jadi.Sum(x => x.Blok)) > 0) bagian.Add(Lang.F("{0} blok kaku", n));
            return bagian.Count == 0 ? "-" : string.Join(", ", bagian.ToArray());
        }

        // ================= TEPI KERAS: garis DWG yang menandai tepi tegas =================

        /// <summary>
        /// Himpunan garis impor dalam kisi ruang. Tepi jala a-b dianggap tepi tegas kalau kedua
        /// ujungnya (sesudah digeser balik ke koordinat proyek) duduk di satu garis impor, dalam
        /// toleransi.
        /// </summary>
        internal sealed class TepiKeras
        {
            readonly double _sel, _tol;
            readonly List<double[]> _garis = new List<double[]>();
            readonly Dictionary<long, List<int>> _kisi = new Dictionary<long, List<int>>();
            readonly HashSet<string> _kena = new HashSet<string>();

            public TepiKeras(double selFt, double tolFt)
            {
                _sel = selFt > 0 ? selFt : 0.1;
                _tol = tolFt > 0 ? tolFt : 1e-3;
            }

            /// <summary>Jumlah garis impor yang tersimpan.</summary>
            public int Jumlah { get { return _garis.Count; } }

            /// <summary>Jumlah sambungan jala yang berbeda yang jatuh di garis impor.</summary>
            public int Pakai { get { return _kena.Count; } }

            public void Tambah(double[] s)
            {
                if (s == null || s.Length < 6) return;
                double dx = s[3] - s[0], dy = s[4] - s[1], dz = s[5] - s[2];
                double pj = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // A degenerate line cannot carry an edge.
                if (pj < _tol) return;
                int no = _garis.Count;
                _garis.Add(new[] { s[0], s[1], s[2], s[3], s[4], s[5] });
                // Samples at most half a cell apart: every point within the tolerance of the line
                // then has a sample in its own cell or a neighbouring one.
                int n = (int)Math.Ceiling(pj / (_sel * 0.5));
                long akhir = long.MinValue;
                for (int i = 0; i <= n; i++)
                {
                    double t = (double)i / n;
                    long k = Sel(s[0] + dx * t, s[1] + dy * t, s[2] + dz * t);
                    if (k == akhir) continue;
                    akhir = k;
                    List<int> isi;
                    if (!_kisi.TryGetValue(k, out isi)) { isi = new List<int>(); _kisi[k] = isi; }
                    if (isi.Count == 0 || isi[isi.Count - 1] != no) isi.Add(no);
                }
            }

            public bool Kena(double[] a, double[] b, double gx, double gy, double gz)
            {
                if (a == null || b == null || _garis.Count == 0) return false;
                double ax = a[0] + gx, ay = a[1] + gy, az = a[2] + gz;
                double bx = b[0] + gx, by = b[1] + gy, bz = b[2] + gz;
                if (Math.Abs(ax - bx) + Math.Abs(ay - by) + Math.Abs(az - bz) < _tol) return false;
                long ix = Langkah(ax), iy = Langkah(ay), iz = Langkah(az);
                var dilihat = new HashSet<int>();
                for (long i = ix - 1; i <= ix + 1; i++)
                    for (long j = iy - 1; j <= iy + 1; j++)
                        for (long k = iz - 1; k <= iz + 1; k++)
                        {
                            List<int> isi;
                            if (!_kisi.TryGetValue(Kunci(i, j, k), out isi)) continue;
                            foreach (int no in isi)
                            {
                                if (!dilihat.Add(no)) continue;
                                double[] g = _garis[no];
                                if (Jarak(ax, ay, az, g) > _tol || Jarak(bx, by, bz, g) > _tol) continue;
                                _kena.Add(KunciTepi(ax, ay, az, bx, by, bz));
                                return true;
                            }
                        }
                return false;
            }

            long Langkah(double v) { return (long)Math.Floor(v / _sel); }
            long Sel(double x, double y, double z) { return Kunci(Langkah(x), Langkah(y), Langkah(z)); }
            static long Kunci(long i, long j, long k) { unchecked { return (i * 73856093L) ^ (j * 19349663L) ^ (k * 83492791L); } }

            string KunciTepi(double ax, double ay, double az, double bx, double by, double bz)
            {
                string p = Math.Round(ax / _tol) + "," + Math.Round(ay / _tol) + "," + Math.Round(az / _tol);
                string q = Math.Round(bx / _tol) + "," + Math.Round(by / _tol) + "," + Math.Round(bz / _tol);
                return string.CompareOrdinal(p, q) < 0 ? p + "|" + q : q + "|" + p;
            }

            /// <summary>Jarak titik ke ruas garis g.</summary>
            static double Jarak(double x, double y, double z, double[] g)
            {
                double ux = g[3] - g[0], uy = g[4] - g[1], uz = g[5] - g[2];
                double wx = x - g[0], wy = y - g[1], wz = z - g[2];
                double uu = ux * ux + uy * uy + uz * uz;
                double t = uu > 0 ? Math.Max(0, Math.Min(1, (wx * ux + wy * uy + wz * uz) / uu)) : 0;
                double dx = wx - ux * t, dy = wy - uy * t, dz = wz - uz * t;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }
    }
}
