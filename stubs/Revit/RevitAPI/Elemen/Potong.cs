// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Potongan antarelemen, disimpan di kedua elemen (jadi tercatat "modified" dan ikut roll back):
//   _dipotongVoid   id family instance yang void-nya memotong elemen ini (InstanceVoidCutUtils)
//   _memotongVoid   id elemen yang dipotong void instance ini
//   _gabung         id elemen yang geometrinya digabung dengan elemen ini (JoinGeometryUtils);
//   _pemotongGabung id elemen gabungan yang memotong elemen ini (yang pertama di JoinGeometry memotong yang kedua)
//   _dipotongPadat / _memotongPadat   SolidSolidCutUtils (bentuk family memotong bentuk lain)
// Geometri elemen yang dipotong dihitung dari geometri dasarnya dikurangi solid pemotongnya (Potongan.Pemotong).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal List<long> _dipotongVoid = new List<long>();
        internal List<long> _memotongVoid = new List<long>();
        internal List<long> _gabung = new List<long>();
        internal List<long> _pemotongGabung = new List<long>();
        internal List<long> _dipotongPadat = new List<long>();
        internal List<long> _memotongPadat = new List<long>();

        /// <summary>Solid dasar elemen, sebelum dipotong elemen lain (jenis elemen yang bisa dipotong meng-override).</summary>
        internal virtual List<Solid> SolidDasar() { return new List<Solid>(); }
    }

    /// <summary>Perhitungan potongan: solid pemotong sebuah elemen dan pengurangannya.</summary>
    internal static class Potongan
    {
        /// <summary>Semua solid yang memotong elemen ini (void instance, gabungan, potongan padat).</summary>
        internal static List<Solid> Pemotong(Element e)
        {
            var hasil = new List<Solid>();
            Document d = e.Document;
            if (d == null) return hasil;
            foreach (long id in e._dipotongVoid)
            {
                var fi = d.Elemen(id) as FamilyInstance;
                if (fi != null) hasil.AddRange(fi.Rongga());
            }
            foreach (long id in e._pemotongGabung.Concat(e._dipotongPadat))
            {
                Element p = d.Elemen(id);
                if (p != null) hasil.AddRange(p.SolidDasar());
            }
            return hasil;
        }

        /// <summary>Solid dikurangi semua pemotong; null kalau tidak ada yang tersisa.</summary>
        internal static Solid Kurangi(Solid s, List<Solid> pemotong)
        {
            Solid sisa = s;
            foreach (Solid p in pemotong)
            {
                if (!Bersinggungan(sisa, p)) continue;
                sisa = BooleanOperationsUtils.ExecuteBooleanOperation(sisa, p, BooleanOperationsType.Difference);
                if (sisa.Volume <= 1e-9) return null;
            }
            return sisa;
        }

        /// <summary>
        /// Geometri akhir elemen yang bisa dipotong: solid dasarnya dikurangi pemotongnya, dengan rujukan
        /// muka milik elemen ini (salinan: solid simpanan elemen tidak diubah).
        /// </summary>
        internal static List<GeometryObject> Terapkan(Element e, List<Solid> dasar)
        {
            List<Solid> pemotong = Pemotong(e);
            var hasil = new List<GeometryObject>();
            int n = 0;
            foreach (Solid s in dasar)
            {
                Solid sisa = pemotong.Count == 0 ? s : Kurangi(s, pemotong);
                if (sisa == null) continue;
                if (ReferenceEquals(sisa, s)) sisa = SolidUtils.Clone(s);
                foreach (Face f in sisa.Faces)
                    f.Reference = new Reference(e.Id, "muka:" + n++, ElementReferenceType.REFERENCE_TYPE_SURFACE);
                hasil.Add(sisa);
            }
            return hasil;
        }

        internal static double Volume(IEnumerable<GeometryObject> geo)
        {
            return geo.OfType<Solid>().Sum(s => s.Volume);
        }

        private static bool Bersinggungan(Solid a, Solid b)
        {
            BoundingBoxXYZ x = a.GetBoundingBox(), y = b.GetBoundingBox();
            return x.Min.X < y.Max.X && y.Min.X < x.Max.X && x.Min.Y < y.Max.Y && y.Min.Y < x.Max.Y
                && x.Min.Z < y.Max.Z && y.Min.Z < x.Max.Z;
        }

        internal static void Tambah(List<long> daftar, ElementId id)
        {
            if (!daftar.Contains(id.Value)) daftar.Add(id.Value);
        }
    }

    /// <summary>Potongan void family instance pada elemen lain.</summary>
    public static partial class InstanceVoidCutUtils
    {
        /// <summary>Elemen yang bisa dipotong void: host (dinding, lantai, atap, plafon, toposolid).</summary>
        public static bool CanBeCutWithVoid(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            // Only host objects count as cuttable in this stub; in Revit, a family instance whose
            // family has "Cut with Voids When Loaded" turned on can also be cut by a void
            // instance.
            return element is HostObject;
        }

        /// <summary>Instance yang family-nya punya void tak terpakai bisa memotong.</summary>
        public static bool IsVoidInstanceCuttingElement(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            var fi = element as FamilyInstance;
            return fi != null && fi.Symbol != null && fi.Symbol.Family != null && fi.Symbol.Family._rongga.Count > 0;
        }

        public static bool InstanceVoidCutExists(Element element, Element cuttingInstance)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            if (cuttingInstance == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("cuttingInstance");
            return element._dipotongVoid.Contains(cuttingInstance.Id.Value);
        }

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            Periksa(document, element, cuttingInstance);
            if (!CanBeCutWithVoid(element))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be cut with a void instance.");
            if (!IsVoidInstanceCuttingElement(cuttingInstance))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The cutting instance has no unattached voids.");
            if (InstanceVoidCutExists(element, cuttingInstance))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is already cut by this instance.");
            document.Ubah(element);
            document.Ubah(cuttingInstance);
            Potongan.Tambah(element._dipotongVoid, cuttingInstance.Id);
            Potongan.Tambah(cuttingInstance._memotongVoid, element.Id);
        }

        public static void RemoveInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            Periksa(document, element, cuttingInstance);
            if (!InstanceVoidCutExists(element, cuttingInstance))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not cut by this instance.");
            document.Ubah(element);
            document.Ubah(cuttingInstance);
            element._dipotongVoid.Remove(cuttingInstance.Id.Value);
            cuttingInstance._memotongVoid.Remove(element.Id.Value);
        }

        public static ICollection<ElementId> GetElementsBeingCut(Element cuttingInstance)
        {
            if (cuttingInstance == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("cuttingInstance");
            return Hidup(cuttingInstance, cuttingInstance._memotongVoid, e => e._dipotongVoid.Contains(cuttingInstance.Id.Value));
        }

        public static ICollection<ElementId> GetCuttingVoidInstances(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            return Hidup(element, element._dipotongVoid, e => e._memotongVoid.Contains(element.Id.Value));
        }

        // Id yang elemennya masih ada (dan masih mencatat pasangannya).
        internal static ICollection<ElementId> Hidup(Element e, List<long> ids, Func<Element, bool> cocok)
        {
            var hasil = new List<ElementId>();
            if (e.Document == null) return hasil;
            foreach (long id in ids)
            {
                Element x = e.Document.Elemen(id);
                if (x != null && cocok(x)) hasil.Add(x.Id);
            }
            return hasil;
        }

        private static void Periksa(Document document, Element element, Element cuttingInstance)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            if (cuttingInstance == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("cuttingInstance");
            if (element.Document != document || cuttingInstance.Document != document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements must belong to the document.");
        }
    }

    /// <summary>Gabungan geometri: elemen pertama memotong elemen kedua.</summary>
    public static partial class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
        {
            Periksa(document, firstElement, secondElement);
            return firstElement._gabung.Contains(secondElement.Id.Value) && secondElement._gabung.Contains(firstElement.Id.Value);
        }

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            Periksa(document, firstElement, secondElement);
            if (firstElement.Id == secondElement.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be joined to itself.");
            if (AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            if (!Bersinggungan(firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not intersecting.");
            document.Ubah(firstElement);
            document.Ubah(secondElement);
            Potongan.Tambah(firstElement._gabung, secondElement.Id);
            Potongan.Tambah(secondElement._gabung, firstElement.Id);
            Potongan.Tambah(secondElement._pemotongGabung, firstElement.Id);
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            Periksa(document, firstElement, secondElement);
            if (!AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document.Ubah(firstElement);
            document.Ubah(secondElement);
            firstElement._gabung.Remove(secondElement.Id.Value);
            secondElement._gabung.Remove(firstElement.Id.Value);
            firstElement._pemotongGabung.Remove(secondElement.Id.Value);
            secondElement._pemotongGabung.Remove(firstElement.Id.Value);
        }

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            return InstanceVoidCutUtils.Hidup(element, element._gabung, x => x._gabung.Contains(element.Id.Value));
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            if (!AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            return secondElement._pemotongGabung.Contains(firstElement.Id.Value);
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            bool pertamaMemotong = IsCuttingElementInJoin(document, firstElement, secondElement);
            document.Ubah(firstElement);
            document.Ubah(secondElement);
            if (pertamaMemotong)
            {
                secondElement._pemotongGabung.Remove(firstElement.Id.Value);
                Potongan.Tambah(firstElement._pemotongGabung, secondElement.Id);
            }
            else
            {
                firstElement._pemotongGabung.Remove(secondElement.Id.Value);
                Potongan.Tambah(secondElement._pemotongGabung, firstElement.Id);
            }
        }

        // Bersinggungan atau bersentuhan: kotak batas solid dasarnya bertemu (toleransi 1e-6 kaki).
        private static bool Bersinggungan(Element a, Element b)
        {
            const double T = 1e-6;
            foreach (Solid x in a.SolidDasar())
                foreach (Solid y in b.SolidDasar())
                {
                    BoundingBoxXYZ p = x.GetBoundingBox(), q = y.GetBoundingBox();
                    if (p.Min.X <= q.Max.X + T && q.Min.X <= p.Max.X + T && p.Min.Y <= q.Max.Y + T && q.Min.Y <= p.Max.Y + T
                        && p.Min.Z <= q.Max.Z + T && q.Min.Z <= p.Max.Z + T) return true;
                }
            return false;
        }

        private static void Periksa(Document document, Element a, Element b)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (a == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("firstElement");
            if (b == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("secondElement");
            if (a.Document != document || b.Document != document)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements must belong to the document.");
        }
    }
}
