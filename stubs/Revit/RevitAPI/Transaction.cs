// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Transaksi: Start mengambil snapshot dokumen (Document.Potret), RollBack memulihkannya, Commit menjalankan
// penanganan kegagalan (IFailuresPreprocessor, lalu event FailuresProcessing; error yang tersisa membuat
// transaksi di-roll back, peringatan yang tersisa masuk doc.GetWarnings()) lalu memicu DocumentChanged dengan id
// yang ditambah, diubah dan dihapus. Kegagalan diposting bagian stand-in lain lewat doc.PostFailure(pesan) selama
// transaksi terbuka.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models the transaction lifecycle over a Document whose fields it shares: _transaksi holds
    /// the single open Transaction, while _sub and _grup are stacks of open sub-transactions and
    /// transaction groups, each keeping its own snapshot. A sub-transaction needs an open
    /// transaction, and a group can start only when none is open. Both must end from the top of
    /// their stack, a transaction cannot end while a sub-transaction is open, and a group cannot
    /// end while a transaction is open. Dispose on a still-started object first rolls back whatever
    /// sits above it on its stack, then itself. A group's Dispose does nothing while a transaction
    /// is open.
    /// </summary>
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }

    public partial class Transaction : IDisposable
    {
        private readonly Document _dok;
        private string _nama;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Document.Cuplikan _awal;
        private FailureHandlingOptions _opsi = new FailureHandlingOptions();
        internal readonly List<FailureMessage> _tertunda = new List<FailureMessage>();

        public Transaction(Document document) : this(document, "") { }

        public Transaction(Document document, string name)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _dok = document;
            _nama = name ?? "";
        }

        public bool IsValidObject { get { return _dok.IsValidObject; } }
        public string GetName() { return _nama; }
        public void SetName(string name) { _nama = name ?? ""; }
        public TransactionStatus GetStatus() { return _status; }
        public bool HasStarted() { return _status != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack; }

        public FailureHandlingOptions GetFailureHandlingOptions() { return _opsi.Salin(); }

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            if (options == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");
            _opsi = options.Salin();
        }

        public TransactionStatus Start(string name)
        {
            _nama = name ?? "";
            return Start();
        }

        public TransactionStatus Start()
        {
            if (HasStarted())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(_nama))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction does not have a valid name assigned.");
            if (!_dok.IsValidObject)
                throw new Autodesk.Revit.Exceptions.InvalidObjectException("The document is closed.");
            if (_dok.IsReadOnly || _dok.IsLinked)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only: a transaction cannot be started.");
            if (_dok._transaksi != null || _dok._dalamAcara)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet, or the document is in a state in which it cannot start a new transaction (e.g. during failure handling or a read-only mode, which could be either permanent or temporary).");
            if (_dok.Application != null) _dok.Application.PeriksaKonteks();
            _awal = _dok.Potret();
            _dok._transaksi = this;
            _status = TransactionStatus.Started;
            return _status;
        }

        private void PastikanTerbuka()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started yet or has already ended.");
            if (_dok._sub.Count > 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction cannot end while a sub-transaction is open.");
        }

        public TransactionStatus Commit() { return Commit(_opsi); }

        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            PastikanTerbuka();
            if (options == null) options = _opsi;
            _dok.PeriksaTanda(this);
            if (!Kegagalan.Proses(_dok, this, options))
            {
                Batal(options.GetClearAfterRollback());
                return _status;
            }
            var tambah = new List<ElementId>();
            var ubah = new List<ElementId>();
            var hapus = new List<ElementId>();
            _dok.Beda(_awal, tambah, ubah, hapus);
            _dok.RapikanPeringatan();
            _dok._transaksi = null;
            _awal = null;
            _status = TransactionStatus.Committed;
            if (tambah.Count + ubah.Count + hapus.Count > 0) _dok.IsModified = true;
            if (_dok.Application != null)
                _dok.Application.KabariBerubah(new DocumentChangedEventArgs(_dok, _nama, tambah, ubah, hapus));
            return _status;
        }

        public TransactionStatus RollBack() { return RollBack(_opsi); }

        public TransactionStatus RollBack(FailureHandlingOptions options)
        {
            PastikanTerbuka();
            Batal(true);
            return _status;
        }

        private void Batal(bool bersihkan)
        {
            _dok.Pulihkan(_awal);
            _dok._transaksi = null;
            _awal = null;
            _tertunda.Clear();
            _status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
            {
                while (_dok._sub.Count > 0) _dok._sub[_dok._sub.Count - 1].RollBack();
                RollBack();
            }
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document _dok;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Document.Cuplikan _awal;

        public SubTransaction(Document document)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _dok = document;
        }

        public bool IsValidObject { get { return _dok.IsValidObject; } }
        public TransactionStatus GetStatus() { return _status; }
        public bool HasStarted() { return _status != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack; }

        public TransactionStatus Start()
        {
            if (HasStarted())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            if (_dok._transaksi == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            _awal = _dok.Potret();
            _dok._sub.Add(this);
            _status = TransactionStatus.Started;
            return _status;
        }

        private void PastikanTerakhir()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The sub-transaction has not been started yet or has already ended.");
            if (_dok._sub[_dok._sub.Count - 1] != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An inner sub-transaction is still open.");
        }

        public TransactionStatus Commit()
        {
            PastikanTerakhir();
            _dok._sub.Remove(this);
            _awal = null;
            _status = TransactionStatus.Committed;
            return _status;
        }

        public TransactionStatus RollBack()
        {
            PastikanTerakhir();
            _dok.Pulihkan(_awal);
            _dok._sub.Remove(this);
            _awal = null;
            _status = TransactionStatus.RolledBack;
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _dok._sub.Count > 0)
            {
                while (_dok._sub[_dok._sub.Count - 1] != this) _dok._sub[_dok._sub.Count - 1].RollBack();
                RollBack();
            }
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _dok;
        private string _nama;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private Document.Cuplikan _awal;

        public TransactionGroup(Document document) : this(document, "") { }

        public TransactionGroup(Document document, string name)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _dok = document;
            _nama = name ?? "";
        }

        public bool IsValidObject { get { return _dok.IsValidObject; } }
        public string GetName() { return _nama; }
        public void SetName(string name) { _nama = name ?? ""; }
        public TransactionStatus GetStatus() { return _status; }
        public bool HasStarted() { return _status != TransactionStatus.Uninitialized; }
        public bool HasEnded() { return _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack; }

        public TransactionStatus Start(string name)
        {
            _nama = name ?? "";
            return Start();
        }

        public TransactionStatus Start()
        {
            if (HasStarted())
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has already been started.");
            if (_dok._transaksi != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started while a transaction is open.");
            if (_dok.IsReadOnly || !_dok.IsValidObject)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not modifiable.");
            if (_dok.Application != null) _dok.Application.PeriksaKonteks();
            _awal = _dok.Potret();
            _dok._grup.Add(this);
            _status = TransactionStatus.Started;
            return _status;
        }

        private void PastikanTerakhir()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group has not been started yet or has already ended.");
            if (_dok._transaksi != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction group cannot end while a transaction is open.");
            if (_dok._grup[_dok._grup.Count - 1] != this)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("An inner transaction group is still open.");
        }

        public TransactionStatus Commit()
        {
            PastikanTerakhir();
            _dok._grup.Remove(this);
            _awal = null;
            _status = TransactionStatus.Committed;
            return _status;
        }

        /// <summary>Menyatukan transaksi di dalamnya menjadi satu (di stand-in tanpa riwayat undo sama dengan Commit).</summary>
        public TransactionStatus Assimilate() { return Commit(); }

        public TransactionStatus RollBack()
        {
            PastikanTerakhir();
            var tambah = new List<ElementId>();
            var ubah = new List<ElementId>();
            var hapus = new List<ElementId>();
            _dok.Beda(_awal, tambah, ubah, hapus);
            _dok.Pulihkan(_awal);
            _dok._grup.Remove(this);
            _awal = null;
            _status = TransactionStatus.RolledBack;
            // Yang dibatalkan kembali seperti semula: tambahan menjadi hapusan dan sebaliknya.
            if (_dok.Application != null && tambah.Count + ubah.Count + hapus.Count > 0)
                _dok.Application.KabariBerubah(new DocumentChangedEventArgs(_dok, _nama, hapus, ubah, tambah, UndoOperation.TransactionGroupRolledBack));
            return _status;
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started && _dok._transaksi == null)
            {
                while (_dok._grup[_dok._grup.Count - 1] != this) _dok._grup[_dok._grup.Count - 1].RollBack();
                RollBack();
            }
        }
    }

    public partial class Document
    {
        /// <summary>Memposting kegagalan ke transaksi yang terbuka; diproses saat Commit.</summary>
        public FailureMessageKey PostFailure(FailureMessage failure)
        {
            if (failure == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("failure");
            if (_transaksi == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failures can only be posted inside an open transaction.");
            _transaksi._tertunda.Add(failure);
            // This stub returns a new default key on every call, unlike Revit, where the returned
            // key identifies the failure that was posted.
            return new FailureMessageKey();
        }

        /// <summary>Peringatan yang elemen gagalnya sudah tidak ada dibuang.</summary>
        internal void RapikanPeringatan()
        {
            _isi.Peringatan.RemoveAll(m => m.GetFailingElements().Count > 0 && m.GetFailingElements().All(id => Elemen(id.Value) == null));
        }
    }
}
