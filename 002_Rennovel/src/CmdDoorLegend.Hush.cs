using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace Rennovel
{
    /// <summary>Legenda HAN dari jenis pintu yang memakai tanda, yang benar‑benar terpasang di gambar.</summary>
    public partial class CmdDoorLegend : IExternalCommand
    {
        /// <summary>Salin elemen tanpa dialog "Duplicate Types" yang menggantung perintah (nilai templat dipertahankan).</summary>
        private static CopyPasteOptions QuietCopy()
        {
            // A fresh options object per call, so each copy gets its own handler and nothing is
            // shared between transactions.
            CopyPasteOptions o = new CopyPasteOptions();
            // If setting the handler throws, the options are still returned and the copy proceeds
            // with default duplicate-type handling.
            try { o.SetDuplicateTypeNamesHandler(new KeepDest()); } catch { }
            return o;
        }
        /// <summary>Buang peringatan/dialog peringatan agar transaksi tidak menggantung (tanpa rollback bila hanya peringatan).</summary>
        private static void Hush(Transaction t)
        {
            Hush(t, null);
        }
        internal static void Hush(Transaction t, List<string> pesan)
        {
            // A null list and false are passed on to Quiet unchanged.
            Hush(t, pesan, false);
        }
        internal static void Hush(Transaction t, List<string> pesan, bool lepas)
        {
            try
            {
                FailureHandlingOptions opsi = t.GetFailureHandlingOptions();
                opsi.SetFailuresPreprocessor(new Quiet(pesan, lepas));
                // Clears the recorded failures when the transaction rolls back.
                opsi.SetClearAfterRollback(true);
                // Options are read, changed and written back, because editing the copy alone does
                // not affect the transaction.
                t.SetFailureHandlingOptions(opsi);
            }
            catch { }
        }
    }
}
