// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Berkas shared parameter dalam format teks Revit (bertab): *META / *GROUP / *PARAM. Application.
// OpenSharedParameterFile membaca SharedParametersFilename; grup dan definisi baru langsung ditulis ke berkas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class DefinitionFile
    {
        private readonly string _path;
        internal readonly List<DefinitionGroup> _grup = new List<DefinitionGroup>();

        private DefinitionFile(string path) { _path = path; }

        public string Filename { get { return _path; } }
        public DefinitionGroups Groups { get { return new DefinitionGroups(this); } }

        // Nama jenis data di berkas <-> spec.
        private static readonly Dictionary<string, ForgeTypeId> Jenis = new Dictionary<string, ForgeTypeId>
        {
            { "TEXT", SpecTypeId.String.Text }, { "INTEGER", SpecTypeId.Int.Integer }, { "NUMBER", SpecTypeId.Number },
            { "LENGTH", SpecTypeId.Length }, { "AREA", SpecTypeId.Area }, { "VOLUME", SpecTypeId.Volume },
            { "ANGLE", SpecTypeId.Angle }, { "YESNO", SpecTypeId.Boolean.YesNo }, { "MATERIAL", SpecTypeId.Reference.Material },
        };

        internal static DefinitionFile Baca(string path)
        {
            var f = new DefinitionFile(path);
            var idGrup = new Dictionary<string, DefinitionGroup>();
            foreach (string baris in File.ReadAllLines(path))
            {
                string[] k = baris.Split('\t');
                if (k[0] == "GROUP" && k.Length >= 3)
                {
                    var g = new DefinitionGroup(f, k[2]);
                    f._grup.Add(g);
                    idGrup[k[1]] = g;
                }
                else if (k[0] == "PARAM" && k.Length >= 6)
                {
                    DefinitionGroup g;
                    ForgeTypeId spec;
                    Guid guid;
                    if (!idGrup.TryGetValue(k[5], out g) || !Jenis.TryGetValue(k[3], out spec) || !Guid.TryParse(k[1], out guid))
                        throw new Autodesk.Revit.Exceptions.InvalidOperationException("The shared parameter file is not valid: " + baris);
                    g._isi.Add(new ExternalDefinition(g, k[2], guid, spec,
                        k.Length > 7 ? k[7] : "", k.Length <= 6 || k[6] != "0", k.Length <= 8 || k[8] != "0"));
                }
            }
            return f;
        }

        internal void Simpan()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# This is a Revit shared parameter file.");
            sb.AppendLine("# Do not edit manually.");
            sb.AppendLine("*META\tVERSION\tMINVERSION");
            sb.AppendLine("META\t2\t1");
            sb.AppendLine("*GROUP\tID\tNAME");
            for (int i = 0; i < _grup.Count; i++) sb.AppendLine("GROUP\t" + (i + 1) + "\t" + _grup[i].Name);
            sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
            for (int i = 0; i < _grup.Count; i++)
                foreach (ExternalDefinition d in _grup[i]._isi)
                    sb.AppendLine("PARAM\t" + d.GUID.ToString("D") + "\t" + d.Name + "\t" + Jenis.First(j => j.Value == d.GetDataType()).Key
                        + "\t\t" + (i + 1) + "\t" + (d.Visible ? "1" : "0") + "\t" + d.Description + "\t" + (d.UserModifiable ? "1" : "0") + "\t0");
            File.WriteAllText(_path, sb.ToString(), Encoding.Unicode);
        }

        internal static bool JenisDikenal(ForgeTypeId spec) { return Jenis.ContainsValue(spec); }
    }

    public partial class DefinitionGroups : IEnumerable
    {
        private readonly DefinitionFile _berkas;
        internal DefinitionGroups(DefinitionFile berkas) { _berkas = berkas; }

        public int Size { get { return _berkas._grup.Count; } }
        public DefinitionGroup this[string name] { get { return _berkas._grup.FirstOrDefault(g => g.Name == name); } }

        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The group name cannot be empty.");
            if (this[name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group \"" + name + "\" already exists.");
            var g = new DefinitionGroup(_berkas, name);
            _berkas._grup.Add(g);
            _berkas.Simpan();
            return g;
        }

        public IEnumerator GetEnumerator() { return _berkas._grup.ToList().GetEnumerator(); }
    }

    public partial class DefinitionGroup
    {
        internal readonly DefinitionFile _berkas;
        internal readonly List<ExternalDefinition> _isi = new List<ExternalDefinition>();

        internal DefinitionGroup(DefinitionFile berkas, string nama) { _berkas = berkas; Name = nama; }

        public string Name { get; }
        public Definitions Definitions { get { return new Definitions(this); } }
    }

    public partial class Definitions : IEnumerable
    {
        private readonly DefinitionGroup _grup;
        internal Definitions(DefinitionGroup grup) { _grup = grup; }

        public int Size { get { return _grup._isi.Count; } }
        public Definition this[string name] { get { return _grup._isi.FirstOrDefault(d => d.Name == name); } }
        public bool Contains(Definition definition) { return definition != null && _grup._isi.Any(d => d.Cocok(definition._d)); }

        /// <summary>Definisi baru (GUID dari opsi atau GUID baru), langsung ditulis ke berkas.</summary>
        public Definition Create(ExternalDefinitionCreationOptions option)
        {
            if (option == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("option");
            if (string.IsNullOrEmpty(option.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name cannot be empty.");
            if (this[option.Name] != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter \"" + option.Name + "\" already exists in the group.");
            if (!DefinitionFile.JenisDikenal(option.GetDataType()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The data type cannot be used for a shared parameter.");
            Guid guid = option.GUID == Guid.Empty ? Guid.NewGuid() : option.GUID;
            if (_grup._berkas._grup.Any(g => g._isi.Any(d => d.GUID == guid)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A parameter with that GUID already exists in the file.");
            var baru = new ExternalDefinition(_grup, option.Name, guid, option.GetDataType(), option.Description, option.Visible, option.UserModifiable);
            _grup._isi.Add(baru);
            _grup._berkas.Simpan();
            return baru;
        }

        public IEnumerator GetEnumerator() { return _grup._isi.ToList().GetEnumerator(); }
    }

    public partial class ExternalDefinition
    {
        [NonSerialized] private DefinitionGroup _grup;

        internal ExternalDefinition(DefinitionGroup grup, string nama, Guid guid, ForgeTypeId spec, string keterangan, bool tampak, bool bisaUbah)
        {
            _grup = grup;
            _d = new DefParam
            {
                Nama = nama, Guid = guid, Spec = spec, Simpan = ExternalDefinitionCreationOptions.SimpanDari(spec), HanyaBaca = !bisaUbah,
            };
            Description = keterangan ?? "";
            Visible = tampak;
        }

        public DefinitionGroup OwnerGroup { get { return _grup; } }
    }

    public partial class InternalDefinition
    {
        public bool VariesAcrossGroups { get { return _d.Beragam; } }

        /// <summary>Hanya parameter proyek yang diikat ke dokumen; di stand-in tanpa grup model tidak ada nilai yang
        /// perlu disatukan, jadi hanya sifatnya yang disimpan.</summary>
        public ICollection<ElementId> SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            IkatanParameter ik = document._isi.Ikatan.FirstOrDefault(i => i.Def.Kunci == _d.Kunci);
            if (ik == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a project parameter of the document.");
            document.PastikanBisaUbah();
            ik.Def.Beragam = allowVaryBetweenGroups;
            _d.Beragam = allowVaryBetweenGroups;
            return new List<ElementId>();
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<IkatanParameter> _isi;
        private readonly DefinitionBindingMap _peta;
        private int _posisi = -1;

        internal DefinitionBindingMapIterator(DefinitionBindingMap peta, List<IkatanParameter> isi) { _peta = peta; _isi = isi; }

        public bool MoveNext() { return ++_posisi < _isi.Count; }
        public void Reset() { _posisi = -1; }

        public Definition Key
        {
            get { return _posisi >= 0 && _posisi < _isi.Count ? Definition.Dari(_isi[_posisi].Def, _peta._dok) : null; }
        }

        public object Current
        {
            get { return _posisi >= 0 && _posisi < _isi.Count ? _peta.get_Item(Key) : null; }
        }
    }

    public partial class DefinitionBindingMap
    {
        public DefinitionBindingMapIterator ForwardIterator()
        {
            return new DefinitionBindingMapIterator(this, _dok._isi.Ikatan.ToList());
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Berkas SharedParametersFilename; null bila belum diatur atau berkasnya tidak ada.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return Autodesk.Revit.DB.DefinitionFile.Baca(SharedParametersFilename);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        public Autodesk.Revit.DB.InstanceBinding NewInstanceBinding(Autodesk.Revit.DB.CategorySet categorySet)
        {
            return new Autodesk.Revit.DB.InstanceBinding(categorySet);
        }

        public Autodesk.Revit.DB.TypeBinding NewTypeBinding(Autodesk.Revit.DB.CategorySet categorySet)
        {
            return new Autodesk.Revit.DB.TypeBinding(categorySet);
        }
    }
}
