/*
 * Builds the layout of a clash detection report as rows of cells and has the Rennovel server
 * render it into PDF, DOC and XLS files. Tulis drives the process: SiapkanLaporan calls Susun to
 * lay out the summary page, the clash list pages and the detail pages, then checks the layout with
 * Periksa. It also adds a flat data table of every clash with its column widths, and KirimSel
 * pre-wraps each cell's text for sending. Susun stores the language index and culture in static
 * fields that L, F and N read, so it must run before those helpers are used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rennovel.Konektor;
using Rennovel.Lapor;

namespace Rennovel
{
    // Report clash detection. Halaman pertama berisi identitas berkas,
    // ringkasan, matriks disiplin, clash per level, cara membaca dan tanda
    // tangan. Berikutnya daftar clash dan detail clash (dua clash per
    // halaman, masing-masing dengan gambar 3D dan denah). Susunan baris dan
    // sel dikirim ke server Rennovel, yang membuat berkas PDF, DOC dan XLS.
    public static class ClashLaporan
    {
        /// <summary>
        /// Language index passed to Lang.Ke; set by Susun from inf.Bahasa.
        /// </summary>
        static int _b;
        /// <summary>
        /// Culture for numbers and dates; Susun builds it from Lang.Budaya with the index clamped
        /// into range, so an out-of-range Bahasa falls back to the first or last entry.
        /// </summary>
        static CultureInfo _c;
        static string L(string s) { return Lang.Ke(s, _b); }
        /// <summary>
        /// Translates the pattern first and then fills it, so translated patterns must keep the
        /// same {n} placeholders in any order.
        /// </summary>
        static string F(string s, params object[] a) { return string.Format(_c, L(s), a); }
        /// <summary>
        /// Whole number with the culture's group separator and no decimals.
        /// </summary>
        static string N(int v) { return v.ToString("N0", _c); }

        /// <summary>
        /// Clash rows per list page; Susun also uses it as the 12-column span of the matrix title
        /// cell.
        /// </summary>
        public const int PER_HAL_DAFTAR = 12;
        /// <summary>
        /// Counts clash rows only: SiapkanLaporan adds the header first and stops once the table
        /// holds this many clash rows.
        /// </summary>
        public const int MAKS_DATA = 65000;      // batas baris data yang dikirim untuk sheet Data

        /// <summary>
        /// Four roles; Kepala gives each party a 6-column cell, so four parties fill the 24-column
        /// width that Periksa enforces.
        /// </summary>
        public static readonly string[] PERAN =
            { "Owner / Client", "Konsultan", "Manajemen Konstruksi", "Kontraktor" };
        public static readonly string[] KOLOM_TTD =
            { "Dibuat oleh", "Diperiksa oleh", "Disetujui oleh" };

        const string NAVY = "1F3864", ABU = "F2F2F2", MERAH = "C0392B",
            BIRU = "2E75B6", REDUP = "595959";

        // Latar sel prioritas: merah muda, oranye, kuning.
        static string WarnaPrio(string p)
        {
            // Any value other than Kritis or Mayor, including null, gets the yellow Minor
            // background.
            return p == "Kritis" ? "F8D7DA" : p == "Mayor" ? "FCE4D6" : "FFF2CC";
        }

        static Sel S(string t, int span) { return new Sel(t, span); }
        /// <summary>
        /// Bold 7-pt label cell on the grey background, used for field names and table headers.
        /// </summary>
        static Sel Lbl(string t, int span) { return new Sel(t, span).B().Sz(7).Lat(ABU); }
        /// <summary>
        /// Full-width empty row of the given height, used as vertical spacing.
        /// </summary>
        static Baris Jarak(double h) { return new Baris(h, S("", 24).Polos()); }
        static Baris Judul(string t) { return new Baris(6, S(t, 24).B().Sz(9.5).Lat(NAVY).Wr("FFFFFF")); }
        static string Perusahaan(ClashInfo inf, string peran)
        {
            // The first party with the matching role wins; no match or an empty company name gives
            // "-".
            foreach (var p in inf.Pihak) if (p.Peran == peran) return string.IsNullOrEmpty(p.Perusahaan) ? "-" : p.Perusahaan;
            return "-";
        }
        /// <summary>
        /// The translated SaranPola pattern receives KatB as {0}, KatA as {1} and the penetration
        /// depth as {2}.
        /// </summary>
        public static string Saran(ClashItem c) { return F(c.SaranPola, c.KatB, c.KatA, c.Tembus); }

        /// <summary>
        /// Appends the page header: one cell per party holding either the logo or the company name,
        /// a row of role captions, then the title with project and report data on the left and the
        /// date and page number on the right.
        /// </summary>
        static void Kepala(List<Baris> r, ClashInfo inf, int hal, int total)
        {
            var nama = new List<Sel>(); var peran = new List<Sel>();
            foreach (var p in inf.Pihak)
            {
                nama.Add(p.Logo != null ? S("", 6).Img(p.Logo) : S(string.IsNullOrEmpty(p.Perusahaan) ? "-" : p.Perusahaan, 6).B().Sz(8.5).Wr(NAVY).Rata("center"));
                peran.Add(S(L(p.Peran).ToUpper(_c), 6).Sz(6).Wr(REDUP).Rata("center").Lat(ABU));
            }
            // Baru is true on the first header row of every page after page one.
            r.Add(new Baris(11, nama.ToArray()) { Baru = hal > 1 });
            r.Add(new Baris(3.6, peran.ToArray()));
            // The 16- and 8-column cells make 24; "Halaman {1} dari {2}" uses the total that Susun
            // computes before any row is built.
            r.Add(new Baris(10,
                S(L("LAPORAN CLASH DETECTION"), 16).B().Sz(13).Wr(NAVY).Bawah(inf.Proyek + "  ·  " + F("No. proyek {0}", inf.NoProyek), 8, REDUP),
                S(F("No. report: {0}  ·  Rev. {1}", inf.NoReport, inf.Rev), 8).B().Sz(8).Rata("right")
                    .Bawah(F("Tanggal: {0}  ·  Halaman {1} dari {2}", inf.Tanggal.ToString("d MMM yyyy", _c), hal, total), 7.5, REDUP)));
            r.Add(Jarak(3));
        }

        /// <summary>
        /// Returns every row of the report in order. When daftarSemua is true the list pages cover
        /// all clashes, otherwise only the clashes that get detail pages. The detail list always
        /// decides the detail pages.
        /// </summary>
        public static List<Baris> Susun(ClashInfo inf, List<ClashItem> semua, List<ClashItem> detail, bool daftarSemua)
        {
            // Must come first because every L, F and N call below reads these two fields.
            _b = inf.Bahasa;
            _c = new CultureInfo(Lang.Budaya[Math.Max(0, Math.Min(Lang.Budaya.Length - 1, _b))]);

            var daftar = daftarSemua ? semua : detail;
            // Ceiling division: 25 list items give (25 + 11) / 12 = 3 pages, and an empty list
            // gives 0.
            int hDaftar = (daftar.Count + PER_HAL_DAFTAR - 1) / PER_HAL_DAFTAR;
            // Two clashes per detail page, rounded up: 5 clashes give 3 pages.
            int hDetail = (detail.Count + 1) / 2;
            // The summary page plus list and detail pages; for example 1 + 3 + 3 = 7 for the
            // counts above.
            int total = 1 + hDaftar + hDetail;
            int hal = 1;

            var rows = new List<Baris>();
            string[] ds = ClashAturan.DISIPLIN;

            // ---------------------------------------------- halaman 1: RINGKASAN
            Kepala(rows, inf, hal++, total);
            rows.Add(Judul(L("1.  RINGKASAN")));

            // The first signatory is reported as the author, so inf.Ttd must hold at least one
            // entry.
            var ttd = inf.Ttd[0];
            rows.Add(new Baris(6,
                Lbl(L("Berkas model"), 4), S(F("{0} (model aktif)", inf.Model), 8),
                Lbl(L("Toleransi"), 4), S(F("{0} mm (tembus lebih dangkal dari ini diabaikan)", inf.TolMm.ToString("0.#", _c)), 8)));
            // The font shrinks for long link lists: over 150 characters gives 5.5 pt, over 90
            // gives 6.5 pt, otherwise 8 pt.
            rows.Add(new Baris(8.5,
                Lbl(L("Link diperiksa"), 4), S(inf.Link, 8).Sz(inf.Link.Length > 150 ? 5.5 : inf.Link.Length > 90 ? 6.5 : 8),
                Lbl(L("Jenis pemeriksaan"), 4), S(L("Hard clash, geometri solid"), 8)));
            rows.Add(new Baris(6,
                Lbl(L("Element diperiksa"), 4), S(F("{0} element, {1} disiplin", N(inf.JmlElement), inf.JmlDisiplin), 8),
                Lbl(L("Workset"), 4), S(inf.AdaWorkset ? L("Nama workset tiap element di daftar; model tanpa workset ditulis \"-\"") : L("Semua model tanpa workset (ditulis \"-\")"), 8)));
            rows.Add(new Baris(6,
                Lbl(L("Dibuat oleh"), 4),
                S(ttd.Nama + "  ·  " + ttd.Jabatan + "  ·  " + L(ttd.Peran), 8),
                Lbl(L("Perangkat lunak"), 4), S(inf.Revit + "  ·  Rennovel 1.17", 8)));
            rows.Add(Jarak(3));

            int nKritis = 0, nMayor = 0, nMinor = 0;
            // Every clash whose priority is neither Kritis nor Mayor is counted as minor, so the
            // three counts add up to the total.
            foreach (var c in semua) { if (c.Prio == "Kritis") nKritis++; else if (c.Prio == "Mayor") nMayor++; else nMinor++; }
            rows.Add(new Baris(15,
                S(N(semua.Count), 6).B().Sz(20).Rata("center").Wr(NAVY).Bawah(L("TOTAL CLASH"), 8, REDUP),
                S(N(nKritis), 6).B().Sz(20).Rata("center").Lat(WarnaPrio("Kritis")).Wr("A61C1C").Bawah(L("KRITIS  ·  struktur terlibat"), 8, REDUP),
                S(N(nMayor), 6).B().Sz(20).Rata("center").Lat(WarnaPrio("Mayor")).Wr("B45F06").Bawah(L("MAYOR  ·  perlu bukaan / ubah jalur"), 8, REDUP),
                S(N(nMinor), 6).B().Sz(20).Rata("center").Lat(WarnaPrio("Minor")).Wr("7F6000").Bawah(L("MINOR  ·  selesai di lapangan"), 8, REDUP)));
            rows.Add(Jarak(3));

            // Matriks disiplin, jumlah clash per pasangan disiplin. Pasangan
            // yang tidak pernah terjadi diisi "-".
            rows.Add(new Baris(6, S(L("Matriks disiplin (jumlah clash per pasangan)"), PER_HAL_DAFTAR).B().Sz(8.5).Polos(), S("", 1).Polos(), S(L("Clash per level"), 11).B().Sz(8.5).Polos()));

            // Tingkat diurut dari tertinggi.
            var lvl = new List<string>(); var lz = new List<double>();
            // Collects distinct levels in first-seen order, keeping the elevation of the first
            // clash seen on each level.
            foreach (var c in semua) if (!lvl.Contains(c.Level)) { lvl.Add(c.Level); lz.Add(c.LvZ); }
            string[] nama = lvl.ToArray(); var elevasi = lz.ToArray();
            // Sorting by elevation ascending and then reversing only the names puts the highest
            // level first; elevasi stays ascending and is not used again.
            Array.Sort(elevasi, nama); Array.Reverse(nama);  // tertinggi dulu

            // Row -1 is the header of discipline codes and level-table captions. Each later row
            // covers one discipline, and the first five of them also carry a level-table line.
            for (int r = -1; r < ds.Length; r++)
            {
                var b = new List<Sel>();
                // The width is 5 + one column per discipline + 1 gap + 11 level columns, which
                // reaches 24 only when the discipline list has seven entries; Periksa rejects any
                // other total.
                b.Add(r < 0 ? Lbl("", 5) : Lbl(ds[r] + "  " + L(ClashAturan.Panjang(ds[r])), 5));
                for (int k = 0; k < ds.Length; k++)
                {
                    if (r < 0) { b.Add(Lbl(ds[k], 1).Rata("center")); continue; }
                    // Only the upper triangle and the diagonal are filled, because each pair is
                    // counted once whichever element holds which discipline.
                    if (k < r) { b.Add(S("", 1).Lat("FAFAFA")); continue; }
                    int n = 0;
                    // A clash matches when its pair is (r, k) in either order; on the diagonal
                    // both tests hold, but the clash is still counted once.
                    foreach (var c in semua) if ((c.DA == ds[r] && c.DB == ds[k]) || (c.DA == ds[k] && c.DB == ds[r])) n++;
                    b.Add(S(n == 0 ? "-" : N(n), 1).Rata("center").Sz(n < 1000 ? 7.5 : 6));
                    if (n > 0) b[b.Count - 1].B();
                }
                b.Add(S("", 1).Polos());
                // The level table has at most five lines beside matrix rows 0 to 4; matrix rows
                // past that get one blank 11-column cell.
                if (r < 0) { b.Add(Lbl(L("Level"), 5)); b.Add(Lbl(L("Total"), 2).Rata("center")); b.Add(Lbl(L("Kritis"), 2).Rata("center")); b.Add(Lbl(L("Mayor + Minor"), 2).Rata("center")); }
                else if (r < 5 && r < nama.Length)
                {
                    int n = 0, kr = 0; bool sisa = r == 4 && nama.Length > 5;
                    foreach (var c in semua)
                    {
                        int i = Array.IndexOf(nama, c.Level);
                        if (i == r || (sisa && i > 4)) { n++; if (c.Prio == "Kritis") kr++; }
                    }
                    // nama.Length - 4 is the number of levels merged into this line.
                    b.Add(S(sisa ? F("Lainnya ({0} level)", nama.Length - 4) : nama[r], 5));
                    b.Add(S(N(n), 2).Rata("center").B());
                    b.Add(S(N(kr), 2).Rata("center"));
                    b.Add(S(N(n - kr), 2).Rata("center"));
                }
                else if (r < 5) { b.Add(S("", 5)); b.Add(S("", 2)); b.Add(S("", 2)); b.Add(S("", 2)); }
                else b.Add(S("", 11).Polos());
                // Each matrix row is 5 units high, so the number of disciplines sets how tall this
                // block is.
                rows.Add(new Baris(5, b.ToArray()));
            }

            rows.Add(Jarak(3));
            rows.Add(new Baris(13,
                Lbl(L("Cara membaca"), 4),
                S(
                    L("Prioritas: Kritis = melibatkan struktur, wajib selesai sebelum pekerjaan struktur di area itu. Mayor = perlu bukaan atau perubahan jalur. Minor = bisa diselesaikan saat pemasangan.") + "\n" +
                    L("Kode disiplin: S struktur, C sipil, A arsitektur, M mechanical equipment, P plumbing, V HVAC (duct), E elektrikal. Pihak yang disarankan menggeser mengikuti urutan lapangan: struktur tetap, lalu sipil, arsitektur, mechanical equipment, pipa gravitasi, duct, cable tray, conduit. Clash dengan nomor grup yang sama berasal dari satu element yang sama dan biasanya selesai dengan satu perbaikan. Workset \"-\" = model tidak memakai workset."),
                    20).Sz(7)));

            // Tanda tangan: nama, jabatan dan tempat isian tanggal tiap pihak.
            rows.Add(Jarak(3));
            // One column per signatory across five row kinds: role heading, empty signing space,
            // name, position and a date line.
            var kol = new List<Sel>(); var pih = new List<Sel>(); var nm = new List<Sel>(); var jb = new List<Sel>(); var tg = new List<Sel>();
            foreach (var t in inf.Ttd)
            {
                // Each signature column spans 8, so three signatories fill the 24-column width.
                kol.Add(Lbl(L(t.Kolom).ToUpper(_c), 8).Rata("center").Bawah(L(t.Peran) + "  ·  " + Perusahaan(inf, t.Peran), 6.5, REDUP));
                pih.Add(S("", 8)); nm.Add(S(t.Nama, 8).B().Sz(8).Rata("center")); jb.Add(S(t.Jabatan, 8).Sz(7.5).Rata("center"));
                tg.Add(S(L("Tanggal:"), 8).Sz(7));
            }
            rows.Add(new Baris(8, kol.ToArray())); rows.Add(new Baris(16, pih.ToArray()));
            rows.Add(new Baris(5.5, nm.ToArray())); rows.Add(new Baris(5, jb.ToArray())); rows.Add(new Baris(5, tg.ToArray()));

            // ---------------------------------------- halaman-halaman: DAFTAR
            string judulD = daftar.Count >= semua.Count
                ? L("2.  DAFTAR CLASH")
                : F("2.  DAFTAR CLASH  ({0} bergambar dari {1} clash; semua clash ada di sheet Data berkas Excel)", N(daftar.Count), N(semua.Count));
            for (int i = 0; i < daftar.Count; i++)
            {
                // Every 12th item starts a new page with the header, the section title and the
                // column captions.
                if (i % PER_HAL_DAFTAR == 0)
                {
                    Kepala(rows, inf, hal++, total);
                    rows.Add(Judul(judulD));
                    rows.Add(new Baris(7,
                        Lbl(L("No. clash"), 2), Lbl(L("Prioritas"), 2), Lbl(L("Disiplin"), 2), Lbl(L("Level / Grid"), 2),
                        Lbl(L("Element A"), 5).Bawah(L("ID  ·  Workset"), 6, REDUP), Lbl(L("Element B"), 5).Bawah(L("ID  ·  Workset"), 6, REDUP),
                        Lbl(L("Tembus"), 1).Sz(6).Rata("center"), Lbl(L("Disarankan menggeser"), 2), Lbl(L("Status"), 1).Rata("center"), Lbl(L("Tindak lanjut"), 2)));
                }
                var c = daftar[i];
                // Ten cells spanning 2+2+2+2+5+5+1+2+1+2 = 24; the status is always "Baru" and the
                // follow-up cell is left empty.
                rows.Add(new Baris(12,
                    S(c.No, 2).B().Sz(7.5).Bawah(c.Grup, 6.5, REDUP),
                    S(L(c.Prio), 2).B().Sz(7.5).Lat(WarnaPrio(c.Prio)).Rata("center"),
                    S(c.DA + " × " + c.DB, 2).Sz(7.5),
                    S(c.Level, 2).Sz(7.5).Bawah(F("Grid {0}", c.Grid), 6.5, REDUP),
                    S(F("ID {0}  ·  Workset: {1}", c.IdA, c.WsA), 5).B().Sz(7).Bawah(c.KatA + "  ·  " + c.TipeA + "\n" + c.BerkasA, 6.5, REDUP),
                    S(F("ID {0}  ·  Workset: {1}", c.IdB, c.WsB), 5).B().Sz(7).Bawah(c.KatB + "  ·  " + c.TipeB + "\n" + c.BerkasB, 6.5, REDUP),
                    S(c.Tembus + " mm", 1).Sz(7).Rata("center"),
                    S(L(ClashAturan.Panjang(c.Geser)), 2).Sz(7.5),
                    S(L("Baru"), 1).Sz(7).Rata("center"),
                    S("", 2)));
            }

            // --------------------------------- halaman-halaman: DETAIL (2 clash per halaman)
            // Gambar 3D dan denah menempati sel yang disambung ke bawah di
            // sepanjang baris keterangan clash.
            for (int i = 0; i < detail.Count; i++)
            {
                // Even indices open a page with header and title; odd indices add a gap so the
                // second clash shares that page.
                if (i % 2 == 0) { Kepala(rows, inf, hal++, total); rows.Add(Judul(L("3.  DETAIL CLASH"))); }
                else rows.Add(Jarak(2));
                var c = detail[i];
                rows.Add(new Baris(6,
                    S(c.No + "   ·   " + L(c.Prio).ToUpper(_c) + "   ·   " + L(ClashAturan.Panjang(c.DA)) + " × " + L(ClashAturan.Panjang(c.DB)) + "   ·   " + c.Level + "   ·   " + F("Grid {0}", c.Grid) + "   ·   " + F("Grup {0}", c.Grup),
                        20).B().Sz(8.5).Lat(WarnaPrio(c.Prio)),
                    S(L("Status: Baru"), 4).Sz(8).Lat(WarnaPrio(c.Prio)).Rata("right")));
                // When capture failed the image is null and the cell shows a notice text instead.
                Sel pap3 = S(c.G3 == null ? L("(gambar 3D gagal diambil)") : "", 9).Img(c.G3).Tinggi(10).Rata("center");
                Sel pap2 = S(c.GD == null ? L("(denah gagal diambil)") : "", 6).Img(c.GD).Tinggi(10).Rata("center");
                // Penetration in mm and coordinates in metres with three decimals, formatted in
                // the report culture.
                string lok = F("{0} mm  ·  X {1}  Y {2}  Z {3} m", c.Tembus, c.X.ToString("0.000", _c), c.Y.ToString("0.000", _c), c.Z.ToString("0.000", _c));
                // Ten label/value pairs in a fixed order; the indexes below pick sizes by
                // position, so reordering this array changes how the rows look. A null value marks
                // a section heading row.
                var baris = new string[][] {
                    new[] { L("ELEMENT A"), null },
                    new[] { L("ID / Workset"), F("ID {0}   ·   Workset: {1}", c.IdA, c.WsA) },
                    new[] { L("Kategori / Type"), c.KatA + "\n" + c.TipeA },
                    new[] { L("Berkas model"), c.BerkasA },
                    new[] { L("ELEMENT B"), null },
                    new[] { L("ID / Workset"), F("ID {0}   ·   Workset: {1}", c.IdB, c.WsB) },
                    new[] { L("Kategori / Type"), c.KatB + "\n" + c.TipeB },
                    new[] { L("Berkas model"), c.BerkasB },
                    new[] { L("Tembus / Titik"), lok },
                    new[] { L("Tindakan"), F("Geser: {0}.", L(ClashAturan.Panjang(c.Geser))) + " " + Saran(c) } };
                // The 3D image (span 9) and plan (span 6) are placed on the first row and
                // continued on the other nine rows. Each row then adds 9 more columns, either one
                // heading cell or a 3 + 6 label and value pair.
                for (int b = 0; b < baris.Length; b++)
                {
                    var b9 = new List<Sel>();
                    b9.Add(b == 0 ? pap3 : Sel.Sambung(pap3));
                    b9.Add(b == 0 ? pap2 : Sel.Sambung(pap2));
                    // The Element A heading is red and the Element B heading is blue.
                    if (baris[b][1] == null) b9.Add(S(baris[b][0], 9).B().Sz(7.5).Wr("FFFFFF").Lat(b == 0 ? MERAH : BIRU));
                    else
                    {
                        b9.Add(Lbl(baris[b][0], 3));
                        // The action text (row 9) is smallest and the two-line category/type rows
                        // (2 and 6) are slightly reduced.
                        Sel v = S(baris[b][1], 6).Sz(b == 9 ? 6.5 : b == 2 || b == 6 ? 6.8 : 7.5);
                        if (b == 1 || b == 5) v.B();
                        b9.Add(v);
                    }
                    // The action row gets 12 units of height and the two-line rows get 7, so their
                    // longer text fits.
                    rows.Add(new Baris(b == 9 ? 12 : b == 2 || b == 6 ? 7 : 6, b9.ToArray()));
                }
            }

            return rows;
        }

        // Memeriksa total tinggi baris per halaman terhadap tinggi kertas
        // (595,28 pt) dikurangi tepi atas dan bawah, serta jumlah kolom tiap
        // baris (24).
        public static string Periksa(List<Baris> rows)
        {
            // Printable height in points: the 595.28 pt page height minus the top and bottom
            // margin.
            double cetak = 595.28 - 2 * U.Pt(10);
            int hal = 0;
            foreach (var halaman in U.Halaman(rows))
            {
                hal++;
                double t = 0;
                foreach (var b in halaman)
                {
                    t += U.Pt(b.H);
                    int span = 0; foreach (var s in b.S) span += s.Span;
                    // The first row whose spans do not sum to 24 stops the check, giving its page
                    // number and span total.
                    if (span != 24) return "halaman " + hal + ": baris " + span + " kolom";
                }
                // Overflow is reported in millimetres (points × 25.4 / 72), for example 600 pt
                // becomes 211.7 mm.
                if (t > cetak) return "halaman " + hal + ": " + (t * 25.4 / 72.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " mm";
            }
            // Null means every page fits and every row has 24 columns.
            return null;
        }

        // Meminta server membuat berkas PDF, DOC dan XLS, menyimpannya dengan
        // nama dasar yang diberikan dan mengembalikan jumlah halaman.
        public static int Tulis(string dasar, ClashInfo inf, List<ClashItem> semua, List<ClashItem> detail, bool daftarSemua)
        {
            // SiapkanLaporan throws before any request if the layout fails Periksa.
            object hasil = Akun.Hitung("laporan-tulis", SiapkanLaporan(inf, semua, detail, daftarSemua), 300000);
            // All three files are decoded before anything is written, so a bad reply leaves no
            // partial set of files on disk.
            byte[] pdf = BacaLaporan(hasil, "pdf"), doc = BacaLaporan(hasil, "doc"), xls = BacaLaporan(hasil, "xls");
            object h = Konektor.Json.Get(hasil, "halaman");
            // The page count arrives as a JSON number, so anything other than a double means the
            // reply is rejected.
            if (!(h is double)) throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            File.WriteAllBytes(dasar + ".pdf", pdf); File.WriteAllBytes(dasar + ".doc", doc); File.WriteAllBytes(dasar + ".xls", xls);
            // Returns the page count that the server reports.
            return (int)(double)h;
        }

        // Isian untuk server: susunan baris dan sel, tabel data semua clash
        // dan lebar kolom tabel data.
        static Dictionary<string, object> SiapkanLaporan(ClashInfo inf, List<ClashItem> semua, List<ClashItem> detail, bool daftarSemua)
        {
            // Susun also sets the language and culture fields that the data table headers below
            // rely on.
            var rows = Susun(inf, semua, detail, daftarSemua);
            string masalah = Periksa(rows);
            // Stops before the server is called, naming the first page that breaks a rule.
            if (masalah != null) throw new InvalidOperationException("Susunan report melewati batas kertas: " + masalah);
            var data = new List<object[]>();
            // The 26 column headers match the 26 values of each data row and the 26 widths in
            // lebar.
            data.Add(new object[] { L("No. clash"), L("Grup"), L("Prioritas"), L("Disiplin A"), L("Disiplin B"), L("Level"), L("Grid"), L("ID A"), L("Workset A"), L("Kategori A"), L("Family : Type A"), L("Berkas A"), L("ID B"), L("Workset B"), L("Kategori B"), L("Family : Type B"), L("Berkas B"), L("Tembus (mm)"), "X (m)", "Y (m)", "Z (m)", L("Disarankan menggeser"), L("Saran tindakan"), L("Status"), L("Tindak lanjut"), L("Tenggat") });
            foreach (var c in semua)
            {
                if (data.Count > MAKS_DATA) break;
                // IDs are sent as doubles; the last two columns, follow-up and deadline, stay
                // empty for filling in.
                data.Add(new object[] { c.No, c.Grup, L(c.Prio), L(ClashAturan.Panjang(c.DA)), L(ClashAturan.Panjang(c.DB)), c.Level, c.Grid, (double)c.IdA, c.WsA, c.KatA, c.TipeA, c.BerkasA, (double)c.IdB, c.WsB, c.KatB, c.TipeB, c.BerkasB, c.Tembus, c.X, c.Y, c.Z, L(ClashAturan.Panjang(c.Geser)), Saran(c), L("Baru"), "", "" });
            }
            // Column widths for the data sheet, one per header column in the same order.
            double[] lebar = new double[] { 10, 7, 9, 11, 11, 12, 8, 9, 16, 18, 34, 22, 9, 16, 18, 34, 22, 9, 8, 8, 8, 14, 60, 8, 20, 12 };
            return new Dictionary<string, object> {
                {"rows", rows.Select(r => new Dictionary<string, object> { { "H", r.H }, { "Baru", r.Baru }, { "S", r.S.Select(KirimSel).ToArray() } }).ToArray()},
                {"data", data},
                {"lebar", lebar}};
        }

        // Sel beserta teks yang sudah dibungkus per baris dan lebar tiap baris.
        static Dictionary<string, object> KirimSel(Sel s)
        {
            // Image cells send no wrapped lines. Text wraps to Span × 32.25 − 6.4, for example
            // 187.1 for a 6-column cell.
            var utama = s.G != null ? new List<string>() : Ukur.Bungkus(s.T, s.Size, s.Bold, s.Span * 32.25 - 6.4);
            var kedua = s.G != null ? new List<string>() : Ukur.Bungkus(s.Sub, s.SubSize, false, s.Span * 32.25 - 6.4);
            // Each wrapped line is sent with its measured width, using the same size and weight as
            // the wrapping; the subtitle is always measured as not bold.
            return new Dictionary<string, object> {
                {"T", s.T}, {"Sub", s.Sub}, {"Span", s.Span}, {"VSpan", s.VSpan}, {"Lanjut", s.Lanjut},
                {"Bold", s.Bold}, {"Garis", s.Garis}, {"Size", s.Size}, {"SubSize", s.SubSize},
                {"Bg", s.Bg}, {"Fg", s.Fg}, {"SubFg", s.SubFg}, {"Align", s.Align},
                {"G", s.G == null ? null : new Dictionary<string, object> { { "W", s.G.W }, { "H", s.G.H }, { "Jpeg", Convert.ToBase64String(s.G.Jpeg) } }},
                {"Utama", utama}, {"Kedua", kedua},
                {"LebarUtama", utama.Select(t => Ukur.Lebar(t, s.Size, s.Bold)).ToArray()},
                {"LebarKedua", kedua.Select(t => Ukur.Lebar(t, s.SubSize, false)).ToArray()}};
        }

        static byte[] BacaLaporan(object hasil, string nama)
        {
            // Only a non-empty string that decodes as Base64 is accepted.
            if (Konektor.Json.Get(hasil, nama) is string s && !string.IsNullOrEmpty(s))
            {
                try { return Convert.FromBase64String(s); }
                catch (FormatException) { }
            }
            // A missing, non-string, empty or non-Base64 value all end in the same server-reply
            // error.
            throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }
    }
}
