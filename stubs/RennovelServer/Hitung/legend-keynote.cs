// Stand-in for the maker's online Rennovel server: endpoint legend-keynote (isi tulisan keynote di legend menurut mode).
using System.Collections.Generic;
using Rennovel;

namespace RennovelServer
{
    internal static class LegendKeynoteServer
    {
        // mode 0 = nomor keynote, 1 = teks keynote, 2 = nomor dan teks (dipisah LegendAnno.PISAH, seperti daftar
        // pilihan add-in). Teks kosong (keynote yang tidak ada di berkas) ditulis nomornya saja, karena TextNote
        // tidak boleh kosong. Satu string per entri, urutan sama.
        [Endpoint("legend-keynote")]
        static object Isi(Dictionary<string, object> a)
        {
            object o;
            if (!a.TryGetValue("mode", out o) || !(o is double)) throw new Tolak("Isian \"mode\" harus angka.");
            int mode = (int)(double)o;
            if (mode < 0 || mode > 2) throw new Tolak("Mode keynote harus 0, 1 atau 2.");
            List<object> daftar = a.TryGetValue("entries", out o) ? o as List<object> : null;
            if (daftar == null) throw new Tolak("Isian \"entries\" harus daftar.");
            var hasil = new List<object>();
            foreach (object e in daftar)
            {
                List<object> p = e as List<object>;
                if (p == null || p.Count != 2 || !(p[0] is string) || !(p[1] is string)) throw new Tolak("Tiap entri harus [nomor, teks].");
                string kunci = ((string)p[0]).Trim(), teks = ((string)p[1]).Trim();
                if (kunci.Length == 0) throw new Tolak("Nomor keynote tidak boleh kosong.");
                if (mode == 0 || teks.Length == 0) hasil.Add(kunci);
                else if (mode == 1) hasil.Add(teks);
                else hasil.Add(LegendAnno.Baris(kunci, teks));
            }
            return hasil;
        }
    }
}
