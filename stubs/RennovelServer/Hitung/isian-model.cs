// Stand-in for the maker's online Rennovel server: pembaca isian permintaan untuk endpoint perintah Model.
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class IsianModel
    {
        internal static object Ambil(Dictionary<string, object> a, string kunci)
        {
            object o;
            if (a == null || !a.TryGetValue(kunci, out o)) throw new Tolak("Isian \"" + kunci + "\" tidak ada.");
            return o;
        }

        internal static double Angka(object o, string kunci)
        {
            if (!(o is double)) throw new Tolak("Isian \"" + kunci + "\" harus angka.");
            return (double)o;
        }

        internal static List<object> Daftar(object o, string kunci)
        {
            List<object> l = o as List<object>;
            if (l == null) throw new Tolak("Isian \"" + kunci + "\" harus daftar.");
            return l;
        }

        internal static double[] Angka2(object o, string kunci, int n = -1)
        {
            List<object> l = Daftar(o, kunci);
            if ((n >= 0 && l.Count != n) || l.Any(x => !(x is double))) throw new Tolak("Isian \"" + kunci + "\" harus daftar angka.");
            return l.Cast<double>().ToArray();
        }

        internal static List<object> Kirim(IEnumerable<double> x) { return x.Select(v => (object)v).ToList(); }
    }
}
