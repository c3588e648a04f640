// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Satuan bentuk Revit 2024: ForgeTypeId untuk spec, satuan dan grup parameter. Nilai disimpan dalam satuan
// internal (kaki, kaki persegi, kaki kubik, radian); satuan proyek (templat metrik) dipakai untuk teks:
// panjang mm (0 desimal), luas m² dan volume m³ (2 desimal), sudut derajat (2 desimal).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() { TypeId = ""; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }

        public string TypeId { get; }

        public bool Empty() { return TypeId.Length == 0; }

        public bool Equals(ForgeTypeId other) { return (object)other != null && other.TypeId == TypeId; }
        public override bool Equals(object obj) { return Equals(obj as ForgeTypeId); }
        public override int GetHashCode() { return TypeId.GetHashCode(); }
        public override string ToString() { return TypeId; }

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b)
        {
            if ((object)a == null) return (object)b == null;
            return a.Equals(b);
        }
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) { return !(a == b); }
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec.aec:number-2.0.0");

        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static partial class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.aec:material-1.0.0");
        }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId SquareFeet { get; } = new ForgeTypeId("autodesk.unit.unit:squareFeet-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId Materials { get; } = new ForgeTypeId("autodesk.parameter.group:materials-1.0.0");
    }

    public static partial class UnitUtils
    {
        // Nilai satuan per satu satuan internal.
        private static readonly Dictionary<string, double> Faktor = new Dictionary<string, double>
        {
            { UnitTypeId.Feet.TypeId, 1.0 },
            { UnitTypeId.Millimeters.TypeId, 304.8 },
            { UnitTypeId.Centimeters.TypeId, 30.48 },
            { UnitTypeId.Meters.TypeId, 0.3048 },
            { UnitTypeId.Inches.TypeId, 12.0 },
            { UnitTypeId.SquareFeet.TypeId, 1.0 },
            { UnitTypeId.SquareMeters.TypeId, 0.09290304 },
            { UnitTypeId.CubicFeet.TypeId, 1.0 },
            { UnitTypeId.CubicMeters.TypeId, 0.028316846592 },
            { UnitTypeId.Radians.TypeId, 1.0 },
            { UnitTypeId.Degrees.TypeId, 180.0 / Math.PI },
            { UnitTypeId.General.TypeId, 1.0 },
        };

        /// <summary>
        /// Only the twelve units listed in Faktor can be converted. Any other ForgeTypeId,
        /// including real Revit units such as kilometers or square millimeters, throws
        /// ArgumentException here, whereas Revit converts every measurable unit.
        /// </summary>
        private static double F(ForgeTypeId unitTypeId)
        {
            if ((object)unitTypeId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("unitTypeId");
            double f;
            if (!Faktor.TryGetValue(unitTypeId.TypeId, out f))
                throw new Autodesk.Revit.Exceptions.ArgumentException("unitTypeId is not a measurable unit.");
            return f;
        }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) { return value * F(unitTypeId); }
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) { return value / F(unitTypeId); }
    }

    public static partial class LabelUtils
    {
        public static string GetLabelFor(BuiltInParameter builtInParameter) { return NamaParameter.Dari(builtInParameter); }
        public static string GetLabelFor(BuiltInCategory builtInCategory) { return NamaKategori.Dari(builtInCategory); }
    }

    /// <summary>Satuan proyek (templat metrik) per spec: satuan tampil, jumlah desimal, simbol.</summary>
    internal static class SatuanProyek
    {
        private sealed class Bentuk
        {
            internal ForgeTypeId Satuan; internal int Desimal; internal string Simbol;
        }

        /// <summary>
        /// This table is fixed and takes no document. Every document formats this way, including
        /// one made with UnitSystem.Imperial, whereas Revit takes display units from each
        /// document's own Units.
        /// </summary>
        private static readonly Dictionary<string, Bentuk> Tabel = new Dictionary<string, Bentuk>
        {
            { SpecTypeId.Length.TypeId, new Bentuk { Satuan = UnitTypeId.Millimeters, Desimal = 0, Simbol = "" } },
            { SpecTypeId.Area.TypeId, new Bentuk { Satuan = UnitTypeId.SquareMeters, Desimal = 2, Simbol = " m²" } },
            { SpecTypeId.Volume.TypeId, new Bentuk { Satuan = UnitTypeId.CubicMeters, Desimal = 2, Simbol = " m³" } },
            { SpecTypeId.Angle.TypeId, new Bentuk { Satuan = UnitTypeId.Degrees, Desimal = 2, Simbol = "°" } },
            { SpecTypeId.Number.TypeId, new Bentuk { Satuan = UnitTypeId.General, Desimal = 2, Simbol = "" } },
        };

        // Simbol yang dikenali saat membaca teks: satuan yang ditulis pengguna mengalahkan satuan proyek.
        private static readonly Dictionary<string, ForgeTypeId> Simbol = new Dictionary<string, ForgeTypeId>(StringComparer.OrdinalIgnoreCase)
        {
            { "mm", UnitTypeId.Millimeters }, { "cm", UnitTypeId.Centimeters }, { "m", UnitTypeId.Meters },
            { "ft", UnitTypeId.Feet }, { "'", UnitTypeId.Feet }, { "in", UnitTypeId.Inches }, { "\"", UnitTypeId.Inches },
            { "m²", UnitTypeId.SquareMeters }, { "m2", UnitTypeId.SquareMeters }, { "ft²", UnitTypeId.SquareFeet },
            { "m³", UnitTypeId.CubicMeters }, { "m3", UnitTypeId.CubicMeters }, { "ft³", UnitTypeId.CubicFeet },
            { "°", UnitTypeId.Degrees }, { "deg", UnitTypeId.Degrees }, { "rad", UnitTypeId.Radians },
        };

        private static string Dimensi(ForgeTypeId satuan)
        {
            string n = satuan.TypeId;
            if (n.Contains("square")) return "luas";
            if (n.Contains("cubic")) return "volume";
            if (n.Contains("degrees") || n.Contains("radians")) return "sudut";
            if (n.Contains("general")) return "angka";
            return "panjang";
        }

        internal static bool PunyaSatuan(ForgeTypeId spec) { return (object)spec != null && Tabel.ContainsKey(spec.TypeId); }

        internal static ForgeTypeId SatuanTampil(ForgeTypeId spec)
        {
            Bentuk b;
            return (object)spec != null && Tabel.TryGetValue(spec.TypeId, out b) ? b.Satuan : null;
        }

        internal static string Tulis(double internalNilai, ForgeTypeId spec)
        {
            Bentuk b;
            if ((object)spec == null || !Tabel.TryGetValue(spec.TypeId, out b))
                return internalNilai.ToString("0.###", CultureInfo.InvariantCulture);
            double v = Math.Round(UnitUtils.ConvertFromInternalUnits(internalNilai, b.Satuan), b.Desimal, MidpointRounding.AwayFromZero);
            if (v == 0) v = 0; // tanpa "-0"
            return v.ToString("F" + b.Desimal, CultureInfo.InvariantCulture) + b.Simbol;
        }

        /// <summary>Membaca "2500", "2.5 m", "12 m²" menjadi nilai internal; false bila bukan angka.</summary>
        internal static bool Baca(string teks, ForgeTypeId spec, out double internalNilai)
        {
            internalNilai = 0;
            if (teks == null) return false;
            string t = teks.Trim();
            int i = 0;
            while (i < t.Length && (char.IsDigit(t[i]) || t[i] == '.' || t[i] == '-' || t[i] == '+' || t[i] == 'e' || t[i] == 'E')) i++;
            double angka;
            if (i == 0 || !double.TryParse(t.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out angka)) return false;
            string sisa = t.Substring(i).Trim();
            ForgeTypeId satuan = SatuanTampil(spec) ?? UnitTypeId.General;
            if (sisa.Length > 0)
            {
                ForgeTypeId s;
                if (!Simbol.TryGetValue(sisa, out s) || Dimensi(s) != Dimensi(satuan)) return false;
                satuan = s;
            }
            internalNilai = UnitUtils.ConvertToInternalUnits(angka, satuan);
            return true;
        }
    }
}
