// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Pabrik elemen: Creation.Document (doc.Create, di proyek) dan Creation.FamilyItemFactory (doc.FamilyCreate, di
// family). Keduanya turunan ItemFactoryBase (garis detail/model dan dimensi ada di Tampilan/Pabrik.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class ItemFactoryBase
    {
        /// <summary>Family instance khusus view (komponen detail, simbol anotasi, legend).</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            if (specView == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("specView");
            Penempat.Periksa(DokumenPabrik, symbol);
            if (symbol.Family.FamilyPlacementType != FamilyPlacementType.ViewBased)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family is not view based.");
            FamilyInstance fi = Penempat.Baru(symbol, StructuralType.NonStructural);
            fi._lokasi = new LocationPoint(origin ?? XYZ.Zero);
            fi._tampilanId = specView.Id;
            return DokumenPabrik.Tambah(fi);
        }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            return ReferencePlane.Buat(DokumenPabrik, bubbleEnd, freeEnd, cutVec, pView);
        }
    }

    /// <summary>Pabrik elemen proyek (Document.Create).</summary>
    public partial class Document : ItemFactoryBase
    {
        private readonly Autodesk.Revit.DB.Document _dok;

        internal Document(Autodesk.Revit.DB.Document dok) { _dok = dok; }

        internal override Autodesk.Revit.DB.Document DokumenPabrik { get { return _dok; } }

        /// <summary>Instance di titik; levelnya level tertinggi yang tidak di atas titik itu.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            Penempat.Periksa(_dok, symbol);
            Level lv = _dok.Semua.OfType<Level>().Where(l => l.ProjectElevation <= location.Z + 1e-9)
                .OrderByDescending(l => l.ProjectElevation).FirstOrDefault()
                ?? _dok.Semua.OfType<Level>().OrderBy(l => l.ProjectElevation).FirstOrDefault();
            return Penempat.DiTitik(_dok, location, symbol, lv, null, structuralType);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            Penempat.Periksa(_dok, symbol);
            return Penempat.DiTitik(_dok, location, symbol, level, null, structuralType);
        }

        /// <summary>Instance ber-host (pintu, jendela di dinding): levelnya level host.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            if (host == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("host");
            Penempat.Periksa(_dok, symbol);
            return Penempat.DiTitik(_dok, location, symbol, _dok.GetElement(host.LevelId) as Level, host, structuralType);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            Penempat.Periksa(_dok, symbol);
            return Penempat.DiTitik(_dok, location, symbol, level, host, structuralType);
        }

        /// <summary>Instance berbasis kurva (balok): kurva lokasinya.</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            Penempat.Periksa(_dok, symbol);
            FamilyInstance fi = Penempat.Baru(symbol, structuralType);
            fi._lokasi = new LocationCurve(curve.Clone());
            fi._levelId = level == null ? ElementId.InvalidElementId : level.Id;
            return _dok.Tambah(fi);
        }

        /// <summary>Room di titik UV pada level: batasnya dicari dari dinding di level itu (lihat Room).</summary>
        public Room NewRoom(Level level, UV point)
        {
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            if (point == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("point");
            if (_dok.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Rooms cannot be created in a family document.");
            return Room.Buat(_dok, level, point);
        }

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            if (roomId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("roomId");
            if (point == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("point");
            return RoomTag.Buat(_dok, roomId, point, viewId);
        }

        /// <summary>Lubang persegi di dinding, dari dua sudut berhadapan.</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            if (wall == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("wall");
            return Opening.DiDinding(_dok, wall, pntStart, pntEnd);
        }

        /// <summary>Lubang dari profil di lantai, atap, atau plafon.</summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            // bPerpendicularFace is not passed on, so Opening.DiPelat builds the opening the same
            // way for true and false; in Revit, true cuts the opening perpendicular to the host
            // face and false cuts it vertically.
            if (hostElement == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("hostElement");
            return Opening.DiPelat(_dok, hostElement, profile);
        }
    }

    /// <summary>Pabrik elemen family (Document.FamilyCreate).</summary>
    public partial class FamilyItemFactory : ItemFactoryBase
    {
        private readonly Autodesk.Revit.DB.Document _dok;

        internal FamilyItemFactory(Autodesk.Revit.DB.Document dok) { _dok = dok; }

        internal override Autodesk.Revit.DB.Document DokumenPabrik { get { return _dok; } }

        /// <summary>Extrusion: profil di bidang sketsa, didorong sepanjang normalnya sejauh end.</summary>
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            if (profile == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profile");
            if (sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sketchPlane");
            if (Math.Abs(end) < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion end cannot be zero.");
            List<CurveLoop> loop = Bangun.Loop(profile);
            XYZ n = sketchPlane.GetPlane().Normal;
            PadaBidang(loop, sketchPlane);
            Solid s = end > 0
                ? GeometryCreationUtilities.CreateExtrusionGeometry(loop, n, end)
                : GeometryCreationUtilities.CreateExtrusionGeometry(loop, n.Negate(), -end);
            Extrusion e = GenericForm.Buat(_dok, new Extrusion { _awal = 0, _akhir = end }, isSolid, s);
            return e;
        }

        /// <summary>Blend: dua profil (atas dan dasar) yang disambung permukaan bergaris lurus.</summary>
        public Blend NewBlend(bool isSolid, CurveArray topProfile, CurveArray baseProfile, SketchPlane sketchPlane)
        {
            if (topProfile == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("topProfile");
            if (baseProfile == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("baseProfile");
            if (sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sketchPlane");
            CurveLoop bawah = Bangun.Loop(baseProfile), atas = Bangun.Loop(topProfile);
            PadaBidang(new List<CurveLoop> { bawah }, sketchPlane);
            Plane p = sketchPlane.GetPlane();
            if (Math.Abs((atas.First().GetEndPoint(0) - p.Origin).DotProduct(p.Normal)) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The top profile must not lie in the sketch plane.");
            Solid s = GeometryCreationUtilities.CreateBlendGeometry(bawah, atas, null);
            return GenericForm.Buat(_dok, new Blend(), isSolid, s);
        }

        /// <summary>Revolution: profil diputar mengelilingi sumbu (garis di bidang sketsa) dari startAngle ke endAngle.</summary>
        public Revolution NewRevolution(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, Line axis, double startAngle, double endAngle)
        {
            if (profile == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profile");
            if (sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("sketchPlane");
            if (axis == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("axis");
            if (endAngle <= startAngle || endAngle - startAngle > 2 * Math.PI + 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The angles must satisfy start < end <= start + 2 pi.");
            List<CurveLoop> loop = Bangun.Loop(profile);
            PadaBidang(loop, sketchPlane);
            XYZ o = axis.GetEndPoint(0), z = axis.Direction.Normalize();
            // Sumbu X bingkai: tegak lurus sumbu, di bidang profil, ke arah profil.
            XYZ pusat = loop.SelectMany(l => l.Select(c => c.Evaluate(0.5, true))).Aggregate(XYZ.Zero, (a, b) => a + b)
                / loop.Sum(l => l.Count());
            XYZ x = pusat - o - z * (pusat - o).DotProduct(z);
            if (x.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile lies on the axis.");
            x = x.Normalize();
            Solid s = GeometryCreationUtilities.CreateRevolvedGeometry(new Frame(o, x, z.CrossProduct(x), z), loop, startAngle, endAngle);
            return GenericForm.Buat(_dok, new Revolution { _sudutAwal = startAngle, _sudutAkhir = endAngle }, isSolid, s);
        }

        /// <summary>Sweep: profil (bidang XY lokalnya) ditaruh tegak lurus jalur di kurva ke-n lalu disapu sepanjang jalur.</summary>
        public Sweep NewSweep(bool isSolid, CurveArray path, SketchPlane pathPlane, SweepProfile profile, int profileLocationCurveIndex, ProfilePlaneLocation profilePlaneLocation)
        {
            if (path == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("path");
            if (pathPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("pathPlane");
            if (profile == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profile");
            var jalur = new List<Curve>();
            foreach (Curve c in path) jalur.Add(c);
            if (profileLocationCurveIndex < 0 || profileLocationCurveIndex >= jalur.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("profileLocationCurveIndex", "The index is out of range.");
            Curve k = jalur[profileLocationCurveIndex];
            double par = profilePlaneLocation == ProfilePlaneLocation.Start ? 0 : profilePlaneLocation == ProfilePlaneLocation.End ? 1 : 0.5;
            Transform d = k.ComputeDerivatives(par, true);
            Transform bingkai = Bangun.Bingkai(d.Origin, d.BasisX, pathPlane.GetPlane().Normal);
            CurveLoop jalurLoop = CurveLoop.Create(Bangun.Urut(jalur));
            int idx = jalurLoop.ToList().FindIndex(c => c.GetEndPoint(0).IsAlmostEqualTo(k.GetEndPoint(0)) || c.GetEndPoint(1).IsAlmostEqualTo(k.GetEndPoint(1)));
            Curve kDiLoop = jalurLoop.ToList()[Math.Max(0, idx)];
            double parLoop = kDiLoop.GetEndPoint(0).IsAlmostEqualTo(k.GetEndPoint(0)) ? kDiLoop.ComputeRawParameter(par) : kDiLoop.ComputeRawParameter(1 - par);
            Solid s = GeometryCreationUtilities.CreateSweptGeometry(jalurLoop, Math.Max(0, idx), parLoop, Bangun.Pindah(profile.Loop(), bingkai));
            return GenericForm.Buat(_dok, new Sweep(), isSolid, s);
        }

        /// <summary>Swept blend: profil bawah di awal kurva jalur, profil atas di ujungnya.</summary>
        public SweptBlend NewSweptBlend(bool isSolid, Curve path, SketchPlane pathPlane, SweepProfile bottomProfile, SweepProfile topProfile)
        {
            if (path == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("path");
            if (pathPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("pathPlane");
            if (bottomProfile == null || topProfile == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException(bottomProfile == null ? "bottomProfile" : "topProfile");
            List<CurveLoop> bawah = bottomProfile.Loop(), atas = topProfile.Loop();
            if (bawah.Count != 1 || atas.Count != 1)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Each swept blend profile must be a single loop.");
            XYZ n = pathPlane.GetPlane().Normal;
            Transform d0 = path.ComputeDerivatives(0, true), d1 = path.ComputeDerivatives(1, true);
            var profil = new List<CurveLoop>
            {
                Bangun.Pindah(bawah, Bangun.Bingkai(d0.Origin, d0.BasisX, n))[0],
                Bangun.Pindah(atas, Bangun.Bingkai(d1.Origin, d1.BasisX, n))[0]
            };
            Solid s = GeometryCreationUtilities.CreateSweptBlendGeometry(path, new List<double> { path.GetEndParameter(0), path.GetEndParameter(1) }, profil, null);
            return GenericForm.Buat(_dok, new SweptBlend { _profilBawah = profil[0], _profilAtas = profil[1] }, isSolid, s);
        }

        /// <summary>Loft bentuk konseptual: tiap ReferenceArray = satu penampang (rujukan kurva model).</summary>
        public Form NewLoftForm(bool isSolid, ReferenceArrayArray profiles)
        {
            if (profiles == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profiles");
            var loop = new List<CurveLoop>();
            foreach (ReferenceArray ra in profiles)
            {
                var k = new List<Curve>();
                foreach (Reference r in ra)
                {
                    var ce = _dok.GetElement(r) as CurveElement;
                    if (ce == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A profile reference is not a model curve.");
                    k.Add(ce.GeometryCurve);
                }
                if (k.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("A profile is empty.");
                loop.Add(CurveLoop.Create(Bangun.Urut(k)));
            }
            if (loop.Count < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A loft needs at least two profiles.");
            Solid s = GeometryCreationUtilities.CreateLoftGeometry(loop, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
            return GenericForm.Buat(_dok, new Form(), isSolid, s);
        }

        /// <summary>Family instance bersarang di dokumen family.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            if (location == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            Penempat.Periksa(_dok, symbol);
            return Penempat.DiTitik(_dok, location, symbol, null, null, structuralType);
        }

        // Profil harus terletak di bidang sketsa.
        private static void PadaBidang(List<CurveLoop> loop, SketchPlane sp)
        {
            Plane p = sp.GetPlane();
            foreach (CurveLoop l in loop)
                foreach (Curve c in l)
                    foreach (XYZ q in c.Tessellate())
                        if (Math.Abs((q - p.Origin).DotProduct(p.Normal)) > 1e-6)
                            throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not in the sketch plane.");
        }
    }

    public partial class Application
    {
        public CurveLoopsProfile NewCurveLoopsProfile(CurveArrArray profile)
        {
            if (profile == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("profile");
            return new CurveLoopsProfile(profile);
        }
    }

    /// <summary>Pemeriksaan dan pembuatan family instance bersama untuk semua pabrik.</summary>
    internal static class Penempat
    {
        internal static void Periksa(Autodesk.Revit.DB.Document dok, FamilySymbol symbol)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (symbol.Document != dok) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol does not belong to this document.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
        }

        internal static FamilyInstance Baru(FamilySymbol symbol, StructuralType st)
        {
            var fi = new FamilyInstance
            {
                _tipeId = symbol.Id,
                _kategoriId = symbol._kategoriId,
                _struktur = st,
                _nama = symbol.Name
            };
            Family f = symbol.Family;
            if (f != null) Keluarga.DeklarasiInstance(f, fi);
            return fi;
        }

        internal static FamilyInstance DiTitik(Autodesk.Revit.DB.Document dok, XYZ titik, FamilySymbol symbol, Level level, Element host, StructuralType st)
        {
            Family f = symbol.Family;
            if (f != null && f.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted && host == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("This family requires a host.");
            if (f != null && f.FamilyPlacementType == FamilyPlacementType.ViewBased)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A view based family must be placed in a view.");
            FamilyInstance fi = Baru(symbol, st);
            double putar = 0;
            if (host is Wall)
            {
                // Di dinding: titik diproyeksikan ke garis lokasinya dan instance menghadap arah dinding.
                Curve c = ((Wall)host).Kurva;
                IntersectionResult ir = c.Project(titik);
                XYZ p = ir.XYZPoint;
                titik = new XYZ(p.X, p.Y, titik.Z);
                XYZ arah = c.ComputeDerivatives(ir.Parameter, false).BasisX;
                putar = Math.Atan2(arah.Y, arah.X);
            }
            fi._lokasi = new LocationPoint(titik, putar);
            fi._indukId = host == null ? ElementId.InvalidElementId : host.Id;
            fi._levelId = level == null ? ElementId.InvalidElementId : level.Id;
            if (f != null && f.FamilyPlacementType == FamilyPlacementType.TwoLevelsBased) fi.DeklarasiKolom(dok, level);
            return dok.Tambah(fi);
        }
    }
}
