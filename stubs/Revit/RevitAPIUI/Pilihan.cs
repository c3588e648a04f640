// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll); see stubs/Revit.
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5, Subelement = 6 }

    /// <summary>Saringan pilihan: elemen atau referensi mana yang boleh ditunjuk.</summary>
    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// Seleksi satu dokumen. Penunjukan (Pick*) mengambil jawaban yang dititipkan tuan rumah atau
    /// uji (Inang.TitipPilih / TitipTitik / TitipBatal); kalau tidak ada titipan, seleksi yang
    /// sedang aktif. Kalau tetap tidak ada yang bisa ditunjuk, OperationCanceledException
    /// dilempar, sama seperti pengguna menekan Esc.
    /// </summary>
    public partial class Selection
    {
        private readonly Document _doc;

        internal Selection(Document doc) { _doc = doc; }

        public ICollection<ElementId> GetElementIds()
        {
            var hasil = new List<ElementId>();
            foreach (ElementId id in Inang.Terpilih(_doc))
                if (_doc.GetElement(id) != null) hasil.Add(id);
            return hasil;
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null) throw new ArgumentNullException("elementIds");
            var baru = new List<ElementId>();
            foreach (ElementId id in elementIds)
            {
                if (id == null || _doc.GetElement(id) == null)
                    throw new ArgumentException("The element " + id + " does not exist in the document.");
                if (!baru.Contains(id)) baru.Add(id);
            }
            Inang.Pilih(_doc, baru);
        }

        public Reference PickObject(ObjectType objectType) { return PickObject(objectType, null, null); }
        public Reference PickObject(ObjectType objectType, string statusPrompt) { return PickObject(objectType, null, statusPrompt); }
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) { return PickObject(objectType, selectionFilter, null); }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            List<Reference> r = Tunjuk(objectType, selectionFilter, statusPrompt, false);
            return r[0];
        }

        public IList<Reference> PickObjects(ObjectType objectType) { return PickObjects(objectType, null, null); }
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) { return PickObjects(objectType, null, statusPrompt); }
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter) { return PickObjects(objectType, selectionFilter, null); }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            return Tunjuk(objectType, selectionFilter, statusPrompt, true);
        }

        /// <summary>
        /// When nothing is queued, the preselected references that pass the filter are returned at
        /// once as the answer, without any pick. Revit instead shows them as already selected and
        /// still waits for the user to finish.
        /// </summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt, IList<Reference> pPreSelected)
        {
            // Yang sudah dipilih sebelumnya ikut dihitung sebagai jawaban bila tak ada titipan.
            if (Inang.AdaTitipan) return Tunjuk(objectType, selectionFilter, statusPrompt, true);
            var hasil = new List<Reference>();
            if (pPreSelected != null)
                foreach (Reference r in pPreSelected)
                    if (Boleh(r, selectionFilter)) hasil.Add(r);
            if (hasil.Count == 0) return Tunjuk(objectType, selectionFilter, statusPrompt, true);
            return hasil;
        }

        public IList<Element> PickElementsByRectangle() { return PickElementsByRectangle(null, null); }
        public IList<Element> PickElementsByRectangle(string statusPrompt) { return PickElementsByRectangle(null, statusPrompt); }
        public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter) { return PickElementsByRectangle(selectionFilter, null); }

        /// <summary>
        /// No rectangle is drawn in this stub. The elements come from the queued answer or the
        /// current selection, exactly as in PickObjects with ObjectType.Element; in Revit the user
        /// drags a box in the view.
        /// </summary>
        public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter, string statusPrompt)
        {
            var hasil = new List<Element>();
            foreach (Reference r in Tunjuk(ObjectType.Element, selectionFilter, statusPrompt, true))
                hasil.Add(_doc.GetElement(r.ElementId));
            return hasil;
        }

        public XYZ PickPoint() { return PickPoint(null); }
        /// <summary>
        /// This stub ignores snapSettings, unlike Revit, which uses them to decide which snaps the
        /// cursor offers while the point is picked.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes snapSettings) { return PickPoint(null); }
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) { return PickPoint(statusPrompt); }

        /// <summary>Titik yang dititipkan; tanpa titipan titik, sama dengan Esc.</summary>
        public XYZ PickPoint(string statusPrompt)
        {
            object t = Inang.AmbilTitipan(statusPrompt);
            XYZ p = t as XYZ;
            if (p == null) throw new OperationCanceledException("The user aborted the pick operation.");
            return p;
        }

        // Jawaban satu penunjukan: titipan berikutnya, kalau tidak ada seleksi aktif; yang ditolak
        // saringan dibuang. Kosong = Esc.
        private List<Reference> Tunjuk(ObjectType jenis, ISelectionFilter saring, string prompt, bool banyak)
        {
            var calon = new List<Reference>();
            if (Inang.AdaTitipan)
            {
                object t = Inang.AmbilTitipan(prompt);
                var daftar = t as IList<Reference>;
                if (daftar != null) calon.AddRange(daftar);
            }
            else
            {
                foreach (ElementId id in GetElementIds()) calon.Add(new Reference(_doc.GetElement(id)));
            }
            var hasil = new List<Reference>();
            foreach (Reference r in calon)
            {
                if (!Cocok(jenis, r.ElementReferenceType)) continue;
                if (!Boleh(r, saring)) continue;
                hasil.Add(r);
                if (!banyak) break;
            }
            if (hasil.Count == 0) throw new OperationCanceledException("The user aborted the pick operation.");
            return hasil;
        }

        // Jenis penunjukan menentukan jenis referensi yang bisa ditunjuk.
        private static bool Cocok(ObjectType jenis, ElementReferenceType r)
        {
            switch (jenis)
            {
                case ObjectType.Element: return r == ElementReferenceType.REFERENCE_TYPE_NONE;
                case ObjectType.Face: return r == ElementReferenceType.REFERENCE_TYPE_SURFACE;
                case ObjectType.Edge: return r == ElementReferenceType.REFERENCE_TYPE_LINEAR;
                default: return true;
            }
        }

        private bool Boleh(Reference r, ISelectionFilter saring)
        {
            Element e = _doc.GetElement(r.ElementId);
            if (e == null) return false;
            if (saring == null) return true;
            if (!saring.AllowElement(e)) return false;
            if (r.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE) return true;
            return saring.AllowReference(r, r.GlobalPoint);
        }
    }

    [System.Flags]
    public enum ObjectSnapTypes
    {
        None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32,
        Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512, CodePoints = 1024
    }
}
