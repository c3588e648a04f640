/*
 * Decides whether a feature may start by logging its context and then checking, in order, account
 * permission, blocking conditions and warnings.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel {
// Pemeriksaan sebelum setiap fitur dijalankan.
internal static class Gerbang
{
	// Mencatat konteks, memeriksa izin akun, lalu halangan dan peringatan.
	// Halangan membatalkan fitur; peringatan meminta konfirmasi.
	public static bool Boleh(ExternalCommandData cd, string fitur, bool mengubah)
	{
		Document doc = null;
		// If reading the active document fails, doc stays null and later checks receive null.
		try { if (cd != null && cd.Application != null && cd.Application.ActiveUIDocument != null) doc = cd.Application.ActiveUIDocument.Document; }
		catch { }

		Audit.Konteks(doc, fitur);

		if (!Akun.Boleh(fitur)) return false;

		// Any blocker cancels the feature with an error that lists the blockers.
		List<string> hlg = Bug.Halangan(doc, fitur, mengubah);
		if (hlg.Count > 0)
		{
			Ui.Error("Fitur \"" + fitur + "\" dibatalkan sebelum mengerjakan apa pun.\n\n"
			  + Nomori(hlg) + "\n\n"
			  + "Selama keadaan itu belum berubah, menjalankannya cuma akan gagal di tengah jalan.");
			return false;
		}

		// Warnings only ask for confirmation, and the user's answer decides.
		List<string> per = Bug.Waspada(doc, fitur, mengubah);
		if (per.Count > 0)
			return Ui.Confirm("Fitur \"" + fitur + "\" boleh jalan, tetapi ada yang perlu kamu tahu dulu."
			  + "\n\n" + Nomori(per) + "\n\nLanjutkan?");

		return true;
	}

	/// <summary>
	/// A single item is shown without a number, while several are numbered from 1 and separated by
	/// blank lines.
	/// </summary>
	private static string Nomori(List<string> s)
	{
		if (s.Count == 1) return s[0];
		string o = "";
		for (int i = 0; i < s.Count; i++) o += (i > 0 ? "\n\n" : "") + (i + 1) + ". " + s[i];
		return o;
	}
}

}
