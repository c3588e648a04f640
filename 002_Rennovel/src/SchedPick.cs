/*
 * Shared pieces for the schedule export and import prompts: the colour-legend note and the query
 * that supplies the schedule names for their combo boxes.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Rennovel
{
    // Schedule list for the PICK prompt: every non-template schedule except title
    // block revision schedules, sorted by name.
    internal static class SchedPick
    {
        /// <summary>
        /// Shown as a note in both the export and import dialogs, so the colour rules read the same
        /// on both sides.
        /// </summary>
        public const string RO_NOTE =
            "Warna kolom di lembar hasil ekspor menandai apa yang boleh kamu ubah.\n\n" +
            "MERAH - terkunci, tidak dibaca saat impor. Isinya parameter type, nilai " +
            "hitungan Revit, dan kolom __ElementId yang menjadi kunci pencocokan " +
            "baris. Mengubahnya membuat baris itu kehilangan pasangan elemennya.\n\n" +
            "KUNING - boleh diisi, tetapi hati-hati. Nilainya menunjuk elemen lain " +
            "seperti Type, Level, atau Phase Created, sehingga mengubahnya " +
            "memindahkan elemen itu, bukan sekadar mengganti teks. Nama yang kamu " +
            "tulis harus sudah ada di proyek; nama yang belum ada ditolak, nilai lama " +
            "tetap dipertahankan, dan selnya didaftar di kotak peringatan setelah " +
            "impor selesai.\n\n" +
            "PUTIH - boleh diisi bebas. Kolom baru yang kamu tambahkan juga masuk sini.";

        /// <summary>
        /// Sorting is ordinal and case-insensitive, so the order does not depend on culture. The
        /// list can be empty, and both callers check Count before reading names[0].
        /// </summary>
        public static List<string> Names(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule))
              .Cast<ViewSchedule>()
              .Where(v => !v.IsTemplate && !v.IsTitleblockRevisionSchedule)
              .Select(v => v.Name)
              .OrderBy(s => s, System.StringComparer.OrdinalIgnoreCase)
              .ToList();
        }
    }
}
