/*
 * Runs a line-based JSON-RPC loop on standard input and output that answers MCP requests and
 * forwards tool calls to Revit add-in instances listening on loopback TCP ports in a fixed range.
 * Main loads the tool list from an embedded resource and filters it for read-only mode, then
 * passes each request to Layani. For tools/call, Layani hands off to Panggil, which finds live
 * sessions with Sesi, picks one and sends the call with Kirim. The chosen session and the locked
 * target title sit in static fields, so they last as long as the process. Each forwarded call
 * carries the lock as an extra __target argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace RevitMcpJaltelin
{
    /// <summary>
    /// Carries a JSON-RPC error code from Layani to Main, which turns it into an error response
    /// with that code.
    /// </summary>
    class RpcError : Exception
    {
        public readonly int Code;
        public RpcError(int code, string m) : base(m) { Code = code; }
    }

    static class Server
    {
        /// <summary>
        /// Passing false keeps the encoder from emitting a byte-order mark on stdout and on the
        /// socket, where the first line would otherwise begin with bytes that are not JSON.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Sent back as the initialize instructions, with the read-only note appended when that
        /// mode is on.
        /// </summary>
        const string INSTRUCTIONS =
            "Tools for the Autodesk Revit session open on this computer (Revit 2018-2027 with the Rennovel plugin, " +
            "MCP switched on). Start with revit_info. Element ids are integers. A parameter 'value' is the text Revit " +
            "shows in the Properties palette (project units); 'raw' is the internal number: lengths in feet, areas in " +
            "square feet, volumes in cubic feet, angles in radians (mm = ft * 304.8, m2 = ft2 * 0.09290304, " +
            "m3 = ft3 * 0.028316846592). Tools whose description starts with CHANGES THE MODEL edit it, each call as " +
            "one transaction the user can undo with Ctrl+Z; revit_new_family and revit_export only write files. " +
            "Inputs for creating or moving elements are in mm, in Revit internal coordinates (get them from " +
            "revit_query_elements geometry=true). Confirm with the user before large edits and always before deleting. " +
            "Read linked models with the 'link' argument. If several Revit sessions are open, revit_info lists them. " +
            "Before building or editing family geometry, call revit_modeling_guide and follow it (template choice, " +
            "loft for smooth shapes, parts visible in 2D, no floating parts, joins/voids, checking results). " +
            "Before work on a file, call revit_info with target=<its title> so every tool stays on that file even if " +
            "the user switches to another file; 'active document' in the tool descriptions then means that file. " +
            "The lock stays until changed, also across chats: check target_document in revit_info, and release it " +
            "with target=\"\" when the user wants the file on screen.";
        /// <summary>
        /// Returned as a tool error whenever no session answers or a TCP connect fails.
        /// </summary>
        const string TIDAK_TERSAMBUNG = "Revit tidak tersambung. Buka Revit (2018-2027) yang sudah " +
            "dipasangi Rennovel, buka project-nya, lalu klik tombol MCP di grup Connector tab " +
            "Rennovel dan nyalakan saklarnya (MCP Rennovel sedang mati), lalu coba lagi.";
        const string BACA_SAJA = " READ-ONLY MODE is on (set by the user): tools that change the model are " +
            "disabled and not listed. Tell the user if they ask for an edit.";
        /// <summary>
        /// Tools kept in read-only mode even though they carry no readOnlyHint annotation.
        /// </summary>
        static readonly HashSet<string> AmanBacaSaja = new HashSet<string> { "revit_select_elements", "revit_export" };
        /// <summary>
        /// Names of the tools that may be called. Main fills it once from the filtered list, and
        /// Layani checks it before any forwarding.
        /// </summary>
        static HashSet<string> Boleh = new HashSet<string>();
        static bool BacaSaja;

        // Sesi Revit yang dipilih (port + pid) dan judul file sasaran yang dikunci.
        static string _sasaran;
        /// <summary>
        /// Zero means no session has been chosen, and the lowest live port is used.
        /// </summary>
        static int _dipilih;
        /// <summary>
        /// Kept next to the port so a different Revit process that later listens on the same port
        /// is not taken for the chosen one.
        /// </summary>
        static int _dipilihPid;

        static int Main()
        {
            // names holds every tool in the resource, including those hidden in read-only mode.
            // That is how Layani can tell a hidden tool apart from an unknown one.
            List<object> tools = Json.Parse(Sumber("RevitMcpJaltelin.tools.json")) as List<object>;
            HashSet<string> names = new HashSet<string>();
            foreach (object t in tools) names.Add((string)Json.Get(t, "name"));

            // Mode baca-saja: alat yang mengubah model disembunyikan dari daftar dan ditolak bila
            // tetap dipanggil. Setelan dibaca sekali saat server mulai.
            string rm = (Environment.GetEnvironmentVariable("REVIT_MCP_READONLY") ?? "").Trim().ToLowerInvariant();
            BacaSaja = rm == "1" || rm == "true" || rm == "yes" || rm == "ya" || rm == "on";
            // A tool stays listed when read-only mode is off, when it is in AmanBacaSaja, or when
            // its annotations carry readOnlyHint set to a true boolean. A missing or non-boolean
            // hint counts as not read-only.
            List<object> daftar = tools.Where(t =>
                !BacaSaja || AmanBacaSaja.Contains((string)Json.Get(t, "name")) ||
                Json.Get(Json.Get(t, "annotations"), "readOnlyHint") is bool && (bool)Json.Get(Json.Get(t, "annotations"), "readOnlyHint")).ToList();
            foreach (object t in daftar) Boleh.Add((string)Json.Get(t, "name"));

            StreamReader stdin = new StreamReader(Console.OpenStandardInput(), Utf8);
            StreamWriter stdout = new StreamWriter(Console.OpenStandardOutput(), Utf8) { AutoFlush = true };
            string line;
            // Each request and each response is exactly one line. The loop ends when stdin closes,
            // and Main then returns 0.
            while ((line = stdin.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                object req;
                try { req = Json.Parse(line); }
                catch (Exception ex) { stdout.WriteLine(Json.Write(Galat(null, -32700, "Parse error: " + ex.Message))); continue; }

                Dictionary<string, object> m = req as Dictionary<string, object>;
                // Messages without an id, or without a string method, get no reply at all. Lines
                // that fail to parse are answered above with code -32700 and a null id.
                if (m == null || !m.ContainsKey("id") || !(Json.Get(m, "method") is string))
                    continue;   // notifikasi tidak dijawab
                // Numeric ids arrive as doubles from Json.Parse and are echoed back unchanged, so
                // id 3 is written back as 3.
                object id = m["id"];
                Dictionary<string, object> p = Json.Get(m, "params") as Dictionary<string, object>
                                               ?? new Dictionary<string, object>();
                Dictionary<string, object> resp;
                try
                {
                    resp = new Dictionary<string, object>();
                    resp["jsonrpc"] = "2.0";
                    resp["id"] = id;
                    // The id is set before Layani runs, and any exception replaces the whole
                    // response. A known RpcError keeps its code, and anything else becomes -32603
                    // with the exception type name.
                    resp["result"] = Layani((string)m["method"], p, daftar, names);
                }
                catch (RpcError re) { resp = Galat(id, re.Code, re.Message); }
                catch (Exception ex) { resp = Galat(id, -32603, ex.GetType().Name + ": " + ex.Message); }
                stdout.WriteLine(Json.Write(resp));
            }
            return 0;
        }

        /// <summary>
        /// Answers a single MCP method. For initialize it echoes the client's protocolVersion and
        /// falls back to a fixed default when none is sent.
        /// </summary>
        static object Layani(string method, Dictionary<string, object> p, List<object> tools, HashSet<string> names)
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            switch (method)
            {
                case "initialize":
                    Dictionary<string, object> caps = new Dictionary<string, object>();
                    caps["tools"] = new Dictionary<string, object>();
                    Dictionary<string, object> info = new Dictionary<string, object>();
                    info["name"] = "rennovel"; info["title"] = "Rennovel"; info["version"] = Mcp.VERSION;
                    o["protocolVersion"] = Json.Get(p, "protocolVersion") as string ?? "2025-06-18";
                    o["capabilities"] = caps;
                    o["serverInfo"] = info;
                    o["instructions"] = INSTRUCTIONS + (BacaSaja ? BACA_SAJA : "");
                    return o;

                case "ping":
                    return o;

                case "tools/list":
                    o["tools"] = tools;
                    return o;

                case "tools/call":
                    string name = Json.Get(p, "name") as string;
                    // A name absent from the full tool set is a protocol error (-32602).
                    if (name == null || !names.Contains(name))
                        throw new RpcError(-32602, "Unknown tool: " + name);
                    // A hidden read-only tool is refused with a normal tool result flagged
                    // isError, not with an RPC error, so the client sees the explanation as text.
                    if (!Boleh.Contains(name))
                        return Teks("Mode baca-saja aktif: " + name + " mengubah model dan dimatikan oleh pengguna (setelan REVIT_MCP_READONLY / 'Read-only' di extension Claude Desktop).", true);
                    return Panggil(name, Json.Get(p, "arguments") ?? new Dictionary<string, object>());
                default:
                    throw new RpcError(-32601, "Method not found: " + method);
            }
        }

        /// <summary>
        /// Always returns an MCP tool result. Connection, timeout and bad-response failures become
        /// isError text instead of exceptions, so the stdin loop keeps running.
        /// </summary>
        static object Panggil(string tool, object args)
        {
            // The modeling guide is read from an embedded resource and needs no Revit session.
            if (tool == "revit_modeling_guide")
                return Teks(Sumber("RevitMcpJaltelin.panduan.md"), false);

            int port = 0;
            try
            {
                // Every tool except revit_info lets Sesi stop after the first live session when
                // none has been chosen. revit_info always probes the whole range so it can list
                // every session.
                List<Dictionary<string, object>> sesi = Sesi(tool != "revit_info");
                if (sesi.Count == 0) return Teks(TIDAK_TERSAMBUNG, true);

                Dictionary<string, object> pilih = null;
                if (tool == "revit_info")
                {
                    object use = Json.Get(args, "use");
                    if (use is double)
                    {
                        double u = (double)use;
                        // use is first matched as a port, then as a 1-based list index. With
                        // sessions on 48970 and 48973, use=2 matches no port and picks the second
                        // entry, 48973, while use=48973 matches that port directly. Fractional or
                        // out-of-range values select nothing.
                        pilih = sesi.FirstOrDefault(s => (double)s["port"] == u)
                                ?? (u >= 1 && u <= sesi.Count && u == Math.Floor(u) ? sesi[(int)u - 1] : null);
                        if (pilih == null)
                            return Teks("Tidak ada Revit di port/nomor " + u + ". Yang terbuka: " + Json.Write(sesi), true);
                        _dipilih = (int)(double)pilih["port"];
                        _dipilihPid = (int)(double)pilih["pid"];
                        // Switching sessions clears the document lock, because the locked title
                        // belonged to the previous session.
                        _sasaran = null;
                    }
                }
                if (pilih == null && _dipilih != 0)
                {
                    // Both port and pid must still match the stored pair.
                    pilih = sesi.FirstOrDefault(s => (double)s["port"] == _dipilih && (double)s["pid"] == _dipilihPid);
                    if (pilih == null)
                    {
                        // The selection is dropped when its process has gone. revit_info then
                        // continues on the first session, while other tools stop so they do not
                        // silently act on a different Revit.
                        _dipilih = 0;
                        if (tool != "revit_info")
                            return Teks("Revit yang dipilih sudah ditutup. Panggil revit_info untuk melihat Revit yang terbuka sekarang (dan pilih dengan use), lalu ulangi.", true);
                    }
                }
                // sesi is sorted by port, so the default is the lowest live port.
                if (pilih == null) pilih = sesi[0];
                port = (int)(double)pilih["port"];

                bool sasaranBaru = false;
                // Only a string target changes the lock. An empty or all-space string releases it,
                // and a missing target leaves it as it is.
                if (tool == "revit_info" && Json.Get(args, "target") is string)
                {
                    string target = ((string)Json.Get(args, "target")).Trim();
                    _sasaran = target.Length == 0 ? null : target;
                    sasaranBaru = _sasaran != null;
                }

                // The 600000 ms receive timeout gives a tool call up to ten minutes. If it runs
                // out, the read throws IOException, which the handler below reports.
                object jawab = Kirim(port, tool, DenganSasaran(args, _sasaran), 600000);
                object ok = Json.Get(jawab, "ok");
                // The add-in reply must hold ok set to true. Otherwise its error text is shown, or
                // the whole reply as JSON when the reply has no error string.
                if (!(ok is bool) || !(bool)ok)
                    return Teks(Json.Get(jawab, "error") as string ?? Json.Write(jawab), true);

                object result = Json.Get(jawab, "result");
                Dictionary<string, object> r = result as Dictionary<string, object>;
                // A newly set lock is dropped when the add-in reply reports no target_document, so
                // a title that matched no open file does not stay locked.
                if (sasaranBaru && r != null && Json.Get(r, "target_document") == null)
                    _sasaran = null;
                // When a new project or family is opened while a lock is set, the lock moves to
                // the new file's title so later calls follow it.
                if (_sasaran != null && r != null && (tool == "revit_new_project" || tool == "revit_new_family"))
                {
                    if (Json.Get(r, "opened") is bool && (bool)Json.Get(r, "opened") && Json.Get(r, "title") is string)
                        _sasaran = (string)Json.Get(r, "title");
                }
                // Each session gets a selected flag and the list is added to the revit_info
                // result. This mutates the dictionaries returned by Sesi, which are rebuilt on
                // every call.
                if (tool == "revit_info" && r != null)
                {
                    foreach (Dictionary<string, object> s in sesi)
                        s["selected"] = (double)s["port"] == port;
                    r["sessions"] = sesi;
                    if (sesi.Count > 1)
                        r["note"] = sesi.Count + " Revit sessions are open; every tool acts on the selected one. Call revit_info with use=<port> to switch.";
                }
                return Teks(Json.Write(result), false);
            }
            catch (SocketException) { return Teks(TIDAK_TERSAMBUNG, true); }
            catch (IOException ex) { return Teks("Sambungan ke Revit putus atau terlalu lama: " + ex.Message, true); }
            catch (FormatException)
            {
                // port is still 0 here if parsing failed during session discovery. Sesi itself
                // swallows its own errors, so this usually comes from the main call's reply.
                return Teks("Jawaban dari port " + port + " bukan JSON add-in ini. Versi add-in dan server MCP mungkin berbeda - pasang ulang Rennovel.", true);
            }
        }

        /// <summary>
        /// Returns args itself when nothing is locked. Otherwise it copies the arguments into a new
        /// dictionary so the caller's object is not changed, and when args is not a dictionary only
        /// __target is sent.
        /// </summary>
        static object DenganSasaran(object args, string target)
        {
            if (target == null) return args;
            Dictionary<string, object> d = new Dictionary<string, object>();
            Dictionary<string, object> a = args as Dictionary<string, object>;
            if (a != null)
                foreach (KeyValuePair<string, object> kv in a) d[kv.Key] = kv.Value;
            d["__target"] = target;
            return d;
        }

        /// <summary>
        /// Probes each listening local TCP port in the add-in range with a __ping and a 3 second
        /// timeout. A port counts as a session only if it answers with numeric port and pid fields,
        /// and later code relies on that with its double casts.
        /// </summary>
        static List<Dictionary<string, object>> Sesi(bool satuSaja)
        {
            List<Dictionary<string, object>> hasil = new List<Dictionary<string, object>>();
            // Distinct is needed because the listener table can list the same port more than once,
            // for example once each for IPv4 and IPv6.
            IEnumerable<int> ports = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Select(ep => ep.Port)
                .Where(p => p >= Mcp.PORT && p < Mcp.PORT + Mcp.PORTS)
                .Distinct()
                .OrderBy(p => p);
            foreach (int port in ports)
            {
                // The fast path stops after one session only when no session is chosen. With a
                // chosen session, every port is probed so the stored port and pid can be found.
                if (satuSaja && hasil.Count > 0 && _dipilih == 0) break;   // jalur cepat: satu saja cukup
                try
                {
                    Dictionary<string, object> r = Json.Get(Kirim(port, "__ping", new Dictionary<string, object>(), 3000), "result") as Dictionary<string, object>;
                    if (r != null && Json.Get(r, "port") is double && Json.Get(r, "pid") is double)
                        hasil.Add(r);
                }
                catch (Exception) { /* tak ada server, atau bukan server kita - lewati */ }
            }
            return hasil;
        }

        /// <summary>
        /// Opens a new loopback connection for every request, writes one newline-terminated
        /// {"tool","args"} line and reads one reply line. The socket is closed when the method
        /// returns.
        /// </summary>
        static object Kirim(int port, string tool, object args, int timeoutMs)
        {
            using (TcpClient sock = new TcpClient())
            {
                sock.Connect(IPAddress.Loopback, port);
                sock.ReceiveTimeout = timeoutMs;
                NetworkStream st = sock.GetStream();
                Dictionary<string, object> kirim = new Dictionary<string, object>();
                kirim["tool"] = tool; kirim["args"] = args;
                byte[] req = Utf8.GetBytes(Json.Write(kirim) + "\n");
                st.Write(req, 0, req.Length);
                StreamReader r = new StreamReader(st, Utf8);
                string line = r.ReadLine();
                // A closed connection with no reply is raised as IOException so Panggil reports it
                // like a timeout.
                if (line == null) throw new IOException("Revit menutup sambungan tanpa jawaban.");
                return Json.Parse(line);
            }
        }

        /// <summary>
        /// Builds the MCP tool result shape: a single text content item plus the isError flag.
        /// </summary>
        static Dictionary<string, object> Teks(string text, bool fail)
        {
            Dictionary<string, object> part = new Dictionary<string, object>();
            part["type"] = "text"; part["text"] = text;
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["content"] = new List<object> { part };
            r["isError"] = fail;
            return r;
        }

        /// <summary>
        /// Builds a JSON-RPC error envelope. The id may be null, as it is for parse errors.
        /// </summary>
        static Dictionary<string, object> Galat(object id, int code, string message)
        {
            Dictionary<string, object> e = new Dictionary<string, object>();
            e["code"] = code; e["message"] = message;
            Dictionary<string, object> r = new Dictionary<string, object>();
            r["jsonrpc"] = "2.0"; r["id"] = id; r["error"] = e;
            return r;
        }

        /// <summary>
        /// Reads an embedded manifest resource as UTF-8. Resource names are the assembly's default
        /// namespace plus the file name, as used for the tool list and the guide.
        /// </summary>
        static string Sumber(string name)
        {
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader r = new StreamReader(st, Utf8))
                return r.ReadToEnd();
        }
    }

    static class Mcp
    {
        public const string VERSION = "1.9.0";
        public const int PORT = 48970;
        /// <summary>
        /// Together with PORT this gives the scanned range 48970 to 48979. The upper bound is
        /// exclusive in Sesi.
        /// </summary>
        public const int PORTS = 10;   // 48970-48979: satu Revit per port
    }
}
