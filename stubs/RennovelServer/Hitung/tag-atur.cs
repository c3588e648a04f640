// Stand-in for the maker's online Rennovel server: endpoint tag-atur (letak tag tanpa saling timpa; hitungannya TagAtur.Atur milik add-in).
using System.Collections.Generic;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class TagAturServer
    {
        // Permintaan dari CmdAutoTag (mm kertas): host[n][4], ukuran[n][2], jenis[n], grup[n], halangan[k][4],
        // sela, kisi. Jawaban: n baris [cx, cy, leader, menimpa].
        [Endpoint("tag-atur")]
        static object Atur(Dictionary<string, object> a)
        {
            double[][] host = Baris(a, "host", 4), ukuran = Baris(a, "ukuran", 2), halangan = Baris(a, "halangan", 4);
            int n = host.Length;
            int[] jenis = Bulat(a, "jenis"), grup = Bulat(a, "grup");
            if (ukuran.Length != n || jenis.Length != n || grup.Length != n)
                throw new Tolak("Panjang daftar host, ukuran, jenis dan grup harus sama.");
            double[][] hasil = TagAtur.Atur(host, ukuran, jenis, grup, halangan, Angka(a, "sela"), Angka(a, "kisi"));
            return hasil.Select(h => (object)h.Cast<object>().ToList()).ToList();
        }

        static List<object> Daftar(Dictionary<string, object> a, string kunci)
        {
            object o;
            List<object> l = a.TryGetValue(kunci, out o) ? o as List<object> : null;
            if (l == null) throw new Tolak("Isian \"" + kunci + "\" harus daftar.");
            return l;
        }

        static double[][] Baris(Dictionary<string, object> a, string kunci, int lebar)
        {
            return Daftar(a, kunci).Select(o =>
            {
                List<object> r = o as List<object>;
                if (r == null || r.Count != lebar || r.Any(x => !(x is double))) throw new Tolak("Isian \"" + kunci + "\" harus daftar " + lebar + " angka.");
                return r.Cast<double>().ToArray();
            }).ToArray();
        }

        static int[] Bulat(Dictionary<string, object> a, string kunci)
        {
            return Daftar(a, kunci).Select(o =>
            {
                if (!(o is double)) throw new Tolak("Isian \"" + kunci + "\" harus angka.");
                return (int)(double)o;
            }).ToArray();
        }

        static double Angka(Dictionary<string, object> a, string kunci)
        {
            object o;
            if (!a.TryGetValue(kunci, out o) || !(o is double)) throw new Tolak("Isian \"" + kunci + "\" harus angka.");
            return (double)o;
        }
    }
}
