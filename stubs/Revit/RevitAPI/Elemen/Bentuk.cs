// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Bentuk di dokumen family (extrusion, blend, revolution, sweep, swept blend, loft, free form) memegang solid
// yang dibangun GeometryCreationUtilities dari profilnya. Void (IsSolid = false) yang tidak dipakai potongan
// atau combination menjadi void family yang memotong host saat family-nya dimuat (Family._rongga).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ProfilePlaneLocation { Start = 0, Middle = 1, End = 2 }

    public enum CutFailureReason
    {
        CutAllowed = 0, OppositeCutExists = 1, CutAlreadyExists = 2, ElementCannotBeCut = 3, CuttingElementCannotCut = 4,
        CutWouldCreateCircularDependency = 5, NotInSameDocument = 6, ElementsDoNotIntersect = 7, CutNotAllowed = 8
    }

    /// <summary>Bidang acuan: garis dari ujung gelembung ke ujung bebas, tegak lurus arah potong.</summary>
    [Serializable]
    public partial class ReferencePlane : Element
    {
        internal XYZ _gelembung, _bebas, _potong;

        internal ReferencePlane() { Deklarasi(BuiltInParameter.ELEM_REFERENCE_NAME, StorageType.Integer, SpecTypeId.Int.Integer, (int)FamilyInstanceReferenceType.WeakReference); }

        public XYZ BubbleEnd { get { return _gelembung; } }
        public XYZ FreeEnd { get { return _bebas; } }
        public XYZ Direction { get { return (_bebas - _gelembung).Normalize(); } }
        public XYZ Normal { get { return Direction.CrossProduct(_potong).Normalize(); } }

        public Plane GetPlane() { return Plane.CreateByOriginAndBasis(_gelembung, Direction, _potong.Normalize()); }

        internal override void Pindahkan(Transform t)
        {
            base.Pindahkan(t);
            _gelembung = t.OfPoint(_gelembung);
            _bebas = t.OfPoint(_bebas);
            _potong = t.OfVector(_potong);
        }

        /// <summary>
        /// This stub accepts the view argument but never reads it, so the new plane is bound to no
        /// view; Revit uses that argument for the view the reference plane is created in.
        /// </summary>
        internal static ReferencePlane Buat(Document doc, XYZ gelembung, XYZ bebas, XYZ potong, View view)
        {
            if (gelembung == null || bebas == null || potong == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("bubbleEnd");
            XYZ arah = bebas - gelembung;
            if (arah.GetLength() < 1e-9 || arah.Normalize().CrossProduct(potong).GetLength() < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The cut vector must not be parallel to the plane line.");
            var rp = new ReferencePlane { _gelembung = gelembung, _bebas = bebas, _potong = potong, _nama = "" };
            return doc.Tambah(rp);
        }
    }

    /// <summary>Elemen yang bisa digabung (combination) atau dipotong padat.</summary>
    [Serializable]
    public abstract partial class CombinableElement : Element
    {
        internal long _kombinasi = -1;

        internal CombinableElement() { }

        public GeomCombinationSet Combinations
        {
            get
            {
                var s = new GeomCombinationSet();
                var g = _kombinasi < 0 || _dok == null ? null : _dok.Elemen(_kombinasi) as GeomCombination;
                if (g != null) s.Insert(g);
                return s;
            }
        }
    }

    /// <summary>Bentuk family: solid atau void.</summary>
    [Serializable]
    public abstract partial class GenericForm : CombinableElement
    {
        internal bool _padat = true;
        internal bool _tampak = true;

        internal GenericForm() { Deklarasi(BuiltInParameter.MATERIAL_ID_PARAM, StorageType.ElementId, SpecTypeId.Reference.Material, ElementId.InvalidElementId); }

        public bool IsSolid
        {
            get { return _padat; }
            set
            {
                Sah();
                _dok.Ubah(this);
                _padat = value;
            }
        }

        public bool Visible
        {
            get { return _tampak; }
            set { Sah(); _dok.Ubah(this); _tampak = value; }
        }

        internal override List<Solid> SolidDasar() { return _geometri.OfType<Solid>().ToList(); }

        /// <summary>Bentuk anggota combination tidak punya geometri sendiri; selain itu solidnya dikurangi pemotongnya.</summary>
        internal override IEnumerable<GeometryObject> AmbilGeometri(Options options)
        {
            if (_kombinasi >= 0 && _dok != null && _dok.Elemen(_kombinasi) != null) return new List<GeometryObject>();
            return Potongan.Terapkan(this, SolidDasar());
        }

        /// <summary>Bentuk baru di dokumen family; solid kosong berarti profilnya tidak sah.</summary>
        internal static T Buat<T>(Document doc, T bentuk, bool padat, Solid s) where T : GenericForm
        {
            if (!doc.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Forms can only be created in a family document.");
            if (s == null || s.Volume <= 1e-12)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The form could not be created from the given profile.");
            bentuk._padat = padat;
            bentuk._kategoriId = doc.KategoriKeluarga;
            bentuk._geometri = new List<GeometryObject> { s };
            bentuk._nama = typeof(T).Name;
            return doc.Tambah(bentuk);
        }
    }

    [Serializable]
    public partial class Extrusion : GenericForm
    {
        internal double _awal, _akhir;
        internal Extrusion() { }
        public double StartOffset { get { return _awal; } }
        public double EndOffset { get { return _akhir; } }
    }

    [Serializable]
    public partial class Blend : GenericForm
    {
        internal Blend() { }
    }

    [Serializable]
    public partial class Revolution : GenericForm
    {
        internal double _sudutAwal, _sudutAkhir;
        internal Revolution() { }
        public double StartAngle { get { return _sudutAwal; } }
        public double EndAngle { get { return _sudutAkhir; } }
    }

    [Serializable]
    public partial class Sweep : GenericForm
    {
        internal Sweep() { }
    }

    [Serializable]
    public partial class SweptBlend : GenericForm
    {
        internal SweptBlend() { }
    }

    /// <summary>Bentuk konseptual (loft dari penampang kurva model).</summary>
    [Serializable]
    public partial class Form : GenericForm
    {
        internal Form() { }
    }

    /// <summary>Bentuk dari solid apa pun.</summary>
    [Serializable]
    public partial class FreeFormElement : GenericForm
    {
        internal FreeFormElement() { }

        public static FreeFormElement Create(Document document, Solid geometry)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (geometry == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("geometry");
            return Buat(document, new FreeFormElement(), true, SolidUtils.Clone(geometry));
        }
    }

    /// <summary>Gabungan bentuk: solid anggota disatukan, void anggota dikurangkan.</summary>
    [Serializable]
    public partial class GeomCombination : CombinableElement
    {
        internal List<long> _anggota = new List<long>();

        internal GeomCombination() { }

        public CombinableElementArray AllMembers
        {
            get
            {
                var a = new CombinableElementArray();
                foreach (long id in _anggota)
                {
                    var e = _dok.Elemen(id) as CombinableElement;
                    if (e != null) a.Append(e);
                }
                return a;
            }
        }

        internal override IEnumerable<GeometryObject> AmbilGeometri(Options options)
        {
            Solid satu = null;
            var rongga = new List<Solid>();
            foreach (long id in _anggota)
            {
                var f = _dok.Elemen(id) as GenericForm;
                if (f == null) continue;
                foreach (Solid s in Potongan.Terapkan(f, f.SolidDasar()).OfType<Solid>())
                {
                    if (!f._padat) { rongga.Add(s); continue; }
                    satu = satu == null ? s : BooleanOperationsUtils.ExecuteBooleanOperation(satu, s, BooleanOperationsType.Union);
                }
            }
            var hasil = new List<GeometryObject>();
            if (satu == null) return hasil;
            foreach (Solid r in rongga) satu = BooleanOperationsUtils.ExecuteBooleanOperation(satu, r, BooleanOperationsType.Difference);
            if (satu.Volume > 1e-12) hasil.Add(satu);
            return hasil;
        }

        internal override List<Solid> SolidDasar() { return AmbilGeometri(null).OfType<Solid>().ToList(); }

        internal override bool BergantungPada(ElementId id) { return base.BergantungPada(id); }
    }

    public partial class CombinableElementArray : APIObject, IEnumerable
    {
        internal readonly List<CombinableElement> _isi = new List<CombinableElement>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public void Append(CombinableElement item) { _isi.Add(item); }
        public CombinableElement get_Item(int index) { return _isi[index]; }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }

    public partial class GeomCombinationSet : APIObject, IEnumerable
    {
        internal readonly List<GeomCombination> _isi = new List<GeomCombination>();
        public int Size { get { return _isi.Count; } }
        public bool IsEmpty { get { return _isi.Count == 0; } }
        public bool Insert(GeomCombination item) { if (_isi.Contains(item)) return false; _isi.Add(item); return true; }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }

    public partial class Document
    {
        /// <summary>Satukan bentuk-bentuk family menjadi satu combination (minimal satu solid).</summary>
        public GeomCombination CombineElements(CombinableElementArray members)
        {
            if (members == null || members.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("At least two elements are required.");
            if (!IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Combinations can only be created in a family document.");
            if (!members._isi.OfType<GenericForm>().Any(f => f._padat))
                throw new Autodesk.Revit.Exceptions.ArgumentException("At least one member must be solid.");
            foreach (CombinableElement e in members._isi)
                if (!(e is GenericForm) || e.Document != this || ((GenericForm)e)._kombinasi >= 0 && Elemen(((GenericForm)e)._kombinasi) != null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be combined.");
            var g = new GeomCombination { _kategoriId = KategoriKeluarga, _anggota = members._isi.Select(e => e.Id.Value).ToList(), _nama = "Combination" };
            Tambah(g);
            foreach (CombinableElement e in members._isi)
            {
                Ubah(e);
                e._kombinasi = g.Id.Value;
            }
            return g;
        }
    }

    /// <summary>Potongan antarbentuk family: pemotong (biasanya void) memotong bentuk lain.</summary>
    public static partial class SolidSolidCutUtils
    {
        public static bool IsAllowedForSolidCut(Element element)
        {
            return element is GenericForm || element is FamilyInstance;
        }

        public static bool CanElementCutElement(Element cuttingElement, Element cutElement, out CutFailureReason reason)
        {
            if (cuttingElement == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("cuttingElement");
            if (cutElement == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("cutElement");
            reason = CutFailureReason.CutAllowed;
            if (cuttingElement.Document != cutElement.Document) reason = CutFailureReason.NotInSameDocument;
            else if (!IsAllowedForSolidCut(cutElement) || cuttingElement.Id == cutElement.Id) reason = CutFailureReason.ElementCannotBeCut;
            else if (!IsAllowedForSolidCut(cuttingElement)) reason = CutFailureReason.CuttingElementCannotCut;
            else if (cutElement._dipotongPadat.Contains(cuttingElement.Id.Value)) reason = CutFailureReason.CutAlreadyExists;
            else if (cuttingElement._dipotongPadat.Contains(cutElement.Id.Value)) reason = CutFailureReason.OppositeCutExists;
            return reason == CutFailureReason.CutAllowed;
        }

        public static void AddCutBetweenSolids(Document document, Element solidToBeCut, Element cuttingSolid)
        {
            AddCutBetweenSolids(document, solidToBeCut, cuttingSolid, false);
        }

        /// <summary>
        /// splitFacesOfCuttingSolid is ignored here, and only the two cut lists are updated; in
        /// Revit this flag decides whether the faces of the cutting solid are split by the cut.
        /// </summary>
        public static void AddCutBetweenSolids(Document document, Element solidToBeCut, Element cuttingSolid, bool splitFacesOfCuttingSolid)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            CutFailureReason alasan;
            if (!CanElementCutElement(cuttingSolid, solidToBeCut, out alasan))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The cut is not allowed: " + alasan + ".");
            document.Ubah(solidToBeCut);
            document.Ubah(cuttingSolid);
            Potongan.Tambah(solidToBeCut._dipotongPadat, cuttingSolid.Id);
            Potongan.Tambah(cuttingSolid._memotongPadat, solidToBeCut.Id);
        }

        /// <summary>
        /// Unlike Revit, which throws ArgumentNullException for a null first or second element,
        /// this stub has no check, so a null element fails with a NullReferenceException in
        /// Document.Ubah or at the Remove calls.
        /// </summary>
        public static void RemoveCutBetweenSolids(Document document, Element first, Element second)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            document.Ubah(first);
            document.Ubah(second);
            first._dipotongPadat.Remove(second.Id.Value);
            second._dipotongPadat.Remove(first.Id.Value);
            first._memotongPadat.Remove(second.Id.Value);
            second._memotongPadat.Remove(first.Id.Value);
        }

        /// <summary>
        /// This stub does not check for null, so a null element gives a NullReferenceException;
        /// Revit throws ArgumentNullException for null arguments.
        /// </summary>
        public static bool CutExistsBetweenElements(Element first, Element second, out bool firstCutsSecond)
        {
            firstCutsSecond = second._dipotongPadat.Contains(first.Id.Value);
            return firstCutsSecond || first._dipotongPadat.Contains(second.Id.Value);
        }

        public static ICollection<ElementId> GetCuttingSolids(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            return InstanceVoidCutUtils.Hidup(element, element._dipotongPadat, x => x._memotongPadat.Contains(element.Id.Value));
        }

        public static ICollection<ElementId> GetSolidsBeingCut(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            return InstanceVoidCutUtils.Hidup(element, element._memotongPadat, x => x._dipotongPadat.Contains(element.Id.Value));
        }
    }

    /// <summary>Profil sapuan.</summary>
    public abstract partial class SweepProfile : APIObject
    {
        internal SweepProfile() { }
        internal abstract List<CurveLoop> Loop();
    }

    /// <summary>Profil dari loop kurva di bidang XY lokal profil.</summary>
    public partial class CurveLoopsProfile : SweepProfile
    {
        internal CurveArrArray _profil;
        internal CurveLoopsProfile(CurveArrArray profile) { _profil = profile; }

        public CurveArrArray Profile { get { return _profil; } set { _profil = value; } }

        internal override List<CurveLoop> Loop() { return Bangun.Loop(_profil); }
    }

    /// <summary>Bantuan membangun solid bentuk family dari profil Revit.</summary>
    internal static class Bangun
    {
        internal static CurveLoop Loop(CurveArray a)
        {
            var k = new List<Curve>();
            foreach (Curve c in a) k.Add(c);
            if (k.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("A profile loop is empty.");
            return CurveLoop.Create(Urut(k));
        }

        internal static List<CurveLoop> Loop(CurveArrArray a)
        {
            var hasil = new List<CurveLoop>();
            foreach (CurveArray ca in a) hasil.Add(Loop(ca));
            if (hasil.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is empty.");
            return hasil;
        }

        /// <summary>Kurva disusun bersambung ujung ke pangkal (dibalik seperlunya), seperti sketsa Revit.</summary>
        internal static List<Curve> Urut(List<Curve> k)
        {
            var sisa = new List<Curve>(k);
            var hasil = new List<Curve> { sisa[0] };
            sisa.RemoveAt(0);
            while (sisa.Count > 0)
            {
                XYZ ujung = hasil[hasil.Count - 1].GetEndPoint(1);
                int i = sisa.FindIndex(c => c.GetEndPoint(0).IsAlmostEqualTo(ujung));
                if (i >= 0) { hasil.Add(sisa[i]); sisa.RemoveAt(i); continue; }
                i = sisa.FindIndex(c => c.GetEndPoint(1).IsAlmostEqualTo(ujung));
                if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile curves do not form a continuous loop.");
                hasil.Add(sisa[i].CreateReversed());
                sisa.RemoveAt(i);
            }
            return hasil;
        }

        /// <summary>Transformasi bidang XY profil ke bidang tegak lurus jalur di titik p (Y mengikuti normal bidang jalur).</summary>
        internal static Transform Bingkai(XYZ p, XYZ singgung, XYZ normalJalur)
        {
            XYZ z = singgung.Normalize();
            XYZ y = normalJalur - z * normalJalur.DotProduct(z);
            if (y.GetLength() < 1e-9) y = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ - z * z.Z : XYZ.BasisX - z * z.X;
            y = y.Normalize();
            XYZ x = y.CrossProduct(z).Normalize();
            Transform t = Transform.Identity;
            t.BasisX = x;
            t.BasisY = y;
            t.BasisZ = z;
            t.Origin = p;
            return t;
        }

        internal static List<CurveLoop> Pindah(List<CurveLoop> loops, Transform t)
        {
            return loops.Select(l => CurveLoop.CreateViaTransform(l, t)).ToList();
        }
    }
}
