using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel.Tests
{
    /// <summary>
    /// Sesi Revit stand-in di dalam proses uji: Revit tahun tertentu dengan satu proyek baru yang
    /// aktif. Perintah dijalankan seperti klik tombol ribbon, Idling dan ExternalEvent dipompa
    /// seperti saat Revit menganggur. Dispose menutup dokumen dan melepas peristiwa.
    /// </summary>
    internal sealed class Sesi : IDisposable
    {
        public Sesi(int tahun = 2024)
        {
            Kendali = Inang.Mulai(tahun);
            Ui = Inang.ProyekBaru();
        }

        public UIControlledApplication Kendali { get; private set; }
        public UIApplication App { get { return Inang.Aplikasi; } }
        public UIDocument Ui { get; private set; }
        public Document Doc { get { return Ui.Document; } }

        /// <summary>Pesan yang ditulis perintah terakhir ke argumen message-nya.</summary>
        public string Pesan { get; private set; }

        /// <summary>Klik tombol ribbon perintah T.</summary>
        public Result Klik<T>() where T : IExternalCommand, new()
        {
            return Klik(new T());
        }

        public Result Klik(IExternalCommand perintah)
        {
            string pesan = "";
            Result r = Inang.Klik(perintah, ref pesan, new ElementSet());
            Pesan = pesan;
            return r;
        }

        /// <summary>Revit menganggur sekian kali: Idling lalu ExternalEvent yang diantre.</summary>
        public void Pompa(int kali = 1)
        {
            for (int i = 0; i < kali; i++) Inang.Pompa();
        }

        /// <summary>Ubah model untuk menyiapkan uji, dalam satu transaksi.</summary>
        public T Ubah<T>(Func<Document, T> kerja)
        {
            using (var t = new Transaction(Doc, "Sesi uji"))
            {
                t.Start();
                T hasil = kerja(Doc);
                t.Commit();
                return hasil;
            }
        }

        /// <summary>Elemen-elemen ini menjadi seleksi aktif (seperti dipilih sebelum tombol diklik).</summary>
        public void Pilih(params ElementId[] ids)
        {
            Ui.Selection.SetElementIds(ids);
        }

        /// <summary>Jawaban untuk penunjukan berikutnya (PickObject/PickObjects); tanpa id berarti Esc.</summary>
        public void Tunjuk(params ElementId[] ids)
        {
            if (ids.Length == 0) Inang.TitipBatal();
            else Inang.TitipPilih(Doc, ids);
        }

        /// <summary>Titik untuk PickPoint berikutnya.</summary>
        public void TunjukTitik(XYZ titik)
        {
            Inang.TitipTitik(titik);
        }

        public void Dispose()
        {
            Inang.Selesai();
        }
    }
}
