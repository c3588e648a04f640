// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Kolektor dengan tampilan (doc, viewId) memuat elemen yang View.Menampilkan(e) (stubgeo: elemen milik tampilan
// itu, atau elemen model yang tidak disembunyikan dan masuk jangkauan tampilan).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _dok;
        private readonly List<ElementFilter> _saring = new List<ElementFilter>();
        private IEnumerable<Element> _sumber;
        private bool _gabungan;

        public FilteredElementCollector(Document document)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _dok = document;
            _sumber = document.Semua;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (viewId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("viewId");
            View v = document.GetElement(viewId) as View;
            if (v == null) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _dok = document;
            _sumber = document.Semua.Where(e => v.Menampilkan(e));
            // Seperti Revit: kolektor tampilan sudah tersaring oleh visibilitas view, jadi boleh diiterasi langsung.
            _gabungan = true;
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (elementIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementIds");
            if (elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The input element id set is empty.");
            _dok = document;
            var ids = new HashSet<long>(elementIds.Select(i => i.Value));
            _sumber = document.Semua.Where(e => ids.Contains(e.Id.Value));
        }

        private FilteredElementCollector Tambah(ElementFilter f)
        {
            _saring.Add(f);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filter");
            return Tambah(filter);
        }

        public FilteredElementCollector OfClass(Type type) { return Tambah(new ElementClassFilter(type)); }
        public FilteredElementCollector OfCategory(BuiltInCategory category) { return Tambah(new ElementCategoryFilter(category)); }
        public FilteredElementCollector OfCategoryId(ElementId categoryId) { return Tambah(new ElementCategoryFilter(categoryId)); }
        public FilteredElementCollector WhereElementIsElementType() { return Tambah(new ElementIsElementTypeFilter(false)); }
        public FilteredElementCollector WhereElementIsNotElementType() { return Tambah(new ElementIsElementTypeFilter(true)); }
        public FilteredElementCollector OwnedByView(ElementId viewId) { return Tambah(new ElementOwnerViewFilter(viewId)); }

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            if (other == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("other");
            var ini = this.ToList();
            var lain = other.ToList();
            _sumber = ini.Union(lain).OrderBy(e => e.Id.Value).ToList();
            _saring.Clear();
            _gabungan = true;
            return this;
        }

        private IEnumerable<Element> Hasil()
        {
            if (_saring.Count == 0 && !_gabungan)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The collector does not have a filter applied. Extraction or iteration of elements is not permitted without a filter.");
            // Salinan daftar: pemanggil boleh menghapus/menambah elemen selagi mengiterasi hasilnya.
            return _sumber.Where(e => _saring.All(f => f.Lolos(e))).ToList();
        }

        public IList<Element> ToElements() { return Hasil().ToList(); }
        public ICollection<ElementId> ToElementIds() { return Hasil().Select(e => e.Id).ToList(); }
        public int GetElementCount() { return Hasil().Count(); }

        public IEnumerator<Element> GetEnumerator() { return Hasil().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract partial class ElementFilter
    {
        internal ElementFilter(bool inverted) { Inverted = inverted; }
        public bool Inverted { get; }
        internal bool Lolos(Element e) { return Cocok(e) != Inverted; }
        internal abstract bool Cocok(Element e);
    }

    public abstract partial class ElementQuickFilter : ElementFilter
    {
        internal ElementQuickFilter(bool inverted) : base(inverted) { }
    }

    public abstract partial class ElementSlowFilter : ElementFilter
    {
        internal ElementSlowFilter(bool inverted) : base(inverted) { }
    }

    public partial class ElementClassFilter : ElementQuickFilter
    {
        private readonly Type _jenis;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted)
        {
            if (type == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("type");
            // Any Element subclass is accepted and matched with IsInstanceOfType. Revit throws
            // ArgumentException for API-only subclasses with no native class, such as Room, and
            // asks for their native base class instead.
            if (!typeof(Element).IsAssignableFrom(type))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not an Element type.");
            _jenis = type;
        }
        internal override bool Cocok(Element e) { return _jenis.IsInstanceOfType(e); }
    }

    public partial class ElementCategoryFilter : ElementQuickFilter
    {
        private readonly ElementId _kat;
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : this(new ElementId(category), inverted) { }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted)
        {
            if (categoryId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("categoryId");
            _kat = categoryId;
        }
        internal override bool Cocok(Element e) { return e._kategoriId == _kat; }
    }

    public partial class ElementMulticategoryFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _kat;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted)
        {
            if (categories == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("categories");
            _kat = new HashSet<long>(categories.Select(c => (long)c));
        }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted)
        {
            if (categoryIds == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("categoryIds");
            _kat = new HashSet<long>(categoryIds.Select(c => c.Value));
        }
        internal override bool Cocok(Element e) { return _kat.Contains(e._kategoriId.Value); }
    }

    public partial class ElementIsElementTypeFilter : ElementQuickFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        internal override bool Cocok(Element e) { return e is ElementType; }
    }

    public partial class ElementOwnerViewFilter : ElementQuickFilter
    {
        private readonly ElementId _view;
        public ElementOwnerViewFilter(ElementId viewId) : this(viewId, false) { }
        public ElementOwnerViewFilter(ElementId viewId, bool inverted) : base(inverted)
        {
            if (viewId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("viewId");
            _view = viewId;
        }
        internal override bool Cocok(Element e) { return e.OwnerViewId == _view; }
    }

    public partial class ExclusionFilter : ElementQuickFilter
    {
        private readonly HashSet<long> _ids;
        public ExclusionFilter(ICollection<ElementId> idsToExclude) : this(idsToExclude, false) { }
        public ExclusionFilter(ICollection<ElementId> idsToExclude, bool inverted) : base(inverted)
        {
            if (idsToExclude == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("idsToExclude");
            _ids = new HashSet<long>(idsToExclude.Select(i => i.Value));
        }
        internal override bool Cocok(Element e) { return !_ids.Contains(e.Id.Value); }
    }

    public abstract partial class ElementLogicalFilter : ElementFilter
    {
        internal readonly List<ElementFilter> _isi;
        internal ElementLogicalFilter(IList<ElementFilter> filters) : base(false)
        {
            if (filters == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("filters");
            if (filters.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter list is empty.");
            _isi = filters.ToList();
        }
    }

    public partial class LogicalAndFilter : ElementLogicalFilter
    {
        public LogicalAndFilter(IList<ElementFilter> filters) : base(filters) { }
        /// <summary>
        /// This and the other LogicalAndFilter and LogicalOrFilter constructors never check the
        /// individual filters for null, unlike Revit, which throws ArgumentNullException. A null
        /// filter is stored here and fails only when an element is tested against it.
        /// </summary>
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) : base(new List<ElementFilter> { filter1, filter2 }) { }
        internal override bool Cocok(Element e) { return _isi.All(f => f.Lolos(e)); }
    }

    public partial class LogicalOrFilter : ElementLogicalFilter
    {
        public LogicalOrFilter(IList<ElementFilter> filters) : base(filters) { }
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) : base(new List<ElementFilter> { filter1, filter2 }) { }
        internal override bool Cocok(Element e) { return _isi.Any(f => f.Lolos(e)); }
    }
}
