/*
 * Writes a number or text into one chosen writable parameter of many Revit elements, either as a
 * running number or as a value copied from each element's room. Execute gates the command and
 * repeats Run while Ui.Repeat is set. Run asks for the source elements, the settings (or TanyaRoom
 * in room mode) and optional restart parameters, then orders the elements with Sort. It builds one
 * key per element (a room value, an empty string, or an ElemNum.GroupKey) and sends the keys with
 * start, digits, prefix and suffix to Akun.Hitung, which must return one string per element. The
 * strings are written in one transaction and the results are shown as a table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    // Penomoran Elemen - semua jenis elemen (furniture, pintu, lampu, kolom dst).
    [Transaction(TransactionMode.Manual)]
    public class CmdElementNumber : IExternalCommand
    {
        // Pilihan cara dan urutan penomoran.
        private const string SORT_X_LR    = "Berdasarkan arah X (kiri ke kanan)";
        /// <summary>
        /// These display strings are also the values that Run and Sort compare by exact equality,
        /// so the text a combo returns must match them; rewording one changes both the label and
        /// the branch taken.
        /// </summary>
        private const string MODE_CUSTOM  = "Penomoran custom (nomor urut)";
        private const string MODE_ROOM    = "Dari parameter room";
        private const string SORT_X_RL    = "Berdasarkan arah X (kanan ke kiri)";
        private const string SORT_Y_TB    = "Berdasarkan arah Y (atas ke bawah)";
        private const string SORT_Y_BT    = "Berdasarkan arah Y (bawah ke atas)";
        private const string SORT_RANDOM  = "Berdasarkan acak";
        private const string SORT_LINE    = "Berdasarkan garis";

        /// <summary>
        /// Reports Succeeded if any pass succeeded or anything was committed, even when the last
        /// pass was cancelled or failed.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result res = Result.Cancelled;
            bool any = false;
            // Cleared before the loop so only writes from this invocation count toward the final
            // result.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Penomoran Elemen", true)) return Result.Cancelled;
            Bug.Fitur = "Penomoran Elemen";
            try
            {
                do                       // loop "Ulangi" - sesi bisa diulang instan
                {
                    // Reset at the start of every pass, so the loop continues only if something
                    // during Run sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    // An exception in a pass is logged and that pass is marked Failed, but the
                    // loop still repeats if requested; the progress display is closed in every
                    // case, including cancel.
                    try { res = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(Bug.Fitur, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); res = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    any = any || res == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // For example, if pass one succeeds and pass two is cancelled, res is Cancelled but
            // any is true, so Succeeded is returned.
            return (any || Ui.Wrote) ? Result.Succeeded : res;
        }

        /// <summary>
        /// Each early return before the transaction leaves the model unchanged; only the loop
        /// inside the transaction writes parameters.
        /// </summary>
        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // --- 1. Pilih kategori ------------------------------------------------
            var picked = uidoc.Selection.GetElementIds()
                              .Select(id => doc.GetElement(id))
                              .Where(e => e != null && e.Category != null).ToList();

            // Categories are keyed by their display label, and that same label is what the
            // category combo returns and what the later lookup uses.
            SortedDictionary<string, Category> cats = Cats.All(doc);
            string[] labels = Cats.Labels(cats);
            if (labels.Length == 0) { Ui.Error("Tidak ada kategori di dokumen ini."); return Result.Cancelled; }
            // The default category comes from the first selected element and falls back to the
            // first label when that label is not a known key.
            string defCat = picked.Count > 0 ? Cats.LabelOf(picked[0]) : null;
            if (defCat == null || !cats.ContainsKey(defCat)) defCat = labels[0];

            // The scope choices depend on whether anything is selected, and the chosen text is
            // later tested for the word "terpilih".
            Field[] flds = {
                Field.Combo("scope", "Cakupan",
                    picked.Count > 0 ? new[]{ picked.Count + " elemen terpilih", "Semua dalam kategori" }
                                     : new[]{ "Semua dalam kategori" },
                    picked.Count > 0 ? picked.Count + " elemen terpilih"
                                     : "Semua dalam kategori"),
                Field.ComboEditable("cat", "Kategori", labels, defCat),
                Field.Combo("mode", "Cara penomoran",
                    new[]{ MODE_CUSTOM, MODE_ROOM }, MODE_CUSTOM)
            };
            Dictionary<string, string> r0 = Ui.Ask("Penomoran Elemen - Sumber", flds);
            if (r0 == null) return Result.Cancelled;

            // Only the "N elemen terpilih" option contains "terpilih", so "Semua dalam kategori"
            // always collects the whole category.
            bool useSel = r0["scope"].Contains("terpilih");
            List<Element> src;
            if (useSel) src = picked;
            else
            {
                string picked2 = r0["cat"];
                // The category combo is editable, so typed text that is not an exact key is
                // rejected here rather than guessed.
                if (!cats.TryGetValue(picked2, out Category cat))
                { Ui.Error("Kategori '" + picked2 + "' tidak dikenal.\n\nPilih dari daftar, jangan diketik bebas."); return Result.Cancelled; }
                src = Cats.Collect(doc, cat);
                if (src.Count == 0) { Ui.Error("Tidak ada elemen di kategori '" + picked2 + "'."); return Result.Cancelled; }
                // PilihSheet.Saring may narrow the list; null means the user cancelled and an
                // empty list is reported as a folder without sheets.
                src = PilihSheet.Saring(doc, "Penomoran Elemen", src);
                if (src == null) return Result.Cancelled;
                if (src.Count == 0) { Ui.Error("Folder itu tidak berisi sheet."); return Result.Cancelled; }
            }

            // --- 2. Parameter tujuan & pengaturan ---------------------------------
            List<string> names = Util.WritableParamNames(src, doc, 50);
            // The target-parameter combo offers only names reported as writable, at most 50 of
            // them.
            if (names.Count == 0) { Ui.Error("Tidak ada parameter yang bisa ditulis pada elemen ini."); return Result.Cancelled; }
            // The default target is Mark, then Comments (both case-insensitive), then the first
            // name found.
            string defParam = names.FirstOrDefault(n => n.Equals("Mark", StringComparison.OrdinalIgnoreCase))
                              ?? names.FirstOrDefault(n => n.Equals("Comments", StringComparison.OrdinalIgnoreCase))
                              ?? names[0];

            string roomParam = null;
            // ContainsKey guards the lookup so a reply without a mode key falls back to the
            // running-number mode.
            bool roomMode = r0.ContainsKey("mode") && r0["mode"] == MODE_ROOM;
            // Both branches return a dictionary with the same keys, so the parsing below does not
            // depend on the mode; roomParam is set only when the room dialog completes.
            Dictionary<string, string> r = roomMode
                ? TanyaRoom(doc, names, defParam, out roomParam)
                : Ui.Ask("Penomoran Elemen - Pengaturan", new Field[] {
                Field.Combo("param",  "Tulis ke parameter", names.ToArray(), defParam),
                Field.Text ("prefix", "Prefix", ""),
                Field.Text ("suffix", "Suffix", ""),
                Field.Text ("start",  "Mulai dari nomor", "1"),
                Field.Text ("digits", "Jumlah digit 0 didepan nomor urut", "3"),
                Field.Combo("sort",   "Urutan",
                    new[]{SORT_X_LR, SORT_X_RL, SORT_Y_TB, SORT_Y_BT,
                          SORT_RANDOM, SORT_LINE},
                    SORT_X_LR),
                Field.Text ("nGroup", "Berapa parameter jadi syarat mulai ulang nomor", "0"),
                Field.Note("Penomoran menimpa isi parameter tujuan pada seluruh elemen yang diproses. Urutan arah memakai koordinat proyek, bukan koordinat layar, jadi view yang diputar tidak mengubah hasilnya. Ctrl+Z mengembalikan seluruh perubahan sekaligus."),
                Field.Note("Isi 0 kalau nomornya mengalir terus dari awal sampai akhir. Isi 1 sampai 10 kalau nomor harus mulai ulang tiap kali nilai parameter tertentu berganti - parameternya dipilih di jendela berikutnya, dan urutannya menentukan tingkatannya.")});
            if (r == null) return Result.Cancelled;
            string pName    = r["param"].Trim();
            string prefix   = r["prefix"];
            string suffix   = r["suffix"];
            string sortMode = r["sort"];
            // ParseGroupCount returns -1 for anything that is not a whole number from 0 to 10.
            int nGroup = ElemNum.ParseGroupCount(r["nGroup"]);
            if (nGroup < 0) { Ui.Error("Jumlah parameter syarat harus angka 0 sampai 10. Isi 0 kalau nomornya tidak perlu mulai ulang."); return Result.Cancelled; }

            int start, digits;
            // Unparsable input falls back silently: "abc" as start gives 1 and "x" as digits gives
            // 0; a negative digit count is later clamped to 0 by Math.Max.
            if (!int.TryParse(r["start"].Trim(), out start)) start = 1;
            if (!int.TryParse(r["digits"].Trim(), out digits)) digits = 0;
            // The name is checked after Trim, so a name made only of spaces is rejected.
            if (pName.Length == 0) { Ui.Error("Nama parameter tidak boleh kosong."); return Result.Cancelled; }

            int totalRead = src.Count;
            // Elements whose chosen parameter is missing or read-only are dropped before sorting;
            // for example, 20 read with 5 lacking it leaves 15 and a skipped count of 5 for the
            // summary.
            src = src.Where(e => { Parameter q = e.LookupParameter(pName); return q != null && !q.IsReadOnly; }).ToList();
            int skippedMissing = totalRead - src.Count;
            if (src.Count == 0) { Ui.Error("Tidak ada elemen yang punya parameter '" + pName + "' yang bisa ditulis."); return Result.Cancelled; }

            // --- 2b. Parameter kelompok (tiap nilai baru, nomor mulai ulang) -------
            List<string> groupParams = new List<string>();
            if (nGroup > 0)
            {
                // Restart conditions may use any parameter name, not only writable ones, and the
                // level pseudo-entry is placed first so it is the default for every tier.
                List<string> avail = Util.ParamNames(src, doc, 50);
                avail.Insert(0, ElemNum.LEVEL);          // level dari tiap elemen
                var gf = new List<Field>();
                for (int i = 0; i < nGroup; i++)
                    gf.Add(Field.Combo("g" + i, Lang.F("Syarat tingkat {0}", i + 1), avail.ToArray(), avail[0]));
                gf.Add(Field.Note("Nomor mulai ulang dari awal setiap kali gabungan nilai parameter di atas berganti. Tingkat 1 syarat terluar, tingkat berikutnya membaginya lagi ke dalam."));
                Dictionary<string, string> gr = Ui.Ask("Penomoran Elemen - Syarat Mulai Ulang", gf.ToArray());
                if (gr == null) return Result.Cancelled;
                // Blank and repeated choices are dropped, so three tiers all set to the same
                // parameter yield a single restart parameter.
                for (int i = 0; i < nGroup; i++)
                {
                    string p = (gr["g" + i] ?? "").Trim();
                    if (p.Length > 0 && !groupParams.Contains(p)) groupParams.Add(p);
                }
            }

            // --- 3. Garis penunjuk arah (kalau dipilih) ---------------------------
            Curve guide  = null;
            string guideNote = "";
            // The guide curve is picked before the progress display starts, because picking needs
            // the model window.
            if (sortMode == SORT_LINE)
            {
                if (!Ui.Confirm("Menentukan arah penomoran dari sebuah garis di model.\n\nTitik awal garis menjadi elemen bernomor pertama.\nTitik akhir garis menjadi elemen bernomor terakhir.\nModel Line lurus maupun spline dapat dipakai.\nElemen di luar rentang garis tetap ikut terurut.\n\nPilih Yes lalu tunjuk garisnya. Tekan Esc untuk batal."))
                    return Result.Cancelled;
                try
                {
                    // CurveFilter limits picking to curve elements; pressing Esc raises
                    // OperationCanceledException, which is treated as a cancel and not a failure.
                    Reference gref = uidoc.Selection.PickObject(ObjectType.Element, new CurveFilter(), "Tunjuk garis penunjuk arah penomoran (lurus atau spline)");
                    CurveElement ce = doc.GetElement(gref) as CurveElement;
                    // A picked curve element with no geometry curve is rejected, so Sort never
                    // receives a null guide in line mode from this path.
                    guide = ce != null ? ce.GeometryCurve : null;
                    if (guide == null) { Ui.Error("Objek yang ditunjuk tidak punya geometri garis."); return Result.Cancelled; }
                    guideNote = Lang.F("Urutan mengikuti garis ber-ID {0}.", Util.EidText(ce.Id));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                catch (Exception ex) { Ui.Error("Gagal memilih garis:", ex); return Result.Failed; }
            }

            // Progress stages span 0 to 0.10 for sorting, 0.10 to 0.95 for writing and 0.95 to 1.0
            // for the commit.
            Kemajuan.Mulai("Penomoran Elemen");
            Kemajuan.Tahap("Mengurutkan elemen", 0, 0.10);

            // --- 4. Urutkan ------------------------------------------------------
            IEnumerable<Element> ordered = Sort(src, doc, sortMode, guide);

            var preview = new List<string[]>();
            int done = 0, failed = 0, empty = 0;
            bool grouping = groupParams.Count > 0;
            bool useRoom = roomParam != null;

            // Tahap 1: kunci tiap elemen, termasuk kunci penomoran ulang (gabungan nilai parameter).
            List<Element> orderedList = ordered.ToList();
            // groupKeys is built in the same order as orderedList, so index i of groupKeys, of the
            // reply and of orderedList all refer to the same element.
            var groupKeys = new List<string>(orderedList.Count);
            foreach (Element e in orderedList)
            {
                // In room mode the key is the room's parameter value, and an empty key later means
                // no room was found and nothing is written.
                if (useRoom) groupKeys.Add(RoomValue(doc, e, roomParam));      // kunci = nilai ruang
                else if (!grouping) groupKeys.Add("");
                else groupKeys.Add(ElemNum.GroupKey(groupParams.Select(p => GroupValue(doc, e, p)).ToArray()));
            }

            // Tahap 2: nomornya dihitung di server.
            List<object> urut;
            try
            {
                // Negative digit counts are clamped to 0 before sending; the keys list lets the
                // computation restart numbering whenever the key changes.
                var masuk_none = new Dictionary<string, object>()
                {
                    { "mulai", start }, { "digit", Math.Max(0, digits) }, { "ruang", useRoom },
                    { "awal", prefix }, { "akhir", suffix }, { "kelompok", groupKeys }
                };
                urut = Akun.Hitung("nomor-elemen", masuk_none, 60000) as List<object>;
                // The reply is accepted only if it is a list of strings exactly as long as
                // orderedList; anything else becomes HitungGagal and the command cancels with no
                // changes.
                if (urut == null || urut.Count != orderedList.Count || urut.Any(x => !(x is string)))
                    throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            }
            catch (HitungGagal ex) { Ui.Error(ex); return Result.Cancelled; }

            // All writes share one transaction, so a single undo reverts the whole numbering and
            // an exception discards every write.
            using (Transaction tx = new Transaction(doc, "Rennovel - Penomoran Elemen"))
            {
                try
                {
                    tx.Start();
                    Kemajuan.Tahap("Menulis nomor", 0.10, 0.95);
                    int idx = 0;
                    foreach (Element e in orderedList)
                    {
                        string gkey   = groupKeys[idx];
                        string numVal = (string)urut[idx];
                        // idx is read for both lists before it is incremented; src.Count equals
                        // orderedList.Count here, because both come from the same filtered list.
                        Kemajuan.Langkah(idx++, src.Count);
                        string lvl    = Util.LevelName(e, doc);

                        if (useRoom)
                        {
                            bool ok = false;
                            // Elements without a room are counted as empty and left untouched, yet
                            // their row still shows the computed value with the status "tanpa
                            // ruang".
                            if (gkey.Length > 0)
                            {
                                ok = Util.SetParamFromString(e.LookupParameter(pName), numVal);
                                if (ok) done++; else failed++;
                            }
                            else empty++;
                            preview.Add(new[]{Util.EidText(e.Id), e.Category != null ? e.Category.Name : "",
                                              e.Name, lvl, numVal,
                                              gkey.Length == 0 ? Lang.T("tanpa ruang") : (ok ? "OK" : "GAGAL")});
                        }
                        else
                        {
                            Parameter p = e.LookupParameter(pName);
                            // A write that returns false counts as failed without stopping the
                            // loop, and the remaining writes still commit.
                            bool ok = Util.SetParamFromString(p, numVal);
                            if (ok) done++; else failed++;
                            var row = new List<string> { Util.EidText(e.Id), e.Category != null ? e.Category.Name : "", e.Name, lvl };
                            // The group column is added only when grouping, which keeps each row
                            // aligned with the headers built for the table.
                            if (grouping) row.Add(ElemNum.KeyText(gkey));
                            row.Add(numVal);
                            row.Add(ok ? "OK" : "GAGAL");
                            preview.Add(row.ToArray());
                        }
                    }
                    Kemajuan.Tahap("Menyimpan perubahan ke model", 0.95, 1.0);
                    // Ui.Wrote is set only after a successful commit, which is what lets Execute
                    // report success on later cancelled passes.
                    tx.Commit(); Ui.Wrote = true;
                }
                catch (Exception ex)
                {
                    // Rolls back only if the transaction started and has not already ended, for
                    // example when Start itself throws.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    msg = ex.Message; Ui.Error("Gagal, semua perubahan dibatalkan.", ex);
                    return Result.Failed;
                }
            }

            // --- 5. Ringkasan ----------------------------------------------------
            var info = new List<string>();
            info.Add(Lang.T("Penomoran elemen telah selesai."));
            info.Add(Lang.F("Nomor telah tertulis pada {0} elemen di parameter '{1}'.", done, pName));
            if (failed > 0) info.Add(Lang.F("Sebanyak {0} elemen terkendala saat penulisan.", failed));
            if (skippedMissing > 0) info.Add(Lang.F("Sebanyak {0} elemen belum memiliki parameter '{1}' yang dapat ditulis.", skippedMissing, pName));
            if (grouping)
                info.Add(Lang.F("Nomor mulai ulang di tiap gabungan {0}, dan terbentuk {1} kelompok.",
                    string.Join(" + ", groupParams.ToArray()), groupKeys.Distinct().Count()));
            if (useRoom)
                info.Add(Lang.F("Isi diambil dari parameter room '{0}' di ruang tiap elemen; {1} elemen tanpa ruang tidak diubah.", roomParam, empty));
            if (guideNote.Length > 0) info.Add(guideNote);
            string summary = string.Join(" ", info.ToArray());
            var pcols = new List<string>{"Element ID", "Kategori", "Nama", "Level"};
            if (grouping) pcols.Add("Kelompok");
            pcols.Add(pName); pcols.Add("Status");
            // The columns are Element ID, Kategori, Nama, Level, an optional Kelompok, the
            // parameter name and Status, matching each preview row.
            Ui.ShowTable("Penomoran Elemen", pcols.ToArray(), preview, summary, null, true);
            return Result.Succeeded;
        }

        // ---------------------------------------------------------------------
        // Mode "Dari parameter room"
        // ---------------------------------------------------------------------
        // Kotak dialog khusus untuk mode room - field yang tidak dipakai di mode ini (nomor awal,
        // digit, urutan, syarat mulai ulang) tidak ditampilkan supaya tidak membingungkan.
        private static Dictionary<string, string> TanyaRoom(Document doc, List<string> wNames, string defParam, out string roomParam)
        {
            // roomParam is set to null first so every early return leaves the caller outside room
            // mode, and the caller cancels on a null result.
            roomParam = null;
            var rooms = RoomRef.AllRooms(doc);
            if (rooms.Count == 0)
            { Ui.Error("Belum ada room di model ini maupun di link-nya, jadi nilainya tidak bisa diambil dari room."); return null; }

            // Room parameter names are read using the first room's own document, because the rooms
            // may come from linked models as well as the host.
            var rNames = Util.ParamNames(rooms, rooms[0].Document, 50);
            string defR = rNames.FirstOrDefault(n => n.Equals("Number", StringComparison.OrdinalIgnoreCase))
                          ?? rNames[0];

            Dictionary<string, string> r = Ui.Ask("Penomoran Elemen - Parameter Room", new Field[] {
                Field.Combo("param",  "Tulis ke parameter", wNames.ToArray(), defParam),
                Field.Combo("rp",     "Parameter room",     rNames.ToArray(), defR),
                Field.Text ("prefix", "Prefix", ""),
                Field.Text ("suffix", "Suffix", ""),
                Field.Note("Parameter tujuan diisi Prefix + nilai parameter room yang dipilih + Suffix. Ruang tiap elemen dicari seperti Penomoran Curtain Wall: To Room, lalu From Room, lalu titik ukur di kedua sisinya. Elemen tanpa ruang tidak diubah.")});
            if (r == null) return null;

            roomParam = r["rp"];
            var outR = new Dictionary<string, string>();
            // The reply copies the settings dialog's keys so Run parses it unchanged; nGroup "0"
            // disables restart grouping and the sort falls back to left to right.
            outR["param"]=r["param"]; outR["prefix"]=r["prefix"]; outR["suffix"]=r["suffix"];
            // Field yang tidak ditanyakan di mode ini diisi nilai baku.
            outR["start"]="1"; outR["digits"]="0"; outR["sort"]=SORT_X_LR; outR["nGroup"]="0";
            return outR;
        }

        private static string RoomValue(Document doc, Element e, string name)
        {
            // The room on the "to" side is tried first, then the "from" side; no room, a missing
            // parameter or any exception gives an empty string.
            Element room = RoomRef.SideRoom(doc, e, "to") ?? RoomRef.SideRoom(doc, e, "from");
            if (room == null) return "";
            try
            {
                Parameter p = room.LookupParameter(name);
                return p == null ? "" : (SchedIO.Txt(SchedIO.ReadParam(room.Document, p)) ?? "").Trim();
            }
            catch { return ""; }
        }

        // Kunci kelompok satu elemen - "(Level elemen)" diisi level-nya, selain itu nilai parameter.
        private static string GroupValue(Document doc, Element e, string name)
        {
            // The level pseudo-name returns the element's level name; any other name returns the
            // parameter's text, trimmed, so values that differ only in outer spaces share a group.
            if (name == ElemNum.LEVEL) return Util.LevelName(e, doc) ?? "";
            return Util.ParamToString(Util.FindParam(e, doc, name)).Trim();
        }

        // Urutan mengikuti tata letak dokumen (global), BUKAN orientasi layar - jadi View aktif
        // yang sudah diputar tidak mengubah urutan nomornya.
        private static IEnumerable<Element> Sort(List<Element> src, Document doc, string mode, Curve guide)
        {
            // Titik tempat elemen "diukur".
            Func<Element, double> X = e => Math.Round(Util.GetPoint(e).X, 4);
            // Coordinates are rounded to 4 decimals so near-equal positions tie and fall through
            // to the second key; X values of 1.00001 and 1.00004 both round to 1.0 and are then
            // ordered by Y.
            Func<Element, double> Y = e => Math.Round(Util.GetPoint(e).Y, 4);

            switch (mode)
            {
                // Orders right to left by descending X, breaking ties from low to high Y.
                case SORT_X_RL:   return src.OrderByDescending(X).ThenBy(Y);
                // Top to bottom means descending Y, with ties ordered left to right by X.
                case SORT_Y_TB:   return src.OrderByDescending(Y).ThenBy(X);
                case SORT_Y_BT:   return src.OrderBy(Y).ThenBy(X);
                case SORT_RANDOM:
                    List<Element> rnd = new List<Element>(src);
                    Random rng = new Random();
                    // Fisher-Yates shuffle on a copy, so src keeps its order; a new time-seeded
                    // Random gives a different order each run.
                    for (int i = rnd.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); Element t = rnd[i]; rnd[i] = rnd[j]; rnd[j] = t; }
                    return rnd;
                case SORT_LINE:
                    // Elements are ordered by their position along the guide as computed by
                    // Util.AlongCurve; without a guide, line mode behaves like left to right.
                    if (guide != null) return src.OrderBy(e => Util.AlongCurve(guide, Util.GetPoint(e)));  // pada garis
                    return src.OrderBy(X).ThenBy(Y);                                                       // fallback
                // Covers SORT_X_LR and any unrecognised mode string.
                default:          return src.OrderBy(X).ThenBy(Y);
            }
        }
    }

    // Urusan kelompok nomor - bagian yang murni aturan (mengurai jumlah jenjang, membentuk kunci).
    // Separator-nya karakter kontrol, jadi tidak muncul di nilai parameter biasa.
    internal static class ElemNum
    {
        /// <summary>
        /// Pseudo parameter name that GroupValue maps to the element's level instead of a real
        /// parameter lookup.
        /// </summary>
        public const string LEVEL = "(Level elemen)";
        public const int GROUP_MAX = 10;
        /// <summary>
        /// A control character is used as the separator so ordinary parameter text does not produce
        /// accidental key matches.
        /// </summary>
        private const char SEP = '\u0001';

        // "" / spasi = 0 (mati); hanya angka 0 sampai GROUP_MAX yang sah.
        public static int ParseGroupCount(string s)
        {
            // Null, empty or blank input means no grouping and returns 0.
            string t = (s ?? "").Trim();
            if (t.Length == 0) return 0;
            int n;
            // Parsed with the invariant culture; " 3 " gives 3, while "-1", "11" and "3.5" all
            // give -1.
            if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n)) return -1;
            return n >= 0 && n <= GROUP_MAX ? n : -1;
        }

        /// <summary>
        /// Null entries are replaced in the caller's array itself; for example {"L1", null} becomes
        /// "L1" plus the separator plus "", while null or empty input gives "".
        /// </summary>
        public static string GroupKey(string[] values)
        {
            if (values == null || values.Length == 0) return "";
            for (int i = 0; i < values.Length; i++) if (values[i] == null) values[i] = "";
            return string.Join(SEP.ToString(), values);
        }

        /// <summary>
        /// Turns a key into readable text for the table, so "L1", separator, "A" is shown as "L1 |
        /// A".
        /// </summary>
        public static string KeyText(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            return key.Replace(SEP.ToString(), " | ");
        }
    }

    // Hanya menerima curve element (lurus maupun spline) - tidak bisa memilih elemen lain.
    internal class CurveFilter : ISelectionFilter
    {
        /// <summary>
        /// Only curve elements pass, which covers straight model lines and splines alike.
        /// </summary>
        public bool AllowElement(Element e)    { return e is CurveElement; }
        /// <summary>
        /// Sub-element references are refused; picking by whole element relies on AllowElement
        /// alone.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) { return false; }
    }
}
