/*
 * Computes upright-grid geometry: a signed angle between a direction projected onto a plane and a
 * reference axis built from that plane's normal, axes rotated about Z, and a Newell polygon
 * normal. Stepping, plan direction and axis pairing are not computed here; they are sent through
 * Akun.Hitung under "grid-rencana" with an "action" key and a 60000 timeout. Replies are
 * shape-checked, and a mismatch throws the HitungGagal built by Jawaban.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rennovel
{
    /// <summary>
    /// Perhitungan geometri grid tegak: sudut antar arah, sumbu putar,
    /// normal Newell, serta permintaan hitung grid ke server.
    /// </summary>
    public static class GridTegak
    {
        /// <summary>Toleransi sudut, dalam derajat.</summary>
        public const double TOL = 0.5;

        /// <summary>Faktor respons terhadap sudut meleset.</summary>
        public const double RESPONS = 0.05;

        /// <summary>
        /// Besaran sudut bertanda, dalam derajat (0 sampai 90).
        /// </summary>
        public static double Sudut(double[] d, double[] n, double[] e)
        {
            // The signed result lies in (-90, 90], so this lies in [0, 90]; a NaN from degenerate
            // input passes through Abs unchanged.
            return Math.Abs(SudutBertanda(d, n, e));
        }

        /// <summary>
        /// Sudut bertanda, dalam derajat (-90 sampai 90), antara proyeksi d
        /// pada bidang bernormal n dan arah silang n dengan e. Menghasilkan
        /// NaN bila masukan merosot.
        /// </summary>
        public static double SudutBertanda(double[] d, double[] n, double[] e)
        {
            double panjangN = Math.Sqrt(
                n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            double panjangE = Math.Sqrt(
                e[0] * e[0] + e[1] * e[1] + e[2] * e[2]);
            // The negated comparisons make a NaN length return NaN too, which a plain less-than
            // test would let through.
            if (!(panjangN > 1e-12) || !(panjangE > 1e-12))
            {
                return double.NaN;
            }

            double nx = n[0] / panjangN;
            double ny = n[1] / panjangN;
            double nz = n[2] / panjangN;
            // Flipping n so that its largest-magnitude component is positive makes n and -n give
            // the same angle. For example, n=(0,0,-2) becomes (0,0,1).
            double mayor = Math.Abs(nx) >= Math.Abs(ny)
                && Math.Abs(nx) >= Math.Abs(nz)
                ? nx
                : Math.Abs(ny) >= Math.Abs(nz)
                    ? ny
                    : nz;
            if (mayor < 0.0)
            {
                nx = -nx;
                ny = -ny;
                nz = -nz;
            }

            double ex = e[0] / panjangE;
            double ey = e[1] / panjangE;
            double ez = e[2] / panjangE;
            double rx = ny * ez - nz * ey;
            double ry = nz * ex - nx * ez;
            double rz = nx * ey - ny * ex;
            // r = n × e is the zero-angle reference lying in the plane.
            double panjangRef = Math.Sqrt(
                rx * rx
                + ry * ry
                + rz * rz);
            // |r| is the sine of the angle between the unit vectors n and e. Below 0.1 (about
            // 5.7°), e is too close to n to give a stable reference.
            if (panjangRef < 0.1)
            {
                return double.NaN;
            }

            // Removes the component of d along n. d is not normalised, so its length only scales
            // p.
            double dotDN = d[0] * nx + d[1] * ny + d[2] * nz;
            double px = d[0] - dotDN * nx;
            double py = d[1] - dotDN * ny;
            double pz = d[2] - dotDN * nz;
            double panjangProj = Math.Sqrt(px * px + py * py + pz * pz);
            // A d parallel to n projects to almost nothing, so there is no direction to measure.
            if (!(panjangProj > 1e-12))
            {
                return double.NaN;
            }

            // The triple product (r × p)·n equals |r||p|·sinθ, with the sign taken about the
            // corrected n.
            double sinBagian = (ry * pz - rz * py) * nx
                + (rz * px - rx * pz) * ny
                + (rx * py - ry * px) * nz;
            double cosBagian = (rx * px + ry * py + rz * pz)
                / (panjangRef * panjangProj);
            double sudut = Math.Atan2(sinBagian / (panjangRef * panjangProj), cosBagian)
                * 180.0 / Math.PI;
            // Atan2 gives (-180, 180]; folding by 180 treats opposite directions as one line. For
            // example, 135 becomes -45, -135 becomes 45 and -90 becomes 90.
            if (sudut > 90.0)
            {
                sudut -= 180.0;
            }

            if (sudut <= -90.0)
            {
                sudut += 180.0;
            }

            return sudut;
        }

        /// <summary>
        /// Meminta satu langkah perhitungan grid ke server.
        /// </summary>
        public static double[] Langkah(double[] r, double[][] J)
        {
            // The reply must be a list of exactly two doubles, or JawabAngka throws.
            return JawabAngka(Akun.Hitung("grid-rencana", new Dictionary<string, object>
            {
                { "action", "step" }, { "r", r }, { "j", J },
            }, 60000), 2);
        }

        /// <summary>
        /// Meminta arah grid denah ke server berdasarkan daftar normal.
        /// </summary>
        public static double ArahDenah(IList<double[]> normal)
        {
            object hasil = Akun.Hitung("grid-rencana", new Dictionary<string, object>
            {
                { "action", "direction" }, { "normals", normal },
            }, 60000);
            // Any reply that is not a boxed double, including null or an integer, is rejected.
            if (!(hasil is double))
            {
                throw Jawaban();
            }

            return (double)hasil;
        }

        /// <summary>
        /// Tiga sumbu yang diputar sebesar arah (derajat) terhadap sumbu Z:
        /// (cos,sin,0), (-sin,cos,0) dan (0,0,1).
        /// </summary>
        public static double[][] Sumbu(double arah)
        {
            // Degrees to radians. With arah=90 the axes become (0,1,0), (-1,0,0) and (0,0,1).
            double n = arah * Math.PI / 180.0;
            double cos = Math.Cos(n);
            double sin = Math.Sin(n);
            return new[]
            {
                new[] { cos, sin, 0.0 },
                new[] { -sin, cos, 0.0 },
                new[] { 0.0, 0.0, 1.0 },
            };
        }

        /// <summary>
        /// Meminta pasangan indeks [i,j] sumbu ke server.
        /// </summary>
        public static int[] Pasangkan(double[] su, double[] sv)
        {
            // Non-finite components are sent as null; the two returned doubles are cast to int,
            // which truncates toward zero.
            double[] hasil = JawabAngka(Akun.Hitung("grid-rencana", new Dictionary<string, object>
            {
                { "action", "pair" }, { "u", KirimAngka(su) }, { "v", KirimAngka(sv) },
            }, 60000), 2);
            return new[] { (int)hasil[0], (int)hasil[1] };
        }

        private static double[] JawabAngka(object hasil, int n)
        {
            // A reply of any other type becomes null here and is rejected with a count or type
            // mismatch.
            List<object> objek = hasil as List<object>;
            if (objek == null
                || objek.Count != n
                || objek.Any(x => !(x is double)))
            {
                throw Jawaban();
            }

            return objek.Select(x => (double)x).ToArray();
        }

        private static object[] KirimAngka(double[] a)
        {
            // NaN and infinities become null entries, and finite values are kept in the same
            // order.
            return a.Select(x => double.IsNaN(x) || double.IsInfinity(x) ? null : (object)x).ToArray();
        }

        private static HitungGagal Jawaban()
        {
            return new HitungGagal(
                Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }

        /// <summary>
        /// Normal poligon menurut metode Newell (tidak dinormalisasi).
        /// </summary>
        public static double[] Newell(IList<double[]> p)
        {
            double nx = 0.0;
            double ny = 0.0;
            double nz = 0.0;
            // The modulo closes the polygon with the last-to-first edge, and an empty list yields
            // (0,0,0). For the triangle (0,0,0), (1,0,0), (0,1,0), nz sums 0+1+0=1: twice the
            // area, pointing +Z for this counter-clockwise order.
            for (int i = 0; i < p.Count; i++)
            {
                double[] s = p[i];
                double[] t = p[(i + 1) % p.Count];
                double dz = s[2] - t[2];
                double sz = s[2] + t[2];
                nx += (s[1] - t[1]) * (sz);
                ny += dz * (s[0] + t[0]);
                nz += (s[0] - t[0]) * (s[1] + t[1]);
            }
            return new[] { nx, ny, nz };
        }
    }
}
