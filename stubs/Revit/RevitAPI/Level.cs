// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class DatumPlane : Element
    {
        internal DatumPlane() { }

        /// <summary>Nama datum unik di antara datum sejenis.</summary>
        internal override void SetNama(string nama)
        {
            if (_dok != null && _dok.Semua.Any(e => e != this && e.GetType() == GetType() && e.Name == nama))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + nama + "\" is already in use.");
            base.SetNama(nama);
        }
    }

    [Serializable]
    public partial class Level : DatumPlane
    {
        internal double _elevasi;

        internal Level()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_Levels);
            DeklarasiTurunan(BuiltInParameter.LEVEL_ELEV, StorageType.Double, SpecTypeId.Length, false);
            DeklarasiTurunan(BuiltInParameter.DATUM_TEXT, StorageType.String, SpecTypeId.String.Text, false);
        }

        public double Elevation
        {
            get { return _elevasi; }
            set { Sah(); _dok.Ubah(this); _elevasi = value; }
        }

        /// <summary>Tanpa titik dasar proyek yang digeser, elevasi proyek sama dengan elevasi.</summary>
        public double ProjectElevation { get { return _elevasi; } }

        internal override object BacaTurunan(DefParam d)
        {
            if (d.Bawaan == BuiltInParameter.LEVEL_ELEV) return _elevasi;
            if (d.Bawaan == BuiltInParameter.DATUM_TEXT) return Name;
            return base.BacaTurunan(d);
        }

        internal override void TulisTurunan(DefParam d, object nilai)
        {
            if (d.Bawaan == BuiltInParameter.LEVEL_ELEV) { _elevasi = (double)nilai; return; }
            if (d.Bawaan == BuiltInParameter.DATUM_TEXT) { Name = (string)nilai; return; }
            base.TulisTurunan(d, nilai);
        }

        internal override void Pindahkan(Transform t)
        {
            Sah();
            _dok.Ubah(this);
            _elevasi = t.OfPoint(new XYZ(0, 0, _elevasi)).Z;
        }

        public static Level Create(Document document, double elevation)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (document.IsFamilyDocument)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Levels cannot be created in a family document.");
            document.PastikanBisaUbah();
            int n = document.Semua.OfType<Level>().Count() + 1;
            while (document.Semua.OfType<Level>().Any(l => l.Name == "Level " + n)) n++;
            return Buat(document, elevation, "Level " + n);
        }

        internal static Level Buat(Document document, double elevation, string nama)
        {
            var l = new Level { _elevasi = elevation, _nama = nama };
            return document.Tambah(l);
        }
    }
}
