// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// API dalam (internal) dokumen untuk bagian stand-in yang lain (stubelem, stubgeo, host, UI):
//
//   T Tambah<T>(T e)              Memasukkan elemen baru: memberi Id dan UniqueId, memasang e.Document,
//                                 mewajibkan transaksi terbuka (selain itu ModificationOutsideTransactionException)
//                                 dan tercatat sebagai "added" pada DocumentChanged. Isi dulu medan elemen
//                                 (_kategoriId, _nama, _tipeId, _levelId, _tampilanId, _indukId, _lokasi, _geometri,
//                                 parameter lewat Deklarasi... di Parameter.cs), lalu panggil Tambah.
//   void Ubah(Element e)          Dipanggil SEBELUM sebuah metode stand-in mengubah elemen (selain lewat Parameter.Set,
//                                 yang sudah memanggilnya): memeriksa transaksi terbuka dan elemen masih sah.
//                                 Perubahan ("modified") sendiri dikenali dengan membandingkan serialisasi elemen.
//   void PastikanBisaUbah()       Hanya pemeriksaan transaksi (untuk perubahan tingkat dokumen).
//   Element Elemen(long id)       Elemen menurut nilai id, atau null.
//   IEnumerable<Element> Semua    Semua elemen hidup, urut id naik.
//   Dictionary<string, object> Lain   Data tingkat dokumen milik bagian lain (ikut disimpan, ikut roll back;
//                                 isinya harus [Serializable]).
//   long IdBaru()                 Id baru tanpa elemen (subkategori, parameter proyek).
//   IDisposable Bebas()           Selama berlaku (using), Tambah/Ubah tidak mewajibkan transaksi: dipakai untuk
//                                 isi awal dokumen baru dan oleh host/Sesi saat menyiapkan data.
//   Category SubkategoriBaru(induk, nama) + partial void GayaBaru(Category)   subkategori baru (Category.cs);
//                                 stubelem membuat GraphicsStyle-nya di GayaBaru.
//   PostFailure(FailureMessage)   Kegagalan diproses saat Commit (Kegagalan.cs); Mark kembar diperiksa di sana.
//   View ActiveView { internal set; }   UI/host memasang tampilan aktif.
//   partial void IsiAwalElemen() / IsiAwalTampilan()   Dipanggil (dalam Bebas) saat dokumen baru dibuat tanpa
//                                 templat stand-in: stubelem mengisi tipe-tipe bawaan, stubgeo mengisi tampilan.
//                                 Lebih dulu dibuat di sini: subkategori garis (Thin/Medium/Wide/Hidden Lines) dan,
//                                 untuk proyek, "Level 1" (0), "Level 2" (4000 mm) dan ProjectInfo; untuk family
//                                 berkategori model, level "Ref. Level" (0).
//   static Document Baca(string path, Application app)   Membuka berkas stand-in (dipakai LoadFamily, link, dsb.).
//   KategoriKeluarga / SetPemilikKeluarga(Family)   Dokumen family: kategori dari templat; stubelem membuat Family
//                                 pemilik di IsiAwalElemen dan mendaftarkannya (OwnerFamily membacanya).
//
// Aturan data: setiap kelas yang dipegang elemen harus [Serializable]; rujukan ke elemen lain disimpan sebagai
// ElementId (bukan objek Element), karena snapshot transaksi menyerialisasi tiap elemen sendiri-sendiri. Medan
// yang bukan data (cache, event, rujukan balik) diberi [NonSerialized]. Roll back memulihkan isi elemen ke objek
// yang sama (objek yang dipegang add-in tetap dipakai), elemen yang dibuat sesudah snapshot menjadi tidak sah.
//
// Format berkas: BinaryFormatter atas BerkasDokumen (penanda, jenis dokumen, isi dokumen, daftar elemen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>Data tingkat dokumen yang ikut disimpan dan ikut roll back.</summary>
    [Serializable]
    internal sealed class IsiDokumen
    {
        internal long IdBerikut = 1;
        internal bool Keluarga;
        internal ElementId KategoriKeluarga = new ElementId(BuiltInCategory.OST_GenericModel);
        internal long IdPemilik = -1;
        internal Dictionary<long, Category> Kategori = new Dictionary<long, Category>();
        internal List<IkatanParameter> Ikatan = new List<IkatanParameter>();
        internal List<FailureMessage> Peringatan = new List<FailureMessage>();
        internal Dictionary<int, ElementId> TipeBaku = new Dictionary<int, ElementId>();
        internal Dictionary<string, object> Lain = new Dictionary<string, object>();
    }

    /// <summary>Isi berkas stand-in (.rvt, .rfa, .rte, .rft).</summary>
    [Serializable]
    internal sealed class BerkasDokumen
    {
        internal const string PENANDA = "Rennovel stand-in Revit document 1";
        internal string Penanda = PENANDA;
        internal IsiDokumen Isi;
        internal List<Element> Elemen;
    }

    /// <summary>Bukan data yang diserialisasi: yang disimpan adalah IsiDokumen dan elemennya.</summary>
    public partial class Document
    {
        private Application _app;
        internal IsiDokumen _isi = new IsiDokumen();
        private SortedDictionary<long, Element> _elemen = new SortedDictionary<long, Element>();
        // Semua objek elemen yang pernah dibagikan, juga yang sudah dihapus: roll back memulihkan ke objek yang sama.
        private Dictionary<long, Element> _hidup = new Dictionary<long, Element>();
        private string _path = "";
        private string _judul;
        private bool _tertutup;
        private int _bebas;
        internal Transaction _transaksi;
        internal readonly List<SubTransaction> _sub = new List<SubTransaction>();
        internal readonly List<TransactionGroup> _grup = new List<TransactionGroup>();
        internal bool _dalamAcara;
        private ElementId _tampilanAktif = ElementId.InvalidElementId;
        private Settings _settings;
        private Autodesk.Revit.Creation.Document _buat;
        private Autodesk.Revit.Creation.FamilyItemFactory _buatKeluarga;
        private FamilyManager _pengelolaKeluarga;
        internal bool _hanyaBaca;
        internal bool _tertaut;

        internal Document(Application app, bool keluarga, string judul)
        {
            _app = app;
            _isi.Keluarga = keluarga;
            _judul = judul;
            BuatKategori();
        }

        // ---------------------------------------------------------------- sifat umum

        public Application Application { get { return _app; } }
        public string Title
        {
            get { return _path.Length > 0 ? Path.GetFileNameWithoutExtension(_path) : _judul; }
        }
        public string PathName { get { return _path; } }
        public bool IsFamilyDocument { get { return _isi.Keluarga; } }
        public bool IsReadOnly { get { return _hanyaBaca; } }
        public bool IsModifiable { get { return _transaksi != null || _bebas > 0; } }
        public bool IsModified { get; internal set; }
        public bool IsLinked { get { return _tertaut; } }
        public bool IsWorkshared { get { return false; } }
        public bool IsValidObject { get { return !_tertutup; } }

        public Settings Settings { get { return _settings ?? (_settings = new Settings(this)); } }

        public View ActiveView
        {
            get { return Elemen(_tampilanAktif.Value) as View; }
            internal set { _tampilanAktif = value == null ? ElementId.InvalidElementId : value.Id; }
        }

        public Autodesk.Revit.Creation.Document Create
        {
            get
            {
                if (IsFamilyDocument) return null;
                return _buat ?? (_buat = new Autodesk.Revit.Creation.Document(this));
            }
        }

        public Autodesk.Revit.Creation.FamilyItemFactory FamilyCreate
        {
            get
            {
                if (!IsFamilyDocument) return null;
                return _buatKeluarga ?? (_buatKeluarga = new Autodesk.Revit.Creation.FamilyItemFactory(this));
            }
        }

        public FamilyManager FamilyManager
        {
            get
            {
                if (!IsFamilyDocument) return null;
                return _pengelolaKeluarga ?? (_pengelolaKeluarga = new FamilyManager(this));
            }
        }

        // ---------------------------------------------------------------- elemen

        internal IEnumerable<Element> Semua { get { return _elemen.Values; } }
        internal Dictionary<string, object> Lain { get { return _isi.Lain; } }

        internal Element Elemen(long id)
        {
            Element e;
            return _elemen.TryGetValue(id, out e) ? e : null;
        }

        public Element GetElement(ElementId id)
        {
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("id");
            return Elemen(id.Value);
        }

        public Element GetElement(string uniqueId)
        {
            if (uniqueId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("uniqueId");
            return _elemen.Values.FirstOrDefault(e => e._uid == uniqueId);
        }

        public Element GetElement(Reference reference)
        {
            if (reference == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("reference");
            return GetElement(reference.ElementId);
        }

        internal void PastikanBisaUbah()
        {
            if (_tertutup) throw new Autodesk.Revit.Exceptions.InvalidObjectException("The document is closed.");
            if (_bebas > 0) return;
            if (_dalamAcara)
                throw new Autodesk.Revit.Exceptions.ModificationForbiddenException(
                    "The document is currently not modifiable: it is inside an event handler.");
            if (_transaksi == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                    "Attempt to modify the model outside of transaction.");
        }

        internal void Ubah(Element e)
        {
            PastikanBisaUbah();
            if (e == null || e._mati || e._dok != this)
                throw new Autodesk.Revit.Exceptions.InvalidObjectException("The referenced object is not valid.");
        }

        internal T Tambah<T>(T e) where T : Element
        {
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            PastikanBisaUbah();
            long id = _isi.IdBerikut++;
            e._id = new ElementId(id);
            e._uid = Guid.NewGuid().ToString() + "-" + id.ToString("x8");
            e._dok = this;
            e._mati = false;
            _elemen[id] = e;
            _hidup[id] = e;
            return e;
        }

        /// <summary>Id baru tanpa elemen (subkategori, definisi parameter proyek).</summary>
        internal long IdBaru() { return _isi.IdBerikut++; }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            if (elementId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementId");
            return Delete(new List<ElementId> { elementId });
        }

        /// <summary>Menghapus elemen berikut semua yang bergantung padanya (lihat Element.BergantungPada).</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            PastikanBisaUbah();
            var hapus = new List<long>();
            var antre = new Queue<long>();
            foreach (ElementId id in elementIds)
            {
                if (id == null || !_elemen.ContainsKey(id.Value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
                if (!hapus.Contains(id.Value)) { hapus.Add(id.Value); antre.Enqueue(id.Value); }
            }
            while (antre.Count > 0)
            {
                ElementId induk = new ElementId(antre.Dequeue());
                foreach (Element e in _elemen.Values)
                    if (!hapus.Contains(e._id.Value) && e.BergantungPada(induk)) { hapus.Add(e._id.Value); antre.Enqueue(e._id.Value); }
            }
            var hasil = new List<ElementId>();
            foreach (long id in hapus)
            {
                Element e = _elemen[id];
                _elemen.Remove(id);
                e._mati = true;
                if (_tampilanAktif.Value == id) _tampilanAktif = ElementId.InvalidElementId;
                hasil.Add(new ElementId(id));
            }
            return hasil;
        }

        /// <summary>Nilai turunan stand-in dihitung saat dibaca, jadi yang tersisa hanya syarat Revit: dokumen
        /// harus bisa diubah.</summary>
        public void Regenerate()
        {
            PastikanBisaUbah();
        }

        public IList<FailureMessage> GetWarnings() { return new List<FailureMessage>(_isi.Peringatan); }

        public ElementId GetDefaultElementTypeId(ElementTypeGroup defaultTypeId)
        {
            ElementId id;
            if (_isi.TipeBaku.TryGetValue((int)defaultTypeId, out id) && Elemen(id.Value) != null) return id;
            return ElementId.InvalidElementId;
        }

        public void SetDefaultElementTypeId(ElementTypeGroup defaultTypeId, ElementId typeId)
        {
            PastikanBisaUbah();
            if (typeId == null || !(Elemen(typeId.Value) is ElementType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a valid element type.");
            _isi.TipeBaku[(int)defaultTypeId] = typeId;
        }

        // ---------------------------------------------------------------- mode bebas transaksi

        internal IDisposable Bebas() { return new PenandaBebas(this); }

        private sealed class PenandaBebas : IDisposable
        {
            private Document _d;
            internal PenandaBebas(Document d) { _d = d; d._bebas++; }
            public void Dispose() { if (_d != null) { _d._bebas--; _d = null; } }
        }

        // ---------------------------------------------------------------- snapshot (transaksi)

        internal sealed class Cuplikan
        {
            internal byte[] Isi;
            internal Dictionary<long, byte[]> Elemen;
        }

        internal static byte[] Serialisasi(object o)
        {
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, o);
                return ms.ToArray();
            }
        }

        internal static object Deserialisasi(byte[] b)
        {
            using (var ms = new MemoryStream(b)) return new BinaryFormatter().Deserialize(ms);
        }

        internal Cuplikan Potret()
        {
            var c = new Cuplikan { Isi = Serialisasi(_isi), Elemen = new Dictionary<long, byte[]>() };
            foreach (var kv in _elemen) c.Elemen[kv.Key] = Serialisasi(kv.Value);
            return c;
        }

        /// <summary>Perbedaan keadaan sekarang dengan snapshot: id yang ditambah, diubah, dihapus.</summary>
        internal void Beda(Cuplikan c, List<ElementId> tambah, List<ElementId> ubah, List<ElementId> hapus)
        {
            foreach (var kv in _elemen)
            {
                byte[] lama;
                if (!c.Elemen.TryGetValue(kv.Key, out lama)) tambah.Add(new ElementId(kv.Key));
                else if (!lama.SequenceEqual(Serialisasi(kv.Value))) ubah.Add(new ElementId(kv.Key));
            }
            foreach (long id in c.Elemen.Keys)
                if (!_elemen.ContainsKey(id)) hapus.Add(new ElementId(id));
        }

        internal void Pulihkan(Cuplikan c)
        {
            var baru = new SortedDictionary<long, Element>();
            foreach (var kv in c.Elemen)
            {
                Element kini;
                if (_elemen.TryGetValue(kv.Key, out kini) && Serialisasi(kini).SequenceEqual(kv.Value))
                {
                    baru[kv.Key] = kini;
                    continue;
                }
                Element segar = (Element)Deserialisasi(kv.Value);
                Element lama;
                Element pakai = segar;
                if (_hidup.TryGetValue(kv.Key, out lama) && lama.GetType() == segar.GetType())
                {
                    SalinMedan(segar, lama);
                    pakai = lama;
                }
                pakai._dok = this;
                pakai._mati = false;
                baru[kv.Key] = pakai;
                _hidup[kv.Key] = pakai;
            }
            foreach (var kv in _elemen)
                if (!baru.ContainsKey(kv.Key)) kv.Value._mati = true;
            _elemen = baru;
            _isi = (IsiDokumen)Deserialisasi(c.Isi);
            if (Elemen(_tampilanAktif.Value) == null) _tampilanAktif = ElementId.InvalidElementId;
        }

        private static void SalinMedan(object dari, object ke)
        {
            for (Type t = dari.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(ke, f.GetValue(dari));
        }

        // ---------------------------------------------------------------- simpan, buka, tutup

        public void Save()
        {
            if (_path.Length == 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved: use SaveAs.");
            Tulis(_path);
        }

        public void SaveAs(string filepath) { SaveAs(filepath, new SaveAsOptions()); }

        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (string.IsNullOrEmpty(filepath)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filepath");
            if (options == null) options = new SaveAsOptions();
            if (File.Exists(filepath) && !options.OverwriteExistingFile)
                throw new Autodesk.Revit.Exceptions.FileArgumentAlreadyExistsException("The file " + filepath + " already exists.");
            string ext = Path.GetExtension(filepath).ToLowerInvariant();
            if (IsFamilyDocument ? (ext == ".rvt" || ext == ".rte") : (ext == ".rfa" || ext == ".rft"))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file extension does not match the document type.");
            Tulis(filepath);
            _path = Path.GetFullPath(filepath);
        }

        private void Tulis(string path)
        {
            if (_transaksi != null || _grup.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document cannot be saved while a transaction is open.");
            var berkas = new BerkasDokumen { Isi = _isi, Elemen = _elemen.Values.ToList() };
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(dir))
                throw new Autodesk.Revit.Exceptions.DirectoryNotFoundException("The folder " + dir + " does not exist.");
            File.WriteAllBytes(path, Serialisasi(berkas));
            IsModified = false;
        }

        /// <summary>Membaca berkas stand-in menjadi dokumen baru (belum masuk daftar dokumen aplikasi).</summary>
        internal static Document Baca(string path, Application app)
        {
            if (!File.Exists(path))
                throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file " + path + " does not exist.");
            BerkasDokumen b = null;
            try { b = Deserialisasi(File.ReadAllBytes(path)) as BerkasDokumen; }
            catch (SerializationException) { }
            if (b == null || b.Penanda != BerkasDokumen.PENANDA)
                throw new Autodesk.Revit.Exceptions.CorruptModelException("The file " + path + " is not a Revit document.");
            var d = new Document(app, b.Isi.Keluarga, Path.GetFileNameWithoutExtension(path));
            d._isi = b.Isi;
            foreach (Element e in b.Elemen)
            {
                e._dok = d;
                d._elemen[e._id.Value] = e;
                d._hidup[e._id.Value] = e;
            }
            return d;
        }

        internal static bool BerkasStandIn(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                    return (new BinaryFormatter().Deserialize(fs) as BerkasDokumen)?.Penanda == BerkasDokumen.PENANDA;
            }
            catch { return false; }
        }

        internal void SetPath(string path) { _path = path ?? ""; }
        internal void SetJudul(string judul) { _judul = judul; }

        /// <summary>Kategori family dokumen keluarga (dibaca Family.FamilyCategory milik keluarga pemilik).</summary>
        internal ElementId KategoriKeluarga { get { return _isi.KategoriKeluarga; } }
        internal void SetKategoriKeluarga(BuiltInCategory b) { _isi.KategoriKeluarga = new ElementId(b); }

        /// <summary>stubelem membuat Family pemilik dalam IsiAwalElemen lalu memanggil SetPemilikKeluarga.</summary>
        internal void SetPemilikKeluarga(Element f) { _isi.IdPemilik = f.Id.Value; }

        public Family OwnerFamily
        {
            get { return IsFamilyDocument ? Elemen(_isi.IdPemilik) as Family : null; }
        }

        public bool Close() { return Close(true); }

        public bool Close(bool saveModified)
        {
            if (_tertutup) return false;
            if (_transaksi != null || _grup.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document cannot be closed while a transaction is open.");
            if (_app != null && !_app.BolehTutup(this)) return false;
            if (saveModified && IsModified && _path.Length > 0) Save();
            _tertutup = true;
            if (_app != null) _app.Lepas(this);
            foreach (Element e in _elemen.Values) e._mati = true;
            return true;
        }

        // ---------------------------------------------------------------- isi awal

        private void BuatKategori()
        {
            foreach (BuiltInCategory b in Enum.GetValues(typeof(BuiltInCategory)))
                if (b != BuiltInCategory.INVALID) _isi.Kategori[(long)b] = new Category(b);
        }

        /// <summary>Isi awal dokumen baru tanpa templat stand-in.</summary>
        internal void IsiAwal()
        {
            using (Bebas())
            {
                if (!IsFamilyDocument)
                {
                    Level.Buat(this, 0.0, "Level 1");
                    Level.Buat(this, 4000.0 / 304.8, "Level 2");
                    Tambah(new ProjectInfo());
                    BuatFasa();
                }
                // templat family model (mis. Generic Model) memuat level acuan "Ref. Level"
                else if (_isi.Kategori[KategoriKeluarga.Value].CategoryType == CategoryType.Model)
                    Level.Buat(this, 0.0, "Ref. Level");
                Category garis = _isi.Kategori[(long)BuiltInCategory.OST_Lines];
                foreach (string n in new[] { "Thin Lines", "Medium Lines", "Wide Lines", "Hidden Lines" })
                    SubkategoriBaru(garis, n);
                IsiAwalElemen();
                IsiAwalTampilan();
            }
            IsModified = false;
        }

        partial void IsiAwalElemen();
        partial void IsiAwalTampilan();

        public override string ToString() { return Title; }
    }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    /// <summary>Pengaturan dokumen: kategori.</summary>
    public partial class Settings
    {
        private readonly Document _dok;
        internal Settings(Document dok) { _dok = dok; }
        public Categories Categories { get { return new Categories(_dok); } }
    }

    public enum ElementTypeGroup
    {
        WallType = 0,
        FloorType = 1,
        RoofType = 2,
        CeilingType = 3,
        TextNoteType = 4,
        DimensionType = 5,
        ViewTypePlan = 6,
        ViewType3D = 7,
        ViewTypeSection = 8,
        ViewTypeSheet = 9,
        ViewTypeDrafting = 10,
        LevelType = 11,
        GridType = 12,
        FilledRegionType = 13,
        TagNoteType = 14,
    }
}
