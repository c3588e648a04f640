/*
 * Runs six model commands end to end. Each test builds a small model through the session's Ubah
 * calls and queues the expected dialog answers on a Pengemudi. It then runs the command with
 * s.Klik inside Pengemudi.Jalankan. Finally it checks the elements left in the document and the
 * rows of the last recorded dialog. Helpers convert millimetres with MM, find the level at
 * elevation zero, load a one-box family, draw line chains and place straight walls. The last test
 * checks that bad input cancels or fails without changing the count of non-type elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // Perintah Model: Baluster, Kolom Praktis, Road (CmdJalan), Rebuild Layer, Grid Tegak Lurus, Rebar. Model dibuat
    // di stand-in; hitungan di server stand-in.
    public class ModelTests
    {
        /// <summary>
        /// Feet per millimetre, because Revit stores lengths in feet: 3000 * MM is about 9.84 ft.
        /// </summary>
        const double MM = 1 / 304.8;

        static Level Level1(Document d)
        {
            // First throws if no level sits exactly at project elevation zero; every helper and
            // test places its elements on this level.
            return new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().First(l => l.ProjectElevation == 0);
        }

        // Family kotak lebar x lebar x tinggi (mm) berkategori kat, dimuat ke proyek; tipenya aktif.
        static FamilySymbol Kotak(Sesi s, BuiltInCategory kat, double lebar, double tinggi)
        {
            // A unique temporary path keeps runs apart; the file is written empty and passed to
            // NewFamilyDocument as the template.
            string rft = Path.Combine(Path.GetTempPath(), "rennovel-model-" + Guid.NewGuid().ToString("N") + ".rft");
            File.WriteAllText(rft, "");
            Document fd = s.App.Application.NewFamilyDocument(rft);
            using (var t = new Transaction(fd, "Kotak"))
            {
                t.Start();
                // The category is set before the geometry, so the loaded family lands under kat,
                // which is baluster or columns in these tests.
                fd.OwnerFamily.FamilyCategory = Category.GetCategory(fd, kat);
                // Half the width in feet, so the square is centred on the origin: for lebar 40 the
                // corners are at ±20 mm.
                double h = lebar * MM / 2;
                var p = new[] { new XYZ(-h, -h, 0), new XYZ(h, -h, 0), new XYZ(h, h, 0), new XYZ(-h, h, 0) };
                var ca = new CurveArray();
                // (i + 1) % 4 joins the fourth corner back to the first, which closes the profile.
                for (int i = 0; i < 4; i++) ca.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
                var caa = new CurveArrArray();
                caa.Append(ca);
                // Solid extrusion up from the XY plane through the origin, tinggi mm tall; 40 and
                // 900 give a 40 x 40 x 900 mm box.
                fd.FamilyCreate.NewExtrusion(true, caa, SketchPlane.Create(fd, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero)), tinggi * MM);
                t.Commit();
            }
            // The family is loaded only after its transaction commits; the family document is then
            // closed without saving.
            Family f = fd.LoadFamily(s.Doc);
            fd.Close(false);
            // The first symbol is fetched in the project document and activated there, because a
            // symbol must be active before instances of it are placed.
            return s.Ubah(d =>
            {
                var sym = (FamilySymbol)d.GetElement(f.GetFamilySymbolIds().First());
                sym.Activate();
                return sym;
            });
        }

        /// <summary>
        /// Joins consecutive points with lines. The loop closes only when the caller repeats the
        /// first point at the end, as the floor outlines do; the railing paths stay open.
        /// </summary>
        static CurveLoop Rantai(params XYZ[] p)
        {
            var l = new CurveLoop();
            // The condition i + 1 < p.Length gives p.Length - 1 segments, and none for fewer than
            // two points.
            for (int i = 0; i + 1 < p.Length; i++) l.Append(Line.CreateBound(p[i], p[i + 1]));
            return l;
        }

        [Fact]
        public void CmdBaluster_PeranTiapBalusterDanRingkasanRailing()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // The two boxes differ in size, so their volumes of 1,440,000 and 10,000,000 mm³
                // tell regular balusters and posts apart in the results.
                FamilySymbol baluster = Kotak(s, BuiltInCategory.OST_StairsRailingBaluster, 40, 900);
                FamilySymbol post = Kotak(s, BuiltInCategory.OST_StairsRailingBaluster, 100, 1000);
                List<Railing> r = s.Ubah(d =>
                {
                    // nama tipe berbeda dari nama family, supaya kolom profil membedakan keduanya
                    baluster.Name = "40 x 40";
                    post.Name = "100 x 100";
                    RailingType rt = RailingType.Buat(d, "900mm");
                    BalusterPattern pola = rt.BalusterPlacement.BalusterPattern;
                    // A 1000 mm pattern with its one baluster 500 mm in, so balusters repeat every
                    // metre starting half a metre along each segment.
                    pola.PatternLength = 1000 * MM;
                    pola.GetBaluster(0).BalusterFamilyId = baluster.Id;
                    pola.GetBaluster(0).DistanceFromPreviousOrSpace = 500 * MM;
                    PostPattern pp = rt.BalusterPlacement.PostPattern;
                    // Start, corner and end posts all use the post box, so every row that is not
                    // Regular must show the post's sizes.
                    pp.StartPost.BalusterFamilyId = post.Id;
                    pp.CornerPost.BalusterFamilyId = post.Id;
                    pp.EndPost.BalusterFamilyId = post.Id;
                    ElementId lv = Level1(d).Id;
                    return new List<Railing>
                    {
                        // Jalur L 3 m + 2 m: 3 post, baluster di 0,5 / 1,5 / 2,5 m dan 0,5 / 1,5 m segmen kedua.
                        Railing.Create(d, Rantai(XYZ.Zero, new XYZ(3000 * MM, 0, 0), new XYZ(3000 * MM, 2000 * MM, 0)), rt.Id, lv),
                        Railing.Create(d, Rantai(new XYZ(0, 5000 * MM, 0), new XYZ(2000 * MM, 5000 * MM, 0)), rt.Id, lv)
                    };
                });

                // Three dialogs in order: the first takes tol 150, the second is answered Ya, and
                // the third is closed; its table is read below.
                var p = new Pengemudi();
                p.Dialog("Baluster Schedule").Isi("tol", "150").Klik("Lanjut");
                p.Dialog("Baluster Schedule").Klik("Ya");
                p.Dialog("Baluster Schedule").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdBaluster())));

                List<string[]> baris = p.Terlihat.Last().Baris;
                // 12 rows, matching 8 + 4 from the two railings' Baluster Count: 7 regular plus 5
                // posts.
                Assert.Equal(12, baris.Count);
                // Column 1 holds the role, so grouping on it counts the rows per role.
                var peran = baris.GroupBy(b => b[1]).ToDictionary(g => g.Key, g => g.Count());
                Assert.Equal(7, peran["Regular"]);
                Assert.Equal(2, peran["Start Post"]);
                Assert.Equal(1, peran["Corner Post"]);
                Assert.Equal(2, peran["End Post"]);
                // Baluster biasa 40 x 40 x 900 mm, 500 mm dari post terdekat (yang di tengah segmen 3 m: 1500 mm);
                // post 100 x 100 x 1000 mm tepat di titiknya.
                Assert.All(baris.Where(b => b[1] == "Regular"), b => Assert.Equal(new[] { "900", "1600", "1440000" }, new[] { b[2], b[4], b[5] }));
                // Column 7 is the distance. Sorted as strings, "1500" comes before the six "500"
                // entries; the 1500 belongs to the baluster in the middle of the 3 m segment.
                Assert.Equal(new[] { "1500", "500", "500", "500", "500", "500", "500" }, baris.Where(b => b[1] == "Regular").Select(b => b[7]).OrderBy(x => x));
                // Posts show height 1000, column 4 as 100 x 100 = 10000 mm², and distance 0. For
                // regulars the same columns give 1600 = 40 x 40 and 1,440,000 = 1600 x 900.
                Assert.All(baris.Where(b => b[1] != "Regular"), b => Assert.Equal(new[] { "1000", "10000", "0" }, new[] { b[2], b[4], b[7] }));
                // Kolom profil: "<nama family> : <nama tipe>" dari tipe baluster dan post.
                Assert.All(baris, b => Assert.Equal(b[1] == "Regular" ? baluster.Family.Name + " : " + baluster.Name : post.Family.Name + " : " + post.Name, b[3]));

                // Ringkasan ditulis ke tiap railing; schedule-nya dibuat.
                Assert.Equal(8, r[0].LookupParameter("Baluster Count").AsInteger());
                // Baluster Count includes posts: railing one has 8 in total, of which 3 are posts;
                // railing two has 4, of which 2 are posts.
                Assert.Equal(3, r[0].LookupParameter("Baluster Post Count").AsInteger());
                Assert.Equal(4, r[1].LookupParameter("Baluster Count").AsInteger());
                Assert.Equal(2, r[1].LookupParameter("Baluster Post Count").AsInteger());
                // Railing two holds two regulars of 1,440,000 mm³ and two posts of 10,000,000 mm³;
                // MM cubed turns the sum into cubic feet, compared to six places.
                Assert.Equal((2 * 1440000 + 2 * 10000000) * MM * MM * MM, r[1].LookupParameter("Baluster Volume Total").AsDouble(), 6);
                // The command also leaves a schedule view named like its dialog.
                Assert.Contains(new FilteredElementCollector(s.Doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>(), v => v.Name == "Baluster Schedule");
            }
        }

        [Fact]
        public void CmdJalan_JalanMenanjakDanSiteDiurugBerturap()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                Level lv = Level1(s.Doc);
                Floor site = null;
                List<ElementId> garis = s.Ubah(d =>
                {
                    // The site uses Generic 300mm; the road's type is chosen later by its dialog
                    // label.
                    var tipe = new FilteredElementCollector(d).OfClass(typeof(FloorType)).First(t => t.Name == "Generic 300mm").Id;
                    // A closed outline 90 x 80 ft, from (-20,-30) to (70,50), with the first point
                    // repeated.
                    site = Floor.Create(d, new List<CurveLoop> { Rantai(new XYZ(-20, -30, 0), new XYZ(70, -30, 0), new XYZ(70, 50, 0), new XYZ(-20, 50, 0), new XYZ(-20, -30, 0)) }, tipe, lv.Id);
                    SketchPlane sp = SketchPlane.Create(d, lv.Id);
                    // Jalur dua garis, digambar dari ujung akhirnya: perintah membaliknya menurut klik awal.
                    return new List<ElementId>
                    {
                        d.Create.NewModelCurve(Line.CreateBound(new XYZ(40, 20, 0), new XYZ(40, 0, 0)), sp).Id,
                        d.Create.NewModelCurve(Line.CreateBound(new XYZ(40, 0, 0), new XYZ(0, 0, 0)), sp).Id
                    };
                });
                // The path curves are preselected, then a point and the site floor are set up as
                // picks, all before the command runs.
                s.Pilih(garis.ToArray());
                // (1,1) lies nearest the (0,0) end of the path, so that end is the road's start at
                // elevation 0.
                s.TunjukTitik(new XYZ(1, 1, 0));
                s.Tunjuk(site.Id);
                // Walls are counted first, so the command's new walls can be measured as a
                // difference.
                int dindingAwal = new FilteredElementCollector(s.Doc).OfClass(typeof(Wall)).GetElementCount();

                var p = new Pengemudi();
                // Road 5000 mm wide, rising from z0 0 to z1 1000 mm, with urug 1000.
                p.Dialog("Road with Gradient Maker").Isi("tipe", "Floor: Generic 150mm").Isi("lebar", "5000")
                    .Isi("z0", "0").Isi("z1", "1000").Isi("urug", "1000").Klik("Lanjut");
                p.Dialog("Road with Gradient Maker").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdJalan())));

                // Jalan: lantai baru yang tepi awalnya di elevasi 0 dan tepi akhirnya 1000 mm, lurus di antaranya.
                Floor jalan = new FilteredElementCollector(s.Doc).OfClass(typeof(Floor)).Cast<Floor>().Single(f => f.Id != site.Id);
                // The slab shape vertices carry the elevations the command gave the road.
                List<XYZ> titik = jalan.GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>().Select(v => v.Position).ToList();
                // Vertices with x ≈ 0, at the start end, must stay at elevation 0.
                Assert.All(titik.Where(q => q.X < 1e-6), q => Assert.Equal(0, q.Z, 6));
                // Vertices with y ≈ 20, at the far end of the path, must reach 1000 mm.
                Assert.All(titik.Where(q => q.Y > 20 - 1e-6), q => Assert.Equal(1000 * MM, q.Z, 6));
                // The inside corner of the bend, half the 5 m width in from (40,0). Single
                // requires exactly one such vertex.
                XYZ tengah = titik.Single(q => Math.Abs(q.X - (40 - 2500 * MM)) < 1e-6 && Math.Abs(q.Y - 2500 * MM) < 1e-6);
                // The rise is linear over the 60 ft path: (40 - 8.2) / 60 ≈ 0.53, so z ≈ 530 mm.
                Assert.Equal(1000 * MM * (40 - 2500 * MM) / 60, tengah.Z, 6);

                // Site di bawah jalan yang naik diurug (titik terangkat) dan ditahan turap di kedua sisi.
                Assert.Contains(site.GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>(), v => v.Position.Z > 500 * MM);
                List<Wall> turap = new FilteredElementCollector(s.Doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
                // At least two walls were added, one for each side of the road.
                Assert.True(turap.Count - dindingAwal >= 2);
                // No wall in the model may rise above the road's 1000 mm peak.
                Assert.All(turap, w => Assert.True(w.get_BoundingBox(null).Max.Z <= 1000 * MM + 1e-6));
            }
        }

        [Fact]
        public void CmdGridTegak_GridBidangMiringDiluruskan()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // Massa: profil di bidang YZ dengan atap miring, didorong 30 ft ke X. Muka samping x = 30 berbentuk
                // trapesium yang tepi terpanjangnya miring, jadi gridnya miring; muka depan y = 0 persegi, gridnya lurus.
                var profil = Rantai(new XYZ(0, 0, 0), new XYZ(0, 20, 0), new XYZ(0, 20, 6), new XYZ(0, 0, 14), new XYZ(0, 0, 0));
                // Extruding the YZ profile 30 ft along X gives a side face at x = 30 whose top
                // slopes from z 14 down to 6 over 20 ft.
                Solid massa = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { profil }, XYZ.BasisX, 30);
                var muka = new FaceArray();
                foreach (PlanarFace f in massa.Faces.Cast<Face>().OfType<PlanarFace>())
                    if (f.FaceNormal.IsAlmostEqualTo(XYZ.BasisX) || f.FaceNormal.IsAlmostEqualTo(-XYZ.BasisY)) muka.Append(f);
                // Grid spacing is 1500 mm in both directions.
                CurtainSystem cs = s.Ubah(d => d.Create.NewCurtainSystem(muka, CurtainSystemType.Buat(d, "1500 x 1500", 1500 * MM, 1500 * MM)));
                s.Pilih(cs.Id);

                var p = new Pengemudi();
                p.Dialog("Grid Curtain System").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdGridTegak())));

                List<string[]> baris = p.Terlihat.Last().Baris;
                // Four rows: half are reported as already upright and half as straightened.
                Assert.Equal(4, baris.Count);
                Assert.Equal(2, baris.Count(b => b[5] == "Sudah tegak lurus"));
                Assert.Equal(2, baris.Count(b => b[5] == "Diluruskan"));
                // Di trapesium garis U kini datar dan garis V tegak; sudut grid memutar sebesar kemiringan atapnya.
                CurtainGrid g = cs.CurtainGrids.Cast<CurtainGrid>().Single(x => x.Grid1Angle != 0);
                // The roof falls 8 ft over 20 ft: atan(8/20) ≈ 21.8°, accepted within half a
                // degree either way.
                Assert.InRange(Math.Abs(g.Grid1Angle) * 180 / Math.PI, 21.3, 22.3);
                // Incline of a grid line from horizontal in degrees: the asin of its direction's
                // absolute Z, which is 0 for flat and 90 for vertical.
                Func<ElementId, double> miring = id => Math.Asin(Math.Abs(((Line)((CurtainGridLine)s.Doc.GetElement(id)).FullCurve).Direction.Z)) * 180 / Math.PI;
                // U lines must lie within 0.5° of flat and V lines within 0.5° of vertical.
                Assert.All(g.GetUGridLineIds(), id => Assert.InRange(miring(id), 0, 0.5));
                Assert.All(g.GetVGridLineIds(), id => Assert.InRange(miring(id), 89.5, 90));
            }
        }

        /// <summary>
        /// Places a non-structural straight wall on the zero level between two plan points given in
        /// mm; it keeps the default type unless tipe is given.
        /// </summary>
        static Wall Dinding(Document d, double x0, double y0, double x1, double y1, ElementId tipe = null)
        {
            Wall w = Wall.Create(d, Line.CreateBound(new XYZ(x0 * MM, y0 * MM, 0), new XYZ(x1 * MM, y1 * MM, 0)), Level1(d).Id, false);
            if (tipe != null) w.ChangeTypeId(tipe);
            return w;
        }

        [Fact]
        public void CmdKolomPraktis_KolomDiPertemuanDanDiantaranya()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // A 150 x 150 x 3000 mm box in the Columns category gives the command a column
                // type to place.
                FamilySymbol kolom = Kotak(s, BuiltInCategory.OST_Columns, 150, 3000);
                List<Wall> w = s.Ubah(d =>
                {
                    // The first curtain wall type found; its wall runs 3 m south and must get no
                    // columns.
                    ElementId curtain = new FilteredElementCollector(d).OfClass(typeof(WallType)).Cast<WallType>().First(t => t.Kind == WallKind.Curtain).Id;
                    // Dinding 7 m bertemu dinding 4 m di ujungnya (L) dan dinding 3 m di tengahnya (T); curtain wall dilewati.
                    return new List<Wall> { Dinding(d, 0, 0, 7000, 0), Dinding(d, 7000, 0, 7000, 4000), Dinding(d, 3500, 0, 3500, 3000), Dinding(d, 0, -3000, 7000, -3000, curtain) };
                });

                var p = new Pengemudi();
                // Spacing 3000 mm is entered on the first dialog, and the second, closed with
                // Tutup, holds the result table.
                p.Dialog("Kolom Praktis").Isi("jarak", "3000").Klik("Lanjut");
                p.Dialog("Kolom Praktis").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdKolomPraktis())));

                // 7 m dipecah di 3,5 m lalu tiap penggal 3,5 m dibagi dua; 4 m dibagi dua; 3 m utuh; titik yang sama digabung.
                List<FamilyInstance> k = new FilteredElementCollector(s.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
                // Points are rounded to whole mm and written as "x,y", so they compare as strings
                // without floating-point noise.
                var xy = k.Select(x => ((LocationPoint)x.Location).Point).Select(q => Math.Round(q.X / MM) + "," + Math.Round(q.Y / MM)).OrderBy(x => x).ToList();
                // Eight points: the wall ends, the T junction at 3500,0 and the halving points
                // 1750, 5250 and 7000,2000. 7000,0 and 3500,0 are shared and appear once.
                Assert.Equal(new[] { "0,0", "1750,0", "3500,0", "3500,3000", "5250,0", "7000,0", "7000,2000", "7000,4000" }.OrderBy(x => x), xy);
                // Tinggi mengikuti dinding (4000 mm dari level dasarnya); penanda di Comments.
                Assert.All(k, x =>
                {
                    Assert.Equal(Level1(s.Doc).Id, x.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).AsElementId());
                    Assert.Equal(4000 * MM, x.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM).AsDouble(), 6);
                    Assert.Equal(CmdKolomPraktis.TANDA, x.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
                });
                // The 4000 mm wall carries three columns, its two ends plus the midpoint, so some
                // row pairs 4000 in column 1 with 3 in column 2.
                Assert.Contains(p.Terlihat.Last().Baris, b => b[2] == "3" && b[1] == "4000");

                // Jalan ulang hanya di dinding 4 m yang terpilih: yang ditimpa hanya kolom di dinding itu.
                s.Pilih(w[1].Id);
                p = new Pengemudi();
                p.Dialog("Kolom Praktis").Klik("Lanjut");
                p.Dialog("Kolom Praktis").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdKolomPraktis())));
                // The total is still 8, so the wall's three columns were replaced rather than
                // added again.
                Assert.Equal(8, new FilteredElementCollector(s.Doc).OfClass(typeof(FamilyInstance)).GetElementCount());
                Assert.Contains("3 kolom jalan sebelumnya ditimpa", p.Terlihat.Last().SemuaTeks);
            }
        }

        [Fact]
        public void CmdRebuildLayer_TiapLayerJadiElemenSendiri()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // Finds a material id by exact name; First throws if the model has no material by
                // that name.
                Func<Document, string, ElementId> bahan = (d, n) => new FilteredElementCollector(d).OfClass(typeof(Material)).First(m => m.Name == n).Id;
                Element[] asal = s.Ubah(d =>
                {
                    // Duplicating the first basic wall type leaves the original types untouched;
                    // the new structure totals 20 + 150 + 15 = 185 mm.
                    var wt = (WallType)new FilteredElementCollector(d).OfClass(typeof(WallType)).Cast<WallType>().First(t => t.Kind == WallKind.Basic).Duplicate("Plester Bata Plester");
                    wt.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
                    {
                        new CompoundStructureLayer(20 * MM, MaterialFunctionAssignment.Finish1, bahan(d, "Gypsum Board")),
                        new CompoundStructureLayer(150 * MM, MaterialFunctionAssignment.Structure, bahan(d, "Masonry - Brick")),
                        new CompoundStructureLayer(15 * MM, MaterialFunctionAssignment.Finish2, bahan(d, "Gypsum Board"))
                    }));
                    // The duplicated floor type totals 200 mm: a 50 mm finish over 150 mm
                    // concrete.
                    var ft = (FloorType)new FilteredElementCollector(d).OfClass(typeof(FloorType)).Cast<FloorType>().First().Duplicate("Keramik Beton");
                    ft.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
                    {
                        new CompoundStructureLayer(50 * MM, MaterialFunctionAssignment.Finish1, bahan(d, "Gypsum Board")),
                        new CompoundStructureLayer(150 * MM, MaterialFunctionAssignment.Structure, bahan(d, "Concrete"))
                    }));
                    Floor f = Floor.Create(d, new List<CurveLoop> { Rantai(new XYZ(0, 20, 0), new XYZ(10, 20, 0), new XYZ(10, 30, 0), new XYZ(0, 30, 0), new XYZ(0, 20, 0)) }, ft.Id, Level1(d).Id);
                    // Two 6 m walls 3 m apart and a 10 x 10 ft floor; all three are selected for
                    // the command.
                    return new Element[] { Dinding(d, 0, 0, 6000, 0, wt.Id), Dinding(d, 0, 3000, 6000, 3000, wt.Id), f };
                });
                s.Pilih(asal.Select(e => e.Id).ToArray());

                var p = new Pengemudi();
                p.Dialog("Rebuild Element Layer").Klik("Lanjut");
                p.Dialog("Rebuild Element Layer").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdRebuildLayer())));

                // Tiap dinding jadi tiga dinding satu layer, bertumpuk dari muka luar (sisi -Y) ke dalam.
                List<Wall> dinding = new FilteredElementCollector(s.Doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.WallType.Name != "Plester Bata Plester").ToList();
                Assert.Equal(6, dinding.Count);
                // Each key pairs the new type name with the Y of its location line, in mm to one
                // decimal.
                var letak = dinding.Select(w => w.WallType.Name + "@" + Math.Round(((LocationCurve)w.Location).Curve.GetEndPoint(0).Y / MM, 1));
                // The 185 mm wall spans Y -92.5 to 92.5. Layer centres are -82.5 for the 20 mm
                // layer, -72.5 + 75 = 2.5 for the brick and 85 for the 15 mm layer; the second
                // wall adds 3000. An ordinal sort keeps the order fixed.
                Assert.Equal(new[] { "Gypsum Board 15@3085", "Gypsum Board 15@85", "Gypsum Board 20@-82.5", "Gypsum Board 20@2917.5", "Masonry - Brick 150@2.5", "Masonry - Brick 150@3002.5" },
                    letak.OrderBy(x => x, StringComparer.Ordinal));
                // Lantai: layer atas tetap di muka atas asal, layer struktur 50 mm di bawahnya.
                var lantai = new FilteredElementCollector(s.Doc).OfClass(typeof(Floor)).Cast<Floor>().Where(f => f.Id != asal[2].Id)
                    .ToDictionary(f => f.FloorType.Name, f => f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble() / MM);
                Assert.Equal(0, lantai["Gypsum Board 50"], 6);
                Assert.Equal(-50, lantai["Concrete 150"], 6);
                // Asli disembunyikan di view aktif.
                Assert.All(asal, e => Assert.True(e.IsHidden(s.Doc.ActiveView)));
                // Eight rows start with Dibuat: three walls for each of the two walls plus two
                // floors.
                Assert.Equal(8, p.Terlihat.Last().Baris.Count(b => b[3].StartsWith("Dibuat")));
            }
        }

        [Fact]
        public void CmdRebar_CincinTiapLapisDiDuaDinding()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // Dinding beton 200 mm setinggi 4000 mm, panjang 3000 dan 1800 mm.
                Wall[] w = s.Ubah(d => new[] { Dinding(d, 0, 0, 3000, 0), Dinding(d, 0, 2000, 1800, 2000) });
                s.Pilih(w.Select(x => x.Id).ToArray());

                var p = new Pengemudi();
                // The first dialog sets lapis 2, d 10 and selimut 40. The second sets each layer's
                // direction and spacing.
                p.Dialog("Rebar Automation").Isi("lapis", "2").Isi("d", "10").Isi("selimut", "40").Klik("Lanjut");
                p.Dialog("Rebar Automation").Isi("a0", CmdRebar.MELINTANG).Isi("s0", "150").Isi("a1", CmdRebar.MEMANJANG).Isi("s1", "200").Klik("Lanjut");
                p.Dialog("Rebar Automation").Klik("Tutup");
                Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdRebar())));

                // Lapis 1 melintang tiap 150 mm di rentang panjang dikurangi 45 mm tiap ujung: 20 dan 12 cincin
                // 110 x 3910 mm; lapis 2 memanjang: satu cincin di tengah tebal, selimut + 1,5 diameter = 55 mm.
                IList<Rebar> r0 = RebarHostData.GetRebarHostData(w[0]).GetRebarsInHost(), r1 = RebarHostData.GetRebarHostData(w[1]).GetRebarsInHost();
                // Wall one has 20 transverse rings plus 1 longitudinal: (3000 - 90) / 150 = 19.4,
                // rounded up to 20. Wall two has (1800 - 90) / 150 = 11.4, so 12 plus 1.
                Assert.Equal(21, r0.Count);
                Assert.Equal(13, r1.Count);
                // Each transverse ring measures 2 x (110 + 3910) = 8040 mm around.
                Assert.Equal(20, r0.Count(r => Math.Abs(r.TotalLength / MM - 2 * (110 + 3910)) < 0.01));
                // The one longitudinal ring is inset 55 mm from every end and edge: 2 x (2890 +
                // 3890) = 13,560 mm.
                Assert.Single(r0, r => Math.Abs(r.TotalLength / MM - 2 * (3000 - 110 + 4000 - 110)) < 0.01);
                // Single requires exactly one bar type in the document afterwards.
                RebarBarType bt = new FilteredElementCollector(s.Doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().Single();
                Assert.Equal("D10", bt.Name);
                Assert.Equal(10 * MM, bt.BarModelDiameter, 9);
                // Column 1 of the result rows holds the bar count per wall.
                Assert.Equal(new[] { 13, 21 }, p.Terlihat.Last().Baris.Select(b => int.Parse(b[1])).OrderBy(x => x));
            }
        }

        // Kekeliruan ringan: perintah berhenti dengan pesannya dan model tidak berubah.
        [Fact]
        public void PerintahModel_KekeliruanDitolakTanpaMengubahModel()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                // Count of non-type elements before the commands, compared at the end to show that
                // nothing was created.
                int awal = new FilteredElementCollector(s.Doc).WhereElementIsNotElementType().GetElementCount();
                var p = new Pengemudi();
                // Baluster tanpa satu pun railing di model.
                p.Dialog("Baluster Schedule").Klik("Tutup");
                // A fresh session has no railings, so the command shows its message and cancels.
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdBaluster())));
                Assert.Contains("Tidak ada railing", p.Terlihat.Last().SemuaTeks);
                // Grid Tegak Lurus tanpa curtain system terpilih: penunjukan dibatalkan (Esc).
                s.Tunjuk();
                Assert.Equal(Result.Cancelled, s.Klik(new CmdGridTegak()));
                // Road tanpa garis jalur terpilih, Rebuild Layer tanpa elemen terpilih: penunjukan dibatalkan (Esc);
                // Kolom Praktis tanpa tipe kolom; Rebar berjarak 0.
                p = new Pengemudi();
                // Answers are queued in the order the four commands open dialogs. Road and Rebuild
                // Layer each get one Lanjut, and Kolom Praktis only shows its message. Rebar gets
                // Lanjut, then a zero spacing, then Tutup on its error.
                p.Dialog("Road with Gradient Maker").Klik("Lanjut");
                p.Dialog("Rebuild Element Layer").Klik("Lanjut");
                p.Dialog("Kolom Praktis").Klik("Tutup");
                p.Dialog("Rebar Automation").Klik("Lanjut");
                p.Dialog("Rebar Automation").Isi("s0", "0").Klik("Lanjut");
                p.Dialog("Rebar Automation").Klik("Tutup");
                // Results come back in command order; only Rebar reports Failed.
                Assert.Equal(new[] { Result.Cancelled, Result.Cancelled, Result.Cancelled, Result.Failed }, p.Jalankan(() =>
                {
                    s.Tunjuk();
                    Result jalan = s.Klik(new CmdJalan());
                    s.Tunjuk();
                    return new[] { jalan, s.Klik(new CmdRebuildLayer()), s.Klik(new CmdKolomPraktis()), s.Klik(new CmdRebar()) };
                }));
                // Terlihat[2] is the third window recorded, the Kolom Praktis message. Terlihat[5]
                // is Rebar's error, shown after its two input dialogs.
                Assert.Contains("tipe Column", p.Terlihat[2].SemuaTeks);
                Assert.Contains("Jarak lapis 1 harus angka 25 sampai 1000 mm", p.Terlihat[5].SemuaTeks);
                Assert.Equal(awal, new FilteredElementCollector(s.Doc).WhereElementIsNotElementType().GetElementCount());
            }
        }
    }
}
