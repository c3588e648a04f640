/*
 * Plain data row pairing a ViewSheet with old and new text values and two flags, with no logic of
 * its own.
 */
using Autodesk.Revit.DB;

namespace Rennovel
{
    internal class SoRow
    {
        public ViewSheet S;
        public string Old;
        public string Name;
        public string New;
        public string NewName;
        /// <summary>
        /// These three start as empty strings rather than null.
        /// </summary>
        public string Folder = "";
        public string Isi = "";
        public string IsiLengkap = "";
        public bool Fix;
        public bool Baru;
    }
}
