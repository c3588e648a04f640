// Stand-in for Autodesk Revit's API (RevitAPI.dll): warna, pola isian, OverrideGraphicSettings.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class Color : APIObject
    {
        readonly byte r, g, b;
        readonly bool sah;

        public Color(byte red, byte green, byte blue) { r = red; g = green; b = blue; sah = true; }
        Color() { }

        internal static Color InvalidColorValue { get { return new Color(); } }
        public byte Red { get { Periksa(); return r; } }
        public byte Green { get { Periksa(); return g; } }
        public byte Blue { get { Periksa(); return b; } }
        public bool IsValid { get { return sah; } }

        void Periksa() { if (!sah) throw new InvalidOperationException("Warna tidak sah."); }

    }

    public enum FillPatternTarget { Drafting = 0, Model = 1 }
    public enum FillPatternHostOrientation { ToView = 0, ToHost = 1 }

    /// <summary>Pola isian: nama, sasaran (drafting/model), padat atau arsiran bergaris.</summary>
    [Serializable]
    public partial class FillPattern : APIObject
    {
        public FillPattern() { Name = ""; }
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation, double angle, double spacing)
        {
            // The orientation argument is dropped here, whereas Revit keeps it as the pattern's
            // HostOrientation.
            Name = name; Target = target; Sudut = angle; Jarak = spacing;
        }
        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        internal double Sudut, Jarak;
        /// <summary>Padat bila tak punya garis arsiran (jarak 0).</summary>
        public bool IsSolidFill { get { return Jarak <= 0; } }
    }

    [Serializable]
    public partial class FillPatternElement : Element
    {
        FillPattern pola;

        internal FillPatternElement() { _kategoriId = ElementId.InvalidElementId; }

        public FillPattern GetFillPattern() { return pola; }
        public static FillPatternElement Create(Document document, FillPattern fillPattern)
        {
            FillPatternElement e = new FillPatternElement { pola = fillPattern, _nama = fillPattern.Name };
            return document.Tambah(e);
        }

    }

    /// <summary>Penimpaan tampilan grafis per elemen/kategori dalam sebuah view.</summary>
    [Serializable]
    public partial class OverrideGraphicSettings : APIObject
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            foreach (var kv in other.isi) isi[kv.Key] = kv.Value;
        }

        readonly Dictionary<string, object> isi = new Dictionary<string, object>();

        T Ambil<T>(string k, T awal) { object v; return isi.TryGetValue(k, out v) ? (T)v : awal; }
        OverrideGraphicSettings Set(string k, object v) { isi[k] = v; return this; }

        internal bool Kosong { get { return isi.Count == 0; } }

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { return Set("pgw", color); }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight)
        {
            if (weight != -1 && (weight < 1 || weight > 16)) throw new ArgumentException("Tebal garis 1..16.");
            return Set("pgt", weight);
        }
        public OverrideGraphicSettings SetCutLineColor(Color color) { return Set("pow", color); }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { return Set("spi", id); }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { return Set("spw", color); }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { return Set("cpi", id); }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { return Set("cpw", color); }
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new ArgumentException("Transparansi 0..100.");
            return Set("tr", transparency);
        }
        public OverrideGraphicSettings SetHalftone(bool halftone) { return Set("ht", halftone); }

        public Color ProjectionLineColor { get { return Ambil("pgw", Color.InvalidColorValue); } }
        public int ProjectionLineWeight { get { return Ambil("pgt", -1); } }
        public Color SurfaceForegroundPatternColor { get { return Ambil("spw", Color.InvalidColorValue); } }
        public int Transparency { get { return Ambil("tr", 0); } }
        /// <summary>
        /// Halftone is internal in this stub, whereas Revit exposes it as a public read-only
        /// property of the override settings.
        /// </summary>
        internal bool Halftone { get { return Ambil("ht", false); } }
    }
}
