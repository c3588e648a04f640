/*
 * Resolves "From Room: X" and "To Room: X" take-off names to parameter values read from the room
 * on the requested side of an element. Read strips the prefix, and SideRoom picks the room: first
 * a family instance's own From/To room, otherwise a probe point pushed off the element's facing
 * direction and looked up in the host and then in each linked document. The offered names come
 * from host and linked rooms, and Extend adds them only when the pool holds room-aware elements.
 * Every lookup shares one static cache of link documents and transforms, keyed on the host
 * document and rebuilt after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Rennovel
{
    // From Room / To Room — take-off values read from the rooms on either side
    static class RoomRef
    {
        /// <summary>
        /// Matching against these prefixes ignores case, and the text after the prefix is trimmed,
        /// so "from room:  Number" still reads the Number parameter.
        /// </summary>
        public const string FROM = "From Room: ";
        public const string TO   = "To Room: ";

        /// <summary>
        /// Cache state for Links: the host document the list was built for, the tick count when it
        /// was built, and the (link document, host-to-link transform) pairs.
        /// </summary>
        static Document _lHost;
        static int _lTick;
        static List<KeyValuePair<Document, Transform>> _lDocs;

        /// <summary>
        /// Only elements whose category id equals one of these five fixed ids count. A missing
        /// category, or an id that Util.Eid fails to read, returns false.
        /// </summary>
        public static bool IsRoomAware(Element e)
        {
            if (e == null || e.Category == null) return false;
            long c;
            try { c = Util.Eid(e.Category.Id); } catch { return false; }
            return c == -2000023L || c == -2000014L
                || c == -2000011L || c == -2000170L || c == -2000090L;
        }

        /// <summary>
        /// Only the first 50 elements of the pool are checked, so a room-aware element further
        /// along does not switch the room names on.
        /// </summary>
        public static bool AnyRoomAware(IEnumerable<Element> pool)
        {
            return pool.Take(50).Any(IsRoomAware);
        }

        public static bool IsCross(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            return name.StartsWith(FROM, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(TO, StringComparison.OrdinalIgnoreCase);
        }

        // the "From Room: X" / "To Room: X" names a take-off offers
        public static List<string> Names(Document doc)
        {
            List<Element> rooms = AllRooms(doc);
            List<string> names = new List<string>();
            if (rooms.Count == 0) return names;
            // Parameter names are taken from the room list together with the first room's own
            // document. That document may be a link's when the host has no rooms.
            foreach (string p in Util.ParamNames(rooms, rooms[0].Document, 50))
            {
                names.Add(FROM + p);
                names.Add(TO + p);
            }
            return names; // params only — the rooms themselves aren't quantities
        }

        // the step pools room-aware elements, so the seeded names join them
        public static List<string> Extend(List<string> baseNames, IEnumerable<Element> pool,
            Document doc)
        {
            if (!AnyRoomAware(pool)) return baseNames;
            List<string> n = new List<string>(baseNames);
            n.AddRange(Names(doc));
            return n;
        }

        // the value a "From/To" name reads for an element. A plain name falls
        // through to Util.FindParam unchanged; the side is only decided for a
        // name that asks for one, so nothing existing shifts.
        public static string Read(Document doc, Element el, string name)
        {
            if (el == null || string.IsNullOrEmpty(name)) return "";
            string side = null, pn = null;
            if (name.StartsWith(FROM, StringComparison.OrdinalIgnoreCase))
            { side = "from"; pn = name.Substring(FROM.Length).Trim(); }
            else if (name.StartsWith(TO, StringComparison.OrdinalIgnoreCase))
            { side = "to"; pn = name.Substring(TO.Length).Trim(); }
            if (side == null)
                return Util.ParamToString(Util.FindParam(el, doc, name)).Trim();

            // If no room is found on the requested side, the result is an empty string rather than
            // a lookup on the element itself.
            Room r = SideRoom(doc, el, side);
            if (r == null) return "";

            // number and name are read straight from the side's room
            string low = pn.ToLowerInvariant();
            // Both spellings map to the built-in room number. If that parameter is missing, the
            // name falls through to the general lookup below.
            if (low == "number" || low == "nomor")
            {
                Parameter p = r.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                if (p != null) return (p.AsString() ?? "").Trim();
            }
            if (low == "name" || low == "nama")
            {
                Parameter p = r.get_Parameter(BuiltInParameter.ROOM_NAME);
                if (p != null) return (p.AsString() ?? "").Trim();
            }
            // The lookup runs against the room's own document, which matters when the room comes
            // from a link.
            return Util.ParamToString(Util.FindParam(r, r.Document, pn)).Trim();
        }

        // every room in the file and in its links
        public static List<Element> AllRooms(Document doc)
        {
            List<Element> all = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType().ToElements().ToList();
            foreach (KeyValuePair<Room, Transform> lr in LinkRooms(doc))
                all.Add(lr.Key);
            return all;
        }

        // each linked room with its link-to-host transform
        public static List<KeyValuePair<Room, Transform>> LinkRooms(Document doc)
        {
            List<KeyValuePair<Room, Transform>> rooms = new List<KeyValuePair<Room, Transform>>();
            foreach (KeyValuePair<Document, Transform> lk in Links(doc))
            {
                Transform toHost;
                // Links stores host-to-link transforms, so inverting them here gives link-to-host.
                // A link whose transform cannot be inverted is skipped.
                try { toHost = lk.Value.Inverse; } catch { continue; }
                foreach (Element le in new FilteredElementCollector(lk.Key)
                    .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
                {
                    Room r = le as Room;
                    if (r != null) rooms.Add(new KeyValuePair<Room, Transform>(r, toHost));
                }
            }
            return rooms;
        }

        // ===================================================== which room ===================

        // the room on a given side of an element: the instance's own answer
        // first (it is the exact boundary pair), then a probe on that side
        public static Room SideRoom(Document doc, Element el, string side)
        {
            if (el is FamilyInstance)
            {
                Room d = RoomOf(doc, el, "from"), t = RoomOf(doc, el, "to");
                // When the instance reports a room on either side, that answer is final. A null on
                // the requested side is returned as is and is not probed.
                if (d != null || t != null) return side == "from" ? d : t;
            }
            return Probe(doc, el, side);
        }

        // a point on the side of the element's face, a foot above it,
        // looked up in the host and in every room link
        static Room Probe(Document doc, Element el, string side)
        {
            if (el == null) return null;
            // off starts at one foot. For a wall, half its width is added: a 0.5 ft wall gives
            // 1.25 ft from the location line. Because that line is the wall's centre, the probe
            // point lands about one foot clear of the face.
            XYZ n = Normal(el); double off = 1.0;
            Wall w = el as Wall;
            if (w != null) { try { off += w.Width * 0.5; } catch { } }
            Phase ph = PhaseOf(doc, el);
            foreach (XYZ base2 in Anchors(el))
            {
                if (base2 == null) continue;
                // From is behind the facing direction and To is in front of it. Without a normal,
                // the anchor itself is probed.
                XYZ p = n == null ? base2 : (side == "from" ? base2 - n * off : base2 + n * off);
                // The point is raised one foot above the anchor so that it sits inside the room
                // volume rather than on its floor plane.
                Room hit = At(doc, new XYZ(p.X, p.Y, p.Z + 1.0), ph);
                if (hit != null) return hit;
            }
            return null;
        }

        static XYZ Normal(Element el)
        {
            Wall w = el as Wall;
            if (w != null) { try { return w.Orientation; } catch { } }
            FamilyInstance fi = el as FamilyInstance;
            if (fi != null) { try { return fi.FacingOrientation; } catch { } }
            return null;
        }

        static IEnumerable<XYZ> Anchors(Element el)
        {
            LocationCurve lc = el.Location as LocationCurve;
            if (lc != null && lc.Curve != null)
            {
                // The midpoint is tried first and the quarter points after it, so that an opening
                // or a gap at mid-length can still find a room further along the curve.
                foreach (double t in new[] { 0.5, 0.25, 0.75 })
                {
                    XYZ p = null;
                    try { p = lc.Curve.Evaluate(t, true); } catch { }
                    if (p != null) yield return p;
                }
                // A curve-based element stops here and never falls back to a single point.
                yield break;
            }
            XYZ o = null;
            try { o = Util.GetPoint(el); } catch { }
            if (o != null) yield return o;
        }

        static Room At(Document doc, XYZ p, Phase ph)
        {
            // The lookup goes in order: the host at the element's phase, the host without a phase,
            // then each link. For a link, the point is converted into link coordinates first. The
            // first room found wins.
            try { if (ph != null) { Room r = doc.GetRoomAtPoint(p, ph); if (r != null) return r; } }
            catch { }
            try { Room r = doc.GetRoomAtPoint(p); if (r != null) return r; } catch { }
            foreach (KeyValuePair<Document, Transform> lr in Links(doc))
            {
                try { Room r = lr.Key.GetRoomAtPoint(lr.Value.OfPoint(p)); if (r != null) return r; }
                catch { }
            }
            return null;
        }
        // the (link document, host-to-link transform) pairs, gathered once and
        // kept for ten seconds — every element asks, so the links are not
        // re-walked per element
        static List<KeyValuePair<Document, Transform>> Links(Document doc)
        {
            // The cache is reused only for the same host document object and within 10000 ms. Any
            // other document rebuilds it and replaces it for all callers.
            if (_lDocs != null && object.ReferenceEquals(_lHost, doc)
                && Math.Abs(Environment.TickCount - _lTick) < 10000) return _lDocs;
            List<KeyValuePair<Document, Transform>> ok = new List<KeyValuePair<Document, Transform>>();
            try
            {
                foreach (Element le in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkInstance)))
                {
                    RevitLinkInstance ri = le as RevitLinkInstance;
                    if (ri == null) continue;
                    Document ld = null;
                    Transform inv = null;
                    // A link that is unloaded or whose transform fails is left out silently, so
                    // rooms from it are never found.
                    try { ld = ri.GetLinkDocument(); inv = ri.GetTotalTransform().Inverse; }
                    catch { }
                    if (ld != null && inv != null)
                        ok.Add(new KeyValuePair<Document, Transform>(ld, inv));
                }
            }
            catch { }
            _lHost = doc;
            _lTick = Environment.TickCount;
            _lDocs = ok;
            return ok;
        }

        static Phase PhaseOf(Document doc, Element el)
        {
            try
            {
                // The element's created phase is used. An invalid id or any failure yields null,
                // and callers then use their phaseless lookups.
                if (el.CreatedPhaseId != null && el.CreatedPhaseId != ElementId.InvalidElementId)
                    return doc.GetElement(el.CreatedPhaseId) as Phase;
            }
            catch { }
            return null;
        }

        // the instance's own From/To Room
        public static Room RoomOf(Document doc, Element el, string side)
        {
            FamilyInstance fi = el as FamilyInstance;
            if (fi == null) return null;
            Phase ph = PhaseOf(doc, fi);
            try
            {
                // The phase-specific From/To room is tried first. On a null phase or an exception,
                // the phaseless properties are used instead.
                if (ph != null) return side == "from" ? fi.get_FromRoom(ph) : fi.get_ToRoom(ph);
            }
            catch { }
            try { return side == "from" ? fi.FromRoom : fi.ToRoom; } catch { return null; }
        }
    }
}
