/*
 * Runs a Revit command that opens a modal dialog for switching the in-process MCP connector on and
 * off and for registering the bundled server executable with up to three desktop AI clients. Run
 * first unpacks the embedded server through Server and Tulis into the user's local data folder,
 * then builds the form and shares one layout closure, susun, between the initial show, the
 * Activated event, the switch click and a one-second timer. The switch click starts or stops the
 * connector through Nyalakan and Matikan, then writes client registrations through
 * ClaudeDesktop.Daftar, ClaudeCode and KlienMcp. The statics _cek and _desktop hold state across
 * dialogs, so Jaga can tie the connector to whether the desktop server process is running.
 * ClaudeDesktop reads and edits that client's JSON config folders and detects whether it is
 * installed and logged in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using RennovelSetup;
using Konektor = global::Rennovel.Konektor;

namespace Rennovel
{
    [Transaction(TransactionMode.Manual)]
    public class CmdMcp : IExternalCommand
    {
        public const string JUDUL = "MCP Connector";
        private const string NAMA = "rennovel";
        private const string EXE_DESKTOP = "RennovelMcpDesktop";
        private static DateTime _cek = DateTime.MinValue;
        private static bool _desktop = false;

        public Result Execute(ExternalCommandData cd, ref string msg, Autodesk.Revit.DB.ElementSet els)
        {
            // sukses is OR-ed over every repeat of the loop, so one successful pass is enough for
            // the command to report success even if a later pass fails.
            bool sukses = false;
            Ui.Wrote = false;
            // Gerbang.Boleh decides whether the command may run at all; when it refuses, nothing
            // is shown and the command is cancelled.
            if (!Gerbang.Boleh(cd, JUDUL, false)) return Result.Cancelled;
            Bug.Fitur = JUDUL;
            Result hasil;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    // Any exception from Run is logged and reported as a failure for that pass
                    // only; Kemajuan.Selesai runs in every case so a progress display never stays
                    // open.
                    try { hasil = Run(cd, ref msg, els); }
                    catch (Exception ex) { Bug.Galat(JUDUL, ex); Ui.Error("Gagal, semua perubahan dibatalkan."); hasil = Result.Failed; }
                    finally { Kemajuan.Selesai(); }
                    sukses |= hasil == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // Returns Succeeded if any pass succeeded or Ui.Wrote was set during the run,
            // otherwise the result of the last pass.
            return sukses || Ui.Wrote ? Result.Succeeded : hasil;
        }

        private Result Run(ExternalCommandData cd, ref string msg, Autodesk.Revit.DB.ElementSet els)
        {
            var uia = cd.Application;
            var log = new List<string>();
            // exe is null when the embedded server is missing or its desktop copy cannot be
            // written; the switch then cannot start anything.
            string exe = Server(log);
            // Any note added to log makes catatan non-empty, which keeps the status at
            // "Terkendala" until the note is cleared.
            if (exe != null && ServerLama(exe)) log.Add(Lang.T("Claude Desktop masih menjalankan server MCP versi lama, jadi tool terbaru belum terlihat di sana. Tutup Claude Desktop sampai benar-benar keluar (klik kanan ikon Claude di tray > Quit), lalu buka lagi."));
            string catatan = string.Join("\n", log.ToArray());
            // Content width has a floor of 460 and otherwise grows with the theme line height,
            // e.g. Theme.Baris 18 gives max(460, 540) = 540.
            int w = Math.Max(460, Theme.Baris * 30);
            Form f = new Form();
            Ui.Style(f);
            f.Text = Lang.T(JUDUL);

            Label kDesk = Teks(f, Theme.Teks), kMcp = Teks(f, Theme.Teks), kStatus = Teks(f, Theme.Teks), kGpt = Teks(f, Theme.Teks), kAg = Teks(f, Theme.Teks);
            kDesk.Text = Lang.T("Claude Desktop");
            kMcp.Text = Lang.T("Saklar");
            kStatus.Text = Lang.T("Status");
            kGpt.Text = "ChatGPT";
            kAg.Text = "Antigravity";
            // kw is the widest caption plus 4 px, so every value column starts at the same x.
            int kw = 0;
            foreach (Label l in new[] { kDesk, kGpt, kAg, kMcp, kStatus })
            {
                l.ForeColor = Ui.DIM;
                kw = Math.Max(kw, TextRenderer.MeasureText(l.Text, l.Font).Width + 4);
            }

            Label vDesk = Teks(f, Theme.Teks), vGpt = Teks(f, Theme.Teks), vAg = Teks(f, Theme.Teks), vStatus = Teks(f, Theme.Teks);
            Label jInfo = Teks(f, Theme.Tebal); jInfo.Text = Lang.T("Instruksi penggunaan");
            Label vInfo = Teks(f, Theme.Teks); vInfo.ForeColor = Ui.DIM;

            Saklar sk = new Saklar();
            f.Controls.Add(sk);

            Button bTutup = Ui.MakeButton("Tutup", false);
            bTutup.DialogResult = DialogResult.Cancel;
            f.CancelButton = bTutup;
            f.Controls.Add(bTutup);

            // susun re-reads every client state, refreshes all texts and colours and recomputes
            // the whole layout, so it can be called again at any time.
            Action susun = delegate
            {
                int desk = ClaudeDesktop.Keadaan();
                bool gpt = KlienMcp.AdaChatGpt();
                bool ag = KlienMcp.AdaAntigravity();
                bool gptDaftar = gpt && KlienMcp.TerdaftarChatGpt();
                bool agDaftar = ag && KlienMcp.TerdaftarAntigravity();
                bool hidup = Hidup();
                // The status shows ready only when the connector runs, at least one client is
                // linked (desktop server process seen or a registration found) and no note is
                // pending.
                bool jadi = hidup && (_desktop || gptDaftar || agDaftar) && catatan.Length == 0;

                vDesk.Text = Lang.T(desk == ClaudeDesktop.LOGIN ? "Sudah login" : desk == ClaudeDesktop.BELUM_LOGIN ? "Belum login" : "Belum terpasang");
                vDesk.ForeColor = desk == ClaudeDesktop.LOGIN ? Ui.FG : desk == ClaudeDesktop.TAK_ADA ? Ui.DIM : Theme.WarnBar;
                Klien(vGpt, gpt, gptDaftar);
                Klien(vAg, ag, agDaftar);
                // The switch stays usable while the connector is running, so it can always be
                // turned off, even if no client is detected.
                sk.Enabled = hidup || desk == ClaudeDesktop.LOGIN || gpt || ag;
                sk.Nyala = hidup;
                vStatus.Text = Lang.T(jadi ? "Siap pakai" : "Terkendala");
                vStatus.ForeColor = jadi ? HIJAU : Theme.WarnBar;

                List<string> langkah = new List<string>();
                if (desk == ClaudeDesktop.TAK_ADA && !gpt && !ag) langkah.Add(Lang.T("Pasang Claude Desktop, ChatGPT desktop, atau Antigravity, lalu buka jendela ini lagi."));
                else if (desk == ClaudeDesktop.BELUM_LOGIN) langkah.Add(Lang.T("Buka Claude Desktop dan login dulu, lalu kembali ke jendela ini."));
                if (!hidup && sk.Enabled) langkah.Add(Lang.T("Nyalakan saklarnya supaya Claude, ChatGPT, atau Antigravity bisa membaca dan mengubah dokumen Revit yang terbuka."));
                if (catatan.Length > 0) langkah.Add(catatan);
                else if (hidup && !_desktop && desk == ClaudeDesktop.LOGIN) langkah.Add(Lang.T("Tinggal aktifkan \"Rennovel\" di Claude Desktop: tombol + > Connectors."));
                if (hidup && gptDaftar) langkah.Add(Lang.T("ChatGPT: pakai tab Work. Rennovel tidak tampil di menu Plugins, tapi tool-nya sudah bisa dipakai - langsung minta ChatGPT membaca dokumen Revit."));
                if (hidup && agDaftar) langkah.Add(Lang.T("Antigravity: langsung minta agennya membaca dokumen Revit. Rennovel tercatat di daftar MCP Servers Antigravity, bukan di Settings > General."));
                if (jadi && _desktop) langkah.Add(Lang.T("Minta Claude Desktop membaca atau mengubah dokumen Revit yang terbuka. Menonaktifkan Rennovel di Claude Desktop ikut mematikan saklar ini."));
                // Steps are numbered only when there are two or more; a single step is shown
                // without "1. ".
                for (int i = 0; i < langkah.Count && langkah.Count > 1; i++) langkah[i] = (i + 1) + ". " + langkah[i];
                vInfo.Text = string.Join("\n", langkah.ToArray());

                // Worked layout: with kw = 80 the value column starts at x = 22 + 80 + 14 = 116
                // and is w - 94 wide.
                int xv = 22 + kw + 14, vw = w - kw - 14;
                int y = 22, th = Ui.TinggiTeks(kDesk, kw);
                Label[] ks = { kDesk, kGpt, kAg };
                Label[] vs = { vDesk, vGpt, vAg };
                for (int i = 0; i < ks.Length; i++)
                {
                    ks[i].SetBounds(22, y, kw, th);
                    vs[i].SetBounds(xv, y, vw, th);
                    y += th + 14;
                }
                kMcp.SetBounds(22, y, kw, th);
                // The switch is centred vertically on its caption row.
                sk.Location = new Point(xv, y + (th - sk.Height) / 2);
                y += th + 14;
                kStatus.SetBounds(22, y, kw, th);
                vStatus.SetBounds(xv, y, vw, th);
                y += th + 26;

                jInfo.SetBounds(22, y, w, Ui.TinggiTeks(jInfo, w));
                y += jInfo.Height + 6;
                int hInfo = Ui.TinggiTeks(vInfo, w);
                vInfo.SetBounds(22, y, w, hInfo);
                y += hInfo + 18;

                Ui.SizePill(bTutup);
                bTutup.Location = new Point(22 + w - bTutup.Width, y);
                // The client area adds 22 px margins on both sides, and room for the close button
                // below the last y.
                f.ClientSize = new Size(w + 44, y + Theme.BTN_H + 22);
            };

            // A click stops the connector if it is running, otherwise starts it and registers exe
            // with each detected client; collected messages replace catatan.
            sk.Diklik += delegate
            {
                List<string> hasil = new List<string>();
                if (Hidup())
                {
                    Matikan();
                }
                else if (exe != null)
                {
                    // Registrations are written only after the connector has started; on a start
                    // failure only the error message is shown.
                    string galat = Nyalakan(uia);
                    if (galat != null) hasil.Add(galat);
                    else
                    {
                        // Registration with the desktop client is attempted whenever it is
                        // installed, logged in or not; its config points at the EXE_DESKTOP copy,
                        // not at exe.
                        if (ClaudeDesktop.Keadaan() != ClaudeDesktop.TAK_ADA)
                        {
                            bool baru;
                            galat = ClaudeDesktop.Daftar(ExeDesktop(exe), out baru);
                            if (galat != null) hasil.Add(Lang.F("Rennovel tidak bisa didaftarkan ke Claude Desktop ({0}).", galat));
                            else if (baru) hasil.Add(Lang.T("Satu langkah lagi: tutup Claude Desktop sampai benar-benar keluar (klik kanan ikon Claude di tray > Quit), lalu buka lagi. Sesudah itu Rennovel muncul di tombol + > Connectors."));
                        }
                        ClaudeCode(exe);
                        if (KlienMcp.AdaChatGpt()) Klien(hasil, "ChatGPT", KlienMcp.TomlUbah(KlienMcp.CodexToml(), exe));
                        if (KlienMcp.AdaAntigravity())
                            foreach (string p in KlienMcp.AntigravityJson()) Klien(hasil, "Antigravity", KlienMcp.JsonUbah(p, NAMA, exe));
                    }
                }
                catatan = string.Join("\n", hasil.ToArray());
                // App.LampuMcp receives the new running state so another indicator can follow the
                // switch.
                App.LampuMcp(Hidup());
                susun();
            };

            Timer t = new Timer();
            t.Interval = 1000;
            // Jaga throttles itself to 2.5 s, so with a 1000 ms interval a real check runs about
            // every third tick; catatan is cleared only when the desktop process state changed.
            t.Tick += delegate { if (Jaga(uia)) { catatan = ""; susun(); } };
            f.FormClosed += delegate { t.Dispose(); };
            // Refreshing on Activated picks up changes made in other programs while the dialog was
            // behind them.
            f.Activated += delegate { susun(); };
            susun();
            t.Start();
            Bug.Pantau(f, JUDUL);
            Ui.Modal(f);
            return Result.Succeeded;
        }

        private static string ExeDesktop(string exe)
        {
            return Path.Combine(Path.GetDirectoryName(exe), EXE_DESKTOP + ".exe");
        }

        // Lebih lama dari exe terpasang = terbuka sebelum pemasangan terakhir, jadi masih memakai server versi lama.
        private static bool ServerLama(string exe)
        {
            bool lama = false;
            // A desktop server process counts as old when it started before the desktop copy's
            // last write time, both compared in UTC.
            DateTime rilis = File.GetLastWriteTimeUtc(ExeDesktop(exe));
            foreach (Process p in Process.GetProcessesByName(EXE_DESKTOP))
            {
                // StartTime can throw for processes that cannot be queried; such processes are
                // skipped rather than counted as old.
                try { if (p.StartTime.ToUniversalTime() < rilis) lama = true; } catch { }
                p.Dispose();
            }
            return lama;
        }

        private static void ClaudeCode(string exe)
        {
            // Registers the main exe under the user scope through the command-line client; the
            // process is not awaited and any failure, including a missing command, is ignored.
            string cmd = "claude mcp add -s user rennovel -- \"" + exe + "\"";
            try { Process.Start(new ProcessStartInfo("cmd.exe", "/c " + cmd) { UseShellExecute = false, CreateNoWindow = true }).Dispose(); } catch { }
        }

        private static string Server(List<string> log)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rennovel", "mcp");
            string exe = Path.Combine(folder, "RennovelMcp.exe");
            byte[] isi;
            // The server is read from a manifest resource of this assembly; without it there is
            // nothing to unpack and null is returned with a note.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rennovel.RennovelMcp.exe"))
            {
                if (s == null)
                {
                    log.Add("[PERIKSA] " + Lang.T("Server MCP tidak ikut tertanam di plugin ini - pasang ulang Rennovel."));
                    return null;
                }
                MemoryStream ms = new MemoryStream();
                try { s.CopyTo(ms); isi = ms.ToArray(); }
                finally { ms.Dispose(); }
            }

            // Two identical copies are written. Only the copy named EXE_DESKTOP goes to Claude
            // Desktop, so its process name can be told apart from other clients that run
            // RennovelMcp.exe. If the desktop copy cannot be produced, the result is null and the
            // switch cannot start anything.
            string exeDesktop = Tulis(ExeDesktop(exe), isi, log);
            // The main copy is written after the desktop copy; its own failure only adds a note
            // and it may still return an existing older file.
            exe = Tulis(exe, isi, log);
            return exeDesktop != null ? exe : null;
        }

        /// <summary>
        /// Returns the path once the file on disk matches isi, the existing path if writing fails
        /// but a file is present, and null only when no file exists at all.
        /// </summary>
        private static string Tulis(string exe, byte[] isi, List<string> log)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(exe));
                // Identical content is left in place, so a running server using this file does not
                // block the check.
                if (File.Exists(exe) && Sama(File.ReadAllBytes(exe), isi)) return exe;
                if (File.Exists(exe))
                {
                    string cadangan = exe + ".old";
                    try { if (File.Exists(cadangan)) File.Delete(cadangan); } catch { }
                    // A file that cannot be deleted, for example because it is still running, is
                    // renamed to .old so the new bytes can still be written beside it.
                    try { File.Delete(exe); }
                    catch { File.Move(exe, cadangan); }
                }
                File.WriteAllBytes(exe, isi);
                return exe;
            }
            catch (Exception ex)
            {
                log.Add("[PERIKSA] " + Lang.F("Server MCP tidak bisa ditulis ke {0} ({1}).", exe, SchedIO.OneLine(ex.Message)));
                // The failure note is always logged, even when an existing, possibly outdated file
                // is still returned.
                return File.Exists(exe) ? exe : null;
            }
        }

        /// <summary>
        /// Byte-by-byte equality; arrays of different length differ at once.
        /// </summary>
        private static bool Sama(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Running means a current Konektor.App is registered and reports itself as running.
        /// </summary>
        private static bool Hidup() { Konektor.App a = Konektor.App.Aktif; return a != null && a.Hidup; }

        private static string Nyalakan(UIApplication ua)
        {
            if (Hidup()) return null;
            Konektor.App a = new Konektor.App();
            a.OnStartup(ua);
            // The new instance is kept as Aktif only when its startup succeeded; on failure a
            // message naming the port range is returned.
            if (!a.Hidup) return Lang.F("Port {0} sampai {1} terpakai semua, jadi MCP tidak bisa dinyalakan. Tutup salah satu Revit lalu coba lagi.", 48970, 48979);
            Konektor.App.Aktif = a;
            return null;
        }

        private static void Matikan()
        {
            Konektor.App a = Konektor.App.Aktif;
            // Aktif is cleared before OnShutdown so Hidup reports stopped even if shutdown throws.
            Konektor.App.Aktif = null;
            if (a != null) a.OnShutdown();
        }

        // Return: true kalau ada yang berubah dan tampilan perlu disusun ulang.
        internal static bool Jaga(UIApplication ua)
        {
            DateTime kini = System.DateTime.UtcNow;
            if ((kini - _cek).TotalSeconds < 2.5) return false;
            _cek = kini;
            Process[] daftar = Process.GetProcessesByName(EXE_DESKTOP);
            bool desk = daftar.Length > 0;
            foreach (Process p in daftar) p.Dispose();
            // Nothing happens while the process presence is unchanged; only a transition starts or
            // stops the connector.
            if (desk == _desktop) return false;
            _desktop = desk;
            // The switch follows the desktop server process. When it appears the connector is
            // started, and when the last one exits the connector is stopped. This is why turning
            // Rennovel off in Claude Desktop also turns this switch off.
            if (desk) Nyalakan(ua); else Matikan();
            App.LampuMcp(Hidup());
            return true;
        }

        private static void Klien(Label v, bool ada, bool daftar)
        {
            // Three states: not installed (dimmed), registered (normal), installed but not
            // registered (warning colour).
            v.Text = Lang.T(!ada ? "Belum terpasang" : daftar ? "Terdaftar" : "Belum terdaftar");
            v.ForeColor = !ada ? Ui.DIM : daftar ? Ui.FG : Theme.WarnBar;
        }

        private static void Klien(List<string> hasil, string nama, string g)
        {
            // null adds nothing; an empty string adds a restart hint; any other text is shown as
            // the registration error. Identical messages are added once.
            if (g == null) return;
            string pesan = g == "" ? Lang.F("Tutup {0} sampai benar-benar keluar lalu buka lagi, supaya Rennovel terbaca di sana.", nama) : Lang.F("Rennovel tidak bisa didaftarkan ke {0} ({1}).", nama, g);
            if (!hasil.Contains(pesan)) hasil.Add(pesan);
        }

        private static readonly Color HIJAU = Color.FromArgb(52, 168, 83);

        /// <summary>
        /// An owner-drawn toggle whose knob slides between off (_pos 0) and on (_pos 1); it raises
        /// Diklik instead of changing itself, so the caller decides the new state through Nyala.
        /// </summary>
        internal sealed class Saklar : Control
        {
            private readonly Timer _t = new Timer();
            private bool _nyala;
            private float _pos;

            public Saklar()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Height follows the line height with a 16 px floor and width is 1.8 times height,
                // e.g. Baris 18 gives round(14.4) = 14, raised to 16, and width round(28.8) = 29.
                int tinggi = Math.Max(16, (int)Math.Round(Theme.Baris * 0.8));
                Size = new Size((int)Math.Round(tinggi * 1.8), tinggi);
                Cursor = Cursors.Hand;
                BackColor = Ui.BG;
                _t.Interval = 15;
                _t.Tick += delegate
                {
                    float tuju = _nyala ? 1 : 0;
                    // Each 15 ms tick moves _pos 0.2 toward the target and snaps once within 0.2,
                    // so a full slide takes about five ticks.
                    _pos += Math.Sign(tuju - _pos) * 0.2f;
                    if (Math.Abs(_pos - tuju) < 0.2f) { _pos = tuju; _t.Stop(); }
                    Invalidate();
                };
            }

            public bool Nyala
            {
                get { return _nyala; }
                set
                {
                    if (value == _nyala) return;
                    _nyala = value;
                    // Animation runs only on a shown control; before that the knob jumps straight
                    // to its end position.
                    if (IsHandleCreated && Visible) _t.Start();
                    else { _pos = value ? 1 : 0; Invalidate(); }
                }
            }

            public event EventHandler Diklik;

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                // Clicks on a disabled switch raise nothing.
                if (Enabled && Diklik != null) Diklik(this, e);
            }

            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
                Invalidate();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) _t.Dispose();
                base.Dispose(disposing);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                float w = Width - 1f, h = Height - 1f;
                Color mati = Theme.Dark ? Color.FromArgb(72, 72, 78) : Color.FromArgb(190, 190, 196);
                Color nyala = Theme.Accent;
                // The track colour blends from the off grey to the accent colour with the knob
                // position; disabled tracks are drawn with alpha 110.
                Color latar = Campur(mati, nyala, _pos);
                if (!Enabled) latar = Color.FromArgb(110, latar);
                using (GraphicsPath gp = new GraphicsPath())
                using (SolidBrush b = new SolidBrush(latar))
                {
                    // Two half-circle arcs of diameter h joined by CloseFigure form the
                    // pill-shaped track.
                    gp.AddArc(0, 0, h, h, 90, 180);
                    gp.AddArc(w - h, 0, h, h, 270, 180);
                    gp.CloseFigure();
                    g.FillPath(b, gp);
                }
                float s = h - 4f;
                // The knob diameter is h - 4 and it travels from x = 2 to w - 2 - s; e.g. width 29
                // and height 16 give h = 15, s = 11 and x from 2 to 15.
                float x = 2f + _pos * (w - 4f - s);
                using (SolidBrush b = new SolidBrush(Enabled ? Color.White : Color.FromArgb(200, 200, 200)))
                    g.FillEllipse(b, x, 2f, s, s);
            }

            private static Color Campur(Color a, Color b, float t)
            {
                // Linear blend per channel: t = 0 gives a, t = 1 gives b; alpha is always opaque.
                return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
            }
        }

        /// <summary>
        /// Creates a label added to the form; AutoSize is off because susun sets every bound, and
        /// UseMnemonic is off so an '&amp;' in text shows literally.
        /// </summary>
        private static Label Teks(Form f, Font ft)
        {
            Label l = new Label();
            l.UseMnemonic = false;
            l.AutoSize = false;
            l.Font = ft;
            l.ForeColor = Ui.FG;
            l.BackColor = Ui.BG;
            f.Controls.Add(l);
            return l;
        }
    }

    internal static class ClaudeDesktop
    {
        /// <summary>
        /// Keadaan returns one of these three values.
        /// </summary>
        public const int TAK_ADA = 0, BELUM_LOGIN = 1, LOGIN = 2;
        private const string NAMA_DESKTOP = "Rennovel";
        private const string DAFTAR_PAKET = "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages";
        private const string BAK = ".rennovel.bak";

        // Semua folder konfigurasi yang config.json-nya ada; bisa lebih dari satu.
        public static List<string> Folder()
        {
            var hasil = new List<string>();
            try
            {
                string msix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Claude-Data");
                if (Directory.Exists(msix))
                    foreach (string d in Directory.GetDirectories(msix, "claude_*"))
                        if (File.Exists(Path.Combine(d, "config.json"))) hasil.Add(d);
                string generasi1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
                if (hasil.Count == 0 && File.Exists(Path.Combine(generasi1, "config.json"))) hasil.Add(generasi1);
            }
            catch { }
            return hasil;
        }

        public static bool PaketClaude(string nama)
        {
            // Matches names whose part before the first '_' is exactly "Claude" or ends with
            // ".Claude", ignoring case.
            if (string.IsNullOrEmpty(nama)) return false;
            string depan = nama.Split('_')[0];
            return depan.Equals("Claude", StringComparison.OrdinalIgnoreCase) || depan.EndsWith(".Claude", StringComparison.OrdinalIgnoreCase);
        }

        public static string Keluarga(string nama)
        {
            // Keeps the part before the first '_' and from the last '_' on, e.g.
            // "Foo.Claude_2_x64__h" becomes "Foo.Claude_h"; a name without '_' is returned
            // unchanged.
            int depan = nama.IndexOf('_'), akhir = nama.LastIndexOf('_');
            return depan >= 0 ? nama.Substring(0, depan) + nama.Substring(akhir) : nama;
        }

        /// <summary>
        /// Collects package names from the per-user registry list and the local Packages folder,
        /// then keeps matching family names without case-insensitive duplicates; each source
        /// failing alone is ignored.
        /// </summary>
        private static List<string> Paket()
        {
            var hasil = new List<string>();
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DAFTAR_PAKET))
                    if (k != null) hasil.AddRange(k.GetSubKeyNames());
            }
            catch { }
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                if (Directory.Exists(dir)) foreach (string d in Directory.GetDirectories(dir)) hasil.Add(Path.GetFileName(d));
            }
            catch { }
            var keluarga = new List<string>();
            foreach (string n in hasil)
                if (PaketClaude(n) && !keluarga.Exists(x => string.Equals(x, Keluarga(n), StringComparison.OrdinalIgnoreCase))) keluarga.Add(Keluarga(n));
            return keluarga;
        }

        public static int Keadaan()
        {
            bool ada = false;
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Installed means a matching package family or a claude.exe under the local data
                // folder; any error counts as not installed.
                ada = Paket().Count > 0 || File.Exists(Path.Combine(local, "AnthropicClaude", "claude.exe"));
            }
            catch { }
            if (!ada) return TAK_ADA;
            foreach (string folder in Folder())
            {
                var cfg = BacaJson(Path.Combine(folder, "config.json"));
                foreach (string kunci in new[] { "oauth:tokenCacheV2", "oauth:tokenCache" })
                {
                    string isi = Konektor.Json.Get(cfg, kunci) as string;
                    // Logged in means any config folder holds a token cache string longer than 20
                    // characters under either key; otherwise an installed client reports
                    // BELUM_LOGIN.
                    if (!string.IsNullOrEmpty(isi) && isi.Length > 20) return LOGIN;
                }
            }
            return BELUM_LOGIN;
        }

        /// <summary>
        /// Writes the server entry into every config folder; baru is true if at least one file
        /// changed, and the first error is returned at once, leaving earlier folders already
        /// written.
        /// </summary>
        public static string Daftar(string exe, out bool baru)
        {
            baru = false;
            foreach (string folder in Folder())
            {
                string p = Path.Combine(folder, "claude_desktop_config.json");
                string g = Ubah(p, srv =>
                {
                    var lama = Konektor.Json.Get(srv, NAMA_DESKTOP) as Dictionary<string, object>;
                    // An entry already pointing at the same exe is left alone, so repeated clicks
                    // do not rewrite the file or ask for a restart again.
                    if (lama != null && Konektor.Json.Get(lama, "command") as string == exe) return false;
                    srv[NAMA_DESKTOP] = new Dictionary<string, object>{ { "command", exe }, { "args", new List<object>() } };
                    return true;
                });
                if (g == "") baru = true;
                else if (g != null) return g;
            }
            return null;
        }

        /// <summary>
        /// Result contract: null when the callback reports no change, "" after a write, otherwise
        /// an error text.
        /// </summary>
        private static string Ubah(string p, Func<Dictionary<string, object>, bool> ubah)
        {
            try
            {
                object akar = BacaJson(p);
                // An existing file that did not parse as a JSON object is refused rather than
                // replaced by a fresh object.
                if (File.Exists(p) && !(akar is Dictionary<string, object>)) return Lang.F("{0} bukan JSON yang sah - tidak ditimpa", p);
                var atas = akar as Dictionary<string, object> ?? new Dictionary<string, object>();
                var srv = Konektor.Json.Get(atas, "mcpServers") as Dictionary<string, object> ?? new Dictionary<string, object>();
                if (!ubah(srv)) return null;
                atas["mcpServers"] = srv;
                // The backup is taken only once, so it keeps the first pre-Rennovel version across
                // later rewrites.
                if (File.Exists(p) && !File.Exists(p + BAK)) File.Copy(p, p + BAK);
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(p, Konektor.Json.Write(atas), new UTF8Encoding(false));
                return "";
            }
            catch (Exception ex) { return SchedIO.OneLine(ex.Message); }
        }

        // Dibuka tanpa kunci dan FileShare.ReadWrite, karena proses ini bisa saja
        // membaca claude_desktop_config.json tepat bersamaan dengan saat Claude Desktop menulisnya.
        private static object BacaJson(string p)
        {
            try
            {
                // Returns null for a missing file and for any read or parse failure, so callers
                // cannot tell the two apart without checking File.Exists.
                if (!File.Exists(p)) return null;
                using (FileStream f = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader r = new StreamReader(f, Encoding.UTF8))
                    return Konektor.Json.Parse(r.ReadToEnd());
            }
            catch { return null; }
        }
    }
}
