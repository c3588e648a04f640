// Stand-in for Autodesk Revit's API (RevitAPI.dll): aset tampilan material (AppearanceAssetElement, Autodesk.Revit.DB.Visual).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    /// <summary>Elemen aset tampilan: memegang aset render material.</summary>
    [Serializable]
    public partial class AppearanceAssetElement : Element
    {
        Asset _aset;

        AppearanceAssetElement() { }

        public static AppearanceAssetElement Create(Document document, string name, Asset asset)
        {
            if (asset == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("asset");
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.");
            return document.Tambah(new AppearanceAssetElement { _aset = asset, _nama = name });
        }

        public Asset GetRenderingAsset() { return _aset; }
    }
}

namespace Autodesk.Revit.DB.Visual
{
    /// <summary>Satu sifat aset; sifat lain (mis. bitmap tekstur) bisa tersambung kepadanya.</summary>
    [Serializable]
    public partial class AssetProperty : APIObject
    {
        internal readonly List<AssetProperty> _sambung = new List<AssetProperty>();
        internal AssetProperty(string nama) { Name = nama; }
        public string Name { get; private set; }
        public int NumberOfConnectedProperties { get { return _sambung.Count; } }
        public AssetProperty GetConnectedProperty(int index) { return _sambung[index]; }
        internal void Sambung(AssetProperty p) { _sambung.Add(p); }
    }

    [Serializable]
    public partial class AssetPropertyString : AssetProperty
    {
        internal AssetPropertyString(string nama, string nilai) : base(nama) { Value = nilai; }
        /// <summary>
        /// The setter changes the value with no check here; Revit allows setting it only on an
        /// editable asset inside an AppearanceAssetEditScope.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>Daftar sifat bersarang.</summary>
    [Serializable]
    public partial class AssetProperties : AssetProperty
    {
        internal readonly List<AssetProperty> _isi = new List<AssetProperty>();
        internal AssetProperties(string nama) : base(nama) { }
        public int Size { get { return _isi.Count; } }
        public AssetProperty this[int index] { get { return _isi[index]; } }
        internal void Tambah(AssetProperty p) { _isi.Add(p); }
    }

    /// <summary>Aset render: daftar sifat teratas.</summary>
    [Serializable]
    public partial class Asset : AssetProperties
    {
        internal Asset(string nama) : base(nama) { }
    }
}
