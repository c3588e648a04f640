/*
 * Builds closed ring (stirrup/tie) rebar inside concrete host elements by slicing their solid
 * geometry with planes and offsetting each section inward. The caller runs Siapkan first: it
 * merges the host solids, picks a bar axis and a perpendicular direction, and records the
 * projected extent along each requested plane normal. Buat then walks the caller's station list
 * for each normal, cuts sections with Irisan, and shrinks them with Susut, which straightens arcs
 * through Lurus. It creates each bar through the reflected CreateFromCurves call in DariKurva.
 * Batang supplies a bar type of the wanted diameter, and all lengths are internal feet converted
 * from millimetres with MM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Rennovel
{
// Pembuatan rebar cincin untuk balok persegi/bundar dan kolom.
// Satuan mengikuti Revit secara internal: kaki. mm = 1/304,8.
public static class RebarCincin
{
    /// <summary>
    /// One millimetre in feet; for example a 16 mm bar is 16 * MM ≈ 0.0525 ft.
    /// </summary>
    public const double MM = 1.0 / 304.8;

    /// <summary>
    /// CreateFromCurves method resolved on the first DariKurva call and reused by every later call.
    /// </summary>
    static MethodInfo _dariKurva;

    // --------------------------------------------------------------- aturan pasti

    public static bool MemanjangBawaan(int k) { return k % 2 == 1; }

    // selimut + setengah diameter + k kali diameter
    public static double Sisip(double selimutMm, double dMm, int k)
    {
        // Distance from the concrete face to the centreline of the k-th bar layer; cover 40, d 10,
        // k 1 gives 40 + 5 + 10 = 55 mm.
        return selimutMm + dMm / 2.0 + k * dMm;
    }

    /// <summary>
    /// Spaces stations s apart between a and b and centres the group, splitting the leftover
    /// equally at both ends. For a=0, b=1000, s=300: n = 4, 900 is used, the start is 50, giving
    /// 50, 350, 650, 950. a == b yields one station, and b &lt; a or s &lt;= 0 yields none. The
    /// 1e-9 keeps exact multiples from losing a station to rounding.
    /// </summary>
    public static List<double> Stasiun(double a, double b, double s)
    {
        var L = new List<double>();
        if (b < a - 1e-9 || s <= 0) return L;
        int n = (int)Math.Floor((b - a) / s + 1e-9) + 1;
        double mulai = a + ((b - a) - (n - 1) * s) / 2.0;
        for (int k = 0; k < n; k++) L.Add(mulai + k * s);
        return L;
    }

    /// <summary>
    /// Accepts a comma or a dot as the decimal separator, so "12,5" gives 12.5; null, empty or
    /// unparsable text gives NaN.
    /// </summary>
    public static double Angka(string s)
    {
        double v;
        return double.TryParse((s ?? "").Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v) ? v : double.NaN;
    }

    // ------------------------------------------------------------------- geometri

    // Semua solid elemen digabung dengan Boolean union; bila gagal, solid terpisah dipakai.
    public static List<Solid> Padat(Element e)
    {
        // Fine detail is requested so the solids are complete.
        var op = new Options();
        op.DetailLevel = ViewDetailLevel.Fine;
        var L = new List<Solid>();
        GeometryElement ge = e.get_Geometry(op);
        if (ge != null) Kumpul(ge, L);
        // Zero or one solid needs no union.
        if (L.Count < 2) return L;
        Solid u = L[0];
        try
        {
            // The union is chained pairwise; any failure discards the partial result and the
            // separate solids are returned instead.
            for (int i = 1; i < L.Count; i++)
                u = BooleanOperationsUtils.ExecuteBooleanOperation(u, L[i], BooleanOperationsType.Union);
            return new List<Solid> { u };
        }
        catch { return L; }
    }

    /// <summary>
    /// Recurses into GeometryInstance through GetInstanceGeometry, so the solids are in model
    /// coordinates; solids of 1e-9 cubic feet or less are dropped.
    /// </summary>
    static void Kumpul(IEnumerable<GeometryObject> g, List<Solid> r)
    {
        foreach (GeometryObject go in g)
        {
            Solid s = go as Solid;
            if (s != null) { if (s.Volume > 1e-9) r.Add(s); continue; }
            GeometryInstance gi = go as GeometryInstance;
            if (gi != null) Kumpul(gi.GetInstanceGeometry(), r);
        }
    }

    /// <summary>
    /// Tessellated edge points of all solids, used as the point cloud for choosing the axis and for
    /// the extents.
    /// </summary>
    static List<XYZ> Titik(List<Solid> ss)
    {
        var t = new List<XYZ>();
        foreach (Solid s in ss)
            foreach (Edge ed in s.Edges)
                t.AddRange(ed.Tessellate());
        return t;
    }

    // Sumbu batang dari kurva lokasi, transform kolom struktur, atau rentang
    // geometri terpanjang; u tegak lurus terhadap sumbu.
    public static void Sumbu(Element e, List<XYZ> titik, out XYZ ax, out XYZ u)
    {
        // Axis priority: straight location line direction, then BasisZ for a structural column,
        // then the world axis with the largest point extent. A larger extent must beat the current
        // one by 1e-6, so ties keep X before Y before Z.
        ax = null;
        LocationCurve lc = e.Location as LocationCurve;
        if (lc != null && lc.Curve is Line) ax = ((Line)lc.Curve).Direction;
        FamilyInstance fi = e as FamilyInstance;
        // kolom struktur: sumbu-Z transform = arah kolom.
        bool kolom = e.Category != null && e.Category.Id.IntegerValue == (int)BuiltInCategory.OST_StructuralColumns;
        if (ax == null && fi != null) { if (kolom) ax = fi.GetTransform().BasisZ; }
        if (ax == null)
        {
            XYZ[] sumbuBenda = { XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ };
            double mjg = -1;
            foreach (XYZ v in sumbuBenda) {
                double r = Rentang(titik, v, 0);
                if (r > mjg + 1e-6) { mjg = r; ax = v; }
            }
        }
        ax = ax.Normalize();
        // untuk sumbu vertikal, u diambil dari BasisX instans yang diproyeksikan
        // tegak lurus sumbu.
        if (Math.Abs(ax.Z) > 0.9) {
            XYZ basis = fi != null ? fi.GetTransform().BasisX : XYZ.BasisX;
            u = basis - ax * basis.DotProduct(ax);
            if (u.GetLength() < 1e-6) u = XYZ.BasisY - ax * XYZ.BasisY.DotProduct(ax);
            u = u.Normalize();
        } else {
            u = ax.CrossProduct(XYZ.BasisZ).Normalize();
        }
    }

    /// <summary>
    /// Mode 1 returns the minimum projection, mode 2 the maximum, and any other mode the width;
    /// points projecting to 2 and 7 give 2, 7 and 5.
    /// </summary>
    static double Rentang(List<XYZ> p, XYZ n, int mode)
    {
        double a = double.MaxValue, b = double.MinValue;
        foreach (XYZ q in p)
        {
            double d = q.DotProduct(n);
            if (d < a) a = d;
            if (d > b) b = d;
        }
        return mode == 2 ? b : (mode == 1 ? a : b - a);
    }

    // Penampang solid pada bidang (n, o): loop terpanjang tiap muka potong.
    public static List<CurveLoop> Irisan(Solid s, XYZ n, XYZ o)
    {
        // An empty list is returned when the plane cut throws or yields nothing, for example when
        // the plane misses the solid.
        var hasil = new List<CurveLoop>();
        Solid iris;
        try { iris = BooleanOperationsUtils.CutWithHalfSpace(s, Plane.CreateByNormalAndOrigin(n, o)); }
        catch { return hasil; }
        if (iris == null) return hasil;
        XYZ lawan = n.Negate();
        foreach (Face f in iris.Faces)
        {
            PlanarFace pf = f as PlanarFace;
            // The cut face is the planar face whose normal is opposite n and which lies on the
            // plane within 1e-6.
            if (pf == null || !pf.FaceNormal.IsAlmostEqualTo(lawan)) continue;
            if (Math.Abs((pf.Origin - o).DotProduct(n)) > 1e-6) continue;
            IList<CurveLoop> lp = pf.GetEdgesAsCurveLoops();
            // Only the longest loop of each cut face is kept, so inner openings of a section are
            // ignored.
            if (lp.Count > 0) hasil.Add(lp.OrderByDescending(l => l.GetExactLength()).First());
        }
        return hasil;
    }

    // Loop diluruskan lalu digeser ke dua arah; yang dipilih adalah hasil
    // terpendek yang lebih pendek dari loop asal (geseran ke dalam).
    public static CurveLoop Susut(CurveLoop l, double sisip, XYZ n, double dMm)
    {
        // Returns null when straightening throws.
        try { l = Lurus(l, dMm); }
        catch { return null; }
        double len = l.GetExactLength();
        CurveLoop terbaik = null;
        // Both signs are tried because the loop orientation decides which offset goes inward; the
        // shorter result is inward. The result is null when neither offset succeeds with a shorter
        // length, for example when the offset exceeds half the section.
        foreach (double sgn in new[] { 1.0, -1.0 })
        {
            double d = sgn * sisip;
            try
            {
                CurveLoop geser = CurveLoop.CreateViaOffset(l, d, n);
                double lg = geser.GetExactLength();
                if (lg < len - 1e-6 && (terbaik == null || lg < terbaik.GetExactLength()))
                    terbaik = geser;
            }
            catch { }
        }
        return terbaik;
    }

    public static CurveLoop Lurus(CurveLoop l, double dMm)
    {
        if (l.All(c => c is Line)) return l;
        // Minimum segment length is the larger of 20 mm and 3d; d = 10 gives 30 mm.
        double seg = Math.Max(20.0, 3.0 * dMm) * MM;
        var hasil = new CurveLoop();
        foreach (Curve c in l)
        {
            if (c is Line) { hasil.Append(c); continue; }
            var t = new List<XYZ>();
            Arc busur = c as Arc;
            if (busur != null)
            {
                // busur dibagi per ~30°, tetapi tidak lebih rapat dari panjang segmen.
                double sudut = c.Length / busur.Radius;
                // A quarter arc of radius 300 mm (length ≈ 471 mm) with 30 mm segments gives
                // minimum 3 and n = 15, so it becomes 3 chords.
                int minimum = Math.Max(1, (int)Math.Ceiling(sudut / (Math.PI / 6.0) - 1e-9));
                int n = (int)Math.Floor(c.Length / seg);
                n = Math.Max(1, Math.Min(minimum, n));
                for (int i = 0; i <= n; i++) t.Add(c.Evaluate((double)i / n, true));
            }
            else t.AddRange(c.Tessellate());
            XYZ akhir = t[0];
            for (int i = 1; i < t.Count; i++)
            {
                // Points nearer than seg to the last kept point are skipped, but the last point of
                // every curve is kept so the loop stays closed.
                if (i < t.Count - 1 && t[i].DistanceTo(akhir) < seg) continue;
                hasil.Append(Line.CreateBound(akhir, t[i]));
                akhir = t[i];
            }
        }
        return hasil;
    }

    static Rebar DariKurva(Document doc, RebarBarType bt, Element host, XYZ n,
        IList<Curve> cv)
    {
        // CreateFromCurves dipanggil lewat refleksi; argumen diisi menurut tipe parameter.
        if (_dariKurva == null)
            _dariKurva = typeof(Rebar).GetMethods()
                .First(m => m.Name == "CreateFromCurves" && m.GetParameters().Length == 12
                    && m.GetParameters().Any(p => p.ParameterType == typeof(RebarStyle)));
        ParameterInfo[] baris = _dariKurva.GetParameters();
        object[] arg = new object[baris.Length];
        for (int i = 0; i < baris.Length; i++)
        {
            Type t = baris[i].ParameterType;
            // Arguments are filled by parameter type: every enum parameter gets its member named
            // Left, every bool gets true, and any unmatched type gets null.
            if (t == typeof(Document)) arg[i] = doc;
            else if (t == typeof(RebarStyle)) arg[i] = RebarStyle.StirrupTie;
            else if (t == typeof(RebarBarType)) arg[i] = bt;
            else if (t == typeof(Element)) arg[i] = host;
            else if (t == typeof(XYZ)) arg[i] = n;
            else if (t.IsAssignableFrom(typeof(List<Curve>))) arg[i] = cv;
            else if (t.IsEnum) arg[i] = Enum.Parse(t, "Left");
            else if (t == typeof(bool)) arg[i] = true;
            else arg[i] = null;
        }
        // The inner exception is rethrown so the Revit message reaches Hasil.Sebab.
        try { return (Rebar)_dariKurva.Invoke(null, arg); }
        catch (TargetInvocationException tx) { throw tx.InnerException ?? tx; }
    }

    // ------------------------------------------------------------- type ulangan

    public static double Diameter(RebarBarType b)
    {
        // properti diameter dicari lewat refleksi; yang pertama terbaca dipakai.
        foreach (string prop in new[] { "BarModelDiameter", "BarDiameter" })
        {
            // The result is in feet, or 0 when neither property can be read.
            PropertyInfo pi = typeof(RebarBarType).GetProperty(prop);
            if (pi == null) continue;
            try { return (double)pi.GetValue(b, null); }
            catch { continue; }
        }
        return 0;
    }

    // Memakai tipe dengan diameter yang sama, atau membuat tipe baru dengan nama unik.
    public static RebarBarType Batang(Document doc, double dMm, out bool baru)
    {
        baru = false;
        foreach (RebarBarType b in new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>())
            if (Math.Abs(Diameter(b) / MM - dMm) < 0.05) return b;
        RebarBarType rb = RebarBarType.Create(doc);
        var ada = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Select(x => x.Name));
        // The name is "D" plus the diameter, so 12.5 mm gives "D12.5"; if that is taken it becomes
        // "D12.5 (2)", then "(3)", and so on.
        string kandidat = "D" + dMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        string nama = kandidat; int i = 2;
        while (ada.Contains(nama)) { nama = kandidat + " (" + i + ")"; i++; }
        rb.Name = nama;
        // nama parameter beda antarversi; set apa yang ada
        foreach (string prop in new[] { "BarNominalDiameter", "BarModelDiameter", "BarDiameter" })
        {
            PropertyInfo pi = typeof(RebarBarType).GetProperty(prop);
            if (pi == null || !pi.CanWrite) continue;
            try { pi.SetValue(rb, dMm * MM, null); }
            catch { }
        }
        // Stirrup bend diameter is 4d and standard bend diameter 6d; failures are ignored.
        try { rb.StirrupTieBendDiameter = 4.0 * dMm * MM; } catch { }
        try { rb.StandardBendDiameter = 6.0 * dMm * MM; } catch { }
        baru = true;
        return rb;
    }

    public sealed class Hasil
    {
        /// <summary>
        /// Cincin counts bars created, Gagal counts failed creations, and Kosong counts empty
        /// station lists and sections that could not be shrunk.
        /// </summary>
        public int Cincin, Gagal, Kosong;
        public string Sebab;
        public List<ElementId> Ids = new List<ElementId>();
    }

    internal sealed class Siap
    {
        public List<Solid> Padat;
        public XYZ[] Normal;
        /// <summary>
        /// Rentang[i] holds the {min, max} projection of the host points on Normal[i], in the same
        /// measure as the stations Buat uses.
        /// </summary>
        public double[][] Rentang;
        public string Sebab;
    }

    internal static Siap Siapkan(Element host, bool[] memanjang)
    {
        var siap = new Siap();
        if (!RebarHostData.IsValidHost(host)) { siap.Sebab = "bukan host rebar (category/material bukan beton struktur)"; return siap; }
        siap.Padat = Padat(host);
        if (siap.Padat.Count == 0) { siap.Sebab = "tidak ada bentuk 3D"; return siap; }
        List<XYZ> titik = Titik(siap.Padat);
        XYZ ax, u;
        Sumbu(host, titik, out ax, out u);
        // A true memanjang entry gives normal u, a plane containing the axis; a false entry gives
        // normal ax, a cross-section.
        siap.Normal = memanjang.Select(m => m ? u : ax).ToArray();
        siap.Rentang = siap.Normal.Select(n => new double[] { Rentang(titik, n, 1), Rentang(titik, n, 2) }).ToArray();
        return siap;
    }

    internal static Hasil Buat(Document doc, Element host, RebarBarType bt, double dMm,
        Siap r, double[] sisipan, List<double>[] stasiun, View3D v3)
    {
        var hasil = new Hasil();
        if (r.Sebab != null) { hasil.Sebab = r.Sebab; return hasil; }
        for (int i = 0; i < r.Normal.Length; i++)
        {
            XYZ n = r.Normal[i];
            double dsp = sisipan[i];
            var sc = stasiun[i];
            if (sc.Count == 0) { hasil.Kosong++; continue; }
            foreach (double st in sc)
            {
                // Stations are distances from the model origin along n, matching Rentang's dot
                // products, so a station between min and max cuts through the host.
                XYZ o = n * st;
                foreach (Solid sol in r.Padat)
                foreach (CurveLoop lingk in Irisan(sol, n, o))
                {
                    CurveLoop susut = Susut(lingk, dsp, n, dMm);
                    if (susut == null) { hasil.Kosong++; continue; }
                    try
                    {
                        Rebar rb = DariKurva(doc, bt, host, n, susut.ToList());
                        if (rb == null) { hasil.Gagal++; continue; }
                        // tampilkan tanpa terhalang di tampilan 3D
                        if (v3 != null) try { rb.SetUnobscuredInView(v3, true); } catch { }
                        hasil.Ids.Add(rb.Id); hasil.Cincin++;
                    }
                    catch (Exception ex) { hasil.Gagal++; if (hasil.Sebab == null) hasil.Sebab = ex.Message; }
                }
            }
        }
        return hasil;
    }
}
}
