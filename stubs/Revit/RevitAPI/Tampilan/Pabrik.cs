// Stand-in for Autodesk Revit's API (RevitAPI.dll): ItemFactoryBase (garis detail/model, dimensi) untuk Creation.Document dan FamilyItemFactory.
//
// Kontrak: Creation.Document dan Creation.FamilyItemFactory (stubelem) diturunkan dari ItemFactoryBase
// (public partial class Document : ItemFactoryBase) dan mengisi DokumenPabrik dengan dokumennya.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public abstract partial class ItemFactoryBase
    {
        /// <summary>Dokumen tempat elemen baru dibuat.</summary>
        internal abstract Autodesk.Revit.DB.Document DokumenPabrik { get; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            return DetailCurve.Buat(DokumenPabrik, view, geometryCurve);
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            return ModelCurve.Buat(DokumenPabrik, geometryCurve, sketchPlane);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            return Dimension.Buat(DokumenPabrik, view, line, references, null);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            return Dimension.Buat(DokumenPabrik, view, line, references, dimensionType == null ? null : dimensionType.Id);
        }
    }
}
