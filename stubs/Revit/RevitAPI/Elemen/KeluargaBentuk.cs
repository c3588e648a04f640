// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Yang dipakai pembuat family dari barang import (Converter 3D):
// - acuan instance family: bidang acuan (parameter "Is Reference", ELEM_REFERENCE_NAME) dan garis acuan
//   (ModelCurve.ChangeToReferenceLine, parameter "Is Reference" -1004001) di dokumen family menjadi Reference pada
//   instance-nya (FamilyInstance.GetReferences), dibaca dari isi family yang dimuat;
// - subkategori bentuk family (GenericForm.Subcategory: gaya grafis geometrinya ikut), nama DirectShape,
//   kategori yang terpotong bidang potong denah (Category.IsCuttable) dan parameter family "Enable Cutting in
//   Views" (-1013442) untuk kategori itu;
// - profil swept blend dan peta sambungan titiknya, aplikasi (ShortCurveTolerance, VertexIndexPair),
//   SaveOptions, status pinjam worksharing, komponen adaptif.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Imitates the parts of the Revit API that a family builder for imported geometry calls.
    /// Reference planes and reference lines in a family document carry an integer "Is Reference"
    /// value. When the family is loaded, Family.Acuan reads those values back from the saved family
    /// content, and FamilyInstance.GetReferences filters them by type. Other members cover form
    /// subcategories, swept blend profiles and vertex maps, curve loop offset and thicken,
    /// tessellated build issues, category cutting, and worksharing and adaptive-component helpers.
    /// </summary>
    public enum FamilyInstanceReferenceType
    {
        Left = 0, CenterLeftRight = 1, Right = 2, Front = 3, CenterFrontBack = 4, Back = 5, Bottom = 6,
        CenterElevation = 7, Top = 8, NotAReference = 12, StrongReference = 13, WeakReference = 14
    }

    /// <summary>Nama nilai "Is Reference" seperti yang ditampilkan Revit.</summary>
    internal static class AcuanFamily
    {
        internal const int IS_REFERENCE_GARIS = -1004001;

        internal static string Label(int nilai)
        {
            switch (nilai)
            {
                case 0: return "Left";
                case 1: return "Center (Left/Right)";
                case 2: return "Right";
                case 3: return "Front";
                case 4: return "Center (Front/Back)";
                case 5: return "Back";
                case 6: return "Bottom";
                case 7: return "Center (Elevation)";
                case 8: return "Top";
                case 12: return "Not a Reference";
                case 13: return "Strong Reference";
                case 14: return "Weak Reference";
            }
            return null;
        }
    }

    public partial class ReferencePlane
    {
        internal override string LabelBilangan(DefParam d, int nilai)
        {
            return d.Bawaan == BuiltInParameter.ELEM_REFERENCE_NAME ? AcuanFamily.Label(nilai) : base.LabelBilangan(d, nilai);
        }
    }

    public partial class ModelCurve
    {
        internal bool _garisAcuan;

        public bool IsReferenceLine { get { return _garisAcuan; } }

        /// <summary>Jadi garis acuan (hanya di dokumen family): mendapat parameter "Is Reference", awalnya Weak Reference.</summary>
        public void ChangeToReferenceLine()
        {
            Sah();
            if (!_dok.IsFamilyDocument)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only model curves in a family document can become reference lines.");
            if (_garisAcuan) return;
            _dok.Ubah(this);
            _garisAcuan = true;
            Deklarasi((BuiltInParameter)AcuanFamily.IS_REFERENCE_GARIS, StorageType.Integer, SpecTypeId.Int.Integer, (int)FamilyInstanceReferenceType.WeakReference);
        }

        internal override string LabelBilangan(DefParam d, int nilai)
        {
            return (int)d.Bawaan == AcuanFamily.IS_REFERENCE_GARIS ? AcuanFamily.Label(nilai) : base.LabelBilangan(d, nilai);
        }
    }

    public partial class Family
    {
        // Acuan di isi family (jenisnya dan id elemennya di dokumen family), dibaca sekali per isi yang dimuat.
        [NonSerialized] private byte[] _acuanDari;
        [NonSerialized] private List<KeyValuePair<int, long>> _acuan;

        internal List<KeyValuePair<int, long>> Acuan()
        {
            if (_berkas == null) return new List<KeyValuePair<int, long>>();
            if (_acuan != null && ReferenceEquals(_acuanDari, _berkas)) return _acuan;
            var hasil = new List<KeyValuePair<int, long>>();
            var berkas = Document.Deserialisasi(_berkas) as BerkasDokumen;
            if (berkas != null)
                foreach (Element e in berkas.Elemen)
                {
                    object v = null;
                    if (e is ReferencePlane) v = e.NilaiParam(BuiltInParameter.ELEM_REFERENCE_NAME);
                    else if (e is ModelCurve && ((ModelCurve)e)._garisAcuan) v = e.NilaiParam((BuiltInParameter)AcuanFamily.IS_REFERENCE_GARIS);
                    if (v is int) hasil.Add(new KeyValuePair<int, long>((int)v, e.Id.Value));
                }
            _acuanDari = _berkas;
            _acuan = hasil;
            return hasil;
        }
    }

    public partial class FamilyInstance
    {
        /// <summary>Rujukan instance ke bidang/garis acuan family berjenis itu (daftar kosong bila tidak ada).</summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            if (!Enum.IsDefined(typeof(FamilyInstanceReferenceType), referenceType))
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("referenceType", "The value is not a member of the enumeration.");
            var hasil = new List<Reference>();
            FamilySymbol s = Symbol;
            Family f = s == null ? null : s.Family;
            if (f == null || referenceType == FamilyInstanceReferenceType.NotAReference) return hasil;
            foreach (var a in f.Acuan())
                if (a.Key == (int)referenceType)
                    hasil.Add(new Reference(Id, "acuan:" + a.Value, ElementReferenceType.REFERENCE_TYPE_SURFACE));
            return hasil;
        }
    }

    public partial class GenericForm
    {
        internal long _subkategori = -1;

        /// <summary>Subkategori bentuk (anak kategori family); geometrinya ikut gaya grafis proyeksi subkategori itu.</summary>
        public Category Subcategory
        {
            get { return _subkategori < 0 || _dok == null ? null : Category.GetCategory(_dok, new ElementId(_subkategori)); }
            set
            {
                Sah();
                if (value != null)
                {
                    Category induk = value.Parent;
                    if (induk == null || induk.Id != _dok.KategoriKeluarga)
                        throw new Autodesk.Revit.Exceptions.ArgumentException("The subcategory does not belong to the family category.");
                }
                _dok.Ubah(this);
                _subkategori = value == null ? -1 : value.Id.Value;
                GraphicsStyle g = value == null ? null : value.GetGraphicsStyle(GraphicsStyleType.Projection);
                foreach (GeometryObject o in _geometri) o.GraphicsStyleId = g == null ? ElementId.InvalidElementId : g.Id;
            }
        }
    }

    public partial class SweptBlend
    {
        internal CurveLoop _profilBawah, _profilAtas;
        internal List<int[]> _sambungan = new List<int[]>();

        public CurveArrArray BottomProfile { get { return Larik(_profilBawah); } }
        public CurveArrArray TopProfile { get { return Larik(_profilAtas); } }

        private static CurveArrArray Larik(CurveLoop l)
        {
            var a = new CurveArrArray();
            var c = new CurveArray();
            if (l != null) foreach (Curve k in l) c.Append(k.Clone());
            a.Append(c);
            return a;
        }

        /// <summary>Peta sambungan titik profil bawah ke atas: tiap pasangan menunjuk titik yang ada di kedua profil.</summary>
        public void SetVertexConnectionMap(VertexIndexPairArray vertexMap)
        {
            if (vertexMap == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("vertexMap");
            Sah();
            int nBawah = _profilBawah == null ? 0 : _profilBawah.Count(), nAtas = _profilAtas == null ? 0 : _profilAtas.Count();
            var baru = new List<int[]>();
            foreach (VertexIndexPair p in vertexMap)
            {
                if (p.Bottom < 0 || p.Bottom >= nBawah || p.Top < 0 || p.Top >= nAtas)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex index pair refers to a vertex that is not in the profiles.");
                baru.Add(new[] { p.Bottom, p.Top });
            }
            _dok.Ubah(this);
            _sambungan = baru;
        }
    }

    public partial class DirectShape
    {
        public void SetName(string name)
        {
            Sah();
            _dok.Ubah(this);
            _nama = name ?? "";
        }
    }

    public partial class Category
    {
        private static readonly BuiltInCategory[] Terpotong =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Columns, BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Mass, BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_Stairs, BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Toposolid, BuiltInCategory.OST_Roads,
        };

        /// <summary>Elemen kategori ini terpotong bidang potong denah (subkategori ikut induknya).</summary>
        public bool IsCuttable
        {
            get
            {
                Category k = Parent ?? this;
                return k._jenis == CategoryType.Model && Terpotong.Contains(k._bic);
            }
        }
    }

    public partial class Document
    {
        /// <summary>Parameter family pemilik untuk kategori yang terpotong denah: "Enable Cutting in Views".</summary>
        internal const int POTONG_DI_VIEW = -1013442;

        internal void PastikanParamPotong()
        {
            Family f = OwnerFamily;
            if (f == null) return;
            Category k = f.FamilyCategory;
            bool perlu = k != null && k.IsCuttable && k.BuiltInCategory != BuiltInCategory.OST_Mass;
            bool ada = f._defParam.Any(d => (int)d.Bawaan == POTONG_DI_VIEW);
            if (perlu && !ada) f.Deklarasi((BuiltInParameter)POTONG_DI_VIEW, StorageType.Integer, SpecTypeId.Boolean.YesNo, 1);
            else if (!perlu && ada) f._defParam.RemoveAll(d => (int)d.Bawaan == POTONG_DI_VIEW);
        }
    }

    public partial class Document
    {
        /// <summary>
        /// Memuat family: subkategori kategori family yang belum ada di dokumen ini ikut dibuat (warna garis, dan
        /// material bernama sama bila ada); yang sudah ada tetap memakai pengaturan dokumen ini, seperti Revit.
        /// </summary>
        internal void MuatSubkategori(Document fd)
        {
            Family f = fd.OwnerFamily;
            Category asal = f == null ? null : f.FamilyCategory;
            Category sini = asal == null ? null : Category.GetCategory(this, asal.Id);
            if (sini == null || !sini.CanAddSubcategory) return;
            foreach (Category sub in asal.SubCategories)
            {
                if (sini.SubCategories.Contains(sub.Name)) continue;
                Category baru = SubkategoriBaru(sini, sub.Name);
                baru._warna = sub._warna;
                Material m = sub.Material;
                Material sama = m == null ? null : Semua.OfType<Material>().FirstOrDefault(x => x.Name == m.Name);
                if (sama != null) baru._materialId = sama.Id;
            }
        }
    }

    public partial class View
    {
        internal bool _imporSembunyi;

        public bool AreImportCategoriesHidden
        {
            get { return _imporSembunyi; }
            set { Sah(); _dok.Ubah(this); _imporSembunyi = value; }
        }
    }

    public partial class CurveArrArray
    {
        [System.Runtime.CompilerServices.IndexerName("Larik")]
        public CurveArray this[int index] { get { return get_Item(index); } }
    }

    public partial class SaveOptions
    {
        public SaveOptions() { }
        /// <summary>Berkas stand-in selalu ditulis utuh dari isinya, jadi tidak ada sisa yang bisa dipadatkan.</summary>
        public bool Compact { get; set; }
    }

    public partial class Document
    {
        public void Save(SaveOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            // The options are ignored here and a plain save follows, so Compact and every other
            // SaveOptions setting has no effect. In Revit those settings change how the file is
            // written.
            Save();
        }
    }

    public enum CheckoutStatus { OwnedByCurrentUser = 0, OwnedByOtherUser = 1, NotOwned = 2 }

    public static partial class WorksharingUtils
    {
        /// <summary>Dokumen stand-in tidak pernah workshared: semua elemennya milik pengguna ini sendiri.</summary>
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (elementId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementId");
            if (document.GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            // In a workshared document this stub always answers NotOwned, whatever the element's
            // actual ownership. Revit reports whether the current user, another user or no one has
            // the element checked out.
            return document.IsWorkshared ? CheckoutStatus.NotOwned : CheckoutStatus.OwnedByCurrentUser;
        }
    }

    public static partial class AdaptiveComponentFamilyUtils
    {
        public static bool IsAdaptiveComponentFamily(Family family)
        {
            if (family == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("family");
            return family.FamilyPlacementType == FamilyPlacementType.Adaptive;
        }
    }

    public static partial class AdaptiveComponentInstanceUtils
    {
        public static FamilyInstance CreateAdaptiveComponentInstance(Document doc, FamilySymbol famSymb)
        {
            if (doc == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("doc");
            if (famSymb == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("famSymb");
            if (famSymb.Family == null || !AdaptiveComponentFamilyUtils.IsAdaptiveComponentFamily(famSymb.Family))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family symbol is not an adaptive component.");
            Autodesk.Revit.Creation.Penempat.Periksa(doc, famSymb);
            return Autodesk.Revit.Creation.Penempat.DiTitik(doc, XYZ.Zero, famSymb, null, null, Structure.StructuralType.NonStructural);
        }
    }

    public partial class VertexIndexPair : APIObject
    {
        internal VertexIndexPair(int top, int bottom) { Top = top; Bottom = bottom; }
        public int Top { get; set; }
        public int Bottom { get; set; }
    }

    public partial class VertexIndexPairArray : APIObject, IEnumerable
    {
        private readonly List<VertexIndexPair> _isi = new List<VertexIndexPair>();
        internal VertexIndexPairArray() { }
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public void Append(VertexIndexPair item) { _isi.Add(item); }
        public VertexIndexPair get_Item(int index) { return _isi[index]; }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }

    public partial class TessellatedShapeBuilderResult
    {
        // Muka tiap himpunan yang dibangun (diisi Build), untuk masalah per himpunan.
        internal List<List<TessellatedFace>> _himpunan = new List<List<TessellatedFace>>();

        public int GetNumberOfFaceSets() { return _himpunan.Count; }

        /// <summary>Masalah muka: gelang kurang dari tiga titik, titik berulang, atau tanpa luas (tidak terpakai).</summary>
        public IList<TessellatedBuildIssue> GetIssuesForFaceSet(int setIndex)
        {
            if (setIndex < 0 || setIndex >= _himpunan.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("setIndex", "There is no face set with this index.");
            var hasil = new List<TessellatedBuildIssue>();
            List<TessellatedFace> muka = _himpunan[setIndex];
            for (int i = 0; i < muka.Count; i++)
                foreach (List<XYZ> l in muka[i].Loop)
                {
                    string sebab = null;
                    if (l.Count < 3) sebab = "Face has fewer than three vertices.";
                    else if (l.Where((p, k) => p.DistanceTo(l[(k + 1) % l.Count]) < 1e-9).Any()) sebab = "Face has coincident vertices.";
                    else if (Geo.Newell(l).GetLength() < 1e-12) sebab = "Face has zero area.";
                    if (sebab == null) continue;
                    hasil.Add(new TessellatedBuildIssue(setIndex, i, sebab));
                    break;
                }
            return hasil;
        }

        public bool HasInvalidData
        {
            get
            {
                for (int i = 0; i < _himpunan.Count; i++) if (GetIssuesForFaceSet(i).Count > 0) return true;
                return false;
            }
        }
    }

    public partial class TessellatedBuildIssue : APIObject
    {
        private readonly string _uraian;
        internal TessellatedBuildIssue(int himpunan, int muka, string uraian) { _uraian = uraian; FaceSetIndex = himpunan; FaceIndex = muka; }
        internal int FaceSetIndex { get; private set; }
        internal int FaceIndex { get; private set; }
        public string GetIssueDescription() { return _uraian; }
        /// <summary>
        /// Every issue is reported as making the data unusable, because this stub returns a fixed
        /// true. Revit decides this per issue.
        /// </summary>
        public bool MakesDataUnusable() { return true; }
    }

    public partial class TessellatedShapeBuilder
    {
        /// <summary>Pasangan yang sah: Solid-Abort, AnyGeometry-Mesh/Abort, Mesh-Salvage.</summary>
        public bool AreTargetAndFallbackCompatible(TessellatedShapeBuilderTarget target, TessellatedShapeBuilderFallback fallback)
        {
            switch (target)
            {
                case TessellatedShapeBuilderTarget.Solid: return fallback == TessellatedShapeBuilderFallback.Abort;
                case TessellatedShapeBuilderTarget.AnyGeometry: return fallback == TessellatedShapeBuilderFallback.Mesh || fallback == TessellatedShapeBuilderFallback.Abort;
                default: return fallback == TessellatedShapeBuilderFallback.Salvage;
            }
        }
    }

    public partial class CurveLoop
    {
        /// <summary>Loop sejajar sejauh offset ke arah (arah kurva x normal); sudut disambung di titik potong garis sejajarnya.</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            if (original == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("original");
            if (normal == null || normal.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The normal must not be zero.");
            XYZ n = normal.Normalize();
            List<Curve> k = original.ToList();
            if (k.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve loop is empty.");
            bool tutup = !original.IsOpen();
            var geser = k.Select(c => Sejajar(c, offsetDist, n)).ToList();
            var titik = new List<XYZ>();
            for (int i = 0; i < geser.Count; i++)
            {
                if (i == 0 && !tutup) { titik.Add(geser[0][0]); continue; }
                int sebelum = (i + geser.Count - 1) % geser.Count;
                titik.Add(Temu(geser[sebelum][0], geser[sebelum][1], geser[i][0], geser[i][1], n) ?? geser[i][0]);
            }
            if (!tutup) titik.Add(geser[geser.Count - 1][1]);
            var hasil = new CurveLoop();
            int ruas = tutup ? titik.Count : titik.Count - 1;
            // Every output segment is a straight line between joined corner points, so an arc or
            // spline in the original loop becomes a single chord. Revit's CreateViaOffset keeps
            // the original curve types.
            for (int i = 0; i < ruas; i++) hasil.Append(Line.CreateBound(titik[i], titik[(i + 1) % titik.Count]));
            return hasil;
        }

        /// <summary>Loop tertutup selebar thickness di sekeliling loop terbuka (setengah ke tiap sisi).</summary>
        public static CurveLoop CreateViaThicken(CurveLoop pCurveLoop, double thickness, XYZ normal)
        {
            if (pCurveLoop == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("pCurveLoop");
            if (!pCurveLoop.IsOpen()) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve loop must be open.");
            if (thickness <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The thickness must be positive.");
            List<XYZ> kiri = CreateViaOffset(pCurveLoop, thickness / 2, normal).Select(c => c.GetEndPoint(0)).ToList();
            kiri.Add(CreateViaOffset(pCurveLoop, thickness / 2, normal).Last().GetEndPoint(1));
            List<XYZ> kanan = CreateViaOffset(pCurveLoop, -thickness / 2, normal).Select(c => c.GetEndPoint(0)).ToList();
            kanan.Add(CreateViaOffset(pCurveLoop, -thickness / 2, normal).Last().GetEndPoint(1));
            kanan.Reverse();
            List<XYZ> semua = kiri.Concat(kanan).ToList();
            var hasil = new CurveLoop();
            // This stub also builds the thickened outline only from straight lines through the
            // offset endpoints. Curved segments therefore come back as chords, unlike Revit, which
            // offsets the curves themselves.
            for (int i = 0; i < semua.Count; i++) hasil.Append(Line.CreateBound(semua[i], semua[(i + 1) % semua.Count]));
            return hasil;
        }

        private static XYZ[] Sejajar(Curve c, double d, XYZ n)
        {
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            XYZ arah = (b - a).GetLength() > 1e-12 ? (b - a).Normalize() : c.ComputeDerivatives(0, true).BasisX.Normalize();
            XYZ g = arah.CrossProduct(n).Normalize() * d;
            return new[] { a + g, b + g };
        }

        private static XYZ Temu(XYZ a0, XYZ a1, XYZ b0, XYZ b1, XYZ n)
        {
            XYZ u = a1 - a0, v = b1 - b0, w = b0 - a0;
            double sil = u.CrossProduct(v).DotProduct(n);
            if (Math.Abs(sil) < 1e-12 * Math.Max(1e-12, u.GetLength() * v.GetLength())) return null;
            double t = w.CrossProduct(v).DotProduct(n) / sil;
            return a0 + u * t;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Kurva lebih pendek dari ini ditolak Revit (kaki).</summary>
        public double ShortCurveTolerance { get { return 0.00256026455729167; } }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        public Autodesk.Revit.DB.VertexIndexPair NewVertexIndexPair(int top, int bottom) { return new Autodesk.Revit.DB.VertexIndexPair(top, bottom); }
        public Autodesk.Revit.DB.VertexIndexPairArray NewVertexIndexPairArray() { return new Autodesk.Revit.DB.VertexIndexPairArray(); }
    }
}
