// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Membuat link Revit: RevitLinkType.Create dari berkas proyek stand-in (ModelPath), lalu RevitLinkInstance.Create
// menempatkannya origin ke origin. Dokumen link dibaca dari berkasnya saat pertama diminta (Impor.cs).
using System;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Jalur model (di sini hanya berkas di disk).</summary>
    public partial class ModelPath
    {
        internal readonly string _jalur;
        internal ModelPath(string jalur) { _jalur = jalur; }
        public bool Empty { get { return string.IsNullOrEmpty(_jalur); } }
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string strPath)
        {
            if (strPath == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("strPath");
            return new ModelPath(strPath);
        }

        public static string ConvertModelPathToUserVisiblePath(ModelPath path)
        {
            if (path == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("path");
            return path._jalur;
        }
    }

    public partial class RevitLinkOptions
    {
        public RevitLinkOptions(bool relative) { IsRelative = relative; }
        public bool IsRelative { get; set; }
    }

    /// <summary>
    /// This stub produces only these three results, while Revit's enum also lists further load
    /// outcomes.
    /// </summary>
    public enum LinkLoadResultType { LinkLoaded = 0, LinkNotFound = 1, LinkNotOpenable = 2 }

    public partial class RevitLinkLoadResult
    {
        internal RevitLinkLoadResult(ElementId id, LinkLoadResultType hasil) { ElementId = id; LoadResult = hasil; }
        public ElementId ElementId { get; }
        public LinkLoadResultType LoadResult { get; }
    }

    public partial class RevitLinkType
    {
        /// <summary>Tipe link dari berkas proyek stand-in; namanya nama berkasnya.</summary>
        public static RevitLinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
        {
            if (document == null || path == null || options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("A non-optional argument was null.");
            if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("Revit links cannot be created in a family document.");
            // The path is made absolute and options.IsRelative is never read, whereas Revit
            // records the link path as relative when IsRelative is true.
            string jalur = Path.GetFullPath(path._jalur);
            if (!File.Exists(jalur)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file " + jalur + " does not exist.");
            if (!Document.BerkasStandIn(jalur)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file is not a Revit project.");
            var t = document.Tambah(new RevitLinkType { _nama = Path.GetFileName(jalur), _jalur = jalur });
            if (t.Dokumen() == null || t.Dokumen().IsFamilyDocument)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The file is not a Revit project.");
            return new RevitLinkLoadResult(t.Id, LinkLoadResultType.LinkLoaded);
        }
    }

    public partial class RevitLinkInstance
    {
        /// <summary>Instance link origin ke origin; namanya nomor urut instance tipe itu.</summary>
        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
        {
            if (document == null || revitLinkTypeId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("A non-optional argument was null.");
            if (!(document.GetElement(revitLinkTypeId) is RevitLinkType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("revitLinkTypeId is not a Revit link type.");
            int ke = document.Semua.OfType<RevitLinkInstance>().Count(i => i.GetTypeId() == revitLinkTypeId) + 1;
            return document.Tambah(new RevitLinkInstance { _tipeId = revitLinkTypeId, _nama = ke.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        }
    }
}
