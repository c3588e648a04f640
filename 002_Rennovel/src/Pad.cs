/*
 * Builds and maintains void Generic Model families that cut floors or toposolids, one family per
 * cutting element, found again by name alone. Cari finds a cutter's family and its placed
 * instance, Digali lists what that instance cuts, and Atas sets the void's top from those
 * elements. Dasar reads the cutter's downward-facing planar faces and Bentuk turns each into a
 * void extrusion up to that top. BuatBaru does this in a new family document made from the
 * template Templat picks. BangunUlang redoes it in an existing family and reloads it with
 * overwrite. Tanda and Letak give short strings that change when the cutter's shape or the
 * instance's placement changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Rennovel
{
    // Bantuan Pad Maker: family void Generic Model yang dibentuk dari dasar penggalinya, lalu
    // dipakai memotong floor atau toposolid lewat InstanceVoidCutUtils.
    internal static class Pad
    {
        // Nama family void = awalan ini + UniqueId penggalinya, jadi galian tiap penggali
        // ditemukan lagi tanpa catatan lain.
        public const string NAMA = "Rennovel Pad - ";

        // Puncak void dibuat sejauh ini di atas elemen tertinggi yang digali (kaki).
        private const double LEBIH = 1.0;

        // Family void milik satu penggali dan instance-nya (null kalau belum ditaruh).
        public class Galian
        {
            public Family Fam;
            public FamilyInstance Inst;
        }

        /// <summary>
        /// Display text for an element: its name, or its category name when the name is empty,
        /// followed by the id text in brackets; with neither name, only the id text is returned,
        /// and a null element gives "-". Exceptions from reading Name or Category are swallowed and
        /// treated as an empty name.
        /// </summary>
        public static string Label(Element e)
        {
            if (e == null) return "-";
            string nm = "";
            try { nm = e.Name ?? ""; } catch { }
            if (nm.Length == 0)
            {
                try { if (e.Category != null) nm = e.Category.Name ?? ""; } catch { }
            }
            string kode = Util.EidText(e.Id);
            return nm.Length > 0 ? nm + " [" + kode + "]" : kode;
        }

        // Toposolid dikenali dari nama kelasnya, supaya tetap terkompilasi untuk Revit tanpa Toposolid.
        public static bool Topo(Element e)
        {
            return e != null && e.GetType().Name == "Toposolid";
        }

        public static bool BisaDigali(Element e)
        {
            return e is Floor || Topo(e);
        }

        public static bool BisaMenggali(Element e)
        {
            return e is Floor || e is RoofBase || Topo(e);
        }

        /// <summary>
        /// Looks up the void family by the exact name NAMA plus the UniqueId, ignoring case. It
        /// returns null when no family exists; otherwise Inst is the first instance of any of its
        /// types, or null when none is placed.
        /// </summary>
        public static Galian Cari(Document doc, string cutterUniqueId)
        {
            string nama = NAMA + cutterUniqueId;
            Family fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, nama, StringComparison.OrdinalIgnoreCase));
            if (fam == null) return null;
            // Type ids are compared as the long values Util.Eid gives, so instances can be matched
            // against the family's symbols with a hash lookup.
            var tipe = new HashSet<long>(fam.GetFamilySymbolIds().Select(Util.Eid));
            FamilyInstance inst = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .FirstOrDefault(x => tipe.Contains(Util.Eid(x.GetTypeId())));
            return new Galian { Fam = fam, Inst = inst };
        }

        public static List<Element> Digali(Document doc, FamilyInstance inst)
        {
            var hasil = new List<Element>();
            // A deleted or never-placed instance yields an empty list, not an exception.
            if (inst == null || !inst.IsValidObject) return hasil;
            foreach (var id in InstanceVoidCutUtils.GetElementsBeingCut(inst))
            {
                var e = doc.GetElement(id);
                if (e != null) hasil.Add(e);
            }
            return hasil;
        }

        // Puncak void: di atas elemen tertinggi yang digali; tanpa itu, di atas penggalinya.
        public static double Atas(List<Element> dicut, Element cutter)
        {
            // Example: cut elements whose boxes top out at 10 and 12 feet give 12 + 1 = 13.
            // Elements without a bounding box are ignored.
            double z = double.MinValue;
            foreach (var e in dicut)
            {
                var bb = e.get_BoundingBox(null);
                if (bb != null) z = Math.Max(z, bb.Max.Z);
            }
            // Still MinValue means nothing usable was cut, so the cutter's own top is used, or 0
            // when it has no box either.
            if (z == double.MinValue)
            {
                var bb = cutter.get_BoundingBox(null);
                z = bb != null ? bb.Max.Z : 0;
            }
            return z + LEBIH;
        }

        // Tanda bentuk dasar penggali: berubah kalau penggalinya digeser atau bentuknya diubah.
        public static string Tanda(Element cutter)
        {
            var sb = new StringBuilder();
            // Faces are read with the identity transform, so the string follows the cutter's model
            // position and not the family origin.
            foreach (var d in Dasar(cutter, Transform.Identity))
            {
                sb.Append(Angka(d.Z)).Append(':');
                foreach (var loop in d.Loop)
                {
                    foreach (var c in loop)
                    {
                        sb.Append(Titik(c.GetEndPoint(0))).Append(Titik(c.GetEndPoint(1)));
                    }
                    sb.Append('|');
                }
            }
            // Only the first 8 bytes of the SHA-1 hash are kept, giving a 16-character hex string.
            using (SHA1 sha = SHA1.Create())
            {
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                return BitConverter.ToString(b, 0, 8).Replace("-", "");
            }
        }

        // Tanda letak instance void: titik asal dan arah sumbu X-nya.
        public static string Letak(FamilyInstance inst)
        {
            var t = inst.GetTransform();
            // Both values go through Titik and are rounded to 4 decimals, so tiny numeric noise
            // does not change the result.
            return "@" + Titik(t.Origin) + Titik(t.BasisX);
        }

        // Titik nol family: tengah kotak penggali, di ketinggian dasarnya.
        public static XYZ Titik0(Element cutter)
        {
            var bb = cutter.get_BoundingBox(null);
            if (bb == null) return XYZ.Zero;
            // The family's origin is placed here. BuatBaru shifts the geometry by the negation of
            // this point, so placing the instance at it puts the void back where it was read from.
            return new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Min.Z);
        }

        // Templat Generic Model: nama terpendek yang memuat "Generic Model", Metric didahulukan.
        public static string Templat(Autodesk.Revit.ApplicationServices.Application app, List<string> log)
        {
            var calon = new List<string>();
            try
            {
                string folder = app.FamilyTemplatePath;
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    calon.AddRange(Directory.GetFiles(folder, "*.rft", SearchOption.AllDirectories));
                }
            }
            catch
            {
            }
            // The Autodesk folder under common application data is searched only when the
            // configured template path gave no .rft files.
            if (calon.Count == 0)
            {
                try
                {
                    string umum = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk");
                    if (Directory.Exists(umum))
                    {
                        calon.AddRange(Directory.GetFiles(umum, "*.rft", SearchOption.AllDirectories));
                    }
                }
                catch
                {
                }
            }
            string pilih = "";
            int skor = int.MinValue;
            foreach (var c in calon)
            {
                // Only letters are kept, lowercased. Example: "Metric Generic Model.rft" becomes
                // "metricgenericmodel" (length 18, score 1000 - 18 = 982), while "Generic
                // Model.rft" gives "genericmodel" (score -12), so the metric one wins; among
                // equals the shorter name wins.
                string dasar = new string(Path.GetFileNameWithoutExtension(c).Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
                if (!dasar.Contains("genericmodel")) continue;
                int s = -dasar.Length + (dasar.Contains("metric") ? 1000 : 0);
                if (s > skor)
                {
                    skor = s;
                    pilih = c;
                }
            }
            // An empty result is returned as "" with a warning in the log, not as null.
            log.Add(pilih.Length > 0
                ? "[INFO] " + Lang.F("Templat family: {0}", pilih)
                : "[PERIKSA] " + Lang.T("Templat family Generic Model tidak ketemu sendiri di komputer ini."));
            return pilih;
        }

        // Family void baru untuk penggali ini: disimpan sementara dengan namanya, lalu dimuat ke
        // proyek tanpa menimpa family yang sudah ada.
        public static FamilySymbol BuatBaru(Autodesk.Revit.ApplicationServices.Application app, Document doc, string templat,
            Element pg, double atas, XYZ titik0, List<string> log, out int banyak)
        {
            banyak = 0;
            string folder = Path.Combine(Path.GetTempPath(), "Rennovel");
            // The file name matters because a family saved this way takes its name from the file,
            // which is what Cari later searches for.
            string berkas = Path.Combine(folder, NAMA + pg.UniqueId + ".rfa");
            Family fam;
            Document fd = app.NewFamilyDocument(templat);
            try
            {
                using (var t = new Transaction(fd, "Rennovel - Pad"))
                {
                    t.Start();
                    // The geometry is moved by minus titik0. Example: a face at z = 5 with
                    // titik0.Z = 5 gets its sketch plane at family z = 0.
                    banyak = Bentuk(fd, pg, atas, Transform.CreateTranslation(titik0.Negate()));
                    // When no face produced a void, nothing is saved or loaded and the caller gets
                    // null.
                    if (banyak == 0)
                    {
                        t.RollBack();
                        return null;
                    }
                    t.Commit();
                }
                Directory.CreateDirectory(folder);
                // A leftover file from an earlier run is removed first so SaveAs writes to a free
                // path.
                if (File.Exists(berkas)) File.Delete(berkas);
                fd.SaveAs(berkas);
                fam = fd.LoadFamily(doc, new MuatFamily());
            }
            finally
            {
                // The family document is always closed without saving, and the temp file is
                // deleted even when loading failed.
                fd.Close(false);
                try { File.Delete(berkas); } catch { }
            }
            if (fam == null) return null;
            // The first type that resolves in the project is returned; the family gets no extra
            // types here.
            foreach (var id in fam.GetFamilySymbolIds())
            {
                var s = doc.GetElement(id) as FamilySymbol;
                if (s != null) return s;
            }
            return null;
        }

        // Void family yang sudah ada dibentuk ulang dari penggalinya dan dimuat ulang menimpa yang lama.
        public static bool BangunUlang(Document doc, Family fam, Element pg, double atas, Transform bawa, List<string> log, out int banyak)
        {
            banyak = 0;
            Document fd = doc.EditFamily(fam);
            try
            {
                using (var t = new Transaction(fd, "Rennovel - Pad"))
                {
                    t.Start();
                    // Only void extrusions are deleted; solid extrusions in the family stay.
                    // Deleting and rebuilding in one transaction lets a rollback restore the old
                    // voids.
                    var lama = new FilteredElementCollector(fd).OfClass(typeof(Extrusion)).Cast<Extrusion>()
                        .Where(x => !x.IsSolid).Select(x => x.Id).ToList();
                    if (lama.Count > 0) fd.Delete(lama);
                    // Here the caller supplies the transform, unlike BuatBaru, which builds it
                    // from titik0.
                    banyak = Bentuk(fd, pg, atas, bawa);
                    if (banyak == 0)
                    {
                        t.RollBack();
                        log.Add("[PERIKSA] " + Lang.F("{0}: dasarnya tidak bisa dijadikan void, galian lamanya dibiarkan.", Label(pg)));
                        return false;
                    }
                    t.Commit();
                }
                // The reload uses Timpa so the project's existing family is replaced. On the false
                // path nothing is loaded and the project keeps the old void.
                fd.LoadFamily(doc, new Timpa());
                return true;
            }
            finally
            {
                fd.Close(false);
            }
        }

        public static FamilyInstance Taruh(Document doc, FamilySymbol sym, XYZ p)
        {
            // An inactive symbol has to be activated, and the document regenerated, before an
            // instance of it can be created.
            if (!sym.IsActive)
            {
                sym.Activate();
                doc.Regenerate();
            }
            return doc.Create.NewFamilyInstance(p, sym, StructuralType.NonStructural);
        }

        public static double Volume(Element e)
        {
            // The computed host volume is used when it is positive; otherwise the volumes of the
            // element's solids are summed.
            var p = e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (p != null && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
            double v = 0;
            foreach (var s in Padat(e)) v += s.Volume;
            return v;
        }

        // Satu muka bawah penggali: loop-nya (sudah dipindah dengan transformasi) dan ketinggian dasarnya.
        private class Muka
        {
            public double Z;
            public List<List<Curve>> Loop = new List<List<Curve>>();
        }

        // Void dari tiap muka bawah, tegak dari dasarnya sampai atas. Mengembalikan jumlah void.
        private static int Bentuk(Document fd, Element pg, double atas, Transform bawa)
        {
            int n = 0;
            foreach (var m in Dasar(pg, bawa))
            {
                // Faces whose base lies at or above the top get no extrusion and are not counted.
                double tinggi = atas - m.Z;
                if (tinggi <= 1e-6) continue;
                var profil = new CurveArrArray();
                foreach (var loop in m.Loop)
                {
                    var ca = new CurveArray();
                    foreach (var c in loop) ca.Append(c);
                    profil.Append(ca);
                }
                // The plane's normal and origin go through the same transform as the profile
                // curves, so the profile lies on it.
                var bidang = Plane.CreateByNormalAndOrigin(bawa.OfVector(XYZ.BasisZ), bawa.OfPoint(new XYZ(0, 0, m.Z)));
                // The false argument makes the extrusion a void; BangunUlang relies on this when
                // it deletes old voids.
                fd.FamilyCreate.NewExtrusion(false, profil, SketchPlane.Create(fd, bidang), tinggi);
                n++;
            }
            return n;
        }

        // Muka datar penggali yang menghadap ke bawah. Muka miring diproyeksikan tegak ke bidang
        // datar di titik terendahnya; muka lengkung dilewati.
        private static List<Muka> Dasar(Element pg, Transform bawa)
        {
            var hasil = new List<Muka>();
            foreach (var s in Padat(pg))
            {
                foreach (Face f in s.Faces)
                {
                    var pf = f as PlanarFace;
                    // Faces whose normal has Z above -0.001 are skipped: all upward faces and
                    // vertical or near-vertical ones.
                    if (pf == null || pf.FaceNormal.Z > -1e-3) continue;
                    // Only faces pointing essentially straight down keep their curves as they are;
                    // the rest are flattened below.
                    bool datar = pf.FaceNormal.Z < -1 + 1e-9;
                    var loops = pf.GetEdgesAsCurveLoops();
                    // The lowest tessellated point of the face becomes its base height, so a
                    // sloped face's void starts at its lowest corner.
                    double z = double.MaxValue;
                    foreach (var loop in loops)
                    {
                        foreach (var c in loop)
                        {
                            foreach (var p in c.Tessellate()) z = Math.Min(z, p.Z);
                        }
                    }
                    if (z == double.MaxValue) continue;
                    var m = new Muka { Z = z };
                    foreach (var loop in loops)
                    {
                        var garis = new List<Curve>();
                        foreach (var c in loop)
                        {
                            if (datar)
                            {
                                garis.Add(c.CreateTransformed(bawa));
                                continue;
                            }
                            // Curves of a sloped face are tessellated and each point is dropped to
                            // height z, so arcs become chains of straight lines.
                            var t = c.Tessellate();
                            for (int i = 0; i + 1 < t.Count; i++)
                            {
                                var a = new XYZ(t[i].X, t[i].Y, z);
                                var b = new XYZ(t[i + 1].X, t[i + 1].Y, z);
                                // Segments shorter than 0.001 feet are left out, since Revit
                                // cannot build lines that short.
                                if (a.DistanceTo(b) > 1e-3) garis.Add(Line.CreateBound(bawa.OfPoint(a), bawa.OfPoint(b)));
                            }
                        }
                        if (garis.Count > 0) m.Loop.Add(garis);
                    }
                    if (m.Loop.Count > 0) hasil.Add(m);
                }
            }
            return hasil;
        }

        private static List<Solid> Padat(Element e)
        {
            var hasil = new List<Solid>();
            // Geometry is read at Fine detail with the default options.
            var geo = e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (geo != null) Kumpul(geo, hasil);
            return hasil;
        }

        private static void Kumpul(GeometryElement geo, List<Solid> hasil)
        {
            foreach (var g in geo)
            {
                var s = g as Solid;
                // Only solids with positive volume are kept, which excludes empty solids in the
                // geometry.
                if (s != null && s.Volume > 0)
                {
                    hasil.Add(s);
                    continue;
                }
                var gi = g as GeometryInstance;
                // Nested instance geometry is followed recursively; GetInstanceGeometry returns it
                // already placed in model coordinates.
                if (gi != null) Kumpul(gi.GetInstanceGeometry(), hasil);
            }
        }

        private static string Angka(double v)
        {
            // Example: 1.23456 becomes "1.2346" and 2.0 becomes "2", using invariant culture so
            // the separator is always a dot.
            return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string Titik(XYZ p)
        {
            return "(" + Angka(p.X) + "," + Angka(p.Y) + "," + Angka(p.Z) + ")";
        }

        // Muat ulang family yang dibentuk ulang: yang lama ditimpa.
        private sealed class Timpa : IFamilyLoadOptions
        {
            public bool OnFamilyFound(bool inUse, out bool overwrite)
            {
                // Returning true with overwrite set lets the load go ahead, replacing the family
                // and its parameter values even while it is in use.
                overwrite = true;
                return true;
            }

            public bool OnSharedFamilyFound(Family f, bool inUse, out FamilySource source, out bool overwrite)
            {
                // For shared nested families, the version inside the family being loaded is used.
                source = FamilySource.Family;
                overwrite = true;
                return true;
            }
        }
    }
}
