using System;
using System.Globalization;

namespace Rennovel {

internal static class Dxf2004
{
	// Warna 0..1 ke RGB 0..255; putih murni digeser ke 254.
	public static int[] Rgb(double[] c)
	{
		int[] o = new int[3];
		for (int i = 0; i < 3; i++) o[i] = (int)Math.Round(Math.Max(0, Math.Min(1, c[i])) * 255);
		// Pure white becomes 254,254,254, so exported colour never reads as exactly 255.
		if (o[0] >= 255 && o[1] >= 255 && o[2] >= 255) o[0] = o[1] = o[2] = 254;
		return o;
	}

	// Nama lapis (paling panjang 24 karakter) diberi akhiran "-RRGGBB".
	public static string NamaWarna(string lapis, int[] c)
	{
		string kpl = lapis ?? "0";
		// Only the layer part is cut to 24 characters; the seven-character suffix is added after,
		// giving at most 31.
		if (kpl.Length > 24) kpl = kpl.Substring(0, 24);
		return kpl + "-" + c[0].ToString("X2", IC) + c[1].ToString("X2", IC) + c[2].ToString("X2", IC);
	}

	// Nama yang berakhiran "-RRGGBB" kembali ke warnanya; selain itu null.
	public static int[] WarnaDariNama(string nama)
	{
		// At least eight characters means one name character plus "-RRGGBB".
		if (nama == null || nama.Length < 8 || nama[nama.Length - 7] != '-') return null;
		int[] c = new int[3];
		for (int i = 0; i < 3; i++)
			if (!int.TryParse(nama.Substring(nama.Length - 6 + 2 * i, 2),
			  NumberStyles.AllowHexSpecifier, IC, out c[i])) return null;
		return c;
	}
	private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
}

}
