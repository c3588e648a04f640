// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Curtain system di muka datar: tiap muka satu bidang grid. Bingkai bidang: e1 = arah tepi terpanjang batas
// luarnya (muka hasil potongan miring mendapat bingkai miring, seperti parameterisasi muka di Revit), e2 = n x e1.
// Garis grid 1 (U) searah e1 diputar Grid1Angle, garis grid 2 (V) searah e2 diputar Grid2Angle, berjarak tetap
// menurut tipe, diukur dari titik pertama batas. Garis grid adalah elemen (CurtainGridLine) yang dibuat ulang
// setiap sudutnya berubah; sel panel = batas muka dipotong jalur antara garis-garis berurutan kedua keluarga.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class CurtainSystemType : ElementType
    {
        internal double _jarak1 = 1500 / 304.8, _jarak2 = 1500 / 304.8;

        internal CurtainSystemType() { _kategoriId = new ElementId(BuiltInCategory.OST_CurtaSystem); }

        internal override string NamaKeluarga() { return "Curtain System"; }

        /// <summary>Tipe curtain system (templat): jarak garis grid 1 dan grid 2.</summary>
        internal static CurtainSystemType Buat(Document doc, string nama, double jarak1, double jarak2)
        {
            return doc.Tambah(new CurtainSystemType { _nama = nama, _jarak1 = jarak1, _jarak2 = jarak2 });
        }
    }

    /// <summary>Satu bidang grid: batas muka, bingkai, sudut, dan id garis-garisnya.</summary>
    [Serializable]
    internal sealed class BidangGrid
    {
        internal List<XYZ> Batas;
        internal XYZ Normal, E1;
        internal double Sudut1, Sudut2;
        internal List<long> GarisU = new List<long>(), GarisV = new List<long>();

        internal XYZ E2 { get { return Normal.CrossProduct(E1); } }
        internal XYZ Arah(bool u)
        {
            return u ? E1 * Math.Cos(Sudut1) + E2 * Math.Sin(Sudut1) : E2 * Math.Cos(Sudut2) - E1 * Math.Sin(Sudut2);
        }
        // Arah ukur jarak antargaris keluarga itu (di bidang, tegak lurus garisnya).
        internal XYZ Ukur(bool u) { return Normal.CrossProduct(Arah(u)); }
        internal double Nilai(XYZ p, XYZ arah) { return (p - Batas[0]).DotProduct(arah); }
    }

    [Serializable]
    public partial class CurtainSystem : Element
    {
        internal List<BidangGrid> _bidang = new List<BidangGrid>();

        internal CurtainSystem()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_CurtaSystem);
            Deklarasi(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, SpecTypeId.String.Text, "");
            Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
        }

        public CurtainSystemType CurtainSystemType { get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as CurtainSystemType; } }

        public CurtainGridSet CurtainGrids
        {
            get
            {
                var set = new CurtainGridSet();
                for (int i = 0; i < _bidang.Count; i++) set.Isi.Add(new CurtainGrid { _sistem = this, _i = i });
                return set;
            }
        }

        internal override string NamaElemen()
        {
            CurtainSystemType t = CurtainSystemType;
            return t != null ? t.Name : base.NamaElemen();
        }

        internal static CurtainSystem Buat(Document doc, FaceArray faces, CurtainSystemType tipe)
        {
            if (faces == null || faces.IsEmpty) throw new Autodesk.Revit.Exceptions.ArgumentException("At least one face is required.");
            if (tipe == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curtainSystemType");
            var cs = new CurtainSystem { _tipeId = tipe.Id };
            foreach (Face f in faces)
            {
                PlanarFace pf = f as PlanarFace;
                // Non-planar faces are rejected in this stub, unlike Revit, which can also place
                // curtain systems on curved faces such as those of mass forms.
                if (pf == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Only planar faces can hold a curtain grid in this stand-in.");
                List<XYZ> batas = CurveLoop.Create(f.GetEdgesAsCurveLoops()[0].ToList()).Poligon();
                XYZ e1 = null;
                double terpanjang = 0;
                for (int i = 0; i < batas.Count; i++)
                {
                    XYZ d = batas[(i + 1) % batas.Count] - batas[i];
                    if (d.GetLength() > terpanjang + 1e-9) { terpanjang = d.GetLength(); e1 = d.Normalize(); }
                }
                if (e1 == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The face has no boundary.");
                cs._bidang.Add(new BidangGrid { Batas = batas, Normal = pf.FaceNormal, E1 = e1 });
            }
            doc.Tambah(cs);
            for (int i = 0; i < cs._bidang.Count; i++) cs.BuatGaris(i);
            return cs;
        }

        /// <summary>Garis grid bidang i dibuat ulang menurut sudut dan jarak tipe sekarang.</summary>
        internal void BuatGaris(int i)
        {
            BidangGrid b = _bidang[i];
            var lama = b.GarisU.Concat(b.GarisV).Select(x => new ElementId(x)).Where(x => _dok.GetElement(x) != null).ToList();
            if (lama.Count > 0) _dok.Delete(lama);
            CurtainSystemType t = CurtainSystemType;
            b.GarisU = Garis(b, true, t._jarak1).Select(l => _dok.Tambah(new CurtainGridLine { _sistemId = _id, _kurva = l, _u = true }).Id.Value).ToList();
            b.GarisV = Garis(b, false, t._jarak2).Select(l => _dok.Tambah(new CurtainGridLine { _sistemId = _id, _kurva = l, _u = false }).Id.Value).ToList();
        }

        /// <summary>Garis satu keluarga: tiap kelipatan jarak di dalam batas, dari tepi ke tepi muka.</summary>
        static List<Line> Garis(BidangGrid b, bool u, double jarak)
        {
            var hasil = new List<Line>();
            XYZ d = b.Arah(u), q = b.Ukur(u);
            if (jarak <= 1e-9) return hasil;
            double lo = b.Batas.Min(p => b.Nilai(p, q)), hi = b.Batas.Max(p => b.Nilai(p, q));
            for (long j = (long)Math.Ceiling(lo / jarak + 1e-6); j * jarak < hi - 1e-6; j++)
            {
                double c = j * jarak, t0 = double.MaxValue, t1 = double.MinValue;
                for (int i = 0; i < b.Batas.Count; i++)
                {
                    XYZ a = b.Batas[i], e = b.Batas[(i + 1) % b.Batas.Count];
                    double fa = b.Nilai(a, q) - c, fe = b.Nilai(e, q) - c;
                    if (fa * fe > 0 || Math.Abs(fa - fe) < 1e-12) continue;
                    XYZ p = a + (e - a) * (fa / (fa - fe));
                    double t = b.Nilai(p, d);
                    t0 = Math.Min(t0, t); t1 = Math.Max(t1, t);
                }
                if (t1 - t0 < 1e-6) continue;
                XYZ o = b.Batas[0] + q * c;
                hasil.Add(Line.CreateBound(o + d * t0, o + d * t1));
            }
            return hasil;
        }

        /// <summary>Sel panel: batas muka dipotong jalur antargaris grid 1 dan grid 2.</summary>
        internal List<List<XYZ>> Sel(int i)
        {
            BidangGrid b = _bidang[i];
            var hasil = new List<List<XYZ>>();
            XYZ q1 = b.Ukur(true), q2 = b.Ukur(false);
            List<double> p1 = Potongan(b, true, q1), p2 = Potongan(b, false, q2);
            for (int a = 0; a + 1 < p1.Count; a++)
                for (int c = 0; c + 1 < p2.Count; c++)
                {
                    List<XYZ> s = b.Batas;
                    s = Klip(s, b, q1, p1[a], 1);
                    s = Klip(s, b, q1, p1[a + 1], -1);
                    s = Klip(s, b, q2, p2[c], 1);
                    s = Klip(s, b, q2, p2[c + 1], -1);
                    if (s.Count >= 3 && CurveLoop.Create(Solid.Garis(s)).Newell().GetLength() > 1e-9) hasil.Add(s);
                }
            return hasil;
        }

        List<double> Potongan(BidangGrid b, bool u, XYZ q)
        {
            var nilai = new List<double> { b.Batas.Min(p => b.Nilai(p, q)) };
            foreach (long id in u ? b.GarisU : b.GarisV)
            {
                var g = _dok.Elemen(id) as CurtainGridLine;
                if (g != null) nilai.Add(b.Nilai(g._kurva.GetEndPoint(0), q));
            }
            nilai.Add(b.Batas.Max(p => b.Nilai(p, q)));
            nilai.Sort();
            return nilai;
        }

        /// <summary>Sutherland-Hodgman: bagian poligon dengan tanda * (nilai - batas) >= 0.</summary>
        static List<XYZ> Klip(List<XYZ> poli, BidangGrid b, XYZ q, double batas, int tanda)
        {
            var hasil = new List<XYZ>();
            for (int i = 0; i < poli.Count; i++)
            {
                XYZ a = poli[i], e = poli[(i + 1) % poli.Count];
                double fa = tanda * (b.Nilai(a, q) - batas), fe = tanda * (b.Nilai(e, q) - batas);
                if (fa >= 0) hasil.Add(a);
                if ((fa >= 0) != (fe >= 0) && Math.Abs(fa - fe) > 1e-12) hasil.Add(a + (e - a) * (fa / (fa - fe)));
            }
            return hasil;
        }
    }

    public partial class CurtainGridSet : APIObject, IEnumerable
    {
        internal readonly List<CurtainGrid> Isi = new List<CurtainGrid>();
        public int Size { get { return Isi.Count; } }
        public bool IsEmpty { get { return Isi.Count == 0; } }
        public IEnumerator GetEnumerator() { return Isi.GetEnumerator(); }
    }

    public partial class CurtainGrid
    {
        internal CurtainSystem _sistem;
        internal int _i;

        BidangGrid Bidang
        {
            get
            {
                if (_sistem == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This curtain grid has no grid faces in the stand-in.");
                _sistem.Sah();
                return _sistem._bidang[_i];
            }
        }

        /// <summary>Sudut garis grid 1 terhadap bingkai bidangnya (radian).</summary>
        public double Grid1Angle { get { return Bidang.Sudut1; } set { Sudut(true, value); } }

        /// <summary>Sudut garis grid 2 terhadap bingkai bidangnya (radian).</summary>
        public double Grid2Angle { get { return Bidang.Sudut2; } set { Sudut(false, value); } }

        void Sudut(bool satu, double nilai)
        {
            if (double.IsNaN(nilai) || Math.Abs(nilai) > Math.PI / 2 - 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The grid angle must lie between -90 and 90 degrees.");
            BidangGrid b = Bidang;
            _sistem.Document.Ubah(_sistem);
            if (satu) b.Sudut1 = nilai; else b.Sudut2 = nilai;
            _sistem.BuatGaris(_i);
        }

        public ICollection<ElementId> GetUGridLineIds() { return Bidang.GarisU.Select(x => new ElementId(x)).ToList(); }
        public ICollection<ElementId> GetVGridLineIds() { return Bidang.GarisV.Select(x => new ElementId(x)).ToList(); }

        public ICollection<CurtainCell> GetCurtainCells()
        {
            BidangGrid b = Bidang;
            return _sistem.Sel(_i).Select(s =>
            {
                var ca = new CurveArray();
                foreach (Curve c in Solid.Garis(s)) ca.Append(c);
                var loops = new CurveArrArray();
                loops.Append(ca);
                return new CurtainCell { _loops = loops };
            }).ToList();
        }
    }

    public partial class CurtainCell : APIObject
    {
        internal CurveArrArray _loops;
        public CurveArrArray CurveLoops { get { return _loops; } }
        public CurveArrArray PlanarizedCurveLoops { get { return _loops; } }
    }

    /// <summary>Garis grid curtain system (elemen; ikut terhapus bersama sistemnya).</summary>
    [Serializable]
    public partial class CurtainGridLine : Element
    {
        internal ElementId _sistemId;
        internal Curve _kurva;
        internal bool _u;

        internal CurtainGridLine() { _kategoriId = new ElementId(BuiltInCategory.OST_CurtainGridsSystem); }

        public Curve FullCurve { get { return _kurva.Clone(); } }
        public bool IsUGridLine { get { return _u; } }

        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == _sistemId; }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _kurva = _kurva.CreateTransformed(t);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>Curtain system pada muka-muka datar.</summary>
        public CurtainSystem NewCurtainSystem(FaceArray faces, CurtainSystemType curtainSystemType)
        {
            return CurtainSystem.Buat(_dok, faces, curtainSystemType);
        }
    }
}
