// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
namespace Autodesk.Revit.DB { public partial class ElementId { } }
