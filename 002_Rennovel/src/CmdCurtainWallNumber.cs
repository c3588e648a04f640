/*
 * Runs the curtain-wall numbering command: after a permission check it passes the curtain-wall
 * settings from Spec to HostNum.Run, repeats the run while Ui.Repeat is set, and turns any
 * exception into a logged failure.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    [Transaction(TransactionMode.Manual)]
    public class CmdCurtainWallNumber : IExternalCommand
    {
        /// <summary>
        /// Bundles the dialog texts and the collector HostNum.CurtainWalls that HostNum.Run works
        /// from; a new instance is built on each call.
        /// </summary>
        internal static NumSpec Spec()
        {
            return new NumSpec
            {
                Title = "Penomoran Curtain Wall",
                SeqTitle = "Penomoran Curtain Wall - Nomor Urut per Ruang",
                Noun = "curtain wall",
                Kosong = "Tidak ada curtain wall di model ini. Yang dicari dinding bertipe curtain dan curtain system, bukan dinding biasa.",
                TakBisaTulis = "Tidak ada parameter curtain wall yang bisa ditulis di model ini.",
                Collect = HostNum.CurtainWalls
            };
        }

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Result r;
            bool w = false;
            // Cleared before the gate check so the final result counts only writes from this
            // invocation.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Penomoran Curtain Wall", true)) return Result.Cancelled;

            Bug.Fitur = "Penomoran Curtain Wall";
            try {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        r = HostNum.Run(cd, ref msg, Spec());
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat("Penomoran Curtain Wall", ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        r = Result.Failed;
                    }
                    finally { Kemajuan.Selesai(); }
                    // Accumulates across passes: if the first pass succeeds and a repeated pass
                    // fails, w stays true and the command still reports Succeeded.
                    w |= r == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            return w || Ui.Wrote ? Result.Succeeded : r;
        }
    }
}
