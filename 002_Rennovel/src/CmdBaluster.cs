/*
 * Analyses the balusters of railings in the open model and can optionally write a per-railing
 * summary plus a schedule back into it. Execute wraps one or more runs in error handling and
 * progress bookkeeping. Each run collects the railings and asks for scope, post tolerance and
 * whether to build the schedule. It then finds vertical solids in each railing's geometry and
 * sends their plan positions, together with the path's start, corner and end points, to
 * Akun.Hitung, which classifies each one. Measurements go into a table, and per-railing totals go
 * into Agg entries. BuildSchedule consumes those entries inside a single transaction, only when
 * the build option is chosen and confirmed.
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
    /// Manual mode means the command must open its own Transaction before changing the model, which
    /// Run does only for the schedule step.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdBaluster : IExternalCommand
    {
        /// <summary>
        /// Revit reports lengths in feet, and one foot is exactly 304.8 mm. The squared and cubed
        /// forms convert areas and volumes the same way.
        /// </summary>
        private const double FT_TO_MM = 304.8;
        private const double FT2_TO_MM2 = 304.8 * 304.8;
        private const double FT3_TO_MM3 = 304.8 * 304.8 * 304.8;

        // Lima parameter ringkasan per railing.
        private const string P_COUNT = "Baluster Count";
        /// <summary>
        /// These names are used both when creating the project parameters and when looking them up
        /// on each railing, so renaming one changes which parameter gets filled.
        /// </summary>
        private const string P_POST = "Baluster Post Count";
        private const string P_VOL = "Baluster Volume Total";
        private const string P_PROF_R = "Baluster Profile Regular";
        private const string P_PROF_P = "Baluster Profile Post";
        private const string SCHED_NAME = "Baluster Schedule";

        /// <summary>
        /// Ui.Repeat is cleared before each run, so the loop runs again only when something sets it
        /// during that run. Each run's failure is caught separately, and Kemajuan.Selesai is called
        /// after every run.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // The flag accumulates across repeated runs, so one successful run is enough for the
            // command to report success at the end.
            bool wrote = false;
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, SCHED_NAME, false)) return Result.Cancelled;
            Bug.Fitur = SCHED_NAME;
            Result r;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { r = Run(cd, ref msg, els); }
                    catch (Exception ex)
                    {
                        Bug.Galat(SCHED_NAME, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        r = Result.Failed;
                    }
                    finally { Kemajuan.Selesai(); }
                    // After Run returns, a success is kept even if a later repeat is cancelled or
                    // fails.
                    wrote |= r == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // With no successful run and no committed change, the last run's result is returned,
            // for example Cancelled when the final Ui.Ask returned null.
            if (!wrote && !Ui.Wrote) return r;
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns Cancelled when there are no railings, when Ui.Ask returns null, when a
        /// classification request fails with HitungGagal, or when no baluster solid is found. Any
        /// other exception escapes to Execute.
        /// </summary>
        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Ids in the selection that are not railings become null in the cast and are dropped,
            // so a mixed selection keeps only its railings.
            List<Railing> selected = uidoc.Selection.GetElementIds()
                .Select(id => doc.GetElement(id) as Railing).Where(r => r != null).ToList();

            // This is gathered even when a selection exists, because the "all" option and its
            // count are always offered.
            List<Railing> all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StairsRailing)
                .WhereElementIsNotElementType().OfType<Railing>().ToList();

            if (all.Count == 0 && selected.Count == 0)
            {
                Ui.Error("Tidak ada railing di model ini.");
                return Result.Cancelled;
            }

            // Pakai pilihan yang ada, kalau tidak seluruh model.
            string[] scopes = selected.Count > 0
                ? new[] { selected.Count + " railing terpilih", "Semua railing (" + all.Count + ")" }
                : new[] { "Semua railing (" + all.Count + ")" };

            var ans = Ui.Ask(SCHED_NAME, new[]
            {
                Field.Combo("scope", "Cakupan", scopes, scopes[0]),
                Field.Text("tol", "Batas jarak baluster dianggap post (mm)", "150"),
                Field.Check("build", "Buat schedule 'Baluster Schedule' di Project Browser", true),
                Field.Note("Analisanya sendiri hanya membaca model. Model baru berubah bila kotak pembuatan schedule dicentang - saat itu lima parameter ringkasan dibuat pada kategori Railings lalu diisi per railing. Ctrl+Z mengembalikannya.")
            });
            // A null answer ends the run before anything is measured or changed.
            if (ans == null) return Result.Cancelled;
            bool build = ans["build"] == "1";
            double tol;
            // A comma becomes a dot before parsing with the invariant culture, so "12,5" reads as
            // 12.5. Text that still fails to parse falls back to 150 mm.
            if (!double.TryParse(ans["tol"].Trim().Replace(",", "."), NumberStyles.Any,
                CultureInfo.InvariantCulture, out tol))
                tol = 150.0;

            List<Railing> targets = ans["scope"].Contains("terpilih") ? selected : all;

            var table = new List<string[]>();
            var log = new List<string>();
            double totalVolMm3 = 0;
            var roleCounts = new Dictionary<string, int>();
            // Keyed by the railing's numeric element id. It collects the values BuildSchedule
            // later writes into the five parameters.
            var agg = new Dictionary<long, Agg>();

            Kemajuan.Mulai(SCHED_NAME);
            // The railing scan fills the progress range 0 to 0.8, and the schedule step uses 0.8
            // to 1.0.
            Kemajuan.Tahap("Menelusuri railing", 0.0, 0.8);
            int ri0 = 0;
            foreach (Railing railing in targets)
            {
                Kemajuan.Langkah(ri0++, targets.Count);
                string rid = Util.EidText(railing.Id);

                // --- Anchors: Start Post, Corner Posts, End Post ---
                // Tiap sambungan antar-segmen jalur railing memberi satu corner post.
                var anchors = new List<KeyValuePair<string, XYZ>>();
                try
                {
                    List<Curve> path = railing.GetPath().ToList();
                    if (path.Count > 0)
                    {
                        // A path of n curves gives n+1 anchors. With three segments, for example,
                        // that is one Start Post, two Corner Posts taken from the ends of segments
                        // 0 and 1, and one End Post.
                        anchors.Add(new KeyValuePair<string, XYZ>("Start Post",
                                                                  path[0].GetEndPoint(0)));
                        for (int si = 0; si < path.Count - 1; si++)
                            anchors.Add(new KeyValuePair<string, XYZ>("Corner Post",
                                                                      path[si].GetEndPoint(1)));
                        anchors.Add(new KeyValuePair<string, XYZ>("End Post",
                                                                  path[path.Count - 1].GetEndPoint(1)));
                    }
                }
                catch (Exception ex)
                {
                    // A path read failure only leaves this railing without anchors. Its balusters
                    // are still measured and sent for classification.
                    log.Add("Railing " + rid + ": gagal baca GetPath() - " + ex.Message);
                }

                // Nama profil dibaca dari tipe railing.
                var profileNames = ProfileNames(doc, railing, log, rid);

                // Each entry pairs a solid with its world bounding-box centre. The centre is null
                // when it could not be computed.
                List<KeyValuePair<Solid, XYZ>> balusters = VerticalSolids(railing);
                if (balusters.Count == 0)
                {
                    log.Add("Railing " + rid + ": tidak ada solid vertikal terdeteksi " +
                            "(baluster mungkin dimatikan di tipe railing ini).");
                }

                // --- Klasifikasi peran lewat server Rennovel. ---
                var roleCount = new Dictionary<string, int>();
                List<PeranBaluster> peran;
                try
                {
                    // The tolerance is entered in millimetres but sent in feet, so 150 mm becomes
                    // about 0.492 ft. A HitungGagal cancels the whole run, including railings
                    // already measured.
                    peran = PeranServer(anchors, balusters, tol / FT_TO_MM);
                }
                catch (HitungGagal hg) { Ui.Error(hg); return Result.Cancelled; }
                // The answer list has been checked to have exactly one entry per solid, so
                // peran[bi] describes balusters[bi].
                for (int bi = 0; bi < balusters.Count; bi++)
                {
                    Solid slr = balusters[bi].Key;
                    var bb = slr.GetBoundingBox();
                    // The height is the solid's vertical bounding-box extent. For example, 3.0 ft
                    // gives 914.4 mm.
                    double heightMm = Math.Round(Math.Abs(bb.Max.Z - bb.Min.Z) * FT_TO_MM, 1);

                    // An area of 0.01 ft² becomes 929.0304 mm², which is shown as "929". Null is
                    // shown as N/A.
                    double? crossArea = SmallestHorizontalFaceArea(slr);
                    string areaStr = crossArea != null
                        ? Math.Round(crossArea.Value * FT2_TO_MM2, 1)
                            .ToString("0.#", CultureInfo.InvariantCulture)
                        : "N/A";

                    // Rounding to 0.1 mm³ happens first and the m³ figure is derived from that, so
                    // 1 ft³ becomes 28316846.6 mm³ and 0.028317 m³.
                    double volMm3 = Math.Round(slr.Volume * FT3_TO_MM3, 1);
                    double volM3 = Math.Round(volMm3 / 1e9, 6);
                    // The running total uses the rounded mm³ values, while Agg.VolFt3 below keeps
                    // the unrounded volume in cubic feet.
                    totalVolMm3 += volMm3;

                    string pRole = peran[bi].Peran;
                    // A null distance is left as an empty cell rather than zero.
                    string dStr = peran[bi].Jarak != null
                        ? Math.Round(peran[bi].Jarak.Value * FT_TO_MM, 1)
                            .ToString("0.#", CultureInfo.InvariantCulture)
                        : "";

                    // Profil per peran.
                    string prof;
                    // Both a role missing from the profile map and a post role mapped to null end
                    // up here. When the railing type's baluster layout could not be read, every
                    // role ends up here.
                    if (!profileNames.TryGetValue(pRole, out prof) || prof == null)
                    {
                        prof = "N/A (peran '" + pRole + "' terdeteksi tapi tidak ada profil dikonfigurasi)";
                    }

                    // There are two counters: roleCount restarts for each railing and numbers the
                    // row IDs, and roleCounts spans all targets for the summary.
                    roleCount[pRole] = roleCount.ContainsKey(pRole) ? roleCount[pRole] + 1 : 1;
                    roleCounts[pRole] = roleCounts.ContainsKey(pRole) ? roleCounts[pRole] + 1 : 1;

                    long key = Util.Eid(railing.Id);
                    if (!agg.ContainsKey(key)) agg[key] = new Agg();
                    var a = agg[key];
                    a.Count++;
                    // Any role other than exactly "Regular" counts as a post, whatever post name
                    // the classification returned.
                    if (pRole != "Regular") a.PostCount++;
                    a.VolFt3 += slr.Volume;
                    // Only the first profile seen for each group is kept, so a railing whose posts
                    // use several profiles reports just the first one encountered.
                    if (pRole == "Regular" && a.ProfileRegular == null) a.ProfileRegular = prof;
                    if (pRole != "Regular" && a.ProfilePost == null) a.ProfilePost = prof;

                    // The eight cells match the eight headers passed to Ui.ShowTable. A row ID
                    // looks like "Corner Post #2 (R.12345)".
                    table.Add(new[] {
                        pRole + " #" + roleCount[pRole] + " (R." + rid + ")",
                        pRole,
                        heightMm.ToString("0.#", CultureInfo.InvariantCulture),
                        prof,
                        areaStr,
                        volMm3.ToString("0.#", CultureInfo.InvariantCulture),
                        volM3.ToString("0.######", CultureInfo.InvariantCulture),
                        dStr
                    });
                }
            }

            // An empty table means no railing in scope gave any solid that qualified as a vertical
            // baluster.
            if (table.Count == 0)
            {
                Ui.Error("Tidak ada baluster terdeteksi pada " + targets.Count + " railing.\n\n" +
                         "Cek apakah tipe railing memang memakai baluster, dan pastikan Detail Level view bukan Coarse.");
                return Result.Cancelled;
            }

            // Roles are sorted by name, for example "3 Corner Post, 1 End Post, 20 Regular, 1
            // Start Post".
            string roleSum = string.Join(", ",
                roleCounts.OrderBy(k => k.Key).Select(k => k.Value + " " + k.Key).ToArray());
            string summary = Lang.F("Analisa baluster telah selesai. Terdeteksi {0} baluster pada {1} railing, terdiri atas {2}. Total volume {3} m³. Toleransi post yang dipakai {4} mm.",
                table.Count, targets.Count, roleSum,
                (Math.Round(totalVolMm3 / 1e9, 4)).ToString("0.####", CultureInfo.InvariantCulture),
                tol.ToString("0.#", CultureInfo.InvariantCulture));

            // The explanation is inserted at the front so it comes before the per-railing messages
            // already collected.
            log.Insert(0, "Batas jarak menentukan kapan sebuah baluster dianggap post. " +
                "Baluster yang berjarak mendatar kurang dari nilai ini terhadap titik awal, sudut, atau titik akhir " +
                "jalur railing dikelompokkan sebagai post; selebihnya dianggap Regular. " +
                "Perkecil nilainya bila terjadi salah pengelompokan pada railing berjarak rapat.");

            // --- Ringkas + Build Schedule wrapped in single Transaction ---
            if (build && !Ui.Confirm(
                    "Membuat schedule 'Baluster Schedule' di Project Browser.\n\n" +
                    "Lima parameter akan dibuat pada kategori Railings.\n" +
                    "Parameter dikelompokkan di Identity Data.\n" +
                    "Nilai boleh berbeda antar-instance group.\n" +
                    "Tiap railing diisi ringkasan balusternya.\n\n" +
                    "Langkah ini mengubah model. Lanjutkan?"))
                build = false;

            // It stays empty when no schedule is built, so the summary then ends at the tolerance
            // sentence.
            string schedMsg = "";
            if (build)
            {
                // Parameter creation, value writing and schedule replacement share one
                // transaction, so a failure partway rolls all of them back together.
                using (Transaction tx = new Transaction(doc, "Rennovel - Baluster Schedule"))
                {
                    try
                    {
                        tx.Start();
                        Kemajuan.Pastikan(SCHED_NAME);
                        Kemajuan.Tahap("Membuat schedule", 0.8, 1.0);
                        schedMsg = BuildSchedule(doc, cd.Application.Application, agg, log);
                        tx.Commit();
                        // This is set only after a successful commit. Execute then reports success
                        // even if later repeats do nothing.
                        Ui.Wrote = true;
                    }
                    catch (Exception ex)
                    {
                        // Rollback is attempted only on a transaction that was started and not yet
                        // ended. The measured table is still shown with the failure noted in the
                        // log.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        log.Add("[TERKENDALA] Schedule belum terbentuk: " + ex.Message);
                        schedMsg = " Schedule belum terbentuk karena terkendala.";
                    }
                }
            }

            summary += schedMsg;
            Ui.ShowTable(SCHED_NAME,
                new[] { "ID", "Type", "Height (mm)", "Profile", "Cross Section (mm2)",
                        "Volume (mm3)", "Volume (m3)", "Jarak ke post (mm)" },
                table, summary, log, true);
            return Result.Succeeded;
        }

        // --- Klasifikasi peran baluster lewat server Rennovel. ---
        private class PeranBaluster { public string Peran; public double? Jarak; }

        /// <summary>
        /// Only X and Y are sent for anchors and points, so the returned distance can only be a
        /// plan distance. The answer must be a list the same length as the point list, and each
        /// item must be a dictionary with a string "role" and a "distance" that is null or a
        /// double. Anything else throws HitungGagal.
        /// </summary>
        private static List<PeranBaluster> PeranServer(
            List<KeyValuePair<string, XYZ>> kunci, List<KeyValuePair<Solid, XYZ>> titik, double tol)
        {
            var ankor = kunci.Select(x => (object)new object[] { x.Key, x.Value.X, x.Value.Y }).ToArray();
            // A point whose centre could not be computed is sent as null, which keeps the
            // positions aligned with the solids.
            var pts = titik.Select(x =>
                (object)(x.Value != null ? new double[] { x.Value.X, x.Value.Y } : null)).ToArray();
            var a = new Dictionary<string, object>();
            a["tolerance"] = tol; a["anchors"] = ankor; a["points"] = pts;
            var j = Akun.Hitung("baluster-peran", a, 60000) as List<object>;
            if (j == null || j.Count != titik.Count) throw JawabanBaluster();
            var hasil = new List<PeranBaluster>();
            foreach (var it in j)
            {
                var d = it as Dictionary<string, object>;
                object role, dst;
                if (d == null || !d.TryGetValue("role", out role) || !(role is string)
                               || !d.TryGetValue("distance", out dst)
                               || (dst != null && !(dst is double)))
                    throw JawabanBaluster();
                // The answer order is taken to be the point order, so the result index matches the
                // baluster index.
                hasil.Add(new PeranBaluster { Peran = (string)role, Jarak = (double?)dst });
            }
            return hasil;
        }

        private static HitungGagal JawabanBaluster()
        {
            return new HitungGagal(Lang.T(
                "Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }

        // 5 parameter terpisah.
        private static string BuildSchedule(Document doc, Autodesk.Revit.ApplicationServices.Application app,
                                            Dictionary<long, Agg> agg, List<string> log)
        {
            // BuildSchedule runs inside the caller's transaction. It adds the five parameters if
            // needed, writes each railing's Agg values, and replaces any existing schedule of the
            // same name.
            Category cat = Category.GetCategory(doc, new ElementId(BuiltInCategory.OST_StairsRailing));

            // Pastikan 5 parameter tersedia - error = stop
            var specs = new List<ProjParam.Spec>
            {
                new ProjParam.Spec(P_COUNT, Api.Spec("Integer")),
                new ProjParam.Spec(P_POST, Api.Spec("Integer")),
                new ProjParam.Spec(P_VOL, Api.Spec("Volume")),
                new ProjParam.Spec(P_PROF_R, Api.Spec("Text")),
                new ProjParam.Spec(P_PROF_P, Api.Spec("Text"))
            };
            // ProjParam.Ensure returns the names that are usable. With none, the method stops
            // before touching any railing or schedule.
            List<string> ready = ProjParam.Ensure(doc, app, cat, specs, log);
            if (ready.Count == 0) return " Parameter ringkasan belum dapat dibuat.";

            // Isi 5 parameter per-railing (via Audit.NilaiLama sebelum tiap Set)
            int filled = 0;
            // Agg holds only railings where at least one baluster was found, so railings without
            // balusters are not written.
            foreach (var kv in agg)
            {
                // A railing id that no longer resolves to an element is skipped.
                Element el = doc.GetElement(Util.NewEid(kv.Key));
                if (el == null) continue;
                var a = kv.Value;
                // A railing counts as filled when at least one of the five values was set. A
                // railing missing some parameters still counts if one succeeded.
                bool ok = false;
                ok |= SetInt(el, P_COUNT, a.Count);
                ok |= SetInt(el, P_POST, a.PostCount);
                ok |= SetDouble(el, P_VOL, a.VolFt3);
                ok |= SetText(el, P_PROF_R, a.ProfileRegular);
                ok |= SetText(el, P_PROF_P, a.ProfilePost);
                if (ok) filled++;
            }

            // Schedule: buang yang lama, buat baru - kolom by-name
            ViewSchedule old = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == SCHED_NAME);
            // The old schedule is deleted first because the new view is given the same name, and
            // Revit rejects two views sharing a name. View templates with that name are left
            // alone.
            if (old != null) doc.Delete(old.Id);

            ViewSchedule sched = ViewSchedule.CreateSchedule(
                doc, new ElementId(BuiltInCategory.OST_StairsRailing));
            sched.Name = SCHED_NAME;

            // Fields are matched by display name. Names this category does not offer are skipped,
            // so the column count can be smaller than eight.
            string[] want = {
                "Family and Type", "Base Level", "Level",
                P_COUNT, P_POST, P_PROF_R, P_PROF_P, P_VOL
            };
            var available = sched.Definition.GetSchedulableFields();
            var used = new List<string>();
            foreach (string nm in want)
            {
                // This guards against a name listed twice in want being added as two columns.
                if (used.Contains(nm)) continue;
                SchedulableField f = available.FirstOrDefault(x => x.GetName(doc) == nm);
                if (f == null) continue;
                sched.Definition.AddField(f);
                used.Add(nm);
            }
            try
            {
                // The volume column is set to show totals with a grand total. If the schedule
                // definition rejects these settings, the columns already added stay and only the
                // totals are missing.
                sched.Definition.IsItemized = true;
                for (int i = 0; i < sched.Definition.GetFieldCount(); i++)
                {
                    ScheduleField sf = sched.Definition.GetField(i);
                    if (sf.GetName() == P_VOL)
                    {
                        sf.DisplayType = ScheduleFieldDisplayType.Totals;
                        sched.Definition.ShowGrandTotal = true;
                        sched.Definition.ShowGrandTotalTitle = true;
                        break;
                    }
                }
            }
            catch { }

            log.Add("[SELESAI] Schedule 'Baluster Schedule' telah dibuat dengan " +
                    used.Count + " kolom.");
            return " Schedule 'Baluster Schedule' telah dibuat dan " + filled +
                   " railing telah diisi ringkasannya.";
        }

        // Set* helpers: nilai lama dicatat lewat Audit sebelum Set
        private static bool SetInt(Element e, string name, int v)
        {
            // These helpers return false for a missing or read-only parameter, and also when Set
            // returns false or throws. Audit.NilaiLama is called only once the parameter is known
            // to be writable.
            Parameter p = e.LookupParameter(name);
            if (p == null || p.IsReadOnly) return false;
            Audit.NilaiLama(p);
            try { return p.Set(v); } catch { return false; }
        }

        private static bool SetDouble(Element e, string name, double v)
        {
            Parameter p = e.LookupParameter(name);
            if (p == null || p.IsReadOnly) return false;
            Audit.NilaiLama(p);
            try { return p.Set(v); } catch { return false; }
        }

        private static bool SetText(Element e, string name, string v)
        {
            Parameter p = e.LookupParameter(name);
            if (p == null || p.IsReadOnly) return false;
            Audit.NilaiLama(p);
            // A null profile, meaning no baluster of that group was seen, is written as an empty
            // string.
            try { return p.Set(v ?? ""); } catch { return false; }
        }

        // Tiap kategori (Regular, Start Post, Corner Post, End Post) dibaca dari profilnya sendiri.
        private static Dictionary<string, string> ProfileNames(Document doc, Railing railing,
                                                               List<string> log, string rid)
        {
            // The keys match the role strings returned by the classification. An empty map,
            // returned when there is no railing type or the layout cannot be read, makes every
            // baluster show the N/A message.
            var names = new Dictionary<string, string>();
            try
            {
                RailingType rt = doc.GetElement(railing.GetTypeId()) as RailingType;
                if (rt == null) return names;
                ElementId reg, sp, cp, ep;
                // Api.Balusters returns the element ids of the regular baluster family and of the
                // start, corner and end post families through its out values.
                if (!Api.Balusters(rt, out reg, out sp, out cp, out ep))
                {
                    log.Add("Railing " + rid + ": rincian profil baluster tidak dapat dibaca. Revit baru menyediakan pembacaan pola baluster sejak versi 2019, jadi kolom profil dibiarkan kosong. Sisa rinciannya tetap terisi.");
                    return names;
                }

                // An invalid regular id gives "N/A", while an invalid post id gives null. That
                // null later turns into the longer message naming the role.
                names["Regular"] = reg == ElementId.InvalidElementId ? "N/A"
                    : ProfileName(doc, reg);

                // Post tanpa profil di tipe ini bernilai null
                names["Start Post"] = PostName(doc, sp);
                names["Corner Post"] = PostName(doc, cp);
                names["End Post"] = PostName(doc, ep);
            }
            catch (Exception ex)
            {
                log.Add("Railing " + rid + ": gagal baca BalusterPlacement - " + ex.Message);
            }
            return names;
        }

        private static string PostName(Document doc, ElementId famId)
        {
            // Both null and InvalidElementId mean this post position has no family, so null is
            // returned.
            if (famId == null || famId == ElementId.InvalidElementId) return null;
            return ProfileName(doc, famId);
        }

        /// <summary>
        /// Returns "family : type" for a FamilySymbol, with "N/A" for any part that cannot be read.
        /// Other element classes give a message naming the class.
        /// </summary>
        private static string ProfileName(Document doc, ElementId id)
        {
            Element el;
            try { el = doc.GetElement(id); }
            catch { return "N/A (id tidak valid)"; }
            if (el == null) return "N/A";
            FamilySymbol s = el as FamilySymbol;
            if (s == null) return "N/A (class: " + el.GetType().Name + ")";

            string family = "N/A";
            string type = "N/A";

            // Nama family
            Parameter pFam;
            try
            {
                pFam = s.get_Parameter((BuiltInParameter)(-1002002));
                if (pFam != null && pFam.AsString() != null) family = pFam.AsString();
            }
            catch { }

            // Nama tipe
            Parameter pType;
            try
            {
                pType = s.get_Parameter((BuiltInParameter)(-1002001));
                if (pType != null && pType.AsString() != null) type = pType.AsString();
            }
            catch { }

            // For example "Baluster - Square : 25mm", or "N/A : N/A" when neither parameter
            // returned text.
            return family + " : " + type;
        }

        // --- Support helpers ---
        private static bool IsVertical(Solid s)
        {
            // A solid counts as vertical only when its Z extent is strictly greater than both plan
            // extents. A 0.1 × 0.1 × 3 ft post passes, a long handrail does not, and an
            // equal-sided cube does not.
            BoundingBoxXYZ bb = s.GetBoundingBox();
            double dx = Math.Abs(bb.Max.X - bb.Min.X);
            double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
            double dz = Math.Abs(bb.Max.Z - bb.Min.Z);
            return dz > dx && dz > dy;
        }

        /// <summary>
        /// Returns the bounding-box centre mapped through the box's transform into model
        /// coordinates, or null if any step throws.
        /// </summary>
        private static XYZ WorldCentre(Solid s)
        {
            try
            {
                BoundingBoxXYZ bb = s.GetBoundingBox();
                XYZ c = new XYZ(
                    (bb.Min.X + bb.Max.X) / 2.0,
                    (bb.Min.Y + bb.Max.Y) / 2.0,
                    (bb.Min.Z + bb.Max.Z) / 2.0);
                return bb.Transform.OfPoint(c);
            }
            catch { return null; }
        }

        /// <summary>
        /// Options has no view set and asks for Fine detail, so the result does not depend on any
        /// view's detail level.
        /// </summary>
        private static List<KeyValuePair<Solid, XYZ>> VerticalSolids(Element railing)
        {
            var outp = new List<KeyValuePair<Solid, XYZ>>();
            Options opt = new Options();
            opt.ComputeReferences = false;
            opt.DetailLevel = ViewDetailLevel.Fine;
            GeometryElement geo = railing.get_Geometry(opt);
            Harvest(geo, outp);
            return outp;
        }

        /// <summary>
        /// Walks the geometry tree depth-first. Solids with volume are kept only when vertical, and
        /// nested instances are expanded through GetInstanceGeometry so the collected solids are in
        /// model coordinates.
        /// </summary>
        private static void Harvest(GeometryElement geo,
                                    List<KeyValuePair<Solid, XYZ>> outp)
        {
            if (geo == null) return;
            foreach (GeometryObject obj in geo)
            {
                Solid s = obj as Solid;
                // Zero-volume solids fall to the else branch. They are not GeometryInstance
                // objects, so they are skipped.
                if (s != null && s.Volume > 1e-9)
                {
                    if (IsVertical(s)) outp.Add(new KeyValuePair<Solid, XYZ>(s, WorldCentre(s)));
                }
                else
                {
                    GeometryInstance inst = obj as GeometryInstance;
                    if (inst != null)
                    {
                        // A nested instance whose geometry cannot be read is skipped, and the walk
                        // continues with the remaining objects.
                        try { Harvest(inst.GetInstanceGeometry(), outp); }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the smallest area, in square feet, among faces whose normal at UV (0.5, 0.5) is
        /// within 0.05 of straight up or down. For a square baluster this is its top or bottom
        /// face. Returns null when no such face exists.
        /// </summary>
        private static double? SmallestHorizontalFaceArea(Solid s)
        {
            double? best = null;
            foreach (Face f in s.Faces)
            {
                XYZ nrm;
                try { nrm = f.ComputeNormal(new UV(0.5, 0.5)); }
                catch { continue; }
                // A normal Z of 0.97 passes, while 0.94 or any side face fails.
                if (Math.Abs(Math.Abs(nrm.Z) - 1.0) >= 0.05) continue;
                double a = f.Area;
                // Areas of 1e-6 ft² or less are treated as degenerate and cannot become the
                // minimum.
                if (a <= 1e-6) continue;
                if (best == null || a < best.Value) best = a;
            }
            return best;
        }

        /// <summary>
        /// Summary for one railing: total and post counts, volume in cubic feet, and the first
        /// regular and post profile names seen.
        /// </summary>
        private class Agg
        {
            public int Count;
            public int PostCount;
            public double VolFt3;
            public string ProfileRegular;
            public string ProfilePost;
        }
    }
}
