// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Shape editing pelat (lantai, toposolid): titik-titik bentuk disimpan di elemen (x, y, offset dari muka atas
// acuan) sehingga ikut tersimpan dan ikut roll back. Muka host lewat HostObjectUtils (rujukan muka geometri
// elemen), sambungan ujung dinding (WallUtils), dan dinding berprofil (Wall.Create dengan profil tegak).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class HostObject
    {
        // Titik shape editing: {x, y, offset}; null = shape editing belum aktif.
        internal List<double[]> _titikBentuk;

        /// <summary>Editor bentuk pelat (lantai dan toposolid).</summary>
        internal SlabShapeEditor EditorBentuk()
        {
            if (!(this is Floor) && !(this is Toposolid))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("This element does not support shape editing.");
            return new SlabShapeEditor { _host = this };
        }

        /// <summary>Loop luar sketsa sebagai poligon datar (titik ujung tiap kurva).</summary>
        internal List<XYZ> PoligonLuar()
        {
            if (_sketsa.Count == 0) return new List<XYZ>();
            return CurveLoop.Create(_sketsa[0]).Poligon();
        }
    }

    public partial class Floor
    {
        public SlabShapeEditor GetSlabShapeEditor() { Sah(); return EditorBentuk(); }
    }

    public partial class Toposolid
    {
        public SlabShapeEditor GetSlabShapeEditor() { Sah(); return EditorBentuk(); }
    }

    /// <summary>Shape editing pelat: titik di muka atas, masing-masing dengan offset tegak.</summary>
    public partial class SlabShapeEditor : APIObject
    {
        internal HostObject _host;

        public bool IsEnabled { get { return _host._titikBentuk != null; } }

        /// <summary>Mengaktifkan shape editing: titik di tiap sudut batas luar, offset 0.</summary>
        public void Enable()
        {
            _host.Sah();
            if (IsEnabled) return;
            _host.Document.Ubah(_host);
            _host._titikBentuk = _host.PoligonLuar().Select(p => new[] { p.X, p.Y, 0.0 }).ToList();
        }

        public void ResetSlabShape()
        {
            _host.Sah();
            _host.Document.Ubah(_host);
            _host._titikBentuk = null;
        }

        public SlabShapeVertexArray SlabShapeVertices
        {
            get
            {
                var a = new SlabShapeVertexArray();
                if (_host._titikBentuk != null)
                    for (int i = 0; i < _host._titikBentuk.Count; i++) a.Isi.Add(new SlabShapeVertex { _host = _host, _i = i });
                return a;
            }
        }

        /// <summary>
        /// Titik baru di dalam batas pelat, di permukaannya sekarang (offset ditimbang dari titik yang ada);
        /// titik yang sudah ada di XY yang sama dikembalikan.
        /// </summary>
        public SlabShapeVertex AddPoint(XYZ location)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            _host.Sah();
            List<XYZ> batas = _host.PoligonLuar();
            if (!DiDalam(batas, location))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point is outside the boundary of the slab.");
            Enable();
            List<double[]> t = _host._titikBentuk;
            for (int i = 0; i < t.Count; i++)
                if (Math.Abs(t[i][0] - location.X) < 1e-6 && Math.Abs(t[i][1] - location.Y) < 1e-6)
                    return new SlabShapeVertex { _host = _host, _i = i };
            _host.Document.Ubah(_host);
            t.Add(new[] { location.X, location.Y, Permukaan(t, location) });
            return new SlabShapeVertex { _host = _host, _i = t.Count - 1 };
        }

        /// <summary>Offset tegak titik dari muka atas pelat yang belum dibentuk.</summary>
        public void ModifySubElement(SlabShapeVertex vertex, double offset)
        {
            if (vertex == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("vertex");
            _host.Sah();
            if (vertex._host != _host || _host._titikBentuk == null || vertex._i >= _host._titikBentuk.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex does not belong to this slab.");
            _host.Document.Ubah(_host);
            _host._titikBentuk[vertex._i][2] = offset;
        }

        static double Permukaan(List<double[]> t, XYZ q)
        {
            double bobot = 0, jumlah = 0;
            foreach (double[] p in t)
            {
                double d2 = (p[0] - q.X) * (p[0] - q.X) + (p[1] - q.Y) * (p[1] - q.Y);
                bobot += 1 / d2; jumlah += p[2] / d2;
            }
            return bobot > 0 ? jumlah / bobot : 0;
        }

        /// <summary>Di dalam poligon (denah) atau di tepinya.</summary>
        internal static bool DiDalam(List<XYZ> p, XYZ q)
        {
            if (p.Count < 3) return false;
            for (int i = 0; i < p.Count; i++)
            {
                XYZ a = p[i], b = p[(i + 1) % p.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                double s = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * dx + (q.Y - a.Y) * dy) / l2));
                double ex = a.X + dx * s - q.X, ey = a.Y + dy * s - q.Y;
                if (ex * ex + ey * ey < 1e-12) return true;
            }
            return Geo.DiDalam(p.Select(x => new UV(x.X, x.Y)).ToList(), new UV(q.X, q.Y));
        }
    }

    /// <summary>Satu titik shape editing: posisinya dibaca langsung dari elemen.</summary>
    public partial class SlabShapeVertex : APIObject
    {
        internal HostObject _host;
        internal int _i;

        public XYZ Position
        {
            get
            {
                double[] t = _host._titikBentuk[_i];
                return new XYZ(t[0], t[1], _host.Acuan + t[2]);
            }
        }
    }

    public partial class SlabShapeVertexArray : APIObject, IEnumerable
    {
        internal readonly List<SlabShapeVertex> Isi = new List<SlabShapeVertex>();
        public int Size { get { return Isi.Count; } }
        public bool IsEmpty { get { return Isi.Count == 0; } }
        public SlabShapeVertex get_Item(int index) { return Isi[index]; }
        public IEnumerator GetEnumerator() { return Isi.GetEnumerator(); }
    }

    /// <summary>Muka host: rujukan muka geometri elemen menurut arah normalnya.</summary>
    public static partial class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject)
        {
            return Muka(hostObject, n => n.Z > 1e-3);
        }

        public static IList<Reference> GetBottomFaces(HostObject hostObject)
        {
            return Muka(hostObject, n => n.Z < -1e-3);
        }

        /// <summary>Muka sisi dinding: luar searah Orientation dinding di titik itu, dalam berlawanan.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType sideType)
        {
            Wall w = hostObject as Wall;
            if (w == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The host object must be a wall.");
            Curve c = w.Kurva;
            double tanda = sideType == ShellLayerType.Exterior ? 1 : -1;
            return Muka(hostObject, n => Math.Abs(n.Z) < 1e-3, (n, p) =>
            {
                XYZ q = new XYZ(p.X, p.Y, c.GetEndPoint(0).Z);
                IntersectionResult ir = c.Project(q);
                XYZ arah = c.ComputeDerivatives(ir.Parameter, false).BasisX.Normalize();
                XYZ luar = new XYZ(arah.Y, -arah.X, 0);
                if (w.Flipped) luar = luar.Negate();
                return n.DotProduct(luar) * tanda > 0.5;
            });
        }

        static IList<Reference> Muka(HostObject h, Func<XYZ, bool> arah, Func<XYZ, XYZ, bool> lagi = null)
        {
            if (h == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("hostObject");
            var hasil = new List<Reference>();
            foreach (Solid s in h.AmbilGeometri(new Options { ComputeReferences = true }).OfType<Solid>())
                foreach (Face f in s.Faces)
                {
                    // Normal dan titik dari faset terluas muka itu.
                    XYZ[] seg = f.Segi.OrderByDescending(Geo.Luas).FirstOrDefault();
                    if (seg == null || f.Reference == null) continue;
                    XYZ n = (seg[1] - seg[0]).CrossProduct(seg[2] - seg[0]).Normalize();
                    XYZ p = (seg[0] + seg[1] + seg[2]) / 3.0;
                    if (arah(n) && (lagi == null || lagi(n, p))) hasil.Add(f.Reference);
                }
            return hasil;
        }
    }

    /// <summary>Izin sambung di ujung dinding (stand-in tidak membentuk sambungan, izinnya dicatat).</summary>
    public static partial class WallUtils
    {
        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end)
        {
            Periksa(wall, end);
            return !wall._tanpaSambung[end];
        }

        public static void DisallowWallJoinAtEnd(Wall wall, int end) { Atur(wall, end, true); }

        public static void AllowWallJoinAtEnd(Wall wall, int end) { Atur(wall, end, false); }

        static void Atur(Wall wall, int end, bool larang)
        {
            Periksa(wall, end);
            wall.Document.Ubah(wall);
            wall._tanpaSambung[end] = larang;
        }

        static void Periksa(Wall wall, int end)
        {
            if (wall == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("wall");
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("end", "The end must be 0 or 1.");
            wall.Sah();
        }
    }

    public partial class Wall
    {
        internal bool[] _tanpaSambung = new bool[2];

        // Profil tegak dinding berprofil: {jarak sepanjang kurva lokasi, tinggi dari dasar}; null untuk dinding biasa.
        internal List<double[]> _profil;

        /// <summary>
        /// Dinding dari profil tegak tertutup: kurva lokasi di sepanjang kaki profil, dasar dan tinggi dari
        /// rentang Z profil, bentuknya profil itu setebal tipe dinding.
        /// </summary>
        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            if (profile == null || profile.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be a closed loop of at least three curves.");
            CurveLoop loop;
            try { loop = CurveLoop.Create(profile); }
            catch (Exception) { throw new Autodesk.Revit.Exceptions.ArgumentException("The profile curves are not contiguous."); }
            if (loop.IsOpen() || !loop.HasPlane()) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed and planar.");
            XYZ n = loop.GetPlane().Normal;
            if (Math.Abs(n.Z) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must lie in a vertical plane.");
            List<XYZ> p = loop.Poligon();
            XYZ arah = new XYZ(-n.Y, n.X, 0).Normalize();
            double s0 = p.Min(q => q.DotProduct(arah)), s1 = p.Max(q => q.DotProduct(arah));
            double z0 = p.Min(q => q.Z), z1 = p.Max(q => q.Z);
            XYZ o = p[0] - arah * p[0].DotProduct(arah);
            Curve kaki = Line.CreateBound(new XYZ(o.X, o.Y, z0) + arah * s0, new XYZ(o.X, o.Y, z0) + arah * s1);
            Level lv = document.GetElement(levelId) as Level;
            if (lv == null) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            Wall w = Create(document, kaki, wallTypeId, levelId, z1 - z0, z0 - lv.ProjectElevation, false, structural);
            w._profil = p.Select(q => new[] { q.DotProduct(arah) - s0, q.Z - z0 }).ToList();
            return w;
        }

        /// <summary>Solid dinding berprofil: profil didorong setebal dinding, simetris terhadap bidangnya.</summary>
        internal Solid SolidProfil()
        {
            double t = Tebal;
            if (_profil == null || t <= 0 || !(Kurva is Line)) return null;
            XYZ a = Kurva.GetEndPoint(0), arah = ((Line)Kurva).Direction;
            XYZ n = new XYZ(arah.Y, -arah.X, 0);
            XYZ awal = new XYZ(a.X, a.Y, Dasar) - n * (t / 2);
            var loop = CurveLoop.Create(Solid.Garis(_profil.Select(q => awal + arah * q[0] + XYZ.BasisZ * q[1]).ToList()));
            return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, n, t);
        }
    }
}
