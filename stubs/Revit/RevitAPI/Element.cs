// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Medan data elemen (diisi pembuat elemen sebelum Document.Tambah; ubah sesudahnya hanya setelah doc.Ubah(e)):
//   _kategoriId  kategori (ElementId dari BuiltInCategory atau subkategori)   _nama   nama elemen
//   _tipeId      tipe (ElementType)        _levelId  level        _tampilanId  tampilan pemilik (elemen view-specific)
//   _indukId     host (FamilyInstance/Opening pada dinding, dsb.)   _pin   Pinned   _lokasi  Location
//   _geometri    GeometryObject yang diberikan pembuatnya (get_Geometry/get_BoundingBox membacanya)
// Kait virtual untuk jenis elemen: NamaElemen/SetNama (Name), AmbilGeometri(Options), Kotak(View),
// BergantungPada(id) (ikut terhapus bersama elemen id),
// Pindahkan(Transform) (Location.Move/Rotate, ElementTransformUtils), BacaTurunan/TulisTurunan (Parameter.cs).
// Dari stubgeo dipakai: new GeometryElement(IEnumerable<GeometryObject>), GeometryElement.Kotak(...) dan
// GeometryObject.GeoUbah(Transform) (salinan yang sudah ditransformasi).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class Element
    {
        [NonSerialized] internal Document _dok;
        [NonSerialized] internal bool _mati;
        internal ElementId _id = ElementId.InvalidElementId;
        internal string _uid = "";
        internal ElementId _kategoriId = ElementId.InvalidElementId;
        internal string _nama = "";
        internal ElementId _tipeId = ElementId.InvalidElementId;
        internal ElementId _levelId = ElementId.InvalidElementId;
        internal ElementId _tampilanId = ElementId.InvalidElementId;
        internal ElementId _indukId = ElementId.InvalidElementId;
        internal ElementId _fasaId = ElementId.InvalidElementId;
        internal bool _pin;
        internal Location _lokasi;
        internal List<GeometryObject> _geometri = new List<GeometryObject>();

        internal Element() { }

        public ElementId Id { get { return _id; } }
        public Document Document { get { return _dok; } }
        public string UniqueId { get { return _uid; } }
        public bool IsValidObject { get { return !_mati && _dok != null && _dok.IsValidObject; } }

        public Category Category
        {
            get
            {
                if (_dok == null || _kategoriId == ElementId.InvalidElementId) return null;
                Category c;
                return _dok._isi.Kategori.TryGetValue(_kategoriId.Value, out c) ? c.Pasang(_dok) : null;
            }
        }

        public string Name
        {
            get { return NamaElemen(); }
            set { SetNama(value); }
        }

        internal virtual string NamaElemen() { return _nama ?? ""; }

        internal virtual void SetNama(string nama)
        {
            if (string.IsNullOrEmpty(nama)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
            if (nama.IndexOfAny("{}[]|;<>?`~\\:".ToCharArray()) >= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name contains prohibited characters.");
            Sah();
            _dok.Ubah(this);
            _nama = nama;
        }

        public ElementId LevelId { get { return _levelId ?? ElementId.InvalidElementId; } }
        public ElementId OwnerViewId { get { return _tampilanId ?? ElementId.InvalidElementId; } }
        public bool ViewSpecific { get { return OwnerViewId != ElementId.InvalidElementId; } }
        public ElementId CreatedPhaseId
        {
            get { return _fasaId ?? ElementId.InvalidElementId; }
            set { Sah(); _dok.Ubah(this); _fasaId = value ?? ElementId.InvalidElementId; }
        }

        public bool Pinned
        {
            get { return _pin; }
            set { Sah(); _dok.Ubah(this); _pin = value; }
        }

        public Location Location
        {
            get
            {
                if (_lokasi != null) _lokasi._pemilik = this;
                return _lokasi;
            }
        }

        public ElementId GetTypeId() { return _tipeId ?? ElementId.InvalidElementId; }

        public void ChangeTypeId(ElementId typeId)
        {
            Sah();
            if (typeId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("typeId");
            ElementType t = _dok.GetElement(typeId) as ElementType;
            if (t == null || _tipeId == ElementId.InvalidElementId || !TipeCocok(t))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not valid for this element.");
            _dok.Ubah(this);
            _tipeId = typeId;
        }

        /// <summary>Tipe pengganti sah bila sekategori dan sejenis kelas dengan tipe sekarang.</summary>
        internal virtual bool TipeCocok(ElementType t)
        {
            Element kini = _dok.Elemen(_tipeId.Value);
            return kini != null && kini.GetType() == t.GetType() && kini._kategoriId == t._kategoriId;
        }

        public GeometryElement get_Geometry(Options options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            List<GeometryObject> isi = AmbilGeometri(options).ToList();
            return isi.Count == 0 ? null : new GeometryElement(isi);
        }

        internal virtual IEnumerable<GeometryObject> AmbilGeometri(Options options) { return _geometri; }

        public BoundingBoxXYZ get_BoundingBox(View view) { return Kotak(view); }

        internal virtual BoundingBoxXYZ Kotak(View view) { return GeometryElement.Kotak(AmbilGeometri(null)); }

        /// <summary>
        /// Revit's returnPaintMaterials true gives only materials applied with the Paint tool, but
        /// this stub has no painting: true returns the Material ids held in ElementId parameters,
        /// and false returns those plus the materials of the element's type, through MaterialLain.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            var hasil = new List<ElementId>();
            foreach (Parameter p in Parameters)
            {
                if (p.StorageType != StorageType.ElementId) continue;
                ElementId id = p.AsElementId();
                if (id != ElementId.InvalidElementId && !hasil.Contains(id) && _dok.GetElement(id) is Material) hasil.Add(id);
            }
            if (!returnPaintMaterials) MaterialLain(hasil);
            return hasil;
        }

        /// <summary>Bahan lain yang dipakai elemen (mis. lapisan struktur dinding); jenis elemen menambahkannya.</summary>
        internal virtual void MaterialLain(List<ElementId> hasil)
        {
            Element t = _dok.Elemen(GetTypeId().Value);
            if (t != null && t != this)
                foreach (ElementId id in t.GetMaterialIds(false)) if (!hasil.Contains(id)) hasil.Add(id);
        }

        /// <summary>True bila elemen ini ikut terhapus saat elemen id dihapus.</summary>
        internal virtual bool BergantungPada(ElementId id)
        {
            return id == OwnerViewId || id == GetTypeId() || id == _indukId;
        }

        /// <summary>Memindah/memutar elemen: lokasi dan geometri ikut ditransformasi.</summary>
        internal virtual void Pindahkan(Transform t)
        {
            Sah();
            _dok.Ubah(this);
            if (_lokasi != null) _lokasi.Transformasi(t);
            for (int i = 0; i < _geometri.Count; i++) _geometri[i] = _geometri[i].GeoUbah(t);
        }

        internal void Sah()
        {
            if (!IsValidObject) throw new Autodesk.Revit.Exceptions.InvalidObjectException("The referenced object is not valid, possibly because it has been deleted from the database, or its creation was undone.");
        }

        public override string ToString() { return GetType().FullName; }
    }

    [Serializable]
    public partial class ElementType : Element
    {
        internal ElementType() { }

        public string FamilyName { get { return NamaKeluarga(); } }

        internal virtual string NamaKeluarga()
        {
            Category c = Category;
            return c != null ? c.Name : "";
        }

        internal override bool BergantungPada(ElementId id) { return id == OwnerViewId; }

        public ElementType Duplicate(string name)
        {
            Sah();
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
            if (_dok.Semua.OfType<ElementType>().Any(x => x.GetType() == GetType() && x._kategoriId == _kategoriId && x.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            _dok.PastikanBisaUbah();
            ElementType salin = (ElementType)Document.Deserialisasi(Document.Serialisasi(this));
            salin._nama = name;
            return _dok.Tambah(salin);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : System.Collections.IEnumerable
    {
        private readonly List<Element> _isi = new List<Element>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public bool Contains(Element item) { return item != null && _isi.Any(e => e.Id == item.Id); }
        public bool Insert(Element item)
        {
            if (item == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("item");
            if (Contains(item)) return false;
            _isi.Add(item);
            return true;
        }
        public int Erase(Element item) { return item == null ? 0 : _isi.RemoveAll(e => e.Id == item.Id); }
        public void Clear() { _isi.Clear(); }
        public System.Collections.IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }
}
