/*
 * Converts 3D import instances (or whatever is selected) into model items in the category the user
 * picks. Jalan first clears every counter, list and text field of the class, because the helpers
 * it calls fill these during a run and the report at the end reads them. It then splits each
 * source's geometry into Tugas work items, all named before anything is created. Next it builds
 * one family per task outside any transaction, subject to a time budget. Finally it places
 * instances and any leftover rigid blocks inside one transaction, and turns the counters into
 * notes shown in a result table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled for every early stop before the model changes. It returns Failed, with
        /// msg set, only when the placement transaction throws or does not commit. It returns
        /// Succeeded otherwise, even when no item could be placed (nItem 0).
        /// </summary>
        private Result Jalan(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            // Stops when there is no active UI document or it has no Document, so every later use
            // of doc can assume a real document.
            if (uidoc == null || uidoc.Document == null)
            { Ui.Error("Buka dulu sebuah proyek Revit."); return Result.Cancelled; }
            Document doc = uidoc.Document;
            Autodesk.Revit.ApplicationServices.Application app = cd.Application.Application;

            // catatan collects the report notes in order, with the banner first. It is passed into
            // most helpers so they can add their own lines, and it is shown at the end through
            // ShowTable.
            List<string> catatan = new List<string>();
            catatan.Add(Util.Banner(doc));

            // Hitungan dan catatan dari running sebelumnya dikosongkan
            _mentah.Clear();
            _disimpan = 0;
            _disimpanN.Clear();
            _gagalLengkung.Clear();
            _contohLengkung.Clear();
            _bungkam.Clear();
            _darurat.Clear();
            _loftBerat = 0;
            _rupa.Clear();
            _ronaTri.Clear();
            _warnaSub.Clear();
            _jalaCampur = 0;
            _campurMaks = 0;
            _rsJala = 0;
            _rsRagu = 0;
            _rsTri = 0L;
            _rsKena = 0L;
            _bendaBaca = 0;
            _bendaGanti = 0;
            _petaEl.Clear();
            _garisLapis.Clear();
            _lapisPolos.Clear();
            _lapisFam = 0;
            _lapisDok.Clear();
            _catGaris.Clear();
            _blokCacat = 0;
            _blokCacatTri = 0;
            _triMasuk = 0L;
            _triKeluar = 0L;
            _rakitCadangan = 0;
            _rakitAsli = 0;
            _rakitKurang = 0;
            // Seeded at 100. It is reported as the worst assembled-area percentage only when
            // _rakitKurang is above zero.
            _rakitPersenMin = 100;
            _gagalTaruh = 0;
            _putihHitam = 0;
            _padatAsli = 0;
            _padatTolak = 0;
            _padatBesar = 0;
            _padatSebab = "";
            _silGaris = 0;
            _silItem = 0;
            _silSebab = "";
            // Two-slot counters: the note near the end reports slot 1 as the front view and slot 0
            // as the side view.
            _tampakGaris[0] = 0;
            _tampakGaris[1] = 0;
            _tampakItem = 0;
            _tampakLewat[0] = 0;
            _tampakLewat[1] = 0;
            _halusKasar = 0;
            _halusRapat = 0;
            _lengkapBenda = 0;
            _lengkapPulau = 0;
            _singgung = 0;
            // A static counter on Conv3D, not an instance field, so it is reset here as well;
            // otherwise a count from the previous run would appear in this run's silhouette note.
            Conv3D.SiluetTertutup = 0;
            _busur = 0;
            _busurProfil = 0;
            _garisNyata = 0;
            _garisNyataLebih = 0;
            _berisikSimpan = 0;
            _garisNyataSebab = "";
            _tepiFam.Clear();
            _tepiInst.Clear();
            _tepiCoba = 0;
            _garisFam.Clear();
            _garisInst.Clear();
            _garisKosong = 0;
            _garisSel = 0.0;
            _garisTol = 0.0;
            _garisDiag = "";
            _garisBaca = "";
            _nilaiLemah = int.MinValue;
            _teraLemah = "";
            _katAsal = null;
            _katJadi = "";
            _katPindah = "";
            _denahUtuh = 0;
            _denahPotong.Clear();
            _katTolak = "";
            _garisTempel = 0;
            _garisTitik = 0;
            _catSisi.Clear();
            _matGagal.Clear();
            _matNama.Clear();
            _kabar.Clear();
            _katDitolak = false;
            _hematBaca = 0;
            _hematFamily = 0;
            _hematMassa = 0;
            _hematItem = 0;
            // Zeroes every slot of _sumberRona in place. Slots 0 and 1 feed the note on where
            // layers and materials were read from.
            Array.Clear(_sumberRona, 0, _sumberRona.Length);
            _renderGagal = false;
            _renderCek = false;
            _renderKabar.Clear();
            _mukaRata = 0;
            _ujiBuang = 0;
            _garisImpor.Clear();
            _keras = null;
            _kerasGeser = XYZ.Zero;
            _lubangCek = 0;
            _lubangTutup = 0;
            _lubangPersen = 0.0;
            _massaBlok = 0;
            _lebihSatu = 0;
            _lekukGaris = 0;
            _lekukItem = 0;
            _nasibUrut.Clear();
            _nasib.Clear();
            _hilang = 0;
            _hilangContoh.Clear();
            _kecilN = 0;
            _entourage = false;
            _rapatT = 0;
            _rapatBenda = 0;
            // A starting value only. It is replaced by Conv3D.BatasFamily(nBentuk) once the number
            // of pieces is known after reading.
            _batasFam = BATAS_FAMILY;
            // Reset here but only started just before the reading loop, so time spent in the
            // options dialog does not count toward the total reported against BATAS_TOTAL.
            _jam.Reset();

            // ============================================================
            // DAFTAR BARANG IMPORT
            // ============================================================
            List<Element> impor = Impor(doc);
            // Any exception from reading the selection is swallowed, which leaves terpilih empty,
            // so the command then behaves as if nothing were selected.
            List<ElementId> terpilih = new List<ElementId>();
            try { terpilih = new List<ElementId>(uidoc.Selection.GetElementIds()); }
            catch { }

            // The command needs at least one source: either an import found by Impor or a
            // non-empty selection.
            if (impor.Count == 0 && terpilih.Count == 0)
            {
                Ui.Error("Model ini belum memuat satu pun barang import 3D, dan belum ada "
                    + "yang kamu pilih di layar. Masukkan dulu berkas CAD atau IFC-nya lewat "
                    + "Insert > Import CAD / Link CAD, lalu jalankan lagi.");
                return Result.Cancelled;
            }

            List<Category> cats = Kategori(doc);
            if (cats.Count == 0)
            { Ui.Error("Tidak ada satu pun kategori model yang bisa dipakai di proyek ini, "
                + "jadi barangnya belum bisa dibuatkan elemen. Biasanya ini terjadi pada "
                + "berkas templat yang kategorinya dimatikan."); return Result.Cancelled; }

            List<string> katNama = new List<string>();
            foreach (Category c in cats) katNama.Add(c.Name);
            // The default category is "Generic Models" when the document has it; otherwise it is
            // the first usable category returned by Kategori.
            string katTerpilih = katNama.Contains("Generic Models") ? "Generic Models" : katNama[0];

            // The option list only offers what exists: TERPILIH when something is selected, SEMUA
            // when imports exist, then one label per import. Its first entry is the default.
            // Example: a selection plus two imports gives [TERPILIH, SEMUA, label1, label2], so
            // the selection is preselected.
            List<string> sumber = new List<string>();
            if (terpilih.Count > 0) sumber.Add(TERPILIH);
            if (impor.Count > 0) sumber.Add(SEMUA);
            foreach (Element e in impor) sumber.Add(Label(e));

            // opt maps each field key to the chosen value. The two check fields are later read as
            // ticked only when their value is "1".
            Dictionary<string, string> opt = Ui.Ask(JUDUL, new Field[] {
                Field.Combo(   "sumber",    "Barang yang diubah",             sumber.ToArray(),   sumber[0]),
                Field.Combo(   "kategori",  "Masuk ke kategori",              katNama.ToArray(),  katTerpilih),
                Field.Text(    "nama",      "Nama item",                      "Item 3D"),
                Field.Check(   "pisah",     "Jadikan tiap benda yang terpisah item sendiri", false),
                Field.Check(   "sembunyi",  "Sembunyikan barang import aslinya sesudah jadi", true),
                Field.Combo(   "batas",     "Batas ukuran family hasil",
                               new string[] { "2 MB", "5 MB", TANPA_BATAS }, "2 MB"),
                Field.Note("Bentuk 3D dari berkas CAD atau IFC dibaca apa adanya lalu dibuatkan "
                    + "elemen Revit asli berkategori pilihanmu. Tidak ada yang perlu ditelusuri "
                    + "ulang dengan tangan. MENGUBAH MODEL."),
                Field.Note("Tiap benda di dalam import dikenali bentuknya lalu dibuat ulang "
                    + "sebagai extrusion, blend, sweep, atau swept blend di dalam sebuah "
                    + "family. Yang tidak cocok dengan semuanya dibuat sebagai loft di family "
                    + "massing. Buka lewat Edit Family, lalu sketsa, jalur, dan profilnya "
                    + "bisa kamu tarik."),
                Field.Note("Barang berkategori Entourage atau Planting, atau yang "
                    + "dimasukkan ke kategori itu, dibawa apa adanya sebagai jala (mode "
                    + "entourage): bentuknya persis aslinya dan jauh lebih cepat, tetapi tidak "
                    + "ada yang bisa ditarik - mobil, pohon, dan orang memang tidak perlu "
                    + "ditarik sketsanya."),
                Field.Note("Bentuk yang tetap tidak terbaca dibuat sebagai kotak seukuran "
                    + "bendanya, dan itu disebutkan di catatan. Kotak pun tetap family: "
                    + "sketsanya bisa kamu tarik jadi bentuk yang benar."),
                Field.Note("Batas ukuran: 2 MB untuk furnitur, 5 MB untuk mesin "
                    + "dan kendaraan, Tanpa batas untuk bentuk paling setia. Demi batas, yang dikurangi "
                    + "cuma garis bantu dimensi dan kehalusan jala sampai 3 mm - bentuk benda "
                    + "tidak pernah dikorbankan; kalau tetap lebih besar, catatan menyebut "
                    + "ukurannya."),
                Field.Note("Import aslinya hanya DISEMBUNYIKAN, tidak dihapus, supaya kamu "
                    + "masih bisa membandingkannya dengan hasil dan mengembalikannya lewat "
                    + "Reveal Hidden Elements."),
                Field.Note("Warna dan material asal ikut terbawa, termasuk foto teksturnya. "
                    + "Running dibatasi sekitar 3 menit: benda yang belum sempat dikenali "
                    + "bentuknya dibawa apa adanya sebagai blok kaku - bentuknya tetap persis "
                    + "aslinya.")
            });
            // A null dictionary is treated as the user backing out; nothing has been changed yet.
            if (opt == null) return Result.Cancelled;

            // The category is looked up again by its display name. If no entry matches that name,
            // the command stops.
            Category kategori = cats.FirstOrDefault(c => c.Name == opt["kategori"]);
            if (kategori == null) { Ui.Error("Kategori itu tidak ditemukan lagi."); return Result.Cancelled; }

            // An empty name after Conv3D.Bersih stops the command, because every Tugas and family
            // name is built from namaDasar.
            string namaDasar = Conv3D.Bersih(opt["nama"]);
            if (namaDasar.Length == 0)
            { Ui.Error("Nama item belum diisi. Nama itu yang muncul di schedule dan di "
                + "Project Browser, jadi tanpa nama hasilnya sulit dicari lagi."); return Result.Cancelled; }
            // The value is in Revit internal units (feet): 20 mm / 304.8 = 0.0656 ft. It is passed
            // to Pecah as its tolerance.
            double tol = 0.06561679790026247;  // 20 mm
            double pendekMin = 0.003;          // cadangan kalau toleransi Revit tidak terbaca
            // Revit's own short-curve tolerance replaces the 0.003 fallback. If reading it throws,
            // the fallback stays.
            try { pendekMin = app.ShortCurveTolerance; } catch { }
            bool pisah = opt["pisah"] == "1";
            // Maps the size option to a byte limit: "5 MB" gives BATAS_5MB and TANPA_BATAS gives
            // long.MaxValue, so the limit is never reached. Anything else, including "2 MB", gives
            // BATAS_2MB.
            BATAS_RFA = opt["batas"] == "5 MB" ? BATAS_5MB
                : opt["batas"] == TANPA_BATAS ? long.MaxValue
                : BATAS_2MB;

            bool sembunyi = opt["sembunyi"] == "1";
            // pakaiFam is turned off only by a missing template below. When it is false, the whole
            // family stage is skipped and every task goes to the rigid-block path.
            bool pakaiFam = true;

            // Kalau templat Generic Model tidak ketemu, item tidak bisa dibuat dari family,
            // dan itu harus dikatakan - bukan ditelan diam-diam
            string templat = Templat(app, catatan);
            // Both an empty path and a path to a file that does not exist count as missing. The
            // note is added rather than stopping, so the run still produces rigid blocks.
            if (pakaiFam && (templat.Length == 0 || !File.Exists(templat)))
            {
                pakaiFam = false;
                catatan.Add("[PERIKSA] Templat Generic Model tidak ketemu di komputer ini, jadi item-nya dibuat sebagai blok kaku yang TIDAK BISA DIEDIT. Biasanya karena berkas templat bawaan Revit belum terpasang.");
            }

            // ------------------------------------------------------------
            // Sumbernya: yang dipilih, semua impor, atau satu berkas tertentu
            // ------------------------------------------------------------
            List<Element> asal = new List<Element>();
            // From the selection, ids that no longer resolve and ElementType objects are skipped.
            // Only placed elements become sources.
            if (opt["sumber"] == TERPILIH)
            {
                foreach (ElementId id in terpilih)
                {
                    Element e = doc.GetElement(id);
                    if (e != null && !(e is ElementType)) asal.Add(e);
                }
            }
            else if (opt["sumber"] == SEMUA)
                asal.AddRange(impor);
            else
            {
                // A single import is matched by its label. If two imports share a label, the first
                // in impor is used.
                Element pilih = impor.FirstOrDefault(x => Label(x) == opt["sumber"]);
                if (pilih != null) asal.Add(pilih);
            }
            // Reached when every selected id was skipped or the chosen label no longer matches any
            // import.
            if (asal.Count == 0)
            { Ui.Error("Barang yang dipilih tidak ditemukan lagi."); return Result.Cancelled; }

            // ------------------------------------------------------------
            // Mode entourage: kategori tujuannya Entourage atau Planting, atau SEMUA
            // benda asalnya berkategori itu - barangnya dibawa sebagai jala, persis aslinya.
            // ------------------------------------------------------------
            bool tujuanEntourage = KatEnt(kategori);
            // Source-driven entourage mode applies only when the target is not itself entourage
            // and every source element's category passes KatEnt. One non-entourage source keeps
            // the mode off.
            bool asalEntourage = !tujuanEntourage
                && asal.All(x => KatEnt(x.Category));

            // The first source's category is kept in _katAsal. asal is never empty at this point,
            // so the null branch is not taken here.
            _katAsal = asal.Count > 0 ? asal[0].Category : null;
            _entourage = tujuanEntourage || asalEntourage;

            // The note names the reason: either the distinct source category names plus the
            // target, or just the target category.
            if (_entourage)
            {
                catatan.Add("[INFO] "
                    + (asalEntourage
                        ? Lang.F("Mode entourage menyala sendiri karena barangnya berkategori {0}, walau tujuannya {1}.",
                            string.Join(", ", asal.Select(x => x.Category.Name).Distinct().ToArray()),
                            kategori.Name)
                        : Lang.F("Mode entourage menyala sendiri karena kategorinya {0}.", kategori.Name)));
            }

            // Barang entourage yang kategori tujuannya dipotong bidang potong denah
            // dimasukkan ke kategori barang aslinya.
            if (asalEntourage && KatPotong(kategori))
            {
                // Only the first source's category is used, even if the sources span several
                // entourage categories. Example: a car in Entourage and a tree in Planting, sent
                // to a category that KatPotong flags, both go into Entourage if the car is first.
                Category kAsal = asal[0].Category;
                catatan.Add("[INFO] " + Lang.F("Kategori {0} dipotong bidang potong denah, jadi di denah cuma irisan di bawah bidang itu yang tergambar - bagian di atasnya, seperti mobil di atas bak, hilang. Item-nya dimasukkan ke {1}, kategori barang aslinya, supaya tampil utuh dari atas seperti aslinya.", kategori.Name, kAsal.Name));
                kategori = kAsal;
            }

            // Kategori Mass selalu dipotong bidang potong denah: Revit mengabaikan
            // Cut in Plan View untuk massing. Masuk ke kategori barang aslinya, atau
            // Specialty Equipment, supaya di denah tampil utuh.
            if (kategori != null
                && Util.Eid(kategori.Id) == (long)BuiltInCategory.OST_Mass)
            {
                Category katMass = null, katAsal = null;
                try { katAsal = asal[0].Category; } catch { }
                // The source's category replaces Mass only when it is built-in (negative id) and
                // not Mass itself. Otherwise Specialty Equipment is tried. If both fail, kategori
                // stays Mass and no note is added.
                if (katAsal != null && Util.Eid(katAsal.Id) < 0
                    && Util.Eid(katAsal.Id) != (long)BuiltInCategory.OST_Mass)
                    katMass = katAsal;
                if (katMass == null)
                    try { katMass = Category.GetCategory(doc, BuiltInCategory.OST_SpecialityEquipment); }
                    catch { }
                if (katMass != null)
                {
                    catatan.Add("[INFO] " + Lang.F("Kategori Mass selalu dipotong bidang potong denah: Revit mengabaikan Cut in Plan View untuk massing, jadi bagian di atas bidang potong - corong, konveyor, puncak mesin - hilang, dan blok kakunya tidak tergambar sama sekali. Item-nya dimasukkan ke {0} dengan Cut in Plan View mati, supaya di denah tampil utuh seperti aslinya.", katMass.Name));
                    kategori = katMass;
                }
            }

            // ============================================================
            // Membaca tiap barang buat dipecah dulu jadi bentuk-bentuknya -
            // supaya semua item diberi nama unik sebelum ada satu pun yang dibuat
            // ============================================================
            List<string[]> baris = new List<string[]>();
            List<Tugas> tugas = new List<Tugas>();
            int benda = 0, terbaca = 0, nBentuk = 0;
            // Names get a number when items are split or there is more than one source. A single
            // source merged into one item keeps the plain name.
            bool bernomor = pisah || asal.Count > 1;

            // Three stage timers (reading, families, placement) are reported in the timing note.
            // _jam measures the whole run from here on.
            Stopwatch wBaca = Stopwatch.StartNew();
            _jam.Start();   // jam seluruh running
            Stopwatch wSketsa = new Stopwatch(), wTaruh = new Stopwatch();

            // Progress is split into reading 0 to 0.15, families 0.15 to 0.9 and placement 0.9 to
            // 1.
            Kemajuan.Mulai(JUDUL);
            Kemajuan.Tahap("Membaca geometri import", 0, 0.15);
            // The project render map is built once for all sources and then passed to WarnaRender
            // for each item.
            PetaRender petaR = RenderProyek(doc, asal, catatan);

            int selesaiBaca = 0;
            foreach (Element item in asal)
            {
                Kemajuan.Langkah(selesaiBaca++, asal.Count);
                int nPadat = 0, nJala = 0;
                // nPadat and nJala are filled through ref by Panen and only feed the per-source
                // info note.
                List<GeometryObject> bentuk = Panen(item, ref nPadat, ref nJala, catatan);
                WarnaRender(item, bentuk, petaR, catatan);   // material dari render proyek menang
                WarnaFamily(item, bentuk, catatan);          // lalu material di dalam family DWG-nya
                Lapisan(item, catatan);                      // lalu lapisan di dalam family itu sendiri
                // The color and layer passes before Pecah act on the harvested geometry. The ones
                // after it act on the split pieces, so their order here is significant as the
                // inline comments state.
                List<GeometryObject> keping = Pecah(bentuk, tol, pendekMin, catatan);
                WarnaBenda(item, keping);                    // lampu merah, tanda hijau, dsb: warna per benda
                CatLapis(item.Document, keping);             // segitiga padat dicat warna garis lapisannya - lihat CatLapis()
                WarnaKategori(item, keping, catatan);        // dan baru sekarang cat kategorinya ikut pemecahannya

                // A source with no pieces gets its table row now, with zero counts. It produces no
                // Tugas and does not count toward terbaca, so the final report loop skips it.
                if (keping.Count == 0)
                {
                    baris.Add(new string[] { Label(item), "0", "0", "-", Lang.T("Tidak ada bentuk 3D yang terbaca") });
                    continue;
                }
                nBentuk += keping.Count;
                terbaca++;

                catatan.Add("[INFO] " + Label(item) + ": " + nPadat + " gumpalan padat dan " + nJala
                    + " jala segitiga terbaca, berisi " + keping.Count + " benda yang tidak saling menyambung.");
                if (!pisah && keping.Count > 1)
                    catatan.Add("[INFO] Ke-" + keping.Count + " benda itu masuk ke SATU item. Nyalakan 'Jadikan tiap benda yang terpisah item sendiri' kalau tiap benda mau jadi item sendiri.");

                // In split mode each piece that is not Kecil becomes its own Tugas, and all small
                // pieces of the same source share one extra Tugas added last. Example: 5 pieces, 2
                // of them small, gives 3 single-piece tasks plus 1 pooled task, and benda rises by
                // 4.
                if (pisah)
                {
                    // Benda-benda kecil digabung jadi satu item bersama, bukan item sendiri-sendiri.
                    List<GeometryObject> kecilan = null;
                    foreach (GeometryObject k in keping)
                        if (Kecil(k))
                        {
                            if (kecilan == null) kecilan = new List<GeometryObject>();
                            kecilan.Add(k);
                        }
                        else
                        {
                            benda++;
                            // benda runs across all sources, so Conv3D.Nama receives a different
                            // number for every task in this run.
                            tugas.Add(new Tugas(item, new List<GeometryObject> { k }, Conv3D.Nama(namaDasar, benda, true)));
                        }
                    if (kecilan != null)
                    {
                        benda++;
                        tugas.Add(new Tugas(item, kecilan, Conv3D.Nama(namaDasar, benda, true)));
                    }
                }
                else
                {
                    // Without splitting, each source becomes exactly one Tugas holding all its
                    // pieces.
                    benda++;
                    tugas.Add(new Tugas(item, keping, Conv3D.Nama(namaDasar, benda, bernomor)));
                }
            }

            // Called once after all tasks exist, so it sees the pieces of every source together.
            WarnaHilang(doc, tugas, catatan);
            wBaca.Stop();

            if (_entourage)
            {
                catatan.Add("[INFO] "
                    + Lang.F("Mode entourage: ke-{0} benda dibawa apa adanya - bentuknya persis aslinya, dan tidak ada yang dicoba jadi bentuk bersketsa. Hasilnya tidak bisa ditarik; family entourage bawaan Revit pun memang tidak.", nBentuk));
            }

            // Batas waktu tahap family, dihitung begitu jumlah bendanya sudah kelihatan.
            _batasFam = Conv3D.BatasFamily(nBentuk);
            // This is a warning only; the run continues either way.
            if (Conv3D.LewatJanji(nBentuk))
            {
                catatan.Add("[PERIKSA] "
                    + Lang.F("Barang ini berisi {0} benda - sesudah bentuk yang sempat dicoba, menyimpan, memuat, dan menaruh family-nya saja diperkirakan makan {1}, jadi running ini kemungkinan melewati 3 menit.", nBentuk, AuditJalan.Teks(TimeSpan.FromSeconds(Conv3D.CadanganFamily(nBentuk)))));
            }

            // Pisah dinyalakan, tetapi tiap barang ternyata satu benda yang menyambung.
            if (pisah && terbaca > 0 && tugas.Count == terbaca)
                catatan.Add("[INFO] Tidak ada yang bisa dipisahkan: tiap barang import ternyata satu benda yang menyambung, jadi hasilnya sama dengan pilihan pisah dimatikan.");

            // No task means nothing to create. The table is shown with the rows gathered so far
            // and the model is left untouched.
            if (tugas.Count == 0)
            {
                Ui.ShowTable(JUDUL, new string[] { "Barang import", "Benda", "Item jadi", "Bentuk", "Hasil" },
                    baris, Lang.T("Tidak ada bentuk 3D yang bisa diubah."), catatan);
                return Result.Cancelled;
            }

            // ============================================================
            // MEMBUAT FAMILY-NYA - DI LUAR PROYEK
            // ============================================================

            if (pakaiFam)
            {
                wSketsa.Start();
                // Nama family yang sudah ada dikumpulkan sekali, di depan.
                HashSet<string> keFamNama = NamaFamily(doc);
                int selesaiFam = 0;
                foreach (Tugas t in tugas)
                {
                    // Each task gets an equal slice of the 0.15 to 0.9 band. Example: with 4
                    // tasks, the second runs from 0.15 + 0.75 * 1 / 4 = 0.3375 to 0.525.
                    Kemajuan.Tahap(Lang.F("Membuat family {0} dari {1}", selesaiFam + 1, tugas.Count),
                        0.15 + 0.75 * selesaiFam / tugas.Count, 0.15 + 0.75 * (selesaiFam + 1) / tugas.Count);
                    selesaiFam++;
                    // Batas running sudah lewat: benda ini langsung jadi blok kaku tanpa
                    // dicoba dulu jadi family.
                    if (Lewat(_batasFam)) { _hematItem++; continue; }
                    t.NamaFamily = Conv3D.Unik(t.Nama, keFamNama);
                    keFamNama.Add(t.NamaFamily);
                    // Families are built and loaded before the placement transaction starts. A
                    // null Sym means no family for this task.
                    t.Sym = BuatFamily(app, doc, t, kategori, templat, catatan);
                    // A reason set by BuatFamily is kept; the generic reason is filled in only
                    // when none was given.
                    if (t.Sym == null && t.Sebab.Length == 0)
                        t.Sebab = Lang.T("Family gagal dibuat, dipakai blok kaku");
                }
                wSketsa.Stop();

                // Pieces left as blocks are grouped by reason and listed most frequent first. Each
                // reason's example text comes from _contohLengkung under the same key, so both
                // dictionaries must share their keys.
                if (_gagalLengkung.Count > 0)
                {
                    int totBenda = 0;
                    List<string> rincian = new List<string>();
                    foreach (KeyValuePair<string, int> kv in _gagalLengkung.OrderByDescending(x => x.Value))
                    {
                        totBenda += kv.Value;
                        rincian.Add(kv.Value + " " + Conv3D.TeksSebab(kv.Key) + Conv3D.Contoh(_contohLengkung[kv.Key]));
                    }
                    catatan.Add("[PERIKSA] " + Lang.F("{0} benda tetap jadi blok kaku yang tidak bisa diedit: {1}.", totBenda, string.Join("; ", rincian.ToArray())));
                }
            }

            // ============================================================
            // MENAMPILKANNYA - SATU TRANSAKSI UNTUK SELURUH ITEM
            // ============================================================

            int nItem = 0, nExtr = 0, nBlend = 0, nSweep = 0, nSwBl = 0, nDarurat = 0,
                nBlok = 0, nSembunyi = 0;
            // keTersembunyi holds source ids already queued for hiding, so a source that produced
            // several items is hidden only once.
            HashSet<long> keTersembunyi = new HashSet<long>();
            List<Element> ikutSembunyi = new List<Element>();
            int nView = 0;
            wTaruh.Start();

            // Every placement, block, style refresh and hide is in this single transaction, so an
            // exception anywhere undoes all of them together.
            Transaction tr = new Transaction(doc, "Rennovel - Converter 3D Item");
            try
            {
                tr.Start();
                CmdDoorLegend.Hush(tr, _bungkam);   // sebelum Commit - tidak ada jendela yang muncul
                Kemajuan.Pastikan(JUDUL);

                Kemajuan.Tahap("Menaruh item di model", 0.9, 1);

                // Warna garis subkategori item di Object Styles proyek disegarkan.
                int disegar = SegarkanGaris(doc, tugas);

                int selesaiTaruh = 0;
                foreach (Tugas t in tugas)
                {
                    Kemajuan.Langkah(selesaiTaruh++, tugas.Count);
                    bool jadi = false;
                    List<ElementId> bikinan = new List<ElementId>();

                    FamilyInstance contoh = null;
                    // Shape counts from the task are added only when Taruh reports success. The
                    // instance comes back through out and is collected for the element count of
                    // this item.
                    if (t.Sym != null && Taruh(doc, t, t.Sym, catatan, out contoh))
                    {
                        nExtr += t.Extrusion; nBlend += t.Blend;
                        nSweep += t.Sweep; nSwBl += t.SweptBlend; nDarurat += t.Darurat;
                        jadi = true;
                        if (contoh != null) bikinan.Add(contoh.Id);

                        // Jala di dalam family yang ternyata tidak ikut terbawa instansnya
                        // dipasang sebagai blok kaku tersendiri di proyek.
                        if (t.SisaFam.Count > 0 && !AdaJala(contoh))
                        {
                            _dsFam = -1;
                            t.Blok -= t.SisaFam.Count;  // dihitung "di dalam family" tadi - terbukti tidak ada
                            t.Sisa.AddRange(t.SisaFam); // tidak bisa dipasang, jadi blok kaku seperti biasa
                            t.SisaFam.Clear();
                            Sekali(catatan, "[PERIKSA] " + Lang.T("Jala yang dipasang di dalam family ternyata tidak ikut terbawa instansnya, jadi ia dipasang sebagai blok kaku tersendiri di proyek."));
                        }
                    }
                    // A symbol that produced no instance is cleared before SisaBlok is called, so
                    // that call sees the task as having no family. _gagalTaruh feeds the note on
                    // failed placements.
                    if (t.Sym != null && contoh == null)
                    { t.Sym = null; _gagalTaruh++; }

                    List<GeometryObject> keKerasan = SisaBlok(t);
                    DirectShape bentukKeras;
                    // All leftover geometry of one task goes into a single DirectShape. Only when
                    // Blok succeeds are the pieces counted and marked with Akhir as project
                    // blocks.
                    if (keKerasan.Count > 0 && Blok(doc, keKerasan, kategori, t.Nama, catatan, out bentukKeras))
                    {
                        nBlok += keKerasan.Count; t.Blok += keKerasan.Count; jadi = true;
                        foreach (GeometryObject g in keKerasan) Akhir(g, "blok-proyek");
                        if (bentukKeras != null) bikinan.Add(bentukKeras.Id);
                    }

                    // A task counts as done if either a family instance or a block was placed.
                    // t.Jadi feeds the per-source "ok" count in the report.
                    t.Jadi = jadi;
                    if (jadi)
                    {
                        nItem++;
                        // When not splitting, a task that produced both an instance and a block is
                        // one item made of two elements; _lebihSatu counts those.
                        if (!pisah && bikinan.Count > 1) _lebihSatu++;
                        // Tiap import disembunyikan satu kali saja, berapa pun item yang lahir darinya.
                        if (sembunyi && keTersembunyi.Add(Util.Eid(t.Sumber.Id)))
                            ikutSembunyi.Add(t.Sumber);
                    }
                }

                // Hiding happens after every task is placed and still inside the transaction.
                // nView and nSembunyi come back from Sembunyi for the report.
                if (ikutSembunyi.Count > 0)
                    nView = Sembunyi(doc, ikutSembunyi, catatan, out nSembunyi);

                tr.Commit();
                Ui.Wrote = true;
                // If the status after Commit is not Committed, the throw goes to the catch below.
                // HasEnded is then true, so no rollback is attempted, and the command returns
                // Failed.
                if (tr.GetStatus() != TransactionStatus.Committed)
                    throw new InvalidOperationException(Lang.T("Revit membatalkan penempatan item di model."));
                if (disegar > 0)
                    catatan.Add("[INFO] " + Lang.F(
                        "Warna garis {0} subkategori item di Object Styles proyek diperbarui. Proyek memakai pengaturan subkategori yang sudah ada, bukan milik family yang baru dimuat - tanpa ini tepi item hasil jalan sebelumnya tetap berwarna lama, bukan hitam.",
                        disegar));
            }
            catch (Exception ex)
            {
                // Rollback is only valid on a transaction that started and has not yet ended.
                if (tr.HasStarted() && !tr.HasEnded()) tr.RollBack();
                msg = ex.Message;
                Ui.Error("Gagal, semua perubahan dibatalkan.", ex);
                return Result.Failed;
            }
            finally
            {
                // The transaction is disposed on every path, including the early return from the
                // catch.
                tr.Dispose();
            }
            wTaruh.Stop();

            // From here on the model is committed. The remaining code only turns counters and
            // lists into notes, and each note is added only when its counter is non-zero.
            if (nDarurat > 0)
                catatan.Add(Lang.F(
                    "[PERIKSA] {0} benda bentuknya tidak terbaca sama sekali, jadi dibuat sebagai KOTAK seukuran bendanya ({1}). Sketsanya tetap bisa kamu tarik jadi bentuk yang benar lewat Edit Family, dan bentuk aslinya masih ada - import-nya cuma disembunyikan, bukan dihapus.",
                    nDarurat, string.Join("; ", _darurat.ToArray())));

            if (_bungkam.Count > 0)
                catatan.Add(Lang.F(
                    "[INFO] {0} peringatan Revit dijawab sendiri supaya tidak menyela pembuatan item: {1} Itu wajar untuk bentuk hasil import - garis sketsanya memang tidak persis sejajar sumbu, sama seperti di berkas aslinya, dan meluruskannya justru mengubah bentuk bendanya.",
                    _bungkam.Count, string.Join(" ", _bungkam.ToArray())));

            // Waktu per tahap - kalau running ini pernah melewati 3 menit, di sinilah
            // ketahuan tahap mana yang lama.
            catatan.Add("[INFO] " + Lang.F("Waktu per tahap: membaca dan merapatkan jala {0}, family {1}, menaruh di model {2}.",
                AuditJalan.Teks(wBaca.Elapsed), AuditJalan.Teks(wSketsa.Elapsed),
                AuditJalan.Teks(wTaruh.Elapsed)));
            catatan.Add("[INFO] " + Lang.F("Total waktu kerja {0} (batas {1}).",
                AuditJalan.Teks(_jam.Elapsed), AuditJalan.Teks(TimeSpan.FromSeconds(BATAS_TOTAL))));
            catatan.Add("[INFO] " + Lang.F("Batas tahap family jalan ini {0}, menurut {1} benda - sisanya untuk blok kaku, menyimpan, memuat, dan menaruh family.",
                AuditJalan.Teks(TimeSpan.FromSeconds(_batasFam)), nBentuk));
            if (_hematBaca + _hematFamily + _hematMassa + _hematItem > 0)
                catatan.Add("[INFO] " + Lang.F(
                    "Supaya selesai dalam {0}: {1} benda tidak dicoba dirapatkan, {2} benda tidak dicoba jadi bentuk bersketsa, {3} benda tidak dicoba jadi form massing, dan {4} item langsung dibuat tanpa family. Semuanya jadi blok kaku yang bentuknya persis aslinya - ringan, cepat, tidak ada detail yang hilang, tetapi tidak bisa ditarik.",
                    AuditJalan.Teks(TimeSpan.FromSeconds(BATAS_TOTAL)),
                    _hematBaca, _hematFamily, _hematMassa, _hematItem));

            // Each piece of every task is classified exactly once: a valid material id comes
            // first, then a color, and anything else (including a null Rona) counts as having no
            // color. The three totals therefore add up to all pieces across the tasks.
            int ygMat = 0, ygWarna = 0, tanpaWarna = 0;
            foreach (Tugas t in tugas) foreach (GeometryObject g in t.Bentuk)
            {
                Rona r = RupaDari(g);
                if (r != null && r.Mat != ElementId.InvalidElementId) ygMat++;
                else if (r != null && r.AdaWarna) ygWarna++;
                else tanpaWarna++;
            }
            catatan.Add("[INFO] " + Lang.F("Warna dan material asal: {0} benda membawa material aslinya (termasuk foto teksturnya), {1} benda diwarnai menurut warna lapisan CAD-nya, {2} benda tidak punya warna di berkas asalnya.", ygMat, ygWarna, tanpaWarna));
            catatan.Add("[INFO] " + Lang.F("Lapisan dan material terbaca dari: {0} benda sendiri, {1} penggambar Revit.", _sumberRona[0], _sumberRona[1]));
            if (_jalaCampur > 0)
                catatan.Add("[INFO] " + Lang.F("{0} jala import berisi lebih dari satu material (paling banyak {1} material dalam satu jala), jadi materialnya dibaca per segitiga: bagian yang materialnya berbeda - lampu, kaca, tulisan - jadi benda sendiri dengan materialnya sendiri, tidak ikut warna bagian terbesarnya.", _jalaCampur, _campurMaks));
            // The hit rate is _rsKena / _rsTri as a percentage with at most one decimal in
            // invariant culture, and "0" when _rsTri is zero. Example: 450 of 600 triangles gives
            // "75".
            if (_rsJala > 0)
                catatan.Add("[INFO] " + Lang.F("Warna per segitiga: {0} jala import dibaca, {1}% segitiganya ketemu di gambar Revit, {2} jala campuran di bawah ambang 90%. Warna per benda: {3} benda dibaca dari gambar Revit, {4} di antaranya berganti dari warna jalanya.", _rsJala, _rsTri > 0 ? (100.0 * _rsKena / _rsTri).ToString("0.#", CultureInfo.InvariantCulture) : "0", _rsRagu, _bendaBaca, _bendaGanti));

            // Instances that received edge reference planes are compared with what TepiTerbaca
            // reads back. Only an exact match gives the info note; any other count with instances
            // present gives the check note.
            int iTi = TepiTerbaca(doc);
            if (_tepiInst.Count > 0 && iTi == _tepiInst.Count)
                catatan.Add("[INFO] " + Lang.F("{0} item diberi reference plane di keenam tepi kotak batasnya (Left, Right, Front, Back, Top, Bottom), seperti family entourage bawaan Revit: Align, Move, dan dimensi bisa memakai tepi luarnya. Muka jalanya sendiri tetap tidak bisa dipakai - jala di Revit tidak punya titik acuan.", _tepiInst.Count));
            else if (_tepiInst.Count > 0)
                catatan.Add("[PERIKSA] " + Lang.F("Reference plane tepi sudah dibuat di {0} item, tetapi cuma {1} yang terbaca Revit sebagai Left, Right, Front, Back, Top, dan Bottom. Di item lainnya tepi luarnya mungkin cuma bisa dipilih lewat Tab, atau tidak sama sekali.", _tepiInst.Count, iTi));
            // _tepiCoba counts attempts and _tepiFam the families that succeeded. The difference
            // is the number of families left without their six edge planes.
            if (_tepiCoba > _tepiFam.Count)
                catatan.Add("[PERIKSA] " + Lang.F("{0} dari {1} family item tidak berhasil diberi keenam reference plane tepinya, jadi tepi luar item itu belum bisa dipakai Align atau dimensi.", _tepiCoba - _tepiFam.Count, _tepiCoba));
            if (_massaBlok > 0)
                catatan.Add("[INFO] " + Lang.F("{0} benda yang dulu jadi form massing kini blok kaku DI DALAM family item: family massing tidak bisa disimpan di dalam family biasa (aturan Revit), jadi dulu ia elemen kedua yang digrupkan. Sekarang satu item = satu elemen, tanpa grup; bentuknya tetap persis aslinya, tetapi tidak bisa ditarik.", _massaBlok));
            if (_lebihSatu > 0)
                catatan.Add("[PERIKSA] " + Lang.F("{0} item tetap lahir sebagai lebih dari satu elemen (jala yang tidak ikut terbawa family, atau family yang gagal dimuat) - elemennya TIDAK digrupkan; pilih sekaligus lewat kotak seleksi kalau mau memindahnya.", _lebihSatu));
            if (_lekukGaris > 0)
                catatan.Add("[INFO] " + Lang.F("{0} garis acuan tambahan di {1} item mengikuti lekuk blok kaku yang terlihat dari atas - bibir corong, sudut tangki, tepi kotak - jadi Align dan Move di denah bisa menempel ke situ juga, bukan cuma ke garis luarnya.", _lekukGaris, _lekukItem));

            if (_tampakItem > 0)
                catatan.Add("[INFO] " + Lang.F("{0} garis acuan tampak di {1} item mengikuti lekuk, tepi tajam, dan siluet blok kaku dilihat dari depan ({2}) dan samping ({3}) - dipasang di bidang tegak lewat tengah item, jadi dimensi dan Align di tampak Front/Back, Left/Right, dan potongan yang sejajar bisa menempel ke situ. Jala sendiri tidak punya titik acuan di Revit.", _tampakGaris[0] + _tampakGaris[1], _tampakItem, _tampakGaris[1], _tampakGaris[0]));
            // 1000 is the per-direction cap stated in the note. Slot 1 is reported as front and
            // slot 0 as side, as in the line-count note above.
            if (_tampakLewat[0] + _tampakLewat[1] > 0)
                catatan.Add("[INFO] " + Lang.F("Garis acuan tampak dibatasi {0} per arah supaya family tidak membengkak, benda terbesar didahulukan: {1} benda dari depan dan {2} dari samping tidak kebagian - lekuknya di tampak tidak bisa didimensi, tepi luar item tetap bisa.", 1000, _tampakLewat[1], _tampakLewat[0]));
            if (_halusKasar > 0)
                catatan.Add("[INFO] " + Lang.F("{0} permukaan lengkung bersegitiga besar (kaca depan, kaca belakang, kap) bergaris tepi putih, jadi zigzag segitiganya tidak terlihat di Hidden Line maupun denah. Tepi nyatanya - bingkai dan lipatan tajam - digambar ulang hitam: {1} garis.", _halusKasar, _garisNyata));
            if (_halusRapat > 0)
                catatan.Add("[INFO] " + Lang.F("{0} detail kecil bersegitiga rapat (kran, mouse, roda, emblem) bergaris tepi putih seperti lengkungan besar: yang tergambar hitam cuma tepi nyata, garis singgung, dan siluetnya, bukan kisi segitiga abu-abu.", _halusRapat));
            if (_singgung > 0)
                catatan.Add("[INFO] " + Lang.F("{0} garis singgung hitam dipasang di blok kaku - di batas muka datar yang luas dengan lengkungan di sebelahnya (bibir sink, sudut membulat), seperti garis tepi benda padat di Revit. Kepingan landai di antaranya tidak bergaris, jadi tidak tampak retak-retak.", _singgung));
            if (_busur > 0)
                catatan.Add("[INFO] " + Lang.F("{0} sudut membulat dan lengkung di {1} profil extrusion dibentuk ulang jadi BUSUR sungguhan, bukan puluhan garis pendek - tepinya bersih seperti benda yang digambar di Revit, dan jari-jarinya bisa diubah.", _busur, _busurProfil));
            if (_lengkapBenda > 0)
                catatan.Add("[INFO] " + Lang.F("{0} jala terbuka yang ternyata satu benda - muka luar dan muka dalamnya di layer atau warna berbeda, seperti rangka lemari atas - digabung lagi jadi {1} benda tertutup, jadi bisa dibentuk ulang dengan tepi sungguhan, bukan dua kulit yang bertumpuk. Warnanya warna bagian terluasnya.", _lengkapPulau, _lengkapBenda));
            if (_garisNyataSebab.Length > 0)
                catatan.Add("[PERIKSA] " + Lang.F("Garis tepi nyata permukaan lengkung tidak bisa dipasang ({0}). Kalau bingkai kaca hilang, ganti warna subkategori '... - mulus' jadi hitam lewat Object Styles.", _garisNyataSebab));
            if (_garisNyataLebih > 0)
                catatan.Add("[INFO] " + Lang.F("Garis tepi nyata dibatasi {0} garis - {1} garis sisanya tidak dipasang supaya family tetap ringan.", GARIS_NYATA_MAKS, _garisNyataLebih));
            if (_silGaris > 0)
                catatan.Add("[INFO] " + Lang.F("{0} garis siluet tampak dipasang di {1} item: jala (blok kaku) tidak punya siluet sendiri di Revit - cuma lipatan tajamnya yang digambar - jadi sisi lengkung seperti badan tabung dulu tidak bergaris di tampak. Kini tergambar di denah, Front/Back, Left/Right, dan 3D, digeser 1 mm keluar supaya tidak tertutup permukaannya sendiri.", _silGaris, _silItem));
            if (Conv3D.SiluetTertutup > 0)
                catatan.Add("[INFO] " + Lang.F("{0} ruas siluet tampak tidak dipasang karena dilihat lurus dari depan atau samping ia tertutup benda itu sendiri (dasar bak, sisi dalam lengkungan) - di tampak toh tidak terlihat, dan di 3D dulu tampak sebagai garis retak-retak.", Conv3D.SiluetTertutup));
            if (_silSebab.Length > 0)
                catatan.Add("[PERIKSA] " + Lang.F("Garis siluet tampak tidak bisa dipasang ({0}), jadi sisi lengkung jala tetap tanpa garis di tampak.", _silSebab));
            if (_padatAsli > 0)
                catatan.Add("[INFO] " + Lang.F("{0} blok kaku dari gumpalan padat asli dipasang dengan permukaan aslinya, bukan dipecah jadi jala: setiap lekuk dan tepinya - sudut corong yang membulat, cincin kerucut, bibir - tergambar seperti aslinya. Jala cuma menggambar lipatan yang tajam, jadi lekuk landai dulu hilang.", _padatAsli));
            if (_padatTolak > 0)
                catatan.Add("[PERIKSA] " + Lang.F("{0} gumpalan padat ditolak Revit sebagai bentuk berpermukaan asli ({1}), jadi tetap dipasang sebagai jala - lekuk landainya tidak tergambar di denah.", _padatTolak, _padatSebab.Length > 0 ? _padatSebab : Lang.T("tidak disebutkan Revit")));
            if (_padatBesar > 0)
                catatan.Add("[INFO] " + Lang.F("{0} gumpalan padat bermuka lebih dari {1} tetap dipasang sebagai jala supaya family-nya tidak berat - lekuk landainya tidak tergambar di denah.", _padatBesar, PADAT_MUKA_MAKS));
            if (_katPindah.Length > 0)
                catatan.Add("[INFO] " + Lang.F("Kategori {0} selalu dipotong bidang potong denah dan family-nya tidak punya pilihan Cut in Plan View, jadi di denah bagian di atas bidang potong - sebagian besar mesin atau kendaraan - hilang. Item-nya dimasukkan ke {1} dengan Cut in Plan View mati, supaya tampil utuh dari atas.", _katPindah, _katJadi));
            else if (_denahUtuh > 0)
                catatan.Add("[INFO] " + Lang.F("Cut in Plan View dimatikan di {0} family item, jadi di denah item tampil utuh dari atas, tidak terpotong bidang potong.", _denahUtuh));
            if (_denahPotong.Count > 0 && _katTolak.Length > 0)
                catatan.Add("[PERIKSA] " + Lang.F("Revit menolak memindah kategori family item: {0}.", _katTolak));
            if (_denahPotong.Count > 0)
                catatan.Add("[PERIKSA] " + Lang.F("Kategori {0} dipotong bidang potong denah dan tidak ada kategori pengganti yang bisa dibuat tampil utuh, jadi di denah bagian di atas bidang potong tidak tergambar. Pilih kategori lain, misalnya Specialty Equipment atau Furniture.", string.Join(", ", _denahPotong.ToArray())));

            // Garis luar benda di denah: garis acuan yang dibuat per item dibandingkan
            // dengan yang terbaca Revit dari elemennya.
            int iGl = GarisTerbaca(doc);
            int iGlKe = _garisInst.Sum(x => x.Value);
            if (_garisInst.Count > 0 && iGl == _garisInst.Count)
                catatan.Add("[INFO] " + Lang.F("Garis luar dari atas: {0} garis acuan di {1} item, mengikuti siluet model dilihat dari atas. {2} dari {3} titik sudutnya ditempelkan ke titik atau tepi model terdekat, jadi tepi yang lurus tepat di tepi aslinya; di lengkungan garisnya meleset paling jauh sekitar {4} mm. Align dan Move di denah bisa menempel ke tepi itu; garisnya tidak tampil di view. Tepi yang dari atas tertutup benda lain - misalnya ujung bak di bawah mobil - tidak ikut.", iGlKe, _garisInst.Count, _garisTempel, _garisTitik, (_garisSel + _garisTol).ToString("0", CultureInfo.InvariantCulture)));
            // When fewer instances read back than were given outlines, both the diagnostic detail
            // and the check note are added.
            if (_garisInst.Count > 0 && iGl < _garisInst.Count)
                catatan.Add("[INFO] " + Lang.F("Rincian garis acuan untuk diagnosis: {0}.", _garisDiag + " | " + _garisBaca));
            if (_garisInst.Count > 0 && iGl < _garisInst.Count)
                catatan.Add("[PERIKSA] " + Lang.F("Garis luar dari atas sudah dibuat di {0} item, tetapi cuma {1} yang garis acuannya terbaca Revit. Di item lainnya Align ke tepi model di denah belum bisa.", _garisInst.Count, iGl));
            if (_garisKosong > 0)
                catatan.Add("[PERIKSA] " + Lang.F("{0} item tidak mendapat garis luar dari atas (siluetnya kosong atau Revit menolak garisnya), jadi di denah cuma keenam reference plane kotaknya yang bisa dipakai.", _garisKosong));
            if (_lapisFam > 0 || _garisLapis.Count > 0)
                catatan.Add("[INFO] " + Lang.F("Warna garis {0} lapisan import terbaca ({1} dokumen family dibuka) - dipakai untuk mencat muka benda kecil. Garis tepi item sendiri selalu hitam supaya lekuknya tegas; tiap lapisan tetap subkategori sendiri, jadi warnanya bisa diganti lewat Object Styles.", _garisLapis.Count, _lapisFam));
            if (_lapisPolos.Count > 0)
                catatan.Add("[INFO] " + Lang.F("Lapisan import tanpa material (warna garisnya): {0}.", string.Join("; ", _lapisPolos.ToArray())));
            // Layers are listed by descending count. Each key of _catGaris is also looked up in
            // _catSisi, so every key must exist there or the lookup throws.
            if (_catGaris.Count > 0)
                catatan.Add("[INFO] " + Lang.F("{0} benda dicat warna garis lapisannya: {1}. Di import aslinya segitiga lapisan itu begitu rapat sehingga yang terlihat warna garisnya, bukan warna mukanya - lampu bermuka putih bergaris merah terbaca merah. Angka mm = sisi segitiga khas lapisannya; rapatnya dinilai per lapisan, jadi satu lampu tidak terbelah dua warna. Hasil konversi cuma menggambar garis di lipatan, jadi warna itu dipindah ke mukanya.", _catGaris.Values.Sum(), string.Join("; ", _catGaris.OrderByDescending(x => x.Value).Select(x => x.Key + " (" + x.Value + ", " + _catSisi[x.Key].ToString("0.#", CultureInfo.InvariantCulture) + " mm)").ToArray())));

            // The 1.0 mm maximum shift in this note is a fixed value, not measured here.
            if (_triMasuk > 0 && _triKeluar < _triMasuk)
                catatan.Add("[INFO] " + Lang.F("Jala blok kaku diringankan dari {0} jadi {1} segitiga; permukaannya bergeser paling jauh {2} mm dan tidak ada bagian yang dibuang.",
                    _triMasuk, _triKeluar, 1.0));

            if (_rakitCadangan > 0)
                catatan.Add("[INFO] " + Lang.F("{0} blok kaku dirakit Revit kurang dari utuh pada percobaan pertama, jadi dirakit ulang lewat jalan lain sampai utuh; {1} di antaranya dipasang dengan jala aslinya (tanpa diringankan).", _rakitCadangan, _rakitAsli));
            if (_rakitKurang > 0)
                catatan.Add("[PERIKSA] " + Lang.F("{0} blok kaku tetap dirakit Revit kurang dari utuh lewat jalan mana pun - yang terparah cuma {1}% luas aslinya. Lihat kolom luas_persen di berkas nasib benda untuk tahu benda yang mana.", _rakitKurang, _rakitPersenMin.ToString("0.#", CultureInfo.InvariantCulture)));
            if (_gagalTaruh > 0)
                catatan.Add("[PERIKSA] " + Lang.F("{0} item gagal ditaruh sebagai family, jadi seluruh bendanya dipasang sebagai blok kaku di proyek supaya tidak ada yang hilang.", _gagalTaruh));
            if (_putihHitam > 0)
                catatan.Add("[INFO] " + Lang.F("Garis tepi {0} blok kaku bertepi putih tidak bisa dipasang, jadi tepi segitiganya dikembalikan hitam supaya bendanya tetap terlihat.", _putihHitam));
            if (_blokCacat > 0)
                catatan.Add("[INFO] " + Lang.F("{0} blok kaku dirakit Revit tanpa {1} segitiganya (cacat, atau lebih kecil daripada toleransi Revit) - bagian itu tidak tergambar.", _blokCacat, _blokCacatTri));
            if (_lubangTutup > 0)
                catatan.Add("[INFO] " + Lang.F("{0} dari {1} blok kaku bermuka berlubang (bibir corong, bingkai, cincin) dirakit Revit dengan lubang yang TERTUTUP - luas jalanya bertambah sampai {2}%, jadi isinya tertutup tutup rata dan hilang di denah. Muka berlubangnya dirakit ulang dari segitiganya sendiri, jadi lubangnya tetap terbuka seperti aslinya.", _lubangTutup, _lubangCek, _lubangPersen.ToString("0.#", CultureInfo.InvariantCulture)));
            else if (_lubangCek > 0)
                catatan.Add("[INFO] " + Lang.F("{0} blok kaku punya muka berlubang (bibir corong, bingkai, cincin); luas jala hasil Revit diperiksa dan sama dengan aslinya - lubangnya tetap terbuka.", _lubangCek));
            if (_keras != null && _keras.Pakai > 0)
                catatan.Add("[INFO] " + Lang.F("{0} garis DWG dipakai sebagai tepi tegas: {1} sambungan muka sebidang tidak dilebur, jadi garis pintu lemari, sambungan panel, dan nat tetap tergambar seperti di DWG-nya.", _keras.Jumlah, _keras.Pakai));
            if (_mukaRata > 0)
                catatan.Add("[INFO] " + Lang.F("{0} bentuk dirakit dari muka poligon: segitiga yang sebidang digabung jadi satu muka, jadi garis di dalamnya tidak digambar dan mukanya jauh lebih sedikit.", _mukaRata));
            if (_ujiBuang > 0)
                catatan.Add("[INFO] " + Lang.F("{0} percobaan bentuk bersketsa dibuang lebih dulu: bentuk ujinya di memori sudah ditolak Revit atau volumenya meleset, jadi tidak ada elemen yang dibuat lalu dihapus.", _ujiBuang));
            // At most 12 material names are listed and the rest become a count. Example: 15 names
            // shows the first 12 followed by "; +3".
            if (_matNama.Count > 0)
                catatan.Add("[INFO] " + Lang.F("{0} material dibawa lewat namanya ({1}). Revit tidak mengizinkan elemen disalin dari proyek ke dokumen family, jadi family item memuat material bernama sama - dan begitu family-nya dimuat, Revit memakai material proyek yang bernama sama, lengkap dengan foto teksturnya.", _matNama.Count, string.Join("; ", _matNama.Take(12).ToArray()) + (_matNama.Count > 12 ? "; +" + (_matNama.Count - 12) : "")));
            if (_matGagal.Count > 0)
                catatan.Add("[PERIKSA] " + Lang.F("Material ini tidak bisa disalin, jadi yang dipakai warnanya saja: {0}", string.Join("; ", _matGagal.ToArray())));
            if (_loftBerat > 0)
                catatan.Add("[INFO] " + Lang.F("{0} benda tidak dijadikan calon loft karena loft-nya lebih berat daripada jalanya, jadi dipasang sebagai jala apa adanya.", _loftBerat));

            // The note about views created later is skipped in a family document; the note about
            // deleting the hidden import is always added once anything was hidden.
            if (nSembunyi > 0)
            {
                if (!doc.IsFamilyDocument)
                    catatan.Add("[INFO] " + Lang.F(
                        "Barang import aslinya tersembunyi di {0} view yang sudah ada. View yang dibuat SESUDAH ini - misalnya view 3D baru dari tombol Default 3D View - tetap menampilkannya, bertumpuk tepat dengan item-nya; sembunyikan dulu di view itu (klik kanan, Hide in View, Elements) sebelum membandingkan.",
                        nView));
                catatan.Add("[INFO] " + Lang.T("Barang import aslinya cuma disembunyikan, tidak dihapus - jadi selama ia masih ada, proyek ini memuat bentuk yang sama dua kali. Kalau hasilnya sudah kamu periksa dan cocok, hapus import aslinya (Reveal Hidden Elements, pilih, Delete) supaya proyeknya jauh lebih ringan."));
            }

            // Visibility is checked only when at least one item exists. Null is passed instead of
            // the category when _katDitolak is set.
            if (nItem > 0)
                PeriksaTampak(doc, _katDitolak ? null : kategori, catatan);

            if (_rapatT > 0)
                catatan.Add("[INFO] " + Lang.F("{0} sambungan-T di {1} blok kaku dirapatkan sebelum dipasang: titik yang duduk di tengah tepi segitiga tetangganya disisipkan ke tepi itu, jadi tidak ada celah rambut di antara mukanya. Bentuknya tidak berubah.", _rapatT, _rapatBenda));

            if (_kecilN > 0)
                catatan.Add("[INFO] " + Lang.F("{0} benda tertutup yang lebih kecil dari 1 cm3 - baut, mur, lampu kecil - ikut dipasang dengan bentuk aslinya. Sampai versi sebelumnya benda sekecil ini dibuang tanpa catatan.", _kecilN));

            if (_hilang > 0)
                catatan.Add("[PERIKSA] " + Lang.F("{0} benda tidak bisa dipasang sama sekali: Revit menolak merakit jalanya, baik per segitiga maupun per muka poligon ({1}). Bagian itu tidak ada di hasil konversi; segitiganya disimpan untuk diperiksa.", _hilang, string.Join("; ", _hilangContoh.ToArray())));

            // Nasib tiap benda dicatat - kalau hasilnya tidak cocok dengan aslinya,
            // jalurnya bisa dicari dari sini.
            string serNasib = TulisNasib(doc);
            if (serNasib.Length > 0)
                catatan.Add("[INFO] " + Lang.F("Nasib tiap benda ({0}) dicatat di {1} - jalur bacanya, bentuk akhirnya, materialnya, dan jala hasil rakitan Revit. Kalau ada bagian yang hilang dari hasil konversi, ukurannya bisa dicari di berkas itu.", _nasibUrut.Count, serNasib));

            // ------------------------------------------------------------
            // Laporan
            // ------------------------------------------------------------
            foreach (Element item in asal)
            {
                long id = Util.Eid(item.Id);
                // Tasks are matched to their source by element id. The row shows the piece total,
                // how many tasks were placed and Rangkum's summary of the shapes.
                List<Tugas> ini = tugas.Where(x => Util.Eid(x.Sumber.Id) == id).ToList();
                if (ini.Count == 0) continue;
                int ok = ini.Count(x => x.Jadi);
                baris.Add(new string[] {
                    Label(item),
                    ini.Sum(x => x.Bentuk.Count).ToString(CultureInfo.InvariantCulture),
                    ok.ToString(CultureInfo.InvariantCulture),
                    Rangkum(ini),
                    ok > 0 ? Lang.T("Selesai") : Lang.T("Tidak ada yang bisa dipasang")
                });
            }

            List<string> ringkasan = new List<string>();
            ringkasan.Add(Lang.F("{0} item model dibuat dari {1} benda.", nItem, nBentuk));
            // The category sentence prefers _katJadi when set, then the Generic Models fallback
            // when _katDitolak is true, and otherwise the category chosen in this method.
            if (_katJadi.Length > 0)
                ringkasan.Add(Lang.F("Kategorinya {0}.", _katJadi));
            else if (_katDitolak)
                ringkasan.Add(Lang.F("Kategorinya Generic Models, sebab '{0}' tidak menerima family.", kategori.Name));
            else
                ringkasan.Add(Lang.F("Kategorinya {0}.", kategori.Name));
            if (nExtr > 0) ringkasan.Add(Lang.F("{0} berupa extrusion yang sketsanya bisa ditarik.", nExtr));
            if (nBlend > 0) ringkasan.Add(Lang.F("{0} berupa blend yang kedua sketsanya bisa ditarik.", nBlend));
            if (nSweep > 0) ringkasan.Add(Lang.F("{0} berupa sweep yang jalur dan profilnya bisa ditarik.", nSweep));
            if (nSwBl > 0) ringkasan.Add(Lang.F("{0} berupa swept blend yang jalur dan kedua profilnya bisa ditarik.", nSwBl));
            if (nDarurat > 0) ringkasan.Add(Lang.F("{0} berupa kotak seukuran bendanya karena bentuknya tidak terbaca - sketsanya bisa ditarik.", nDarurat));
            // Counted after the placement loop, so pieces moved from SisaFam to project blocks are
            // no longer included here; they appear in nBlok instead.
            int pakaiAnakFam = tugas.Sum(x => x.SisaFam.Count);
            if (pakaiAnakFam > 0) ringkasan.Add(Lang.F("{0} berupa blok kaku DI DALAM family-nya sendiri - bentuknya persis aslinya, tidak bisa ditarik, tetapi ikut satu elemen.", pakaiAnakFam));
            if (nBlok > 0) ringkasan.Add(Lang.F("{0} berupa blok kaku - bentuknya persis aslinya, tetapi tidak bisa ditarik.", nBlok));
            if (nSembunyi > 0) ringkasan.Add(Lang.F("{0} barang import disembunyikan.", nSembunyi));

            // The same five column headers as the early table are used. The summary sentences are
            // joined with two spaces and the notes are passed alongside.
            Ui.ShowTable(JUDUL, new string[] { "Barang import", "Benda", "Item jadi", "Bentuk", "Hasil" },
                baris, string.Join("  ", ringkasan.ToArray()), catatan);
            return Result.Succeeded;
        }
    }
}
