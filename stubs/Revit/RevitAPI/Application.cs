// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// API dalam untuk host/UI/tes: new Application("2024") membuat sesi Revit tahun itu (VersionNumber "2024",
// VersionName "Autodesk Revit 2024"); ControlledApplication dibuat dari Application (new ControlledApplication(app))
// dan berbagi event yang sama. Documents memuat dokumen yang terbuka.
// Konteks API (untuk host): bila JagaKonteks = true, Transaction/TransactionGroup.Start hanya boleh selama
// Konteks > 0 (host menaikkannya selama OnStartup, Execute perintah, Idling dan ExternalEvent), seperti Revit
// menolak transaksi dari luar konteks API (mis. dari jendela modeless). BacaSaja > 0 selama perintah
// [Transaction(TransactionMode.ReadOnly)] berjalan: transaksi juga ditolak.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private readonly string _tahun;
        private readonly List<Document> _dokumen = new List<Document>();
        private int _nomorProyek, _nomorKeluarga;
        private Autodesk.Revit.Creation.Application _buat;

        internal Application(string tahun)
        {
            int t;
            if (string.IsNullOrEmpty(tahun) || !int.TryParse(tahun, out t))
                throw new System.ArgumentException("Tahun Revit harus angka, mis. 2024.", nameof(tahun));
            _tahun = tahun;
        }

        internal bool JagaKonteks;
        internal int Konteks;
        internal int BacaSaja;

        /// <summary>Dipanggil Transaction/TransactionGroup.Start.</summary>
        internal void PeriksaKonteks()
        {
            if (JagaKonteks && Konteks <= 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a transaction from an external application running outside of API context is not allowed.");
            if (BacaSaja > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Cannot start a transaction: the external command is in read-only transaction mode.");
        }

        public string VersionNumber { get { return _tahun; } }
        public string VersionName { get { return "Autodesk Revit " + _tahun; } }
        /// <summary>
        /// Gives the operating-system login name, while Revit reports the user name set in its own
        /// options, which can differ.
        /// </summary>
        public string Username { get { return Environment.UserName; } }
        /// <summary>
        /// Starts empty and is set only internally, while Revit reports the default project
        /// template path from its options.
        /// </summary>
        public string DefaultProjectTemplate { get; internal set; } = "";
        // templat family stand-in dikirim bersama RevitAPI.dll, seperti "Family Templates\English" di folder data Revit
        // (CodeBase, bukan Location: salinan bayangan runner uji tidak membawa foldernya)
        public string FamilyTemplatePath { get; } =
            Path.Combine(Path.GetDirectoryName(new Uri(typeof(Application).Assembly.CodeBase).LocalPath), "Family Templates", "English");
        public string SharedParametersFilename { get; set; } = "";

        public DocumentSet Documents
        {
            get
            {
                var s = new DocumentSet();
                foreach (Document d in _dokumen) s.Insert(d);
                return s;
            }
        }

        public Autodesk.Revit.Creation.Application Create
        {
            get { return _buat ?? (_buat = new Autodesk.Revit.Creation.Application(this)); }
        }

        // ---------------------------------------------------------------- event

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        internal void KabariBerubah(DocumentChangedEventArgs a)
        {
            var h = DocumentChanged;
            if (h == null) return;
            Document d = a.GetDocument();
            d._dalamAcara = true;
            try { h(this, a); }
            finally { d._dalamAcara = false; }
        }

        internal void KabariKegagalan(FailuresProcessingEventArgs a)
        {
            var h = FailuresProcessing;
            if (h != null) h(this, a);
        }

        internal void KabariDibuka(Document d)
        {
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(d));
        }

        internal bool BolehTutup(Document d)
        {
            var a = new DocumentClosingEventArgs(d);
            DocumentClosing?.Invoke(this, a);
            return !a.IsCancelled();
        }

        internal void Lepas(Document d)
        {
            _dokumen.Remove(d);
        }

        // ---------------------------------------------------------------- dokumen

        /// <summary>Proyek baru dari templat: berkas stand-in dipakai isinya; berkas lain (templat Revit asli
        /// yang tidak terbaca di sini) memberi isi awal bawaan stand-in.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            return Baru(templateFileName, false);
        }

        /// <summary>Family baru dari templat .rft; kategori family diambil dari isi templat stand-in, atau
        /// dari nama berkas templat (mis. "Metric Generic Model.rft" memberi Generic Models).</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("templateFileName");
            return Baru(templateFileName, true);
        }

        private Document Baru(string templat, bool keluarga)
        {
            string judul = keluarga ? "Family" + (++_nomorKeluarga) : "Project" + (++_nomorProyek);
            Document d;
            if (templat != null)
            {
                if (!File.Exists(templat))
                    throw new Autodesk.Revit.Exceptions.FileNotFoundException("The template file " + templat + " does not exist.");
                if (Document.BerkasStandIn(templat))
                {
                    d = Document.Baca(templat, this);
                    if (d.IsFamilyDocument != keluarga)
                        throw new Autodesk.Revit.Exceptions.InvalidOperationException("The template is of the wrong document type.");
                    d.SetPath("");
                    d.SetJudul(judul);
                }
                else
                {
                    d = new Document(this, keluarga, judul);
                    if (keluarga) d.SetKategoriKeluarga(KategoriTemplat(templat));
                    d.IsiAwal();
                }
            }
            else
            {
                d = new Document(this, keluarga, judul);
                d.IsiAwal();
            }
            _dokumen.Add(d);
            return d;
        }

        /// <summary>Kategori family menurut nama templat: nama kategori terpanjang yang muncul di nama berkas.</summary>
        private static BuiltInCategory KategoriTemplat(string templat)
        {
            string n = Path.GetFileNameWithoutExtension(templat).ToLowerInvariant();
            BuiltInCategory pilih = BuiltInCategory.OST_GenericModel;
            int panjang = 0;
            foreach (BuiltInCategory b in Enum.GetValues(typeof(BuiltInCategory)))
            {
                if (b == BuiltInCategory.INVALID) continue;
                string nama = NamaKategori.Dari(b).ToLowerInvariant();
                string tunggal = nama.EndsWith("s") ? nama.Substring(0, nama.Length - 1) : nama;
                if (n.Contains(tunggal) && tunggal.Length > panjang) { pilih = b; panjang = tunggal.Length; }
            }
            return pilih;
        }

        public Document OpenDocumentFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("fileName");
            string penuh = Path.GetFullPath(fileName);
            Document ada = _dokumen.FirstOrDefault(x => string.Equals(x.PathName, penuh, StringComparison.OrdinalIgnoreCase));
            if (ada != null) return ada;
            Document d = Document.Baca(penuh, this);
            d.SetPath(penuh);
            _dokumen.Add(d);
            KabariDibuka(d);
            return d;
        }
    }

    public partial class ControlledApplication
    {
        private readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }
        internal Application Aplikasi { get { return _app; } }

        public string VersionNumber { get { return _app.VersionNumber; } }
        public string VersionName { get { return _app.VersionName; } }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        { add { _app.DocumentChanged += value; } remove { _app.DocumentChanged -= value; } }
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing
        { add { _app.DocumentClosing += value; } remove { _app.DocumentClosing -= value; } }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
        { add { _app.DocumentOpened += value; } remove { _app.DocumentOpened -= value; } }
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing
        { add { _app.FailuresProcessing += value; } remove { _app.FailuresProcessing -= value; } }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _isi = new List<Document>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public bool Insert(Document item)
        {
            if (_isi.Contains(item)) return false;
            _isi.Add(item);
            return true;
        }
        public bool Contains(Document item) { return _isi.Contains(item); }
        public IEnumerator<Document> GetEnumerator() { return _isi.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _isi.GetEnumerator(); }
    }
}
