// Stand-in for Autodesk Revit's API (RevitAPI.dll): isi awal tampilan dokumen baru (tipe view, pola isian, tipe teks/dimensi/arsir, denah per level).
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Seperti templat metrik: tipe-tipe view dan anotasi bawaan, satu denah lantai per level (yang pertama aktif).</summary>
        partial void IsiAwalTampilan()
        {
            Func<ViewFamily, string, ViewFamilyType> tipe = (k, n) => Tambah(new ViewFamilyType(k, n));
            ViewFamilyType denah = tipe(ViewFamily.FloorPlan, "Floor Plan");
            tipe(ViewFamily.CeilingPlan, "Ceiling Plan");
            tipe(ViewFamily.StructuralPlan, "Structural Plan");
            ViewFamilyType tiga = tipe(ViewFamily.ThreeDimensional, "3D View");
            ViewFamilyType potong = tipe(ViewFamily.Section, "Building Section");
            tipe(ViewFamily.Detail, "Detail View");
            tipe(ViewFamily.Elevation, "Building Elevation");
            ViewFamilyType drafting = tipe(ViewFamily.Drafting, "Drafting View");
            tipe(ViewFamily.Legend, "Legend");
            ViewFamilyType sheet = tipe(ViewFamily.Sheet, "Sheet");
            tipe(ViewFamily.Schedule, "Schedule");
            SetDefaultElementTypeId(ElementTypeGroup.ViewTypePlan, denah.Id);
            SetDefaultElementTypeId(ElementTypeGroup.ViewType3D, tiga.Id);
            SetDefaultElementTypeId(ElementTypeGroup.ViewTypeSection, potong.Id);
            SetDefaultElementTypeId(ElementTypeGroup.ViewTypeDrafting, drafting.Id);
            SetDefaultElementTypeId(ElementTypeGroup.ViewTypeSheet, sheet.Id);

            FillPatternElement padat = FillPatternElement.Create(this, new FillPattern("<Solid fill>", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView, 0, 0));
            FillPatternElement.Create(this, new FillPattern("<Solid fill>", FillPatternTarget.Model, FillPatternHostOrientation.ToHost, 0, 0));
            FillPatternElement.Create(this, new FillPattern("Diagonal up", FillPatternTarget.Drafting, FillPatternHostOrientation.ToView, Math.PI / 4, 3 / 304.8));

            TextNoteType teks = Tambah(new TextNoteType("2.5mm Arial", 2.5));
            Tambah(new TextNoteType("3.5mm Arial", 3.5));
            SetDefaultElementTypeId(ElementTypeGroup.TextNoteType, teks.Id);
            SetDefaultElementTypeId(ElementTypeGroup.DimensionType, Tambah(new DimensionType("Linear - 2.5mm Arial")).Id);
            SetDefaultElementTypeId(ElementTypeGroup.FilledRegionType, Tambah(new FilledRegionType("Solid Black", padat.Id)).Id);

            View pertama = null;
            foreach (Level lv in Semua.OfType<Level>().OrderBy(x => x.ProjectElevation).ToList())
            {
                View v = ViewPlan.Create(this, denah.Id, lv.Id);
                if (pertama == null) pertama = v;
            }
            if (pertama != null) ActiveView = pertama;
        }
    }
}
