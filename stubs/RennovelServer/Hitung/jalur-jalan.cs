// Stand-in for the maker's online Rennovel server: endpoint jalur-jalan (sampel, normal dan tepi jalan; hitungannya Jalan.* milik add-in).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Rennovel;

namespace RennovelServer
{
    internal static class JalurJalanServer
    {
        // Permintaan dari CmdJalan (kaki, denah): jalur [[x, y]] (m >= 2 titik), jarak sampel, lebar penuh.
        // Jawaban: s (stasiun tiap titik jalur), sampel (Jalan.Sampel), ss (stasiun tiap sampel), normal kiri tiap
        // sampel (Jalan.Kiri), kiri/kanan = jalur digeser +-lebar/2 sepanjang Jalan.Kiri (seperti Jalan.Geser). Titik kembar berurutan memakai
        // normal titik yang sama dengannya, supaya ruas sepanjang 0 tidak memberi arah.
        [Endpoint("jalur-jalan")]
        static object Jalur(Dictionary<string, object> a)
        {
            List<XYZ> jalur = IsianModel.Daftar(IsianModel.Ambil(a, "jalur"), "jalur")
                .Select(o => { double[] p = IsianModel.Angka2(o, "jalur", 2); return new XYZ(p[0], p[1], 0); }).ToList();
            double jarak = IsianModel.Angka(IsianModel.Ambil(a, "jarak"), "jarak");
            double lebar = IsianModel.Angka(IsianModel.Ambil(a, "lebar"), "lebar");
            if (jarak <= 0 || lebar <= 0) throw new Tolak("Jarak sampel dan lebar jalan harus lebih dari 0.");
            if (jalur.Count < 2) throw new Tolak("Jalur jalan perlu paling sedikit dua titik.");
            List<XYZ> sampel = Jalan.Sampel(jalur, jarak);
            List<XYZ> normal = Kiri(sampel);
            List<XYZ> arah = Kiri(jalur);
            return new Dictionary<string, object>
            {
                { "s", IsianModel.Kirim(Jalan.Kumulatif(jalur)) },
                { "sampel", Titik(sampel) },
                { "ss", IsianModel.Kirim(Jalan.Kumulatif(sampel)) },
                { "normal", Titik(normal) },
                { "kiri", Titik(jalur.Select((p, i) => p + arah[i] * (lebar / 2))) },
                { "kanan", Titik(jalur.Select((p, i) => p - arah[i] * (lebar / 2))) }
            };
        }

        // Jalan.Kiri pada titik-titik tanpa kembar berurutan, lalu dipetakan kembali ke tiap titik.
        static List<XYZ> Kiri(List<XYZ> p)
        {
            var unik = new List<XYZ>();
            var peta = new List<int>();
            foreach (XYZ q in p)
            {
                if (unik.Count == 0 || unik[unik.Count - 1].DistanceTo(q) > 1e-9) unik.Add(q);
                peta.Add(unik.Count - 1);
            }
            if (unik.Count < 2) throw new Tolak("Jalur jalan tidak punya panjang.");
            List<XYZ> n = Enumerable.Range(0, unik.Count).Select(i => Jalan.Kiri(unik, i)).ToList();
            return peta.Select(i => n[i]).ToList();
        }

        static List<object> Titik(IEnumerable<XYZ> p) { return p.Select(q => (object)new List<object> { q.X, q.Y }).ToList(); }
    }
}
