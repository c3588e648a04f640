// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Stand-in tidak mendukung worksharing: dokumen tidak pernah workshared, jadi tabel workset kosong dan elemen
// tidak berada di workset mana pun (WorksetId.InvalidWorksetId).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Stub workset types built over a new empty list that Document.Workset returns on each call,
    /// so FilteredWorksetCollector enumerates nothing, OfKind has nothing to remove, and
    /// GetWorksetTable().GetWorkset returns null for every id.
    /// </summary>
    public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }

    [Serializable]
    public partial class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public static WorksetId InvalidWorksetId { get { return new WorksetId(-1); } }
        public bool Equals(WorksetId other) { return (object)other != null && other.IntegerValue == IntegerValue; }
        public override bool Equals(object obj) { return Equals(obj as WorksetId); }
        public override int GetHashCode() { return IntegerValue; }
        public static bool operator ==(WorksetId a, WorksetId b) { return (object)a == null ? (object)b == null : a.Equals(b); }
        public static bool operator !=(WorksetId a, WorksetId b) { return !(a == b); }
    }

    public partial class Workset
    {
        internal Workset(WorksetId id, string nama, WorksetKind jenis) { Id = id; Name = nama; Kind = jenis; }
        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; }
    }

    public partial class WorksetTable
    {
        private readonly List<Workset> _isi;
        internal WorksetTable(List<Workset> isi) { _isi = isi; }
        public Workset GetWorkset(WorksetId id) { return _isi.FirstOrDefault(w => w.Id == id); }
    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private readonly List<Workset> _isi;
        public FilteredWorksetCollector(Document document)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _isi = document.Workset();
        }
        public FilteredWorksetCollector OfKind(WorksetKind worksetKind)
        {
            _isi.RemoveAll(w => w.Kind != worksetKind);
            return this;
        }
        public IEnumerator<Workset> GetEnumerator() { return _isi.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class Document
    {
        internal List<Workset> Workset() { return new List<Workset>(); }
        public WorksetTable GetWorksetTable() { return new WorksetTable(Workset()); }
    }

    public partial class Element
    {
        public WorksetId WorksetId { get { return WorksetId.InvalidWorksetId; } }
    }
}
