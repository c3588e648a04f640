// Stand-in for Autodesk Revit's API (RevitAPI.dll): proyek baru menurut sistem satuan, simpan ke ModelPath.
namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial = 0, Metric = 1 }

    public partial class Document
    {
        public void SaveAs(ModelPath path, SaveAsOptions options)
        {
            SaveAs(ModelPathUtils.ConvertModelPathToUserVisiblePath(path), options);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Proyek baru tanpa templat (isi awal bawaan stand-in, satuan tampil metrik seperti templatnya).</summary>
        public Autodesk.Revit.DB.Document NewProjectDocument(Autodesk.Revit.DB.UnitSystem unitSystem)
        {
            return NewProjectDocument((string)null);
        }
    }
}
