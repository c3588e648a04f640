// Stand-in for the maker's online Rennovel server: endpoint rebar-stasiun (sisip dan stasiun cincin tiap lapis; hitungannya RebarCincin.Sisip dan Stasiun milik add-in).
using System.Collections.Generic;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class RebarStasiunServer
    {
        // Permintaan dari CmdRebar: diameter dan selimut (mm), jarak[L] (mm), host[H][L] = [min, max] proyeksi
        // (kaki). Jawaban [H][L] {sisip, stasiun}: sisip lapis k = selimut + d/2 + k*d (kaki); stasiun di rentang
        // yang dipersempit sisip di kedua ujung, berjarak jarak[k], sisanya dibagi rata ke kedua ujung.
        [Endpoint("rebar-stasiun")]
        static object Stasiun(Dictionary<string, object> a)
        {
            double d = IsianModel.Angka(IsianModel.Ambil(a, "diameter"), "diameter");
            double selimut = IsianModel.Angka(IsianModel.Ambil(a, "selimut"), "selimut");
            double[] jarak = IsianModel.Angka2(IsianModel.Ambil(a, "jarak"), "jarak");
            if (d <= 0 || selimut < 0 || jarak.Any(s => s <= 0)) throw new Tolak("Diameter, selimut dan jarak tulangan tidak sah.");
            var hasil = new List<object>();
            foreach (object h in IsianModel.Daftar(IsianModel.Ambil(a, "host"), "host"))
            {
                List<object> lapis = IsianModel.Daftar(h, "host");
                if (lapis.Count != jarak.Length) throw new Tolak("Tiap host harus punya satu rentang per lapis.");
                var perHost = new List<object>();
                for (int k = 0; k < lapis.Count; k++)
                {
                    double[] r = IsianModel.Angka2(lapis[k], "host", 2);
                    double sisip = RebarCincin.Sisip(selimut, d, k) / 304.8;
                    List<double> st = RebarCincin.Stasiun(r[0] + sisip, r[1] - sisip, jarak[k] / 304.8);
                    perHost.Add(new Dictionary<string, object> { { "sisip", sisip }, { "stasiun", IsianModel.Kirim(st) } });
                }
                hasil.Add(perHost);
            }
            return hasil;
        }
    }
}
