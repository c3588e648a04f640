// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Id elemen bentuk Revit 2024: nilai long (Value); -1 berarti tidak sah.</summary>
    [Serializable]
    public partial class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        private readonly long _nilai;

        public ElementId(long id) { _nilai = id; }
        public ElementId(BuiltInCategory id) { _nilai = (long)id; }
        public ElementId(BuiltInParameter id) { _nilai = (long)id; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public long Value { get { return _nilai; } }

        public int CompareTo(ElementId other)
        {
            if ((object)other == null) return 1;
            return _nilai.CompareTo(other._nilai);
        }

        public bool Equals(ElementId other) { return (object)other != null && other._nilai == _nilai; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return _nilai.GetHashCode(); }
        public override string ToString() { return _nilai.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        public static bool operator ==(ElementId a, ElementId b)
        {
            if ((object)a == null) return (object)b == null;
            return a.Equals(b);
        }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
        public static bool operator <(ElementId a, ElementId b) { return Banding(a, b) < 0; }
        public static bool operator >(ElementId a, ElementId b) { return Banding(a, b) > 0; }
        public static bool operator <=(ElementId a, ElementId b) { return Banding(a, b) <= 0; }
        public static bool operator >=(ElementId a, ElementId b) { return Banding(a, b) >= 0; }

        private static int Banding(ElementId a, ElementId b)
        {
            if ((object)a == null) return (object)b == null ? 0 : -1;
            return a.CompareTo(b);
        }
    }
}
