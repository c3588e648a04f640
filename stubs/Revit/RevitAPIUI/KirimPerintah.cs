// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): perintah Revit yang bisa dikirim (PostCommand); stand-in mencatatnya.
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { Legend = 32913 }

    public partial class RevitCommandId
    {
        RevitCommandId(int id, string nama) { Id = id; Name = nama; }
        public int Id { get; private set; }
        public string Name { get; private set; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand)
        {
            return new RevitCommandId((int)postableCommand, "ID_" + postableCommand.ToString().ToUpperInvariant());
        }
    }

    public partial class UIApplication
    {
        /// <summary>Perintah yang dikirim; Revit baru menjalankannya sesudah perintah add-in selesai.</summary>
        internal static readonly List<string> Dikirim = new List<string>();

        public void PostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("commandId");
            lock (Dikirim) Dikirim.Add(commandId.Name);
        }
    }
}
