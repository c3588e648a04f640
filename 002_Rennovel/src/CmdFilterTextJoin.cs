/*
 * Joins text from the elements of one Revit schedule into a writable parameter on the elements of
 * another schedule, pairing rows by a chosen key parameter on each side. Execute runs Run once,
 * then again for as long as Ui.Repeat is set. Run asks for the two schedules and then the options,
 * and reads source key/value pairs and target keys locally through ReadValue. It sends them to
 * Akun.Hitung and checks that the reply has one joined text and one match flag per target row. It
 * then writes every text in one transaction through WriteText, or only previews them, and shows a
 * table of rows with a summary and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Rennovel.Konektor;

namespace Rennovel {
  /// <summary>
  /// Ambil parameter dari schedule A, gabungkan, tulis ke parameter tertentu di schedule B.
  /// Server hanya mencari pasangan kunci dan menggabungkan teks; pembacaan dan penulisan
  /// ke Revit tetap lokal.
  /// </summary>
  [Transaction(TransactionMode.Manual)]
  public class CmdFilterTextJoin : IExternalCommand {
    const string IF_EMPTY = "Belum Ada";
    const string NO_DELIM = "(tanpa pemisah)";
    const string NEWLINE = "(baris baru)";

    /// <summary>
    /// Returns Succeeded if any pass succeeded or anything was committed (Ui.Wrote); otherwise it
    /// returns the last pass's result. For example, a first pass that succeeds followed by a
    /// cancelled second pass still yields Succeeded.
    /// </summary>
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els) {
      Result result;
      bool done = false;
      // Cleared so that only commits made during this invocation count toward the final result.
      Ui.Wrote = false;
      if (!Gerbang.Boleh(cd, "Filter + TextJoin", true)) return Result.Cancelled;
      Bug.Fitur = "Filter + TextJoin";
      try {
        do {
          // Reset before each pass, so the loop ends unless something during the pass sets it
          // again.
          Ui.Repeat = false;
          Ui.MulaiJalan();
          try { result = Run(cd, ref msg, els); }
          catch (Exception ex) { Bug.Galat("Filter + TextJoin", ex); Ui.Error("Gagal, semua perubahan dibatalkan."); result = Result.Failed; }
          finally { Kemajuan.Selesai(); }
          // An exception from Run is logged and becomes Failed for that pass, but it does not stop
          // further repeats.
          done |= result == Result.Succeeded;
        } while (Ui.Repeat);
      } finally { Bug.Fitur = ""; }
      return done || Ui.Wrote ? Result.Succeeded : result;
    }

    Result Run(ExternalCommandData cd, ref string msg, ElementSet els) {
      Document doc = cd.Application.ActiveUIDocument.Document;
      // Templates and title-block revision schedules are left out, and names are sorted
      // case-insensitively, so names[0] is alphabetically first.
      List<ViewSchedule> scheds = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
        .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
      if (scheds.Count < 1) { Ui.Error("Model ini tidak punya schedule."); return Result.Cancelled; }
      string[] names = scheds.Select(v => v.Name).ToArray();
      // The target defaults to the second schedule; with only one schedule, source and target
      // default to the same one.
      Dictionary<string, string> pick = Ui.Ask("Filter + TextJoin (1/2)",
        Field.Combo("srcSched", "Schedule sumber (data diambil)", names, names[0]),
        Field.Combo("tgtSched", "Schedule tujuan (hasil ditulis)", names, names.Length > 1 ? names[1] : names[0]));
      if (pick == null) return Result.Cancelled;

      // Matches the exact name that the combo returned.
      ViewSchedule svSrc = scheds.First(v => v.Name == pick["srcSched"]);
      ViewSchedule svTgt = scheds.First(v => v.Name == pick["tgtSched"]);
      List<Element> src = ElementsOf(doc, svSrc), tgt = ElementsOf(doc, svTgt);
      if (src.Count == 0) { Ui.Error("Schedule sumber '" + svSrc.Name + "' tidak berisi elemen."); return Result.Cancelled; }
      if (tgt.Count == 0) { Ui.Error("Schedule tujuan '" + svTgt.Name + "' tidak berisi elemen."); return Result.Cancelled; }

      // Util.ParamNames is called with 50, and RoomRef.Extend adds more names to that list; the
      // first entry becomes the default for the key and value combos.
      string[] pSrc = RoomRef.Extend(Util.ParamNames(src, doc, 50), src, doc).ToArray();
      string[] pTgt = RoomRef.Extend(Util.ParamNames(tgt, doc, 50), tgt, doc).ToArray();
      // Output choices come only from the target elements; with none, the command stops before the
      // second dialog.
      List<string> outs = Util.WritableParamNames(tgt, doc, 50);
      if (outs.Count == 0) { Ui.Error("Tidak ada satu pun parameter yang bisa ditulis di schedule tujuan."); return Result.Cancelled; }

      Dictionary<string, string> opt = Ui.Ask("Filter + TextJoin (2/2)",
        Field.Combo("valParam", "Ambil nilai dari parameter", pSrc, pSrc[0]),
        Field.Combo("keySrc", "Kunci di schedule sumber", pSrc, pSrc[0]),
        Field.Combo("keyTgt", "Kunci di schedule tujuan", pTgt, pTgt[0]),
        Field.Combo("outParam", "Tulis hasil ke parameter", outs.ToArray(), Pick(outs, "Comments")),
        Field.Text("prefix", "Prefix untuk tiap nilai", ""),
        Field.Text("suffix", "Suffix untuk tiap nilai", ""),
        Field.ComboEditable("delim", "Pemisah gabungan", new[] { ", ", " + ", " | ", "; ", " / ", NO_DELIM, NEWLINE }, ", "),
        Field.Check("unique", "Buang nilai kembar", false),
        Field.Check("sort", "Urutkan hasil", false),
        Field.Check("ignoreEmpty", "Abaikan nilai kosong", true),
        Field.Check("preview", "Mode pratinjau (model tidak diubah)", false),
        Field.Note("Parameter berawalan 'TYPE: ' adalah parameter type. Mengisinya mengubah semua elemen yang setipe, bukan hanya baris itu."),
        Field.Note("Prefix dan suffix menempel pada setiap nilai, bukan pada hasil gabungannya. Nilai 20, 30, 40 dengan prefix '1:' menjadi 1:20, 1:30, 1:40. Spasi ikut terbaca apa adanya."),
        Field.Note("Hasil running fitur ini akan mengganti seluruh isi parameter tujuan eksisting. Centang Mode pratinjau untuk memeriksa hasilnya lebih dulu tanpa mengubah model."));
      if (opt == null) return Result.Cancelled;

      string vSrc = opt["valParam"], kSrc = opt["keySrc"], kTgt = opt["keyTgt"], outP = opt["outParam"];
      string pre = opt["prefix"], post = opt["suffix"];
      string delim = opt["delim"];
      if (delim == NEWLINE) delim = Environment.NewLine;
      else if (delim == NO_DELIM) delim = "";
      // A checked box comes back as "1"; any other value counts as unchecked.
      bool unique = opt["unique"] == "1", sort = opt["sort"] == "1", ignEmpty = opt["ignoreEmpty"] == "1";
      bool preview = opt["preview"] == "1";

      List<string> warn = new List<string>();
      var sideSrc = new List<string[]>();
      var available = new List<string>();
      Kemajuan.Mulai("Filter + TextJoin");
      Kemajuan.Tahap("Membaca schedule sumber", 0, 0.30);
      int si = 0;
      // Adds one [key, value] pair per source element. The value is read only when the key is not
      // blank, otherwise it is "", and only non-blank keys go into available for the sample
      // warning.
      foreach (Element e in src) {
        Kemajuan.Langkah(si++, src.Count);
        string k = ReadValue(doc, e, kSrc);
        sideSrc.Add(new[] { k, string.IsNullOrWhiteSpace(k) ? "" : ReadValue(doc, e, vSrc) });
        if (!string.IsNullOrWhiteSpace(k)) available.Add(k);
      }

      var rows = new List<string[]>();
      var payload = new List<string>();
      var sideTgt = new List<string>();
      var sideOut = new List<string>();
      int blankKey = 0, foundKey = 0, uniqueKeys = 0;

      var keys = tgt.Select(e => ReadValue(doc, e, kTgt)).ToList();
      Kemajuan.Tahap("Menggabungkan nilai tiap baris tujuan", 0.30, 0.55);
      try {
        Dictionary<string, object> input = new Dictionary<string, object>{
          { "sumber", sideSrc }, { "tujuan", keys }, { "awal", pre }, { "akhir", post },
          { "pisah", delim }, { "kosong", IF_EMPTY }, { "unik", unique }, { "urut", sort },
          { "abaikan", ignEmpty } };
        object raw = Akun.Hitung("filter-gabung", input, 60000);

        var produce = Json.Get(raw, "hasil") as List<object>;
        var matched = Json.Get(raw, "cocok") as List<object>;
        object rawKeys = Json.Get(raw, "jumlahKunci");
        object rawSkipped = Json.Get(raw, "dilewati");
        if (produce == null || matched == null || produce.Count != keys.Count || matched.Count != keys.Count ||
            produce.Any(v => !(v is string)) || matched.Any(v => !(v is bool)) ||
            !(rawKeys is double) || !(rawSkipped is double)) {
          throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }

        uniqueKeys = (int)(double)rawKeys;
        if (uniqueKeys == 0) warn.Add("PERHATIAN: kunci sumber '" + kSrc + "' tidak terbaca di '" + svSrc.Name + "'.");
        double noKey = (double)rawSkipped;
        if (noKey > 0) warn.Add(((int)noKey) + " elemen sumber dilewati karena '" + kSrc + "' kosong.");
        // Blank target keys are counted, and non-blank ones are kept as samples. A non-blank key
        // whose flag is false goes to sideOut, and payload[i] holds the text for tgt[i].
        for (int i = 0; i < keys.Count; i++) {
          string k = keys[i];
          if (string.IsNullOrEmpty(k)) blankKey++; else sideTgt.Add(k);
          if ((bool)matched[i]) foundKey++; else if (!string.IsNullOrEmpty(k)) sideOut.Add(k);
          payload.Add((string)produce[i]);
        }
      } catch (HitungGagal ex) {
        Ui.Error(ex);
        return Result.Cancelled;
      }
      // When every target key is blank, one strong warning replaces the count. With 10 targets and
      // 3 blank keys, the count message reports 3.
      if (blankKey == tgt.Count && tgt.Count > 0) warn.Add("PERHATIAN: kunci tujuan '" + kTgt + "' tidak terbaca di '" + svTgt.Name + "' - semua baris jadi '" + IF_EMPTY + "'.");
      else if (blankKey > 0) warn.Add(blankKey + " baris tujuan tidak punya nilai '" + kTgt + "'.");
      // Key samples from both sides are added only when at least one target row did not match.
      if (tgt.Count > 0 && foundKey < tgt.Count) {
        warn.Add("Contoh kunci sumber '" + kSrc + "' di '" + svSrc.Name + "': " + Sample(available));
        warn.Add("Contoh kunci tujuan '" + kTgt + "' di '" + svTgt.Name + "': " + Sample(sideTgt));
        if (sideOut.Count > 0) warn.Add("Kunci tujuan tanpa pasangan: " + Sample(sideOut));
      }

      // -------- tulis ke model (atau hanya pratinjau)
      int wrote = 0, errors = 0;
      // Preview builds the same rows with status PRATINJAU and never opens a transaction.
      if (preview) {
        warn.Add("Mode pratinjau: model tidak diubah sama sekali.");
        for (int i = 0; i < tgt.Count; i++) rows.Add(new[] { Util.EidText(tgt[i].Id), ReadValue(doc, tgt[i], kTgt), payload[i], "PRATINJAU" });
      } else {
        using (Transaction tr = new Transaction(doc, "Rennovel - Filter + TextJoin")) {
          try {
            tr.Start();
            Kemajuan.Tahap("Menulis hasil ke model", 0.55, 0.97);
            for (int i = 0; i < tgt.Count; i++) {
              Kemajuan.Langkah(i, tgt.Count);
              Element e = tgt[i]; string err;
              bool ok = WriteText(doc, e, outP, payload[i], out err);
              if (ok) wrote++; else { errors++; if (errors <= 5) warn.Add("ID " + Util.EidText(e.Id) + ": " + err); }
              rows.Add(new[] { Util.EidText(e.Id), ReadValue(doc, e, kTgt), payload[i], ok ? "OK" : "GAGAL" });
            }
            tr.Commit();
            // Set only after Commit, which makes Execute report Succeeded even if a later pass
            // fails.
            Ui.Wrote = true;
          } catch (Exception ex) {
            // RollBack only applies to a transaction that has started and has not yet ended.
            if (tr.HasStarted() && !tr.HasEnded()) tr.RollBack();
            msg = ex.Message; Ui.Error("Gagal, semua perubahan dibatalkan.", ex); return Result.Failed;
          }
        }
        if (errors > 5) warn.Add("...dan " + (errors - 5) + " kegagalan penulisan lainnya.");
      }

      // Counted in preview as well, because payload comes from the reply rather than from the
      // model.
      int missed = payload.Count(v => v == IF_EMPTY);
      // Indexes 0 to 6 put these header lines, in this order, above the warnings collected
      // earlier.
      warn.Insert(0, "FILTER   : ambil '" + vSrc + "' dari '" + svSrc.Name + "'");
      warn.Insert(1, "INCLUDE  : '" + kSrc + "' di '" + svSrc.Name + "'  =  '" + kTgt + "' di '" + svTgt.Name + "'");
      warn.Insert(2, "TEXTJOIN : pemisah '" + opt["delim"] + "', abaikan kosong " + (ignEmpty ? "ya" : "tidak") + (pre.Length > 0 || post.Length > 0 ? ", tiap nilai jadi '" + pre + "<nilai>" + post + "'" : ""));
      warn.Insert(3, "HASIL KE : '" + outP + "' di '" + svTgt.Name + "'");
      warn.Insert(4, new string('-', 46));
      warn.Insert(5, "Baris sumber terbaca : " + src.Count + " (kunci unik: " + uniqueKeys + ")");
      warn.Insert(6, "Kunci cocok          : " + foundKey + " dari " + tgt.Count + " baris tujuan");

      List<string> rep = new List<string> { Lang.T(preview ? "Pratinjau telah selesai." : "Penggabungan telah selesai.") };
      rep.Add(Lang.F("Sebanyak {0} dari {1} baris telah dicocokkan.", foundKey, tgt.Count));
      if (missed > 0) rep.Add(Lang.F("Sebanyak {0} baris belum menemukan pasangan sehingga diisi '{1}'.", missed, IF_EMPTY));
      if (preview) rep.Add(Lang.T("Model belum diubah karena mode pratinjau sedang aktif."));
      else { rep.Add(Lang.F("Hasil telah tertulis pada {0} baris di parameter '{1}'.", wrote, outP)); if (errors > 0) rep.Add(Lang.F("Sebanyak {0} baris terkendala saat penulisan.", errors)); }
      Ui.ShowTable("Filter + TextJoin", new[] { "Element ID", "Kunci tujuan", "Hasil", "Status" }, rows, string.Join(" ", rep.ToArray()), warn, true);
      return Result.Succeeded;
    }

    /// <summary>
    /// Matches case-insensitively but returns the list's own spelling, and falls back to the first
    /// item; the caller makes sure avail is not empty.
    /// </summary>
    static string Pick(List<string> avail, string favourite) {
      string hit = avail.FirstOrDefault(n => n.Equals(favourite, StringComparison.OrdinalIgnoreCase));
      return hit != null ? hit : avail[0];
    }

    /// <summary>
    /// Collects elements visible in the schedule view, non-type elements first. If there are none,
    /// it collects again without that filter, so schedules whose rows are element types still yield
    /// elements.
    /// </summary>
    static List<Element> ElementsOf(Document doc, ViewSchedule s) {
      List<Element> els = new FilteredElementCollector(doc, s.Id).WhereElementIsNotElementType().ToElements().Where(e => e != null).ToList();
      if (els.Count == 0) els = new FilteredElementCollector(doc, s.Id).ToElements().Where(e => e != null).ToList();
      return els;
    }

    /// <summary>
    /// RoomRef.Read wins whenever it returns text. Otherwise the name is trimmed, lowercased and
    /// matched against English and Indonesian aliases for built-in parameters, and the result is ""
    /// rather than null when nothing is found. For example, " Room Number" on a door gives "room
    /// number", so the number is read from the door's Room.
    /// </summary>
    static string ReadValue(Document doc, Element el, string pname) {
      string s = RoomRef.Read(doc, el, pname);
      if (!string.IsNullOrEmpty(s)) return s;
      string p = (pname ?? "").Trim().ToLowerInvariant();
      bool room = el is Room;

      // Room name is tried first for rooms, then Element.Name; an exception from Name is ignored.
      if (p == "name" || p == "nama") {
        if (room) { s = Bip(el, BuiltInParameter.ROOM_NAME); if (s.Length > 0) return s; }
        try { if (!string.IsNullOrEmpty(el.Name)) return el.Name; } catch { }
      }
      // The number aliases only apply to Room elements.
      if (room && (p == "number" || p == "nomor" || p == "no" || p == "no.")) {
        s = Bip(el, BuiltInParameter.ROOM_NUMBER); if (s.Length > 0) return s;
      }
      // ALL_MODEL_MARK is tried first, then DOOR_NUMBER when the mark is empty.
      if (p == "mark" || p == "tanda") {
        s = Bip(el, BuiltInParameter.ALL_MODEL_MARK); if (s.Length > 0) return s;
        s = Bip(el, BuiltInParameter.DOOR_NUMBER); if (s.Length > 0) return s;
      }
      // Matching here is by substring, and "name"/"nama" are checked before "number"/"nomor".
      if (p.Contains("room") || p.Contains("ruang")) {
        BuiltInParameter? rbip = null;
        if (p.Contains("name") || p.Contains("nama")) rbip = BuiltInParameter.ROOM_NAME;
        else if (p.Contains("number") || p.Contains("nomor")) rbip = BuiltInParameter.ROOM_NUMBER;
        if (rbip != null) {
          if (room) { s = Bip(el, (BuiltInParameter)rbip); if (s.Length > 0) return s; }
          // For family instances, the value comes from the Room that the instance reports, and any
          // exception is swallowed.
          if (el is FamilyInstance fi) {
            try { Room r = fi.Room; if (r != null) { s = Bip(r, (BuiltInParameter)rbip); if (s.Length > 0) return s; } } catch { }
          }
        }
      }
      return "";
    }
    /// <summary>
    /// Returns "" when the parameter is missing or reading it throws, and trims any text it does
    /// find.
    /// </summary>
    static string Bip(Element e, BuiltInParameter bip) {
      try { Parameter p = e.get_Parameter(bip); return p == null ? "" : Util.ParamToString(p).Trim(); }
      catch { return ""; }
    }

    /// <summary>
    /// Returns true with err null, or false with err explaining why. Audit.NilaiLama receives the
    /// parameter before a String value is set. Other storage types go through
    /// Util.SetParamFromString, and a failed conversion suggests picking a Text parameter.
    /// Exceptions become err instead of propagating, so the caller's loop continues.
    /// </summary>
    static bool WriteText(Document doc, Element el, string pname, string text, out string err) {
      err = null;
      Parameter p = Util.FindWritable(el, doc, pname);
      if (p == null) { err = "parameter '" + pname + "' tidak ada di elemen ini"; return false; }
      if (p.IsReadOnly) { err = "parameter '" + pname + "' read-only"; return false; }
      try {
        if (p.StorageType == StorageType.String) { Audit.NilaiLama(p); if (!p.Set(text)) { err = "Revit menolak penulisan (workset / elemen terkunci?)"; return false; } return true; }
        if (!Util.SetParamFromString(p, text)) { err = "'" + text + "' tidak cocok untuk parameter '" + pname + "' yang bertipe " + p.StorageType + ". Pilih parameter bertipe Text kalau hasilnya berupa kalimat"; return false; }
        return true;
      } catch (Exception ex) { err = ex.Message; return false; }
    }

    /// <summary>
    /// Keeps the first eight distinct non-empty values in input order, each quoted and joined by ",
    /// ". For example, ["A", "", "A", "B"] gives 'A', 'B', and no values give "(tidak ada)".
    /// </summary>
    static string Sample(List<string> seq) {
      var keep = new List<string>();
      foreach (string v in seq) {
        if (string.IsNullOrEmpty(v)) continue;
        if (!keep.Contains(v)) keep.Add(v);
        if (keep.Count >= 8) break;
      }
      return keep.Count == 0 ? "(tidak ada)" : string.Join(", ", keep.Select(v => "'" + v + "'").ToArray());
    }
  }
}
