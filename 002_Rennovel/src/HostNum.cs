/*
 * Numbers room-serving elements by writing each one's room number, taken from its To or From side
 * room, into a writable parameter the user picks, optionally framed by prefix and suffix values
 * read from other parameters and joined with separators. Run collects hosts through the NumSpec
 * and asks for settings. It resolves every host's room number first, optionally requests per-room
 * sequence numbers from Akun.Hitung over a spatial ordering, then writes everything in one
 * transaction and shows a result table. OfCategory and CurtainWalls are collectors that return
 * element lists of the kind Collect yields.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Rennovel
{
    // Mesin penomoran bersama untuk elemen yang melayani ruang. Tiap perintah
    // penomoran cukup memberi NumSpec; penulisan parameter dibagi di sini.
    internal static class HostNum
    {
        /// <summary>
        /// Sentinel shown as the first choice in the prefix, suffix and separator combos; Clean
        /// turns it into an empty string, meaning that part is left out.
        /// </summary>
        public const string NONE = "(kosong saja)";

        /// <summary>
        /// Returns Cancelled when nothing is collected, nothing is writable, a dialog is dismissed,
        /// a name is empty or the sequence request fails. Returns Failed only when the write
        /// transaction throws, and only then sets msg. Otherwise it returns Succeeded, even if some
        /// elements were skipped or failed.
        /// </summary>
        public static Result Run(ExternalCommandData cd, ref string msg, NumSpec spec)
        {
            Document doc = cd.Application.ActiveUIDocument.Document;

            List<Element> hosts = spec.Collect(doc);
            if (hosts.Count == 0) { Ui.Error(spec.Kosong); return Result.Cancelled; }

            List<string> src = Util.ParamNames(hosts, doc, 50);
            src = RoomRef.Extend(src, hosts, doc);
            // The NONE entry is prepended so prefix and suffix can be left out; separators use the
            // same sentinel but stay editable for custom text.
            string[] withNone = (new[] { NONE }).Concat(src).ToArray();
            string[] seps = { NONE, "-", ".", "/", "_", " " };

            List<string> writable = Util.WritableParamNames(hosts, doc, 50);
            if (writable.Count == 0) { Ui.Error(spec.TakBisaTulis); return Result.Cancelled; }
            // Default target is Mark if present (case-insensitive), else Comments, else the first
            // writable name; Pick needs a non-empty list, which the check above guarantees.
            string target = Pick(writable, "Mark", "Comments");

            var v = Ui.Ask(spec.Title,
                Field.Combo("param", "Tulis ke parameter", writable.ToArray(), target),
                Field.Combo("src", "Ruang acuan", new[] { "Otomatis (To lalu From)", "To Room saja", "From Room saja" }, "Otomatis (To lalu From)"),
                Field.Combo("prefix", "Prefix (dari parameter elemen)", withNone, NONE),
                Field.ComboEditable("sepPre", "Pemisah prefix", seps, NONE),
                Field.Combo("suffix", "Suffix (dari parameter elemen)", withNone, NONE),
                Field.ComboEditable("sepSuf", "Pemisah suffix", seps, NONE),
                Field.Check("seq", "Buat nomor urut berdasarkan ruang", false),
                Field.Note(Lang.F("Penomoran ini menimpa isi parameter tujuan pada seluruh {0}. Dua yang melayani ruang sama akan bernilai sama, dan Revit menandainya sebagai duplicate Mark - itu memang wajar di sini. Ctrl+Z mengembalikan seluruh perubahan sekaligus.", Lang.T(spec.Noun))));
            if (v == null) return Result.Cancelled;

            string param = v["param"].Trim();
            // Keeps the label text itself; RoomNumber only tests whether it starts with "To" or
            // "From", so the three labels map to To, From and To-then-From.
            string src0 = v["src"];
            string prefix = Clean(v["prefix"]);
            string suffix = Clean(v["suffix"]);
            string sPre = Clean(v["sepPre"]);
            string sSuf = Clean(v["sepSuf"]);
            bool withSeq = v["seq"] == "1";
            if (param.Length == 0) { Ui.Error("Nama parameter tidak boleh kosong."); return Result.Cancelled; }

            string seqParam = null; int digits = 0;
            if (withSeq)
            {
                // The favourites are reversed here, so when both exist the default differs from
                // the main target's default.
                string preferred = Pick(writable, "Comments", "Mark");
                var s = Ui.Ask(spec.SeqTitle,
                    Field.Combo("seqParam", "Tulis nomor urut ke parameter", writable.ToArray(), preferred),
                    Field.Text("seqDigits", "Jumlah digit 0 didepan nomor urut", "0"));
                if (s == null) return Result.Cancelled;
                seqParam = s["seqParam"].Trim();
                // Unparseable input falls back to 0 digits; a negative count is clamped to 0 when
                // sent.
                if (!int.TryParse(s["seqDigits"].Trim(), out digits)) digits = 0;
                if (seqParam.Length == 0) { Ui.Error("Parameter tujuan nomor urut belum dipilih."); return Result.Cancelled; }
            }

            Kemajuan.Mulai(spec.Title);
            Kemajuan.Tahap("Mencari ruang tiap elemen", 0, 0.45);
            // Room numbers keyed by element id, with an empty string when no room is found; both
            // the sequence request and the write loop read this map, so every host gets an entry
            // before either runs.
            var roomOf = new Dictionary<long, string>();
            int rn = 0;
            foreach (Element h in hosts) { roomOf[Util.Eid(h.Id)] = RoomNumber(doc, h, src0); Kemajuan.Langkah(++rn, hosts.Count); }

            // Coordinates are rounded to 4 decimal places, so two hosts whose X differs only
            // beyond that compare equal on X and are ordered by Y.
            Dictionary<long, string> seqOf = null;
            if (withSeq)
            {
                // Urutan spasial tetap (level, lalu X, lalu Y); nomor urut dihitung per kelompok ruang.
                List<Element> ordered = hosts.OrderBy(e => Util.LevelElevation(e, doc))
                    .ThenBy(e => System.Math.Round(Util.GetPoint(e).X, 4))
                    .ThenBy(e => System.Math.Round(Util.GetPoint(e).Y, 4)).ToList();
                try
                {
                    // Each ordered host's room number goes as its group; the reply is matched to
                    // ordered by position.
                    object jawab = Akun.Hitung("nomor-elemen", new System.Collections.Generic.Dictionary<string, object> {
                        { "mulai", 1 }, { "digit", System.Math.Max(0, digits) },
                        { "ruang", false }, { "awal", "" }, { "akhir", "" },
                        { "kelompok", ordered.Select(e => roomOf[Util.Eid(e.Id)]).ToArray() } }, 60000);
                    var daftar = jawab as List<object>;
                    // The reply must be a list of strings exactly as long as ordered, otherwise
                    // HitungGagal ends the command before anything is written.
                    if (daftar == null || daftar.Count != ordered.Count || daftar.Any(n => !(n is string)))
                        throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
                    seqOf = new Dictionary<long, string>();
                    // Mapped back by id because the write loop walks hosts in their original
                    // order, not the spatial order.
                    for (int i = 0; i < ordered.Count; i++) seqOf[Util.Eid(ordered[i].Id)] = (string)daftar[i];
                }
                catch (HitungGagal f) { Ui.Error(f); return Result.Cancelled; }
            }

            var rows = new List<string[]>();
            var values = new List<string>();
            int ok = 0, fail = 0, lewat = 0, kosong = 0, seqOk = 0, seqFail = 0;

            // One transaction for all writes, sequence numbers included; any exception rolls back
            // everything and returns Failed.
            using (Transaction tx = new Transaction(doc, "Rennovel - " + spec.Title))
            {
                try
                {
                    tx.Start();
                    Kemajuan.Tahap("Menulis nomor", 0.45, 0.95);
                    int i = 0;
                    foreach (Element h in hosts)
                    {
                        Kemajuan.Langkah(i++, hosts.Count);
                        long id = Util.Eid(h.Id);
                        string room = roomOf[id];
                        string seqVal = "";
                        if (withSeq)
                        {
                            // The sequence number is written before the main parameter is checked,
                            // so a host skipped for the main parameter can still receive it; a
                            // failed write marks the table cell with "(gagal)".
                            seqVal = seqOf[id];
                            var ps = h.LookupParameter(seqParam);
                            if (ps != null && !ps.IsReadOnly && Util.SetParamFromString(ps, seqVal)) seqOk++;
                            else { seqFail++; seqVal = Lang.F("{0} (gagal)", seqVal); }
                        }

                        Parameter p = h.LookupParameter(param);
                        if (p == null || p.IsReadOnly)
                        {
                            lewat++;
                            rows.Add(Row(h, doc, room, "", "", "", seqVal, withSeq, "DILEWATI (parameter '" + param + "' tidak bisa ditulis)"));
                            continue;
                        }

                        string pre = ValueOf(doc, h, prefix);
                        string suf = ValueOf(doc, h, suffix);
                        // Joined as prefix, separator, room, then separator, suffix; whether an
                        // empty part drops its separator depends on Util.Combine.
                        string mark = Util.Combine(Util.Combine(pre, sPre, room), sSuf, suf);
                        // An empty result means no room and no prefix or suffix text; the
                        // parameter is left untouched instead of being cleared.
                        if (mark.Length == 0)
                        {
                            kosong++;
                            rows.Add(Row(h, doc, room, pre, suf, "", seqVal, withSeq, "DILEWATI (hasil kosong)"));
                            continue;
                        }

                        bool good = Util.SetParamFromString(p, mark);
                        // Only successfully written marks are collected, so the duplicate count
                        // ignores failed and skipped hosts.
                        if (good) { ok++; values.Add(mark); } else fail++;
                        rows.Add(Row(h, doc, room, pre, suf, mark, seqVal, withSeq, good ? "OK" : "GAGAL"));
                    }
                    Kemajuan.Tahap("Menyimpan perubahan ke model", 0.95, 1.0);
                    tx.Commit();
                    Ui.Wrote = true;
                }
                catch (System.Exception ex)
                {
                    // Rolls back only a started, unfinished transaction, e.g. not when the failure
                    // happened before Start or after Commit.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    msg = ex.Message;
                    Ui.Error("Gagal, semua perubahan dibatalkan.", ex);
                    return Result.Failed;
                }
            }

            // Duplikasi hanya informasi; elemen yang berbagi ruang memang boleh bernilai sama.
            int dups = values.GroupBy(s => s).Where(g => g.Count() > 1).Sum(g => g.Count());

            string noun = Lang.T(spec.Noun);
            var msgs = new List<string> { Lang.F("Penomoran {0} telah selesai.", noun) };
            msgs.Add(Lang.F("Nilai telah tertulis pada {0} {1} di parameter '{2}'.", ok, noun, param));
            if (fail > 0) msgs.Add(Lang.F("Sebanyak {0} {1} terkendala saat penulisan.", fail, noun));
            if (lewat > 0) msgs.Add(Lang.F("Sebanyak {0} {1} belum memiliki parameter '{2}' yang dapat ditulis.", lewat, noun, param));
            if (kosong > 0) msgs.Add(Lang.F("Sebanyak {0} {1} telah dilewati karena hasilnya kosong.", kosong, noun));
            // dups counts every element in a repeated group: three hosts all written "101" add 3,
            // not 2.
            if (dups > 0) msgs.Add(Lang.F("Sebanyak {0} {1} bernilai sama karena berbagi ruang.", dups, noun));
            if (withSeq)
            {
                msgs.Add(Lang.F("Nomor urut telah tertulis pada {0} {1} di parameter '{2}'.", seqOk, noun, seqParam));
                if (seqFail > 0) msgs.Add(Lang.F("Sebanyak {0} {1} terkendala saat menerima nomor urut.", seqFail, noun));
            }

            // Header order must match Row: the target parameter's name heads the mark column, and
            // the sequence column exists only with withSeq.
            var cols = new List<string> { "Element ID", "Tipe", "Level", "Ruang", "Prefix", "Suffix", param };
            if (withSeq) cols.Add("No. urut");
            cols.Add("Status");
            Ui.ShowTable(spec.Title, cols.ToArray(), rows, string.Join(" ", msgs.ToArray()), (List<string>)null, true);
            return Result.Succeeded;
        }

        /// <summary>
        /// Builds one table row in the column order set at the end of Run; the sequence cell is
        /// added only when withSeq, keeping rows as wide as the header.
        /// </summary>
        private static string[] Row(Element e, Document doc, string room, string pre, string suf, string mark, string seq, bool withSeq, string status)
        {
            var l = new List<string> { Util.EidText(e.Id), e.Name, Util.LevelName(e, doc), room, pre, suf, mark };
            if (withSeq) l.Add(seq);
            l.Add(status);
            return l.ToArray();
        }

        // Parameter pertama dari daftar pilihan yang tersedia; bila tak ada, parameter pertama yang ada.
        public static string Pick(List<string> avail, params string[] favourites)
        {
            foreach (string f in favourites)
            {
                string a = avail.FirstOrDefault(n => n.Equals(f, System.StringComparison.OrdinalIgnoreCase));
                if (a != null) return a;
            }
            // Throws when avail is empty; callers check for that first.
            return avail[0];
        }

        // Pilihan "(kosong saja)" berarti tanpa awalan/akhiran; nilai lain dipakai apa adanya.
        private static string Clean(string v)
        {
            if (v == null) return "";
            // Only the comparison trims, so a chosen " " separator stays a single space instead of
            // becoming empty.
            return v.Trim() == NONE ? "" : v;
        }

        // Nilai parameter acuan pada elemen; string kosong bila tidak ada nama parameter.
        private static string ValueOf(Document doc, Element e, string paramName)
        {
            if (string.IsNullOrEmpty(paramName)) return "";
            return RoomRef.Read(doc, e, paramName);
        }

        // Nomor ruang di sisi To atau From sesuai pilihan ruang acuan.
        private static string RoomNumber(Document doc, Element e, string src)
        {
            Room to = RoomRef.SideRoom(doc, e, "to");
            Room from = RoomRef.SideRoom(doc, e, "from");
            // Any other choice uses the To room, falling back to From; the fixed choices return ""
            // when that side has no room.
            Room chosen = src.StartsWith("To") ? to : src.StartsWith("From") ? from : (to ?? from);
            if (chosen == null) return "";
            Parameter p = chosen.get_Parameter(BuiltInParameter.ROOM_NUMBER);
            // A missing parameter or null value gives "", and the result is trimmed so spaces
            // never reach the mark.
            string v = p == null ? "" : p.AsString() ?? "";
            return v.Trim();
        }

        public static List<Element> OfCategory(Document doc, BuiltInCategory bic)
        {
            // Keeps only FamilyInstance instances of the category; element types and non-family
            // elements are dropped.
            return new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().OfType<FamilyInstance>().Cast<Element>().ToList();
        }

        public static List<Element> CurtainWalls(Document doc)
        {
            var list = new List<Element>();
            foreach (Wall w in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().OfType<Wall>())
            {
                bool kurtain = false;
                // A wall counts as curtain if its type kind is Curtain or, failing that, it has a
                // curtain grid; exceptions from either check are swallowed and leave that check
                // false.
                try { WallType wt = w.WallType; if (wt != null && wt.Kind == WallKind.Curtain) kurtain = true; } catch { }
                if (!kurtain) { try { kurtain = w.CurtainGrid != null; } catch { } }
                if (kurtain) list.Add(w);
            }
            // Every mullion instance is added unfiltered, so the list mixes curtain walls and
            // their mullions.
            foreach (Element m in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CurtainWallMullions).WhereElementIsNotElementType()) list.Add(m);
            return list;
        }
    }
}
