using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Rennovel
{
    // Separuh Lang yang lain: daftar bahasa, tempat simpan, dan kamus Indonesia -> Inggris.
    internal static partial class Lang
    {
        // Nama bahasa di pilihan "Tampilan"; indeksnya = Theme.Bahasa. 0 = bahasa teks di kode.
        public static readonly string[] Daftar = { "Bahasa Indonesia", "English" };
        // Budaya angka dan tanggal tiap bahasa.
        public static readonly string[] Budaya = { "id-ID", "en-GB" };
        // Nama dan kode ISO tiap bahasa, untuk membaca pilihan yang tersimpan (DariKode).
        internal static readonly string[] Kode = { "Indonesia", "English" };
        internal static readonly string[] ISO = { "id", "en" };

        // Kamus Inggris -> bahasa b (b >= 2), dibaca dari sumber tertanam saat pertama dipakai.
        private static readonly Dictionary<string, string>[] _kamus = new Dictionary<string, string>[Daftar.Length];
        // Keluaran terjemahan terakhir, supaya teks rakitan tidak dilaporkan lagi; juga kunci.
        private static readonly List<string> _keluar = new List<string>();
        private static readonly object _kunci = new object();
        // Hasil cocok pola per bahasa dan teks; null = tidak cocok.
        private static readonly Dictionary<string, string> _polaSimpan = new Dictionary<string, string>(StringComparer.Ordinal);

        private const string NOL = "\0";
        private static readonly Regex RX_LUBANG = new Regex(@"\{(\d+)\}", RegexOptions.CultureInvariant);

        // Kalimat bertanda-variabel: regex penangkap tiap lubang, nomor lubangnya, terjemahannya
        // dan potongan tetap terpanjang sebagai saringan cepat.
        private sealed class Pola
        {
            public Regex Rx;
            public int[] Lubang;
            public string En;
            public string Tanda;
        }

        // Kamus Indonesia -> Inggris. Isinya menyusul (terjemahan Inggris seluruh teks plugin);
        // selama belum ada, teks tampil dalam bahasa Indonesia dan tercatat di Cek Bug.
        private static void Isi()
        {
            _en = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
