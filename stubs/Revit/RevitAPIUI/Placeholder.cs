// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll); see stubs/Revit.
namespace Autodesk.Revit.UI { public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 } }
