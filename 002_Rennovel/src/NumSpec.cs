using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel {
// Spesifikasi satu fitur penomoran.
internal class NumSpec
{
	public string Title;
	public string SeqTitle;
	/// <summary>
	/// Used in messages only.
	/// </summary>
	public string Noun;                 // "ruang" / "jendela" - untuk pesan saja
	public Func<Document, List<Element>> Collect;
	public string Kosong;
	public string TakBisaTulis;
}
}
