// Stand-in for the maker's online Rennovel server: endpoint kolom-dinding (titik kolom praktis sepanjang tiap dinding; hitungannya KolomName.Titik milik add-in).
using System.Collections.Generic;
using System.Linq;
using Rennovel;

namespace RennovelServer
{
    internal static class KolomDindingServer
    {
        // Permintaan dari CmdKolomPraktis (kaki): maks (0 = tanpa pembagian), walls [{panjang, pecah[]}].
        // Jawaban: per dinding jarak-jarak titik kolom sepanjang dinding, naik.
        [Endpoint("kolom-dinding")]
        static object Titik(Dictionary<string, object> a)
        {
            double maks = IsianModel.Angka(IsianModel.Ambil(a, "maks"), "maks");
            return IsianModel.Daftar(IsianModel.Ambil(a, "walls"), "walls").Select(o =>
            {
                var w = o as Dictionary<string, object>;
                if (w == null) throw new Tolak("Isian \"walls\" harus daftar objek.");
                double panjang = IsianModel.Angka(IsianModel.Ambil(w, "panjang"), "panjang");
                double[] pecah = IsianModel.Angka2(IsianModel.Ambil(w, "pecah"), "pecah");
                return (object)IsianModel.Kirim(KolomName.Titik(panjang, pecah, maks));
            }).ToList();
        }
    }
}
