// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Railing: jalur (kurva bersambung di level dasar) dan tipe. Geometrinya dihitung dari tipe tiap kali diminta:
// post di awal, di tiap sambungan segmen dan di akhir jalur, baluster pola di sepanjang tiap segmen (pola
// diulang tiap PatternLength mulai dari awal segmen), masing-masing geometri family balusternya; pegangan atas
// berupa batang 50 x 50 mm setinggi tipe di atas tiap segmen lurus.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>Tipe railing: tinggi pegangan atas, pola baluster dan post.</summary>
    [Serializable]
    public partial class RailingType : ElementType
    {
        internal double _tinggi = 900 / 304.8;
        internal double _panjangPola = 500 / 304.8;
        // Pola: {family baluster, jarak dari baluster sebelumnya}; post: awal, sudut, akhir.
        internal List<KeyValuePair<long, double>> _pola = new List<KeyValuePair<long, double>>();
        internal long[] _post = { -1, -1, -1 };

        internal RailingType() { _kategoriId = new ElementId(BuiltInCategory.OST_StairsRailing); }

        internal override string NamaKeluarga() { return "Railing"; }

        /// <summary>Tipe bawaan templat: satu baluster per pola, tanpa family baluster dan post.</summary>
        internal static RailingType Buat(Document doc, string nama)
        {
            var t = new RailingType { _nama = nama };
            t._pola.Add(new KeyValuePair<long, double>(-1, t._panjangPola / 2));
            return doc.Tambah(t);
        }

        public BalusterPlacement BalusterPlacement { get { return new BalusterPlacement { _tipe = this }; } }

        internal void Tulis(Action ubah)
        {
            Sah();
            _dok.Ubah(this);
            ubah();
        }
    }

    public partial class BalusterPlacement : APIObject
    {
        internal RailingType _tipe;
        public BalusterPattern BalusterPattern { get { return new BalusterPattern { _tipe = _tipe }; } }
        public PostPattern PostPattern { get { return new PostPattern { _tipe = _tipe }; } }
    }

    public partial class BalusterPattern : APIObject
    {
        internal RailingType _tipe;

        public int GetBalusterCount() { return _tipe._pola.Count; }

        public BalusterInfo GetBaluster(int index)
        {
            if (index < 0 || index >= _tipe._pola.Count) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("index", "The index is out of range.");
            return new BalusterInfo { _tipe = _tipe, _pola = index };
        }

        public double PatternLength
        {
            get { return _tipe._panjangPola; }
            set
            {
                if (value <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The pattern length must be positive.");
                _tipe.Tulis(() => _tipe._panjangPola = value);
            }
        }
    }

    public partial class PostPattern : APIObject
    {
        internal RailingType _tipe;
        public BalusterInfo StartPost { get { return new BalusterInfo { _tipe = _tipe, _post = 0 }; } }
        public BalusterInfo CornerPost { get { return new BalusterInfo { _tipe = _tipe, _post = 1 }; } }
        public BalusterInfo EndPost { get { return new BalusterInfo { _tipe = _tipe, _post = 2 }; } }
    }

    /// <summary>Satu baluster pola atau satu post tipe railing; perubahan langsung ke tipenya.</summary>
    public partial class BalusterInfo : APIObject
    {
        internal RailingType _tipe;
        internal int _pola = -1, _post = -1;

        /// <summary>Tipe family baluster (FamilySymbol); InvalidElementId = tidak ada.</summary>
        public ElementId BalusterFamilyId
        {
            get { return new ElementId(_post >= 0 ? _tipe._post[_post] : _tipe._pola[_pola].Key); }
            set
            {
                long v = value == null ? -1 : value.Value;
                if (v >= 0 && !(_tipe.Document.GetElement(value) is FamilySymbol))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a baluster family type.");
                if (_post >= 0) _tipe.Tulis(() => _tipe._post[_post] = v);
                else _tipe.Tulis(() => _tipe._pola[_pola] = new KeyValuePair<long, double>(v, _tipe._pola[_pola].Value));
            }
        }

        /// <summary>Jarak dari baluster sebelumnya dalam pola (post: 0).</summary>
        public double DistanceFromPreviousOrSpace
        {
            get { return _post >= 0 ? 0 : _tipe._pola[_pola].Value; }
            set
            {
                // For a post, this stub always reads 0 and silently ignores any value set, whereas
                // in Revit the same property holds the post's space value.
                if (_post >= 0) return;
                if (value < 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The distance cannot be negative.");
                _tipe.Tulis(() => _tipe._pola[_pola] = new KeyValuePair<long, double>(_tipe._pola[_pola].Key, value));
            }
        }
    }

    /// <summary>Railing: jalur di level dasarnya; geometri baluster dan pegangan dari tipenya.</summary>
    [Serializable]
    public partial class Railing : Element
    {
        internal List<Curve> _jalur = new List<Curve>();

        internal Railing()
        {
            _kategoriId = new ElementId(BuiltInCategory.OST_StairsRailing);
            Deklarasi(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, SpecTypeId.String.Text, "");
            Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
        }

        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (curveLoop == null || !curveLoop.Any()) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve loop is empty.");
            if (!(document.GetElement(railingTypeId) is RailingType)) throw new Autodesk.Revit.Exceptions.ArgumentException("railingTypeId is not a railing type.");
            Level lv = document.GetElement(baseLevelId) as Level;
            if (lv == null) throw new Autodesk.Revit.Exceptions.ArgumentException("baseLevelId is not a level.");
            var r = new Railing { _tipeId = railingTypeId, _levelId = baseLevelId };
            // Jalur diletakkan di ketinggian level dasarnya.
            foreach (Curve c in curveLoop)
                r._jalur.Add(c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, lv.ProjectElevation - c.GetEndPoint(0).Z))));
            return document.Tambah(r);
        }

        public IList<Curve> GetPath() { return _jalur.Select(c => c.Clone()).ToList(); }

        public RailingType RailingType { get { return _dok == null ? null : _dok.GetElement(GetTypeId()) as RailingType; } }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _jalur = _jalur.Select(c => c.CreateTransformed(t)).ToList();
        }

        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id) || id == _levelId; }

        internal override string NamaElemen()
        {
            RailingType t = RailingType;
            return t != null ? t.Name : base.NamaElemen();
        }

        internal override IEnumerable<GeometryObject> AmbilGeometri(Options options)
        {
            var hasil = new List<GeometryObject>();
            RailingType t = RailingType;
            if (t == null || _jalur.Count == 0) return hasil;
            int n = _jalur.Count;
            Pasang(hasil, t._post[0], _jalur[0].GetEndPoint(0), Arah(_jalur[0], 0));
            for (int i = 0; i + 1 < n; i++) Pasang(hasil, t._post[1], _jalur[i].GetEndPoint(1), Arah(_jalur[i + 1], 0));
            Pasang(hasil, t._post[2], _jalur[n - 1].GetEndPoint(1), Arah(_jalur[n - 1], 1));
            foreach (Curve c in _jalur)
            {
                double L = c.Length;
                if (t._panjangPola > 1e-9)
                    for (double mulai = 0; mulai < L; mulai += t._panjangPola)
                    {
                        double s = mulai;
                        foreach (KeyValuePair<long, double> b in t._pola)
                        {
                            s += b.Value;
                            if (s > 1e-6 && s < L - 1e-6) Pasang(hasil, b.Key, c.Evaluate(s / L, true), Arah(c, s / L));
                        }
                    }
                Solid pegangan = Pegangan(c, t._tinggi);
                if (pegangan != null) hasil.Add(pegangan);
            }
            return hasil;
        }

        static XYZ Arah(Curve c, double u) { return c.ComputeDerivatives(u, true).BasisX.Normalize(); }

        /// <summary>Geometri family baluster di titik itu, menghadap arah jalur.</summary>
        void Pasang(List<GeometryObject> hasil, long simbol, XYZ titik, XYZ arah)
        {
            FamilySymbol s = simbol < 0 ? null : _dok.Elemen(simbol) as FamilySymbol;
            Family f = s == null ? null : s.Family;
            if (f == null || f._padat.Count == 0) return;
            Transform t = Transform.CreateRotation(XYZ.BasisZ, Math.Atan2(arah.Y, arah.X));
            t.Origin = titik;
            hasil.Add(new GeometryInstance(new GeometryElement(f._padat), t, s.Id));
        }

        /// <summary>Pegangan atas 50 x 50 mm di atas segmen lurus.</summary>
        static Solid Pegangan(Curve c, double tinggi)
        {
            Line l = c as Line;
            if (l == null || l.Length < 1e-6) return null;
            const double h = 25 / 304.8;
            XYZ d = l.Direction, samping = XYZ.BasisZ.CrossProduct(d).Normalize(), a = l.GetEndPoint(0);
            XYZ atas = XYZ.BasisZ * tinggi;
            var p = new[] { a + atas - samping * h - XYZ.BasisZ * h, a + atas + samping * h - XYZ.BasisZ * h, a + atas + samping * h + XYZ.BasisZ * h, a + atas - samping * h + XYZ.BasisZ * h };
            var loop = new CurveLoop();
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, d, l.Length);
        }
    }
}
