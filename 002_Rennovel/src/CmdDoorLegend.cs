/*
 * Revit external command that runs a door schedule drawing routine, repeating it for as long as
 * Ui.Repeat stays set. Execute checks access through Gerbang first, tags error reports with the
 * feature name, and reports any exception from Run before marking that pass Failed. It combines
 * the results of all passes into a single result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel {
    [Transaction(TransactionMode.Manual)]
    public partial class CmdDoorLegend : IExternalCommand {
        /// <summary>
        /// Example: 10 mm of paper times MM gives about 0.0328 ft.
        /// </summary>
        private const double MM = 1.0 / 304.8;  // kaki proyek per millimeter kertas
        private const double INSET = 2.1;
        private const double PAD_PLAIN = 3;     // bantalan tepi, tanpa dimensi
        private const double PAD_DIM = 9;       // bantalan tepi, ada dimensi
        private const double DIM_OFF = 4;
        private const double DIM_EXT = 2;
        private const double BOX = 1.4;
        private const double CAP = 0.716;
        private const double GAP = 10;
        private const double HOST_EXTRA = 200;
        private static readonly string PISAH;
        private static readonly string[][] ROW_FIELD;
        private static readonly string[] ROW_LABEL;
        private static readonly string[] F_KEYNOTE;
        private static readonly string[] F_COUNT;
        private static readonly string[] F_TYPE;
        private static double ViewGap(Job j) { return j.WantDims ? PAD_DIM : PAD_PLAIN; }
        /// <summary>
        /// With dimensions and textH 2.5 this gives 4 + 3 = 7; without dimensions it gives 2.
        /// </summary>
        private static double GapDim(Job j, double textH) { return j.WantDims ? DIM_OFF + textH * 1.2 : textH * 0.8; }
        private static double GapFree(double textH) { return textH * 0.8; }

        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els) {
            Result hasil;
            bool pernahBerhasil = false;
            // Reset here so only output written during this call counts toward the final result.
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, "Gambar Schedule Pintu Otomatis", true)) return Result.Cancelled;
            Bug.Fitur = "Gambar Schedule Pintu Otomatis";
            try {
                do {
                    // Cleared before each pass, so the loop stops unless the flag is set again
                    // during Run.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try {
                        hasil = Run(cd, ref msg, els);
                    } catch (Exception ex) {
                        Bug.Galat("Gambar Schedule Pintu Otomatis", ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        hasil = Result.Failed;
                    } finally {
                        // Runs on success and on failure, so progress is closed before any repeat.
                        Kemajuan.Selesai();
                    }
                    pernahBerhasil |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            } finally { Bug.Fitur = ""; }
            // Example: pass one succeeds and pass two is cancelled, so the call still returns
            // Succeeded.
            if (!pernahBerhasil && !Ui.Wrote) return hasil;
            return Result.Succeeded;
        }
    }
}
