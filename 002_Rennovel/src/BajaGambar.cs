/*
 * Builds Revit drafting views for steel work and places them on sheets: a shop-detail view per
 * mark, cutting-list table views, and cut-plan views for bars and plates. Susun then shelves any
 * list of views onto title-block sheets. Mulai must run first, because it fills the shared static
 * state (document, language, culture, text type, angular dimension type, used view names) that
 * every other method reads. Each view or sheet gets its own Transaction from Babak, which first
 * commits the previous one, so the caller ends with Tutup to keep the last one or Batal to drop
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    // Pembuat gambar Sistem Baja: shop detail per mark, rencana potong, dan lembar potong.
    // Tiap view/sheet dibuat dalam Transaction sendiri; yang masih terbuka ditutup lewat
    // Tutup() atau Batal(). Koordinat dalam milimeter.
    public static class BajaGambar
    {
        /// <summary>
        /// Language index handed to the Lang helpers and to KomaDesimal; set by Mulai.
        /// </summary>
        static int _b;
        /// <summary>
        /// Culture used for all number text: id-ID for language 0, en-GB otherwise, so N0(12000)
        /// gives "12.000" or "12,000".
        /// </summary>
        static CultureInfo _c;
        /// <summary>
        /// Revit's internal length unit is the foot, so every millimetre value is divided by this
        /// before it reaches the API.
        /// </summary>
        const double FT = 304.8; // mm per feet
        /// <summary>
        /// Table row height in mm; also used as the step for header offsets (BARIS * 3 = 18 mm
        /// above the origin) and heading lines.
        /// </summary>
        const double BARIS = 6;
        /// <summary>
        /// Gap between viewports on a sheet (8 mm), already in feet because sheet outlines are in
        /// feet.
        /// </summary>
        const double Pad = 8 / FT;
        /// <summary>
        /// Extra 20 mm of height reserved above each viewport when it is shelved.
        /// </summary>
        const double Ramping = 20 / FT;

        /// <summary>
        /// Translates a text key into the language chosen in Mulai.
        /// </summary>
        static string L(string s) { return Lang.Ke(s, _b); }
        /// <summary>
        /// The format string is translated before formatting, so a translation must keep the {0},
        /// {1}… placeholders.
        /// </summary>
        static string F(string s, params object[] a) { return string.Format(_c, L(s), a); }
        /// <summary>
        /// Whole number with group separators of the current culture.
        /// </summary>
        static string N0(double v) { return v.ToString("N0", _c); }
        /// <summary>
        /// One decimal place with the current culture's separators, e.g. 1234.56 gives "1.234,6"
        /// under id-ID.
        /// </summary>
        static string N1(double v) { return v.ToString("N1", _c); }
        // titik desimal diganti koma bila bahasa yang dipilih memakai koma
        static string D(string s) { return Lang.KomaDesimal(_b) && s != null ? s.Replace('.', ',') : s; }
        /// <summary>
        /// Default text note type, looked up once in Mulai and used by every Tulis.
        /// </summary>
        static ElementId _teks;
        /// <summary>
        /// Angular dimension type; null when the document has none, in which case Sudut draws a
        /// plain arc and text instead.
        /// </summary>
        static DimensionType _sudut;
        /// <summary>
        /// Document being drawn into; every helper writes here rather than taking it as a
        /// parameter.
        /// </summary>
        static Document _doc;
        /// <summary>
        /// The one transaction currently open, or null; Babak, Tutup and Batal are the only places
        /// that change it.
        /// </summary>
        static Transaction _t;

        // ---------------------------------------------------------------- util gambar

        static XYZ P(double xMm, double yMm) { return new XYZ(xMm / FT, yMm / FT, 0); }

        // abaikan garis sepanjang ~0
        static void Garis(View v, CurveArray ca, double x1, double y1, double x2, double y2)
        {
            // Compares squared length with 1, so segments shorter than 1 mm are dropped, e.g.
            // (0,0)-(0.5,0.5) has 0.5 and is skipped; curves only go into ca and are drawn later
            // in one NewDetailCurveArray call.
            if ((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2) < 1.0) return;
            ca.Append(Line.CreateBound(P(x1, y1), P(x2, y2)));
        }

        /// <summary>
        /// Places text with its anchor at the given mm point, using the default text type.
        /// </summary>
        static void Tulis(View v, double x, double y, string t)
        {
            // Text is created at once in the view, unlike lines, which wait in a CurveArray.
            TextNote.Create(_doc, v.Id, P(x, y), t, _teks);
        }

        // dimensi linear sepanjang posisi tertentu: garis dimensi pada "letak" (mm) dari
        // koordinat bersangkutan, tick x..y satu tingkat ke arah mark. Posisi dibulatkan dulu
        // agar dua dimensi pada koordinat nyaris sama (0 / 0,001) tidak diminta bertumpang-tindih
        // — Revit (NewDimension) menolak bila dua segmen dimensi berbagi rentang yang sama.
        static void Dimensi(View v, List<double> pos, double letak, bool datar, double tik)
        {
            // Positions are rounded to 0.1 mm, de-duplicated and sorted, e.g. {150, 0, 0.001,
            // 150.04} becomes {0, 150}; sorting makes the first and last entries the ends of the
            // dimension line.
            var set = pos.Select(q => Math.Round(q, 1)).Distinct().OrderBy(q => q).ToList();
            // A dimension needs at least two distinct references, so one position or none draws
            // nothing.
            if (set.Count < 2) return;
            var refs = new ReferenceArray();
            foreach (double q in set)
            {
                // Each position gets a short detail line across the dimension line (from letak -
                // tik to letak + tik); its reference is what the dimension measures to. A
                // horizontal (datar) dimension gets vertical ticks at x = q.
                Line t = datar
                    ? Line.CreateBound(P(q, letak - tik), P(q, letak + tik))
                    : Line.CreateBound(P(letak - tik, q), P(letak + tik, q));
                // Ticks are created as real detail curves one by one, because a reference is only
                // available from a created element.
                var dc = _doc.Create.NewDetailCurve(v, t);
                refs.Append(dc.GeometryCurve.Reference);
            }
            // The dimension line spans from the smallest to the largest position at the offset
            // letak.
            var ln = datar
                ? Line.CreateBound(P(set[0], letak), P(set[set.Count - 1], letak))
                : Line.CreateBound(P(letak, set[0]), P(letak, set[set.Count - 1]));
            // A rejected dimension is skipped so the rest of the view is still built.
            try { _doc.Create.NewDimension(v, ln, refs); }
            catch { } // bila masih tumpang-tindih, lewati dimensi ini — gambar tetap jadi
        }

        /// <summary>
        /// Returns new translated copies; the input list and its items are left as they were.
        /// </summary>
        static List<Garis2> Geser(List<Garis2> g, double dx, double dy)
        {
            return g.Select(q => new Garis2 { X1 = q.X1 + dx, Y1 = q.Y1 + dy, X2 = q.X2 + dx, Y2 = q.Y2 + dy }).ToList();
        }

        /// <summary>
        /// Euclidean length of a segment in mm.
        /// </summary>
        static double Pj(Garis2 q) { return Math.Sqrt((q.X2 - q.X1) * (q.X2 - q.X1) + (q.Y2 - q.Y1) * (q.Y2 - q.Y1)); }

        static void Sejajar(View v, Garis2 q, double cx, double cy, double jarak, double tik)
        {
            // Unit vector along the segment; the segment is expected to have non-zero length here.
            double L = Pj(q), ux = (q.X2 - q.X1) / L, uy = (q.Y2 - q.Y1) / L;
            // Left-hand normal of the direction (ux, uy).
            double nx = -uy, ny = ux;
            // Flips the normal so it points from the centre (cx, cy) toward the segment's
            // midpoint, so a positive jarak puts the dimension outside the shape and a negative
            // one inside. Example: segment (0,0)-(100,0), centre (50,50): normal (0,1) gives -50,
            // so it flips to (0,-1) and the dimension goes below.
            if (nx * ((q.X1 + q.X2) / 2 - cx) + ny * ((q.Y1 + q.Y2) / 2 - cy) < 0) { nx = -nx; ny = -ny; }
            var refs = new ReferenceArray();
            // The two endpoints are the two references of the aligned dimension.
            double[][] awal = { new[] { q.X1, q.Y1 }, new[] { q.X2, q.Y2 } };
            foreach (double[] a in awal)
            {
                // Tick at each endpoint, centred on the offset jarak along the normal and tik long
                // either side.
                Line t = Line.CreateBound(P(a[0] + nx * (jarak - tik), a[1] + ny * (jarak - tik)),
                                          P(a[0] + nx * (jarak + tik), a[1] + ny * (jarak + tik)));
                // Unlike Garis, ticks are created immediately because their references are needed.
                refs.Append(_doc.Create.NewDetailCurve(v, t).GeometryCurve.Reference);
            }
            // Dimension line parallel to the segment at distance jarak; if Revit refuses it, it is
            // left out.
            try { _doc.Create.NewDimension(v, Line.CreateBound(P(q.X1 + nx * jarak, q.Y1 + ny * jarak), P(q.X2 + nx * jarak, q.Y2 + ny * jarak)), refs); }
            catch { }
        }

        // dimensi sudut: garis tampak miring + garis mendatar rujukan di titik kiri, busur dimensi
        static void Sudut(View v, DetailCurve sisi, Garis2 q, double r)
        {
            // Works from the lower endpoint (ax, ay).
            double ax = q.X1, ay = q.Y1, bx = q.X2, by = q.Y2;
            // Swaps the ends when the second one is lower, so the angle is always measured at the
            // bottom end.
            if (by < ay) { double sw = ax; ax = bx; bx = sw; sw = ay; ay = by; by = sw; }
            // +1 when the upper end is to the right, -1 when it is to the left; this mirrors the
            // reference line and arc.
            double arah = bx >= ax ? 1 : -1;
            // Angle from horizontal, kept in 0..π/2 by the absolute x difference; (0,0)-(100,100)
            // gives π/4.
            double sudut = Math.Atan2(by - ay, Math.Abs(bx - ax));
            // Horizontal reference line from the lower end, 1.3 r long, toward the side the slope
            // leans to.
            DetailCurve mendatar = _doc.Create.NewDetailCurve(v, Line.CreateBound(P(ax, ay), P(ax + arah * r * 1.3, ay)));
            // detail arc pada bidang gambar (XY): pusat (ax,ay), dari horizontal sampai miring
            Arc busur = arah > 0
                ? Arc.Create(P(ax, ay), r / FT, 0, sudut, XYZ.BasisX, XYZ.BasisY)
                : Arc.Create(P(ax, ay), r / FT, Math.PI - sudut, Math.PI, XYZ.BasisX, XYZ.BasisY);
            // The arc's radius is r mm in feet; for a left-leaning line it spans π - sudut to π so
            // it sits on the left side.
            try
            {
                // A missing angular type is thrown on purpose so it takes the same fallback path
                // as a refused dimension.
                if (_sudut == null) throw new InvalidOperationException();
                // References the slanted line drawn by Potong and the new horizontal line.
                Buat(v, busur, new List<Reference> { sisi.GeometryCurve.Reference, mendatar.GeometryCurve.Reference });
            }
            catch
            {
                // Fallback: the arc is drawn as plain linework with an angle label beside it.
                _doc.Create.NewDetailCurve(v, busur);
                // Label sits on the arc's bisector at 1.15 r, e.g. 45° slope puts it at 22.5° from
                // horizontal.
                double mid = sudut / 2;
                // Degrees with at most one decimal in the current culture, e.g. π/4 gives "45°".
                Tulis(v, ax + arah * r * 1.15 * Math.Cos(mid), ay + r * 1.15 * Math.Sin(mid),
                      (sudut * 180 / Math.PI).ToString("0.#", _c) + "°");
            }
        }

        /// <summary>
        /// Creates the angular dimension with the type found in Mulai; a failure here is caught by
        /// Sudut.
        /// </summary>
        static void Buat(View v, Arc busur, IList<Reference> refs)
        {
            AngularDimension.Create(_doc, v, busur, refs, _sudut);
        }

        // ---------------------------------------------------------------- komponen shop detail

        static bool Potong(View v, List<Garis2> g, List<Garis2> miring, IList<double[]> lubang,
                           double L, double y0, double y1, double yRantai, double xKiri, double xKanan,
                           double gap, double tik)
        {
            // Centre of this view band; Sejajar uses it to push parallel dimensions outward.
            double cx = L / 2, cy = (y0 + y1) / 2;
            // Longest first, so the dimensioned first eight are the longest slanted lines.
            var pj = miring.OrderByDescending(Pj).ToList();
            for (int i = 0; i < pj.Count; i++)
            {
                Garis2 q = pj[i];
                // Each slanted line is its own DetailCurve, not part of the bulk array, because
                // its reference feeds the angular dimension.
                DetailCurve garis = _doc.Create.NewDetailCurve(v, Line.CreateBound(P(q.X1, q.Y1), P(q.X2, q.Y2)));
                if (i < 8)
                {
                    // 8 garis terpanjang diberi dimensi; garis pendek memakai jarak negatif
                    Sejajar(v, q, cx, cy, Pj(q) < 2 * gap ? -0.6 * gap : gap, tik);
                    Sudut(v, garis, q, Math.Min(0.8 * gap, 0.5 * Pj(q)));
                }
            }
            List<double> rant;
            List<double> krn, knn;
            // Fills three position lists from the view: one chained horizontally at yRantai, one
            // vertically at xKiri, one vertically at xKanan.
            BajaHitung.Fitur(g, miring, lubang, L, y0, y1, out rant, out krn, out knn);
            // Left and right vertical chains are drawn whenever they have positions.
            if (krn.Count > 0) Dimensi(v, krn, xKiri, false, tik);
            if (knn.Count > 0) Dimensi(v, knn, xKanan, false, tik);
            // With two or fewer positions (just the two ends) no chain is drawn and false tells
            // the caller the row at yRantai is still free.
            if (rant.Count <= 2) return false;
            Dimensi(v, rant, yRantai, true, tik);
            // True tells the caller a chain now occupies yRantai, so its next row must move one
            // spacing further out.
            return true;
        }

        // ---------------------------------------------------------------- transaksi

        static void Babak(string nama)
        {
            // Commits whatever is open first, so every view or sheet ends up in its own committed
            // transaction, and a later Batal only drops the last one.
            Tutup();
            _t = new Transaction(_doc, nama);
            // peringatan dibuang diam-diam agar transaksi tidak mandek menunggu dialog
            // (tumpang-tindih dimensi dsb.) — gambar yang dihasilkan tidak terpengaruh
            var fho = _t.GetFailureHandlingOptions();
            // The Senyap preprocessor deletes warnings before commit, so no warning dialog holds
            // up the transaction.
            fho.SetFailuresPreprocessor(new Senyap());
            _t.SetFailureHandlingOptions(fho);
            _t.Start();
        }

        /// <summary>
        /// Commits only a started transaction and then releases it; returns at once when nothing is
        /// open.
        /// </summary>
        public static void Tutup()
        {
            if (_t == null) return;
            if (_t.GetStatus() == TransactionStatus.Started)
            {
                _t.Commit();
                // Marks for the rest of the add-in that the model was changed.
                Ui.Wrote = true; // BajaGambar bukan kelas Ui — flag disetel langsung
            }
            _t.Dispose();
            _t = null;
        }
        /// <summary>
        /// Rolls back only the open transaction; views and sheets committed by earlier Babak calls
        /// stay in the model.
        /// </summary>
        public static void Batal()
        {
            if (_t == null) return;
            if (_t.GetStatus() == TransactionStatus.Started) _t.RollBack();
            _t.Dispose();
            _t = null;
        }

        // view Drafting baru, skala diset, nama unik
        static ViewDrafting Drafting(Document doc, string nama, int skala)
        {
            // Opens the transaction that this view is created in, named after the view.
            Babak(nama);
            // First throws when the document has no drafting view type.
            ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(x => x.ViewFamily == ViewFamily.Drafting);
            ViewDrafting v = ViewDrafting.Create(doc, vft.Id);
            v.Scale = skala;
            // Adds " (2)", " (3)" … until the name is unused, e.g. "Shop Detail B1" taken gives
            // "Shop Detail B1 (2)"; n starts at 1 so the first suffix is 2.
            string nm = nama; int n = 1;
            while (_nama.Contains(nm)) nm = nama + " (" + (++n) + ")";
            v.Name = nm;
            // Recorded so views made later in the same run avoid this name too.
            _nama.Add(nm);
            return v;
        }

        /// <summary>
        /// Bounding box of a line list in mm; an empty list gives all zeros.
        /// </summary>
        static void Batas(List<Garis2> g, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = g.Count == 0 ? 0 : g.Min(q => Math.Min(q.X1, q.X2));
            x1 = g.Count == 0 ? 0 : g.Max(q => Math.Max(q.X1, q.X2));
            y0 = g.Count == 0 ? 0 : g.Min(q => Math.Min(q.Y1, q.Y2));
            y1 = g.Count == 0 ? 0 : g.Max(q => Math.Max(q.Y1, q.Y2));
        }

        /// <summary>Shop detail satu mark: tampak atas, lalu untuk profil tampak depan dan potongan,
        /// dengan rantai dimensi panjang, lubang dan garis miring serta keterangan mark, ukuran,
        /// ujung, lubang dan berat. Kembali: view drafting.</summary>
        public static ViewDrafting Mark(Document doc, BajaMark m, double batasKertasMm)
        {
            // One representative item is drawn for the whole mark; the member count only appears
            // in the title.
            BajaItem w = m.Wakil;
            // Scale comes from the item length and the paper limit; length is floored at 1 mm.
            int skala = BajaHitung.Skala(Math.Max(w.Panjang, 1), batasKertasMm);
            ViewDrafting v = Drafting(doc, L("Shop Detail") + " " + m.Mark, skala);

            // 10 mm on paper in model mm, e.g. scale 20 gives 200 mm between views and chain rows.
            double y = 10 * skala;     // jarak antar tampak / rantai dimensi
            // Tick length of 1.5 mm on paper, scaled the same way.
            double tik = 1.5 * skala;  // panjang tick dimensi (mm kertas)
            var ca = new CurveArray();

            // lubang untuk gambar adalah ragam tampak ATAS (tampak[0])
            var x = new List<double> { 0.0, w.Panjang };
            // Hole data is read by index: [0] x along the length, [1] y in the view, [3] the side
            // (0 or 1).
            List<double[]> lubang = w.Lubang;
            double px0, px1, ymin, ymax;
            // Top view is shifted so its lowest point sits at y = 0, x unchanged, so it spans
            // 0..yT1.
            Batas(w.Tampak[0], out px0, out ymin, out px1, out ymax);
            List<Garis2> g = Geser(w.Tampak[0], 0, -ymin);
            // Slanted lines are found on the shifted lines, so they match the copies drawn here.
            List<Garis2> miring = BajaHitung.Miring(g, lubang, 10);
            // garis miring digambar tersendiri di Potong (rujukan dimensi sudut); sisanya
            // digambar di sini
            var haram = new HashSet<Garis2>(miring);
            // Everything but the slanted lines goes into the bulk array; Potong draws the slanted
            // ones itself.
            foreach (Garis2 q in g)
                if (!haram.Contains(q)) Garis(v, ca, q.X1, q.Y1, q.X2, q.Y2);
            // Height of the top view after shifting.
            double yT1 = ymax - ymin;

            // yAtas tracks the highest level used (the title goes above it), yRantai the lowest
            // chain row; both move outward as chains are added.
            double yAtas = yT1, yRantai;
            // Plates get only the top view.
            if (w.Jenis == "PL")
            {
                yRantai = -y; // rantai di bawah tampak atas
                // lebar plat: rantai di sisi kiri
                Dimensi(v, new List<double> { 0, w.Lebar }, -y, false, tik);
                // lubang ragam tampak atas: rantai arah X di atas, rantai arah Y di sisi kanan
                var lx = lubang.Select(h => h[0]).ToList();
                // Hole y positions are shifted by the same -ymin as the view.
                var ly = lubang.Select(h => h[1] - ymin).ToList();
                // Hole x positions plus both ends form a chain one spacing above the view, which
                // raises yAtas.
                if (lx.Count > 0) { lx.Add(0); lx.Add(w.Panjang); Dimensi(v, lx, yT1 + y, true, tik); yAtas = yT1 + y; }
                // Hole y positions plus 0 and yT1 form a vertical chain one spacing right of the
                // plate's end.
                if (ly.Count > 0) { ly.Add(0); ly.Add(yT1); Dimensi(v, ly, w.Panjang + y, false, tik); }
                // dimensi garis miring dan fitur tampak atas
                if (Potong(v, g, miring, lubang, w.Panjang, 0, yT1, -y, -2 * y, w.Panjang + 2 * y, y, tik))
                    yRantai = -2 * y;
            }
            else
            {
                // tampak depan (tampak[1]): di bawah tampak atas
                double fx0, fy0, fx1, fy1;
                // Front view is placed below the top view.
                Batas(w.Tampak[1], out fx0, out fy0, out fx1, out fy1);
                // Bottom of the front view, so its top lands at -y. Example y 200, front height
                // 300: it spans -500..-200.
                double yH0 = -y - (fy1 - fy0);
                // Only y is shifted; x stays in the same length coordinates as the top view, so
                // the views line up.
                var gH = Geser(w.Tampak[1], 0, yH0 - fy0); // geser agar y mulai yH0 (x apa adanya)
                // Slanted lines of the front view, drawn by Potong like those of the top view.
                List<Garis2> miringH = BajaHitung.Miring(gH, lubang, 10);
                var haramH = new HashSet<Garis2>(miringH);
                foreach (Garis2 q in gH)
                    if (!haramH.Contains(q)) Garis(v, ca, q.X1, q.Y1, q.X2, q.Y2);
                // potongan (tampak[2]): di sisi kanan tampak atas, bawah sejajar tampak atas
                double sx0, sy0, sx1, sy1;
                // Section view bounds, used to move it right of the top view.
                Batas(w.Tampak[2], out sx0, out sy0, out sx1, out sy1);
                // Section starts 3.5 spacings past the end of the member.
                double xP0 = w.Panjang + 3.5 * y;
                // The section is shifted by the top view's -ymin, the same vertical offset as the
                // top view, so both keep their model relation.
                foreach (Garis2 q in w.Tampak[2])
                    Garis(v, ca, q.X1 - sx0 + xP0, q.Y1 - ymin, q.X2 - sx0 + xP0, q.Y2 - ymin);
                // lubang sisi 0 dirantai di atas tampak atas, sisi 1 di bawah tampak depan
                yRantai = yH0;
                // Side-0 hole x positions are chained above the top view, side-1 positions below
                // the front view.
                var a = w.Lubang.Where(h => h[3] == 0).Select(h => h[0]).ToList();
                var b = w.Lubang.Where(h => h[3] == 1).Select(h => h[0]).ToList();
                // A chain always includes both ends, 0 and Panjang.
                if (a.Count > 0) { a.Add(0); a.Add(w.Panjang); Dimensi(v, a, yT1 + y, true, tik); yAtas = yT1 + y; }
                // A side-1 chain takes the row below the front view, which lowers yRantai.
                if (b.Count > 0) { b.Add(0); b.Add(w.Panjang); Dimensi(v, b, yH0 - y, true, tik); yRantai = yH0 - y; }
                // letak lubang sisi 0 arah Y di sisi kiri tampak atas
                var t = w.Lubang.Where(h => h[3] == 0).Select(h => h[1] - ymin).ToList();
                // Side-0 hole y positions plus 0 and yT1, chained vertically one spacing left of
                // the member.
                if (t.Count > 0) { t.Add(0); t.Add(yT1); Dimensi(v, t, -y, false, tik); }
                // dimensi garis miring dan fitur: tampak atas di atas, tampak depan di bawah
                double yBatas = yAtas + y;
                // Only when the chain was drawn does yAtas move up to it.
                if (Potong(v, g, miring, lubang, w.Panjang, 0, yT1, yBatas, -2 * y, w.Panjang + 1.8 * y, y, tik))
                    yAtas = yBatas;
                // The front view's feature chain goes one spacing below the lowest row; yRantai
                // moves down only if it was drawn.
                if (Potong(v, gH, miringH, lubang, w.Panjang, yH0, -y, yRantai - y, -1.8 * y, w.Panjang + 1.8 * y, y, tik))
                    yRantai -= y;
            }
            // Overall length chain 0..Panjang, always one spacing below the lowest chain.
            Dimensi(v, x, yRantai - y, true, tik);

            // All plain lines of the view are created in one call; skipped when there are none.
            if (ca.Size > 0) doc.Create.NewDetailCurveArray(v, ca);
            // Title block three spacings above the highest chain: mark, profile and count; size (L
            // x W x T for plates, length plus end description otherwise); holes; then gross and
            // net weight per piece.
            Tulis(v, 0, yAtas + 3 * y,
                m.Mark + "   " + w.Profil + "   " + F("{0} buah", m.Anggota.Count) + "\n" +
                (w.Jenis == "PL" ? F("{0} x {1} x {2} mm", N0(w.Panjang), N0(w.Lebar), N1(w.Tebal))
                                 : F("L = {0} mm", N0(w.Panjang))) +
                (w.Jenis == "PL" ? "" : "   " + F("Ujung: {0}", D(w.Ujung))) +
                "   " + F("Lubang: {0}", D(w.LubangTeks)) + "\n" +
                F("Berat kotor {0} kg/bh, bersih {1} kg/bh", N1(w.BeratKotor), N1(w.BeratBersih)));
            return v;
        }

        /// <summary>Daftar potong sebagai tabel: satu atau beberapa view Drafting, jumlah baris
        /// per view menurut tinggi kertas.</summary>
        public static List<ViewDrafting> Tabel(Document doc, List<BajaMark> marks, double tinggiMm)
        {
            // One drafting view per page of rows.
            var hasil = new List<ViewDrafting>();
            // Rows per page from paper height, at least 5, e.g. 297 mm: (267 / 6) = 44, minus 2 is
            // 42.
            int baris = Math.Max(5, (int)((tinggiMm - 30) / BARIS) - 2);
            // Gross and net totals over all marks, shown only on the last page.
            double semua = marks.Sum(mk => mk.Wakil.BeratKotor * mk.Anggota.Count);
            double semuaBersih = marks.Sum(mk => mk.Wakil.BeratBersih * mk.Anggota.Count);
            // The "mulai == 0" clause makes an empty list still produce one view with the header
            // and a zero total row.
            for (int mulai = 0; mulai < marks.Count || mulai == 0; mulai += baris)
            {
                // Scale 1, so table sizes in mm are paper mm.
                ViewDrafting v = Drafting(doc, L("Steel Cutting List") + " " + (hasil.Count + 1), 1);
                var ca = new CurveArray();
                // Total table width, 336 mm with the widths in LEBAR.
                double lebar = LEBAR.Sum();
                var baris2 = new List<string[]>();
                // Header row, each column key translated.
                baris2.Add(KOLOM.Select(k => L(k)).ToArray());
                // The rows of this page only.
                foreach (BajaMark mk in marks.Skip(mulai).Take(baris))
                {
                    BajaItem w = mk.Wakil;
                    int n = mk.Anggota.Count;
                    // Eleven cells in the order of KOLOM; plates show L x W x T and "-" for the
                    // end, other items show length and end.
                    baris2.Add(new[] {
                        mk.Mark, w.Profil,
                        w.Jenis == "PL" ? N0(w.Panjang) + " x " + N0(w.Lebar) + " x " + N1(w.Tebal) : N0(w.Panjang),
                        n.ToString(_c), w.Jenis == "PL" ? "-" : D(w.Ujung), D(w.LubangTeks),
                        N1(w.BeratKotor), N1(w.BeratKotor * n), N1(w.BeratBersih), N1(w.BeratBersih * n),
                        string.Join(", ", mk.Anggota.Select(q => q.Berkas).Distinct().ToArray()) });
                }
                // Total row is added only when this page reaches the end of the list.
                if (mulai + baris >= marks.Count)
                    baris2.Add(new[] { L("Total"), "", "", marks.Sum(mk => mk.Anggota.Count).ToString(_c),
                                       "", "", "", N1(semua), "", N1(semuaBersih), "" });
                double atas = 0;
                // One horizontal line above each row plus one below the last, rows counted
                // including header and total.
                for (int i = 0; i <= baris2.Count; i++) Garis(v, ca, 0, -i * BARIS, lebar, -i * BARIS);
                double x = 0;
                // Vertical borders at the cumulative column widths: twelve lines for eleven
                // columns.
                for (int j = 0; j <= LEBAR.Length; j++)
                {
                    Garis(v, ca, x, 0, x, -baris2.Count * BARIS);
                    if (j < LEBAR.Length) x += LEBAR[j];
                }
                for (int i = 0; i < baris2.Count; i++)
                {
                    x = 0;
                    for (int j = 0; j < LEBAR.Length; j++)
                    {
                        // Text sits 1 mm in from the cell's top-left corner; empty cells get no
                        // text note.
                        if (!string.IsNullOrEmpty(baris2[i][j])) Tulis(v, x + 1, atas - i * BARIS - 1, baris2[i][j]);
                        x += LEBAR[j];
                    }
                }
                // Title 18 mm above the table; the page number is appended only when the marks
                // need more than one page.
                Tulis(v, 0, BARIS * 3, L("DAFTAR POTONG BAJA (CUTTING LIST)") + (marks.Count > baris ? "  " + (hasil.Count + 1) : ""));

                // Grid lines are created in one call after all text.
                doc.Create.NewDetailCurveArray(v, ca);
                hasil.Add(v);
            }
            return hasil;
        }

        /// <summary>Rencana potong per profil: batang dibagi ke stok standar 6/12 m, pelat ke
        /// lembaran stok. Potongan yang lebih besar dari stok ditandai dan dicatat di log.</summary>
        public static List<ViewDrafting> Rencana(Document doc, List<BajaMark> marks, double kerf,
                                                 double tinggiMm, List<string> log)
        {
            // v, ca and y are shared with the mulaiBlok closure, which replaces them when a new
            // view starts.
            var hasil = new List<ViewDrafting>();
            var ca = new CurveArray();
            ViewDrafting v = null;
            double y = 0;
            // Flushes pending lines into the current view before making the next one, because a
            // CurveArray is drawn into a single view.
            Action mulaiBlok = () =>
            {
                if (v != null && ca.Size > 0) doc.Create.NewDetailCurveArray(v, ca);
                v = Drafting(doc, L("Rencana Potong") + " " + (hasil.Count + 1), 1);
                hasil.Add(v);
                ca = new CurveArray();
                y = 0;
                // header di view baru
                Tulis(v, 0, BARIS * 3, L("RENCANA POTONG BATANG DAN LEMBARAN") + "  " + F("(kerf {0} mm)", N1(kerf)));
            };
            // The first view is opened before any group is drawn.
            mulaiBlok();

            // Batang standar 6/12 m: tiap batang stok digambar selebar 250 mm
            foreach (var grup in marks.Where(m => m.Wakil.Jenis != "PL")
                                      .GroupBy(m => m.Wakil.Profil, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key))
            {
                // pj and nm are parallel: index i is one piece's length and mark, and the indices
                // returned in the plan point into them.
                var pj = new List<double>(); var nm = new List<string>();
                foreach (BajaMark mk in grup) foreach (BajaItem it in mk.Anggota) { pj.Add(it.Panjang); nm.Add(mk.Mark); }
                // Plans each piece on stock bars of 6000 or 12000 mm with the given kerf.
                RencanaPotong rp = BajaHitung.PilihBatang(pj, new double[] { 6000, 12000 }, kerf);
                // Estimated block height: 10 mm heading plus 9 mm per bar, plus one row for the
                // oversize note.
                double bl = 10 + (rp.Batang.Count + (rp.TidakMuat.Count > 0 ? 1 : 0)) * 9;
                // Starts a new view when the block would pass the usable height, but only once
                // something is on this view (y < 0), so a block taller than a page still starts
                // here.
                if (-y + bl > tinggiMm - 30 && y < 0) mulaiBlok();
                // The group heading is kept so it can be repeated on a continuation view.
                string kop = F("{0}: stok {1} mm x {2} batang, sisa {3} mm ({4}%)", grup.Key, N0(rp.Stok), rp.Batang.Count, N0(rp.Sisa), N1(rp.SisaPersen));
                Tulis(v, 0, y, kop); y -= BARIS;
                foreach (StokPakai b in rp.Batang)
                {
                    // Per-bar check, so a long group breaks across views with its heading
                    // repeated.
                    if (-y + 9 > tinggiMm - 30) { mulaiBlok(); Tulis(v, 0, y, kop); y -= BARIS; }
                    // Every stock bar is drawn 250 mm long; e.g. 12000 mm stock gives about
                    // 0.0208, so a 3000 mm piece is 62.5 mm.
                    double skala = 250 / rp.Stok, x = 0;
                    Garis(v, ca, 0, y, 250, y); Garis(v, ca, 0, y - 5, 250, y - 5);
                    Garis(v, ca, 0, y, 0, y - 5); Garis(v, ca, 250, y, 250, y - 5);
                    foreach (int i in b.Isi)
                    {
                        // Moves to the piece's end, draws a divider there (capped at the bar end)
                        // and labels the piece at its start; the kerf is then skipped before the
                        // next piece.
                        x += pj[i] * skala;
                        Garis(v, ca, Math.Min(x, 250), y, Math.Min(x, 250), y - 5);
                        Tulis(v, x - pj[i] * skala + 0.5, y - 0.5, nm[i]);
                        x += kerf * skala;
                    }
                    y -= 9;
                }
                // Pieces that fit no stock are listed on the drawing and also sent to the log.
                if (rp.TidakMuat.Count > 0)
                {
                    string pesan = F("Lebih panjang dari stok 12 m (perlu sambungan): {0}",
                                     string.Join(", ", rp.TidakMuat.Select(i => nm[i] + " " + N0(pj[i])).Distinct().ToArray()));
                    Tulis(v, 0, y, pesan);
                    log.Add("[PERIKSA] " + grup.Key + ": " + pesan);
                    y -= 9;
                }
                y -= 4;
            }

            // Pelat → rencana pemotongan lembaran, ukuran stok dipilih dari 8x4 ft / 20x5 ft
            // (lihat PilihLembaran).
            var stokLbr = new[] { new double[] { 2438, 1219 }, new double[] { 6096, 1524 } };
            // Plates are grouped by profile, case-insensitively, in key order.
            foreach (var gruplbr in marks.Where(m => m.Wakil.Jenis == "PL")
                                         .GroupBy(m => m.Wakil.Profil, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key))
            {
                var pt = new List<double>(); var lb = new List<double>();
                var nm = new List<string>();
                foreach (BajaMark mk in gruplbr) foreach (BajaItem it in mk.Anggota) { pt.Add(it.Panjang); lb.Add(it.Lebar); nm.Add(mk.Mark); }
                // Plans each plate on one of the two sheet sizes in stokLbr.
                RencanaPotong lp = BajaHitung.PilihLembaran(pt, lb, stokLbr, kerf);
                // Stock sheets are drawn 120 mm long; e.g. 2438 x 1219 stock gives a scale near
                // 0.049 and a drawn height near 60 mm.
                double skala = 120.0 / lp.Stok, bl2 = lp.StokLebar * skala;
                // Two sheets per row, so rows are ceil(count / 2), each its drawn height plus 6
                // mm.
                double blok = 10 + Math.Ceiling(lp.Batang.Count / 2.0) * (bl2 + 6);
                if (-y + blok > tinggiMm - 30 && y < 0) mulaiBlok();
                string kop = F("{0}: lembaran {1} x {2} mm x {3}, sisa {4} m2 ({5}%)",
                               gruplbr.Key, N0(lp.Stok), N0(lp.StokLebar), lp.Batang.Count, N1(lp.Sisa / 1e6), N1(lp.SisaPersen));
                Tulis(v, 0, y, kop); y -= BARIS;
                for (int i = 0; i < lp.Batang.Count; i++)
                {
                    // Page break is checked only at the start of a row, so a pair of sheets never
                    // splits.
                    if (i % 2 == 0 && -y + bl2 + 6 > tinggiMm - 30) { mulaiBlok(); Tulis(v, 0, y, kop); y -= BARIS; }
                    // Left sheet at x 0, right at 130 (10 mm gap); both share the same top y.
                    double x0 = (i % 2) * 130, y0 = y - bl2;
                    StokPakai sel = lp.Batang[i];
                    Garis(v, ca, x0, y0, x0 + 120, y0);
                    Garis(v, ca, x0, y0 + bl2, x0 + 120, y0 + bl2);
                    Garis(v, ca, x0, y0, x0, y0 + bl2);
                    Garis(v, ca, x0 + 120, y0, x0 + 120, y0 + bl2);
                    for (int j = 0; j < sel.Isi.Count; j++)
                    {
                        // Each placement holds x, y, length and width in stock mm, scaled to the
                        // drawn sheet.
                        double[] lt = sel.Letak[j];
                        double a0 = x0 + lt[0] * skala, b0 = y0 + lt[1] * skala, a1 = a0 + lt[2] * skala, b1 = b0 + lt[3] * skala;
                        Garis(v, ca, a0, b0, a1, b0); Garis(v, ca, a0, b1, a1, b1);
                        Garis(v, ca, a0, b0, a0, b1); Garis(v, ca, a1, b0, a1, b1);
                        Tulis(v, a0 + 0.3, b1 - 0.3, nm[sel.Isi[j]]);
                    }
                    // y moves down only after the right sheet of a row or after the last sheet.
                    if (i % 2 == 1 || i == lp.Batang.Count - 1) y = y0 - 6;
                }
                // Plates too big for any stock sheet are noted on the drawing and in the log.
                if (lp.TidakMuat.Count > 0)
                {
                    string pesan = F("Lebih besar dari lembaran stok: {0}",
                                     string.Join(", ", lp.TidakMuat.Select(i => nm[i]).Distinct().ToArray()));
                    Tulis(v, 0, y, pesan);
                    log.Add("[PERIKSA] " + gruplbr.Key + ": " + pesan);
                    y -= 9;
                }
                y -= 4;
            }
            // Lines still pending for the last view are created here.
            if (ca.Size > 0) doc.Create.NewDetailCurveArray(v, ca);
            return hasil;
        }

        // ---------------------------------------------------------------- sheet

        /// <summary>View di-shelf ke sheet: view yang masih muat ditaruh di sisa area sheet
        /// yang sama, sheet baru bila tidak.
        /// Kembali: daftar sheet.</summary>
        public static List<ViewSheet> Susun(Document doc, ElementId kop, List<View> views, double[] frame,
                                            string awalanNo, List<string> log)
        {
            // Sheets are filled row by row (shelf packing); each sheet's drawable area comes from
            // the title block outline and the frame fractions.
            var hasil = new List<ViewSheet>();
            // Sheet numbers already in the document, so new numbers never clash with them.
            var pakai = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber));
            ViewSheet sh = null;
            // Current sheet area and cursor: x moves right along a row, y is the row top,
            // tinggiBaris the tallest view in the row.
            double left = 0, right = 0, top = 0, bottom = 0, x = 0, y = 0, tinggiBaris = 0;
            int nomor = 0;
            foreach (View v in views)
            {
                // View outline in sheet feet.
                BoundingBoxUV kot = v.Outline;
                double tv = kot.Max.V - kot.Min.V;
                double lv = kot.Max.U - kot.Min.U + Pad;       // lebar + jarak 8 mm
                double sisiAtas = tv + Pad + Ramping;          // tinggi + jarak 8 mm + 20 mm
                // Offset from the row top to the viewport centre.
                double dy = -Pad / 2 - tv / 2;                 // pusat viewport

                bool baru = sh == null;
                // Wraps to a new row when the view would pass the right edge.
                if (!baru && x + lv > right + 1e-6) { y -= tinggiBaris; x = left; tinggiBaris = 0; }
                // Needs a new sheet when the view falls below the bottom, but not while still in
                // the sheet's first row, so an oversized view is placed at the top rather than
                // looping.
                if (!baru && y - sisiAtas < bottom - 1e-6 && y < top - 1e-6) baru = true; // cukup sekali turun
                if (baru)
                {
                    // Each sheet is made in its own transaction, named by the number prefix.
                    Babak(awalanNo);
                    sh = ViewSheet.Create(doc, kop);
                    // Numbers are two-digit and skip used ones, e.g. prefix "S-" with "S-01" taken
                    // gives "S-02"; nomor carries over between sheets.
                    do { nomor = nomor + 1; } while (pakai.Contains(awalanNo + nomor.ToString("00")));
                    string no = awalanNo + nomor.ToString("00");
                    pakai.Add(no);
                    sh.SheetNumber = no;
                    sh.Name = L("Steel Cutting List");
                    // The sheet's outline is read right after, which needs the regenerated title
                    // block.
                    doc.Regenerate(); // sinkronkan ukuran sheet sebelum mengukur area gambarnya
                    BoundingBoxUV ob = sh.Outline;
                    double sw = ob.Max.U - ob.Min.U, sh2 = ob.Max.V - ob.Min.V;
                    double pin = 5 / FT;
                    // frame holds the left, right, top and bottom margins as fractions of the
                    // sheet size; 5 mm more is taken inside on each side.
                    left = ob.Min.U + sw * frame[0] + pin; right = ob.Max.U - sw * frame[1] - pin;
                    top = ob.Max.V - sh2 * frame[2] - pin; bottom = ob.Min.V + sh2 * frame[3] + pin;
                    x = left; y = top; tinggiBaris = 0;
                    hasil.Add(sh);
                    // Oversized views are still placed, with a note in the log.
                    if (lv > right - left || sisiAtas > top - bottom)
                        log.Add("[PERIKSA] " + F("View '{0}' lebih besar dari area sheet {1}; ditaruh apa adanya.", v.Name, no));
                }
                // Viewport centred on the middle of the view's slot.
                Viewport vp = Viewport.Create(doc, sh.Id, v.Id, new XYZ(x + lv / 2, y + dy, 0));
                try // pusat gambar (tabel) tepat di tengah lebar viewport
                {
                    Outline ko = vp.GetBoxOutline();
                    XYZ cen = (ko.MinimumPoint + ko.MaximumPoint) / 2;
                    // Moves the box so its outline's midpoint lands exactly on the slot centre; if
                    // the viewport refuses, the first placement stays.
                    vp.SetBoxCenter(vp.GetBoxCenter() + new XYZ(x + lv / 2 - cen.X, y + dy - cen.Y, 0));
                }
                catch { }
                // Advances along the row and keeps the row height as its tallest view.
                x += lv;
                tinggiBaris = Math.Max(tinggiBaris, sisiAtas);
            }
            return hasil;
        }

        /// <summary>Buang peringatan secara diam-diam, agar transaksi tidak mandek menunggu dialog
        /// (tumpang-tindih dimensi dll.). Gambar tetap jadi.</summary>
        internal sealed class Senyap : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes only warnings; errors are left for Revit to handle, and processing
            /// continues.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>Siapkan pembuatan gambar untuk satu dokumen: bahasa dan format angka, tipe
        /// teks bawaan, tipe dimensi sudut, serta nama view yang sudah ada.</summary>
        public static void Mulai(Document doc, int bahasa)
        {
            // Shared state for every later call; must run before any view is drawn.
            _doc = doc; _b = bahasa;
            _c = new CultureInfo(bahasa == 0 ? "id-ID" : "en-GB");
            _teks = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            // First angular dimension type with a name, or null if none exists.
            _sudut = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(t => t.StyleType == DimensionStyleType.Angular && !string.IsNullOrEmpty(t.Name));
            // nama baru bentrok kalau namanya sudah ada — view templat juga bernama
            _nama = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(x => x.Name));
        }

        /// <summary>
        /// Names of existing views plus those created in this run; Mulai replaces it with the
        /// document's names.
        /// </summary>
        static HashSet<string> _nama = new HashSet<string>();
        /// <summary>
        /// Table header keys, translated through L when drawn.
        /// </summary>
        static readonly string[] KOLOM = { "Mark", "Profil", "Panjang / ukuran (mm)", "Jml", "Ujung", "Lubang",
                                           "Kotor kg/bh", "Kotor kg", "Bersih kg/bh", "Bersih kg", "Berkas" };
        /// <summary>
        /// Column widths in mm, one per KOLOM entry in the same order (eleven each, 336 mm in
        /// total).
        /// </summary>
        static readonly double[] LEBAR = { 16, 42, 44, 12, 30, 34, 22, 22, 22, 22, 70 };
    }
}
