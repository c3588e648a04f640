// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation
    {
        TransactionCommitted = 0, TransactionUndone = 1, TransactionRedone = 2,
        TransactionGroupRolledBack = 3, TransactionRolledBack = 4,
    }

    public partial class RevitAPIEventArgs : EventArgs
    {
        private bool _batal;
        internal RevitAPIEventArgs(bool bisaBatal) { Cancellable = bisaBatal; }
        public bool Cancellable { get; }
        public bool IsCancelled() { return _batal; }
        internal void SetBatal()
        {
            if (!Cancellable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The event cannot be cancelled.");
            _batal = true;
        }
    }

    public partial class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
        internal RevitAPIPreEventArgs(bool bisaBatal) : base(bisaBatal) { }
        public void Cancel() { SetBatal(); }
    }

    public partial class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        internal RevitAPIPostEventArgs() : base(false) { }
    }

    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document _dok;
        private readonly string _nama;
        private readonly List<ElementId> _tambah, _ubah, _hapus;
        private readonly UndoOperation _op;

        internal DocumentChangedEventArgs(Document dok, string nama, List<ElementId> tambah, List<ElementId> ubah, List<ElementId> hapus)
            : this(dok, nama, tambah, ubah, hapus, UndoOperation.TransactionCommitted) { }

        internal DocumentChangedEventArgs(Document dok, string nama, List<ElementId> tambah, List<ElementId> ubah, List<ElementId> hapus, UndoOperation op)
            : base(false)
        {
            _dok = dok; _nama = nama; _tambah = tambah; _ubah = ubah; _hapus = hapus; _op = op;
        }

        public Document GetDocument() { return _dok; }
        public UndoOperation Operation { get { return _op; } }
        /// <summary>
        /// This always holds exactly one name. After an undo or redo, Revit can report the names of
        /// several transactions.
        /// </summary>
        public IList<string> GetTransactionNames() { return new List<string> { _nama }; }
        public ICollection<ElementId> GetAddedElementIds() { return new List<ElementId>(_tambah); }
        public ICollection<ElementId> GetModifiedElementIds() { return new List<ElementId>(_ubah); }
        public ICollection<ElementId> GetDeletedElementIds() { return new List<ElementId>(_hapus); }
    }

    public partial class DocumentClosingEventArgs : RevitAPIPreEventArgs
    {
        internal DocumentClosingEventArgs(Document dok) : base(true) { Document = dok; }
        public Document Document { get; }
    }

    public partial class DocumentOpenedEventArgs : RevitAPIPostEventArgs
    {
        internal DocumentOpenedEventArgs(Document dok) { Document = dok; }
        public Document Document { get; }
    }

    public partial class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        private readonly FailuresAccessor _akses;
        private FailureProcessingResult _hasil = FailureProcessingResult.Continue;

        internal FailuresProcessingEventArgs(FailuresAccessor akses) : base(false) { _akses = akses; }

        public FailuresAccessor GetFailuresAccessor() { return _akses; }
        public FailureProcessingResult GetProcessingResult() { return _hasil; }
        public void SetProcessingResult(FailureProcessingResult result) { _hasil = result; }
    }
}
