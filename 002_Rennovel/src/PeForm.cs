/*
 * Shows a modal table editor for element parameter values and returns the edited values to the
 * caller. Show builds a grid with a frozen, read-only name column followed by one column per
 * PeCol, and colours each column as locked, pointer or free. It wires in copy, paste, fill-down,
 * clear, undo, text search, per-column filters (via AskFilter) and header-click sorting. Edits are
 * tracked in a set of "Id|column" keys and a stack of undo steps. Only when the dialog closes
 * through the save button are the cell values gathered by row Id and returned in the original row
 * order. Natural measures each column once, and the fit handler rescales the font and column
 * widths to the visible area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Rennovel
{
    // =====================================================================
    //  Preview / Edit = editor tabel nilai parameter elemen.
    //  Sel dicat per jenis kolom (terkunci / isi harus nama yang ada / bebas /
    //  sudah diubah) supaya jelas apa yang akan ditulis. Tombol "Tulis ke
    //  model" mengembalikan isi tabel ke pemanggil.
    // =====================================================================
    static class PeForm
    {
        // true bila form ditutup tanpa "Tulis ke model" maupun "Kembali".
        public static bool Ditutup;

        // ----- Cat sel: (warna latar, warna tulisan) -----
        // Terkunci, isi harus nama yang ada, bebas diisi, sudah diubah tapi belum ditulis.
        static Color C_LOCK { get { return Theme.CellLock; } }
        static Color C_LOCK_F { get { return Theme.CellLockFg; } }
        /// <summary>
        /// Pointer colours apply only to columns that are not Ro, because the locked style wins
        /// when a column is both Ro and Ptr.
        /// </summary>
        static Color C_PTR { get { return Theme.CellPtr; } }
        static Color C_PTR_F { get { return Theme.CellPtrFg; } }
        static Color C_FREE { get { return Theme.CellFree; } }
        static Color C_FREE_F { get { return Theme.CellFreeFg; } }
        static Color C_EDIT { get { return Theme.CellEdit; } }
        static Color C_EDIT_F { get { return Theme.CellEditFg; } }
        /// <summary>
        /// Header colours follow the same three column kinds, and free columns reuse the theme's
        /// normal header colour.
        /// </summary>
        static Color H_LOCK { get { return Theme.HeadLock; } }
        static Color H_PTR { get { return Theme.HeadPtr; } }
        static Color H_FREE { get { return Theme.Head; } }
        /// <summary>
        /// Dim is used for secondary text such as row numbers, legend labels and the funnel of a
        /// column that has no filter.
        /// </summary>
        static Color DIM { get { return Theme.Dim; } }

        /// <summary>
        /// In fit, this is also the base of the proportional split: only the part of a column's
        /// natural width above MIN_COL is scaled, and no visible column is ever set below it.
        /// </summary>
        const int MIN_COL = 26;     // kolom minimum waktu tabel diperkecil supaya semua muat
        /// <summary>
        /// The rightmost 34 px of every header is reserved for the filter funnel. Clicks inside it
        /// open AskFilter instead of sorting, and the sort arrow is drawn just to its left.
        /// </summary>
        const int SORT_GLYPH = 34;  // ruang di ujung judul kolom untuk glifnya
        /// <summary>
        /// Added to the measured text width of each cell sample in Natural, so text does not touch
        /// the cell edges.
        /// </summary>
        const int PAD_COL = 26;     // padding kiri-kanan total di dalam sel, untuk ukur lebar alami

        // Tinggi pita bawah dihitung dari tinggi baris tema, bukan angka tetap.
        static int LEG_ROW { get { return Math.Max(28, Theme.Baris + 8); } }
        /// <summary>
        /// Four legend rows plus 14 px. For example, Baris 20 gives LEG_ROW 28 and LEG_H 126, and
        /// Baris 24 gives LEG_ROW 32 and LEG_H 142.
        /// </summary>
        static int LEG_H { get { return LEG_ROW * 4 + 14; } }
        /// <summary>
        /// Height of the row that holds the fit check box. It is 36 for any Baris up to 22, then
        /// Baris + 14.
        /// </summary>
        static int OPT_H { get { return Math.Max(36, Theme.Baris + 14); } }
        /// <summary>
        /// Height of the bottom row with the status text and action buttons; at least 70 px, or
        /// button height plus 36 when that is larger.
        /// </summary>
        static int BAR_H { get { return Math.Max(70, Theme.BTN_H + 36); } }

        // Isi sel sebagai teks, untuk saring nilai dan pembanding urutan. Null jadi kosong.
        static string CellText(DataGridViewCell c)
        {
            object v = c == null ? null : c.Value;
            return v == null ? "" : v.ToString();
        }

        // Label untuk nilai kosong di bar saring.
        static string BLANK { get { return Lang.T("(kosong)"); } }

        // Dialog saring kolom: daftar nilai unik berurut alami, yang dicentang
        // ditampilkan. Mengembalikan true bila saringan berubah.
        static bool AskFilter(DataGridView g, int col, Dictionary<int, HashSet<string>> flt, Point at)
        {
            // Collects every distinct cell text once, in first-seen order. The loop covers all
            // rows, including rows hidden by other filters or the search box, so their values are
            // offered too.
            List<string> nilai = new List<string>();
            HashSet<string> ada = new HashSet<string>();
            foreach (DataGridViewRow row in g.Rows)
            {
                string v = CellText(row.Cells[col]);
                if (ada.Add(v)) nilai.Add(v);
            }
            nilai.Sort(new NaturalComparer());
            HashSet<string> prev;
            // prev is this column's current set of shown values, present only when the column
            // already has a filter.
            bool punya = flt.TryGetValue(col, out prev);

            Form f = new Form(); Ui.Style(f);
            f.Text = Lang.T("Saring kolom") + " - " + (g.Columns[col].HeaderText ?? "");
            f.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            f.ShowInTaskbar = false; f.StartPosition = FormStartPosition.Manual;
            // Provisional size only; the real client size is computed further down once the list
            // and buttons can be measured.
            f.ClientSize = new Size(300, Math.Max(400, Theme.Baris * 21));

            TextBox cari = new TextBox { Dock = DockStyle.Top, Font = Theme.Teks,
                BackColor = Theme.Input, ForeColor = Ui.FG, BorderStyle = BorderStyle.FixedSingle };
            CheckedListBox lb = new CheckedListBox { Dock = DockStyle.Fill, Font = Theme.Teks,
                BackColor = Theme.GridBg, ForeColor = Ui.FG, BorderStyle = BorderStyle.None,
                CheckOnClick = true, IntegralHeight = false };
            // pilih holds raw values, with a blank stored as "". It starts as the previous
            // filter's set, or as every value when the column is unfiltered, so an unfiltered
            // column opens fully checked.
            HashSet<string> pilih = punya ? new HashSet<string>(prev)
                                          : new HashSet<string>(nilai);
            // tampil maps list item indexes back to raw values, because blank values are listed
            // under the BLANK label rather than as empty text.
            List<string> tampil = new List<string>();
            // Raised while isi rebuilds the list, so ItemCheck events from items being re-added do
            // not call tandai halfway through the rebuild.
            bool sibuk = false;
            // Rebuilds the list from nilai, keeping only values whose displayed text contains the
            // search word, ignoring case. Check marks come from pilih, so values hidden by the
            // search keep their state.
            Action isi = delegate()
            {
                sibuk = true;                       // item baru masuk, bukan centang pengguna
                try
                {
                    string kata = cari.Text.Trim().ToLowerInvariant();
                    tampil.Clear(); lb.Items.Clear();
                    foreach (string v in nilai)
                    {
                        // Matching is done on the displayed text, so typing part of the blank
                        // label finds the empty entry.
                        string tampilTeks = v.Length > 0 ? v : BLANK;
                        if (kata.Length > 0 && tampilTeks.ToLowerInvariant().IndexOf(kata) < 0)
                            continue;
                        tampil.Add(v);
                        lb.Items.Add(tampilTeks, pilih.Contains(v));
                    }
                }
                finally { sibuk = false; }
            };
            // Filled before sizing so lb.ItemHeight and the value list are available for the
            // measurements below.
            isi();

            // Bar bawah 52 px dengan dua tombol utama di kanan dan satu sekunder di kiri.
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Ui.BG };
            Button ok = Ui.MakeButton("Terapkan", true);
            Button batal = Ui.MakeButton("Batal", false);
            // ukur is a throwaway button that only measures the other caption; semua starts with
            // the "clear all" caption.
            Button ukur = Ui.MakeButton("Centang semua", false);
            Ui.SizePill(ukur);
            Button semua = Ui.MakeButton("Hapus semua centang", false);
            Ui.LeftBar(bar, semua);
            // Satu lebar untuk dua judul tombol pilih semua, ikut yang lebih panjang.
            int wSemua = Math.Max(semua.Width, ukur.Width);
            semua.Width = wSemua;
            // ukur is never added to the form and is released once measured.
            ukur.Dispose();

            // Tombol kanan: Terapkan paling kanan, disusul Batal.
            FlowLayoutPanel rt = new FlowLayoutPanel();
            rt.Dock = DockStyle.Right;
            rt.FlowDirection = FlowDirection.RightToLeft;
            rt.WrapContents = false;
            rt.AutoSize = true;
            rt.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            rt.BackColor = Ui.BG;
            rt.Padding = new Padding(0, 9, 12, 0);
            Ui.SizePill(ok); Ui.SizePill(batal);
            ok.Margin = new Padding(10, 0, 0, 0); batal.Margin = new Padding(10, 0, 0, 0);
            rt.Controls.Add(ok); rt.Controls.Add(batal);
            bar.Controls.Add(rt); rt.BringToFront();

            // Ukur nilai terpanjang pada font daftar itu sendiri. Nilai kosong
            // diwakili label BLANK, sama dengan tampilannya.
            int barW = 14 + semua.Width + 10 + batal.Width + 10 + ok.Width + 10 + 12 + 16;
            int wNilai = 0;
            foreach (string v in nilai)
                wNilai = Math.Max(wNilai, TextRenderer.MeasureText(v.Length == 0 ? BLANK : v, lb.Font).Width);
            // Frame width outside the client area, subtracted from the title width so the title
            // fits.
            int chrome = f.Width - f.ClientSize.Width;
            // The dialog is capped at 60% of the working-area height of the screen that contains
            // the anchor point.
            int maxH = (int)(Screen.FromPoint(at).WorkingArea.Height * 0.6);
            // The list is sized for at least three items even when there are fewer values, plus 4
            // px.
            int listH = lb.ItemHeight * Math.Max(3, nilai.Count) + 4;
            int headH = cari.PreferredHeight + bar.Height;
            // When header, bar and full list exceed maxH the list will scroll, so the vertical
            // scroll bar width is reserved in the width below.
            bool perluGulir = headH + listH > maxH;
            barW = Math.Max(barW, Ui.LebarJudul(f) - chrome);
            // Width needed for the longest value: the check box (about one item height), gaps on
            // each side and the text itself.
            barW = Math.Max(barW, lb.ItemHeight + 12 + wNilai + 14
                + (perluGulir ? SystemInformation.VerticalScrollBarWidth : 0));
            // For example, 5 values with ItemHeight 18 give listH 94. With a 23 px search box and
            // the 52 px bar, the height is 169 unless maxH is smaller, and the width is never
            // below 300.
            f.ClientSize = new Size(Math.Max(300, barW),
                                    Math.Min(maxH, headH + listH));
            Ui.ShiftRentang(lb);

            // Result of the dialog; only the apply button can set it.
            bool ubah = false;
            // Judul tombol berbalik sesuai keadaan centang pada item yang tampil.
            Action tandai = delegate()
            {
                bool adaBelum = false;
                foreach (string v in tampil)
                    if (!pilih.Contains(v)) { adaBelum = true; break; }
                semua.Text = Lang.T(adaBelum ? "Centang semua" : "Hapus semua centang");
                semua.Width = wSemua;               // judul berubah, lebar tetap
                ok.Enabled = pilih.Count > 0;
            };
            lb.ItemCheck += delegate(object s, ItemCheckEventArgs e)
            {
                // Guards against indexes outside the current list, for example during a rebuild.
                if (e.Index < 0 || e.Index >= tampil.Count) return;
                string v = tampil[e.Index];
                // ItemCheck fires before the check state changes, so NewValue rather than the
                // item's current state decides the change.
                if (e.NewValue == CheckState.Checked) pilih.Add(v);
                else pilih.Remove(v);
                // While isi is re-adding items, pilih is still updated but the caption refresh is
                // skipped; isi's callers run tandai afterwards.
                if (!sibuk) tandai();
            };
            // Each change to the search text rebuilds the list, then refreshes the caption for the
            // new set of listed items.
            cari.TextChanged += delegate { isi(); tandai(); };
            // Hanya yang tampil yang berpindah, yang tersaring tidak tersentuh.
            semua.Click += delegate
            {
                // Uses the same test as tandai: if any listed item is unchecked, all listed items
                // are checked; otherwise all listed items are unchecked.
                bool adaBelum = false;
                foreach (string v in tampil)
                    if (!pilih.Contains(v)) { adaBelum = true; break; }
                foreach (string v in tampil)
                {
                    if (adaBelum) pilih.Add(v); else pilih.Remove(v);
                }
                // Rebuilding re-applies check marks from pilih, because pilih was changed directly
                // rather than through the list.
                isi(); tandai();
            };
            tandai();
            ok.Click += delegate
            {
                // Bila semua terpilih artinya tidak ada saring sama sekali.
                if (pilih.Count == nilai.Count)
                { if (flt.Remove(col)) ubah = true; }
                else { flt[col] = new HashSet<string>(pilih); ubah = true; }
                // Closing through the cancel button or the window frame leaves ubah false, so the
                // caller does not re-filter.
                f.Close();
            };
            batal.Click += delegate { f.Close(); };
            // Docking follows z-order, so the list is brought to the front below so it fills only
            // the space left by the search box and bar.
            f.Controls.Add(lb);
            f.Controls.Add(cari);
            f.Controls.Add(bar);
            // Daftar Fill dibawa ke depan supaya tidak tertutup kotak cari dan bar bawah.
            lb.BringToFront();
            // The first computed width becomes the minimum width, and the minimum height is that
            // size capped at 240.
            f.Load += delegate { f.MinimumSize = new Size(f.Width, Math.Min(240, f.Height)); };
            Ui.IngatUkuran(f, "Preview / Edit - Saring kolom");
            // Dialog muncul di bawah judul kolom, dijepit ke area kerja layar itu.
            f.Shown += delegate
            {
                Rectangle area = Screen.FromPoint(at).WorkingArea;
                int x = Math.Min(at.X - f.Width, area.Right - f.Width);
                int y = Math.Min(at.Y, area.Bottom - f.Height);
                f.Location = new Point(Math.Max(area.Left, x), Math.Max(area.Top, y));
            };
            Bug.Pantau(f, "Preview / Edit - " + Lang.T("Saring kolom"));
            Ui.Modal(f);
            // ubah is read after the dialog has closed, so it holds the state set by the apply
            // button.
            return ubah;
        }

        // Campur dua warna (0..1) untuk warna blok seleksi yang tetap terbaca di atas warna sel.
        static Color Mix(Color a, Color b, double t)
        { return Gerak.Campur(a, b, t); }

        /// <summary>
        /// Returns true and fills edited only when the dialog closes with DialogResult.OK. Any
        /// other close returns false and leaves edited null. Grid column i+1 shows data column i of
        /// cols, and each row's Orig supplies the starting values, so Orig needs at least
        /// cols.Count entries. total and note only feed the status line.
        /// </summary>
        public static bool Show(string title, List<PeCol> cols, List<PeRow> rows,
                                int total, string note, out List<string[]> edited)
        {
            // The theme row height is used as the scale for most sizes in this form.
            int border = Theme.Baris;
            edited = null;
            Form f = new Form();
            Ui.Style(f);
            f.Text = "Rennovel v1.17 - " + Lang.T("Preview / Edit") + " - " + title;
            Ui.SetIcon(f, "Preview / Edit");
            // Bisa diperbesar dan memuat layar penuh.
            f.FormBorderStyle = FormBorderStyle.Sizable; f.MaximizeBox = true;
            f.MinimizeBox = true;
            // For example, Baris 20 requests a 1200 by 720 client area (the larger of each pair),
            // then passes each side through Ui.UkurLayar.
            f.ClientSize = new Size(Ui.UkurLayar(Math.Max(1180, border * 60), true),
                                    Ui.UkurLayar(Math.Max(700, border * 36), false));
            // With Baris 20 this gives a minimum of 760 by 440.
            f.MinimumSize = new Size(Math.Max(760, border * 38), Math.Max(420, border * 22));

            // grid is also the base size that fit scales from when it shrinks the font.
            Font grid = Theme.Teks, head = Theme.Teks, bold = Theme.Tebal;

            // PeGrid's FillBegin and FillEnd events are used below to group a drag-fill into one
            // undo step.
            PeGrid g = new PeGrid();
            g.Cols = cols;
            g.Dock = DockStyle.Fill;
            g.Font = grid;
            g.BackgroundColor = Theme.Bg;
            g.ForeColor = Ui.FG;
            g.GridColor = Theme.GridLine;
            g.BorderStyle = BorderStyle.None;
            // Hanya garis antar baris.
            g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            // Baris tidak bisa ditambah atau dihapus dari tabel.
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeColumns = true;      // pengguna bisa melebarkan sendiri yang sempit
            // Row resizing is off because fit and the font change set every row to the template
            // height.
            g.AllowUserToResizeRows = false;

            // ----- Seleksi multi-sel & salin tempel -----
            // Seleksi per-sel bebas (seperti Excel), bukan satu baris penuh.
            g.MultiSelect = true;
            g.SelectionMode = DataGridViewSelectionMode.CellSelect;
            g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            g.StandardTab = false;                  // Tab = pindah ke sel berikutnya
            g.EnableHeadersVisualStyles = false;    // penting supaya warna kolomnya berlaku
            g.ScrollBars = ScrollBars.Both;         // bebas ke segala arah
            g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None; // semua baris sama tinggi
            g.RowTemplate.Height = Ui.TinggiBarisTabel(g.Font); // tinggi baris dari font
            g.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            g.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            g.DefaultCellStyle.WrapMode = DataGridViewTriState.False;

            // Warna seleksi = warna sel dicampur warna aksen, supaya jenis kolom
            // tetap terlihat di bawah blok seleksi.
            g.DefaultCellStyle.BackColor = C_FREE;
            g.DefaultCellStyle.ForeColor = C_FREE_F;
            g.DefaultCellStyle.SelectionBackColor = Mix(C_FREE, Ui.ACCENT, 0.28);
            g.DefaultCellStyle.SelectionForeColor = C_FREE_F;
            g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Header height is at least 38 px, or the theme row height plus 18.
            g.ColumnHeadersHeight = Math.Max(38, border + 18);
            g.ColumnHeadersDefaultCellStyle.BackColor = H_FREE;
            g.ColumnHeadersDefaultCellStyle.ForeColor = Ui.FG;
            g.ColumnHeadersDefaultCellStyle.Font = bold;
            g.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            g.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = H_FREE;
            g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            g.RowHeadersVisible = true;
            // Fixed width of the row-number gutter; fit and the Load sizing subtract or add it
            // explicitly.
            g.RowHeadersWidth = 58;
            g.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            g.RowHeadersDefaultCellStyle.BackColor = Theme.Gutter;
            g.RowHeadersDefaultCellStyle.ForeColor = DIM;
            g.RowHeadersDefaultCellStyle.Font = head;
            g.RowHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            g.RowHeadersDefaultCellStyle.Padding = new Padding(0, 0, 8, 0);
            g.RowHeadersDefaultCellStyle.SelectionBackColor = Theme.GutterSel;

            // Column 0 shows the element name and is always locked, which is why data column i
            // lives at grid index i+1 throughout this method.
            DataGridViewTextBoxColumn c0 = new DataGridViewTextBoxColumn();
            c0.HeaderText = Lang.T("Elemen");
            c0.ReadOnly = true;
            c0.DefaultCellStyle.BackColor = C_LOCK; c0.DefaultCellStyle.ForeColor = C_LOCK_F;
            c0.DefaultCellStyle.SelectionBackColor = Mix(C_LOCK, Ui.ACCENT, 0.28);
            c0.DefaultCellStyle.SelectionForeColor = C_LOCK_F;
                c0.HeaderCell.Style.BackColor = H_LOCK;
            c0.HeaderCell.Style.SelectionBackColor = H_LOCK;
            // Urut diatur sendiri lewat ColumnHeaderMouseClick.
            c0.SortMode = DataGridViewColumnSortMode.Programmatic;
            g.Columns.Add(c0);
            // Ro decides first: a read-only column is locked even if Ptr is set. Otherwise Ptr
            // selects the pointer colours, and anything else is free.
            foreach (PeCol pc in cols)
            {
                DataGridViewTextBoxColumn dc = new DataGridViewTextBoxColumn();
                dc.HeaderText = pc.Header; dc.ReadOnly = pc.Ro;
                Color bg = pc.Ro ? C_LOCK : (pc.Ptr ? C_PTR : C_FREE);
                Color fg = pc.Ro ? C_LOCK_F : (pc.Ptr ? C_PTR_F : C_FREE_F);
                dc.DefaultCellStyle.BackColor = bg; dc.DefaultCellStyle.ForeColor = fg;
                dc.DefaultCellStyle.SelectionBackColor = Mix(bg, Ui.ACCENT, 0.28);
                dc.DefaultCellStyle.SelectionForeColor = fg;
                Color hd = pc.Ro ? H_LOCK : (pc.Ptr ? H_PTR : H_FREE);
                dc.HeaderCell.Style.BackColor = hd;
                dc.HeaderCell.Style.SelectionBackColor = hd;
                dc.SortMode = DataGridViewColumnSortMode.Programmatic;
                g.Columns.Add(dc);
            }
            // Each grid row starts with the element name followed by the original values, in cols
            // order.
            foreach (PeRow pr in rows)
            {
                object[] vals = new object[cols.Count + 1];
                vals[0] = pr.Name;
                for (int i = 0; i < cols.Count; i++) vals[i + 1] = pr.Orig[i];
                int ri = g.Rows.Add(vals);
                // The PeRow in Tag is how undo, the change tracker and the final collection find
                // the model row, whatever the current sort or filter.
                g.Rows[ri].Tag = pr;
                // The row number is stored in the header cell, so it stays with its row after
                // sorting.
                g.Rows[ri].HeaderCell.Value = (ri + 1).ToString();
            }
            // Kolom Elemen dibekukan supaya tetap terlihat saat digulir mendatar.
            try { if (g.Columns.Count > 0) g.Columns[0].Frozen = true; } catch { }

            CheckBox fitBox = new CheckBox();
            fitBox.Text = Lang.T("Muat semua kolom");
            fitBox.UseMnemonic = false;
            fitBox.ForeColor = Ui.FG;
            fitBox.Font = Theme.Teks;
            fitBox.AutoSize = true;
            // Checked by default, so the first fit on Shown shrinks the table to the window.
            fitBox.Checked = true;
            fitBox.Margin = new Padding(2, 7, 16, 4);

            // ----- Lebar alami per kolom (dari judul + sampel isi), bukan lebar sama -----
            // Kolom berisi uraian panjang mendapat porsi lebih besar dari kolom kecil.
            int[] wNat = Natural(g, bold, grid);

            // Changing the font or column widths inside fit can raise Resize again, and busy stops
            // that re-entry.
            bool busy = false;
            EventHandler fit = delegate
            {
                // Skips the call if the column count no longer matches the measured widths.
                if (busy || g.Columns.Count != wNat.Length) return;
                busy = true;
                try
                {
                    // Lebar bilah gulir vertikal dihitung supaya kolom terakhir
                    // tidak terpotong.
                    int gulir = 0;
                    // Looks among the grid's child controls for a visible vertical scroll bar and
                    // takes its width.
                    foreach (Control c in g.Controls)
                    { VScrollBar vb = c as VScrollBar; if (vb != null && vb.Visible) gulir = vb.Width; }
                    // Lebar nol = grid belum siap, abaikan.
                    int area = g.ClientSize.Width - g.RowHeadersWidth - gulir - 3;
                    // Hanya kolom yang terlihat.
                    List<int> vis = new List<int>();
                    int mentah = 0;
                    for (int i = 0; i < wNat.Length; i++)
                        if (g.Columns[i].Visible)
                        {
                            vis.Add(i);
                            mentah += wNat[i];
                        }
                    if (mentah <= 0 || area <= 0 || vis.Count == 0) return;
                    // lantai is the width needed just to give every visible column MIN_COL.
                    int lantai = vis.Count * MIN_COL;

                    int lebih = 0;
                    // Sum of each column's natural width above MIN_COL, at least 1 per column. For
                    // example, natural widths 64, 200 and 360 give 38 + 174 + 334 = 546.
                    for (int i = 0; i < vis.Count; i++) lebih += Math.Max(1, wNat[vis[i]] - MIN_COL);

                    // Font sel mengecil mengikuti lebar bila "Muat semua kolom" aktif,
                    // tidak di bawah 7pt dan tidak di atas ukuran dasar.
                    double basis = grid.Size;
                    float fs = (float)basis;
                    // The font scales with the room left above the floor, clamped between 7 pt and
                    // the base size. With base 10, 3 columns (lantai 78) and lebih 546: an area of
                    // 400 gives 5.9, raised to 7; an area of 800 gives 13.2, capped at 10.
                    if (fitBox.Checked && lebih > 0 && area > lantai)
                        fs = (float)Math.Max(7.0, Math.Min(basis, basis * (area - lantai) / lebih));
                    else if (fitBox.Checked) fs = 7f;
                    // Dibulatkan ke 0,5 pt supaya tinggi baris stabil.
                    fs = (float)(Math.Round(fs * 2) / 2);
                    // Fonts and row heights are rebuilt only when the size really changes, so
                    // repeated resizes at the same size do nothing here.
                    if (Math.Abs(g.Font.Size - fs) > 0.05f)
                    {
                        g.Font = new Font("Segoe UI", fs);
                        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", fs);
                        g.RowTemplate.Height = Ui.TinggiBarisTabel(g.Font);   // otomatis dari tinggi fontnya
                        // The template height affects only new rows, so every existing row is
                        // reset as well.
                        foreach (DataGridViewRow row in g.Rows) row.Height = g.RowTemplate.Height;
                    }

                    int[] ideal = new int[vis.Count];
                    int jum = 0;
                    for (int i = 0; i < vis.Count; i++)
                    {
                        // The width above MIN_COL shrinks with the font. For example, natural 200
                        // at 7 pt on a 10 pt base gives round(174 × 0.7) = 122, so ideal 148.
                        int extra = (int)Math.Round((wNat[vis[i]] - MIN_COL) * fs / basis);
                        ideal[i] = Math.Max(MIN_COL, MIN_COL + Math.Max(0, extra));
                        jum += ideal[i];
                    }
                    // skala stretches or squeezes the ideal widths to the area. For example, area
                    // 400 and jum 300 give 1.333.
                    double skala = jum > 0 ? (double)area / jum : 1.0;
                    // With fit off, columns may stretch but never squeeze; the table scrolls
                    // horizontally instead.
                    if (!fitBox.Checked && skala < 1.0) skala = 1.0; // fit mati: tidak memadat, gulir mendatar
                    int[] bagi = new int[vis.Count];
                    int pakai = 0;
                    for (int i = 0; i < vis.Count; i++)
                    {
                        // Floored widths never drop below MIN_COL, so when many columns are
                        // squeezed the total can still exceed the area.
                        bagi[i] = Math.Max(MIN_COL, (int)Math.Floor(ideal[i] * skala));
                        pakai += bagi[i];
                    }
                    // The pixels lost to flooring go to the last visible column so the row fills
                    // the area exactly. When the total is over the area, nothing is trimmed.
                    if (pakai < area) bagi[vis.Count - 1] += area - pakai;
                    // Hanya kolom yang terlihat diberi lebar.
                    for (int i = 0; i < vis.Count; i++) g.Columns[vis[i]].Width = bagi[i];
                }
                catch { }
                finally { busy = false; }
            };
            g.Resize += fit;
            // Toggling the option reruns fit immediately with the current size.
            fitBox.CheckedChanged += delegate { fit(null, null); };
            // Kolom dengan daftar nama mendapat bantuan ketik dari daftar itu.
            g.EditingControlShowing += delegate(object s, DataGridViewEditingControlShowingEventArgs e)
            {
                // The same text box editor is reused across cells, so any suggestions left from a
                // previous column are cleared first.
                TextBox tx = e.Control as TextBox;
                if (tx == null) return;
                tx.AutoCompleteMode = AutoCompleteMode.None;
                tx.AutoCompleteCustomSource = null;
                int ci = g.CurrentCell != null ? g.CurrentCell.ColumnIndex : -1;
                // Column 0 (the name) and any index past cols get no suggestions.
                if (ci <= 0 || ci > cols.Count) return;
                PeCol pc = cols[ci - 1];
                // Only columns with a non-empty Picks list get type-ahead suggestions from that
                // list.
                if (pc.Picks == null || pc.Picks.Count == 0) return;
                AutoCompleteStringCollection ac = new AutoCompleteStringCollection();
                ac.AddRange(pc.Picks.ToArray());
                tx.AutoCompleteCustomSource = ac;
                tx.AutoCompleteSource = AutoCompleteSource.CustomSource;
                tx.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            };

            // Bar atas: judul, kotak cari, tombol hapus filter.
            FlowLayoutPanel top = new FlowLayoutPanel();
            top.Dock = DockStyle.Top;
            top.FlowDirection = FlowDirection.LeftToRight;
            top.WrapContents = true;
            top.AutoSize = true;
            top.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            top.Padding = new Padding(12, 10, 12, 8);
            top.BackColor = Ui.BG;
            Label t = new Label();
            t.UseMnemonic = false;
            t.Text = title; t.ForeColor = Ui.ACCENT; t.Font = Theme.Title;
            t.AutoSize = true; t.Margin = new Padding(2, 3, 24, 4);
            top.Controls.Add(t);

            Label lblCari = new Label();
            lblCari.UseMnemonic = false;
            lblCari.Text = Lang.T("Cari"); lblCari.ForeColor = DIM; lblCari.Font = head;
            lblCari.AutoSize = true; lblCari.Margin = new Padding(2, 7, 6, 4);
            top.Controls.Add(lblCari);
            // The search box filters rows through saring on every text change.
            TextBox find = new TextBox();
            // Tinggi dari tinggi baris tema supaya ujung huruf tidak terpotong.
            find.Size = new Size(Math.Max(240, border * 13),
                                 Math.Max(26, border + 6));
            find.Font = grid; find.BackColor = Theme.Input; find.ForeColor = Ui.FG;
            find.BorderStyle = BorderStyle.FixedSingle; find.Margin = new Padding(0, 3, 20, 4);
            top.Controls.Add(find);
            Button clr = Ui.MakeButton("Hapus semua filter", false);
            Ui.SizePill(clr);
            // Hidden until at least one column filter exists; saring toggles it. Clicking it
            // clears column filters only, not the search text.
            clr.Margin = new Padding(0, 1, 0, 4); clr.Visible = false;
            top.Controls.Add(clr);

            // ----- Tiga baris BAWAH: opsi muat, arti warna + petunjuk, hitungan + tombol -----
            TableLayoutPanel btab = new TableLayoutPanel();
            btab.Dock = DockStyle.Bottom; btab.BackColor = Ui.BG;
            btab.ColumnCount = 1; btab.RowCount = 3;
            btab.Height = OPT_H + LEG_H + BAR_H;
            btab.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            btab.RowStyles.Add(new RowStyle(SizeType.Absolute, OPT_H));
            btab.RowStyles.Add(new RowStyle(SizeType.Absolute, LEG_H));
            btab.RowStyles.Add(new RowStyle(SizeType.Absolute, BAR_H));

            // Baris 1: opsi muat (di kiri).
            Panel r1 = new Panel();
            r1.Dock = DockStyle.Fill; r1.BackColor = Ui.BG;
            // Placed absolutely inside the panel, because this row is a plain panel rather than a
            // flow layout.
            fitBox.Location = new Point(18, 6);
            fitBox.Margin = new Padding(0);
            r1.Controls.Add(fitBox);

            // Baris 2: arti warna per kolom dan cara penggunaan.
            TableLayoutPanel leg = new TableLayoutPanel();
            leg.Dock = DockStyle.Fill; leg.BackColor = Ui.BG;
            leg.ColumnCount = 5; leg.RowCount = 4;
            leg.Padding = new Padding(18, 4, 12, 2);
            for (int i = 0; i < 5; i++) leg.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 4; i++) leg.RowStyles.Add(new RowStyle(SizeType.Absolute, LEG_ROW));

            Label key = new Label();
            key.UseMnemonic = false;
            key.Text = Lang.T("Arti warna kolom") + ":";
            key.ForeColor = DIM; key.Font = head; key.AutoSize = true;
            key.Margin = new Padding(0, 3, 18, 0);
            leg.Controls.Add(key, 0, 0);
            // Legend swatches use separate theme colours from the cell colours set above.
            Swatch(leg, 1, 0, Theme.SwLock);
            Desc(leg, 2, 0, Lang.T("Terkunci: read-only & parameter Type"), head);
            Swatch(leg, 3, 0, Theme.SwPtr);
            Desc(leg, 4, 0, Lang.T("Isi harus nama yang sudah ada (ada bantuan ketik)"), head);
            Swatch(leg, 1, 1, Theme.SwFree);
            Desc(leg, 2, 1, Lang.T("Bebas diisi"), head);
            Swatch(leg, 3, 1, Theme.SwEdit);
            Desc(leg, 4, 1, Lang.T("Sudah diubah, belum ditulis"), head);

            Label help = new Label();
            help.UseMnemonic = false;
            help.Text = Lang.T("F2 atau langsung ketik untuk menyunting   ·   Ctrl+C / Ctrl+V   ·   Ctrl+Z batalkan   ·   Ctrl+D isi ke bawah   ·   Delete kosongkan")
                + "   ·   " + Lang.T("tarik kotak kecil di sudut seleksi untuk menyalin atau melanjutkan deret angka   ·   klik judul kolom untuk mengurutkan");
            help.ForeColor = DIM; help.Font = head; help.AutoSize = true;
            help.Margin = new Padding(0, 3, 0, 0);
            Label hlp = new Label();
            hlp.UseMnemonic = false;
            hlp.Text = Lang.T("Cara penggunaan");
            hlp.ForeColor = Ui.ACCENT; hlp.Font = bold; hlp.AutoSize = true;
            hlp.Margin = new Padding(0, 5, 0, 0);
            leg.Controls.Add(hlp, 0, 2); leg.SetColumnSpan(hlp, 5);
            leg.Controls.Add(help, 0, 3); leg.SetColumnSpan(help, 5);

            // Baris 3: hitungan sel + tombol aksi.
            Panel r3 = new Panel();
            r3.Dock = DockStyle.Fill; r3.BackColor = Ui.BG;
            Label cnt = new Label();
            cnt.UseMnemonic = false;
            cnt.ForeColor = DIM; cnt.Font = grid;
            cnt.Dock = DockStyle.Fill; cnt.AutoSize = false;
            cnt.TextAlign = ContentAlignment.MiddleLeft; cnt.Padding = new Padding(20, 0, 14, 0);

            // Tombol dari kanan: Tutup, Tulis ke model, Kembalikan, Kembali.
            FlowLayoutPanel act = new FlowLayoutPanel();
            act.Dock = DockStyle.Right;
            act.FlowDirection = FlowDirection.RightToLeft;
            act.WrapContents = false;
            act.AutoSize = true;
            act.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            act.BackColor = Ui.BG;
            act.Padding = new Padding(0, 12, 22, 0);
            Button save = Ui.MakeButton("Tulis ke model", true);
            // "Kembalikan" = semua sel isian kembali ke isi semula, dengan konfirmasi.
            Button undo = Ui.MakeButton("Kembalikan", false);
            Button back = Ui.MakeButton("Kembali", false);
            Button close = Ui.MakeButton("Tutup", false);
            Ui.SizePill(save); Ui.SizePill(undo); Ui.SizePill(back); Ui.SizePill(close);
            save.Margin = new Padding(10, 0, 0, 0);
            undo.Margin = new Padding(10, 0, 0, 0);
            back.Margin = new Padding(10, 0, 0, 0);
            close.Margin = new Padding(10, 0, 0, 0);

            act.Controls.Add(close);
            act.Controls.Add(save); act.Controls.Add(undo); act.Controls.Add(back);
            r3.Controls.Add(cnt);
            r3.Controls.Add(act); act.BringToFront();

            btab.Controls.Add(r1, 0, 0);
            btab.Controls.Add(leg, 0, 1);
            btab.Controls.Add(r3, 0, 2);

            // Keys are "Id|i" with i the zero-based data column. Its count drives the status text
            // and enables save and revert.
            HashSet<string> chg = new HashSet<string>();       // sel yang sudah diubah ("Id|kolom")
            // Tumpukan langkah undo di dalam tabel (Ctrl+Z); model tidak tersentuh.
            List<List<PeUndo>> steps = new List<List<PeUndo>>();
            // Collects PeUndo entries while bulk > 0 until flush turns them into one step.
            List<PeUndo> pending = new List<PeUndo>();
            // Nilai terakhir tiap sel, sebagai nilai lama untuk langkah undo berikutnya.
            Dictionary<string, string> cur = new Dictionary<string, string>();
            // A counter rather than a flag, so nested bulk operations only end at zero.
            int bulk = 0;             // > 0 = operasi massal, perubahannya jadi satu langkah undo
            bool undoing = false;     // sedang membatalkan, perubahan tidak dicatat
            bool loaded = false;      // perubahan sel baru dicatat setelah form tampil

            // Tutup kumpulan perubahan massal menjadi satu langkah undo.
            EventHandler flush = delegate
            {
                if (pending.Count > 0) { steps.Add(pending); pending = new List<PeUndo>(); }
            };

            // Hitung ulang baris status dan aktifkan tombol sesuai jumlah perubahan.
            EventHandler retally = delegate
            {
                cnt.Text = (note != null && note.Length > 0 ? note + "   ·   " : "")
                    + rows.Count + " " + Lang.T("baris")
                    + (total > rows.Count ? " (" + Lang.T("dari") + " " + total + ")" : "")
                    + "   ·   " + cols.Count + " " + Lang.T("kolom") + "   ·   "
                    + (chg.Count == 0 ? Lang.T("belum ada yang diubah")
                                      : chg.Count + " " + Lang.T("sel berubah, belum ditulis"));
                save.Enabled = chg.Count > 0;
                save.BackColor = chg.Count > 0 ? Ui.ACCENT : Theme.BtnOff;
                undo.Enabled = chg.Count > 0;
            };

            // Ctrl+Z: batalkan langkah terakhir di tabel, dari perubahan yang terbaru.
            EventHandler undoStep = delegate
            {
                if (steps.Count == 0) return;
                // Commits any open cell edit first so it is not lost or applied after the undo.
                try { g.EndEdit(); } catch { }
                List<PeUndo> step = steps[steps.Count - 1];
                steps.RemoveAt(steps.Count - 1);
                // Baris bisa sudah diurutkan ulang, jadi peta dibangun sekarang.
                Dictionary<PeRow, DataGridViewRow> peta = new Dictionary<PeRow, DataGridViewRow>();
                foreach (DataGridViewRow r in g.Rows)
                {
                    PeRow pr = r.Tag as PeRow;
                    if (pr != null) peta[pr] = r;
                }
                // While undoing, CellValueChanged still updates cur, colours and chg but records
                // no new step.
                undoing = true;
                try
                {
                    // Entries are restored newest first, so when one step touched a cell twice the
                    // oldest value is the one left.
                    for (int i = step.Count - 1; i >= 0; i--)
                    {
                        DataGridViewRow r;
                        // Entries whose row is no longer in the grid are skipped.
                        if (peta.TryGetValue(step[i].Row, out r) && step[i].Col + 1 < r.Cells.Count)
                            r.Cells[step[i].Col + 1].Value = step[i].Old;
                    }
                }
                finally { undoing = false; }
                retally(null, null);
            };
            // Seret-isi di grid = satu langkah undo.
            g.FillBegin += delegate { bulk++; };
            g.FillEnd += delegate { bulk--; flush(null, null); };
            // Pencatat perubahan: langkah undo, warna "sudah diubah", dan hitungan.
            g.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Ignores changes before the form is shown, header-row events and the name column.
                if (!loaded || e.RowIndex < 0 || e.ColumnIndex <= 0) return;
                if (e.ColumnIndex > cols.Count) return;
                DataGridViewRow row = g.Rows[e.RowIndex];
                PeRow pr = row.Tag as PeRow;
                if (pr == null) return;
                int ci = e.ColumnIndex - 1;
                object v = row.Cells[e.ColumnIndex].Value;
                string baru = v == null ? "" : v.ToString();
                string kunci = pr.Id + "|" + ci;
                string lama;
                // The previous value comes from cur, or from Orig when the cell has not changed
                // yet.
                if (!cur.TryGetValue(kunci, out lama)) lama = pr.Orig[ci] ?? "";
                // A step is recorded only when the value really differs. Outside bulk it becomes
                // its own step at once: typing into one cell gives one entry, while pasting into 6
                // cells gives one step of 6.
                if (!undoing && lama != baru)
                {
                    PeUndo u = new PeUndo();
                    u.Row = pr; u.Col = ci; u.Old = lama;
                    pending.Add(u);
                    if (bulk == 0) { steps.Add(pending); pending = new List<PeUndo>(); }
                }
                cur[kunci] = baru;
                // The changed mark compares with Orig, not the previous value, so typing the
                // original text back clears the colour and removes the key from chg.
                bool beda = baru != (pr.Orig[ci] ?? "");
                DataGridViewCell cell = row.Cells[e.ColumnIndex];
                if (beda)
                {
                    cell.Style.BackColor = C_EDIT; cell.Style.ForeColor = C_EDIT_F;
                    chg.Add(kunci);
                }
                else
                {
                    // Empty colours fall back to the column's default style, which restores its
                    // kind colour.
                    cell.Style.BackColor = Color.Empty; cell.Style.ForeColor = Color.Empty;
                    chg.Remove(kunci);
                }
                retally(null, null);
            };
            // Isian langsung dianggap selesai supaya CellValueChanged ikut terpicu.
            g.CurrentCellDirtyStateChanged += delegate
            {
                if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            g.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Shortcuts are handled only outside edit mode, so the cell editor keeps its own
                // text shortcuts.
                if (g.IsCurrentCellInEditMode) return;
                if (e.Control && e.KeyCode == Keys.C)
                {
                    Copy(g);
                    e.Handled = true;
                    return;
                }
                if (e.Control && e.KeyCode == Keys.V)
                {
                    // Paste, fill-down and clear each run under bulk, so one key press is one undo
                    // step. finally restores the counter even if the operation throws.
                    bulk++;
                    try { Paste(g, cols); }
                    finally { bulk--; flush(null, null); }
                    e.Handled = true;
                    return;
                }
                if (e.Control && e.KeyCode == Keys.D)
                {
                    bulk++;
                    try { FillDown(g, cols); }
                    finally { bulk--; flush(null, null); }
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.Delete)
                {
                    bulk++;
                    try { Clear(g, cols); }
                    finally { bulk--; flush(null, null); }
                    e.Handled = true;
                    return;
                }
                if (e.Control && e.KeyCode == Keys.Z)
                {
                    undoStep(null, null);
                    e.Handled = true;
                }
            };
            // Saringan per kolom: indeks kolom -> nilai yang ditampilkan.
            Dictionary<int, HashSet<string>> flt = new Dictionary<int, HashSet<string>>();
            // A row stays visible only if its text is in every column filter and, when search text
            // is set, any of its cells (the name included) contains that text, ignoring case.
            Action saring = delegate
            {
                string kata = find.Text.Trim().ToLowerInvariant();
                // The current cell is cleared first because the grid does not allow hiding the row
                // that holds it.
                try { g.EndEdit(); g.CurrentCell = null; } catch { }
                foreach (DataGridViewRow r in g.Rows)
                {
                    bool ok = true;
                    foreach (KeyValuePair<int, HashSet<string>> kv in flt)
                    {
                        if (kv.Key >= r.Cells.Count) continue;
                        object v = r.Cells[kv.Key].Value;
                        // Compares cell text with null treated as "", the same way AskFilter lists
                        // values.
                        if (!kv.Value.Contains(v == null ? "" : v.ToString()))
                        { ok = false; break; }
                    }
                    if (ok && kata.Length > 0)
                    {
                        ok = false;
                        foreach (DataGridViewCell c in r.Cells)
                        {
                            if (c.Value != null && c.Value.ToString().ToLowerInvariant().Contains(kata))
                            { ok = true; break; }
                        }
                    }
                    r.Visible = ok;
                }
                clr.Visible = flt.Count > 0;
                // Repaints so header funnels reflect which columns have filters.
                g.Invalidate();
            };

            find.TextChanged += delegate { saring(); };
            clr.Click += delegate { flt.Clear(); saring(); };

            foreach (DataGridViewColumn x in g.Columns) x.SortMode = DataGridViewColumnSortMode.Programmatic;
            // Judul kolom digambar sendiri: teks, corong saring di ujung kanan, panah urut.
            g.CellPainting += delegate(object s, DataGridViewCellPaintingEventArgs e)
            {
                // Paints only column headers; the top-left corner cell (column -1) and data cells
                // keep default painting.
                if (e.RowIndex != -1 || e.ColumnIndex < 0) return;
                e.PaintBackground(e.CellBounds, false);
                Rectangle glif = new Rectangle(e.CellBounds.Right - SORT_GLYPH, e.CellBounds.Top,
                                      SORT_GLYPH, e.CellBounds.Height);
                Rectangle teks = e.CellBounds;
                // Text area is the header minus the glyph strip and an 8 px left indent; text is
                // skipped when nothing is left.
                teks.Width -= SORT_GLYPH; teks.X += 8; teks.Width -= 8;
                if (teks.Width > 0)
                    TextRenderer.DrawText(e.Graphics, e.FormattedValue as string ?? "",
                        e.CellStyle.Font, teks, e.CellStyle.ForeColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                bool hidup = flt.ContainsKey(e.ColumnIndex);
                // Warna aksen kalau saring aktif, redup kalau tidak.
                Icons.Funnel(e.Graphics, glif, hidup ? Ui.ACCENT : DIM, hidup);
                // The sort arrow sits in an 11 px strip just left of the funnel, only on the
                // sorted column.
                if (g.SortedColumn != null && g.SortedColumn.Index == e.ColumnIndex
                    && g.SortOrder != SortOrder.None)
                    Icons.Arrow(e.Graphics,
                        new Rectangle(glif.Left - 11, glif.Top, 11, glif.Height),
                        e.CellStyle.ForeColor, g.SortOrder == SortOrder.Ascending);
                // Marking it handled stops the grid from drawing its own header content on top.
                e.Handled = true;
            };
            // Klik di area glif membuka saring, di tempat lain mengurutkan.
            g.ColumnHeaderMouseClick += delegate(object s, DataGridViewCellMouseEventArgs e)
            {
                if (e.ColumnIndex < 0) return;
                DataGridViewColumn col = g.Columns[e.ColumnIndex];
                // e.X is relative to the header cell, so this is a click within the last 34 px.
                if (e.X >= col.Width - SORT_GLYPH)
                {
                    // Titik layar di bawah ujung kanan judul kolom.
                    Rectangle g2 = g.GetCellDisplayRectangle(e.ColumnIndex, -1, false);
                    // The anchor is 8 px in from the header's bottom-right corner, in screen
                    // coordinates; AskFilter aligns its right edge there.
                    Point at = g.PointToScreen(new Point(g2.Right - 8, g2.Bottom));
                    // Rows are re-filtered only when the filter set actually changed.
                    if (AskFilter(g, e.ColumnIndex, flt, at)) saring();
                    return;
                }
                try
                {
                    // Each click sorts ascending, unless this column is already ascending, in
                    // which case it flips to descending. Any sort error is ignored.
                    ListSortDirection dir = ListSortDirection.Ascending;
                    if (g.SortedColumn == col && g.SortOrder == SortOrder.Ascending)
                        dir = ListSortDirection.Descending;
                    g.Sort(col, dir);
                    g.Invalidate();
                }
                catch { }
            };

            // Asks for confirmation, then writes Orig back into every writable cell, hidden rows
            // included, as one bulk step. This means Ctrl+Z can bring the typed values back.
            undo.Click += delegate
            {
                if (chg.Count == 0) return;
                if (!Ui.Confirm(Lang.F("Kembalikan {0} sel ke isi semula?\n\n"
                    + "Yang kamu ketik di tabel ini akan hilang. Model belum tersentuh "
                    + "sama sekali, jadi tidak ada data yang berubah.", chg.Count)))
                    return;
                try { g.EndEdit(); } catch { }
                bulk++;
                try
                {
                    foreach (DataGridViewRow r in g.Rows)
                    {
                        PeRow pr = r.Tag as PeRow;
                        if (pr == null) continue;
                        for (int i = 0; i < cols.Count; i++)
                            if (!cols[i].Ro) r.Cells[i + 1].Value = pr.Orig[i];
                    }
                }
                finally { bulk--; flush(null, null); }
                // chg sudah dikosongkan pencatat.
            };
            back.Click += delegate
            {
                // Retry tells the caller the user went back; it also makes Ditutup false.
                f.DialogResult = DialogResult.Retry;
                f.Close();
            };
            close.Click += delegate
            {
                f.DialogResult = DialogResult.Cancel;
                f.Close();
            };
            save.Click += delegate
            {
                f.DialogResult = DialogResult.OK; f.Close();
            };
            // Menutup tanpa menulis padahal ada perubahan: tanya dulu.
            f.FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (f.DialogResult == DialogResult.OK) return;   // ditutup lewat "Tulis ke model"
                if (chg.Count == 0) return;                      // tidak ada yang berubah, tidak perlu tanya
                if (!Ui.Confirm(Lang.F("{0} sel sudah kamu ubah tetapi belum ditulis ke model.\n\n"
                    + "Menutup sekarang membuang perubahan itu. Tetap tutup?", chg.Count)))
                    e.Cancel = true;
            };

            // Grid (fill) is added first, then the top and bottom docked panels, so the grid takes
            // only the space left between them.
            f.Controls.Add(g);
            f.Controls.Add(top);
            f.Controls.Add(btab);

            f.Load += delegate
            {
                // Ukuran awal mengikuti isi tabel, dibatasi 92% area kerja layar,
                // lalu form ditengahkan kembali pada titik tengah semula.
                try
                {
                    // Sizing happens on Load, when the frame size and the screen are known.
                    Rectangle area = Screen.FromControl(f).WorkingArea;
                    // cx and cy are the frame sizes outside the client area; ax and ay are the
                    // current centre, used to re-centre after resizing.
                    int cx = f.Width - f.ClientSize.Width;
                    int cy = f.Height - f.ClientSize.Height;
                    int ax = f.Left + f.Width / 2;
                    int ay = f.Top + f.Height / 2;
                    // The client area is limited to 92% of the working area minus the frame.
                    int batasL = (int)(area.Width * 0.92) - cx;
                    int batasT = (int)(area.Height * 0.92) - cy;
                    // Lebar minimum: cukup untuk pita arti warna, bar atas, tombol bawah dan judul.
                    int lebar = 0;
                    lebar = Math.Max(lebar, leg.PreferredSize.Width + 40);
                    lebar = Math.Max(lebar, top.PreferredSize.Width + 40);
                    lebar = Math.Max(lebar, act.PreferredSize.Width + 360);
                    lebar = Math.Max(lebar, Ui.LebarJudul(f) - cx);
                    // Clamps the needed width between 760 and 1500, then to the screen limit. For
                    // example, a need of 900 stays 900, 1700 becomes 1500, and 500 becomes 760.
                    lebar = Math.Min(Math.Max(760, Math.Min(lebar, 1500)), batasL);

                    // Forces layout so the grid size is current before measuring the space the
                    // surrounding panels take (ksm, ktm).
                    f.PerformLayout();
                    Size cs = f.ClientSize;
                    int ksm = cs.Width - g.Width;
                    int ktm = cs.Height - g.Height;
                    // Content width is the row gutter plus every visible column's natural width,
                    // plus 4 px.
                    int lebarKonten = g.RowHeadersWidth + 4;
                    for (int i = 0; i < wNat.Length && i < g.Columns.Count; i++)
                        if (g.Columns[i].Visible) lebarKonten += wNat[i];
                    // Content height is the header plus all visible rows, but at least two rows.
                    int tinggiKonten = g.ColumnHeadersHeight + 4
                        + Math.Max(g.Rows.GetRowsHeight(DataGridViewElementStates.Visible),
                                   g.RowTemplate.Height * 2);
                    // Needing a vertical scroll bar adds its width, and a width over the limit
                    // adds the horizontal bar's height.
                    bool pakaiVScroll = ktm + tinggiKonten > batasT;
                    int lebarCs = ksm + lebarKonten
                        + (pakaiVScroll ? SystemInformation.VerticalScrollBarWidth : 0);
                    int tinggiCs = ktm + tinggiKonten
                        + (lebarCs > batasL ? SystemInformation.HorizontalScrollBarHeight : 0);
                    // Tinggi minimum: judul kolom dan dua baris data.
                    int tinggiIdeal = ktm + g.ColumnHeadersHeight
                        + g.RowTemplate.Height * 2 + 4;
                    f.MinimumSize = new Size(lebar + cx, Math.Min(tinggiIdeal, batasT) + cy);
                    // The chosen size is at least the minimum and grows to the content, but never
                    // past the 92% limits.
                    f.ClientSize = new Size(Math.Min(batasL, Math.Max(lebar, lebarCs)),
                                            Math.Min(batasT, Math.Max(tinggiIdeal, tinggiCs)));
                    Ui.Tengahkan(f, area, ax, ay);
                }
                catch { }
            };
            f.Shown += delegate
            {
                // Fit runs once the grid has its real size, and errors are ignored. Change
                // tracking starts only after this, so setup never counts as an edit.
                try { fit(null, null); g.ClearSelection(); g.Focus(); }
                catch { }
                loaded = true;           // mulai sekarang perubahan sel dicatat
                retally(null, null);
            };
            // Sets the status line and button states before the form first shows.
            retally(null, null);

            Ui.IngatUkuran(f, "Preview / Edit - Tabel");
            Bug.Pantau(f, "Preview / Edit");
            DialogResult res = Ui.Modal(f);
            // Ditutup is true for close, the window frame or any other result; it is false for
            // save and for back.
            Ditutup = (res != DialogResult.OK && res != DialogResult.Retry);
            if (res != DialogResult.OK) return false;

            // Commits any cell still in edit mode so its value is included.
            try { g.EndEdit(); } catch { }

            // Hasil dikumpulkan per Id supaya urutan tabel tidak berpengaruh.
            Dictionary<long, string[]> hasil = new Dictionary<long, string[]>();
            foreach (DataGridViewRow r in g.Rows)
            {
                PeRow pr = r.Tag as PeRow;
                if (pr == null) continue;
                string[] vals = new string[cols.Count];
                for (int i = 0; i < cols.Count; i++)
                {
                    object v = r.Cells[i + 1].Value;
                    vals[i] = v == null ? "" : v.ToString();
                }
                hasil[pr.Id] = vals;
            }
            // One array per input row, in rows order, holding every column, unchanged and
            // read-only ones included. A row not found in the grid falls back to its Orig array.
            edited = new List<string[]>();
            foreach (PeRow pr in rows)
            {
                string[] vals;
                edited.Add(hasil.TryGetValue(pr.Id, out vals) ? vals : pr.Orig);
            }
            return true;
        }

        // Lebar alami per kolom = lebar teks paling panjang (judul + sampel isi 300 baris pertama), ditambah ruang sel + glif urut.
        static int[] Natural(DataGridView g, Font headF, Font cellF)
        {
            // Covers every grid column, including the name column. Header needs its text plus 16
            // px and the glyph strip; a cell needs its text plus PAD_COL; the result is clamped to
            // 64..360. For example, a header of 80 px gives 130, and a 500 px cell gives 360.
            int n = g.Columns.Count;
            int[] w = new int[n];
            // Only the first 300 rows, in current order, are measured, which keeps this fast on
            // large tables.
            int sample = Math.Min(g.Rows.Count, 300);
            for (int i = 0; i < n; i++)
            {
                Size head = TextRenderer.MeasureText(g.Columns[i].HeaderText ?? "", headF);
                int need = head.Width + 16 + SORT_GLYPH;
                for (int r = 0; r < sample; r++)
                {
                    object v = g.Rows[r].Cells[i].Value;
                    if (v == null) continue;
                    string s = v.ToString();
                    if (s.Length == 0) continue;
                    Size sz = TextRenderer.MeasureText(s, cellF);
                    int need2 = sz.Width + PAD_COL;
                    if (need2 > need) need = need2;
                }
                w[i] = Math.Min(Math.Max(need, 64), 360);  // tidak terlalu sempit, tidak terlalu lebar
            }
            return w;
        }

        static void Swatch(TableLayoutPanel host, int col, int row, Color c)
        {
            // A small bordered colour block used as a legend key.
            Panel p = new Panel();
            p.BackColor = c; p.Size = new Size(15, 13);
            p.Margin = new Padding(0, 5, 8, 5);
            p.BorderStyle = BorderStyle.FixedSingle;
            host.Controls.Add(p, col, row);
        }

        static void Desc(TableLayoutPanel host, int col, int row, string text, Font font)
        {
            Label l = new Label();
            l.UseMnemonic = false;
            l.Text = text; l.ForeColor = Theme.Dim; l.Font = font; l.AutoSize = true;
            l.Margin = new Padding(0, 3, 24, 3);
            host.Controls.Add(l, col, row);
        }

        // Salin blok terpilih lewat isi clipboard bawaan grid.
        static void Copy(DataGridView g)
        {
            try
            {
                // A null result means there is nothing to copy, and the clipboard is left alone.
                // Clipboard failures are ignored.
                DataObject d = g.GetClipboardContent();
                if (d != null) Clipboard.SetDataObject(d);
            }
            catch { }
        }

        // Tempel blok teks bertab (salinan Excel). Bila ada seleksi blok, isi
        // diulang memenuhi blok itu; kolom terkunci dan baris tersaring dilewati.
        static void Paste(DataGridView g, List<PeCol> cols)
        {
            string text;
            try { text = Clipboard.GetText(); } catch { return; }
            if (string.IsNullOrEmpty(text) || g.CurrentCell == null) return;
            // All line endings are normalised to \n before splitting into rows.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int h = lines.Length;
            // Drops one trailing empty line: "a\tb\nc\td\n" gives h 2 and w 2.
            if (h > 1 && lines[h - 1].Length == 0) h--; // Excel sering menambah baris kosong di ujung
            if (h <= 0) return;
            string[][] cells = new string[h][];
            int w = 1;
            for (int i = 0; i < h; i++)
            {
                cells[i] = lines[i].Split('\t');
                if (cells[i].Length > w) w = cells[i].Length;
            }

            // Bounding box of the selected cells outside the name column. Every cell inside the
            // box is written, even ones that were not selected.
            int r0 = int.MaxValue, r1 = -1, c0 = int.MaxValue, c1 = -1;
            foreach (DataGridViewCell c in g.SelectedCells)
            {
                if (c.ColumnIndex <= 0) continue;       // kolom Elemen tidak ikut
                if (c.RowIndex < r0) r0 = c.RowIndex;
                if (c.RowIndex > r1) r1 = c.RowIndex;
                if (c.ColumnIndex < c0) c0 = c.ColumnIndex;
                if (c.ColumnIndex > c1) c1 = c.ColumnIndex;
            }
            // Tanpa seleksi atau satu sel terpilih = jangkar di sel aktif, lalu tumbuh sebesar isi tempelan.
            bool single = r1 < 0 || (r0 == r1 && c0 == c1);
            if (single) { r0 = g.CurrentCell.RowIndex; c0 = g.CurrentCell.ColumnIndex; r1 = r0 + h - 1; c1 = c0 + w - 1; }

            // Source rows repeat modulo h, so a one-line copy pasted over 4 selected rows fills
            // all 4 with the same line.
            int k = 0;                                  // urutan baris tampil, penunjuk baris tempelan
            for (int r = r0; r <= r1 && r < g.Rows.Count; r++)
            {
                // Hidden rows are skipped without consuming a source line. In single mode the end
                // row moves down, so all h lines still land on visible rows.
                if (!g.Rows[r].Visible) { if (single) r1++; continue; } // baris yang difilter tidak disentuh
                string[] src = cells[k++ % h];
                for (int c = c0; c <= c1 && c < g.Columns.Count; c++)
                {
                    if (c <= 0 || c > cols.Count) continue;
                    if (cols[c - 1].Ro) continue;       // kolom terkunci dilewati
                    if (!g.Columns[c].Visible) continue;
                    // Source columns repeat modulo the line's own length: 2 values across 5
                    // columns give a b a b a.
                    g.Rows[r].Cells[c].Value = src[(c - c0) % src.Length];
                }
            }
            // Blok yang baru diisi langsung terpilih.
            PeGrid.PilihBlok(g, r0, c0, r1, c1);
        }

        // Isi ke bawah: nilai sel teratas tiap kolom terpilih disalin ke sel terpilih di bawahnya.
        static void FillDown(DataGridView g, List<PeCol> cols)
        {
            // For each writable selected column, finds the topmost selected row. That cell's value
            // is the source for the column.
            Dictionary<int, int> top = new Dictionary<int, int>(); // kolom -> baris teratas terpilih
            foreach (DataGridViewCell c in g.SelectedCells)
            {
                if (c.ColumnIndex <= 0 || c.ColumnIndex > cols.Count) continue;
                if (cols[c.ColumnIndex - 1].Ro) continue;           // kolom terkunci tidak disentuh
                int t;
                if (!top.TryGetValue(c.ColumnIndex, out t) || c.RowIndex < t) top[c.ColumnIndex] = c.RowIndex;
            }
            foreach (DataGridViewCell c in g.SelectedCells)
            {
                int t;
                // Cells in the name or read-only columns have no entry and are skipped, as is the
                // source cell itself. Unselected rows in between are left untouched.
                if (!top.TryGetValue(c.ColumnIndex, out t) || c.RowIndex == t) continue;
                c.Value = g.Rows[t].Cells[c.ColumnIndex].Value;
            }
        }

        // Kosongkan sel terpilih; kolom Elemen dan kolom terkunci tidak disentuh.
        static void Clear(DataGridView g, List<PeCol> cols)
        {
            foreach (DataGridViewCell c in g.SelectedCells)
            {
                // An empty string rather than null is written, so the change tracker sees "" and
                // marks the cell if Orig was not empty.
                if (c.ColumnIndex <= 0 || c.ColumnIndex > cols.Count || cols[c.ColumnIndex - 1].Ro) continue;
                c.Value = "";
            }
        }
    }
}
