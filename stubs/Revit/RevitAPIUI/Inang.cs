// Stand-in for the Revit host's session (used by Revit.exe and the tests); see stubs/Revit.
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Sisi tuan rumah dari stand-in Revit: satu sesi per proses (Revit.exe) atau per uji. Membuat
    /// sesi untuk satu tahun Revit, membuka dokumen dan menjadikannya aktif, menaikkan Idling,
    /// menjalankan ExternalEvent yang diantre, menjalankan perintah seperti klik ribbon, dan
    /// menitipkan jawaban untuk penunjukan (Pick*) dan TaskDialog.
    /// </summary>
    public static partial class Inang
    {
        public const string TAB_ADDIN = "Add-Ins";

        // Keadaan layar satu dokumen.
        private class Layar
        {
            public List<ElementId> Pilihan = new List<ElementId>();
            public List<ElementId> Terbuka = new List<ElementId>();
            public View Minta;
            public List<ElementId> Ditunjukkan = new List<ElementId>();
        }

        private static readonly object _kunci = new object();
        private static Application _app;
        private static UIApplication _uiApp;
        private static UIControlledApplication _kendali;
        private static int _tahun;
        private static readonly List<Document> _urutan = new List<Document>();
        private static readonly Dictionary<Document, Layar> _layar = new Dictionary<Document, Layar>();
        private static EventHandler<IdlingEventArgs> _idling;
        private static EventHandler<ViewActivatedEventArgs> _viewAktif;
        private static readonly List<string> _tab = new List<string>();
        private static readonly Dictionary<string, List<RibbonPanel>> _panel = new Dictionary<string, List<RibbonPanel>>();
        private static readonly Queue<object> _titipan = new Queue<object>();
        private static readonly Queue<TaskDialogResult> _jawaban = new Queue<TaskDialogResult>();
        private static readonly List<string> _dialog = new List<string>();

        /// <summary>Sesi baru untuk Revit tahun ini: keadaan sesi sebelumnya dibuang.</summary>
        public static UIControlledApplication Mulai(int tahun)
        {
            return Mulai(tahun, false);
        }

        /// <summary>
        /// Sesi baru; jagaKonteks = true: transaksi hanya boleh di dalam konteks API (perintah, Idling,
        /// ExternalEvent, OnStartup lewat KonteksApi), seperti Revit (Revit.exe memakainya).
        /// </summary>
        public static UIControlledApplication Mulai(int tahun, bool jagaKonteks)
        {
            lock (_kunci)
            {
                _tahun = tahun;
                _app = new Application(tahun.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _app.JagaKonteks = jagaKonteks;
                _uiApp = new UIApplication(_app);
                _kendali = new UIControlledApplication(new ControlledApplication(_app));
                _urutan.Clear();
                _layar.Clear();
                _idling = null;
                _viewAktif = null;
                _tab.Clear();
                _panel.Clear();
                _panel[TAB_ADDIN] = new List<RibbonPanel>();
                _titipan.Clear();
                _jawaban.Clear();
                _dialog.Clear();
            }
            ExternalEvent.Kosongkan();
            return _kendali;
        }

        /// <summary>Akhiri sesi: semua dokumen ditutup tanpa disimpan, peristiwa UI dilepas.</summary>
        public static void Selesai()
        {
            if (_app == null) return;
            foreach (Document d in new List<Document>(_app.Documents))
                if (d.IsValidObject && !d.IsModifiable) d.Close(false);
            lock (_kunci)
            {
                _urutan.Clear();
                _layar.Clear();
                _idling = null;
                _viewAktif = null;
                _titipan.Clear();
                _jawaban.Clear();
            }
            ExternalEvent.Kosongkan();
        }

        public static int Tahun { get { return _tahun; } }
        public static UIApplication Aplikasi { get { Perlu(); return _uiApp; } }
        public static UIControlledApplication Kendali { get { Perlu(); return _kendali; } }

        /// <summary>Dokumen aktif: yang terakhir diaktifkan dan masih terbuka.</summary>
        public static Document DokumenAktif
        {
            get
            {
                lock (_kunci)
                {
                    for (int i = _urutan.Count - 1; i >= 0; i--)
                    {
                        if (_urutan[i].IsValidObject) return _urutan[i];
                        _layar.Remove(_urutan[i]);
                        _urutan.RemoveAt(i);
                    }
                    return null;
                }
            }
        }

        /// <summary>Proyek baru dari templat bawaan, lalu dijadikan dokumen aktif.</summary>
        public static UIDocument ProyekBaru()
        {
            Perlu();
            string templat = _app.DefaultProjectTemplate;
            return Aktifkan(_app.NewProjectDocument(string.IsNullOrEmpty(templat) ? null : templat));
        }

        /// <summary>Buka berkas tersimpan (proyek atau family) lalu jadikan dokumen aktif.</summary>
        public static UIDocument Buka(string path)
        {
            Perlu();
            // Berkas yang sudah terbuka tidak dibuka dua kali: dokumennya yang diaktifkan.
            return Aktifkan(_app.OpenDocumentFile(path));
        }

        /// <summary>Jadikan dokumen ini aktif; view aktifnya dibuka dan ViewActivated dinaikkan.</summary>
        public static UIDocument Aktifkan(Document doc)
        {
            if (doc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("doc");
            View sebelum = null;
            Document lama = DokumenAktif;
            if (lama != null) sebelum = lama.ActiveView;
            lock (_kunci)
            {
                _urutan.Remove(doc);
                _urutan.Add(doc);
                if (!_layar.ContainsKey(doc)) _layar[doc] = new Layar();
            }
            View v = doc.ActiveView ?? ViewAwal(doc);
            if (v != null)
            {
                if (doc.ActiveView == null) doc.ActiveView = v;
                Buka(doc, v.Id);
            }
            if (v != null && !ReferenceEquals(lama, doc)) NaikkanViewActivated(doc, sebelum, v);
            return new UIDocument(doc);
        }

        // View yang dibuka pertama kali: denah dulu, lalu view grafis lain yang bukan templat.
        private static View ViewAwal(Document doc)
        {
            View lain = null;
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                var v = (View)e;
                if (v.IsTemplate || v.ViewType == ViewType.Internal || v.ViewType == ViewType.ProjectBrowser
                    || v.ViewType == ViewType.SystemBrowser || v.ViewType == ViewType.Undefined) continue;
                if (v.ViewType == ViewType.FloorPlan) return v;
                if (lain == null) lain = v;
            }
            return lain;
        }

        /// <summary>Tutup dokumen (tanpa menyimpan) dan lepaskan dari layar.</summary>
        public static void Tutup(Document doc)
        {
            lock (_kunci)
            {
                _urutan.Remove(doc);
                _layar.Remove(doc);
            }
            if (doc.IsValidObject) doc.Close(false);
        }

        /// <summary>Naikkan Idling sekali (sesudah permintaan ganti view yang tertunda dipenuhi).</summary>
        public static void Menganggur()
        {
            Perlu();
            PenuhiPermintaanView();
            EventHandler<IdlingEventArgs> h;
            lock (_kunci) h = _idling;
            if (h == null) return;
            // Tiap penangan dipanggil sendiri: yang melempar tidak menghalangi yang lain.
            Exception galat = null;
            var arg = new IdlingEventArgs();
            using (KonteksApi())
                foreach (EventHandler<IdlingEventArgs> satu in h.GetInvocationList())
                {
                    try { satu(_uiApp, arg); }
                    catch (Exception x) { if (galat == null) galat = x; }
                }
            if (galat != null) throw new AggregateException(galat);
        }

        /// <summary>Jalankan semua ExternalEvent yang sudah di-Raise; hasilnya banyaknya penangan.</summary>
        public static int JalankanPeristiwa()
        {
            Perlu();
            using (KonteksApi()) return ExternalEvent.JalankanAntrean(_uiApp);
        }

        /// <summary>Satu putaran menganggur: Idling lalu ExternalEvent yang diantre.</summary>
        public static void Pompa()
        {
            try { Menganggur(); }
            finally { JalankanPeristiwa(); }
        }

        /// <summary>Diberi sinyal tiap kali sebuah ExternalEvent di-Raise.</summary>
        public static WaitHandle Bangun { get { return ExternalEvent.Bangun; } }

        /// <summary>Data perintah untuk dokumen aktif, seperti yang diberikan klik ribbon.</summary>
        public static ExternalCommandData DataPerintah()
        {
            Perlu();
            return new ExternalCommandData(_uiApp);
        }

        /// <summary>
        /// Jalankan perintah seperti klik tombol ribbon, dalam konteks API. Perintah bermode Manual:
        /// kalau hasilnya bukan Succeeded, melempar, atau meninggalkan transaksi/grup terbuka, semua
        /// perubahannya pada dokumen aktif dibatalkan, seperti grup luar yang dibuat Revit. Perintah
        /// ReadOnly tidak boleh memulai transaksi. Exception dari perintah menjadi Failed dengan
        /// pesannya; exception-nya disimpan di GalatTerakhir.
        /// </summary>
        public static Result Klik(IExternalCommand perintah, ref string message, ElementSet elements)
        {
            Perlu();
            GalatTerakhir = null;
            Document doc = DokumenAktif;
            bool bacaSaja = Mode(perintah) == TransactionMode.ReadOnly;
            Document.Cuplikan awal = doc != null && !doc.IsReadOnly && !bacaSaja ? doc.Potret() : null;
            Result hasil = Result.Failed;
            using (KonteksApi())
            {
                if (bacaSaja) _app.BacaSaja++;
                try
                {
                    hasil = perintah.Execute(DataPerintah(), ref message, elements ?? new ElementSet());
                }
                catch (Exception e)
                {
                    GalatTerakhir = e;
                    message = e.GetType().Name + ": " + e.Message;
                    hasil = Result.Failed;
                }
                finally
                {
                    if (bacaSaja) _app.BacaSaja--;
                }
            }
            if (awal != null && doc.IsValidObject)
            {
                // Transaksi, sub-transaksi, dan grup yang dibiarkan terbuka dibatalkan, lalu semuanya dibuang.
                bool terbuka = doc._transaksi != null || doc._grup.Count > 0;
                if (doc._transaksi != null) doc._transaksi.Dispose();
                for (int i = doc._grup.Count - 1; i >= 0; i--) doc._grup[i].RollBack();
                if (terbuka)
                {
                    hasil = Result.Failed;
                    if (string.IsNullOrEmpty(message)) message = "The external command left a transaction open; all its changes were discarded.";
                }
                if (hasil != Result.Succeeded) Batalkan(doc, awal, perintah.GetType().Name);
            }
            PenuhiPermintaanView();
            return hasil;
        }

        // Kembalikan dokumen ke potretnya; yang berubah dikabarkan lewat DocumentChanged.
        private static void Batalkan(Document doc, Document.Cuplikan awal, string nama)
        {
            var tambah = new List<ElementId>();
            var ubah = new List<ElementId>();
            var hapus = new List<ElementId>();
            doc.Beda(awal, tambah, ubah, hapus);
            doc.Pulihkan(awal);
            if (tambah.Count + ubah.Count + hapus.Count > 0)
                _app.KabariBerubah(new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(doc, nama, hapus, ubah, tambah,
                    Autodesk.Revit.DB.Events.UndoOperation.TransactionGroupRolledBack));
        }

        /// <summary>
        /// Konteks API: selama objek ini hidup, transaksi boleh dimulai walau sesi menjaga konteks
        /// (OnStartup, perintah, Idling, ExternalEvent).
        /// </summary>
        public static IDisposable KonteksApi()
        {
            Perlu();
            return new Konteks(_app);
        }

        private sealed class Konteks : IDisposable
        {
            private Application _a;
            internal Konteks(Application a) { _a = a; a.Konteks++; }
            public void Dispose() { if (_a != null) { _a.Konteks--; _a = null; } }
        }

        /// <summary>Exception yang dilempar perintah terakhir yang dijalankan lewat Klik.</summary>
        public static Exception GalatTerakhir { get; private set; }

        private static TransactionMode Mode(IExternalCommand perintah)
        {
            var a = (TransactionAttribute)Attribute.GetCustomAttribute(perintah.GetType(), typeof(TransactionAttribute), true);
            return a == null ? TransactionMode.Manual : a.Mode;
        }

        // ----- titipan untuk penunjukan dan dialog -----

        /// <summary>Titipkan satu jawaban penunjukan: elemen-elemen ini (Esc kalau kosong).</summary>
        public static void TitipPilih(Document doc, params ElementId[] ids)
        {
            var r = new List<Reference>();
            foreach (ElementId id in ids)
            {
                Element e = doc.GetElement(id);
                if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
                r.Add(new Reference(e));
            }
            TitipPilih(r.ToArray());
        }

        /// <summary>Titipkan satu jawaban penunjukan berupa referensi (elemen, muka, tepi).</summary>
        public static void TitipPilih(params Reference[] refs)
        {
            lock (_kunci) _titipan.Enqueue((IList<Reference>)new List<Reference>(refs));
        }

        /// <summary>Titipkan satu titik untuk PickPoint.</summary>
        public static void TitipTitik(XYZ titik)
        {
            lock (_kunci) _titipan.Enqueue(titik);
        }

        /// <summary>Titipkan Esc: penunjukan berikutnya dibatalkan.</summary>
        public static void TitipBatal()
        {
            lock (_kunci) _titipan.Enqueue(new object());
        }

        public static int SisaTitipan { get { lock (_kunci) return _titipan.Count; } }

        internal static bool AdaTitipan { get { return SisaTitipan > 0; } }

        internal static object AmbilTitipan(string prompt)
        {
            lock (_kunci) return _titipan.Count == 0 ? null : _titipan.Dequeue();
        }

        /// <summary>Titipkan jawaban untuk TaskDialog berikutnya.</summary>
        public static void TitipJawaban(TaskDialogResult jawaban)
        {
            lock (_kunci) _jawaban.Enqueue(jawaban);
        }

        /// <summary>TaskDialog yang sudah tampil, "judul: isi", berurutan.</summary>
        public static IList<string> DialogTampil { get { lock (_kunci) return new List<string>(_dialog); } }

        internal static TaskDialogResult Dialog(string judul, string isi, TaskDialogResult bawaan)
        {
            lock (_kunci)
            {
                _dialog.Add(judul + ": " + isi);
                return _jawaban.Count > 0 ? _jawaban.Dequeue() : bawaan;
            }
        }

        // ----- ribbon -----

        /// <summary>Tab ribbon buatan add-in, berurutan.</summary>
        public static IList<string> Tab { get { lock (_kunci) return new List<string>(_tab); } }

        /// <summary>Panel di satu tab, berurutan; kosong kalau tabnya tidak ada.</summary>
        public static List<RibbonPanel> Panel(string tab)
        {
            lock (_kunci)
            {
                List<RibbonPanel> p;
                return _panel.TryGetValue(tab, out p) ? new List<RibbonPanel>(p) : new List<RibbonPanel>();
            }
        }

        internal static void BuatTab(string nama)
        {
            if (string.IsNullOrEmpty(nama)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name cannot be empty.");
            lock (_kunci)
            {
                if (_panel.ContainsKey(nama)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab '" + nama + "' already exists.");
                if (_tab.Count >= 20) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The maximum number of custom tabs (20) has been reached.");
                _tab.Add(nama);
                _panel[nama] = new List<RibbonPanel>();
            }
        }

        internal static RibbonPanel BuatPanel(string tab, string nama)
        {
            if (string.IsNullOrEmpty(nama)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel name cannot be empty.");
            lock (_kunci)
            {
                List<RibbonPanel> daftar;
                if (!_panel.TryGetValue(tab, out daftar)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab '" + tab + "' does not exist.");
                if (daftar.Exists(p => p.Name == nama)) throw new Autodesk.Revit.Exceptions.ArgumentException("The panel '" + nama + "' already exists in the tab '" + tab + "'.");
                var panel = new RibbonPanel(tab, nama);
                daftar.Add(panel);
                return panel;
            }
        }

        // ----- peristiwa -----

        internal static void TambahIdling(EventHandler<IdlingEventArgs> h) { lock (_kunci) _idling += h; }
        internal static void BuangIdling(EventHandler<IdlingEventArgs> h) { lock (_kunci) _idling -= h; }
        internal static void TambahViewActivated(EventHandler<ViewActivatedEventArgs> h) { lock (_kunci) _viewAktif += h; }
        internal static void BuangViewActivated(EventHandler<ViewActivatedEventArgs> h) { lock (_kunci) _viewAktif -= h; }

        private static void NaikkanViewActivated(Document doc, View sebelum, View sekarang)
        {
            EventHandler<ViewActivatedEventArgs> h;
            lock (_kunci) h = _viewAktif;
            if (h != null) h(_uiApp, new ViewActivatedEventArgs(doc, sebelum, sekarang));
        }

        // ----- layar per dokumen -----

        private static Layar LayarDari(Document doc)
        {
            lock (_kunci)
            {
                Layar l;
                if (!_layar.TryGetValue(doc, out l)) _layar[doc] = l = new Layar();
                return l;
            }
        }

        internal static List<ElementId> Terpilih(Document doc)
        {
            lock (_kunci) return new List<ElementId>(LayarDari(doc).Pilihan);
        }

        internal static void Pilih(Document doc, List<ElementId> ids)
        {
            lock (_kunci) LayarDari(doc).Pilihan = ids;
        }

        internal static List<ElementId> ViewTerbuka(Document doc)
        {
            var hasil = new List<ElementId>();
            lock (_kunci)
                foreach (ElementId id in LayarDari(doc).Terbuka)
                    if (doc.GetElement(id) is View) hasil.Add(id);
            return hasil;
        }

        private static void Buka(Document doc, ElementId view)
        {
            lock (_kunci)
            {
                Layar l = LayarDari(doc);
                if (!l.Terbuka.Contains(view)) l.Terbuka.Add(view);
            }
        }

        internal static void TutupView(Document doc, ElementId view)
        {
            lock (_kunci) LayarDari(doc).Terbuka.Remove(view);
            if (doc.ActiveView != null && doc.ActiveView.Id == view)
            {
                List<ElementId> sisa = ViewTerbuka(doc);
                if (sisa.Count > 0) AktifkanView(doc, (View)doc.GetElement(sisa[sisa.Count - 1]));
            }
        }

        internal static void AktifkanView(Document doc, View v)
        {
            if (v.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("A view template cannot be activated.");
            if (!ReferenceEquals(v.Document, doc)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view belongs to another document.");
            View sebelum = doc.ActiveView;
            doc.ActiveView = v;
            Buka(doc, v.Id);
            if (sebelum == null || sebelum.Id != v.Id) NaikkanViewActivated(doc, sebelum, v);
        }

        internal static void MintaView(Document doc, View v)
        {
            lock (_kunci) LayarDari(doc).Minta = v;
        }

        // Permintaan ganti view dipenuhi sesudah perintah selesai, saat Revit menganggur.
        private static void PenuhiPermintaanView()
        {
            Document doc = DokumenAktif;
            if (doc == null) return;
            View v;
            lock (_kunci)
            {
                Layar l = LayarDari(doc);
                v = l.Minta;
                l.Minta = null;
            }
            if (v != null && v.IsValidObject) AktifkanView(doc, v);
        }

        internal static void Tunjukkan(Document doc, ICollection<ElementId> ids)
        {
            lock (_kunci) LayarDari(doc).Ditunjukkan = new List<ElementId>(ids);
        }

        /// <summary>Elemen yang terakhir diminta ditunjukkan (ShowElements) di dokumen ini.</summary>
        public static IList<ElementId> Ditunjukkan(Document doc)
        {
            lock (_kunci) return new List<ElementId>(LayarDari(doc).Ditunjukkan);
        }

        private static void Perlu()
        {
            if (_app == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Sesi Revit belum dimulai (Inang.Mulai).");
        }
    }
}
