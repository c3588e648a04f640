/*
 * Shows a progress window for long work without blocking Revit. Mulai resets the shared state
 * under _kunci, raises the generation counter and starts an STA background thread that runs
 * Jalankan. Tahap and Langkah set the fractions that Persen combines, and Selesai clears _aktif
 * and asks the form to close. The thread waits TUNDA_MS and builds a topmost, non-activating form.
 * A 150 ms timer then reads the shared state, shows or hides the form depending on whether Revit
 * is in front, updates the labels and estimated time, and resizes the form with Pas. A thread
 * whose generation is no longer current closes its own form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Rennovel
{
    // Jendela kemajuan untuk pemrosesan yang lama. Berjalan di utas STA sendiri,
    // muncul setelah jeda singkat dan tidak mengambil fokus dari Revit.
    internal static class Kemajuan
    {
        /// <summary>
        /// Work that ends within 600 ms never shows a window, because Masih fails after the wait.
        /// </summary>
        private const int TUNDA_MS = 600;
        private const int SELA = 20;
        private const int LEBAR_MIN = 440;

        private static readonly object _kunci = new object();
        private static Thread _utas;
        private static Form _form;
        private static string _judul = "";
        private static string _tahap = "";
        /// <summary>
        /// _dari.._sampai is the overall range of the current stage and _bagian the fraction done
        /// within it; _tahu stays false until Tahap or Langkah is called.
        /// </summary>
        private static double _dari, _sampai = 1, _bagian;
        private static bool _tahu;
        private static DateTime _mulai;
        /// <summary>
        /// Volatile because the UI thread reads these without taking the lock.
        /// </summary>
        private static volatile bool _aktif;
        private static volatile int _gen;

        /// <summary>
        /// _hwnd is the form's handle, _revit Revit's main window and _pid this process's id.
        /// </summary>
        private static nint _hwnd;
        private static nint _revit;
        private static uint _pid;

        [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
        [DllImport("user32.dll")] private static extern nint HungWindowFromGhostWindow(nint ghost);

        // Jendela kemajuan yang sedang hidup; 0 saat tak ada.
        internal static nint Hwnd { get { lock (_kunci) return _hwnd; } }

        public static void Mulai(string judul)
        {
            // Closes any earlier window before starting a new one.
            Selesai();
            try
            {
                _revit = Ui.JendelaRevit();
                _pid = (uint)Process.GetCurrentProcess().Id;
            }
            catch { }
            lock (_kunci) { _judul = Lang.T(judul ?? ""); _tahap = ""; _dari = 0; _sampai = 1; _bagian = 0; _tahu = false; _mulai = DateTime.Now; }
            // The thread captures this number, so a thread from an earlier Mulai sees Masih fail
            // and exits.
            ++_gen;
            _aktif = true;
            try
            {
                int nomor = _gen;
                var t = new Thread(() => Jalankan(nomor));
                t.IsBackground = true;
                t.SetApartmentState(ApartmentState.STA);
                t.Name = "Rennovel - kemajuan";
                _utas = t;
                t.Start();
            }
            catch { _aktif = false; }
        }

        // Memulai bila belum aktif.
        public static void Pastikan(string judul)
        {
            if (!_aktif) Mulai(judul);
        }

        public static void Tahap(string teks, double dari, double sampai)
        {
            if (!_aktif) return;
            // Clamps both ends; after Tahap(…, 0.2, 0.6) and Langkah(5, 10), Persen gives 0.2 +
            // 0.4·0.5 = 0.4.
            lock (_kunci) { _tahap = Lang.T(teks ?? ""); _dari = Math.Max(0, Math.Min(1, dari)); _sampai = Math.Max(_dari, Math.Min(1, sampai)); _bagian = 0; _tahu = true; }
        }

        // Kemajuan dalam satu tahap yang jumlah langkahnya diketahui.
        public static void Langkah(int ke, int dari)
        {
            // A step count of zero or less is ignored, which avoids dividing by zero.
            if (!_aktif || dari <= 0) return;
            lock (_kunci) { _bagian = Math.Max(0, Math.Min(1, ke / (double)dari)); _tahu = true; }
        }

        public static void Selesai()
        {
            if (!_aktif && _utas == null) return;
            _aktif = false;
            Form f;
            lock (_kunci) { f = _form; _form = null; }
            // The form belongs to the progress thread, so closing is posted with BeginInvoke, and
            // this returns without waiting.
            if (f != null) { try { f.BeginInvoke(new MethodInvoker(() => { try { f.Close(); } catch { } })); } catch { } }
            _utas = null;
        }

        // 0..1, atau -1 bila belum diketahui.
        public static double Persen
        {
            get { lock (_kunci) return _tahu ? _dari + (_sampai - _dari) * _bagian : -1; }
        }

        // Perkiraan sisa waktu dalam detik; -1 di bawah 3 %, pada 100 % atau
        // sebelum 1,5 detik berjalan.
        public static double Sisa(double persen, double berjalan)
        {
            if (persen < 0.03 || berjalan < 1.5 || persen >= 1) return -1;
            // Extrapolates linearly; 25 % reached after 30 s gives 30·0.75/0.25 = 90 s left.
            return berjalan * (1 - persen) / persen;
        }

        public static string Durasi(double detik)
        {
            if (detik < 0) detik = 0;
            // Rounds first; 3725 s becomes 1 hour 2 minutes, because 3725/3600 = 1 and 125/60 = 2.
            int d = (int)Math.Round(detik);
            if (d < 60) return Lang.F("{0} detik", d);
            if (d < 3600) return Lang.F("{0} menit {1} detik", d / 60, d % 60);
            return Lang.F("{0} jam {1} menit", d / 3600, d % 3600 / 60);
        }

        // Jendela yang tampil tanpa diaktifkan dan tidak bisa menerima fokus (WS_EX_NOACTIVATE).
        private sealed class JendelaDiam : Form
        {
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000; return cp; }
            }
        }

        // Bilah kemajuan yang digambar sendiri; tanpa nilai, potongannya bergerak bolak-balik.
        private sealed class Bilah : Control
        {
            private int _geser;
            private double _nilai = -1;

            public Bilah()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Bg;
            }

            /// <summary>
            /// Each set, which happens once per timer tick, advances the indeterminate segment by 8
            /// pixels; the modulus keeps the counter bounded.
            /// </summary>
            public double Nilai { set { _nilai = value; _geser = (_geser + 8) % 100000; Invalidate(); } }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Theme.Bg);
                var rect = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath tepi = Shape.Round(rect, Height / 2))
                using (var bg = new SolidBrush(Theme.Btn)) g.FillPath(bg, tepi);
                int lebar, geser;
                if (_nilai >= 0)
                {
                    // Determinate mode fills a width proportional to the value, capped at full.
                    lebar = (int)Math.Round((Width - 1) * Math.Min(1, _nilai));
                    geser = 0;
                }
                else
                {
                    // Indeterminate mode uses a segment a quarter of the width, at least Height,
                    // that bounces along the free track; with a track of 300 and _geser of 400,
                    // the offset is 600 − 400 = 200.
                    lebar = Math.Max(Height, (Width - 1) / 4);
                    int lintasan = Math.Max(1, (Width - 1) - lebar);
                    int a = _geser % (2 * lintasan);
                    geser = a <= lintasan ? a : 2 * lintasan - a;
                }
                // A rounded shape with radius Height/2 needs at least Height of width, so small
                // positive values are widened to Height and zero draws nothing.
                if (lebar < Height) lebar = _nilai > 0 ? Height : 0;
                if (lebar <= 0) return;
                using (GraphicsPath bar = Shape.Round(new Rectangle(geser, 0, lebar, Height - 1), Height / 2))
                using (var f = new SolidBrush(Theme.Accent)) g.FillPath(f, bar);
            }
        }

        // null: belum bisa diputuskan (tak ada jendela depan atau jendela ini sendiri);
        // false: Revit diperkecil; true bila jendela depan milik Revit, langsung
        // atau lewat jendela hantunya.
        internal static bool? BolehTampil(IntPtr depan, nint saya, uint pidDepan, uint pidHantu, uint pidRevit, bool revitKecil)
        {
            // Returning null leaves the form's visibility unchanged; Revit being minimised hides
            // the form even if a Revit window is in front.
            if (depan == IntPtr.Zero || depan == saya) return null;
            if (revitKecil) return false;
            return pidDepan == pidRevit || pidHantu == pidRevit;
        }

        private static bool? RevitDiDepan(nint saya)
        {
            nint depan = GetForegroundWindow();
            uint pidDepan = 0, pidHantu = 0;
            if (depan != IntPtr.Zero) GetWindowThreadProcessId(depan, out pidDepan);
            // Jendela depan dari proses lain bisa jadi hantu dari jendela Revit yang tak menanggapi.
            if (depan != IntPtr.Zero && pidDepan != _pid)
            {
                try
                {
                    // A ghost window of another process stands in for a non-responding window;
                    // mapping it back lets a busy Revit still count as being in front.
                    nint h = HungWindowFromGhostWindow(depan);
                    if (h != IntPtr.Zero) GetWindowThreadProcessId(h, out pidHantu);
                }
                catch { }
            }
            return BolehTampil(depan, saya, pidDepan, pidHantu, _pid, _revit != IntPtr.Zero && IsIconic(_revit));
        }

        /// <summary>
        /// True only while progress is active and this thread's generation is still the latest.
        /// </summary>
        private static bool Masih(int nomor) { return _aktif && nomor == _gen; }

        private static void Jalankan(int nomor)
        {
            try
            {
                Thread.Sleep(TUNDA_MS);
                if (!Masih(nomor)) return;

                var f = new JendelaDiam();
                f.FormBorderStyle = FormBorderStyle.FixedSingle;
                f.ControlBox = false;
                f.ShowIcon = false;
                f.ShowInTaskbar = false;
                f.TopMost = true;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new Size(LEBAR_MIN, 146);
                f.BackColor = Theme.Bg;
                f.ForeColor = Theme.Fg;
                f.Text = "Rennovel";

                int lebar = LEBAR_MIN - 2 * SELA;

                var judul = Teks(f, Theme.Title, Theme.Fg, SELA, 16, lebar, 30);
                var tahap = Teks(f, Theme.Teks, Theme.Dim, SELA, 50, lebar, 20);

                var bilah = new Bilah();
                bilah.SetBounds(SELA, 78, lebar, 12);
                f.Controls.Add(bilah);

                var angka = Teks(f, Theme.Teks, Theme.Fg, SELA, 100, lebar, 22);

                var jam = new System.Windows.Forms.Timer();
                jam.Interval = 150;
                string diperiksa = null;
                string diukur = null;

                // Reading Handle creates the window on this thread; publishing it makes it
                // available through Hwnd.
                nint saya = f.Handle;
                lock (_kunci) _hwnd = saya;
                jam.Tick += (_, __) =>
                {
                    // The timer also closes forms whose Selesai request arrived before _form was
                    // published.
                    if (!Masih(nomor)) { jam.Stop(); try { f.Close(); } catch { } return; }
                    try
                    {
                        bool? tampil = RevitDiDepan(saya);
                        if (tampil == true && !f.Visible) f.Show();
                        else if (tampil == false && f.Visible) f.Hide();
                    }
                    catch { }

                    string h, t;
                    DateTime m;
                    // Copies under the lock; Persen takes the lock separately.
                    lock (_kunci) { h = _judul; t = _tahap; m = _mulai; }
                    double p = Persen;
                    double jalan = (DateTime.Now - m).TotalSeconds;

                    judul.Text = h;
                    tahap.Text = t;
                    bilah.Nilai = p;

                    string ket = Lang.F("Berjalan {0}", Durasi(jalan));
                    if (p >= 0)
                    {
                        // Uses floor so that 99.9 % shows as 99 rather than 100.
                        ket = ((int)Math.Floor(p * 100)).ToString(CultureInfo.InvariantCulture) + "%   -   " + ket;
                        double sisa = Sisa(p, jalan);
                        if (sisa >= 0) ket += "   -   " + Lang.F("sisa sekitar {0}", Durasi(sisa));
                    }
                    angka.Text = ket;

                    bool pas = false;
                    string ukur = h + "\n" + t + "\n" + ket;
                    // Remeasuring runs only when the text changes, not on every tick.
                    if (ukur != diukur)
                    {
                        diukur = ukur;
                        pas = Pas(f, bilah, judul, tahap, angka);
                    }
                    string kunci = h + "|" + t;
                    // Rechecks when the title or stage changes, or when Pas resized the form.
                    if (kunci != diperiksa || pas)
                    {
                        diperiksa = kunci;
                        Bug.PeriksaJendela(f, Lang.T("Jendela kemajuan") + " - " + h);
                    }
                };
                f.Shown += (_, __) => jam.Start();
                f.FormClosed += (_, __) =>
                {
                    jam.Stop();
                    // Clears the handle only if it is still this form's, so a newer window's
                    // handle is kept.
                    lock (_kunci) { if (_hwnd == saya) _hwnd = IntPtr.Zero; }
                    // Ends this thread's message loop so that Application.Run returns.
                    Application.ExitThread();
                };

                // Publishing before the last check lets Selesai close the form; if Selesai ran in
                // between, the form is never shown.
                lock (_kunci) _form = f;
                if (!Masih(nomor)) return;
                Application.Run(f);
            }
            catch { }
        }

        // Lebar mengikuti isi terpanjang, dibatasi lebar layar; tinggi tiap baris
        // mengikuti teksnya. Mengembalikan true bila ukuran jendela berubah.
        private static bool Pas(Form f, Control bilah, Label judul, Label tahap, Label angka)
        {
            Label[] label = { judul, tahap, angka };
            int[] tinggi = new int[3];
            int perlu = 0;
            for (int i = 0; i < 3; i++)
            {
                // Empty labels are measured with a sample text so they keep a full line height.
                string teks = string.IsNullOrEmpty(label[i].Text) ? "Mg" : label[i].Text;
                Size uk = TextRenderer.MeasureText(teks, label[i].Font);
                int lebarPetak = uk.Width + label[i].Padding.Horizontal;
                if (!string.IsNullOrEmpty(label[i].Text))
                    lebarPetak = Math.Max(lebarPetak, label[i].GetPreferredSize(Size.Empty).Width);
                lebarPetak += 2;
                if (lebarPetak > perlu) perlu = lebarPetak;
            }
            // At most the screen working width minus 120, but never below 440.
            int lebarMaks = Math.Max(LEBAR_MIN, Screen.PrimaryScreen.WorkingArea.Width - 120);
            int lebarJendela = f.ClientSize.Width;
            // The form only grows; with 600 needed, the width becomes max(current, 600 + 40 + 4 =
            // 644).
            int lebar = Math.Max(lebarJendela, Math.Min(lebarMaks, perlu + 2 * SELA + 4));
            int lebarGpa = lebar - 2 * SELA;
            for (int i = 0; i < 3; i++)
            {
                int tp = string.IsNullOrEmpty(label[i].Text) ? TextRenderer.MeasureText("Mg", label[i].Font).Height + 4 : Ui.TinggiTeks(label[i], lebarGpa) + 2;
                tinggi[i] = tp;
            }
            // The bar is half the height of the bottom line, at least 12; the gaps are a third of
            // the stage line's height, at least 6.
            int tinggiBilah = Math.Max(12, tinggi[2] / 2);
            int jarak = Math.Max(6, tinggi[1] / 3);
            int y = 16;
            judul.SetBounds(SELA, y, lebarGpa, tinggi[0]);
            y += tinggi[0] + jarak;
            tahap.SetBounds(SELA, y, lebarGpa, tinggi[1]);
            y += tinggi[1] + jarak + 4;
            bilah.SetBounds(SELA, y, lebarGpa, tinggiBilah);
            y += tinggiBilah + jarak + 4;
            angka.SetBounds(SELA, y, lebarGpa, tinggi[2]);
            y += tinggi[2];
            int tinggijendela = y + SELA;
            if (f.ClientSize.Width == lebar && f.ClientSize.Height == tinggijendela) return false;
            // Keeps the form's centre where it was after resizing, with the top-left corner
            // clamped at 0.
            var pusat = new Point(f.Left + f.Width / 2, f.Top + f.Height / 2);
            f.ClientSize = new Size(lebar, tinggijendela);
            f.Left = Math.Max(0, pusat.X - f.Width / 2);
            f.Top = Math.Max(0, pusat.Y - f.Height / 2);
            return true;
        }

        private static Label Teks(Form f, Font font, Color warna, int x, int y, int w, int h)
        {
            var l = new Label();
            // Mnemonics are off so that '&' in titles is shown literally.
            l.UseMnemonic = false;
            l.Font = font;
            l.ForeColor = warna;
            l.BackColor = Theme.Bg;
            l.UseCompatibleTextRendering = false;
            l.SetBounds(x, y, w, h);
            f.Controls.Add(l);
            return l;
        }
    }
}
