// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
using System.Runtime.CompilerServices;

// Bagian lain stand-in (UI, host) dan tes memakai API dalam dokumen (Document.cs, Parameter.cs).
[assembly: InternalsVisibleTo("RevitAPIUI")]
[assembly: InternalsVisibleTo("Revit")]
[assembly: InternalsVisibleTo("Rennovel.Tests")]
