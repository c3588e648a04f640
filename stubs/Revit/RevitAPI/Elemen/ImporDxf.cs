// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Document.Import sebuah DXF: berkasnya dibaca (LAYER, BLOCK/INSERT, LINE, ARC, CIRCLE, POINT, POLYLINE/VERTEX
// dengan bulge, LWPOLYLINE, SOLID, 3DFACE, TEXT), lalu menjadi satu CADLinkType dengan kategori impor bernama
// berkasnya (subkategori = layer) dan satu ImportInstance: get_Geometry memberi satu GeometryInstance yang
// geometri simbolnya isi berkas dalam kaki (kurva dan PolyLine, SOLID sebagai Mesh sendiri, 3DFACE satu wadah dan
// satu layer dilebur jadi satu Mesh, INSERT sebagai GeometryInstance bersarang), GraphicsStyleId = gaya
// proyeksi layernya. Teks tidak dibuka ke add-in (seperti Revit); ia disimpan di ImportInstance._teks.
// Juga: FamilyElementVisibility untuk ImportInstance di dokumen family.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ImportPlacement { Origin = 0, Centered = 1, Shared = 2, Site = 3 }

    public enum ImportUnit { Default = 0, Foot = 1, Inch = 2, Meter = 3, Decimeter = 4, Centimeter = 5, Millimeter = 6 }

    public enum FamilyElementVisibilityType { Model = 0, ViewSpecific = 1 }

    public partial class DWGImportOptions
    {
        public bool ThisViewOnly { get; set; }
        public ImportPlacement Placement { get; set; } = ImportPlacement.Centered;
        public ImportUnit Unit { get; set; } = ImportUnit.Default;
    }

    [Serializable]
    public partial class FamilyElementVisibility
    {
        public FamilyElementVisibility(FamilyElementVisibilityType type) { VisibilityType = type; }

        public FamilyElementVisibilityType VisibilityType { get; private set; }
        public bool IsShownInCoarse { get; set; } = true;
        public bool IsShownInMedium { get; set; } = true;
        public bool IsShownInFine { get; set; } = true;
        public bool IsShownInFrontBack { get; set; } = true;
        public bool IsShownInLeftRight { get; set; } = true;
        public bool IsShownInTopBottom { get; set; } = true;
        public bool IsShownInPlanRCPCut { get; set; } = true;
        public bool IsShownOnlyWhenCut { get; set; }

        internal FamilyElementVisibility Salin() { return (FamilyElementVisibility)MemberwiseClone(); }
    }

    /// <summary>Satu teks DXF yang ikut diimpor (koordinat simbol, kaki).</summary>
    [Serializable]
    internal sealed class TeksImpor
    {
        internal string Lapis, Teks, Gaya;
        internal XYZ Titik, Akhir;
        internal double Tinggi, Sudut, Lebar = 1;
        internal int Rata;
    }

    public partial class ImportInstance
    {
        internal List<TeksImpor> _teks = new List<TeksImpor>();
        internal FamilyElementVisibility _tampak;

        public FamilyElementVisibility GetVisibility()
        {
            Sah();
            if (!_dok.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Visibility settings exist only in family documents.");
            return (_tampak ?? new FamilyElementVisibility(ViewSpecific ? FamilyElementVisibilityType.ViewSpecific : FamilyElementVisibilityType.Model)).Salin();
        }

        public void SetVisibility(FamilyElementVisibility visibility)
        {
            if (visibility == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("visibility");
            Sah();
            if (!_dok.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Visibility settings exist only in family documents.");
            _dok.Ubah(this);
            _tampak = visibility.Salin();
        }
    }

    public partial class Category
    {
        /// <summary>Kategori puncak baru yang bukan bawaan (kategori impor bernama berkasnya).</summary>
        internal Category(long id, string nama, CategoryType jenis)
        {
            _id = new ElementId(id);
            _nama = nama;
            _jenis = jenis;
        }
    }

    public partial class Arc
    {
        /// <summary>Lingkaran penuh: busur tak terbatas (seperti lingkaran dari berkas CAD).</summary>
        internal static Arc Lingkaran(XYZ pusat, double jari, XYZ x, XYZ y)
        {
            var a = new Arc(pusat, jari, x, y, 0, 2 * Math.PI);
            a.terbatas = false;
            return a;
        }
    }

    public partial class Document
    {
        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            elementId = ElementId.InvalidElementId;
            if (file == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("file");
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            if (pDBView == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("pDBView");
            PastikanBisaUbah();
            if (!File.Exists(file)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file " + file + " does not exist.");
            // Any file that is not .dxf gives false here without a change, unlike Revit, which
            // imports DWG through this same method.
            if (!file.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) return false;
            if (options.ThisViewOnly && pDBView is View3D)
                throw new Autodesk.Revit.Exceptions.ArgumentException("ThisViewOnly cannot be used in a 3D view.");

            BacaDxf baca;
            try { baca = new BacaDxf(File.ReadAllLines(file), Satuan(options.Unit)); }
            catch (FormatException) { return false; }

            string nama = System.IO.Path.GetFileName(file);
            Category kat = _isi.Kategori.Values.FirstOrDefault(c => c._indukId == -1 && c._bic == BuiltInCategory.INVALID && c._nama == nama);
            if (kat == null)
            {
                kat = new Category(IdBaru(), nama, CategoryType.Model);
                _isi.Kategori[kat.Id.Value] = kat;
            }
            kat.Pasang(this);
            var gaya = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            foreach (string lapis in baca.Lapis)
            {
                Category sub = kat.SubCategories.get_Item(lapis) ?? SubkategoriBaru(kat, lapis);
                gaya[lapis] = sub.GetGraphicsStyle(GraphicsStyleType.Projection).Id;
            }
            baca.Gayakan(gaya);

            // Penempatan: bidang XY berkas di bidang view (ThisViewOnly) atau di XY model; titik berkas yang jatuh di
            // titik dasar adalah origin-nya (Origin) atau pusat batasnya (Centered).
            XYZ bx = XYZ.BasisX, by = XYZ.BasisY, bz = XYZ.BasisZ, dasar = XYZ.Zero;
            if (options.ThisViewOnly)
            {
                bx = pDBView.RightDirection; by = pDBView.UpDirection; bz = pDBView.ViewDirection;
                dasar = bz * pDBView.Origin.DotProduct(bz);
                if (options.Placement == ImportPlacement.Centered) dasar = pDBView.Origin;
            }
            XYZ acuan = XYZ.Zero;
            BoundingBoxXYZ kotak = GeometryElement.Kotak(baca.Isi);
            // Shared and Site fall through to the Origin placement here, unlike Revit, which
            // places the import by shared coordinates.
            if (options.Placement == ImportPlacement.Centered && kotak != null) acuan = (kotak.Min + kotak.Max) / 2;
            var basis = new Transform(XYZ.Zero, bx, by, bz);
            var t = new Transform(dasar - basis.OfVector(acuan), bx, by, bz);

            var tipe = Tambah(new CADLinkType { _jalur = file, _nama = nama, _kategoriId = kat.Id });
            var ii = new ImportInstance { _tipeId = tipe.Id, _kategoriId = kat.Id, _ubahan = t, _teks = baca.Teks };
            if (options.ThisViewOnly) ii._tampilanId = pDBView.Id;
            ii._geometri.Add(new GeometryInstance(new GeometryElement(baca.Isi), t, tipe.Id));
            Tambah(ii);
            elementId = ii.Id;
            return true;
        }

        static double Satuan(ImportUnit u)
        {
            switch (u)
            {
                case ImportUnit.Inch: return 1 / 12.0;
                case ImportUnit.Meter: return 1 / 0.3048;
                case ImportUnit.Decimeter: return 1 / 3.048;
                case ImportUnit.Centimeter: return 1 / 30.48;
                case ImportUnit.Millimeter: return 1 / 304.8;
                // Default is read as feet here, unlike Revit, which takes the unit from the file
                // itself.
                default: return 1;
            }
        }
    }

    /// <summary>Pembaca DXF teks (pasangan kode/nilai) ke geometri simbol berlapis.</summary>
    internal sealed class BacaDxf
    {
        sealed class Rekam
        {
            public string Jenis;
            public readonly List<KeyValuePair<int, string>> Isi = new List<KeyValuePair<int, string>>();
            public string S(int k, string baku = null) { foreach (var p in Isi) if (p.Key == k) return p.Value; return baku; }
            public double A(int k, double baku = 0)
            {
                string s = S(k);
                return s == null ? baku : double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            public int I(int k) { return (int)A(k); }
        }

        readonly double _s;
        readonly List<Rekam> _r = new List<Rekam>();
        readonly Dictionary<string, List<GeometryObject>> _blok = new Dictionary<string, List<GeometryObject>>(StringComparer.OrdinalIgnoreCase);
        // Layer tiap objek geometri, diberi GraphicsStyleId-nya sesudah subkategori dibuat.
        readonly List<KeyValuePair<GeometryObject, string>> _lapisObjek = new List<KeyValuePair<GeometryObject, string>>();

        public readonly List<string> Lapis = new List<string>();
        public readonly List<GeometryObject> Isi = new List<GeometryObject>();
        public readonly List<TeksImpor> Teks = new List<TeksImpor>();

        public BacaDxf(string[] baris, double skala)
        {
            _s = skala;
            if (baris.Length < 2) throw new FormatException("DXF kosong");
            Rekam kini = null;
            for (int i = 0; i + 1 < baris.Length; i += 2)
            {
                int kode;
                if (!int.TryParse(baris[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out kode)) throw new FormatException("kode DXF " + baris[i]);
                string v = baris[i + 1];
                if (kode == 0) { kini = new Rekam { Jenis = v.Trim() }; _r.Add(kini); }
                else if (kini != null) kini.Isi.Add(new KeyValuePair<int, string>(kode, v));
            }
            if (!_r.Any(x => x.Jenis == "EOF")) throw new FormatException("DXF tanpa EOF");
            Jalan();
        }

        void Jalan()
        {
            string bagian = "";
            List<GeometryObject> wadah = null;
            var muka = new Dictionary<string, List<XYZ[]>>();
            for (int i = 0; i < _r.Count; i++)
            {
                Rekam r = _r[i];
                switch (r.Jenis)
                {
                    case "SECTION":
                        bagian = r.S(2, "");
                        wadah = bagian == "ENTITIES" ? Isi : null;
                        continue;
                    case "ENDSEC":
                        if (wadah != null) Lebur(wadah, muka);
                        bagian = ""; wadah = null;
                        continue;
                    case "LAYER":
                        if (bagian == "TABLES") PakaiLapis(r.S(2, "0"));
                        continue;
                    case "BLOCK":
                        wadah = new List<GeometryObject>();
                        _blok[r.S(2, "")] = wadah;
                        continue;
                    case "ENDBLK":
                        if (wadah != null) Lebur(wadah, muka);
                        wadah = null;
                        continue;
                }
                if (wadah == null) continue;
                string lapis = PakaiLapis(r.S(8, "0"));
                if (r.Jenis == "POLYLINE")
                {
                    var v = new List<Rekam>();
                    while (i + 1 < _r.Count && _r[i + 1].Jenis == "VERTEX") v.Add(_r[++i]);
                    if (i + 1 < _r.Count && _r[i + 1].Jenis == "SEQEND") i++;
                    int bendera = r.I(70);
                    // Polygon meshes (flag 16) and polyface meshes (flag 64) are dropped here,
                    // unlike Revit, which imports them as geometry.
                    if ((bendera & (16 | 64)) != 0) continue;
                    bool tigaD = (bendera & 8) != 0;
                    double z = r.A(30);
                    Poli(wadah, lapis, v.Select(x => new[] { x.A(10), x.A(20), tigaD ? x.A(30) : z, tigaD ? 0 : x.A(42) }).ToList(), (bendera & 1) != 0);
                    continue;
                }
                Entitas(r, lapis, wadah, muka);
            }
        }

        string PakaiLapis(string nama)
        {
            string n = string.IsNullOrEmpty(nama) ? "0" : nama;
            string ada = Lapis.FirstOrDefault(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
            if (ada != null) return ada;
            Lapis.Add(n);
            return n;
        }

        XYZ P(Rekam r, int k) { return new XYZ(r.A(k) * _s, r.A(k + 10) * _s, r.A(k + 20) * _s); }

        void Tambah(List<GeometryObject> w, GeometryObject g, string lapis)
        {
            w.Add(g);
            _lapisObjek.Add(new KeyValuePair<GeometryObject, string>(g, lapis));
        }

        /// <summary>
        /// Entity types without a case below, such as SPLINE, ELLIPSE or MTEXT, are dropped without
        /// notice, unlike Revit, which imports splines and ellipses.
        /// </summary>
        void Entitas(Rekam r, string lapis, List<GeometryObject> w, Dictionary<string, List<XYZ[]>> muka)
        {
            switch (r.Jenis)
            {
                case "LINE":
                    Garis(w, lapis, P(r, 10), P(r, 11));
                    break;
                case "CIRCLE":
                    if (r.A(40) > 0) Tambah(w, Arc.Lingkaran(P(r, 10), r.A(40) * _s, XYZ.BasisX, XYZ.BasisY), lapis);
                    break;
                case "ARC":
                {
                    double a0 = r.A(50) * Math.PI / 180, a1 = r.A(51) * Math.PI / 180;
                    while (a1 <= a0) a1 += 2 * Math.PI;
                    if (r.A(40) > 0) Tambah(w, Arc.Create(P(r, 10), r.A(40) * _s, a0, a1, XYZ.BasisX, XYZ.BasisY), lapis);
                    break;
                }
                case "POINT":
                    Tambah(w, Point.Create(P(r, 10)), lapis);
                    break;
                case "LWPOLYLINE":
                {
                    // Bulge (42) milik titik (10/20) sebelumnya.
                    var v = new List<double[]>();
                    double z = r.A(38);
                    foreach (var p in r.Isi)
                    {
                        double d = p.Key == 10 || p.Key == 20 || p.Key == 42 ? double.Parse(p.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture) : 0;
                        if (p.Key == 10) v.Add(new[] { d, 0, z, 0 });
                        else if (p.Key == 20 && v.Count > 0) v[v.Count - 1][1] = d;
                        else if (p.Key == 42 && v.Count > 0) v[v.Count - 1][3] = d;
                    }
                    Poli(w, lapis, v, (r.I(70) & 1) != 0);
                    break;
                }
                case "SOLID":
                {
                    // Urutan titik SOLID: 1, 2, 4, 3 mengelilingi bidangnya.
                    XYZ a = P(r, 10), b = P(r, 11), c = P(r, 12), d = P(r, 13);
                    var segi = new List<XYZ[]>();
                    if (!Datar(a, b, d)) segi.Add(new[] { a, b, d });
                    if (!Datar(a, d, c)) segi.Add(new[] { a, d, c });
                    if (segi.Count > 0) Tambah(w, new Mesh(segi), lapis);
                    break;
                }
                case "3DFACE":
                {
                    XYZ a = P(r, 10), b = P(r, 11), c = P(r, 12), d = P(r, 13);
                    List<XYZ[]> daftar;
                    if (!muka.TryGetValue(lapis, out daftar)) muka[lapis] = daftar = new List<XYZ[]>();
                    if (!Datar(a, b, c)) daftar.Add(new[] { a, b, c });
                    if (!Datar(a, c, d)) daftar.Add(new[] { a, c, d });
                    break;
                }
                case "TEXT":
                    if (w == Isi)
                        Teks.Add(new TeksImpor
                        {
                            Lapis = lapis, Teks = r.S(1, ""), Gaya = r.S(7, "STANDARD"), Titik = P(r, 10), Akhir = r.S(11) != null ? P(r, 11) : null,
                            Tinggi = r.A(40) * _s, Sudut = r.A(50), Lebar = r.A(41, 1), Rata = r.I(72)
                        });
                    break;
                case "INSERT":
                {
                    List<GeometryObject> isi;
                    if (!_blok.TryGetValue(r.S(2, ""), out isi)) break;
                    double sd = r.A(50) * Math.PI / 180;
                    XYZ x = new XYZ(Math.Cos(sd), Math.Sin(sd), 0), y = new XYZ(-Math.Sin(sd), Math.Cos(sd), 0);
                    var t = new Transform(P(r, 10), x * r.A(41, 1), y * r.A(42, 1), XYZ.BasisZ * r.A(43, 1));
                    Tambah(w, new GeometryInstance(new GeometryElement(isi), t, ElementId.InvalidElementId), lapis);
                    break;
                }
            }
        }

        static bool Datar(XYZ a, XYZ b, XYZ c) { return (b - a).CrossProduct(c - a).GetLength() < 1e-12; }

        void Garis(List<GeometryObject> w, string lapis, XYZ a, XYZ b)
        {
            try { Tambah(w, Line.CreateBound(a, b), lapis); }
            catch (ArgumentException) { }
        }

        // Titik {x, y, z, bulge}: tanpa bulge satu PolyLine; dengan bulge dipecah jadi garis dan busur.
        void Poli(List<GeometryObject> w, string lapis, List<double[]> v, bool tutup)
        {
            if (v.Count < 2) return;
            var p = v.Select(x => new XYZ(x[0] * _s, x[1] * _s, x[2] * _s)).ToList();
            int n = tutup ? v.Count : v.Count - 1;
            if (v.All(x => x[3] == 0))
            {
                if (tutup) p.Add(p[0]);
                Tambah(w, PolyLine.Create(p), lapis);
                return;
            }
            for (int i = 0; i < n; i++)
            {
                XYZ a = p[i], b = p[(i + 1) % p.Count];
                double t = v[i][3];
                if (t == 0 || a.DistanceTo(b) < 1e-9) { Garis(w, lapis, a, b); continue; }
                // Titik tengah busur: sagitta = t * tali / 2 ke kiri arah tali (bulge positif = berlawanan jarum jam).
                XYZ tali = b - a, kiri = new XYZ(-tali.Y, tali.X, 0) / tali.GetLength();
                XYZ tengah = (a + b) / 2 + kiri * (t * tali.GetLength() / 2);
                try { Tambah(w, Arc.Create(a, b, tengah), lapis); }
                catch (ArgumentException) { Garis(w, lapis, a, b); }
            }
        }

        // 3DFACE satu wadah dan satu layer dilebur jadi satu Mesh (seperti Revit melebur muka yang bersentuhan).
        void Lebur(List<GeometryObject> w, Dictionary<string, List<XYZ[]>> muka)
        {
            foreach (var kv in muka)
                if (kv.Value.Count > 0) Tambah(w, new Mesh(kv.Value), kv.Key);
            muka.Clear();
        }

        public void Gayakan(Dictionary<string, ElementId> gaya)
        {
            foreach (var kv in _lapisObjek) kv.Key.GraphicsStyleId = gaya[kv.Value];
        }
    }
}
