using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rennovel
{
    /// <summary>
    /// Bayangan baris yang diseret di atas SoGrid: potret barisnya (SoGrid.Potret) dengan sedikit
    /// warna aksen dan bingkai. Karena bayangan menutupi kisi di bawahnya, garis sisip yang jatuh di
    /// dalam bayangan ikut digambar di sini. Bitmap-nya milik kontrol ini dan dibuang bersamanya.
    /// </summary>
    internal sealed class Hantu : Control
    {
        readonly Bitmap _gambar;
        int _garis = -1;

        public Hantu(Bitmap gambar)
        {
            _gambar = gambar;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false; Enabled = false;
            if (gambar != null) Size = gambar.Size;
        }

        /// <summary>Y garis sisip dalam koordinat bayangan; -1 = tidak ada.</summary>
        public int Garis
        {
            get { return _garis; }
            set { if (value == _garis) return; _garis = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            if (_gambar != null) g.DrawImage(_gambar, 0, 0, _gambar.Width, _gambar.Height);
            using (var tint = new SolidBrush(Color.FromArgb(40, Theme.Accent)))
                g.FillRectangle(tint, ClientRectangle);
            using (var pena = new Pen(Theme.Accent, 2))
                g.DrawRectangle(pena, 1, 1, Math.Max(0, Width - 2), Math.Max(0, Height - 2));
            if (_garis < 0 || _garis >= Height) return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var sorot = new SolidBrush(Theme.Accent))
            {
                g.FillRectangle(sorot, 0, _garis - 1, Width, 3);
                g.FillEllipse(sorot, 3, _garis - 5, 10, 10);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _gambar != null) _gambar.Dispose();
            base.Dispose(disposing);
        }
    }
}
