// Stand-in for Autodesk Revit's API (RevitAPI.dll): Project Browser organization (BrowserOrganization).
//
// Revit membuat susunan browser lewat UI saja; di stand-in host/uji memakai
//   BrowserOrganization.Buat(doc, jenis, nama, kelompok, urut, arah)   (butuh transaksi atau doc.Bebas())
//   bo.Saring(paramId, nilai)   saringan "sama dengan" (AreFiltersSatisfied)
//   bo.JadikanKini()            susunan yang dipakai Project Browser untuk jenisnya
// Folder sebuah elemen = nilai parameter kelompok pada elemen itu (AsString, selain itu AsValueString).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BrowserOrganizationType { Views = 0, Sheets = 1, Schedules = 2 }

    public enum SortingOrder { Ascending = 0, Descending = 1 }

    [Serializable]
    public partial class BrowserOrganization : Element
    {
        internal BrowserOrganizationType _jenis;
        internal List<ElementId> _kelompok = new List<ElementId>();
        internal ElementId _urut = ElementId.InvalidElementId;
        internal SortingOrder _arah = SortingOrder.Ascending;
        internal List<KeyValuePair<ElementId, string>> _saring = new List<KeyValuePair<ElementId, string>>();

        internal BrowserOrganization() { }

        public BrowserOrganizationType Type { get { return _jenis; } }
        public ElementId SortingParameterId { get { return _urut; } }
        public SortingOrder SortingOrder { get { return _arah; } }

        internal static BrowserOrganization Buat(Document doc, BrowserOrganizationType jenis, string nama,
            IEnumerable<ElementId> kelompok, ElementId urut, SortingOrder arah)
        {
            var bo = new BrowserOrganization { _jenis = jenis, _nama = nama, _arah = arah };
            if (kelompok != null) bo._kelompok.AddRange(kelompok);
            bo._urut = urut ?? ElementId.InvalidElementId;
            return doc.Tambah(bo);
        }

        internal void Saring(ElementId parameterId, string nilai)
        {
            Document.Ubah(this);
            _saring.Add(new KeyValuePair<ElementId, string>(parameterId, nilai ?? ""));
        }

        internal void JadikanKini()
        {
            Document.PastikanBisaUbah();
            Document.Lain["BrowserKini." + _jenis] = Id.Value;
        }

        static BrowserOrganization Kini(Document doc, BrowserOrganizationType jenis)
        {
            object v;
            if (doc == null || !doc.Lain.TryGetValue("BrowserKini." + jenis, out v)) return null;
            return doc.Elemen((long)v) as BrowserOrganization;
        }

        public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document doc)
        {
            return Kini(doc, BrowserOrganizationType.Sheets);
        }

        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document doc)
        {
            return Kini(doc, BrowserOrganizationType.Views);
        }

        public IList<FolderItemInfo> GetFolderItems(ElementId elementId)
        {
            Element e = Document.GetElement(elementId);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not an element of this document.");
            var hasil = new List<FolderItemInfo>();
            foreach (ElementId pid in _kelompok)
                hasil.Add(new FolderItemInfo(pid, Teks(e, pid)));
            return hasil;
        }

        public bool AreFiltersSatisfied(ElementId elementId)
        {
            Element e = Document.GetElement(elementId);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("elementId is not an element of this document.");
            return _saring.All(s => string.Equals(Teks(e, s.Key), s.Value, StringComparison.OrdinalIgnoreCase));
        }

        // Nilai parameter menurut id-nya: bawaan (id negatif) atau parameter proyek/bersama.
        static string Teks(Element e, ElementId pid)
        {
            Parameter p = null;
            if (pid.Value < 0) p = e.get_Parameter((BuiltInParameter)(int)pid.Value);
            else foreach (Parameter q in e.Parameters) if (q.Id == pid) { p = q; break; }
            if (p == null) return "";
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
        }
    }

    public partial class FolderItemInfo : IDisposable
    {
        readonly ElementId _id;
        readonly string _nama;

        internal FolderItemInfo(ElementId id, string nama) { _id = id; _nama = nama; }

        public ElementId ElementId { get { return _id; } }
        public string Name { get { return _nama; } }
        /// <summary>
        /// IsValidObject stays true here even after Dispose, which does nothing in this stub,
        /// unlike Revit, where a disposed object reports false.
        /// </summary>
        public bool IsValidObject { get { return true; } }
        public void Dispose() { }
    }
}
