// Stand-in for the maker's online Rennovel server: endpoint kolom-wakil (titik kolom yang berdekatan digabung; hitungannya KolomName.Rapat milik add-in).
using System.Collections.Generic;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class KolomWakilServer
    {
        // Permintaan dari CmdKolomPraktis (kaki): xy [[x, y]], tol. Jawaban: per titik indeks titik wakilnya.
        [Endpoint("kolom-wakil")]
        static object Wakil(Dictionary<string, object> a)
        {
            double[][] xy = IsianModel.Daftar(IsianModel.Ambil(a, "xy"), "xy").Select(o => IsianModel.Angka2(o, "xy", 2)).ToArray();
            double tol = IsianModel.Angka(IsianModel.Ambil(a, "tol"), "tol");
            return IsianModel.Kirim(KolomName.Rapat(xy, tol).Select(i => (double)i));
        }
    }
}
