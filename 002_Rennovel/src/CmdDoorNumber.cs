/*
 * Runs door numbering as a Revit external command, and supplies a natural string ordering and a
 * legend card width. Execute checks access through Gerbang and tags any failure with the tool
 * name. It then calls HostNum.Run with the door NumSpec, repeating while Ui.Repeat is set. The
 * progress display is closed after every pass, even one that throws.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;


// ── [1] src\CmdDoorLegend.cs ──
namespace Rennovel
{
    public partial class CmdDoorLegend : IExternalCommand
    {

        sealed class CardMeasure { public double pad; public double padS;
            public Lay L;
            /// <summary>
            /// A card's width is the label column plus the wider of two things: the component text
            /// with both paddings, or the value text.
            /// </summary>
            public double Width(Card c) { return L.LabelW + Math.Max(c.CompW + pad + padS, c.ValW); }
        }
    }
}


// ── [2] src\CmdDoorNumber.cs ──
namespace Rennovel
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class CmdDoorNumber : IExternalCommand
    {
        static Func<Document, List<Element>> collectCache;

        internal static NumSpec Spec()
        {
            return new NumSpec
            {
                Title = "Penomoran Pintu",
                SeqTitle = "Penomoran Pintu - Nomor Urut per Ruang",
                Noun = "pintu",
                Kosong = "Tidak ada pintu di model ini.",
                TakBisaTulis = "Tidak ada parameter pintu yang bisa ditulis di model ini.",
                Collect = doc => HostNum.OfCategory(doc,
                                     BuiltInCategory.OST_Doors)
            };
        }

        public Result Execute(ExternalCommandData cd, ref string msg,
                              ElementSet els)
        {
            Result result = Result.Failed;
            bool anySucceeded = false;
            // Ui.Wrote is cleared once, before all passes, so a write in any pass can still make
            // the command report Succeeded.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Penomoran Pintu", true))
            {
                return Result.Cancelled;
            }
            Bug.Fitur = "Penomoran Pintu";   // Kalau gagal, nama alat ikut tercatat
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        result = HostNum.Run(cd, ref msg, Spec());
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat("Penomoran Pintu", ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        result = Result.Failed;
                    }
                    finally
                    {
                        Kemajuan.Selesai();
                    }
                    // A success from any pass is kept, so a later cancelled or failed pass does
                    // not turn the whole run into a failure.
                    anySucceeded |= result == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }
            if (!anySucceeded && !Ui.Wrote)
            {
                return result;
            }

            return Result.Succeeded;
        }
    }
    class NaturalComparer : IComparer<string>
    {
        public int Compare(string a, string b)
        {
            if (a == null) { a = ""; }
            if (b == null) { b = ""; }
            int i = 0;
            int j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int ia = i;
                    int ja = j;
                    while (i < a.Length && char.IsDigit(a[i])) { i++; }
                    while (j < b.Length && char.IsDigit(b[j])) { j++; }
                    // Leading zeros are dropped, so "007" and "7" compare equal and the following
                    // characters decide.
                    string na = a.Substring(ia, i - ia).TrimStart('0');
                    string nb = b.Substring(ja, j - ja).TrimStart('0');
                    // A longer digit run is a larger number, so "D9" sorts before "D10" (run
                    // lengths 1 and 2). Comparing lengths avoids parsing, so long runs cannot
                    // overflow.
                    if (na.Length != nb.Length) { return na.Length - nb.Length; }
                    int c2 = string.CompareOrdinal(na, nb);
                    if (c2 != 0) { return c2; }
                }
                else
                {
                    // Non-digit characters compare case-insensitively by their upper-case code.
                    int d = char.ToUpperInvariant(a[i])
                          - char.ToUpperInvariant(b[j]);
                    if (d != 0) { return d; }
                    i++;
                    j++;
                }
            }
            // When one string runs out, the one with characters left sorts later, e.g. "A" before
            // "A1".
            return (a.Length - i) - (b.Length - j);
        }
    }
}
