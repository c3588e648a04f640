// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Memuat family ke proyek (LoadFamily dari berkas atau dari dokumen family), membukanya lagi (EditFamily), dan
// FamilyManager (tipe dan parameter family, disimpan di data dokumen family: Lain["FamilyManager"]).
// Aturan transaksi seperti Revit: LoadFamily(path) butuh transaksi terbuka di proyek; LoadFamily(Document) dan
// EditFamily tidak boleh dipanggil selagi proyek dalam transaksi (keduanya membuat transaksinya sendiri).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Parameter dan tipe family di dokumen family.</summary>
    [Serializable]
    internal sealed class DataKeluarga
    {
        internal List<DefParam> Param = new List<DefParam>();
        internal List<string> Instance = new List<string>();
        internal List<TipeKeluarga> Tipe = new List<TipeKeluarga>();
        internal int Kini = -1;
    }

    [Serializable]
    internal sealed class TipeKeluarga
    {
        internal string Nama;
        internal Dictionary<string, object> Nilai = new Dictionary<string, object>();
    }

    public partial class Family
    {
        // Parameter instance family (definisi dan nilai awalnya) untuk instance yang ditaruh.
        internal List<DefParam> _paramInstance = new List<DefParam>();
        internal Dictionary<string, object> _nilaiInstance = new Dictionary<string, object>();
    }

    internal static class Keluarga
    {
        internal const string KUNCI = "FamilyManager";

        internal static DataKeluarga Data(Document fd)
        {
            object o;
            if (fd.Lain.TryGetValue(KUNCI, out o)) return (DataKeluarga)o;
            var d = new DataKeluarga();
            fd.Lain[KUNCI] = d;
            return d;
        }

        /// <summary>Parameter bawaan dan parameter instance family untuk instance baru.</summary>
        internal static void DeklarasiInstance(Family f, FamilyInstance fi)
        {
            // Placed instances get only these built-in parameters plus the family's own instance
            // parameters, whereas Revit instances also carry others, such as the phase parameters.
            fi.Deklarasi(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, SpecTypeId.String.Text, "");
            fi.Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
            fi.DeklarasiTurunan(BuiltInParameter.INSTANCE_ELEVATION_PARAM, StorageType.Double, SpecTypeId.Length, false);
            fi.DeklarasiTurunan(BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, null);
            foreach (DefParam d in f._paramInstance)
            {
                object v;
                f._nilaiInstance.TryGetValue(d.Nama, out v);
                fi.Deklarasi(d.Nama, d.Simpan, d.Spec, v);
            }
        }

        internal static void DeklarasiTipe(FamilySymbol s)
        {
            // New types declare only these four built-in type parameters, whereas Revit family
            // types also have others such as Model, Manufacturer and Cost.
            s.Deklarasi(BuiltInParameter.ALL_MODEL_TYPE_MARK, StorageType.String, SpecTypeId.String.Text, "");
            s.Deklarasi(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
            s.Deklarasi(BuiltInParameter.ALL_MODEL_DESCRIPTION, StorageType.String, SpecTypeId.String.Text, "");
            s.Deklarasi(BuiltInParameter.KEYNOTE_PARAM, StorageType.String, SpecTypeId.String.Text, "");
        }

        /// <summary>Isi dokumen family sebagai berkas stand-in (untuk disimpan di Family proyek).</summary>
        internal static byte[] Berkas(Document fd)
        {
            return Document.Serialisasi(new BerkasDokumen { Isi = fd._isi, Elemen = fd.Semua.ToList() });
        }

        /// <summary>Geometri family: bentuk solid (beserta potongannya) dan combination = padat; void lepas = rongga.</summary>
        internal static void Geometri(Document fd, List<GeometryObject> padat, List<Solid> rongga)
        {
            var opsi = new Options();
            foreach (Element e in fd.Semua)
            {
                var g = e as GenericForm;
                if (g != null && !g._padat)
                {
                    bool terpakai = g._memotongPadat.Any(id => fd.Elemen(id) != null) || (g._kombinasi >= 0 && fd.Elemen(g._kombinasi) != null);
                    if (!terpakai) rongga.AddRange(g.SolidDasar());
                    continue;
                }
                if (g != null || e is GeomCombination || e is DirectShape)
                    foreach (GeometryObject o in e.AmbilGeometri(opsi))
                        if (o is Solid || o is Mesh) padat.Add(o);
            }
        }

        /// <summary>Muat isi family ke dokumen sasaran (transaksi sudah terbuka di sana).</summary>
        internal static bool Muat(Document target, Document sumber, string nama, IFamilyLoadOptions opsi, out Family family)
        {
            family = null;
            if (!sumber.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a family document.");
            if (target.IsFamilyDocument && target == sumber) throw new Autodesk.Revit.Exceptions.ArgumentException("A family cannot be loaded into itself.");
            Family ada = target.Semua.OfType<Family>().FirstOrDefault(f => f != target.OwnerFamily && string.Equals(f.Name, nama, StringComparison.OrdinalIgnoreCase));
            bool timpa = false;
            if (ada != null)
            {
                if (opsi == null) return false;
                bool dipakai = target.Semua.OfType<FamilyInstance>().Any(i => i.Symbol != null && i.Symbol._keluargaId == ada.Id);
                if (!opsi.OnFamilyFound(dipakai, out timpa)) return false;
            }
            var padat = new List<GeometryObject>();
            var rongga = new List<Solid>();
            Geometri(sumber, padat, rongga);
            DataKeluarga data = Data(sumber);
            Family f = ada;
            if (f == null)
            {
                f = new Family { _nama = nama, _kategoriKeluarga = sumber.KategoriKeluarga, _penempatan = Family.Penempatan(sumber.KategoriKeluarga) };
                target.Tambah(f);
            }
            else target.Ubah(f);
            f._berkas = Berkas(sumber);
            f._padat = padat;
            f._rongga = rongga;
            target.MuatSubkategori(sumber);
            f._paramInstance = data.Param.Where(d => data.Instance.Contains(d.Nama)).ToList();
            f._nilaiInstance = new Dictionary<string, object>();
            TipeKeluarga kini = data.Kini >= 0 && data.Kini < data.Tipe.Count ? data.Tipe[data.Kini] : data.Tipe.FirstOrDefault();
            if (kini != null) foreach (var kv in kini.Nilai) if (data.Instance.Contains(kv.Key)) f._nilaiInstance[kv.Key] = kv.Value;

            // Tipe family menjadi FamilySymbol; family tanpa tipe memberi satu tipe bernama family-nya.
            var tipe = data.Tipe.Count > 0 ? data.Tipe : new List<TipeKeluarga> { new TipeKeluarga { Nama = nama } };
            var paramTipe = data.Param.Where(d => !data.Instance.Contains(d.Nama)).ToList();
            List<FamilySymbol> lama = target.Semua.OfType<FamilySymbol>().Where(s => s._keluargaId == f.Id).ToList();
            foreach (TipeKeluarga t in tipe)
            {
                FamilySymbol s = lama.FirstOrDefault(x => x.Name == t.Nama);
                bool baru = s == null;
                if (baru)
                {
                    s = new FamilySymbol { _nama = t.Nama, _keluargaId = f.Id, _kategoriId = f._kategoriKeluarga };
                    DeklarasiTipe(s);
                }
                else target.Ubah(s);
                foreach (DefParam d in paramTipe)
                {
                    object v;
                    t.Nilai.TryGetValue(d.Nama, out v);
                    bool sudah = s._defParam.Any(x => x.Nama == d.Nama);
                    if (!sudah) s.Deklarasi(d.Nama, d.Simpan, d.Spec, v);
                    else if (timpa) s.SetNilaiParam(d.Nama, v);
                }
                if (baru) target.Tambah(s);
            }
            // Instance yang sudah ada mendapat parameter instance baru.
            foreach (FamilyInstance i in target.Semua.OfType<FamilyInstance>().ToList())
            {
                if (i.Symbol == null || i.Symbol._keluargaId != f.Id) continue;
                foreach (DefParam d in f._paramInstance)
                    if (!i._defParam.Any(x => x.Nama == d.Nama))
                    {
                        target.Ubah(i);
                        object v;
                        f._nilaiInstance.TryGetValue(d.Nama, out v);
                        i.Deklarasi(d.Nama, d.Simpan, d.Spec, v);
                    }
            }
            family = f;
            return true;
        }
    }

    public partial class Document
    {
        public bool LoadFamily(string filename)
        {
            Family f;
            return LoadFamily(filename, null, out f);
        }

        public bool LoadFamily(string filename, out Family family)
        {
            return LoadFamily(filename, null, out family);
        }

        /// <summary>Muat berkas .rfa (transaksi wajib terbuka). False bila family bernama sama sudah ada dan tidak ditimpa.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            if (string.IsNullOrEmpty(filename)) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filename");
            PastikanBisaUbah();
            if (!File.Exists(filename)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file " + filename + " does not exist.");
            Document fd = Baca(filename, Application);
            if (!fd.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("The file is not a family file.");
            return Keluarga.Muat(this, fd, Path.GetFileNameWithoutExtension(filename), familyLoadOptions, out family);
        }

        public Family LoadFamily(Document targetDocument)
        {
            return LoadFamily(targetDocument, null);
        }

        /// <summary>Muat dokumen family ini ke dokumen lain, dalam transaksinya sendiri di sana; null bila tidak dimuat.</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (targetDocument == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("targetDocument");
            if (!IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This document is not a family document.");
            if (targetDocument.IsReadOnly || targetDocument.IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The target document is read-only or currently modifiable.");
            Family f;
            using (var t = new Transaction(targetDocument, "Load Family"))
            {
                t.Start();
                // Family bernama sama yang tidak ditimpa: tidak ada yang dimuat, hasilnya null.
                if (!Keluarga.Muat(targetDocument, this, Title, familyLoadOptions, out f))
                {
                    t.RollBack();
                    return null;
                }
                t.Commit();
            }
            return f;
        }

        /// <summary>Buka family proyek sebagai dokumen family (tanpa path: bukan berkas yang tersimpan).</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (loadedFamily == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("loadedFamily");
            if (IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("EditFamily cannot be called while the document is modifiable.");
            if (!loadedFamily.IsEditable) throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not editable.");
            string dir = Path.Combine(Path.GetTempPath(), "RevitStandIn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string berkas = Path.Combine(dir, loadedFamily.Name + ".rfa");
            try
            {
                File.WriteAllBytes(berkas, loadedFamily._berkas);
                Document fd = Application.OpenDocumentFile(berkas);
                fd.SetJudul(loadedFamily.Name);
                fd.SetPath("");
                return fd;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }

    /// <summary>Tipe dan parameter family di dokumen family.</summary>
    public partial class FamilyManager
    {
        private readonly Document _dok;

        internal FamilyManager(Document dok) { _dok = dok; }

        private DataKeluarga Data { get { return Keluarga.Data(_dok); } }

        public FamilyTypeSet Types
        {
            get
            {
                var s = new FamilyTypeSet();
                foreach (TipeKeluarga t in Data.Tipe) s._isi.Add(new FamilyType(this, t));
                return s;
            }
        }

        public FamilyType CurrentType
        {
            get
            {
                DataKeluarga d = Data;
                return d.Kini >= 0 && d.Kini < d.Tipe.Count ? new FamilyType(this, d.Tipe[d.Kini]) : null;
            }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                int i = Data.Tipe.FindIndex(t => t.Nama == value.Name);
                if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The type does not belong to this family.");
                _dok.PastikanBisaUbah();
                Data.Kini = i;
            }
        }

        /// <summary>Tipe baru (salinan nilai tipe sekarang) yang langsung menjadi tipe sekarang.</summary>
        public FamilyType NewType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name cannot be empty.");
            _dok.PastikanBisaUbah();
            DataKeluarga d = Data;
            if (d.Tipe.Any(t => t.Nama == typeName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type name \"" + typeName + "\" is already in use.");
            var baru = new TipeKeluarga { Nama = typeName };
            if (d.Kini >= 0 && d.Kini < d.Tipe.Count) baru.Nilai = new Dictionary<string, object>(d.Tipe[d.Kini].Nilai);
            d.Tipe.Add(baru);
            d.Kini = d.Tipe.Count - 1;
            return new FamilyType(this, baru);
        }

        public void RenameCurrentType(string typeName)
        {
            TipeKeluarga t = Kini();
            if (string.IsNullOrEmpty(typeName) || Data.Tipe.Any(x => x != t && x.Nama == typeName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type name is empty or already in use.");
            _dok.PastikanBisaUbah();
            t.Nama = typeName;
        }

        public FamilyParameterSet Parameters
        {
            get
            {
                var s = new FamilyParameterSet();
                foreach (FamilyParameter p in GetParameters()) s._isi.Add(p);
                return s;
            }
        }

        public IList<FamilyParameter> GetParameters()
        {
            DataKeluarga d = Data;
            return d.Param.Select(p => new FamilyParameter(this, p, d.Instance.Contains(p.Nama))).ToList();
        }

        public FamilyParameter get_Parameter(string name)
        {
            DataKeluarga d = Data;
            DefParam p = d.Param.FirstOrDefault(x => x.Nama == name);
            return p == null ? null : new FamilyParameter(this, p, d.Instance.Contains(p.Nama));
        }

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            if (string.IsNullOrEmpty(parameterName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name cannot be empty.");
            if ((object)specTypeId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("specTypeId");
            _dok.PastikanBisaUbah();
            DataKeluarga d = Data;
            if (d.Param.Any(x => x.Nama == parameterName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name \"" + parameterName + "\" is already in use.");
            var p = new DefParam { Nama = parameterName, Spec = specTypeId, Grup = groupTypeId, Simpan = ExternalDefinitionCreationOptions.SimpanDari(specTypeId), IdElemen = _dok.IdBaru() };
            d.Param.Add(p);
            if (isInstance) d.Instance.Add(parameterName);
            return new FamilyParameter(this, p, isInstance);
        }

        public void Set(FamilyParameter familyParameter, double value) { Tulis(familyParameter, StorageType.Double, value); }
        public void Set(FamilyParameter familyParameter, int value) { Tulis(familyParameter, StorageType.Integer, value); }
        public void Set(FamilyParameter familyParameter, string value) { Tulis(familyParameter, StorageType.String, value ?? ""); }
        public void Set(FamilyParameter familyParameter, ElementId value) { Tulis(familyParameter, StorageType.ElementId, value); }

        private void Tulis(FamilyParameter p, StorageType st, object nilai)
        {
            if (p == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("familyParameter");
            if (p.StorageType != st) throw new Autodesk.Revit.Exceptions.ArgumentException("The value does not match the parameter's storage type.");
            _dok.PastikanBisaUbah();
            Kini().Nilai[p.Definition.Name] = nilai;
        }

        private TipeKeluarga Kini()
        {
            DataKeluarga d = Data;
            if (d.Kini < 0 || d.Kini >= d.Tipe.Count)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family has no current type.");
            return d.Tipe[d.Kini];
        }

        internal Document Dokumen { get { return _dok; } }
    }

    public partial class FamilyParameter
    {
        private readonly FamilyManager _fm;
        internal readonly DefParam _d;
        private readonly bool _instance;

        internal FamilyParameter(FamilyManager fm, DefParam d, bool instance) { _fm = fm; _d = d; _instance = instance; }

        public Definition Definition { get { return Definition.Dari(_d, _fm.Dokumen); } }
        public StorageType StorageType { get { return _d.Simpan; } }
        public bool IsInstance { get { return _instance; } }
        public bool IsShared { get { return _d.Guid != Guid.Empty; } }
        public bool IsReadOnly { get { return _d.HanyaBaca; } }
        public ElementId Id { get { return new ElementId(_d.IdElemen); } }
    }

    public partial class FamilyType
    {
        private readonly FamilyManager _fm;
        private readonly TipeKeluarga _t;

        internal FamilyType(FamilyManager fm, TipeKeluarga t) { _fm = fm; _t = t; }

        public string Name { get { return _t.Nama; } }

        public bool HasValue(FamilyParameter familyParameter) { return Nilai(familyParameter) != null; }
        public double? AsDouble(FamilyParameter familyParameter) { return Nilai(familyParameter) as double?; }
        public int? AsInteger(FamilyParameter familyParameter) { return Nilai(familyParameter) as int?; }
        public string AsString(FamilyParameter familyParameter) { return Nilai(familyParameter) as string; }
        public ElementId AsElementId(FamilyParameter familyParameter) { return Nilai(familyParameter) as ElementId; }

        private object Nilai(FamilyParameter p)
        {
            if (p == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("familyParameter");
            object v;
            return _t.Nilai.TryGetValue(p.Definition.Name, out v) ? v : null;
        }
    }

    public partial class FamilyTypeSet : IEnumerable
    {
        internal readonly List<FamilyType> _isi = new List<FamilyType>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }

    public partial class FamilyParameterSet : IEnumerable
    {
        internal readonly List<FamilyParameter> _isi = new List<FamilyParameter>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }
}
