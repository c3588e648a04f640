using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rennovel.Konektor
{
    // Peredam kegagalan Revit selama transaksi alat MCP: dialog Revit akan menahan antrian
    // ExternalEvent, jadi peringatan dan error dicatat lalu diselesaikan tanpa dialog.
    internal class Peredam : IFailuresPreprocessor
    {
        public readonly List<string> Galat = new List<string>();
        public readonly List<string> Peringatan = new List<string>();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool selesaikan = false, batal = false;
            foreach (FailureMessageAccessor m in fa.GetFailureMessages())
            {
                string d = "";
                try { d = m.GetDescriptionText() ?? ""; } catch { }
                if (m.GetSeverity() == FailureSeverity.Warning)
                {
                    if (d.Length > 0 && !Peringatan.Contains(d)) Peringatan.Add(d);
                    fa.DeleteWarning(m);
                    continue;
                }
                if (d.Length > 0 && !Galat.Contains(d)) Galat.Add(d);
                // Error yang punya penyelesaian (biasanya: hapus elemen yang bermasalah)
                // diselesaikan; yang tidak, membatalkan transaksi.
                if (m.HasResolutions()) { fa.ResolveFailure(m); selesaikan = true; }
                else batal = true;
            }
            if (batal) return FailureProcessingResult.ProceedWithRollBack;
            return selesaikan ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }
}
