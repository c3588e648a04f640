/*
 * Holds one request and its reply, plus the handshake between the socket thread and Revit. Antrian
 * is the external event handler: each Execute call drains the whole queue on Revit's thread,
 * running every task that is not cancelled and signalling Selesai after storing Hasil.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rennovel.Konektor
{
    // Satu permintaan: garis JSON masuk, garis JSON keluar.
    internal class Tugas
    {
        public readonly string Permintaan;
        public string Hasil;
        /// <summary>
        /// Mulai and Batal are only set while holding a lock on the task itself.
        /// </summary>
        public bool Mulai;
        public bool Batal;
        public readonly ManualResetEvent Selesai = new ManualResetEvent(false);
        public Tugas(string p) { Permintaan = p; }
    }

    internal class Antrian : IExternalEventHandler
    {
        private readonly Queue<Tugas> _q = new Queue<Tugas>();
        public void Titip(Tugas t) { lock (_q) _q.Enqueue(t); }
        public string GetName() { return "Revit MCP Jaltelin"; }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                Tugas t;
                lock (_q)
                {
                    if (_q.Count == 0) return;
                    t = _q.Dequeue();
                }
                // Setelah mulai, satu-satunya pelepasan yang sah: Hasil yang sudah jadi.
                lock (t)
                {
                    // A cancelled task is dropped without setting Selesai, and draining goes on
                    // with the next task.
                    if (t.Batal) continue;   // pendengar sudah menyerah
                    t.Mulai = true;
                }
                t.Hasil = Tools.Jalankan(app, t.Permintaan);
                t.Selesai.Set();
            }
        }
    }

    internal class Oops : Exception { public Oops(string m) : base(m) { } }
}
