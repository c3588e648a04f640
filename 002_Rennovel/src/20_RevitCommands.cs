/*
 * Two Revit external commands and a family-load option class. CmdBug shows recorded defects as a
 * table, newest first, with a summary, and can clear them after the user confirms. CmdClashReport
 * asks for its settings in three dialogs and remembers the answers per document. It then searches
 * for hard clashes, picks which clashes get pictures, writes the report files and shows a log.
 * Both commands share the same Execute wrapper: a gate check, tagging Bug.Fitur, repeating Run
 * while Ui.Repeat is set, logging exceptions through Bug.Galat and closing progress after every
 * pass. MuatFamily refuses to overwrite families that are already loaded and records that a
 * conflict happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    /// <summary>
    /// ReadOnly mode means Revit opens no transaction for this command; Run only reads defect
    /// records and the active document handle.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdBug : IExternalCommand
    {
        /// <summary>
        /// JUDUL is the dialog title and also the feature name passed to Gerbang.Boleh, Bug.Fitur
        /// and Bug.Galat.
        /// </summary>
        private const string JUDUL = "Pendeteksi Bug";
        /// <summary>
        /// Used both as the table action label and as the value compared against ShowTableAksi's
        /// return, so both uses must stay identical.
        /// </summary>
        private const string KOSONGKAN = "Kosongkan";

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result hasil;
            bool pernahBerhasil = false;
            // Reset before the gate check so a Wrote flag left by an earlier command cannot turn
            // this run into Succeeded.
            Ui.Wrote = false;
            // When the gate refuses, the method returns before Bug.Fitur is set, so the outer
            // finally is not needed.
            if (!Gerbang.Boleh(cd, JUDUL, false)) return Result.Cancelled;
            // Tags any defect recorded during the run with this feature; the outer finally clears
            // it even if the loop throws.
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    // Cleared at the start of each pass; another pass happens only if something
                    // during Run sets Repeat again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        hasil = Run(cd, ref msg, els);
                    }
                    catch (Exception ex)
                    {
                        // The exception is recorded and reported, and the pass counts as Failed
                        // instead of escaping; the loop still repeats if Repeat was set before the
                        // throw.
                        Bug.Galat(JUDUL, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        hasil = Result.Failed;
                    }
                    finally
                    {
                        // Progress is closed after every pass, including failed ones, so a stage
                        // left open by Run never carries over.
                        Kemajuan.Selesai();
                    }
                    // Accumulates across passes: a success followed by a cancelled pass still
                    // leaves this true.
                    pernahBerhasil |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }
            // Example: pass 1 Succeeded, pass 2 Cancelled gives Succeeded; no success and Wrote
            // false gives the last pass's result.
            return pernahBerhasil || Ui.Wrote ? Result.Succeeded : hasil;
        }

        /// <summary>
        /// The table is rebuilt on every loop turn, so after clearing the user sees the emptied
        /// list; any action other than KOSONGKAN, including closing the dialog, ends the loop.
        /// </summary>
        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Doc(cd);
            while (true)
            {
                // catatan terbaru di atas
                List<BugCatatan> semua = Bug.Semua();
                // Comparing b to a sorts by Waktu in descending order.
                semua.Sort((a, b) => b.Waktu.CompareTo(a.Waktu));

                var baris = new List<string[]>();
                foreach (BugCatatan c in semua)
                {
                    // The cell order must match the kolom headers below: time, feature, type,
                    // description, count.
                    baris.Add(new string[]
                    {
                        c.Waktu.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        c.Fitur, c.Jenis, c.Ringkas,
                        c.Jumlah.ToString(CultureInfo.InvariantCulture)
                    });
                }
                string[] kolom = { "Waktu", "Fitur", "Jenis", "Keterangan", "Berapa kali" };

                int pilihBaris;
                // The hint and the clear action are offered only when records exist, so an empty
                // list can never return KOSONGKAN and the loop ends after one display.
                string aksi = Ui.ShowTableAksi(JUDUL, kolom, baris, Rangkum(semua),
                    semua.Count > 0 ? Lang.T("Kolom 'Berapa kali' menyebut berapa kali cacat yang sama terulang - yang angkanya besar itu yang paling sering mengganggu.") : null,
                    null,
                    semua.Count > 0 ? new string[] { KOSONGKAN } : new string[0],
                    null, out pilihBaris);
                if (aksi != KOSONGKAN) break;

                // Declining the confirmation just redisplays the same table.
                if (Ui.Confirm("Kosongkan seluruh daftar cacat di komputer ini? Catatannya tidak bisa dikembalikan."))
                    Bug.Bersihkan();
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Builds one paragraph: a total sentence, then one "type: count." sentence per distinct
        /// Jenis. Example: records typed X, X, Y give a total of 3, then "X: 2." and "Y: 1.".
        /// </summary>
        private static string Rangkum(List<BugCatatan> semua)
        {
            if (semua.Count == 0)
                return Lang.F("Belum ada cacat yang tercatat di versi {0}. Daftar ini terisi sendiri kalau ada fitur yang bermasalah saat dijalankan.", new object[] { "1.17" });

            // hitung per jenis cacat
            var perJenis = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (BugCatatan c in semua)
            {
                int n;
                // TryGetValue yields 0 on a miss, so the first sighting stores 1 and later ones
                // increment.
                perJenis[c.Jenis] = perJenis.TryGetValue(c.Jenis, out n) ? n + 1 : 1;
            }

            var kalimat = new List<string>();
            kalimat.Add(Lang.F("{0} cacat tercatat di versi {1}.", new object[] { semua.Count, "1.17" }));
            foreach (KeyValuePair<string, int> kv in perJenis)
                kalimat.Add(Lang.F("{0}: {1}.", new object[] { Lang.T(kv.Key), kv.Value }));
            return string.Join(" ", kalimat.ToArray());
        }

        /// <summary>
        /// Returns the active document, or null when any link in the chain is missing or an
        /// accessor throws.
        /// </summary>
        private static Document Doc(ExternalCommandData cd)
        {
            try
            {
                if (cd != null && cd.Application != null && cd.Application.ActiveUIDocument != null)
                    return cd.Application.ActiveUIDocument.Document;
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Manual mode lets the clash helpers open their own transactions for the temporary views and
    /// helper copies used for pictures.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdClashReport : IExternalCommand
    {
        public const string JUDUL = "Clash Detection Report";
        private const string TANPA_LOGO = "(tanpa logo - tulis nama perusahaan)";
        /// <summary>
        /// Hard upper bound on pictured clashes, applied whatever the user types.
        /// </summary>
        private const int MAKS_GAMBAR = 1500;
        /// <summary>
        /// Above this many clashes the full clash list is dropped from the report, even if
        /// requested.
        /// </summary>
        private const int MAKS_DAFTAR = 3000;
        /// <summary>
        /// Namespace under which Ingatan stores this command's remembered answers.
        /// </summary>
        public const string ING = "clash";

        /// <summary>
        /// Same repeat-and-report wrapper as CmdBug.Execute.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result hasil;
            bool pernahBerhasil = false;
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, false)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        hasil = Run(cd, ref msg, els);
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat(JUDUL, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        hasil = Result.Failed;
                    }
                    finally
                    {
                        Kemajuan.Selesai();
                    }
                    pernahBerhasil |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }
            return pernahBerhasil || Ui.Wrote ? Result.Succeeded : hasil;
        }

        /// <summary>Angka tidak negatif dari isian; koma dianggap titik desimal.</summary>
        private static double Angka(string s, double def)
        {
            double v;
            // Examples: "12,5" gives 12.5; "-3", "abc" and null give def; NaN also gives def
            // because !(v >= 0) is true for NaN.
            if (!double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || !(v >= 0d))
                return def;
            return v;
        }

        /// <summary>
        /// The order is settings, logos, signatures, output file, clash search, pictures, report
        /// writing, then summary; each dialog cancel returns Cancelled before any report work
        /// starts.
        /// </summary>
        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            var uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null) { Ui.Error("Buka dulu sebuah proyek Revit."); return Result.Cancelled; }
            var doc = uidoc.Document;
            if (doc.IsFamilyDocument) { Ui.Error("Clash Detection Report bekerja di proyek, bukan di family."); return Result.Cancelled; }

            // ---- DIALOG 1: pengaturan dan pasangan disiplin ----
            List<string> pasangan = ClashAturan.SemuaPasangan();
            // The per-document key means defaults from one project do not leak into another; the
            // ingat values feed all three dialogs.
            string kunci = Ingatan.Kunci(doc);
            Dictionary<string, string> ingat = Ingatan.Baca(ING, kunci);

            var f = new List<Field>();
            f.Add(Field.Combo("bahasa", "Bahasa report", Lang.Daftar, Ingatan.Ambil(ingat, "bahasa", Lang.Daftar[0], Lang.Daftar)));
            f.Add(Field.Text("tol", "Toleransi tembus (mm)", Ingatan.Ambil(ingat, "tol", "25", null)));
            f.Add(Field.Text("maks", "Clash bergambar paling banyak", Ingatan.Ambil(ingat, "maks", "40", null)));
            f.Add(Field.Check("semua", "Daftar clash memuat semua clash (bukan hanya yang bergambar)", Ingatan.Ambil(ingat, "semua", "0", null) == "1"));
            f.Add(Field.Text("no", "No. report", Ingatan.Ambil(ingat, "no", "CDR-001", null)));
            f.Add(Field.Text("rev", "Revisi", Ingatan.Ambil(ingat, "rev", "0", null)));
            foreach (string p in pasangan)
            {
                // Pair keys have the form "A-B"; each becomes a checkbox keyed "p" plus the pair,
                // labelled with both disciplines' long names.
                string[] dua = p.Split('-');
                f.Add(Field.Check("p" + p,
                    Lang.T(ClashAturan.Panjang(dua[0])) + " × " + Lang.T(ClashAturan.Panjang(dua[1])),
                    Ingatan.Ambil(ingat, "p" + p, "1", null) == "1"));
            }
            f.Add(Field.Note("Hard clash di model aktif dan semua link yang ter-load. Model TIDAK diubah: view dan salinan bantu untuk gambar dibuang lagi sesudah dipotret. Semua clash masuk sheet Data di berkas Excel; gambar diberikan ke clash teratas (Kritis dulu)."));

            // Ask returns null on cancel; answers are saved before validation, so even an empty
            // pair selection is remembered.
            Dictionary<string, string> isian = Ui.Ask(JUDUL, f.ToArray());
            if (isian == null) return Result.Cancelled;
            Ingatan.Tulis(ING, kunci, isian);

            var dipilih = new HashSet<string>();
            foreach (string p in pasangan)
                if (isian["p" + p] == "1") dipilih.Add(p);
            if (dipilih.Count == 0) { Ui.Error("Centang paling sedikit satu pasangan disiplin."); return Result.Cancelled; }

            var info = new ClashInfo();
            // IndexOf gives -1 for an unknown language, and Math.Max maps that to the first
            // language.
            info.Bahasa = Math.Max(0, Array.IndexOf(Lang.Daftar, isian["bahasa"]));
            info.TolMm = Angka(isian["tol"], 25d);
            // The cast truncates after the cap: "40.7" gives 40, "5000" gives 1500, and invalid
            // input gives 40.
            int maksGambar = (int)Math.Min(Angka(isian["maks"], 40d), MAKS_GAMBAR);
            bool semuaDiDaftar = isian["semua"] == "1";
            info.NoReport = string.IsNullOrEmpty(isian["no"]) ? "CDR-001" : isian["no"].Trim();
            info.Rev = isian["rev"].Trim();

            // ---- DIALOG 2: logo tiap pihak ----
            var catatan = new List<string>();
            Kemajuan.Mulai(JUDUL);
            Kemajuan.Tahap(Lang.T("Membaca gambar di title block"), 0d, 1d);
            Dictionary<string, Lapor.Gambar> logo = ClashCari.Logo(doc, catatan);
            Kemajuan.Selesai();

            // The no-logo entry comes first so it is the default, and because it is not a key of
            // logo the lookup below leaves Logo null.
            var pilihanLogo = new List<string> { TANPA_LOGO };
            pilihanLogo.AddRange(logo.Keys);
            f = new List<Field>();
            for (int r = 0; r < ClashLaporan.PERAN.Length; r++)
            {
                f.Add(Field.Text("pt" + r, Lang.T(ClashLaporan.PERAN[r]) + " - " + Lang.T("nama perusahaan"),
                    Ingatan.Ambil(ingat, "pt" + r, "", null)));
                f.Add(Field.Combo("lg" + r, Lang.T(ClashLaporan.PERAN[r]) + " - " + Lang.T("logo"), pilihanLogo.ToArray(),
                    Ingatan.Ambil(ingat, "lg" + r, pilihanLogo[0], pilihanLogo.ToArray())));
            }
            f.Add(Field.Note(logo.Count == 0
                ? "Tidak ada gambar di title block atau di proyek ini. Report memakai nama perusahaan di tempat logo."
                : "Logo diambil dari gambar di dalam family title block dan gambar yang dimuat di proyek. Pihak tanpa logo ditulis nama perusahaannya."));

            Dictionary<string, string> isianLogo = Ui.Ask("Clash Detection Report - Logo", f.ToArray());
            if (isianLogo == null) return Result.Cancelled;
            Ingatan.Tulis(ING, kunci, isianLogo);

            info.Pihak = new ClashPihak[ClashLaporan.PERAN.Length];
            for (int t = 0; t < info.Pihak.Length; t++)
            {
                Lapor.Gambar gambar;
                // TryGetValue sets gambar to null on a miss, so a party without a picture gets a
                // null Logo.
                logo.TryGetValue(isianLogo["lg" + t], out gambar);
                info.Pihak[t] = new ClashPihak
                {
                    Peran = ClashLaporan.PERAN[t],
                    Perusahaan = isianLogo["pt" + t].Trim(),
                    Logo = gambar
                };
            }

            // ---- DIALOG 3: tanda tangan ----
            int[] peranAwal = { 3, 1, 0 };
            f = new List<Field>();
            // peranAwal gives each signature column its default role index into PERAN, so it needs
            // at least as many entries as KOLOM_TTD.
            for (int x = 0; x < ClashLaporan.KOLOM_TTD.Length; x++)
            {
                string kolom = Lang.T(ClashLaporan.KOLOM_TTD[x]);
                f.Add(Field.Combo("tp" + x, kolom + " - " + Lang.T("pihak"), ClashLaporan.PERAN,
                    Ingatan.Ambil(ingat, "tp" + x, ClashLaporan.PERAN[peranAwal[x]], ClashLaporan.PERAN)));
                f.Add(Field.Text("tn" + x, kolom + " - " + Lang.T("nama"), Ingatan.Ambil(ingat, "tn" + x, "", null)));
                f.Add(Field.Text("tj" + x, kolom + " - " + Lang.T("jabatan"), Ingatan.Ambil(ingat, "tj" + x, "", null)));
            }

            Dictionary<string, string> isianTtd = Ui.Ask("Clash Detection Report - Tanda Tangan", f.ToArray());
            if (isianTtd == null) return Result.Cancelled;
            Ingatan.Tulis(ING, kunci, isianTtd);

            info.Ttd = new ClashTtd[ClashLaporan.KOLOM_TTD.Length];
            for (int i = 0; i < info.Ttd.Length; i++)
            {
                info.Ttd[i] = new ClashTtd
                {
                    Kolom = ClashLaporan.KOLOM_TTD[i],
                    Peran = isianTtd["tp" + i],
                    Nama = isianTtd["tn" + i].Trim(),
                    Jabatan = isianTtd["tj" + i].Trim()
                };
            }

            // ---- BERKAS TUJUAN ----
            string pdf = Ui.PickSaveFile("PDF (*.pdf)|*.pdf", "Clash Detection Report " + info.NoReport + ".pdf");
            if (pdf == null) return Result.Cancelled;
            // dasar is the chosen path without its extension; the report files are written under
            // this base name.
            string dasar = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pdf), System.IO.Path.GetFileNameWithoutExtension(pdf));
            // Start time for the elapsed-seconds figure in the log.
            DateTime mulai = DateTime.Now;

            // ---- CARI CLASH ----
            Kemajuan.Mulai(JUDUL);
            ClashHasil hasil;
            List<int> bergambar;
            try
            {
                hasil = ClashCari.Cari(doc, info.TolMm, dipilih);
                var prio = new List<string>();
                var pasangDisiplin = new List<string>();
                // prio and pasangDisiplin are parallel to hasil.Semua, so the indices Pilih
                // returns point into hasil.Semua.
                foreach (ClashItem c in hasil.Semua)
                {
                    prio.Add(c.Prio);
                    pasangDisiplin.Add(c.DA + "-" + c.DB);
                }
                bergambar = ClashAturan.Pilih(prio, pasangDisiplin, maksGambar);
            }
            catch (HitungGagal ex)
            {
                // Progress opened above is left for Execute's finally to close.
                Ui.Error(ex);
                return Result.Cancelled;
            }

            // Picture capture is reported as the last stretch of the bar, from 90% to 99%.
            Kemajuan.Tahap(Lang.T("Memotret clash (3D dan denah)"), 0.9, 0.99);
            ClashCari.AmbilGambar(doc, hasil, bergambar, catatan);

            // The full list is limited to pictured clashes when it is too long, and a note
            // explains why.
            if (semuaDiDaftar && hasil.Semua.Count > MAKS_DAFTAR)
            {
                semuaDiDaftar = false;
                catatan.Add(string.Format(Lang.T("Daftar clash dibatasi ke clash bergambar: {0} clash terlalu banyak untuk satu report (batas {1}); semuanya ada di sheet Data."),
                    hasil.Semua.Count, MAKS_DAFTAR));
            }
            // The Data sheet row limit is reported as a note only; the count here is not trimmed.
            if (hasil.Semua.Count > 65000)
                catatan.Add(string.Format(Lang.T("Sheet Data hanya memuat {0} clash pertama (batas baris Excel .xls)."), 65000));

            var clashBergambar = new List<ClashItem>();
            foreach (int i in bergambar) clashBergambar.Add(hasil.Semua[i]);

            // ---- TULIS REPORT ----
            ProjectInfo pi = doc.ProjectInformation;
            // A missing project name or number is shown as "-".
            info.Proyek = pi == null || string.IsNullOrEmpty(pi.Name) ? "-" : pi.Name;
            info.NoProyek = pi == null || string.IsNullOrEmpty(pi.Number) ? "-" : pi.Number;
            info.Model = hasil.Model;
            info.Link = hasil.Link.Count == 0 ? "-" : string.Join(", ", hasil.Link.ToArray());
            info.Revit = cd.Application.Application.VersionName;
            info.JmlElement = hasil.JmlElement;
            info.JmlDisiplin = hasil.PerDisiplin.Count;
            info.AdaWorkset = hasil.AdaWorkset;

            int halaman;
            try
            {
                // Tulis returns the page count that is shown in the log and the summary.
                halaman = ClashLaporan.Tulis(dasar, info, hasil.Semua, clashBergambar, semuaDiDaftar);
            }
            catch (HitungGagal ex)
            {
                Ui.Error(ex);
                return Result.Cancelled;
            }
            catch (System.IO.IOException ex)
            {
                // An IOException is treated as a locked output file, so the user is asked to close
                // it and rerun.
                Ui.Error("Berkas report tidak bisa ditulis - mungkin sedang terbuka di Word, Excel, atau pembaca PDF. Tutup dulu, lalu jalankan lagi.", ex);
                return Result.Cancelled;
            }
            Kemajuan.Selesai();

            // ---- RINGKASAN ----
            int kritis = 0, mayor = 0;
            foreach (ClashItem c in hasil.Semua)
            {
                if (c.Prio == "Kritis") kritis++;
                else if (c.Prio == "Mayor") mayor++;
            }

            var log = new List<string>();
            log.Add(Util.Banner(doc));
            log.Add(string.Format(Lang.T("Model aktif: {0}; link: {1}"), info.Model, info.Link));
            var perDisiplin = new List<string>();
            foreach (var kv in hasil.PerDisiplin) perDisiplin.Add(kv.Key + " " + kv.Value);
            log.Add(string.Format(Lang.T("Element diperiksa: {0} ({1})"), hasil.JmlElement, string.Join(", ", perDisiplin.ToArray())));
            // The pair list follows the HashSet's enumeration order, not the dialog order.
            log.Add(string.Format(Lang.T("Pasangan dicentang: {0}; toleransi {1} mm"), string.Join(", ", new List<string>(dipilih).ToArray()), info.TolMm));
            log.Add(string.Format(Lang.T("Calon (kotak beririsan): {0}; diperiksa solid: {1}"), hasil.Calon, hasil.Diperiksa));
            log.Add(string.Format(Lang.T("Clash: {0} (Kritis {1}, Mayor {2}, Minor {3}); bergambar {4}"),
                hasil.Semua.Count, kritis, mayor, hasil.Semua.Count - kritis - mayor, clashBergambar.Count));
            foreach (string c in catatan) log.Add("[PERIKSA] " + c);
            log.Add(string.Format(Lang.T("Ditulis: {0}.pdf / .doc / .xls ({1} halaman), {2} detik"),
                dasar, halaman, Math.Round((DateTime.Now - mulai).TotalSeconds)));
            log.Add(Lang.T("Model tidak berubah: view dan salinan bantu sudah dibuang."));

            // The log is shown with the PDF path, built from dasar plus ".pdf".
            Ui.ShowLog(JUDUL, string.Format(Lang.T("{0} clash ditemukan, report {1} halaman."), hasil.Semua.Count, halaman), log, dasar + ".pdf");
            return Result.Succeeded;
        }
    }

    /// <summary>Memuat family tanpa menimpa yang sudah ada; Bentrok menandai family yang sudah ada.</summary>
    internal class MuatFamily : IFamilyLoadOptions
    {
        /// <summary>
        /// Set by either callback when a family with the same name already exists and is never
        /// reset, so the caller reads it after a load on a fresh instance.
        /// </summary>
        public bool Bentrok;

        /// <summary>
        /// overwrite false with a return of false keeps the existing family and its parameter
        /// values.
        /// </summary>
        public bool OnFamilyFound(bool inUse, out bool overwrite)
        {
            overwrite = false;
            Bentrok = true;
            return false;
        }

        /// <summary>
        /// For shared nested families, the source is set to Family and the existing one is kept as
        /// well.
        /// </summary>
        public bool OnSharedFamilyFound(Family f, bool inUse, out FamilySource source, out bool overwrite)
        {
            source = FamilySource.Family;
            overwrite = false;
            Bentrok = true;
            return false;
        }
    }
}
