// Stand-in for Autodesk Revit's API (RevitAPI.dll): legend view, legend component (tipe, arah pandang, host length) dan tabel keynote.
//
// API dalam untuk host/uji:
//   View View.LegendaBaru(Document doc, string nama, int skala)    legend view baru (Revit API tidak bisa membuatnya;
//                                 di Revit pengguna membuatnya lewat View > Legends).
//   Element KomponenLegenda.Buat(Document doc, View legend, ElementType tipe, XYZ titik)   legend component di legend
//                                 itu (arah pandang awal Elevation: Front), seperti Annotate > Legend Component.
//   KeynoteTable.Muat(Document doc, string isiBerkas)   mengisi tabel keynote proyek dari teks berkas keynote Revit
//                                 (baris "nomor<TAB>teks[<TAB>induk]"), seperti Keynoting Settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        internal static View LegendaBaru(Document doc, string nama, int skala)
        {
            ViewFamilyType t = doc.Semua.OfType<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.Legend);
            Legenda v = new Legenda();
            v._tipeId = t == null ? ElementId.InvalidElementId : t.Id;
            v._skala = skala;
            v._nama = NamaUnik(doc, v, nama);
            return doc.Tambah(v);
        }
    }

    /// <summary>Legend view: hanya elemen miliknya (komponen legend, teks, garis detail), bukan model.</summary>
    [Serializable]
    internal sealed class Legenda : View
    {
        internal Legenda() : base(ViewType.Legend) { }
        internal override bool TampilkanModel { get { return false; } }
    }

    public partial class Element
    {
        /// <summary>Label nilai parameter bilangan (mis. arah pandang legend component); null = angkanya.</summary>
        internal virtual string LabelBilangan(DefParam d, int nilai) { return null; }
    }

    /// <summary>
    /// Legend component: gambar 2D satu tipe (pintu, jendela, ...) menurut arah pandangnya. Kotaknya di legend
    /// dihitung dari lebar dan tinggi tipe (Width/Height), Host Length, dan tebal host 200 mm.
    /// </summary>
    [Serializable]
    internal sealed class KomponenLegenda : Element
    {
        internal const int DENAH = -8, DEPAN = -7, BELAKANG = -6, KIRI = -5, KANAN = -4;
        const double TEBAL_HOST = 200 / 304.8;
        static readonly string[] LABEL = { "Floor Plan", "Elevation: Front", "Elevation: Back", "Elevation: Left", "Elevation: Right" };

        ElementId _komponen = ElementId.InvalidElementId;
        int _arah = DEPAN;

        KomponenLegenda()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_LegendComponents);
            DeklarasiTurunan(BuiltInParameter.LEGEND_COMPONENT, StorageType.ElementId, null, false);
            DeklarasiTurunan(BuiltInParameter.LEGEND_COMPONENT_VIEW, StorageType.Integer, SpecTypeId.Int.Integer, false);
            Deklarasi(BuiltInParameter.LEGEND_COMPONENT_LENGTH, StorageType.Double, SpecTypeId.Length, 0.0);
        }

        internal static KomponenLegenda Buat(Document doc, View legend, ElementType tipe, XYZ titik)
        {
            if (legend == null || legend.ViewType != ViewType.Legend)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Legend components can only be placed in legend views.");
            if (!BolehTipe(tipe)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type cannot be shown as a legend component.");
            KomponenLegenda k = new KomponenLegenda { _komponen = tipe.Id };
            k._tampilanId = legend.Id;
            k._lokasi = new LocationPoint(new XYZ(titik.X, titik.Y, 0));
            k.SetNilaiParam(BuiltInParameter.LEGEND_COMPONENT_LENGTH, Ukuran(tipe, "Width", BuiltInParameter.DOOR_WIDTH, 900));
            return doc.Tambah(k);
        }

        static bool BolehTipe(ElementType t)
        {
            return t != null && !(t is ViewFamilyType) && t.Category != null && t.Category.CategoryType == CategoryType.Model;
        }

        internal override object BacaTurunan(DefParam d)
        {
            if (d.Bawaan == BuiltInParameter.LEGEND_COMPONENT) return _komponen;
            if (d.Bawaan == BuiltInParameter.LEGEND_COMPONENT_VIEW) return _arah;
            return base.BacaTurunan(d);
        }

        internal override void TulisTurunan(DefParam d, object nilai)
        {
            if (d.Bawaan == BuiltInParameter.LEGEND_COMPONENT)
            {
                ElementType t = _dok.GetElement(nilai as ElementId ?? ElementId.InvalidElementId) as ElementType;
                if (!BolehTipe(t)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type cannot be shown as a legend component.");
                _komponen = t.Id;
                return;
            }
            if (d.Bawaan == BuiltInParameter.LEGEND_COMPONENT_VIEW)
            {
                int v = (int)nilai;
                if (v < DENAH || v > KANAN) throw new Autodesk.Revit.Exceptions.ArgumentException("The view direction is not valid for this component.");
                _arah = v;
                return;
            }
            base.TulisTurunan(d, nilai);
        }

        internal override string LabelBilangan(DefParam d, int nilai)
        {
            if (d.Bawaan != BuiltInParameter.LEGEND_COMPONENT_VIEW || nilai < DENAH || nilai > KANAN) return null;
            return LABEL[nilai - DENAH];
        }

        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == _komponen; }

        static double Ukuran(Element t, string nama, BuiltInParameter bip, double bawaanMm)
        {
            Parameter p = t == null ? null : (t.get_Parameter(bip) ?? t.LookupParameter(nama));
            return p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0 ? p.AsDouble() : bawaanMm / 304.8;
        }

        internal override BoundingBoxXYZ Kotak(View view)
        {
            Element t = _dok == null ? null : _dok.GetElement(_komponen);
            double lebar = Ukuran(t, "Width", BuiltInParameter.DOOR_WIDTH, 900), tinggi = Ukuran(t, "Height", BuiltInParameter.DOOR_HEIGHT, 2100);
            double host = NilaiParam(BuiltInParameter.LEGEND_COMPONENT_LENGTH) is double h && h > 0 ? h : lebar;
            double w, v;
            if (_arah == DENAH) { w = Math.Max(host, lebar); v = TEBAL_HOST + lebar; }
            else if (_arah == KIRI || _arah == KANAN) { w = TEBAL_HOST; v = tinggi; }
            else { w = Math.Max(host, lebar); v = tinggi; }
            XYZ p = ((LocationPoint)_lokasi).Point;
            return new BoundingBoxXYZ { Min = new XYZ(p.X - w / 2, p.Y - v / 2, 0), Max = new XYZ(p.X + w / 2, p.Y + v / 2, 0) };
        }

        internal override IEnumerable<GeometryObject> AmbilGeometri(Options options)
        {
            BoundingBoxXYZ b = Kotak(null);
            XYZ a = b.Min, c = b.Max, p = new XYZ(c.X, a.Y, 0), q = new XYZ(a.X, c.Y, 0);
            return new GeometryObject[] { Line.CreateBound(a, p), Line.CreateBound(p, c), Line.CreateBound(c, q), Line.CreateBound(q, a) };
        }
    }

    public partial class KeyBasedTreeEntry
    {
        internal KeyBasedTreeEntry(string key, string parent) { Key = key; ParentKey = parent ?? ""; }
        public string Key { get; private set; }
        public string ParentKey { get; private set; }
    }

    public partial class KeynoteEntry : KeyBasedTreeEntry
    {
        internal KeynoteEntry(string key, string text, string parent) : base(key, parent) { KeynoteText = text ?? ""; }
        public string KeynoteText { get; private set; }
    }

    public partial class KeyBasedTreeEntries : IEnumerable<KeyBasedTreeEntry>
    {
        readonly List<KeyBasedTreeEntry> _isi;
        internal KeyBasedTreeEntries(List<KeyBasedTreeEntry> isi) { _isi = isi; }
        public int Count { get { return _isi.Count; } }
        public IEnumerator<KeyBasedTreeEntry> GetEnumerator() { return _isi.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _isi.GetEnumerator(); }
    }

    /// <summary>Tabel keynote proyek: baris berkas keynote yang dimuat (tersimpan di data dokumen).</summary>
    public partial class KeynoteTable
    {
        const string KUNCI = "KeynoteTable";
        readonly Document _dok;
        KeynoteTable(Document dok) { _dok = dok; }

        /// <summary>
        /// Each call makes a new wrapper with no element behind it, so two calls give different
        /// objects. Revit returns the document's single keynote table element.
        /// </summary>
        public static KeynoteTable GetKeynoteTable(Document doc)
        {
            if (doc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("doc");
            return new KeynoteTable(doc);
        }

        public KeyBasedTreeEntries GetKeyBasedTreeEntries()
        {
            object o;
            var baris = _dok.Lain.TryGetValue(KUNCI, out o) ? (List<string[]>)o : new List<string[]>();
            return new KeyBasedTreeEntries(baris.Select(b => (KeyBasedTreeEntry)new KeynoteEntry(b[0], b[1], b[2])).ToList());
        }

        /// <summary>Isi berkas keynote: baris "nomor TAB teks [TAB induk]"; baris kosong dan komentar (#) dilewati.</summary>
        internal static void Muat(Document doc, string isiBerkas)
        {
            doc.PastikanBisaUbah();
            var baris = new List<string[]>();
            foreach (string b in (isiBerkas ?? "").Split('\n'))
            {
                string s = b.TrimEnd('\r');
                if (s.Trim().Length == 0 || s.TrimStart().StartsWith("#")) continue;
                string[] k = s.Split('\t');
                baris.Add(new[] { k[0].Trim(), k.Length > 1 ? k[1].Trim() : "", k.Length > 2 ? k[2].Trim() : "" });
            }
            doc.Lain[KUNCI] = baris;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        /// <summary>Batas view tanpa crop box (legend, drafting) di kertas: luas elemen miliknya dibagi skala.</summary>
        BoundingBoxUV BatasIsi()
        {
            if (_dok == null) return new BoundingBoxUV(0, 0, 0, 0);
            List<XYZ> titik = new List<XYZ>();
            foreach (Element e in _dok.Semua)
            {
                if (e.OwnerViewId != Id) continue;
                BoundingBoxXYZ b = e.get_BoundingBox(this);
                if (b != null) { titik.Add(b.Min); titik.Add(b.Max); }
            }
            if (titik.Count == 0) return new BoundingBoxUV(0, 0, 0, 0);
            double s = _skala;
            return new BoundingBoxUV(titik.Min(p => p.X) / s, titik.Min(p => p.Y) / s, titik.Max(p => p.X) / s, titik.Max(p => p.Y) / s);
        }
    }
}
