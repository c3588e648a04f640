using System.Collections.Generic;
using System.Linq;

namespace Rennovel
{
    /// <summary>
    /// Lanjutan deret untuk isian-otomatis; polanya dihitung oleh
    /// server Rennovel.
    /// </summary>
    internal class Deret
    {
        private List<string> _nilai;

        /// <summary>Baca polanya. null = tak ada deret (sumber kosong,
        /// jumlah nol, atau server tidak mengembalikan hasil).</summary>
        public static Deret Baca(List<string> src, int jumlah)
        {
            if (src == null || src.Count == 0 || jumlah <= 0)
                return null;
            // This is a blocking call with a 60000 ms timeout. It is made once per source column
            // or row, so a wide block waits for that many replies in turn.
            object hasil = Akun.Hitung("preview-deret", new Dictionary<string, object>
            {
                { "source", src.ToArray() }, { "count", jumlah }
            }, 60000);
            if (hasil == null)
                return null; // tanpa deret: blok disalin berulang
            var list = hasil as List<object>;
            // The reply must contain exactly jumlah strings; a shorter list would make At throw
            // partway through a fill.
            if (list == null || list.Count != jumlah
                || list.Any(x => !(x is string)))
                throw new HitungGagal(Lang.T(
                    "Jawaban server Rennovel tidak sesuai. Coba lagi."));
            return new Deret { _nilai = list.Cast<string>().ToList() };
        }

        public string At(int i)
        {
            if (i < 0 || i >= _nilai.Count)
                throw new HitungGagal(Lang.T(
                    "Jawaban server Rennovel tidak sesuai. Coba lagi."));
            return _nilai[i];
        }
    }
}
