/*
 * Holds the sheet-reordering logic and the grid used to drag sheets into a new order. SheetOrder's
 * static helpers work on plain strings and index arrays. They sort indices the way the Project
 * Browser does, split off number prefixes, find a temporary prefix that clashes with none in use,
 * and move a block of rows to a gap as an index permutation. SoGrid is a DataGridView that keeps a
 * multi-row selection intact so it can be dragged. During a drag it raises Mulai once, then Geser
 * on each mouse move, then either Lepas on mouse up or Batal on Escape or lost capture. It also
 * starts in-place editing on double-click or F2 and can render chosen rows into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel
{
    /// <summary>Logika pengurutan sheet.</summary>
    internal static class SheetOrder
    {
        public const string ALL = "(semua sheet)";
        public const string TANPA_SKEMA = "(tanpa susunan - urut nomor sheet saja)";

        /// <summary>Ringkas daftar untuk ditampilkan di kolom (banyak view -> singkat).</summary>
        public static string RingkasIsi(List<string> nama, string kosong)
        {
            // Null or empty input gives kosong, or "" when kosong is also null.
            if (nama == null || nama.Count == 0) return kosong ?? "";
            int batas = Math.Min(3, nama.Count);
            string txt = string.Join(", ", nama.Take(batas).ToArray());
            // At most three names are shown, with the rest as a count: five names a..e give "a, b,
            // c, +2", which is then wrapped with the total of 5.
            if (nama.Count > batas) txt += ", +" + (nama.Count - batas);
            return Lang.F("{0} view: {1}", nama.Count, txt);
        }

        /// <summary>Indeks sheet terurut seperti Project Browser: folder, lalu nilai (dibalik bila
        /// turun), lalu nomor sheet, semuanya dengan NaturalComparer; sisanya stabil menurut indeks.</summary>
        public static int[] UrutBrowser(IList<string> folder, IList<string> nilai, IList<string> nomor, bool turun)
        {
            // The length comes from nomor alone; folder and nilai may be shorter or null, because
            // Ambil reads missing entries as "".
            int n = nomor == null ? 0 : nomor.Count;
            var urut = new int[n];
            for (int i = 0; i < n; i++) urut[i] = i;
            var nc = new NaturalComparer();
            // Array.Sort is not stable, so the last tie-break on the original index keeps equal
            // rows in their input order.
            Array.Sort(urut, (a, b) =>
            {
                int c = nc.Compare(Ambil(folder, a), Ambil(folder, b));
                if (c != 0) return c;
                c = nc.Compare(Ambil(nilai, a), Ambil(nilai, b));
                // Only the value key is reversed when turun is set; folder and sheet number always
                // stay ascending.
                if (c != 0) return turun ? -c : c;
                c = nc.Compare(Ambil(nomor, a), Ambil(nomor, b));
                if (c != 0) return c;
                return a.CompareTo(b);
            });
            return urut;
        }
        private static string Ambil(IList<string> l, int i)
        {
            return l == null || i < 0 || i >= l.Count || l[i] == null ? "" : l[i];
        }

        /// <summary>Nomor sheet seperti ditampilkan di Project Browser. "" bila sheet invalid.</summary>
        public static string NoOf(ViewSheet s)
        {
            // Any exception while reading SheetNumber gives "", so a sheet that can't be read
            // sorts as if it had an empty number.
            try { return s.SheetNumber ?? ""; } catch { return ""; }
        }

        /// <summary>Bagian nomor sheet sebelum kelompok digit TERAKHIR. "1234-01"→"1234-", "A-101"→"A-",
        /// "S-001"→"S-", "101"→"", "A1-01"→"A1-".</summary>
        public static string Prefix(string no)
        {
            if (string.IsNullOrEmpty(no)) return "";
            // The scan skips trailing non-digits first, so "A-101b" stops at the last '1', walks
            // back over "101" and returns "A-".
            int i = no.Length - 1; while (i >= 0 && !char.IsDigit(no[i])) i--;
            // A number with no digits is its own prefix, e.g. "COVER" gives "COVER".
            if (i < 0) return no;                 // tidak ada digit sama sekali
            int mulai = i; while (mulai > 0 && char.IsDigit(no[mulai - 1])) mulai--;
            return no.Substring(0, mulai);
        }

        /// <summary>Daftar prefix unik dari nomor-nomor sheet, terurut.</summary>
        public static List<string> Prefixes(IEnumerable<string> numbers)
        {
            var hasil = new List<string>();
            foreach (string no in numbers)
            {
                string p = Prefix(no);
                // Empty prefixes from all-digit numbers such as "101" are dropped. The duplicate
                // check is case-sensitive, while the sort below ignores case.
                if (p.Length > 0 && !hasil.Contains(p)) hasil.Add(p);
            }
            hasil.Sort(StringComparer.OrdinalIgnoreCase);
            return hasil;
        }

        /// <summary>Prefix sementara yang tidak bertubrukan (dgn prefix apa pun yg ada).</summary>
        public static string TempPrefix(IEnumerable<string> taken)
        {
            var ada = new List<string>();
            foreach (string s in taken) if (!string.IsNullOrEmpty(s)) ada.Add(s);
            string p = "ZZ-";
            // Each round tests whether any existing string starts with the candidate, ignoring
            // case, and adds a leading Z on a clash: "ZZ-", "ZZZ-", and so on. After 64 rounds the
            // last candidate is returned as it is.
            for (int g = 0; g < 64; g++)
            {
                bool bent = false;
                foreach (string x in ada)
                    if (x.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { bent = true; break; }
                if (!bent) return p;
                p = "Z" + p;
            }
            return p;
        }

        /// <summary>Normalisasi pilihan blok: unik, terurut, buang yang di luar 0..n-1.</summary>
        public static List<int> Blok(int n, IEnumerable<int> blok)
        {
            var s = new List<int>();
            if (blok != null)
                foreach (int b in blok)
                    if (b >= 0 && b < n && !s.Contains(b)) s.Add(b);
            s.Sort();
            return s;
        }

        /// <summary>Pindahkan blok ke celah 0..n; tuju = indeks awal blok sesudah dipindah.</summary>
        public static int[] Geser(int n, IEnumerable<int> blok, int celah, out int tuju)
        {
            List<int> b = Blok(n, blok);
            var u = new List<int>();
            for (int i = 0; i < n; i++) u.Add(i);
            // With nothing to move, tuju reports the original start of the block, or 0 for an
            // empty block.
            tuju = b.Count > 0 ? b[0] : 0;
            // An empty block or a negative gap leaves the order unchanged; a gap past the end is
            // clamped to n, meaning the end of the list.
            if (b.Count == 0 || celah < 0) return u.ToArray();
            celah = Math.Min(n, celah);
            int di = 0;                            // jumlah anggota blok di dpn celah -> jadi penggeser
            foreach (int x in b) if (x < celah) di++;
            foreach (int x in b) u.Remove(x);
            // Example with n=5, block {1,2} and gap 4: di=2, removal leaves [0,3,4], tuju=2,
            // result [0,3,1,2,4]. A split block such as {0,3} with gap 2 becomes contiguous:
            // [1,0,3,2,4].
            tuju = celah - di; u.InsertRange(tuju, b);
            return u.ToArray();
        }

        /// <summary>Urutan tidak berubah (semua sheet utuh).</summary>
        public static bool Diam(int[] urut)
        {
            // Null counts as unchanged.
            if (urut == null) return true;
            for (int i = 0; i < urut.Length; i++) if (urut[i] != i) return false;
            return true;
        }
    }

    /// <summary>DataGridView dgn seleksi banyak-baris: klik pada baris yang sudah dipilih lalu
    /// TARIK = seret blok. Event mengirim koordinat klien grid.</summary>
    internal sealed class SoGrid : System.Windows.Forms.DataGridView
    {
        /// <summary>
        /// Mulai gets the original press point, not the point where the drag threshold was crossed.
        /// </summary>
        public event Action<System.Drawing.Point> Mulai, Geser, Lepas;
        public event Action Batal;

        /// <summary>
        /// Press point used to measure the drag threshold.
        /// </summary>
        private System.Drawing.Point _tekan;
        /// <summary>
        /// _siap means a single left click on a cell may still become a drag; _tarik means a drag
        /// is under way.
        /// </summary>
        private bool _siap, _tarik;
        /// <summary>
        /// Row and column of a click held back on an already selected row; -1 means none is held.
        /// </summary>
        private int _kempis = -1, _kempisKolom;

        public SoGrid() { DoubleBuffered = true; }

        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            // Klik tanpa modifier pada baris terpilih (seleksi > 1 baris) ditahan agar seleksi tetap
            // utuh untuk diseret; bila tidak jadi diseret, OnMouseUp memilih baris itu saja.
            _siap = false; _tarik = false; _kempis = -1;
            var hit = HitTest(e.X, e.Y);
            bool baris = e.Button == System.Windows.Forms.MouseButtons.Left
                && hit.Type == System.Windows.Forms.DataGridViewHitTestType.Cell && hit.RowIndex >= 0;
            bool mulus = (System.Windows.Forms.Control.ModifierKeys
                & (System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Control)) == 0;
            // Skipping base here keeps the whole selection; Focus is called by hand because base
            // would normally take focus.
            if (baris && e.Clicks == 1 && mulus && !IsCurrentCellInEditMode && SelectedRows.Count > 1
                && Rows[hit.RowIndex].Selected)
            {
                _kempis = hit.RowIndex; _kempisKolom = hit.ColumnIndex;
                Focus();
            }
            else base.OnMouseDown(e);
            // Any single left click on a cell arms a possible drag, whether or not the click was
            // held back.
            if (baris && e.Clicks == 1) { _siap = true; _tekan = e.Location; }
        }

        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            // While dragging, moves never reach base, so the grid does not extend the selection
            // under the pointer.
            if (_tarik) { if (Geser != null) Geser(e.Location); return; }
            if (_siap && (e.Button & System.Windows.Forms.MouseButtons.Left) == System.Windows.Forms.MouseButtons.Left)
            {
                var drag = System.Windows.Forms.SystemInformation.DragSize;
                // The drag starts once the pointer moves more than half the system drag size on
                // either axis.
                if (Math.Abs(e.X - _tekan.X) > drag.Width / 2
                    || Math.Abs(e.Y - _tekan.Y) > drag.Height / 2)
                {
                    // Once a drag starts, the held-back click must not later collapse the
                    // selection to one row.
                    _tarik = true; _kempis = -1;
                    if (Mulai != null) Mulai(_tekan);
                    if (Geser != null) Geser(e.Location);
                }
                // Returning even below the threshold keeps base from changing the selection while
                // a drag is armed.
                return;
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            // State is copied and cleared before base.OnMouseUp and Lepas run, so the next press
            // starts clean.
            bool tarik = _tarik; int kempis = _kempis, kKempis = _kempisKolom;
            _siap = false; _tarik = false; _kempis = -1;
            base.OnMouseUp(e);
            if (tarik) { if (Lepas != null) Lepas(e.Location); return; }
            // The held-back click is applied only when no drag took place; the bounds are checked
            // again because the grid can change between press and release.
            if (kempis >= 0 && kempis < Rows.Count && kKempis >= 0 && kKempis < Columns.Count)
            {
                CurrentCell = Rows[kempis].Cells[kKempis];
                ClearSelection(); Rows[kempis].Selected = true;
            }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);           // ALT+TAB/jendela hilang: tanpa MouseUp
            if (!_tarik || !IsHandleCreated) return;
            // Ditunda: batalkan seret hanya bila grid memang tidak lagi memegang capture.
            BeginInvoke(new System.Windows.Forms.MethodInvoker(() => {
                if (_tarik && !Capture) BatalTarik(); }));
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg,
                                              System.Windows.Forms.Keys keyData)
        {
            // Escape during a drag is consumed here and cancels the drag instead of reaching the
            // grid.
            if (_tarik && keyData == System.Windows.Forms.Keys.Escape) { BatalTarik(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void BatalTarik()
        {
            // This guard keeps Batal to at most once per drag, even if Escape and loss of capture
            // both happen.
            if (!_tarik) return;
            _tarik = false; _siap = false; _kempis = -1;
            if (Batal != null) Batal();
        }

        // Sunting langsung: double-click sel / F2. F2 pada kolom read-only pindah ke kolom
        // pertama yang terlihat dan bisa disunting.

        protected override void OnCellMouseDoubleClick(System.Windows.Forms.DataGridViewCellMouseEventArgs e)
        {
            base.OnCellMouseDoubleClick(e);
            // A double-click only starts an edit on an editable column; it never jumps to another
            // column.
            if (e.Button == System.Windows.Forms.MouseButtons.Left) Sunting(e.RowIndex, e.ColumnIndex, false);
        }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.F2
                && e.Modifiers == System.Windows.Forms.Keys.None
                && CurrentCell != null && !IsCurrentCellInEditMode)
            {
                Sunting(CurrentCell.RowIndex, CurrentCell.ColumnIndex, true);
                e.Handled = true; return;
            }
            base.OnKeyDown(e);
        }

        private void Sunting(int baris, int kolom, bool geserKeBisa)
        {
            // Header clicks give negative indices and are ignored here.
            if (baris < 0 || kolom < 0 || baris >= Rows.Count || kolom >= Columns.Count) return;
            if (IsCurrentCellInEditMode) return;
            if (Columns[kolom].ReadOnly)
            {
                if (!geserKeBisa) return;
                // F2 on a read-only column moves to the first visible editable column in
                // collection order, which can differ from display order.
                kolom = -1;
                for (int k = 0; k < Columns.Count; k++)
                    if (Columns[k].Visible && !Columns[k].ReadOnly) { kolom = k; break; }
                if (kolom < 0) return;
            }
            // Any exception while moving the current cell or starting the edit is ignored.
            try
            {
                if (CurrentCell == null || CurrentCell.RowIndex != baris || CurrentCell.ColumnIndex != kolom)
                    CurrentCell = Rows[baris].Cells[kolom];
                BeginEdit(true);
            }
            catch { }
        }

        /// <summary>Tangkapan layar baris-baris yang diminta saja, dipotong di header &amp; tepi terlihat.
        /// yAtas = y baris pertama dalam koordinat klien grid. null bila tak bisa.</summary>
        internal System.Drawing.Bitmap Potret(IList<int> baris, out int yAtas)
        {
            yAtas = 0;
            if (baris == null || Width <= 0 || Height <= 0) return null;
            int header = ColumnHeadersVisible ? ColumnHeadersHeight : 0;
            var area = new System.Drawing.Rectangle(0, header, ClientSize.Width,
                Math.Max(0, ClientSize.Height - header));
            var bagian = new System.Collections.Generic.List<System.Drawing.Rectangle>();
            foreach (int i in baris)
            {
                if (i < 0 || i >= Rows.Count) continue;
                // The visible part of each row is cut to the area below the header; rows scrolled
                // out of view give an empty rectangle and are skipped.
                var tb = GetRowDisplayRectangle(i, true);
                var potongan = System.Drawing.Rectangle.Intersect(tb, area);   // potong ke area di bawah header
                if (potongan.Width > 0 && potongan.Height > 0) bagian.Add(potongan);
            }
            if (bagian.Count == 0) return null;
            int lebar = 0, tinggi = 0;
            // Rows are stacked without gaps: rows at y 40–60 and 100–120 give a bitmap 40 pixels
            // tall, with the second row drawn at y 20. Width is the largest right edge, so the
            // horizontal position is kept.
            foreach (var potongan in bagian) { lebar = Math.Max(lebar, potongan.Right); tinggi += potongan.Height; }
            // yAtas follows the order of the baris list, so it is the top of the first listed
            // visible row, not always the highest one.
            yAtas = bagian[0].Top;
            try
            {
                var bmp = new System.Drawing.Bitmap(lebar, tinggi);
                // The whole control is rendered once, then each row strip is copied out of that
                // image.
                using (var full = new System.Drawing.Bitmap(Width, Height))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    DrawToBitmap(full, new System.Drawing.Rectangle(0, 0, Width, Height));
                    int y = 0;
                    foreach (var potongan in bagian)
                    {
                        g.DrawImage(full, new System.Drawing.Rectangle(potongan.Left, y, potongan.Width, potongan.Height),
                            potongan, System.Drawing.GraphicsUnit.Pixel);
                        y += potongan.Height;
                    }
                }
                // The bitmap is new and the caller owns it.
                return bmp;
            }
            catch { return null; }
        }
    }

}
