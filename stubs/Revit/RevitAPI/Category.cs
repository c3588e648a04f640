// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Kategori disimpan di data dokumen (IsiDokumen.Kategori, kunci = nilai id): semua BuiltInCategory ada sejak
// dokumen dibuat; subkategori dibuat Categories.NewSubcategory (id elemen baru). Saat subkategori dibuat,
// Document.GayaBaru(Category) dipanggil (partial; stubelem membuat GraphicsStyle proyeksi/potongnya) dan
// GetGraphicsStyle mencari GraphicsStyle yang GraphicsStyleCategory-nya kategori ini.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid = 0, Model = 1, Annotation = 2, Internal = 3, AnalyticalModel = 4 }

    public enum GraphicsStyleType { Projection = 0, Cut = 1 }

    [Serializable]
    public partial class Category
    {
        [NonSerialized] internal Document _dok;
        internal ElementId _id;
        internal BuiltInCategory _bic = BuiltInCategory.INVALID;
        internal string _nama;
        internal long _indukId = -1;
        internal List<long> _subIds = new List<long>();
        internal CategoryType _jenis;
        internal ElementId _materialId = ElementId.InvalidElementId;
        internal Color _warna = new Color(0, 0, 0);

        private static readonly BuiltInCategory[] Anotasi =
        {
            BuiltInCategory.OST_RoomTags, BuiltInCategory.OST_DoorTags, BuiltInCategory.OST_WindowTags,
            BuiltInCategory.OST_KeynoteTags, BuiltInCategory.OST_MultiCategoryTags, BuiltInCategory.OST_GenericAnnotation,
            BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids,
            BuiltInCategory.OST_Sections, BuiltInCategory.OST_ElevationMarks, BuiltInCategory.OST_TextNotes,
            BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_Viewports, BuiltInCategory.OST_Cameras,
            BuiltInCategory.OST_LegendComponents, BuiltInCategory.OST_ScheduleGraphics, BuiltInCategory.OST_Revisions,
            BuiltInCategory.OST_RasterImages,
        };

        private static readonly BuiltInCategory[] Dalam =
        {
            BuiltInCategory.OST_Views, BuiltInCategory.OST_Sheets, BuiltInCategory.OST_Schedules,
            BuiltInCategory.OST_ProjectInformation, BuiltInCategory.OST_Materials, BuiltInCategory.OST_SectionBox,
        };

        internal Category(BuiltInCategory b)
        {
            _id = new ElementId(b);
            _bic = b;
            _nama = NamaKategori.Dari(b);
            // Any category not in the two lists counts as Model here, whereas Revit gives each
            // category its own type.
            _jenis = Anotasi.Contains(b) ? CategoryType.Annotation : Dalam.Contains(b) ? CategoryType.Internal : CategoryType.Model;
        }

        internal Category(long id, string nama, Category induk)
        {
            _id = new ElementId(id);
            _nama = nama;
            _indukId = induk._id.Value;
            _jenis = induk._jenis;
            _warna = induk._warna;
        }

        internal Category Pasang(Document dok) { _dok = dok; return this; }

        public ElementId Id { get { return _id; } }
        public string Name { get { return _nama; } }
        public BuiltInCategory BuiltInCategory { get { return _bic; } }
        public CategoryType CategoryType { get { return _jenis; } }
        public bool IsValid { get { return _dok != null && _dok._isi.Kategori.ContainsKey(_id.Value); } }
        /// <summary>
        /// True for every top-level category here; in Revit many top-level categories do not allow
        /// bound parameters.
        /// </summary>
        public bool AllowsBoundParameters { get { return _indukId < 0 && _jenis != CategoryType.Invalid; } }
        public bool CanAddSubcategory { get { return _indukId < 0; } }

        public Category Parent
        {
            get
            {
                Category c;
                return _indukId != -1 ? (_dok._isi.Kategori.TryGetValue(_indukId, out c) ? c.Pasang(_dok) : null) : null;
            }
        }

        public CategoryNameMap SubCategories
        {
            get
            {
                var m = new CategoryNameMap();
                foreach (long id in _subIds)
                {
                    Category c;
                    if (_dok._isi.Kategori.TryGetValue(id, out c)) m.Insert(c.Name, c.Pasang(_dok));
                }
                return m;
            }
        }

        public Material Material
        {
            get { return _dok.GetElement(_materialId) as Material; }
            set
            {
                _dok.PastikanBisaUbah();
                _materialId = value == null ? ElementId.InvalidElementId : value.Id;
            }
        }

        public Color LineColor
        {
            get { return _warna; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                _dok.PastikanBisaUbah();
                _warna = value;
            }
        }

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
        {
            return _dok.Semua.OfType<GraphicsStyle>().FirstOrDefault(g =>
                g.GraphicsStyleType == graphicsStyleType && g.GraphicsStyleCategory != null && g.GraphicsStyleCategory.Id == _id);
        }

        public static Category GetCategory(Document document, ElementId categoryId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (categoryId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("categoryId");
            Category c;
            return document._isi.Kategori.TryGetValue(categoryId.Value, out c) ? c.Pasang(document) : null;
        }

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            return GetCategory(document, new ElementId(categoryId));
        }

        public override string ToString() { return _nama; }
    }

    public partial class Categories : IEnumerable
    {
        private readonly Document _dok;
        internal Categories(Document dok) { _dok = dok; }

        private IEnumerable<Category> Atas()
        {
            return _dok._isi.Kategori.Values.Where(c => c._indukId == -1).Select(c => c.Pasang(_dok));
        }

        public int Size { get { return Atas().Count(); } }
        public bool IsEmpty { get { return Size == 0; } }

        public Category get_Item(BuiltInCategory categoryId) { return Category.GetCategory(_dok, categoryId); }

        public Category get_Item(string name) { return Atas().FirstOrDefault(c => c.Name == name); }

        public bool Contains(string name) { return get_Item(name) != null; }

        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("parentCategory");
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
            if (!parentCategory.CanAddSubcategory)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category cannot have subcategories.");
            if (parentCategory.SubCategories.Contains(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The subcategory \"" + name + "\" already exists.");
            _dok.PastikanBisaUbah();
            return _dok.SubkategoriBaru(parentCategory, name);
        }

        public IEnumerator GetEnumerator() { return Atas().ToList().GetEnumerator(); }
    }

    public partial class Document
    {
        /// <summary>Subkategori baru di data dokumen (tanpa pemeriksaan transaksi; pemanggil memeriksa).</summary>
        internal Category SubkategoriBaru(Category induk, string nama)
        {
            Category asal = _isi.Kategori[induk.Id.Value];
            var c = new Category(IdBaru(), nama, asal);
            _isi.Kategori[c.Id.Value] = c;
            asal._subIds.Add(c.Id.Value);
            c.Pasang(this);
            GayaBaru(c);
            return c;
        }

        /// <summary>stubelem: buat GraphicsStyle Projection dan Cut untuk subkategori baru.</summary>
        partial void GayaBaru(Category sub);
    }

    public partial class CategoryNameMap : IEnumerable
    {
        private readonly SortedDictionary<string, Category> _isi = new SortedDictionary<string, Category>(StringComparer.Ordinal);
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public bool Contains(string key) { return key != null && _isi.ContainsKey(key); }
        public Category get_Item(string key)
        {
            Category c;
            return key != null && _isi.TryGetValue(key, out c) ? c : null;
        }
        public bool Insert(string key, Category item)
        {
            if (_isi.ContainsKey(key)) return false;
            _isi[key] = item;
            return true;
        }
        public IEnumerator GetEnumerator() { return _isi.Values.ToList().GetEnumerator(); }
    }

    [Serializable]
    public partial class CategorySet : IEnumerable
    {
        private readonly List<Category> _isi = new List<Category>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public bool Contains(Category item) { return item != null && _isi.Any(c => c.Id == item.Id); }
        public bool Insert(Category item)
        {
            if (item == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("item");
            if (Contains(item)) return false;
            _isi.Add(item);
            return true;
        }
        public int Erase(Category item) { return _isi.RemoveAll(c => c.Id == item.Id); }
        public void Clear() { _isi.Clear(); }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }
}
