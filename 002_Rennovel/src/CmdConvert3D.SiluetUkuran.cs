/*
 * Turns one converted item's geometry into family content and keeps the saved family file under a
 * size limit. For mesh objects, silhouette lines are written to temporary DXF files, one per view
 * direction, and each file is imported so it shows only in its own direction. When the saved RFA
 * is too large, Kecilkan runs its steps in order: it merges the original solids into one mesh
 * DirectShape, then deletes view reference lines and curve reference lines in batches, re-saving
 * after each batch. Rupa rebuilds a solid as an extrusion, blend or sweep, and KotakDarurat makes
 * a bounding box. Volume checks reject shapes that do not match the source. Results are tallied in
 * shared static counters, and Kecilkan restores the static settings it may change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        #region Siluet tampak

        // Garis siluet benda jala ditulis ke DXF, satu berkas per arah pandang, lalu diimpor ke family
        // dan hanya ditampilkan pada arah pandang itu.
        static int SiluetTampak(Document fd, CmdConvert3D.Tugas t, List<GeometryObject> benda, List<string> log)
        {
            // Returns 0 before touching the document when _entourage is set or there is nothing to
            // draw.
            if (_entourage || benda.Count == 0) return 0;

            // Each entry is a flat coordinate array, read with Mentah first and TriGeom as the
            // fallback. Arrays shorter than 9 values are skipped, and each kept array is shifted
            // by t.Geser.
            var silhouette = new List<double[]>();
            foreach (GeometryObject g in benda)
            {
                double[] duaMata = Mentah(g) ?? TriGeom(g);
                if (duaMata == null || duaMata.Length < 9) continue;
                silhouette.Add(Geser(duaMata, t.Geser));
            }

            int garis = 0;
            // A GUID-named temporary folder keeps runs apart. The finally block deletes it
            // whatever the outcome.
            string td = Path.Combine(Path.GetTempPath(), "RennovelSiluet_" + Guid.NewGuid().ToString("N"));
            Transaction ts = null;
            // Any exception makes the method return 0. Only the first error message is kept in
            // _silSebab, so later failures do not overwrite it.
            try
            {
                Directory.CreateDirectory(td);
                // One transaction covers all three imports. If it does not commit, the method
                // returns 0 and the counters stay unchanged.
                ts = new Transaction(fd, "Siluet tampak");
                ts.Start();
                CmdDoorLegend.Hush(ts, _bungkam);
                // Importing needs a view: the first non-template plan view, or the one
                // CmdDwgLayer0.ViewImpor supplies.
                View v = new FilteredElementCollector(fd).OfClass(typeof(ViewPlan)).Cast<View>().FirstOrDefault(x => !x.IsTemplate)
                      ?? CmdDwgLayer0.ViewImpor(fd);
                // The direction index (0 Left-Right, 1 Front-Back, 2 Plan) is passed to
                // SiluetKeluar and also picks the single visibility flag set below.
                for (int pandang = 0; pandang < 3; pandang++)
                {
                    string label = pandang == 1 ? "silhouette Front-Back" : (pandang == 0 ? "silhouette Left-Right" : "silhouette Plan");
                    string berkas = Path.Combine(td, label + ".dxf");
                    int isi = 0;
                    // Writes UTF-8 without a byte order mark and overwrites the file, with a 64 KB
                    // buffer.
                    using (var sw = new StreamWriter(berkas, false, new UTF8Encoding(false), 1 << 16))
                    {
                        Layer0.Awal(sw);
                        // The millimetre tolerances are converted to feet by dividing by
                        // KAKI_KE_MM. isi counts the segments written for this direction.
                        foreach (double[] f in silhouette)
                            foreach (double[] pk in Conv3D.SiluetKeluar(f, pandang, SIL_LAS_MM / Conv3D.KAKI_KE_MM, SIL_RATA_MM / Conv3D.KAKI_KE_MM, 0.0032808398950131233))
                            { Layer0.Garis(sw, pk[0], pk[1], pk[2], pk[3], pk[4], pk[5]); isi++; }
                        Layer0.Akhir(sw);
                    }
                    // A direction that produced no segments is not imported. Its empty file goes
                    // away with the folder.
                    if (isi == 0) continue;
                    ImportInstance im = CmdDwgLayer0.Impor(fd, v, false, berkas, Transform.Identity, label, log);
                    // Each import is shown only in its own direction and never in plan/RCP cut
                    // views.
                    FamilyElementVisibility peragaan = im.GetVisibility();
                    peragaan.IsShownInTopBottom = pandang == 2; peragaan.IsShownInPlanRCPCut = false;
                    peragaan.IsShownInFrontBack = pandang == 1; peragaan.IsShownInLeftRight = pandang == 0;
                    im.SetVisibility(peragaan);
                    // A failure to pin is ignored, and the import is kept.
                    try { im.Pinned = true; } catch { }
                    garis += isi;
                }
                if (ts.Commit() != TransactionStatus.Committed) return 0;
            }
            catch (Exception e) { if (_silSebab.Length == 0)_silSebab = SchedIO.OneLine(e.Message); return 0; }
            finally { ts?.Dispose(); try { Directory.Delete(td, true); } catch { } }
            // Totals grow only after a successful commit. _silItem counts items that got at least
            // one line.
            if (garis > 0) { _silGaris += garis; _silItem++; }
            return garis;
        }

        /// <summary>
        /// Collects the source geometry of every recorded block, in record order.
        /// </summary>
        static List<GeometryObject> AsalJala(CmdConvert3D.Tugas t)
        {
            var asal = new List<GeometryObject>();
            foreach (CmdConvert3D.BlokRekam r in t.Rekam) asal.AddRange(r.Asal);
            return asal;
        }

        #endregion

        #region Keringanan RFA - mengecilkan berkas family yang melewati batas ukuran

        /// <summary>
        /// Formats bytes as megabytes with a dot decimal, e.g. 5242880 gives "5.00 MB".
        /// </summary>
        static string MB(long b) => (b / 1048576.0).ToString("0.00", CultureInfo.InvariantCulture) + " MB";
        /// <summary>
        /// Returns the last measured file size. Step 1 runs whenever there are solids, while steps
        /// 2 and 3 run only if the size is still above BATAS_RFA.
        /// </summary>
        static long Kecilkan(Document fd, CmdConvert3D.Tugas t, string rfa, long besar, string tpl, List<string> log)
        {
            // awal keeps the starting size for the log. Each entry in langkah describes one step
            // that had an effect.
            long awal = besar; var langkah = new List<string>();
            // Setelan disimpan dulu dan dipulihkan di akhir.
            int kSimpan = _rapatT, kBenda = _rapatBenda,
                kRata = _mukaRata, kLubang = _lubangCek, kTutup = _lubangTutup; double kPersen = _lubangPersen;
            // ke0 undoes the item's shift and is handed to PadatJadiJala for placing geometry.
            Transform ke0 = Transform.CreateTranslation(t.Geser.Negate());
            // The finally block always resets _kecilkan and restores the saved settings, even
            // after an exception.
            _kecilkan = true; bool bukuAcuan = false;
            try
            {
                // 1) Bentuk padat asli dijadikan jala
                int jumPadat = t.Padat.Count;
                // The source solids are captured first because PadatJadiJala removes converted
                // entries from t.Padat.
                var aslPadat = t.Padat.Select(p => p.Asal).ToList();
                // After the solids become a mesh, silhouettes for them are added and the file is
                // saved to measure the new size.
                if (jumPadat > 0 && PadatJadiJala(fd, t, ke0))
                {
                    SiluetTampak(fd, t, aslPadat, log);
                    besar = Simpan(fd, rfa);
                    langkah.Add(Lang.F("{0} gumpalan padat asli jadi jala ({1})", jumPadat, MB(besar)));
                }
                // 2) Garis acuan tampak milik benda paling kecil dibuang
                if (besar > BATAS_RFA && t.AcuanTampak.Count > 0)
                {
                    // The list is sorted ascending by key, and Tipiskan removes from the end, so
                    // the highest keys go first. Tipiskan works on a copy, so t.AcuanTampak is
                    // untouched, and the loop below checks which ids are gone.
                    besar = Tipiskan(fd, rfa, besar,
                        t.AcuanTampak.OrderBy(x => x.Key).Select(x => x.Value).ToList(), out int dibuang);
                    if (dibuang > 0)
                    {
                        int masih = 0;
                        // Each deleted entry decrements _tampakGaris at index Key & 1. For
                        // example, key 6 uses index 0 and key 7 uses index 1.
                        foreach (KeyValuePair<long, ElementId> k in t.AcuanTampak)
                            if (fd.GetElement(k.Value) == null) _tampakGaris[k.Key & 1]--;
                            else masih++;
                        // _tampakItem drops once no reference line of this item survives.
                        if (masih == 0) _tampakItem--;       // tidak ada lagi garis acuan tampak yang tersisa
                        t.AcuanBuang += dibuang; bukuAcuan = true;
                        langkah.Add(Lang.F("{0} garis acuan tampak milik benda-benda terkecil dibuang ({1})", dibuang, MB(besar)));
                    }
                }
                // 3) Garis acuan lekuk denah dibuang
                if (besar > BATAS_RFA && t.AcuanLekuk.Count > 0)
                {
                    // Here the list itself is passed, so Tipiskan shrinks t.AcuanLekuk. An empty
                    // list afterwards means every line went, which is why _lekukItem is
                    // decremented.
                    besar = Tipiskan(fd, rfa, besar, t.AcuanLekuk, out int dibuang);
                    if (dibuang > 0)
                    {
                        _lekukGaris -= dibuang; if (t.AcuanLekuk.Count == 0) _lekukItem--;
                        t.AcuanBuang += dibuang; bukuAcuan = true;
                        langkah.Add(Lang.F("{0} garis acuan lekuk denah milik benda-benda terkecil dibuang ({1})", dibuang, MB(besar)));
                    }
                }
            }
            catch (Exception e) { log.Add("[PERIKSA] " + Lang.F("Family '{0}' tidak bisa dikecilkan lebih jauh ({1}).", t.NamaFamily, SchedIO.OneLine(e.Message))); }
            finally
            {
                _kecilkan = false;
                _rapatT = kSimpan; _rapatBenda = kBenda; _mukaRata = kRata; _lubangCek = kLubang; _lubangTutup = kTutup; _lubangPersen = kPersen;
            }
            // There are three outcomes: no step applied, the file is now under the limit, or it is
            // still over.
            if (langkah.Count == 0)
                log.Add("[PERIKSA] " + Lang.F("Family '{0}' berukuran {1}, lebih dari batas {2}, tetapi tidak ada lagi yang bisa dikurangi tanpa mengubah bentuknya (jalanya sudah diringankan saat dibuat), jadi ukurannya dibiarkan.", t.NamaFamily, MB(besar), MB(BATAS_RFA)));
            else if (besar <= BATAS_RFA)
                log.Add("[INFO] " + Lang.F("Family '{0}' dikecilkan dari {1} jadi {2} (batas {3}): {4}. Bentuk bersketsa tidak disentuh.", t.NamaFamily, MB(awal), MB(besar), MB(BATAS_RFA), string.Join("; ", langkah.ToArray()))
                          + (bukuAcuan ? " " + Lang.T("Yang dibuang cuma garis acuan untuk dimensi (tidak terlihat); bentuk dan garis tepi bendanya utuh. Kalau garis acuan itu dibutuhkan, jalankan lagi dengan batas yang lebih longgar (5 MB atau Tanpa batas).") : ""));
            else log.Add("[PERIKSA] " + Lang.F("Family '{0}' masih {1} (awal {2}, batas {3}) sesudah: {4}.", t.NamaFamily, MB(besar), MB(awal), MB(BATAS_RFA), string.Join("; ", langkah.ToArray()))
                         + " " + Lang.T("Yang tersisa tinggal bentuk bendanya sendiri - bentuk bersketsa dan jala yang tidak bisa disederhanakan lagi tanpa ada bagian yang hilang. Pecah barangnya jadi beberapa item kalau harus di bawah batas."));
            return besar;
        }
        // Buang garis acuan dari ujung daftar sampai RFA di bawah batas. Pembuangan dibagi menjadi beberapa langkah
        // dan tiap langkah ukuran RFA diukur ulang.
        static long Tipiskan(Document fd, string rfa, long besar, List<ElementId> urut, out int dibuang)
        {
            // per estimates the bytes saved per deleted line. It starts at BIAYA_ACUAN_B and is
            // refined from each save.
            dibuang = 0; double per = Conv3D.BIAYA_ACUAN_B;
            // At most six rounds, each ending with a compact save.
            for (int tahan = 0; tahan < 6 && besar > BATAS_RFA && urut.Count > 0; tahan++)
            {
                // The target is 95% of the limit, for margin. For example, with a 6,000,000-byte
                // file and a 5,000,000-byte limit, the excess aimed at is 1,250,000 bytes.
                int lepas = Conv3D.JumlahBuang(besar - (long)(BATAS_RFA * 0.95), per, urut.Count);
                // The batch is cut from the end of the list before deletion, so it is never
                // retried even if deletion partly fails.
                List<ElementId> akan = urut.GetRange(urut.Count - lepas, lepas);
                urut.RemoveRange(urut.Count - lepas, lepas);
                int hapus = Hapus(fd, akan);
                // -1 means the commit failed.
                if (hapus < 0) break;                       // tidak bisa dihapus sama sekali - menyerah
                // 0 means none of the ids still existed, so the loop moves on without saving.
                if (hapus == 0) continue;
                dibuang += hapus;
                long b2 = Simpan(fd, rfa);
                // For example, a drop of 300,000 bytes over 1,000 lines gives 300 bytes per line
                // for the next round. The estimate is updated only when the file shrank.
                if (b2 < besar) per = (double)(besar - b2) / hapus;     // perkiraan per garis untuk langkah berikutnya
                besar = b2;
            }
            return besar;
        }
        static int Hapus(Document fd, List<ElementId> ids)
        {
            // Ids already gone are skipped. If none remain, 0 is returned without opening a
            // transaction.
            List<ElementId> ada = ids.Where(i => fd.GetElement(i) != null).ToList();
            if (ada.Count == 0) return 0;
            var t = new Transaction(fd, "Kecilkan family");
            try
            {
                t.Start(); CmdDoorLegend.Hush(t, _bungkam);
                int n = 0;
                // Tries one batch delete first. If that throws, it deletes one by one and counts
                // only the deletions that succeed.
                try { fd.Delete(ada); n = ada.Count; }
                catch { foreach (ElementId id in ada) { try { if (fd.GetElement(id) != null) { fd.Delete(id); n++; } } catch { } } }
                // Returns -1 when the commit fails, even if the deletes ran inside the
                // transaction.
                return t.Commit() == TransactionStatus.Committed ? n : -1;
            }
            finally { t.Dispose(); }
        }
        /// <summary>
        /// Saves compacted, then reads the size of the file at rfa, so rfa must be the path this
        /// document saves to.
        /// </summary>
        static long Simpan(Document fd, string rfa) { var o = new SaveOptions(); o.Compact = true; fd.Save(o); return new FileInfo(rfa).Length; }

        // Menyimpan bentuk padat asli jadi jala
        // Gumpalan-gumpalan padat asli disatukan jadi satu DirectShape dari kategori blok dan elemen
        // asalnya dihapus. Kalau gaya grafisnya ditolak, dicoba lagi tanpa gaya; kalau tetap gagal,
        // semuanya dibatalkan.
        static bool PadatJadiJala(Document fd, CmdConvert3D.Tugas t, Transform ke0)
        {
            // Without a block category nothing is changed and false is returned.
            ElementId katAsal = KatBlok(fd);
            if (katAsal == ElementId.InvalidElementId) return false;
            // These are parallel lists: the same index always refers to the same source solid.
            var asal = new List<GeometryObject>(); var bawaan = new List<GeometryObject>();
            var mat = new List<ElementId>(); var gaya = new List<ElementId>();
            var buang = new List<ElementId>();
            var t2 = new Transaction(fd, "Kecilkan family");
            try
            {
                t2.Start(); CmdDoorLegend.Hush(t2, _bungkam);
                foreach (CmdConvert3D.PadatRekam r in t.Padat)
                {
                    // A solid whose conversion returns null is left in place and is not deleted.
                    GeometryObject g = Pindahkan(r.Asal, t.Geser, ke0, r.Mat, r.Gaya);
                    if (g == null) continue;
                    bawaan.Add(g); asal.Add(r.Asal); mat.Add(r.Mat); gaya.Add(r.Gaya); buang.Add(r.Id);
                }
                if (bawaan.Count == 0) { t2.RollBack(); return false; }
                // All converted solids go into a single DirectShape.
                DirectShape ds = DirectShape.CreateElement(fd, katAsal);
                try { ds.SetShape(bawaan); }
                catch   // bentuk ditolak - coba lagi tanpa gaya grafis
                {
                    bawaan.Clear();
                    for (int i = 0; i < asal.Count; i++)
                    {
                        GeometryObject g = Pindahkan(asal[i], t.Geser, ke0, mat[i], ElementId.InvalidElementId);
                        // On retry, entries that fail are dropped from every parallel list, and
                        // i-- offsets the RemoveAt. gaya is not trimmed because it becomes null.
                        if (g == null) { asal.RemoveAt(i); mat.RemoveAt(i); buang.RemoveAt(i); i--; continue; }
                        bawaan.Add(g);
                    }
                    if (bawaan.Count == 0) { t2.RollBack(); return false; }
                    ds.SetShape(bawaan);
                    gaya = null;    // jala ini tidak lagi membawa gaya grafis
                }
                // Source elements are deleted in the same transaction only after a shape is
                // accepted, so a failed commit leaves them in place.
                fd.Delete(buang);
                if (t2.Commit() != TransactionStatus.Committed) return false;
                // The new record makes the DirectShape part of t.Rekam, so AsalJala sees it.
                t.Rekam.Add(new CmdConvert3D.BlokRekam(ds.Id, asal, mat, gaya));
            }
            finally { t2.Dispose(); }
            // Each converted source is passed to Akhir with "mesh-kecil", and _padatAsli is
            // reduced but kept at zero or above.
            foreach (GeometryObject ag in asal) Akhir(ag, "mesh-kecil");
            _padatAsli = Math.Max(0, _padatAsli - asal.Count);
            // Only the solids actually converted leave t.Padat.
            t.Padat.RemoveAll(x => buang.Contains(x.Id));
            return true;
        }

        #endregion


        // Sebagian kategori sistem tidak menerima family; kalau kategori ditolak,
        // item-nya tetap sebagai Generic Models dan dicatat sekali di log.
        static void Kategorikan(Document fd, Category kat, List<string> log)
        {
            // Nothing changes when there is no owner family or the category already matches by
            // Util.Eid. Any exception sets _katDitolak and logs once through Sekali.
            try
            {
                Family own = fd.OwnerFamily;
                if (own == null) return;            // belum ada family pemilik
                if (Util.Eid(own.FamilyCategoryId) == Util.Eid(kat.Id)) return;
                own.FamilyCategoryId = kat.Id;
            }
            catch
            {
                _katDitolak = true;
                Sekali(log, "[PERIKSA] Kategori '" + Nama(kat) + "' tidak menerima family, jadi item-nya dibuat sebagai Generic Models. Kategori itu kategori sistem Revit - hanya bisa diisi elemen bawaannya sendiri, bukan family.");
            }
        }

        // Membangun ulang satu benda padat. Mengembalikan 1 (extrusion), 2 (blend), 3 (sapuan),
        // hasil sapuan lengkung, atau 0 kalau semuanya gagal.
        static int Rupa(Document fd, Solid s, List<string> log, out Conv3D.Sapuan tigaD)
        {
            // Only SapuLengkung assigns tigaD.
            tigaD = null;
            // If the volume cannot be read, it counts as 0 and the method gives up.
            double vol = 0; try { vol = s.Volume; } catch { }
            if (vol <= 0) return 0;
            // Uses 0.003 when the application tolerance cannot be read.
            double pendek = 0.003; try { pendek = fd.Application.ShortCurveTolerance; } catch { }

            // 1) Extrusion atau blend antara dua bidang sejajar.
            XYZ sumbu; double ringan, berat; List<PlanarFace> alas, tutup;
            // Blend is tried only if extrusion fails and extrusion did not reject the profile.
            if (DuaBidang(s, out sumbu, out ringan, out berat, out alas, out tutup))
            {
                double tinggi = berat - ringan;
                if (Extrude(fd, sumbu, tinggi, alas, pendek, vol, log, out bool profilSah)) return 1;
                // Blend hanya dicoba kalau profilnya tidak ditolak saat extrusion.
                if (profilSah && Campur(fd, sumbu, alas, tutup, pendek, vol, log)) return 2;
            }
            // 2) Sapuan.
            if (Sapu(fd, s, vol, log)) return 3;
            // 3) Sapuan lengkung dari segitiga bendanya.
            string sebab;
            // A nonzero result from SapuLengkung is returned as it is.
            int kena = SapuLengkung(fd, Segitiga(s), vol, log, out sebab, out tigaD);
            if (kena != 0) return kena;

            return 0;
        }

        /// <summary>
        /// Each CurveArray becomes one CurveLoop in the same order, so a[0] in Campur matches
        /// profile 0.
        /// </summary>
        static IList<CurveLoop> Gelung(CurveArrArray profil)
        {
            var hasil = new List<CurveLoop>();
            foreach (CurveArray lipat in profil) { var g = new CurveLoop(); foreach (Curve ck in lipat) g.Append(ck); hasil.Add(g); }
            return hasil;
        }

        static void CatatMeleset(string jenis, double v, double vol, List<string> log)
        {
            // Percentage off from the source volume. For example, v 0.9 and vol 1.0 give 10%. A
            // negative v counts as 0, and vol 0 gives 100.
            double sel = vol > 0 ? Math.Abs(Math.Max(v, 0) - vol) / vol * 100.0 : 100.0;
            log.Add("[INFO] " + Lang.F("Satu benda dicoba dibuat sebagai {0}, tetapi volumenya meleset {1:0.#}% dari bentuk aslinya ({2}) - jadi percobaan itu dibuang.", Lang.T(jenis), sel, VolTeks(vol)));
        }

        // Periksa apakah benda yang sudah dibuat mewakili bentuk aslinya.
        // Kalau volumenya meleset, benda itu dihapus dan dicatat di log.
        static bool Cocok(Document fd, Element el, double vol, string jenis, List<string> log)
            => Cocok(fd, el, vol, jenis, log, TOL_VOLUME);
        static bool Cocok(Document fd, Element el, double vol, string jenis, List<string> log, double tol)
        {
            if (el == null) return false;
            // -1 marks that geometry could not be read, so the check fails.
            double v = -1;
            try
            {
                // Regenerating first makes the new element's geometry current before it is read.
                fd.Regenerate(); v = 0;
                // Only Solid objects add volume; other geometry types are ignored.
                foreach (GeometryObject o in el.get_Geometry(new Options()))
                { var x = o as Solid; if (x != null) v += x.Volume; }
            }
            catch { v = -1; }
            // On a mismatch the element is deleted, with errors ignored, the miss is logged and
            // false is returned.
            if (v > 0 && Conv3D.Sepadan(v, vol, tol)) return true;
            try { fd.Delete(el.Id); } catch { }
            CatatMeleset(jenis, v, vol, log);
            return false;
        }

        static string VolTeks(double ft3)
        {
            // Converts cubic feet to cubic metres. Below 0.001 m3 the value is shown in mm3, e.g.
            // 0.0005 m3 gives 500000 mm3.
            double m3 = ft3 * 0.028316846592;
            return m3 >= 0.001 ? m3.ToString("0.###", CultureInfo.InvariantCulture) + " m3" : (m3 * 1e9).ToString("0", CultureInfo.InvariantCulture) + " mm3";
        }

        // Cadangan terakhir: benda dibuat sebagai kotak seukuran batas luarnya,
        // diekstrusi searah sisinya yang paling pendek.
        static bool KotakDarurat(Document fd, CmdConvert3D.Tugas t, GeometryObject g, double[] tri, List<string> log)
        {
            // tri is read as flat x,y,z triples.
            if (tri == null || tri.Length < 9) return false;
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            // Takes the bounding box over every point, and the i + 2 guard ignores a trailing
            // partial triple.
            for (int i = 0; i + 2 < tri.Length; i += 3)
                for (int k = 0; k < 3; k++)
                { if (tri[i + k] < lo[k]) lo[k] = tri[i + k]; if (tri[i + k] > hi[k]) hi[k] = tri[i + k]; }
            double[] uk = { hi[0] - lo[0], hi[1] - lo[1], hi[2] - lo[2] };
            int f = 0;                                    // sumbu dengan ukuran terkecil
            // Ties keep the lower axis; for example, sizes 2, 1, 1 give f = 1.
            for (int k = 1; k < 3; k++) if (uk[k] < uk[f]) f = k;
            // i1 and i2 are the other two axes in cyclic order; for example, f = 2 gives 0 and 1.
            int i1 = (f + 1) % 3, i2 = (f + 2) % 3;
            // Any dimension under 1e-6 rejects the box.
            if (uk[i1] < 1e-6 || uk[i2] < 1e-6 || uk[f] < 1e-6) return false;   // terlalu tipis untuk kotak
            try
            {
                XYZ sumbu = f == 0 ? XYZ.BasisX : (f == 1 ? XYZ.BasisY : XYZ.BasisZ);
                // Empat sudut persegi alas pada bidang tegak lurus sumbu.
                double[,] tap = new double[,] { { lo[i1], lo[i2] }, { hi[i1], lo[i2] }, { hi[i1], hi[i2] }, { lo[i1], hi[i2] } };
                var pt = new XYZ[4];
                for (int i = 0; i < 4; i++)
                {
                    // The corners lie on the lo[f] face, so extruding by uk[f] along the axis
                    // reaches hi[f].
                    double[] xy = new double[3]; xy[i1] = tap[i, 0]; xy[i2] = tap[i, 1]; xy[f] = lo[f];
                    pt[i] = new XYZ(xy[0], xy[1], xy[2]);
                }
                var garis = new CurveArray();
                for (int i = 0; i < 4; i++) garis.Append((Curve)Line.CreateBound(pt[i], pt[(i + 1) % 4]));
                var profil = new CurveArrArray(); profil.Append(garis);
                SketchPlane sp = SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(sumbu, pt[0]));
                Extrusion ek = fd.FamilyCreate.NewExtrusion(true, profil, sp, uk[f]);
                if (ek == null) return false;
                // t.Darurat counts fallback boxes, and the source object is recorded in t.Biasa.
                t.Darurat++; t.Biasa.Add(g);
                // Only the first four sizes are kept for the report, converted from feet to mm
                // with 304.8, thinnest dimension first.
                if (_darurat.Count < 4) _darurat.Add((uk[f] * 304.8).ToString("0", CultureInfo.InvariantCulture) + " x " + (uk[i1] * 304.8).ToString("0", CultureInfo.InvariantCulture) + " x " + (uk[i2] * 304.8).ToString("0", CultureInfo.InvariantCulture) + " mm");
                return true;
            }
            catch (Exception e) { log.Add("[INFO] Satu benda tidak bisa dibuat sebagai kotak seukuran bendanya (" + e.Message + ")."); return false; }
        }

        #region Extrusion & blend

        // Extrusion dari profil alas sepanjang sumbu; volumenya diuji dulu sebelum dibuat di family.
        static bool Extrude(Document fd, XYZ sumbu, double tinggi, List<PlanarFace> alas, double pendek, double vol, List<string> log, out bool profilSah)
        {
            // profilSah becomes false only when creating the real extrusion throws.
            profilSah = true;
            // A height under 1e-7 is rejected before any work.
            if (tinggi < 1e-7) return false;
            try
            {
                CurveArrArray profil = Profil(alas, sumbu, pendek);
                if (profil == null || profil.Size == 0) return false;
                // Uji volume dengan geometri sementara; kalau meleset, extrusion tidak dibuat.
                Solid uji = null;
                // The trial solid is built outside the document. If building it throws, uji stays
                // null, the test is skipped and real creation goes ahead.
                try { uji = GeometryCreationUtilities.CreateExtrusionGeometry(Gelung(profil), sumbu, tinggi); } catch { }
                // _ujiBuang counts trial shapes rejected for volume.
                if (uji != null && !Conv3D.Sepadan(uji.Volume, vol, TOL_VOLUME))
                { _ujiBuang++; CatatMeleset("extrusion", uji.Volume, vol, log); return false; }
                // An exception here sets profilSah false and is rethrown to the outer catch, which
                // logs it and returns false, so Rupa skips the blend.
                try
                {
                    Plane bidang = Plane.CreateByNormalAndOrigin(sumbu, alas[0].Origin);
                    SketchPlane sp = SketchPlane.Create(fd, bidang);
                    Extrusion ek = fd.FamilyCreate.NewExtrusion(true, profil, sp, tinggi);
                    // The real element is checked again by Cocok, which deletes it on a mismatch.
                    return Cocok(fd, ek, vol, "extrusion", log);
                }
                catch { profilSah = false; throw; }
            }
            catch (Exception e) { log.Add("[INFO] Satu benda tidak bisa jadi extrusion (" + e.Message + ")."); return false; }
        }

        // Blend antara profil alas dan tutup; hanya untuk satu gelung di tiap ujung.
        static bool Campur(Document fd, XYZ sumbu, List<PlanarFace> alas, List<PlanarFace> tutup, double pendek, double vol, List<string> log)
        {
            try
            {
                CurveArrArray pb = Profil(alas, sumbu, pendek), pt = Profil(tutup, sumbu, pendek);
                // Only a single loop at each end is accepted.
                if (pb == null || pt == null || pb.Size != 1 || pt.Size != 1) return false;
                // Uji volume dengan geometri sementara lebih dulu.
                Solid uji = null;
                // The trial blend uses the first loop of each profile, and a failure leaves uji
                // null and skips the test.
                try { IList<CurveLoop> a = Gelung(pb), c = Gelung(pt); uji = GeometryCreationUtilities.CreateBlendGeometry(a[0], c[0], null); } catch { }
                if (uji != null && !Conv3D.Sepadan(uji.Volume, vol, TOL_VOLUME))
                { _ujiBuang++; CatatMeleset("blend", uji.Volume, vol, log); return false; }
                Plane bidang = Plane.CreateByNormalAndOrigin(sumbu, alas[0].Origin);
                SketchPlane sp = SketchPlane.Create(fd, bidang);
                // The top profile is passed first and the base second, with the sketch plane at
                // the base's origin.
                Blend bd = fd.FamilyCreate.NewBlend(true, pt[0], pb[0], sp);
                return Cocok(fd, bd, vol, "blend", log);
            }
            catch (Exception e) { log.Add("[INFO] Satu benda tidak bisa jadi blend (" + e.Message + ")."); return false; }
        }
        #endregion
    }
}
