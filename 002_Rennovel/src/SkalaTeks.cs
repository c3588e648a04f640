/*
 * Text helpers: DiFolder tests whether a folder path equals, or lies under, any selected folder,
 * using the " > " separator that PilihSheet joins paths with; Teks formats view scales as a "1:N"
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;

namespace Rennovel
{
    /// <summary>Teks daftar skala view dan pencocokan jalur folder sheet.</summary>
    internal static class SkalaTeks
    {
        public static bool DiFolder(string jalur, IEnumerable<string> pilih)
        {
            foreach (string p in pilih)
                if (jalur == p || jalur.StartsWith(p + PISAH_FOLDER, StringComparison.Ordinal)) return true;
            return false;
        }
        public const string PISAH_FOLDER = " > ";

        public static string Teks(IEnumerable<int> skala, string pisah)
        {
            // Values of zero or less are dropped and repeats are removed, so {100, 50, 100, 0}
            // gives "1:50, 1:100".
            var unik = skala.Where(x => x > 0).Distinct().OrderBy(x => x).ToList();
            return string.Join(pisah ?? ", ",
                unik.Select(x => "1:" + x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
