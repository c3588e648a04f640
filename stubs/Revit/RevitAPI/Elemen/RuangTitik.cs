// Stand-in for Autodesk Revit's API (RevitAPI.dll): rooms at a point, From/To Room of family instances, curtain grid of walls.
//
// Room pada titik: room pertama (urut id) yang IsPointInRoom; dengan fase: room yang sudah ada pada fase itu
// (fase buatnya sama atau lebih awal). From/To Room pintu dan jendela: room di kedua sisi host-nya, diperiksa
// pada titik letak yang digeser setengah tebal dinding + 1 kaki searah FacingOrientation (To) dan
// berlawanan (From), 1 kaki di atas letaknya. Room instance lain: room yang memuat titik letaknya.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Room GetRoomAtPoint(XYZ point)
        {
            return RoomDiTitik(point, null);
        }

        public Room GetRoomAtPoint(XYZ point, Phase phase)
        {
            if (phase == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("phase");
            return RoomDiTitik(point, phase);
        }

        internal Room RoomDiTitik(XYZ point, Phase phase)
        {
            if (point == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("point");
            List<ElementId> urutFase = Semua.OfType<Phase>().Select(p => p.Id).ToList();
            int batas = phase == null ? int.MaxValue : urutFase.IndexOf(phase.Id);
            foreach (Room r in Semua.OfType<Room>())
            {
                int fase = urutFase.IndexOf(r.CreatedPhaseId);
                if (phase != null && fase > batas) continue;
                if (r.IsPointInRoom(point)) return r;
            }
            return null;
        }
    }

    public partial class FamilyInstance
    {
        public Room Room { get { return _dok == null ? null : RoomLetak(null); } }
        public Room FromRoom { get { return RoomSisi(-1, null); } }
        public Room ToRoom { get { return RoomSisi(1, null); } }

        public Room get_FromRoom(Phase phase) { return RoomSisi(-1, PerluFase(phase)); }
        public Room get_ToRoom(Phase phase) { return RoomSisi(1, PerluFase(phase)); }

        static Phase PerluFase(Phase phase)
        {
            if (phase == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("phase");
            return phase;
        }

        Room RoomLetak(Phase phase)
        {
            var lp = _lokasi as LocationPoint;
            if (lp == null) return null;
            return _dok.RoomDiTitik(lp.Point + new XYZ(0, 0, 1), phase);
        }

        // Hanya pintu dan jendela (instance ber-host dinding) punya sisi From/To.
        Room RoomSisi(int arah, Phase phase)
        {
            var w = Host as Wall;
            var lp = _lokasi as LocationPoint;
            if (w == null || lp == null) return null;
            double geser = w.Width / 2 + 1.0;
            XYZ p = lp.Point + FacingOrientation * (arah * geser) + new XYZ(0, 0, 1);
            return _dok.RoomDiTitik(p, phase);
        }
    }

    /// <summary>Grid curtain wall (anggotanya ditambah bagian lain bila perlu).</summary>
    public partial class CurtainGrid : APIObject
    {
    }

    public partial class Wall
    {
        /// <summary>Grid curtain: hanya dinding bertipe curtain; dinding lain null.</summary>
        public CurtainGrid CurtainGrid
        {
            get
            {
                WallType t = WallType;
                return t != null && t.Kind == WallKind.Curtain ? new CurtainGrid() : null;
            }
        }
    }
}
