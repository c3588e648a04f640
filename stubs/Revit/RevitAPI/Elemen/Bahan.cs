// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Material, GraphicsStyle (gaya proyeksi/potong tiap subkategori) dan isi awal elemen dokumen baru:
// material dasar, tipe dinding / lantai / plafon / atap / toposolid bawaan, dan Family pemilik dokumen family.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class Material : Element
    {
        internal Color _warna = new Color(127, 127, 127);
        internal int _transparansi;
        internal string _kelas = "";
        internal bool _tampilanRender;
        internal ElementId _aset = ElementId.InvalidElementId;

        internal Material() { _kategoriId = new ElementId(BuiltInCategory.OST_Materials); }

        public static ElementId Create(Document document, string name)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The material name cannot be empty.");
            if (document.Semua.OfType<Material>().Any(m => m.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The material name \"" + name + "\" is already in use.");
            return Buat(document, name, new Color(127, 127, 127), "").Id;
        }

        internal static Material Buat(Document doc, string nama, Color warna, string kelas)
        {
            return doc.Tambah(new Material { _nama = nama, _warna = warna, _kelas = kelas });
        }

        public Color Color
        {
            get { return _warna; }
            set
            {
                if (value == null || !value.IsValid) throw new Autodesk.Revit.Exceptions.ArgumentException("The color is not valid.");
                Sah(); _dok.Ubah(this); _warna = value;
            }
        }

        public int Transparency
        {
            get { return _transparansi; }
            set
            {
                if (value < 0 || value > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "Transparency must be 0 to 100.");
                Sah(); _dok.Ubah(this); _transparansi = value;
            }
        }

        public string MaterialClass
        {
            get { return _kelas; }
            set { Sah(); _dok.Ubah(this); _kelas = value ?? ""; }
        }

        public bool UseRenderAppearanceForShading
        {
            get { return _tampilanRender; }
            set { Sah(); _dok.Ubah(this); _tampilanRender = value; }
        }

        public ElementId AppearanceAssetId
        {
            get { return _aset; }
            set { Sah(); _dok.Ubah(this); _aset = value ?? ElementId.InvalidElementId; }
        }

        public Material Duplicate(string name)
        {
            Sah();
            ElementId id = Create(_dok, name);
            var m = (Material)_dok.GetElement(id);
            m._warna = _warna;
            m._transparansi = _transparansi;
            m._kelas = _kelas;
            m._tampilanRender = _tampilanRender;
            m._aset = _aset;
            return m;
        }
    }

    /// <summary>Gaya grafis satu (sub)kategori: proyeksi atau potongan.</summary>
    [Serializable]
    public partial class GraphicsStyle : Element
    {
        internal GraphicsStyleType _jenis;
        internal ElementId _kategori = ElementId.InvalidElementId;

        internal GraphicsStyle() { }

        public GraphicsStyleType GraphicsStyleType { get { return _jenis; } }
        public Category GraphicsStyleCategory { get { return _dok == null ? null : Category.GetCategory(_dok, _kategori); } }
    }

    public partial class Document
    {
        partial void GayaBaru(Category sub)
        {
            foreach (GraphicsStyleType j in new[] { GraphicsStyleType.Projection, GraphicsStyleType.Cut })
                Tambah(new GraphicsStyle { _jenis = j, _kategori = sub.Id, _nama = sub.Name });
        }

        /// <summary>Isi awal: material, tipe host bawaan (proyek) atau Family pemilik (family).</summary>
        partial void IsiAwalElemen()
        {
            if (IsFamilyDocument)
            {
                SetPemilikKeluarga(Tambah(new Family { _nama = "" }));
                PastikanParamPotong();
                return;
            }
            Material beton = Material.Buat(this, "Concrete", new Color(192, 192, 192), "Concrete");
            Material.Buat(this, "Default", new Color(127, 127, 127), "Generic");
            Material bata = Material.Buat(this, "Masonry - Brick", new Color(170, 90, 60), "Masonry");
            Material tanah = Material.Buat(this, "Earth", new Color(140, 110, 70), "Earth");
            Material gipsum = Material.Buat(this, "Gypsum Board", new Color(240, 240, 240), "Gypsum");
            const double MM = 1 / 304.8;

            WallType dinding = WallType.Buat(this, "Generic - 200mm", WallKind.Basic, 200 * MM, beton.Id);
            WallType.Buat(this, "Brick - 150mm", WallKind.Basic, 150 * MM, bata.Id);
            WallType.Buat(this, "Curtain Wall", WallKind.Curtain, 0, ElementId.InvalidElementId);
            _isi.TipeBaku[(int)ElementTypeGroup.WallType] = dinding.Id;

            var lantai = Tambah(new FloorType { _nama = "Generic 150mm", _susunan = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 150 * MM, beton.Id) });
            Tambah(new FloorType { _nama = "Generic 300mm", _susunan = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 300 * MM, beton.Id) });
            _isi.TipeBaku[(int)ElementTypeGroup.FloorType] = lantai.Id;

            var plafon = Tambah(new CeilingType { _nama = "Gypsum 12mm", _susunan = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Finish1, 12 * MM, gipsum.Id) });
            _isi.TipeBaku[(int)ElementTypeGroup.CeilingType] = plafon.Id;

            var atap = Tambah(new RoofType { _nama = "Generic - 300mm", _susunan = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 300 * MM, beton.Id) });
            _isi.TipeBaku[(int)ElementTypeGroup.RoofType] = atap.Id;

            Tambah(new ToposolidType { _nama = "Toposolid - 1000mm", _susunan = CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, 1000 * MM, tanah.Id) });
            IsiAwalMep();
        }
    }
}
