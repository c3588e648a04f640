/*
 * Creates enlarged drawings for rooms in a Revit model. For each room the user ticks, it makes a
 * floor-plan callout, an optional ceiling callout and a number of sections, optionally tags
 * elements, hides elements that belong to other rooms, and lays the new views out on sheets in a
 * grid. Rooms come from the chosen floor plan itself and from linked models whose room height
 * spans that plan's level. Execute wraps Run in a repeat loop. Run collects choices through a
 * dialog, lists and deletes views from an earlier run when asked to, then makes every model change
 * inside a single transaction that is rolled back on any exception. The static _tf map of linked
 * rooms to link transforms is refilled by Run before Kotak, Poligon and Milik read it. Tag
 * placement ends in Rapi, which pushes covering tags to the nearest drawing edge and spaces them
 * using shifts returned by Akun.Hitung.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Rennovel
{
    /// <summary>
    /// Manual mode lets Run open its own single Transaction, so callouts, sections, tags, sheets
    /// and deletions are committed or undone together.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdEnlarge : IExternalCommand
    {
        /// <summary>
        /// NONE and SKIP are sentinel combo entries compared by plain string equality. TemplateId
        /// maps NONE to InvalidElementId, so no template is applied. SKIP in the ceiling combo
        /// makes rcpPick null, so no ceiling callout is made.
        /// </summary>
        const string NONE = "(NONE - tanpa view template)", SKIP = "(lewati)";
        /// <summary>
        /// These two entries are put ahead of the real sheet labels in the sheet combo. Any other
        /// choice is matched against SheetLabel of existing sheets. SHEET_NO turns sheet placement
        /// off entirely.
        /// </summary>
        const string SHEET_NEW = "(buat sheet baru)", SHEET_NO = "(jangan tempel ke sheet)";
        /// <summary>
        /// NewSheet gives every new sheet this name first. Judul falls back to it when the
        /// generated room-based title is rejected.
        /// </summary>
        const string SHEET_NAME = "ENLARGE PLAN, CEILING, SECTION";
        /// <summary>
        /// KeynoteLegend tries to give this name to each new keynote legend it creates. A failure
        /// to set the name is ignored.
        /// </summary>
        const string KS_NAME = "Keynote Legend - Enlarge";
        /// <summary>
        /// Choosing this entry leaves kop null. Place then takes the title block type from
        /// TitleBlockType, which uses the starting sheet or the first title block type in the
        /// model.
        /// </summary>
        const string KOP_IKUT = "(ikut sheet awal)";
        // lebar kolom kode dan kolom keterangan tabel keynote
        const double LEGEND_KEY_MM = 22;
        /// <summary>
        /// Kolom gives this width to the last visible legend column and LEGEND_KEY_MM to the
        /// others. LegendW falls back to their 90 mm sum when the widths cannot be read.
        /// </summary>
        const double LEGEND_TEXT_MM = 68;
        /// <summary>
        /// Area insets the usable sheet region by PAD_MM on every side. Place uses GAP_MM as the
        /// slack a viewport must leave inside its cell, and PlaceLegend grows the legend box by
        /// GAP_MM on each side.
        /// </summary>
        const double PAD_MM = 12, GAP_MM = 8;     // jarak gambar dari kop, antar sel

        /// <summary>
        /// These are only presets, because both scale combos are editable. EnlargeName.ParseScale
        /// decides what is accepted, and a negative result makes Run show the dialog again.
        /// </summary>
        static readonly string[] SKALA = new string[] { "1 : 1", "1 : 2", "1 : 5", "1 : 10", "1 : 20",
            "1 : 25", "1 : 50", "1 : 75", "1 : 100", "1 : 125", "1 : 150", "1 : 200", "1 : 250", "1 : 500", "1 : 1000" };

        // ruang link -> transformasinya. Ditaruh di kamus agar tidak ikut
        // menggembungkan tanda tangan semua metode di bawah ini
        static readonly Dictionary<Room, Transform> _tf = new Dictionary<Room, Transform>();

        const int SKALA_MIN = 1, SKALA_MAX = 24000;
        /// <summary>
        /// Lengths are in millimetres and are divided by 304.8 into Revit's internal feet, so
        /// MARGIN_MM is about 1.64 ft. The margin grows callout rectangles and section widths and
        /// is added to the section far distance. DEPTH_MM is the half-depth of the section box, and
        /// HEAD_MM is added above the room top. The last three are paper distances that Rapi
        /// multiplies by the view scale.
        /// </summary>
        const double MARGIN_MM = 500, DEPTH_MM = 3000, HEAD_MM = 300, GAP_TAG_MM = 2, GAP_DRAW_MM = 3, SHOULDER_MM = 5;

        /// <summary>
        /// The gate check can refuse the command before anything runs. Afterwards the result is
        /// Succeeded when any pass succeeded or anything was committed (Ui.Wrote); otherwise it is
        /// the last pass's result. For example, a first pass that succeeds followed by a cancelled
        /// second pass still reports Succeeded.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result result;
            bool ok = false;
            // Ui.Wrote is reset here so the final check reflects only this invocation of the
            // command.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Enlarge and Detail Drawing Automation", true)) return Result.Cancelled;
            Bug.Fitur = "Enlarge and Detail Drawing Automation";
            try
            {
                do
                {
                    // Repeat is cleared at the start of each pass, so the loop ends unless
                    // something during the pass sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    // The inner try keeps an exception in one pass from escaping: it is reported,
                    // that pass counts as Failed, and the loop can still repeat. The finally
                    // closes the progress display on every pass.
                    try { result = Run(cd, ref msg, els); }
                    catch (Exception ex)
                    {
                        Bug.Galat("Enlarge and Detail Drawing Automation", ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan."); result = Result.Failed;
                    }
                    finally { Kemajuan.Selesai(); }
                    // ok accumulates with |=, so one successful pass is enough for the final
                    // Succeeded.
                    ok |= result == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            return ok || Ui.Wrote ? Result.Succeeded : result;
        }

        /// <summary>
        /// The work runs in a fixed order: gather choices from the model, ask the user (repeating
        /// on invalid input), read the title block frame, list and close earlier results, then
        /// delete, create and place everything in one transaction. Finally a result table is shown.
        /// </summary>
        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uiDoc = cd.Application.ActiveUIDocument;
            // Without an active project document there is no model to work on, so the command is
            // cancelled.
            if (uiDoc == null || uiDoc.Document == null) { Ui.Error("Buka dulu sebuah proyek Revit."); return Result.Cancelled; }
            Document doc = uiDoc.Document;

            List<string> log = new List<string>();
            log.Add(Util.Banner(doc));

            List<ViewPlan> plans = new List<ViewPlan>(), ceilings = new List<ViewPlan>();
            // Templates are skipped, and so are views whose names EnlargeName.Mine recognises, so
            // views generated by this command are never offered as a callout source.
            foreach (ViewPlan vp in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>())
            {
                if (vp.IsTemplate) continue;
                if (EnlargeName.Mine(SafeName(vp))) continue;
                if (vp.ViewType == ViewType.FloorPlan) plans.Add(vp);
                else if (vp.ViewType == ViewType.CeilingPlan) ceilings.Add(vp);
            }
            // Ordinal sorting by name gives a stable combo order. plans[0] becomes the dialog
            // default.
            plans.Sort((a, b) => Cmp(a, b));
            ceilings.Sort((a, b) => Cmp(a, b));

            // The dialog uses plans[0] as its default, so at least one floor plan is required
            // before it can be built.
            if (plans.Count == 0) { Ui.Error("Model ini belum punya satu pun floor plan, jadi callout denahnya belum bisa dibuat. Buat dulu satu plan view."); return Result.Cancelled; }

            List<ViewFamilyType> secTypes = new List<ViewFamilyType>();
            foreach (ViewFamilyType ft in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                if (ft.ViewFamily == ViewFamily.Section) secTypes.Add(ft);
            // The first section type after ordinal sorting is the default. It is also the fallback
            // at the point where secPick is resolved.
            secTypes.Sort((a, b) => string.Compare(SafeName(a), SafeName(b), StringComparison.Ordinal));

            if (secTypes.Count == 0) { Ui.Error("Model ini belum punya jenis view Section, jadi potongannya belum bisa dibuat. Tambahkan satu lewat Manage > Object Styles atau salin dari templat proyek."); return Result.Cancelled; }

            List<ViewSheet> sheets = new List<ViewSheet>();
            // The sheets are sorted by the same SheetLabel text that the user's choice is later
            // matched against.
            foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()) if (!s.IsTemplate) sheets.Add(s);
            sheets.Sort((a, b) => string.Compare(SheetLabel(a), SheetLabel(b), StringComparison.Ordinal));
            List<string> sheetList = new List<string>();
            sheetList.Add(SHEET_NEW);
            sheetList.Add(SHEET_NO);
            foreach (ViewSheet s in sheets) sheetList.Add(SheetLabel(s));

            List<FamilySymbol> kops = new List<FamilySymbol>();
            // Title block types are listed as "Family : Type" through KopLabel, which is also used
            // to find the chosen type again.
            foreach (FamilySymbol s in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>()) kops.Add(s);
            kops.Sort((a, b) => string.Compare(KopLabel(a), KopLabel(b), StringComparison.Ordinal));
            List<string> kopList = new List<string>();
            kopList.Add(KOP_IKUT);
            foreach (FamilySymbol s in kops) kopList.Add(KopLabel(s));

            List<string> secNames = new List<string>();
            foreach (ViewFamilyType ft in secTypes) secNames.Add(SafeName(ft));
            // Each list starts with NONE, so index 0 exists even when the model has no templates
            // of that view type.
            List<string> tplPlan = TemplateNames(doc, ViewType.FloorPlan);
            List<string> tplC = TemplateNames(doc, ViewType.CeilingPlan);
            List<string> tplS = TemplateNames(doc, ViewType.Section);
            List<string> rcps = new List<string>();
            rcps.Add(SKIP);
            foreach (ViewPlan v in ceilings) rcps.Add(v.Name);

            ViewPlan planPick = null, rcpPick = null; ViewFamilyType secPick = null;
            // These defaults are always overwritten when the dialog succeeds. They exist only so
            // the variables are assigned.
            int nx = 1, ny = 1, skC = 50, skS = 50, kol = 2, bar = 3;
            ElementId tplP = ElementId.InvalidElementId, tplC2 = ElementId.InvalidElementId, tplS2 = ElementId.InvalidElementId;
            bool key = true, clean = true, flip = false, repl = true;
            string sheetChoice = SHEET_NEW, kopChoice = KOP_IKUT;
            string sheetNo = "";

            List<Room> leftRooms = null;
            List<string> items = null, pick = null;
            // Every validation failure shows an error and continues, which rebuilds the dialog
            // from its literal defaults. A null result from Ask or PickMany returns Cancelled.
            while (true)
            {
                Dictionary<string, string> opt = Ui.Ask("Enlarge and Detail Drawing Automation", new Field[]{
                    Field.Combo("plan", "Denah sumber callout", Names(plans), plans[0].Name),
                    Field.Combo("rcp", "Reflected ceiling plan sumber callout", rcps.ToArray(), rcps[0]),
                    Field.Combo("secType", "Jenis view section", secNames.ToArray(), secNames[0]),
                    Field.Text("nx", "Berapa section arah X", "1"),
                    Field.Text("ny", "Berapa section arah Y", "1"),
                    Field.ComboEditable("skalaC", "Skala callout", SKALA, "1 : 50"),
                    Field.ComboEditable("skalaS", "Skala section", SKALA, "1 : 50"),
                    Field.Combo("tplC", "View template callout denah", tplPlan.ToArray(), tplPlan[0]),
                    Field.Combo("tplR", "View template callout ceiling", tplC.ToArray(), tplC[0]),
                    Field.Combo("tplS", "View template section", tplS.ToArray(), tplS[0]),
                    Field.Combo("sheet", "Taruh di sheet", sheetList.ToArray(), sheetList[0]),
                    Field.Combo("kop", "Jenis kop untuk sheet baru", kopList.ToArray(), kopList[0]),
                    Field.Text("nomor", "Nomor sheet baru dimulai dari", ""),
                    Field.Text("kol", "Kolom gambar per sheet", "2"),
                    Field.Text("bar", "Baris gambar per sheet", "3"),
                    Field.Check("keynote", "Pasang keynote di tiap view", true),
                    Field.Check("bersih", "Sembunyikan yang bukan milik ruangnya", true),
                    Field.Check("balik", "Balikkan arah pandang section", false),
                    Field.Check("timpa", "Timpa hasil jalan sebelumnya", true),
                    Field.Note("Untuk tiap ruang yang kamu pilih dibuatkan satu callout denah, satu callout ceiling, dan section sebanyak angka di atas. MENGUBAH MODEL."),
                    Field.Note("Pintu, jendela, dan curtain wall ditandai TAG kategorinya sendiri supaya nomor dan nama tipenya ikut tampil. Elemen lain memakai keynote, dan hanya yang parameter Keynote-nya sudah terisi."),
                    Field.Note("Garis pandu tidak lagi ditanya: tag yang menutupi gambar digeser ke tepi terdekat lalu diberi garis pandu bersiku, dan tag yang sudah lega dibiarkan tanpa garis pandu."),
                    Field.Note("Elemen milik ruang lain disembunyikan di tiap gambar, dan di potongan tanda potongan lain ikut disembunyikan. Jadi gambar toilet cuma berisi toilet. Reveal Hidden Elements mengembalikannya."),
                    Field.Note("Potongan pertama selalu lewat tengah ruang; potongan berikutnya berselang-seling ke kanan dan ke kiri, dan tidak ada yang jatuh di luar ruangnya."),
                    Field.Note("Di sheet, section mengisi kisi dari kiri atas, lalu callout denah dan callout ceiling menutup di belakangnya. Tabel keynote berdiri di kolom kanan. Yang tidak muat pindah ke sheet berikutnya dengan tata letak yang sama."),
                    Field.Note("Nomor sheet awal boleh dikosongkan - kalau kosong, Revit yang menomori sendiri. Kalau diisi, sheet berikutnya melanjutkan nomornya, dan nomor yang sudah dipakai sheet lain dilewati."),
                    Field.Note("Menimpa berarti callout, section, sheet, dan tabel keynote buatan fitur ini pada jalan sebelumnya DIHAPUS lebih dulu. Yang kamu buat sendiri tidak tersentuh, dan tiap penghapusan tercatat."),
                    Field.Note("Section arah X memandang melintang ruang, arah Y memandang membujur. Kalau arah pandangnya terbalik dari kebiasaanmu, centang pilihan pembalik di atas."),
                });
                if (opt == null) return Result.Cancelled;
                // Views are looked up by name, so the first plan with a matching name wins.
                planPick = plans.FirstOrDefault(v => v.Name == opt["plan"]);
                if (planPick == null) { Ui.Error("Denah sumbernya tidak ditemukan lagi."); continue; }
                rcpPick = opt["rcp"] == SKIP ? null : ceilings.FirstOrDefault(v => v.Name == opt["rcp"]);
                // If the chosen name no longer matches, the first section type is used instead of
                // failing.
                secPick = secTypes.FirstOrDefault(ft => SafeName(ft) == opt["secType"]) ?? secTypes[0];
                // A negative count means the text was rejected. The error message states the
                // accepted range of 0 to 20.
                nx = EnlargeName.ParseCount(opt["nx"]); ny = EnlargeName.ParseCount(opt["ny"]);
                if (nx < 0 || ny < 0)
                { Ui.Error("Jumlah section harus berupa angka 0 sampai 20."); continue; }
                kol = EnlargeName.ParseGrid(opt["kol"]); bar = EnlargeName.ParseGrid(opt["bar"]);
                if (kol < 1 || bar < 1)
                { Ui.Error("Kolom dan baris gambar per sheet harus angka 1 sampai 6."); continue; }
                // A negative scale means the input was rejected. Both plain denominators and the
                // "1 : n" form pass through the same parser.
                skC = EnlargeName.ParseScale(opt["skalaC"]); skS = EnlargeName.ParseScale(opt["skalaS"]);
                if (skC < 0 || skS < 0)
                { Ui.Error("Skala ditulis sebagai \"1 : 50\" atau cukup angka penyebutnya saja, antara 1 dan 24000."); continue; }
                // Template names are turned back into ids per view type. An unmatched name yields
                // InvalidElementId, so no template is applied.
                tplP = TemplateId(doc, ViewType.FloorPlan, opt["tplC"]); tplC2 = TemplateId(doc, ViewType.CeilingPlan, opt["tplR"]); tplS2 = TemplateId(doc, ViewType.Section, opt["tplS"]);
                key = opt["keynote"] == "1"; clean = opt["bersih"] == "1"; flip = opt["balik"] == "1";
                sheetChoice = opt["sheet"]; kopChoice = opt["kop"]; repl = opt["timpa"] == "1";
                // A null result means rejected input. An empty string means the user left it
                // blank, and Revit's own numbering is kept.
                sheetNo = EnlargeName.ParseSheetNo(opt["nomor"]);
                if (sheetNo == null) { Ui.Error("Nomor sheet awal harus memuat angka, misalnya \"A201\" atau \"A101.1\", supaya sheet berikutnya bisa melanjutkannya. Kosongkan saja kalau mau Revit yang menomori."); continue; }

                // ruang di denah itu sendiri, lalu ruang dari link yang
                // lantainya dipotong oleh level denah tersebut
                leftRooms = new List<Room>();
                // Only rooms that plan's collector can see are taken. Area > 0 drops rooms that
                // are unplaced or have no enclosed area.
                foreach (Element el in new FilteredElementCollector(doc, planPick.Id).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                {
                    Room rm = el as Room;
                    if (rm != null && rm.Area > 0) leftRooms.Add(rm);
                }
                // _tf is cleared on every pass of the dialog loop, so transforms from an earlier
                // pass or run cannot leak into this selection.
                _tf.Clear();
                // If the plan has no GenLevel or reading it throws, lvlOk stays false and every
                // linked room is skipped.
                double lvlElev = 0; bool lvlOk = false;
                try { if (planPick.GenLevel != null) { lvlElev = planPick.GenLevel.ProjectElevation; lvlOk = true; } }
                catch { }
                foreach (KeyValuePair<Room, Transform> kv in RoomRef.LinkRooms(doc))
                {
                    Room rm = kv.Key;
                    if (lvlOk && rm.Area > 0)
                    {
                        // The transform is stored before Kotak is called, so Kotak returns the
                        // room's box in host coordinates. A room is kept when the level lies in
                        // [Min.Z - 0.5 ft, Max.Z); otherwise its entry is removed again. For a box
                        // spanning Z 0 to 10, a level at -0.3 passes and a level at 10 fails.
                        _tf[rm] = kv.Value;
                        BoundingBoxXYZ bb = Kotak(rm);
                        if (bb != null && lvlElev >= bb.Min.Z - 0.5 && lvlElev < bb.Max.Z) leftRooms.Add(rm);
                        else _tf.Remove(rm);
                    }
                }
                if (leftRooms.Count == 0)
                { Ui.Error("Denah itu tidak memuat satu pun ruang yang sudah terpasang, juga di link-nya. Pastikan ruangnya ada dan terlihat di denah tersebut."); continue; }
                // Rooms are ordered by their Tag text, which is also the label shown in the pick
                // list.
                leftRooms.Sort((a, b) => string.Compare(Tag(a), Tag(b), StringComparison.Ordinal));

                items = new List<string>();
                // items is kept parallel to leftRooms: index i of one describes index i of the
                // other. The "(link)" suffix marks rooms that have a transform entry.
                foreach (Room rm in leftRooms) items.Add(_tf.ContainsKey(rm) ? Tag(rm) + " (link)" : Tag(rm));
                pick = Ui.PickMany("Enlarge and Detail Drawing Automation", "Ruang yang akan digambar", items);
                if (pick == null) return Result.Cancelled;
                if (pick.Count != 0) break;
                Ui.Error("Belum ada ruang yang dicentang.");
            }

            List<Room> rooms = new List<Room>();
            // Selection is matched by label, so rooms sharing identical label text are included
            // together when that label is ticked.
            for (int i = 0; i < leftRooms.Count; i++) if (pick.Contains(items[i])) rooms.Add(leftRooms[i]);

            TagBank bank = null;
            if (key)
            {
                // The TagBank is built only when tagging is requested. Even without a keynote tag
                // type it is still used for door, window and curtain wall tags.
                bank = new TagBank(doc, log);
                if (!bank.AdaKeynote) log.Add("[PERIKSA] Tidak ada tipe Keynote Tag di model ini, jadi elemen selain pintu, jendela, dan curtain wall dilewati. Muat dulu family keynote tag lewat Insert > Load Family.");
            }
            FamilySymbol kop = kopChoice == KOP_IKUT ? null : kops.FirstOrDefault(s => KopLabel(s) == kopChoice);
            ViewSheet sheetPick = null;
            if (sheetChoice != SHEET_NEW && sheetChoice != SHEET_NO)
                sheetPick = sheets.FirstOrDefault(s => SheetLabel(s) == sheetChoice);
            bool toSheet = sheetChoice != SHEET_NO;

            Kemajuan.Mulai("Enlarge and Detail Drawing Automation");
            Kemajuan.Tahap("Membaca bingkai kop", 0.00, 0.04);
            // The frame is read before the transaction. It yields [left, right, top, bottom]
            // fractions of the paper, or all zeros when no frame is known.
            double[] frame = FrameOf(doc, kop, sheetPick, log);

            Kemajuan.Tahap("Membersihkan hasil jalan sebelumnya", 0.04, 0.08);
            List<string> nomorLama = new List<string>();
            // Earlier results are listed only when overwriting is chosen. nomorLama receives the
            // old sheet numbers so that new sheets can take them over in Place.
            List<ElementId> olds = repl ? OldStuff(doc, nomorLama, log) : new List<ElementId>();
            if (olds.Count > 0)
            {
                // The ids are converted to numeric form for CmdDoorLegend.CloseViews. This happens
                // before the transaction, and a failure here is only logged.
                HashSet<long> ms = new HashSet<long>();
                foreach (ElementId i in olds) ms.Add(Util.Eid(i));
                try { CmdDoorLegend.CloseViews(uiDoc, doc, ms); }
                catch (Exception ex) { log.Add("[PERIKSA] Tab lama tidak dapat ditutup: " + ex.Message); }
            }

            // placing, ownerRoom and ownerLevel are parallel lists with one entry per created
            // view. Place reads owner[r] for views[r], so the three lists must stay aligned.
            List<string[]> rows = new List<string[]>();
            List<ElementId> placing = new List<ElementId>();
            List<string> ownerRoom = new List<string>();
            List<string> ownerLevel = new List<string>();
            int totCallout = 0, totSec = 0, totKey = 0, sheetsUsed = 0, swept = 0;

            using (Transaction tr = new Transaction(doc, "Rennovel - Enlarge & Detail"))
            {
                try
                {
                    tr.Start();
                    // Deletion runs inside the transaction, so a later failure also restores the
                    // old results.
                    swept = Sweep(doc, olds, log);
                    Kemajuan.Pastikan("Enlarge and Detail Drawing Automation");
                    Kemajuan.Tahap("Membuat callout, section, dan keynote tiap ruang", 0.08, 0.75);
                    int n1 = 0;
                    foreach (Room rm in rooms)
                    {
                        Kemajuan.Langkah(n1++, rooms.Count);
                        string name = Tag(rm);
                        BoundingBoxXYZ bb = Kotak(rm);
                        if (bb == null)
                        {
                            rows.Add(new[] { name, "-", "-", "-", Lang.T("Batas ruangnya tidak terbaca") });
                            continue;
                        }
                        // The callout rectangle is the room's box grown by 500 mm in X and Y, with
                        // its Z range unchanged.
                        double margin = MARGIN_MM / 304.8;
                        XYZ p1 = new XYZ(bb.Min.X - margin, bb.Min.Y - margin, bb.Min.Z);
                        XYZ p2 = new XYZ(bb.Max.X + margin, bb.Max.Y + margin, bb.Max.Z);
                        int views = 0, sections = 0, keys = 0, noSec = 0;
                        string why = "";
                        List<ElementId> made = new List<ElementId>();

                        sections += Sections(doc, rm, bb, nx, true, flip, skS, tplS2, secPick, name, key ? bank : null, log, ref keys, made, ref noSec, nx + ny, clean);
                        sections += Sections(doc, rm, bb, ny, false, flip, skS, tplS2, secPick, name, key ? bank : null, log, ref keys, made, ref noSec, nx + ny, clean);

                        // The text in why is overwritten by the most recent failure, so the result
                        // row shows only the last reason.
                        View v1 = MakeCallout(doc, planPick, p1, p2, name + " - Enlarge", skC, tplP, log, ref why);
                        if (v1 != null)
                        {
                            // Cleaning happens before tagging, so Tampak, which checks IsHidden,
                            // skips the elements just hidden and they get no tags.
                            views++; made.Add(v1.Id); if (clean) Bersihkan(doc, v1, rm, false, log);
                            if (key) keys += Keynotes(doc, v1, rm, bank, log);
                        }
                        if (rcpPick != null)
                        {
                            View v2 = MakeCallout(doc, rcpPick, p1, p2, name + " - RCP Enlarge", skC, tplC2, log, ref why);
                            if (v2 != null)
                            {
                                views++; made.Add(v2.Id); if (clean) Bersihkan(doc, v2, rm, false, log);
                                if (key) keys += Keynotes(doc, v2, rm, bank, log);
                            }
                        }
                        placing.AddRange(made);

                        // Linked rooms take the level name of the source plan, while host rooms
                        // use Util.LevelName. The name feeds the sheet title built in Judul.
                        string lvl = _tf.ContainsKey(rm) ? planPick.GenLevel.Name : Util.LevelName(rm, doc);
                        // One owner entry is added per view made for this room, which keeps the
                        // lists parallel to placing.
                        for (int i = 0; i < made.Count; i++)
                        {
                            ownerRoom.Add(RoomName(rm));
                            ownerLevel.Add(lvl);
                        }
                        totCallout += views; totSec += sections; totKey += keys;
                        rows.Add(new[] { name,
                            views.ToString(CultureInfo.InvariantCulture),
                            sections.ToString(CultureInfo.InvariantCulture),
                            keys.ToString(CultureInfo.InvariantCulture),
                            why.Length > 0 ? why : Lang.T("Selesai") });
                    }

                    Kemajuan.Tahap("Menata gambar di sheet", 0.75, 0.97);
                    // Place runs only when sheet placement is wanted and at least one view was
                    // created. Its return value is the number of sheets used.
                    if (toSheet && placing.Count > 0)
                        sheetsUsed = Place(doc, placing, ownerRoom, ownerLevel, sheetPick, kop, kol, bar, key, frame, sheetNo, nomorLama, log);
                    // Ui.Wrote is set only after a successful commit, so Execute can report
                    // success even when a later pass is cancelled.
                    tr.Commit();
                    Ui.Wrote = true;
                }
                catch (Exception ex)
                {
                    // Any exception escaping the steps above rolls back everything in this run,
                    // including the deletions made by Sweep.
                    if (tr.HasStarted() && !tr.HasEnded()) tr.RollBack();
                    msg = ex.Message;
                    Ui.Error("Gagal, semua perubahan dibatalkan.", ex);
                    return Result.Failed;
                }
            }

            // Zero counts for keynotes, sheets and overwritten results are left out of the summary
            // line.
            List<string> done = new List<string>();
            done.Add(Lang.F("{0} ruang digambar.", rooms.Count));
            done.Add(Lang.F("{0} callout dan {1} section dibuat.", totCallout, totSec));
            if (totKey > 0) done.Add(Lang.F("{0} keynote dipasang.", totKey));
            if (sheetsUsed > 0) done.Add(Lang.F("Ditempel di {0} sheet.", sheetsUsed));
            if (swept > 0) done.Add(Lang.F("{0} hasil jalan sebelumnya ditimpa.", swept));
            string[] names = new[] { "Ruang", "Callout", "Section", "Keynote", "Hasil" };
            Ui.ShowTable("Enlarge and Detail Drawing Automation", names, rows, string.Join("  ", done.ToArray()), log);
            return Result.Succeeded;
        }

        /// <summary>
        /// Views fill a cols × rowsPer grid row by row from the top-left cell. slot starts at
        /// cells, which forces a sheet to be opened for the first view. Each time the grid is full,
        /// the previous sheet is titled, the next sheet is opened (the user's starting sheet first,
        /// then new ones), its usable area is measured, and the keynote legend is placed at its top
        /// right. Cells the legend overlaps are marked taken. Returns the number of sheets opened.
        /// </summary>
        static int Place(Document doc, List<ElementId> views, List<string> owner, List<string> ownerLvl, ViewSheet start, FamilySymbol kop, int cols, int rowsPer, bool wantKey, double[] frame, string sheetNo, List<string> nomorLama, List<string> log)
        {
            ElementId tbId = kop == null ? TitleBlockType(doc, start) : kop.Id;
            ViewSchedule legend = wantKey ? KeynoteLegend(doc, log) : null;
            double gap = GAP_MM / 304.8;
            // Math.Max guards the array size. The parsed grid values are already checked to be at
            // least 1.
            int cells = Math.Max(1, cols * rowsPer);
            int used = 0, cramped = 0;
            ViewSheet sheet = null;
            double uMin = 0, vMin = 0, uMax = 0, vMax = 0, cellW = 0, cellH = 0;
            bool[] taken = new bool[cells];
            int slot = cells;
            List<string> titleRooms = new List<string>(), titleLevels = new List<string>();

            for (int r = 0; r < views.Count; r++)
            {
                Kemajuan.Langkah(r, views.Count);
                while (slot < cells && taken[slot]) slot++;
                if (slot >= cells)
                {
                    Judul(sheet, titleRooms, titleLevels);
                    titleRooms = new List<string>(); titleLevels = new List<string>();
                    // Only the first sheet can be the user's existing sheet. Every later sheet is
                    // new.
                    bool reuse = used == 0 && start != null;
                    // oldNo is read before Nomor removes an entry. With one old number and two
                    // sheets needed, the first sheet takes the old number without advancing
                    // sheetNo, and the second sheet takes sheetNo and advances it.
                    bool oldNo = nomorLama != null && nomorLama.Count > 0;
                    sheet = reuse ? start : NewSheet(doc, tbId, Nomor(nomorLama, sheetNo, log), log);
                    if (sheet == null) break;
                    used++;
                    // sheet pilihan pengguna tidak diganti namanya
                    if (reuse) { titleRooms = null; titleLevels = null; }
                    // The next number is derived from the number actually assigned, which Number
                    // may have pushed past taken numbers. If NextNumber gives null, sheetNo
                    // becomes empty and later sheets keep Revit's automatic numbers.
                    if (!reuse && !oldNo && sheetNo.Length > 0) sheetNo = EnlargeName.NextNumber(sheet.SheetNumber) ?? "";
                    if (!Area(sheet, frame, out uMin, out vMin, out uMax, out vMax))
                    {
                        log.Add("[PERIKSA] Ukuran sheet tidak terbaca, penempelan dihentikan.");
                        break;
                    }
                    // Each cell is an equal share of the usable area. For example, 700 × 450 mm
                    // with 2 columns and 3 rows gives cells of 350 × 150 mm.
                    cellW = (uMax - uMin) / cols;
                    cellH = (vMax - vMin) / rowsPer;
                    taken = new bool[cells];
                    if (legend != null)
                    {
                        double[] box = PlaceLegend(doc, sheet, legend, uMin, vMin, uMax, vMax, log);
                        if (box != null)
                        {
                            // Cell c lies in column c % cols and row c / cols counted from the
                            // top. It is taken when it strictly overlaps the legend box, which is
                            // ordered [uMin, uMax, vMin, vMax].
                            for (int c = 0; c < cells; c++)
                            {
                                double left = uMin + cellW * (c % cols), right = left + cellW;
                                double top = vMax - cellH * (c / cols), bottom = top - cellH;
                                taken[c] = box[1] > left && box[0] < right && box[3] > bottom && box[2] < top;
                            }
                        }
                    }
                    slot = 0;
                    while (slot < cells && taken[slot]) slot++;
                    // When the legend covers every cell, nothing can be placed and placement
                    // stops.
                    if (slot >= cells)
                    {
                        log.Add("[PERIKSA] Tabel keynote menutupi seluruh kisi gambar di sheet '" + SheetLabel(sheet) + "'. Tambah kolom atau baris per sheet, atau pakai kertas yang lebih besar.");
                        break;
                    }
                }

                // The cell centre is computed from the slot. With 2 columns, slot 3 is row 1,
                // column 1, so its centre is 1.5 cell widths from the left and 1.5 cell heights
                // below the top.
                int row = slot / cols, col = slot % cols;
                XYZ center = new XYZ(uMin + cellW * (col + 0.5), vMax - cellH * (row + 0.5), 0);
                slot++;
                Viewport vp;
                try
                {
                    // A rejected view is skipped, but its slot has already been consumed, so that
                    // cell stays empty.
                    if (!Viewport.CanAddViewToSheet(doc, sheet.Id, views[r])) continue;
                    vp = Viewport.Create(doc, sheet.Id, views[r], center);
                }
                catch (Exception ex)
                {
                    log.Add("[PERIKSA] Satu view tidak dapat ditempel ke sheet: " + ex.Message);
                    continue;
                }
                if (vp == null) continue;
                // Only views actually placed contribute their room and level to the sheet title.
                if (titleRooms != null && r < owner.Count) titleRooms.Add(owner[r]);
                if (titleLevels != null && r < ownerLvl.Count) titleLevels.Add(ownerLvl[r]);
                // The viewport box is re-centred on the cell centre after creation. A failure is
                // only logged.
                try { vp.SetBoxCenter(center); }
                catch (Exception ex) { log.Add("[PERIKSA] Letak satu gambar tidak dapat disetel: " + ex.Message); }
                // Regenerating first lets GetBoxOutline report the viewport's current size.
                doc.Regenerate();
                double w, h;
                // A viewport larger than its cell minus the 8 mm gap is counted and logged with
                // its size, but it is not resized or moved.
                if (Size(vp, out w, out h) && (w > cellW - gap || h > cellH - gap))
                {
                    cramped++;
                    log.Add("[PERIKSA] " + ViewName(doc, views[r]) + ": gambar " + Mm(w) + " x " + Mm(h) + " mm, sel cuma " + Mm(cellW - gap) + " x " + Mm(cellH - gap) + " mm.");
                }
            }
            // The last sheet is titled here because the loop only titles the previous sheet when
            // it opens a new one.
            Judul(sheet, titleRooms, titleLevels);
            if (cramped > 0)
                log.Add("[PERIKSA] " + cramped + " gambar lebih besar daripada selnya, jadi bisa bertindih. Kecilkan skalanya, atau kurangi kolom/baris per sheet supaya tiap sel melebar. Ukuran tiap yang sesak ada di baris-baris di atas.");
            return used;
        }

        /// <summary>
        /// Old numbers are handed out front first, in the ordinal order OldStuff sorted them into.
        /// Each is removed as it is used, and sheetNo is returned once they run out.
        /// </summary>
        static string Nomor(List<string> lama, string sheetNo, List<string> log)
        {
            if (lama != null && lama.Count > 0)
            {
                string no = lama[0];
                lama.RemoveAt(0);
                log.Add("[INFO] Sheet ini memakai ulang nomor lama '" + no + "'.");
                return no;
            }
            return sheetNo;
        }

        /// <summary>
        /// Nothing happens for a null sheet, for the reused user sheet (null lists) or when no
        /// views were placed. If the generated title is rejected, the fixed SHEET_NAME is tried,
        /// and a failure there is ignored.
        /// </summary>
        static void Judul(ViewSheet s, List<string> rooms, List<string> levels)
        {
            if (s == null || rooms == null || rooms.Count == 0) return;
            string title = EnlargeName.SheetTitle(rooms, levels);
            try { s.Name = title; }
            catch
            {
                try { s.Name = SHEET_NAME; } catch { }
            }
        }

        /// <summary>
        /// Converts feet to whole millimetres for log text. For example, 1 ft gives "305".
        /// </summary>
        static string Mm(double ft)
        {
            return Math.Round(ft * 304.8).ToString(CultureInfo.InvariantCulture);
        }

        static string ViewName(Document doc, ElementId id)
        {
            try
            {
                Element e = doc.GetElement(id);
                return e == null ? "?" : SafeName(e);
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Reports the viewport outline's width and height in sheet feet. It returns false when the
        /// outline is missing, has no positive size or cannot be read.
        /// </summary>
        static bool Size(Viewport vp, out double w, out double h)
        {
            w = h = 0;
            try
            {
                Outline o = vp.GetBoxOutline();
                if (o == null) return false;
                w = o.MaximumPoint.X - o.MinimumPoint.X;
                h = o.MaximumPoint.Y - o.MinimumPoint.Y;
                return w > 0 && h > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The frame fractions are shares of the paper width and height trimmed from each side,
        /// followed by the 12 mm pad. For an 841 mm wide sheet with left 0.05, uMin lies 42.05 + 12
        /// mm from the left edge. A frame whose fractions sum to almost zero counts as absent, and
        /// only the pad is applied.
        /// </summary>
        static bool Area(ViewSheet s, double[] frame, out double uMin, out double vMin, out double uMax, out double vMax)
        {
            uMin = vMin = uMax = vMax = 0;
            try
            {
                BoundingBoxUV o = s.Outline;
                if (o == null) return false;
                double w = o.Max.U - o.Min.U, h = o.Max.V - o.Min.V;
                if (w <= 0 || h <= 0) return false;
                double pad = PAD_MM / 304.8;
                if (frame != null && frame.Length == 4 && frame[0] + frame[1] + frame[2] + frame[3] > 0.0001)
                {
                    uMin = o.Min.U + w * frame[0] + pad;
                    uMax = o.Max.U - w * frame[1] - pad;
                    vMax = o.Max.V - h * frame[2] - pad;
                    vMin = o.Min.V + h * frame[3] + pad;
                }
                else
                {
                    uMin = o.Min.U + pad;
                    vMin = o.Min.V + pad;
                    uMax = o.Max.U - pad;
                    vMax = o.Max.V - pad;
                }
                return uMax > uMin && vMax > vMin;
            }
            catch { return false; }
        }

        /// <summary>
        /// A new keynote legend is created on each call. Filtering by sheet makes each placed
        /// instance list only the keynotes on its own sheet, and failing to enable that is only
        /// logged. A rename failure, such as a taken name, is ignored.
        /// </summary>
        static ViewSchedule KeynoteLegend(Document doc, List<string> log)
        {
            try
            {
                ViewSchedule ks = ViewSchedule.CreateKeynoteLegend(doc);
                if (ks == null) return null;
                if (!Api.FilterBySheet(ks.Definition, true))
                    log.Add("[PERIKSA] Tabel keynote tidak dapat disaring per sheet, jadi ia menampilkan keynote seluruh proyek. Penyaringan per sheet baru tersedia sejak Revit 2023.");
                try { ks.Name = KS_NAME; } catch { }
                Kolom(ks, log);
                return ks;
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Tabel keynote tidak dapat dibuat: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only visible fields are sized. With several columns the last one gets the text width and
        /// the rest get the key width; a single column gets the key width. Grid and sheet widths
        /// are set separately, and each failure is ignored on its own.
        /// </summary>
        static void Kolom(ViewSchedule ks, List<string> log)
        {
            try
            {
                ScheduleDefinition def = ks.Definition;
                List<ScheduleField> shown = new List<ScheduleField>();
                for (int i = 0; i < def.GetFieldCount(); i++)
                {
                    ScheduleField f = def.GetField(i);
                    if (f != null && !f.IsHidden) shown.Add(f);
                }
                if (shown.Count == 0) return;
                double keyW = LEGEND_KEY_MM / 304.8, textW = LEGEND_TEXT_MM / 304.8;
                for (int i = 0; i < shown.Count; i++)
                {
                    double w = i == shown.Count - 1 && shown.Count > 1 ? textW : keyW;
                    try { shown[i].GridColumnWidth = w; } catch { }
                    try { shown[i].SheetColumnWidth = w; } catch { }
                }
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Lebar kolom tabel keynote tidak dapat disetel, jadi keterangannya bisa terpotong: " + ex.Message);
            }
        }

        /// <summary>
        /// The insertion point sits LegendW to the left of uMax at the top vMax of the usable area.
        /// After regenerating, the sheet bounding box grown by 8 mm on each side is returned as
        /// [uMin, uMax, vMin, vMax]. A null return means no cells are marked taken.
        /// </summary>
        static double[] PlaceLegend(Document doc, ViewSheet sheet, ViewSchedule ks, double uMin, double vMin, double uMax, double vMax, List<string> log)
        {
            ScheduleSheetInstance inst;
            try
            {
                inst = ScheduleSheetInstance.Create(doc, sheet.Id, ks.Id, new XYZ(uMax - LegendW(ks), vMax, 0));
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Tabel keynote tidak dapat ditempel ke sheet '" + SheetLabel(sheet) + "': " + ex.Message);
                return null;
            }
            if (inst == null) return null;
            try
            {
                doc.Regenerate();
                BoundingBoxXYZ bb = inst.get_BoundingBox(sheet);
                if (bb == null) return null;
                double gap = GAP_MM / 304.8;
                return new double[] { bb.Min.X - gap, bb.Max.X + gap, bb.Min.Y - gap, bb.Max.Y + gap };
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Ukuran tabel keynote tidak terbaca, jadi sel gambar di belakangnya dibiarkan terpakai: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sums the sheet widths of the visible legend columns. If nothing can be read or the sum
        /// is zero, it falls back to 90 mm in feet.
        /// </summary>
        static double LegendW(ViewSchedule ks)
        {
            double w = 0;
            try
            {
                ScheduleDefinition def = ks.Definition;
                for (int i = 0; i < def.GetFieldCount(); i++)
                {
                    ScheduleField f = def.GetField(i);
                    if (f != null && !f.IsHidden) w += f.SheetColumnWidth;
                }
            }
            catch { }
            return w > 0 ? w : (LEGEND_KEY_MM + LEGEND_TEXT_MM) / 304.8;
        }

        /// <summary>
        /// The title block is chosen in this order: the user's type, the type used on the starting
        /// sheet, then the first title block type in the model. Every failure path returns four
        /// zeros, which Area treats as no frame.
        /// </summary>
        static double[] FrameOf(Document doc, FamilySymbol kop, ViewSheet start, List<string> log)
        {
            double[] none = new double[4];
            FamilySymbol tb = kop;
            if (tb == null && start != null)
                tb = doc.GetElement(TitleBlockType(doc, start)) as FamilySymbol;
            if (tb == null)
                tb = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>().FirstOrDefault();
            if (tb == null) return none;
            try
            {
                double left, right, top, bottom; string why;
                // The four values are taken as fractions of the paper size, as the log line shows
                // by printing them as percentages.
                if (CmdDoorLegend.FrameRatio(doc, tb, out left, out right, out top, out bottom, out why))
                {
                    log.Add("[INFO] Bingkai kop terbaca: kiri " + Pct(left) + ", kanan " + Pct(right) + ", atas " + Pct(top) + ", bawah " + Pct(bottom) + " dari ukuran kertas.");
                    return new double[] { left, right, top, bottom };
                }
                log.Add("[PERIKSA] Bingkai kop tidak terbaca (" + why + "), jadi gambar ditata memakai sela tepi biasa.");
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Bingkai kop tidak terbaca: " + ex.Message);
            }
            return none;
        }

        /// <summary>
        /// Formats a fraction as a percentage with at most one decimal. For example, 0.05 gives
        /// "5%" and 0.125 gives "12.5%".
        /// </summary>
        static string Pct(double v)
        {
            return (v * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Each loop returns on its first item. The first title block instance on the starting
        /// sheet wins; otherwise the first title block type in the model is used, and
        /// InvalidElementId when there is none.
        /// </summary>
        static ElementId TitleBlockType(Document doc, ViewSheet start)
        {
            if (start != null)
                foreach (Element e in new FilteredElementCollector(doc, start.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType())
                    return e.GetTypeId();
            foreach (FamilySymbol s in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>())
                return s.Id;
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Uses the room's Name parameter when it is non-blank. Otherwise it falls back to the
        /// combined Tag text.
        /// </summary>
        static string RoomName(Room rm)
        {
            try
            {
                Parameter p = rm.get_Parameter(BuiltInParameter.ROOM_NAME);
                string name = p != null ? (p.AsString() ?? "").Trim() : "";
                if (name.Length > 0) return name;
            }
            catch { }
            return Tag(rm);
        }

        /// <summary>
        /// The sheet first gets SHEET_NAME, which Judul later replaces with a room-based title. An
        /// empty number leaves Revit's automatic number in place.
        /// </summary>
        static ViewSheet NewSheet(Document doc, ElementId tbId, string no, List<string> log)
        {
            try
            {
                ViewSheet s = ViewSheet.Create(doc, tbId);
                if (s == null) return null;
                try { s.Name = SHEET_NAME; } catch { }
                if (!string.IsNullOrEmpty(no)) Number(s, no, log);
                return s;
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Sheet baru tidak dapat dibuat: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Makes up to 200 attempts. Each rejected assignment advances the number with NextNumber,
        /// and the loop stops early if NextNumber returns null. If no attempt succeeds, the sheet
        /// keeps the number Revit gave it.
        /// </summary>
        static void Number(ViewSheet s, string no, List<string> log)
        {
            string first = no;
            for (int i = 0; i < 200 && no != null; i++)
            {
                try { s.SheetNumber = no; }
                catch { no = EnlargeName.NextNumber(no); continue; }
                if (i > 0) log.Add("[INFO] Nomor " + first + " sudah dipakai sheet lain, jadi sheet ini diberi nomor " + no + ".");
                return;
            }
            log.Add("[PERIKSA] Nomor sheet " + first + " tidak dapat dipakai, jadi sheet ini memakai nomor otomatis dari Revit.");
        }

        /// <summary>
        /// Collects every non-template view, including sheets and schedules, whose name Mine
        /// recognises. Numbers of old sheets are sorted ordinally and appended to nomor for reuse.
        /// If listing throws, whatever was gathered so far is returned.
        /// </summary>
        static List<ElementId> OldStuff(Document doc, List<string> nomor, List<string> log)
        {
            List<ElementId> ids = new List<ElementId>();
            List<ViewSheet> oldSheets = new List<ViewSheet>();
            try
            {
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                {
                    if (v == null || v.IsTemplate) continue;
                    string name = SafeName(v);
                    if (name.Length == 0 || !EnlargeName.Mine(name)) continue;
                    ids.Add(v.Id);
                    ViewSheet s = v as ViewSheet;
                    if (s != null) oldSheets.Add(s);
                }
                oldSheets.Sort((a, b) => string.Compare(SheetNo(a), SheetNo(b), StringComparison.Ordinal));
                foreach (ViewSheet s in oldSheets)
                {
                    string no = SheetNo(s);
                    if (no.Length > 0) nomor.Add(no);
                }
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Hasil jalan sebelumnya tidak dapat didaftar: " + ex.Message);
            }
            return ids;
        }

        static string SheetNo(ViewSheet s)
        {
            try { return s.SheetNumber ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Deletes one id at a time, so one failure does not stop the rest. Ids whose element is
        /// already gone, for example removed along with an earlier deletion, are skipped without
        /// counting.
        /// </summary>
        static int Sweep(Document doc, List<ElementId> ids, List<string> log)
        {
            int count = 0;
            foreach (ElementId id in ids)
            {
                string name = "?";
                try
                {
                    Element e = doc.GetElement(id);
                    if (e == null || !e.IsValidObject) continue;
                    name = SafeName(e);
                    doc.Delete(id);
                    count++;
                    log.Add("[INFO] Ditimpa: " + name);
                }
                catch (Exception ex)
                {
                    log.Add("[PERIKSA] Tidak dapat menimpa '" + name + "': " + ex.Message);
                }
            }
            return count;
        }

        /// <summary>
        /// Builds "Family : Type". The same text is used to fill the combo and to find the chosen
        /// type again, so both sides must use this function.
        /// </summary>
        static string KopLabel(FamilySymbol s)
        {
            try { return (s.FamilyName ?? "") + " : " + SafeName(s); }
            catch { return SafeName(s); }
        }

        /// <summary>
        /// Builds "number - name". It is used for sorting, for the combo and for matching the
        /// chosen sheet.
        /// </summary>
        static string SheetLabel(ViewSheet s)
        {
            try { return (s.SheetNumber ?? "") + " - " + (s.Name ?? ""); }
            catch { return "?"; }
        }

        /// <summary>
        /// Returns an empty string when the name is null or reading it throws.
        /// </summary>
        static string SafeName(Element e)
        {
            try { return e.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// The callout uses the parent view's own type, with p1 and p2 as its rectangle corners. It
        /// is renamed first and then given scale and template; because the template is applied
        /// after the scale, a template that controls scale decides the final value.
        /// </summary>
        static View MakeCallout(Document doc, View parent, XYZ p1, XYZ p2, string name, int scale, ElementId tpl, List<string> log, ref string why)
        {
            try
            {
                View v = ViewSection.CreateCallout(doc, parent.Id, parent.GetTypeId(), p1, p2);
                if (v == null) { why = Lang.T("Callout ditolak Revit"); return null; }
                Rename(doc, v, name);
                Apply(v, scale, tpl);
                return v;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                log.Add("[PERIKSA] Callout '" + name + "' gagal: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each section box is centred on the room across its width and placed at pos along the
        /// walk axis, halfway up the room plus HEAD_MM. Its width is the room span plus twice the
        /// margin, its height is at least 1 ft, and its depth is ±3000 mm before Depth trims the
        /// far side. If a room spans Y from 10 to 30 ft and frac[t] is 0.5, an alongX section cuts
        /// at Y = 20. Setting flip negates dirX, and therefore also dirZ = dirX × Z, which reverses
        /// the view direction.
        /// </summary>
        static int Sections(Document doc, Room rm, BoundingBoxXYZ bb, int n, bool alongX, bool flip, int scale, ElementId tpl, ViewFamilyType vft, string name, TagBank bank, List<string> log, ref int keyCount, List<ElementId> made, ref int noSec, int total, bool bersih)
        {
            if (n <= 0) return 0;
            double margin = MARGIN_MM / 304.8, depth = DEPTH_MM / 304.8, head = HEAD_MM / 304.8;
            double zLo = bb.Min.Z, zHi = bb.Max.Z + head;
            double height = Math.Max(zHi - zLo, 1);
            double zMid = (zLo + zHi) / 2;
            double span = alongX ? bb.Max.X - bb.Min.X : bb.Max.Y - bb.Min.Y;
            double lo = alongX ? bb.Min.Y : bb.Min.X;
            double hi = alongX ? bb.Max.Y : bb.Max.X;
            double range = hi - lo;
            double width = Math.Max(span + margin * 2, 1);
            XYZ dirX = alongX ? XYZ.BasisX : XYZ.BasisY;
            if (flip) dirX = dirX.Negate();
            XYZ dirY = XYZ.BasisZ;
            XYZ dirZ = dirX.CrossProduct(dirY);
            XYZ walk = alongX ? XYZ.BasisY : XYZ.BasisX;
            double[] frac = EnlargeName.SectionFrac(n);
            int count = 0;
            for (int t = 0; t < n; t++)
            {
                double pos = lo + range * frac[t];
                XYZ origin = alongX
                    ? new XYZ((bb.Min.X + bb.Max.X) / 2, pos, zMid)
                    : new XYZ(pos, (bb.Min.Y + bb.Max.Y) / 2, zMid);
                noSec++;
                try
                {
                    Transform tf = Transform.Identity;
                    tf.Origin = origin;
                    tf.BasisX = dirX;
                    tf.BasisY = dirY;
                    tf.BasisZ = dirZ;
                    BoundingBoxXYZ box = new BoundingBoxXYZ();
                    box.Enabled = true;
                    box.Transform = tf;
                    box.Min = new XYZ(-width / 2, -height / 2, -depth);
                    box.Max = new XYZ(width / 2, height / 2, depth);
                    ViewSection vs = ViewSection.CreateSection(doc, vft.Id, box);
                    if (vs == null) continue;
                    // When only one section is requested in total, no number is appended to the
                    // name.
                    Rename(doc, vs, name + " - Section " + (total > 1 ? noSec.ToString(CultureInfo.InvariantCulture) : ""));
                    Apply(vs, scale, tpl);
                    // The far distance is set after Apply, so the section keeps its room-limited
                    // depth whether or not a template was applied.
                    Depth(vs, walk, pos, lo, hi, margin, log);
                    count++;
                    if (made != null) made.Add(vs.Id);
                    // Cleaning happens before tagging, as with the callouts, so hidden neighbours
                    // are not tagged.
                    if (bersih) Bersihkan(doc, vs, rm, true, log);
                    if (bank != null) keyCount += Keynotes(doc, vs, rm, bank, log);
                }
                catch (Exception ex)
                {
                    log.Add("[PERIKSA] Section " + noSec + " untuk '" + name + "' gagal: " + ex.Message);
                }
            }
            return count;
        }

        /// <summary>
        /// jalan is the walk axis and walk is the cut position on it. When the view direction
        /// points along the walk axis, the distance runs to hi, otherwise to lo; it is clamped at
        /// zero and the margin is added. For a cut at 20 between 10 and 30, that gives 10 + 1.64
        /// ft. Two parameters looked up by numeric id are then set, the first to 1 and the second
        /// to this distance, each only when present and writable.
        /// </summary>
        static void Depth(ViewSection vs, XYZ jalan, double walk, double lo, double hi, double tepi, List<string> log)
        {
            try
            {
                XYZ dir = vs.ViewDirection;
                if (dir == null) return;
                double far = dir.DotProduct(jalan) >= 0 ? hi - walk : walk - lo;
                far = Math.Max(far, 0) + tepi;
                Parameter clip = vs.get_Parameter((BuiltInParameter)(-1005123));
                if (clip != null && !clip.IsReadOnly) clip.Set(1);
                Parameter offset = vs.get_Parameter((BuiltInParameter)(-1005104));
                if (offset != null && !offset.IsReadOnly) offset.Set(far);
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Batas pandang jauh section '" + SafeName(vs) + "' tidak dapat disetel, jadi ia masih ikut memuat isi ruang sebelah: " + ex.Message);
            }
        }

        /// <summary>
        /// Elements visible in the view, other than tags and spatial elements, are candidates.
        /// TagBank.Untuk picks a tag type and reports whether it is the element's own category tag;
        /// other tags require a non-blank Keynote value. Tags are created horizontal and without
        /// leaders at each element's box centre. The view is regenerated so tag boxes can be
        /// measured, then Rapi arranges them. Any exception, including a rejected Rapi answer, is
        /// logged here, and the created count is still returned.
        /// </summary>
        static int Keynotes(Document doc, View v, Room rm, TagBank bank, List<string> log)
        {
            List<IndependentTag> tags = new List<IndependentTag>();
            List<Reference> refs = new List<Reference>();
            List<XYZ> anchors = new List<XYZ>();
            try
            {
                List<Element> seen = new List<Element>();
                int outside = 0;
                foreach (Element e in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType())
                {
                    if (e is IndependentTag || e is SpatialElement) continue;
                    if (Tampak(e, v)) seen.Add(e);
                    else outside++;
                }
                if (outside > 0)
                    log.Add("[INFO] " + outside + " elemen di luar kotak pandang view '" + SafeName(v) + "' tidak ditandai.");
                foreach (Element e in seen)
                {
                    bool ownTag;
                    FamilySymbol type = bank.Untuk(e, out ownTag);
                    if (type == null) continue;
                    if (!ownTag && !HasKeynote(doc, e)) continue;
                    XYZ at = Anchor(e, v);
                    if (at == null) continue;
                    try
                    {
                        Reference rf = new Reference(e);
                        IndependentTag tag = Api.NewTag(doc, type.Id, v.Id, rf, false, TagOrientation.Horizontal, at);
                        if (tag == null) continue;
                        tags.Add(tag);
                        refs.Add(rf);
                        anchors.Add(at);
                    }
                    catch { }
                }
                if (tags.Count == 0) return 0;
                doc.Regenerate();
                Rapi(doc, v, tags, refs, anchors, Gambar(v, seen), log);
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Keynote di view '" + SafeName(v) + "' tidak lengkap: " + ex.Message);
            }
            return tags.Count;
        }

        /// <summary>
        /// In sections, mark categories are hidden first. An element is hidden when it is not the
        /// room itself, not exempt (Kebal), not owned by the room (Milik) and hideable in the view.
        /// The batch is hidden in one call, and if that throws, each id is tried alone. A room
        /// without a readable boundary hides nothing.
        /// </summary>
        static void Bersihkan(Document doc, View v, Room rm, bool section, List<string> log)
        {
            try
            {
                if (section) TutupTanda(v);
                double[][][] poly = Poligon(rm);
                if (poly.Length == 0)
                {
                    log.Add("[INFO] " + Lang.F("Batas ruang '{0}' tidak terbaca, jadi tidak ada yang disembunyikan di gambarnya.", RoomName(rm)));
                    return;
                }
                double[] pusat = EnlargeName.Pusat(poly);
                long idRm = Util.Eid(rm.Id);
                List<ElementId> hide = new List<ElementId>();
                foreach (Element e in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType())
                {
                    if (e == null || !e.IsValidObject || Util.Eid(e.Id) == idRm || Kebal(e) || Milik(doc, e, v, rm, idRm, poly, pusat)) continue;
                    try { if (!e.CanBeHidden(v)) continue; }
                    catch { continue; }
                    hide.Add(e.Id);
                }
                if (hide.Count == 0) return;
                try { v.HideElements(hide); }
                catch
                {
                    foreach (ElementId id in hide)
                    {
                        try { v.HideElements(new List<ElementId> { id }); } catch { }
                    }
                }
                log.Add("[INFO] " + Lang.F("{0} elemen milik ruang lain disembunyikan di '{1}'.", hide.Count, SafeName(v)));
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] " + Lang.F("Gambar '{0}' tidak bisa dibersihkan dari elemen ruang lain ({1}).", SafeName(v), ex.Message));
            }
        }

        /// <summary>
        /// Hides OST_Sections and three more categories given by numeric id, each only where the
        /// view allows it. Each failure is skipped on its own.
        /// </summary>
        static void TutupTanda(View v)
        {
            BuiltInCategory[] marks = new BuiltInCategory[] {
                BuiltInCategory.OST_Sections, (BuiltInCategory)(-2000535), (BuiltInCategory)(-2000537), (BuiltInCategory)(-2000193) };
            foreach (BuiltInCategory bic in marks)
            {
                try
                {
                    ElementId cat = new ElementId(bic);
                    if (v.CanCategoryBeHidden(cat)) v.SetCategoryHidden(cat, true);
                }
                catch { }
            }
        }

        // kategori yang selalu dibiarkan tampil: level, grid, bidang referensi, kotak pandang, kamera
        static bool Kebal(Element e)
        {
            // A missing category or a failed read returns true, so such elements are never hidden.
            try
            {
                Category cat = e.Category;
                if (cat == null) return true;
                long id = Util.Eid(cat.Id);
                return id == -2000240L || id == -2000220L || id == -2000530L || id == -2000278L || id == -2000500L;
            }
            catch { return true; }
        }

        /// <summary>
        /// Room tags belong only to their own room. For host rooms the tag's Room is compared; for
        /// linked rooms the tag's linked element id is compared. Other spatial elements never
        /// belong. Tags always stay, and so do elements without any bounding box.
        /// </summary>
        static bool Milik(Document doc, Element e, View v, Room rm, long idRm, double[][][] poly, double[] pusat)
        {
            RoomTag rt = e as RoomTag;
            if (rt != null)
            {
                try
                {
                    if (!_tf.ContainsKey(rm)) return rt.Room != null && Util.Eid(rt.Room.Id) == idRm;
                    return Util.Eid(rt.TaggedRoomId.LinkedElementId) == idRm;
                }
                catch { return false; }
            }
            if (e is SpatialElement) return false;
            if (e is IndependentTag) return true;

            // The view-specific box is preferred, with the model box as fallback. Its corners are
            // moved through the box transform when one exists.
            BoundingBoxXYZ bb = null;
            try { bb = e.get_BoundingBox(v); } catch { }
            if (bb == null)
            {
                try { bb = e.get_BoundingBox(null); } catch { }
            }
            if (bb == null) return true;
            XYZ a = bb.Min, b = bb.Max;
            try
            {
                if (bb.Transform != null)
                {
                    a = bb.Transform.OfPoint(bb.Min);
                    b = bb.Transform.OfPoint(bb.Max);
                }
            }
            catch { }
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X);
            double y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            // An element belongs if its XY box contains the room centre, or if any of a 5 × 5 grid
            // of points over its box lies inside the room polygon. For a box spanning X 0 to 4,
            // the sample X values are 0, 1, 2, 3 and 4.
            if (pusat[0] >= x0 && pusat[0] <= x1 && pusat[1] >= y0 && pusat[1] <= y1) return true;
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j <= 4; j++)
                    if (EnlargeName.DiDalam(poly, x0 + (x1 - x0) * i / 4, y0 + (y1 - y0) * j / 4)) return true;
            return false;
        }

        /// <summary>
        /// Boundary loops are taken at wall centre lines and tessellated into XY points, moved into
        /// host coordinates for linked rooms. Loops with fewer than three points are dropped, and
        /// any exception yields the loops gathered so far.
        /// </summary>
        static double[][][] Poligon(Room rm)
        {
            Transform tf;
            _tf.TryGetValue(rm, out tf);
            List<double[][]> loops = new List<double[][]>();
            try
            {
                SpatialElementBoundaryOptions opt = new SpatialElementBoundaryOptions();
                opt.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center;
                foreach (IList<BoundarySegment> loop in rm.GetBoundarySegments(opt))
                {
                    List<double[]> pts = new List<double[]>();
                    foreach (BoundarySegment seg in loop)
                    {
                        Curve c = null;
                        try { c = seg.GetCurve(); } catch { }
                        if (c == null) continue;
                        foreach (XYZ p in c.Tessellate())
                        {
                            XYZ q = tf == null ? p : tf.OfPoint(p);
                            pts.Add(new double[] { q.X, q.Y });
                        }
                    }
                    if (pts.Count >= 3) loops.Add(pts.ToArray());
                }
            }
            catch { }
            return loops.ToArray();
        }

        /// <summary>
        /// An element is not shown when it or its category is hidden, or when it has no bounding
        /// box. It counts as shown when there is no active crop box or the crop transform cannot be
        /// inverted. Otherwise its eight box corners are moved into crop coordinates, and it must
        /// overlap the crop box on all three axes within 1 mm.
        /// </summary>
        internal static bool Tampak(Element e, View v)
        {
            try { if (e.IsHidden(v)) return false; } catch { }
            try
            {
                Category cat = e.Category;
                if (cat != null && cat.Id != null && v.GetCategoryHidden(cat.Id)) return false;
            }
            catch { }
            BoundingBoxXYZ crop = null;
            try { if (v.CropBoxActive) crop = v.CropBox; } catch { }
            if (crop == null) return true;
            BoundingBoxXYZ bb = null;
            try { bb = e.get_BoundingBox(v); } catch { }
            if (bb == null)
            {
                try { bb = e.get_BoundingBox(null); } catch { }
            }
            if (bb == null) return false;
            Transform inv = null;
            try { inv = (crop.Transform ?? Transform.Identity).Inverse; } catch { }
            if (inv == null) return true;

            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            for (int c = 0; c < 8; c++)
            {
                XYZ p = new XYZ((c & 1) == 0 ? bb.Min.X : bb.Max.X, (c & 2) == 0 ? bb.Min.Y : bb.Max.Y, (c & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                try { if (bb.Transform != null) p = bb.Transform.OfPoint(p); } catch { }
                p = inv.OfPoint(p);
                double[] xyz = { p.X, p.Y, p.Z };
                for (int k = 0; k < 3; k++)
                {
                    if (xyz[k] < lo[k]) lo[k] = xyz[k];
                    if (xyz[k] > hi[k]) hi[k] = xyz[k];
                }
            }
            double[] cMin = { crop.Min.X, crop.Min.Y, crop.Min.Z };
            double[] cMax = { crop.Max.X, crop.Max.Y, crop.Max.Z };
            double tol = 1 / 304.8;
            for (int k = 0; k < 3; k++)
                if (hi[k] < cMin[k] - tol || lo[k] > cMax[k] + tol) return false;
            return true;
        }

        /// <summary>
        /// Returns the union of the elements' boxes projected onto the view's right and up
        /// directions, each clipped to the crop rectangle when one is active. The result is [u0,
        /// u1, v0, v1], or null when no element contributes an area.
        /// </summary>
        static double[] Gambar(View v, List<Element> elems)
        {
            XYZ right = null, up = null;
            try { right = v.RightDirection; up = v.UpDirection; } catch { }
            if (right == null || up == null || elems == null || elems.Count == 0) return null;
            double[] crop = null;
            try { if (v.CropBoxActive) crop = Flat(v.CropBox, right, up); } catch { }
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (Element e in elems)
            {
                BoundingBoxXYZ bb = null;
                try { bb = e.get_BoundingBox(v); } catch { }
                if (bb == null)
                {
                    try { bb = e.get_BoundingBox(null); } catch { }
                }
                double[] f = Flat(bb, right, up);
                if (f == null) continue;
                if (crop != null)
                {
                    f = new double[] { Math.Max(f[0], crop[0]), Math.Min(f[1], crop[1]), Math.Max(f[2], crop[2]), Math.Min(f[3], crop[3]) };
                    if (f[1] <= f[0] || f[3] <= f[2]) continue;
                }
                if (f[0] < u0) u0 = f[0];
                if (f[1] > u1) u1 = f[1];
                if (f[2] < v0) v0 = f[2];
                if (f[3] > v1) v1 = f[3];
            }
            if (u1 <= u0 || v1 <= v0) return null;
            return new double[] { u0, u1, v0, v1 };
        }

        // tag yang menutupi gambar didorong ke tepi terdekat, lalu tag yang
        // sekelompok di satu tepi dijarakkan agar tidak bertindih
        static void Rapi(Document doc, View v, List<IndependentTag> tags, List<Reference> refs, List<XYZ> anchors, double[] gambar, List<string> log)
        {
            // Without the view's right and up directions, boxes cannot be projected, so the tags
            // are left where they were created.
            XYZ right = null, up = null;
            try { right = v.RightDirection; up = v.UpDirection; } catch { }
            if (right == null || up == null)
            {
                log.Add("[PERIKSA] Arah pandang view '" + SafeName(v) + "' tidak terbaca, jadi letak keynote di situ tidak dirapikan.");
                return;
            }
            // Paper distances become model distances at the view scale. At 1 : 50, GAP_TAG_MM's 2
            // mm becomes 100 mm, about 0.328 ft.
            double scale = Math.Max(v.Scale, 1);
            double gapTag = GAP_TAG_MM / 304.8 * scale;
            double gapDraw = GAP_DRAW_MM / 304.8 * scale;
            double shoulder = SHOULDER_MM / 304.8 * scale;

            List<IndependentTag> tg = new List<IndependentTag>();
            List<Reference> rf = new List<Reference>();
            List<XYZ> at = new List<XYZ>();
            List<double[]> box = new List<double[]>();
            int unmeasured = 0;
            // Tags whose box cannot be measured are dropped here, keeping tg, rf, at and box
            // aligned by index.
            for (int i = 0; i < tags.Count; i++)
            {
                BoundingBoxXYZ bb = null;
                try { bb = tags[i].get_BoundingBox(v); } catch { }
                double[] f = Flat(bb, right, up);
                if (f == null) { unmeasured++; continue; }
                tg.Add(tags[i]);
                rf.Add(refs[i]);
                at.Add(anchors[i]);
                box.Add(f);
            }
            if (unmeasured > 0)
                log.Add("[PERIKSA] " + unmeasured + " keynote di view '" + SafeName(v) + "' tidak terukur kotaknya, jadi letaknya dibiarkan apa adanya.");
            if (tg.Count == 0) return;

            // -1 = tidak menutupi, 0 kiri, 1 kanan, 2 bawah, 3 atas
            int[] side = new int[tg.Count];
            double[] du = new double[tg.Count], dv = new double[tg.Count];
            for (int i = 0; i < tg.Count; i++)
            {
                side[i] = -1;
                if (gambar == null) continue;
                double[] s = box[i];
                // A tag counts as covering only when it overlaps the drawing rectangle shrunk by
                // gapDraw. It is then moved to whichever edge, grown by gapDraw, is nearest. With
                // a drawing spanning u 0 to 10, gapDraw 0.5 and a tag at 1 to 2, toLeft is 2.5 and
                // toRight is 9.5, so it moves 2.5 left and its right edge lands at -0.5.
                if (s[1] <= gambar[0] + gapDraw || s[0] >= gambar[1] - gapDraw || s[3] <= gambar[2] + gapDraw || s[2] >= gambar[3] - gapDraw) continue;
                double toLeft = s[1] - (gambar[0] - gapDraw);
                double toRight = gambar[1] + gapDraw - s[0];
                double toBottom = s[3] - (gambar[2] - gapDraw);
                double toTop = gambar[3] + gapDraw - s[2];
                int best = 0; double min = toLeft;
                if (toRight < min) { min = toRight; best = 1; }
                if (toBottom < min) { min = toBottom; best = 2; }
                if (toTop < min) { min = toTop; best = 3; }
                side[i] = best;
                if (best == 0) du[i] = -toLeft;
                else if (best == 1) du[i] = toRight;
                else if (best == 2) dv[i] = -toBottom;
                else dv[i] = toTop;
                // The box is updated to its pushed position, so the spacing step works on the
                // final layout.
                box[i] = new double[] { s[0] + du[i], s[1] + du[i], s[2] + dv[i], s[3] + dv[i] };
            }

            List<List<int>> groups = new List<List<int>>();
            List<double[][]> rects = new List<double[][]>();
            List<bool> alongU = new List<bool>();
            // Tags are grouped by side, including side -1 for tags left in place. Groups with
            // fewer than two tags need no spacing and are skipped.
            for (int sd = -1; sd <= 3; sd++)
            {
                List<int> members = new List<int>();
                for (int i = 0; i < tg.Count; i++) if (side[i] == sd) members.Add(i);
                if (members.Count < 2) continue;
                bool horiz = sd == 2 || sd == 3;
                double[][] r = new double[members.Count][];
                for (int k = 0; k < members.Count; k++)
                {
                    double[] s = box[members[k]];
                    // For the bottom and top sides the U and V pairs are swapped, so every group
                    // is spaced along its second pair. alongU records which axis to apply the shift
                    // to afterwards.
                    r[k] = horiz ? new double[] { s[2], s[3], s[0], s[1] } : new double[] { s[0], s[1], s[2], s[3] };
                }
                groups.Add(members);
                rects.Add(r);
                // alongU is true for the bottom and top groups, whose shifts are later added to
                // du. Left and right groups shift along dv.
                alongU.Add(horiz);
            }

            List<object> answer = null;
            if (rects.Count > 0)
            {
                // The groups and the tag gap are sent to Akun.Hitung. The answer must hold one
                // list per group, and each list must hold one double per member. Anything else
                // throws HitungGagal, which ends Rapi before any tag is moved.
                answer = Akun.Hitung("enlarge-tag", new Dictionary<string, object> { { "grup", rects }, { "gap", gapTag } }, 60000) as List<object>;
                if (answer == null || answer.Count != rects.Count)
                    throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            }
            for (int g = 0; g < groups.Count; g++)
            {
                List<int> members = groups[g];
                List<object> shifts = answer[g] as List<object>;
                if (shifts == null || shifts.Count != members.Count || shifts.Any(x => !(x is double)))
                    throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
                double[] d = shifts.Cast<double>().ToArray();
                for (int k = 0; k < members.Count; k++)
                {
                    int i = members[k];
                    double[] s = box[i];
                    if (alongU[g])
                    {
                        du[i] += d[k];
                        box[i] = new double[] { s[0] + d[k], s[1] + d[k], s[2], s[3] };
                    }
                    else
                    {
                        dv[i] += d[k];
                        box[i] = new double[] { s[0], s[1], s[2] + d[k], s[3] + d[k] };
                    }
                }
            }

            // Tags whose total shift is at most 0.5 mm on paper are treated as already clear. They
            // keep their place and get no leader.
            double still = 0.5 / 304.8 * scale;
            int moved = 0, refused = 0, clear = 0, elbowed = 0;
            double farthest = 0;
            for (int i = 0; i < tg.Count; i++)
            {
                double dist = Math.Sqrt(du[i] * du[i] + dv[i] * dv[i]);
                if (dist <= still) { clear++; continue; }
                try
                {
                    // The head moves by du along the view's right direction and dv along its up
                    // direction. The leader is then added by Pandu, which is counted separately so
                    // a leader without an elbow is reported.
                    XYZ head = tg[i].TagHeadPosition.Add(right.Multiply(du[i])).Add(up.Multiply(dv[i]));
                    tg[i].TagHeadPosition = head;
                    moved++;
                    if (dist > farthest) farthest = dist;
                    if (Pandu(tg[i], rf[i], at[i], box[i], head, right, up, shoulder)) elbowed++;
                }
                catch { refused++; }
            }
            if (moved > 0)
                log.Add("[INFO] " + moved + " keynote di view '" + SafeName(v) + "' digeser keluar dari gambar lalu diberi garis pandu (paling jauh " + Math.Round(farthest * 304.8 / scale, 1) + " mm di kertas).");
            if (clear > 0)
                log.Add("[INFO] " + clear + " keynote di view '" + SafeName(v) + "' sudah lega, jadi dibiarkan tanpa garis pandu.");
            if (elbowed < moved)
                log.Add("[PERIKSA] " + (moved - elbowed) + " garis pandu di view '" + SafeName(v) + "' tidak dapat dibengkokkan, jadi ia ditarik lurus dari tag ke elemennya.");
            if (refused > 0)
                log.Add("[PERIKSA] " + refused + " keynote di view '" + SafeName(v) + "' menolak dipindahkan, jadi masih mungkin menutupi gambar.");
        }

        /// <summary>
        /// Turns the leader on; if that fails, nothing else is tried. The end is set free and
        /// attached at the anchor. The elbow is placed at the tag box's mid height, bahu beyond the
        /// box edge that faces the anchor. For a box spanning u 10 to 14 and an anchor at u 5, it
        /// sits at u = 10 - bahu. Returns LeaderElbow's result, or false when the anchor is null.
        /// </summary>
        internal static bool Pandu(IndependentTag tg, Reference rf, XYZ at, double[] r, XYZ head, XYZ right, XYZ up, double bahu)
        {
            try { tg.HasLeader = true; }
            catch { return false; }
            bool free = false;
            try
            {
                if (tg.LeaderEndCondition != LeaderEndCondition.Free) tg.LeaderEndCondition = LeaderEndCondition.Free;
                free = true;
            }
            catch { }
            if (free && at != null) Api.LeaderEnd(tg, rf, at);
            if (at == null) return false;
            double midU = (r[0] + r[1]) / 2, midV = (r[2] + r[3]) / 2;
            double atU = at.DotProduct(right);
            double edge = atU >= midU ? r[1] : r[0];
            double dir = atU >= midU ? 1 : -1;
            XYZ elbow = head.Add(right.Multiply(edge + dir * bahu - head.DotProduct(right))).Add(up.Multiply(midV - head.DotProduct(up)));
            return Api.LeaderElbow(tg, rf, elbow);
        }

        /// <summary>
        /// Projects all eight corners, after the box transform, onto right and up and returns
        /// [uMin, uMax, vMin, vMax]. The result is null when the box or its corners are missing.
        /// </summary>
        internal static double[] Flat(BoundingBoxXYZ b, XYZ right, XYZ up)
        {
            if (b == null) return null;
            XYZ min = null, max = null;
            try { min = b.Min; max = b.Max; } catch { }
            if (min == null || max == null) return null;
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            for (int c = 0; c < 8; c++)
            {
                XYZ p = new XYZ((c & 1) == 0 ? min.X : max.X, (c & 2) == 0 ? min.Y : max.Y, (c & 4) == 0 ? min.Z : max.Z);
                try { if (b.Transform != null) p = b.Transform.OfPoint(p); } catch { }
                double u = p.DotProduct(right), w = p.DotProduct(up);
                if (u < u0) u0 = u;
                if (u > u1) u1 = u;
                if (w < v0) v0 = w;
                if (w > v1) v1 = w;
            }
            return new double[] { u0, u1, v0, v1 };
        }

        /// <summary>
        /// The instance Keynote value is checked first and the type's value only when the instance
        /// has no such parameter. A blank or whitespace-only value counts as not set.
        /// </summary>
        static bool HasKeynote(Document doc, Element e)
        {
            try
            {
                Parameter p = e.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                if (p == null)
                {
                    Element type = doc.GetElement(e.GetTypeId());
                    if (type != null) p = type.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                }
                return p != null && !string.IsNullOrEmpty((p.AsString() ?? "").Trim());
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the midpoint of Min and Max of the view box, or of the model box when there is
        /// no view box. It is null when neither exists.
        /// </summary>
        internal static XYZ Anchor(Element e, View v)
        {
            try
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(v) ?? e.get_BoundingBox(null);
                if (bb == null) return null;
                return (bb.Min + bb.Max) / 2;
            }
            catch { return null; }
        }

        static int Cmp(View a, View b)
        {
            return string.Compare(SafeName(a), SafeName(b), StringComparison.Ordinal);
        }

        static string[] Names(List<ViewPlan> vs)
        {
            List<string> names = new List<string>();
            foreach (ViewPlan v in vs) names.Add(v.Name);
            return names.ToArray();
        }

        /// <summary>
        /// Host rooms return their model box unchanged. For linked rooms the eight corners are
        /// transformed and the axis-aligned bounds are taken, so a 90° rotated link turns a box of
        /// X 0 to 4 and Y 0 to 2 into X -2 to 0 and Y 0 to 4.
        /// </summary>
        static BoundingBoxXYZ Kotak(Room rm)
        {
            BoundingBoxXYZ bb = null;
            try { bb = rm.get_BoundingBox(null); } catch { }
            Transform tf;
            if (bb == null || !_tf.TryGetValue(rm, out tf)) return bb;
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            for (int c = 0; c < 8; c++)
            {
                XYZ p = tf.OfPoint(new XYZ((c & 1) == 0 ? bb.Min.X : bb.Max.X, (c & 2) == 0 ? bb.Min.Y : bb.Max.Y, (c & 4) == 0 ? bb.Min.Z : bb.Max.Z));
                lo[0] = Math.Min(lo[0], p.X); lo[1] = Math.Min(lo[1], p.Y); lo[2] = Math.Min(lo[2], p.Z);
                hi[0] = Math.Max(hi[0], p.X); hi[1] = Math.Max(hi[1], p.Y); hi[2] = Math.Max(hi[2], p.Z);
            }
            return new BoundingBoxXYZ { Min = new XYZ(lo[0], lo[1], lo[2]), Max = new XYZ(hi[0], hi[1], hi[2]) };
        }

        /// <summary>
        /// Gives "number - name" when both are present, otherwise whichever one exists, and finally
        /// "Room " followed by the element id.
        /// </summary>
        static string Tag(Room rm)
        {
            string no = "", name = "";
            try { no = (rm.Number ?? "").Trim(); } catch { }
            try
            {
                Parameter p = rm.get_Parameter(BuiltInParameter.ROOM_NAME);
                if (p != null) name = (p.AsString() ?? "").Trim();
            }
            catch { }
            if (no.Length > 0 && name.Length > 0) return no + " - " + name;
            if (name.Length > 0) return name;
            if (no.Length > 0) return no;
            return "Room " + Util.EidText(rm.Id);
        }

        /// <summary>
        /// NONE is kept first by the comparer, and the template names follow in ordinal order.
        /// </summary>
        static List<string> TemplateNames(Document doc, ViewType kind)
        {
            List<string> names = new List<string>();
            names.Add(NONE);
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                if (v.IsTemplate && v.ViewType == kind) names.Add(v.Name);
            names.Sort((a, b) => a == NONE ? -1 : b == NONE ? 1 : string.Compare(a, b, StringComparison.Ordinal));
            return names;
        }

        /// <summary>
        /// Returns the first template of that view type with the exact name. NONE or an unmatched
        /// name gives InvalidElementId.
        /// </summary>
        static ElementId TemplateId(Document doc, ViewType kind, string name)
        {
            if (name == NONE) return ElementId.InvalidElementId;
            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                if (v.IsTemplate && v.ViewType == kind && v.Name == name) return v.Id;
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// The scale is set before the template, and each failure is ignored. InvalidElementId
        /// leaves any existing template in place.
        /// </summary>
        static void Apply(View v, int scale, ElementId tpl)
        {
            try { v.Scale = scale; } catch { }
            if (tpl != ElementId.InvalidElementId)
            {
                try { v.ViewTemplateId = tpl; } catch { }
            }
        }

        /// <summary>
        /// Tries the wanted name, then "(1)" through "(49)" suffixes until one is accepted. If all
        /// 50 are rejected, the view keeps the name Revit gave it.
        /// </summary>
        static void Rename(Document doc, View v, string want)
        {
            for (int i = 0; i < 50; i++)
            {
                string name = i == 0 ? want : want + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
                try { v.Name = name; }
                catch { continue; }
                break;
            }
        }
    }
}
