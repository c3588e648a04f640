// Stand-in for the maker's online Rennovel server: endpoint cad-layer0 (isi DWG ditulis ulang ke layer 0, ByLayer; tulisannya Layer0 milik add-in).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class CadLayer0Server
    {
        // Permintaan dari CmdDwgLayer0: duaDimensi, entitas (line/circle/arc/poly, mesh hanya di 2D) dan blok (3D: satu
        // daftar mesh per Mesh atau Solid), kaki dalam bingkai view. Jawaban: {dxf, muka, blok}.
        [Endpoint("cad-layer0")]
        static object Tulis(Dictionary<string, object> a)
        {
            object o;
            if (!a.TryGetValue("duaDimensi", out o) || !(o is bool)) throw new Tolak("Isian \"duaDimensi\" harus benar/salah.");
            bool dua = (bool)o;
            List<object> blok = CadArgs.Daftar(a, "blok"), entitas = CadArgs.Daftar(a, "entitas");
            var s = new StringWriter();
            string awalan = new Layer0.Hitung().Awalan;
            int muka = 0, nBlok = 0;
            if (!dua && blok.Count > 0)
            {
                // Tiap jala atau benda padat jadi blok sendiri, supaya benda yang bersentuhan tidak dilebur Revit.
                Layer0.AwalBlok(s);
                foreach (object b in blok)
                {
                    var isi = b as List<object>;
                    if (isi == null) throw new Tolak("Isian \"blok\" harus daftar jala.");
                    Layer0.Blok(s, awalan + nBlok);
                    foreach (object m in isi) muka += Jala(s, Objek(m), false);
                    Layer0.AkhirBlok(s);
                    nBlok++;
                }
                Layer0.TutupBagian(s);
            }
            Layer0.Awal(s);
            foreach (object e in entitas)
            {
                var d = Objek(e);
                string jenis = d.ContainsKey("jenis") ? d["jenis"] as string : null;
                double[] x = CadArgs.Deret(d.ContainsKey("xyz") ? d["xyz"] : null, "xyz");
                switch (jenis)
                {
                    case "line":
                        Ukur(x, 6);
                        Layer0.Garis(s, x[0], x[1], dua ? 0 : x[2], x[3], x[4], dua ? 0 : x[5]);
                        break;
                    case "circle":
                        Ukur(x, 4);
                        Layer0.Lingkaran(s, x[0], x[1], dua ? 0 : x[2], x[3]);
                        break;
                    case "arc":
                        Ukur(x, 6);
                        Layer0.Busur(s, x[0], x[1], dua ? 0 : x[2], x[3], x[4], x[5]);
                        break;
                    case "poly":
                        if (x.Length < 6 || x.Length % 3 != 0) throw new Tolak("Polyline perlu sedikitnya dua titik xyz.");
                        if (dua)
                        {
                            var t = new List<double[]>();
                            for (int i = 0; i < x.Length; i += 3) t.Add(new[] { x[i], x[i + 1] });
                            DxfLapis.Poli(s, "0", t, false);
                        }
                        else Layer0.Poli(s, x);
                        break;
                    case "mesh":
                        if (!dua) throw new Tolak("Jala model 3D dikirim lewat \"blok\".");
                        muka += Jala(s, d, true);
                        break;
                    default:
                        throw new Tolak("Jenis entitas \"" + jenis + "\" tidak dikenal.");
                }
            }
            for (int k = 0; k < nBlok; k++) Layer0.Sisip(s, awalan + k);
            Layer0.Akhir(s);
            return new Dictionary<string, object> { { "dxf", s.ToString() }, { "muka", muka }, { "blok", nBlok } };
        }

        static Dictionary<string, object> Objek(object o)
        {
            var d = o as Dictionary<string, object>;
            if (d == null) throw new Tolak("Entitas harus objek.");
            return d;
        }

        static void Ukur(double[] x, int n)
        {
            if (x.Length != n) throw new Tolak("Entitas perlu " + n + " angka.");
        }

        // Jala segitiga ke 3DFACE. Satu muka benda padat: semua tepi dalam disembunyikan (batas -2); jala: hanya tepi
        // antara segitiga yang hampir sebidang.
        static int Jala(TextWriter s, Dictionary<string, object> m, bool datar)
        {
            double[] xyz = CadArgs.Deret(m.ContainsKey("xyz") ? m["xyz"] : null, "xyz");
            int[] tri = CadArgs.Deret(m.ContainsKey("tri") ? m["tri"] : null, "tri").Select(v => (int)v).ToArray();
            int n = xyz.Length / 3;
            if (xyz.Length % 3 != 0 || tri.Length % 3 != 0 || tri.Any(i => i < 0 || i >= n)) throw new Tolak("Jala tidak sah.");
            if (datar) for (int i = 2; i < xyz.Length; i += 3) xyz[i] = 0;
            bool satuMuka = m.ContainsKey("satuMuka") && m["satuMuka"] is bool && (bool)m["satuMuka"];
            return Layer0.Jala(s, xyz, tri, satuMuka ? -2 : Layer0.SEBIDANG);
        }
    }
}
