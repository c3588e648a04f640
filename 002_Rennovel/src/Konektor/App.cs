/*
 * Runs a loopback TCP endpoint inside Revit that takes one JSON line per connection and answers
 * with one JSON line. OnStartup binds the first free port in a small range and starts a background
 * accept loop, and each connection is served on a pool thread. Ping lines are answered at once
 * from cached process and document data. Every other line becomes a task queued in Antrian, and
 * the serving thread keeps raising the external event and posting WM_NULL until Revit starts it; a
 * task that never starts in time is cancelled and the client gets a busy message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rennovel.Konektor
{
    public class App
    {
        /// <summary>
        /// Total time a connection waits for its task to start, spent in 2000 ms slices, which
        /// gives about 45 wake-up rounds.
        /// </summary>
        private const int TUNGGU_MS = 90000;
        private const int PORT_MULAI = 48970;
        private const uint WM_NULL = 0;
        private const string _ADDIN = "1.9.0";

        private TcpListener _listener;
        private ExternalEvent _event;
        private readonly Antrian _antrian = new Antrian();
        private int _port;
        private int _pid;
        private string _revit;
        private volatile string _dokumen;

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        public static App Aktif;

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public int Port { get { return _port; } }
        public bool Hidup { get { return _listener != null; } }

        public Result OnStartup(UIApplication app)
        {
            _event = ExternalEvent.Create(_antrian);
            _revit = app.Application.VersionName;
            try { if (app.ActiveUIDocument != null) _dokumen = app.ActiveUIDocument.Document.Title; } catch { }
            using (var p = Process.GetCurrentProcess()) _pid = p.Id;

            // Catat dokumen yang aktif; lepas saat dokumen itu ditutup.
            app.ViewActivated += (s, e) => { try { _dokumen = e.Document.Title; } catch { } };
            // Clears the value only when the closing document has the same title as the recorded
            // one, so closing another document leaves it set.
            app.Application.DocumentClosing += (s, e) => { try { if (e.Document.Title == _dokumen) _dokumen = null; } catch { } };

            // Coba beberapa port kalau bentrok.
            for (var p = PORT_MULAI; p < PORT_MULAI + 10 && _listener == null; p++)
            {
                try
                {
                    var l = new TcpListener(System.Net.IPAddress.Loopback, p);
                    // Keeps another socket from binding the same port, so a second session gets a
                    // SocketException here and moves on to p+1, up to 48979.
                    l.ExclusiveAddressUse = true;
                    l.Start();
                    _listener = l;
                    _port = p;
                }
                catch (SocketException) { }
            }
            if (_listener == null) return Result.Succeeded;   // gagal pasang Koneksi—Jaltelin lain jalan

            var t = new Thread(Dengar) { IsBackground = true, Name = "Revit MCP Jaltelin" };
            t.Start();
            return Result.Succeeded;
        }

        public Result OnShutdown()
        {
            if (_listener != null) _listener.Stop();
            _listener = null;
            if (_event != null) _event.Dispose();
            return Result.Succeeded;
        }

        private void Dengar()
        {
            while (true)
            {
                TcpClient c;
                // Any accept failure ends the loop, including the one caused by Stop in
                // OnShutdown, and each client gets its own pool thread so a slow request does not
                // block new connections.
                try { c = _listener.AcceptTcpClient(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Layani(c));
            }
        }

        private void Layani(TcpClient c)
        {
            try
            {
                using (c)
                {
                    var a = c.GetStream();
                    a.ReadTimeout = 30000;
                    var garis = new StreamReader(a, Utf8).ReadLine();
                    if (garis == null) return;
                    // Matched by plain prefix, so the line must begin with exactly this text and
                    // no spaces; it is answered on this thread without touching Revit or the
                    // queue.
                    if (garis.StartsWith("{\"tool\":\"__ping\"", StringComparison.Ordinal))
                    {
                        var br = new Dictionary<string, object>();
                        br["port"] = _port;
                        br["pid"] = _pid;
                        br["revit"] = _revit;
                        br["document"] = _dokumen;
                        br["addin_version"] = _ADDIN;
                        var bk = new Dictionary<string, object>();
                        bk["ok"] = true;
                        bk["result"] = br;
                        var b = Utf8.GetBytes(Json.Write(bk) + "\n");
                        a.Write(b, 0, b.Length);
                        return;
                    }
                    var t = new Tugas(garis);
                    _antrian.Titip(t);

                    // Bangunkan Revit KELIPATAN detik: WM_NULL sekali bisa jatuh di celah
                    // idle tanpa ada yang membaca antrian — seluruh Koneksi macet. Ulangi
                    // sampai tugas mulai dijalankan.
                    var sisa = TUNGGU_MS;
                    var selesai = false;
                    while (!selesai && sisa > 0)
                    {
                        bool mulai;
                        // Read under the task's lock because Execute sets it under the same lock,
                        // and once it is true the loop stops waking Revit and only waits on
                        // Selesai.
                        lock (t) { mulai = t.Mulai; }
                        if (!mulai) { _event.Raise(); Bangunkan(); }
                        selesai = t.Selesai.WaitOne(2000);
                        sisa -= 2000;
                    }
                    if (!selesai)
                    {
                        bool batal;
                        // Deciding under the lock lets exactly one side win: either Execute
                        // already set Mulai and a result will come, or Batal is set first and
                        // Execute skips the task.
                        lock (t) { batal = !t.Mulai; t.Batal = batal; }
                        // No limit here, because a started task has to finish however long Revit
                        // takes.
                        if (!batal) t.Selesai.WaitOne();   // sedang dijalankan: tunggu hasilnya
                    }

                    var baris = t.Batal
                        ? Tools.Gagal("Revit sedang sibuk: ada dialog terbuka atau perintah lain sedang jalan. Tutup dialognya / tekan Esc di Revit, lalu coba lagi.")
                        : t.Hasil;
                    // Reached only after Selesai was signalled or the task was cancelled, and a
                    // cancelled task left in the queue is skipped without touching this event.
                    t.Selesai.Close();
                    var balas = Utf8.GetBytes(baris + "\n");
                    a.Write(balas, 0, balas.Length);
                }
            }
            catch { }   // Jaltelin sudah pergi di tengah jalan
        }

        private static void Bangunkan()
        {
            try
            {
                using (var p = Process.GetCurrentProcess())
                    if (p.MainWindowHandle != IntPtr.Zero)
                        PostMessage(p.MainWindowHandle, WM_NULL, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }
    }
}
