// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    /// <summary>Pabrik objek non-elemen milik aplikasi (Application.Create).</summary>
    public partial class Application
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        internal Application(Autodesk.Revit.ApplicationServices.Application app) { _app = app; }

        public CategorySet NewCategorySet() { return new CategorySet(); }
    }
}
