// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// DirectShape (geometri yang diberikan pembuatnya), Opening (lubang pada host), ImportInstance / CADLinkType
// (isi CAD yang diimpor atau di-link) dan RevitLinkInstance / RevitLinkType (dokumen lain yang di-link).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Bentuk langsung: kategori model apa pun, geometri dari pembuatnya.</summary>
    [Serializable]
    public partial class DirectShape : Element
    {
        internal DirectShape()
        {
            Deklarasi(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, SpecTypeId.String.Text, "");
            Deklarasi(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, SpecTypeId.String.Text, "");
        }

        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        /// <summary>Kategori model tingkat atas (bukan anotasi, bukan subkategori).</summary>
        public static bool IsValidCategoryId(ElementId categoryId, Document document)
        {
            if (categoryId == null || document == null) return false;
            Category c = Category.GetCategory(document, categoryId);
            return c != null && c.Parent == null && c.CategoryType == CategoryType.Model;
        }

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (!IsValidCategoryId(categoryId, document))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category is not valid for a DirectShape.");
            return document.Tambah(new DirectShape { _kategoriId = categoryId, _nama = "" });
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Sah();
            _dok.Ubah(this);
            _geometri = Periksa(shape);
        }

        public void AppendShape(IList<GeometryObject> shape)
        {
            Sah();
            _dok.Ubah(this);
            _geometri.AddRange(Periksa(shape));
        }

        public bool IsValidShape(IList<GeometryObject> shape)
        {
            return shape != null && shape.All(o => o is Solid || o is Mesh || o is Curve || o is Point || o is PolyLine || o is GeometryInstance);
        }

        private List<GeometryObject> Periksa(IList<GeometryObject> shape)
        {
            if (shape == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("shape");
            if (!IsValidShape(shape)) throw new Autodesk.Revit.Exceptions.ArgumentException("The shape contains unsupported geometry.");
            return shape.ToList();
        }

        internal override List<Solid> SolidDasar() { return _geometri.OfType<Solid>().ToList(); }
    }

    /// <summary>Lubang pada dinding (persegi di bidang dinding) atau pada pelat (profil tegak).</summary>
    [Serializable]
    public partial class Opening : Element
    {
        internal List<Curve> _batas = new List<Curve>();
        internal bool _persegi;

        /// <summary>
        /// Every opening here gets the Generic Models category, whereas Revit files wall and floor
        /// openings under their own opening categories.
        /// </summary>
        internal Opening() { _kategoriId = new ElementId(BuiltInCategory.OST_GenericModel); }

        public Element Host { get { return _dok == null ? null : _dok.GetElement(_indukId); } }
        public bool IsRectBoundary { get { return _persegi; } }

        public CurveArray BoundaryCurves
        {
            get
            {
                var a = new CurveArray();
                foreach (Curve c in _batas) a.Append(c.Clone());
                return a;
            }
        }

        public IList<XYZ> BoundaryRect
        {
            get
            {
                if (!_persegi) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The opening is not rectangular.");
                return new List<XYZ> { _batas[0].GetEndPoint(0), _batas[1].GetEndPoint(1) };
            }
        }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _batas = _batas.Select(c => c.CreateTransformed(t)).ToList();
        }

        /// <summary>Solid lubang: profil didorong menembus host (dinding: tegak lurus bidangnya; pelat: tegak).</summary>
        internal Solid Solid()
        {
            Element host = Host;
            if (host == null || _batas.Count == 0) return null;
            var loop = CurveLoop.Create(Bangun.Urut(_batas.Select(c => c.Clone()).ToList()));
            var w = host as Wall;
            if (w != null)
            {
                XYZ n = w.Orientation;
                double tebal = w.Tebal + 2.0;
                var geser = CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(n.Negate() * (tebal / 2)));
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { geser }, n, tebal);
            }
            BoundingBoxXYZ kb = host.get_BoundingBox(null);
            if (kb == null) return null;
            double bawah = kb.Min.Z - 1.0, tinggi = kb.Max.Z - kb.Min.Z + 2.0;
            var datar = CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(new XYZ(0, 0, bawah - loop.First().GetEndPoint(0).Z)));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { datar }, XYZ.BasisZ, tinggi);
        }

        internal void Lubangi(List<Solid> dasar)
        {
            Solid s = Solid();
            if (s == null) return;
            for (int i = dasar.Count - 1; i >= 0; i--)
            {
                Solid sisa = Potongan.Kurangi(dasar[i], new List<Solid> { s });
                if (sisa == null) dasar.RemoveAt(i); else dasar[i] = sisa;
            }
        }

        internal static Opening DiDinding(Document doc, Wall wall, XYZ a, XYZ b)
        {
            if (a == null || b == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(a == null ? "pntStart" : "pntEnd");
            Curve c = wall.Kurva;
            if (!(c is Line)) throw new Autodesk.Revit.Exceptions.ArgumentException("Rectangular openings need a straight wall.");
            XYZ d = ((Line)c).Direction.Normalize();
            XYZ o = c.GetEndPoint(0);
            // Sudut dibawa ke bidang garis lokasi dinding.
            Func<double, double, XYZ> titik = (s, z) => new XYZ(o.X + d.X * s, o.Y + d.Y * s, z);
            double s0 = (a - o).DotProduct(d), s1 = (b - o).DotProduct(d);
            double z0 = Math.Min(a.Z, b.Z), z1 = Math.Max(a.Z, b.Z);
            if (Math.Abs(s1 - s0) < 1e-6 || z1 - z0 < 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The opening rectangle is empty.");
            double sa = Math.Min(s0, s1), sb = Math.Max(s0, s1);
            XYZ p1 = titik(sa, z0), p2 = titik(sb, z0), p3 = titik(sb, z1), p4 = titik(sa, z1);
            var op = new Opening
            {
                _indukId = wall.Id,
                _levelId = wall.LevelId,
                _persegi = true
            };
            op._batas = new List<Curve> { Line.CreateBound(p1, p2), Line.CreateBound(p2, p3), Line.CreateBound(p3, p4), Line.CreateBound(p4, p1) };
            return doc.Tambah(op);
        }

        internal static Opening DiPelat(Document doc, Element host, CurveArray profil)
        {
            if (profil == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profile");
            var ho = host as HostObject;
            if (ho == null || host is Wall) throw new Autodesk.Revit.Exceptions.ArgumentException("The host must be a floor, roof or ceiling.");
            var k = new List<Curve>();
            foreach (Curve c in profil) k.Add(c.Clone());
            if (k.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            Bangun.Urut(k);
            return doc.Tambah(new Opening { _indukId = host.Id, _levelId = host.LevelId, _batas = k });
        }
    }

    /// <summary>Tipe isi CAD (DWG/DXF...) yang diimpor atau di-link: nama berkasnya dan jalurnya.</summary>
    [Serializable]
    public partial class CADLinkType : ElementType
    {
        internal string _jalur = "";
        internal bool _link;

        internal CADLinkType() { _kategoriId = new ElementId(BuiltInCategory.OST_ImportObjectStyles); }

        internal override string NamaKeluarga() { return "Import Symbol"; }
    }

    /// <summary>Satu instance isi CAD: geometri yang dibaca dari berkasnya, dengan transformasinya.</summary>
    [Serializable]
    public partial class ImportInstance : Instance
    {
        internal Transform _ubahan = Transform.Identity;

        internal ImportInstance() { }

        public bool IsLinked
        {
            get { var t = _dok == null ? null : _dok.GetElement(GetTypeId()) as CADLinkType; return t != null && t._link; }
        }

        internal override Transform Ubahan() { return new Transform(_ubahan); }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _ubahan = t.Multiply(_ubahan);
        }
    }

    /// <summary>Tipe link Revit: berkas dokumen yang di-link.</summary>
    [Serializable]
    public partial class RevitLinkType : ElementType
    {
        internal string _jalur = "";
        [NonSerialized] internal Document _dokumen;

        internal RevitLinkType() { _kategoriId = new ElementId(BuiltInCategory.OST_RvtLinks); }

        internal override string NamaKeluarga() { return "Linked Revit Model"; }

        /// <summary>Dokumen link, dibaca dari berkasnya saat pertama diminta; null kalau berkasnya tidak ada.</summary>
        internal Document Dokumen()
        {
            if (_dokumen != null && _dokumen.IsValidObject) return _dokumen;
            // The link document is loaded from disk on first request whenever the file exists. In
            // Revit, GetLinkDocument gives null for a link that is unloaded, whether or not its
            // file exists.
            if (string.IsNullOrEmpty(_jalur) || !File.Exists(_jalur) || _dok == null) return null;
            _dokumen = Document.Baca(_jalur, _dok.Application);
            _dokumen.SetPath(_jalur);
            _dokumen._tertaut = true;
            _dokumen._hanyaBaca = true;
            return _dokumen;
        }
    }

    /// <summary>Instance link Revit: dokumen link dengan transformasinya.</summary>
    [Serializable]
    public partial class RevitLinkInstance : Instance
    {
        internal Transform _ubahan = Transform.Identity;

        internal RevitLinkInstance() { _kategoriId = new ElementId(BuiltInCategory.OST_RvtLinks); }

        public Document GetLinkDocument()
        {
            var t = _dok == null ? null : _dok.GetElement(GetTypeId()) as RevitLinkType;
            return t == null ? null : t.Dokumen();
        }

        internal override Transform Ubahan() { return new Transform(_ubahan); }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _ubahan = t.Multiply(_ubahan);
        }

        internal override string NamaElemen()
        {
            var t = _dok == null ? null : _dok.GetElement(GetTypeId()) as RevitLinkType;
            return t == null ? base.NamaElemen() : t.Name + " : " + base.NamaElemen();
        }
    }
}
