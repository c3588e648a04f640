/*
 * Converts imported PDF images in a Revit document into DWG imports at the same position and size.
 * Execute gates the command and runs Run again for as long as Ui.Repeat is set. Run collects image
 * elements from the current selection or from a pick. Inside one transaction it writes each PDF
 * page to a temporary DXF with PdfDwg.Tulis, imports it with CmdDwgLayer0.Impor, colours the
 * import layers and hides the source images. Peta maps image corners into the view frame, and
 * Pojok and Sifat read image data by reflection. Afterwards the temporary folder is deleted and a
 * log is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    /// <summary>
    /// Manual mode lets Run open, commit or roll back its own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdPdfDwg : IExternalCommand
    {
        /// <summary>
        /// The command title, passed to Gerbang, Bug, Kemajuan and the Ui dialogs.
        /// </summary>
        private const string JUDUL = "PDF to DWG";

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result r = Result.Cancelled;
            // Records whether any pass succeeded, so a later cancelled repeat does not turn the
            // overall result into Cancelled.
            bool tertulis = false;
            // Ui.Wrote is a shared static flag that Run sets after a commit, so it is cleared
            // first to ignore an earlier command.
            Ui.Wrote = false;
            // A refusal returns before Bug.Fitur is set, so the outer finally never runs for it.
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    // Any exception from Run is logged through Bug.Galat and reported as Failed,
                    // and Kemajuan.Selesai runs in every case so the progress display closes.
                    try { r = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(JUDUL, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); r = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    tertulis |= r == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Succeeded if any pass committed or Ui.Wrote was set, otherwise the result of the
            // last pass.
            return tertulis || Ui.Wrote ? Result.Succeeded : r;
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Gambar PDF yang sudah dipilih sebelum perintah jalan diurus dulu; kalau kosong
            // barulah diminta satu-satu.
            List<Element> sudah = new List<Element>();
            // A failure while reading the selection is swallowed and treated as an empty
            // selection.
            try { foreach (ElementId id in uidoc.Selection.GetElementIds())
            { Element e = doc.GetElement(id); if (Gambar(e)) sudah.Add(e); } }
            catch { }

            if (sudah.Count == 0)
            {
                var ulang = Ui.Ask(JUDUL, new Field[] {
                    Field.Note("Sesudah Lanjut, pilih gambar PDF yang sudah di-import ke view (Insert > PDF), lalu tekan Finish di bilah opsi Revit."),
                    Field.Note("Hasilnya gambar DWG vektor di posisi dan ukuran yang sama, langsung di proyek ini tanpa Save As: garis, busur, isian, teks, dan layer AutoCAD-nya ikut. Gambar PDF-nya disembunyikan, tidak dihapus."),
                    Field.Note("Tanpa program lain. Logo atau foto raster di dalam PDF tidak ikut, dan PDF hasil scan tidak punya garis vektor untuk diubah.") });
                // A null answer means the dialog was dismissed.
                if (ulang == null) return Result.Cancelled;
                try
                {
                    // SaringGambar limits picking to image instances, and Gambar is checked again
                    // on each picked element; pressing Escape raises OperationCanceledException,
                    // which returns Cancelled.
                    foreach (Reference pick in uidoc.Selection.PickObjects(ObjectType.Element, new SaringGambar(),
                                 Lang.T("Pilih gambar PDF yang mau dijadikan DWG, lalu tekan Finish")))
                    {
                        Element pe = doc.GetElement(pick);
                        if (Gambar(pe)) sudah.Add(pe);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                if (sudah.Count == 0) return Result.Cancelled;
            }

            List<string> Log = new List<string>();
            List<string> peringatanDijawab = new List<string>();
            List<Element> jadi = new List<Element>();

            string temp = Path.GetTempPath();
            // A GUID-named folder under the temp path keeps runs apart, and the finally below
            // deletes it whether or not the work succeeds.
            string akar = Path.Combine(temp, "RennovelPdfDwg_" + Guid.NewGuid().ToString("N"));
            Kemajuan.Mulai(JUDUL);
            Kemajuan.Tahap("Membaca garis dan teks PDF", 0.05, 0.95);
            // Sums h.Jumlah over converted images for the summary.
            long garis = 0;

            try
            {
                using (Transaction t = new Transaction(doc, "Rennovel - PDF to DWG"))
                {
                    t.Start();
                    // Revit warnings are answered during the transaction, and their texts are
                    // collected in peringatanDijawab for the log.
                    CmdDoorLegend.Hush(t, peringatanDijawab);

                    // Each image is handled on its own: a HitungGagal aborts the whole loop, while
                    // any other error is logged and leaves that image in place.
                    for (int i = 0; i < sudah.Count; i++)
                    {
                        Kemajuan.Langkah(i, sudah.Count);
                        Element ge = sudah[i];
                        ImageType tipe = doc.GetElement(ge.GetTypeId()) as ImageType;
                        // Without an ImageType, the element id text serves as the display name.
                        string nama = tipe != null ? tipe.Name : Util.EidText(ge.Id);
                        try
                        {
                            string pdf = tipe != null ? tipe.Path : null;
                            // Only a type path ending in .pdf (any case) is converted.
                            if (string.IsNullOrEmpty(pdf) || !pdf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            { Log.Add("[LEWAT] " + Lang.F("'{0}' bukan gambar PDF (gambar raster biasa tidak punya garis vektor), jadi dilewati.", nama)); continue; }
                            if (!File.Exists(pdf))
                            {
                                // When the stored PDF path no longer exists, the user may point to
                                // a file; a null answer skips the image.
                                string tunjuk = Ui.PickOpenFile("PDF (*.pdf)|*.pdf");
                                if (tunjuk == null) { Log.Add("[LEWAT] " + Lang.F("'{0}': berkas PDF-nya tidak ditemukan di {1} dan tidak ditunjuk, jadi dilewati.", nama, pdf)); continue; }
                                pdf = tunjuk;
                            }
                            object nom = Sifat(tipe, "PageNumber");
                            // PageNumber is read by reflection; a non-int value becomes page 1,
                            // and a value below 1 is raised to 1, so 0 gives page 1.
                            int hal = Math.Max(1, nom is int ? (int)nom : 1);

                            View v = doc.GetElement(ge.OwnerViewId) as View;
                            if (v == null) throw new InvalidOperationException(Lang.T("view tempat gambar PDF-nya tidak terbaca"));
                            // Peta gets the inverse of the view frame so the image corners come
                            // out in view-local coordinates.
                            Transform bingkai = CmdDwgLayer0.Bingkai(v);
                            double[] amat = Peta(ge, v, bingkai.Inverse);

                            // A subfolder numbered from 1 per image keeps DXFs from two images of
                            // the same PDF apart.
                            string dir = Path.Combine(akar, (i + 1).ToString());
                            Directory.CreateDirectory(dir);
                            // For example, page 3 gives the sanitised PDF name followed by "
                            // p3.dxf".
                            string dxf = Path.Combine(dir, Layer0.NamaBerkas(Path.GetFileNameWithoutExtension(pdf)) + " p" + hal + ".dxf");
                            PdfHasil h;
                            // UTF-8 without BOM and a 64 KB buffer; the using block closes the
                            // writer before the import reads the file.
                            using (StreamWriter s = new StreamWriter(dxf, false, new UTF8Encoding(false), 64 * 1024))
                                h = PdfDwg.Tulis(File.ReadAllBytes(pdf), hal, amat, s);
                            // A zero count means the page has no vector content to import.
                            if (h.Jumlah == 0) { Log.Add("[LEWAT] " + Lang.F("'{0}' halaman {1} tidak punya garis atau teks vektor - kemungkinan hasil scan, jadi dilewati.", nama, hal)); continue; }

                            ImportInstance baru = CmdDwgLayer0.Impor(doc, v, true, dxf, bingkai, nama, Log);

                            // Kunci gambar asal ikut diwariskan
                            try { baru.Pinned = ge.Pinned; } catch { }

                            // Warna tiap layer import diatur lewat Object Styles; nama layernya
                            // membawa warna aslinya di PDF
                            int warna = WarnaiLapis(baru, out string kenapa);
                            if (warna > 0)
                                Log.Add("[INFO] " + Lang.F("'{0}': {1} warna dipasang persis lewat Object Styles layer import - Revit sendiri cuma membaca 255 warna indeks DWG, jadi isian pastel dulu tampil hitam.", nama, warna));
                            else
                                Log.Add("[PERIKSA] " + Lang.F("'{0}': warna layer import tidak bisa diatur ({1}) - warnanya memakai warna indeks DWG terdekat. Atur sendiri lewat Object Styles > Imported Objects: tiap layer bernama -RRGGBB sesuai warnanya di PDF.", nama, kenapa));

                            // jadi holds the source images that are hidden once the loop ends.
                            jadi.Add(ge);
                            garis += h.Jumlah;
                            Log.Add("[SELESAI] " + Lang.F("'{0}' halaman {1}: {2} garis/polyline, {3} lingkaran/titik, {4} bidang isian, {5} teks, {6} layer.", nama, hal, h.Garis, h.Busur, h.Isian, h.Teks, h.Lapis.Count));
                            if (h.Gambar > 0) Log.Add("[INFO] " + Lang.F("'{0}': {1} gambar raster di PDF (logo, foto) tidak ikut - DWG hanya berisi vektor.", nama, h.Gambar));
                            if (h.Font.Count > 0) Log.Add("[INFO] " + Lang.F("'{0}': font PDF dipakai apa adanya: {1}.", nama, string.Join(", ", h.Font)));
                            if (h.FontHilang.Count > 0) Log.Add("[PERIKSA] " + Lang.F("'{0}': font {1} tidak terpasang di Windows ini - teksnya memakai huruf Standard dan panjangnya dipaskan ke PDF. Pasang font itu lalu jalankan lagi supaya sama persis.", nama, string.Join(", ", h.FontHilang)));
                            if (h.Tebal > 0) Log.Add("[INFO] " + Lang.F("'{0}': {1} goresan setebal {2} mm atau lebih (paraf, garis tebal) juga digambar sebagai bidang selebar aslinya - Revit membuang lebar polyline DWG. Garis tengahnya tetap ada untuk di-snap.", nama, h.Tebal, (0.5).ToString("0.0#", CultureInfo.CurrentCulture)));
                            if (h.TebalPutus > 0) Log.Add("[INFO] " + Lang.F("'{0}': {1} goresan tebal putus-putus tetap digambar garis tipis - pola putusnya belum ikut.", nama, h.TebalPutus));
                            if (h.TebalLewat > 0) Log.Add("[PERIKSA] " + Lang.F("'{0}': {1} goresan tebal lagi tetap garis tipis saja - batas {2} bidang goresan per halaman tercapai supaya Revit tidak berat.", nama, h.TebalLewat, 30000));
                            // Reports the thickest stroke only when none reached the 0.5 mm
                            // threshold but some reached 0.2 mm.
                            if (h.Tebal == 0 && h.TipisMaks >= 0.2)
                                Log.Add("[INFO] " + Lang.F("'{0}': goresan paling tebal di halaman ini {1} mm - di bawah batas {2} mm, jadi semuanya garis tipis. Kalau paraf atau garis tebal masih tampak putus-putus, laporkan angka ini.", nama, h.TipisMaks.ToString("0.00", CultureInfo.CurrentCulture), (0.5).ToString("0.0#", CultureInfo.CurrentCulture)));
                            if (h.Nonzero > 0) Log.Add("[INFO] " + Lang.F("'{0}': {1} isian bertumpuk dipecah jadi beberapa bidang supaya tumpukannya tidak berlubang (aturan isi PDF beda dengan hatch AutoCAD).", nama, h.Nonzero));
                            if (h.Putih > 0) Log.Add("[INFO] " + Lang.F("'{0}': {1} garis, bidang, atau teks putih digambar putih 254,254,254 - Revit menampilkan putih murni sebagai hitam.", nama, h.Putih));
                            if (h.Lewat > 0) Log.Add("[INFO] " + Lang.F("'{0}': {1} perintah gambar PDF tidak terbaca dan dilewati.", nama, h.Lewat));
                        }
                        catch (HitungGagal) { throw; }
                        catch (Exception ex) { Log.Add("[PERIKSA] " + Lang.F("'{0}' gagal dijadikan DWG ({1}), jadi gambar PDF-nya dibiarkan.", nama, SchedIO.OneLine(ex.Message))); }
                    }

                    // With nothing converted, the transaction is rolled back and the model stays
                    // unchanged.
                    if (jadi.Count == 0) t.RollBack();
                    else
                    {
                        CmdConvert3D.Sembunyi(doc, jadi, Log, out int _);
                        if (doc.IsFamilyDocument)
                            Log.Add("[PERIKSA] " + Lang.T("Di family, gambar PDF tidak bisa dimatikan permanen - Revit tidak membuka Visibility Settings untuk gambar - jadi saat family dimuat ke proyek ia ikut tampil di bawah kembaran DWG-nya. Kalau hasil DWG-nya sudah benar, hapus sendiri gambar PDF-nya di family ini."));
                        if (peringatanDijawab.Count > 0)
                            Log.Add("[INFO] " + Lang.F("{0} peringatan Revit dijawab sendiri supaya tidak menyela: {1}", peringatanDijawab.Count, string.Join(" ", peringatanDijawab.ToArray())));

                        // If the commit fails, jadi is cleared so the summary reports no
                        // conversions.
                        if (t.Commit() != TransactionStatus.Committed)
                        { Log.Add("[PERIKSA] " + Lang.T("Revit membatalkan pekerjaan ini, jadi model tidak berubah.")); jadi.Clear(); }
                        else Ui.Wrote = true;
                    }
                }
            }
            catch (HitungGagal ex) { Ui.Error(ex); return Result.Cancelled; }
            finally
            {
                // Berkas DXF sementara per halaman dibuang setelah diimpor
                try { Directory.Delete(akar, true); } catch { }
            }

            List<string> ringkas = new List<string>();
            if (jadi.Count > 0)
                ringkas.Add(Lang.F("{0} gambar PDF kini punya kembaran DWG di posisi dan ukuran yang sama ({1} garis, isian, dan teks). Gambar PDF-nya disembunyikan, tidak dihapus.", jadi.Count, garis));
            // Counts every image not converted, whether skipped or failed.
            if (jadi.Count < sudah.Count)
                ringkas.Add(Lang.F("{0} gambar belum berhasil - lihat baris [PERIKSA] dan [LEWAT] di bawah.", sudah.Count - jadi.Count));
            Ui.ShowLog(JUDUL, string.Join(" ", ringkas.ToArray()), Log, null);
            // Cancelled when no image was converted, even if some were attempted.
            return jadi.Count > 0 ? Result.Succeeded : Result.Cancelled;
        }

        // Tiga pojok gambar; kalau tidak tersedia, dihitung dari pusat, lebar, dan tinggi
        internal static double[] Peta(Element ii, View v, Transform inv)
        {
            // Returns six numbers: the bottom-left corner, then the bottom edge vector and the
            // left edge vector, each as X and Y in the view frame.
            XYZ p0, p1, p2y;
            try
            {
                p0 = Pojok(ii, "BottomLeft");
                p1 = Pojok(ii, "BottomRight");
                p2y = Pojok(ii, "TopLeft");
            }
            catch
            {
                // Fallback when corner reading throws: corners are built from the centre plus or
                // minus half the width along RightDirection and half the height along UpDirection.
                // With centre (10,5), width 4, height 2 and a plan view, the corners are (8,4),
                // (12,4) and (8,6). A missing Width or Height counts as 0.
                XYZ pusat = Pojok(ii, "Center");
                object lebar = Sifat(ii, "Width"), tinggi = Sifat(ii, "Height");
                double lb = lebar is double ? (double)lebar : 0, tg = tinggi is double ? (double)tinggi : 0;
                XYZ kn = v.RightDirection.Multiply(lb / 2), ka = v.UpDirection.Multiply(tg / 2);
                p0 = pusat - kn - ka; p1 = pusat + kn - ka; p2y = pusat - kn + ka;
            }
            XYZ o = inv.OfPoint(p0);
            XYZ du = inv.OfPoint(p1) - o, dv = inv.OfPoint(p2y) - o;
            // Z is dropped, because the mapping is planar within the view.
            return new double[] { o.X, o.Y, du.X, du.Y, dv.X, dv.Y };
        }

        // Warna tiap layer import dipasang lewat Object Styles (subkategori import)
        private static int WarnaiLapis(ImportInstance ii, out string sebab)
        {
            // Counts subcategories whose names Dxf2004.WarnaDariNama turns into RGB, keeping the
            // first error message as the reason returned through sebab.
            int n = 0; sebab = "";
            try
            {
                Category cat = ii.Category;
                if (cat == null) { sebab = Lang.T("import tanpa kategori"); return 0; }
                foreach (Category sub in cat.SubCategories)
                {
                    int[] rgb = Dxf2004.WarnaDariNama(sub.Name);
                    if (rgb == null) continue;
                    try { sub.LineColor = new Autodesk.Revit.DB.Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]); n++; }
                    catch (Exception ex) { if (sebab.Length == 0) sebab = SchedIO.OneLine(ex.Message); }
                }
                // Gives a reason when no layer was coloured and no error was recorded.
                if (n == 0 && sebab.Length == 0) sebab = Lang.T("tidak ada layer berwarna di import");
            }
            catch (Exception ex) { sebab = SchedIO.OneLine(ex.Message); }
            return n;
        }

        // Gambar terimpor dikenali lewat nama tipenya "ImageInstance"
        internal static bool Gambar(Element e)
        {
            // Matches on the runtime type name, not on a type reference.
            return e != null && e.GetType().Name == "ImageInstance";
        }

        internal static XYZ Pojok(Element e, string tempat)
        {
            // GetLocation is found by reflection, and the corner name is parsed into the enum type
            // of its first parameter. If it is absent, the exception lets Peta fall back to centre
            // and size.
            MethodInfo mi = e.GetType().GetMethod("GetLocation");
            if (mi == null) throw new InvalidOperationException(Lang.T("versi Revit ini belum mengenal letak gambar PDF"));
            // Unwraps TargetInvocationException so callers see the real error.
            try { return (XYZ)mi.Invoke(e, new object[] { Enum.Parse(mi.GetParameters()[0].ParameterType, tempat) }); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        internal static object Sifat(object o, string nama)
        {
            // Returns null for a null object, a missing property or a getter that throws.
            if (o == null) return null;
            try { PropertyInfo p = o.GetType().GetProperty(nama); return p != null ? p.GetValue(o, null) : null; }
            catch { return null; }
        }

        // Cuma gambar terimpor yang bisa dipilih
        private sealed class SaringGambar : ISelectionFilter
        {
            public bool AllowElement(Element e) { return Gambar(e); }
            /// <summary>
            /// Rejecting references means only whole elements can be picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }
}
