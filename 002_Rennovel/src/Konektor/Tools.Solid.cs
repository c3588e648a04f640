/*
 * Builds and measures solid geometry in a Revit family document, with results as dictionaries and
 * lists ready for JSON output. Penampang turns a list of points into a flat closed loop of model
 * curves and returns their references. MeshSolid turns vertex and face lists into a free-form
 * solid. Gabung groups voids with the solids they touch or share a join label with. Each group is
 * joined by solid-solid cuts or by one geometry combination. Gabung uses Solids and VolumeM3 to
 * report volume before and after, and Akar and Bersinggungan to build the groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel.Konektor
{
    internal static partial class Tools
    {
        /// <summary>
        /// Needs at least 3 points. Each entry is either a bare point or a dictionary whose "k" key
        /// holds the point. It throws Oops if the points are collinear, lie off a common plane, or
        /// are too few for a smooth loop.
        /// </summary>
        static ReferenceArray Penampang(Document doc, object o, bool mulus, string nama)
        {
            List<object> pts = o as List<object>;
            if (pts == null || pts.Count < 3) throw new Oops("'" + nama + "' minimal 3 titik [x, y, z].");
            List<XYZ> titik = new List<XYZ>();
            List<bool> tekuk = new List<bool>();
            // A dictionary entry always marks a corner. A bare point is a corner only when mulus
            // is false, so with mulus true and only bare points the loop has no corners.
            foreach (object p in pts) { Dictionary<string, object> td = p as Dictionary<string, object>; titik.Add(Titik(td != null ? Json.Get(td, "k") : p)); tekuk.Add(td != null || !mulus); }

            // normal bidang (Newell) + cek segaris + bawa tiap titik kembali ke bidangnya
            XYZ n = XYZ.Zero, pu = XYZ.Zero;
            for (int i = 0; i < titik.Count; i++)
            {
                XYZ p = titik[i], q = titik[(i + 1) % titik.Count];
                // Newell's sum of cross-product terms over every edge, including the closing edge
                // from the last point to the first, gives a normal whose length is zero only when
                // the loop encloses no area.
                n += new XYZ((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
                pu += p;
            }
            if (n.GetLength() < 1e-9) throw new Oops("'" + nama + "': titik-titiknya segaris, bukan loop.");
            n = n.Normalize(); pu /= titik.Count;
            // Each point may lie at most 0.5 mm from the plane through the centroid. The offending
            // point is reported in mm, rounded to 0.1.
            foreach (XYZ p in titik)
                if (Math.Abs((p - pu).DotProduct(n)) * MM_PER_FT > 0.5) throw new Oops("'" + nama + "': penampang harus datar (titik " + Json.Write(new List<object> { Math.Round(p.X * MM_PER_FT, 1), Math.Round(p.Y * MM_PER_FT, 1), Math.Round(p.Z * MM_PER_FT, 1) }) + " keluar bidang).");
            // Points within tolerance are projected exactly onto the plane, so every curve lies in
            // the sketch plane created next.
            for (int i = 0; i < titik.Count; i++) titik[i] -= n * ((titik[i] - pu).DotProduct(n));

            SketchPlane sp = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(n, pu));
            List<Curve> lengkung = new List<Curve>();
            List<int> tekukIdx = Enumerable.Range(0, titik.Count).Where(i => tekuk[i]).ToList();

            if (tekukIdx.Count == 0)
            {
                // With no corners, the loop is split into two Hermite splines that share their end
                // points. For example, with 5 points and m = 2, they run through points 0,1,2 and
                // then 2,3,4,0.
                if (titik.Count < 4) throw new Oops("'" + nama + "': penampang mulus minimal 4 titik.");
                int m = titik.Count / 2;
                // The tangent at a point is the direction from its previous neighbour to its next,
                // wrapping around the loop, so both splines meet their shared ends with the same
                // tangent.
                Func<int, XYZ> tg = i => (titik[(i + 1) % titik.Count] - titik[(i - 1 + titik.Count) % titik.Count]).Normalize();
                foreach (int[] rentang in new[] { new[] { 0, m }, new[] { m, titik.Count } }) {
                    List<XYZ> r = Enumerable.Range(rentang[0], rentang[1] - rentang[0] + 1).Select(k => titik[k % titik.Count]).ToList();
                    HermiteSplineTangents tt = new HermiteSplineTangents();
                    tt.StartTangent = tg(rentang[0] % titik.Count);
                    tt.EndTangent = tg(rentang[1] % titik.Count);
                    lengkung.Add(HermiteSpline.Create(r, false, tt));
                }
            }
            else
                for (int t = 0; t < tekukIdx.Count; t++)
                {
                    // Each segment runs from one corner to the next, wrapping past the end. For
                    // example, with 6 points and corners at 1 and 4, the segments are 1,2,3,4 and
                    // 4,5,0,1.
                    int a = tekukIdx[t], b = tekukIdx[(t + 1) % tekukIdx.Count];
                    int len = (b - a + titik.Count) % titik.Count;
                    // With a single corner, a equals b and the length would be 0. Using the full
                    // count makes one segment that goes around the whole loop back to its start.
                    if (len == 0) len = titik.Count;
                    List<XYZ> ruas = Enumerable.Range(0, len + 1).Select(k => titik[(a + k) % titik.Count]).ToList();
                    // A segment between two adjacent corners becomes a straight line, and anything
                    // longer becomes a spline through all its points.
                    lengkung.Add(ruas.Count == 2 ? (Curve) Line.CreateBound(ruas[0], ruas[1]) : HermiteSpline.Create(ruas, false));
                }

            ReferenceArray refs = new ReferenceArray();
            // NewModelCurve is called through FamilyCreate, so the document must be a family
            // document. The returned references follow the order of the curves around the loop.
            foreach (Curve c in lengkung) refs.Append(((ModelCurve) doc.FamilyCreate.NewModelCurve(c, sp)).GeometryCurve.Reference);
            return refs;
        }

        static double VolumeM3(Element e)
        {
            // Volume comes from Solids, converted from cubic feet and rounded to 6 decimals. It is
            // 0 when no solid is found.
            return Math.Round(Solids(e).Sum(s => s.Volume) * M3_PER_FT3, 6);
        }

        /// <summary>
        /// Combinations are searched only when the element itself yields no solid. A combined
        /// member typically shows its geometry through the combination rather than on its own.
        /// </summary>
        static List<Solid> Solids(Element e)
        {
            List<Solid> r = new List<Solid>();
            KumpulSolid(e.get_Geometry(new Options()), r);
            CombinableElement ce = e as CombinableElement;
            if (r.Count == 0 && ce != null)
                foreach (GeomCombination bagian in ce.Combinations)
                    KumpulSolid(bagian.get_Geometry(new Options()), r);
            return r;
        }

        /// <summary>
        /// Only solids with positive volume are kept. Nested instances are walked recursively in
        /// their instance coordinates.
        /// </summary>
        static void KumpulSolid(GeometryElement g, List<Solid> r)
        {
            if (g == null) return;
            foreach (GeometryObject o in g)
            {
                Solid s = o as Solid;
                if (s != null && s.Volume > 0) r.Add(s);
                GeometryInstance gi = o as GeometryInstance;
                if (gi != null) KumpulSolid(gi.GetInstanceGeometry(), r);
            }
        }

        /// <summary>
        /// Returns one dictionary per group that contains a void or at least two solids. Failures
        /// are recorded under "error" instead of being thrown, so one bad group does not stop the
        /// others.
        /// </summary>
        static List<object> Gabung(Document doc, List<GenericForm> voids, Dictionary<string, List<GenericForm>> join)
        {
            // Indices below voids.Count are voids and the rest are every solid form in the
            // document. The split at voids.Count is relied on throughout the grouping below.
            List<GenericForm> padat = new List<GenericForm>(voids);
            padat.AddRange(new FilteredElementCollector(doc).OfClass(typeof(GenericForm)).Cast<GenericForm>().Where(f => f.IsSolid));
            List<BoundingBoxXYZ> box = padat.Select(f => f.get_BoundingBox(null)).ToList();

            // union: label dari join + pasangan yang bbox-nya beririsan (void vs solid lain)
            int[] parent = Enumerable.Range(0, padat.Count).ToArray();
            Dictionary<ElementId, int> idx = new Dictionary<ElementId, int>();
            for (int i = 0; i < padat.Count; i++) idx[padat[i].Id] = i;
            Dictionary<int, string> label = new Dictionary<int, string>();
            foreach (var g in join)
            {
                // Join members not found among the collected forms are ignored. Each remaining
                // member gets the label and is unioned with the first member, and a form listed
                // under several labels keeps the last one.
                List<int> anggotaJoin = g.Value.Where(f => idx.ContainsKey(f.Id)).Select(f => idx[f.Id]).ToList();
                foreach (int i in anggotaJoin) {
                    label[i] = g.Key;
                    parent[Akar(parent, i)] = Akar(parent, anggotaJoin[0]);
                }
            }
            // void tanpa label digabung dengan solid yang bbox-nya beririsan
            for (int i = 0; i < voids.Count; i++)
                if (!label.ContainsKey(i))
                    for (int j = voids.Count; j < padat.Count; j++)
                        if (Bersinggungan(box[i], box[j]))
                            parent[Akar(parent, i)] = Akar(parent, j);

            // After the joins, each unlabelled void was also unioned with every solid whose
            // bounding box overlaps it. Forms are now grouped by their union-find root.
            List<object> grup = new List<object>();
            foreach (var g in Enumerable.Range(0, padat.Count).GroupBy(i => Akar(parent, i)))
            {
                List<GenericForm> v = g.Where(i => i < voids.Count).Select(i => padat[i]).ToList();
                List<GenericForm> s = g.Where(i => i >= voids.Count).Select(i => padat[i]).ToList();
                // A group of one lone solid, or with no forms at all, needs nothing joined and is
                // left out of the result.
                if (v.Count == 0 && s.Count < 2) continue;
                var hasil = new Dictionary<string, object>();
                var keLabel = g.Where(label.ContainsKey).Select(i => (object) label[i]).Distinct().ToList();
                if (keLabel.Count > 0) hasil["join"] = keLabel;
                hasil["voids"] = v.Select(f => (object) Id(f.Id)).ToList();
                hasil["solids"] = s.Select(f => (object) Id(f.Id)).ToList();
                grup.Add(hasil);
                if (s.Count == 0) { hasil["error"] = "Void tidak bersinggungan dengan solid mana pun."; continue; }
                // Before anything is cut, clones of each solid's geometry are taken as a snapshot,
                // so later dropped-member checks compare against the original shapes.
                hasil["volume_before_m3"] = Math.Round(s.Sum(f => VolumeM3(f)), 6);

                // 1) boolean dikendalikan oleh dokumen: SolidSolidCutUtils
                List<KeyValuePair<GenericForm, List<Solid>>> sebelum = s.Select(f => new KeyValuePair<GenericForm, List<Solid>>(f, Solids(f).Select(x => SolidUtils.Clone(x)).ToList())).ToList();
                // Cutting is used only when the group has voids and at least one member is a Form.
                // Otherwise the members are combined directly.
                if (v.Count > 0 && s.Concat(v).Any(f => f is Form))
                {
                    List<object> kasus = new List<object>();
                    foreach (GenericForm pemotong in v) foreach (GenericForm dipotong in s)
                        try {
                            // Pairs are skipped when the void already cuts the solid or already
                            // belongs to one of its combinations, so running this again does not
                            // add duplicate cuts.
                            if (SolidSolidCutUtils.GetCuttingSolids(dipotong).Contains(pemotong.Id)) continue;
                            // pasangan dilewati kalau pemotong sudah anggota combination dari yang dipotong
                            bool sudahAnggota = false;
                            foreach (GeomCombination kombin in ((CombinableElement) dipotong).Combinations)
                                foreach (CombinableElement anggota in kombin.AllMembers)
                                    if (anggota.Id == pemotong.Id) sudahAnggota = true;
                            if (sudahAnggota) continue;
                            CutFailureReason alasan;
                            // When a cut is refused, the reason is recorded against the solid and
                            // the remaining pairs are still tried.
                            if (SolidSolidCutUtils.CanElementCutElement(pemotong, dipotong, out alasan))
                                SolidSolidCutUtils.AddCutBetweenSolids(doc, dipotong, pemotong);
                            else
                                kasus.Add(string.Concat(Id(dipotong.Id), ": ", alasan));
                        } catch (Exception x) { kasus.Add(string.Concat(Id(dipotong.Id), ": ", x.Message)); }
                    // Regeneration is needed so that VolumeM3 reads the geometry after the cuts.
                    doc.Regenerate();
                    hasil["method"] = "SolidSolidCutUtils";
                    hasil["volume_after_m3"] = Math.Round(s.Sum(f => VolumeM3(f)), 6);
                    if (kasus.Count > 0) hasil["error"] = string.Concat("Sebagian tidak terpotong: ", string.Join("; ", kasus.Select(x => x.ToString())));
                    continue;
                }

                // 2) gabungan internal tanpa cutting API Revit: combination langsung.
                try {
                    CombinableElementArray anggota = new CombinableElementArray();
                    foreach (GenericForm k in s.Concat(v)) anggota.Append(k);
                    // All solids and voids of the group go into a single combination.
                    GeomCombination kombin = doc.CombineElements(anggota);
                    doc.Regenerate();
                    hasil["combination_id"] = Id(kombin.Id);
                    hasil["volume_after_m3"] = VolumeM3(kombin);
                    List<Solid> baru = Solids(kombin);
                    List<object> buang = new List<object>();
                    foreach (var k in sebelum) {
                        double vol = k.Value.Sum(x => x.Volume);
                        if (vol <= 0) continue;
                        // anggota yang irisannya dengan hasil gabungan jauh di bawah volume
                        // asalnya dianggap dibuang; exception boolean: anggota itu dilewati
                        double sisa = 0;
                        try { foreach (Solid ks in k.Value) foreach (Solid ks2 in baru) sisa += BooleanOperationsUtils.ExecuteBooleanOperation(ks, ks2, BooleanOperationsType.Intersect).Volume; }
                        catch (Exception) { continue; }
                        // Without voids, a member is dropped if less than 98% of its volume
                        // survives in the result. With voids, it is dropped only below 2%, since
                        // cutting legitimately removes material. For example, a 1.0 ft³ member
                        // keeping 0.95 counts as dropped only when the group has no voids.
                        if (sisa < vol * (v.Count == 0 ? 0.98 : 0.02)) buang.Add(Id(k.Key.Id));
                    }
                    if (buang.Count > 0) { hasil["dropped"] = buang; hasil["error"] = "Revit membuang " + buang.Count + " anggota dari gabungan (boolean gagal): biasanya permukaan yang hanya menempel / hampir berimpit (< 3 mm). Buat tumpang-tindihnya tegas, atau jangan join pasangan ini."; }
                    // An empty result from non-empty inputs replaces any earlier error message.
                    if ((double) hasil["volume_after_m3"] <= 0 && (double) hasil["volume_before_m3"] > 0) hasil["error"] = "Gabungan tidak menghasilkan solid (volume 0): boolean Revit gagal. Cari tepi void/solid yang hampir berimpit atau busur yang menyembul tipis, lalu geser beberapa mm.";
                } catch (Exception x) { hasil["error"] = x.GetType().Name + ": " + x.Message; }
            }
            return grup;
        }

        /// <summary>
        /// The comparisons are strict, so boxes that only touch face to face do not count, and a
        /// null box never overlaps anything.
        /// </summary>
        static bool Bersinggungan(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            return a != null && b != null && a.Min.X < b.Max.X && b.Min.X < a.Max.X
                            && a.Min.Y < b.Max.Y && b.Min.Y < a.Max.Y
                            && a.Min.Z < b.Max.Z && b.Min.Z < a.Max.Z;
        }

        /// <summary>
        /// Union-find root lookup with path halving: each visited node is pointed at its
        /// grandparent, which shortens later lookups.
        /// </summary>
        static int Akar(int[] p, int i) { while (p[i] != i) i = p[i] = p[p[i]]; return i; }

        /// <summary>
        /// Vertices go through Titik, and faces are lists of at least 3 zero-based vertex indices.
        /// Any bad face or index throws Oops before anything is built.
        /// </summary>
        static Element MeshSolid(Document doc, Dictionary<string, object> d)
        {
            List<object> v = Json.Get(d, "vertices") as List<object>, f = Json.Get(d, "faces") as List<object>;
            if (v == null || f == null || v.Count < 4 || f.Count < 4) throw new Oops("Mesh butuh 'vertices' [[x,y,z],...] mm dan 'faces' [[i,j,k],...] (index mulai 0).");
            if (f.Count > 200000) throw new Oops("Paling banyak 200000 face per mesh.");             // anti-bom memori
            List<XYZ> pts = v.Select(v2 => Titik(v2)).ToList();
            TessellatedShapeBuilder tsb = new TessellatedShapeBuilder();
            tsb.OpenConnectedFaceSet(true);
            foreach (object face in f) {
                List<object> sisi = face as List<object>;
                if (sisi == null || sisi.Count < 3) throw new Oops("Face harus [i, j, k] atau [i, j, k, l], dapat: " + Json.Write(face));
                List<XYZ> titik = new List<XYZ>();
                foreach (object p in sisi) { long i; if (!TryLong(p, out i) || i < 0 || i >= pts.Count) throw new Oops("Index face di luar daftar vertices: " + Json.Write(p)); titik.Add(pts[(int) i]); }
                tsb.AddFace(new TessellatedFace(titik, ElementId.InvalidElementId));
            }
            tsb.CloseConnectedFaceSet();
            // Any geometry type is accepted, falling back to a mesh, so the build itself rarely
            // fails. A missing positive-volume solid is caught by the check below instead.
            tsb.Target = TessellatedShapeBuilderTarget.AnyGeometry;
            tsb.Fallback = TessellatedShapeBuilderFallback.Mesh;
            tsb.Build();
            var hasil = tsb.GetBuildResult();
            // Only the first solid with positive volume becomes the free-form element, and any
            // other returned objects are ignored.
            Solid s = hasil.GetGeometricalObjects().OfType<Solid>().FirstOrDefault(x => x.Volume > 0);
            if (s == null) throw new Oops("Mesh tidak bisa dijadikan solid (" + hasil.Outcome + "): harus tertutup rapat, tanpa sisi bolong, ganda, atau terlalu pendek (< 0,8 mm).");
            return FreeFormElement.Create(doc, s);
        }
    }
}
