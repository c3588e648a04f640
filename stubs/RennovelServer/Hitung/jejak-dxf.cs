// Stand-in for the maker's online Rennovel server: endpoint jejak-dxf (polyline hasil tracing ke DXF, kaki, koordinat view).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class JejakDxfServer
    {
        // Permintaan dari CmdTraceImg: garis = polyline [x0,y0,x1,y1,...] dalam piksel kisi w x h (y ke bawah),
        // peta = [ox,oy,dux,duy,dvx,dvy] kaki view (o = pojok kiri bawah gambar). Jawaban: {dxf, jumlah}.
        [Endpoint("jejak-dxf")]
        static object Tulis(Dictionary<string, object> a)
        {
            double[] peta = CadArgs.Angka(a, "peta");
            if (peta.Length != 6) throw new Tolak("Isian \"peta\" harus enam angka.");
            double w = CadArgs.Satu(a, "w"), h = CadArgs.Satu(a, "h");
            if (w < 1 || h < 1) throw new Tolak("Ukuran kisi tracing tidak sah.");
            var s = new StringWriter();
            Layer0.Awal(s);
            int jumlah = 0;
            foreach (object o in CadArgs.Daftar(a, "garis"))
            {
                double[] g = CadArgs.Deret(o, "garis");
                var titik = new List<double[]>();
                for (int i = 0; i + 1 < g.Length; i += 2)
                {
                    // Piksel ke kaki: u = x/w, v = 1 - y/h, P = o + u du + v dv.
                    double u = g[i] / w, v = 1 - g[i + 1] / h;
                    var p = new[] { peta[0] + u * peta[2] + v * peta[4], peta[1] + u * peta[3] + v * peta[5], 0 };
                    if (titik.Count == 0 || Jauh(titik[titik.Count - 1], p)) titik.Add(p);
                }
                bool tutup = titik.Count > 2 && !Jauh(titik[0], titik[titik.Count - 1]);
                if (tutup) titik.RemoveAt(titik.Count - 1);
                if (titik.Count < 2) continue;
                DxfLapis.Poli(s, "0", titik, tutup);
                jumlah++;
            }
            Layer0.Akhir(s);
            return new Dictionary<string, object> { { "dxf", s.ToString() }, { "jumlah", jumlah } };
        }

        static bool Jauh(double[] a, double[] b) { return Math.Abs(a[0] - b[0]) > 1e-9 || Math.Abs(a[1] - b[1]) > 1e-9; }
    }

    // Entitas DXF 12 pada layer bernama, warna ikut layer (pelengkap Layer0 yang selalu layer 0).
    internal static class DxfLapis
    {
        // Polyline 2D; titik {x, y, bulge?}: bulge (tan seperempat sudut busur, positif = berlawanan jarum jam) berlaku
        // untuk ruas dari titik itu ke titik berikutnya.
        public static void Poli(TextWriter w, string lapis, List<double[]> titik, bool tutup)
        {
            Layer0.Kepala(w, "POLYLINE", lapis, 256); Layer0.I(w, 66, 1); Layer0.T(w, 10, 0, 0, 0); Layer0.I(w, 70, tutup ? 1 : 0);
            foreach (double[] p in titik)
            {
                Layer0.Kepala(w, "VERTEX", lapis, 256); Layer0.T(w, 10, p[0], p[1], 0);
                if (p.Length > 2 && p[2] != 0) Layer0.A(w, 42, p[2]);
            }
            Layer0.Kepala(w, "SEQEND", lapis, 256);
        }

        public static void Garis(TextWriter w, string lapis, double[] a, double[] b)
        {
            Layer0.Kepala(w, "LINE", lapis, 256); Layer0.T(w, 10, a[0], a[1], 0); Layer0.T(w, 11, b[0], b[1], 0);
        }

        public static void Lingkaran(TextWriter w, string lapis, double cx, double cy, double r)
        {
            Layer0.Kepala(w, "CIRCLE", lapis, 256); Layer0.T(w, 10, cx, cy, 0); Layer0.A(w, 40, r);
        }

        public static void Busur(TextWriter w, string lapis, double cx, double cy, double r, double a0, double a1)
        {
            Layer0.Kepala(w, "ARC", lapis, 256); Layer0.T(w, 10, cx, cy, 0); Layer0.A(w, 40, r); Layer0.A(w, 50, a0); Layer0.A(w, 51, a1);
        }

        // Bidang isi segi empat a, b, c, d (keliling); SOLID menuliskannya dengan urutan 1, 2, 4, 3.
        public static void Isi(TextWriter w, string lapis, double[] a, double[] b, double[] c, double[] d)
        {
            Layer0.Kepala(w, "SOLID", lapis, 256);
            Layer0.T(w, 10, a[0], a[1], 0); Layer0.T(w, 11, b[0], b[1], 0); Layer0.T(w, 12, d[0], d[1], 0); Layer0.T(w, 13, c[0], c[1], 0);
        }
    }

    // Pembacaan isian permintaan; isian yang salah bentuk ditolak.
    internal static class CadArgs
    {
        public static List<object> Daftar(Dictionary<string, object> a, string k)
        {
            object o;
            var l = a.TryGetValue(k, out o) ? o as List<object> : null;
            if (l == null) throw new Tolak("Isian \"" + k + "\" harus daftar.");
            return l;
        }

        public static double Satu(Dictionary<string, object> a, string k)
        {
            object o;
            if (!a.TryGetValue(k, out o) || !(o is double)) throw new Tolak("Isian \"" + k + "\" harus angka.");
            return (double)o;
        }

        public static double[] Angka(Dictionary<string, object> a, string k)
        {
            object o;
            a.TryGetValue(k, out o);
            return Deret(o, k);
        }

        public static double[] Deret(object o, string k)
        {
            var l = o as List<object>;
            if (l == null || l.Any(x => !(x is double))) throw new Tolak("Isian \"" + k + "\" harus daftar angka.");
            return l.Cast<double>().ToArray();
        }
    }
}
