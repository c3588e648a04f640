/*
 * Rebuilds Revit solids as family geometry and places family instances. One path fits a circular
 * profile swept along a polyline axis taken from a solid's triangulated faces. Another tests
 * whether a solid is a prism between two parallel sets of planar faces, then turns its base faces
 * into profile loops of lines, arcs or circles in a local u/v frame. Helpers supply edge points, a
 * bounding diagonal, face normals and perpendicular vectors for these tests. Further methods place
 * a symbol (adaptive or ordinary, with a fallback), measure item bounding boxes and add named
 * reference planes at an item's edges; successful placement is recorded in shared static
 * collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    public partial class CmdConvert3D : IExternalCommand
    {
        /// <summary>
        /// Conv3D.Pipa reads the flat triangle coordinates and returns axis points plus a radius R.
        /// The method returns true only when Cocok accepts a created sweep against vol. Fewer than
        /// two axis points, a non-positive radius, or no accepted sweep gives false.
        /// </summary>
        static bool Sapu(Document fd, Solid s, double vol, List<string> log)
        {
            double R;
            double[][] pipa = Conv3D.Pipa(Segitiga(s), out R);
            if (pipa == null || pipa.Length < 2 || R <= 0) return false;
            try
            {
                // Only the first three entries of each row are used, as x, y and z.
                XYZ[] titik = new XYZ[pipa.Length];
                for (int k = 0; k < titik.Length; k++)
                    titik[k] = new XYZ(pipa[k][0], pipa[k][1], pipa[k][2]);
                // arah = dari titik pertama ke titik kedua garis sumbu
                XYZ arah = titik[1].Subtract(titik[0]).Normalize();
                // Consecutive axis points are joined by bound lines. Two coincident points make
                // CreateBound throw, and the outer catch logs that.
                CurveArray sumbu = new CurveArray();
                for (int k = 0; k + 1 < titik.Length; k++)
                    sumbu.Append(Line.CreateBound(titik[k], titik[k + 1]));
                XYZ normal = null;
                // The sketch plane normal comes from the first bend in the axis, the cross product
                // of two consecutive segments. For example, points (0,0,0), (1,0,0), (1,1,0) give
                // (1,0,0)×(0,1,0) = (0,0,1).
                for (int i = 1; i + 1 < titik.Length && normal == null; i++)
                {
                    XYZ silang = titik[i].Subtract(titik[i - 1])
                                         .CrossProduct(titik[i + 1].Subtract(titik[i]));
                    if (silang.GetLength() > 1e-9) normal = silang.Normalize();
                }
                // For a straight axis every cross product is near zero, so any vector
                // perpendicular to arah is used instead. The plane then contains the axis.
                if (normal == null) normal = Tegak(arah);
                if (normal == null) return false;
                SketchPlane bidang = SketchPlane.Create(fd,
                    Plane.CreateByNormalAndOrigin(normal, titik[0]));
                string sebab = "";
                // Two profile placements are tried: a circle at the origin in the XY plane, then a
                // circle at the first axis point facing along the axis. Only the first exception
                // message is kept.
                for (int pj = 0; pj < 2; pj++)
                    try
                    {
                        CurveArrArray profil = new CurveArrArray();
                        profil.Append(pj == 0
                            ? Bulat(XYZ.Zero, XYZ.BasisZ, R)
                            : Bulat(titik[0], arah, R));
                        SweepProfile sp = fd.Application.Create.NewCurveLoopsProfile(profil);
                        Sweep sw = fd.FamilyCreate.NewSweep(
                            true, sumbu, bidang, sp, 0, ProfilePlaneLocation.Start);
                        if (Cocok(fd, sw, vol, "sweep", log)) return true;
                    }
                    catch (Exception e) { if (sebab.Length == 0) sebab = e.Message; }
                // The info line is written only when an attempt threw; sweeps that Cocok rejects
                // without an exception log nothing here.
                if (sebab.Length > 0)
                    log.Add("[INFO] Satu benda berbentuk pipa, tetapi Revit menolak sweep-nya ("
                            + sebab + ").");
            }
            catch (Exception e)
            {
                log.Add("[INFO] Satu benda berbentuk pipa, tetapi Revit menolak sweep-nya ("
                    + e.Message + ").");
            }
            return false;
        }

        /// <summary>
        /// Builds a closed circle of radius r on the plane through pusat with the given normal. It
        /// uses two half arcs, 0..π and π..2π, which meet end to end.
        /// </summary>
        static CurveArray Bulat(XYZ pusat, XYZ normal, double r)
        {
            Plane bidang = Plane.CreateByNormalAndOrigin(normal, pusat);
            CurveArray c = new CurveArray();
            c.Append(Arc.Create(bidang, r, 0, Math.PI));
            c.Append(Arc.Create(bidang, r, Math.PI, 2 * Math.PI));
            return c;
        }

        // segitiga seluruh benda {x,y,z,...}, mentriangulasi seluruh muka
        static double[] Segitiga(Solid s)
        {
            // Each triangle adds nine values, x, y and z for each of its three vertices, so the
            // length is 9 × triangle count. Faces whose Triangulate returns null are skipped.
            List<double> d = new List<double>();
            try
            {
                foreach (Autodesk.Revit.DB.Face muka in s.Faces)
                {
                    Autodesk.Revit.DB.Mesh m = muka.Triangulate();
                    if (m == null) continue;
                    for (int i = 0; i < m.NumTriangles; i++)
                    {
                        MeshTriangle t = m.get_Triangle(i);
                        for (int k = 0; k < 3; k++)
                        {
                            XYZ v = t.get_Vertex(k);
                            d.Add(v.X); d.Add(v.Y); d.Add(v.Z);
                        }
                    }
                }
            }
            catch { return new double[0]; }
            return d.ToArray();
        }

        // Benda berbentuk prisma: semua titik terletak pada dua bidang datar
        // yang saling berhadapan — sumbu, ketinggian bawah dan atas, alas dan tutup
        static bool DuaBidang(Solid s, out XYZ sumbu, out double bawah, out double atas,
            out List<PlanarFace> alas, out List<PlanarFace> tutup)
        {
            // The outputs are reset first, so every false return leaves them null or zero.
            sumbu = null; bawah = 0; atas = 0; alas = null; tutup = null;
            FaceArray muka;
            try { muka = s.Faces; } catch { return false; }
            // A solid with fewer than three faces cannot be a prism, so it is rejected at once.
            if (muka == null || muka.Size < 3) return false;
            List<PlanarFace> datar = new List<PlanarFace>();
            foreach (Autodesk.Revit.DB.Face f in muka)
            {
                PlanarFace pf = f as PlanarFace;
                // Only planar faces with a usable unit normal can supply an axis candidate.
                if (pf != null && Arah(pf) != null) datar.Add(pf);
            }
            if (datar.Count < 2) return false;
            List<XYZ> titik = Titik(s);
            if (titik.Count < 3) return false;
            // The tolerance scales with size: 1e-5 of the point cloud's diagonal, and never below
            // 1e-6. For example, a 10 ft diagonal gives 1e-4.
            double toleransi = Math.Max(1e-6, Diagonal(titik) * 1e-5);
            // Candidates are sorted by |Z| of the normal, so horizontal faces, which give a
            // vertical axis, are tried first.
            List<int> urut = Enumerable.Range(0, datar.Count)
                .OrderByDescending(k => Math.Abs(Arah(datar[k]).Z)).ToList();
            List<XYZ> coba = new List<XYZ>();
            foreach (int i in urut)
            {
                XYZ a = Arah(datar[i]);
                // A direction parallel or antiparallel (|dot| > 0.9999) to one already tried would
                // give the same result, so it is skipped.
                if (coba.Any(x => Math.Abs(x.DotProduct(a)) > 0.9999)) continue;
                coba.Add(a);
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (XYZ p in titik)
                {
                    double d = p.DotProduct(a);
                    if (d < lo) lo = d;
                    if (d > hi) hi = d;
                }
                // An extent of no more than ten tolerances along the axis is treated as flat and
                // rejected.
                if (hi - lo <= toleransi * 10) continue;
                bool ok = true;
                // Every edge point must lie on the lo plane or the hi plane within tolerance. A
                // tessellated point halfway up a curved side edge rejects this axis.
                foreach (XYZ p in titik)
                {
                    double d = p.DotProduct(a);
                    if (Math.Abs(d - lo) > toleransi && Math.Abs(d - hi) > toleransi)
                    { ok = false; break; }
                }
                if (!ok) continue;
                List<PlanarFace> bawahL = new List<PlanarFace>();
                List<PlanarFace> atasL = new List<PlanarFace>();
                // Bottom faces must face against the axis with their origin on lo. Top faces must
                // face along it with their origin on hi. Faces whose Origin throws are skipped.
                foreach (PlanarFace f in datar)
                {
                    double na = Arah(f).DotProduct(a);
                    double dj;
                    try { dj = f.Origin.DotProduct(a); }
                    catch { continue; }
                    if (na < -0.9999 && Math.Abs(dj - lo) <= toleransi) bawahL.Add(f);
                    else if (na > 0.9999 && Math.Abs(dj - hi) <= toleransi) atasL.Add(f);
                }
                // The axis is accepted only when it has at least one bottom face and one top face.
                if (bawahL.Count == 0 || atasL.Count == 0) continue;
                sumbu = a; bawah = lo; atas = hi;
                alas = bawahL; tutup = atasL;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gathers tessellated points from every edge; shared vertices appear more than once. If an
        /// exception occurs, the points gathered so far are still returned.
        /// </summary>
        static List<XYZ> Titik(Solid s)
        {
            List<XYZ> d = new List<XYZ>();
            try
            {
                foreach (Edge t in s.Edges)
                {
                    var pt = t.Tessellate();
                    if (pt != null) d.AddRange(pt);
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Returns the diagonal length of the axis-aligned box around the points; an empty list
        /// gives 0. For example, a span of 3 by 4 by 0 gives 5.
        /// </summary>
        static double Diagonal(List<XYZ> titik)
        {
            if (titik.Count == 0) return 0;
            double ax = double.MaxValue, ay = ax, az = ax;
            double bx = double.MinValue, by = bx, bz = bx;
            foreach (XYZ p in titik)
            {
                ax = Math.Min(ax, p.X); bx = Math.Max(bx, p.X);
                ay = Math.Min(ay, p.Y); by = Math.Max(by, p.Y);
                az = Math.Min(az, p.Z); bz = Math.Max(bz, p.Z);
            }
            return Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)
                             + (bz - az) * (bz - az));
        }

        /// <summary>
        /// Returns the unit face normal, or null when the normal is missing, near zero length, or
        /// throws.
        /// </summary>
        static XYZ Arah(PlanarFace f)
        {
            try
            {
                XYZ v = f.FaceNormal;
                if (v == null || v.GetLength() < 1e-9) return null;
                return v.Normalize();
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds profile loops from base faces and returns null when none can be made. One face:
        /// its edge loops are used directly as curves following the face, and any null curve aborts
        /// everything. Several faces: each edge becomes a 2D chord in a (u,v) frame at the first
        /// face's origin. Conv3D.Gelang joins the chords into loops, and each loop is tried as a
        /// circle, then an arc loop, then a polygon.
        /// </summary>
        static CurveArrArray Profil(List<PlanarFace> alas, XYZ sumbu, double pendek)
        {
            if (alas == null || alas.Count == 0) return null;
            if (alas.Count == 1)
            {
                CurveArrArray lg = new CurveArrArray();
                foreach (EdgeArray lp in ((Autodesk.Revit.DB.Face)alas[0]).EdgeLoops)
                {
                    CurveArray ga = new CurveArray();
                    foreach (Edge el in lp)
                    {
                        Curve c = el.AsCurveFollowingFace(alas[0]);
                        if (c == null) return null;
                        ga.Append(c);
                    }
                    if (ga.Size > 0) lg.Append(ga);
                }
                return lg.Size > 0 ? lg : null;
            }
            XYZ pusat = alas[0].Origin;
            XYZ u = Tegak(sumbu);
            if (u == null) return null;
            // sumbu and u are unit and perpendicular, so v completes an orthonormal in-plane
            // frame.
            XYZ v = sumbu.CrossProduct(u).Normalize();
            List<double[]> datarLurus = new List<double[]>();
            foreach (PlanarFace f in alas)
                foreach (EdgeArray lp in ((Autodesk.Revit.DB.Face)f).EdgeLoops)
                    foreach (Edge e in lp)
                    {
                        Curve c = null;
                        try { c = e.AsCurve(); } catch { }
                        if (c == null) return null;
                        double[] a = Datar(c.GetEndPoint(0), pusat, u, v);
                        double[] b = Datar(c.GetEndPoint(1), pusat, u, v);
                        // Only end points are kept, so a curved edge enters Gelang as its chord.
                        datarLurus.Add(new double[] { a[0], a[1], b[0], b[1] });
                    }
            double[][][] gl = Conv3D.Gelang(datarLurus.ToArray(), 1e-5);
            if (gl.Length == 0) return null;
            CurveArrArray hasil = new CurveArrArray();
            foreach (double[][] kapr in gl)
            {
                // A non-null result is used as centre u, centre v, then radius, and becomes a full
                // circle on the base plane.
                double[] ling = Conv3D.Lingkaran(kapr);
                if (ling != null)
                {
                    XYZ pl = pusat.Add(u.Multiply(ling[0])).Add(v.Multiply(ling[1]));
                    hasil.Append(Bulat(pl, sumbu, ling[2]));
                    continue;
                }
                // Busur gets half of pendek. When LoopBusur succeeds, _busur grows by its arc
                // count and _busurProfil by one.
                double[][] seg = Conv3D.Busur(kapr, pendek * 0.5);
                if (seg != null)
                {
                    int nb;
                    CurveArray l = LoopBusur(seg, pusat, u, v, pendek, out nb);
                    if (l != null) { hasil.Append(l); _busur += nb; _busurProfil++; continue; }
                }
                // A polygon needs at least three vertices; a shorter loop is dropped while the
                // other loops still count.
                double[][] lurusL = Conv3D.Lurus(kapr, pendek);
                if (lurusL.Length < 3) continue;
                CurveArray lg = new CurveArray();
                bool sah = true;
                for (int i = 0; i < lurusL.Length && sah; i++)
                {
                    // The modulo closes the polygon. Four vertices give edges 0-1, 1-2, 2-3 and
                    // 3-0.
                    double[] A = lurusL[i]; double[] B = lurusL[(i + 1) % lurusL.Length];
                    XYZ pa = pusat.Add(u.Multiply(A[0])).Add(v.Multiply(A[1]));
                    XYZ pb = pusat.Add(u.Multiply(B[0])).Add(v.Multiply(B[1]));
                    // Any edge no longer than pendek discards the whole loop.
                    if (pa.DistanceTo(pb) <= pendek) { sah = false; break; }
                    try { lg.Append(Line.CreateBound(pa, pb)); }
                    catch { sah = false; }
                }
                if (sah && lg.Size >= 3) hasil.Append(lg);
            }
            return hasil.Size > 0 ? hasil : null;
        }

        /// <summary>
        /// Each row is a 2D segment. A row of four values is a line from (s0,s1) to its last two
        /// entries. A row of six values is an arc whose midpoint is (s2,s3).
        /// </summary>
        static CurveArray LoopBusur(double[][] seg, XYZ o, XYZ u, XYZ v, double pendek,
                                    out int nb)
        {
            nb = 0; CurveArray l = new CurveArray();
            try
            {
                foreach (double[] s in seg)
                {
                    XYZ pa = o.Add(u.Multiply(s[0])).Add(v.Multiply(s[1]));
                    XYZ pb = o.Add(u.Multiply(s[s.Length - 2])).Add(v.Multiply(s[s.Length - 1]));
                    // One segment with ends within pendek rejects the whole loop.
                    if (pa.DistanceTo(pb) <= pendek) return null;
                    if (s.Length == 6)
                    {
                        l.Append(Arc.Create(pa, pb, o.Add(u.Multiply(s[2])).Add(v.Multiply(s[3]))));
                        nb++;
                    }
                    else l.Append(Line.CreateBound(pa, pb));
                }
            }
            catch { return null; }
            // A loop is returned only with at least one arc and two pieces. A loop of lines only
            // returns null, so Profil falls back to its polygon path.
            return nb > 0 && l.Size >= 2 ? l : null;
        }

        /// <summary>
        /// Gives the coordinates of p in the frame. With orthonormal u and v, p = o + 2u + 3v gives
        /// {2, 3}.
        /// </summary>
        static double[] Datar(XYZ p, XYZ o, XYZ u, XYZ v)
        {
            XYZ d = p.Subtract(o);
            return new double[] { d.DotProduct(u), d.DotProduct(v) };
        }

        // vektor satuan yang tegak lurus n, null bila tidak dapat dibentuk
        static XYZ Tegak(XYZ n)
        {
            // n is crossed with Z unless n is near vertical (|Z| ≥ 0.9), where X is used, so a
            // unit n never gives a near-zero result. For example, n = (1,0,0) gives (0,-1,0); a
            // zero n gives null.
            try
            {
                XYZ v = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
                XYZ d = n.CrossProduct(v);
                if (d.GetLength() < 1e-9) return null;
                return d.Normalize();
            }
            catch { return null; }
        }

        static bool Taruh(Document doc, Tugas t, FamilySymbol sym, List<string> log)
        {
            // Convenience overload that discards the placed instance.
            return Taruh(doc, t, sym, log, out _);
        }

        /// <summary>
        /// Activates the symbol and regenerates if needed. It then tries the placement method that
        /// matches the family's adaptive status first and the other second. An activation error
        /// message takes precedence over later ones.
        /// </summary>
        static bool Taruh(Document doc, Tugas t, FamilySymbol sym, List<string> log,
            out FamilyInstance taruh)
        {
            taruh = null;
            string sebab = "";
            try { if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); } }
            catch (Exception e) { sebab = e.Message; }
            bool komponen = false;
            try
            {
                komponen = AdaptiveComponentFamilyUtils.IsAdaptiveComponentFamily(sym.Family);
            }
            catch { }
            for (int cara = 0; cara < 2; cara++)
            {
                bool pakaiAdaptif = cara == 0 ? komponen : !komponen;
                try
                {
                    FamilyInstance fi;
                    if (pakaiAdaptif)
                    {
                        // An adaptive instance is created without a location, so the offset
                        // t.Geser is applied by a move afterward; a zero-length offset skips the
                        // move.
                        fi = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, sym);
                        if (fi != null && !t.Geser.IsZeroLength())
                        {
                            try
                            {
                                ElementTransformUtils.MoveElement(doc, fi.Id, t.Geser);
                            }
                            catch
                            {
                                // geser gagal: contoh yang sudah dibuat dihapus,
                                // lalu cara berikutnya dicoba
                                try { doc.Delete(fi.Id); } catch { }
                                // Rethrowing reaches the outer catch, which records the message
                                // and lets the other method run.
                                throw;
                            }
                        }
                    }
                    else if (doc.IsFamilyDocument)
                        fi = doc.FamilyCreate.NewFamilyInstance(
                            t.Geser, sym, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    else
                        fi = doc.Create.NewFamilyInstance(
                            t.Geser, sym, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                    if (fi != null) { taruh = fi; CatatTepi(fi); return true; }
                }
                catch (Exception e) { if (sebab.Length == 0) sebab = e.Message; }
            }
            // Reached only when both methods failed or returned null.
            log.Add("[PERIKSA] Item '" + t.Nama + "' gagal ditaruh: " + sebab);
            return false;
        }

        /// <summary>
        /// Returns true when the instance geometry, or geometry one nested instance level down,
        /// holds a Mesh. An exception also yields true, and a null instance yields false.
        /// </summary>
        static bool AdaJala(FamilyInstance fi)
        {
            if (fi == null) return false;
            try
            {
                foreach (GeometryObject g in fi.get_Geometry(new Options()))
                {
                    if (g is Autodesk.Revit.DB.Mesh) return true;
                    GeometryInstance gi = g as GeometryInstance;
                    if (gi == null) continue;
                    foreach (GeometryObject h in gi.GetInstanceGeometry())
                        if (h is Autodesk.Revit.DB.Mesh) return true;
                }
            }
            catch { return true; }
            return false;
        }

        /// <summary>
        /// Returns the box centre in X and Y at its minimum Z. For example, box (0,0,0)-(2,4,3)
        /// gives (1,2,0); no geometry gives the origin.
        /// </summary>
        static XYZ Pusat(List<GeometryObject> bentuk)
        {
            double[] k = KotakItem(bentuk);
            return k == null ? XYZ.Zero
                : new XYZ((k[0] + k[3]) / 2, (k[1] + k[4]) / 2, k[2]);
        }

        /// <summary>
        /// Returns {minX, minY, minZ, maxX, maxY, maxZ} over solid box corners and mesh triangle
        /// vertices. Other geometry types add nothing, and null means no points were found.
        /// </summary>
        static double[] KotakItem(List<GeometryObject> bentuk)
        {
            double ax = double.MaxValue, ay = ax, az = ax;
            double bx = double.MinValue, by = bx, bz = bx;
            bool ada = false;
            foreach (GeometryObject g in bentuk)
            {
                List<XYZ> pt = new List<XYZ>();
                try
                {
                    Solid s = g as Solid;
                    if (s != null)
                    {
                        BoundingBoxXYZ b = s.GetBoundingBox();
                        if (b != null)
                            for (int k = 0; k < 8; k++)
                            {
                                // The bits of k choose min or max per axis. For example, k = 5
                                // (binary 101) gives Max.X, Min.Y, Max.Z.
                                XYZ p = new XYZ((k & 1) == 0 ? b.Min.X : b.Max.X,
                                                (k & 2) == 0 ? b.Min.Y : b.Max.Y,
                                                (k & 4) == 0 ? b.Min.Z : b.Max.Z);
                                // The box is given in the solid's own frame, so its corners are
                                // mapped through its transform before use.
                                if (b.Transform != null) p = b.Transform.OfPoint(p);
                                pt.Add(p);
                            }
                    }
                    Autodesk.Revit.DB.Mesh mm = g as Autodesk.Revit.DB.Mesh;
                    if (mm != null)
                        for (int i = 0; i < mm.NumTriangles; i++)
                        {
                            MeshTriangle t = mm.get_Triangle(i);
                            pt.Add(t.get_Vertex(0)); pt.Add(t.get_Vertex(1));
                            pt.Add(t.get_Vertex(2));
                        }
                }
                catch { }
                foreach (XYZ p in pt)
                {
                    if (p == null) continue;
                    ada = true;
                    ax = Math.Min(ax, p.X); bx = Math.Max(bx, p.X);
                    ay = Math.Min(ay, p.Y); by = Math.Max(by, p.Y);
                    az = Math.Min(az, p.Z); bz = Math.Max(bz, p.Z);
                }
            }
            if (!ada) return null;
            return new double[] { ax, ay, az, bx, by, bz };
        }

        // bidang acuan kiri/kanan/depan/belakang di denah dan bawah/atas di tampak
        static int BidangTepi(Document fd, Tugas t)
        {
            // Conv3D.Tepi turns the box into positions. Entries 0 and 1 are X (Left/Right), 2 and
            // 3 are Y (Front/Back), 4 and 5 are Z (Bottom/Top). The result is the number of planes
            // that took a reference type.
            double[] k = KotakItem(t.Bentuk);
            if (k == null) return 0;
            double[] tepi = Conv3D.Tepi(k);
            // The first non-template floor plan and elevation are used; without an elevation the
            // plan serves for the horizontal planes.
            View denahV = null, tampak = null;
            try
            {
                foreach (View v in new FilteredElementCollector(fd).OfClass(typeof(View))
                                                                    .Cast<View>())
                {
                    if (v.IsTemplate) continue;
                    if (denahV == null && v.ViewType == ViewType.FloorPlan) denahV = v;
                    if (tampak == null && v.ViewType == ViewType.Elevation) tampak = v;
                }
            }
            catch { }
            if (denahV == null) return 0;
            if (tampak == null) tampak = denahV;
            // p is the half-length of each plane's drawn line. It is the larger of tepi[1] and
            // tepi[3], and never less than 25.0 / 25.4.
            double p = Math.Max(Math.Max(tepi[1], tepi[3]), 25.0 / 25.4);
            int pasang = 0;
            using (Transaction tr = new Transaction(fd, "Bidang acuan tepi"))
            {
                tr.Start();
                CmdDoorLegend.Hush(tr, _bungkam);
                // The four plan planes are vertical (cut vector Z) at fixed X or Y. Bottom and Top
                // use cut vector Y with lines along X at their Z heights.
                pasang += Bidang(fd, denahV, new XYZ(tepi[0], -p, 0),
                    new XYZ(tepi[0], p, 0), XYZ.BasisZ, "Left", FamilyInstanceReferenceType.Left);
                pasang += Bidang(fd, denahV, new XYZ(tepi[1], -p, 0),
                    new XYZ(tepi[1], p, 0), XYZ.BasisZ, "Right", FamilyInstanceReferenceType.Right);
                pasang += Bidang(fd, denahV, new XYZ(-p, tepi[2], 0),
                    new XYZ(p, tepi[2], 0), XYZ.BasisZ, "Front", FamilyInstanceReferenceType.Front);
                pasang += Bidang(fd, denahV, new XYZ(-p, tepi[3], 0),
                    new XYZ(p, tepi[3], 0), XYZ.BasisZ, "Back", FamilyInstanceReferenceType.Back);
                pasang += Bidang(fd, tampak, new XYZ(-p, 0, tepi[4]),
                    new XYZ(p, 0, tepi[4]), XYZ.BasisY, "Bottom", FamilyInstanceReferenceType.Bottom);
                pasang += Bidang(fd, tampak, new XYZ(-p, 0, tepi[5]),
                    new XYZ(p, 0, tepi[5]), XYZ.BasisY, "Top", FamilyInstanceReferenceType.Top);
                // If the transaction does not commit, 0 is returned even when some planes were
                // counted.
                if (tr.Commit() != TransactionStatus.Committed) return 0;
            }
            return pasang;
        }

        static int Bidang(Document fd, View v, XYZ a, XYZ b, XYZ potong, string nama,
            FamilyInstanceReferenceType acuan)
        {
            try
            {
                // The plane passes through a and b with the given cut vector in view v; setting
                // the name is best effort.
                ReferencePlane rp = fd.FamilyCreate.NewReferencePlane(a, b, potong, v);
                if (rp == null) return 0;
                try { rp.Name = nama; } catch { }
                Parameter p = rp.get_Parameter(BuiltInParameter.ELEM_REFERENCE_NAME);
                // A plane counts only when ELEM_REFERENCE_NAME accepts the reference type;
                // otherwise it is deleted so no unassigned plane remains.
                if (p != null && !p.IsReadOnly && p.Set((int)acuan)) return 1;
                try { fd.Delete(rp.Id); } catch { }
                return 0;
            }
            catch { return 0; }
        }

        // mencatat contoh yang familinya menghasilkan tepi atau garis 3D
        static void CatatTepi(FamilyInstance fi)
        {
            try
            {
                if (fi.Symbol == null) return;
                // The family id is checked in _tepiFam and _garisFam. A match adds the instance id
                // to _tepiInst, or the pair of id and stored count to _garisInst; errors are
                // ignored, so placement still counts as successful.
                long eid = Util.Eid(fi.Symbol.Family.Id);
                if (_tepiFam.Contains(eid)) _tepiInst.Add(fi.Id);
                int nb;
                if (_garisFam.TryGetValue(eid, out nb))
                    _garisInst.Add(new KeyValuePair<ElementId, int>(fi.Id, nb));
            }
            catch { }
        }
    }
}
