/*
 * Builds a DXF of 3DFACE entities by hand, imports it into a fresh model, and runs the 3D
 * converter. Each separate body must become its own Furniture family instance, placed at the
 * centre of the body's base and sized like the body. The converter's report must show three
 * extrusion items, and the import itself must end up hidden. The first test points XDG_DATA_HOME
 * at its temp folder for the run and restores the previous value in finally. The second test runs
 * the converter on an empty model and expects Cancelled with no family created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    public class Converter3DTests
    {
        // Satu DXF, tiga benda di tiga layer: dua kotak dan satu tabung 32 sisi (kaki).
        static string TulisDxf(string folder)
        {
            // DXF is written as group-code/value line pairs. Code 0 starts an entity or section, 2
            // names the section, and 8 gives the entity's layer.
            var sb = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            // Each call to muka appends one 3DFACE on the given layer, with three or four corner
            // points.
            Action<string, double[][]> muka = (lapis, p) =>
            {
                sb.Append("0\n3DFACE\n8\n").Append(lapis).Append('\n');
                // The group code for corner i and axis k is 10*(k+1)+i; for example, corner 2's Y
                // is 22. A triangle repeats its last point as the fourth corner through Math.Min.
                // Values use the "R" format with the invariant culture, so they keep full
                // precision and never use a comma decimal separator.
                for (int i = 0; i < 4; i++)
                    for (int k = 0; k < 3; k++)
                        sb.Append(10 * (k + 1) + i).Append('\n').Append(p[Math.Min(i, p.Length - 1)][k].ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            };
            // Each call to kotak writes the six faces of the axis-aligned box from (x0,y0,z0) to
            // (x1,y1,z1): bottom, top, the y0 side, the y1 side, the x0 side, then the x1 side.
            Action<string, double, double, double, double, double, double> kotak = (lapis, x0, y0, z0, x1, y1, z1) =>
            {
                muka(lapis, new[] { new[] { x0, y0, z0 }, new[] { x0, y1, z0 }, new[] { x1, y1, z0 }, new[] { x1, y0, z0 } });
                muka(lapis, new[] { new[] { x0, y0, z1 }, new[] { x1, y0, z1 }, new[] { x1, y1, z1 }, new[] { x0, y1, z1 } });
                muka(lapis, new[] { new[] { x0, y0, z0 }, new[] { x1, y0, z0 }, new[] { x1, y0, z1 }, new[] { x0, y0, z1 } });
                muka(lapis, new[] { new[] { x0, y1, z0 }, new[] { x0, y1, z1 }, new[] { x1, y1, z1 }, new[] { x1, y1, z0 } });
                muka(lapis, new[] { new[] { x0, y0, z0 }, new[] { x0, y0, z1 }, new[] { x0, y1, z1 }, new[] { x0, y1, z0 } });
                muka(lapis, new[] { new[] { x1, y0, z0 }, new[] { x1, y1, z0 }, new[] { x1, y1, z1 }, new[] { x1, y0, z1 } });
            };
            // Box A measures 3 x 2 x 2.5 with its base centred at (1.5, 1). Box B spans x 6 to 8
            // and y 1 to 4, giving 2 x 3 x 1.5 centred at (7, 2.5). These are the values asserted
            // after conversion.
            kotak("KOTAK-A", 0, 0, 0, 3, 2, 2.5);
            kotak("KOTAK-B", 6, 1, 0, 8, 4, 1.5);
            const int N = 32;
            // Gives point i on a radius-1 circle around (3, 8) at height z. i = N lands on the
            // same point as i = 0, so the last side closes the tube.
            Func<int, double, double[]> tepi = (i, z) => new[] { 3 + Math.Cos(2 * Math.PI * i / N), 8 + Math.Sin(2 * Math.PI * i / N), z };
            for (int i = 0; i < N; i++)
            {
                // Each step writes one side quad from z = 0 to 3, plus top and bottom triangles
                // fanned from the axis. The bottom triangle lists its rim points in reverse order,
                // so it winds the opposite way from the top.
                muka("TABUNG", new[] { tepi(i, 0), tepi(i + 1, 0), tepi(i + 1, 3), tepi(i, 3) });
                muka("TABUNG", new[] { new double[] { 3, 8, 3 }, tepi(i, 3), tepi(i + 1, 3) });
                muka("TABUNG", new[] { new double[] { 3, 8, 0 }, tepi(i + 1, 0), tepi(i, 0) });
            }
            sb.Append("0\nENDSEC\n0\nEOF\n");
            string berkas = Path.Combine(folder, "tiga-benda.dxf");
            File.WriteAllText(berkas, sb.ToString());
            return berkas;
        }

        [Fact]
        public void CmdConvert3D_ImportJadiFamilyPerBenda()
        {
            Langganan.Aktifkan();
            string folder = Path.Combine(Path.GetTempPath(), "rennovel-konversi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string dxf = TulisDxf(folder);
            // Catatan nasib benda (LocalApplicationData) ditulis ke folder uji, bukan ke rumah pengguna.
            string dataLama = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The previous value is saved first so finally can restore it. Restoring null removes
            // the variable again when it was unset before.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try
            {
                using (var s = new Sesi())
                {
                    ElementId impor = s.Ubah(d =>
                    {
                        var tipe3D = new FilteredElementCollector(d).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                            .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                        View3D.CreateIsometric(d, tipe3D.Id);
                        ElementId id;
                        // Feet units and origin placement make DXF coordinates equal model feet,
                        // so the expected centres below are the DXF numbers unchanged.
                        Assert.True(d.Import(dxf, new DWGImportOptions { Unit = ImportUnit.Foot, Placement = ImportPlacement.Origin }, d.ActiveView, out id));
                        // The import instance id is returned so the test can later check that the
                        // import was hidden.
                        return id;
                    });

                    var p = new Pengemudi();
                    p.Dialog("Converter 3D").Isi("kategori", "Furniture").Isi("nama", "Perabot").Isi("pisah", "1").Klik("Lanjut");
                    p.Dialog("Converter 3D").Klik("Tutup");
                    Assert.Equal(Result.Succeeded, p.Jalankan(() => s.Klik(new CmdConvert3D())));

                    // Tiga family Furniture bernama menurut isian, tiap instance di tempat bendanya dan seukuran bendanya.
                    var inst = new FilteredElementCollector(s.Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
                    // Three bodies on three layers must yield exactly three instances.
                    Assert.Equal(3, inst.Count);
                    // Each expected point is the centre of a body's footprint at its lowest Z, and
                    // each expected size is the body's bounding box extent as written in TulisDxf.
                    var harap = new[]
                    {
                        new { Pusat = new XYZ(1.5, 1, 0), Ukuran = new XYZ(3, 2, 2.5) },
                        new { Pusat = new XYZ(7, 2.5, 0), Ukuran = new XYZ(2, 3, 1.5) },
                        new { Pusat = new XYZ(3, 8, 0), Ukuran = new XYZ(2, 2, 3) },
                    };
                    var nama = new List<string>();
                    foreach (var h in harap)
                    {
                        // Single finds the instance at that point, within 1e-6 ft, and fails if
                        // none or two instances share it.
                        FamilyInstance fi = inst.Single(x => ((LocationPoint)x.Location).Point.IsAlmostEqualTo(h.Pusat, 1e-6));
                        Assert.Equal("Furniture", fi.Symbol.Family.FamilyCategory.Name);
                        BoundingBoxXYZ kb = fi.get_BoundingBox(null);
                        // The 32-sided tube still measures exactly 2 x 2, because 32 is divisible
                        // by 4: points 0, 8, 16 and 24 sit on the circle's extremes. Sizes are
                        // compared to within 0.01 ft, and a failure shows the actual extents.
                        Assert.True((kb.Max - kb.Min).IsAlmostEqualTo(h.Ukuran, 0.01), "ukuran " + (kb.Max - kb.Min));
                        // The bottom of the bounding box must equal the point's Z to 6 decimals,
                        // so the placement point sits on the body's base.
                        Assert.Equal(h.Pusat.Z, kb.Min.Z, 6);
                        nama.Add(fi.Symbol.Family.Name);
                    }
                    // Names are sorted before comparing, so which body receives which number is
                    // not checked.
                    Assert.Equal(new[] { "Perabot 1", "Perabot 2", "Perabot 3" }, nama.OrderBy(x => x).ToArray());

                    // Laporan: satu baris untuk import-nya, tiga benda jadi tiga item extrusion; import aslinya disembunyikan.
                    Pengemudi.Tampilan laporan = p.Dengan("Converter 3D")[1];
                    // Index 1 is the second "Converter 3D" dialog shown, the report, and its table
                    // must have exactly one row. Skip(1) drops that row's first cell.
                    string[] baris = laporan.Baris.Single();
                    Assert.Equal(new[] { "3", "3", "3 extrusion", "Selesai" }, baris.Skip(1).ToArray());
                    // The original import instance is kept in the model but hidden in the active
                    // view.
                    Assert.True(s.Doc.GetElement(impor).IsHidden(s.Doc.ActiveView));
                }
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataLama); }
        }

        [Fact]
        public void CmdConvert3D_TanpaImportDanPilihan_Ditolak()
        {
            Langganan.Aktifkan();
            using (var s = new Sesi())
            {
                var p = new Pengemudi();
                p.Dialog("Converter 3D").Klik("Tutup");
                // Only a closing step is queued, and the first "Converter 3D" dialog must already
                // carry the refusal message.
                Assert.Equal(Result.Cancelled, p.Jalankan(() => s.Klik(new CmdConvert3D())));
                Assert.Contains("belum memuat satu pun barang import 3D", p.Dengan("Converter 3D")[0].SemuaTeks);
                // No Family element exists afterwards, so the refusal created nothing.
                Assert.Empty(new FilteredElementCollector(s.Doc).OfClass(typeof(Family)).ToElements());
            }
        }
    }
}
