// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Anggota kecil yang juga dipakai perintah lain: IntegerValue, sembunyi per view, muka lewat Reference,
// komponen induk family bersarang.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        /// <summary>Nilai id sebagai int (API lama; Revit 2024 masih menyediakannya).</summary>
        public int IntegerValue { get { return (int)_nilai; } }
    }

    public partial class Element
    {
        /// <summary>Elemen model atau milik view ini bisa disembunyikan; view dan tipe tidak.</summary>
        public bool CanBeHidden(View view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            if (this is View || this is ElementType) return false;
            return OwnerViewId == ElementId.InvalidElementId || OwnerViewId == view.Id;
        }

        /// <summary>Disembunyikan di view ini (Hide in View), termasuk lewat kategorinya.</summary>
        public bool IsHidden(View view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            return view._sembunyi.Contains(_id.Value) || view._kategoriSembunyi.Contains(_kategoriId.Value);
        }

        /// <summary>Muka (atau tepi) geometri elemen ini yang ditunjuk reference; null bila tidak ada lagi.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("reference");
            if (reference.ElementId != _id || reference.Bagian == null) return null;
            foreach (Solid s in AmbilGeometri(new Options { ComputeReferences = true }).OfType<Solid>())
            {
                foreach (Face f in s.Faces)
                    if (f.Reference != null && f.Reference.Bagian == reference.Bagian) return f;
                foreach (Edge e in s.Edges)
                    if (e.Reference != null && e.Reference.Bagian == reference.Bagian) return e;
            }
            return null;
        }
    }

    public partial class FamilyInstance
    {
        /// <summary>Instance induk bila ini family bersarang; stand-in tidak menyarangkan family, jadi selalu tanpa induk.</summary>
        public Element SuperComponent { get { return null; } }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        /// <summary>
        /// Kolom (family dua level): level dan offset dasar/atas. Level atas bawaan = level berikutnya di atas
        /// level dasar, atau level dasar itu sendiri bila tidak ada.
        /// </summary>
        internal void DeklarasiKolom(Document dok, Level level)
        {
            ElementId dasar = level == null ? ElementId.InvalidElementId : level.Id;
            Level atas = level == null ? null : dok.Semua.OfType<Level>().Where(l => l.ProjectElevation > level.ProjectElevation + 1e-9)
                .OrderBy(l => l.ProjectElevation).FirstOrDefault();
            Deklarasi(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, null, dasar);
            Deklarasi(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, SpecTypeId.Length, 0.0);
            Deklarasi(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, null, atas == null ? dasar : atas.Id);
            Deklarasi(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, SpecTypeId.Length, 0.0);
        }
    }
}
