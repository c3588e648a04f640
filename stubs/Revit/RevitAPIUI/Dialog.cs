// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): peristiwa DialogBoxShowing (stand-in tidak pernah menampilkan kotak dialog Revit).
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>
        /// Handlers only accumulate here. Revit runs them whenever a dialog or message box is about
        /// to show.
        /// </summary>
        static EventHandler<DialogBoxShowingEventArgs> _kotakDialog;

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing
        {
            add { _kotakDialog += value; }
            remove { _kotakDialog -= value; }
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        internal int Jawaban { get; private set; }
        public string DialogId { get; private set; }
        public bool OverrideResult(int resultCode) { Jawaban = resultCode; return true; }
    }
}
