// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
using System;
using System.Collections.Generic;
using System.Text;

namespace Autodesk.Revit.DB
{
    /// <summary>Kategori bawaan: hanya nilai yang dipakai add-in dan jenis elemen stand-in.</summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_Floors = -2000032,
        OST_Ceilings = -2000038,
        OST_Roofs = -2000035,
        OST_Columns = -2000100,
        OST_Furniture = -2000080,
        OST_GenericModel = -2000151,
        OST_Mass = -2003400,
        OST_Entourage = -2001370,
        OST_Planting = -2001360,
        OST_SpecialityEquipment = -2001350,
        OST_MechanicalEquipment = -2001140,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_StairsRailingBaluster = -2000127,
        OST_CurtaSystem = -2000340,
        OST_CurtainGridsSystem = -2000323,
        OST_Rooms = -2000160,
        OST_RoomTags = -2000480,
        OST_DoorTags = -2000460,
        OST_WindowTags = -2000450,
        OST_KeynoteTags = -2000850,
        OST_MultiCategoryTags = -2008057,
        OST_GenericAnnotation = -2000150,
        OST_CurtainWallPanels = -2000170,
        OST_CurtainWallMullions = -2000171,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
        OST_StructuralFoundation = -2001300,
        OST_StructConnections = -2009030,
        OST_StructConnectionPlates = -2009032,
        OST_Rebar = -2009000,
        OST_DuctCurves = -2008000,
        OST_DuctFitting = -2008010,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_CableTray = -2008130,
        OST_CableTrayFitting = -2008126,
        OST_Conduit = -2008132,
        OST_ConduitFitting = -2008128,
        OST_Roads = -2001880,
        OST_Hardscape = -2001890,
        OST_Toposolid = -2001900,
        OST_Topography = -2001340,
        OST_DetailComponents = -2002000,
        OST_LegendComponents = -2000575,
        OST_IOSModelGroups = -2000095,
        OST_IOSDetailGroups = -2000090,
        OST_Lines = -2000051,
        OST_SectionBox = -2000301,
        OST_Sections = -2000200,
        OST_TitleBlocks = -2000280,
        OST_Levels = -2000240,
        OST_Grids = -2000220,
        OST_Views = -2000279,
        OST_Sheets = -2003100,
        OST_Schedules = -2000573,
        OST_ScheduleGraphics = -2000570,
        OST_Viewports = -2000510,
        OST_TextNotes = -2000300,
        OST_Dimensions = -2000260,
        OST_Materials = -2000700,
        OST_ProjectInformation = -2003101,
        OST_RvtLinks = -2001352,
        OST_ImportObjectStyles = -2000900,
        OST_Revisions = -2006230,
        OST_RasterImages = -2000560,
        OST_Cameras = -2000500,
        OST_ElevationMarks = -2000535,
        OST_DesignOptions = -2000702,
    }

    /// <summary>Nama tampilan kategori (bahasa Inggris, seperti Revit).</summary>
    internal static class NamaKategori
    {
        private static readonly Dictionary<BuiltInCategory, string> Khusus = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_GenericModel, "Generic Models" },
            { BuiltInCategory.OST_SpecialityEquipment, "Specialty Equipment" },
            { BuiltInCategory.OST_StairsRailing, "Railings" },
            { BuiltInCategory.OST_CurtainWallPanels, "Curtain Panels" },
            { BuiltInCategory.OST_StructConnections, "Structural Connections" },
            { BuiltInCategory.OST_StructConnectionPlates, "Plates" },
            { BuiltInCategory.OST_Rebar, "Structural Rebar" },
            { BuiltInCategory.OST_DuctCurves, "Ducts" },
            { BuiltInCategory.OST_DuctFitting, "Duct Fittings" },
            { BuiltInCategory.OST_PipeCurves, "Pipes" },
            { BuiltInCategory.OST_PipeFitting, "Pipe Fittings" },
            { BuiltInCategory.OST_CableTray, "Cable Trays" },
            { BuiltInCategory.OST_CableTrayFitting, "Cable Tray Fittings" },
            { BuiltInCategory.OST_Conduit, "Conduits" },
            { BuiltInCategory.OST_ConduitFitting, "Conduit Fittings" },
            { BuiltInCategory.OST_Topography, "Topography" },
            { BuiltInCategory.OST_IOSModelGroups, "Model Groups" },
            { BuiltInCategory.OST_IOSDetailGroups, "Detail Groups" },
            { BuiltInCategory.OST_RvtLinks, "RVT Links" },
            { BuiltInCategory.OST_ImportObjectStyles, "Imports in Families" },
            { BuiltInCategory.OST_ProjectInformation, "Project Information" },
            { BuiltInCategory.OST_RasterImages, "Raster Images" },
            { BuiltInCategory.OST_ElevationMarks, "Elevations" },
            { BuiltInCategory.OST_MultiCategoryTags, "Multi-Category Tags" },
        };

        /// <summary>"OST_StructuralColumns" menjadi "Structural Columns" kecuali yang tercatat khusus.</summary>
        internal static string Dari(BuiltInCategory b)
        {
            string s;
            if (Khusus.TryGetValue(b, out s)) return s;
            // Names not in the Khusus table are built from the enum name by putting a space before
            // each capital that follows a lower-case letter. For example, OST_DetailComponents
            // gives "Detail Components" and OST_CurtaSystem gives "Curta System", where Revit
            // shows "Detail Items" and "Curtain Systems". The names are also always English here,
            // while Revit's category names follow its interface language.
            string n = b.ToString();
            if (n.StartsWith("OST_")) n = n.Substring(4);
            var sb = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && char.IsUpper(n[i]) && !char.IsUpper(n[i - 1])) sb.Append(' ');
                sb.Append(n[i]);
            }
            return sb.ToString();
        }
    }
}
