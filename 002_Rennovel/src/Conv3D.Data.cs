/*
 * Holds the nested data types that Conv3D code passes around, with points and directions stored as
 * double arrays, point lists as double[][] and profile sets one level deeper. Besides the statics
 * Jejak and LOFT_RATA, the types are plain field holders, except SapuanNaik.Titik, which samples
 * its Jalur polyline using the matching Tau values.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;

namespace Rennovel
{
    internal static partial class Conv3D
    {
        public static string Jejak = "";

        public static readonly int[] LOFT_RATA = { 16, 32, 48 };
        /// <summary>Kelompok titik tertutup: daftarnya, urutan kurva batas, bidangnya, pusat, jari.</summary>

        private class Tutup
        {
            /// <summary>
            /// Titik is a set, so adding the same index twice keeps one entry, while Batas is a
            /// list that keeps order and duplicates.
            /// </summary>
            public HashSet<int> Titik;
            public List<int> Batas;
            public double[] N, Pusat;
            public double R;
        }

        // ----- kulit 2D -----

        public class Lembar
        {
            /// <summary>garis[i] dan tertutup[i].</summary>
            public System.Collections.Generic.List<double[][]> Garis = new System.Collections.Generic.List<double[][]>();
            /// <summary>
            /// Indexed in step with Garis, so a line and its closed flag share one position; adding
            /// to one list without the other breaks that pairing.
            /// </summary>
            public System.Collections.Generic.List<bool> Tertutup = new System.Collections.Generic.List<bool>();

            public double[] Asal, U, V, Arah;
            public double Tinggi;
            public double Luas;
            public bool Padat;
            public double LuasAlas;
        }

        // ----- sapuan -----

        public class Sapuan
        {
            public double[][] Jalur;
            public double[] Bidang;
            public double Keluar;
            public double[] ArahA, ArahB;
            public double[][] ProfilA, ProfilB;
            public double LuasA, LuasB, Volume;
            public double JariMin;
        }

        // ----- tutup ujung -----

        private class Ujung
        {
            public double[] Pusat, N;
            public double[][] Gelang;
            public double Luas, Jari;
        }

        // ----- loft per bentuk -----

        private sealed class TepiJala
        {
            public int A, B;
            /// <summary>
            /// Cos starts at -1 rather than 0, so an edge never given a value reads as -1.
            /// </summary>
            public double Panjang, Cos = -1;
            public System.Collections.Generic.List<double[]> N = new System.Collections.Generic.List<double[]>();
        }

        public class Loft
        {
            public double[][][] Profil; // per profil, per garis, per titik
            public double[][] Pusat;
            public double[][] Normal;
            public string Arah = "";
            public double Volume, Jari;
            /// <summary>
            /// Rata is itself a Loft, so one Loft can hold a nested second Loft; it stays null
            /// unless assigned.
            /// </summary>
            public Conv3D.Loft Rata;
        }

        // ----- iris bidang -----

        private class Iris
        {
            public double[] Q, N, U, V;
            public double[][] Gelang;
            public double Luas, Cx, Cy;
        }

        // ----- box blok -----

        public class Kotak
        {
            public double[][] Bawah, Atas;
            public double Volume, Jari;
        }

        // ----- sapuan naik -----

        public class SapuanNaik
        {
            public double[] N;          // normal bidang
            public double[][] Jalur;   // di bidang
            public double[] Tau;       // panjang kumulatif ternormalisasi
            public double[] U;
            public double[][] ProfilA, ProfilB;
            public double[] ArahA, ArahB;
            public double Tinggi;

            /// <summary>Titik jalur pada parameter panjang ternormalisasi 0..1.</summary>
            public double[] Titik(double tau)
            {
                // Expects Tau ascending with one entry per Jalur point. Example: Tau {0, 0.5, 1}
                // and tau 0.75 stop the scan at i = 2, giving t = 0.5 and s = 0.5, so the result
                // comes from Jalur[1], Jalur[2] and fraction 0.5.
                int n = Tau.Length;
                if (tau <= 0) return Jalur[0];
                if (tau >= 1) return Jalur[n - 1];
                int i = 1;
                while (i < n - 1 && Tau[i] < tau) i++;
                double t = Tau[i] - Tau[i - 1];
                // Two equal Tau values give t = 0, so s falls back to 0 instead of dividing by
                // zero.
                double s = t > 0 ? (tau - Tau[i - 1]) / t : 0;
                return Tambah(Jalur[i - 1], Kali(Kurang(Jalur[i], Jalur[i - 1]), s));
            }
        }

        /// <summary>
        /// A struct, so assigning or passing a CalonRuntuh copies all eight fields instead of
        /// sharing one instance.
        /// </summary>
        private struct CalonRuntuh
        {
            public double Biaya, X, Y, Z;
            public int U, V, CapU, CapV;
        }
    }
}
