// Stand-in for Autodesk Revit's API (RevitAPI.dll): GeometryCreationUtilities, TessellatedShapeBuilder, Frame, SolidOptions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class Frame : APIObject
    {
        public Frame() : this(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ) { }
        public Frame(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
    }

    [Serializable]
    public partial class SolidOptions : APIObject
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    [Serializable]
    public partial class VertexPair : APIObject
    {
        public VertexPair(int top, int bottom) { Top = top; Bottom = bottom; }
        public int Top { get; set; }
        public int Bottom { get; set; }
    }

    /// <summary>
    /// Solid nyata dari profil: extrusion, blend, revolve, sweep, swept blend, loft. Semuanya
    /// satu pembangun: profil ditempatkan di beberapa "stasiun" dan stasiun berurutan disambung
    /// faset (permukaan lengkung berupa faset; blend/loft bergaris lurus antar penampang).
    /// </summary>
    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            return CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);
        }

        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            if (extrusionDist <= 1e-9) throw new ArgumentException("Jarak extrusion harus positif.");
            XYZ d = extrusionDir.Normalize();
            List<List<Curve>> p = Rapikan(profileLoops, d);
            if (Math.Abs(new CurveLoop0(p[0]).Newell().Normalize().DotProduct(d)) < 1e-9)
                throw new ArgumentException("Arah extrusion sejajar bidang profil.");
            Transform geser = Transform.CreateTranslation(d * extrusionDist);
            var st = new List<List<List<Curve>>> { p, Ubah(p, geser) };
            return Pakai(Bangun(st, new List<int> { 0, 1 }, false, null, null, (l, c, j) =>
            {
                Arc a = p[l][c] as Arc;
                return a != null && Math.Abs(Math.Abs(a.Normal.DotProduct(d)) - 1) < 1e-9 ? new CylindricalFace(a.Center, d, a.XDirection * a.Radius, true) : null;
            }), options);
        }

        public static Solid CreateBlendGeometry(CurveLoop profileLoop1, CurveLoop profileLoop2, ICollection<VertexPair> vertexPairs)
        {
            return CreateBlendGeometry(profileLoop1, profileLoop2, vertexPairs, null);
        }

        /// <summary>
        /// vertexPairs is never read here. Revit uses the pairs to choose which vertices of the two
        /// profiles are joined. The stub instead joins the profiles by turning the second loop so
        /// that its start point is the one nearest the first loop's start point (Selaras inside
        /// Penampang).
        /// </summary>
        public static Solid CreateBlendGeometry(CurveLoop profileLoop1, CurveLoop profileLoop2, ICollection<VertexPair> vertexPairs, SolidOptions options)
        {
            XYZ n = profileLoop1.Newell().Normalize();
            XYZ c1 = Geo.Rata(profileLoop1.Poligon()), c2 = Geo.Rata(profileLoop2.Poligon());
            if ((c2 - c1).DotProduct(n) < 0) n = -n;
            List<List<List<Curve>>> st = Penampang(new List<CurveLoop> { profileLoop1, profileLoop2 }, n);
            return Pakai(Bangun(st, new List<int> { 0, 1 }, false, null, null, null), options);
        }

        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle)
        {
            return CreateRevolvedGeometry(coordinateFrame, profileLoops, startAngle, endAngle, null);
        }

        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle, SolidOptions options)
        {
            double sapu = endAngle - startAngle;
            if (sapu <= 1e-9) throw new ArgumentException("Sudut akhir harus lebih besar dari sudut awal.");
            bool penuh = sapu >= 2 * Math.PI - 1e-9;
            if (penuh) sapu = 2 * Math.PI;
            XYZ sumbu = coordinateFrame.BasisZ.Normalize(), o = coordinateFrame.Origin;
            List<List<Curve>> p = Rapikan(profileLoops, null);
            int n = Math.Max(2, (int)Math.Ceiling(sapu / (Math.PI / 36)));
            var st = new List<List<List<Curve>>>();
            for (int s = 0; s < (penuh ? n : n + 1); s++)
                st.Add(Ubah(p, Transform.CreateRotationAtPoint(sumbu, startAngle + sapu * s / n, o)));
            return Pakai(Bangun(st, new List<int> { 0, n }, penuh, null, null, (l, c, j) => new RevolvedFace(o, sumbu)), options);
        }

        /// <summary>Profil (koordinat dunia, di titik tempel jalur) disapu sepanjang jalur dengan bingkai transport sejajar.</summary>
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops)
        {
            return CreateSweptGeometry(sweepPath, pathAttachmentCrvIdx, pathAttachmentParam, profileLoops, null);
        }

        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops, SolidOptions options)
        {
            List<Curve> jalur = sweepPath.ToList();
            if (pathAttachmentCrvIdx < 0 || pathAttachmentCrvIdx >= jalur.Count) throw new ArgumentException("Indeks kurva tempel di luar jalur.");
            List<XYZ> pos, sing, keluar;
            List<int> batas;
            Stasiun(jalur, out pos, out sing, out keluar, out batas);
            List<Transform> bingkai = Transport(pos, sing, keluar);
            Transform tempel = BingkaiDi(jalur[pathAttachmentCrvIdx], pathAttachmentParam, pos, sing, bingkai);
            List<List<Curve>> p = Rapikan(profileLoops, tempel.BasisZ);
            Transform balik = tempel.Inverse;
            bool cincin = !sweepPath.IsOpen() && bingkai[0].IsAlmostEqualTo(bingkai[bingkai.Count - 1]);
            int akhir = cincin ? pos.Count - 1 : pos.Count;
            var st = new List<List<List<Curve>>>();
            List<Transform> tf = new List<Transform>();
            for (int s = 0; s < akhir; s++) { tf.Add(bingkai[s].Multiply(balik)); st.Add(Ubah(p, tf[s])); }
            return Pakai(Bangun(st, batas, cincin, p, tf, (l, c, j) =>
            {
                Arc a = p[l][c] as Arc;
                return a != null && jalur[j] is Line && Math.Abs(Math.Abs(a.Normal.DotProduct(((Line)jalur[j]).Direction)) - 1) < 1e-9
                    ? new CylindricalFace(a.Center, ((Line)jalur[j]).Direction, a.XDirection * a.Radius, true) : null;
            }), options);
        }

        /// <summary>Profil-profil (koordinat dunia) di parameter jalur; di antaranya titik profil diinterpolasi.</summary>
        public static Solid CreateSweptBlendGeometry(Curve pathCurve, ICollection<double> pathParams, IList<CurveLoop> profileLoops, ICollection<VertexPair> vertexPairs)
        {
            return CreateSweptBlendGeometry(pathCurve, pathParams, profileLoops, vertexPairs, null);
        }

        /// <summary>
        /// vertexPairs is ignored here as well. The profiles are matched by resampling each one to
        /// the same number of equal lines. Each profile is then turned so that it starts at the
        /// point nearest the previous profile's start. Revit uses the supplied pairs for this
        /// correspondence.
        /// </summary>
        public static Solid CreateSweptBlendGeometry(Curve pathCurve, ICollection<double> pathParams, IList<CurveLoop> profileLoops, ICollection<VertexPair> vertexPairs, SolidOptions options)
        {
            List<double> par = pathParams.ToList();
            if (par.Count < 2 || par.Count != profileLoops.Count) throw new ArgumentException("Jumlah parameter jalur harus sama dengan jumlah profil (minimal 2).");
            // titik stasiun di sepanjang jalur, dengan tanda di tiap parameter profil
            List<XYZ> pos = new List<XYZ>(), sing = new List<XYZ>();
            List<int> batas = new List<int> { 0 };
            List<double> tPar = new List<double>();
            for (int i = 0; i + 1 < par.Count; i++)
            {
                int m = Math.Max(1, pathCurve is Line ? 1 : 24);
                for (int k = i == 0 ? 0 : 1; k <= m; k++)
                {
                    double t = par[i] + (par[i + 1] - par[i]) * k / m;
                    pos.Add(pathCurve.Evaluate(t, false)); sing.Add(pathCurve.ComputeDerivatives(t, false).BasisX.Normalize()); tPar.Add(t);
                }
                batas.Add(pos.Count - 1);
            }
            List<Transform> bingkai = Transport(pos, sing, sing);
            int ruas = profileLoops.Max(l => l.Poligon().Count);
            List<List<Curve>> prof = new List<List<Curve>>();
            for (int i = 0; i < par.Count; i++)
            {
                List<Curve> l = Rapikan(new List<CurveLoop> { profileLoops[i] }, sing[batas[i]])[0];
                l = Sampel(l, ruas);
                if (i > 0) l = Selaras(prof[i - 1], l);
                prof.Add(l);
            }
            var st = new List<List<List<Curve>>>();
            for (int i = 0; i + 1 < par.Count; i++)
            {
                Transform ia = bingkai[batas[i]].Inverse, ib = bingkai[batas[i + 1]].Inverse;
                for (int s = i == 0 ? batas[i] : batas[i] + 1; s <= batas[i + 1]; s++)
                {
                    double w = (tPar[s] - par[i]) / (par[i + 1] - par[i]);
                    Transform ta = bingkai[s].Multiply(ia), tb = bingkai[s].Multiply(ib);
                    List<XYZ> a = prof[i].Select(c => ta.OfPoint(c.GetEndPoint(0))).ToList(), b = prof[i + 1].Select(c => tb.OfPoint(c.GetEndPoint(0))).ToList();
                    List<XYZ> q = a.Select((x, k) => x * (1 - w) + b[k] * w).ToList();
                    st.Add(new List<List<Curve>> { Solid.Garis(q) });
                }
            }
            return Pakai(Bangun(st, batas, false, null, null, null), options);
        }

        /// <summary>Loft bergaris lurus antar penampang berurutan (bukan permukaan mulus Revit).</summary>
        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions solidOptions)
        {
            if (profileLoops.Count < 2) throw new ArgumentException("Loft butuh minimal 2 penampang.");
            XYZ n = profileLoops[0].Newell().Normalize();
            XYZ c1 = Geo.Rata(profileLoops[0].Poligon()), c2 = Geo.Rata(profileLoops[1].Poligon());
            if ((c2 - c1).DotProduct(n) < 0) n = -n;
            List<List<List<Curve>>> st = Penampang(profileLoops.ToList(), n);
            return Pakai(Bangun(st, Enumerable.Range(0, st.Count).ToList(), false, null, null, null), solidOptions);
        }

        // ===== pembantu =====

        /// <summary>Penampang tunggal berurutan: arah diseragamkan; jumlah kurva beda -> disampel ulang jadi garis.</summary>
        static List<List<List<Curve>>> Penampang(List<CurveLoop> loop, XYZ acuan)
        {
            List<List<Curve>> p = loop.Select(l => Rapikan(new List<CurveLoop> { l }, acuan)[0]).ToList();
            if (p.Select(x => x.Count).Distinct().Count() > 1)
            {
                int ruas = loop.Max(l => l.Poligon().Count);
                p = p.Select(x => Sampel(x, ruas)).ToList();
            }
            for (int i = 1; i < p.Count; i++) p[i] = Selaras(p[i - 1], p[i]);
            return p.Select(x => new List<List<Curve>> { x }).ToList();
        }

        static Solid Pakai(Solid s, SolidOptions o)
        {
            if (o != null)
            {
                s.GraphicsStyleId = o.GraphicsStyleId ?? ElementId.InvalidElementId;
                foreach (Face f in s.Muka) f.MaterialElementId = o.MaterialId ?? ElementId.InvalidElementId;
            }
            return s;
        }

        /// <summary>Loop luar (terluas) dulu, searah jarum jam berlawanan terhadap acuan; lubang berlawanan arahnya.</summary>
        static List<List<Curve>> Rapikan(IList<CurveLoop> loop, XYZ acuan)
        {
            if (loop == null || loop.Count == 0) throw new ArgumentException("Profil kosong.");
            foreach (CurveLoop l in loop) if (l.IsOpen()) throw new ArgumentException("Loop profil harus tertutup.");
            List<CurveLoop> urut = loop.OrderByDescending(l => l.Newell().GetLength()).ToList();
            XYZ n = urut[0].Newell().Normalize();
            if (acuan != null && n.DotProduct(acuan) < 0) n = -n;
            List<List<Curve>> r = new List<List<Curve>>();
            for (int i = 0; i < urut.Count; i++)
            {
                CurveLoop c = CurveLoop.CreateViaCopy(urut[i]);
                bool ccw = c.Newell().DotProduct(n) > 0;
                if (ccw != (i == 0)) c.Flip();
                r.Add(c.ToList());
            }
            return r;
        }

        /// <summary>Profil ditransformasi; transform tak konformal (miter) membuat busur jadi elips: spline lewat sampelnya.</summary>
        static List<List<Curve>> Ubah(List<List<Curve>> p, Transform t)
        {
            if (t.IsConformal) return p.Select(l => l.Select(c => c.CreateTransformed(t)).ToList()).ToList();
            return p.Select(l => l.Select(c => c is Line ? (Curve)Line.Ruas(t.OfPoint(c.GetEndPoint(0)), t.OfPoint(c.GetEndPoint(1)))
                : HermiteSpline.Create(c.Tessellate().Select(t.OfPoint).ToList(), false)).ToList()).ToList();
        }

        /// <summary>Putar urutan kurva b supaya titik awalnya paling dekat titik awal a.</summary>
        static List<Curve> Selaras(List<Curve> a, List<Curve> b)
        {
            XYZ p = a[0].GetEndPoint(0);
            int k = 0;
            for (int i = 1; i < b.Count; i++) if (b[i].GetEndPoint(0).DistanceTo(p) < b[k].GetEndPoint(0).DistanceTo(p)) k = i;
            return b.Skip(k).Concat(b.Take(k)).ToList();
        }

        /// <summary>Loop disampel ulang jadi m garis sama panjang.</summary>
        static List<Curve> Sampel(List<Curve> loop, int m)
        {
            List<XYZ> p = new CurveLoop0(loop).Poligon();
            p.Add(p[0]);
            List<double> s = new List<double> { 0 };
            for (int i = 1; i < p.Count; i++) s.Add(s[i - 1] + p[i].DistanceTo(p[i - 1]));
            List<XYZ> q = new List<XYZ>();
            int j = 0;
            for (int k = 0; k < m; k++)
            {
                double t = s[s.Count - 1] * k / m;
                while (j < s.Count - 2 && s[j + 1] < t) j++;
                double w = (t - s[j]) / Math.Max(1e-300, s[j + 1] - s[j]);
                q.Add(p[j] + (p[j + 1] - p[j]) * w);
            }
            return Solid.Garis(q);
        }

        /// <summary>
        /// Titik dan garis singgung stasiun sepanjang jalur; batas = stasiun di ujung tiap kurva jalur.
        /// sing = singgung masuk, keluar = singgung keluar (berbeda hanya di sudut antar kurva).
        /// </summary>
        static void Stasiun(List<Curve> jalur, out List<XYZ> pos, out List<XYZ> sing, out List<XYZ> keluar, out List<int> batas)
        {
            pos = new List<XYZ>(); sing = new List<XYZ>(); keluar = new List<XYZ>(); batas = new List<int> { 0 };
            for (int i = 0; i < jalur.Count; i++)
            {
                Curve c = jalur[i];
                int m = c is Line ? 1 : Math.Max(2, c.Tessellate().Count - 1);
                if (i > 0) keluar[keluar.Count - 1] = c.ComputeDerivatives(0, true).BasisX.Normalize();
                for (int k = i == 0 ? 0 : 1; k <= m; k++)
                {
                    pos.Add(c.Evaluate((double)k / m, true));
                    XYZ t = c.ComputeDerivatives((double)k / m, true).BasisX.Normalize();
                    sing.Add(t); keluar.Add(t);
                }
                batas.Add(pos.Count - 1);
            }
        }

        /// <summary>
        /// Bingkai transport sejajar (rotasi minimum antar garis singgung): BasisZ = singgung masuk. Di sudut
        /// antar kurva, bingkai ditambah proyeksi miter: profil diproyeksikan sepanjang singgung masuk ke bidang
        /// bagi sudut, sehingga ruas sebelum dan sesudahnya bertemu rapat.
        /// </summary>
        static List<Transform> Transport(List<XYZ> pos, List<XYZ> sing, List<XYZ> keluar)
        {
            List<Transform> r = new List<Transform>();
            XYZ n = Plane.SumbuTegakLurus(sing[0]), lalu = sing[0];
            for (int i = 0; i < pos.Count; i++)
            {
                n = Putar(lalu, sing[i]).OfVector(n);
                n = (n - sing[i] * n.DotProduct(sing[i])).Normalize();
                Transform f = new Transform(pos[i], n, sing[i].CrossProduct(n), sing[i]);
                if (!sing[i].IsAlmostEqualTo(keluar[i], 1e-9))
                {
                    XYZ m = (sing[i] + keluar[i]).Normalize(), t = sing[i];
                    double tm = t.DotProduct(m);
                    Func<XYZ, XYZ> miring = v => v - t * (v.DotProduct(m) / tm);
                    Transform miter = new Transform(XYZ.Zero, miring(XYZ.BasisX), miring(XYZ.BasisY), miring(XYZ.BasisZ));
                    miter.Origin = pos[i] - miter.OfVector(pos[i]);
                    f = miter.Multiply(f);
                    n = Putar(sing[i], keluar[i]).OfVector(n);
                }
                r.Add(f);
                lalu = keluar[i];
            }
            return r;
        }

        static Transform Putar(XYZ a, XYZ b)
        {
            XYZ ax = a.CrossProduct(b);
            if (ax.GetLength() < 1e-12) return Transform.Identity;
            return Transform.CreateRotation(ax, a.AngleTo(b));
        }

        static Transform BingkaiDi(Curve c, double param, List<XYZ> pos, List<XYZ> sing, List<Transform> bingkai)
        {
            XYZ p = c.Evaluate(param, false), t = c.ComputeDerivatives(param, false).BasisX.Normalize();
            int k = 0;
            for (int i = 1; i < pos.Count; i++) if (pos[i].DistanceTo(p) < pos[k].DistanceTo(p)) k = i;
            XYZ n = Putar(sing[k], t).OfVector(bingkai[k].BasisX);
            n = (n - t * n.DotProduct(t)).Normalize();
            return new Transform(p, n, t.CrossProduct(n), t);
        }

        /// <summary>
        /// Pembangun umum. st[s][loop][kurva]: profil di tiap stasiun (jumlah sama). Muka samping
        /// per kurva per rentang stasiun (batas); tutup di stasiun pertama dan terakhir kecuali
        /// cincin (stasiun terakhir menyambung ke pertama). Orientasi diseragamkan, lalu dibalik
        /// semua bila volume bertandanya negatif.
        /// </summary>
        static Solid Bangun(List<List<List<Curve>>> st, List<int> batas, bool cincin, List<List<Curve>> dasar, List<Transform> tf, Func<int, int, int, Face> jenis)
        {
            int ns = st.Count;
            Func<int, List<List<Curve>>> S = s => st[cincin ? s % ns : s];
            int nl = st[0].Count;
            // jumlah sampel per kurva: terbanyak di antara stasiun
            int[][] n = new int[nl][];
            for (int l = 0; l < nl; l++)
            {
                n[l] = new int[st[0][l].Count];
                for (int c = 0; c < n[l].Length; c++) n[l][c] = dasar != null ? dasar[l][c].Tessellate().Count - 1 : st.Max(x => x[l][c].Tessellate().Count - 1);
            }
            int akhir = cincin ? batas[batas.Count - 1] : ns - 1;
            // titik sampel: profil dasar lewat transform stasiun (bila ada), selain itu kurva stasiun
            Func<int, int, int, int, XYZ> P = (s, l, c, k) => dasar != null
                ? tf[cincin ? s % ns : s].OfPoint(dasar[l][c].Evaluate((double)k / n[l][c], true))
                : S(s)[l][c].Evaluate((double)k / n[l][c], true);
            List<Face> muka = new List<Face>();
            for (int l = 0; l < nl; l++)
                for (int c = 0; c < n[l].Length; c++)
                    for (int j = 0; j + 1 < batas.Count; j++)
                    {
                        int b0 = batas[j], b1 = batas[j + 1];
                        List<XYZ[]> segi = new List<XYZ[]>();
                        for (int s = b0; s < b1; s++)
                            for (int k = 0; k < n[l][c]; k++)
                            {
                                XYZ a = P(s, l, c, k), b = P(s, l, c, k + 1), cc = P(s + 1, l, c, k + 1), d = P(s + 1, l, c, k);
                                if (Geo.Luas(new[] { a, b, cc }) > 1e-14) segi.Add(new[] { a, b, cc });
                                if (Geo.Luas(new[] { a, cc, d }) > 1e-14) segi.Add(new[] { a, cc, d });
                            }
                        if (segi.Count == 0) continue;
                        List<Curve> loop = new List<Curve> { S(b0)[l][c] };
                        Curve rel = Rel(Enumerable.Range(b0, b1 - b0 + 1).Select(s => P(s, l, c, n[l][c])).ToList());
                        if (rel != null) loop.Add(rel);
                        loop.Add(S(b1)[l][c].CreateReversed());
                        rel = Rel(Enumerable.Range(b0, b1 - b0 + 1).Select(s => P(s, l, c, 0)).ToList());
                        if (rel != null) loop.Add(rel.CreateReversed());
                        Face f = Datar(segi) ?? (jenis == null ? null : jenis(l, c, j)) ?? new RuledFace();
                        f.Segi = segi;
                        f.LoopKurva = new List<List<Curve>> { loop };
                        f.Sesuaikan();
                        muka.Add(f);
                    }
            if (!cincin)
            {
                muka.Add(Tutup(S(0), n, true, (l, c, k) => P(0, l, c, k)));
                muka.Add(Tutup(S(akhir), n, false, (l, c, k) => P(akhir, l, c, k)));
            }
            return Solid.Tertutup(muka);
        }

        /// <summary>PlanarFace bila semua titik faset sebidang; selain itu null.</summary>
        static Face Datar(List<XYZ[]> segi)
        {
            XYZ nn = segi.Aggregate(XYZ.Zero, (a, s) => a + (s[1] - s[0]).CrossProduct(s[2] - s[0]));
            if (nn.GetLength() < 1e-14) return null;
            nn = nn.Normalize();
            XYZ o = segi[0][0];
            foreach (XYZ p in segi.SelectMany(s => s)) if (Math.Abs((p - o).DotProduct(nn)) > 1e-7) return null;
            return new PlanarFace(nn, o);
        }

        static Face Tutup(List<List<Curve>> loop, int[][] n, bool balik, Func<int, int, int, XYZ> P)
        {
            List<List<XYZ>> poli = new List<List<XYZ>>();
            List<List<Curve>> kurva = new List<List<Curve>>();
            for (int l = 0; l < loop.Count; l++)
            {
                List<XYZ> p = new List<XYZ>();
                for (int c = 0; c < loop[l].Count; c++)
                    for (int k = 0; k < n[l][c]; k++) p.Add(P(l, c, k));
                List<Curve> kl = loop[l].ToList();
                if (balik)
                {
                    p.Reverse();
                    kl.Reverse();
                    kl = kl.Select(c => c.CreateReversed()).ToList();
                }
                poli.Add(p); kurva.Add(kl);
            }
            XYZ nn = Geo.Newell(poli[0]).Normalize();
            PlanarFace f = new PlanarFace(nn, poli[0][0]);
            f.LoopKurva = kurva;
            f.Segi = Geo.Segitiga(poli, nn);
            return f;
        }

        /// <summary>Kurva lintasan satu titik profil melewati stasiun: garis, busur/lingkaran, atau spline.</summary>
        static Curve Rel(List<XYZ> r)
        {
            bool tertutup = r.Count > 3 && r[0].IsAlmostEqualTo(r[r.Count - 1], 1e-9);
            r = Geo.Bersih(r);
            if (r.Count < 2) return null;
            XYZ a = r[0], b = r[r.Count - 1];
            try
            {
                if (tertutup)
                {
                    // lintasan kembali ke awal (putaran penuh): lingkaran utuh
                    Arc c = Arc.Create(a, r[2 * r.Count / 3], r[r.Count / 3]);
                    return Arc.Create(c.Center, c.Radius, 0, 2 * Math.PI, c.XDirection, c.YDirection);
                }
                if (r.Count == 2) return Line.CreateBound(a, b);
                bool segaris = r.All(p => (p - a).CrossProduct(b - a).GetLength() < 1e-9 * Math.Max(1, (b - a).GetLength()));
                if (segaris) return Line.CreateBound(a, b);
                Arc busur = Arc.Create(a, b, r[r.Count / 2]);
                bool diLingkaran = r.All(p => Math.Abs(p.DistanceTo(busur.Center) - busur.Radius) < 1e-7 && Math.Abs((p - busur.Center).DotProduct(busur.Normal)) < 1e-7);
                return diLingkaran ? (Curve)busur : HermiteSpline.Create(r, false);
            }
            catch (ArgumentException) { return null; }
        }

        /// <summary>Loop kurva tanpa syarat sambung (pembantu internal).</summary>
        sealed class CurveLoop0
        {
            readonly CurveLoop l = new CurveLoop();
            internal CurveLoop0(List<Curve> c) { foreach (Curve k in c) l.Append(k); }
            internal XYZ Newell() { return l.Newell(); }
            internal List<XYZ> Poligon() { return l.Poligon(); }
        }
    }

    public partial class Face
    {
        /// <summary>Sesuaikan data permukaan dengan faset (mis. arah normal silinder).</summary>
        internal virtual void Sesuaikan() { }
    }

    public partial class CylindricalFace
    {
        internal override void Sesuaikan()
        {
            XYZ[] s = Segi.OrderByDescending(x => Geo.Luas(x)).First();
            XYZ n = (s[1] - s[0]).CrossProduct(s[2] - s[0]), p = (s[0] + s[1] + s[2]) / 3;
            keluar = n.DotProduct(NormalDi(p) * (keluar ? 1 : -1)) > 0;
        }
    }

    public enum TessellatedShapeBuilderTarget { AnyGeometry = 0, Solid = 1, Mesh = 2 }
    public enum TessellatedShapeBuilderFallback { Mesh = 0, Abort = 1, Salvage = 2 }
    public enum TessellatedShapeBuilderOutcome { Nothing = 0, Mesh = 1, Sheet = 2, Solid = 3 }

    [Serializable]
    public partial class TessellatedFace : APIObject
    {
        internal readonly List<List<XYZ>> Loop;
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
        {
            Loop = new List<List<XYZ>> { outerLoopVertices.ToList() }; MaterialId = materialId;
        }
        public TessellatedFace(IList<IList<XYZ>> loopVertices, ElementId materialId)
        {
            Loop = loopVertices.Select(l => l.ToList()).ToList(); MaterialId = materialId;
        }
        public ElementId MaterialId { get; set; }
    }

    public partial class TessellatedShapeBuilderResult : APIObject
    {
        readonly List<GeometryObject> isi;
        internal TessellatedShapeBuilderResult(TessellatedShapeBuilderOutcome hasil, List<GeometryObject> isi) { Outcome = hasil; this.isi = isi; }
        public TessellatedShapeBuilderOutcome Outcome { get; private set; }
        public bool AreObjectsAvailable { get { return isi.Count > 0; } }
        public IList<GeometryObject> GetGeometricalObjects() { return isi.ToList(); }
    }

    /// <summary>
    /// Himpunan muka -> Solid bila tertutup rapat (tiap tepi dipakai dua muka berlawanan arah,
    /// tepi tidak lebih pendek dari toleransi Revit); selain itu Mesh bila Fallback mengizinkan.
    /// </summary>
    public partial class TessellatedShapeBuilder : APIObject
    {
        readonly List<KeyValuePair<bool, List<TessellatedFace>>> himpunan = new List<KeyValuePair<bool, List<TessellatedFace>>>();
        List<TessellatedFace> buka;
        TessellatedShapeBuilderResult hasil;

        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;

        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (buka != null) throw new InvalidOperationException("Himpunan muka sebelumnya belum ditutup.");
            buka = new List<TessellatedFace>();
            himpunan.Add(new KeyValuePair<bool, List<TessellatedFace>>(isSolid, buka));
        }

        public void AddFace(TessellatedFace face)
        {
            if (buka == null) throw new InvalidOperationException("Belum ada himpunan muka yang dibuka.");
            buka.Add(face);
        }

        /// <summary>
        /// Revit throws InvalidOperationException when no connected face set is open. This stub
        /// just clears the open set, so calling it twice, or before OpenConnectedFaceSet, passes
        /// silently.
        /// </summary>
        public void CloseConnectedFaceSet() { buka = null; }

        public void Build()
        {
            List<GeometryObject> isi = new List<GeometryObject>();
            TessellatedShapeBuilderOutcome o = TessellatedShapeBuilderOutcome.Nothing;
            foreach (var h in himpunan)
            {
                bool rapat = Rapat(h.Value);
                if (h.Key && rapat && Target != TessellatedShapeBuilderTarget.Mesh)
                {
                    List<Face> muka = new List<Face>();
                    foreach (TessellatedFace tf in h.Value)
                    {
                        XYZ n = Geo.Newell(tf.Loop[0]).Normalize();
                        PlanarFace f = new PlanarFace(n, tf.Loop[0][0]);
                        f.LoopKurva = tf.Loop.Select(Solid.Garis).ToList();
                        f.Segi = Geo.Segitiga(tf.Loop, n);
                        f.MaterialElementId = tf.MaterialId ?? ElementId.InvalidElementId;
                        muka.Add(f);
                    }
                    Solid s = Solid.Tertutup(muka);
                    s.GraphicsStyleId = GraphicsStyleId;
                    isi.Add(s);
                    o = TessellatedShapeBuilderOutcome.Solid;
                }
                else if (Target == TessellatedShapeBuilderTarget.Mesh || Fallback == TessellatedShapeBuilderFallback.Mesh
                    || Fallback == TessellatedShapeBuilderFallback.Salvage)
                {
                    List<XYZ[]> segi = h.Value.SelectMany(tf => Geo.Segitiga(tf.Loop, Geo.Newell(tf.Loop[0]).Normalize())).ToList();
                    if (segi.Count == 0) continue;
                    isi.Add(new Mesh(segi) { GraphicsStyleId = GraphicsStyleId });
                    if (o == TessellatedShapeBuilderOutcome.Nothing) o = TessellatedShapeBuilderOutcome.Mesh;
                }
            }
            hasil = new TessellatedShapeBuilderResult(o, isi) { _himpunan = himpunan.Select(h => h.Value.ToList()).ToList() };
        }

        public TessellatedShapeBuilderResult GetBuildResult()
        {
            if (hasil == null) throw new InvalidOperationException("Build belum dijalankan.");
            return hasil;
        }

        static bool Rapat(List<TessellatedFace> muka)
        {
            const double pendek = 0.00256; // ShortCurveTolerance Revit, kaki
            Func<XYZ, string> k = p => Math.Round(p.X, 6).ToString("R") + "," + Math.Round(p.Y, 6).ToString("R") + "," + Math.Round(p.Z, 6).ToString("R");
            Dictionary<string, int> hitung = new Dictionary<string, int>();
            foreach (TessellatedFace f in muka)
                foreach (List<XYZ> l in f.Loop)
                {
                    if (l.Count < 3 || Geo.Newell(l).GetLength() < 1e-12) return false;
                    for (int i = 0; i < l.Count; i++)
                    {
                        XYZ a = l[i], b = l[(i + 1) % l.Count];
                        if (a.DistanceTo(b) < pendek) return false;
                        string key = k(a) + ">" + k(b);
                        int n; hitung.TryGetValue(key, out n); hitung[key] = n + 1;
                    }
                }
            foreach (var kv in hitung)
            {
                string[] ab = kv.Key.Split('>');
                int lawan;
                if (kv.Value != 1 || !hitung.TryGetValue(ab[1] + ">" + ab[0], out lawan) || lawan != 1) return false;
            }
            return hitung.Count > 0;
        }
    }
}
