/*
 * Turns a revit_run_code snippet into the bytes of a compiled DLL, or returns null with a readable
 * error list. Unless the snippet already declares its own KodeAi class, it becomes the body of a
 * static method that receives the document, UI document and application, and ends with a trailing
 * return null. CodeDom then compiles the source to a uniquely named temporary file. The file's
 * bytes are read back, and the file is removed on every exit path, so the caller only ever holds
 * bytes.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.CSharp;

namespace Rennovel.Konektor
{
    // Kompiler kode revit_run_code: pengompilasi C# bawaan framework (CodeDom). Kodenya menjadi
    // isi metode KodeAi.Jalan(Document doc, UIDocument uidoc, UIApplication app).
    internal static class KompilerKode
    {
        /// <summary>
        /// Caps the listed errors so a badly broken snippet gives a short message; with 35 errors,
        /// the first 20 are listed, followed by "... 15 more".
        /// </summary>
        private const int MAKS_GALAT = 20;

        private const string AWAL =
            "using System;\nusing System.Collections.Generic;\nusing System.Linq;\n" +
            "using Autodesk.Revit.DB;\nusing Autodesk.Revit.DB.Architecture;\nusing Autodesk.Revit.DB.Structure;\n" +
            "using Autodesk.Revit.UI;\n" +
            "public static class KodeAi {\n" +
            "public static object Jalan(Document doc, UIDocument uidoc, UIApplication app) {\n" +
            "#line 1\n";

        /// <summary>Gambar DLL hasil kompilasi, atau null dengan galat berisi error kompilasi.</summary>
        internal static byte[] Kompilasi(string kode, out string galat)
        {
            galat = null;
            // Kode yang sudah menulis kelas KodeAi sendiri dikompilasi apa adanya.
            string sumber = kode.Contains("class KodeAi") ? kode : AWAL + kode + "\nreturn null;\n}\n}\n";
            // The GUID keeps repeated compilations from colliding in the shared temp folder.
            string keluar = Path.Combine(Path.GetTempPath(), "RennovelKode_" + Guid.NewGuid().ToString("N") + ".dll");
            try
            {
                var p = new CompilerParameters();
                p.GenerateExecutable = false;
                // Compiling to a real file lets the bytes be read back and the file deleted
                // afterwards.
                p.GenerateInMemory = false;
                p.IncludeDebugInformation = false;
                p.OutputAssembly = keluar;
                p.ReferencedAssemblies.Add("System.dll");
                p.ReferencedAssemblies.Add("System.Core.dll");
                p.ReferencedAssemblies.Add("System.Xml.dll");
                p.ReferencedAssemblies.Add("System.Drawing.dll");
                // The Revit DB and UI assemblies are referenced by their loaded location, so
                // snippets compile against the same API the add-in runs with.
                p.ReferencedAssemblies.Add(typeof(Document).Assembly.Location);
                p.ReferencedAssemblies.Add(typeof(UIApplication).Assembly.Location);
                CompilerResults h;
                using (var c = new CSharpCodeProvider()) h = c.CompileAssemblyFromSource(p, sumber);
                // Warnings are dropped; only real errors make the result null.
                var error = h.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
                if (error.Count > 0)
                {
                    var baris = error.Take(MAKS_GALAT).Select(e => "line " + e.Line + ": " + e.ErrorNumber + " " + e.ErrorText).ToList();
                    if (error.Count > MAKS_GALAT) baris.Add("... " + (error.Count - MAKS_GALAT) + " more");
                    galat = string.Join("\n", baris.ToArray());
                    return null;
                }
                return File.ReadAllBytes(keluar);
            }
            catch (PlatformNotSupportedException)
            {
                // CodeDom throws PlatformNotSupportedException where the runtime has no built-in
                // C# compiler; that case becomes an explanatory message instead of an exception.
                galat = "Revit versi ini (.NET 8) tidak menyediakan pengompilasi C# bawaan; revit_run_code hanya jalan di Revit 2018-2024.";
                return null;
            }
            finally
            {
                // Deletion failures are swallowed so they cannot replace the returned bytes or the
                // compile errors.
                try { if (File.Exists(keluar)) File.Delete(keluar); } catch { }
            }
        }
    }
}
