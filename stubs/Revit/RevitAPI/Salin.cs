// Stand-in for Autodesk Revit's API (RevitAPI.dll): salin antar dokumen/view (CopyPasteOptions, penangan nama tipe kembar).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DuplicateTypeAction { Abort = 0, UseDestinationTypes = 1 }

    public partial class DuplicateTypeNamesHandlerArgs
    {
        internal DuplicateTypeNamesHandlerArgs(IList<ElementId> ids) { _ids = ids; }
        readonly IList<ElementId> _ids;
        public ICollection<ElementId> GetTypeIds() { return _ids.ToList(); }
    }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public partial class CopyPasteOptions : APIObject
    {
        internal IDuplicateTypeNamesHandler _penangan;
        public CopyPasteOptions() { }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { _penangan = handler; }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>
        /// Salin antar dokumen: elemen beserta yang di-host-nya dan view-spesifiknya (untuk view) masuk ke
        /// dokumen tujuan. Tipe yang dirujuk ikut disalin bila belum ada tipe sekelas bernama sama di tujuan;
        /// bila ada, penangan nama kembar ditanya (bawaan: tipe tujuan dipakai).
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            if (sourceDocument == null || destinationDocument == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (elementsToCopy == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementsToCopy");
            destinationDocument.PastikanBisaUbah();
            if (transform == null) transform = Transform.Identity;
            var asal = new List<Element>();
            foreach (ElementId id in elementsToCopy)
            {
                Element e = sourceDocument.GetElement(id);
                if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the source document.");
                asal.Add(e);
            }
            // bawaan ikut: anak yang di-host dan elemen milik view yang disalin
            var semua = new List<Element>();
            var antre = new Queue<Element>(asal);
            while (antre.Count > 0)
            {
                Element e = antre.Dequeue();
                if (semua.Any(x => x.Id == e.Id)) continue;
                semua.Add(e);
                foreach (Element a in sourceDocument.Semua.Where(x => x._indukId == e.Id || (e is View && x.OwnerViewId == e.Id))) antre.Enqueue(a);
            }
            var peta = new Dictionary<long, ElementId>();
            bool sama = sourceDocument == destinationDocument;
            // tipe yang dirujuk: dipetakan ke tipe tujuan bernama sama, atau disalin
            var kembar = new List<ElementId>();
            foreach (Element e in semua)
            {
                ElementType t = sourceDocument.GetElement(e.GetTypeId()) as ElementType;
                if (t == null || sama || peta.ContainsKey(t.Id.Value) || semua.Contains(t)) continue;
                ElementType di = destinationDocument.Semua.OfType<ElementType>()
                    .FirstOrDefault(x => x.GetType() == t.GetType() && x._kategoriId == t._kategoriId && x.Name == t.Name);
                if (di != null) { peta[t.Id.Value] = di.Id; kembar.Add(t.Id); continue; }
                ElementType b = (ElementType)Document.Deserialisasi(Document.Serialisasi(t));
                destinationDocument.Tambah(b);
                peta[t.Id.Value] = b.Id;
            }
            if (kembar.Count > 0 && options != null && options._penangan != null
                && options._penangan.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(kembar)) == DuplicateTypeAction.Abort)
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The copy was cancelled.");
            var baru = new List<Element>();
            foreach (Element e in semua)
            {
                Element b = (Element)Document.Deserialisasi(Document.Serialisasi(e));
                if (e is View && !sama) ((View)b)._nama = View.NamaUnik(destinationDocument, (View)b, e.Name);
                destinationDocument.Tambah(b);
                peta[e.Id.Value] = b.Id;
                baru.Add(b);
            }
            foreach (Element b in baru)
            {
                ElementId g;
                if (peta.TryGetValue(b._indukId.Value, out g)) b._indukId = g;
                if (peta.TryGetValue(b._tampilanId.Value, out g)) b._tampilanId = g;
                if (peta.TryGetValue(b._tipeId.Value, out g)) b._tipeId = g;
                foreach (string k in b._nilai.Keys.ToList())
                    if (b._nilai[k] is ElementId && peta.TryGetValue(((ElementId)b._nilai[k]).Value, out g)) b._nilai[k] = g;
            }
            foreach (Element b in baru)
                if (asal.Any(a => peta[a.Id.Value] == b.Id) && !(b is View) && !transform.IsIdentity) b.Pindahkan(transform);
            return asal.Select(a => peta[a.Id.Value]).ToList();
        }

        /// <summary>Salin elemen milik satu view ke view lain (dokumen sama): hasilnya milik view tujuan.</summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy,
            View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            if (sourceView == null || destinationView == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            if (elementsToCopy == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementsToCopy");
            Document doc = sourceView.Document;
            doc.PastikanBisaUbah();
            // Unlike the document overload above, this overload never reads options, so a
            // duplicate type name handler set on it is not called. Revit's method honours those
            // options for view-to-view copies as well.
            var hasil = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                Element e = doc.GetElement(id);
                if (e == null || e.OwnerViewId != sourceView.Id)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " is not owned by the source view.");
                Element b = (Element)Document.Deserialisasi(Document.Serialisasi(e));
                b._tampilanId = destinationView.Id;
                doc.Tambah(b);
                if (additionalTransform != null && !additionalTransform.IsIdentity) b.Pindahkan(additionalTransform);
                hasil.Add(b.Id);
            }
            return hasil;
        }
    }
}
