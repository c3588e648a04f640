// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Elemen tingkat dokumen: ProjectInfo (satu per proyek, dibuat bersama dokumen), DesignOption, ImageType
// (gambar raster yang dimuat ke dokumen: ImageType.Buat(doc, path) untuk host/tes).
using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class ProjectInfo : Element
    {
        internal ProjectInfo()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_ProjectInformation);
            _nama = "Project Information";
            Deklarasi(BuiltInParameter.PROJECT_NAME, StorageType.String, SpecTypeId.String.Text, "Project Name");
            Deklarasi(BuiltInParameter.PROJECT_NUMBER, StorageType.String, SpecTypeId.String.Text, "Project Number");
        }

        public new string Name
        {
            get { return get_Parameter(BuiltInParameter.PROJECT_NAME).AsString(); }
            set { get_Parameter(BuiltInParameter.PROJECT_NAME).Set(value); }
        }

        public string Number
        {
            get { return get_Parameter(BuiltInParameter.PROJECT_NUMBER).AsString(); }
            set { get_Parameter(BuiltInParameter.PROJECT_NUMBER).Set(value); }
        }
    }

    public partial class Document
    {
        public ProjectInfo ProjectInformation
        {
            get { return IsFamilyDocument ? null : _elemen.Values.OfType<ProjectInfo>().FirstOrDefault(); }
        }
    }

    [Serializable]
    public partial class DesignOption : Element
    {
        internal DesignOption() { _kategoriId = new ElementId(BuiltInCategory.OST_DesignOptions); }
    }

    [Serializable]
    public partial class ImageType : ElementType
    {
        internal byte[] _gambar;

        internal ImageType() { _kategoriId = new ElementId(BuiltInCategory.OST_RasterImages); }

        public Bitmap GetImage()
        {
            using (var ms = new MemoryStream(_gambar)) using (var b = new Bitmap(ms)) return new Bitmap(b);
        }

        /// <summary>Memuat berkas gambar (png, jpg, bmp, tif) sebagai tipe gambar bernama berkasnya.</summary>
        internal static ImageType Buat(Document doc, string path)
        {
            byte[] isi = File.ReadAllBytes(path);
            using (var ms = new MemoryStream(isi)) using (new Bitmap(ms)) { }
            return doc.Tambah(new ImageType { _gambar = isi, _nama = System.IO.Path.GetFileName(path) });
        }
    }
}
