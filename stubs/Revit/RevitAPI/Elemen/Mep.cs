// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Duct persegi (MEPCurve): garis lokasi dengan penampang lebar x tinggi, tipe duct dan tipe sistem HVAC. Proyek
// baru berisi satu tipe duct dan tipe sistem Supply Air, seperti templat mekanikal.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    /// <summary>Elemen MEP berbasis garis: penampang persegi di sepanjang kurva lokasinya.</summary>
    [Serializable]
    public abstract partial class MEPCurve : Element
    {
        internal double _lebar, _tinggi;

        internal MEPCurve()
        {
            // Only Mark and Comments are declared, so the Revit duct parameters for size, length
            // and system are absent here, and the size can be read only through Width and Height.
            Deklarasi(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, SpecTypeId.String.Text, "");
            Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
        }

        public double Width { get { return _lebar; } }
        public double Height { get { return _tinggi; } }
        public Level ReferenceLevel { get { return _dok == null ? null : _dok.GetElement(_levelId) as Level; } }

        internal override List<Solid> SolidDasar()
        {
            var lc = _lokasi as LocationCurve;
            if (lc == null) return new List<Solid>();
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            XYZ arah = (b - a).Normalize();
            // Sisi lebar mendatar (tegak lurus arah dan sumbu Z); untuk duct tegak, sisi lebar searah X.
            XYZ kanan = Math.Abs(arah.Z) > 1 - 1e-9 ? XYZ.BasisX : arah.CrossProduct(XYZ.BasisZ).Normalize();
            XYZ atas = kanan.CrossProduct(arah).Normalize();
            XYZ u = kanan * (_lebar / 2), v = atas * (_tinggi / 2);
            var sudut = new[] { a - u - v, a + u - v, a + u + v, a - u + v };
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(sudut[i], sudut[(i + 1) % 4]));
            return new List<Solid> { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, arah, a.DistanceTo(b)) };
        }

        internal override IEnumerable<GeometryObject> AmbilGeometri(Options options)
        {
            return Potongan.Terapkan(this, SolidDasar());
        }
    }

    /// <summary>Tipe elemen MEP berbasis garis.</summary>
    [Serializable]
    public abstract partial class MEPCurveType : ElementType
    {
        internal string _keluarga = "";

        internal override string NamaKeluarga() { return _keluarga; }
    }

    /// <summary>Tipe sistem MEP.</summary>
    [Serializable]
    public abstract partial class MEPSystemType : ElementType
    {
        internal MEPSystemClassification _klasifikasi;

        public MEPSystemClassification SystemClassification { get { return _klasifikasi; } }
    }

    /// <summary>
    /// Only air classifications are defined here, whereas Revit's enum also covers piping,
    /// plumbing, electrical and other system classifications.
    /// </summary>
    public enum MEPSystemClassification { UndefinedSystemClassification = 0, SupplyAir = 1, ReturnAir = 2, ExhaustAir = 3 }

    public partial class Document
    {
        /// <summary>Isi awal proyek: tipe duct persegi dan tipe sistem Supply Air.</summary>
        partial void IsiAwalMep()
        {
            Tambah(new DuctType { _nama = "Default", _keluarga = "Rectangular Duct" });
            Tambah(new MechanicalSystemType { _nama = "Supply Air", _klasifikasi = MEPSystemClassification.SupplyAir });
        }

        partial void IsiAwalMep();
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>Duct persegi: ukuran bawaan 400 x 300 mm.</summary>
    [Serializable]
    public partial class Duct : MEPCurve
    {
        const double MM = 1 / 304.8;

        internal Duct() { _kategoriId = new ElementId(BuiltInCategory.OST_DuctCurves); }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (document == null || systemTypeId == null || ductTypeId == null || levelId == null || startPoint == null || endPoint == null)
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("A non-optional argument was null.");
            if (!(document.GetElement(systemTypeId) is MechanicalSystemType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The systemTypeId is not valid HVAC system type.");
            if (!(document.GetElement(ductTypeId) is DuctType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The duct type ductTypeId is not valid duct type.");
            if (!(document.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The ElementId levelId is not a Level.");
            if (startPoint.DistanceTo(endPoint) < 1.0 / 120)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The points of startPoint and endPoint are too close: for MEPCurve, the minimum length is 1/10 inch.");
            var d = new Duct
            {
                _tipeId = ductTypeId,
                _levelId = levelId,
                _lokasi = new LocationCurve(Line.CreateBound(startPoint, endPoint)),
                _lebar = 400 * MM,
                _tinggi = 300 * MM
            };
            return document.Tambah(d);
        }
    }

    [Serializable]
    public partial class DuctType : MEPCurveType
    {
        internal DuctType() { _kategoriId = new ElementId(BuiltInCategory.OST_DuctCurves); }
    }

    [Serializable]
    public partial class MechanicalSystemType : MEPSystemType
    {
        internal MechanicalSystemType() { }
    }
}
