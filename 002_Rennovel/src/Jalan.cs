/*
 * Turns a set of Revit curves into one flat road centreline and provides geometry helpers built on
 * it, with all distances in feet. Rantai flattens every curve to z = 0 and chains the pieces end
 * to end. It returns null with a reason when there are no curves or when the chain is broken.
 * Kumulatif gives the chainage of each vertex, and Proyeksi needs that array to line up with the
 * same point list. Sampel densifies the line, Kiri and Geser offset it sideways, Z interpolates
 * level along the chainage, and Mode compares that level with the site.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel
{
    /// Geometri dan logik jalan rekaan.
    internal static class Jalan
    {
        public const double TALI_FT   = 1.6404199475065615; // 0.5 m
        public const double SAMPEL_FT = 6.561679790026246;  // 2 m
        public const double RATA_FT   = 0.16404199475065617; // 50 mm
        public const double TEBING_FT = 0.16404199475065617; // 50 mm

        /// Sambung kurva ikut hujung; putus satu pun ⇒ null.
        public static List<XYZ> Rantai(List<Curve> kurva, double tol, out string sebab)
        {
            sebab = null;
            var baris = new List<List<XYZ>>();
            foreach (var k in kurva)
            {
                var bt = new List<XYZ>();
                if (k is Line)
                {
                    bt.Add(Datar(k.GetEndPoint(0)));
                    bt.Add(Datar(k.GetEndPoint(1)));
                }
                else
                {
                    // Non-line curves are split into ceil(length / TALI_FT) chords, at least 2,
                    // over the normalized parameter; for example a 4 ft arc gives ceil(2.44) = 3
                    // chords, so 4 points.
                    int n = Math.Max(2, (int)Math.Ceiling(k.Length / TALI_FT));
                    for (int i = 0; i <= n; i++) bt.Add(Datar(k.Evaluate((double)i / n, true)));
                }
                baris.Add(bt);
            }
            if (baris.Count == 0) { sebab = "kosong"; return null; }

            // Each pass tries every remaining piece against the chain's tail and then its head, in
            // both directions, within tol. Skip(1) and Take(Count - 1) drop the shared joint point
            // so it is not duplicated. A pass with no match returns "putus".
            var rantai = new List<XYZ>(baris[0]);
            baris.RemoveAt(0);
            while (baris.Count > 0)
            {
                bool cantum = false;
                for (int i = 0; i < baris.Count && !cantum; i++)
                {
                    var bt = baris[i];
                    var mula = bt[0]; var akhir = bt[bt.Count - 1];
                    if (Dekat(rantai[rantai.Count - 1], mula, tol)) { rantai.AddRange(bt.Skip(1)); cantum = true; }
                    else if (Dekat(rantai[rantai.Count - 1], akhir, tol))
                    { var t = new List<XYZ>(bt); t.Reverse(); rantai.AddRange(t.Skip(1)); cantum = true; }
                    else if (Dekat(rantai[0], akhir, tol)) { rantai.InsertRange(0, bt.Take(bt.Count - 1)); cantum = true; }
                    else if (Dekat(rantai[0], mula, tol))
                    { var t = new List<XYZ>(bt); t.Reverse(); rantai.InsertRange(0, t.Take(t.Count - 1)); cantum = true; }
                    // Removing at i is harmless because cantum ends the for loop; the while loop
                    // then rescans from index 0.
                    if (cantum) baris.RemoveAt(i);
                }
                if (!cantum) { sebab = "putus"; return null; }
            }
            return rantai;
        }

        static XYZ Datar(XYZ p) { return new XYZ(p.X, p.Y, 0); }

        static bool Dekat(XYZ a, XYZ b, double tol) { return a.DistanceTo(b) <= tol; }

        /// Panjang gentian kumulatif bagi setiap verteks (ft).
        public static double[] Kumulatif(List<XYZ> p)
        {
            var s = new double[p.Count];
            // s[0] stays 0; for points (0,0), (3,4), (3,10) the result is 0, 5, 11.
            for (int i = 1; i < p.Count; i++) s[i] = s[i - 1] + p[i].DistanceTo(p[i - 1]);
            return s;
        }

        /// Sampel jalan pada selang tetap. Verteks asal sentiasa ada.
        public static List<XYZ> Sampel(List<XYZ> p, double jarak)
        {
            var o = new List<XYZ>();
            o.Add(p[0]);
            for (int i = 1; i < p.Count; i++)
            {
                // Each segment is cut into ceil(length / jarak) equal parts, at least 1, so
                // spacing never exceeds jarak and the original vertices are kept; a 5 ft segment
                // at 2 ft spacing gives 3 steps of about 1.67 ft.
                int bil = Math.Max(1, (int)Math.Ceiling(p[i].DistanceTo(p[i - 1]) / jarak));
                for (int j = 1; j <= bil; j++) o.Add(p[i - 1] + (p[i] - p[i - 1]) * ((double)j / bil));
            }
            return o;
        }

        /// Arah normal kiri di verteks i. Verteks bucu guna normal bisektor
        /// dibahagi kosinus sudutnya dengan normal segmen masuk.
        public static XYZ Kiri(List<XYZ> p, int i)
        {
            XYZ t;
            if (i == 0) t = (p[1] - p[0]).Normalize();
            else if (i == p.Count - 1) t = (p[i] - p[i - 1]).Normalize();
            else
            {
                var tA = (p[i] - p[i - 1]).Normalize();
                var tB = (p[i + 1] - p[i]).Normalize();
                t = tA + tB;
                // A full reversal makes the two tangents cancel, so the incoming tangent is used
                // instead.
                if (t.GetLength() < 1e-9) t = tA; // 180°: selari
                t = t.Normalize();
                // Normal bisektor dibahagi kosinus, dengan had bawah cos 0.33.
                var norKeluar = new XYZ(-tA.Y, tA.X, 0);
                var norBisek = new XYZ(-t.Y, t.X, 0);
                // Dividing by the cosine keeps offsets parallel to both segments, like a mitre. At
                // a 90° turn cos is about 0.707, giving length 1.414. The 0.33 floor caps sharp
                // turns at about 3.03.
                double cos = Math.Max(0.33, norBisek.DotProduct(norKeluar));
                return norBisek / cos;
            }
            // End vertices use the plain unit left normal (-y, x) of their single segment.
            return new XYZ(-t.Y, t.X, 0);
        }

        /// Garis terlaras pada jarak d (kiri +) dari jalan.
        public static List<XYZ> Geser(List<XYZ> p, double d)
        {
            var o = new List<XYZ>(p.Count);
            // A negative d offsets to the right.
            for (int i = 0; i < p.Count; i++) o.Add(p[i] + Kiri(p, i) * d);
            return o;
        }

        /// Aras jalan di stesen s, interpolasi linear antara z0 dan z1.
        public static double Z(double s, double L, double z0, double z1)
        {
            if (L < 1e-9) return z0;
            // Stations beyond either end hold the end level; for s = 25, L = 100, z0 = 10 and z1 =
            // 14 the result is 11.
            double t = Math.Max(0, Math.Min(1, s / L));
            return z0 + (z1 - z0) * t;
        }

        /// Mod tebing: 1 jalan di atas tapak, -1 di bawah tapak, 0 rata atau tiada aras tapak.
        public static int Mode(double zJalan, double? zSite)
        {
            if (zSite == null) return 0;
            double beza = zJalan - zSite.Value;
            // A difference within ±50 mm counts as level.
            if (beza > TEBING_FT) return 1;
            if (beza < -TEBING_FT) return -1;
            return 0;
        }

        /// Jarak proyeksi ortogon titik ke poligon. Pulangkan: jarak ft, s (ft gentian), sisi
        public static double Proyeksi(List<XYZ> p, double[] s, XYZ q, out double sq, out int sisi)
        {
            // With fewer than two points this returns double.MaxValue, sq 0 and sisi 1.
            double best = double.MaxValue; sq = 0; sisi = 1;
            var Q = new XYZ(q.X, q.Y, 0);
            for (int i = 1; i < p.Count; i++)
            {
                var a = p[i - 1]; var ab = p[i] - a;
                double dd = ab.DotProduct(ab);
                // The foot parameter is clamped to [0,1] so it stays on the segment, and a
                // zero-length segment uses its start point.
                double t = dd < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (Q - a).DotProduct(ab) / dd));
                var r = a + ab * t;
                double d = r.DistanceTo(Q);
                // Strict < keeps the earlier segment on ties.
                if (d < best)
                {
                    best = d;
                    sq = s[i - 1] + Math.Sqrt(dd) * t;
                    double kr = ab.X * (Q.Y - a.Y) - ab.Y * (Q.X - a.X);
                    // A positive 2D cross product means the point is on the left; a point exactly
                    // on the line also counts as left.
                    sisi = kr >= 0 ? 1 : -1;
                }
            }
            return best;
        }
    }
}
