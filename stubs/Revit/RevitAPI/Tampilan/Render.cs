// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// CustomExporter: penggambar Revit yang menelusuri elemen yang tampak di sebuah view lalu menyerahkan tiap
// muka sebagai jala (PolymeshTopology) beserta materialnya (MaterialNode) ke konteks pengekspor. Material
// sebuah muka: material geometrinya; kalau tidak ada, material kategori gaya grafisnya (lapisan import)
// atau kategori elemennya; kalau itu pun tidak ada, warna garis kategori gaya grafisnya.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed = 0, Skip = 1 }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public interface IPhotoRenderContext : IExportContext { }

    public partial class RenderNode : APIObject
    {
        internal RenderNode() { }
        public string NodeName { get; internal set; } = "";
    }

    public partial class ViewNode : RenderNode
    {
        internal ViewNode(View v) { ViewId = v.Id; NodeName = v.Name; }
        public ElementId ViewId { get; private set; }
    }

    public partial class GroupNode : RenderNode
    {
        internal Transform _ubahan = Transform.Identity;
        internal GroupNode() { }
        public Transform GetTransform() { return new Transform(_ubahan); }
    }

    public partial class InstanceNode : GroupNode
    {
        internal InstanceNode(Transform t, ElementId simbol) { _ubahan = t; SymbolId = simbol ?? ElementId.InvalidElementId; }
        internal ElementId SymbolId { get; private set; }
    }

    public partial class LinkNode : GroupNode
    {
        internal LinkNode() { }
    }

    public partial class FaceNode : RenderNode
    {
        private readonly Face _muka;
        internal FaceNode(Face f) { _muka = f; }
        public Face GetFace() { return _muka; }
    }

    public partial class RPCNode : RenderNode { internal RPCNode() { } }

    public partial class LightNode : RenderNode { internal LightNode() { } }

    public partial class MaterialNode : RenderNode
    {
        internal MaterialNode(ElementId id, Color warna, int tembus)
        {
            MaterialId = id ?? ElementId.InvalidElementId;
            Color = warna ?? Color.InvalidColorValue;
            Transparency = tembus / 100.0;
        }
        public ElementId MaterialId { get; private set; }
        public Color Color { get; private set; }
        public double Transparency { get; private set; }
    }

    public partial struct PolymeshFacet
    {
        internal PolymeshFacet(int a, int b, int c) { V1 = a; V2 = b; V3 = c; }
        public int V1 { get; private set; }
        public int V2 { get; private set; }
        public int V3 { get; private set; }
    }

    /// <summary>Jala sebuah muka: titik (koordinat lokal instance yang sedang ditelusuri) dan faset berindeks.</summary>
    public partial class PolymeshTopology : APIObject
    {
        private readonly List<XYZ> _titik;
        private readonly List<PolymeshFacet> _faset;

        internal PolymeshTopology(IEnumerable<XYZ[]> segitiga)
        {
            _titik = new List<XYZ>();
            _faset = new List<PolymeshFacet>();
            var indeks = new Dictionary<string, int>();
            foreach (XYZ[] s in segitiga)
            {
                var ix = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    string kunci = s[k].X.ToString("R") + "|" + s[k].Y.ToString("R") + "|" + s[k].Z.ToString("R");
                    int i;
                    if (!indeks.TryGetValue(kunci, out i)) { i = _titik.Count; _titik.Add(s[k]); indeks[kunci] = i; }
                    ix[k] = i;
                }
                _faset.Add(new PolymeshFacet(ix[0], ix[1], ix[2]));
            }
        }

        public int NumberOfPoints { get { return _titik.Count; } }
        public int NumberOfFacets { get { return _faset.Count; } }
        public IList<XYZ> GetPoints() { return _titik.ToList(); }
        public IList<PolymeshFacet> GetFacets() { return _faset.ToList(); }
    }

    /// <summary>Penggambar: Export menelusuri view yang diberikan dan memanggil konteksnya.</summary>
    public partial class CustomExporter : IDisposable
    {
        private readonly Document _dok;
        private readonly IExportContext _konteks;

        public CustomExporter(Document document, IExportContext context)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (context == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("context");
            _dok = document;
            _konteks = context;
        }

        public bool ShouldStopOnError { get; set; } = true;
        /// <summary>
        /// IncludeGeometricObjects is stored but never read by the traversal below, so no curve,
        /// polyline or point reaches the context; in Revit, setting it to true lets a model export
        /// context receive such geometry.
        /// </summary>
        public bool IncludeGeometricObjects { get; set; }

        /// <summary>Stand-in ini menggambar sendiri (tanpa pustaka render luar), jadi penggambarnya selalu ada.</summary>
        public static bool IsRenderingSupported() { return true; }

        public void Export(View view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            Export(new List<ElementId> { view.Id });
        }

        public void Export(IList<ElementId> viewIds)
        {
            if (viewIds == null || viewIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
            var tampilan = new List<View>();
            foreach (ElementId id in viewIds)
            {
                var v = _dok.GetElement(id) as View3D;
                if (v == null || v.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("The view " + id + " is not a printable 3D view.");
                tampilan.Add(v);
            }
            if (!_konteks.Start()) return;
            try
            {
                foreach (View v in tampilan)
                {
                    if (_konteks.IsCanceled()) break;
                    if (_konteks.OnViewBegin(new ViewNode(v)) == RenderNodeAction.Proceed) Gambar(v);
                    _konteks.OnViewEnd(v.Id);
                }
            }
            finally { _konteks.Finish(); }
        }

        private void Gambar(View v)
        {
            var opsi = new Options { DetailLevel = ViewDetailLevel.Fine, View = v };
            foreach (Element e in new FilteredElementCollector(_dok, v.Id).WhereElementIsNotElementType().ToElements())
            {
                if (_konteks.IsCanceled()) return;
                if (e is View || e.Category == null) continue;
                try
                {
                    if (e.IsHidden(v) || v.GetCategoryHidden(e.Category.Id)) continue;
                    GeometryElement ge = e.get_Geometry(opsi);
                    if (ge == null) continue;
                    if (_konteks.OnElementBegin(e.Id) == RenderNodeAction.Proceed) Telusuri(e, ge);
                    _konteks.OnElementEnd(e.Id);
                }
                catch
                {
                    if (ShouldStopOnError) throw;
                }
            }
        }

        /// <summary>
        /// Only nested instances, solid faces and meshes are reported here: OnLinkBegin, OnRPC and
        /// OnLight are never called, whereas Revit passes linked models, RPC content and lights to
        /// the context through them.
        /// </summary>
        private void Telusuri(Element e, GeometryElement ge)
        {
            foreach (GeometryObject g in ge)
            {
                var gi = g as GeometryInstance;
                if (gi != null)
                {
                    var simpul = new InstanceNode(gi.Transform, gi.SimbolId);
                    if (_konteks.OnInstanceBegin(simpul) == RenderNodeAction.Proceed) Telusuri(e, gi.GetSymbolGeometry());
                    _konteks.OnInstanceEnd(simpul);
                    continue;
                }
                var s = g as Solid;
                if (s != null)
                {
                    foreach (Face f in s.Faces)
                    {
                        var simpul = new FaceNode(f);
                        if (_konteks.OnFaceBegin(simpul) == RenderNodeAction.Proceed)
                        {
                            _konteks.OnMaterial(Bahan(e, f.MaterialElementId, s.GraphicsStyleId));
                            _konteks.OnPolymesh(new PolymeshTopology(f.Segi));
                        }
                        _konteks.OnFaceEnd(simpul);
                    }
                    continue;
                }
                var m = g as Mesh;
                if (m != null && m.NumTriangles > 0)
                {
                    _konteks.OnMaterial(Bahan(e, m.MaterialElementId, m.GraphicsStyleId));
                    _konteks.OnPolymesh(new PolymeshTopology(m.Segi()));
                }
            }
        }

        private MaterialNode Bahan(Element e, ElementId mat, ElementId gaya)
        {
            Material m = mat == null ? null : _dok.GetElement(mat) as Material;
            Category kat = null;
            var gs = gaya == null ? null : _dok.GetElement(gaya) as GraphicsStyle;
            if (gs != null) kat = gs.GraphicsStyleCategory;
            if (m == null && kat != null) m = kat.Material;
            if (m == null && e.Category != null) m = e.Category.Material;
            if (m != null) return new MaterialNode(m.Id, m.Color, m.Transparency);
            Color w = kat != null ? kat.LineColor : null;
            return new MaterialNode(ElementId.InvalidElementId, w, 0);
        }

        /// <summary>
        /// Dispose does nothing in this stub, while Revit's CustomExporter releases its native
        /// resources here.
        /// </summary>
        public void Dispose() { }
    }
}
