using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Rennovel.Konektor;
using Xunit;

namespace Rennovel.Tests
{
    // Konektor MCP dari ujung ke ujung: RennovelMcp.exe (proses anak, JSON-RPC di stdin/stdout)
    // berbicara dengan konektor add-in di sesi Revit pengganti - Revit.exe sebagai proses, atau
    // sesi di proses uji (Sesi) yang utas ujinya memompa Idling dan ExternalEvent seperti Revit.
    public class KonektorTests
    {
        const int TUNGGU = 30000;
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        // ---------------------------------------------------------------- klien MCP

        sealed class Klien : IDisposable
        {
            readonly Process p;
            readonly BlockingCollection<string> keluar = new BlockingCollection<string>();
            readonly Action pompa;
            int nomor;

            // program: "mono" atau runtime bernama lain; exe: server MCP yang dijalankannya.
            public Klien(string program, string exe, Action pompa)
            {
                this.pompa = pompa;
                var psi = new ProcessStartInfo(program, "\"" + exe + "\"") {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                psi.EnvironmentVariables.Remove("REVIT_MCP_READONLY");
                p = Process.Start(psi);
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                new Thread(() => {
                    string l;
                    while ((l = p.StandardOutput.ReadLine()) != null) keluar.Add(l);
                    keluar.CompleteAdding();
                }) { IsBackground = true }.Start();
            }

            // Satu tools/call; sambil menunggu, sesi di proses uji dipompa.
            public Dictionary<string, object> Alat(string nama, Dictionary<string, object> arg)
            {
                int id = ++nomor;
                var m = O("jsonrpc", "2.0", "id", id, "method", "tools/call", "params", O("name", nama, "arguments", arg ?? O()));
                p.StandardInput.WriteLine(Json.Write(m));
                p.StandardInput.Flush();
                var batas = DateTime.UtcNow.AddMilliseconds(TUNGGU);
                string l;
                while (!keluar.TryTake(out l, pompa == null ? 200 : 20))
                {
                    Assert.True(DateTime.UtcNow < batas, "Tidak ada jawaban untuk " + nama + " dalam " + TUNGGU + " ms.");
                    if (pompa != null) pompa();
                }
                var r = (Dictionary<string, object>)Json.Parse(l);
                Assert.Equal((double)id, Json.Get(r, "id"));
                return (Dictionary<string, object>)Json.Get(r, "result");
            }

            // Hasil yang berhasil, sebagai objek JSON dari teksnya.
            public Dictionary<string, object> Ok(string nama, Dictionary<string, object> arg = null)
            {
                var r = Alat(nama, arg);
                Assert.True(Json.Get(r, "isError") is bool b && !b, nama + ": " + Teks(r));
                return Json.Parse(Teks(r)) as Dictionary<string, object>;
            }

            // Pesan galat alat.
            public string Galat(string nama, Dictionary<string, object> arg = null)
            {
                var r = Alat(nama, arg);
                Assert.Equal(true, Json.Get(r, "isError"));
                return Teks(r);
            }

            public void Tutup()
            {
                try { p.StandardInput.Close(); } catch { }
                if (!p.WaitForExit(TUNGGU)) p.Kill();
            }

            public void Dispose()
            {
                if (!p.HasExited) { try { p.Kill(); } catch { } }
                p.Dispose();
            }
        }

        static string Teks(Dictionary<string, object> hasil)
        {
            return (string)Json.Get(((List<object>)Json.Get(hasil, "content"))[0], "text");
        }

        static Dictionary<string, object> O(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static List<object> L(params object[] x) { return x.ToList(); }

        static List<Dictionary<string, object>> Daftar(object o)
        {
            return ((List<object>)o).Cast<Dictionary<string, object>>().ToList();
        }

        const string TAK_TERSAMBUNG = "Revit tidak tersambung.";

        // Sesi Revit milik uji ini (menurut pid) yang ditemukan revit_info; mesin yang sama bisa
        // menjalankan Revit lain. Diulang sampai banyaknya sama dengan yang diharapkan.
        static List<Dictionary<string, object>> TungguSesi(Klien k, ICollection<int> pid, int banyak)
        {
            var batas = DateTime.UtcNow.AddMilliseconds(TUNGGU);
            while (true)
            {
                var r = k.Alat("revit_info", null);
                var sesi = new List<Dictionary<string, object>>();
                if (!(Json.Get(r, "isError") is bool b && b))
                    sesi = Daftar(Json.Get(Json.Parse(Teks(r)), "sessions")).Where(x => pid.Contains((int)(double)Json.Get(x, "pid"))).ToList();
                else Assert.StartsWith(TAK_TERSAMBUNG, Teks(r));
                if (sesi.Count == banyak) return sesi;
                Assert.True(DateTime.UtcNow < batas, "Sesi yang ditemukan: " + sesi.Count + ", diharapkan " + banyak + ".");
                Thread.Sleep(300);
            }
        }

        // Tak ada konektor dari uji lain yang tertinggal di port 48970-48979.
        static void Padamkan()
        {
            var a = Konektor.App.Aktif;
            Konektor.App.Aktif = null;
            if (a != null) a.OnShutdown();
        }

        // ---------------------------------------------------------------- Revit.exe + Jaga

        // Revit.exe (pengganti) dengan add-in terpasang; konektornya mengikuti proses
        // RennovelMcpDesktop seperti saat Claude Desktop menjalankan server itu.
        [Fact]
        public void RevitExe_SesiDitemukanDipilihDikunciLaluDitutup()
        {
            Langganan.Mulai();
            string kerja = Path.Combine(Path.GetTempPath(), "konektor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(kerja);
            string addins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", "2024");
            Directory.CreateDirectory(addins);
            string manifest = Path.Combine(addins, "Rennovel.addin");
            File.WriteAllText(manifest,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<RevitAddIns>\n  <AddIn Type=\"Application\">\n    <Name>Rennovel</Name>\n" +
                "    <Assembly>" + Path.Combine(Folder, "Rennovel.dll") + "</Assembly>\n    <FullClassName>Rennovel.App</FullClassName>\n" +
                "    <AddInId>5b1f4b53-8b7e-4c39-9d3a-2f0e6a7c1d42</AddInId>\n    <VendorId>RNVL</VendorId>\n  </AddIn>\n</RevitAddIns>\n");

            // Di Windows nama proses server Claude Desktop adalah RennovelMcpDesktop. Di Mono nama
            // proses adalah nama berkas runtime-nya, jadi runtime disalin dengan nama itu.
            string runtime = Path.Combine(kerja, "RennovelMcpDesktop");
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime);
            File.Copy(Path.Combine(Folder, "RennovelMcp.exe"), Path.Combine(kerja, "RennovelMcpDesktop.exe"));
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + runtime + "\"") { UseShellExecute = false }).WaitForExit();

            var revit = new[] { MulaiRevit(), MulaiRevit() };
            try
            {
                var judul = new List<string>();
                foreach (var r in revit)
                {
                    string baris = null;
                    var batas = DateTime.UtcNow.AddMilliseconds(TUNGGU);
                    while ((baris == null || !baris.StartsWith("Dokumen aktif: ")) && DateTime.UtcNow < batas)
                        r.Value.TryTake(out baris, 200);
                    Assert.StartsWith("Dokumen aktif: ", baris);
                    judul.Add(baris.Substring(15));
                }

                var pid = revit.Select(r => r.Key.Id).ToList();

                // Tanpa server Desktop konektornya tetap mati.
                using (var biasa = new Klien("mono", Path.Combine(Folder, "RennovelMcp.exe"), null))
                {
                    Thread.Sleep(3500);
                    TungguSesi(biasa, pid, 0);
                    biasa.Tutup();
                }

                using (var desk = new Klien(runtime, Path.Combine(kerja, "RennovelMcpDesktop.exe"), null))
                {
                    // Jaga di kedua Revit melihat proses Desktop lalu menyalakan konektornya; use
                    // memilih sesi Revit pertama menurut port-nya.
                    var sesi = TungguSesi(desk, pid, 2);
                    Assert.All(sesi, x => Assert.Equal("Autodesk Revit 2024", Json.Get(x, "revit")));
                    Assert.All(sesi, x => Assert.InRange((double)Json.Get(x, "port"), 48970, 48979));
                    Func<int, double> port = i => (double)Json.Get(sesi.Single(x => (double)Json.Get(x, "pid") == pid[i]), "port");
                    var info = desk.Ok("revit_info", O("use", port(0)));
                    Assert.Equal(pid[0], (int)(double)Json.Get(Daftar(Json.Get(info, "sessions")).Single(x => (bool)Json.Get(x, "selected")), "pid"));
                    Assert.Contains("Revit sessions are open", (string)Json.Get(info, "note"));
                    Assert.Equal(judul[0], Json.Get(info, "active_document"));
                    Assert.Null(Json.Get(info, "target_document"));

                    // target mengunci file; file yang tak terbuka tidak dikunci.
                    info = desk.Ok("revit_info", O("target", "Tidak Ada.rvt"));
                    Assert.Null(Json.Get(info, "target_document"));
                    Assert.Contains("Tidak Ada.rvt", (string)Json.Get(info, "target_missing"));
                    info = desk.Ok("revit_info", O("target", judul[0]));
                    Assert.Equal(judul[0], Json.Get(info, "target_document"));

                    // File kedua dibuka dan aktif di layar (revit_new_project memindah kunci ke
                    // situ); kunci dikembalikan ke file pertama: alat bekerja di file itu.
                    string templat = Path.Combine(kerja, "DefaultMetric.rte");
                    File.WriteAllText(templat, "");
                    var baru = desk.Ok("revit_new_project", O("template", templat, "save_as", Path.Combine(kerja, "Kedua.rvt")));
                    Assert.Equal(true, Json.Get(baru, "opened"));
                    string kedua = (string)Json.Get(baru, "title");
                    Assert.Equal(kedua, Json.Get(desk.Ok("revit_info"), "target_document"));
                    info = desk.Ok("revit_info", O("target", judul[0]));
                    Assert.Equal(kedua, Json.Get(info, "active_document"));
                    Assert.Equal(judul[0], Json.Get(Json.Get(info, "document"), "title"));
                    var level = desk.Ok("revit_create_elements", O("levels", L(O("elevation_mm", 7000.0, "name", "Kunci 7000"))));
                    Assert.Equal(1.0, Json.Get(level, "done"));
                    Func<List<string>> namaLevel = () => Daftar(Json.Get(desk.Ok("revit_query_elements", O("category", "OST_Levels")), "elements"))
                        .Select(x => (string)Json.Get(x, "name")).ToList();
                    Assert.Contains("Kunci 7000", namaLevel());

                    // target="" melepas kunci: alat kembali ke file di layar.
                    info = desk.Ok("revit_info", O("target", ""));
                    Assert.Null(Json.Get(info, "target_document"));
                    Assert.Equal(kedua, Json.Get(Json.Get(info, "document"), "title"));
                    Assert.DoesNotContain("Kunci 7000", namaLevel());

                    // use memilih sesi kedua; Revit itu ditutup: panggilan berikutnya melaporkannya.
                    Assert.StartsWith("Tidak ada Revit di port/nomor 48980.", desk.Galat("revit_info", O("use", 48980.0)));
                    info = desk.Ok("revit_info", O("use", port(1)));
                    Assert.Equal(judul[1], Json.Get(info, "active_document"));
                    revit[1].Key.StandardInput.WriteLine("exit");
                    revit[1].Key.StandardInput.Flush();
                    Assert.True(revit[1].Key.WaitForExit(TUNGGU), "Revit.exe tidak berhenti.");
                    Assert.StartsWith("Revit yang dipilih sudah ditutup.", desk.Galat("revit_query_elements", O("category", "OST_Levels")));
                    TungguSesi(desk, pid, 1);

                    // Claude Desktop berhenti: konektor Revit yang tersisa ikut padam.
                    desk.Tutup();
                }
                using (var biasa = new Klien("mono", Path.Combine(Folder, "RennovelMcp.exe"), null))
                {
                    TungguSesi(biasa, pid, 0);
                    biasa.Tutup();
                }
            }
            finally
            {
                foreach (var r in revit)
                {
                    if (!r.Key.HasExited) { try { r.Key.Kill(); } catch { } }
                    r.Key.Dispose();
                }
                File.Delete(manifest);
                try { Directory.Delete(kerja, true); } catch { }
            }
        }

        // ---------------------------------------------------------------- panel MCP

        // Klik tombol MCP; dengan klik=true saklarnya diklik; lalu panel ditutup. Terlihat[0] adalah
        // panel sebelum saklar diklik.
        static Pengemudi Panel(Sesi s, bool klik)
        {
            var p = new Pengemudi();
            var l = p.Dialog(Lang.T(CmdMcp.JUDUL));
            if (klik)
                l.Aksi.Add(f =>
                {
                    var sk = f.Controls.OfType<CmdMcp.Saklar>().Single();
                    Assert.True(sk.Enabled, "Saklar tidak aktif.");
                    // Sesudah konektor dinyalakan/dimatikan, lampu ikon pita digambar ulang lewat WPF
                    // (App.MakeIcon), yang tidak ada di Mono (PLAN): di sini TypeLoadException, dan
                    // panel baru tersusun ulang saat dibuka lagi.
                    try { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sk, new object[] { EventArgs.Empty }); }
                    catch (TargetInvocationException e) when (e.InnerException is TypeLoadException) { }
                });
            l.Klik(Lang.T("Tutup"));
            Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik<CmdMcp>()));
            return p;
        }

        // ChatGPT (Codex) dianggap terpasang: folder CODEX_HOME-nya ada.
        static string Codex()
        {
            string codex = Path.Combine(Path.GetTempPath(), "konektor-codex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(codex);
            Environment.SetEnvironmentVariable("CODEX_HOME", codex);
            return codex;
        }

        [Fact]
        public void CmdMcp_SaklarMenyalakanDanMematikanKonektor()
        {
            Langganan.Aktifkan();
            string codex = Codex();
            try
            {
                using (var s = new Sesi())
                {
                    var awal = Panel(s, true).Terlihat[0].Teks;
                    Assert.Contains("ChatGPT", awal);
                    Assert.Contains(Lang.T("Belum terdaftar"), awal);
                    Assert.Contains(Lang.T("Terkendala"), awal);
                    Assert.NotNull(Konektor.App.Aktif);
                    var nyala = Panel(s, false).Terlihat[0].Teks;
                    Assert.Contains(Lang.T("Terdaftar"), nyala);
                    Assert.Contains(Lang.T("Siap pakai"), nyala);

                    // Server MCP ditulis dari sumber yang tertanam, dua salinan, dan didaftarkan ke ChatGPT.
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rennovel", "mcp");
                    string exe = Path.Combine(folder, "RennovelMcp.exe");
                    byte[] tertanam;
                    using (var st = typeof(CmdMcp).Assembly.GetManifestResourceStream("Rennovel.RennovelMcp.exe"))
                    using (var ms = new MemoryStream()) { st.CopyTo(ms); tertanam = ms.ToArray(); }
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "RennovelMcp.exe")), tertanam);
                    Assert.Equal(tertanam, File.ReadAllBytes(exe));
                    Assert.Equal(tertanam, File.ReadAllBytes(Path.Combine(folder, "RennovelMcpDesktop.exe")));
                    Assert.Contains(exe, File.ReadAllText(Path.Combine(codex, "config.toml")));

                    // Server yang ditulis panel menemukan sesi ini dan membaca dokumennya.
                    using (var k = new Klien("mono", exe, () => s.Pompa()))
                    {
                        var info = k.Ok("revit_info");
                        Assert.Equal((double)Process.GetCurrentProcess().Id, Json.Get(Daftar(Json.Get(info, "sessions")).Single(x => (bool)Json.Get(x, "selected")), "pid"));
                        Assert.Equal(s.Doc.Title, Json.Get(info, "active_document"));
                        Assert.Equal(s.Doc.Title, Json.Get(Json.Get(info, "document"), "title"));
                        Assert.Equal("Autodesk Revit 2024", Json.Get(info, "revit"));
                        k.Tutup();
                    }

                    // Klik lagi: konektor padam.
                    Panel(s, true);
                    Assert.Null(Konektor.App.Aktif);
                    Assert.Contains(Lang.T("Terkendala"), Panel(s, false).Terlihat[0].Teks);
                    using (var k = new Klien("mono", exe, null))
                    {
                        var r = k.Alat("revit_info", null);
                        if (!(Json.Get(r, "isError") is bool b && b))
                            Assert.DoesNotContain(Daftar(Json.Get(Json.Parse(Teks(r)), "sessions")), x => (double)Json.Get(x, "pid") == Process.GetCurrentProcess().Id);
                        k.Tutup();
                    }
                }
            }
            finally
            {
                Padamkan();
                Environment.SetEnvironmentVariable("CODEX_HOME", null);
                try { Directory.Delete(codex, true); } catch { }
            }
        }

        // Revit.exe 2024 dengan stdin terbuka; baris keluarannya terkumpul.
        static KeyValuePair<Process, BlockingCollection<string>> MulaiRevit()
        {
            var revit = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "Revit.exe") + "\" 2024") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            var layar = new BlockingCollection<string>();
            revit.OutputDataReceived += (s, e) => { if (e.Data != null) layar.Add(e.Data); };
            revit.ErrorDataReceived += (s, e) => { };
            revit.Start();
            revit.BeginOutputReadLine();
            revit.BeginErrorReadLine();
            return new KeyValuePair<Process, BlockingCollection<string>>(revit, layar);
        }
    }
}
