/*
 * Runs a read-only Revit command that keeps a tip window beside the cursor while the user picks in
 * the active view, showing the material name, colour and texture files of whatever is under the
 * cursor. Execute wraps Run in a loop that reruns it while Ui.Repeat is set. Run passes a
 * SaringRupa filter to PickObject, and as Revit asks that filter about each candidate, the filter
 * reads materials through RupaMat and refills TipRupa. Each click reads the same data again, adds
 * it to a result table and copies it to the clipboard, and Esc ends the session. RupaMat caches
 * each material's extracted data in a static dictionary, which Run clears at its start through
 * Mulai.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MD = Rennovel.MatDet;

namespace Rennovel
{
    /// <summary>
    /// Read-only. Hover the cursor over an element and the tooltip shows what
    /// material and color it has. Click records and copies.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdMaterialDetector : IExternalCommand
    {
        /// <summary>
        /// The title is passed to the gate check, held in Bug.Fitur while the command runs, and
        /// used as the heading of the result table.
        /// </summary>
        public const string JUDUL = "Pendeteksi Material dan Warna";

        /// <summary>
        /// Returns Succeeded when any pass of the loop succeeded or Ui.Wrote ends up true, and
        /// otherwise the last pass's result. A refusal from the gate returns Cancelled before
        /// anything runs.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result fin = Result.Cancelled;
            bool wrote = false;
            // Reset before the gate, so that a value left over from an earlier command cannot turn
            // this run into Succeeded at the final return.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, false)) return Result.Cancelled;
            // Cleared in the outer finally, so it holds this title only while the command is
            // running.
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    // Cleared before each pass, so the loop repeats only when something during
                    // that pass sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    // An exception inside a pass is reported and makes that pass Failed.
                    // Kemajuan.Selesai still runs in the finally, and the loop may continue.
                    try { fin = Run(cd, ref msg, els); }
                    catch (Exception e) { Bug.Galat(JUDUL, e); Ui.Error("Gagal, semua perubahan dibatalkan."); fin = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    // Accumulated with |=, so one successful pass keeps the final result
                    // Succeeded. For example, Succeeded followed by a Cancelled pass still returns
                    // Succeeded.
                    wrote |= fin == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            return wrote || Ui.Wrote ? Result.Succeeded : fin;
        }

        /// <summary>
        /// Returns Cancelled for a missing view, a sheet or a schedule, and when nothing was
        /// clicked. Returns Succeeded after showing the table of every recorded material.
        /// </summary>
        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View v = doc.ActiveView;

            // A null active view is refused together with sheets and schedules, before the tip is
            // created.
            if (v == null || v is ViewSheet || v is ViewSchedule)
            {
                Ui.Error("Buka dulu view model - 3D, denah, tampak, atau potongan - " +
                         "lalu jalankan lagi dari sana. Sheet dan schedule tidak menampilkan material bendanya.");
                return Result.Cancelled;
            }

            // In a 3D view the material of each FACE is read, painted faces
            // included. Everywhere else the query is whole-element.
            bool muka = v is View3D;
            // Empties the material cache so each session reads materials fresh, while repeated
            // hovers within the session reuse it.
            RupaMat.Mulai();
            // One row per material per click, in the column order of the table headers below:
            // object, material, colour, texture, source.
            List<string[]> hasil = new List<string[]>();
            List<string> log = new List<string>();
            log.Add(Util.Banner(doc));
            log.Add("[INFO] " + (muka
                ? Lang.T("View 3D: yang dibaca material tiap MUKA, termasuk muka yang dicat.")
                : Lang.T("View bukan 3D: yang dibaca seluruh material elemen yang ditunjuk.")));

            // The tip stays open for the whole session; each pick is recorded
            // and copied, and Esc ends the session.
            TipRupa tip = new TipRupa();
            try
            {
                // The filter gets the same tip that the loop flashes and the same face-or-element
                // mode as the pick. Hover and click therefore read materials the same way.
                SaringRupa saring = new SaringRupa(doc, tip, muka);
                // The hint is laid out before Show, so the first frame already has its size and
                // position near the cursor.
                tip.Petunjuk();
                tip.Show();
                string perintah = Lang.T("Arahkan kursor ke benda untuk melihat material dan warnanya. " +
                                         "Klik untuk mencatat dan menyalin, Esc untuk selesai.");
                // Each PickObject call returns one clicked reference. Esc raises
                // OperationCanceledException, which breaks the loop; any other exception
                // propagates to Execute after the finally has closed the tip.
                for (; ; )
                {
                    Reference r;
                    try
                    {
                        r = uidoc.Selection.PickObject(
                            muka ? ObjectType.Face : ObjectType.Element, saring, perintah);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { break; }
                    if (r == null) continue;
                    string judul;
                    // Face mode resolves the clicked face through the fallback chain. Element mode
                    // reads every material of the whole element.
                    List<MatInfo> daftar = muka
                        ? RupaMat.DariRef(doc, r, out judul)
                        : RupaMat.DariElemen(doc, doc.GetElement(r), out judul);
                    List<string> baris = new List<string>();
                    baris.Add(judul);
                    foreach (MatInfo m in daftar)
                    {
                        // The table row keeps the source column. The clipboard line below leaves
                        // the source out and drops the texture part when there is none.
                        hasil.Add(new string[] { judul, m.Nama, m.Warna(), m.Foto, m.Sumber });
                        baris.Add(m.Nama + " | " + m.Warna() + (m.Foto.Length > 0 ? " | " + m.Foto : ""));
                    }
                    // Setting the clipboard can throw, for example while another process holds it
                    // open. The failure is ignored so the session goes on.
                    try { System.Windows.Forms.Clipboard.SetText(string.Join(Environment.NewLine, baris.ToArray())); }
                    catch { }
                    // Flashes the tip border to confirm that the click was recorded.
                    tip.Kilat();
                }
            }
            finally { try { tip.Close(); tip.Dispose(); } catch { } }

            // A session with no clicks returns Cancelled and shows no table, however much was
            // hovered.
            if (hasil.Count == 0) return Result.Cancelled;
            log.Add("[INFO] " + Lang.F("{0} material dicatat dari benda yang kamu klik.", hasil.Count));
            Ui.ShowTable(JUDUL, new string[] { "Benda", "Material", "Warna", "Foto tekstur", "Sumber" },
                hasil, Lang.F("{0} material dicatat dari benda yang kamu klik. Isi klik terakhir juga sudah tersalin ke clipboard. READ-ONLY - tidak ada yang diubah di model.", hasil.Count),
                log, true);
            return Result.Succeeded;
        }
    }

    // ---------------------------------------------------------------------
    // The data, and the logic that digs it out of an element. The tip reads
    // the one a pick just produced.
    // ---------------------------------------------------------------------

    internal sealed class MatInfo
    {
        /// <summary>
        /// Material name; empty when the id did not resolve to a Material.
        /// </summary>
        public string Nama = "";
        /// <summary>
        /// The material's class text, filled in by DariMaterial.
        /// </summary>
        public string Kelas = "";
        // The texture the material points at.
        public string Foto = "";
        /// <summary>
        /// Text naming which lookup found this material, such as painted, element material or
        /// category.
        /// </summary>
        public string Sumber = "";
        /// <summary>
        /// -1 marks no colour. AdaWarna tests R alone, so G and B count only once R has been set.
        /// </summary>
        public int R = -1;
        public int G = -1;
        public int B = -1;

        public bool AdaWarna { get { return R >= 0; } }
        /// <summary>
        /// Formats through MatDet.Warna when a colour exists, otherwise returns a localized
        /// placeholder.
        /// </summary>
        public string Warna() { return AdaWarna ? MatDet.Warna(R, G, B) : Lang.T("(tanpa warna)"); }
    }

    /// <summary>
    /// String helpers for colour text and texture file names, used by the material cache and the
    /// tip.
    /// </summary>
    internal static class MatDet
    {
        // The numbers carry the hex as well.
        public static string Warna(int r, int g, int b)
        {
            // Clamped so that an out-of-range channel cannot produce a negative or three-digit
            // hex. For example, (300, -5, 16) gives "255, 0, 16 (#FF0010)".
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));
            return r + ", " + g + ", " + b + " (#"
                 + r.ToString("X2") + g.ToString("X2") + b.ToString("X2") + ")";
        }

        // Bitmap paths may use either slash and may carry quotes. Pieces are
        // separated by |, and the file name of the first non-empty piece is
        // returned.
        public static string NamaFoto(string mentah)
        {
            if (string.IsNullOrEmpty(mentah)) return "";
            // For example, "C:\tex\wood.png"|other.jpg returns wood.png, and the later pieces are
            // not looked at.
            foreach (string sepotong in mentah.Split('|'))
            {
                // Whitespace is trimmed first and then quotes, so an input like ` "tex\oak.jpg" `
                // ends up as oak.jpg.
                string z = (sepotong ?? "").Trim().Trim('"');
                if (z.Length == 0) continue;
                // Whichever separator comes last wins, so a mixed path such as a/b\c.png yields
                // c.png.
                int p = z.LastIndexOfAny(new char[] { '\\', '/' });
                if (p >= 0) z = z.Substring(p + 1);
                z = z.Trim();
                // A piece that is only a folder ending in a slash trims to empty, and the next
                // piece is tried.
                if (z.Length > 0) return z;
            }
            return "";
        }

        // The same file may be wired into the same material more than once,
        // so duplicates are folded, and only the first few are kept.
        public static string Gabung(IEnumerable<string> mentah, int maks)
        {
            // maks counts distinct names. For example, a.png, A.PNG and b.png with maks 3 give
            // "a.png, b.png".
            List<string> hasil = new List<string>();
            if (mentah != null)
            {
                foreach (string m in mentah)
                {
                    string z = NamaFoto(m);
                    if (z.Length == 0) continue;
                    bool ada = false;
                    foreach (string k in hasil)
                        if (string.Equals(k, z, StringComparison.OrdinalIgnoreCase)) { ada = true; break; }
                    if (!ada) hasil.Add(z);
                    // Checked right after an add, so the loop stops as soon as maks distinct names
                    // are held.
                    if (hasil.Count >= maks) break;
                }
            }
            return string.Join(", ", hasil.ToArray());
        }
    }

    /// <summary>
    /// Turns elements, face references and material ids into lists of MatInfo. One extracted
    /// MatInfo is cached per document path and material id.
    /// </summary>
    internal static class RupaMat
    {
        // A material's appearance asset is only read once per session: the
        // tip is hovered again and again, and the tree walk is what is slow.
        static readonly Dictionary<string, MatInfo> _mat = new Dictionary<string, MatInfo>();

        /// <summary>
        /// Needed at the start of each session, because the dictionary is static and otherwise
        /// keeps its entries across runs.
        /// </summary>
        public static void Mulai() { _mat.Clear(); }

        /// <summary>
        /// True only for an id that resolves to a Material in doc. Any exception counts as false,
        /// so callers can chain fallbacks on the result.
        /// </summary>
        static bool Sah(Document doc, ElementId id)
        {
            if (doc == null || id == null || id == ElementId.InvalidElementId) return false;
            try { return doc.GetElement(id) is Material; } catch { return false; }
        }

        // "Category - Family: type", each lookup guarded on its own.
        public static string Judul(Element e)
        {
            if (e == null) return "";
            string kategori = "", tipe = "";
            try { if (e.Category != null) kategori = e.Category.Name ?? ""; } catch { }
            try
            {
                // A family instance's type is a FamilySymbol, which gives "Family: Type". Other
                // types give their own name, and an element without a type gives its own name.
                ElementType t = e.Document.GetElement(e.GetTypeId()) as ElementType;
                FamilySymbol fs = t as FamilySymbol;
                tipe = fs != null ? (fs.FamilyName + ": " + ((Element)fs).Name)
                     : (t != null ? t.Name : e.Name ?? "");
            }
            catch { }
            // For example, "Walls" and "Basic Wall: Generic" give "Walls - Basic Wall: Generic".
            // When either part is empty, the other part is used alone.
            return kategori.Length == 0 ? tipe : (tipe.Length == 0 ? kategori : kategori + " - " + tipe);
        }

        // A reference into a link is resolved on the link's document, and the
        // linked element is asked there.
        public static List<MatInfo> DariRef(Document doc, Reference r, out string judul)
        {
            // Assigned first, so the out value is defined even if the lookup throws.
            judul = "";
            List<MatInfo> hasil = new List<MatInfo>();
            try
            {
                Element e = doc.GetElement(r);
                judul = Judul(e);

                RevitLinkInstance link = e as RevitLinkInstance;
                if (link != null)
                {
                    // GetLinkDocument returns null for a link that is not loaded. Then inner is
                    // null, and DariElemen returns the single empty entry.
                    Document ldoc = link.GetLinkDocument();
                    Element inner = ldoc == null ? null : ldoc.GetElement(r.LinkedElementId);
                    string j;
                    List<MatInfo> bendaLink = DariElemen(ldoc, inner, out j);
                    // The linked element's own title is preferred, and the link instance's title
                    // is used only when that is empty. A linked pick reads the whole linked
                    // element, not the face.
                    judul = Lang.F("{0} (dari link)", j.Length > 0 ? j : judul);
                    return bendaLink;
                }

                GeometryObject obj = e.GetGeometryObjectFromReference(r);
                Face muka = obj as Face;
                if (muka == null) { string j2; return DariElemen(doc, e, out j2); }   // an edge, a point

                // Fallback chain, each step tried only while mid is still not a valid material:
                // paint on this face, the face's own material, the subcategory of its graphics
                // style, then the element's category.
                ElementId mid = ElementId.InvalidElementId;
                string sumber = "";

                bool dicat = false;
                try { dicat = doc.IsPainted(e.Id, muka); } catch { }
                // Each step that runs overwrites sumber. Once paint yields a valid material the
                // later steps are skipped, and sumber stays "painted".
                if (dicat) { try { mid = doc.GetPaintedMaterial(e.Id, muka); } catch { } sumber = Lang.T("dicat pada muka ini"); }
                if (!Sah(doc, mid)) { try { mid = muka.MaterialElementId; } catch { } sumber = Lang.T("material muka ini"); }
                if (!Sah(doc, mid))
                {
                    try
                    {
                        // The face's graphics style leads to a subcategory such as an object
                        // style, whose material comes next in the chain.
                        GraphicsStyle sg = doc.GetElement(obj.GraphicsStyleId) as GraphicsStyle;
                        Category sk = sg == null ? null : sg.GraphicsStyleCategory;
                        if (sk != null && sk.Material != null) { mid = sk.Material.Id; sumber = Lang.F("subkategori {0}", sk.Name); }
                    }
                    catch { }
                }
                if (!Sah(doc, mid))
                {
                    try { if (e.Category != null && e.Category.Material != null) { mid = e.Category.Material.Id; sumber = Lang.F("kategori {0}", e.Category.Name); } } catch { }
                }
                // When no step produced a material, a single empty entry keeps the result
                // non-empty for the tip and the table.
                if (Sah(doc, mid)) hasil.Add(DariMaterial(doc, mid, sumber));
                else hasil.Add(Kosong());
            }
            catch { hasil.Add(Kosong()); }
            return hasil;
        }

        // Elements carry their own materials and painted ones, and every one
        // of them is listed; the category material is the fallback.
        public static List<MatInfo> DariElemen(Document doc, Element e, out string judul)
        {
            // Computed before the null checks; Judul returns empty for a null element.
            judul = Judul(e);
            List<MatInfo> hasil = new List<MatInfo>();
            if (doc == null || e == null) { hasil.Add(Kosong()); return hasil; }

            // Ids already listed, compared as numbers from Util.Eid, so a material that is both
            // assigned and painted appears once, under its first source.
            HashSet<long> pakai = new HashSet<long>();
            try
            {
                // GetMaterialIds(false) returns the element's own materials and
                // GetMaterialIds(true) its paint materials, so painted ones are listed after the
                // element's own.
                foreach (ElementId id in e.GetMaterialIds(false))
                    if (Sah(doc, id) && pakai.Add(Util.Eid(id))) hasil.Add(DariMaterial(doc, id, Lang.T("material elemen")));
            }
            catch { }
            try
            {
                foreach (ElementId id in e.GetMaterialIds(true))
                    if (Sah(doc, id) && pakai.Add(Util.Eid(id))) hasil.Add(DariMaterial(doc, id, Lang.T("dicat")));
            }
            catch { }
            // The category material is consulted only when the element yields no material of its
            // own or painted.
            if (hasil.Count == 0)
            {
                try
                {
                    if (e.Category != null && e.Category.Material != null)
                        hasil.Add(DariMaterial(doc, e.Category.Material.Id, Lang.F("kategori {0}", e.Category.Name)));
                }
                catch { }
            }
            if (hasil.Count == 0) hasil.Add(Kosong());
            // The tip lists at most six.
            if (hasil.Count > 6) hasil.RemoveRange(6, hasil.Count - 6);
            return hasil;
        }

        /// <summary>
        /// A fresh placeholder on each call, with R left at -1, so the tip draws it crossed out and
        /// the table shows no colour.
        /// </summary>
        static MatInfo Kosong()
        {
            return new MatInfo { Nama = Lang.T("(tidak ada material)"), Sumber = Lang.T("By Category tanpa material") };
        }

        /// <summary>
        /// The key joins the document path and the id text, so a host file and a linked file with
        /// the same id number get separate entries.
        /// </summary>
        public static MatInfo DariMaterial(Document doc, ElementId id, string sumber)
        {
            string kunci = (doc == null ? "" : doc.PathName) + "|" + Util.EidText(id);
            MatInfo m;
            // The hover keeps asking about the same material, and the
            // appearance asset is a tree walk - asked once, stored, served.
            if (_mat.TryGetValue(kunci, out m))
                return new MatInfo { Nama = m.Nama, Kelas = m.Kelas, Foto = m.Foto,
                                     R = m.R, G = m.G, B = m.B, Sumber = sumber };

            m = new MatInfo { Sumber = sumber };
            try
            {
                Material mt = doc.GetElement(id) as Material;
                if (mt != null)
                {
                    m.Nama = mt.Name ?? "";
                    try { m.Kelas = mt.MaterialClass ?? ""; } catch { }
                    // A colour that is not valid leaves R at -1, which is read as no colour
                    // everywhere further on.
                    try { Color c = mt.Color; if (c != null && c.IsValid) { m.R = c.Red; m.G = c.Green; m.B = c.Blue; } } catch { }
                    m.Foto = Foto(doc, mt);
                }
            }
            catch { }
            // Stored even when the lookup failed, so a bad id is not looked up again within the
            // session.
            _mat[kunci] = m;
            return m;
        }

        // The texture file names found in the material's rendering asset.
        static string Foto(Document doc, Material m)
        {
            // Collects at most eight raw bitmap strings from the rendering asset tree, then Gabung
            // keeps at most three distinct file names.
            try
            {
                AppearanceAssetElement aae = doc.GetElement(m.AppearanceAssetId) as AppearanceAssetElement;
                if (aae == null) return "";
                Asset asset = aae.GetRenderingAsset();
                if (asset == null) return "";
                List<string> hasil = new List<string>();
                Telusuri(asset, hasil, 0);
                return MD.Gabung(hasil, 3);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Depth-first walk over nested AssetProperties and connected properties. Each call checks
        /// the limits on entry, so depth stops at 8 and at most eight strings are collected.
        /// </summary>
        static void Telusuri(AssetProperty p, List<string> hasil, int dalam)
        {
            if (p == null || dalam > 8 || hasil.Count >= 8) return;
            string nama = "";
            // Lowercased, so the match on unifiedbitmap_bitmap ignores case.
            try { nama = (p.Name ?? "").ToLowerInvariant(); } catch { }
            try
            {
                AssetPropertyString s = p as AssetPropertyString;
                // Only unified bitmap properties name a texture file.
                if (s != null && nama.Contains("unifiedbitmap_bitmap") && !string.IsNullOrEmpty(s.Value))
                    hasil.Add(s.Value);
            }
            catch { }
            try
            {
                AssetProperties ap = p as AssetProperties;
                if (ap != null) for (int i = 0; i < ap.Size; i++) Telusuri(ap[i], hasil, dalam + 1);
            }
            catch { }
            try
            {
                // Connected properties are walked too, because a bitmap can hang off a property
                // rather than sit inside a nested list.
                int n = p.NumberOfConnectedProperties;
                for (int i = 0; i < n; i++) Telusuri(p.GetConnectedProperty(i), hasil, dalam + 1);
            }
            catch { }
        }
    }

    // Selection filter that lets everything through and fills the tip with
    // whatever is under the cursor.
    internal sealed class SaringRupa : ISelectionFilter
    {
        /// <summary>
        /// The document that hovered references and elements are resolved in.
        /// </summary>
        readonly Document _doc;
        readonly TipRupa _tip;
        // The object last written to the tip, so the tip is not refilled for
        // what it already shows.
        string _kini = "";
        // In a 3D view the thing under the cursor is decided down at the face.
        readonly bool _muka;

        /// <summary>
        /// muka must match the ObjectType passed to PickObject; otherwise neither callback refills
        /// the tip.
        /// </summary>
        public SaringRupa(Document doc, TipRupa tip, bool muka) { _doc = doc; _tip = tip; _muka = muka; }

        /// <summary>
        /// Returns true on every path, so the filter never limits what can be picked. In element
        /// mode it also refills the tip when the hovered element changes.
        /// </summary>
        public bool AllowElement(Element e)
        {
            try
            {
                if (e == null) return false;
                if (!_muka)
                {
                    // The "e" prefix keeps element keys apart from the stable reference strings
                    // used in face mode.
                    string id = "e" + Util.EidText(e.Id);
                    // Only a change of element triggers a lookup and a relayout; hovering within
                    // the same element costs one string compare.
                    if (id != _kini) { _kini = id; string j; List<MatInfo> d = RupaMat.DariElemen(_doc, e, out j); _tip.Isi(j, d); }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// In face mode the stable representation identifies a face, so moving to another face of
        /// the same element still refills the tip. Returns true on every path.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p)
        {
            try
            {
                if (_muka && r != null)
                {
                    string id = "";
                    // When the conversion fails the id stays empty, and the tip is left as it was.
                    try { id = r.ConvertToStableRepresentation(_doc); } catch { }
                    if (id.Length > 0 && id != _kini)
                    {
                        _kini = id;
                        string j;
                        List<MatInfo> d = RupaMat.DariRef(_doc, r, out j);
                        _tip.Isi(j, d);
                    }
                }
            }
            catch { }
            return true;
        }
    }

    // ---------------------------------------------------------------------
    // The tip. Topmost, click-through, there for the life of the session.
    // ---------------------------------------------------------------------
    internal sealed class TipRupa : System.Windows.Forms.Form
    {
        /// <summary>
        /// Ticks every 30 ms, moving the tip after the cursor and ending the click flash.
        /// </summary>
        readonly System.Windows.Forms.Timer _ikut;
        /// <summary>
        /// Cloned from the theme, so that disposing them when the window closes leaves the shared
        /// theme fonts intact.
        /// </summary>
        readonly System.Drawing.Font _teks, _tebal;
        string _judul = "";
        List<MatInfo> _daftar = new List<MatInfo>();
        string _petunjuk = "";
        /// <summary>
        /// Time of the last click. MinValue means no flash is pending.
        /// </summary>
        DateTime _kilat = DateTime.MinValue;

        public TipRupa()
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            TopMost = true;
            BackColor = Theme.Card;
            ForeColor = Theme.Fg;
            DoubleBuffered = true;
            Size = new System.Drawing.Size(260, 60);
            _teks = (System.Drawing.Font)Theme.Teks.Clone();
            _tebal = (System.Drawing.Font)Theme.Tebal.Clone();
            _ikut = new System.Windows.Forms.Timer();
            _ikut.Interval = 30;
            _ikut.Tick += (o, a) => Ikuti();
            _ikut.Start();
            // The timer and both fonts belong to this form and are released here when it closes.
            FormClosed += (o, a) =>
            {
                _ikut.Stop(); _ikut.Dispose();
                _teks.Dispose(); _tebal.Dispose();
            };
        }

        /// <summary>
        /// Shown without taking activation, so Revit keeps input focus during the pick.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        // The tip must never take the mouse - it sits right under the cursor,
        // and answering HTTRANSPARENT to the hit test lets a pick land on the
        // model instead of on the tip.
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0x84) { m.Result = (IntPtr)(-1); return; }     // WM_NCHITTEST -> HTTRANSPARENT
            base.WndProc(ref m);
        }

        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                // The extended styles repeat at window creation what the properties ask for: no
                // activation on click, no taskbar or Alt+Tab entry, and staying on top.
                System.Windows.Forms.CreateParams p = base.CreateParams;
                p.ExStyle |= 0x08000000;   // WS_EX_NOACTIVATE
                p.ExStyle |= 0x00000080;   // WS_EX_TOOLWINDOW
                p.ExStyle |= 0x00000008;   // WS_EX_TOPMOST
                return p;
            }
        }

        // Shows the hint before anything is hovered.
        public void Petunjuk()
        {
            // Setting the hint text switches OnPaint to its single-line branch.
            _petunjuk = Lang.T("Arahkan kursor ke sebuah benda.");
            _judul = "";
            _daftar = new List<MatInfo>();
            Susun();
        }

        /// <summary>
        /// Clears the hint so OnPaint draws the title and list instead. Null inputs become empty.
        /// </summary>
        public void Isi(string judul, List<MatInfo> daftar)
        {
            _petunjuk = "";
            _judul = judul ?? "";
            _daftar = daftar ?? new List<MatInfo>();
            Susun();
        }

        /// <summary>A pick happened: flash the border, then settle.</summary>
        public void Kilat() { _kilat = DateTime.Now; Invalidate(); Update(); }

        // Row height: the theme's line height plus a little spacing.
        int Baris { get { return Theme.Baris + 4; } }

        /// <summary>
        /// Measures the same rows that OnPaint draws, with the same spacing, so both must change
        /// together. With Theme.Baris 16 (row 20), two materials, one with a texture: 12 + 24 + 44
        /// + 64 + 12 = 156 high.
        /// </summary>
        void Susun()
        {
            int pad = 12, skala = Theme.Baris, gap = 8;
            int lebar = 0, tinggi = pad;

            if (_petunjuk.Length > 0)
            {
                System.Drawing.Size s = System.Windows.Forms.TextRenderer.MeasureText(_petunjuk, _teks);
                lebar = s.Width;
                tinggi += Baris;
            }
            else
            {
                System.Drawing.Size j = System.Windows.Forms.TextRenderer.MeasureText(_judul, _tebal);
                lebar = j.Width;
                tinggi += Baris + 4;
                foreach (MatInfo m in _daftar)
                {
                    lebar = Math.Max(lebar, skala + gap + System.Windows.Forms.TextRenderer.MeasureText(m.Nama, _tebal).Width);
                    lebar = Math.Max(lebar, skala + gap + System.Windows.Forms.TextRenderer.MeasureText(Baris2(m), _teks).Width);
                    tinggi += 2 * Baris;
                    if (m.Foto.Length > 0)
                    {
                        lebar = Math.Max(lebar, skala + gap + System.Windows.Forms.TextRenderer.MeasureText(Baris3(m), _teks).Width);
                        tinggi += Baris;
                    }
                    tinggi += 4;
                }
            }
            // The width includes padding and is clamped to 180..560. For example, 100 of text
            // gives 180, and 600 gives 560, so longer lines are cut off at the edge.
            lebar = Math.Min(Math.Max(lebar + 2 * pad, 180), 560);
            Size = new System.Drawing.Size(lebar, tinggi + pad);
            // Repositions at once with the new size instead of waiting for the next timer tick,
            // and Update paints immediately.
            Ikuti();
            Invalidate();
            Update();
        }

        /// <summary>
        /// The second row of a material: its colour text and, when present, its source.
        /// </summary>
        static string Baris2(MatInfo m)
        {
            string warna = Lang.F("Warna {0}", m.Warna());
            return m.Sumber.Length > 0 ? warna + "  -  " + m.Sumber : warna;
        }

        static string Baris3(MatInfo m) { return Lang.F("Foto: {0}", m.Foto); }

        /// <summary>
        /// Places the tip 22 right of and 24 below the cursor, flips it to the left or above when
        /// it would leave the screen's working area, then clamps it to the left and top edges.
        /// </summary>
        void Ikuti()
        {
            try
            {
                System.Drawing.Point kursor = System.Windows.Forms.Cursor.Position;
                System.Drawing.Rectangle layar = System.Windows.Forms.Screen.FromPoint(kursor).WorkingArea;
                int x = kursor.X + 22, y = kursor.Y + 24;
                if (x + Width > layar.Right) x = kursor.X - Width - 12;
                if (y + Height > layar.Bottom) y = kursor.Y - Height - 12;
                x = Math.Max(layar.Left, x);
                y = Math.Max(layar.Top, y);
                // Moves the window only when the position changed, so the 30 ms tick does nothing
                // while the cursor is still.
                if (Left != x || Top != y) Location = new System.Drawing.Point(x, y);
                // Cleared at 550 ms, past OnPaint's 500 ms threshold, so the repaint this triggers
                // draws the plain border.
                if (_kilat != DateTime.MinValue && (DateTime.Now - _kilat).TotalMilliseconds > 550)
                { _kilat = DateTime.MinValue; Invalidate(); }
            }
            catch { }
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            System.Drawing.Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // With no click pending, _kilat is MinValue and the difference is huge, so the thin
            // Edge border is drawn.
            bool lagi = (DateTime.Now - _kilat).TotalMilliseconds < 500;
            using (System.Drawing.Pen pn = new System.Drawing.Pen(lagi ? Theme.Accent : Theme.Edge, lagi ? 3 : 1))
                g.DrawRectangle(pn, 0, 0, Width - 1, Height - 1);

            // Same padding, swatch size and gap as Susun, so text lands inside the measured size.
            int pad = 12, skala = Theme.Baris, gap = 8;
            int y = pad;

            if (_petunjuk.Length > 0)
            {
                System.Windows.Forms.TextRenderer.DrawText(g, _petunjuk, _teks,
                    new System.Drawing.Point(pad, y), Theme.Dim);
                return;
            }
            System.Windows.Forms.TextRenderer.DrawText(g, _judul, _tebal, new System.Drawing.Point(pad, y), Theme.Fg);
            y += Baris + 4;

            foreach (MatInfo m in _daftar)
            {
                // The surface colour is the answer - drawn edged so a white
                // surface does not vanish into the card.
                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(pad, y + 2, skala, skala);
                // The swatch is filled only when a colour exists. The edge is drawn in both cases.
                if (m.AdaWarna)
                    using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(m.R, m.G, m.B)))
                        g.FillRectangle(br, rect);
                using (System.Drawing.Pen pn = new System.Drawing.Pen(Theme.Edge))
                    g.DrawRectangle(pn, rect);
                // A material with no surface colour at all is drawn through,
                // rather than left looking like a black swatch.
                if (!m.AdaWarna)
                    using (System.Drawing.Pen pn = new System.Drawing.Pen(Theme.Dim))
                        g.DrawLine(pn, rect.Left, rect.Bottom, rect.Right, rect.Top);

                // Text starts right of the swatch, the same offset that Susun adds when measuring
                // width.
                int x = pad + skala + gap;
                System.Windows.Forms.TextRenderer.DrawText(g, m.Nama, _tebal, new System.Drawing.Point(x, y), Theme.Fg);
                y += Baris;
                System.Windows.Forms.TextRenderer.DrawText(g, Baris2(m), _teks, new System.Drawing.Point(x, y), Theme.Dim);
                y += Baris;
                if (m.Foto.Length > 0)
                {
                    System.Windows.Forms.TextRenderer.DrawText(g, Baris3(m), _teks, new System.Drawing.Point(x, y), Theme.Dim);
                    y += Baris;
                }
                y += 4;
            }
        }
    }
}
