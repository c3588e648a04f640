/*
 * End-to-end tests of the MCP connector. Each test starts RennovelMcp.exe under mono as a child
 * process that speaks line-delimited JSON-RPC over stdin/stdout. The server talks to the add-in's
 * connector, either in separate Revit.exe processes or in a Sesi inside the test process. Klien
 * sends one tools/call at a time and waits for its reply; for the in-process session it keeps
 * calling a pump delegate, so the session's Idling and ExternalEvent work runs meanwhile. O, L and
 * Daftar build and unpack the dictionaries and lists used by Json. TungguSesi and TungguPort poll
 * until revit_info or the loopback ports reach an expected state. In-process tests switch the
 * connector on through the MCP panel, and their cleanup calls Padamkan, so no connector stays
 * bound for the next test.
 */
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
        /// <summary>
        /// Shared time limit in milliseconds for a tool reply, for session polling, for server exit
        /// and for the connector's port to close.
        /// </summary>
        const int TUNGGU = 30000;
        /// <summary>
        /// Test output directory, where RennovelMcp.exe, Revit.exe and Rennovel.dll are looked up.
        /// </summary>
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        // ---------------------------------------------------------------- klien MCP

        sealed class Klien : IDisposable
        {
            /// <summary>
            /// p is the server process. keluar queues its stdout lines from the reader thread.
            /// pompa is null when Revit runs in another process. nomor numbers the requests, so the
            /// first request carries id 1.
            /// </summary>
            readonly Process p;
            readonly BlockingCollection<string> keluar = new BlockingCollection<string>();
            readonly Action pompa;
            int nomor;

            // program: "mono" atau runtime bernama lain; exe: server MCP yang dijalankannya.
            public Klien(string program, string exe, Action pompa)
            {
                this.pompa = pompa;
                // The server path is quoted so that a path with spaces reaches the runtime as one
                // argument.
                var psi = new ProcessStartInfo(program, "\"" + exe + "\"") {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                // The child gets the runner's environment minus REVIT_MCP_READONLY, so a value set
                // in the runner is not passed on to the server these tests write through.
                psi.EnvironmentVariables.Remove("REVIT_MCP_READONLY");
                p = Process.Start(psi);
                // stderr is read asynchronously and thrown away, so a full stderr pipe cannot
                // stall the server.
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                // A background thread turns stdout into a queue of whole lines. At end of stream
                // it marks the queue complete. Being a background thread, it does not keep the
                // test process alive while ReadLine blocks.
                new Thread(() => {
                    string l;
                    while ((l = p.StandardOutput.ReadLine()) != null) keluar.Add(l);
                    keluar.CompleteAdding();
                }) { IsBackground = true }.Start();
            }

            // Satu tools/call; sambil menunggu, sesi di proses uji dipompa.
            public Dictionary<string, object> Alat(string nama, Dictionary<string, object> arg)
            {
                // Pre-increment, so ids run 1, 2, 3… per client and each reply can be matched to
                // the request just sent.
                int id = ++nomor;
                // When arg is null an empty object is sent as arguments, never a JSON null.
                var m = O("jsonrpc", "2.0", "id", id, "method", "tools/call", "params", O("name", nama, "arguments", arg ?? O()));
                // One request per line, flushed at once, because the server reads its input line
                // by line.
                p.StandardInput.WriteLine(Json.Write(m));
                p.StandardInput.Flush();
                var batas = DateTime.UtcNow.AddMilliseconds(TUNGGU);
                string l;
                while (!keluar.TryTake(out l, pompa == null ? 200 : 20))
                {
                    // Fails the test once TUNGGU ms pass without a line. When pompa is set it
                    // polls every 20 ms and pumps the session in between, since with an in-process
                    // session the reply depends on that pumping; otherwise it polls every 200 ms.
                    Assert.True(DateTime.UtcNow < batas, "Tidak ada jawaban untuk " + nama + " dalam " + TUNGGU + " ms.");
                    if (pompa != null) pompa();
                }
                // The next stdout line is taken as the reply to this request. Json parses numbers
                // as double, so the id is compared as a double.
                var r = (Dictionary<string, object>)Json.Parse(l);
                Assert.Equal((double)id, Json.Get(r, "id"));
                // Only the result object is returned; a reply without "result" yields whatever
                // Json.Get gives for a missing key.
                return (Dictionary<string, object>)Json.Get(r, "result");
            }

            // Hasil yang berhasil, sebagai objek JSON dari teksnya.
            public Dictionary<string, object> Ok(string nama, Dictionary<string, object> arg = null)
            {
                var r = Alat(nama, arg);
                // isError must be present and exactly false; the failure message carries the
                // tool's text, so a failed call shows the server's explanation.
                Assert.True(Json.Get(r, "isError") is bool b && !b, nama + ": " + Teks(r));
                // The text is parsed as JSON. If it holds an array, the as-cast yields null, which
                // is why array-returning tools are read through Alat and Teks instead.
                return Json.Parse(Teks(r)) as Dictionary<string, object>;
            }

            // Pesan galat alat.
            public string Galat(string nama, Dictionary<string, object> arg = null)
            {
                var r = Alat(nama, arg);
                // isError must be the boolean true; the error text itself is returned for the
                // caller to check.
                Assert.Equal(true, Json.Get(r, "isError"));
                return Teks(r);
            }

            /// <summary>
            /// Closing stdin ends the server's input so it can exit by itself; it is killed only if
            /// it is still running after TUNGGU ms.
            /// </summary>
            public void Tutup()
            {
                try { p.StandardInput.Close(); } catch { }
                if (!p.WaitForExit(TUNGGU)) p.Kill();
            }

            public void Dispose()
            {
                // Kills a server left running, for instance when an assertion failed before Tutup
                // was reached.
                if (!p.HasExited) { try { p.Kill(); } catch { } }
                p.Dispose();
            }
        }

        /// <summary>
        /// Text of the first content item of a tool result; it assumes content is a non-empty list
        /// whose first item has a text field.
        /// </summary>
        static string Teks(Dictionary<string, object> hasil)
        {
            return (string)Json.Get(((List<object>)Json.Get(hasil, "content"))[0], "text");
        }

        /// <summary>
        /// Builds an object from alternating keys and values: O("a", 1, "b", 2) gives {a: 1, b: 2}.
        /// A repeated key keeps its last value, and an odd count throws on kv[i + 1].
        /// </summary>
        static Dictionary<string, object> O(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Argument list as List&lt;object&gt;, the same shape Json.Parse produces, so Assert.Equal
        /// compares expected and parsed arrays item by item.
        /// </summary>
        static List<object> L(params object[] x) { return x.ToList(); }

        /// <summary>
        /// Casts every item of a parsed JSON array to an object; it throws if any item is not an
        /// object.
        /// </summary>
        static List<Dictionary<string, object>> Daftar(object o)
        {
            return ((List<object>)o).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Prefix of the error revit_info gives when no connector answers; TungguSesi counts that
        /// case as zero sessions.
        /// </summary>
        const string TAK_TERSAMBUNG = "Revit tidak tersambung.";

        // Sesi Revit milik uji ini (menurut pid) yang ditemukan revit_info; mesin yang sama bisa
        // menjalankan Revit lain. Diulang sampai banyaknya sama dengan yang diharapkan.
        static List<Dictionary<string, object>> TungguSesi(Klien k, ICollection<int> pid, int banyak)
        {
            // Polls revit_info every 300 ms until exactly banyak of the listed sessions belong to
            // the given pids. Sessions of other Revit instances on the machine are ignored.
            var batas = DateTime.UtcNow.AddMilliseconds(TUNGGU);
            while (true)
            {
                var r = k.Alat("revit_info", null);
                var semua = new List<Dictionary<string, object>>();
                // A "not connected" error becomes an empty list, so waiting for 0 sessions
                // succeeds at once when nothing listens. Any other error fails the StartsWith
                // check.
                if (!(Json.Get(r, "isError") is bool b && b)) semua = Daftar(Json.Get(Json.Parse(Teks(r)), "sessions"));
                else Assert.StartsWith(TAK_TERSAMBUNG, Teks(r));
                // pid arrives as a JSON number (double) and is cast to int before matching.
                var sesi = semua.Where(x => pid.Contains((int)(double)Json.Get(x, "pid"))).ToList();
                if (sesi.Count == banyak) return sesi;
                // On timeout, the message shows the count found, the count expected, the pids and
                // every session seen.
                Assert.True(DateTime.UtcNow < batas, "Sesi yang ditemukan: " + sesi.Count + ", diharapkan " + banyak + " (pid " + string.Join(", ", pid) + "); semua: " + Json.Write(semua));
                Thread.Sleep(300);
            }
        }

        // Tunggu sampai sekian port 48970-48979 bisa dipasang konektor: di Linux port yang baru
        // melayani sambungan tertahan TIME_WAIT sekitar semenit (juga oleh uji sebelumnya).
        static void TungguPort(int banyak)
        {
            // The limit is 90 s, longer than TUNGGU, to cover ports still held in TIME_WAIT by
            // earlier connections.
            var batas = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                int bebas = 0;
                // Tries to bind each port of the connector's range 48970–48979 exclusively on
                // loopback, stopping each listener at once, and counts the ones that bind.
                for (int p = 48970; p < 48980; p++)
                {
                    var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p) { ExclusiveAddressUse = true };
                    try { l.Start(); bebas++; }
                    catch (System.Net.Sockets.SocketException) { }
                    finally { l.Stop(); }
                }
                // Returns as soon as at least banyak ports bind; TungguPort(2) is enough for two
                // Revit.exe sessions.
                if (bebas >= banyak) return;
                Assert.True(DateTime.UtcNow < batas, "Port 48970-48979 tidak bebas.");
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// True while anything accepts a TCP connection on the loopback port. It is used to see
        /// when the last connector has stopped listening.
        /// </summary>
        static bool Tersambung(int port)
        {
            using (var c = new System.Net.Sockets.TcpClient())
            {
                try { c.Connect(System.Net.IPAddress.Loopback, port); return true; }
                catch (System.Net.Sockets.SocketException) { return false; }
            }
        }

        // Tak ada konektor dari uji lain yang tertinggal di port 48970-48979.
        static void Padamkan()
        {
            // App.Aktif is cleared before OnShutdown is called, so the static is already null even
            // if OnShutdown throws.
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
            // Unique temporary work folder, deleted in the finally block.
            string kerja = Path.Combine(Path.GetTempPath(), "konektor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(kerja);
            // Roaming AppData Autodesk\Revit\Addins\2024, the per-user manifest folder for the
            // version 2024 that MulaiRevit passes to Revit.exe.
            string addins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", "2024");
            Directory.CreateDirectory(addins);
            string manifest = Path.Combine(addins, "Rennovel.addin");
            // The manifest points the Assembly at Rennovel.dll in the test folder and loads
            // Rennovel.App. It is deleted in finally, so other tests do not load it.
            File.WriteAllText(manifest,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<RevitAddIns>\n  <AddIn Type=\"Application\">\n    <Name>Rennovel</Name>\n" +
                "    <Assembly>" + Path.Combine(Folder, "Rennovel.dll") + "</Assembly>\n    <FullClassName>Rennovel.App</FullClassName>\n" +
                "    <AddInId>5b1f4b53-8b7e-4c39-9d3a-2f0e6a7c1d42</AddInId>\n    <VendorId>RNVL</VendorId>\n  </AddIn>\n</RevitAddIns>\n");

            // Di Windows nama proses server Claude Desktop adalah RennovelMcpDesktop. Di Mono nama
            // proses adalah nama berkas runtime-nya, jadi runtime disalin dengan nama itu.
            string runtime = Path.Combine(kerja, "RennovelMcpDesktop");
            // Copies the executable of the runtime now running the tests under the name
            // RennovelMcpDesktop, so that a server started through it carries that process name.
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime);
            File.Copy(Path.Combine(Folder, "RennovelMcp.exe"), Path.Combine(kerja, "RennovelMcpDesktop.exe"));
            // chmod +x makes the copied runtime executable so it can be started directly as a
            // program.
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + runtime + "\"") { UseShellExecute = false }).WaitForExit();

            // Waits for two free ports, one for each Revit.exe connector.
            TungguPort(2);
            var revit = new[] { MulaiRevit(), MulaiRevit() };
            try
            {
                var judul = new List<string>();
                foreach (var r in revit)
                {
                    string baris = null;
                    var batas = DateTime.UtcNow.AddMilliseconds(TUNGGU);
                    // Reads each Revit's output until the line that names its active document.
                    // Substring(15) drops the 15-character prefix "Dokumen aktif: ", so judul[i]
                    // is the title from revit[i].
                    while ((baris == null || !baris.StartsWith("Dokumen aktif: ")) && DateTime.UtcNow < batas)
                        r.Value.TryTake(out baris, 200);
                    Assert.StartsWith("Dokumen aktif: ", baris);
                    judul.Add(baris.Substring(15));
                }

                // pid, judul and revit share the same order, so index 0 always refers to the first
                // Revit started.
                var pid = revit.Select(r => r.Key.Id).ToList();
                int portSisa = 0;

                // Tanpa server Desktop konektornya tetap mati.
                using (var biasa = new Klien("mono", Path.Combine(Folder, "RennovelMcp.exe"), null))
                {
                    // The 3.5 s wait gives each Revit time to react to this server before the test
                    // checks that no connector answers it.
                    Thread.Sleep(3500);
                    TungguSesi(biasa, pid, 0);
                    biasa.Tutup();
                }

                // This server runs through the copied runtime and the copied exe, so its process
                // is named RennovelMcpDesktop; that is the process the Revit guards look for.
                using (var desk = new Klien(runtime, Path.Combine(kerja, "RennovelMcpDesktop.exe"), null))
                {
                    // Jaga di kedua Revit melihat proses Desktop lalu menyalakan konektornya; use
                    // memilih sesi Revit pertama menurut port-nya.
                    var sesi = TungguSesi(desk, pid, 2);
                    Assert.All(sesi, x => Assert.Equal("Autodesk Revit 2024", Json.Get(x, "revit")));
                    Assert.All(sesi, x => Assert.InRange((double)Json.Get(x, "port"), 48970, 48979));
                    // port(i) looks up the session whose pid equals pid[i] and returns its port as
                    // a double, ready to pass as the use argument.
                    Func<int, double> port = i => (double)Json.Get(sesi.Single(x => (double)Json.Get(x, "pid") == pid[i]), "port");
                    var info = desk.Ok("revit_info", O("use", port(0)));
                    // Exactly one session is marked selected, and it must be the first Revit. The
                    // note must say that several sessions are open, and no target is locked yet.
                    Assert.Equal(pid[0], (int)(double)Json.Get(Daftar(Json.Get(info, "sessions")).Single(x => (bool)Json.Get(x, "selected")), "pid"));
                    Assert.Contains("Revit sessions are open", (string)Json.Get(info, "note"));
                    Assert.Equal(judul[0], Json.Get(info, "active_document"));
                    Assert.Null(Json.Get(info, "target_document"));

                    // target mengunci file; file yang tak terbuka tidak dikunci.
                    info = desk.Ok("revit_info", O("target", "Tidak Ada.rvt"));
                    // Targeting a title that is not open leaves target_document null and names the
                    // missing file in target_missing.
                    Assert.Null(Json.Get(info, "target_document"));
                    Assert.Contains("Tidak Ada.rvt", (string)Json.Get(info, "target_missing"));
                    info = desk.Ok("revit_info", O("target", judul[0]));
                    Assert.Equal(judul[0], Json.Get(info, "target_document"));

                    // File kedua dibuka dan aktif di layar (revit_new_project memindah kunci ke
                    // situ); kunci dikembalikan ke file pertama: alat bekerja di file itu.
                    string templat = Path.Combine(kerja, "DefaultMetric.rte");
                    // The template file is written empty; the test only needs a path that exists.
                    File.WriteAllText(templat, "");
                    var baru = desk.Ok("revit_new_project", O("template", templat, "save_as", Path.Combine(kerja, "Kedua.rvt")));
                    // The new project is opened and saved in the work folder, and revit_info then
                    // shows the lock moved to its title.
                    Assert.Equal(true, Json.Get(baru, "opened"));
                    string kedua = (string)Json.Get(baru, "title");
                    Assert.Equal(kedua, Json.Get(desk.Ok("revit_info"), "target_document"));
                    // The lock goes back to the first file while the second stays active on
                    // screen. The level created next must land in the locked file, which the level
                    // query confirms.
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
                    // A line "exit" on its stdin makes Revit.exe quit; the test then waits for the
                    // process to end.
                    revit[1].Key.StandardInput.WriteLine("exit");
                    revit[1].Key.StandardInput.Flush();
                    Assert.True(revit[1].Key.WaitForExit(TUNGGU), "Revit.exe tidak berhenti.");
                    // The next call aimed at the closed session reports that the selected Revit
                    // was closed. After that only one of the two pids is still listed.
                    Assert.StartsWith("Revit yang dipilih sudah ditutup.", desk.Galat("revit_query_elements", O("category", "OST_Levels")));
                    TungguSesi(desk, pid, 1);
                    // The first Revit's port is kept so the test can check, after the server is
                    // gone, that this connector stopped listening.
                    portSisa = (int)port(0);

                    // Claude Desktop berhenti: konektor Revit yang tersisa ikut padam.
                    desk.Tutup();
                }
                // Permintaan yang tiba tepat saat konektor padam menunggu ExternalEvent yang sudah
                // dilepas (90 s); uji menunggu portnya lepas dulu, lalu revit_info tidak menemukan sesi.
                var batasPadam = DateTime.UtcNow.AddMilliseconds(TUNGGU);
                // Polls until the port refuses connections, so the final revit_info is not held by
                // a request that arrived as the connector shut down.
                while (Tersambung(portSisa))
                {
                    Assert.True(DateTime.UtcNow < batasPadam, "Konektor di port " + portSisa + " tidak padam.");
                    Thread.Sleep(300);
                }
                // A new plain server must now find no session from either pid.
                using (var biasa = new Klien("mono", Path.Combine(Folder, "RennovelMcp.exe"), null))
                {
                    TungguSesi(biasa, pid, 0);
                    biasa.Tutup();
                }
            }
            finally
            {
                // Each Revit.exe still running is killed and disposed, the manifest is deleted,
                // and the work folder is removed, with errors on removal ignored.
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
            // A click that will switch the connector on first waits for one free port in the
            // range.
            if (klik && Konektor.App.Aktif == null) TungguPort(1);
            var p = new Pengemudi();
            // The dialog is found by its translated title. Actions added to it run against its
            // form; the switch click is queued before the close button.
            var l = p.Dialog(Lang.T(CmdMcp.JUDUL));
            if (klik)
                l.Aksi.Add(f =>
                {
                    // The form must hold exactly one Saklar, and it must be enabled.
                    var sk = f.Controls.OfType<CmdMcp.Saklar>().Single();
                    Assert.True(sk.Enabled, "Saklar tidak aktif.");
                    // Sesudah konektor dinyalakan/dimatikan, lampu ikon pita digambar ulang lewat WPF
                    // (App.MakeIcon), yang tidak ada di Mono (PLAN): di sini TypeLoadException, dan
                    // panel baru tersusun ulang saat dibuka lagi.
                    try { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sk, new object[] { EventArgs.Empty }); }
                    catch (TargetInvocationException e) when (e.InnerException is TypeLoadException) { }
                });
            l.Klik(Lang.T("Tutup"));
            // The MCP command is run through the session's button click inside the driver and must
            // return Succeeded.
            Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik<CmdMcp>()));
            return p;
        }

        // ChatGPT (Codex) dianggap terpasang: folder CODEX_HOME-nya ada.
        static string Codex()
        {
            // Fresh temporary CODEX_HOME folder; callers reset the variable and delete the folder
            // in their finally blocks.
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
                    // Terlihat[0] is the panel before the click: the client is listed as not
                    // registered and the connector as impeded. Only after the click is App.Aktif
                    // set.
                    var awal = Panel(s, true).Terlihat[0].Teks;
                    Assert.Contains("ChatGPT", awal);
                    Assert.Contains(Lang.T("Belum terdaftar"), awal);
                    Assert.Contains(Lang.T("Terkendala"), awal);
                    Assert.NotNull(Konektor.App.Aktif);
                    // Reopened without a click, the panel shows the registered and ready states.
                    var nyala = Panel(s, false).Terlihat[0].Teks;
                    Assert.Contains(Lang.T("Terdaftar"), nyala);
                    Assert.Contains(Lang.T("Siap pakai"), nyala);

                    // Server MCP ditulis dari sumber yang tertanam, dua salinan, dan didaftarkan ke ChatGPT.
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rennovel", "mcp");
                    string exe = Path.Combine(folder, "RennovelMcp.exe");
                    byte[] tertanam;
                    // The server embedded in the add-in must match, byte for byte, the built
                    // RennovelMcp.exe and both copies written to
                    // LocalApplicationData\Rennovel\mcp.
                    using (var st = typeof(CmdMcp).Assembly.GetManifestResourceStream("Rennovel.RennovelMcp.exe"))
                    using (var ms = new MemoryStream()) { st.CopyTo(ms); tertanam = ms.ToArray(); }
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "RennovelMcp.exe")), tertanam);
                    Assert.Equal(tertanam, File.ReadAllBytes(exe));
                    Assert.Equal(tertanam, File.ReadAllBytes(Path.Combine(folder, "RennovelMcpDesktop.exe")));
                    // Registration is checked by finding the exe path in config.toml under
                    // CODEX_HOME.
                    Assert.Contains(exe, File.ReadAllText(Path.Combine(codex, "config.toml")));

                    // Server yang ditulis panel menemukan sesi ini dan membaca dokumennya.
                    using (var k = new Klien("mono", exe, () => s.Pompa()))
                    {
                        // Selects this session by the connector's own port. The selected pid must
                        // be the test process, because Sesi runs inside it.
                        var info = k.Ok("revit_info", O("use", (double)Konektor.App.Aktif.Port));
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
                        // With no connector left, revit_info may fail or list other Revit
                        // sessions; in either case none may carry this process's pid.
                        if (!(Json.Get(r, "isError") is bool b && b))
                            Assert.DoesNotContain(Daftar(Json.Get(Json.Parse(Teks(r)), "sessions")), x => (double)Json.Get(x, "pid") == Process.GetCurrentProcess().Id);
                        k.Tutup();
                    }
                }
            }
            finally
            {
                // Cleanup runs even after a failed assertion: the connector is shut down,
                // CODEX_HOME is cleared and its folder removed.
                Padamkan();
                Environment.SetEnvironmentVariable("CODEX_HOME", null);
                try { Directory.Delete(codex, true); } catch { }
            }
        }

        // ---------------------------------------------------------------- alat di sesi

        // Sesi Revit di proses uji dengan konektor dinyalakan lewat panel MCP; k berbicara
        // dengannya lewat RennovelMcp.exe sambil memompa sesi.
        static void DenganKonektor(Action<Sesi, Klien> kerja)
        {
            // Shared setup for the tool tests: the connector is switched on through the panel, a
            // pumped server selects it by port, and the session's document must be the one
            // reported. Then kerja runs the test body.
            Langganan.Aktifkan();
            string codex = Codex();
            try
            {
                using (var s = new Sesi())
                {
                    Panel(s, true);
                    Assert.NotNull(Konektor.App.Aktif);
                    using (var k = new Klien("mono", Path.Combine(Folder, "RennovelMcp.exe"), () => s.Pompa()))
                    {
                        var info = k.Ok("revit_info", O("use", (double)Konektor.App.Aktif.Port));
                        Assert.Equal(s.Doc.Title, Json.Get(Json.Get(info, "document"), "title"));
                        kerja(s, k);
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

        /// <summary>
        /// Objects of the elements array of a query result.
        /// </summary>
        static List<Dictionary<string, object>> Elemen(Dictionary<string, object> hasil)
        {
            return Daftar(Json.Get(hasil, "elements"));
        }

        /// <summary>
        /// id of every entry in results, as doubles. Each entry must have a numeric id, so it is
        /// used only where every item succeeded.
        /// </summary>
        static List<double> Id(Dictionary<string, object> hasil)
        {
            return Daftar(Json.Get(hasil, "results")).Select(x => (double)Json.Get(x, "id")).ToList();
        }

        [Fact]
        public void Alat_ModelDibangunDibacaDiubahDihapus()
        {
            DenganKonektor((s, k) =>
            {
                // The first level's id and the first wall element flagged element_type, a wall
                // type, are used as inputs below.
                var info = k.Ok("revit_info");
                var lv = Daftar(Json.Get(Json.Get(info, "document"), "levels"));
                Assert.NotEmpty(lv);
                double level = (double)Json.Get(lv[0], "id");
                double tipeDinding = (double)Json.Get(Elemen(k.Ok("revit_query_elements", O("category", "OST_Walls"))).First(x => Json.Get(x, "element_type") is bool b && b), "id");

                // Nine items are created: one level, one grid, four walls, one floor, one room,
                // plus a fifth wall without type_id. The result is done 8 and failed 1, and the
                // batch still commits.
                var buat = k.Ok("revit_create_elements", O(
                    "levels", L(O("elevation_mm", 3000.0, "name", "Lantai 2")),
                    "grids", L(O("from_mm", L(0.0, -1000.0), "to_mm", L(0.0, 5000.0), "name", "A")),
                    "walls", L(
                        O("from_mm", L(0.0, 0.0), "to_mm", L(6000.0, 0.0), "level_id", level, "type_id", tipeDinding, "height_mm", 3000.0),
                        O("from_mm", L(6000.0, 0.0), "to_mm", L(6000.0, 4000.0), "level_id", level, "type_id", tipeDinding, "height_mm", 3000.0),
                        O("from_mm", L(6000.0, 4000.0), "to_mm", L(0.0, 4000.0), "level_id", level, "type_id", tipeDinding, "height_mm", 3000.0),
                        O("from_mm", L(0.0, 4000.0), "to_mm", L(0.0, 0.0), "level_id", level, "type_id", tipeDinding, "height_mm", 3000.0),
                        O("from_mm", L(0.0, 0.0), "to_mm", L(1000.0, 0.0), "level_id", level, "height_mm", 3000.0)),
                    "floors", L(O("points_mm", L(L(0.0, 0.0), L(6000.0, 0.0), L(6000.0, 4000.0), L(0.0, 4000.0)), "level_id", level)),
                    "rooms", L(O("level_id", level, "location_mm", L(3000.0, 2000.0), "name", "Ruang Uji"))));
                var hasil = Daftar(Json.Get(buat, "results"));
                Assert.Equal(true, Json.Get(buat, "committed"));
                Assert.Equal(8.0, Json.Get(buat, "done"));
                Assert.Equal(1.0, Json.Get(buat, "failed"));
                Assert.Equal("'type_id' wajib.", Json.Get(hasil.Single(x => !(bool)Json.Get(x, "ok")), "error"));
                // Ids of the four walls that succeeded; the failed fifth wall has ok false and is
                // left out.
                var dinding = hasil.Where(x => (string)Json.Get(x, "type") == "walls" && (bool)Json.Get(x, "ok")).Select(x => (double)Json.Get(x, "id")).ToList();
                Assert.Equal(4, dinding.Count);

                // Dibaca kembali: letak dinding dalam mm.
                var q = k.Ok("revit_query_elements", O("ids", dinding.Cast<object>().ToList(), "geometry", true));
                Assert.Equal(4.0, Json.Get(q, "total"));
                var d0 = Elemen(q).Single(x => (double)Json.Get(x, "id") == dinding[0]);
                // Geometry is read back in mm with a z value; the first wall runs from (0, 0, 0)
                // to (6000, 0, 0) on the first level.
                Assert.Equal(L(0.0, 0.0, 0.0), Json.Get(d0, "start_mm"));
                Assert.Equal(L(6000.0, 0.0, 0.0), Json.Get(d0, "end_mm"));
                Assert.Equal(Json.Get(lv[0], "name"), Json.Get(d0, "level"));
                // The room is listed under the name "Ruang Uji 1".
                Assert.Contains("Ruang Uji 1", Elemen(k.Ok("revit_query_elements", O("category", "OST_Rooms"))).Select(x => (string)Json.Get(x, "name")));

                // Parameter ditulis lalu dibaca; where menyaring dengan teks tampilannya.
                var ubah = k.Ok("revit_set_element_parameters", O("changes", dinding.Select(id => (object)O("id", id, "parameter", "Comments", "value", "dari MCP")).ToList()));
                Assert.Equal(4.0, Json.Get(ubah, "changed"));
                // Read through Alat because the tool returns a JSON array. The made-up id 99999999
                // gets its own error entry instead of failing the call.
                var par = Daftar(Json.Parse(Teks(k.Alat("revit_get_element_parameters", O("ids", L(dinding[0], 99999999.0), "include_type", true)))));
                Assert.Equal("dari MCP", Json.Get(Daftar(Json.Get(par[0], "parameters")).Single(x => (string)Json.Get(x, "name") == "Comments"), "value"));
                Assert.Equal(tipeDinding, Json.Get(par[0], "type_id"));
                Assert.Equal("Elemen tidak ditemukan di dokumen aktif.", Json.Get(par[1], "error"));
                // The where filter compares the shown parameter text, so all four walls match
                // "dari MCP".
                Assert.Equal(4.0, Json.Get(k.Ok("revit_query_elements", O("category", "OST_Walls", "where", O("Comments", "dari MCP"))), "total"));
                // Without changes the tool fails with a usage message.
                Assert.Equal("Isi 'changes' dengan daftar {id, parameter, value}.", k.Galat("revit_set_element_parameters"));

                // Kuantitas: panjang dinding per tipe, dalam m.
                var qty = k.Ok("revit_quantity_takeoff", O("category", "OST_Walls", "sum", L("Length"), "group_by", "type"));
                Assert.Equal(4.0, Json.Get(qty, "elements"));
                var panjang = Json.Get(Json.Get(Daftar(Json.Get(qty, "groups")).Single(), "sums"), "Length");
                Assert.Equal(20.0, Json.Get(panjang, "value"));
                Assert.Equal("m", Json.Get(panjang, "unit"));

                // Geser satu dinding 1 m ke utara, salin satu lagi, hapus salinannya.
                var geser = k.Ok("revit_transform_elements", O("ids", L(dinding[2]), "action", "move", "vector_mm", L(0.0, 1000.0)));
                Assert.Equal(1.0, Json.Get(geser, "done"));
                var d2 = Elemen(k.Ok("revit_query_elements", O("ids", L(dinding[2]), "geometry", true))).Single();
                Assert.Equal(L(6000.0, 5000.0, 0.0), Json.Get(d2, "start_mm"));
                // The copy gets one new id and keeps Comments, so the "dari MCP" count rises from
                // 4 to 5.
                var salin = k.Ok("revit_transform_elements", O("ids", L(dinding[0]), "action", "copy", "vector_mm", L(0.0, -2000.0)));
                var baru = (List<object>)Json.Get(Daftar(Json.Get(salin, "results"))[0], "new_ids");
                Assert.Single(baru);
                Assert.Equal(5.0, Json.Get(k.Ok("revit_query_elements", O("category", "OST_Walls", "where", O("Comments", "dari MCP"))), "total"));
                // An unknown action is reported in that item's error while the call itself
                // succeeds.
                Assert.StartsWith("'action' harus move, copy, atau rotate.", (string)Json.Get(Daftar(Json.Get(k.Ok("revit_transform_elements", O("ids", L(dinding[0]), "action", "scale")), "results"))[0], "error"));
                // Deleting the copy and a missing id gives done 1 and an error for the second
                // entry; the deleted id then comes back under not_found.
                var hapus = k.Ok("revit_delete_elements", O("ids", L(baru[0], 99999999.0)));
                Assert.Equal(1.0, Json.Get(hapus, "done"));
                Assert.Equal("Tidak ditemukan di dokumen aktif.", Json.Get(Daftar(Json.Get(hapus, "results"))[1], "error"));
                Assert.Equal(L(baru[0]), Json.Get(k.Ok("revit_query_elements", O("ids", L(baru[0]))), "not_found"));

                // Seleksi di layar.
                var pilih = k.Ok("revit_select_elements", O("ids", L(dinding[0], dinding[1], 99999999.0)));
                Assert.Equal(2.0, Json.Get(pilih, "selected"));
                Assert.Equal(L(99999999.0), Json.Get(pilih, "not_found"));
                Assert.Equal(2, s.Ui.Selection.GetElementIds().Count);
                var terpilih = k.Ok("revit_get_selection");
                Assert.Equal(2.0, Json.Get(terpilih, "count"));
                Assert.Equal(dinding.Take(2).OrderBy(x => x), Elemen(terpilih).Select(x => (double)Json.Get(x, "id")).OrderBy(x => x));

                // Kesehatan model.
                var sehat = k.Ok("revit_model_health");
                Assert.Equal(s.Doc.Title, Json.Get(sehat, "document"));
                Assert.Equal(1.0, Json.Get(sehat, "rooms"));
                Assert.Equal(0.0, Json.Get(sehat, "rooms_unplaced"));

                // Kode C# dijalankan dalam satu transaksi; galat kompilasi dilaporkan.
                var kode = k.Ok("revit_run_code", O("code", "var l = Level.Create(doc, 6000 / 304.8); l.Name = \"Dari Kode\"; return l;"));
                Assert.Equal(true, Json.Get(kode, "committed"));
                Assert.Equal("Dari Kode", Json.Get(Json.Get(kode, "result"), "name"));
                Assert.Contains("Dari Kode", Elemen(k.Ok("revit_query_elements", O("category", "OST_Levels"))).Select(x => (string)Json.Get(x, "name")));
                // A compile error fails the tool with a message that begins with the compiler's
                // language version and the line number.
                Assert.StartsWith("Compile failed (C# 5):\nline 1: ", k.Galat("revit_run_code", O("code", "return doc.TidakAda;")));
            });
        }

        [Fact]
        public void Alat_ViewSheetAnotasiScheduleEkspor()
        {
            DenganKonektor((s, k) =>
            {
                var info = k.Ok("revit_info");
                double level = (double)Json.Get(Daftar(Json.Get(Json.Get(info, "document"), "levels"))[0], "id");
                double tipeDinding = (double)Json.Get(Elemen(k.Ok("revit_query_elements", O("category", "OST_Walls"))).First(x => Json.Get(x, "element_type") is bool b && b), "id");
                // Two walls form an L; one room sits inside it at (2500, 1500) and a second at
                // (7000, 1500) lies outside the walls.
                var dinding = Id(k.Ok("revit_create_elements", O("walls", L(
                    O("from_mm", L(0.0, 0.0), "to_mm", L(5000.0, 0.0), "level_id", level, "type_id", tipeDinding, "height_mm", 3000.0),
                    O("from_mm", L(5000.0, 0.0), "to_mm", L(5000.0, 3000.0), "level_id", level, "type_id", tipeDinding, "height_mm", 3000.0)))));
                var ruang = Id(k.Ok("revit_create_elements", O("rooms", L(O("level_id", level, "location_mm", L(2500.0, 1500.0)), O("level_id", level, "location_mm", L(7000.0, 1500.0))))));

                // View baru: denah, 3D, drafting; nama dan skala terbaca kembali.
                var views = k.Ok("revit_create_views", O("views", L(
                    O("kind", "floor_plan", "level", level, "name", "Denah Uji", "scale", 50.0),
                    O("kind", "3d", "name", "3D Uji"),
                    O("kind", "drafting", "name", "Detail Uji"),
                    O("kind", "ruang"))));
                var vh = Daftar(Json.Get(views, "results"));
                Assert.Equal(3.0, Json.Get(views, "done"));
                Assert.Equal(new object[] { "Denah Uji", "3D Uji", "Detail Uji" }, vh.Take(3).Select(x => Json.Get(x, "name")));
                Assert.StartsWith("'kind' harus floor_plan", (string)Json.Get(vh[3], "error"));
                double denah = (double)Json.Get(vh[0], "id"), drafting = (double)Json.Get(vh[2], "id");
                // The plan's View Name parameter reads back the requested name.
                var denahPar = Daftar(Json.Get(Daftar(Json.Parse(Teks(k.Alat("revit_get_element_parameters", O("ids", L(denah))))))[0], "parameters"));
                Assert.Equal("Denah Uji", Json.Get(denahPar.Single(x => (string)Json.Get(x, "name") == "View Name"), "value"));

                // Sheet, view ditaruh di sheet, revisi dilampirkan.
                var sheet = k.Ok("revit_create_sheets", O("sheets", L(O("number", "A101", "name", "Denah"), O("number", "A102", "name", "Detail")), "titleblock", "none"));
                var sh = Id(sheet);
                Assert.Equal(2, sh.Count);
                Assert.Equal("A101", Json.Get(Daftar(Json.Get(sheet, "results"))[0], "number"));
                // One real view and one missing id: done 1, and the missing id is named in the
                // error.
                var taruh = k.Ok("revit_place_views_on_sheet", O("sheet_id", sh[0], "views", L(O("view_id", denah), O("view_id", 99999999.0))));
                Assert.Equal(1.0, Json.Get(taruh, "done"));
                Assert.Equal("'view_id' 99999999 tidak ditemukan di dokumen aktif.", Json.Get(Daftar(Json.Get(taruh, "results"))[1], "error"));
                Assert.Equal("Denah Uji", Json.Get(Daftar(Json.Get(taruh, "results"))[0], "view"));
                var sehat = k.Ok("revit_model_health");
                Assert.Equal(2.0, Json.Get(sehat, "sheets"));
                // One revision attached to both sheets gives done 3. The first result is the
                // revision with sequence 1, and the third names sheet A102 by number and name.
                var rev = k.Ok("revit_add_revision", O("description", "Terbit uji", "date", "2025-01-01", "sheet_ids", sh.Cast<object>().ToList()));
                var rh = Daftar(Json.Get(rev, "results"));
                Assert.Equal(3.0, Json.Get(rev, "done"));
                Assert.Equal(1.0, Json.Get(rh[0], "sequence"));
                Assert.Equal("A102 - Detail", Json.Get(rh[2], "sheet"));

                // Tag dan warna di denah baru; tag kedua kali dilewati.
                var tag = k.Ok("revit_tag_elements", O("view_id", denah, "category", "OST_Rooms"));
                Assert.Equal(2.0, Json.Get(tag, "done"));
                Assert.Equal("Denah Uji", Json.Get(tag, "view"));
                Assert.Equal(2.0, Json.Get(k.Ok("revit_tag_elements", O("view_id", denah, "ids", ruang.Cast<object>().ToList())), "skipped_already_tagged"));
                Assert.Equal(2, new Autodesk.Revit.DB.FilteredElementCollector(s.Doc, Util.NewEid((long)denah)).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_RoomTags).GetElementCount());
                // Neither ids nor category given: the tool fails with a hint.
                Assert.Equal("Isi 'ids' atau 'category' (mis. OST_Doors).", k.Galat("revit_tag_elements", O("view_id", denah)));
                // Both walls are overridden in the plan; halftone is checked directly on the view
                // through the API. A color not in #RRGGBB form fails the call.
                var warna = k.Ok("revit_override_graphics", O("view_id", denah, "ids", dinding.Cast<object>().ToList(), "color", "#FF0000", "halftone", true));
                Assert.Equal(2.0, Json.Get(warna, "done"));
                var atur = s.Doc.GetElement(Util.NewEid((long)denah)) as Autodesk.Revit.DB.View;
                Assert.True(atur.GetElementOverrides(Util.NewEid((long)dinding[0])).Halftone);
                Assert.StartsWith("'color' harus \"#RRGGBB\"", k.Galat("revit_override_graphics", O("view_id", denah, "ids", L(dinding[0]), "color", "merah")));

                // Gambar 2D di view drafting: garis, teks, dimensi antar dua garis sejajar.
                var gambar = k.Ok("revit_draw_detail", O("view_id", drafting, "items", L(
                    O("type", "line", "start", L(0.0, 0.0), "end", L(0.0, 1000.0)),
                    O("type", "line", "start", L(500.0, 0.0), "end", L(500.0, 1000.0)),
                    O("type", "text", "text", "Catatan uji", "at", L(0.0, 1200.0)),
                    O("type", "dimension", "refs", L(0.0, 1.0), "start", L(0.0, -200.0), "end", L(500.0, -200.0)),
                    O("type", "region", "points", L(L(0.0, 0.0), L(100.0, 0.0))))));
                var gh = Daftar(Json.Get(gambar, "results"));
                Assert.Equal(4.0, Json.Get(gambar, "done"));
                Assert.Equal("'points' harus daftar minimal 3 titik [u, v] mm.", Json.Get(gh[4], "error"));
                // The text item's id is queried to confirm it became a Text Notes element.
                var teks = Elemen(k.Ok("revit_query_elements", O("ids", L(Json.Get(gh[2], "id")))));
                Assert.Equal("Text Notes", Json.Get(teks[0], "category"));

                // Schedule dinding: baris badannya mengikuti dindingnya.
                var jadwal = k.Ok("revit_run_code", O("code",
                    "var v = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_Walls)); v.Name = \"Jadwal Dinding\";" +
                    " v.Definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)); return v.Id;"));
                Assert.Equal(true, Json.Get(jadwal, "committed"));
                k.Ok("revit_set_element_parameters", O("changes", L(O("id", dinding[0], "parameter", "Comments", "value", "W1"), O("id", dinding[1], "parameter", "Comments", "value", "W2"))));
                // The lookup by name matches "jadwal dinding" to "Jadwal Dinding".
                var baca = k.Ok("revit_get_schedule", O("name", "jadwal dinding"));
                Assert.Equal("Jadwal Dinding", Json.Get(baca, "name"));
                Assert.Equal(new[] { "W1", "W2" }, ((List<object>)Json.Get(baca, "rows")).SelectMany(r => ((List<object>)r).Cast<string>()).Where(x => x.StartsWith("W")).OrderBy(x => x));
                // An unknown schedule is not a tool error: the result carries an error text and
                // the list of schedule names.
                var tanpa = k.Ok("revit_get_schedule", O("name", "Tidak Ada"));
                Assert.Equal("Schedule 'Tidak Ada' tidak ditemukan. Pilih salah satu nama di bawah.", Json.Get(tanpa, "error"));
                Assert.Contains("Jadwal Dinding", (List<object>)Json.Get(tanpa, "schedules"));

                // Ekspor DWG sheet ke folder.
                string folder = Path.Combine(Path.GetTempPath(), "konektor-ekspor-" + Guid.NewGuid().ToString("N"));
                try
                {
                    // Exports the first sheet as DWG into a temporary folder; every listed file
                    // must exist, and the folder is deleted afterwards.
                    var ekspor = k.Ok("revit_export", O("format", "dwg", "folder", folder, "name", "Uji", "view_ids", L(sh[0])));
                    Assert.Equal(true, Json.Get(ekspor, "ok"));
                    var berkas = ((List<object>)Json.Get(ekspor, "files")).Cast<string>().ToList();
                    Assert.NotEmpty(berkas);
                    Assert.All(berkas, f => Assert.True(File.Exists(f)));
                    // An unsupported format such as jpg fails the call.
                    Assert.Equal("'format' harus dwg, ifc, atau pdf.", k.Galat("revit_export", O("format", "jpg", "folder", folder)));
                }
                finally { try { Directory.Delete(folder, true); } catch { } }
            });
        }

        [Fact]
        public void Alat_FamilyDibuatDiisiDimuatDitempatkan()
        {
            string kerja = Path.Combine(Path.GetTempPath(), "konektor-family-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(kerja);
            try
            {
                DenganKonektor((s, k) =>
                {
                    // The in-process project is locked by title first, so the later switch back
                    // can be checked.
                    string proyek = s.Doc.Title;
                    Assert.Equal(proyek, Json.Get(k.Ok("revit_info", O("target", proyek)), "target_document"));

                    // Family baru dari templat, tersimpan lalu dibuka; kunci pindah ke family itu.
                    string templat = Path.Combine(kerja, "Metric Generic Model.rft");
                    File.WriteAllText(templat, "");
                    string rfa = Path.Combine(kerja, "Meja Uji.rfa");
                    // A family is created from an empty .rft, saved as .rfa and opened as a
                    // Generic Models family. The same save_as path a second time fails because the
                    // file exists.
                    var fam = k.Ok("revit_new_family", O("template", templat, "save_as", rfa));
                    Assert.Equal(true, Json.Get(fam, "opened"));
                    Assert.Equal("Generic Models", Json.Get(fam, "category"));
                    Assert.True(File.Exists(rfa));
                    Assert.StartsWith("Berkas sudah ada: ", k.Galat("revit_new_family", O("template", templat, "save_as", rfa)));
                    // The lock moved to the new family, and the document kind is reported as
                    // family.
                    var info = k.Ok("revit_info");
                    Assert.Equal(Json.Get(fam, "title"), Json.Get(info, "target_document"));
                    Assert.Equal("family", Json.Get(Json.Get(info, "document"), "kind"));

                    // Daun meja dan satu kaki digabung (join), satu bentuk terlalu tipis ditolak; disimpan.
                    var geo = k.Ok("revit_family_add_geometry", O("save", true, "forms", L(
                        O("name", "daun", "join", "meja", "start", 720.0, "end", 750.0,
                          "profile", L(L(-500.0, -300.0), L(500.0, -300.0), L(500.0, 300.0), L(-500.0, 300.0))),
                        O("name", "kaki", "join", "meja", "start", 0.0, "end", 730.0,
                          "profile", L(L(-480.0, -280.0), L(-430.0, -280.0), L(-430.0, -230.0), L(-480.0, -230.0))),
                        O("name", "tipis", "start", 0.0, "end", 0.2, "profile", L(L(0.0, 0.0), L(10.0, 0.0), L(10.0, 10.0))),
                        O("name", "laci", "start", 500.0, "end", 700.0,
                          "profile", L(L(-200.0, -250.0), L(200.0, -250.0), L(200.0, 250.0), L(-200.0, 250.0))))));
                    Assert.Equal(true, Json.Get(geo, "committed"));
                    // Three forms created and one failed; the file is saved back to the .rfa path.
                    Assert.Equal(3.0, Json.Get(geo, "created"));
                    Assert.Equal(1.0, Json.Get(geo, "failed"));
                    Assert.Equal(rfa, Json.Get(geo, "saved"));
                    var gh = Daftar(Json.Get(geo, "results"));
                    // bbox_mm lists the minimum x, y, z then the maximum, for the drawer from
                    // start 500 to end 700.
                    Assert.Equal(L(-200.0, -250.0, 500.0, 200.0, 250.0, 700.0), Json.Get(gh[3], "bbox_mm"));
                    Assert.Equal(0.04, (double)Json.Get(gh[3], "volume_m3"), 6);
                    Assert.Equal("Tebal extrusion (end - start) minimal 0.5 mm.", Json.Get(gh[2], "error"));
                    // Top and leg share the join name, giving one combination of their two ids.
                    // Before joining: 0.018 + 0.001825 = 0.019825 m³. Their overlap is 50×50×10 mm
                    // = 0.000025 m³, so after joining it is 0.0198 m³.
                    var gabung = Daftar(Json.Get(geo, "combinations")).Single();
                    Assert.Equal(L(Json.Get(gh[0], "id"), Json.Get(gh[1], "id")), Json.Get(gabung, "solids"));
                    Assert.Equal(0.019825, (double)Json.Get(gabung, "volume_before_m3"), 6);
                    Assert.Equal(0.0198, (double)Json.Get(gabung, "volume_after_m3"), 6);

                    // Kembali ke proyek: family dimuat dan dua contohnya ditempatkan (tipe sama, tanpa family_id).
                    Assert.Equal(proyek, Json.Get(k.Ok("revit_info", O("target", proyek)), "target_document"));
                    Assert.Equal("Dokumen aktif bukan family. Buka family dulu, atau buat lewat revit_new_family.",
                        k.Galat("revit_family_add_geometry", O("forms", L(O("start", 0.0, "end", 10.0)))));
                    // Loads the saved family and a missing path: done 1, the family name comes
                    // from the file name, and the missing path gets its own error.
                    var muat = k.Ok("revit_load_families", O("paths", L(rfa, Path.Combine(kerja, "Tidak Ada.rfa"))));
                    var mh = Daftar(Json.Get(muat, "results"));
                    Assert.Equal(1.0, Json.Get(muat, "done"));
                    Assert.Equal("Meja Uji", Json.Get(mh[0], "family"));
                    Assert.StartsWith("Bukan berkas .rfa yang ada: ", (string)Json.Get(mh[1], "error"));
                    // The loaded family contributes a single element type in OST_GenericModel,
                    // found by its family name.
                    var tipe = Elemen(k.Ok("revit_query_elements", O("category", "OST_GenericModel", "where", O("family", "Meja Uji")))).Single();
                    Assert.Equal(true, Json.Get(tipe, "element_type"));
                    double level = (double)Json.Get(Daftar(Json.Get(Json.Get(k.Ok("revit_info"), "document"), "levels"))[0], "id");
                    // Two instances of that type on the first level; the second, at (2000, 0) with
                    // rotation 90°, reads back the same location and angle.
                    var tempat = k.Ok("revit_create_elements", O("instances", L(
                        O("type_id", Json.Get(tipe, "id"), "location_mm", L(0.0, 0.0), "level_id", level),
                        O("type_id", Json.Get(tipe, "id"), "location_mm", L(2000.0, 0.0), "level_id", level, "rotation_deg", 90.0))));
                    Assert.Equal(2.0, Json.Get(tempat, "done"));
                    var contoh = Elemen(k.Ok("revit_query_elements", O("ids", Id(tempat).Cast<object>().ToList(), "geometry", true)));
                    Assert.Equal(L(2000.0, 0.0, 0.0), Json.Get(contoh[1], "location_mm"));
                    Assert.Equal(90.0, Json.Get(contoh[1], "rotation_deg"));
                    Assert.All(contoh, x => Assert.Equal("Meja Uji", Json.Get(x, "family")));
                });
            }
            finally { try { Directory.Delete(kerja, true); } catch { } }
        }

        // Revit.exe 2024 dengan stdin terbuka; baris keluarannya terkumpul.
        static KeyValuePair<Process, BlockingCollection<string>> MulaiRevit()
        {
            // Revit.exe runs under mono with the argument 2024. stdin is redirected so the test
            // can send "exit"; stdout lines are queued in layar, and stderr is discarded.
            var revit = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "Revit.exe") + "\" 2024") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            var layar = new BlockingCollection<string>();
            revit.OutputDataReceived += (s, e) => { if (e.Data != null) layar.Add(e.Data); };
            revit.ErrorDataReceived += (s, e) => { };
            // The asynchronous reads begin only after Start, as Process requires; every non-null
            // output line goes into the returned queue.
            revit.Start();
            revit.BeginOutputReadLine();
            revit.BeginErrorReadLine();
            return new KeyValuePair<Process, BlockingCollection<string>>(revit, layar);
        }
    }
}
