/*
 * Splits each selected layered wall, floor, roof or toposolid into separate elements, one per
 * compound-structure layer, placed where that layer sat in the original. Execute wraps Run in a
 * repeat loop with error handling. Run gathers the selection and options and indexes hosted family
 * instances and openings once. It then processes each element in its own transaction inside one
 * transaction group, so a failing element is rolled back alone. Satu copies the element per layer,
 * switches each copy to a single-layer type from TypeLayer, and shifts it using probes measured
 * once on the original. Doors and windows go to the thickest core layer, other layers get openings
 * cut at the measured extents, and the originals are deleted or hidden in a final transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rennovel
{
    /// <summary>
    /// Memecah sebuah wall/floor/roof/toposolid yang ber-layer jadi element sendiri-sendiri,
    /// satu per layer, dengan bentuk dan posisi yang sama seperti asalnya. Element asal
    /// sesudah dipecah dihapus atau disembunyikan dari semua view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdRebuildLayer : IExternalCommand
    {
        /// <summary>
        /// Shared title string: it is passed to the gate check, set as Bug.Fitur, used for progress
        /// and dialog titles, and heads the result table.
        /// </summary>
        public const string JUDUL = "Rebuild Element Layer";

        const string SEMBUNYI = "Sembunyikan di semua view";
        const string HAPUS = "Hapus element asli";

        /// <summary>
        /// Single tolerance used for matching layer widths, treating a layer as zero-thick, and
        /// ending the shift loops; 0.01 / 304.8 is about 3.3e-5 ft.
        /// </summary>
        const double TOL = 0.01 / 304.8;   // 0,01 mm dalam unit internal (kaki)

        /// <summary>
        /// Runs Run in a loop for as long as Ui.Repeat is true after a pass, clearing that flag
        /// before each pass; an exception in a pass is logged and turned into Failed for that pass
        /// only.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result hasil;
            // Remembers whether any pass succeeded, so a later pass that is cancelled or fails
            // does not hide changes already written.
            bool tertulis = false;

            // Cleared before the gate so a value left by an earlier run cannot turn this run's
            // cancel into Succeeded at the end.
            Ui.Wrote = false;
            // When the gate refuses, the command returns Cancelled before Bug.Fitur is set or any
            // pass runs.
            if (!Gerbang.Boleh(cd, JUDUL, true)) { return Result.Cancelled; }
            Bug.Fitur = JUDUL;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        // Run catches per-element failures itself, so only failures outside its
                        // per-element try, such as selection or dialog errors, reach this catch.
                        hasil = Run(cd, ref msg, els);
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat(JUDUL, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        hasil = Result.Failed;
                    }
                    finally
                    {
                        // Runs after every pass, including one that threw, so progress started
                        // inside Run is always ended.
                        Kemajuan.Selesai();
                    }
                    // Uses |= so the flag stays true once any earlier pass succeeded.
                    tertulis |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }

            // Sesudah ada yang tertulis, pembatalan dilaporkan sebagai Succeeded.
            return tertulis || Ui.Wrote ? Result.Succeeded : hasil;
        }

        /// <summary>Kategori yang bisa dipecah per layer.</summary>
        public static bool Kandidat(Element e)
        {
            // The same test is used to filter the pre-selection and in the Saring pick filter; the
            // toposolid case is decided by Pad.Topo.
            return e is Wall || e is Floor || e is RoofBase || Pad.Topo(e);
        }

        /// <summary>Alasan suatu element tidak bisa dipecah, atau null kalau bisa.</summary>
        static string Sebab(Element e)
        {
            // Checks run in order and the first failing reason is returned: non-basic wall kind,
            // then a type without layers, then a wall location curve that is not a line or arc.
            Wall w = e as Wall;
            if (w != null && w.WallType.Kind != WallKind.Basic)
            {
                return Lang.T("Curtain wall dan stacked wall tidak punya layer");
            }
            // A type that is not HostObjAttributes leaves cs null and is reported as having no
            // layers.
            HostObjAttributes asal = e.Document.GetElement(e.GetTypeId()) as HostObjAttributes;
            CompoundStructure cs = asal == null ? null : asal.GetCompoundStructure();
            if (cs == null || cs.LayerCount == 0)
            {
                return Lang.T("Type-nya tidak punya layer");
            }
            if (w != null)
            {
                LocationCurve lc = w.Location as LocationCurve;
                // Only Line and Arc location curves pass, so later steps that evaluate, project
                // onto and offset the wall's location curve see just these two shapes.
                if (lc == null || !(lc.Curve is Line) && !(lc.Curve is Arc))
                {
                    return Lang.T("Hanya dinding lurus atau lengkung busur yang bisa diproses");
                }
            }
            return null;
        }

        /// <summary>True kalau type ini single-layer dan bisa dipakai untuk layer ini.</summary>
        static bool Cocok(HostObjAttributes t, HostObjAttributes asal, CompoundStructureLayer ly)
        {
            // Decides whether an existing type can be reused for one layer: same category, a basic
            // wall if it is a wall type, exactly one layer, width within TOL, same material and
            // the same function after Fungsi mapping. Example: a one-layer type 0.49213 ft thick
            // and a layer 0.49214 ft thick differ by 1e-5 ft, below TOL, so with matching material
            // and function the type is reused.
            if (t.Category == null || asal.Category == null ||
                Util.Eid(t.Category.Id) != Util.Eid(asal.Category.Id))
            {
                return false;
            }
            // Curtain and stacked wall types are rejected so they are never reused for a layer.
            WallType wt = t as WallType;
            if (wt != null && wt.Kind != WallKind.Basic)
            {
                return false;
            }
            CompoundStructure tcs = t.GetCompoundStructure();
            // Types with zero or several layers are rejected so a reused type always holds just
            // this one layer.
            if (tcs == null || tcs.LayerCount != 1)
            {
                return false;
            }
            CompoundStructureLayer tl = tcs.GetLayers()[0];
            // The layer side goes through Fungsi because new types are created with the mapped
            // function; comparing the raw function would never match a type made from a membrane
            // layer.
            return Math.Abs(tl.Width - ly.Width) < TOL
                && Util.Eid(tl.MaterialId) == Util.Eid(ly.MaterialId)
                && tl.Function == Fungsi(ly);
        }

        /// <summary>Fungsi layer - "membrane" dan "structural deck" diganti "structure" untuk type satu layer.</summary>
        static MaterialFunctionAssignment Fungsi(CompoundStructureLayer ly)
        {
            // The same mapping is used both when creating a single-layer type and when matching an
            // existing one, keeping the two consistent.
            return ly.Function == MaterialFunctionAssignment.Membrane || (int)ly.Function == 200
                ? MaterialFunctionAssignment.Structure : ly.Function;
        }

        /// <summary>
        /// Type untuk satu layer: pakai type yang sudah ada (nama dan isi sama), atau duplikat
        /// type asal dengan satu layer saja. Kalau nama-nya sudah dipakai type lain, type itu
        /// TIDAK diubah - element lain yang memakainya tidak boleh ikut berubah - dan element
        /// baru yang memakai nama tambahan.
        /// </summary>
        static ElementId TypeLayer(Document doc, HostObjAttributes asal, CompoundStructureLayer ly,
            Dictionary<string, string> duplikat)
        {
            // The base name comes from the material name (null when the layer has no material) and
            // the width in millimetres; a 0.5 ft layer gives 152.4.
            Material m = doc.GetElement(ly.MaterialId) as Material;
            string dasar = RebuildNama.NamaType(m == null ? null : m.Name, ly.Width * 304.8);

            // Indexes every type of the source type's class by name; if two share a name, the
            // later one in the collector wins.
            Dictionary<string, HostObjAttributes> semua = new Dictionary<string, HostObjAttributes>();
            foreach (Element e in new FilteredElementCollector(doc).OfClass(asal.GetType()))
            {
                HostObjAttributes t = e as HostObjAttributes;
                if (t != null)
                {
                    semua[t.Name] = t;
                }
            }

            // Answers PilihNama for each candidate name: 0 when no type of this class has it, 1
            // when the owner passes Cocok for this layer, 2 when it is taken by a type with
            // different content.
            string nama = RebuildNama.PilihNama(dasar, delegate(string n)
            {
                HostObjAttributes dipunyai;
                if (!semua.TryGetValue(n, out dipunyai))
                {
                    return 0;
                }
                return Cocok(dipunyai, asal, ly) ? 1 : 2;
            });
            // Records only renamed layers, keyed by base name, so Run can report which existing
            // names were left alone.
            if (nama != dasar) { duplikat[dasar] = nama; }

            HostObjAttributes ada;
            // When the chosen name already belongs to a type, that type's Id is returned and the
            // type itself is not modified.
            if (semua.TryGetValue(nama, out ada))
            {
                return ada.Id;
            }
            // Duplicating the source type keeps the class and category that Cocok checks, so later
            // layers of the same material and width find this type again.
            HostObjAttributes baru = (HostObjAttributes)asal.Duplicate(nama);
            baru.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(
                Fungsi(ly), ly.Width, ly.MaterialId));
            return baru.Id;
        }

        /// <summary>Face yang didapat lewat reference host (bukan yang dihitung sendiri).</summary>
        static List<Face> Muka(Element h, IList<Reference> refs)
        {
            // Turns host face references into faces, skipping references that throw or do not
            // resolve to a Face; the list may be empty, which callers treat as nothing hit.
            List<Face> hasil = new List<Face>();
            foreach (Reference r in refs)
            {
                Face f = null;
                try { f = h.GetGeometryObjectFromReference(r) as Face; }
                catch { /* reference yang tidak bisa dibaca, dilewati */ }
                if (f != null)
                {
                    hasil.Add(f);
                }
            }
            return hasil;
        }

        static List<Face> MukaLuar(Wall w)
        {
            // Exterior side faces of the wall; the outer face of each layer copy is measured
            // through these.
            return Muka(w, HostObjectUtils.GetSideFaces(w, ShellLayerType.Exterior));
        }

        static List<Face> MukaAtas(HostObject h)
        {
            // Top faces of a floor, roof or toposolid; both the main plane and the opening loops
            // are read from these.
            return Muka(h, HostObjectUtils.GetTopFaces(h));
        }

        /// <summary>
        /// Titik tembus terdekat ke <paramref name="dekat"/> dari garis <paramref name="garis"/>
        /// pada kumpulan face, atau null.
        /// </summary>
        static XYZ Tembus(List<Face> muka, Line garis, XYZ dekat)
        {
            // Intersects the line with every face and keeps the single hit closest to dekat across
            // all faces. Example: hits at distances 0.1 and 0.4 ft give the 0.1 ft point; no hit
            // at all gives null.
            XYZ hasil = null;
            double jarak = double.MaxValue;
            foreach (Face f in muka)
            {
                IntersectionResultArray ira;
                // Only an Overlap result carries intersection points, so every other result is
                // skipped.
                if (f.Intersect(garis, out ira) != SetComparisonResult.Overlap || ira == null)
                {
                    continue;
                }
                foreach (IntersectionResult r in ira)
                {
                    double d = r.XYZPoint.DistanceTo(dekat);
                    if (d < jarak)
                    {
                        jarak = d;
                        hasil = r.XYZPoint;
                    }
                }
            }
            return hasil;
        }

        /// <summary>
        /// Probe for one wall, measured on the original and reused unchanged for every layer copy,
        /// since each copy starts at the original position.
        /// </summary>
        class Sonde
        {
            /// <summary>
            /// The same line is re-intersected in GeserDinding to measure where a copy's outer face
            /// currently is.
            /// </summary>
            public Line Garis;
            public XYZ N;          // arah ke luar tegak lurus dinding
            public XYZ Luar;       // muka luar pada titik awal
        }

        /// <summary>
        /// Titik dan arah ukur untuk dinding: garis horizontal tegak lurus sumbu dinding
        /// yang menembus muka luar dan muka dalam. Beberapa posisi sepanjang kurva dan
        /// ketinggian dicoba sampai kedua muka kena.
        /// </summary>
        static Sonde SondeDinding(Wall w)
        {
            // Tries up to 25 sample points, pairing each position along the curve with each
            // height, middle values first, and returns the first one where the perpendicular line
            // hits both the outer and inner faces at distinct points.
            LocationCurve lc = w.Location as LocationCurve;
            Curve kurva = lc.Curve;
            BoundingBoxXYZ bb = w.get_BoundingBox(null);
            if (bb == null)
            {
                return null;
            }
            List<Face> luar = MukaLuar(w);
            List<Face> dalam = Muka(w, HostObjectUtils.GetSideFaces(w, ShellLayerType.Interior));
            // Example: a 0.5 ft wall gives a probe running 10.5 ft to each side of the sample
            // point, 21 ft in total.
            double panjang = w.Width + 10.0;   // tebal dinding ditambah 10 kaki

            double[] paraT = { 0.5, 0.3, 0.7, 0.15, 0.85 };
            double[] paraZ = { 0.5, 0.25, 0.75, 0.1, 0.9 };
            foreach (double t in paraT)
            {
                foreach (double z in paraZ)
                {
                    // The point's height is replaced by a fraction of the bounding box; a box from
                    // 0 to 10 ft with z = 0.25 gives 2.5 ft.
                    XYZ p = kurva.Evaluate(t, true);
                    p = new XYZ(p.X, p.Y, bb.Min.Z + (bb.Max.Z - bb.Min.Z) * z);
                    // The plan perpendicular is the tangent rotated 90 degrees; a tangent with no
                    // horizontal part gives zero length and that sample is skipped.
                    XYZ arah = kurva.ComputeDerivatives(t, true).BasisX;
                    XYZ lurus = new XYZ(-arah.Y, arah.X, 0);
                    if (lurus.GetLength() < 1e-9)
                    {
                        continue;
                    }
                    lurus = lurus.Normalize();
                    Line garis = Line.CreateBound(p - lurus * panjang, p + lurus * panjang);
                    XYZ pLuar = Tembus(luar, garis, p);
                    XYZ pDalam = Tembus(dalam, garis, p);
                    // Skips samples where either face is missed or both hits coincide, since no
                    // thickness direction can be taken from them.
                    if (pLuar == null || pDalam == null || pLuar.DistanceTo(pDalam) < 1e-6)
                    {
                        continue;
                    }
                    // N points from the inner hit to the outer hit, so it faces outward whichever
                    // way the rotated tangent happened to point.
                    return new Sonde { Garis = garis, N = (pLuar - pDalam).Normalize(), Luar = pLuar };
                }
            }
            return null;
        }

        /// <summary>
        /// Menggeser dinding sampai muka luarnya di <paramref name="tuju"/>. Dinding lurus
        /// dipindah, dinding busur kurvanya di-offset; diulang sampai sisanya di bawah toleransi.
        /// </summary>
        static double GeserDinding(Document doc, Wall w, Sonde s, XYZ tuju)
        {
            // Up to four rounds: regenerate, re-intersect the probe with the outer face nearest
            // the target, and take the signed residual along N; it stops once within TOL. It
            // returns the last residual, or NaN when the outer face can no longer be hit.
            double sisa = double.NaN;
            for (int i = 0; i < 4; i++)
            {
                doc.Regenerate();
                XYZ cur = Tembus(MukaLuar(w), s.Garis, tuju);
                if (cur == null)
                {
                    return double.NaN;
                }
                // Example: a target 0.3 ft further out along N than the current face gives sisa =
                // 0.3, so the wall is moved 0.3 ft along N.
                sisa = (tuju - cur).DotProduct(s.N);
                if (Math.Abs(sisa) < TOL)
                {
                    return sisa;
                }

                LocationCurve lc = (LocationCurve)w.Location;
                if (lc.Curve is Line)
                {
                    // A straight wall is moved bodily by the residual along the outward normal.
                    ElementTransformUtils.MoveElement(doc, w.Id, s.N * sisa);
                }
                else
                {
                    Curve asal = lc.Curve;
                    // An arc wall has its location curve offset in plan by the residual; the
                    // offset's sign convention relative to N is not assumed, so the result is
                    // re-measured right away.
                    lc.Curve = asal.CreateOffset(sisa, XYZ.BasisZ);
                    doc.Regenerate();
                    XYZ hasil = Tembus(MukaLuar(w), s.Garis, tuju);
                    if (hasil == null || Math.Abs((tuju - hasil).DotProduct(s.N)) > Math.Abs(sisa))
                    {
                        // If the residual grew or the face was lost, the opposite offset is
                        // applied to the curve from before this round, so the round ends offset by
                        // -sisa from its start.
                        lc.Curve = asal.CreateOffset(-sisa, XYZ.BasisZ);
                    }
                }
            }
            return sisa;
        }

        /// <summary>
        /// Measurement point for floors, roofs and toposolids; Nz converts a layer thickness into a
        /// vertical drop for sloped faces.
        /// </summary>
        class SondeAtas
        {
            public XYZ P;     // titik pengukuran pada bidang utama
            public double Nz; // komponen Z normal bidang
        }

        /// <summary>
        /// Titik dan normal bidang utama (face atas floor/roof/toposolid yang paling luas).
        /// </summary>
        static SondeAtas Atas(HostObject h)
        {
            // Picks the largest top face by area, triangulates it, and uses the centroid of the
            // first non-degenerate triangle that is not near vertical.
            Face terbesar = MukaAtas(h).OrderByDescending(delegate(Face f) { return f.Area; }).FirstOrDefault();
            if (terbesar == null)
            {
                return null;
            }
            Mesh mesh = terbesar.Triangulate();
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                MeshTriangle seg = mesh.get_Triangle(i);
                XYZ a = seg.get_Vertex(0), b = seg.get_Vertex(1), c = seg.get_Vertex(2);
                XYZ normal = (b - a).CrossProduct(c - a);
                if (normal.GetLength() < 1e-9)
                {
                    continue;
                }
                double nz = Math.Abs(normal.Normalize().Z);
                // Near-vertical triangles are skipped because thicknesses are later divided by Nz;
                // at Nz = 0.05 a 0.1 ft layer would already mean a 2 ft drop.
                if (nz < 0.05)
                {
                    continue;
                }
                // A triangle's centroid lies inside the triangle, so P is on the face's
                // triangulated surface.
                return new SondeAtas { P = (a + b + c) / 3.0, Nz = nz };
            }
            return null;
        }

        /// <summary>Z muka atas element di titik p (yang terdekat ke zDekat), atau NaN.</summary>
        static double ZAtas(HostObject h, XYZ p, double zDekat)
        {
            Line garis = Line.CreateBound(new XYZ(p.X, p.Y, p.Z + 1000), new XYZ(p.X, p.Y, p.Z - 1000));
            XYZ hasil = Tembus(MukaAtas(h), garis, new XYZ(p.X, p.Y, zDekat));
            return hasil != null ? hasil.Z : double.NaN;
        }

        /// <summary>Menggeser element tegak sampai muka atasnya di titik p tepat di zTuju.</summary>
        static double GeserTegak(Document doc, HostObject h, XYZ p, double zTuju)
        {
            // Up to three rounds of regenerate, re-measure the top face Z at p, and move
            // vertically by the remaining difference; it returns the last residual, or NaN when
            // the top face is not hit.
            double sisa = double.NaN;
            for (int i = 0; i < 3; i++)
            {
                doc.Regenerate();
                double zSkrg = ZAtas(h, p, zTuju);
                if (double.IsNaN(zSkrg))
                {
                    return double.NaN;
                }
                sisa = zTuju - zSkrg;
                if (Math.Abs(sisa) < TOL)
                {
                    return sisa;
                }
                ElementTransformUtils.MoveElement(doc, h.Id, new XYZ(0, 0, sisa));
            }
            return sisa;
        }

        /// <summary>True kalau seluruh bidang atas yang tidak tegak bermiring sama.</summary>
        static bool SatuKemiringan(HostObject h, double nz)
        {
            // Only planar faces are compared, and faces with |normal Z| of 0.05 or less are
            // ignored. Example: main Nz 0.9659 (15 degrees) against a face at 0.9848 (10 degrees)
            // differs by 0.019, above 0.002, so the result is false.
            foreach (Face f in MukaAtas(h))
            {
                PlanarFace pf = f as PlanarFace;
                if (pf != null && Math.Abs(Math.Abs(pf.FaceNormal.Z) - nz) > 0.002
                    && Math.Abs(pf.FaceNormal.Z) > 0.05)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Inclusive bounding box test widened by tol on every side; with cekZ false only X and Y
        /// are compared.
        /// </summary>
        static bool DalamKotak(BoundingBoxXYZ bb, XYZ q, double tol, bool cekZ)
        {
            return q.X >= bb.Min.X - tol && q.X <= bb.Max.X + tol
                && q.Y >= bb.Min.Y - tol && q.Y <= bb.Max.Y + tol
                && (!cekZ || (q.Z >= bb.Min.Z - tol && q.Z <= bb.Max.Z + tol));
        }

        /// <summary>
        /// Jangkauan sepanjang kurva (parameter ternormalisasi dan ketinggian) tempat satu
        /// pintu/jendela memotong muka luar atau dalam dinding, atau null kalau tidak ada.
        /// Hanya edge yang seluruhnya di dalam bounding box element itu yang dihitung.
        /// </summary>
        static double[] LubangDinding(Wall w, Element ins)
        {
            // Scans the wall's outer and inner side-face edges that lie wholly inside the
            // instance's bounding box widened by 20 mm. It projects their points onto the location
            // curve for normalized positions and keeps the raw Z range. The result is {tMin, tMax,
            // zMin, zMax}.
            BoundingBoxXYZ bb = ins.get_BoundingBox(null);
            if (bb == null)
            {
                return null;
            }
            Curve garis = ((LocationCurve)w.Location).Curve;
            // Points are projected at the curve's start height so the projection lands in the
            // curve's own plane whatever the point's height.
            double zBase = garis.GetEndPoint(0).Z;

            double tMin = double.MaxValue, tMax = double.MinValue;
            double zMin = double.MaxValue, zMax = double.MinValue;

            List<Face> sisi = new List<Face>(MukaLuar(w));
            sisi.AddRange(Muka(w, HostObjectUtils.GetSideFaces(w, ShellLayerType.Interior)));
            foreach (Face f in sisi)
            {
                foreach (EdgeArray loop in f.EdgeLoops)
                {
                    foreach (Edge e in loop)
                    {
                        IList<XYZ> titik = e.Tessellate();
                        // Any point outside the widened box rejects the whole edge, so wall edges
                        // that only pass near the instance are not counted.
                        if (!titik.All(delegate(XYZ q) { return DalamKotak(bb, q, 20.0 / 304.8, true); }))
                        {
                            continue;
                        }
                        foreach (XYZ q in titik)
                        {
                            IntersectionResult proyeksi = garis.Project(new XYZ(q.X, q.Y, zBase));
                            if (proyeksi == null)
                            {
                                continue;
                            }
                            double t = garis.ComputeNormalizedParameter(proyeksi.Parameter);
                            tMin = Math.Min(tMin, t);
                            tMax = Math.Max(tMax, t);
                            zMin = Math.Min(zMin, q.Z);
                            zMax = Math.Max(zMax, q.Z);
                        }
                    }
                }
            }
            // A range with no width or no height means no cut edge was found, so no opening is
            // made for that instance. Example: a 0.9 m door centred in a 5 m straight wall gives t
            // from 0.41 to 0.59.
            if (tMax - tMin < 1e-6 || zMax - zMin < TOL)
            {
                return null;
            }
            return new[] { tMin, tMax, zMin, zMax };
        }

        /// <summary>
        /// Loop pada face atas element, selain loop terluas, yang seluruhnya ada di dalam
        /// bounding box sisipan - lubang buatan bukaan itu.
        /// </summary>
        static List<CurveLoop> LubangAtas(HostObject h, Element ins)
        {
            // For each top face with two or more loops, the loop with the largest plan extent is
            // taken as the outer boundary. Any other loop whose tessellated points all fall inside
            // the instance's plan box widened by 20 mm is returned as that instance's hole.
            List<CurveLoop> hasil = new List<CurveLoop>();
            BoundingBoxXYZ bb = ins.get_BoundingBox(null);
            if (bb == null)
            {
                return hasil;
            }
            foreach (Face f in MukaAtas(h))
            {
                IList<CurveLoop> loop = f.GetEdgesAsCurveLoops();
                if (loop.Count < 2)
                {
                    continue;
                }
                // Ranking uses Luas, the plan bounding-box area, so the outer boundary is
                // whichever loop spans the widest box.
                CurveLoop luarLuas = loop.OrderByDescending(delegate(CurveLoop l) { return Luas(l); }).First();
                foreach (CurveLoop l in loop)
                {
                    if (l == luarLuas)
                    {
                        continue;
                    }
                    bool dalam = true;
                    foreach (Curve e in l)
                    {
                        foreach (XYZ q in e.Tessellate())
                        {
                            // Only X and Y are tested, so the hole counts even when the instance
                            // sits above or below the top face.
                            if (!DalamKotak(bb, q, 20.0 / 304.8, false))
                            {
                                dalam = false;
                            }
                        }
                    }
                    if (dalam)
                    {
                        hasil.Add(l);
                    }
                }
            }
            return hasil;
        }

        /// <summary>
        /// Returns the plan bounding-box area of a loop's tessellated points, not its true enclosed
        /// area; it is used only to rank loops.
        /// </summary>
        static double Luas(CurveLoop l)
        {
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (Curve e in l)
            {
                foreach (XYZ q in e.Tessellate())
                {
                    minX = Math.Min(minX, q.X); maxX = Math.Max(maxX, q.X);
                    minY = Math.Min(minY, q.Y); maxY = Math.Max(maxY, q.Y);
                }
            }
            return (maxX - minX) * (maxY - minY);
        }

        /// <summary>Memasang ulang pintu/jendela/sisipan di element layer inti, posisi dan arah sama.</summary>
        static FamilyInstance TaruhUlang(Document doc, FamilyInstance asal, HostObject host)
        {
            // Only instances located by a point can be placed again; others return null, which
            // Satu turns into a failure for the whole element.
            LocationPoint lp = asal.Location as LocationPoint;
            if (lp == null)
            {
                return null;
            }
            // Falls back to the host's level when the instance's own level Id does not resolve to
            // a Level.
            Level level = doc.GetElement(asal.LevelId) as Level ?? doc.GetElement(host.LevelId) as Level;
            FamilyInstance baru = doc.Create.NewFamilyInstance(
                lp.Point, asal.Symbol, host, level, StructuralType.NonStructural);
            // Facing and hand flips are copied only when they differ after placement and the
            // instance allows that flip.
            if (baru.FacingFlipped != asal.FacingFlipped && baru.CanFlipFacing)
            {
                baru.flipFacing();
            }
            if (baru.HandFlipped != asal.HandFlipped && baru.CanFlipHand)
            {
                baru.flipHand();
            }
            return baru;
        }

        /// <summary>
        /// Menyalin nilai parameter instance yang bisa ditulis, dicocokkan lewat Id
        /// parameter-nya. Beberapa parameter posisi dan host tidak ikut disalin.
        /// </summary>
        static int SalinParameter(Element dari, Element ke)
        {
            // Target parameters are indexed by Id so source parameters can be matched. A parameter
            // is skipped when it has no value, has storage None, is one of four built-in
            // parameters listed by number, or has no writable target of the same storage type.
            // Only differing values are written, and the count of writes is returned.
            Dictionary<long, Parameter> punya = new Dictionary<long, Parameter>();
            foreach (Parameter p in ke.Parameters)
            {
                punya[Util.Eid(p.Id)] = p;
            }
            int n = 0;
            foreach (Parameter p in dari.Parameters)
            {
                if (!p.HasValue || p.StorageType == StorageType.None)
                {
                    continue;
                }
                InternalDefinition def = p.Definition as InternalDefinition;
                if (def != null && ((long)def.BuiltInParameter == -1002050
                    || (long)def.BuiltInParameter == -1002052
                    || (long)def.BuiltInParameter == -1002051
                    || (long)def.BuiltInParameter == -1002000))
                {
                    continue;
                }
                Parameter tujuan;
                if (!punya.TryGetValue(Util.Eid(p.Id), out tujuan) || tujuan.IsReadOnly
                    || tujuan.StorageType != p.StorageType)
                {
                    continue;
                }
                try
                {
                    switch (p.StorageType)
                    {
                        case StorageType.Integer:
                            // Each storage type compares before setting, so unchanged values are
                            // not rewritten or counted.
                            if (tujuan.AsInteger() != p.AsInteger()) { tujuan.Set(p.AsInteger()); n++; }
                            break;
                        case StorageType.Double:
                            if (Math.Abs(tujuan.AsDouble() - p.AsDouble()) > 1e-9)
                            {
                                tujuan.Set(p.AsDouble()); n++;
                            }
                            break;
                        case StorageType.String:
                            // Null strings are treated as empty on both sides, so null and ""
                            // count as equal and null is written as "".
                            if ((tujuan.AsString() ?? "") != (p.AsString() ?? ""))
                            {
                                tujuan.Set(p.AsString() ?? ""); n++;
                            }
                            break;
                        case StorageType.ElementId:
                            if (Util.Eid(tujuan.AsElementId()) != Util.Eid(p.AsElementId()))
                            {
                                tujuan.Set(p.AsElementId()); n++;
                            }
                            break;
                    }
                }
                catch { /* parameter yang tidak bisa ditulis, dilewati */ }
            }
            return n;
        }

        class Saring : ISelectionFilter
        {
            /// <summary>
            /// Only elements that Kandidat accepts can be picked.
            /// </summary>
            public bool AllowElement(Element e)
            {
                return Kandidat(e);
            }

            public bool AllowReference(Reference r, XYZ p)
            {
                // Returning false for references limits picking to whole elements.
                return false;
            }
        }

        /// <summary>Peringatan Revit dihapus diam-diam dan dihitung.</summary>
        class Senyap : IFailuresPreprocessor
        {
            /// <summary>
            /// Counts warnings deleted over every call for one transaction; Run creates one Senyap
            /// per element transaction, so the count is per element.
            /// </summary>
            public int N;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                {
                    // Only warnings are removed; errors stay, and with Continue they still decide
                    // whether the commit succeeds, which Run checks.
                    if (f.GetSeverity() == FailureSeverity.Warning)
                    {
                        fa.DeleteWarning(f);
                        N++;
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }

        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            UIDocument uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null)
            {
                Ui.Error("Buka dulu sebuah proyek Revit.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;
            if (doc.IsFamilyDocument)
            {
                Ui.Error("Rebuild Element Layer bekerja di proyek, bukan di family.");
                return Result.Cancelled;
            }

            // Element yang sudah terpilih dipakai langsung.
            List<Element> sels = new List<Element>();
            // Reading the selection is wrapped so any exception leaves sels empty and falls
            // through to picking.
            try
            {
                foreach (ElementId id in uidoc.Selection.GetElementIds())
                {
                    Element e = doc.GetElement(id);
                    // Elements of other categories in the pre-selection are dropped silently.
                    if (Kandidat(e))
                    {
                        sels.Add(e);
                    }
                }
            }
            catch { /* tidak ada selection, user diminta memilih */ }

            // A null answer from the dialog is treated as a cancel.
            Dictionary<string, string> jawab = Ui.Ask(JUDUL, new[] {
                       Field.Combo("asli", "Element asli", new[] { SEMBUNYI, HAPUS }, SEMBUNYI),
                       Field.Note("Setiap layer wall, floor, roof, atau toposolid yang dipilih jadi element sendiri dengan category, bentuk, dan posisi yang sama. Nama type-nya nama material + tebal, misal 'Bata Merah 150'. MENGUBAH MODEL."),
                       Field.Note("Pintu dan jendela pindah ke layer inti yang paling tebal; layer lain diberi lubang seukurannya. Layer setebal 0 dilewati."),
                       Field.Note("Sesudah Lanjut: kalau belum ada yang terpilih, klik element-nya lalu Finish. Semua hasil satu langkah Undo.") });
            if (jawab == null)
            {
                return Result.Cancelled;
            }
            // Only the exact HAPUS choice deletes originals; any other answer hides them.
            bool hapus = jawab["asli"] == HAPUS;

            // Picking is offered only when the pre-selection held no candidate.
            if (sels.Count == 0)
            {
                try
                {
                    foreach (Reference r in uidoc.Selection.PickObjects(ObjectType.Element, new Saring(),
                        Lang.T("Pilih wall, floor, roof, atau toposolid yang ber-layer, lalu tekan Finish")))
                    {
                        sels.Add(doc.GetElement(r));
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }
            // Also reached when the pick finishes with nothing chosen.
            if (sels.Count == 0)
            {
                Ui.Error("Belum ada wall, floor, roof, atau toposolid yang dipilih.");
                return Result.Cancelled;
            }

            // Yang menumpang di host: pintu/jendela/sisipan dan lubang. Dikumpulkan
            // sekali sepanjang perintah, bukan disapu per host.
            Dictionary<long, List<FamilyInstance>> anak = new Dictionary<long, List<FamilyInstance>>();
            // Groups hosted instances by host Id once for the whole command; nested instances with
            // a SuperComponent are left out, so only top-level instances are moved or deleted.
            foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                if (fi.Host != null && fi.SuperComponent == null)
                {
                    long h = Util.Eid(fi.Host.Id);
                    if (!anak.ContainsKey(h)) { anak[h] = new List<FamilyInstance>(); }
                    anak[h].Add(fi);
                }
            }
            // Only host Ids that own an Opening are recorded; Satu uses this to warn when a layer
            // copy ends up without openings.
            HashSet<long> punyaLubang = new HashSet<long>();
            foreach (Opening op in new FilteredElementCollector(doc)
                .OfClass(typeof(Opening)).Cast<Opening>())
            {
                if (op.Host != null)
                {
                    punyaLubang.Add(Util.Eid(op.Host.Id));
                }
            }

            List<string> laporan = new List<string>();
            laporan.Add(Util.Banner(doc));
            List<string[]> baris = new List<string[]>();
            Dictionary<string, string> duplikat = new Dictionary<string, string>();
            List<ElementId> disembunyikan = new List<ElementId>();
            int[] hitung = new int[6];   // [0]=diproses, [1]=baru, [2]=pindah, [3]=lubang, [4]=senyap, [5]=gagal

            Kemajuan.Mulai(JUDUL);
            // Each element gets its own transaction inside this group, and Assimilate merges
            // everything committed into one undo step.
            using (TransactionGroup tg = new TransactionGroup(doc, "Rennovel - Rebuild Element Layer"))
            {
                tg.Start();
                for (int i = 0; i < sels.Count; i++)
                {
                    Kemajuan.Langkah(i, sels.Count);
                    Element e = sels[i];
                    // A rejected element gets a row with its reason and never starts a
                    // transaction.
                    string alasan = Sebab(e);
                    if (alasan != null)
                    {
                        baris.Add(new[] { Pad.Label(e), "-", "-", alasan });
                        continue;
                    }
                    List<FamilyInstance> ins;
                    // Elements without hosted instances get an empty list so Satu always gets a
                    // list.
                    if (!anak.TryGetValue(Util.Eid(e.Id), out ins))
                    {
                        ins = new List<FamilyInstance>();
                    }
                    using (Transaction t = new Transaction(doc, "Rennovel - Rebuild Element Layer"))
                    {
                        // A new preprocessor per transaction keeps the warning count separate for
                        // each element.
                        Senyap senyap = new Senyap();
                        FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(senyap);
                        t.SetFailureHandlingOptions(fho);
                        t.Start();
                        // Rows, log lines, renamed types and counts go to local buffers and are
                        // merged only after a successful commit, so a rolled-back element
                        // contributes just its failure row.
                        List<string[]> larut = new List<string[]>();
                        List<string> lapr = new List<string>();
                        Dictionary<string, string> dupr = new Dictionary<string, string>();
                        int[] lokal = { 0, 0, 0 };   // baru, pindah, lubang
                        try
                        {
                            Satu(doc, (HostObject)e, ins, punyaLubang.Contains(Util.Eid(e.Id)),
                                hapus, larut, lapr, dupr, lokal);
                            // A commit that does not end Committed is turned into an exception so
                            // it follows the same rollback and report path as other failures.
                            if (t.Commit() != TransactionStatus.Committed)
                            {
                                throw new InvalidOperationException(Lang.T("Revit membatalkan perubahannya"));
                            }
                            baris.AddRange(larut);
                            laporan.AddRange(lapr);
                            foreach (KeyValuePair<string, string> kv in dupr)
                            {
                                duplikat[kv.Key] = kv.Value;
                            }
                            hitung[0]++;
                            hitung[1] += lokal[0];
                            hitung[2] += lokal[1];
                            hitung[3] += lokal[2];
                            hitung[4] += senyap.N;
                            // Only committed originals are queued for hiding; when hapus is set,
                            // Satu has already deleted them.
                            if (!hapus) { disembunyikan.Add(e.Id); }
                            Ui.Wrote = true;
                        }
                        catch (Exception ex)
                        {
                            // Rollback only if the transaction is still open; after a failed
                            // Commit it has already ended.
                            if (t.HasStarted() && !t.HasEnded())
                            {
                                t.RollBack();
                            }
                            baris.Add(new[] { Pad.Label(e), "-", "-",
                                Lang.F("Gagal, element ini tidak diubah: {0}", ex.Message) });
                            hitung[5]++;
                        }
                    }
                }

                // Element asli disembunyikan setelah semua selesai; yang tidak bisa
                // disembunyikan di suatu view dilewati.
                int viewKena = 0;
                // Hiding happens once, after every element, in its own transaction inside the
                // group.
                if (disembunyikan.Count > 0)
                {
                    using (Transaction t = new Transaction(doc, "Rennovel - Rebuild Element Layer: sembunyikan"))
                    {
                        t.Start();
                        foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View))
                            .Cast<View>())
                        {
                            // View templates are skipped; every other view is tried.
                            if (v.IsTemplate)
                            {
                                continue;
                            }
                            List<ElementId> yg = new List<ElementId>();
                            foreach (ElementId id in disembunyikan)
                            {
                                Element e = doc.GetElement(id);
                                try
                                {
                                    // Elements that cannot be hidden in this view or are already
                                    // hidden are left out, and one that throws during the test is
                                    // skipped.
                                    if (e != null && e.CanBeHidden(v) && !e.IsHidden(v))
                                    {
                                        yg.Add(id);
                                    }
                                }
                                catch { /* kategori yang tak bisa diuji, dilewati */ }
                            }
                            if (yg.Count == 0)
                            {
                                continue;
                            }
                            try
                            {
                                // All qualifying originals for a view are hidden in one call; if
                                // it throws, that view is skipped and not counted.
                                v.HideElements(yg);
                                viewKena++;
                            }
                            catch { /* view yang menolak disembunyikan, dilewati */ }
                        }
                        t.Commit();
                        Ui.Wrote = true;
                    }
                    laporan.Add("[INFO] " + Lang.F("{0} element asli disembunyikan di {1} view. View yang dibuat nanti tetap menampilkannya - sembunyikan di situ dengan Hide in View.",
                        disembunyikan.Count, viewKena));
                }

                // Merges the per-element and hiding transactions into one undo step.
                tg.Assimilate();
            }

            // One line per renamed base name; a later rename of the same base name overwrote the
            // earlier one in duplikat.
            foreach (KeyValuePair<string, string> kv in duplikat)
            {
                laporan.Add("[PERIKSA] " + Lang.F("Type '{0}' sudah ada di project dengan isi yang lain, jadi dipakai nama '{1}'. Type lama tidak disentuh, supaya element lain yang memakainya tidak ikut berubah, dan element baru tetap satu layer yang benar.",
                    kv.Key, kv.Value));
            }
            // hitung[2] holds moved doors, windows and inserts, taken from lokal[1].
            if (hitung[2] > 0)
            {
                laporan.Add("[INFO] " + Lang.F("{0} pintu/jendela/sisipan dipindah ke element layer inti. Tag yang menempel di pintu/jendela lama ikut hilang - tag ulang bila perlu.",
                    hitung[2]));
            }
            if (hitung[4] > 0)
            {
                laporan.Add("[INFO] " + Lang.F("{0} peringatan Revit (misalnya dinding bertumpuk dengan aslinya yang disembunyikan) tidak dimunculkan.",
                    hitung[4]));
            }
            if (hitung[5] > 0)
            {
                laporan.Add("[PERIKSA] " + Lang.F("{0} element gagal dan tidak diubah - sebabnya di kolom Hasil.",
                    hitung[5]));
            }

            // The summary counts new layer elements (hitung[1]), processed originals (hitung[0])
            // and openings cut (hitung[3]).
            Ui.ShowTable(JUDUL,
                new[] { "Element asal", "Layer", "Type baru", "Hasil" },
                baris,
                Lang.F("{0} element baru dibuat dari {1} element, {2} lubang dibuat.",
                    hitung[1], hitung[0], hitung[3]),
                laporan);
            return Result.Succeeded;
        }

        /// <summary>
        /// Satu wall/floor/roof/toposolid: setiap layer jadi element sendiri. Layer inti tertebal
        /// jadi wadah pintu/jendela, layer lain diberi lubang. Pintu/jendela asal dan element
        /// asal dibuang terakhir.
        /// </summary>
        static void Satu(Document doc, HostObject asal, List<FamilyInstance> ins,
            bool adaOpening, bool hapus, List<string[]> rows, List<string> log,
            Dictionary<string, string> duplikat, int[] hitung)
        {
            // Inside Satu the hitung array is Run's lokal: index 0 new elements, 1 moved
            // instances, 2 openings.
            string label = Pad.Label(asal);
            HostObjAttributes type = (HostObjAttributes)doc.GetElement(asal.GetTypeId());
            CompoundStructure cs = type.GetCompoundStructure();
            IList<CompoundStructureLayer> layers = cs.GetLayers();

            Wall wall = asal as Wall;
            int inti = -1;
            // Core layers are the inclusive index range from the first to the last core layer.
            int inMin = cs.GetFirstCoreLayerIndex(), inMax = cs.GetLastCoreLayerIndex();
            for (int i = 0; i < layers.Count; i++)
            {
                // Picks the thickest core layer above TOL; the strict comparison keeps the first
                // of equally thick layers.
                if (layers[i].Width > TOL && i >= inMin && i <= inMax)
                {
                    if (inti < 0 || layers[i].Width > layers[inti].Width) { inti = i; }
                }
            }
            bool pakaiInti = inti >= 0;
            // Without a usable core layer, the thickest layer overall becomes the host for doors
            // and windows.
            if (!pakaiInti)
            {
                // Tidak ada layer inti yang tebal - pintu/jendela ditempel ke layer
                // yang paling tebal dari semua layer.
                for (int i = 0; i < layers.Count; i++)
                {
                    if (layers[i].Width > TOL && (inti < 0 || layers[i].Width > layers[inti].Width))
                    {
                        inti = i;
                    }
                }
            }
            // Thrown exceptions go back to Run, which rolls back this element only.
            if (inti < 0)
            {
                throw new InvalidOperationException(Lang.T("semua layer-nya setebal 0"));
            }

            Sonde sd = null;
            SondeAtas sa = null;
            if (wall != null)
            {
                // The probe is measured once on the original before any copy exists and reused for
                // every layer.
                sd = SondeDinding(wall);
                if (sd == null)
                {
                    throw new InvalidOperationException(Lang.T("muka luar dan dalam dinding tidak bisa diukur"));
                }
            }
            else
            {
                sa = Atas(asal);
                if (sa == null)
                {
                    throw new InvalidOperationException(Lang.T("muka atas element tidak bisa diukur"));
                }
                // Re-measures Z at the centroid on the real top face, nearest its own height, so P
                // lies exactly on that face.
                double zSkrg = ZAtas(asal, sa.P, sa.P.Z);
                if (double.IsNaN(zSkrg))
                {
                    throw new InvalidOperationException(Lang.T("muka atas element tidak bisa diukur"));
                }
                sa.P = new XYZ(sa.P.X, sa.P.Y, zSkrg);
                // Only a warning is logged when slopes differ; layers are still shifted by the
                // main plane's Nz.
                if (!SatuKemiringan(asal, sa.Nz))
                {
                    log.Add("[PERIKSA] " + Lang.F("{0}: bidang atasnya tidak sama miring, layer digeser rata menurut bidang terbesar - di bidang lain posisinya bisa meleset beberapa mm.",
                        label));
                }
            }

            // Pintu/jendela diukur sekali, di posisi element asal.
            List<double[]> lubangDinding = new List<double[]>();
            // Walls keep extents along the curve, the other categories keep top-face loops; both
            // are measured on the original before any copy moves.
            List<List<CurveLoop>> lubangAtas = new List<List<CurveLoop>>();
            foreach (FamilyInstance fi in ins)
            {
                if (wall != null)
                {
                    double[] lb = LubangDinding(wall, fi);
                    if (lb != null)
                    {
                        lubangDinding.Add(lb);
                    }
                }
                else
                {
                    List<CurveLoop> lb = LubangAtas(asal, fi);
                    if (lb.Count > 0)
                    {
                        lubangAtas.Add(lb);
                    }
                }
            }

            // Example: layers of 20, 150 and 15 mm give offsets of 0, 20 and 170 mm for their
            // outer faces.
            double geser = 0;   // tebal layer yang sudah ditumpuk
            for (int ci = 0; ci < layers.Count; ci++)
            {
                CompoundStructureLayer ly = layers[ci];
                // The row label is the 1-based layer position, the function and the width in
                // millimetres.
                string nama = (ci + 1) + ". " + ly.Function + " " + RebuildNama.Tebal(ly.Width * 304.8) + " mm";
                // Zero-thick layers are skipped before any copy, so they add nothing to the
                // offset.
                if (ly.Width <= TOL)
                {
                    rows.Add(new[] { label, nama, "-", Lang.T("Dilewati: tebal layer 0, tidak bisa dibuat jadi element") });
                    continue;
                }
                // The type is resolved before copying so every copy can switch to it right after
                // it is made.
                ElementId type2 = TypeLayer(doc, type, ly, duplikat);
                // Copying with a zero offset reproduces shape, position and hosted children; the
                // first returned element of the same runtime class as the original is taken as the
                // layer copy.
                ICollection<ElementId> dibuat = ElementTransformUtils.CopyElement(doc, asal.Id, XYZ.Zero);
                HostObject lembar = null;
                foreach (ElementId id in dibuat)
                {
                    Element e = doc.GetElement(id);
                    if (lembar == null && e != null && e.GetType() == asal.GetType())
                    {
                        lembar = (HostObject)e;
                    }
                }
                if (lembar == null)
                {
                    throw new InvalidOperationException(Lang.T("salinan element tidak terbentuk"));
                }

                // Children of the copy are listed before any change; the core layer matches them
                // against the originals, and the rest are deleted below.
                List<FamilyInstance> insLembar = AnakDari<FamilyInstance>(doc, lembar);
                // The number of openings that came along with the copy; zero on an original with
                // openings triggers a warning.
                int lubangLembar = AnakDari<Opening>(doc, lembar).Count;

                Wall wLembar = lembar as Wall;
                if (wLembar != null)
                {
                    // Wall joint putus sementara supaya geser tidak menyeret wall tersambung;
                    // disambung lagi sesudahnya.
                    WallUtils.DisallowWallJoinAtEnd(wLembar, 0);
                    WallUtils.DisallowWallJoinAtEnd(wLembar, 1);
                }
                // The type changes before the shift so the outer face being measured belongs to
                // the single-layer geometry.
                lembar.ChangeTypeId(type2);
                // Instance parameters of the original are copied onto the layer copy.
                SalinParameter(asal, lembar);

                double hasil;
                if (wLembar != null)
                {
                    // Target is the original outer point moved inward by the thickness already
                    // stacked: with layers of 20 and 150 mm, the third layer's outer face goes 170
                    // mm inside the original outer face.
                    hasil = GeserDinding(doc, wLembar, sd, sd.Luar - sd.N * geser);
                }
                else
                {
                    // Vertical drop is thickness over Nz: 100 mm stacked above on a roof with Nz
                    // 0.9659 gives a drop of about 103.5 mm.
                    hasil = GeserTegak(doc, lembar, sa.P, sa.P.Z - geser / sa.Nz);
                }
                if (wLembar != null)
                {
                    // Joins at both ends are allowed again only after the shift is finished.
                    WallUtils.AllowWallJoinAtEnd(wLembar, 0);
                    WallUtils.AllowWallJoinAtEnd(wLembar, 1);
                }

                string ket = Lang.T("Dibuat");
                // NaN means the final position could not be re-measured, so only a check note is
                // added.
                if (double.IsNaN(hasil))
                {
                    ket = Lang.T("Dibuat, tapi posisinya tidak bisa diukur ulang - periksa");
                }
                else if (Math.Abs(hasil) > 0.5 / 304.8)  // 0,5 mm
                {
                    ket = Lang.F("Dibuat, posisinya meleset {0} mm - periksa", RebuildNama.Tebal(Math.Abs(hasil) * 304.8));
                }

                // On the core layer each original instance is matched to a copied instance of the
                // same symbol nearest by location point, and a matched copy is removed from
                // insLembar so it is neither reused nor deleted.
                if (ci == inti)
                {
                    foreach (FamilyInstance orig in ins)
                    {
                        List<FamilyInstance> sama = insLembar
                            .Where(delegate(FamilyInstance x) { return Util.Eid(x.Symbol.Id) == Util.Eid(orig.Symbol.Id); })
                            .ToList();
                        FamilyInstance pas = sama.OrderBy(delegate(FamilyInstance x) { return Jarak(x, orig); })
                            .FirstOrDefault();
                        if (pas != null)
                        {
                            insLembar.Remove(pas);
                        }
                        else
                        {
                            // Without a match a new instance is placed on the copy; if that fails
                            // too, the whole element fails and is rolled back.
                            try { pas = TaruhUlang(doc, orig, lembar); }
                            catch { pas = null; }
                            if (pas == null)
                            {
                                throw new InvalidOperationException(Lang.F("'{0}' tidak bisa dipindah ke layer inti", Pad.Label(orig)));
                            }
                        }
                        // The original's parameters are copied onto whichever instance now stands
                        // for it.
                        SalinParameter(orig, pas);
                        // Counts instances moved to the core layer, reported as pindah in Run.
                        hitung[1]++;
                    }
                    if (ins.Count > 0)
                    {
                        ket += " - " + Lang.F("{0} pintu/jendela/sisipan pindah ke sini", ins.Count);
                    }
                }
                else
                {
                    int kena = 0;
                    if (wLembar != null)
                    {
                        // Stored normalized positions are evaluated on this copy's own location
                        // curve, so the cut keeps its relative place along the shifted or offset
                        // layer.
                        Curve garisLembar = ((LocationCurve)wLembar.Location).Curve;
                        foreach (double[] lb in lubangDinding)
                        {
                            XYZ a = garisLembar.Evaluate(lb[0], true);
                            XYZ b = garisLembar.Evaluate(lb[1], true);
                            try
                            {
                                // The opening is the box between the two corners, from the lower Z
                                // at one end to the upper Z at the other; a failure is logged and
                                // the other openings still go ahead.
                                doc.Create.NewOpening(wLembar,
                                    new XYZ(a.X, a.Y, lb[2]), new XYZ(b.X, b.Y, lb[3]));
                                kena++;
                            }
                            catch (Exception ex)
                            {
                                log.Add("[PERIKSA] " + Lang.F("{0}, layer {1}: lubang pintu/jendela tidak bisa dibuat ({2}).",
                                    label, nama, ex.Message));
                            }
                        }
                    }
                    else
                    {
                        // Hole loops from the original top face are lowered by the same drop as
                        // this layer, so they lie on its top face.
                        Transform turun = Transform.CreateTranslation(new XYZ(0, 0, -geser / sa.Nz));
                        foreach (List<CurveLoop> loopsAtas in lubangAtas)
                        {
                            foreach (CurveLoop loop in loopsAtas)
                            {
                                CurveArray d = new CurveArray();
                                foreach (Curve c in loop)
                                {
                                    d.Append(c.CreateTransformed(turun));
                                }
                                try
                                {
                                    // The last argument asks for an opening cut perpendicular to
                                    // the face; a failure is logged rather than aborting the
                                    // element.
                                    doc.Create.NewOpening(lembar, d, true);
                                    kena++;
                                }
                                catch (Exception ex)
                                {
                                    log.Add("[PERIKSA] " + Lang.F("{0}, layer {1}: lubang pintu/jendela tidak bisa dibuat ({2}).",
                                        label, nama, ex.Message));
                                }
                            }
                        }
                    }
                    if (kena > 0)
                    {
                        ket += " - " + Lang.F("{0} lubang pintu/jendela", kena);
                    }
                    hitung[2] += kena;
                }

                // Copied instances left here were not matched: all of them on non-core layers and
                // any spare ones on the core layer. Those no longer valid are skipped.
                foreach (FamilyInstance f in insLembar)
                {
                    if (f.IsValidObject)
                    {
                        doc.Delete(f.Id);
                    }
                }
                // Opening milik element asal yang tidak ikut tersalin dilaporkan.
                if (adaOpening && lubangLembar == 0)
                {
                    log.Add("[PERIKSA] " + Lang.F("{0}: opening yang menempel di element asal tidak ikut tersalin ke layer {1} - buat ulang di element barunya.",
                        label, nama));
                }
                rows.Add(new[] { label, nama, doc.GetElement(type2).Name, ket });
                hitung[0]++;
                // The offset grows only after the layer is finished, so the next layer starts
                // where this one ends.
                geser += ly.Width;
            }

            // Originals are deleted only after every layer is done, because core matching and
            // placement read them.
            foreach (FamilyInstance fi in ins)
            {
                if (fi.IsValidObject)
                {
                    doc.Delete(fi.Id);
                }
            }
            if (hapus)
            {
                // With hapus off the original is kept here and hidden by Run after all elements
                // are done.
                doc.Delete(asal.Id);
            }
        }

        /// <summary>Pintu/jendela/lubang yang menempel pada host ini.</summary>
        static List<T> AnakDari<T>(Document doc, HostObject h) where T : Element
        {
            // Scans every element of class T in the document on each call; the host is taken from
            // a top-level FamilyInstance or an Opening, and other classes never match.
            List<T> hasil = new List<T>();
            foreach (T e in new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>())
            {
                FamilyInstance fi = e as FamilyInstance;
                Opening op = e as Opening;
                Element host = fi != null ? (fi.SuperComponent == null ? fi.Host : null)
                    : (op != null ? op.Host : null);
                if (host != null && Util.Eid(host.Id) == Util.Eid(h.Id))
                {
                    hasil.Add(e);
                }
            }
            return hasil;
        }

        static double Jarak(FamilyInstance a, FamilyInstance b)
        {
            // Returns double.MaxValue when either instance has no location point, so such
            // instances sort last when matching.
            LocationPoint pa = a.Location as LocationPoint, pb = b.Location as LocationPoint;
            return pa != null && pb != null ? pa.Point.DistanceTo(pb.Point) : double.MaxValue;
        }
    }
}
