/*
 * Runs RennovelMcp.exe as a child process and checks its JSON-RPC answers line by line. Each test
 * opens a Sesi, which starts the process and pushes every stdout line into a queue on a background
 * thread. The test sends a request and takes the next line, with a time limit. Answers are parsed
 * by the executable's own Json.Parse, reached by reflection, so the helpers Get, Teks and Nama
 * walk plain dictionaries and lists. The expected tool lists and guide text come from resources
 * embedded in the same executable. A session ends with Tutup, which closes stdin and requires a
 * clean exit with no stray output.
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
using Xunit;

namespace Rennovel.Tests
{
    /// <summary>
    /// RennovelMcp.exe seperti dijalankan klien AI: proses anak `mono RennovelMcp.exe`, baris
    /// JSON-RPC ke stdin, jawaban dibaca per baris dari stdout.
    /// </summary>
    public class McpServerTests
    {
        /// <summary>
        /// The same limit also bounds WaitForExit and the final empty-queue check in Tutup.
        /// </summary>
        const int TUNGGU = 20000;   // batas tunggu satu jawaban (ms), supaya tes tidak menggantung

        // Proyek tes mereferensikan 001, jadi RennovelMcp.exe tersalin di samping Rennovel.Tests.dll
        // (folder keluaran, bukan salinan bayangan xunit).
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RennovelMcp.exe");

        // RevitMcpJaltelin.Json juga ditautkan ke add-in dan installer, jadi dipanggil lewat
        // refleksi dari RennovelMcp.exe agar tidak ambigu.
        static readonly Assembly Server = Assembly.LoadFrom(Exe);
        /// <summary>
        /// Parse is looked up among public and non-public statics, so its visibility does not
        /// matter. If the type is absent, GetType returns null and the static initializer throws.
        /// </summary>
        static readonly MethodInfo Urai = Server.GetType("RevitMcpJaltelin.Json")
            .GetMethod("Parse", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// The target is null because Parse is static. A parse failure arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static object Parse(string s) { return Urai.Invoke(null, new object[] { s }); }

        /// <summary>
        /// Get returns null both for a missing key and when o is not a dictionary. So a chain like
        /// Get(Get(r, "serverInfo"), "name") yields null instead of throwing when the middle level
        /// is absent.
        /// </summary>
        static object Get(object o, string k)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(k, out v) ? v : null;
        }

        /// <summary>
        /// Takes a full manifest resource name. If no resource has that name, the stream is null
        /// and the StreamReader constructor throws.
        /// </summary>
        static string Sumber(string nama)
        {
            using (var st = Server.GetManifestResourceStream(nama))
            using (var r = new StreamReader(st, Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Owns one child process. keluar holds its stdout lines in arrival order until a test
        /// takes them.
        /// </summary>
        sealed class Sesi : IDisposable
        {
            readonly Process p;
            readonly BlockingCollection<string> keluar = new BlockingCollection<string>();

            public Sesi(bool bacaSaja)
            {
                // The executable path is quoted so a base directory containing spaces stays one
                // argument. Redirection requires UseShellExecute to be false.
                var psi = new ProcessStartInfo("mono", "\"" + Exe + "\"") {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                    RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
                // Removing the variable first stops a value inherited from the test runner from
                // putting a normal session into read-only mode.
                psi.EnvironmentVariables.Remove("REVIT_MCP_READONLY");
                if (bacaSaja) psi.EnvironmentVariables["REVIT_MCP_READONLY"] = "1";
                p = Process.Start(psi);
                // Stderr is read and discarded so the child cannot stall on a full stderr pipe.
                p.ErrorDataReceived += (s, e) => { };
                p.BeginErrorReadLine();
                // At end of stream CompleteAdding is called, so later TryTake calls return false
                // at once instead of waiting out TUNGGU. The thread is a background thread so it
                // never keeps the test process alive.
                new Thread(() => {
                    string l;
                    while ((l = p.StandardOutput.ReadLine()) != null) keluar.Add(l);
                    keluar.CompleteAdding();
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Flushing after every line hands the request over immediately to the server, which
            /// answers line by line.
            /// </summary>
            public void Kirim(string baris) { p.StandardInput.WriteLine(baris); p.StandardInput.Flush(); }

            /// <summary>Baris jawaban berikutnya sebagai objek; gagal bila tak datang dalam batas waktu.</summary>
            public Dictionary<string, object> Baca()
            {
                string l;
                Assert.True(keluar.TryTake(out l, TUNGGU), "RennovelMcp.exe tidak menjawab dalam " + TUNGGU + " ms.");
                // The cast assumes every answer line is a JSON object.
                return (Dictionary<string, object>)Parse(l);
            }

            public Dictionary<string, object> Minta(int id, string metode, string param)
            {
                // The request is built by concatenation: param is inserted raw and must already be
                // valid JSON text.
                Kirim("{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"" + metode + "\",\"params\":" + param + "}");
                var r = Baca();
                // The parser yields numbers as doubles, for example 1.0 for id 1, so the id is
                // converted before being compared.
                Assert.Equal(id, Convert.ToInt32(Get(r, "id")));
                return r;
            }

            public Dictionary<string, object> Alat(int id, string nama)
            {
                // Always sends empty arguments. The result is null when the answer carries an
                // error instead.
                return (Dictionary<string, object>)Get(Minta(id, "tools/call", "{\"name\":\"" + nama + "\",\"arguments\":{}}"), "result");
            }

            /// <summary>stdin ditutup: server selesai tanpa baris tambahan.</summary>
            public void Tutup()
            {
                // Closing stdin gives the server end of input. Once the process exits the reader
                // completes, so any line still queued is an unexpected extra answer.
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(TUNGGU), "RennovelMcp.exe tidak berhenti sesudah stdin ditutup.");
                string sisa;
                Assert.False(keluar.TryTake(out sisa, TUNGGU), "Baris tak terduga: " + sisa);
                Assert.Equal(0, p.ExitCode);
            }

            public void Dispose()
            {
                // The process is killed only if still running, for example after an assertion
                // failed mid-session.
                if (!p.HasExited) p.Kill();
                p.Dispose();
            }
        }

        static string Teks(Dictionary<string, object> hasil)
        {
            // Takes the text of the first content item; a missing content list throws.
            return (string)Get(((List<object>)Get(hasil, "content"))[0], "text");
        }

        static List<string> Nama(IEnumerable<object> alat)
        {
            return alat.Select(t => (string)Get(t, "name")).ToList();
        }

        [Fact]
        public void InitializePingDanBarisSalah()
        {
            using (var s = new Sesi(false))
            {
                var r = (Dictionary<string, object>)Get(s.Minta(1, "initialize",
                    "{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"tes\",\"version\":\"1\"}}"), "result");
                Assert.Equal("2024-11-05", Get(r, "protocolVersion"));
                Assert.Equal("rennovel", Get(Get(r, "serverInfo"), "name"));
                Assert.Equal("1.9.0", Get(Get(r, "serverInfo"), "version"));
                Assert.NotNull(Get(Get(r, "capabilities"), "tools"));
                var instruksi = (string)Get(r, "instructions");
                Assert.StartsWith("Tools for the Autodesk Revit session", instruksi);
                Assert.DoesNotContain("READ-ONLY MODE", instruksi);

                // Notifikasi (tanpa id) tidak dijawab: jawaban berikutnya milik ping.
                s.Kirim("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
                var ping = s.Minta(2, "ping", "{}");
                Assert.Empty((Dictionary<string, object>)Get(ping, "result"));

                // No id can be read from a non-JSON line, so the parse error (-32700) answers with
                // a null id.
                s.Kirim("ini bukan JSON");
                var galat = s.Baca();
                Assert.Null(Get(galat, "id"));
                Assert.Equal(-32700.0, Get(Get(galat, "error"), "code"));

                // A ping without an id is a notification. Tutup's no-extra-line check therefore
                // also proves it got no answer.
                s.Kirim("{\"jsonrpc\":\"2.0\",\"method\":\"ping\"}");
                s.Tutup();
            }
        }

        [Fact]
        public void DaftarDanPanggilAlat()
        {
            // tools.json gives both the names and their order that tools/list must match.
            var semua = (List<object>)Parse(Sumber("RevitMcpJaltelin.tools.json"));
            using (var s = new Sesi(false))
            {
                var alat = (List<object>)Get(Get(s.Minta(1, "tools/list", "{}"), "result"), "tools");
                Assert.Equal(Nama(semua), Nama(alat));
                Assert.Equal(26, alat.Count);

                // An unknown tool name is a JSON-RPC error (-32602, invalid params), not a tool
                // result with isError.
                var tak = s.Minta(2, "tools/call", "{\"name\":\"revit_tidak_ada\",\"arguments\":{}}");
                Assert.Equal(-32602.0, Get(Get(tak, "error"), "code"));
                Assert.Null(Get(tak, "result"));

                var panduan = s.Alat(3, "revit_modeling_guide");
                Assert.Equal(false, Get(panduan, "isError"));
                Assert.Equal(Sumber("RevitMcpJaltelin.panduan.md"), Teks(panduan));

                // Tanpa Revit yang mendengar di 48970-48979 setiap alat Revit gagal dengan pesan
                // "Revit tidak tersambung", bukan galat RPC dan bukan menunggu.
                // Mono's GetActiveTcpListeners also lists closed connections, so a port counts as
                // busy only when a connection to it is accepted.
                var sibuk = Enumerable.Range(48970, 10).Where(port =>
                {
                    // Each port gets 300 ms to accept. Any exception counts as free.
                    using (var c = new System.Net.Sockets.TcpClient())
                        try { return c.ConnectAsync("127.0.0.1", port).Wait(300) && c.Connected; } catch { return false; }
                }).ToList();
                // This fails early, so a listening Revit cannot turn the checks below into real
                // model calls.
                Assert.True(sibuk.Count == 0, "Port MCP sedang dipakai proses lain: " + string.Join(", ", sibuk));
                foreach (var nama in new[] { "revit_info", "revit_query_elements", "revit_delete_elements" })
                {
                    // Reusing id 4 is harmless because each answer is awaited before the next
                    // request.
                    var r = s.Alat(4, nama);
                    Assert.Equal(true, Get(r, "isError"));
                    Assert.StartsWith("Revit tidak tersambung.", Teks(r));
                }
                s.Tutup();
            }
        }

        [Fact]
        public void ModeBacaSaja()
        {
            var semua = (List<object>)Parse(Sumber("RevitMcpJaltelin.tools.json"));
            // Keeps tools whose annotations.readOnlyHint is true, plus select and export by name.
            // A missing annotation reads as null, which is not true, so that tool is excluded.
            var boleh = Nama(semua.Where(t => Get(Get(t, "annotations"), "readOnlyHint") is bool b && b
                || new[] { "revit_select_elements", "revit_export" }.Contains((string)Get(t, "name"))));
            using (var s = new Sesi(true))
            {
                var r = (Dictionary<string, object>)Get(s.Minta(1, "initialize", "{\"protocolVersion\":\"2025-06-18\"}"), "result");
                Assert.EndsWith(" READ-ONLY MODE is on (set by the user): tools that change the model are " +
                    "disabled and not listed. Tell the user if they ask for an edit.", (string)Get(r, "instructions"));

                var alat = (List<object>)Get(Get(s.Minta(2, "tools/list", "{}"), "result"), "tools");
                // The read-only list must match boleh exactly, in tools.json order.
                Assert.Equal(boleh, Nama(alat));
                Assert.Contains("revit_info", boleh);
                Assert.DoesNotContain("revit_delete_elements", boleh);

                // A hidden tool called by name still gets a tool result with isError, not an RPC
                // error.
                var hapus = s.Alat(3, "revit_delete_elements");
                Assert.Equal(true, Get(hapus, "isError"));
                Assert.StartsWith("Mode baca-saja aktif: revit_delete_elements mengubah model", Teks(hapus));
                s.Tutup();
            }
        }
    }
}
