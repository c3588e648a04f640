using System;
using System.Drawing;

namespace Rennovel
{
    // Bantuan animasi kecil: campuran warna, kurva pelan di ujung, dan lama gerak.
    internal static class Gerak
    {
        // Campuran linear a -> b per kanal; t dijepit 0..1.
        public static Color Campur(Color a, Color b, double t)
        {
            if (double.IsNaN(t)) t = 0;
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb(
                (int)Math.Round(a.A + (b.A - a.A) * t),
                (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t),
                (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        // Ease-out kubik: cepat di awal, pelan menjelang akhir. t di luar 0..1 dijepit.
        public static double Pelan(double t)
        {
            if (double.IsNaN(t)) return 1;
            t = Math.Max(0, Math.Min(1, t));
            double u = 1 - t;
            return 1 - u * u * u;
        }

        // Lama gerak dalam milidetik untuk jarak sekian piksel: 120 ms ditambah sedikit per
        // piksel, paling lama 420 ms.
        public static int Lama(int jarakPx)
        {
            return Math.Min(420, 120 + Math.Abs(jarakPx) / 2);
        }
    }
}
