/*
 * Builds steel cutting-list drawings in a Revit project. Run asks for a text language, a title
 * block, a kerf and whether to overwrite existing Marks, then passes them to Jalankan. Jalankan
 * reads steel members from the active model and its links and groups them by the mark BajaHitung
 * assigns. It draws tables, cutting plans and one detail view per mark, places the views on new
 * sheets, and writes Marks back to active-model elements. All drawing and Mark writing share one
 * TransactionGroup, which is kept for a normal run or rolled back after a checking callback has
 * inspected the sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RUI = Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    /// <summary>
    /// Manual mode is needed because Jalankan opens its own TransactionGroup and Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdSteelCutting : IExternalCommand
    {
        /// <summary>
        /// Serves as the gate name, dialog title, progress title and, translated, the transaction
        /// group name.
        /// </summary>
        public const string JUDUL = "Steel Cutting List Drawing";
        /// <summary>
        /// Passed to BajaGambar.Susun as the number prefix for the generated sheets.
        /// </summary>
        public const string AWALAN_SHEET = "SCL-";

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Reset here so the final check only sees writes made during this invocation.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            // hasil keeps only the last pass's result, while ada_hasil records whether any pass
            // succeeded.
            Result hasil = Result.Cancelled; bool ada_hasil = false;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    // An exception escaping Run is logged through Bug.Galat and turns the pass
                    // into Failed; the finally closes the progress display even then.
                    try { hasil = Run(cd, ref msg, els); }
                    catch (Exception e) { Bug.Galat(JUDUL, e); Ui.Error("Gagal, semua perubahan dibatalkan."); hasil = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    ada_hasil |= hasil == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // The last pass's result is returned only when no pass succeeded and nothing was
            // written, so a pass that wrote Marks followed by a cancelled repeat still reports
            // Succeeded.
            if (!ada_hasil && !Ui.Wrote) return hasil;
            return Result.Succeeded;
        }

        /// <summary>
        /// The label "FamilyName : TypeName" is both the combo text and the key used to find the
        /// chosen symbol again; if reading FamilyName throws, only the type name is used.
        /// </summary>
        private static string KopLabel(FamilySymbol s)
        {
            try { return (s.FamilyName ?? "") + " : " + s.Name; } catch { return s.Name; }
        }

        /// <summary>
        /// Title block sizes are stored in feet and converted to mm (1 ft = 304.8 mm). A missing,
        /// non-double or non-positive value returns def instead.
        /// </summary>
        private static double Ukuran(FamilySymbol tb, BuiltInParameter bp, double def)
        {
            Parameter p = tb.get_Parameter(bp);
            return (p == null || p.StorageType != StorageType.Double || p.AsDouble() <= 0) ? def : p.AsDouble() * 304.8;
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null) { Ui.Error("Buka dulu sebuah proyek Revit."); return Result.Cancelled; }
            Document doc = uidoc.Document;

            if (doc.IsFamilyDocument) { Ui.Error("Steel Cutting List Drawing bekerja di proyek, bukan di family."); return Result.Cancelled; }

            // Sorting ordinally by label fixes the combo order and makes kop[0] the default
            // choice.
            List<FamilySymbol> kop = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>()
                .OrderBy(KopLabel, StringComparer.Ordinal).ToList();
            if (kop.Count == 0) { Ui.Error("Belum ada title block di proyek ini. Load dulu satu family title block, lalu jalankan lagi."); return Result.Cancelled; }

            List<Field> f = new List<Field>();
            // Lang.B is clamped into the index range of Lang.Daftar so the default entry always
            // exists.
            f.Add(Field.Combo("bahasa", "Bahasa teks gambar", Lang.Daftar, Lang.Daftar[Math.Max(0, Math.Min(Lang.Daftar.Length - 1, Lang.B))]));
            f.Add(Field.Combo("kop", "Title block sheet", kop.Select(KopLabel).ToArray(), KopLabel(kop[0])));
            f.Add(Field.Text("kerf", "Kerf / tebal potong (mm)", "3"));
            f.Add(Field.Check("timpa", "Timpa Mark lama yang sudah terisi", false));
            f.Add(Field.Note("Semua structural framing, kolom, bracing, dan pelat baja di model aktif dan link digambar dari bentuk aktualnya. Hasilnya drafting view dan sheet baru bernomor SCL-xx; Mark ditulis ke element model aktif saja."));
            Dictionary<string, string> v = Ui.Ask(JUDUL, f.ToArray());
            if (v == null) return Result.Cancelled;

            // An unknown value gives IndexOf -1, which is clamped to 0.
            int bahasa = Math.Max(0, System.Array.IndexOf(Lang.Daftar, v["bahasa"]));
            // The first symbol in sorted order with a matching label wins; if none matches, kop[0]
            // is used.
            FamilySymbol kopDipakai = kop.FirstOrDefault(k => KopLabel(k) == v["kop"]) ?? kop[0];

            // A comma is accepted as the decimal mark before invariant parsing; unparseable values
            // or values outside 0..20 mm fall back to 3. For example, "2,5" gives 2.5 and "25"
            // gives 3.
            double kerf; if (!double.TryParse((v["kerf"] ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out kerf) || kerf < 0 || kerf > 20) kerf = 3;
            bool timpa = v["timpa"] == "1";

            List<string> log; string ringkas;
            bool tulis;
            // Passing null as periksa means the results are kept in the model.
            try { tulis = Jalankan(doc, kopDipakai, bahasa, kerf, timpa, null, out log, out ringkas); }
            catch (HitungGagal e) { Ui.Error(e); return Result.Cancelled; }   // pesan dari hitungan sendiri, bukan "Gagal" biasa
            if (!tulis) return Result.Cancelled;                              // tidak ada baja untuk digambar
            Ui.ShowLog(JUDUL, ringkas, log, null);
            return Result.Succeeded;
        }

        // ---------------- jalur kerja bersama (perintah dan uji otomatis) ----------------
        // periksa == null : hasil digabung ke model.
        // periksa != null : sheet hasil diserahkan kepadanya, lalu seluruh perubahan dibatalkan -
        //                   tabel, detail, dan sheet tetap dibangun utuh untuk diperiksa, namun tidak disimpan.
        public static bool Jalankan(Document doc, FamilySymbol kop, int bahasa, double kerf, bool timpa,
                                    Action<List<ViewSheet>> periksa, out List<string> log, out string ringkas)
        {
            ringkas = null;
            DateTime waktu = DateTime.Now;
            log = new List<string>();
            List<string> peringat = new List<string>();
            log.Add(Util.Banner(doc));

            // Margin fractions are stored as left, right, top, bottom. They stay all zero when
            // FrameRatio fails or throws, so the drawing area becomes the full paper minus 10 mm.
            double[] bingkai = new double[4];
            try
            {
                double kiri, kanan, atas, bawah; string alasan;
                if (CmdDoorLegend.FrameRatio(doc, kop, out kiri, out kanan, out atas, out bawah, out alasan))
                    bingkai = new double[] { kiri, kanan, atas, bawah };
                else
                    log.Add("[PERIKSA] " + string.Format(Lang.T("Bingkai title block tidak terbaca ({0}); area sheet memakai sela tepi biasa."), alasan));
            }
            catch (Exception e)
            {
                log.Add("[PERIKSA] " + string.Format(Lang.T("Bingkai title block tidak terbaca ({0}); area sheet memakai sela tepi biasa."), e.Message));
            }
            // The defaults 841 x 594 mm (A1 landscape) apply when the title block has no usable
            // size.
            double lebarKertas = Ukuran(kop, BuiltInParameter.SHEET_WIDTH, 841);
            double tinggiKertas = Ukuran(kop, BuiltInParameter.SHEET_HEIGHT, 594);
            // For example, 841 mm paper with left/right fractions 0.03 and 0.02 gives 841 * 0.95 -
            // 10 = 788.95 mm.
            double lebarArea = lebarKertas * (1 - bingkai[0] - bingkai[1]) - 10;
            double tinggiArea = tinggiKertas * (1 - bingkai[2] - bingkai[3]) - 10;
            log.Add(string.Format(Lang.T("Title block {0}: kertas {1} x {2} mm, area gambar {3} x {4} mm"),
                KopLabel(kop), Math.Round(lebarKertas), Math.Round(tinggiKertas), Math.Round(lebarArea), Math.Round(tinggiArea)));

            Kemajuan.Mulai(JUDUL);
            Kemajuan.Tahap(Lang.T("Membaca baja di model dan link"), 0,0.40);
            // peringat collects non-fatal warnings from every stage and is appended to the log at
            // the end.
            List<BajaItem> semua = BajaBaca.Kumpul(doc, peringat);
            // Returns false with ringkas still null, which makes Run cancel.
            if (semua.Count == 0) { Kemajuan.Selesai(); Ui.Error("Tidak ada structural framing, kolom, bracing, atau pelat baja di model ini maupun di link-nya."); return false; }

            // The four lists run in parallel with semua, so tanda[i] is the mark for semua[i].
            string[] tanda = BajaHitung.BeriMark(semua.Select(x => x.Jenis).ToList(), semua.Select(x => x.Profil).ToList(), semua.Select(x => x.Panjang).ToList(), semua.Select(x => x.Tanda).ToList());
            Dictionary<string, BajaMark> per = new Dictionary<string, BajaMark>();
            for (int i = 0; i < semua.Count; i++)
            {
                semua[i].Mark = tanda[i];
                // The first item seen with a mark becomes its representative Wakil; every item
                // with that mark goes into Anggota.
                BajaMark m; if (!per.TryGetValue(tanda[i], out m)) { m = new BajaMark { Mark = tanda[i], Wakil = semua[i] }; per[tanda[i]] = m; }
                m.Anggota.Add(semua[i]);
            }
            // urut tampilan : jenis, lalu nomor
            List<BajaMark> items = per.Values
                .OrderBy(x => Array.IndexOf(BajaHitung.JENIS, x.Wakil.Jenis)).ThenBy(x => int.Parse(x.Mark.Substring(x.Wakil.Jenis.Length), CultureInfo.InvariantCulture)).ToList();

            // ---------------- penggambaran ----------------
            int ada_view = 0, ditulis = 0, dibiarkan = 0, diisi_ganda = 0;
            List<ViewSheet> sheets;
            string rentang;

            // Grouping makes the drawing and the Mark transaction a single unit that is either
            // assimilated or rolled back together.
            using (TransactionGroup tg = new TransactionGroup(doc, Lang.T(JUDUL)))
            {
                tg.Start();
                // Collects every drafting view created, for placement by Susun; its count is
                // reported as ada_view.
                List<View> hapus = new List<View>();
                try
                {
                    // Mulai must come before any drawing call; Tutup ends a successful run, and
                    // Batal runs before the exception is rethrown.
                    BajaGambar.Mulai(doc, bahasa);
                    Kemajuan.Tahap(Lang.T("Menggambar tabel dan rencana potong"), 0.40,0.50);

                    hapus.AddRange(BajaGambar.Tabel(doc, items, tinggiArea));
                    hapus.AddRange(BajaGambar.Rencana(doc, items, kerf, tinggiArea, peringat));

                    // The detail size is the area width minus 60 mm, clamped to 80..250. For
                    // example, 789 gives 250 and 120 gives 80.
                    double ukur_ukuran = Math.Max(80.0, Math.Min(250.0, lebarArea - 60.0));
                    for (int i = 0; i < items.Count; i++)
                    {
                        // Progress moves every 10 marks across 0.50..0.85. With 40 marks at i =
                        // 10, the stage spans 0.5875 to 0.675.
                        if (i % 10 == 0)
                            Kemajuan.Tahap(string.Format(Lang.T("Menggambar shop detail {0}/{1}"), i + 1, items.Count), 0.50 + 0.35 * i / items.Count, 0.50 + 0.35 * (i + 10) / items.Count);
                        // A failing detail only adds a warning and leaves that mark without a
                        // view; the other marks continue.
                        try
                        {
                            hapus.Add(BajaGambar.Mark(doc, items[i], ukur_ukuran));
                        }
                        catch (Exception e) { peringat.Add(items[i].Mark + ": " + e.Message); }
                    }
                    ada_view = hapus.Count;

                    Kemajuan.Tahap(Lang.T("Menata sheet"), 0.85, 0.95);
                    // Views are placed on sheets of the chosen title block, using bingkai to
                    // respect its frame.
                    sheets = BajaGambar.Susun(doc, kop.Id, hapus, bingkai, AWALAN_SHEET, peringat);
                    BajaGambar.Tutup();
                }
                catch
                {
                    BajaGambar.Batal();
                    throw;
                }

                // Isi Mark pada element model aktif
                using (Transaction t = new Transaction(doc, Lang.T("Tulis Mark")))
                {
                    FailureHandlingOptions fo = t.GetFailureHandlingOptions();
                    // Failures raised while writing Marks go to BajaGambar.Senyap for handling.
                    fo.SetFailuresPreprocessor(new BajaGambar.Senyap());
                    t.SetFailureHandlingOptions(fo);
                    t.Start();

                    // element yang memuat lebih dari satu potong tidak diberi Mark
                    Dictionary<long, int> isi_sekali = semua.Where(x => x.Host).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.Count());

                    // Only Host items are written. An element id that occurs more than once gets
                    // no Mark and is counted in diisi_ganda.
                    foreach (BajaItem x in semua.Where(x => x.Host))
                    {
                        if (isi_sekali[x.Id] > 1) { diisi_ganda++; continue; }
                        Parameter p = x.El.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                        if (p == null || p.IsReadOnly) continue;
                        string lama = p.AsString();
                        if (lama == x.Mark) continue;                        // sudah bermark benar
                        // A different, non-empty Mark is kept unless timpa is set, and is counted
                        // in dibiarkan.
                        if (!string.IsNullOrEmpty(lama) && !timpa) { dibiarkan++; continue; }
                        p.Set(x.Mark); ditulis++;
                    }

                    t.Commit();
                    // This is set after the commit, so it stays true even when the group is later
                    // rolled back in checking mode.
                    Ui.Wrote = true;
                }
                // The range uses the first and last sheet in the order Susun returned them.
                rentang = sheets.Count == 0 ? "-" : (sheets[0].SheetNumber + " - " + sheets[sheets.Count - 1].SheetNumber);
                // periksa runs before RollBack so the sheets still exist while it inspects them.
                if (periksa == null) tg.Assimilate();
                else { periksa(sheets); tg.RollBack(); }
            }

            Kemajuan.Selesai();

            // ---------------- ringkasan ----------------
            Dictionary<string, int> perJenis = semua.GroupBy(x => x.Jenis).ToDictionary(g => g.Key, g => g.Count());
            // Counts per type follow the order of BajaHitung.JENIS; types with no members are left
            // out.
            log.Add(string.Format(Lang.T("Baja terbaca: {0} potong ({1}), {2} mark"),
                semua.Count, string.Join(", ", BajaHitung.JENIS.Where(perJenis.ContainsKey).Select(j => j + " " + perJenis[j]).ToArray()), items.Count));
            // Gross and net weights are summed over all pieces and formatted with invariant
            // thousands separators.
            log.Add(string.Format(Lang.T("Berat total: kotor {0} kg, bersih {1} kg"),
                semua.Sum(x => x.BeratKotor).ToString("N0", CultureInfo.InvariantCulture), semua.Sum(x => x.BeratBersih).ToString("N0", CultureInfo.InvariantCulture)));
            log.Add(string.Format(Lang.T("Kerf {0} mm; drafting view {1}; sheet {2} ({3})"), kerf, ada_view, sheets.Count, rentang));
            log.Add(string.Format(Lang.T("Mark ditulis: {0}; Mark lama dibiarkan: {1}; element berisi beberapa pelat (tanpa Mark): {2}"), ditulis, dibiarkan, diisi_ganda));

            // Warnings that already start with "[" keep their tag; all others get the [PERIKSA]
            // prefix.
            foreach (string w in peringat) log.Add(w.StartsWith("[") ? w : "[PERIKSA] " + w);
            log.Add(string.Format(Lang.T("Selesai dalam {0} detik."), Math.Round((DateTime.Now - waktu).TotalSeconds)));
            ringkas = string.Format(Lang.T("{0} mark digambar di {1} sheet."), items.Count, sheets.Count);
            return true;
        }
    }
}
