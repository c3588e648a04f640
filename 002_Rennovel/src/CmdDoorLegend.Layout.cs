/*
 * Builds door legend cards in a Revit document. A legend view comes from a seed project saved in a
 * file, which ImportSeed copies in and SaveSeed writes back out; MakeSeed or PlaceSeed put a first
 * legend component into it. Fill sets the seed components to the door type, picks up to three view
 * directions, and gives each card a component per slot, cloning seeds with CopyComp. Span and
 * Bounds then size each card, and CompBox and PlaceViews position its drawings from that size and
 * add Inside/Outside labels. Job.DirCache is shared between Fill calls, and the Card lists Comps,
 * Kinds, Ws, Hs, Rw, Rh, Lm and Tm must stay index-aligned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ARC = Autodesk.Revit.Creation;

namespace Rennovel
{
    public partial class CmdDoorLegend : IExternalCommand
    {
        /// <summary>
        /// Returns a legend view copied from the seed file into doc, or null when there is no file,
        /// no usable legend in it, or any step throws; every failure is logged instead of thrown.
        /// </summary>
        static View ImportSeed(UIApplication ua, Document doc, List<string> log)
        {
            string file = SeedFile();
            if (!File.Exists(file)) return null;

            Document sd = null;
            using (Mute mute = new Mute(ua, log))
            {
                try
                {
                    sd = ua.Application.OpenDocumentFile(file);

                    List<ElementId> roots = new List<ElementId>();
                    // Only the first non-template legend that SeedList finds components in is
                    // taken, so roots holds at most one id.
                    foreach (View v in new FilteredElementCollector(sd)
                        .OfClass(typeof(View)).Cast<View>())
                    {
                        if (v == null || v.IsTemplate) continue;
                        if (v.ViewType == ViewType.Legend && SeedList(sd, v).Count > 0)
                        {
                            roots.Add(v.Id);
                            break; // bibit cuma satu per proyek
                        }
                    }
                    if (roots.Count == 0)
                    {
                        log.Add("[PERIKSA] Bank bibit ada tetapi tidak memuat legend berisi komponen, jadi tidak terpakai.");
                        return null;
                    }

                    ICollection<ElementId> dupIds;
                    // CopyElements changes doc, so it must run inside a started transaction on the
                    // target document; the seed document only supplies the elements.
                    using (Transaction t = new Transaction(doc, "Rennovel - ambil bibit legend"))
                    {
                        t.Start();
                        Hush(t);
                        dupIds = ElementTransformUtils.CopyElements(sd, roots, doc, Transform.Identity, QuietCopy());
                        t.Commit();
                        Ui.Wrote = true;
                    }
                    if (dupIds == null) return null;

                    // The copy can return several ids; the first one that resolves to a legend
                    // view is returned and any others are left as copied.
                    foreach (ElementId id in dupIds)
                    {
                        View v = doc.GetElement(id) as View;
                        if (v != null && v.ViewType == ViewType.Legend)
                        {
                            log.Add("[INFO] Legend contoh diambil dari bank bibit di %APPDATA%, jadi proyek ini tidak perlu disiapkan.");
                            return v;
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    log.Add("[PERIKSA] Bibit dari bank belum dapat dipakai: " + ex.Message);
                    return null;
                }
                finally
                {
                    // The seed document is closed without saving on every path, including the
                    // early returns; a failing Close is swallowed so it cannot replace the result.
                    if (sd != null) { try { sd.Close(false); } catch { } }
                }
            }
        }

        /// <summary>
        /// Writes lg into a fresh imperial project and saves it as the seed file, so a later
        /// ImportSeed can find it; nothing is saved when lg is null, but SeedFile is still
        /// evaluated first.
        /// </summary>
        static void SaveSeed(UIApplication ua, Document doc, View lg, List<string> log)
        {
            string file = SeedFile();
            if (lg == null) return;
            // A failed delete is ignored because SaveAs below also sets OverwriteExistingFile.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
            Document sd = null;
            using (Mute mute = new Mute(ua, log))
            {
                try
                {
                    // The new project only serves as a container; the single root copied into it
                    // is the legend view lg.
                    sd = ua.Application.NewProjectDocument(UnitSystem.Imperial);
                    List<ElementId> roots = new List<ElementId>();
                    roots.Add(lg.Id);
                    using (Transaction t = new Transaction(sd, "bibit"))
                    {
                        t.Start();
                        Hush(t);
                        ElementTransformUtils.CopyElements(doc, roots, sd, Transform.Identity, QuietCopy());
                        t.Commit();
                        Ui.Wrote = true;
                    }
                    SaveAsOptions o = new SaveAsOptions();
                    o.OverwriteExistingFile = true;
                    sd.SaveAs(ModelPathUtils.ConvertUserVisiblePathToModelPath(file), o);
                    log.Add("[INFO] Bibit legend disimpan ke bank. Mulai sekarang proyek baru di komputer ini tidak perlu disiapkan apa pun lagi.");
                }
                catch (Exception ex)
                {
                    log.Add("[PERIKSA] Bibit belum dapat disimpan ke bank: " + ex.Message);
                }
                finally
                {
                    // The file was already written by SaveAs, so closing with false only discards
                    // the in-memory copy.
                    if (sd != null) { try { sd.Close(false); } catch { } }
                }
            }
        }

        /// <summary>
        /// Starts Revit's interactive placement of the door type on the legend; true means the
        /// prompt ended normally, not that a particular element id is returned, and why explains
        /// any false result.
        /// </summary>
        static bool PlaceSeed(UIDocument uidoc, View lg, ElementType et, List<string> log, out string why)
        {
            why = "";
            FamilySymbol ft = et as FamilySymbol;
            if (uidoc == null || lg == null || ft == null)
            {
                why = "tipe pintunya tidak dapat dipakai";
                return false;
            }
            try
            {
                // The placement prompt acts on the active view, so the legend is activated first,
                // and only when it is not already active.
                if (uidoc.ActiveView == null || uidoc.ActiveView.Id != lg.Id)
                    uidoc.ActiveView = lg; // ditempatkan DI view itu sendiri
                uidoc.PromptToPlaceElementTypeOnLegendView(ft);
                return true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                why = "penempatannya dibatalkan"; // setara Escape, tidak berbahaya
                return false;
            }
            catch (Exception ex)
            {
                why = ex.Message; // diagnosis nyata tiap komponen gagal ditampilkan
                return false;
            }
        }

        /// <summary>
        /// Creates a legend component in lg from scratch inside a SubTransaction, so the caller
        /// must already have a transaction open on doc; null means nothing was left in the model.
        /// </summary>
        static Element MakeSeed(Document doc, View lg, ElementType et, List<string> log)
        {
            if (lg == null || et == null) return null;
            FamilySymbol ft = et as FamilySymbol;
            if (ft == null) return null;

            SubTransaction st = new SubTransaction(doc);
            try
            {
                st.Start();
                if (!ft.IsActive)
                {
                    // Inactive symbols are activated before creating instances; a failure here is
                    // ignored and the creation attempt below decides the outcome.
                    try { ft.Activate(); doc.Regenerate(); } catch { }
                }
                FamilyInstance fi = null;
                try
                {
                    fi = doc.Create.NewFamilyInstance(XYZ.Zero, ft, lg);
                }
                catch (Exception exCreate)
                {
                    log.Add("[PERIKSA] Legend component belum dapat dibuat langsung: " + exCreate.Message);
                    st.RollBack();
                    return null;
                }
                if (fi == null) { st.RollBack(); return null; }

                // Regenerating before the check lets the new instance's parameters be read.
                doc.Regenerate();

                // Elemen hasil baru dianggap legend component kalau punya
                // parameter Legend Component.
                Parameter pCom = null;
                try { pCom = fi.get_Parameter(BuiltInParameter.LEGEND_COMPONENT); } catch { }
                if (pCom == null)
                {
                    log.Add("[PERIKSA] Elemen yang terbuat bukan legend component (tidak punya parameter Legend Component), jadi dibatalkan.");
                    st.RollBack();
                    return null;
                }

                st.Commit();
                log.Add("[INFO] Legend component dibuat sendiri dari nol di legend '" + SafeName(lg) +
                        "', tanpa meminjam contoh mana pun.");
                return fi;
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] Pembuatan legend component gagal: " + ex.Message);
                // RollBack is wrapped because the sub-transaction may already be rolled back or
                // committed when the exception arrives.
                try { st.RollBack(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Adds two invisible-style helper lines per box side and a Pending entry that pairs them
        /// with the points where a dimension line should run. With mark = 4·S·MM and gap = 2·S·MM,
        /// the width lines at x1 and x2 run from y2 down to y1 − 6·S·MM, and the dimension sits at
        /// y1 − 4·S·MM; the height pair mirrors this to the left of x1.
        /// </summary>
        static void MarkBox(Document doc, View v, double S, GraphicsStyle inv, List<Pending> pend,
                            double x1, double y1, double x2, double y2)
        {
            double eps = 1e-6;
            double mark = 4.0 * S * MM;
            double gap = 2.0 * S * MM;
            // A side shorter than eps gets no lines and no dimension, and a pair is recorded only
            // if both Aid calls return a curve.
            if (x2 - x1 > eps)
            {
                DetailCurve a = Aid(doc, v, inv, x1, y1 - mark - gap, x1, y2);
                DetailCurve b = Aid(doc, v, inv, x2, y1 - mark - gap, x2, y2);
                if (a != null && b != null)
                    pend.Add(new Pending { A = a, B = b,
                        P1 = new XYZ(x1, y1 - mark, 0), P2 = new XYZ(x2, y1 - mark, 0) });
            }
            if (y2 - y1 > eps)
            {
                DetailCurve a = Aid(doc, v, inv, x1 - mark - gap, y1, x2, y1);
                DetailCurve b = Aid(doc, v, inv, x1 - mark - gap, y2, x2, y2);
                if (a != null && b != null)
                    pend.Add(new Pending { A = a, B = b,
                        P1 = new XYZ(x1 - mark, y1, 0), P2 = new XYZ(x1 - mark, y2, 0) });
            }
        }

        /// <summary>
        /// Measures the card's component group. Components 0 and 1 sit side by side with gap
        /// between them, and component 2 sits below, centred on component 0; entries beyond index 2
        /// are ignored. Example: w0=600, w1=100, w2=800, gap=50 gives maxX=750, and component 2
        /// spans −100..700, so minX=−100 and the width is 850.
        /// </summary>
        static void Bounds(Card c, double gap, out double minX, out double maxX, out double h)
        {
            int n = c.Comps.Count;
            double w0 = n > 0 ? c.Ws[0] : 0, h0 = n > 0 ? c.Hs[0] : 0;
            double w1 = n > 1 ? c.Ws[1] : 0, h1 = n > 1 ? c.Hs[1] : 0;
            double w2 = n > 2 ? c.Ws[2] : 0, h2 = n > 2 ? c.Hs[2] : 0;
            double hRow = Math.Max(h0, h1);
            minX = 0.0; maxX = w0 + (n > 1 ? gap + w1 : 0.0);
            if (n > 2) {
                // Component 2 can be wider than component 0, so it may push minX below zero as
                // well as raise maxX.
                minX = Math.Min(minX, w0 / 2 - w2 / 2);
                maxX = Math.Max(maxX, w0 / 2 + w2 / 2);
            }
            h = hRow + (n > 2 ? gap + h2 : 0.0);
        }

        // Kotak komponen ke-i, diukur dari tengah kartu:
        // i=0 kiri atas, i=1 kanan atas, i=2 di bawah baris pertama,
        // dipisah `gap`
        static bool CompBox(Card c, int i, double gap, double cx, double cy,
                            out double x, out double y, out double w, out double h)
        {
            // Outputs are zeroed first so callers get zeros for an out-of-range index. The card
            // lists must hold at least n entries.
            x = y = w = h = 0.0;
            int n = c.Comps.Count;
            if (i < 0 || i >= n) return false;
            double MinX, MaxX, H;
            Bounds(c, gap, out MinX, out MaxX, out H);
            double w0 = c.Ws[0], h0 = c.Hs[0];
            double w1 = n > 1 ? c.Ws[1] : 0;
            double h1 = n > 1 ? c.Hs[1] : 0;
            double hRow = Math.Max(h0, h1);
            // hjLeft shifts the group so its full extent is centred on cx. Example: width 850 with
            // minX=−100 at cx=0 gives hjLeft=−325, so component 2's left edge lands at
            // −325+300−400=−425. hjTop relies on c.CompH, which only Span sets.
            double hjTop = cy + c.CompH / 2, hjLeft = cx - (MaxX - MinX) / 2 - MinX;
            // Ws/Hs are the outer cells placed by Bounds, while Rw/Rh are the drawn sizes inset by
            // the Lm/Tm margins, so x and y are the centres of the inset boxes.
            if (i == 0) { x = hjLeft + c.Lm[0] + c.Rw[0]/2;                 y = hjTop - c.Tm[0] - c.Rh[0]/2; }
            else if (i == 1) { x = hjLeft + w0 + gap + c.Lm[1] + c.Rw[1]/2; y = hjTop - c.Tm[1] - c.Rh[1]/2; }
            else { x = hjLeft + w0/2 - c.Ws[2]/2 + c.Lm[2] + c.Rw[2]/2;     y = hjTop - hRow - gap - c.Tm[2] - c.Rh[2]/2; }
            w = c.Rw[i]; h = c.Rh[i];
            // A zero width or height returns false, but x and y are still computed.
            return w > 0 && h > 0;
        }

        /// <summary>
        /// Must run before CompBox or PlaceViews, which read CompH and otherwise would take the top
        /// edge from a stale height.
        /// </summary>
        static void Span(Card c, double gap)
        {
            double MinX, MaxX, H;
            Bounds(c, gap, out MinX, out MaxX, out H);
            c.CompW = MaxX - MinX; c.CompH = H;
        }

        /// <summary>
        /// Centres each component of the card on its box and adds the direction labels; nText is
        /// increased by the number of text notes added.
        /// </summary>
        static void PlaceViews(Document doc, View v, Job j, Card c, double S,
                               double cx, double cy, double gap,
                               double thNote, double gDim, double gFree,
                               ref int nText)
        {
            int n = c.Comps.Count;
            if (n == 0) return;
            double MinX, MaxX, H;
            Bounds(c, gap, out MinX, out MaxX, out H);
            double[] wx = new double[n], wy = new double[n];
            // All centres are computed before any element moves, so each box comes from the same
            // card sizes.
            for (int i = 0; i < n; i++)
            {
                double bw, bh;
                CompBox(c, i, gap, cx, cy, out wx[i], out wy[i], out bw, out bh);
            }

            for (int i = 0; i < n; i++)
            {
                Center(doc, v, c.Comps[i], S, wx[i], wy[i]);
                // A missing kind falls back to "tampak", which gets no labels.
                string kind = i < c.Kinds.Count ? c.Kinds[i] : "tampak";
                if (kind == "samping")
                {
                    // Side views are labelled Inside on the left at gDim and Outside on the right
                    // at gFree; plans are labelled Inside above at gFree and Outside below at
                    // gDim.
                    Text(doc, v, j.Tnt, S, wx[i] - c.Rw[i]/2 - gDim, wy[i], thNote, "Inside", HorizontalTextAlignment.Right);
                    Text(doc, v, j.Tnt, S, wx[i] + c.Rw[i]/2 + gFree, wy[i], thNote, "Outside", HorizontalTextAlignment.Left);
                    nText += 2;
                }
                else if (kind == "denah")
                {
                    Text(doc, v, j.Tnt, S, wx[i], wy[i] + c.Rh[i]/2 + gFree, thNote, "Inside", HorizontalTextAlignment.Center);
                    Text(doc, v, j.Tnt, S, wx[i], wy[i] - c.Rh[i]/2 - gDim, thNote, "Outside", HorizontalTextAlignment.Center);
                    nText += 2;
                }
            }
        }

        /// <summary>
        /// Turns the seed components in the legend into per-card drawings and returns how many
        /// components were attached to cards. firstWhy keeps only the first failure reason seen.
        /// </summary>
        static int Fill(Document doc, Job j, View legend, List<Element> seeds,
                        List<List<Card>> bands, List<string> log, ref string firstWhy)
        {
            if (seeds.Count == 0) return 0;

            ElementType wantMk = null;
            // The break leaves only the inner loop, so wantMk ends as the type of the first card
            // in the last band that has cards.
            foreach (List<Card> band in bands)
                foreach (Card c in band) { wantMk = c.G.Type; break; }
            if (wantMk != null)
            {
                foreach (Element sv in seeds)
                {
                    Parameter pTpl = sv.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                    if (pTpl != null && !pTpl.IsReadOnly)
                    { try { pTpl.Set(wantMk.Id); } catch { } }
                }
                // Regenerating after the type change lets DirList read the directions available
                // for that type.
                doc.Regenerate();
            }

            if (j.DirCache == null)
                j.DirCache = DirList(doc, legend, seeds, log); // sekali, di sisinya
            List<DirOpt> stopList = new List<DirOpt>();
            // When the cached options are ids, they are picked by English labels. Each pick is
            // appended to stopList and passed into the next DirBy call.
            if (j.DirCache.Count > 0 && j.DirCache[0].IsEid)
            {
                DirOpt openDr = DirBy(j.DirCache, stopList, "back", "front");
                if (openDr != null) stopList.Add(openDr);
                DirOpt openSl = DirBy(j.DirCache, stopList, "left", "right", "section");
                if (openSl != null) stopList.Add(openSl);
                DirOpt openLg = DirBy(j.DirCache, stopList, "floor plan", "plan");
                if (openLg != null) stopList.Add(openLg);
            }
            else if (j.DirCache.Count > 0)
            {
                List<DirOpt> namedDirs = new List<DirOpt>();
                int lewat3D=0;
                // Any option whose label contains "3d" is dropped before picking.
                foreach (DirOpt o in j.DirCache)
                    if (o.Label.IndexOf("3d",StringComparison.OrdinalIgnoreCase)>=0)
                           lewat3D++;
                    else namedDirs.Add(o);
                if (lewat3D>0)
                    log.Add("[INFO] "+lewat3D+" arah pandang isometrik 3D dilewati - gambar"+
                            " kerja memakai tampak dan denah, bukan isometrik.");
                bool hasName=false;
                foreach (DirOpt o in namedDirs) if (o.Label.Length>0) { hasName=true; break; }
                if (hasName)
                {
                    // Arah pandang bernama
                    DirOpt back=DirBy(namedDirs, stopList, "back", "belakang", "front", "depan");
                    if (back!=null) stopList.Add(back);
                    DirOpt slPick=DirBy(namedDirs, stopList, "left", "kiri", "right", "kanan", "section");
                    if (slPick!=null) stopList.Add(slPick);
                    DirOpt plan=DirBy(namedDirs, stopList, "floor plan", "denah", "plan");
                    if (plan!=null) stopList.Add(plan);
                }
                else
                {
                    // Label tidak terbaca: arah dipilih menurut jenis gambarnya
                    List<DirOpt> tampak = new List<DirOpt>();
                    List<DirOpt> tampakSamping = new List<DirOpt>();
                    List<DirOpt> denah = new List<DirOpt>();
                    foreach (DirOpt dO in namedDirs)
                    {
                        if (dO.Kind == "denah") denah.Add(dO);
                        else if (dO.Kind == "samping") tampakSamping.Add(dO);
                        else tampak.Add(dO);
                    }
                    // Without readable labels the slots are the first front view, then the first
                    // side view or else a second front view, then the first plan, so stopList
                    // holds zero to three entries.
                    if (tampak.Count>0) stopList.Add(tampak[0]);
                    if (tampakSamping.Count>0) stopList.Add(tampakSamping[0]);
                    else if (tampak.Count>1) stopList.Add(tampak[1]);
                    if (denah.Count>0) stopList.Add(denah[0]);
                    if (tampakSamping.Count==0)
                        log.Add("[PERIKSA] Nama arah pandang tidak terbaca dan tidak ada gambar tegak yang tipis, jadi tampak sampingnya belum bisa dipastikan. Kartu diisi dua tampak berbeda plus denah.");
                }
            }
            List<Element> picks = new List<Element>();
            List<string> kinds = new List<string>();
            if (stopList.Count>=2)
            {
                string daftarArah = "";
                foreach (DirOpt o in stopList) daftarArah += (daftarArah.Length>0 ? ", " : "")+o.Name;
                log.Add("[INFO] Tiap kartu memuat " + stopList.Count + " gambar dari SATU komponen contoh: " + daftarArah + ".");
            }
            else
            {
                // Clearing stopList makes pakaiArah false below, so the later loop indexes picks
                // and kinds instead.
                stopList.Clear();
                List<Element> sedang = new List<Element>();
                List<Element> ramping = new List<Element>();
                List<Element> persegi = new List<Element>();
                // Seeds are sorted by bounding-box aspect ratio. A 900×2100 box gives 0.43 and
                // counts as a front view, 50×2100 gives 0.02 and counts as a side view, and
                // 900×900 gives 1 and counts as a plan. A seed with no box counts as 1×1 and
                // becomes a plan.
                foreach (Element se in seeds)
                {
                    BoundingBoxXYZ bb=null;
                    try { bb=se.get_BoundingBox(legend); } catch { }
                    double bbW=bb!=null ? bb.Max.X-bb.Min.X : 1;
                    double bbH=bb!=null ? bb.Max.Y-bb.Min.Y : 1;
                    double ar=bbH>1e-9 ? bbW/bbH : 1;
                    if (ar>=0.8) persegi.Add(se);
                    else if (ar<=0.25) ramping.Add(se);
                    else sedang.Add(se);
                }
                picks.AddRange(sedang);
                picks.AddRange(ramping);
                picks.AddRange(persegi);
                foreach (Element _ in sedang) kinds.Add("tampak");
                foreach (Element _ in ramping) kinds.Add("samping");
                foreach (Element _ in persegi) kinds.Add("denah");
                // Picks are ordered front, side, plan and cut to three, keeping kinds aligned with
                // picks.
                if (picks.Count>3) { picks=picks.GetRange(0,3); kinds=kinds.GetRange(0,3); }
                log.Add("[PERIKSA] Arah pandang belum bisa ditulis, jadi tiap kartu hanya menyalin " + picks.Count +
                        " komponen contoh yang ada di legend itu. Tambahkan komponen di legend contohnya kalau ingin lebih banyak gambar, dan kirimkan catatan ini supaya sebabnya bisa ditelusuri.");
            }
            bool pakaiArah=stopList.Count>=2;
            int jumlahSlot=pakaiArah ? stopList.Count : picks.Count;
            List<Element> dipertahankan=new List<Element>();
            if (pakaiArah) dipertahankan.Add(seeds[0]); else dipertahankan.AddRange(picks);
            // Seeds that are not kept are deleted: in direction mode only seeds[0] stays,
            // otherwise only the picks stay. Walking backwards keeps the indices valid.
            for (int s=seeds.Count-1;s>=0;s--)
            {
                bool simpan=false;
                foreach (Element o in dipertahankan) if (o.Id==seeds[s].Id) { simpan=true; break; }
                if (!simpan) { try { doc.Delete(seeds[s].Id); } catch { } }
            }
            doc.Regenerate();
            // The array length is at least 1, so it stays valid when there are no slots.
            bool[] pakai = new bool[Math.Max(1,jumlahSlot)];
            int nv = 0; // anak yang benar-benar jatuh ke sebuah kartu
            foreach (List<Card> band in bands)
                foreach (Card c in band)
                {
                    ElementType want = c.G.Type;
                    double lebarPintuMm = DoorWmm(want);
                    for (int slot=0;slot<jumlahSlot;slot++)
                    {
                        Element pick=pakaiArah ? seeds[0] : picks[slot];
                        Element live;
                        // The original seed is handed out once per slot, only in the first card.
                        // In direction mode that happens only for slot 0, so every other slot and
                        // card gets a copy.
                        if (!pakai[slot] && (!pakaiArah || slot==0))
                        {
                            // komponen contoh sendiri dipakai satu kali
                            live=pick;
                            pakai[slot]=true;
                        }
                        else
                        {
                            string whyDup;
                            live=CopyComp(doc, legend, pick, out whyDup);
                            if (live ==null) {
                                if (firstWhy == null) firstWhy=whyDup;
                                log.Add("[TERKENDALA] Komponen '"+SafeName(want)+"' belum dapat digandakan: "+whyDup);
                                continue;
                            }
                        }
                        Parameter pType=live.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                        string whyTipe=null;
                        if (pType == null) whyTipe="parameter Legend Component tidak ada pada elemen itu";
                        else if (pType.IsReadOnly) whyTipe="parameter Legend Component bersifat read-only";
                        else if (!pType.Set(want.Id)) whyTipe="Revit menolak tipe '"+SafeName(want)+"' untuk komponen ini";
                        if (whyTipe != null)
                        {
                            if (firstWhy == null) firstWhy=whyTipe;
                            log.Add("[TERKENDALA] Komponen untuk tipe '"+SafeName(want)+"': "+whyTipe+".");
                            // Only a copy is deleted when its type cannot be set. The original
                            // seed stays in the legend even though it is not attached to the card.
                            if (live.Id!=pick.Id) { try { doc.Delete(live.Id); } catch { } }
                            continue;
                        }
                        // A direction that cannot be written only records firstWhy; the component
                        // is still attached to the card.
                        if (pakaiArah && !DirSet(live, stopList[slot]) && firstWhy == null)
                            firstWhy="arah pandang '"+stopList[slot].Name+"' tidak dapat ditulis";
                        // Panjang host = lebar pintu + HOST_EXTRA
                        if (lebarPintuMm > 0)
                        {
                            Parameter pw = live.get_Parameter(BuiltInParameter.LEGEND_COMPONENT_LENGTH);
                            // Example: a 900 mm door gives a host length of (900 + HOST_EXTRA)·MM.
                            // A zero or unknown door width leaves the length as it is.
                            if (pw != null && !pw.IsReadOnly) { try { pw.Set((lebarPintuMm + HOST_EXTRA) * MM); } catch {} }
                        }
                        c.Comps.Add(live); c.Kinds.Add(pakaiArah ? KindOf(stopList[slot]) : kinds[slot]);
                        nv++;
                    }
                }
            return nv;
        }

        // Salin komponen contoh di legend yang sama; kalau gagal, coba lewat
        // CopyElements antar-view.
        static Element CopyComp(Document doc, View legend, Element seed, out string why)
        {
            // Tries an in-place copy shifted by one internal unit along X first, then a
            // view-to-view copy at the same spot. The first returned id is used, and why keeps the
            // first exception message.
            why = null;
            try
            {
                foreach (ElementId id in
                    ElementTransformUtils.CopyElement(doc, seed.Id, new XYZ(1, 0, 0)))
                    return doc.GetElement(id);
            }
            catch (Exception ex) { why = ex.Message; }

            try
            {
                List<ElementId> src = new List<ElementId>();
                src.Add(seed.Id);
                foreach (ElementId id in ElementTransformUtils.CopyElements(
                    legend, src, legend, Transform.Identity, new CopyPasteOptions()))
                    return doc.GetElement(id);
            }
            catch (Exception ex) { if (why == null) why = ex.Message; }

            // This message applies when both copies returned no ids without throwing.
            if (why == null) why = "Revit tidak mengembalikan elemen hasil salinan";
            return null;
        }
        // -------------------- ukuran teks (mm -> pt) ----

        static double PtOf(double mm)
        {
            // After dividing by CAP, 25.4 mm maps to 72 points. For example, mm = 2.5·CAP gives
            // about 7.09 pt.
            return mm / CAP / 25.4 * 72.0;
        }

        // -------------------- atribut kecil ------------

        static bool YesNo(Element e, BuiltInParameter bip)
        {
            // Returns true only for an integer parameter equal to 1. A missing parameter, another
            // storage type or an exception all give false.
            try
            {
                Parameter p = e.get_Parameter(bip);
                return p != null && p.StorageType == StorageType.Integer && p.AsInteger() == 1;
            }
            catch { return false; }
        }

        static double TextHOf(TextNoteType tnt)
        {
            try
            {
                // A missing TEXT_SIZE parameter throws here and is caught, so both a missing and a
                // non-positive size fall back to 2.5.
                double h = tnt.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble() / MM;
                if (h > 0) return h;
            }
            catch { }
            return 2.5;
        }

        static double CountCellW(TextNoteType tnt, double textH, int maxCount)
        {
            // The number column is as wide as the widest possible count, and at least 2.5 text
            // heights. It is followed by half a height of space, the word "UNIT", 0.4 heights
            // more, and an inset on each side.
            double col = Math.Max(TextW(Digits(maxCount), tnt, textH), textH * 2.5);
            return INSET + col + textH * 0.5 + TextW("UNIT", tnt, textH) + textH * 0.4 + INSET;
        }

        static string Digits(int n)
        {
            // Gives all nines with as many digits as n: 123 gives "999", −45 gives "99", and 0
            // gives "9". Math.Abs throws OverflowException for int.MinValue.
            int w = Math.Max(1, Math.Abs(n).ToString(CultureInfo.InvariantCulture).Length);
            return new string('9', w);
        }
    }
}
