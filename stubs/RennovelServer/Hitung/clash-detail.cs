// Stand-in for the maker's online Rennovel server: endpoint clash-detail (clash mana yang diberi gambar dan halaman detail).
using System;
using System.Collections.Generic;
using System.Linq;

namespace RennovelServer
{
    internal static class ClashDetail
    {
        // Tingkat prioritas utuh diambil selama muat; tingkat pertama yang tidak muat dibagi bergiliran antar
        // pasangan disiplin, supaya tiap pasangan ikut bergambar. Hasil: indeks naik (= urutan prioritas lalu tembus).
        [Endpoint("clash-detail")]
        static object Pilih(Dictionary<string, object> a)
        {
            List<object> prio = ClashPrioritas.Daftar(a, "prio"), pasang = ClashPrioritas.Daftar(a, "pasang");
            if (pasang.Count != prio.Count) throw new Tolak("Panjang daftar prio dan pasang harus sama.");
            object m;
            if (!a.TryGetValue("maks", out m) || !(m is double)) throw new Tolak("Isian \"maks\" harus angka.");
            int maks = (int)Math.Max(0, Math.Min((double)m, prio.Count));

            var terpilih = new List<int>();
            for (int tingkat = 0; tingkat < 3 && terpilih.Count < maks; tingkat++)
            {
                List<int> isi = Enumerable.Range(0, prio.Count).Where(i => Tingkat(prio[i] as string) == tingkat).ToList();
                if (terpilih.Count + isi.Count <= maks) { terpilih.AddRange(isi); continue; }
                // Kelompok menurut pasangan, urut kemunculan pertama; tiap kelompok indeksnya naik.
                var kelompok = new List<Queue<int>>();
                var kunci = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
                foreach (int i in isi)
                {
                    string k = Convert.ToString(pasang[i]);
                    Queue<int> q;
                    if (!kunci.TryGetValue(k, out q)) { q = new Queue<int>(); kunci[k] = q; kelompok.Add(q); }
                    q.Enqueue(i);
                }
                while (terpilih.Count < maks)
                    foreach (Queue<int> q in kelompok)
                        if (q.Count > 0 && terpilih.Count < maks) terpilih.Add(q.Dequeue());
            }
            terpilih.Sort();
            return terpilih.Select(i => (object)(double)i).ToList();
        }

        static int Tingkat(string p) { return p == "Kritis" ? 0 : p == "Mayor" ? 1 : 2; }
    }
}
