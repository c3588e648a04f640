using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Windows.Media;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.ComponentModel;
using Ico = System.Windows.Forms;
using Gdi = System.Drawing;

namespace Rennovel
{
// Pembuatan dan pengikatan parameter proyek secara terkelola.
static class ProjParam
{
    const string GROUP = "Rennovel";

    public class Spec
    {
        public string Name; public object Type;
        public Spec(string name, object type) { Name = name; Type = type; }
    }

    public static string FilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "Rennovel_SharedParams.txt");
    }

    public static List<string> Ensure(Document doc, Application app, Category cat,
        List<Spec> wanted, List<string> log)
    {
        var done = new List<string>();
        if (wanted == null || wanted.Count == 0) return done;
        if (cat == null) { log.Add("[TERKENDALA] Kategori tujuan tidak terbaca, sehingga parameter baru belum dapat dibuat."); return done; }

        string target = FilePath();
        string orig = null;
        try
        {
            orig = app.SharedParametersFilename;
        }
        catch { }
        if (!string.IsNullOrEmpty(orig) && File.Exists(orig)) target = orig;

        try
        {
            EnsureFile(target);
            app.SharedParametersFilename = target;
            DefinitionFile df = app.OpenSharedParameterFile();
            if (df == null) throw new Exception("berkas shared parameter tidak dapat dibuka");
            DefinitionGroup grp = df.Groups[GROUP];
            if (grp == null) grp = df.Groups.Create(GROUP);

            foreach (Spec sp in wanted)
            {
                try
                {
                    ExternalDefinition def = grp.Definitions[sp.Name] as ExternalDefinition;
                    if (def == null)
                    {
                        ExternalDefinitionCreationOptions opt = Api.ExtDef(sp.Name, sp.Type);
                        if (opt == null) continue;
                        opt.UserModifiable = true;
                        opt.Visible = true;
                        def = grp.Definitions.Create(opt) as ExternalDefinition;
                    }
                    if (def == null) continue;

                    if (!doc.ParameterBindings.Contains(def))
                    {
                        CategorySet cs = app.Create.NewCategorySet();
                        cs.Insert(cat);
                        Api.Bind(doc, def, app.Create.NewInstanceBinding(cs));
                    }
                    AllowVaryBetweenGroups(doc, sp.Name);
                    done.Add(sp.Name);
                }
                catch (Exception ex2)
                {
                    log.Add("[TERKENDALA] Parameter '" + sp.Name + "' belum dapat dibuat: " + ex2.Message);
                }
            }
        }
        catch (Exception ex)
        {
            log.Add("[TERKENDALA] Pembuatan parameter dihentikan: " + ex.Message);
        }
        finally
        {
            try { if (orig != null) app.SharedParametersFilename = orig; }
            catch { }
        }
        return done;
    }

    static void AllowVaryBetweenGroups(Document doc, string name)
    {
        try
        {
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                InternalDefinition def = it.Key as InternalDefinition;
                if (def == null || def.Name != name) continue;
                try { def.SetAllowVaryBetweenGroups(doc, true); }
                catch { }
                return;
            }
        }
        catch { }
    }

    public static void EnsureFile(string path)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        if (File.Exists(path) && new FileInfo(path).Length > 0) return;

        var sb = new StringBuilder();
        sb.AppendLine("# This is a Revit shared parameter file.");
        sb.AppendLine("# Do not edit manually.");
        sb.AppendLine("*META\tVERSION\tMINVERSION");
        sb.AppendLine("META\t2\t1");
        sb.AppendLine("*GROUP\tID\tNAME");
        sb.AppendLine("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
        File.WriteAllText(path, sb.ToString(), Encoding.Unicode);
    }

}
}
