/*
 * Places leader text notes beside legend components in a Revit legend view, through two external
 * commands that share the LegendPasang helpers. Each command checks that the active view is a
 * non-template legend, collects the project's text note types, asks for options, then loops until
 * Esc: pick a component, pick a text position, read text from the component's type, and write one
 * note in its own transaction through CmdLegendTag.Tulis. CmdLegendKeynote also reads the project
 * keynote table, asks Akun.Hitung for each entry's display text, and can write a chosen key into
 * the type's Keynote parameter. Each attempt becomes a row in a closing result table. KolomName
 * holds distance parsing and point layout helpers that neither command calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    /// <summary>
    /// Standalone numeric helpers: distance parsing, points along an axis, and merging of nearby
    /// points.
    /// </summary>
    internal static class KolomName
    {
        /// <summary>
        /// JARAK_MIN_MM and JARAK_MAKS_MM are the inclusive bounds ParseJarak accepts; TOL_MM is
        /// not read inside this class.
        /// </summary>
        public const double TOL_MM = 80.0;
        public const double JARAK_MIN_MM = 200.0;
        public const double JARAK_MAKS_MM = 20000.0;

        /// <summary>
        /// Returns the parsed value, or -1 for empty, unparseable or out-of-range input. All spaces
        /// are removed and commas become dots, so "1 200,5" parses as 1200.5, while "1,200" parses
        /// as 1.2 and is rejected as below 200. NumberStyles.Float also accepts exponents, so "2e3"
        /// gives 2000.
        /// </summary>
        public static double ParseJarak(string s)
        {
            string t = (s ?? "").Trim().Replace(" ", "").Replace(",", ".");
            if (t.Length == 0) return -1;
            double v;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return -1;
            // Both bounds are inclusive: 200 and 20000 are accepted, 199.9 is not.
            if (v < JARAK_MIN_MM || v > JARAK_MAKS_MM) return -1;
            return v;
        }

        /// <summary>Posisi kolom sepanjang sumbu: awal, akhir, dan titik pecah di
        /// dalamnya; celah yang lebih dari maks dibagi rata.</summary>
        public static double[] Titik(double panjang, double[] pecah, double maks)
        {
            List<double> xs = new List<double>();
            // A zero or negative length gives an empty array, not even a start point.
            if (panjang <= 0) return xs.ToArray();
            List<double> a = new List<double>();
            a.Add(0);
            a.Add(panjang);
            if (pecah != null)
                foreach (double p in pecah)
                    if (p > 1e-9 && p < panjang - 1e-9) a.Add(p);
            a.Sort();
            for (int i = 0; i < a.Count; i++)
            {
                // A value within 1e-9 of the previous sorted value is skipped, so duplicate break
                // points give one position.
                if (i == 0 || a[i] - a[i - 1] > 1e-9) xs.Add(a[i]);
                // The last value has no following gap, so the loop stops before reading a[i + 1].
                if (i == a.Count - 1) break;
                double x1 = a[i], x2 = a[i + 1], g = x2 - x1;
                // A gap longer than maks is cut into n equal parts, with n the smallest count
                // whose parts fit. Example: length 10000, no breaks, maks 3000 gives g/maks = 3.33
                // and n = 4, adding 2500, 5000 and 7500. The -1e-9 keeps an exact multiple from
                // rounding up: g 6000 with maks 3000 gives n = 2 and one midpoint.
                if (maks > 0 && g > maks + 1e-9)
                {
                    int n = (int)Math.Ceiling(g / maks - 1e-9);
                    if (n >= 2) for (int k = 1; k < n; k++) xs.Add(x1 + g * k / n);
                }
            }
            xs.Sort();
            return xs.ToArray();
        }

        /// <summary>Titik yang berjarak paling jauh tol dari titik sebelumnya dipetakan
        /// ke indeks titik pertama itu; selainnya ke indeksnya sendiri.</summary>
        public static int[] Rapat(double[][] titik, double tol)
        {
            // A null array gives an empty map.
            int n = titik == null ? 0 : titik.Length;
            int[] peta = new int[n];
            for (int i = 0; i < n; i++)
            {
                peta[i] = i;
                // Entries that are null or have fewer than two coordinates map to themselves and
                // are never matched by later points.
                if (titik[i] == null || titik[i].Length < 2) continue;
                for (int j = 0; j < i; j++)
                {
                    // Only entries that still map to themselves are compared, so no chains form.
                    // With tol 80 and points (0,0), (50,0), (120,0), the map is [0, 0, 2]: the
                    // third point is 120 from point 0 and is never compared with point 1.
                    if (peta[j] != j || titik[j] == null || titik[j].Length < 2) continue;
                    double dx = titik[i][0] - titik[j][0], dy = titik[i][1] - titik[j][1];
                    // Only x and y count. Squared distances are compared, and a distance exactly
                    // equal to tol still merges.
                    if (dx * dx + dy * dy <= tol * tol) { peta[i] = j; break; }
                }
            }
            return peta;
        }
    }

    /// <summary>Basis Tag Legend Keynote: tulisan berleader gaya Revit di legend view.
    /// Teks dibaca dari parameter tipe legend component - tag (nomor) dan keynote (catatan
    /// rujukan). Teks biasa, bukan tag berparameter: kalau tipenya diubah, pasang ulang.</summary>
    internal static class LegendAnno
    {
        /// <summary>
        /// Separator between key and text in list rows; KunciDari relies on it to recover the key
        /// from a whole row.
        /// </summary>
        public const string PISAH = "  -  ";
        /// <summary>
        /// These three labels are the display choices; CmdLegendKeynote.Run turns them into modes
        /// 0, 1 and 2.
        /// </summary>
        public const string NOMOR = "Nomor keynote";
        public const string TEKS = "Teks keynote";
        public const string NOMOR_TEKS = "Nomor dan teks keynote";

        /// <summary>
        /// Null parts become empty strings, so Baris("A1", "Door") gives "A1  -  Door" and
        /// Baris("A1", null) gives "A1  -  ".
        /// </summary>
        public static string Baris(string key, string teks)
        {
            return (key ?? "") + PISAH + (teks ?? "");
        }

        /// <summary>Kunci dari jawaban, atau null. Cocok persis dulu, lalu tanpa beda huruf
        /// besar-kecil, lalu kunci terpanjang yang diikuti pemisah di awal jawaban.</summary>
        public static string KunciDari(string jawab, IList<string> kunci)
        {
            // The answer is trimmed first so stray spaces from an editable combo do not defeat the
            // exact matches. Example: "A1  -  Door" with keys A1 and A10 fails both equality
            // passes, then matches A1 as a prefix followed by the separator.
            string s = (jawab ?? "").Trim();
            if (s.Length == 0 || kunci == null) return null;
            foreach (string k in kunci)
                if (string.Equals(k, s, StringComparison.Ordinal)) return k;
            foreach (string k in kunci)
                if (string.Equals(k, s, StringComparison.OrdinalIgnoreCase)) return k;
            string hasil = null;
            foreach (string k in kunci)
                if (!string.IsNullOrEmpty(k) && s.StartsWith(k + PISAH, StringComparison.Ordinal))
                    if (hasil == null || k.Length > hasil.Length) hasil = k;
            return hasil;
        }

        /// <summary>Benar bila ujung leader tidak di kanan tulisan, dilihat dalam
        /// sistem koordinat view.</summary>
        public static bool LeaderKiri(double ujung, double tulisan)
        {
            // A leader end level with the text counts as left.
            return ujung <= tulisan;
        }
    }

    /// <summary>Helper bersama CmdLegendTag dan CmdLegendKeynote.</summary>
    internal static class LegendPasang
    {
        /// <summary>
        /// Used by the selection filter. An element counts only if its category id equals the
        /// legend components category, and any exception reading the category yields false.
        /// </summary>
        public static bool Komponen(Element e)
        {
            try { return e != null && e.Category != null && Util.Eid(e.Category.Id) == (long)BuiltInCategory.OST_LegendComponents; }
            catch { return false; }
        }

        /// <summary>
        /// Returns the active view only when it is a legend and not a template. Otherwise it shows
        /// an error and returns null, and both Run methods then return Cancelled.
        /// </summary>
        public static View Legend(Document doc)
        {
            View v = doc.ActiveView;
            if (v != null && !v.IsTemplate && v.ViewType == ViewType.Legend) return v;
            Ui.Error(Lang.T("Buka dulu legend view yang berisi legend component, lalu jalankan lagi dari sana. Di view lain, tag dan keynote bawaan Revit sudah bisa dipakai."));
            return null;
        }

        /// <summary>
        /// The LEGEND_COMPONENT parameter holds the id of the type the component shows. Null
        /// results from a missing parameter, an element that is not an ElementType, or any
        /// exception.
        /// </summary>
        public static ElementType Tipe(Document doc, Element komp)
        {
            try
            {
                Parameter p = komp.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                return p == null ? null : doc.GetElement(p.AsElementId()) as ElementType;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gives "Family: Type", or just the type name when the family name is empty or cannot be
        /// read, and "?" for a null type.
        /// </summary>
        public static string Nama(ElementType t)
        {
            if (t == null) return "?";
            string fam = "";
            try { fam = t.FamilyName ?? ""; } catch { }
            return fam.Length > 0 ? fam + ": " + t.Name : t.Name;
        }

        /// <summary>
        /// Maps text note type names to ids; on duplicate names the first one collected wins. The
        /// default becomes the document's default text type name when it is in the map, else the
        /// first key, and null when there are no types, which both callers check through Count.
        /// </summary>
        public static Dictionary<string, ElementId> JenisTeks(Document doc, out string bawaan)
        {
            Dictionary<string, ElementId> map = new Dictionary<string, ElementId>();
            foreach (TextNoteType tnt in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>())
                if (tnt != null && !map.ContainsKey(tnt.Name)) map[tnt.Name] = tnt.Id;
            bawaan = map.Keys.FirstOrDefault();
            try
            {
                Element d = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType));
                if (d != null && map.ContainsKey(d.Name)) bawaan = d.Name;
            }
            catch { }
            return map;
        }

        /// <summary>Klik komponen; mengembalikan elemen dan titik kliknya (atau null bila Esc).</summary>
        public static Element Klik(UIDocument uidoc, string prompt, out XYZ titik)
        {
            titik = null;
            Reference r;
            // Saring limits picking to legend components. Esc raises OperationCanceledException,
            // which becomes a null return and ends the caller's loop.
            try { r = uidoc.Selection.PickObject(ObjectType.Element, new Saring(), prompt); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            Element e = uidoc.Document.GetElement(r);
            // When no picked point is available, the centre of the element's bounding box in the
            // active view is used. If that also fails, titik stays null and callers fall back to
            // the text position.
            try { titik = r.GlobalPoint; } catch { }
            if (titik == null)
            {
                try { BoundingBoxXYZ b = e.get_BoundingBox(uidoc.Document.ActiveView); if (b != null) titik = (b.Min + b.Max) / 2; } catch { }
            }
            return e;
        }

        /// <summary>Titik letak tulisan, atau null bila Esc atau Revit menolak klik titik
        /// (yang terakhir disertai pesan).</summary>
        public static XYZ Letak(UIDocument uidoc, string prompt)
        {
            // Any other exception is shown with its message and then treated like Esc, so the
            // caller's loop ends.
            try { return uidoc.Selection.PickPoint(prompt); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
            catch (Exception e)
            {
                Ui.Error("Revit tidak menerima klik titik di view ini, jadi tulisannya tidak bisa diletakkan. Coba lagi di legend view lain, atau laporkan pesan di bawah ini.", e);
                return null;
            }
        }

        /// <summary>
        /// Projects the leader end onto the plane through pos perpendicular to the view direction,
        /// so the end lies in the text's plane: a point 5 units in front of pos along ViewDirection
        /// is moved back by 5. Text whose leader end is not right of it is left-aligned with
        /// TNLT_ARC_R; otherwise it is centred with TNLT_ARC_L.
        /// </summary>
        public static TextNote Pasang(Document doc, View v, XYZ ujung, XYZ pos, string isi, ElementId jenis)
        {
            XYZ dir = v.ViewDirection;
            XYZ ujungDepan = ujung - dir.Multiply((ujung - pos).DotProduct(dir));
            bool kiri = LegendAnno.LeaderKiri(ujungDepan.DotProduct(v.RightDirection), pos.DotProduct(v.RightDirection));
            TextNoteOptions opt = new TextNoteOptions(jenis);
            opt.HorizontalAlignment = kiri ? HorizontalTextAlignment.Left : HorizontalTextAlignment.Center;
            TextNote tn = TextNote.Create(doc, v.Id, pos, isi, opt);
            Leader ld = tn.AddLeader(kiri ? TextNoteLeaderTypes.TNLT_ARC_R : TextNoteLeaderTypes.TNLT_ARC_L);
            ld.End = ujungDepan;
            return tn;
        }

        /// <summary>
        /// No rows means Esc at the first pick, which returns Cancelled with no table. Any row
        /// shows the table and returns Succeeded, even if n is zero because every attempt failed.
        /// </summary>
        public static Result Hasil(string judul, View v, int n, List<string[]> rows, List<string> log)
        {
            if (rows.Count == 0) return Result.Cancelled;
            List<string> sub = new List<string>();
            sub.Add(Lang.F("{0} tulisan berleader dipasang di legend '{1}'.", n, v.Name));
            sub.Add(Lang.T("Isinya teks biasa yang dibaca dari tipe tiap legend component - kalau tipenya diubah, pasang ulang. Tiap tulisan satu langkah Undo."));
            Ui.ShowTable(judul, new[] { "No", "Legend component", "Isi", "Keterangan" },
                rows, string.Join(" ", sub.ToArray()), log, true);
            return Result.Succeeded;
        }

        /// <summary>
        /// Element filtering does all the restriction; every reference on an allowed element is
        /// accepted.
        /// </summary>
        sealed class Saring : ISelectionFilter
        {
            public bool AllowElement(Element e) { return LegendPasang.Komponen(e); }
            public bool AllowReference(Reference r, XYZ p) { return true; }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdLegendTag : IExternalCommand
    {
        public const string JUDUL = "Tag Legend Component";
        /// <summary>
        /// Choices offered in the dialog; Baca turns each into the text read from the type.
        /// </summary>
        static readonly string[] ISI = { "Type Mark", "Type Name", "Family and Type", "Description", "Type Comments", "Model" };

        /// <summary>
        /// Runs Run again while Ui.Repeat is set during a run; the flag is reset before each pass.
        /// The result is Succeeded if any pass succeeded or Ui.Wrote shows a committed note, so a
        /// later cancel does not hide placed notes. Bug.Fitur is cleared in the finally even after
        /// an exception.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result res; bool sukses = false;
            Ui.Wrote = false;
            // When Gerbang.Boleh returns false the command stops with Cancelled before anything
            // else runs.
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { res = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(JUDUL, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); res = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    sukses |= res == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            return (sukses || Ui.Wrote) ? Result.Succeeded : res;
        }

        /// <summary>
        /// "Type Name" and "Family and Type" come from names. The other choices read a built-in
        /// parameter, and any unmatched choice falls through to Type Mark. A missing parameter, a
        /// null AsString or an exception gives "".
        /// </summary>
        static string Baca(ElementType t, string isi)
        {
            if (isi == "Type Name") return t.Name;
            if (isi == "Family and Type") return LegendPasang.Nama(t);
            BuiltInParameter bp =
                isi == "Description" ? BuiltInParameter.ALL_MODEL_DESCRIPTION :
                isi == "Type Comments" ? BuiltInParameter.ALL_MODEL_TYPE_COMMENTS :
                isi == "Model" ? BuiltInParameter.ALL_MODEL_MODEL :
                BuiltInParameter.ALL_MODEL_TYPE_MARK;
            try { Parameter p = t.get_Parameter(bp); return p != null ? (p.AsString() ?? "") : ""; }
            catch { return ""; }
        }

        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View v = LegendPasang.Legend(doc);
            if (v == null) return Result.Cancelled;
            string bawaan;
            // JenisTeks runs before the dialog because its names fill the text type combo and its
            // default preselects it.
            Dictionary<string, ElementId> jenis = LegendPasang.JenisTeks(doc, out bawaan);
            if (jenis.Count == 0) { Ui.Error(Lang.T("Proyek ini belum punya jenis teks (Text Type) sama sekali, jadi tag tidak bisa ditulis.")); return Result.Cancelled; }
            Dictionary<string, string> opsi = Ui.Ask(JUDUL, new Field[] {
                Field.Combo("isi", "Isi tag (parameter tipenya)", ISI, "Type Mark"),
                Field.Combo("teks", "Jenis teks", jenis.Keys.ToArray(), bawaan),
                Field.Note("Klik legend component yang mau diberi tag, lalu klik letak tag-nya - tag berleader bebas langsung jadi. Ulangi untuk tag berikutnya; tekan Esc untuk selesai. MENGUBAH MODEL.")});
            if (opsi == null) return Result.Cancelled;
            string param = opsi["isi"];
            ElementId sid = jenis[opsi["teks"]];
            List<string[]> rows = new List<string[]>();
            List<string> log = new List<string>();
            log.Add(Util.Banner(doc));
            int jum = 0;
            while (true)
            {
                XYZ ptPick;
                Element komp = LegendPasang.Klik(uidoc, Lang.T("Tag Legend: klik legend component. Esc untuk selesai."), out ptPick);
                if (komp == null) break;
                XYZ pos = LegendPasang.Letak(uidoc, Lang.T("Tag Legend: klik letak tag."));
                // Esc at the placement step ends the whole loop, not just this component.
                if (pos == null) break;
                ElementType t = LegendPasang.Tipe(doc, komp);
                string nama = LegendPasang.Nama(t);
                // A component whose type cannot be read gets empty text and is then written as
                // "?".
                string isi = t == null ? "" : Baca(t, param).Trim();
                string catatan = "";
                if (isi.Length == 0) { isi = "?"; catatan = Lang.F("{0} tipe ini kosong - isi lalu pasang ulang.", param); log.Add("[PERIKSA] " + Lang.F("'{0}': {1} kosong, tag ditulis '?'.", nama, param)); }
                // The leader ends where the component was clicked, or at the text position when
                // that point is unknown.
                string gagal = Tulis(doc, v, ptPick ?? pos, pos, isi, sid, null, null);
                if (gagal == null) jum++;
                else { catatan = gagal; log.Add("[PERIKSA] " + Lang.F("Tag untuk '{0}' tidak jadi: {1}", nama, gagal)); }
                // One row per attempt; a failed attempt shows "-" as its content and the error as
                // its note.
                rows.Add(new[] { (rows.Count + 1).ToString(CultureInfo.InvariantCulture), nama, gagal == null ? isi : "-", catatan });
            }
            return LegendPasang.Hasil(JUDUL, v, jum, rows, log);
        }

        /// <summary>Null bila sukses; isi pesan galat bila tidak.</summary>
        internal static string Tulis(Document doc, View v, XYZ ujung, XYZ pos, string isi, ElementId jenis, ElementType tipeKey, string key)
        {
            // One transaction per note makes each note its own undo step.
            using (Transaction tx = new Transaction(doc, "Rennovel - Tag Legend"))
            {
                try
                {
                    tx.Start();
                    CmdDoorLegend.Hush(tx, null);
                    // Only CmdLegendKeynote passes tipeKey. The key is written before the note is
                    // created, so if it cannot be set the rollback leaves no note.
                    if (tipeKey != null)
                    {
                        //- Nomor keynote yang dipilih ditulis ke parameter Keynote tipenya.
                        Parameter pk = tipeKey.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                        // A missing or read-only parameter, or Set returning false, all give the
                        // same message.
                        if (pk == null || pk.IsReadOnly || !pk.Set(key)) { tx.RollBack(); return Lang.T("parameter Keynote tipenya tidak bisa diisi"); }
                    }
                    LegendPasang.Pasang(doc, v, ujung, pos, isi, jenis);
                    // Ui.Wrote is set only after a successful commit, which Execute uses for its
                    // final result.
                    if (tx.Commit() != TransactionStatus.Committed) return Lang.T("Revit membatalkan perubahannya");
                    Ui.Wrote = true;
                    return null;
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction still open when the exception hit; the
                    // exception's message becomes the failure text.
                    if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                    return ex.Message;
                }
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdLegendKeynote : IExternalCommand
    {
        public const string JUDUL = "Keynote Legend Component";
        /// <summary>
        /// The two keynote kinds offered; only ELEMEN reads or writes the type's Keynote parameter.
        /// </summary>
        const string ELEMEN = "Element Keynote", USER = "User Keynote";
        /// <summary>
        /// Same repeat and result logic as CmdLegendTag.Execute.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result res; bool sukses = false;
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { res = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(JUDUL, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); res = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    sukses |= res == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            return (sukses || Ui.Wrote) ? Result.Succeeded : res;
        }

        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View v = LegendPasang.Legend(doc);
            if (v == null) return Result.Cancelled;
            //- Daftar keynote proyek: kunci (nomor keynote) dan tulisannya, tampil nomor+spasi pemisah+teks.
            Dictionary<string, string> teks = new Dictionary<string, string>();
            List<string> kunci = new List<string>(), daftar = new List<string>();
            try
            {
                // Entries that are not KeynoteEntry or have an empty key are skipped, and a
                // repeated key keeps its first text. An exception while reading leaves whatever
                // was collected so far.
                foreach (KeyBasedTreeEntry kb in KeynoteTable.GetKeynoteTable(doc).GetKeyBasedTreeEntries())
                {
                    KeynoteEntry kn = kb as KeynoteEntry;
                    if (kn != null && !string.IsNullOrEmpty(kn.Key) && !teks.ContainsKey(kn.Key))
                    {
                        teks[kn.Key] = kn.KeynoteText ?? "";
                        kunci.Add(kn.Key);
                        daftar.Add(LegendAnno.Baris(kn.Key, kn.KeynoteText));
                    }
                }
            }
            catch { }
            if (kunci.Count == 0) { Ui.Error(Lang.T("Proyek ini belum memuat keynote file, jadi tidak ada keynote yang bisa dipilih. Muat dulu lewat Annotate > Keynote > Keynoting Settings, lalu jalankan lagi.")); return Result.Cancelled; }
            string bawaan;
            Dictionary<string, ElementId> jenis = LegendPasang.JenisTeks(doc, out bawaan);
            if (jenis.Count == 0) { Ui.Error(Lang.T("Proyek ini belum punya jenis teks (Text Type) sama sekali, jadi tag tidak bisa ditulis.")); return Result.Cancelled; }
            Dictionary<string, string> opsi = Ui.Ask(JUDUL, new Field[] {
                Field.Combo("jenis", "Jenis keynote", new[] { ELEMEN, USER }, ELEMEN),
                Field.Combo("tampil", "Yang ditulis", new[] { LegendAnno.NOMOR, LegendAnno.TEKS, LegendAnno.NOMOR_TEKS }, LegendAnno.NOMOR),
                Field.Combo("teks", "Jenis teks", jenis.Keys.ToArray(), bawaan),
                Field.Note("Element Keynote membaca Keynote tipe legend component itu; kalau masih kosong, kamu memilihnya dan Keynote tipenya ikut diisi. User Keynote selalu memilih dari daftar, tanpa mengubah tipe. Klik legend component, lalu klik letak keynote-nya; Esc untuk selesai. MENGUBAH MODEL.")});
            if (opsi == null) return Result.Cancelled;
            bool elemen = opsi["jenis"] == ELEMEN;
            string tampil = opsi["tampil"];
            // Maps the display label to the mode sent to the server: number 0, text 1, both 2.
            int mode = tampil == LegendAnno.TEKS ? 1 : tampil == LegendAnno.NOMOR_TEKS ? 2 : 0;
            //- Isi tulisan tiap keynote proyek dihitung server sesuai mode.
            Dictionary<string, string> tampilAwal = new Dictionary<string, string>();
            try
            {
                // All entries go in one call as [key, text] pairs, and answers are matched back to
                // kunci by index. IsiServer has already checked the count and that every item is a
                // string.
                List<object> ditulis = IsiServer(mode, kunci.Select(k => new[] { k, teks[k] }).ToArray());
                for (int i = 0; i < kunci.Count; i++) tampilAwal.Add(kunci[i], (string)ditulis[i]);
            }
            catch (HitungGagal hg) { Ui.Error(hg); return Result.Cancelled; }
            ElementId sid = jenis[opsi["teks"]];
            List<string[]> rows = new List<string[]>();
            List<string> log = new List<string>();
            log.Add(Util.Banner(doc));
            int jum = 0;
            while (true)
            {
                XYZ ptPick;
                Element komp = LegendPasang.Klik(uidoc, Lang.T("Keynote Legend: klik legend component. Esc untuk selesai."), out ptPick);
                if (komp == null) break;
                ElementType t = LegendPasang.Tipe(doc, komp);
                string nama = LegendPasang.Nama(t);
                string key = "", catatan = "";
                ElementType tipeKey = null;
                // In element mode an existing Keynote value on the type is used directly; user
                // mode always asks.
                if (elemen && t != null)
                {
                    try { Parameter pk = t.get_Parameter(BuiltInParameter.KEYNOTE_PARAM); if (pk != null) key = (pk.AsString() ?? "").Trim(); }
                    catch { }
                }
                if (key.Length == 0)
                {
                    key = Pilih(nama, kunci, daftar);
                    // Cancelling the chooser skips only this component and returns to picking,
                    // unlike Esc, which ends the loop.
                    if (key == null) continue;
                    // tipeKey is set only when the type's Keynote was empty in element mode, so
                    // Tulis writes the chosen key into the type.
                    if (elemen && t != null) { tipeKey = t; catatan = Lang.F("Keynote tipe diisi {0}.", key); }
                }
                string isi;
                // A key from the type's Keynote that is not in the table gets its display text
                // from a one-entry server call with empty text, and the attempt is flagged in its
                // note and the log.
                if (!tampilAwal.TryGetValue(key, out isi))
                {
                    try { isi = (string)IsiServer(mode, new[] { new[] { key, "" } })[0]; }
                    catch (HitungGagal hg) { Ui.Error(hg); return Result.Cancelled; }
                    catatan = Lang.F("Keynote {0} tidak ada di keynote file proyek.", key);
                    log.Add("[PERIKSA] " + Lang.F("'{0}': keynote {1} tidak ada di keynote file proyek.", nama, key));
                }
                // The text position is asked only after the key is known, so cancelling the
                // chooser never leaves a pending placement.
                XYZ pos = LegendPasang.Letak(uidoc, Lang.T("Keynote Legend: klik letak keynote."));
                if (pos == null) break;
                string gagal = CmdLegendTag.Tulis(doc, v, ptPick ?? pos, pos, isi, sid, tipeKey, key);
                if (gagal == null) jum++;
                else { catatan = gagal; log.Add("[PERIKSA] " + Lang.F("Keynote untuk '{0}' tidak jadi: {1}", nama, gagal)); }
                // Logged only when the key was both written to the type and the note committed.
                if (gagal == null && tipeKey != null) log.Add("[INFO] " + Lang.F("Keynote tipe '{0}' diisi {1}, seperti keynote elemen bawaan Revit.", nama, key));
                rows.Add(new[] { (rows.Count + 1).ToString(CultureInfo.InvariantCulture), nama, gagal == null ? isi : "-", catatan });
            }
            return LegendPasang.Hasil(JUDUL, v, jum, rows, log);
        }

        /// <summary>
        /// Sends the mode and entries to Akun.Hitung under "legend-keynote". A non-list answer, a
        /// count that differs from the input, or any non-string item raises HitungGagal, which both
        /// callers turn into an error and Cancelled.
        /// </summary>
        static List<object> IsiServer(int mode, string[][] daftar)
        {
            List<object> jawab = Akun.Hitung("legend-keynote", new Dictionary<string, object>
            {
                { "mode", mode }, { "entries", daftar }
            }, 60000) as List<object>;
            if (jawab == null || jawab.Count != daftar.Length || jawab.Any(x => !(x is string)))
                throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            return jawab;
        }

        /// <summary>Null bila dibatalkan; balasan selalu kunci (nomor keynote) tepat dari daftar.</summary>
        static string Pilih(string nama, List<string> kunci, List<string> baris)
        {
            while (true)
            {
                // The editable combo starts on the first row. The list is never empty because Run
                // cancels when no keys were read.
                Dictionary<string, string> o = Ui.Ask(JUDUL, new Field[] {
                    Field.ComboEditable("key", Lang.F("Keynote untuk '{0}'", nama), baris.ToArray(), baris[0]),
                    Field.Note("Ketik awal nomor keynote untuk menyaring daftarnya.")});
                if (o == null) return null;
                // Accepts an exact key, a key differing only in letter case, or a whole row picked
                // from the list.
                string key = LegendAnno.KunciDari(o["key"], kunci);
                if (key != null) return key;
                // An unmatched answer shows an error and asks again; only cancelling the dialog
                // leaves the loop.
                Ui.Error(Lang.F("'{0}' tidak ada di keynote file proyek. Pilih salah satu dari daftar.", o["key"]));
            }
        }
    }
}
