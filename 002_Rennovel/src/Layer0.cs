/*
 * Writes geometry as plain DXF release 12 text, where every value is a group-code line followed by
 * a value line, each ended with CRLF. Callers wrap entity writes between Awal and Akhir, and block
 * definitions between AwalBlok and TutupBagian, with each block opened by Blok and closed by
 * AkhirBlok; Sisip then places a block by name. Every drawing method here goes through Mula, so
 * entities land on layer 0 with colour taken from the layer. Jala relies on Tepi to hide edges
 * between nearly coplanar triangles, and Rata flattens bulged outlines into point lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace Rennovel
{
    /// Tulis DXF 12 murni.
    internal static class Layer0
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so a comma-decimal locale cannot
        /// write "1,5" into a group value.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Cosine of about one degree; used as batas, it hides shared edges whose face normals
        /// differ by less than roughly a degree.
        /// </summary>
        public const double SEBIDANG = 0.99985;

        internal sealed class Hitung
        {
            public int Garis, Busur, Poli, Muka, Lewat, Blok;
            public string Awalan = "L0_";

            /// <summary>
            /// Each counter is cast to long before adding, so four large int counters cannot
            /// overflow the sum; Lewat and Blok are not counted.
            /// </summary>
            public long Jumlah { get { return (long)Garis + Busur + Poli + Muka; } }
        }

        /// Nama berkas selamat: aksara terlarang jadi '_', sambungan .dwg/.dxf dibuang.
        public static string NamaBerkas(string nama)
        {
            string s = nama ?? "";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // Only one trailing extension is removed, case-insensitively: "Plan.DWG" gives "Plan",
            // while "a.dxf.dwg" gives "a.dxf".
            if (s.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 4);
            // An empty result, such as from null input or from ".dxf" alone, falls back to "dwg".
            return s.Length == 0 ? "dwg" : s;
        }

        /// <summary>
        /// Akhir closes this section and also writes EOF, so it must be the last write.
        /// </summary>
        public static void Awal(TextWriter w) { w.Write("0\r\nSECTION\r\n2\r\nENTITIES\r\n"); }
        public static void Akhir(TextWriter w) { w.Write("0\r\nENDSEC\r\n0\r\nEOF\r\n"); }

        /// Blok — lukis sekali, sisip berkali.
        public static void AwalBlok(TextWriter w) { w.Write("0\r\nSECTION\r\n2\r\nBLOCKS\r\n"); }
        /// <summary>
        /// Closes the BLOCKS section after the last AkhirBlok, so Awal can then open the entities.
        /// </summary>
        public static void TutupBagian(TextWriter w) { w.Write("0\r\nENDSEC\r\n"); }
        public static void Blok(TextWriter w, string nama)
        {
            // The base point is the origin and flag 70 is 0; everything written before AkhirBlok
            // belongs to this block.
            Mula(w, "BLOCK"); S(w, 2, nama); I(w, 70, 0); T(w, 10, 0, 0, 0); S(w, 3, nama);
        }
        public static void AkhirBlok(TextWriter w) { Mula(w, "ENDBLK"); }
        public static void Sisip(TextWriter w, string nama)
        {
            // No scale or rotation groups are written, so the DXF defaults of 1 and 0 apply and
            // block geometry lands where it was drawn.
            Mula(w, "INSERT"); S(w, 2, nama); T(w, 10, 0, 0, 0);
        }
        private static void Mula(TextWriter w, string jenis) { Kepala(w, jenis, "0", 256); }
        internal static void Kepala(TextWriter w, string jenis, string lapis, int aci)
        {
            w.Write("0\r\n"); w.Write(jenis);
            w.Write("\r\n8\r\n"); w.Write(lapis); w.Write("\r\n");
            // Group 62 is written only for an explicit colour, for example 1 writes "62\r\n1\r\n".
            if (aci != 256) I(w, 62, aci); // 256 = ikut lapis — tak ditulis, berkas lebih kecil
        }
        /// <summary>
        /// v is written verbatim, so it must hold no line break; TeksDxf strips CR and LF along
        /// with the other control characters.
        /// </summary>
        internal static void S(TextWriter w, int kode, string v) { w.Write(kode.ToString(IC)); w.Write("\r\n"); w.Write(v); w.Write("\r\n"); }
        /// <summary>
        /// The "R" format round-trips, so a reader parses back exactly the same double.
        /// </summary>
        internal static void A(TextWriter w, int kode, double v) { w.Write(kode.ToString(IC)); w.Write("\r\n"); w.Write(v.ToString("R", IC)); w.Write("\r\n"); }
        internal static void T(TextWriter w, int kode, double x, double y, double z)
        {
            // DXF puts Y and Z at code+10 and code+20, for example 10/20/30 for the first point
            // and 11/21/31 for the second.
            A(w, kode, x); A(w, kode + 10, y); A(w, kode + 20, z);
        }
        internal static void I(TextWriter w, int kode, int v) { w.Write(kode.ToString(IC)); w.Write("\r\n"); w.Write(v.ToString(IC)); w.Write("\r\n"); }

        public static void Garis(TextWriter w, double x1, double y1, double z1, double x2, double y2, double z2)
        {
            Mula(w, "LINE"); T(w, 10, x1, y1, z1); T(w, 11, x2, y2, z2);
        }
        public static void Lingkaran(TextWriter w, double cx, double cy, double cz, double r)
        {
            Mula(w, "CIRCLE"); T(w, 10, cx, cy, cz); A(w, 40, r);
        }
        public static void Busur(TextWriter w, double cx, double cy, double cz, double r, double a0, double a1)
        {
            // DXF gives arc angles in degrees, running counterclockwise from a0 to a1.
            Mula(w, "ARC"); T(w, 10, cx, cy, cz); A(w, 40, r); A(w, 50, a0); A(w, 51, a1);
        }
        /// Poligaris 3D (bendera 70 = 8).
        public static void Poli(TextWriter w, double[] xyz)
        {
            // Group 66 = 1 announces the VERTEX entities that follow, and the origin point is a
            // placeholder; flag 8 makes the polyline 3D, and that is why each vertex carries flag
            // 32.
            Mula(w, "POLYLINE"); I(w, 66, 1); T(w, 10, 0, 0, 0); I(w, 70, 8);
            // One or two values left over beyond a multiple of three are ignored.
            for (int i = 0; i + 2 < xyz.Length; i += 3) { Mula(w, "VERTEX"); T(w, 10, xyz[i], xyz[i + 1], xyz[i + 2]); I(w, 70, 32); }
            Mula(w, "SEQEND");
        }
        /// <summary>
        /// Jala segi tiga sebagai 3DFACE; tepi antara muka yang hampir sebidang disembunyikan.
        /// </summary>
        public static int Jala(TextWriter w, double[] xyz, int[] tri, double batas)
        {
            int[] ujung = Tepi(xyz, tri, batas);
            for (int i = 0; i < ujung.Length; i++)
            {
                // tri holds three vertex indices per triangle, and each index is scaled by 3 to
                // reach its x, y, z in xyz.
                int a = tri[3 * i] * 3, b = tri[3 * i + 1] * 3, c = tri[3 * i + 2] * 3;
                Mula(w, "3DFACE");
                T(w, 10, xyz[a], xyz[a + 1], xyz[a + 2]);
                T(w, 11, xyz[b], xyz[b + 1], xyz[b + 2]);
                T(w, 12, xyz[c], xyz[c + 1], xyz[c + 2]);
                T(w, 13, xyz[c], xyz[c + 1], xyz[c + 2]); // segi tiga — bucu ke-4 sama dengan bucu ke-3
                I(w, 70, ujung[i]);
            }
            return ujung.Length;
        }

        /// <summary>
        /// Bendera tepi tak kelihatan bagi setiap segi tiga: tepi yang dikongsi dua muka dengan
        /// hasil darab titik normal melebihi batas disembunyikan; tepi ke-3 yang merosot sentiasa tersembunyi.
        /// </summary>
        public static int[] Tepi(double[] xyz, int[] tri, double batas)
        {
            // Integer division drops a trailing partial triangle from tri.
            int n = tri.Length / 3;
            double[] nor = new double[n * 3];
            for (int i = 0; i < n; i++)
            {
                int a = tri[3 * i] * 3, b = tri[3 * i + 1] * 3, c = tri[3 * i + 2] * 3;
                double ux = xyz[b] - xyz[a], uy = xyz[b + 1] - xyz[a + 1], uz = xyz[b + 2] - xyz[a + 2];
                double vx = xyz[c] - xyz[a], vy = xyz[c + 1] - xyz[a + 1], vz = xyz[c + 2] - xyz[a + 2];
                // This is the cross product (b−a)×(c−a), so the normal follows the winding:
                // coplanar faces with opposite winding give a dot near −1 and keep their shared
                // edge visible.
                double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
                double d = Math.Sqrt(cx * cx + cy * cy + cz * cz);
                // A zero-area triangle keeps a zero normal, so its dot is 0 and its shared edges
                // stay visible whenever batas is at least 0.
                if (d > 0) { nor[3 * i] = cx / d; nor[3 * i + 1] = cy / d; nor[3 * i + 2] = cz / d; }
            }
            var tepi = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int u = tri[3 * i + k], v2 = tri[3 * i + (k + 1) % 3];
                    // The smaller index goes in the high 32 bits, so edges (5,2) and (2,5) share
                    // one key; each entry i*3+k records the triangle and which of its edges it is.
                    long kunci = ((long)Math.Min(u, v2) << 32) | (uint)Math.Max(u, v2);
                    List<int> senarai;
                    if (!tepi.TryGetValue(kunci, out senarai)) { senarai = new List<int>(2); tepi[kunci] = senarai; }
                    senarai.Add(i * 3 + k);
                }
            }
            // bit tak kelihatan bagi tepi 1, 2 dan 4
            int[] puncak = { 1, 2, 8 };
            var ujung = new int[n];
            for (int u = 0; u < n; u++) ujung[u] = 4; // tepi ke-3 merosot (bucu 3 = bucu 4)
            foreach (var pasangan in tepi.Values)
            {
                // Only edges used by exactly two triangles can be hidden; boundary edges and edges
                // shared by three or more stay visible.
                if (pasangan.Count != 2) continue;
                int a = pasangan[0] / 3, b = pasangan[1] / 3;
                double dot = nor[3 * a] * nor[3 * b] + nor[3 * a + 1] * nor[3 * b + 1] + nor[3 * a + 2] * nor[3 * b + 2];
                // The negated test also hides the edge on a NaN dot. For example, two flat
                // triangles give dot 1 > 0.99985, so both gain a bit; edge k=2 maps to bit 8
                // because 3DFACE edge 4 runs from corner 4, a copy of corner 3, back to corner 1.
                if (!(dot <= batas))
                {
                    ujung[a] |= puncak[pasangan[0] % 3];
                    ujung[b] |= puncak[pasangan[1] % 3];
                }
            }
            return ujung;
        }

        /// <summary>
        /// Nama lapisan DXF — paling banyak 31 aksara; hanya huruf/angka ASCII, $, - dan _,
        /// yang lain jadi '_'.
        /// </summary>
        public static string NamaLapis(string s)
        {
            var bina = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // The c < 128 check limits IsLetterOrDigit to ASCII; each UTF-16 unit is replaced
                // on its own, so "Wall 1/2" gives "Wall_1_2" and a surrogate pair gives "__".
                bina.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '$' || c == '-' || c == '_') ? c : '_');
            }
            string hasil = bina.ToString();
            // Truncation happens after replacement, so the 31 is counted in output characters.
            if (hasil.Length > 31) hasil = hasil.Substring(0, 31);
            return hasil.Length == 0 ? "0" : hasil;
        }

        /// <summary>
        /// Teks DXF: aksara kawalan dibuang, aksara bukan ASCII ditulis sebagai \U+HHHH,
        /// aksara pengganti dibuang.
        /// </summary>
        public static string TeksDxf(string s)
        {
            var bina = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // This also drops CR, LF and tab, so the text stays within a single group value
                // line.
                if (c < 32) continue;
                // DEL (127) and above go to the escape branch, for example 'é' becomes "\U+00E9";
                // both halves of a surrogate pair are dropped, so characters above U+FFFF vanish.
                if (c < 127) bina.Append(c);
                else if (!char.IsSurrogate(c)) bina.Append("\\U+").Append(((int)c).ToString("X4", IC));
            }
            return bina.ToString();
        }

        /// <summary>
        /// Ratakan gelung (x, y, bonjol) jadi senarai titik; busur dipecah setiap pi/16.
        /// </summary>
        public static List<double[]> Rata(List<double[]> v)
        {
            var o = new List<double[]>();
            int n = v.Count;
            for (int i = 0; i < n; i++)
            {
                // The index wraps, so the last vertex's bulge curves back to the first vertex.
                double[] a = v[i], b = v[(i + 1) % n];
                Titik(o, a[0], a[1]);
                // The bulge is the tangent of a quarter of the included angle, with positive
                // values turning counterclockwise; zero means a straight segment.
                double t = a[2];
                if (t == 0) continue;
                double ex = b[0] - a[0], ey = b[1] - a[1];
                // The centre lies off the chord midpoint along the left normal (−ey, ex), at
                // chord·(1−t²)/(4t); t = 1 gives a semicircle centred at the midpoint.
                double cx = (a[0] + b[0]) / 2 - ey * (1 - t * t) / (4 * t);
                double cy = (a[1] + b[1]) / 2 + ex * (1 - t * t) / (4 * t);
                double r = Math.Sqrt((a[0] - cx) * (a[0] - cx) + (a[1] - cy) * (a[1] - cy));
                double mula = Math.Atan2(a[1] - cy, a[0] - cx);
                double putar = 4 * Math.Atan(t);
                // A semicircle (putar = π) gives bil = 16 and 15 interior points; the end point b
                // is added by the next iteration.
                int bil = Math.Max(1, (int)Math.Ceiling(Math.Abs(putar) / (Math.PI / 16)));
                for (int k = 1; k < bil; k++)
                    Titik(o, cx + r * Math.Cos(mula + putar * k / bil), cy + r * Math.Sin(mula + putar * k / bil));
            }
            // A closing point that repeats the first one is dropped, for example when the input
            // lists the start vertex again.
            if (o.Count > 1 && Math.Abs(o[0][0] - o[o.Count - 1][0]) < 1e-12 && Math.Abs(o[0][1] - o[o.Count - 1][1]) < 1e-12)
                o.RemoveAt(o.Count - 1);
            return o;
        }
        private static void Titik(List<double[]> r, double x, double y)
        {
            // A point within 1e-12 of the previous one in both x and y is skipped, so a repeated
            // vertex adds nothing.
            if (r.Count > 0 && Math.Abs(r[r.Count - 1][0] - x) < 1e-12 && Math.Abs(r[r.Count - 1][1] - y) < 1e-12) return;
            r.Add(new[] { x, y });
        }
    }
}
