/*
 * Draws a selection outline and a small fill handle on the grid, and lets the user drag that
 * handle down or right to auto-fill cells from the selected block. OnMouseDown captures the source
 * block into the shared fields _r1, _r2, _c1 and _c2 through Block, and starts a drag. OnMouseMove
 * then extends the target row and column _tr and _tc, and OnMouseUp runs Isi. Isi raises
 * FillBegin, runs FillTo and raises FillEnd, then reselects the grown block. FillTo asks
 * Deret.Baca for continuation values per column or row, and repeats the block's own cells when no
 * series comes back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Rennovel
{
    /// <summary>
    /// Grid dengan gagang isian-otomatis di pojok kanan bawah blok
    /// seleksi: tarik gagangnya ke bawah atau ke kanan, nilai blok
    /// dilanjutkan sebagai deret per kolom/baris, atau disalin berulang
    /// bila deret tak tersedia. Klik ganda gagang mengisi sampai baris
    /// terakhir. Gagangnya kotak 8px.
    /// </summary>
    internal class PeGrid : DataGridView
    {
        /// <summary>
        /// Editor column settings, offset by one from grid columns: grid column ci uses Cols[ci -
        /// 1], and its Ro flag marks a column that the fill skips.
        /// </summary>
        public List<PeCol> Cols;

        /// <summary>
        /// Recomputed on every paint, so mouse hit tests use the handle position from the last
        /// paint.
        /// </summary>
        private Rectangle _grip = Rectangle.Empty;
        private bool _drag;
        // blok sumber (baris/kolom) dan ujung tarikan
        private int _r1, _r2, _c1, _c2, _tr, _tc;

        public PeGrid()
        {
            DoubleBuffered = true;
        }

        /// <summary>
        /// Bounding box of all selected cells outside column 0. For example, selected cells (2,1)
        /// and (4,3) give r1=2, r2=4, c1=1, c2=3. If only column 0 is selected, r2 stays -1 and the
        /// method returns false.
        /// </summary>
        private bool Block(out int r1, out int r2, out int c1, out int c2)
        {
            r1 = c1 = int.MaxValue;
            r2 = c2 = -1;
            foreach (DataGridViewCell sel in SelectedCells)
            {
                if (sel.ColumnIndex <= 0)
                    continue;   // kolom pertama tidak ikut blok
                if (sel.RowIndex < r1) r1 = sel.RowIndex;
                if (sel.RowIndex > r2) r2 = sel.RowIndex;
                if (sel.ColumnIndex < c1) c1 = sel.ColumnIndex;
                if (sel.ColumnIndex > c2) c2 = sel.ColumnIndex;
            }
            return r2 >= 0 && c2 > 0;
        }

        private Rectangle GripRect()
        {
            int r1, r2, c1, c2;
            if (!Block(out r1, out r2, out c1, out c2))
                return Rectangle.Empty;
            Rectangle rc = GetCellDisplayRectangle(c2, r2, false);
            if (rc.Width <= 0 || rc.Height <= 0)
                return Rectangle.Empty;
            // The 8px square starts 5px inside the corner of the bottom-right cell, so it
            // straddles the cell edge by 3px.
            return new Rectangle(rc.Right - 5, rc.Bottom - 5, 8, 8);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            _grip = GripRect();
            if (_drag)
            {
                // While dragging, the outline spans from the source's top-left cell to whichever
                // bottom-right reaches further, the source's or the target's.
                Rectangle a = GetCellDisplayRectangle(
                    _c1, _r1, false);
                Rectangle b = GetCellDisplayRectangle(
                    Math.Max(_c2, _tc), Math.Max(_r2, _tr), false);
                if (a.Width > 0 && b.Width > 0)
                {
                    Rectangle u = Rectangle.Union(a, b);
                    // Shrinking by one keeps the right and bottom edges of the stroke inside the
                    // cell area.
                    u.Width -= 1;
                    u.Height -= 1;
                    using (var pen = new Pen(Theme.Accent, 2f))
                    {
                        pen.DashStyle = DashStyle.Dash;
                        e.Graphics.DrawRectangle(pen, u);
                    }
                }
            }
            else
            {
                int r1, r2, c1, c2;
                if (Block(out r1, out r2, out c1, out c2))
                {
                    Rectangle a = GetCellDisplayRectangle(
                        c1, r1, false);
                    Rectangle b = GetCellDisplayRectangle(
                        c2, r2, false);
                    if (a.Width > 0 && b.Width > 0)
                    {
                        Rectangle u = Rectangle.Union(a, b);
                        u.Width -= 1;
                        u.Height -= 1;
                        using (var pen = new Pen(Theme.Accent, 2f))
                            e.Graphics.DrawRectangle(pen, u);
                    }
                }
            }
            // Empty means no block or an off-screen corner cell, and then no handle is drawn.
            if (_grip != Rectangle.Empty)
            {
                using (var brush = new SolidBrush(Theme.Accent))
                    e.Graphics.FillRectangle(brush, _grip);
                using (var pen = new Pen(Theme.BtnPrimFg))
                    e.Graphics.DrawRectangle(pen, _grip);
            }
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            // Repaints so the outline and handle follow the new selection.
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Block writes straight into the source fields, so the block is frozen at press time
            // for the fill that follows.
            if (e.Button == MouseButtons.Left
                && _grip != Rectangle.Empty
                && _grip.Contains(e.Location)
                && Block(out _r1, out _r2, out _c1, out _c2))
            {
                if (e.Clicks >= 2)   // klik ganda gagang = isi sampai
                {                    // baris terakhir
                    try { IsiSampaiBawah(); }
                    catch (HitungGagal ex) { Ui.Error(ex); }
                    return;
                }
                // The target starts on the block's own corner, so a release without movement fills
                // nothing.
                _drag = true;
                _tr = _r2;
                _tc = _c2;
                return;
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Picks the lowest visible row that is not the new-row placeholder. Keeping _tc on _c2
        /// forces FillTo into the vertical branch.
        /// </summary>
        private void IsiSampaiBawah()
        {
            int target = -1;
            for (int i = Rows.Count - 1; i > _r2; i--)
            {
                if (Rows[i].Visible
                    && !Rows[i].IsNewRow)
                {
                    target = i;
                    break;
                }
            }
            if (target <= _r2)
                return;               // tak ada baris di bawah blok
            _tr = target;
            _tc = _c2;
            Isi();
        }

        private void Isi()
        {
            // The extent to reselect is taken before filling, because the source block must grow
            // by the fill.
            int okr1 = Math.Max(_r2, _tr), okc1 = Math.Max(_c2, _tc);
            if (FillBegin != null) FillBegin(this, EventArgs.Empty);
            // FillEnd is raised even when FillTo throws. The reselect below is then skipped,
            // because the exception passes up to the mouse handler.
            try { FillTo(); }
            finally { if (FillEnd != null) FillEnd(this, EventArgs.Empty); }
            PilihBlok(this, _r1, _c1, okr1, okc1);
            Invalidate();
        }

        public static void PilihBlok(System.Windows.Forms.DataGridView g,
                                     int r1, int c1, int r2, int c2)
        {
            try
            {
                // Column 0 never starts a block, which matches Block.
                if (g == null || r1 < 0 || c1 <= 0) return;
                r2 = Math.Min(r2, g.Rows.Count - 1);
                c2 = Math.Min(c2, g.Columns.Count - 1);
                if (r2 < r1 || c2 < c1) return;
                // CurrentCell is set on the first visible row and column of the range, because
                // hidden cells are skipped. If nothing in the range is visible, the selection is
                // left unchanged.
                int rant = r1;
                while (rant <= r2 && !g.Rows[rant].Visible) rant++;
                int cant = c1;
                while (cant <= c2 && !g.Columns[cant].Visible) cant++;
                if (rant > r2 || cant > c2) return;
                g.CurrentCell = g.Rows[rant].Cells[cant];
                // Cleared after CurrentCell is set, so the selection holds only the range cells.
                g.ClearSelection();
                for (int r = r1; r <= r2; r++)
                {
                    if (!g.Rows[r].Visible) continue;
                    for (int c = c1; c <= c2; c++)
                    {
                        if (!g.Columns[c].Visible) continue;
                        g.Rows[r].Cells[c].Selected = true;
                    }
                }
            }
            catch { }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_drag)
            {
                // The target only grows from the source corner. A point outside any cell (index
                // -1), or a point in column 0, keeps the previous target.
                HitTestInfo ht = HitTest(e.X, e.Y);
                if (ht.RowIndex >= 0)
                    _tr = Math.Max(_r2, ht.RowIndex);
                if (ht.ColumnIndex > 0)
                    _tc = Math.Max(_c2, ht.ColumnIndex);
                Invalidate();
                return;
            }
            else
            {
                // A cross cursor over the handle shows that it can be dragged.
                Cursor = (_grip != Rectangle.Empty
                          && _grip.Contains(e.Location))
                    ? Cursors.Cross : Cursors.Default;
            }
            base.OnMouseMove(e);
        }

        public event EventHandler FillBegin;
        public event EventHandler FillEnd;

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_drag)
            {
                _drag = false;
                try { Isi(); }
                catch (HitungGagal ex) { Ui.Error(ex); }
            }
            else base.OnMouseUp(e);
        }

        /// <summary>
        /// Null cell values become empty strings before they go into a series source.
        /// </summary>
        private static string Txt(object o)
        {
            return o == null ? "" : o.ToString();
        }

        private void FillTo()
        {
            int lebarBlok = _r2 - _r1 + 1;
            int lebarBlokC = _c2 - _c1 + 1;
            // The longer pull wins, and a tie goes vertical. For example, source rows 2-4 pulled
            // to row 9 in the same column gives 5 >= 0, so the fill is vertical.
            bool vertikal = (_tr - _r2) >= (_tc - _c2);

            if (vertikal)
            {
                // deret per kolom blok; bila tak ada deret, blok
                // disalin berulang ke bawah
                var deret = new Dictionary<int, Deret>();
                for (int ci = _c1; ci <= _c2 && ci < Columns.Count; ci++)
                {
                    var src = new List<string>();
                    for (int r = _r1; r <= _r2 && r < Rows.Count; r++)
                        src.Add(Txt(Rows[r].Cells[ci].Value));
                    // The requested count is _tr - _r2, which includes hidden rows. idxArah below
                    // only advances on visible rows, so later values can go unused.
                    deret[ci] = Deret.Baca(src, Math.Max(0, _tr - _r2));
                }
                int idxArah = 0;                 // hanya baris tampil
                for (int r = _r2 + 1; r <= _tr   // yang dihitung
                          && r < Rows.Count; r++)
                {
                    if (!Rows[r].Visible)
                        continue;
                    for (int ci = _c1; ci <= _c2
                              && ci < Columns.Count; ci++)
                    {
                        // A column that is not editable is left unchanged, but its position still
                        // counts in idxArah.
                        if (ci <= 0 || Cols == null
                            || ci > Cols.Count || Cols[ci - 1].Ro)
                            continue;            // tipe tak dapat diedit
                        Deret hitung;
                        if (deret.TryGetValue(ci, out hitung)
                            && hitung != null)
                            Rows[r].Cells[ci].Value = hitung.At(idxArah);
                        else
                            Rows[r].Cells[ci].Value =
                                Rows[_r1 + (r - _r1) % lebarBlok]
                                    .Cells[ci].Value;
                    }
                    idxArah++;
                }
            }
            else
            {
                // deret per baris blok; bila tak ada deret, blok
                // disalin berulang ke kanan
                var deret = new Dictionary<int, Deret>();
                for (int r = _r1; r <= _r2 && r < Rows.Count; r++)
                {
                    var src = new List<string>();
                    for (int ci = _c1; ci <= _c2
                              && ci < Columns.Count; ci++)
                        src.Add(Txt(Rows[r].Cells[ci].Value));
                    // The requested count is _tc - _c2, which includes columns that cannot be
                    // edited. idxArah below only advances on columns that can be edited.
                    deret[r] = Deret.Baca(src, Math.Max(0, _tc - _c2));
                }
                int idxArah = 0;                 // hanya kolom yang dapat
                for (int c = _c2 + 1; c <= _tc   // diedit yang dihitung
                          && c < Columns.Count; c++)
                {
                    if (c <= 0 || Cols == null
                        || c > Cols.Count || Cols[c - 1].Ro)
                        continue;
                    for (int r = _r1; r <= _r2 && r < Rows.Count; r++)
                    {
                        if (!Rows[r].Visible)
                            continue;
                        Deret hitung;
                        if (deret.TryGetValue(r, out hitung)
                            && hitung != null)
                            Rows[r].Cells[c].Value = hitung.At(idxArah);
                        else
                            Rows[r].Cells[c].Value =
                                Rows[r].Cells[_c1 + (c - _c1) % lebarBlokC]
                                    .Value;
                    }
                    idxArah++;
                }
            }
        }
    }
}
