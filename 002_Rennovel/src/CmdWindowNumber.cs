/*
 * Runs window numbering as a Revit command: once the gate check passes, HostNum.Run is called with
 * the Spec() settings, and this repeats while a run sets Ui.Repeat. Each pass catches its own
 * failure and always closes the progress display.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace Rennovel {
// Penomoran Jendela: urutan jendela dalam tiap ruangan.
[Transaction(TransactionMode.Manual)]
public class CmdWindowNumber : IExternalCommand
{
	internal static NumSpec Spec()
	{
		return new NumSpec
		{
			Title = "Penomoran Jendela",
			SeqTitle = "Penomoran Jendela - Nomor Urut per Ruang",
			Noun = "jendela",
			Collect = doc => HostNum.OfCategory(doc, BuiltInCategory.OST_Windows),
			Kosong = "Tidak ada jendela di model ini.",
			TakBisaTulis = "Tidak ada parameter jendela yang bisa ditulis di model ini.",
		};
	}

	public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
	{
		Result hasil;
		bool adaSebelumnya = false;
		Ui.Wrote = false;
		if (!Gerbang.Boleh(cd, "Penomoran Jendela", true)) return Result.Cancelled;
		Bug.Fitur = "Penomoran Jendela";
		try
		{
			do
			{
				// Repeat is cleared before each pass, so the loop ends unless that pass sets it
				// again.
				Ui.Repeat = false;
				Ui.MulaiJalan();
				try
				{
					hasil = HostNum.Run(cd, ref msg, Spec());
				}
				catch (Exception gal)
				{
					Bug.Galat("Penomoran Jendela", gal);
					Ui.Error("Gagal, semua perubahan dibatalkan.");
					hasil = Result.Failed;
				}
				finally { Kemajuan.Selesai(); }
				if (hasil == Result.Succeeded) adaSebelumnya = true;
			} while (Ui.Repeat);
		}
		finally { Bug.Fitur = ""; }
		// Succeeded is returned if any pass succeeded or Ui.Wrote was set, even when the last pass
		// failed or was cancelled.
		return adaSebelumnya || Ui.Wrote ? Result.Succeeded : hasil;
	}
}

}
