/*
 * Builds this add-in's Revit ribbon and hosts its startup, shutdown and idle hooks. OnStartup
 * creates the tab, attaches the audit and pad watchers and an Idling handler, then collects Tombol
 * descriptors per panel with Add or AddLaci and lays each group out with Pasang. Every panel and
 * placed button is recorded in the static _caps list with its unconverted text and tooltip keys,
 * so Relabel can redo the captions later and LampuMcp can find the MCP button to swap its icon;
 * both act only on what OnStartup has already registered. Icons are GDI bitmaps from Icons.Tile
 * turned into frozen WPF images by MakeIcon. The file also declares the audit record types:
 * AuditJalan for one run of one feature, holding AuditElemen and AuditNilai entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rennovel
{
    /// <summary>
    /// Revit's entry point for the add-in: it calls OnStartup once when loading and OnShutdown when
    /// closing, and everything built here lives in static state for the rest of the session.
    /// </summary>
    public class App : IExternalApplication
    {
        // Kunci asli tiap tombol dan panel, supaya tulisannya bisa diterjemahkan ulang.
        private class Cap
        {
            /// <summary>
            /// Null for panel entries; Relabel uses Panel being non-null to tell the two kinds
            /// apart.
            /// </summary>
            public RibbonItem Item;
            public RibbonPanel Panel;
            /// <summary>
            /// The raw key as written in OnStartup, not the converted caption, so every Relabel
            /// starts again from the same source text.
            /// </summary>
            public string Text;
            public string Tip;
            /// <summary>
            /// True when the button was placed in a stack, so Relabel formats its caption the same
            /// way Pasang first did.
            /// </summary>
            public bool Satu;
            public string Glyph;
        }
        /// <summary>
        /// Shared by Relabel and LampuMcp. It gains one entry per created panel and per button
        /// Revit actually returned, and nothing shown here removes entries.
        /// </summary>
        private static readonly List<Cap> _caps = new List<Cap>();

        // Menghias ulang tulisan dan tooltip tiap tombol dan judul tiap panel dari kuncinya.
        public static void Relabel()
        {
            // Each entry gets its own try, so one item Revit refuses to change does not stop the
            // others from being relabelled.
            foreach (Cap a in _caps)
            {
                try
                {
                    // A panel only has a title to refresh, so it skips the button text and tooltip
                    // steps.
                    if (a.Panel != null)
                    {
                        a.Panel.Title = Lang.T(a.Text);
                        continue;
                    }
                    a.Item.ItemText = Susunan.Tulisan(Lang.T(a.Text), a.Satu);
                    // The tooltip is set in a separate try so that, if it fails, Tip.Pasang still
                    // runs for the same item.
                    try { a.Item.ToolTip = Lang.T(a.Tip); } catch { }
                    Tip.Pasang(a.Item, a.Glyph, Lang.T(a.Tip));
                }
                catch { }
            }
        }

        /// <summary>
        /// Used both to create the tab and as the target tab of every CreateRibbonPanel call, so
        /// the two must stay the same string.
        /// </summary>
        private const string TAB = "Rennovel";
        /// <summary>
        /// Order matters: the tab must exist before panels are added to it. Each hook is wrapped on
        /// its own and reported through Bug.Galat with a feature label, so a failing hook leaves
        /// the rest of startup running.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            // Kalau tab ini sudah ada, exception-nya diabaikan.
            try { app.CreateRibbonTab(TAB); } catch (Exception) { }
            // The same label is used here and on the next line, so errors from attaching the audit
            // and from the Idling hookup are reported under one feature.
            try { Audit.Pasang(app.ControlledApplication); } catch (Exception e) { Bug.Galat("Auditor Model", e); }
            try { app.Idling += OnMenganggur; } catch (Exception e) { Bug.Galat("Auditor Model", e); }
            try { PadJaga.Pasang(app.ControlledApplication); } catch (Exception e) { Bug.Galat("Pad Maker", e); }

            // Passed to every PushButtonData, so Revit loads each command class named below from
            // this same assembly.
            string dll = Assembly.GetExecutingAssembly().Location;

            // Panel 1 - Penomoran.
            var panel1 = new List<Tombol>();
            // Arguments are internal button name, caption key, command class, tooltip key and icon
            // glyph; a "\n" in a caption key splits it over two lines.
            Add(panel1, dll, "DoorNumber", "Pintu", "Rennovel.CmdDoorNumber",
                "Isi Mark pintu otomatis dari nomor ruangan yang dilayani. Pintu dengan ruang sama "
              + "dapat sufiks A, B, C. Pintu luar masuk grup tersendiri. MENGUBAH MODEL.", "door");
            Add(panel1, dll, "WindowNumber", "Jendela", "Rennovel.CmdWindowNumber",
                "Isi Mark jendela otomatis dari nomor ruangan yang dilayaninya, persis seperti "
              + "Penomoran Pintu. Family jendela yang Room Calculation Point-nya belum "
              + "menyala tetap dapat ruang - ruangnya dicari lewat titik di depan mukanya. "
              + "MENGUBAH MODEL.", "window");
            Add(panel1, dll, "CurtainNumber", "Curtain Wall", "Rennovel.CmdCurtainWallNumber",
                "Isi Mark curtain wall otomatis dari nomor ruangan di sisinya, persis seperti "
              + "Penomoran Pintu. Yang dikumpulkan dinding bertipe curtain dan curtain system, "
              + "bukan dinding biasa. MENGUBAH MODEL.", "curtain");
            Add(panel1, dll, "ElemNumber", "Elemen", "Rennovel.CmdElementNumber",
                "Penomoran berurutan untuk kategori apa pun, diurutkan per level lalu posisi. "
              + "Prefix dan nomor awal bisa diatur. MENGUBAH MODEL.", "list");

            // Panel 2 - Data.
            var panel2 = new List<Tombol>();
            Add(panel2, dll, "SchedExport", "Export", "Rennovel.CmdScheduleExport",
                "Export schedule ke file .xlsx asli: header tebal, baris beku, auto-filter, lebar "
              + "kolom otomatis. Urutan baris mengikuti tampilan schedule di Revit. Kolom "
              + "read-only ditandai 'RO:', parameter Type ditandai 'TYPE:'. READ-ONLY, tidak "
              + "mengubah model.", "export");
            Add(panel2, dll, "SchedImport", "Import", "Rennovel.CmdScheduleImport",
                "Baca kembali file .xlsx hasil export dan tulis nilainya ke model, dicocokkan lewat "
              + "kolom __ElementId. Sel kosong menghapus isi parameter teks. Kolom bertanda RO: "
              + "selalu dilewati. Kolom baru otomatis menjadi project parameter. MENGUBAH MODEL.", "import");
            Add(panel2, dll, "PreviewEdit", "Preview / Edit", "Rennovel.CmdPreviewEdit",
                "Buka isi schedule atau kategori sebagai tabel yang bisa langsung diketik, tanpa "
              + "lewat Excel. Warna kolomnya sama dengan berkas ekspor: merah terkunci, kuning "
              + "harus nama yang sudah ada di proyek (ada bantuan ketiknya), putih bebas. Hanya "
              + "sel yang benar-benar berubah yang ditulis. MENGUBAH MODEL.", "edit");
            Add(panel2, dll, "FilterJoin", "Filter + Join", "Rennovel.CmdFilterTextJoin",
        "Padanan FILTER()+TEXTJOIN() Excel antar schedule: kumpulkan nilai dari schedule "
      + "sumber, cocokkan lewat parameter kunci, gabung jadi satu teks, lalu tulis ke "
      + "parameter di schedule tujuan. Ada mode pratinjau. MENGUBAH MODEL.", "filter");
            Add(panel2, dll, "PdfDwg", "PDF ke\nDWG", "Rennovel.CmdPdfDwg",
                "Ubah gambar PDF yang dipilih (Insert > PDF) jadi gambar DWG vektor di posisi dan "
              + "ukuran yang sama, langsung di proyek ini tanpa Save As. Garis, busur, isian, "
              + "teks, dan layer AutoCAD-nya ikut; logo raster tidak. Tanpa program lain. "
              + "Gambar PDF-nya disembunyikan, tidak dihapus. MENGUBAH MODEL.", "pdfdwg");
            Add(panel2, dll, "TraceImg", "Tracing\nIMG", "Rennovel.CmdTraceImg",
                "Telusuri otomatis gambar JPG, JPEG, atau PNG yang dipilih (Insert > Image) jadi "
              + "garis detail Revit bergaya <Beyond> di posisi dan ukuran yang sama - gambar "
              + "garis di tengah goresannya, foto di tepi-tepi gelapnya. Tanpa program lain. "
              + "Gambarnya disembunyikan, tidak dihapus. MENGUBAH MODEL.", "trace");
            Add(panel2, dll, "SkalaSheet", "Info Skala", "Rennovel.CmdSkalaSheet",
                "Isi parameter sheet dengan daftar skala view yang ada di sheet itu, misalnya "
              + "\"1 : 20, 1 : 100\". Parameter tujuan dan pemisahnya dipilih sendiri; semua sheet "
              + "atau yang dipilih saja. MENGUBAH MODEL.", "skala");
            // AddLaci buttons are set apart by Pasang and end up in the panel's slide-out rather
            // than its visible body.
            AddLaci(panel2, dll, "Kbm", "KBM", "Rennovel.CmdKbm",
                "KBM Automation: report luasan area lahan proyek. Fitur ini masih dalam pengembangan "
              + "dan akan tersedia di versi berikutnya.", "kbm");
            AddLaci(panel2, dll, "FamilyLama", "Turunkan\nFamily", "Rennovel.CmdFamilyLama",
                "Turunkan versi family dari Revit yang lebih baru supaya bisa dipakai di Revit yang "
              + "lebih lama. Fitur ini masih dalam pengembangan dan akan tersedia di versi berikutnya.", "famlama");

            // Panel 3 - Penyajian.
            var panel3 = new List<Tombol>();
            Add(panel3, dll, "DoorLegend", "Schedule\nPintu", "Rennovel.CmdDoorLegend",
                "Susun gambar schedule pintu lengkap: legend berisi kartu per tipe pintu (legend "
              + "component, garis detail line, label, dimensi), satu schedule hidup per tipe "
              + "per parameter, lalu sheet Door Schedule tempat keduanya ditempel. Isi selnya "
              + "schedule, bukan teks, jadi ikut berubah sendiri. MENGUBAH MODEL.", "sheet");
            Add(panel3, dll, "Enlarge", "Enlarge Detail", "Rennovel.CmdEnlarge",
                "Untuk tiap ruang terpilih: satu callout dari denah, satu callout dari reflected "
              + "ceiling plan, dan section sebanyak yang diminta ke arah X dan Y. Keynote dipasang "
              + "di semua view itu dan letaknya dirapikan sendiri supaya tidak saling menimpa. "
              + "Skala dan view template dipilih sendiri. MENGUBAH MODEL.", "callout");
            Add(panel3, dll, "AutoTag", "Auto Tag", "Rennovel.CmdAutoTag",
                "Pasang tag untuk semua elemen yang tampak di view aktif (atau yang sedang dipilih) "
              + "memakai family tag yang sudah termuat. Tag ditaruh sedekat mungkin dengan elemennya "
              + "tanpa menimpa tag, teks, dan dimensi lain; garis pandu hanya kalau perlu, dan tag "
              + "sekategori diluruskan. Satu Ctrl+Z membatalkan semuanya. MENGUBAH MODEL.", "tag");
            Add(panel3, dll, "SheetOrder", "Kelola Sheet", "Rennovel.CmdSheetOrder",
                "Kelola urutan, nomor, dan nama sheet dalam satu tabel. Seret baris ke posisi yang "
              + "kamu mau, lalu nomor sheet-nya yang menyesuaikan; nomor dan nama bisa diketik "
              + "langsung, dan Sisipkan menambah sheet baru. Tabelnya mengikuti susunan Project "
              + "Browser yang kamu pilih, dan isi tiap sheet diperiksa supaya tidak ada yang hilang. "
              + "MENGUBAH MODEL.", "order");
            AddLaci(panel3, dll, "Dim3D", "Dimensi\n3D", "Rennovel.CmdDim3D",
                "Dimensi langsung di view 3D. Fitur ini masih dalam pengembangan dan akan tersedia "
              + "di versi berikutnya.", "dim3d");
            AddLaci(panel3, dll, "LegendTag", "Tag Legend", "Rennovel.CmdLegendTag",
                "Beri tag legend component, yang di Revit bawaan tidak bisa ditag. Klik komponennya, "
              + "lalu klik letak tag-nya: jadi tulisan berleader bebas berisi Type Mark (atau "
              + "parameter tipe lain) dari tipenya. Esc untuk selesai. MENGUBAH MODEL.", "legtag");
            AddLaci(panel3, dll, "LegendKeynote", "Keynote Legend", "Rennovel.CmdLegendKeynote",
                "Beri keynote legend component, yang di Revit bawaan tidak bisa: Element Keynote "
              + "dari tipenya, atau User Keynote dari daftar keynote file. Klik komponennya, lalu "
              + "klik letak keynote-nya; tulisannya berleader bebas. Esc untuk selesai. MENGUBAH "
              + "MODEL.", "legkey");
            AddLaci(panel3, dll, "SteelCutting", "Steel\nCutting List", "Rennovel.CmdSteelCutting",
                "Gambar kerja cutting list baja dari bentuk aktual tiap batang dan pelat di model "
              + "aktif dan link: lubang dan potongan ikut walau tanpa Steel Connection. Piece mark "
              + "otomatis (B, C, BR, PL), shop detail berdimensi, tabel berat kotor dan bersih, "
              + "rencana potong batang 6/12 m dan lembaran pelat, semuanya di sheet baru. MENGUBAH "
              + "MODEL.", "steelcut");

            // Panel 4 - Model.
            var panel4 = new List<Tombol>();
            Add(panel4, dll, "Convert3D", "Converter\n3D", "Rennovel.CmdConvert3D",
                "Ubah barang 3D dari luar - import DWG/DXF/SAT, item IFC, apa pun yang bukan "
              + "family - jadi elemen Revit asli berkategori pilihanmu, tanpa menelusurinya "
              + "ulang dengan tangan dan tanpa memikirkan langkah pemodelannya. Hasilnya punya "
              + "kategori dan nama, jadi masuk schedule dan bisa ditandai. MENGUBAH MODEL.", "convert");
            Add(panel4, dll, "Baluster", "Baluster", "Rennovel.CmdBaluster",
                "Rincian tiap baluster: peran (Regular / Start / Corner / End Post), tinggi, "
              + "nama profil, luas penampang, dan volume. Dibaca dari geometri asli railing. "
              + "READ-ONLY.", "rail");
            Add(panel4, dll, "LinkRead", "Baca Link", "Rennovel.CmdLinkExplorer",
                "Baca elemen beserta parameternya dari file Revit yang di-link. Fitur ini masih "
              + "dalam pengembangan dan akan tersedia di versi berikutnya.", "link");
            Add(panel4, dll, "KolomPraktis", "Kolom Praktis", "Rennovel.CmdKolomPraktis",
                "Pasang kolom praktis sendiri di tiap pertemuan dan ujung dinding, lalu di "
              + "antaranya tiap jarak yang kamu tentukan (bawaan 3 m). Jaraknya dibagi rata per "
              + "penggal, level dan tingginya mengikuti dindingnya, dan curtain wall dilewati. "
              + "MENGUBAH MODEL.", "column");
            Add(panel4, dll, "DwgLayer0", "Layer 0", "Rennovel.CmdDwgLayer0",
                "Jadikan semua isi DWG yang dipilih - 2D maupun 3D, link maupun import, termasuk isi "
              + "block - layer 0 dengan warna dan jenis garis ByLayer, tanpa program lain. Hasilnya "
              + "import baru di posisi yang sama; DWG aslinya disembunyikan, atau dihapus beserta "
              + "semua layernya kalau opsinya dicentang. Teks DWG tidak ikut. MENGUBAH MODEL.", "layer0");
            Add(panel4, dll, "Jalan", "Road", "Rennovel.CmdJalan",
                "Buat jalan (floor atau toposolid) dari garis jalur yang landai dari elevasi awal ke "
              + "elevasi akhir, lalu site di sekitarnya otomatis diurug atau digali dan diberi turap. "
              + "MENGUBAH MODEL.", "jalan");
            Add(panel4, dll, "PadMaker", "Pad Maker", "Rennovel.CmdPadMaker",
                "Gali floor atau toposolid dengan floor, roof, atau toposolid lain - seperti Excavate "
              + "toposolid Revit 2025, tapi plat lantai juga bisa digali, misalnya untuk pit. "
              + "Galiannya ikut berubah sendiri kalau penggalinya digeser atau diubah. MENGUBAH "
              + "MODEL.", "pad");
            AddLaci(panel4, dll, "RebuildLayer", "Rebuild\nLayer", "Rennovel.CmdRebuildLayer",
                "Pecah wall, floor, roof, atau toposolid yang ber-layer jadi satu element per layer, "
              + "dengan category, bentuk, dan posisi yang sama. Nama type-nya nama material + tebal. "
              + "Pintu dan jendela pindah ke layer inti, layer lain dilubangi. Aslinya disembunyikan "
              + "atau dihapus. MENGUBAH MODEL.", "rebuildlayer");
            AddLaci(panel4, dll, "GridTegak", "Grid\nTegak Lurus", "Rennovel.CmdGridTegak",
                  "Luruskan grid curtain system yang miring sendiri di bidang hasil potongan void, "
                + "walau Angle-nya 0 derajat: grid tiap bidang dibuat jadi lanjutan grid massa "
                + "sebelum dipotong. Pilih curtain system-nya lalu klik. MENGUBAH MODEL.", "gridtegak");
            AddLaci(panel4, dll, "Rebar", "Rebar\nAutomation", "Rennovel.CmdRebar",
                "Buat sengkang cincin tertutup yang mengikuti bentuk 3D kolom, balok, pondasi tiang, "
              + "pile cap, dinding, atau model in-place struktur. Pilih element-nya, isi jumlah lapis, "
              + "jarak tiap lapis, dan diameter. Arah lapis selang-seling melintang dan memanjang. "
              + "MENGUBAH MODEL.", "rebar");

            // Panel Pemeriksaan.
            var panel6 = new List<Tombol>();
            Add(panel6, dll, "Audit", "Auditor", "Rennovel.CmdAudit",
                "Rekap tiap running fitur plugin ini: berapa elemen dibuat, diubah, dan dihapus, jumlah "
              + "peringatan Revit dan barang sistem BIM sebelum dan sesudahnya, lalu statusnya Aman "
              + "atau Periksa - bukti untuk BIM Coordinator bahwa model tidak dirusak. Elemen yang "
              + "terhapus dan nilai parameter yang ditulis plugin bisa dikembalikan. READ-ONLY kecuali "
              + "saat memulihkan.", "audit");
            Add(panel6, dll, "BugList", "Cek Bug", "Rennovel.CmdBug",
                "Menunjukkan fitur mana yang mengalami bug dan berapa kali. Log teknis, pesan exception, "
              + "stack trace, dan jalur berkas tidak ditampilkan atau disimpan di komputer pengguna. "
              + "READ-ONLY, tidak mengubah model.", "bug");
            Add(panel6, dll, "MatDetector", "Pipet Material", "Rennovel.CmdMaterialDetector",
                "Arahkan kursor ke sebuah benda dan jendela kecil di sampingnya langsung menunjukkan "
              + "material, warna (RGB), dan nama foto teksturnya. Di view 3D yang dibaca tiap muka, "
              + "termasuk muka yang dicat. Klik untuk mencatat dan menyalin ke clipboard, Esc untuk "
              + "selesai. READ-ONLY, tidak mengubah model.", "matdet");
            Add(panel6, dll, "Theme", "Tampilan", "Rennovel.CmdTheme",
                "Pilih mode gelap atau terang untuk seluruh jendela plugin ini: kotak isian, tabel "
              + "hasil, catatan, dan tabel Preview / Edit. Pilihannya disimpan di komputer ini, jadi "
              + "bertahan setelah Revit ditutup dan berlaku di semua proyek. READ-ONLY, tidak "
              + "mengubah model.", "theme");

            // Panel Connector.
            var panel7 = new List<Tombol>();
            // LampuMcp locates this button by the internal name "Mcp", so changing the name stops
            // the status lamp from being drawn.
            Add(panel7, dll, "Mcp", "MCP", "Rennovel.CmdMcp",
                "Sambungkan AI (Claude Code atau klien MCP lain) ke Revit ini - proyek, template, "
              + "maupun family: AI bisa membaca model, membuat sheet, view, tag, elemen, dan ekspor "
              + "lewat Rennovel. Klik untuk membuka panel MCP: lampu status, akun Claude yang "
              + "memakainya, saklar nyala/mati, dan ganti akun. Lampu hijau di lambang = sedang "
              + "menyala. Hanya bisa dihubungi dari komputer ini.", "mcp");

            // Ribbon panel order follows the order of these Pasang calls, not the order the lists
            // were filled, so Pemeriksaan appears after Model even though its list was built
            // earlier.
            Pasang(app, "Penomoran", panel1);
            Pasang(app, "Data", panel2);
            Pasang(app, "Penyajian", panel3);
            Pasang(app, "Model", panel4);

            // Panel Manager Data.
            var panelClash = new List<Tombol>();
            Add(panelClash, dll, "ClashReport", "Clash\nReport", "Rennovel.CmdClashReport",
                "Cari hard clash antar-disiplin (struktur, sipil, arsitektur, mechanical, plumbing, "
              + "HVAC, elektrikal) di model aktif dan semua link, lalu tulis report Word, Excel, "
              + "dan PDF yang sama persis: logo semua pihak dari title block, gambar 3D dan denah "
              + "tiap clash, Element ID dan workset, tanda tangan. READ-ONLY, tidak mengubah model.", "clash");
            Pasang(app, "Pemeriksaan", panel6);
            Pasang(app, "Manager Data", panelClash);
            Pasang(app, "Connector", panel7);

            // Panel Client Login.
            var panel8 = new List<Tombol>();
            Add(panel8, dll, "Akun", "Akun", "Rennovel.CmdAkun",
                "Masuk ke akun Rennovel berlangganan, lihat sampai kapan langganan aktif, "
              + "atau keluar dari akun di komputer ini. Tidak membaca atau mengubah model.", "akun");
            Pasang(app, "Client Login", panel8);
            // Reports success even when some panels or hooks failed, since each failure was
            // already caught and logged.
            return Result.Succeeded;
        }

        /// <summary>
        /// Errors while closing the audit are swallowed so shutdown always reports success to
        /// Revit.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {try { Audit.Akhiri(); } catch { }
            return Result.Succeeded;
        }

        // Pengecekan yang berjalan sendiri tiap Revit menganggur. Dibungkus agar satu fitur
        // yang melempar tidak ikut menjatuhkan Revit.
        private static void OnMenganggur(object sender, IdlingEventArgs e)
        {
            // One try covers all three checks, so if an earlier one throws, the later ones are
            // skipped for that idle tick and run again on the next.
            try
            {
                var uiApp = sender as UIApplication;
                if (uiApp == null) return;
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                // With no open document the audit is still ticked, but with null.
                Audit.Detak(uiDoc == null ? null : uiDoc.Document);
                PadJaga.Detak(uiApp);
                CmdMcp.Jaga(uiApp);
            }
            catch { }
        }

        /// <summary>
        /// The untranslated title is both the panel's name on the tab and the key stored for
        /// Relabel; an exception from Revit reaches Pasang, which logs it and skips the whole
        /// group.
        /// </summary>
        private static RibbonPanel Panel(UIControlledApplication a, string judul)
        {
            var panel = a.CreateRibbonPanel(TAB, judul);
            panel.Title = Lang.T(judul);
            _caps.Add(new Cap { Panel = panel, Text = judul });
            return panel;

        }

        // Menata grup tombol ke panel - Susunan.Blok menentukan susunan barisnya.
        private static void Pasang(UIControlledApplication a, string judul, List<Tombol> semua)
        {
            // Tall buttons go through Susunan.Blok for layout, while drawer buttons go to the
            // slide-out in their original order.
            RibbonPanel panel;
            try { panel = Panel(a, judul); }
            catch (Exception e) { Bug.Galat("Ribbon", e); return; }

            var tinggi = new List<Tombol>();
            var rendah = new List<Tombol>();
            foreach (Tombol t in semua) (t.Laci ? rendah : tinggi).Add(t);
            // Each block is a list of indexes into tinggi. A one-index block becomes a large
            // button; a block such as {1, 2} stacks tinggi[1] above tinggi[2].
            foreach (int[] blok in Susunan.Blok(tinggi.Count))
            {
                if (blok.Length == 1) { Besar(panel, tinggi[blok[0]]); continue; }
                try
                {
                    // Captions are set with the stacked flag before AddStackedItems reads the
                    // data, matching the flag Catat stores for Relabel.
                    foreach (int i in blok) tinggi[i].Data.Text = Susunan.Tulisan(Lang.T(tinggi[i].Text), true);
                    // A two-index block uses the two-item overload; every longer block takes the
                    // three-item call.
                    IList<RibbonItem> hasil = blok.Length == 2
                        ? panel.AddStackedItems(tinggi[blok[0]].Data, tinggi[blok[1]].Data)
                        : panel.AddStackedItems(tinggi[blok[0]].Data, tinggi[blok[1]].Data, tinggi[blok[2]].Data);
                    // Returned items are paired with their descriptors by position. The loop stops
                    // at whichever count is shorter, so no index runs past either list.
                    for (int j = 0; j < hasil.Count && j < blok.Length; j++) Catat(hasil[j], tinggi[blok[j]], true);
                }
                catch (Exception ex)
                {
                    // Kalau stack gagal, tiap tombol blok ini dipasang besar sendiri-sendiri.
                    Bug.Galat("Ribbon", ex);
                    // Each button of the failed block is then placed as a single large button.
                    foreach (int i in blok) Besar(panel, tinggi[i]);
                }
            }
            // No slide-out is created when the panel has no drawer buttons.
            if (rendah.Count == 0) return;
            // Tombol laci dipasang di slide-out panel.
            try { panel.AddSlideOut(); } catch (Exception ex) { Bug.Galat("Ribbon", ex); }
            foreach (Tombol t in rendah) Besar(panel, t);
        }

        // Satu tombol 32x32 dengan teks.
        private static void Besar(RibbonPanel panel, Tombol t)
        {
            // Any failure is logged and only this one button is lost; the rest of the panel
            // continues.
            try
            {
                // The flag is false here, and Catat stores the same value, so Relabel formats
                // large buttons the same way.
                t.Data.Text = Susunan.Tulisan(Lang.T(t.Text), false);
                // The 16-pixel small image was already set in Add; only the 32-pixel large image
                // is made here.
                t.Data.LargeImage = MakeIcon(32, t.Glyph);
                Catat(panel.AddItem(t.Data), t, false);
            }
            catch (Exception ex) { Bug.Galat("Ribbon", ex); }
        }

        /// <summary>
        /// Stores the untranslated keys rather than the converted ones so Relabel can rebuild
        /// captions later. Null results are ignored so _caps only holds real ribbon items.
        /// </summary>
        private static void Catat(RibbonItem b, Tombol t, bool satu)
        {
            if (b == null) return;
            _caps.Add(new Cap { Item = b, Text = t.Text, Tip = t.Tip, Satu = satu, Glyph = t.Glyph });
            Tip.Pasang(b, t.Glyph, Lang.T(t.Tip));
        }

        /// <summary>
        /// Text and Tip hold the untranslated keys, while Data carries the converted tooltip that
        /// Revit will show; the caption is filled in at placement.
        /// </summary>
        private class Tombol
        {
            public PushButtonData Data; public string Text, Tip, Glyph;
            public bool Laci;
        }

        /// <summary>
        /// The caption in Data is the raw text at this point and is replaced by Pasang or Besar
        /// before the button is added to a panel.
        /// </summary>
        private static void Add(List<Tombol> grup, string dll, string name, string text, string className, string tooltip, string glyph)
        {
            var b = new PushButtonData(name, text, dll, className)
            {
                ToolTip = Lang.T(tooltip),
                Image = MakeIcon(16, glyph)
            };
            grup.Add(new Tombol { Data = b, Text = text, Tip = tooltip, Glyph = glyph });
        }

        /// <summary>
        /// Depends on Add appending to the end of the list, so the last element is the button just
        /// created.
        /// </summary>
        private static void AddLaci(List<Tombol> grup, string dll, string name, string text, string className, string tooltip, string glyph)
        {
            Add(grup, dll, name, text, className, tooltip, glyph);
            grup[grup.Count - 1].Laci = true;
        }

        // Ikon tiap tombol digambar di Icons.cs.
        private static BitmapSource MakeIcon(int size, string glyph)
        {
            return MakeIcon(Icons.Tile(size, glyph));
        }

        // Mengganti ikon tombol MCP: dengan lampu hijau saat menyala.
        public static void LampuMcp(bool hidup)
        {
            foreach (Cap a in _caps)
            {
                var b = a.Item as PushButton;
                if (b == null || b.Name != "Mcp") continue;
                try
                {
                    b.LargeImage = MakeIcon(Lampu(32, hidup));
                    b.Image = MakeIcon(Lampu(16, hidup));
                }
                catch { }
            }
        }

        /// <summary>
        /// When off, this returns the plain MCP tile. When on, it adds a green dot in the
        /// bottom-right corner: at size 32, w is 13.44, so the dot starts at 18.56 with diameter
        /// 12.94 and ends at 31.5; at size 16 it runs from 9.28 to 15.5. In both cases it stays
        /// inside the tile.
        /// </summary>
        private static Bitmap Lampu(int size, bool hidup)
        {
            Bitmap b = Icons.Tile(size, "mcp");
            if (!hidup) return b;
            using (Graphics bb = Graphics.FromImage(b))
                using (var d = new SolidBrush(Color.FromArgb(52, 168, 83)))
                {
                    bb.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    float w = size * 0.42f;
                    bb.FillEllipse(d, size - w, size - w, w - 0.5f, w - 0.5f);
                }
            return b;
        }

        /// <summary>
        /// Takes ownership of the bitmap and disposes it. The image is written as PNG into memory,
        /// and Position must go back to 0 or BitmapImage would read from the end of the stream.
        /// </summary>
        internal static BitmapSource MakeIcon(Bitmap bitmap)
        {
            using (Bitmap b = bitmap)
            using (MemoryStream a = new MemoryStream())
            {
                b.Save(a, System.Drawing.Imaging.ImageFormat.Png);
                a.Position = 0L;
                BitmapImage c = new BitmapImage();
                // OnLoad makes the whole stream load during EndInit, so the stream can be disposed
                // when the using block ends. Freeze makes the image immutable so WPF can share it.
                c.BeginInit(); c.CacheOption = BitmapCacheOption.OnLoad;
                c.StreamSource = a; c.EndInit(); c.Freeze();
                return c;
            }
        }
    }

    // Elemen yang ditambah, diubah, atau dihapus oleh satu running fitur plugin ini.
    internal class AuditElemen
    {
        /// <summary>
        /// The element's id stored as a plain number.
        /// </summary>
        public long Id;
        public bool Milik;
        public string Aksi = "";
        public string Kategori = "";
        public string Nama = "";
    }

    // Satu nilai parameter yang ditulis plugin ini, sebelum dan sesudahnya.
    internal class AuditNilai
    {
        public long Id;
        public string Kategori = "", Nama = "", Kunci = "";
        public string Param = "", Jenis = "", Mentah = "", MentahBaru = "", Lama = "", Baru = "";
    }

    // Satu catatan audit: satu running satu fitur.
    internal class AuditJalan
    {
        /// <summary>
        /// Durasi is measured from Mulai to Selesai.
        /// </summary>
        public DateTime Mulai;
        public DateTime Selesai;
        /// <summary>
        /// Used as milliseconds: Durasi subtracts it directly from the elapsed milliseconds.
        /// </summary>
        public long Tunggu;
        public int Buat;
        public int Ubah;
        public int Hapus;
        /// <summary>
        /// Before and after counts taken around the run; they are held as arrays and their
        /// positions are not named here.
        /// </summary>
        public int[] SisSebelum;
        public int[] SisSesudah;
        /// <summary>
        /// When set, StatusTampil shows "Di-Undo" in place of Status.
        /// </summary>
        public bool Undo;

        // Lama berjalan tanpa waktu tunggu.
        public TimeSpan Durasi
        {
            get
            {
                // Example: a 5 s run with Tunggu 2000 gives 3000 ms, shown as "3.0 s". If Tunggu
                // is larger than the elapsed time, the result is clamped to zero.
                double ms = (Selesai - Mulai).TotalMilliseconds - Tunggu;
                return TimeSpan.FromMilliseconds(Math.Max(0d, ms));
            }
        }

        public string Lama
        {
            get { return Teks(Durasi); }
        }

        /// <summary>
        /// Uses the invariant culture, so the decimal mark is always "." whatever the machine
        /// locale.
        /// </summary>
        public static string Teks(TimeSpan d)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Anything under 0.05 s, including negative spans, prints "-".
            if (d.TotalSeconds < 0.05) return "-";
            // Under 10 s, one decimal is kept: 4.26 s gives "4.3 s"; 42.6 s falls to the next line
            // and gives "43 s".
            if (d.TotalSeconds < 10d) return d.TotalSeconds.ToString("0.0", inv) + " s";
            if (d.TotalSeconds < 60d) return Math.Round(d.TotalSeconds).ToString(inv) + " s";
            // Under an hour, minutes and seconds are shown, with no rounding: 125 s gives "2 m 5
            // s".
            if (d.TotalMinutes < 60d) return d.Minutes.ToString(inv) + " m " + d.Seconds.ToString(inv) + " s";
            // Whole hours come from TotalHours, so a 26-hour span prints "26 j" rather than
            // wrapping at a day.
            return ((int)d.TotalHours).ToString(inv) + " j " + d.Minutes.ToString(inv) + " m";
        }

        public string StatusTampil
        {
            get { return Undo ? "Di-Undo" : Status; }
        }

        public string Kode = "";
        public string Pc = "";
        public string Pengguna = "";
        public string Fitur = "";
        public string Versi = "";
        /// <summary>
        /// Both counts start at -1 and keep that value unless something assigns them.
        /// </summary>
        public int WSebelum = -1;
        public int WSesudah = -1;
        public string Status = "";
        public string Sebab = "";
        public List<AuditElemen> Elemen = new List<AuditElemen>();
        public List<AuditNilai> Nilai = new List<AuditNilai>();
        public List<string[]> Peringatan = new List<string[]>();
        /// <summary>
        /// Keys are compared ordinally, so lookups are exact and case-sensitive.
        /// </summary>
        public Dictionary<string, string> Pulih = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
