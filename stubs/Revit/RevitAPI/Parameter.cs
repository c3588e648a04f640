// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// API dalam parameter untuk jenis elemen (dipanggil di konstruktor jenis elemen, sebelum Document.Tambah):
//   e.Deklarasi(BuiltInParameter bip, StorageType st, ForgeTypeId spec, object awal = null, bool hanyaBaca = false)
//   e.Deklarasi(string nama, StorageType st, ForgeTypeId spec, object awal = null, bool hanyaBaca = false)
//        parameter bawaan / bernama (mis. parameter family pada FamilyInstance) yang NILAINYA DISIMPAN di elemen.
//        spec: SpecTypeId.Length/Area/Volume/Angle/Number, SpecTypeId.Int.Integer, SpecTypeId.Boolean.YesNo,
//        SpecTypeId.String.Text, SpecTypeId.Reference.Material... (menentukan AsValueString/SetValueString).
//        awal: string, int, double (satuan internal: kaki, radian) atau ElementId; null = belum bernilai.
//   e.DeklarasiTurunan(BuiltInParameter bip, StorageType st, ForgeTypeId spec, bool hanyaBaca = true)
//        parameter yang nilainya dihitung jenis elemen: override BacaTurunan(DefParam d) (dan TulisTurunan bila
//        bisa ditulis), bandingkan d.Bawaan. Contoh: panjang dinding, luas ruangan, elevasi level.
//   e.NilaiParam(BuiltInParameter) / e.NilaiParam(string)   membaca nilai simpanan (null bila tidak ada).
//   e.SetNilaiParam(BuiltInParameter, object) / (string, object)   menulis nilai simpanan langsung (tanpa
//        pemeriksaan; untuk pembuat elemen dan metode stand-in sesudah doc.Ubah(e)).
// Parameter yang ada pada setiap elemen tanpa deklarasi: ELEM_TYPE_PARAM dan ELEM_FAMILY_AND_TYPE_PARAM (elemen
// bertipe), SYMBOL_NAME_PARAM dan ALL_MODEL_TYPE_NAME (ElementType: namanya), ALL_MODEL_FAMILY_NAME (ElementType:
// nama family-nya).
// Parameter proyek/bersama yang diikat lewat doc.ParameterBindings muncul pada elemen sekategori (InstanceBinding:
// bukan tipe, TypeBinding: tipe) dan nilainya juga disimpan di elemen.
// Parameter.Set memanggil doc.Ubah(elemen) (transaksi wajib) dan menolak parameter hanya-baca.
// Parameter.Definition selalu InternalDefinition (juga parameter bersama, seperti Revit); ExternalDefinition hanya
// datang dari berkas shared parameter (Definisi.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    /// <summary>Definisi satu parameter pada elemen.</summary>
    [Serializable]
    internal sealed class DefParam
    {
        internal BuiltInParameter Bawaan = BuiltInParameter.INVALID;
        internal string Nama;
        internal StorageType Simpan;
        internal ForgeTypeId Spec;
        internal bool HanyaBaca;
        internal bool Turunan;
        internal Guid Guid = Guid.Empty;
        internal long IdElemen = -1;
        internal ForgeTypeId Grup;
        internal bool Beragam;

        internal string Kunci
        {
            get
            {
                if (Bawaan != BuiltInParameter.INVALID) return "#" + (int)Bawaan;
                if (Guid != Guid.Empty) return "G" + Guid.ToString();
                return "@" + Nama;
            }
        }
    }

    public partial class Element
    {
        internal List<DefParam> _defParam = new List<DefParam>();
        internal Dictionary<string, object> _nilai = new Dictionary<string, object>();

        private static readonly DefParam PTipe = new DefParam { Bawaan = BuiltInParameter.ELEM_TYPE_PARAM, Nama = "Type", Simpan = StorageType.ElementId, Turunan = true };
        private static readonly DefParam PKeluargaTipe = new DefParam { Bawaan = BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, Nama = "Family and Type", Simpan = StorageType.ElementId, Turunan = true };
        private static readonly DefParam PNamaTipe = new DefParam { Bawaan = BuiltInParameter.SYMBOL_NAME_PARAM, Nama = "Type Name", Simpan = StorageType.String, Spec = SpecTypeId.String.Text, Turunan = true };
        private static readonly DefParam PNamaTipe2 = new DefParam { Bawaan = BuiltInParameter.ALL_MODEL_TYPE_NAME, Nama = "Type Name", Simpan = StorageType.String, Spec = SpecTypeId.String.Text, Turunan = true, HanyaBaca = true };
        private static readonly DefParam PNamaKeluarga = new DefParam { Bawaan = BuiltInParameter.ALL_MODEL_FAMILY_NAME, Nama = "Family Name", Simpan = StorageType.String, Spec = SpecTypeId.String.Text, Turunan = true, HanyaBaca = true };

        internal DefParam Deklarasi(BuiltInParameter bip, StorageType st, ForgeTypeId spec, object awal = null, bool hanyaBaca = false)
        {
            return Catat(new DefParam { Bawaan = bip, Nama = NamaParameter.Dari(bip), Simpan = st, Spec = spec, HanyaBaca = hanyaBaca }, awal);
        }

        internal DefParam Deklarasi(string nama, StorageType st, ForgeTypeId spec, object awal = null, bool hanyaBaca = false)
        {
            return Catat(new DefParam { Nama = nama, Simpan = st, Spec = spec, HanyaBaca = hanyaBaca }, awal);
        }

        internal DefParam DeklarasiTurunan(BuiltInParameter bip, StorageType st, ForgeTypeId spec, bool hanyaBaca = true)
        {
            return Catat(new DefParam { Bawaan = bip, Nama = NamaParameter.Dari(bip), Simpan = st, Spec = spec, HanyaBaca = hanyaBaca, Turunan = true }, null);
        }

        private DefParam Catat(DefParam d, object awal)
        {
            _defParam.RemoveAll(x => x.Kunci == d.Kunci);
            _defParam.Add(d);
            if (awal != null) _nilai[d.Kunci] = awal;
            return d;
        }

        internal object NilaiParam(BuiltInParameter bip)
        {
            object v;
            return _nilai.TryGetValue("#" + (int)bip, out v) ? v : null;
        }

        internal object NilaiParam(string nama)
        {
            object v;
            return _nilai.TryGetValue("@" + nama, out v) ? v : null;
        }

        internal void SetNilaiParam(BuiltInParameter bip, object v) { _nilai["#" + (int)bip] = v; }
        internal void SetNilaiParam(string nama, object v) { _nilai["@" + nama] = v; }

        /// <summary>Nilai parameter turunan; jenis elemen meng-override dan memanggil base untuk sisanya.</summary>
        internal virtual object BacaTurunan(DefParam d)
        {
            switch (d.Bawaan)
            {
                case BuiltInParameter.ELEM_TYPE_PARAM:
                case BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM:
                    return GetTypeId();
                case BuiltInParameter.SYMBOL_NAME_PARAM:
                case BuiltInParameter.ALL_MODEL_TYPE_NAME:
                    return Name;
                case BuiltInParameter.ALL_MODEL_FAMILY_NAME:
                    return (this as ElementType)?.FamilyName;
            }
            return null;
        }

        internal virtual void TulisTurunan(DefParam d, object nilai)
        {
            switch (d.Bawaan)
            {
                case BuiltInParameter.ELEM_TYPE_PARAM:
                case BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM:
                    ChangeTypeId((ElementId)nilai);
                    return;
                case BuiltInParameter.SYMBOL_NAME_PARAM:
                    Name = (string)nilai;
                    return;
            }
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        }

        /// <summary>Semua definisi parameter elemen: bawaan umum, yang dideklarasikan, lalu yang diikat ke kategorinya.</summary>
        internal IEnumerable<DefParam> SemuaDef()
        {
            if (this is ElementType) { yield return PNamaTipe; yield return PNamaTipe2; yield return PNamaKeluarga; }
            else if (GetTypeId() != ElementId.InvalidElementId) { yield return PTipe; yield return PKeluargaTipe; }
            foreach (DefParam d in _defParam) yield return d;
            if (_dok == null || _kategoriId == ElementId.InvalidElementId) yield break;
            bool tipe = this is ElementType;
            foreach (IkatanParameter ik in _dok._isi.Ikatan)
                if (ik.Instance != tipe && ik.Kategori.Contains(_kategoriId.Value)) yield return ik.Def;
        }

        public ParameterSet Parameters
        {
            get
            {
                var s = new ParameterSet();
                foreach (DefParam d in SemuaDef()) s.Insert(new Parameter(this, d));
                return s;
            }
        }

        public IList<Parameter> GetOrderedParameters()
        {
            return SemuaDef().Select(d => new Parameter(this, d)).ToList();
        }

        public IList<Parameter> GetParameters(string name)
        {
            return SemuaDef().Where(d => d.Nama == name).Select(d => new Parameter(this, d)).ToList();
        }

        public Parameter LookupParameter(string name)
        {
            DefParam d = SemuaDef().FirstOrDefault(x => x.Nama == name);
            return d == null ? null : new Parameter(this, d);
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            DefParam d = SemuaDef().FirstOrDefault(x => x.Bawaan == parameterId && x.Bawaan != BuiltInParameter.INVALID);
            return d == null ? null : new Parameter(this, d);
        }

        public Parameter get_Parameter(Guid guid)
        {
            DefParam d = SemuaDef().FirstOrDefault(x => x.Guid == guid && guid != Guid.Empty);
            return d == null ? null : new Parameter(this, d);
        }

        public Parameter get_Parameter(Definition parameterDefinition)
        {
            if (parameterDefinition == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("parameterDefinition");
            DefParam d = SemuaDef().FirstOrDefault(x => parameterDefinition.Cocok(x));
            return d == null ? null : new Parameter(this, d);
        }
    }

    public partial class Parameter
    {
        private readonly Element _el;
        internal readonly DefParam _d;

        internal Parameter(Element el, DefParam d) { _el = el; _d = d; }

        public Element Element { get { return _el; } }
        public Definition Definition { get { return Definition.Dari(_d, _el.Document); } }
        public StorageType StorageType { get { return _d.Simpan; } }
        public bool IsReadOnly { get { return _d.HanyaBaca; } }
        /// <summary>
        /// Tied to the read-only flag, so here a parameter that is not user-modifiable also reports
        /// IsReadOnly and refuses Set, unlike Revit, where UserModifiable and IsReadOnly are
        /// separate and the API can still set a parameter the user cannot edit.
        /// </summary>
        public bool UserModifiable { get { return !_d.HanyaBaca; } }
        public bool IsShared { get { return _d.Guid != Guid.Empty; } }

        public Guid GUID
        {
            get
            {
                if (!IsShared) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");
                return _d.Guid;
            }
        }

        public ElementId Id
        {
            get { return _d.Bawaan != BuiltInParameter.INVALID ? new ElementId(_d.Bawaan) : new ElementId(_d.IdElemen); }
        }

        private object Mentah
        {
            get
            {
                if (_d.Turunan) return _el.BacaTurunan(_d);
                object v;
                return _el._nilai.TryGetValue(_d.Kunci, out v) ? v : null;
            }
        }

        public bool HasValue { get { return Mentah != null; } }

        public string AsString()
        {
            return _d.Simpan == StorageType.String ? Mentah as string : null;
        }

        public int AsInteger()
        {
            object v = Mentah;
            return _d.Simpan == StorageType.Integer && v is int ? (int)v : 0;
        }

        public double AsDouble()
        {
            object v = Mentah;
            return _d.Simpan == StorageType.Double && v is double ? (double)v : 0.0;
        }

        public ElementId AsElementId()
        {
            ElementId v = _d.Simpan == StorageType.ElementId ? Mentah as ElementId : null;
            return v ?? ElementId.InvalidElementId;
        }

        /// <summary>Nilai dalam satuan proyek; untuk id elemen: nama elemen itu; ya/tidak: Yes/No.</summary>
        public string AsValueString()
        {
            object v = Mentah;
            switch (_d.Simpan)
            {
                case StorageType.Double:
                    return v is double ? SatuanProyek.Tulis((double)v, _d.Spec) : null;
                case StorageType.Integer:
                    if (!(v is int)) return null;
                    { string label = _el.LabelBilangan(_d, (int)v); if (label != null) return label; }
                    if (_d.Spec == SpecTypeId.Boolean.YesNo) return (int)v != 0 ? "Yes" : "No";
                    return ((int)v).ToString(CultureInfo.InvariantCulture);
                case StorageType.String:
                    return v as string;
                case StorageType.ElementId:
                    ElementId id = v as ElementId;
                    if (id == null || id == ElementId.InvalidElementId) return v == null ? null : "<None>";
                    if (id.Value < 0)
                    {
                        if (Enum.IsDefined(typeof(BuiltInCategory), (int)id.Value)) return NamaKategori.Dari((BuiltInCategory)(int)id.Value);
                        return null;
                    }
                    Element e = _el.Document == null ? null : _el.Document.GetElement(id);
                    return e == null ? null : NamaTampil(e);
            }
            return null;
        }

        // Nama sebagaimana Revit menampilkan rujukan: tipe dengan nama keluarganya ("Family : Type").
        private static string NamaTampil(Element e)
        {
            ElementType t = e as ElementType;
            if (t != null && BernamaKeluarga(t)) return t.FamilyName + " : " + t.Name;
            return e.Name;
        }

        private static bool BernamaKeluarga(ElementType t) { return t.FamilyName.Length > 0 && t.FamilyName != t.Name; }

        public ForgeTypeId GetUnitTypeId()
        {
            ForgeTypeId u = _d.Simpan == StorageType.Double ? SatuanProyek.SatuanTampil(_d.Spec) : null;
            if ((object)u == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter does not have units.");
            return u;
        }

        private void Tulis(object nilai)
        {
            _el.Sah();
            if (_d.HanyaBaca) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            _el.Document.Ubah(_el);
            if (_d.Turunan) _el.TulisTurunan(_d, nilai);
            else _el._nilai[_d.Kunci] = nilai;
        }

        public bool Set(string value)
        {
            if (_d.Simpan != StorageType.String) return false;
            Tulis(value ?? "");
            return true;
        }

        public bool Set(int value)
        {
            if (_d.Simpan != StorageType.Integer) return false;
            if (_d.Spec == SpecTypeId.Boolean.YesNo && value != 0 && value != 1)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "A Yes/No parameter takes 0 or 1.");
            Tulis(value);
            return true;
        }

        public bool Set(double value)
        {
            if (_d.Simpan != StorageType.Double) return false;
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The value is not a finite number.");
            Tulis(value);
            return true;
        }

        public bool Set(ElementId value)
        {
            if (_d.Simpan != StorageType.ElementId) return false;
            if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
            if (value != ElementId.InvalidElementId && value.Value > 0 && _el.Document.GetElement(value) == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element id does not refer to an element of the document.");
            Tulis(value);
            return true;
        }

        /// <summary>Menulis dari teks dalam satuan proyek; id elemen dicari dari nama elemen.</summary>
        public bool SetValueString(string valueString)
        {
            if (valueString == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("valueString");
            switch (_d.Simpan)
            {
                case StorageType.Double:
                    double dv;
                    return SatuanProyek.Baca(valueString, _d.Spec, out dv) && Set(dv);
                case StorageType.Integer:
                    string t = valueString.Trim();
                    if (_d.Spec == SpecTypeId.Boolean.YesNo)
                    {
                        if (t.Equals("Yes", StringComparison.OrdinalIgnoreCase)) return Set(1);
                        if (t.Equals("No", StringComparison.OrdinalIgnoreCase)) return Set(0);
                    }
                    int iv;
                    return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv) && Set(iv);
                case StorageType.String:
                    return Set(valueString);
                case StorageType.ElementId:
                    Element kini = _el.Document.GetElement(AsElementId());
                    string nama = valueString.Trim();
                    Element cocok = _el.Document.Semua.FirstOrDefault(e =>
                        (kini == null || e.GetType() == kini.GetType()) && (e.Name == nama || NamaTampil(e) == nama));
                    return cocok != null && Set(cocok.Id);
            }
            return false;
        }

        public override string ToString() { return _d.Nama; }
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _isi = new List<Parameter>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public bool Insert(Parameter item) { _isi.Add(item); return true; }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }

    // ---------------------------------------------------------------- definisi

    [Serializable]
    public abstract partial class Definition
    {
        internal DefParam _d;

        public string Name { get { return _d.Nama; } }
        public ForgeTypeId GetDataType() { return _d.Spec ?? new ForgeTypeId(); }

        internal virtual bool Cocok(DefParam d)
        {
            return d.Kunci == _d.Kunci;
        }

        /// <summary>Definisi parameter elemen/ikatan dokumen: selalu InternalDefinition, juga untuk parameter bersama
        /// (seperti Revit); ExternalDefinition hanya dari berkas shared parameter.</summary>
        internal static Definition Dari(DefParam d, Document doc)
        {
            return new InternalDefinition { _d = d };
        }
    }

    [Serializable]
    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition() { }
        public BuiltInParameter BuiltInParameter { get { return _d.Bawaan; } }
        public ElementId Id
        {
            get { return _d.Bawaan != BuiltInParameter.INVALID ? new ElementId(_d.Bawaan) : new ElementId(_d.IdElemen); }
        }
    }

    [Serializable]
    public partial class ExternalDefinition : Definition
    {
        public Guid GUID { get { return _d.Guid; } }
        public string Description { get; }
        public bool Visible { get; }
        public bool UserModifiable { get { return !_d.HanyaBaca; } }

        internal override bool Cocok(DefParam d) { return d.Guid == _d.Guid; }
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            SetDataType(dataType);
        }

        public string Name { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = "";
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        internal ForgeTypeId _jenis;

        public ForgeTypeId GetDataType() { return _jenis; }
        public void SetDataType(ForgeTypeId dataType)
        {
            if ((object)dataType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("dataType");
            _jenis = dataType;
        }

        /// <summary>Jenis penyimpanan dari spec: bilangan bulat/ya-tidak Integer, teks String, rujukan ElementId,
        /// selebihnya Double.</summary>
        internal static StorageType SimpanDari(ForgeTypeId spec)
        {
            if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
            if (spec == SpecTypeId.String.Text) return StorageType.String;
            if (spec.TypeId.StartsWith("autodesk.spec.aec:material") || spec.TypeId.StartsWith("autodesk.spec:spec.id")) return StorageType.ElementId;
            return StorageType.Double;
        }
    }

    // ---------------------------------------------------------------- ikatan parameter proyek

    [Serializable]
    internal sealed class IkatanParameter
    {
        internal DefParam Def;
        internal bool Instance;
        internal List<long> Kategori = new List<long>();
    }

    [Serializable]
    public abstract partial class Binding { }

    [Serializable]
    public abstract partial class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    [Serializable]
    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    [Serializable]
    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>Peta definisi ke ikatan dokumen (doc.ParameterBindings).</summary>
    public partial class DefinitionBindingMap : IEnumerable
    {
        internal readonly Document _dok;
        internal DefinitionBindingMap(Document dok) { _dok = dok; }

        private IkatanParameter Cari(Definition key)
        {
            return _dok._isi.Ikatan.FirstOrDefault(i => key.Cocok(i.Def));
        }

        public int Size { get { return _dok._isi.Ikatan.Count; } }
        public bool IsEmpty { get { return Size == 0; } }
        public bool Contains(Definition key) { return key != null && Cari(key) != null; }

        public Binding get_Item(Definition key)
        {
            IkatanParameter i = key == null ? null : Cari(key);
            if (i == null) return null;
            var cs = new CategorySet();
            foreach (long k in i.Kategori)
            {
                Category c;
                if (_dok._isi.Kategori.TryGetValue(k, out c)) cs.Insert(c.Pasang(_dok));
            }
            return i.Instance ? (Binding)new InstanceBinding(cs) : new TypeBinding(cs);
        }

        public bool Insert(Definition key, Binding item) { return Pasang(key, item, GroupTypeId.Data); }

        public bool Remove(Definition key)
        {
            IkatanParameter i = key == null ? null : Cari(key);
            if (i == null) return false;
            _dok.PastikanBisaUbah();
            _dok._isi.Ikatan.Remove(i);
            return true;
        }

        internal bool Pasang(Definition key, Binding item, ForgeTypeId grup)
        {
            if (key == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("key");
            ElementBinding b = item as ElementBinding;
            if (b == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("item");
            _dok.PastikanBisaUbah();
            if (Cari(key) != null) return false;
            DefParam d = new DefParam
            {
                Nama = key.Name, Spec = key._d.Spec, Simpan = key._d.Simpan, Guid = key._d.Guid,
                HanyaBaca = key._d.HanyaBaca, IdElemen = _dok.IdBaru(), Grup = grup
            };
            _dok._isi.Ikatan.Add(new IkatanParameter
            {
                Def = d,
                Instance = b is InstanceBinding,
                Kategori = b.Categories.Cast<Category>().Where(c => c.AllowsBoundParameters).Select(c => c.Id.Value).ToList(),
            });
            return true;
        }

        /// <summary>Seperti Revit: menghitung ikatannya (kuncinya lewat ForwardIterator).</summary>
        public IEnumerator GetEnumerator()
        {
            return _dok._isi.Ikatan.Select(i => (object)get_Item(Definition.Dari(i.Def, _dok))).ToList().GetEnumerator();
        }
    }

    public partial class BindingMap : DefinitionBindingMap
    {
        internal BindingMap(Document dok) : base(dok) { }

        public bool Insert(Definition key, Binding item, ForgeTypeId groupId) { return Pasang(key, item, groupId); }
    }

    public partial class Document
    {
        public BindingMap ParameterBindings { get { return new BindingMap(this); } }
    }
}
