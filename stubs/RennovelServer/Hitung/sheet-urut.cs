// Stand-in for the maker's online Rennovel server: endpoint sheet-urut (urutan sheet seperti Project Browser).
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class SheetUrut
    {
        // Diserahkan ke logika add-in: SheetOrder.UrutBrowser (folder, nilai urut, nomor, arah).
        [Endpoint("sheet-urut")]
        static object Hitung(Dictionary<string, object> a)
        {
            List<string> nomor = NomorElemen.DaftarTeks(a, "nomor"), folder = NomorElemen.DaftarTeks(a, "folder"), nilai = NomorElemen.DaftarTeks(a, "nilai");
            object t;
            bool turun = a.TryGetValue("turun", out t) && t is bool && (bool)t;
            int[] urut = Rennovel.SheetOrder.UrutBrowser(folder, nilai, nomor, turun);
            return urut.Select(i => (object)(double)i).ToList();
        }
    }
}
