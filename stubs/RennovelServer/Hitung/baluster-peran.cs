// Stand-in for the maker's online Rennovel server: endpoint baluster-peran (peran baluster dari jaraknya ke titik post).
using System;
using System.Collections.Generic;

namespace RennovelServer
{
    internal static class BalusterPeranServer
    {
        // Permintaan dari CmdBaluster (kaki, denah): tolerance, anchors [nama, x, y] (Start/Corner/End Post),
        // points [x, y] atau null per baluster. Jawaban per titik: {role, distance}: nama titik post terdekat bila
        // jaraknya kurang dari toleransi, selainnya "Regular"; distance = jarak ke titik post terdekat (null bila
        // titiknya atau titik post tidak ada). Jarak sama: titik post yang lebih dulu.
        [Endpoint("baluster-peran")]
        static object Peran(Dictionary<string, object> a)
        {
            double tol = IsianModel.Angka(IsianModel.Ambil(a, "tolerance"), "tolerance");
            var nama = new List<string>();
            var xy = new List<double[]>();
            foreach (object o in IsianModel.Daftar(IsianModel.Ambil(a, "anchors"), "anchors"))
            {
                List<object> r = o as List<object>;
                if (r == null || r.Count != 3 || !(r[0] is string) || !(r[1] is double) || !(r[2] is double))
                    throw new Tolak("Isian \"anchors\" harus daftar [nama, x, y].");
                nama.Add((string)r[0]);
                xy.Add(new[] { (double)r[1], (double)r[2] });
            }
            var hasil = new List<object>();
            foreach (object o in IsianModel.Daftar(IsianModel.Ambil(a, "points"), "points"))
            {
                string peran = "Regular";
                object jarak = null;
                if (o != null && xy.Count > 0)
                {
                    double[] p = IsianModel.Angka2(o, "points", 2);
                    int dekat = 0;
                    double d = double.MaxValue;
                    for (int i = 0; i < xy.Count; i++)
                    {
                        double di = Math.Sqrt((p[0] - xy[i][0]) * (p[0] - xy[i][0]) + (p[1] - xy[i][1]) * (p[1] - xy[i][1]));
                        if (di < d) { d = di; dekat = i; }
                    }
                    if (d < tol) peran = nama[dekat];
                    jarak = d;
                }
                hasil.Add(new Dictionary<string, object> { { "role", peran }, { "distance", jarak } });
            }
            return hasil;
        }
    }
}
