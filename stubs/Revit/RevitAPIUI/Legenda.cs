// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): menaruh legend component dengan kursor (titik dari titipan host/uji).
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        /// <summary>
        /// Kursor membawa gambar tipe itu di legend view aktif; klik (titik titipan) menaruhnya dalam
        /// transaksinya sendiri. Tanpa titik titipan sama dengan Esc.
        /// </summary>
        public void PromptToPlaceElementTypeOnLegendView(ElementType elementType)
        {
            if (elementType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("elementType");
            View v = _doc.ActiveView;
            if (v == null || v.ViewType != ViewType.Legend)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view is not a legend view.");
            if (_doc.IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is modifiable: placement needs no open transaction.");
            XYZ titik = Inang.AmbilTitipan("Legend Component") as XYZ;
            if (titik == null) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the placement.");
            using (Transaction t = new Transaction(_doc, "Legend Component"))
            {
                t.Start();
                KomponenLegenda.Buat(_doc, v, elementType, titik);
                t.Commit();
            }
        }
    }
}
