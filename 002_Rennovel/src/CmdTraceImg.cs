/*
 * Traces raster images placed in a Revit view into polylines and imports the result as a DXF at
 * the same position and size, then hides the images. Execute runs Run in a repeat loop with error
 * reporting. Run takes images from the current selection or a pick prompt and turns each into a
 * grayscale buffer plus OCR text lines; small images also get a 4x enlarged OCR pass. LacakServer
 * sends these to the server's "jejak-lacak" computation, and the returned polylines go with a
 * placement map to "jejak-dxf", whose DXF text is written to a per-run temp folder and imported.
 * All images share one transaction, and a HitungGagal from any image aborts the whole run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rennovel.Konektor;

namespace Rennovel
{
    /// <summary>
    /// Tracing IMG to DWG - seret gambar JPG/JPEG/PNG ke view, jalankan
    /// perintah ini (atau pilih gambarnya dulu), dan plugin ini menelusuri
    /// tepi-tepi garis gelap (termasuk yang di dalam bidang warna) di
    /// gambarnya menjadi kumpulan polyline, lalu mengimpornya ke view itu
    /// sebagai DWG. Gambarnya disembunyikan, bukan dihapus.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdTraceImg : IExternalCommand
    {
        private const string JUDUL = "Tracing IMG to DWG";

        /// <summary>
        /// Calls Run again for as long as Ui.Repeat is true after a pass. An exception escaping Run
        /// is logged and turns that pass into Failed instead of propagating to Revit. The final
        /// result is Succeeded if any pass succeeded or Ui.Wrote is set, otherwise the last pass's
        /// result.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            bool sudah = false;
            // Cleared here so only writes made during this invocation can lift the final result to
            // Succeeded.
            Ui.Wrote = false;
            // A rejected gate returns before Bug.Fitur is set, so the finally that clears it is
            // never entered.
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            Result hasil;
            try
            {
                do
                {
                    // Reset at the start of every pass, so the loop ends unless something during
                    // this pass sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        try { hasil = Run(cd, ref msg, els); }
                        catch (Exception ex)
                        {
                            Bug.Galat(JUDUL, ex);
                            Ui.Error("Gagal, semua perubahan dibatalkan.");
                            hasil = Result.Failed;
                        }
                    }
                    finally
                    {
                        // Runs even when Run throws or returns early, including a cancel before
                        // Kemajuan.Mulai was ever called.
                        Kemajuan.Selesai();
                    }
                    // Sticky OR: once any pass succeeds, later cancelled or failed passes cannot
                    // undo it.
                    sudah |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }
            // Example: pass one Succeeded and pass two Cancelled gives Succeeded; a single Failed
            // pass with Ui.Wrote still false gives Failed.
            return sudah || Ui.Wrote ? Result.Succeeded : hasil;
        }

        /// <summary>Batas wajar hasil tracing - kalau lebih dari ini hampir
        /// pasti gambarnya foto / bertekstur, bukan grafis, dan dilewati
        /// supaya Revit tidak berat.</summary>
        private const int MAKS_GARIS = 60000;

        /// <summary>
        /// Returns Cancelled when the dialog is dismissed, the pick is cancelled or empty, or the
        /// server answer is unusable. It returns Succeeded only when at least one image ends up
        /// with a committed import.
        /// </summary>
        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument ui = cd.Application.ActiveUIDocument;
            Document doc = ui.Document;

            List<Element> target = new List<Element>();
            try
            {
                // Preselected elements are kept only if CmdPdfDwg.Gambar accepts them. Any
                // exception while reading the selection is swallowed, leaving the list short or
                // empty, which then falls through to the pick prompt.
                foreach (ElementId id in ui.Selection.GetElementIds())
                {
                    Element e = doc.GetElement(id);
                    if (CmdPdfDwg.Gambar(e)) target.Add(e);
                }
            }
            catch
            {
            }

            // The dialog holds only notes; its returned values are never read, and only a null
            // result, meaning cancel, matters.
            Dictionary<string, string> catat = Ui.Ask(JUDUL,
                Field.Note("Sesudah Lanjut, pilih gambar JPG, JPEG, atau PNG yang sudah di-import ke view (Insert > Image), lalu tekan Finish di bilah opsi Revit. Gambar yang sudah dipilih sebelumnya langsung dipakai."),
                Field.Note("Hasilnya gambar DWG di posisi dan ukuran yang sama. Gambarnya disembunyikan, tidak dihapus."),
                Field.Note("Tulisan latin dicari lewat OCR bawaan Windows lalu ditelusuri ulang lebih rapat supaya terbaca."),
                Field.Note("Tulisan di gambar kecil (sampai 400 ribu piksel) dicari dan ditelusuri juga di salinan yang diperbesar 4x, jadi huruf sekecil 8 piksel ikut terbaca. Semua dihitung plugin ini sendiri, tanpa AI."),
                Field.Note("Tanpa program lain. Gambar garis (scan denah, logo, tanda tangan) ditelusuri di tengah goresannya; foto (termasuk foto sketsa di kertas) ditelusuri di tepi-tepi gelapnya."));
            if (catat == null) return Result.Cancelled;

            // The pick prompt appears only when the preselection yielded no images, so a valid
            // preselection skips it entirely.
            if (target.Count == 0)
            {
                try
                {
                    // SaringGambar already limits what can be picked, yet each reference is still
                    // checked with Gambar before it is added.
                    foreach (Reference r in ui.Selection.PickObjects(
                        ObjectType.Element, new SaringGambar(), Lang.T("Pilih gambar yang mau ditelusuri, lalu tekan Finish")))
                    {
                        Element e = doc.GetElement(r);
                        if (CmdPdfDwg.Gambar(e)) target.Add(e);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
                if (target.Count == 0) return Result.Cancelled;
            }

            // catatan gathers the tagged log lines shown at the end, and selesai holds only images
            // whose DXF import went through. dipadamkan is handed to Hush and later reported as
            // Revit warnings that were answered automatically.
            List<string> catatan = new List<string>();
            List<string> dipadamkan = new List<string>();
            List<Element> selesai = new List<Element>();
            Kemajuan.Mulai(JUDUL);
            Kemajuan.Tahap("Menelusuri gambar", 0.05, 0.95);
            long totalGaris = 0;
            // A GUID-named folder keeps concurrent or repeated runs apart; the finally at the end
            // of the outer try deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "RennovelTrace_" + System.Guid.NewGuid().ToString("N"));
            try
            {
                // One transaction covers every image, so a rollback or a failed commit discards
                // all imports and all hiding together.
                using (Transaction tx = new Transaction(doc, "Rennovel - Tracing IMG to DWG"))
                {
                    tx.Start();
                    CmdDoorLegend.Hush(tx, dipadamkan);
                    for (int i = 0; i < target.Count; i++)
                    {
                        Kemajuan.Langkah(i, target.Count);
                        Element gambar = target[i];
                        ImageType tipe = doc.GetElement(gambar.GetTypeId()) as ImageType;
                        string nama = tipe != null ? tipe.Name : Util.EidText(gambar.Id);
                        try
                        {
                            // PDF-backed images are skipped and never added to selesai, so they
                            // count toward the "not yet succeeded" summary.
                            string jalur = tipe != null ? tipe.Path : null;
                            if (!string.IsNullOrEmpty(jalur) && jalur.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            {
                                catatan.Add("[LEWAT] " + Lang.F("'{0}' gambar PDF - pakai PDF to DWG: garis, warna, dan teksnya dibaca langsung dari PDF-nya, bukan ditebak dari piksel.", nama));
                                continue;
                            }
                            // The owner view is needed for placement; if it cannot be read, the
                            // throw lands in the per-image catch, which logs the image and moves
                            // on.
                            View view = doc.GetElement(gambar.OwnerViewId) as View;
                            if (view == null) throw new InvalidOperationException(Lang.T("view tempat gambarnya tidak terbaca"));

                            Bitmap full = Muat(tipe, jalur);
                            if (full == null)
                                throw new InvalidOperationException(Lang.T("piksel gambarnya tidak terbaca dari Revit maupun dari berkasnya"));
                            // The source size is captured before the bitmap is disposed, because
                            // later messages and the letter-size check still need it.
                            int srcW = full.Width, srcH = full.Height;

                            byte[] abu = null;
                            int asalW, asalH, w, h;
                            List<Baca.Baris> kataAsli = new List<Baca.Baris>();
                            int aksaraLain = 0;
                            string bacaGagal = null;
                            using (Bitmap gw = full)
                            {
                            // Jejak.Abu yields a byte buffer at the working size w x h together
                            // with a reference size asalW x asalH. Their ratio w / asalW later
                            // becomes the skala sent with the text boxes.
                            abu = Jejak.Abu(full, out asalW, out asalH, out w, out h);
                            kataAsli = Baca.Ocr(full, out aksaraLain, out bacaGagal);

                            // Gambar kecil (sampai 400 ribu piksel): huruf sekecil
                            // 8 piksel menghilang di ukuran ini, jadi dibaca lagi
                            // di salinan yang diperbesar 4x dengan bicubic - piksel
                            // aslinya tetap satu-satunya sumber, hanya direntang.
                            if (Jejak.Layak4(w, h))
                            {
                                byte[] besar = Jejak.Perbesar(abu, w, h, 4);
                                // Caps the enlarged copy's longer side at 8000 px. Example: w =
                                // 600 gives 2400 and the pass runs, while w = 2100 gives 8400 and
                                // only the native OCR result is kept.
                                if (Math.Max(w, h) * 4 <= 8000)
                                {
                                    int waktuBesar;
                                    string gagalBesar;
                                    List<Baca.Baris> kataBesar;
                                    using (Bitmap bw = Jejak.KeBitmap(besar, w * 4, h * 4))
                                        kataBesar = Baca.Ocr(bw, out waktuBesar, out gagalBesar);
                                    // Maps enlarged coordinates back to asalW units so they can be
                                    // merged with the native pass. Example: asalW = 600 and w =
                                    // 600 give bk = 600 / 2400 = 0.25.
                                    double bk = (double)asalW / (w * 4);
                                    foreach (var b in kataBesar)
                                    {
                                        b.X *= bk;
                                        b.Y *= bk;
                                        b.W *= bk;
                                        b.H *= bk;
                                        b.Kapital *= bk;
                                    }
                                    // The enlarged-copy lines are merged with the native-size
                                    // lines into the single list used from here on.
                                    kataAsli = Baca.Gabung(kataBesar, kataAsli);
                                    catatan.Add("[INFO] " + Lang.F("'{0}': gambar {1} x {2} piksel diperbesar {3}x (bicubic, dihitung plugin ini sendiri) supaya tulisan kecilnya ikut ditemukan OCR.", nama, srcW, srcH, 4));
                                }
                            }
                            } // bitmap yang dikuasai `full` dan `gw` dibebaskan

                            // skala turns text boxes from asalW units into working-buffer pixels.
                            // Example: asalW = 2000 and w = 1000 give 0.5.
                            List<double[]> garis = LacakServer(abu, w, h, kataAsli, (double)w / asalW,
                                out int ambang, out bool foto, out bool grafis, out int hitungan, out int bintik, out List<double> setia);
                            // Null means the server set terlaluRapat. The message shows the
                            // polyline count when hitungan exceeds MAKS_GARIS, and a too-much-data
                            // note otherwise.
                            if (garis == null)
                            {
                                catatan.Add("[PERIKSA] " + Lang.F("'{0}' gagal ditelusuri ({1}), jadi gambarnya dibiarkan.",
                                    nama, hitungan > MAKS_GARIS ? Lang.F("{0} polyline", hitungan) : Lang.T("Terlalu banyak data dalam satu permintaan.")));
                                continue;
                            }
                            if (bacaGagal != null)
                                catatan.Add("[PERIKSA] " + Lang.F("'{0}': OCR tidak jalan ({1}), jadi tulisannya tetap ditelusuri jadi garis.", nama, bacaGagal));
                            // Ukuran huruf terkecil yang ketahuan, dalam piksel di
                            // gambar asli - di bawah sekitar 8 px glyph sudah nyaris
                            // mustahil terbentuk bersih lewat perambatan tebalnya.
                            double hurufKecil = double.MaxValue;
                            // Converts each cap height from asalW units to source pixels. Example:
                            // Kapital 6, srcW 1200 and asalW 600 give 12. With no text lines the
                            // value stays at MaxValue and no note follows.
                            foreach (var b in kataAsli) hurufKecil = Math.Min(hurufKecil, b.Kapital * srcW / asalW);
                            if (hurufKecil < 8)
                                catatan.Add("[INFO] " + Lang.F("'{0}': tulisan terkecilnya cuma +-{1} piksel di gambar asli - detail sekecil itu sebagian sudah hilang dari gambarnya. Untuk hasil yang pasti, pakai gambar 3x lebih besar, atau PDF/SVG lewat PDF to DWG.", nama, Math.Max(1, (int)Math.Round(hurufKecil))));
                            if (bintik > 0)
                                catatan.Add("[INFO] " + Lang.F("'{0}': {1} bintik derau JPEG di simpang bidang warna dibuang (lingkaran kecil yang menempel di tepi bidang, bukan bagian gambarnya).", nama, bintik));

                            List<string> rendah = new List<string>();
                            double jumKeteguhan = 0;
                            int jumSkor = 0;
                            // setia lines up index for index with kataAsli, which LacakServer
                            // guarantees by checking the counts. Negative scores are excluded from
                            // both the average and the low list.
                            for (int k = 0; k < kataAsli.Count; k++)
                            {
                                Baca.Baris b = kataAsli[k];
                                double skor = setia[k];
                                if (skor < 0) continue;
                                jumKeteguhan += skor;
                                jumSkor++;
                                // Example: a score of 0.953 is listed as "95.3%"; a score of
                                // exactly 0.98 is not listed.
                                if (skor < 0.98)
                                    rendah.Add("'" + b.Teks + "' " +
                                        (100 * skor).ToString("0.0", CultureInfo.InvariantCulture) + "%");
                            }
                            // Example: scores of 1.0 and 0.96 average to "98.0".
                            if (jumSkor > 0)
                                catatan.Add("[INFO] " + Lang.F("'{0}': bentuk tulisan rata-rata {1}% setia pada huruf bersih yang dibangun ulang dari gambarnya (garis dalam {2}% tinggi baris dari tepinya).", nama, (100 * jumKeteguhan / jumSkor).ToString("0.0", CultureInfo.InvariantCulture), 2d.ToString("0", CultureInfo.InvariantCulture)));
                            if (rendah.Count > 0)
                                catatan.Add("[PERIKSA] " + Lang.F("'{0}': {1} baris tulisan di bawah 98% setia: {2}. Gambar yang lebih besar atau PDF/SVG lewat PDF to DWG memberi bentuk yang pasti.",
                                    nama, rendah.Count, string.Join(", ", rendah.ToArray())));
                            // An image is skipped only when it has neither polylines nor text;
                            // text alone is enough to go on to the import.
                            if (garis.Count == 0 && kataAsli.Count == 0)
                            {
                                catatan.Add("[LEWAT] " + Lang.F("'{0}': tidak ada goresan yang bisa ditelusuri (gambarnya polos atau terlalu kecil).", nama));
                                continue;
                            }

                            // Hasil tracing-nya idealnya garis tipis - tapi foto, atau
                            // gambar yang bertekstur/berbintik (selalu dianggap foto oleh
                            // algoritma), menelusuri ribuan polyline pendek yang bikin
                            // Revit lebih berat dibanding gambar kecil sekalipun.
                            if (garis.Count > MAKS_GARIS)
                            {
                                catatan.Add("[PERIKSA] " + Lang.F("'{0}': hasil tracing {1} garis, lebih dari {2} - kemungkinan foto atau gambar berbintik. Dilewati supaya Revit tidak berat; pakai gambar garis yang lebih bersih.", nama, garis.Count, MAKS_GARIS));
                                continue;
                            }

                            // The view frame is used twice: its inverse helps build the placement
                            // map sent to the server, and the frame itself is passed to the
                            // import.
                            Transform wl = CmdDwgLayer0.Bingkai(view);
                            double[] peta = CmdPdfDwg.Peta(gambar, view, wl.Inverse);

                            object h2 = Akun.Hitung("jejak-dxf", new Dictionary<string, object> {
                                { "garis", garis }, { "peta", peta }, { "w", w }, { "h", h }
                            }, 300000);
                            string dxf = Json.Get(h2, "dxf") as string;
                            object jum = Json.Get(h2, "jumlah");
                            // JSON numbers arrive as double, so a missing or non-numeric "jumlah"
                            // is treated like an empty DXF and aborts the whole run.
                            if (string.IsNullOrEmpty(dxf) || !(jum is double))
                                throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
                            int jumlah = (int)(double)jum;

                            // A numbered subfolder per image keeps two images with the same type
                            // name from overwriting each other's DXF.
                            string map = Path.Combine(folder, (i + 1).ToString(CultureInfo.InvariantCulture));
                            Directory.CreateDirectory(map);
                            string berkasDxf = Path.Combine(map, Layer0.NamaBerkas(Path.GetFileNameWithoutExtension(nama)) + " - tracing.dxf");
                            // Written as UTF-8 without a byte-order mark.
                            File.WriteAllText(berkasDxf, dxf, new UTF8Encoding(false));

                            ImportInstance imp = CmdDwgLayer0.Impor(doc, view, true, berkasDxf, wl, nama, catatan);
                            // The import copies the image's pinned state; a failure here is
                            // ignored so the import still counts.
                            try { imp.Pinned = gambar.Pinned; } catch { }

                            catatan.Add("[INFO] " + Lang.F("'{0}': {1} baris tulisan latin (dicari lewat OCR) dibangun ulang jadi huruf bersih - tiap piksel dibaca sebagai bagian yang tertutup tinta, lalu dicari bentuk tajam yang cocok, jadi piksel yang tidak rata dan blur tidak ikut dijiplak; {2} baris aksara lain ikut penelusuran biasa.", nama, kataAsli.Count, aksaraLain));
                            selesai.Add(gambar);
                            totalGaris += jumlah;
                            // For photos the working size is divided by FaktorFoto before
                            // comparing. Example: factor 2, w = 4000 and asalW = 2000 give 2000 ==
                            // 2000, so no downscale note.
                            int faktorFoto = foto ? Jejak.FaktorFoto(w, h) : 1;
                            if (grafis)
                            {
                                catatan.Add("[SELESAI] " + Lang.F("'{0}': {1} polyline DWG dari gambar grafis {2} x {3} piksel - batas tiap bidang warna (termasuk tulisan terang di latar gelap) ditelusuri di ukuran aslinya.", nama, jumlah, srcW, srcH));
                            }
                            else
                            {
                                catatan.Add(foto
                                    ? "[SELESAI] " + Lang.F("'{0}': {1} polyline DWG dari foto {2} x {3} piksel - latarnya tidak rata, jadi yang ditelusuri tepi-tepi yang lebih gelap dari sekelilingnya (tekstur dan bintik kecil dibuang).", nama, jumlah, srcW, srcH)
                                    : "[SELESAI] " + Lang.F("'{0}': {1} polyline DWG dari gambar {2} x {3} piksel (ambang tinta {4} dari 255).", nama, jumlah, srcW, srcH, ambang));
                            }
                            if (w / faktorFoto != asalW || h / faktorFoto != asalH)
                                catatan.Add("[INFO] " + Lang.F("'{0}': gambarnya diperkecil ke {1} x {2} piksel untuk ditelusuri supaya Revit tidak tertahan; garisnya tetap di posisi dan ukuran yang sama.", nama, w / faktorFoto, h / faktorFoto));
                        }
                        catch (HitungGagal)
                        {
                            // A server answer failure is rethrown to abort the whole run, while
                            // any other exception only marks this image and continues with the
                            // next.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            catatan.Add("[PERIKSA] " + Lang.F("'{0}' gagal ditelusuri ({1}), jadi gambarnya dibiarkan.", nama, SchedIO.OneLine(ex.Message)));
                        }
                    }

                    // With nothing traced, everything is rolled back, including whatever Hush set
                    // on the transaction.
                    if (selesai.Count == 0)
                    {
                        tx.RollBack();
                    }
                    else
                    {
                        // Hiding happens once, after all imports, inside the same transaction.
                        CmdConvert3D.Sembunyi(doc, selesai, catatan, out _); // hanya disembunyikan - gambarnya tidak dihapus
                        if (doc.IsFamilyDocument)
                            catatan.Add("[PERIKSA] " + Lang.T("Di family, gambar tidak bisa dimatikan permanen - Revit tidak membuka Visibility Settings untuk gambar - jadi saat family dimuat ke proyek ia ikut tampil. Kalau hasil tracing-nya sudah benar, hapus sendiri gambarnya di family ini."));
                        if (dipadamkan.Count > 0)
                            catatan.Add("[INFO] " + Lang.F("{0} peringatan Revit dijawab sendiri supaya tidak menyela: {1}", dipadamkan.Count, string.Join(" ", dipadamkan.ToArray())));
                        // A commit that does not succeed clears selesai, so the summary and the
                        // returned result both report no change.
                        if (tx.Commit() != TransactionStatus.Committed)
                        {
                            catatan.Add("[PERIKSA] " + Lang.T("Revit membatalkan pekerjaan ini, jadi model tidak berubah."));
                            selesai.Clear();
                        }
                        else Ui.Wrote = true;
                    }
                }
            }
            catch (HitungGagal ex)
            {
                Ui.Error(ex);
                return Result.Cancelled;
            }
            finally
            {
                // Runs on every exit, including the Cancelled return from the catch above; a
                // failed delete is ignored.
                try { Directory.Delete(folder, true); } catch { }
            }

            List<string> ringkas = new List<string>();
            if (selesai.Count > 0)
                ringkas.Add(Lang.F("{0} gambar kini punya kembaran DWG hasil tracing di posisi dan ukuran yang sama ({1} polyline). Gambarnya disembunyikan, tidak dihapus.",
                    selesai.Count, totalGaris));
            // PDF skips, per-image failures and images dropped by a failed commit all land in this
            // count.
            if (selesai.Count < target.Count)
                ringkas.Add(Lang.F("{0} gambar belum berhasil - lihat baris [PERIKSA] dan [LEWAT] di bawah.",
                    target.Count - selesai.Count));
            Ui.ShowLog(JUDUL, string.Join(" ", ringkas.ToArray()), catatan);
            return selesai.Count > 0 ? Result.Succeeded : Result.Cancelled;
        }

        /// <summary>
        /// Posts the grayscale buffer as Base64 with its size and, when text lines exist, their
        /// boxes in working pixels. It returns the polylines as flat x,y arrays, returns null on
        /// terlaluRapat, and converts any malformed answer into HitungGagal.
        /// </summary>
        private static List<double[]> LacakServer(byte[] abu, int w, int h, List<Baca.Baris> baris, double skala,
            out int ambang, out bool foto, out bool grafis, out int hitungan, out int bintik, out List<double> setia)
        {
            var a = new Dictionary<string, object> {
                { "abu", Convert.ToBase64String(abu) }, { "w", w }, { "h", h }
            };
            if (baris != null)
            {
                List<double[]> kotak = new List<double[]>(baris.Count);
                foreach (var b in baris)
                {
                    // Each box is padded by 20% of the line height on every side, then scaled.
                    // Example: X 100, Y 50, W 200, H 20 and skala 0.5 give d = 4 and a box of [48,
                    // 23, 152, 37] plus Kapital times 0.5.
                    double d = 0.2 * b.H;
                    kotak.Add(new double[] { (b.X - d) * skala, (b.Y - d) * skala, (b.X + b.W + d) * skala, (b.Y + b.H + d) * skala, b.Kapital * skala });
                }
                a["kotak"] = kotak;
                a["skala"] = skala;
            }
            object jawab = Akun.Hitung("jejak-lacak", a, 300000);
            try
            {
                // The out values are read before the terlaluRapat check, so the caller still gets
                // hitungan and the other values when null comes back.
                ambang   = (int)(double)Json.Get(jawab, "ambang");
                foto     = (bool)Json.Get(jawab, "foto");
                grafis   = (bool)Json.Get(jawab, "grafis");
                hitungan = (int)(double)Json.Get(jawab, "hitungan");
                bintik   = (int)(double)Json.Get(jawab, "bintik");
                setia    = new List<double>();
                if ((bool)Json.Get(jawab, "terlaluRapat"))
                    return null;
                var s     = (System.Collections.Generic.List<object>)Json.Get(jawab, "setia");
                // The score count must equal the number of boxes sent, with zero expected when
                // baris is null, so the caller can index setia alongside its text lines.
                if (s == null || s.Count != (baris == null ? 0 : baris.Count)) throw new FormatException();
                foreach (var v in s) setia.Add((double)v);
                var garis  = (System.Collections.Generic.List<object>)Json.Get(jawab, "garis");
                // The polyline count must match the reported hitungan and stay within MAKS_GARIS.
                if (garis == null || garis.Count != hitungan || hitungan > MAKS_GARIS) throw new FormatException();
                List<double[]> hasil = new List<double[]>(garis.Count);
                foreach (var g in garis)
                {
                    System.Collections.Generic.List<object> titik = (System.Collections.Generic.List<object>)g;
                    // Each polyline needs an even number of values and at least 4, meaning at
                    // least two x,y points.
                    if (titik.Count < 4 || titik.Count % 2 != 0) throw new FormatException();
                    double[] xy = new double[titik.Count];
                    for (int k = 0; k < xy.Length; k++) xy[k] = (double)titik[k];
                    hasil.Add(xy);
                }
                return hasil;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is NullReferenceException)
            {
                throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            }
        }

        /// <summary>Muat gambar dari asset-nya kalau bisa, kalau tidak dari
        /// berkasnya. Keduanya boleh saja gagal - hasilnya null.</summary>
        internal static Bitmap Muat(object tipe, string jalur)
        {
            Bitmap bmp = null;
            try
            {
                // Uses reflection to look for a parameterless GetImage on the type object; any
                // failure is swallowed and leaves bmp null.
                var m = tipe == null ? null : tipe.GetType().GetMethod("GetImage", Type.EmptyTypes);
                if (m != null) bmp = m.Invoke(tipe, null) as Bitmap;
            }
            catch { }
            // The file is tried only when the first route gave nothing and the path exists on
            // disk; the caller owns and disposes the returned bitmap.
            if (bmp == null && !string.IsNullOrEmpty(jalur) && File.Exists(jalur))
            {
                try { bmp = new Bitmap(jalur); }
                catch { }
            }
            return bmp;
        }

        private sealed class SaringGambar : ISelectionFilter
        {
            public bool AllowElement(Element e) { return CmdPdfDwg.Gambar(e); }
            /// <summary>
            /// References are always rejected, so only whole elements that Gambar accepts can be
            /// picked.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }
}
