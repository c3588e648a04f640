/*
 * Places tags on untagged model elements and rooms in the active view, then moves them apart using
 * a layout computed by a server call. Execute runs Run in a loop that repeats while Ui.Repeat is
 * set, and turns any uncaught exception into Failed. Run first gathers eligible elements by
 * category and asks the user for options and categories. Inside one transaction it then deletes or
 * records existing tags, creates new tags, measures each tag and host in paper millimetres, sends
 * those boxes and the existing annotations to Akun.Hitung, and moves tags and adds leaders from
 * the reply. Per-category Hitung counters and the laporan lines are filled along the way and shown
 * in a table after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Rennovel
{
    // Memasang family tag ke elemen yang belum bertag di view yang terbuka, lalu menata letaknya
    // lewat server supaya tidak saling timpa, dan memberi garis pandu (leader) bila diminta.
    // Semuanya satu transaksi, jadi Ctrl+Z sekali membatalkan seluruhnya.
    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdAutoTag : IExternalCommand
    {
        /// <summary>
        /// These option strings are also the values the dialog returns. Run compares answers
        /// against the same constants, so the wording can change as long as each combo keeps
        /// distinct entries.
        /// </summary>
        const string JUDUL         = "Automatic Tagging";
        const string ADA_BIAR      = "Biarkan, tag elemen yang belum bertag saja";
        const string ADA_ULANG     = "Hapus dan pasang ulang tag kategori terpilih";
        const string PANDU_OTO     = "Otomatis - hanya kalau tag jauh dari elemennya";
        const string PANDU_SELALU  = "Selalu";
        const string PANDU_TIDAK   = "Tidak pernah";

        /// <summary>
        /// BAHU_MM is converted to model feet at the view scale and passed to CmdEnlarge.Pandu.
        /// KISI_MM is sent unchanged to the layout call as "kisi".
        /// </summary>
        const double BAHU_MM   = 4.0;     // mm di kertas
        const double KISI_MM   = 0.5;     // mm di kertas

        /// <summary>
        /// Runs Run repeatedly while Ui.Repeat is true after a pass. It reports Succeeded if any
        /// pass succeeded or anything was written; otherwise it returns the last pass's result.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Collects success across all passes. One committed pass keeps the whole command at
            // Succeeded even if a later repeat is cancelled.
            bool wrote = false;
            Result r = Result.Cancelled;
            Ui.Wrote = false;
            // The gate check happens before Bug.Fitur is set, so a refusal leaves no state behind.
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    // Cleared at the start of each pass, so the loop stops unless something during
                    // the pass sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    // Any exception escaping Run becomes Failed for that pass only.
                    // Kemajuan.Selesai runs whether or not the pass threw.
                    try { r = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(JUDUL, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); r = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    wrote = wrote || r == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Example: pass one commits tags and the user then cancels a repeat. wrote is true, so
            // Succeeded is returned rather than Cancelled.
            return wrote || Ui.Wrote ? Result.Succeeded : r;
        }

        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uid = cd.Application.ActiveUIDocument;
            Document doc = uid.Document;
            View view = doc.ActiveView;

            // Converts between paper millimetres and model feet; Mm and Titik use the same 304.8
            // as a literal.
            const double FT = 304.8;   // mm per kaki

            if (!ViewBisa(view))
            {
                Ui.Error("Buka dulu view denah, RCP, potongan, tampak, atau detail, lalu jalankan lagi dari sana. Tag tidak bisa dipasang di view 3D yang tidak dikunci, sheet, schedule, maupun legend.");
                return Result.Cancelled;
            }

            // Report lines tagged [INFO] or [PERIKSA]. The list is shared with TagBank and shown
            // beside the final table.
            List<string> laporan = new List<string>();
            TagBank bank = new TagBank(doc, laporan);

            // right and up span the view plane; every box and offset below is expressed along
            // these two axes. skala is at least 1, so the divisions in Mm and Titik never divide
            // by zero.
            XYZ right = view.RightDirection, up = view.UpDirection;
            double skala = Math.Max(1, view.Scale);

            // ------------------------------------- elemen-elemen yang sedang dipilih di view ini
            HashSet<long> dipilih = new HashSet<long>();
            // If the selection cannot be read, the set stays empty and the whole view is treated
            // as the target.
            try { foreach (ElementId did in uid.Selection.GetElementIds()) dipilih.Add(Util.Eid(did)); } catch { }

            // ------------------------------------------------- kumpulkan elemen yang layak ditag
            SortedDictionary<string, List<Element>> perKategori = new SortedDictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            // Caches the tag type found for each category name, so TagBank is asked only once per
            // category.
            Dictionary<string, FamilySymbol> tagnya = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            // Categories with no loaded tag type. Checked at the top of the loop, so later
            // elements of such a category skip the lookup.
            SortedSet<string> tanpaTag = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            List<Element> ruangan = new List<Element>();
            int disisih = 0;
            foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements())
            {
                // With a non-empty selection, only selected elements are considered.
                if (dipilih.Count > 0 && !dipilih.Contains(Util.Eid(e.Id))) continue;
                Category ktg = null;
                try { ktg = e.Category; } catch { }
                if (ktg == null || ktg.Id == null) continue;

                // Rooms go to their own list only when their area is above zero; unplaced or
                // zero-area rooms are dropped. The continue keeps rooms out of perKategori.
                if (e is Room) { if (Luas(e) > 0) ruangan.Add(e); continue; }
                if (e is IndependentTag || e is SpatialElement || e is ImportInstance || e is CurveElement) continue;

                // Elements whose category has this id are skipped outright.
                if (Util.Eid(ktg.Id) == -2000500L) continue;
                bool bisaTag = false;
                // Only Model categories are tagged; if reading the type throws, the element is
                // skipped.
                try { bisaTag = ktg.CategoryType == CategoryType.Model; } catch { }
                if (!bisaTag) continue;

                // Elements rejected by CmdEnlarge.Tampak are only counted, for the [INFO] line
                // below.
                if (!CmdEnlarge.Tampak(e, view)) { disisih++; continue; }

                string nm = ktg.Name ?? "";
                if (nm.Length == 0 || tanpaTag.Contains(nm)) continue;
                if (!tagnya.ContainsKey(nm))
                {
                    // A null result marks the category as tagless, so its remaining elements are
                    // skipped at the name check.
                    FamilySymbol tg = bank.TagKategori(ktg);
                    if (tg == null) { tanpaTag.Add(nm); continue; }
                    tagnya[nm] = tg;
                }
                List<Element> daftar;
                if (!perKategori.TryGetValue(nm, out daftar))
                {
                    daftar = new List<Element>();
                    perKategori[nm] = daftar;
                }
                daftar.Add(e);
            }

            // Tag ruangan hanya dipasang di view denah.
            FamilySymbol tipeRoomTag = null;
            string katRuang = null;
            if (ruangan.Count > 0 && view is ViewPlan)
            {
                tipeRoomTag = TipeRoomTag(doc);
                // The first room's category name stands for all rooms in the picker, the counters
                // and the work list.
                try { katRuang = ruangan[0].Category.Name; } catch { }
                if (tipeRoomTag == null && katRuang != null) tanpaTag.Add(katRuang);
            }

            // The picker list holds the element categories plus the room category, which is added
            // only when a room tag type exists. The list is re-sorted after that addition.
            List<string> ada = new List<string>(perKategori.Keys);
            if (tipeRoomTag != null && katRuang != null) ada.Add(katRuang);
            ada.Sort(StringComparer.OrdinalIgnoreCase);

            if (disisih > 0) laporan.Add("[INFO] " + Lang.F("{0} elemen di luar kotak pandang view ini tidak ditag.", disisih));
            if (tanpaTag.Count > 0) laporan.Add("[PERIKSA] " + Lang.F("Kategori tanpa family tag yang termuat, jadi elemennya tidak ditag: {0}. Muat family tag-nya lewat Insert > Load Family, lalu jalankan lagi.", string.Join(", ", tanpaTag.ToArray())));

            // Nothing is taggable; the tagless category names are appended to the error for the
            // user.
            if (ada.Count == 0)
            {
                Ui.Error(Lang.T("Tidak ada elemen di view ini yang bisa ditag: kategorinya belum punya family tag yang termuat, atau view-nya kosong.") + (tanpaTag.Count > 0 ? "\n\n" + string.Join(", ", tanpaTag.ToArray()) : ""));
                return Result.Cancelled;
            }

            // ---------------------------------------------------------- isian dialognya sendiri
            Field[] isian = new Field[7];
            isian[0] = Field.Note(dipilih.Count > 0 ? Lang.F("Yang ditag cuma {0} elemen yang sedang dipilih.", dipilih.Count) : Lang.T("Semua elemen yang tampak di view ini ditag. Pilih elemennya dulu kalau cuma sebagian."));
            isian[1] = Field.Combo("ada", "Tag yang sudah ada", new string[] { ADA_BIAR, ADA_ULANG }, ADA_BIAR);
            isian[2] = Field.Combo("pandu", "Garis pandu (leader)",
                new string[] { PANDU_OTO, PANDU_SELALU, PANDU_TIDAK }, PANDU_OTO);
            isian[3] = Field.ComboEditable("sela", "Jarak tag dari elemen dan tag lain (mm di kertas)", new string[] { "1", "2", "3", "4" }, "2");
            isian[4] = Field.Check("kosong", "Lewati tag yang isinya kosong", false);
            isian[5] = Field.Check("buang", "Hapus tag yang tetap menimpa tag atau teks lain", false);
            isian[6] = Field.Note("Tag ditaruh sedekat mungkin dengan elemennya tanpa menimpa tag, teks, dan dimensi yang sudah ada. View yang padat tetap perlu dirapikan sedikit dengan tangan.");

            // A null answer means the dialog was cancelled; nothing has been written yet.
            Dictionary<string, string> jawab = Ui.Ask(JUDUL, isian);
            if (jawab == null) return Result.Cancelled;

            List<string> pilih = Ui.PickMany(JUDUL, "Kategori yang ditag", ada);
            if (pilih == null || pilih.Count == 0) return Result.Cancelled;
            HashSet<string> punya = new HashSet<string>(pilih, StringComparer.OrdinalIgnoreCase);

            bool ulang = jawab["ada"] == ADA_ULANG;
            // Check fields come back as "1" when ticked.
            bool kosong = jawab["kosong"] == "1";
            bool buang = jawab["buang"] == "1";
            string pandu = jawab["pandu"];
            // Angka is given 2 as its fallback. Any result outside 0 to 50, including NaN, is
            // reset to 2. For example, 75 becomes 2.
            double sela = TagAtur.Angka(jawab["sela"], 2);
            if (!(sela >= 0 && sela <= 50)) sela = 2;
            // Rooms are tagged only if their category was picked and a room tag type exists.
            bool plan = katRuang != null && tipeRoomTag != null && punya.Contains(katRuang);

            // ------------------------------------------------ elemen dari kategori yang dipilih
            HashSet<long> sudah = new HashSet<long>();
            foreach (string k in pilih)
            {
                List<Element> daftar;
                if (!perKategori.TryGetValue(k, out daftar)) continue;
                foreach (Element e in daftar) sudah.Add(Util.Eid(e.Id));
            }
            if (plan) foreach (Element e in ruangan) sudah.Add(Util.Eid(e.Id));

            // ----------------------------------------------------------- memasang (1 transaksi)
            Kemajuan.Mulai(JUDUL);
            // One counter per picked category is created before the transaction, so every later
            // hitung[...] lookup finds an entry.
            Dictionary<string, Hitung> hitung = new Dictionary<string, Hitung>(StringComparer.OrdinalIgnoreCase);
            foreach (string k in pilih)
            {
                Hitung r = new Hitung();
                FamilySymbol s;
                if (tagnya.TryGetValue(k, out s))
                {
                    r.Family = Penuh(s);
                    List<Element> daftar;
                    if (perKategori.TryGetValue(k, out daftar)) r.Elemen = daftar.Count;
                }
                else if (plan && k == katRuang)
                {
                    r.Family = Penuh(tipeRoomTag);
                    r.Elemen = ruangan.Count;
                }
                hitung[k] = r;
            }

            List<Calon> rencana = new List<Calon>();
            int dihapus = 0;
            // A single transaction covers deletes, creation and moves. It is rolled back on any
            // failure and disposed in the finally block.
            Transaction t = new Transaction(doc, "Rennovel - Automatic Tagging");
            try
            {
                t.Start();
            List<string> kuping = new List<string>();
            // kuping is filled during the transaction; its count and contents are reported near
            // the end.
            CmdDoorLegend.Hush(t, kuping);

            Kemajuan.Tahap("Membaca tag yang sudah ada", 0.0, 0.1);
            // hostBertag holds hosts whose existing tag is kept, so they get no new tag. sisih
            // holds annotations kept as layout obstacles. tagHapus holds tags to delete in re-tag
            // mode.
            HashSet<long> hostBertag = new HashSet<long>();
            List<Element> sisih = new List<Element>();
            List<ElementId> tagHapus = new List<ElementId>();

            foreach (Element e in new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements())
            {
                IndependentTag td = e as IndependentTag;
                RoomTag tr = e as RoomTag;
                if (td != null)
                {
                    List<ElementId> tuju = Api.TagHosts(td);
                    bool ikut = false;
                    foreach (ElementId ti in tuju) if (sudah.Contains(Util.Eid(ti))) ikut = true;
                    // In re-tag mode, a tag is deleted if any of its hosts is in a picked
                    // category. It is then neither recorded as tagging its hosts nor kept as an
                    // obstacle, so those hosts are tagged again.
                    if (ulang && ikut != false) { tagHapus.Add(e.Id); continue; }
                    // A kept tag marks all of its hosts as tagged, including hosts outside the
                    // picked categories.
                    foreach (ElementId x in tuju) hostBertag.Add(Util.Eid(x));
                    sisih.Add(e);
                    continue;
                }
                if (tr != null)
                {
                    // Stays -1 if the room cannot be read. -1 is never added to hostBertag, but
                    // the tag is still kept as an obstacle.
                    long host = -1;
                    try { if (tr.Room != null) host = Util.Eid(tr.Room.Id); } catch { }
                    if (ulang && sudah.Contains(host)) { tagHapus.Add(e.Id); continue; }
                    if (host >= 0) hostBertag.Add(host);
                    sisih.Add(e);
                    continue;
                }
                // Room tags were handled above, so this branch only catches other spatial tags,
                // plus text notes and dimensions, which serve purely as obstacles.
                if (e is SpatialElementTag || e is TextNote || e is Dimension) sisih.Add(e);
            }
            // If deletion fails, dihapus stays 0 and the old tags remain.
            if (tagHapus.Count > 0) { try { doc.Delete(tagHapus); dihapus = tagHapus.Count; } catch { } }

            Kemajuan.Tahap("Memasang tag", 0.1, 0.5);
            // Work list in pick order, with rooms appended last under the room category name.
            List<KeyValuePair<Element, string>> tuju2 = new List<KeyValuePair<Element, string>>();
            foreach (string k in pilih)
            {
                List<Element> daftar;
                if (perKategori.TryGetValue(k, out daftar))
                    foreach (Element e in daftar) tuju2.Add(new KeyValuePair<Element, string>(e, k));
            }
            if (plan) foreach (Element e in ruangan) tuju2.Add(new KeyValuePair<Element, string>(e, katRuang));
            List<string> urutan = new List<string>(pilih);

            int ke = 0;
            foreach (KeyValuePair<Element, string> p in tuju2)
            {
                Kemajuan.Langkah(ke++, tuju2.Count);
                Element host = p.Key;
                Hitung h = hitung[p.Value];
                // Already tagged hosts are counted as Sudah and get no new tag.
                if (hostBertag.Contains(Util.Eid(host.Id))) { h.Sudah++; continue; }
                Calon r = new Calon();
                r.Host = host;
                r.Kat = p.Value;
                // Grup is the category's position in the pick order and is sent to the layout call
                // with each tag.
                r.Grup = urutan.IndexOf(p.Value);

                try
                {
                    // Rooms get a room tag at their location point and Jenis 2. If the new tag's
                    // type differs from the chosen room tag type, it is switched; a failed switch
                    // is ignored.
                    if (host is Room)
                    {
                        LocationPoint pr = host.Location as LocationPoint;
                        if (pr == null) continue;
                        r.At = pr.Point;
                        r.Jenis = 2;
                        RoomTag rt = doc.Create.NewRoomTag(new LinkElementId(host.Id), new UV(pr.Point.X, pr.Point.Y), view.Id);
                        if (rt == null) continue;
                        try { if (rt.GetTypeId() != tipeRoomTag.Id) rt.ChangeTypeId(tipeRoomTag.Id); } catch { }
                        r.Tag = rt;
                    }
                    else
                    {
                        // Curve-based hosts get Jenis 1 and are anchored at the curve's midpoint
                        // (normalized parameter 0.5). Other hosts get Jenis 0 and are anchored at
                        // CmdEnlarge.Anchor.
                        LocationCurve sg = host.Location as LocationCurve;
                        r.Jenis = sg != null ? 1 : 0;
                        r.At = sg != null && sg.Curve != null ? sg.Curve.Evaluate(0.5, true) : CmdEnlarge.Anchor(host, view);
                        if (r.At == null) continue;
                        r.Ref = new Reference(host);
                        // The tag type goes through bank.Aktifkan before its id is used to create
                        // the tag.
                        FamilySymbol ft = bank.Aktifkan(tagnya[p.Value]);
                        // Created without a leader and horizontal; leaders are added only after
                        // the layout step.
                        IndependentTag td = Api.NewTag(doc, ft.Id, view.Id, r.Ref, false, TagOrientation.Horizontal, r.At);
                        if (td == null) continue;
                        r.Tag = td;
                    }

                    // Only tags that were actually created reach the measuring stage. An element
                    // that returns early via continue or throws is not counted anywhere.
                    rencana.Add(r);
                }
                catch { /* satu elemen yang menolak ditag tidak menggagalkan semuanya */ }
            }

            // ---------------------------------------------------- hitung kotak tag yang baru

            Kemajuan.Tahap("Mengukur tag", 0.5, 0.6);
            // Regenerates the document so the bounding boxes of the new tags can be read in the
            // measuring loop below.
            doc.Regenerate();
            List<Calon> terpasang = new List<Calon>();
            List<ElementId> buruk = new List<ElementId>();
            int gagalUkur = 0;
            foreach (Calon x in rencana)
            {
                IndependentTag td = x.Tag as IndependentTag;
                if (td != null)
                {
                    string nilai = "";
                    // If reading the text throws, the tag gets "?", so it is not treated as empty.
                    try { nilai = td.TagText ?? ""; } catch { nilai = "?"; }
                    // An empty tag is always counted as Kosong. When the skip option is ticked, it
                    // is also deleted and kept out of the layout.
                    if (nilai.Trim().Length == 0)
                    {
                        hitung[x.Kat].Kosong++;
                        if (kosong) { buruk.Add(td.Id); continue; }
                    }
                }
                // Boxes are arrays of [xmin, xmax, ymin, ymax] in paper mm along right and up, as
                // the width, height and centre arithmetic below relies on.
                double[] kotak = Mm(CmdEnlarge.Flat(Kotak(x.Tag, view), right, up), skala);
                // A room's host box is a zero-size point at the room's location. Other hosts use
                // their own bounding box.
                double[] tuan = x.Jenis == 2 ? Titik(x.At, right, up, skala) : Mm(CmdEnlarge.Flat(Kotak(x.Host, view), right, up), skala);
                // An unmeasurable tag stays at its anchor and is counted as new, but it is not
                // sent to the layout.
                if (kotak == null || tuan == null) { gagalUkur++; hitung[x.Kat].Baru++; }
                else { x.TagMm = kotak; x.HostMm = tuan; terpasang.Add(x); }
            }
            if (buruk.Count > 0) { try { doc.Delete(buruk); } catch { } }
            if (gagalUkur > 0) laporan.Add("[PERIKSA] " + Lang.F("{0} tag tidak terukur kotaknya, jadi dibiarkan di titik pusat elemennya.", gagalUkur));

            // ---------------------------------------------------------------------- tata letak
            Kemajuan.Tahap("Menata letak tag", 0.6, 0.8);
            // Obstacles are the kept annotations only; deleted old tags never entered sisih.
            List<double[]> halang = new List<double[]>();
            foreach (Element e in sisih)
            {
                double[] kotak = Mm(CmdEnlarge.Flat(Kotak(e, view), right, up), skala);
                if (kotak != null) halang.Add(kotak);
            }

            // Every array here follows terpasang's order, and the reply is matched back to it by
            // index. That is why its length must equal n.
            int n = terpasang.Count;
            double[][] kotakHost = new double[n][], ukuranTag = new double[n][];
            int[] jenis = new int[n], grup = new int[n];
            {
                for (int i = 0; i < n; i++)
                {
                    kotakHost[i] = terpasang[i].HostMm;
                    // Example: TagMm {10, 22, 5, 9} gives a size of {12, 4} mm.
                    ukuranTag[i] = new double[] { terpasang[i].TagMm[1] - terpasang[i].TagMm[0], terpasang[i].TagMm[3] - terpasang[i].TagMm[2] };
                    jenis[i] = terpasang[i].Jenis;
                    grup[i] = terpasang[i].Grup;
                }
                Dictionary<string, object> masukan = new Dictionary<string, object>
                {
                    { "host", kotakHost }, { "ukuran", ukuranTag }, { "jenis", jenis }, { "grup", grup },
                    { "halangan", halang }, { "sela", sela }, { "kisi", KISI_MM }
                };
                // The reply must be a list of n entries, each a list of four doubles. Anything
                // else throws HitungGagal, which rolls back the transaction and returns Cancelled.
                List<object> jawaban = Akun.Hitung("tag-atur", masukan, 120000) as List<object>;
                if (jawaban == null || jawaban.Count != kotakHost.Length) throw JawabanTag();
                double[][] pusatBaru = new double[jawaban.Count][];
                for (int i = 0; i < jawaban.Count; i++)
                {
                    List<object> entri = jawaban[i] as List<object>;
                    if (entri == null || entri.Count != 4 || entri.Any(x => !(x is double))) throw JawabanTag();
                    pusatBaru[i] = entri.Cast<double>().ToArray();
                }

                Kemajuan.Tahap("Memindahkan tag", 0.8, 0.98);
                // Example at 1:100: 4 / 304.8 × 100 ≈ 1.312 ft in the model.
                double bahu = BAHU_MM / 304.8 * skala;
                List<ElementId> tagBuang = new List<ElementId>();
                int gagalTag = 0, gagalPandu = 0;
                for (int i = 0; i < n; i++)
                {
                    Kemajuan.Langkah(i, n);
                    Calon c = terpasang[i];
                    Hitung h = hitung[c.Kat];
                    double[] pusat = pusatBaru[i];
                    // The code treats pusat[3] > 0 as a tag that still overlaps. With the delete
                    // option ticked, it is queued for deletion and not moved; otherwise it is
                    // counted as Menimpa and placed anyway.
                    if (pusat[3] > 0)
                    {
                        if (buang) { tagBuang.Add(c.Tag.Id); h.Dibuang++; continue; }
                        h.Menimpa++;
                    }
                    // Baru counts every kept tag, including the overlapping ones.
                    h.Baru++;

                    // Shift from the current centre to the returned centre, converted to model
                    // feet. Example at 1:100: a returned x of 50 mm against a current centre of 40
                    // mm gives 10 / 304.8 × 100 ≈ 3.28 ft.
                    double dx = (pusat[0] - (c.TagMm[0] + c.TagMm[1]) / 2) / FT * skala;
                    double dy = (pusat[1] - (c.TagMm[2] + c.TagMm[3]) / 2) / FT * skala;
                    XYZ dari = right.Multiply(dx).Add(up.Multiply(dy));
                    try
                    {
                        IndependentTag td = c.Tag as IndependentTag;
                        if (td != null)
                        {
                            // kepala is computed even when the shift is negligible, because the
                            // leader code below uses it as the head position.
                            XYZ kepala = td.TagHeadPosition.Add(dari);
                            if (dari.GetLength() > 1e-9) td.TagHeadPosition = kepala;

                            // && binds tighter than ||. So "Selalu" always adds a leader, the
                            // automatic option adds one only when pusat[2] > 0, and "Tidak pernah"
                            // never does.
                            bool pakaiPandu = pandu == PANDU_SELALU || pandu == PANDU_OTO && pusat[2] > 0;
                            if (pakaiPandu)
                            {
                                // Rebuilds the tag's final box around the returned centre,
                                // converted from paper mm to model feet along the view axes.
                                double k = skala / FT;
                                double[] kotakAkhir = new double[]
                                {
                                    (pusat[0] - ukuranTag[i][0] / 2) * k, (pusat[0] + ukuranTag[i][0] / 2) * k,
                                    (pusat[1] - ukuranTag[i][1] / 2) * k, (pusat[1] + ukuranTag[i][1] / 2) * k
                                };
                                // A true result counts a leader for the category. A false result
                                // counts a failed leader for the report.
                                if (CmdEnlarge.Pandu(td, c.Ref, c.At, kotakAkhir, kepala, right, up, bahu)) h.Pandu++;
                                else gagalPandu++;
                            }
                        }
                        else if (dari.GetLength() > 1e-9) ElementTransformUtils.MoveElement(doc, c.Tag.Id, dari);
                    }
                    catch { gagalTag++; }
                }
                // Tags marked as still overlapping are deleted together after the loop; a failed
                // delete is ignored.
                if (tagBuang.Count > 0) { try { doc.Delete(tagBuang); } catch { } }
                if (gagalTag > 0) laporan.Add("[PERIKSA] " + Lang.F("{0} tag menolak dipindahkan, jadi masih di titik pusat elemennya.", gagalTag));
                if (gagalPandu > 0) laporan.Add("[PERIKSA] " + Lang.F("{0} garis pandu tidak dapat dibengkokkan atau dipasang di versi Revit ini.", gagalPandu));
                if (kuping.Count > 0) laporan.Add("[INFO] " + Lang.F("{0} peringatan Revit dijawab sendiri supaya tidak menyela: {1}", kuping.Count, string.Join(" ", kuping.ToArray())));
            }
            Kemajuan.Tahap("Menyimpan perubahan ke model", 0.98, 1.0);
                // Any commit status other than Committed means nothing was saved, and the pass
                // fails.
                if (t.Commit() != TransactionStatus.Committed)
                {
                    Ui.Error("Revit membatalkan pemasangan tag, jadi tidak ada yang berubah.");
                    return Result.Failed;
                }
                // Tells Execute that the model changed, so the command reports success even if a
                // later repeat is cancelled.
                Ui.Wrote = true;
            }
            catch (HitungGagal e)
            {
                // A malformed server reply rolls back everything, including deleted old tags, and
                // is reported as Cancelled rather than Failed.
                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                Ui.Error(e);
                return Result.Cancelled;
            }
            catch (Exception e)
            {
                if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                // The message goes back to Revit through msg as well as being shown.
                msg = e.Message;
                Ui.Error("Gagal, semua perubahan dibatalkan.", e);
                return Result.Failed;
            }
            finally { if (t != null) t.Dispose(); }

            // -------------------------------------------------------------------------- laporan
            List<string[]> tabel = new List<string[]>();
            int tBaru = 0, tSudah = 0, tPandu = 0, tTimpa = 0, tBuang = 0, tKosong = 0;
            foreach (string k in pilih)
            {
                Hitung r = hitung[k];
                tabel.Add(new string[] { k, r.Family, r.Elemen.ToString(), r.Sudah.ToString(), r.Baru.ToString(), r.Pandu.ToString(), r.Kosong.ToString(), r.Menimpa.ToString(), r.Dibuang.ToString() });
                tBaru += r.Baru; tSudah += r.Sudah; tPandu += r.Pandu; tTimpa += r.Menimpa; tBuang += r.Dibuang; tKosong += r.Kosong;
            }

            List<string> info = new List<string>();
            // The scale is shown as a whole number, e.g. 1 : 100.
            info.Add(Lang.F("{0} tag baru dipasang di view '{1}' (skala 1 : {2}).", tBaru, view.Name, (int)skala));
            if (tPandu > 0) info.Add(Lang.F("{0} di antaranya diberi garis pandu karena letaknya jauh dari elemennya.", tPandu));
            if (tSudah > 0) info.Add(Lang.F("{0} elemen sudah bertag, jadi dilewati.", tSudah));
            if (dihapus > 0) info.Add(Lang.F("{0} tag lama dihapus lalu dipasang ulang.", dihapus));
            // Which of the two empty-tag messages appears depends on whether empty tags were
            // deleted or left in place.
            if (tKosong > 0 && kosong) info.Add(Lang.F("{0} tag yang isinya kosong tidak dipasang: parameter yang ditampilkan family tag-nya (biasanya Mark atau Type Mark) belum diisi di elemennya.", tKosong));
            else if (tKosong > 0) info.Add(Lang.F("{0} tag terpasang tetapi isinya masih kosong: parameter yang ditampilkan family tag-nya (biasanya Mark atau Type Mark) belum diisi di elemennya. Begitu diisi, tag-nya ikut terisi sendiri.", tKosong));
            if (tTimpa > 0) info.Add(Lang.F("{0} tag masih menimpa tag atau teks lain - view-nya padat, rapikan dengan tangan.", tTimpa));
            if (tBuang > 0) info.Add(Lang.F("{0} tag yang tetap menimpa tag atau teks lain dihapus.", tBuang));
            info.Add(Lang.T("Semuanya satu transaksi: Ctrl+Z sekali membatalkan seluruhnya."));

            // Column headers follow the field order of each row built above.
            Ui.ShowTable(JUDUL, new string[] { "Kategori", "Family tag", "Elemen", "Sudah bertag", "Tag baru", "Dengan leader", "Kosong", "Masih menimpa", "Dihapus" }, tabel, string.Join(" ", info.ToArray()), laporan, true);
            return Result.Succeeded;
        }

        /// <summary>
        /// Builds the exception thrown for a malformed layout reply; Run catches it as HitungGagal.
        /// </summary>
        static HitungGagal JawabanTag()
        {
            return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }

        // ---------------------------------------------------------------- utilitas

        sealed class Calon
        {
            /// <summary>
            /// One created tag on its way through measuring, layout and moving. Jenis is 0 for an
            /// ordinary host, 1 for a curve host and 2 for a room. HostMm and TagMm are [xmin,
            /// xmax, ymin, ymax] in paper mm. Ref is null for rooms.
            /// </summary>
            public Element Host;
            public Element Tag;
            public Reference Ref;
            public XYZ At;
            public int Jenis, Grup;
            public string Kat;
            public double[] HostMm, TagMm;
        }

        /// <summary>
        /// Accepts only the listed plan, section, elevation and detail view types, and never a
        /// template. Every other view type is rejected.
        /// </summary>
        static bool ViewBisa(View v)
        {
            if (v == null || v.IsTemplate) return false;
            switch (v.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Detail:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns 0 for non-rooms or when reading Area throws, so such rooms are not collected.
        /// </summary>
        static double Luas(Element e)
        {
            try { Room r = e as Room; return r != null ? r.Area : 0; } catch { return 0; }
        }

        /// <summary>
        /// Tries the box as seen in the view first, then falls back to the model box. Returns null
        /// if either call throws.
        /// </summary>
        static BoundingBoxXYZ Kotak(Element e, View v)
        {
            try
            {
                BoundingBoxXYZ a = e.get_BoundingBox(v);
                return a != null ? a : e.get_BoundingBox(null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Converts model feet to paper millimetres. Example: 0.5 ft at 1:50 gives 0.5 × 304.8 / 50
        /// = 3.048 mm. A null input gives null.
        /// </summary>
        static double[] Mm(double[] r, double skala)
        {
            if (r == null) return null;
            double k = 304.8 / skala;
            return new double[] { r[0] * k, r[1] * k, r[2] * k, r[3] * k };
        }

        /// <summary>
        /// Projects a point onto the view axes and returns it as a zero-size box [x, x, y, y] in
        /// paper mm.
        /// </summary>
        static double[] Titik(XYZ p, XYZ right, XYZ up, double skala)
        {
            if (p == null) return null;
            double k = 304.8 / skala;
            double x = p.DotProduct(right) * k, y = p.DotProduct(up) * k;
            return new double[] { x, x, y, y };
        }

        /// <summary>
        /// Uses the document's default room tag type if it resolves to a FamilySymbol. Otherwise it
        /// takes the first loaded room tag symbol, or returns null if there is none or a query
        /// throws.
        /// </summary>
        static FamilySymbol TipeRoomTag(Document doc)
        {
            try
            {
                ElementId baku = doc.GetDefaultFamilyTypeId(new ElementId(BuiltInCategory.OST_RoomTags));
                FamilySymbol s = baku != null && baku != ElementId.InvalidElementId ? doc.GetElement(baku) as FamilySymbol : null;
                if (s != null) return s;
            }
            catch { }
            try { return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_RoomTags).Cast<FamilySymbol>().FirstOrDefault(); }
            catch { return null; }
        }

        /// <summary>
        /// Formats a tag type as "Family : Type" for the table, or "" on null or error.
        /// </summary>
        static string Penuh(FamilySymbol s)
        {
            if (s == null) return "";
            try { return s.FamilyName + " : " + s.Name; } catch { return ""; }
        }

        /// <summary>
        /// Per-category counters for the report. Elemen counts collected elements and Sudah counts
        /// hosts already tagged. Baru counts kept new tags, including unmeasured and overlapping
        /// ones. Kosong counts empty-text tags, Menimpa counts overlapping tags that were kept, and
        /// Dibuang counts overlapping tags that were deleted.
        /// </summary>
        sealed class Hitung
        {
            public int Elemen, Sudah, Baru, Pandu, Kosong, Menimpa, Dibuang;
            public string Family = "";
        }
    }
}
