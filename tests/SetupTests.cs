/*
 * Drives the installer's MainForm on the test thread the way a user would, inside a throwaway home
 * folder for each test. The constructor points the XDG config and data folders, CODEX_HOME and
 * both Mono registry stores into one temporary root, and Dispose puts back the saved environment
 * values and stores before deleting that root. Each test registers Revit installs through HKLM
 * keys and folders, opens a Jendela, clicks list rows and buttons, and checks the message box text
 * and the files, registry keys and config.toml left behind. One test then starts the built
 * Revit.exe under mono with the same home to see the installed add-in start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using MainForm = RennovelSetup.MainForm;
using Xunit;

namespace Rennovel.Tests
{
    /// <summary>
    /// Installer RennovelSetup.exe lewat jendelanya, seperti pengguna: baris dicentang dengan
    /// klik mouse, tombol diklik, kotak pesan dibaca lalu ditutup. Tiap uji memakai rumah
    /// sementara sendiri (folder pengguna, registri, config Codex).
    /// </summary>
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Output folder of the test run: the built Rennovel.dll, RennovelMcp.exe and
        /// RennovelSetup.exe are compared against from here, and Revit.exe is launched from here.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// All five paths sit under one root named with a fresh Guid for each test instance, so
        /// tests never share files; rumah is the home folder the child Revit.exe gets as HOME.
        /// </summary>
        readonly string akar, rumah, roaming, lokal, codex;
        /// <summary>
        /// Value each variable had before Env changed it, null when it was unset; Dispose writes
        /// these back, and writing null removes the variable again.
        /// </summary>
        readonly Dictionary<string, string> envLama = new Dictionary<string, string>();
        /// <summary>
        /// The two store objects Mono's KeyHandler held before redirection, returned by
        /// Registri.Alihkan and handed to Registri.Pulihkan.
        /// </summary>
        readonly object[] registriLama;

        public SetupTests()
        {
            // The "N" format gives 32 hex digits without dashes, so the folder name is one plain
            // path segment.
            akar = Path.Combine(Path.GetTempPath(), "rennovel-setup-" + Guid.NewGuid().ToString("N"));
            rumah = Path.Combine(akar, "home");
            roaming = Path.Combine(rumah, ".config");
            lokal = Path.Combine(rumah, ".local", "share");
            codex = Path.Combine(rumah, ".codex");
            // Only the config and data folders are created here; whether the .codex folder exists
            // is left to each test, because some tests create it and some do not.
            Directory.CreateDirectory(roaming);
            Directory.CreateDirectory(lokal);

            // Di Mono %APPDATA% dan %LOCALAPPDATA% mengikuti XDG_* yang dibaca ulang tiap
            // GetFolderPath. HOME dibaca Mono sekali saat proses mulai, jadi ~/.codex diganti
            // CODEX_HOME (jalan yang juga dibaca KlienMcp), dan registri dialihkan di bawah.
            Env("XDG_CONFIG_HOME", roaming);
            Env("XDG_DATA_HOME", lokal);
            Env("CODEX_HOME", codex);
            // The machine store path set here is the same one passed to Alihkan below, so a child
            // process given this environment reads the same HKLM keys this process writes.
            Env("MONO_REGISTRY_PATH", Path.Combine(akar, "registri"));
            // The user store goes under rumah/.mono/registry, where a child started with
            // HOME=rumah keeps its HKCU, and the machine store goes to the MONO_REGISTRY_PATH
            // folder.
            registriLama = Registri.Alihkan(Path.Combine(rumah, ".mono", "registry"), Path.Combine(akar, "registri"));
        }

        public void Dispose()
        {
            // Stores go back first, then every changed variable, so later tests in the same
            // process see the original environment; the temporary root is deleted last and a
            // failed delete is ignored.
            Registri.Pulihkan(registriLama);
            foreach (var kv in envLama) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            try { Directory.Delete(akar, true); } catch { }
        }

        void Env(string nama, string nilai)
        {
            // Records the value present just before this call; each name is set only once, in the
            // constructor, so this is the value from before the test.
            envLama[nama] = Environment.GetEnvironmentVariable(nama);
            Environment.SetEnvironmentVariable(nama, nilai);
        }

        // ── Uji ──────────────────────────────────────────────────────────

        [Fact]
        public void DaftarVersiMenampilkanRevitYangAdaDanYangSudahTerpasang()
        {
            PasangRevit("2024");
            PasangRevit("2026");
            TandaTanpaRevitExe("2025");   // kunci tertinggal setelah Revit 2025 dicopot
            // A Rennovel.addin in the 2026 Addins folder is what makes that row show as already
            // installed.
            Directory.CreateDirectory(Addins("2026"));
            File.WriteAllText(Path.Combine(Addins("2026"), "Rennovel.addin"), "<RevitAddIns />");

            using (var j = new Jendela())
            {
                // The list always has ten rows, 2018 through 2027, whether or not each Revit
                // exists, so a row's index is its year minus 2018: 2019 at 1, 2024 at 6, 2025 at
                // 7, 2026 at 8.
                Assert.Equal(Enumerable.Range(2018, 10).Select(t => "Revit " + t),
                             j.Baris.Select(b => b.Substring(0, 10)));
                Assert.Equal("Revit 2024", j.Baris[6]);
                Assert.Equal("Revit 2026   (sudah terpasang)", j.Baris[8]);
                // 2019 has no registry key at all, while 2025 has a key whose folder has no
                // Revit.exe; both get the same not-present label.
                Assert.Equal("Revit 2019   -  Revit-nya belum ada di sini", j.Baris[1]);
                Assert.Equal("Revit 2025   -  Revit-nya belum ada di sini", j.Baris[7]);

                // Baris redup: teksnya abu-abu, bukan warna teks biasa, dan klik tidak mencentangnya.
                Assert.True(j.AdaWarna(6, Color.FromArgb(235, 235, 235)));
                // The colour (235,235,235) is drawn in the available 2024 row but not in the
                // dimmed 2019 row, which instead contains (112,112,118).
                Assert.False(j.AdaWarna(1, Color.FromArgb(235, 235, 235)));
                Assert.True(j.AdaWarna(1, Color.FromArgb(112, 112, 118)));
                // Clicks on dimmed rows must not tick them, so Pasang still finds nothing ticked
                // and no 2019 Addins folder is created.
                j.Klik("2019");
                j.Klik("2025");
                Assert.Equal("Centang dulu versi Revit-nya.", j.Tekan("Pasang"));
                Assert.False(Directory.Exists(Addins("2019")));
            }
        }

        [Fact]
        public void PasangDuaVersiLaluRevitMemuatAddIn()
        {
            PasangRevit("2024");
            PasangRevit("2026");
            Directory.CreateDirectory(codex);   // ChatGPT desktop (Codex) terpasang

            using (var j = new Jendela())
            {
                j.Klik("2024");
                j.Klik("2026");
                string laporan = j.Tekan("Pasang");
                // Only the start of the report is checked; after the install both rows are
                // relabelled in place while the window stays open.
                Assert.StartsWith("Selesai dipasang.", laporan);
                Assert.Equal("Revit 2024   (sudah terpasang)", j.Baris[6]);
                Assert.Equal("Revit 2026   (sudah terpasang)", j.Baris[8]);
            }

            // Each chosen year must get a byte-for-byte copy of the built Rennovel.dll and a
            // manifest whose Assembly path points at that exact copy.
            byte[] dll = File.ReadAllBytes(Path.Combine(Bin, "Rennovel.dll"));
            foreach (string v in new[] { "2024", "2026" })
            {
                string p = Path.Combine(Addins(v), "Rennovel.dll");
                Assert.Equal(dll, File.ReadAllBytes(p));
                XmlElement addin = (XmlElement)Xml(Path.Combine(Addins(v), "Rennovel.addin")).SelectSingleNode("/RevitAddIns/AddIn");
                Assert.Equal("Application", addin.GetAttribute("Type"));
                Assert.Equal("Rennovel.App", addin["FullClassName"].InnerText);
                Assert.Equal(p, addin["Assembly"].InnerText);
            }
            // 2025 was never registered as a Revit install, so no Addins folder may appear for it.
            Assert.False(Directory.Exists(Addins("2025")));

            // The uninstall entry is read back through the redirected user store and must carry
            // the add-in's version constant.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rennovel"))
                Assert.Equal(Rennovel.Util.VERSION, k.GetValue("DisplayVersion"));

            // The MCP server is copied once into the local data folder rather than once per year,
            // and config.toml gains an mcp_servers.rennovel table naming that exe with an empty
            // args list, joined with \n line endings.
            string exe = Path.Combine(lokal, "Rennovel", "mcp", "RennovelMcp.exe");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Bin, "RennovelMcp.exe")), File.ReadAllBytes(exe));
            string toml = File.ReadAllText(Path.Combine(codex, "config.toml"));
            Assert.Contains("[mcp_servers.rennovel]\ncommand = \"" + exe + "\"\nargs = []\n", toml);

            // Revit 2024 (pengganti) dibuka dengan rumah yang sama: ia memuat add-in yang terpasang
            // dan memanggil OnStartup-nya. Di Mono OnStartup boleh berhenti di ikon ribbon pertama:
            // Mono tidak punya PresentationCore (WPF) dan melaporkannya di stderr; sampai di sana
            // add-in sudah berjalan.
            string keluaran = JalankanRevit("2024");
            // Looks for the first line, from stdout or stderr, that reports OnStartup; the whole
            // output is the assertion message, so a failure shows everything the child printed.
            string mulai = keluaran.Split('\n').Select(b => b.Trim())
                .FirstOrDefault(b => b.StartsWith("Rennovel.App: OnStartup ", StringComparison.Ordinal));
            Assert.True(mulai == "Rennovel.App: OnStartup Succeeded"
                        || (mulai != null && keluaran.Contains("Could not load file or assembly 'PresentationCore")), keluaran);
        }

        [Fact]
        public void TanpaCentangAtauSaatRevitJalanTidakAdaYangDisentuh()
        {
            PasangRevit("2024");
            using (var j = new Jendela())
            {
                // Nothing is ticked yet, so this first press is refused.
                Assert.Equal("Centang dulu versi Revit-nya.", j.Tekan("Pasang"));

                j.Klik("2024");
                // A process named Revit has to be running while Pasang is pressed: /bin/sleep
                // copied under that name and given 60 seconds provides one, and finally kills it
                // even when the assertion throws.
                string revit = Path.Combine(akar, "Revit");
                File.Copy("/bin/sleep", revit);
                using (Process p = Process.Start(new ProcessStartInfo(revit, "60") { UseShellExecute = false }))
                    try
                    {
                        Assert.StartsWith("Revit masih terbuka.", j.Tekan("Pasang"));
                    }
                    finally { p.Kill(); p.WaitForExit(); }
            }
            // Neither refused press may leave anything behind: no Autodesk folder, no local
            // Rennovel folder and no uninstall key.
            Assert.False(Directory.Exists(Path.Combine(roaming, "Autodesk")));
            Assert.False(Directory.Exists(Path.Combine(lokal, "Rennovel")));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rennovel"))
                Assert.Null(k);
        }

        [Fact]
        public void CopotSatuVersiMenyisakanYangLainDanCopotTerakhirMembersihkan()
        {
            PasangRevit("2024");
            PasangRevit("2026");
            Directory.CreateDirectory(codex);
            // A foreign mcp_servers table that has to survive the install and both uninstalls
            // unchanged, byte for byte.
            File.WriteAllText(Path.Combine(codex, "config.toml"), "[mcp_servers.lain]\ncommand = \"lain.exe\"\n");
            // Sisa dari Revit 2019 yang sudah dicopot: tidak tampil di daftar, ikut dibersihkan.
            Directory.CreateDirectory(Addins("2019"));
            File.WriteAllText(Path.Combine(Addins("2019"), "Rennovel.addin"), "<RevitAddIns />");
            // A saved file in the roaming Rennovel folder; it must be gone, folder and all, after
            // the last uninstall.
            string ingatan = Path.Combine(roaming, "Rennovel", "ingatan", "x.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(ingatan));
            File.WriteAllText(ingatan, "a\tb");
            string kunci = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rennovel";

            using (var j = new Jendela())
            {
                j.Klik("2024");
                j.Klik("2026");
                Assert.StartsWith("Selesai dipasang.", j.Tekan("Pasang"));

                j.Klik("2026");   // centang 2026 dilepas, tinggal 2024
                // Copot acts only on ticked rows: 2024 loses its files, while 2026's files, the
                // uninstall key, the rennovel table in config.toml and the installer copy in the
                // local folder stay, because 2026 is still installed.
                Assert.StartsWith("Selesai dicopot.", j.Tekan("Copot"));
                Assert.Equal("Revit 2024", j.Baris[6]);
                Assert.False(File.Exists(Path.Combine(Addins("2024"), "Rennovel.addin")));
                Assert.False(File.Exists(Path.Combine(Addins("2024"), "Rennovel.dll")));
                Assert.True(File.Exists(Path.Combine(Addins("2026"), "Rennovel.addin")));
                Assert.True(File.Exists(Path.Combine(Addins("2026"), "Rennovel.dll")));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(kunci)) Assert.NotNull(k);
                Assert.Contains("[mcp_servers.rennovel]", File.ReadAllText(Path.Combine(codex, "config.toml")));
                Assert.True(File.Exists(Path.Combine(lokal, "Rennovel", "RennovelSetup.exe")));

                // Ticks survive an operation, so 2024 is still ticked after the first Copot:
                // clicking it unticks it and clicking 2026 ticks it, which leaves only 2026.
                j.Klik("2024");
                j.Klik("2026");   // tinggal 2026, yang terakhir
                Assert.StartsWith("Selesai dicopot.", j.Tekan("Copot"));
                Assert.Equal("Revit 2026", j.Baris[8]);
            }
            // After the last uninstall no file remains anywhere under Autodesk, including the 2019
            // leftover that never showed in the list, and the key, the rennovel table and both
            // Rennovel folders are gone.
            Assert.Empty(Directory.GetFiles(Path.Combine(roaming, "Autodesk"), "*", SearchOption.AllDirectories));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(kunci)) Assert.Null(k);
            Assert.Equal("[mcp_servers.lain]\ncommand = \"lain.exe\"\n", File.ReadAllText(Path.Combine(codex, "config.toml")));
            Assert.False(Directory.Exists(Path.Combine(lokal, "Rennovel")));
            Assert.False(Directory.Exists(Path.Combine(roaming, "Rennovel")));
            // Installer yang sedang dipakai uji ini tidak ikut terhapus.
            Assert.True(File.Exists(Path.Combine(Bin, "RennovelSetup.exe")));
        }

        [Fact]
        public void PasangUlangMenghapusLogTeknisDanJejakAiSaja()
        {
            PasangRevit("2024");
            // Three files in the local Rennovel folder, a .tsv under jala and two under mcp, and
            // one in the roaming ingatan folder, which must survive a reinstall.
            string jala = Path.Combine(lokal, "Rennovel", "jala", "nasib-benda-20260101-000000-000.tsv");
            string kode = Path.Combine(lokal, "Rennovel", "mcp", "kode.log");
            string lama = Path.Combine(lokal, "Rennovel", "mcp", "RennovelMcp.exe.old");
            string ingatan = Path.Combine(roaming, "Rennovel", "ingatan", "x.txt");
            foreach (string f in new[] { jala, kode, lama, ingatan })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, "x");
            }

            using (var j = new Jendela())
            {
                j.Klik("2024");
                string laporan = j.Tekan("Pasang");
                // The two counts add up to the three local files; the roaming file is not counted,
                // and the emptied jala folder is removed as well.
                Assert.Contains("Log teknis: 1 berkas dihapus", laporan);
                Assert.Contains("Jejak AI: 2 berkas dihapus", laporan);
            }
            Assert.False(Directory.Exists(Path.GetDirectoryName(jala)));
            Assert.False(File.Exists(kode));
            Assert.False(File.Exists(lama));
            Assert.True(File.Exists(ingatan));
        }

        // ── Pembantu ─────────────────────────────────────────────────────

        string Addins(string v) { return Path.Combine(roaming, "Autodesk", "Revit", "Addins", v); }

        // Seperti pemasangan Revit: tanda registri dan folder berisi Revit.exe.
        void PasangRevit(string tahun)
        {
            // Each install gets its own folder under the root, holding an empty Revit.exe; as the
            // first test shows, an empty file is enough for the row to count as present.
            string folder = Path.Combine(akar, "Revit " + tahun);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Revit.exe"), "");
            Tanda(tahun, folder);
        }

        /// <summary>
        /// Registers the year with a folder that is never created, which the list shows as not
        /// present.
        /// </summary>
        void TandaTanpaRevitExe(string tahun) { Tanda(tahun, Path.Combine(akar, "hilang " + tahun)); }

        static void Tanda(string tahun, string folder)
        {
            // Written through Registry.LocalMachine, so the key lands in the redirected machine
            // store; Flush writes the value out before the key is closed.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\Revit\" + tahun + @"\REVIT-05:0409"))
            {
                k.SetValue("InstallationLocation", folder);
                k.Flush();
            }
        }

        static XmlDocument Xml(string p)
        {
            var d = new XmlDocument();
            d.Load(p);
            return d;
        }

        // `mono Revit.exe TAHUN` dengan rumah uji ini; stdin langsung ditutup supaya ia selesai.
        string JalankanRevit(string tahun)
        {
            // The Revit.exe path is quoted in case Bin contains spaces; the year is its only
            // argument.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Revit.exe") + "\" " + tahun) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            // HOME has to be set explicitly because Mono reads it once when the process starts;
            // the other four variables are copied from this process, where the constructor set
            // them.
            psi.EnvironmentVariables["HOME"] = rumah;
            foreach (string n in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "CODEX_HOME", "MONO_REGISTRY_PATH" })
                psi.EnvironmentVariables[n] = Environment.GetEnvironmentVariable(n);
            var keluar = new StringBuilder();
            using (Process p = Process.Start(psi))
            {
                // Both streams append to one buffer under the same lock because the two handlers
                // can run at the same time; null Data marks the end of a stream and is skipped.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (keluar) keluar.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (keluar) keluar.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.StandardInput.Close();
                // Waits up to 60 seconds and kills the child after that; the final WaitForExit
                // without a timeout also waits for the asynchronous readers to finish, so the
                // buffer is complete when it is returned.
                if (!p.WaitForExit(60000)) { p.Kill(); p.WaitForExit(); }
                p.WaitForExit();
            }
            lock (keluar) return keluar.ToString();
        }

        /// <summary>
        /// MainForm terbuka di utas uji. Klik baris lewat tekanan mouse di tengah barisnya, klik
        /// tombol lewat PerformClick; kotak pesan yang muncul dibaca dan ditutup oleh timer
        /// WinForms, yang tetap berdetak di dalam loop modalnya.
        /// </summary>
        sealed class Jendela : IDisposable
        {
            readonly MainForm f;
            readonly ListBox daftar;
            readonly System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            /// <summary>
            /// Texts of the dialogs closed since the last Tekan; cleared at the start of each
            /// press.
            /// </summary>
            readonly List<string> pesan = new List<string>();

            public Jendela()
            {
                f = new MainForm();
                f.Show();
                // Processes the messages from Show before the list is looked up and the timer
                // starts.
                Application.DoEvents();
                // The form must contain exactly one ListBox directly among its controls; Single
                // throws otherwise.
                daftar = f.Controls.OfType<ListBox>().Single();
                t.Interval = 50;
                t.Tick += delegate { TutupPesan(); };
                t.Start();
            }

            /// <summary>
            /// Rebuilt from the items' string form on every read, so it always reflects relabelling
            /// done after an install or uninstall.
            /// </summary>
            public List<string> Baris { get { return daftar.Items.Cast<object>().Select(Convert.ToString).ToList(); } }

            public void Klik(string tahun)
            {
                int i = Baris.FindIndex(b => b.StartsWith("Revit " + tahun, StringComparison.Ordinal));
                Rectangle r = daftar.GetItemRectangle(i);
                // The press lands 12 pixels in from the row's left edge at half its height: a row
                // with Top 40 and Height 20 is pressed at (Left + 12, 50).
                var e = new MouseEventArgs(MouseButtons.Left, 1, r.Left + 12, r.Top + r.Height / 2, 0);
                // OnMouseDown is protected, so it is called through reflection to give the list
                // the same event a real left press raises.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(daftar, new object[] { e });
                Application.DoEvents();
            }

            // Return: teks satu-satunya kotak pesan yang muncul.
            public string Tekan(string tombol)
            {
                pesan.Clear();
                // The button is matched by its exact text; PerformClick runs the handler, and any
                // message box it opens is read and closed by the timer before the handler returns.
                f.Controls.OfType<Button>().Single(b => b.Text == tombol).PerformClick();
                Application.DoEvents();
                // Exactly one dialog must have appeared during the press; Assert.Single fails on
                // none or several and otherwise returns that text.
                return Assert.Single(pesan);
            }

            void TutupPesan()
            {
                // Copied to a list first, because closing a form changes OpenForms during the
                // loop.
                foreach (Form k in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Skips the main window and hidden forms, so only dialogs opened on top of it
                    // are read.
                    if (k == f || !k.Visible) continue;
                    // Kotak pesan Mono menyimpan teksnya di msgbox_text.
                    FieldInfo isi = k.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Falls back to the window title when the form has no such field.
                    pesan.Add(isi == null ? k.Text : (string)isi.GetValue(k));
                    // The first button is pressed to answer the dialog; a form without buttons is
                    // closed directly.
                    Button ok = k.Controls.OfType<Button>().FirstOrDefault();
                    if (ok != null) ok.PerformClick(); else k.Close();
                }
            }

            // Apakah baris i (seperti yang tergambar di layar) memuat piksel berwarna c.
            public bool AdaWarna(int i, Color c)
            {
                // Draws the whole list into a bitmap and scans only row i's rectangle, clipped to
                // the bitmap, for an exact ARGB match.
                using (var bmp = new Bitmap(daftar.Width, daftar.Height))
                {
                    daftar.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    Rectangle r = daftar.GetItemRectangle(i);
                    for (int y = r.Top; y < r.Bottom && y < bmp.Height; y++)
                        for (int x = r.Left; x < r.Right && x < bmp.Width; x++)
                            if (bmp.GetPixel(x, y).ToArgb() == c.ToArgb()) return true;
                }
                return false;
            }

            public void Dispose()
            {
                // The timer is disposed first so it cannot handle any more forms; the final
                // DoEvents processes the close messages.
                t.Dispose();
                f.Close();
                f.Dispose();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Registri Mono: HKCU disimpan di bawah HOME yang dibaca sekali saat proses mulai, dan
        /// jalur HKCU/HKLM serta kunci akarnya disimpan di Microsoft.Win32.KeyHandler. Uji ini
        /// mengarahkannya ke rumah sementara (sama dengan yang dipakai Revit.exe anak lewat HOME
        /// dan MONO_REGISTRY_PATH), lalu memulihkannya.
        /// </summary>
        static class Registri
        {
            const BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
            /// <summary>
            /// Passing true makes GetType throw when the type is absent, so redirection fails at
            /// once instead of going on with null.
            /// </summary>
            static readonly Type Kh = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler", true);

            public static object[] Alihkan(string pengguna, string mesin)
            {
                // Reads the current stores out of the static fields before Atur overwrites them.
                object[] lama = { Kh.GetField("user_store", S).GetValue(null), Kh.GetField("machine_store", S).GetValue(null) };
                Atur(pengguna, mesin);
                return lama;
            }

            public static void Pulihkan(object[] lama) { Atur(lama[0], lama[1]); }

            static void Atur(object pengguna, object mesin)
            {
                lock (Kh)
                {
                    // Both store fields are swapped and the two handler caches emptied, so keys
                    // opened after the switch are resolved against the new stores instead of
                    // handlers cached from the old ones.
                    Kh.GetField("user_store", S).SetValue(null, pengguna);
                    Kh.GetField("machine_store", S).SetValue(null, mesin);
                    ((Hashtable)Kh.GetField("key_to_handler", S).GetValue(null)).Clear();
                    ((Hashtable)Kh.GetField("dir_to_handler", S).GetValue(null)).Clear();
                }
            }
        }
    }
}
