// Stand-in for the Revit host program (Revit.exe YEAR).
namespace Autodesk.Revit.Host { static class Program { static int Main(string[] a) { return 0; } } }
