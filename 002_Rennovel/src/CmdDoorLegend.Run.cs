/*
 * Runs the automatic door schedule drawing command. It first checks that every required Doors
 * parameter is bound and that the model has placed doors, text types and title blocks, and it
 * picks a legend to copy from. Three prompts then collect the options, and their answers go into
 * one Job object. If no usable seed legend exists, it imports or places a seed in its own
 * transaction and may stop there, asking for a rerun. Tabs of the previous run's views are closed
 * before the single main transaction calls Build, and the generated view is opened after the
 * commit.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace Rennovel
{
    // fitur Gambar Schedule Pintu Otomatis
    public partial class CmdDoorLegend : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled when a check fails or a prompt is dismissed, Failed only when Build
        /// throws something other than HitungGagal, and Succeeded otherwise. Succeeded is also
        /// returned on the early exits that ask the user to make or place a legend and run the
        /// command again.
        /// </summary>
        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument ud = cd.Application.ActiveUIDocument;
            Document d = ud.Document;

            // 1) parameter wajib pada kategori Doors: kalau ada yang belum diikat,
            // berhenti dengan pesan jelas, tanpa mengubah apa pun
            Dictionary<string, SchedulableField> fields;
            // Fields fills this with the names of required parameters it could not find among the
            // Doors schedulable fields; a false return means the category itself could not be
            // read.
            List<string> missing;
            if (!Fields(d, out fields, out missing)) { Ui.Error("Kategori Doors belum dapat dibaca di model ini."); return Result.Cancelled; }
            if (missing.Count > 0)
            {
                Ui.Error("Proses belum dapat dilanjutkan." + "\n\n"
                    + "Parameter berikut wajib ada pada kategori Doors, tetapi belum ditemukan di model ini:" + "\n\n    "
                    + string.Join("\n    ", missing.ToArray()) + "\n\n"
                    + "Buat lebih dulu lewat Manage > Project Parameters (atau muat shared parameter-nya), ikatkan ke kategori Doors, lalu jalankan fitur ini lagi." + "\n\n"
                    + "Nama parameter harus sama persis, karena nama itulah yang dicari sebagai field schedule.");
                return Result.Cancelled;
            }

            // 2) kandidat contoh: semua legend. Yang dipakai legend dengan legend component terbanyak.
            List<View> fps = new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate && v.ViewType == ViewType.Legend)
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // seedTypes counts the components of the best legend so far; it stays 0 when every
            // legend is empty.
            View seedLegend = null; int seedTypes = 0;
            // Legends are visited in case-insensitive name order, and the strict greater-than
            // keeps the earlier one on a tie: if "A" and "B" both hold 2 components, "A" is kept.
            foreach (View v in fps)
            {
                int t = SeedList(d, v).Count;
                if (t > seedTypes) { seedTypes = t; seedLegend = v; }
            }
            // needSeed is true when no legend holds a component, which covers both a model with no
            // legends and one with only empty legends.
            bool needSeed = seedLegend == null;   // kalau ada, isinya dipakai begitu saja
            // With only empty legends, the alphabetically first one becomes the container for the
            // imported seed; with none at all, seedLegend stays null.
            if (needSeed && fps.Count > 0) seedLegend = fps[0];   // legend kosong pertama jadi wadah bibitnya
            List<string> log = new List<string>();
            log.Add(Util.Banner(d));

            // 3) cuma dari model yang sedang terbuka
            if (!new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType().Any()) { Ui.Error("Tidak ada tipe pintu yang terpasang di model ini."); return Result.Cancelled; }

            // Text note types are sorted by name so the default choice in both text combos,
            // tnts[0], is predictable.
            List<TextNoteType> tnts = new FilteredElementCollector(d).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .OrderBy(t => SafeName(t), StringComparer.OrdinalIgnoreCase).ToList();
            if (tnts.Count == 0) { Ui.Error("Model ini tidak punya tipe teks."); return Result.Cancelled; }

            // title block = family Revit biasa
            List<FamilySymbol> tbs = new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType().Cast<FamilySymbol>()
                .OrderBy(s => SafeName(s), StringComparer.OrdinalIgnoreCase).ToList();
            // The title block check runs before any prompt, so the user is never asked for options
            // that could not be used.
            if (tbs.Count == 0) { Ui.Error("Model ini tidak punya title block." + "\n\n" + "Muat satu lewat Insert > Load Family, lalu jalankan fitur ini lagi."); return Result.Cancelled; }

            // The card line style default is the first style whose name contains "beyond" in any
            // letter case, otherwise the first style in the list.
            string[] styles = LineStyleNames(d);
            string styleGar = styles.FirstOrDefault(n => n.ToLowerInvariant().Contains("beyond")) ?? styles[0];
            // The dimension helper-line default looks for "invisible" or "tak terlihat" and falls
            // back to the card style chosen just above.
            string styleGaris = styles.FirstOrDefault(n => n.ToLowerInvariant().Contains("invisible") || n.ToLowerInvariant().Contains("tak terlihat")) ?? styleGar;

            // tipe dimensi linier: yang tersedia di model, termasuk yang bawaan
            List<DimensionType> dims = new FilteredElementCollector(d).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(dt => IsLinear(dt)).OrderBy(dt => SafeName(dt), StringComparer.OrdinalIgnoreCase).ToList();
            // When the model has no linear dimension type, the placeholder "(bawaan)" is offered;
            // it matches no real type, so job.DimType later ends up null.
            string[] dimNames = dims.Count > 0 ? dims.Select(dt => SafeName(dt)).ToArray() : new string[] { "(bawaan)" };

            // ----- dialog 1: hanya yang berubah tiap kali dipakai -----
            Field[] f1 = { Field.Text("scale", "Skala legend (1 : ...)", "75"),
                Field.Combo("style", "Line style garis kartu", styles, styleGar),
                Field.Combo("textType", "Tipe teks label", tnts.Select(t => SafeName(t)).ToArray(), SafeName(tnts[0])),
                Field.Check("purge", "Hapus hasil jalan sebelumnya lebih dulu", true),
                Field.Check("dims", "Buat dimensi lebar dan tinggi otomatis", true),
                Field.Combo("dimType", "Tipe dimensi", dimNames, dimNames[0]),
                Field.Combo("invStyle", "Line style garis bantu dimensi", styles, styleGaris),
                Field.Note(seedLegend != null
                    ? Lang.F("Legend gambarnya dibuat sendiri oleh fitur ini, jadi kamu tidak perlu menyiapkan apa pun. Legend '{0}' cuma dipinjam contohnya dan tidak diubah. Kalau hasilnya meleset, Ctrl+Z mengembalikan semuanya sekaligus.", SafeName(seedLegend))
                    : Lang.T("Legend gambarnya beserta komponennya dibuat sendiri dari contoh bawaan plugin ini, jadi kamu tidak perlu menyiapkan apa pun. Kalau hasilnya meleset, Ctrl+Z mengembalikan semuanya sekaligus.")),
                Field.Note(seedLegend != null
                    ? Lang.F("Tiap kartu meniru isi legend '{0}': satu gambar untuk tiap legend component di dalamnya, lengkap dengan arah pandangnya. Sekarang ada {1}. Ingin tampak samping juga? Tambahkan satu komponen lagi di legend itu, atur arah pandangnya, lalu jalankan ulang. Host Length diisi sendiri: lebar daun + 200 mm.", SafeName(seedLegend), seedTypes)
                    : Lang.T("Gambar dari legend component tetap terhubung ke tipe pintunya: ganti family atau ukurannya, gambarnya ikut berubah. Itu sebabnya ia yang dipakai.")),
                Field.Note("Model berubah? Jalankan lagi fitur ini, hasil yang lama otomatis diganti. Sheet lama dikenali dari namanya, jadi biarkan nama sheet apa adanya kalau kamu ingin hasil lama tergantikan."),
                Field.Note("Latar tipe teks akan diubah menjadi Transparent supaya garis tabel tidak tertutup kotak putih. Perubahan ini ikut mengenai semua teks bertipe sama di proyek.")
            };
            // A null result means the prompt was dismissed, and the command leaves before anything
            // in the model changes; the same holds for the next two prompts.
            Dictionary<string, string> pick = Ui.Ask("Gambar Schedule Pintu Otomatis (1/3)", f1);
            if (pick == null) return Result.Cancelled;

            // ----- dialog 2: penempatan dan tabel parameternya -----
            Field[] f2 = { Field.Combo("tb", "Title block sheet", tbs.Select(s => SafeName(s)).ToArray(), SafeName(tbs[0])),
                Field.Text("sheetNo", "Nomor sheet", "A101"),
                Field.Text("sheetName", "Nama sheet", "Door Schedule"),
                Field.Text("nRow", "Jumlah baris parameter dalam tabel", ROW_LABEL.Length.ToString()),
                Field.Text("perRow", "Jumlah kolom gambar yang diinginkan", "3"),
                Field.Text("title", "Judul tabel (kosongkan bila tidak perlu)", "DOOR SCHEDULE"),
                Field.Combo("titleType", "Tipe teks judul", tnts.Select(t => SafeName(t)).ToArray(), SafeName(tnts[0])),
                Field.Note("Letak tabel dibaca sendiri dari berkas family title block-nya: tabel disisakan 10 mm dari garis bingkai kop di keempat sisinya. Jumlah kolom ikut dinaikkan sendiri kalau kertasnya masih muat."),
                Field.Note("Kartu yang tidak muat sehalaman akan pindah sendiri ke sheet berikutnya, lengkap dengan legend dan nomor lanjutannya."),
                Field.Note("Baris TYPE, baris SHAPE, dan kolom jumlah selalu ada. Angka di atas menentukan baris parameter di bawahnya - parameternya kamu pilih di jendela berikutnya."),
                Field.Note("Tiap baris jadi satu schedule di Project Browser. Schedule itulah isi gambarnya, jadi begitu parameter pintu kamu ubah, gambarnya ikut berubah sendiri.")
            };
            Dictionary<string, string> opt = Ui.Ask("Gambar Schedule Pintu Otomatis (2/3)", f2);
            if (opt == null) return Result.Cancelled;

            // ----- dialog 3/3: pilih parameter per baris.
            // Parameter dibaca dari field schedule milik kategori Doors.
            int nRow = Math.Max(1, Math.Min(20, (int)Or(opt["nRow"], ROW_LABEL.Length)));
            // psNames comes from the same dictionary the rows are validated against, so every
            // combo choice is a real field name.
            string[] psNames = fields.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
            List<Field> fListRow = new List<Field>();
            for (int ri = 0; ri < nRow; ri++)
            {
                // A row within the length of ROW_FIELD gets a default from Pick; later rows, or
                // rows where Pick returns null, default to the alphabetically first field.
                string defP = ri < ROW_FIELD.Length ? Pick(fields, ROW_FIELD[ri]) : null;
                if (defP == null) defP = psNames[0];
                // Rows past the end of ROW_LABEL get the upper-cased parameter name as their
                // default label.
                string defL = ri < ROW_LABEL.Length ? ROW_LABEL[ri] : defP.ToUpperInvariant();
                fListRow.Add(Field.Combo("p" + ri, Lang.F("Baris {0} - parameter", ri + 1), psNames, defP));
                fListRow.Add(Field.Text("l" + ri, Lang.F("Baris {0} - label kolom kiri", ri + 1), defL));
            }
            fListRow.Add(Field.Note("Urutan di sini adalah urutan baris dari atas ke bawah, tepat di bawah baris SHAPE. Labelnya boleh disingkat sesuka kamu - yang menentukan isi selnya parameter di sebelahnya, bukan tulisan labelnya."));
            fListRow.Add(Field.Note("Parameter yang sama boleh dipakai dua kali, dan parameter apa pun milik kategori Doors bisa dipilih. Kalau ada yang belum muncul, ikatkan dulu ke kategori Doors lewat Manage > Project Parameters."));
            Dictionary<string, string> pk = Ui.Ask("Gambar Schedule Pintu Otomatis (3/3)", fListRow.ToArray());
            if (pk == null) return Result.Cancelled;
            // rowField and labels are index-aligned, and each has exactly nRow entries.
            string[] rowField = new string[nRow]; string[] labels = new string[nRow];
            for (int ri = 0; ri < nRow; ri++)
            {
                string pk2 = (pk["p" + ri] ?? "").Trim();
                // An answer that is not a known field name, including an empty one, is replaced
                // with the first field, so every row ends up with a valid field.
                rowField[ri] = fields.ContainsKey(pk2) ? pk2 : psNames[0];
                string lb = (pk["l" + ri] ?? "").Trim();
                // A blank label falls back to the parameter name in capitals, for example "Width"
                // becomes "WIDTH".
                labels[ri] = lb.Length > 0 ? lb : rowField[ri].ToUpperInvariant();
            }

            // Groups are built only after the row fields are known, because DoorGroups receives
            // them.
            List<Grp> groups = DoorGroups(d, fields, rowField, log);
            if (groups.Count == 0) { Ui.Error("Tidak ada tipe pintu yang terpasang di model ini."); return Result.Cancelled; }
            log.Add("[INFO] Tabel memakai " + nRow + " baris parameter: " + string.Join(", ", rowField) + ".");

            Lay lo = new Lay();
            // Column count and scale are forced to at least 1; a typed "0" or a negative number
            // becomes 1.
            lo.PerRow = Math.Max(1, (int)Or(opt["perRow"], 3));
            lo.Scale = Math.Max(1, (int)Or(pick["scale"], 75));
            // The chosen text type is found by the same SafeName string shown in the combo, so
            // First finds the item that was picked.
            TextNoteType tnt = tnts.First(t => SafeName(t) == pick["textType"]);
            FamilySymbol tb = tbs.First(s => SafeName(s) == opt["tb"]);
            TextHOf(tnt);

            // legend minimal 1 komponen: kalau belum ada, bibit bawaan plugin diimpor lebih dulu
            string why = "";
            // This is reached when no legend had a component: the bundled seed drawing is imported
            // into the model.
            if (seedLegend == null || needSeed)
            {
                List<string> slog = new List<string>();
                ExtractSeed(slog);                       // gambar contoh dari resource
                View seeded = ImportSeed(cd.Application, d, slog);
                // When the first import fails while the resource exists, the extracted file is
                // deleted and extracted again, then the import is tried once more.
                if (seeded == null && HasSeedResource())
                {
                    // berkas yang diekstrak lebih dulu (versi sebelumnya) mungkin korup: hapus lalu buat ulang
                    try { File.Delete(SeedFile()); } catch { }
                    if (ExtractSeed(slog)) seeded = ImportSeed(cd.Application, d, slog);
                }
                log.AddRange(slog);
                // Only the last log line that starts with "[PERIKSA]" is kept, to explain the
                // failure if no legend can be used.
                foreach (string s in slog) if (s.IndexOf("[PERIKSA]", StringComparison.Ordinal) == 0) why = s;
                // A successful import gives a legend that already holds one component, so no seed
                // placement step follows.
                if (seeded != null) { seedLegend = seeded; seedTypes = 1; needSeed = false; }
            }

            Job job = new Job();
            job.SeedLegend = seedLegend;
            job.NeedSeed = needSeed;

            // Legend baru tidak bisa dibuat lewat add-in. PostCommand hanya membuka jendela
            // New Legend, yang baru dijalankan Revit sesudah perintah ini selesai.
            if (seedLegend == null)
            {
                string postWhy = "";
                try
                {
                    RevitCommandId cmdId = RevitCommandId.LookupPostableCommandId(PostableCommand.Legend);
                    // A null id and a thrown exception are both reported through postWhy instead
                    // of stopping the command.
                    if (cmdId == null) postWhy = "perintah New Legend tidak dikenali Revit";
                    else cd.Application.PostCommand(cmdId);
                }
                catch (Exception ex) { postWhy = ex.Message; }
                // Substring(9) drops the nine-character "[PERIKSA]" tag from the stored reason
                // before it is shown.
                Ui.Error("Model ini belum punya satu pun legend, dan legend baru memang tidak bisa dibuat lewat add-in. Yang terbaca: " + fps.Count + " legend.\n\n"
                    + (why.Length > 0 ? "Bibit bawaan juga tidak terpakai. " + why.Substring(9).Trim() + "\n\n" : "")
                    + (postWhy.Length == 0
                        ? "Begitu pesan ini ditutup, Revit membuka jendela New Legend View. Isi namanya lalu klik OK.\n\nKalau jendelanya tidak muncul: Project Browser > klik kanan Legends > New Legend > OK.\n\n"
                        : "Jendelanya tidak dapat dibukakan (" + postWhy + "), jadi buat manual: Project Browser > klik kanan Legends > New Legend > OK.\n\n")
                    + "Biarkan legendnya kosong, lalu jalankan fitur ini lagi - isinya dibuat sendiri, lengkap dengan arah pandang dan Host Length.");
                // Succeeded is returned even though nothing was drawn: the model is unchanged, and
                // the user is asked to make a legend and run the command again.
                return Result.Succeeded;
            }

            job.LegendName = "";
            job.Groups = groups;
            job.Fields = fields;
            job.Tnt = tnt;
            // The card and helper line styles are found by the names picked in the first prompt.
            job.Gs = LineStyleByName(d, pick["style"]);
            // The check fields are compared with "1", so any other value counts as unchecked.
            job.WantDims = pick["dims"] == "1";
            job.Inv = LineStyleByName(d, pick["invStyle"]);
            job.DimType = dims.FirstOrDefault(dt => SafeName(dt) == pick["dimType"]);
            job.Labels = labels;
            job.RowField = rowField;
            job.Title = (opt["title"] ?? "").Trim();
            job.TitleTnt = tnts.First(x => SafeName(x) == opt["titleType"]);
            job.TitleBlock = tb;

            // bentang tabel diambil dari family title block-nya: 10 mm dari garis bingkai kop di keempat sisi
            Kemajuan.Mulai("Gambar Schedule Pintu Otomatis");
            Kemajuan.Tahap("Membaca bingkai kop", 0d, 0.05);
            // FrameRatio writes the four margin ratios and a reason straight into job; its return
            // value says whether the frame could be read.
            job.AutoFrame = FrameRatio(d, tb, out job.LR, out job.RR, out job.TR, out job.BR, out job.FrameWhy);

            // 3b) perubahan di dalam dokumen hanya setelah semua hasil hitung tersimpan di memori
            job.Purge = pick["purge"] == "1";
            job.SheetNo = (opt["sheetNo"] ?? "").Trim();
            job.SheetName = (opt["sheetName"] ?? "").Trim();
            // closedTabs and notes collect the outcome of the purge step so they can be added to
            // the run log.
            int closedTabs = 0; List<string> notes = new List<string>();
            // Views cannot be deleted while their tabs are open, so tabs of the old results are
            // closed here, outside any transaction.
            if (job.Purge)
            {
                try
                {
                    int pN, pV, pS;
                    // An empty sheet name is matched as "Door Schedule", and the seed legend's id
                    // is passed with the old-result name so the legend being copied from is kept
                    // out of the list.
                    HashSet<long> doomed = PurgeTargets(d, job.SheetName.Length > 0 ? job.SheetName : "Door Schedule", job.SeedLegend != null ? job.SeedLegend.Id : ElementId.InvalidElementId, out pN, out pV, out pS);
                    // A failure here does not stop the run; it is only noted, and old sheets may
                    // then survive alongside the new ones.
                    closedTabs = CloseViews(ud, d, doomed);
                }
                catch (Exception ex) { notes.Add("[TERKENDALA] Tab sheet lama belum dapat ditutup: " + ex.Message + ". Sheet lama mungkin tidak tergantikan."); }
            }
            job.OpenViews = new HashSet<long>();
            // Tabs still open after closing are recorded, and failure to read them leaves the set
            // empty.
            try { foreach (UIView v in ud.GetOpenUIViews()) job.OpenViews.Add(Util.Eid(v.ViewId)); } catch { }

            List<string> log2 = new List<string>(log);
            log2.AddRange(notes);
            if (closedTabs > 0) log2.Add("[SELESAI] " + closedTabs + " tab view hasil jalan sebelumnya telah ditutup supaya bisa dihapus dan digantikan.");

            // ----- bibit legend: legend component contoh ditaruh dalam transaksinya sendiri. -----
            // Kalau gagal, pengguna menaruhnya sekali lewat kursor, lalu fitur dijalankan ulang.
            if (job.NeedSeed && job.SeedLegend != null)
            {
                // The first door group's type is the one drawn as the seed component.
                ElementType seedT = groups.Count > 0 ? groups[0].Type : null;

                // 1) coba taruh otomatis; gagal -> transaksinya dibatalkan
                string inst = "";
                string why2 = "";
                bool hadSeed = false;
                // The seed gets its own transaction so a failed placement can be rolled back
                // without touching the main drawing transaction.
                using (Transaction gs = new Transaction(d, "Rennovel - bibit legend"))
                {
                    try
                    {
                        gs.Start();
                        List<string> sl2 = new List<string>();
                        Element se = MakeSeed(d, job.SeedLegend, seedT, sl2);
                        // The transaction is committed only when MakeSeed returns an element; a
                        // null result rolls it back.
                        if (se != null) { gs.Commit(); Ui.Wrote = true; hadSeed = true; }
                        else gs.RollBack();
                        foreach (string s in sl2)
                        {
                            log2.Add(s);
                            // inst keeps the text after ": " in the first log line that has one,
                            // as the reason Revit gave.
                            if (inst.Length == 0 && s.IndexOf(": ") > 0) inst = s.Substring(s.IndexOf(": ") + 2);
                        }
                    }
                    catch (Exception ex) { inst = ex.Message; try { gs.RollBack(); } catch { } }
                }

                // 2) kalau belum berhasil, kursor membawa gambarnya untuk ditaruh sendiri
                if (!hadSeed)
                {
                Ui.Error("Sekali saja untuk seumur proyek: gambar pintu contohnya perlu kamu taruh sendiri." + "\n\n"
                    + "Begitu pesan ini ditutup, legend '" + SafeName(job.SeedLegend) + "' terbuka dan kursor sudah membawa gambarnya. Klik satu kali di mana saja di dalamnya." + "\n\n"
                    + "Sesudah itu jalankan fitur ini lagi - selebihnya otomatis.");
                // Placement by cursor is the second attempt; why2 receives its failure reason.
                hadSeed = PlaceSeed(ud, job.SeedLegend, seedT, log2, out why2);
                if (hadSeed)
                {
                    // After a successful manual placement the seed is saved and the command stops,
                    // so the user runs it again.
                    SaveSeed(cd.Application, d, job.SeedLegend, log2);
                    Ui.ShowLog("Bibit legend siap", "Gambar pintu contohnya sudah ada. Jalankan fitur ini sekali lagi - selebihnya otomatis, dan proyek berikutnya tidak akan meminta apa pun lagi.", log2, null);
                    return Result.Succeeded;
                }
                }
                // Both automatic and manual placement failed, so the command stops and the reasons
                // from both attempts are shown.
                if (!hadSeed) { Ui.Error("Gambar pintu contohnya belum dapat ditaruh, jadi prosesnya berhenti di sini.\n\nYang dilaporkan Revit:\n" + (inst.Length > 0 ? inst : "(tidak ada keterangan)") + "\n" + (why2.Length > 0 ? why2 : "") + "\n\nJalan manualnya: buka legend itu, lalu Annotate > Component > Legend Component, pilih salah satu pintu, klik sekali."); return Result.Cancelled; }
                job.NeedSeed = false;
            }

            // lp collects one row of text for each card, and it becomes the summary table after
            // the commit.
            List<string[]> lp = new List<string[]>();
            ElementId made = ElementId.InvalidElementId;
            string logPath;
            using (Transaction t = new Transaction(d, "Rennovel - Gambar Schedule Pintu"))
            {
                try
                {
                    // Hush is applied to the transaction right after it starts and before Build
                    // runs.
                    t.Start(); Hush(t);
                    Kemajuan.Pastikan("Gambar Schedule Pintu Otomatis");
                    // Build makes all the drawing changes inside this one transaction and returns
                    // the log file path; made is the view to open afterward.
                    logPath = Build(d, job, lo, log2, lp, out made);
                    t.Commit(); Ui.Wrote = true;
                }
                catch (HitungGagal e) { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); Ui.Error(e); return Result.Cancelled; }
                catch (Exception e)
                {
                    // Rollback is attempted only when the transaction is still open, because a
                    // commit that already ended it would make RollBack throw.
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    msg = e.Message; Ui.Error("Gagal, semua perubahan dibatalkan.", e); return Result.Failed; }
            }
            // hasilnya langsung dibuka. RequestViewChange diantre, aman di luar transaksi.
            if (made != ElementId.InvalidElementId) { try { ud.RequestViewChange(d.GetElement(made) as View); } catch { } }
            const string appT = "Gambar Schedule Pintu Otomatis";
            // The five headers must match the order of the string arrays that Build added to lp.
            Ui.ShowTable(appT, new string[] { "Baris", "Kartu", "Tipe pintu", "Pembeda", "Lebar kartu (mm)" },
                lp, logPath, log2, true);
            return Result.Succeeded;
        }
    }
}
