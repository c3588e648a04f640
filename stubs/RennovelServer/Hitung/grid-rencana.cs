// Stand-in for the maker's online Rennovel server: endpoint grid-rencana (arah massa, pasangan sumbu dan langkah penyetelan sudut grid curtain system).
using System;
using System.Collections.Generic;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class GridRencanaServer
    {
        // action "direction": normals[[x,y,z]] (Newell, panjang = 2 x luas sel) -> sudut (derajat, (-45, 45]) arah
        //   X massa: arah mendatar normal sel tegak dilipat 90 derajat, dikelompokkan dalam GridTegak.TOL, kelompok
        //   terluas menang, rata-rata tertimbang luasnya. Tanpa sel tegak: 0.
        // action "pair": u[3], v[3] (miring rata-rata per sumbu massa, null = tak terukur) -> [sumbuU, sumbuV],
        //   a != b dengan u[a] + v[b] terkecil; sisi tanpa angka mendapat -1.
        // action "step": r[m] (sisa miring bertanda), j[m][2] (derajat sisa per derajat sudut Grid 1/Grid 2) ->
        //   [dGrid1, dGrid2]: Gauss-Newton teredam (lambda 0.1, mu 1e-3); kolom yang tidak menanggapi
        //   (|J| < GridTegak.RESPONS) tidak digeser; langkah dibatasi 45 derajat.
        [Endpoint("grid-rencana")]
        static object Rencana(Dictionary<string, object> a)
        {
            object aksi = IsianModel.Ambil(a, "action");
            switch (aksi as string)
            {
                case "direction": return Arah(IsianModel.Daftar(IsianModel.Ambil(a, "normals"), "normals").Select(o => IsianModel.Angka2(o, "normals", 3)).ToList());
                case "pair": return Pasang(Nilai(a, "u"), Nilai(a, "v"));
                case "step":
                    double[] r = IsianModel.Angka2(IsianModel.Ambil(a, "r"), "r");
                    double[][] j = IsianModel.Daftar(IsianModel.Ambil(a, "j"), "j").Select(o => IsianModel.Angka2(o, "j", 2)).ToArray();
                    if (r.Length == 0 || j.Length != r.Length) throw new Tolak("Isian \"r\" dan \"j\" harus sama panjang.");
                    return IsianModel.Kirim(Langkah(r, j));
            }
            throw new Tolak("Isian \"action\" harus direction, pair atau step.");
        }

        static double Lipat(double t)
        {
            t = t % 90.0;
            if (t > 45) t -= 90;
            if (t <= -45) t += 90;
            return t;
        }

        static object Arah(List<double[]> normal)
        {
            var sudut = new List<double>();
            var bobot = new List<double>();
            foreach (double[] n in normal)
            {
                double l = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
                if (l < 1e-12 || Math.Abs(n[2]) / l > 0.1) continue;
                sudut.Add(Lipat(Math.Atan2(n[1], n[0]) * 180 / Math.PI));
                bobot.Add(l);
            }
            if (sudut.Count == 0) return 0.0;
            // Selisih melingkar (periode 90 derajat) dari pusat kelompok.
            Func<double, double, double> beda = (x, pusat) => Lipat(x - pusat);
            int terbaik = -1;
            double berat = -1;
            for (int i = 0; i < sudut.Count; i++)
            {
                double w = 0;
                for (int k = 0; k < sudut.Count; k++) if (Math.Abs(beda(sudut[k], sudut[i])) <= GridTegak.TOL) w += bobot[k];
                if (w > berat + 1e-12) { berat = w; terbaik = i; }
            }
            double p = sudut[terbaik], jumlah = 0;
            for (int k = 0; k < sudut.Count; k++)
            {
                double d = beda(sudut[k], p);
                if (Math.Abs(d) <= GridTegak.TOL) jumlah += bobot[k] * d;
            }
            return Lipat(p + jumlah / berat);
        }

        static double[] Nilai(Dictionary<string, object> a, string kunci)
        {
            List<object> l = IsianModel.Daftar(IsianModel.Ambil(a, kunci), kunci);
            if (l.Count != 3 || l.Any(x => x != null && !(x is double))) throw new Tolak("Isian \"" + kunci + "\" harus tiga angka atau null.");
            return l.Select(x => x == null ? double.NaN : (double)x).ToArray();
        }

        static object Pasang(double[] u, double[] v)
        {
            Func<double[], int> kecil = x => Enumerable.Range(0, 3).Where(i => !double.IsNaN(x[i])).OrderBy(i => x[i]).DefaultIfEmpty(-1).First();
            int a = -1, b = -1;
            bool adaU = u.Any(x => !double.IsNaN(x)), adaV = v.Any(x => !double.IsNaN(x));
            if (adaU && adaV)
            {
                double terbaik = double.MaxValue;
                for (int i = 0; i < 3; i++)
                    for (int k = 0; k < 3; k++)
                        if (i != k && !double.IsNaN(u[i]) && !double.IsNaN(v[k]) && u[i] + v[k] < terbaik) { terbaik = u[i] + v[k]; a = i; b = k; }
            }
            else if (adaU) a = kecil(u);
            else if (adaV) b = kecil(v);
            return IsianModel.Kirim(new double[] { a, b });
        }

        static double[] Langkah(double[] r, double[][] j)
        {
            const double LAMBDA = 0.1, MU = 1e-3, BATAS = 45;
            int m = r.Length;
            bool[] tanggap = { j.Any(x => Math.Abs(x[0]) >= GridTegak.RESPONS), j.Any(x => Math.Abs(x[1]) >= GridTegak.RESPONS) };
            // A = J'J (+ redaman), g = J'r, hanya kolom yang menanggapi.
            var A = new double[2, 2];
            var g = new double[2];
            for (int p = 0; p < 2; p++)
            {
                for (int q = 0; q < 2; q++)
                    for (int i = 0; i < m; i++) A[p, q] += j[i][p] * j[i][q];
                for (int i = 0; i < m; i++) g[p] += j[i][p] * r[i];
            }
            for (int p = 0; p < 2; p++) A[p, p] += LAMBDA * A[p, p] + MU;
            var d = new double[2];
            if (tanggap[0] && tanggap[1])
            {
                double det = A[0, 0] * A[1, 1] - A[0, 1] * A[1, 0];
                if (Math.Abs(det) > 1e-15)
                {
                    d[0] = -(A[1, 1] * g[0] - A[0, 1] * g[1]) / det;
                    d[1] = -(-A[1, 0] * g[0] + A[0, 0] * g[1]) / det;
                }
            }
            else
                for (int p = 0; p < 2; p++) if (tanggap[p]) d[p] = -g[p] / A[p, p];
            double besar = Math.Max(Math.Abs(d[0]), Math.Abs(d[1]));
            if (besar > BATAS) { d[0] *= BATAS / besar; d[1] *= BATAS / besar; }
            return d;
        }
    }
}
