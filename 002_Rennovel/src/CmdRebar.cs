/*
 * Adds closed rebar rings to concrete hosts: two dialogs collect the layer count, diameter and
 * cover, then each layer's direction and spacing, and the hosts come from the current selection or
 * from a pick. Each host is prepared locally, and the ready hosts' ranges go in a single
 * "rebar-stasiun" request whose reply gives a per-layer inset and a list of stations. Rebar is
 * then built one host at a time, each in its own transaction inside one transaction group, so the
 * whole run is a single undo step. RebuildNama holds separate helpers for building type names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rennovel.Konektor;

namespace Rennovel
{
    // Menambah rebar cincin tertutup mengikuti bentuk 3D kolom, balok, pondasi,
    // atau dinding beton.
    [Transaction(TransactionMode.Manual)]
    public class CmdRebar : IExternalCommand
    {
        public const string JUDUL = "Rebar Automation";
        // Arah relatif terhadap sumbu terpanjang penampang.
        public const string MELINTANG = "Melintang";
        public const string MEMANJANG = "Memanjang";

        /// <summary>
        /// The layer count is the selected entry's index plus one, so the order here must stay "1"
        /// to "6".
        /// </summary>
        static readonly string[] JUMLAH = new string[] { "1", "2", "3", "4", "5", "6" };
        /// <summary>
        /// Offered in an editable combo, so other values can be typed; Run accepts anything from 4
        /// to 60 mm.
        /// </summary>
        static readonly string[] DIAMETER = new string[] { "8", "10", "13", "16", "19", "22", "25", "29", "32" };

        /// <summary>
        /// Runs Run repeatedly for as long as Ui.Repeat is set during a pass. An exception inside a
        /// pass is reported and counted as Failed, and the progress display is closed after every
        /// pass.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Collects results across all passes, so a later cancelled pass does not hide changes
            // made by an earlier one.
            bool wrote = false;
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, true)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            try
            {
                Result hasil;
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { hasil = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(JUDUL, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); hasil = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    wrote |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
                // Example: the first pass returns Succeeded and the second returns Cancelled, so
                // the command still reports Succeeded.
                return (wrote || Ui.Wrote) ? Result.Succeeded : hasil;
            }
            finally { Bug.Fitur = ""; }
        }

        // Kolom struktural, balok struktural, pondasi struktural, atau dinding.
        public static bool Kandidat(Element e)
        {
            // Types, existing rebar and elements without a category are rejected before the
            // category id is read.
            if (e == null || e is ElementType || e is Rebar || e.Category == null) return false;
            long id = Util.Eid(e.Category.Id);
            return id == (long)BuiltInCategory.OST_StructuralColumns
                || id == (long)BuiltInCategory.OST_StructuralFraming
                || id == (long)BuiltInCategory.OST_StructuralFoundation
                || id == (long)BuiltInCategory.OST_Walls;
        }

        /// <summary>
        /// Works in three stages (parameters, per-layer settings, host selection), then a server
        /// calculation, then model changes. Any invalid input returns Failed before the model is
        /// touched.
        /// </summary>
        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null) { Ui.Error("Buka dulu sebuah proyek Revit."); return Result.Failed; }
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument) { Ui.Error("Rebar Automation bekerja di proyek, bukan di family."); return Result.Failed; }

            List<Element> semula = new List<Element>();
            // Only preselected elements that pass Kandidat are kept. If reading the selection
            // throws, the list stays as gathered so far, and an empty list leads to the pick
            // below.
            try { foreach (ElementId _id in uidoc.Selection.GetElementIds()) { Element _e = doc.GetElement(_id); if (Kandidat(_e)) semula.Add(_e); } } catch { }

            // ---- Tahap 1: parameter ----
            List<Field> f1 = new List<Field>();
            f1.Add(Field.Combo("lapis", "Jumlah lapis rebar", JUMLAH, "2"));
            f1.Add(Field.ComboEditable("d", "Diameter rebar (mm)", DIAMETER, "10"));
            f1.Add(Field.Text("selimut", "Selimut beton (mm)", "40"));
            f1.Add(Field.Note("Sengkang cincin tertutup dibuat mengikuti bentuk 3D kolom, balok, pondasi, pile cap, dinding, atau model in-place berkategori struktur yang dipilih. MENGUBAH MODEL."));
            f1.Add(Field.Note("Lapis 1 paling luar; tiap lapis berikutnya masuk satu diameter ke dalam. Arah dan jarak tiap lapis dipilih di langkah berikutnya."));
            Dictionary<string, string> isian = Ui.Ask(JUDUL, f1.ToArray());
            if (isian == null) return Result.Cancelled;

            // IndexOf returns -1 for an unknown value, which gives 0, which Math.Max raises to 1.
            // Selecting "3" gives index 2, so 3 layers.
            int jumlah = Math.Max(1, Array.IndexOf(JUMLAH, isian["lapis"]) + 1);
            double d = RebarCincin.Angka(isian["d"]), selimut = RebarCincin.Angka(isian["selimut"]);
            // NaN from Angka catches unparsable text in the same check as the range.
            if (Double.IsNaN(d) || d < 4 || d > 60) { Ui.Error("Diameter rebar harus angka 4 sampai 60 mm."); return Result.Failed; }
            if (Double.IsNaN(selimut) || selimut < 0 || selimut > 200) { Ui.Error("Selimut beton harus angka 0 sampai 200 mm."); return Result.Failed; }

            // ---- Tahap 2: tiap lapis - arah dan jarak ----
            List<Field> f2 = new List<Field>();
            for (int k = 0; k < jumlah; k++)
            {
                // Each layer's default direction comes from RebarCincin.MemanjangBawaan for that
                // layer index.
                f2.Add(Field.Combo("a" + k, string.Format(Lang.T("Lapis {0} - arah"), k + 1), new string[] { MELINTANG, MEMANJANG },
                    RebarCincin.MemanjangBawaan(k) ? MEMANJANG : MELINTANG));
                // The first layer defaults to 150 mm spacing and the later layers to 200 mm.
                f2.Add(Field.Text("s" + k, string.Format(Lang.T("Lapis {0} - jarak (mm)"), k + 1), k == 0 ? "150" : "200"));
            }
            f2.Add(Field.Note("Melintang = cincin keliling penampang, tegak lurus sumbu panjang element (sengkang biasa). Memanjang = cincin membungkus element dari ujung ke ujung, searah sumbu panjangnya."));
            f2.Add(Field.Note("Sesudah Lanjut: kalau belum ada yang terpilih, klik element-nya lalu Finish. Semua hasil satu langkah Undo."));
            isian = Ui.Ask(JUDUL, f2.ToArray());
            if (isian == null) return Result.Cancelled;
            bool[] memanjang = new bool[jumlah];
            double[] jarak = new double[jumlah];
            for (int k = 0; k < jumlah; k++)
            {
                // Any answer other than MEMANJANG is treated as transverse.
                memanjang[k] = isian["a" + k] == MEMANJANG;
                jarak[k] = RebarCincin.Angka(isian["s" + k]);
                // Each layer is checked in order, and the first spacing that is not a number
                // between 25 and 1000 mm stops the whole command.
                if (Double.IsNaN(jarak[k]) || jarak[k] < 25 || jarak[k] > 1000) { Ui.Error(string.Format(Lang.T("Jarak lapis {0} harus angka 25 sampai 1000 mm."), k + 1)); return Result.Failed; }
            }

            // ---- Tahap 3: pilih element ----
            if (semula.Count == 0)
            {
                try
                {
                    // The pick happens only when nothing usable was preselected. Saring limits it
                    // to Kandidat elements, and pressing Esc cancels the command.
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element, new Saring(), Lang.T("Pilih kolom, balok, pondasi, atau dinding beton, lalu tekan Finish")))
                        semula.Add(doc.GetElement(r));
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            }
            if (semula.Count == 0) { Ui.Error("Belum ada kolom, balok, pondasi, atau dinding yang dipilih."); return Result.Failed; }

            // ---- view 3D aktif (bukan template) untuk menampilkan rebar utuh ----
            View3D vw = uidoc.ActiveView as View3D;
            // A view template cannot display the rebar, so it is treated like having no 3D view;
            // the closing note then tells the user how to show the rebar.
            if (vw != null && vw.IsTemplate) vw = null;

            List<string> catatan = new List<string>();
            catatan.Add(Util.Banner(doc));
            // The summary lists every layer, for example "1 Melintang @150; 2 Memanjang @200".
            catatan.Add(string.Format(Lang.T("Diameter {0} mm, selimut {1} mm, {2} lapis: {3}"), d, selimut, jumlah,
                String.Join("; ", Enumerable.Range(0, jumlah).Select(delegate(int k) { return (k + 1) + " " + Lang.T(memanjang[k] ? MEMANJANG : MELINTANG) + " @" + jarak[k]; }).ToArray())));
            List<string[]> hasilbaris = new List<string[]>();
            int totalcincin = 0; int elemen = 0; int elemenGagal = 0;

            Kemajuan.Mulai(JUDUL);

            // rentang host yang siap dikirim ke server untuk menghitung
            // sisip dan stasiun cincin tiap lapis.
            RebarCincin.Siap[] siap = new RebarCincin.Siap[semula.Count];
            // Indexes of hosts prepared without a cause. Only these hosts go into the request, in
            // this order.
            List<int> siapkan = new List<int>();
            for (int i = 0; i < semula.Count; i++)
            {
                // A preparation exception is stored as the host's cause, so that host is left out
                // of the request instead of stopping the run.
                try { siap[i] = RebarCincin.Siapkan(semula[i], memanjang); }
                catch (Exception ex) { siap[i] = new RebarCincin.Siap { Sebab = ex.Message }; }
                if (siap[i].Sebab == null) siapkan.Add(i);
            }
            // Entries stay null for hosts that were not prepared.
            double[][] sisip = new double[semula.Count][];
            List<double>[][] stasiun = new List<double>[semula.Count][];
            if (siapkan.Count > 0)
            {
                try
                {
                    Dictionary<string, object> kirim = new Dictionary<string, object>();
                    kirim["diameter"] = d; kirim["selimut"] = selimut; kirim["jarak"] = jarak;
                    kirim["host"] = siapkan.Select(i => siap[i].Rentang).ToArray();
                    Object jawab = Akun.Hitung("rebar-stasiun", kirim, 120000);
                    List<object> daftar = jawab as List<object>;
                    // The reply must hold exactly one entry per ready host, in the same order as
                    // siapkan.
                    if (daftar == null || daftar.Count != siapkan.Count) throw JawabanRebar();
                    for (int urut = 0; urut < siapkan.Count; urut++)
                    {
                        int i = siapkan[urut];
                        List<object> perHost = daftar[urut] as List<object>;
                        // Each host entry must hold exactly one object per layer.
                        if (perHost == null || perHost.Count != jumlah) throw JawabanRebar();
                        sisip[i] = new double[jumlah]; stasiun[i] = new List<double>[jumlah];
                        for (int b = 0; b < jumlah; b++)
                        {
                            object sd = Json.Get(perHost[b], "sisip");
                            List<object> ss = Json.Get(perHost[b], "stasiun") as List<object>;
                            // Any missing or non-numeric value rejects the whole reply. The
                            // resulting HitungGagal is caught below, before any transaction
                            // starts.
                            if (!(sd is double) || ss == null || ss.Any(x => !(x is double))) throw JawabanRebar();
                            sisip[i][b] = (double)sd; stasiun[i][b] = ss.Cast<double>().ToList();
                        }
                    }
                }
                catch (HitungGagal hg) { Ui.Error(hg); return Result.Failed; }
            }

            // If no host succeeds the group is rolled back; otherwise Assimilate merges its
            // transactions into one undo entry.
            using (TransactionGroup tg = new TransactionGroup(doc, "Rennovel - Rebar Automation"))
            {
                tg.Start();

                // ---- tipe bar, sekali di luar loop, satu transaksi pendek ----
                RebarBarType batang;
                bool baru;
                // The bar type is looked up or created once for every host; baru records which of
                // the two happened, for the note.
                using (Transaction t0 = new Transaction(doc, "Rennovel - Rebar Automation"))
                {
                    t0.Start();
                    batang = RebarCincin.Batang(doc, d, out baru);
                    t0.Commit();
                    Ui.Wrote = true;
                    catatan.Add(baru ? string.Format(Lang.T("Bar type baru '{0}' dibuat (diameter {1} mm)."), batang.Name, d)
                                     : string.Format(Lang.T("Bar type '{0}' dipakai (diameter {1} mm)."), batang.Name, d));
                }

                // ---- tahap utama: tiap element terpisah agar kegagalan satu tak ikut ----
                // ---- menjatuhkan yang lain ----
                for (int i = 0; i < semula.Count; i++)
                {
                    Kemajuan.Langkah(i, semula.Count);
                    Element host = semula[i];
                    using (Transaction t = new Transaction(doc, "Rennovel - Rebar Automation"))
                    {
                        // Each host's transaction gets the BajaGambar.Senyap failure preprocessor
                        // before it starts.
                        FailureHandlingOptions opts = t.GetFailureHandlingOptions();
                        opts.SetFailuresPreprocessor(new BajaGambar.Senyap());
                        t.SetFailureHandlingOptions(opts);
                        t.Start();
                        RebarCincin.Hasil r;
                        // Exceptions from Buat become a result with zero rings, so this host is
                        // rolled back and the loop goes on to the next one.
                        try { r = RebarCincin.Buat(doc, host, batang, d, siap[i], sisip[i], stasiun[i], vw); }
                        catch (Exception ex) { r = new RebarCincin.Hasil { Sebab = ex.Message, Gagal = 1 }; }
                        // A host with no rings has its own transaction rolled back and is counted
                        // as skipped. When there is no cause, the reason shown is that the section
                        // is smaller than cover plus layers.
                        if (r.Cincin == 0) { t.RollBack(); elemenGagal++; hasilbaris.Add(new string[] { Pad.Label(host), "0", r.Sebab != null ? Lang.T(r.Sebab) : Lang.T("Penampang lebih kecil dari selimut + lapis rebar") }); continue; }
                        t.Commit();
                        Ui.Wrote = true;
                        elemen++; totalcincin += r.Cincin;
                        // Status "Selesai" appears only when no ring failed and no section was too
                        // small; otherwise both counts are shown, followed by any cause.
                        hasilbaris.Add(new string[] { Pad.Label(host), r.Cincin.ToString(CultureInfo.InvariantCulture),
                            r.Gagal == 0 && r.Kosong == 0 ? Lang.T("Selesai")
                            : string.Format(Lang.T("{0} cincin gagal, {1} penampang terlalu kecil"), r.Gagal, r.Kosong) + (r.Sebab != null ? " - " + Lang.T(r.Sebab) : "") });
                    }
                }

                if (elemen == 0) tg.RollBack(); else tg.Assimilate();
            }

            Kemajuan.Selesai();

            catatan.Add(vw != null ? Lang.T("Rebar ditampilkan utuh (tidak tertutup beton) di view 3D aktif.")
                                   : Lang.T("Untuk melihat rebar menembus beton: buka view 3D, pilih rebar-nya, lalu centang View Unobscured di View Visibility States."));
            Ui.ShowTable(JUDUL, new string[] { "Element", "Cincin", "Hasil" }, hasilbaris,
                string.Format(Lang.T("{0} cincin rebar dibuat di {1} element, {2} element dilewati."), totalcincin, elemen, elemenGagal), catatan);
            return Result.Succeeded;
        }

        /// <summary>
        /// Shared by every reply-shape check, so any malformed reply ends the command with one
        /// message.
        /// </summary>
        static HitungGagal JawabanRebar() { return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi.")); }

        /// <summary>
        /// AllowReference returns false, so only whole elements can be picked, never faces or
        /// edges.
        /// </summary>
        sealed class Saring : ISelectionFilter
        {
            public bool AllowElement(Element e) { return Kandidat(e); }
            public bool AllowReference(Reference r, XYZ p) { return false; }
        }
    }

    // ================= preset rebar =================
    public static class RebuildNama
    {
        /// <summary>
        /// Rounds to one decimal and drops a trailing zero, with an invariant decimal point: 12.34
        /// gives "12.3" and 16.0 gives "16".
        /// </summary>
        public static string Tebal(double mm)
        {
            return Math.Round(mm, 1).ToString("0.#", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Builds the material name without the listed characters plus the thickness. For example,
        /// "Beton: K-300" with 16 mm gives "Beton K-300 16". A null name, or one left empty after
        /// cleaning, gives "By Category 16".
        /// </summary>
        public static string NamaType(string material, double mm)
        {
            string dasarNama = material ?? "";
            // Hapus karakter terlarang untuk nama tipe Revit.
            char[] terlarang = "\\:{}[]|;<>?`~".ToCharArray();
            string bersih = dasarNama;
            foreach (char c in terlarang) bersih = bersih.Replace(c.ToString(), "");
            bersih = bersih.Trim();
            if (bersih.Length == 0) bersih = "By Category";
            return bersih + " " + Tebal(mm);
        }

        // Usul nama "Dasar", lalu "Dasar (2)", "(3)", dst. sampai ada()
        // tidak mengembalikan 2.
        public static string PilihNama(string dasar, System.Func<string, int> ada)
        {
            // Tries k from 1 to 999 and accepts the first candidate whose ada result is anything
            // other than 2. For example, if only "Dasar" returns 2, the result is "Dasar (2)"; if
            // all 999 candidates return 2, the method throws with the base name.
            for (int k = 1; k < 1000; k++)
            {
                string usul = k == 1 ? dasar : dasar + " (" + k + ")";
                if (ada(usul) != 2) return usul;
            }
            throw new InvalidOperationException(dasar);
        }
    }
}
