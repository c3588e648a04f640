// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll); see stubs/Revit.
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>Hasil perintah atau aplikasi eksternal.</summary>
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    /// <summary>Perintah eksternal: satu klik tombol ribbon.</summary>
    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>Aplikasi eksternal: dipanggil Revit saat mulai dan saat ditutup.</summary>
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>Data yang diterima perintah eksternal dari Revit.</summary>
    public partial class ExternalCommandData
    {
        private readonly UIApplication _app;
        private readonly IDictionary<string, string> _jurnal = new Dictionary<string, string>();

        internal ExternalCommandData(UIApplication app) { _app = app; }

        public UIApplication Application { get { return _app; } }
        public IDictionary<string, string> JournalData { get { return _jurnal; } }

        /// <summary>View aktif saat perintah dijalankan.</summary>
        public View View
        {
            get
            {
                UIDocument ui = _app.ActiveUIDocument;
                return ui == null ? null : ui.ActiveView;
            }
        }
    }

    /// <summary>Penangan peristiwa eksternal: dijalankan Revit di utas utamanya.</summary>
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>
    /// Peristiwa eksternal. Raise boleh dari utas mana pun: penangannya diantre, lalu dijalankan
    /// tuan rumah (Inang.JalankanPeristiwa) di utas utama saat menganggur.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> _antre = new List<ExternalEvent>();
        private static readonly AutoResetEvent _bangun = new AutoResetEvent(false);

        private readonly IExternalEventHandler _penangan;
        private bool _menunggu;
        private bool _dibuang;

        private ExternalEvent(IExternalEventHandler penangan) { _penangan = penangan; }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler");
            return new ExternalEvent(handler);
        }

        public bool IsPending { get { lock (_antre) return _menunggu; } }

        public ExternalEventRequest Raise()
        {
            lock (_antre)
            {
                if (_dibuang) return ExternalEventRequest.Denied;
                if (_menunggu) return ExternalEventRequest.Pending;
                _menunggu = true;
                _antre.Add(this);
            }
            _bangun.Set();
            return ExternalEventRequest.Accepted;
        }

        public void Dispose()
        {
            lock (_antre)
            {
                _dibuang = true;
                _menunggu = false;
                _antre.Remove(this);
            }
        }

        /// <summary>Diberi sinyal tiap kali ada Raise: tuan rumah bangun lebih cepat dari timernya.</summary>
        internal static WaitHandle Bangun { get { return _bangun; } }

        /// <summary>Menjalankan semua peristiwa yang sedang diantre; mengembalikan banyaknya.</summary>
        internal static int JalankanAntrean(UIApplication app)
        {
            List<ExternalEvent> giliran;
            lock (_antre)
            {
                giliran = new List<ExternalEvent>(_antre);
                _antre.Clear();
                foreach (ExternalEvent e in giliran) e._menunggu = false;
            }
            // Penangan yang melempar tidak menghalangi yang lain; exception pertama dilempar lagi.
            Exception galat = null;
            foreach (ExternalEvent e in giliran)
            {
                try { e._penangan.Execute(app); }
                catch (Exception x) { if (galat == null) galat = x; }
            }
            if (galat != null) throw new AggregateException(galat);
            return giliran.Count;
        }

        internal static void Kosongkan()
        {
            lock (_antre)
            {
                foreach (ExternalEvent e in _antre) e._menunggu = false;
                _antre.Clear();
            }
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>
    /// Dialog tugas Revit. Tanpa layar Revit, dialognya ditulis ke keluaran tuan rumah dan
    /// dijawab dengan jawaban yang dititipkan (Inang.TitipJawaban), kalau tidak ada: tombol bawaannya.
    /// </summary>
    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public TaskDialogResult Show()
        {
            TaskDialogResult bawaan = DefaultButton != TaskDialogResult.None ? DefaultButton
                : (CommonButtons & TaskDialogCommonButtons.Ok) != 0 || CommonButtons == TaskDialogCommonButtons.None ? TaskDialogResult.Ok
                : (CommonButtons & TaskDialogCommonButtons.Close) != 0 ? TaskDialogResult.Close
                : (CommonButtons & TaskDialogCommonButtons.Yes) != 0 ? TaskDialogResult.Yes
                : TaskDialogResult.Cancel;
            return Inang.Dialog(Title, MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : "\n" + MainContent), bawaan);
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        }

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        }
    }
}
