// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
//
// Kegagalan (failures): bagian stand-in yang mendeteksi masalah memposting
//   doc.PostFailure(new FailureMessage(id).SetFailingElements(ids))
// dengan id dari FailureDefinition.CreateFailureDefinition(id, severity, teks) (terdaftar statis), dan boleh
// menambahkan penyelesaian: pesan.TambahPenyelesaian(FailureResolutionType, IPenyelesaian). Penyelesaian
// DeleteElements tanpa IPenyelesaian menghapus elemen gagal.
// Pemeriksaan bawaan saat Commit (Document.PeriksaTanda): Mark kembar di satu kategori memberi peringatan
// "Elements have duplicate "Mark" values." seperti Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }

    public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, WaitForUserInput = 2, ProceedWithRollBack = 3 }

    public enum FailureResolutionType
    {
        Invalid = -1, Default = 0, MoveElements = 1, DeleteElements = 2, FixElements = 3, DetachElements = 4,
        QuitEditMode = 5, UnlockConstraints = 6, SetValue = 7, SaveDocument = 8, ShowElements = 9, CreateElements = 10,
        Others = 11,
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>Cara menyelesaikan satu kegagalan (diberikan bagian stand-in yang memposting).</summary>
    internal interface IPenyelesaian
    {
        void Selesaikan(Document dok, ICollection<ElementId> elemenGagal);
    }

    [Serializable]
    public partial class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) { var o = obj as FailureDefinitionId; return o != null && o.Guid == Guid; }
        public override int GetHashCode() { return Guid.GetHashCode(); }
    }

    public partial class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> Daftar = new Dictionary<Guid, FailureDefinition>();

        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string message)
        {
            Id = id; Severity = severity; Message = message;
        }

        internal FailureDefinitionId Id { get; }
        internal FailureSeverity Severity { get; }
        internal string Message { get; }

        public FailureSeverity GetSeverity() { return Severity; }
        public string GetDescriptionText() { return Message; }

        /// <summary>
        /// The stub accepts registration at any time; Revit only allows failure definitions to be
        /// registered while the application is starting up.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("id");
            lock (Daftar)
            {
                if (Daftar.ContainsKey(id.Guid))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The failure definition id is already registered.");
                var d = new FailureDefinition(id, severity, messageString ?? "");
                Daftar[id.Guid] = d;
                return d;
            }
        }

        internal static FailureDefinition Cari(FailureDefinitionId id)
        {
            lock (Daftar)
            {
                FailureDefinition d;
                return id != null && Daftar.TryGetValue(id.Guid, out d) ? d : null;
            }
        }
    }

    public partial class FailureMessageKey { }

    [Serializable]
    public partial class FailureMessage
    {
        private readonly FailureDefinitionId _defId;
        private readonly FailureSeverity _berat;
        private readonly string _teks;
        private readonly List<ElementId> _gagal = new List<ElementId>();
        [NonSerialized] internal Dictionary<FailureResolutionType, IPenyelesaian> _selesai = new Dictionary<FailureResolutionType, IPenyelesaian>();

        public FailureMessage(FailureDefinitionId id)
        {
            FailureDefinition d = FailureDefinition.Cari(id);
            if (d == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure definition id is not registered.");
            _defId = id;
            _berat = d.Severity;
            _teks = d.Message;
        }

        public FailureMessage SetFailingElement(ElementId id) { _gagal.Clear(); _gagal.Add(id); return this; }
        public FailureMessage SetFailingElements(ICollection<ElementId> idsToReport) { _gagal.Clear(); _gagal.AddRange(idsToReport); return this; }

        public FailureDefinitionId GetFailureDefinitionId() { return _defId; }
        public string GetDescriptionText() { return _teks; }
        public FailureSeverity GetSeverity() { return _berat; }
        public ICollection<ElementId> GetFailingElements() { return new List<ElementId>(_gagal); }
        public bool HasResolutions() { return _selesai != null && _selesai.Count > 0; }

        internal FailureMessage TambahPenyelesaian(FailureResolutionType jenis, IPenyelesaian cara)
        {
            if (_selesai == null) _selesai = new Dictionary<FailureResolutionType, IPenyelesaian>();
            _selesai[jenis] = cara;
            return this;
        }
    }

    public partial class FailureMessageAccessor
    {
        internal readonly FailureMessage _m;
        internal FailureResolutionType _pilihan = FailureResolutionType.Invalid;
        internal FailureMessageAccessor(FailureMessage m)
        {
            _m = m;
            // The stub sets the first resolution type that was added as the current one, while
            // Revit starts from the default resolution type declared on the failure definition.
            if (m.HasResolutions()) _pilihan = m._selesai.Keys.First();
        }

        public string GetDescriptionText() { return _m.GetDescriptionText(); }
        public FailureSeverity GetSeverity() { return _m.GetSeverity(); }
        public FailureDefinitionId GetFailureDefinitionId() { return _m.GetFailureDefinitionId(); }
        public ICollection<ElementId> GetFailingElementIds() { return _m.GetFailingElements(); }
        public bool HasResolutions() { return _m.HasResolutions(); }
        public bool HasResolutionOfType(FailureResolutionType type) { return _m._selesai != null && _m._selesai.ContainsKey(type); }
        public FailureResolutionType GetCurrentResolutionType() { return _pilihan; }

        public void SetCurrentResolutionType(FailureResolutionType resolutionType)
        {
            if (!HasResolutionOfType(resolutionType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution of that type.");
            _pilihan = resolutionType;
        }
    }

    public partial class FailuresAccessor
    {
        private readonly Document _dok;
        private readonly Transaction _t;
        private readonly List<FailureMessageAccessor> _isi;
        internal bool _batal;

        internal FailuresAccessor(Document dok, Transaction t)
        {
            _dok = dok;
            _t = t;
            _isi = t._tertunda.Select(m => new FailureMessageAccessor(m)).ToList();
        }

        internal IEnumerable<FailureMessage> Sisa { get { return _isi.Select(a => a._m); } }

        public Document GetDocument() { return _dok; }
        public string GetTransactionName() { return _t.GetName(); }
        /// <summary>
        /// Always true in this stub, whereas Revit returns false when the failures come from a
        /// transaction that is being rolled back.
        /// </summary>
        public bool IsTransactionBeingCommitted() { return true; }

        public IList<FailureMessageAccessor> GetFailureMessages() { return new List<FailureMessageAccessor>(_isi); }

        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity)
        {
            return _isi.Where(a => a.GetSeverity() == severity).ToList();
        }

        public FailureSeverity GetSeverity()
        {
            return _isi.Count == 0 ? FailureSeverity.None : _isi.Max(a => a.GetSeverity());
        }

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("failure");
            if (failure.GetSeverity() != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
            _isi.Remove(failure);
        }

        public void DeleteAllWarnings() { _isi.RemoveAll(a => a.GetSeverity() == FailureSeverity.Warning); }

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (failure == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("failure");
            FailureResolutionType jenis = failure.GetCurrentResolutionType();
            IPenyelesaian cara;
            if (failure._m._selesai == null || !failure._m._selesai.TryGetValue(jenis, out cara))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The failure has no current resolution.");
            if (cara != null) cara.Selesaikan(_dok, failure.GetFailingElementIds());
            else if (jenis == FailureResolutionType.DeleteElements)
            {
                var ada = failure.GetFailingElementIds().Where(id => _dok.Elemen(id.Value) != null).ToList();
                if (ada.Count > 0) _dok.Delete(ada);
            }
            _isi.Remove(failure);
        }

        public void RollBackPendingTransaction() { _batal = true; }
        /// <summary>
        /// Always true in this stub, whereas Revit can report that the pending transaction cannot
        /// be rolled back.
        /// </summary>
        public bool CanRollBackPendingTransaction() { return true; }
    }

    public partial class FailureHandlingOptions
    {
        private IFailuresPreprocessor _pra;
        private bool _bersih, _tunda, _modal = true;

        internal FailureHandlingOptions() { }

        internal FailureHandlingOptions Salin()
        {
            return new FailureHandlingOptions { _pra = _pra, _bersih = _bersih, _tunda = _tunda, _modal = _modal };
        }

        public IFailuresPreprocessor GetFailuresPreprocessor() { return _pra; }
        public bool GetClearAfterRollback() { return _bersih; }
        public bool GetDelayedMiniWarnings() { return _tunda; }
        public bool GetForcedModalHandling() { return _modal; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { _pra = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { _bersih = clearAfterRollback; return this; }
        public FailureHandlingOptions SetDelayedMiniWarnings(bool delayedMiniWarnings) { _tunda = delayedMiniWarnings; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool forcedModal) { _modal = forcedModal; return this; }
    }

    public partial class Document
    {
        private static readonly FailureDefinitionId TandaKembar = Definisi("0b8f6b7e-3c51-4a43-9d3e-6f0a8d1c2b11",
            FailureSeverity.Warning, "Elements have duplicate \"Mark\" values.");

        private static FailureDefinitionId Definisi(string guid, FailureSeverity berat, string teks)
        {
            var id = new FailureDefinitionId(new Guid(guid));
            FailureDefinition.CreateFailureDefinition(id, berat, teks);
            return id;
        }

        /// <summary>Seperti Revit: elemen sekategori dengan Mark sama memberi peringatan; peringatan yang
        /// kelompoknya sudah tidak kembar hilang, kelompok baru diposting ke transaksi yang di-commit.</summary>
        internal void PeriksaTanda(Transaction t)
        {
            var kelompok = new List<List<ElementId>>();
            foreach (var g in _elemen.Values.Where(e => !(e is ElementType)).Select(e => new { e, m = Tanda(e) })
                .Where(x => !string.IsNullOrEmpty(x.m)).GroupBy(x => x.e._kategoriId.Value + "|" + x.m))
                if (g.Count() > 1) kelompok.Add(g.Select(x => x.e.Id).ToList());
            Func<ICollection<ElementId>, List<ElementId>, bool> sama = (a, b) => a.Count == b.Count && a.All(b.Contains);
            _isi.Peringatan.RemoveAll(m => m.GetFailureDefinitionId().Equals(TandaKembar) && !kelompok.Any(k => sama(m.GetFailingElements(), k)));
            foreach (List<ElementId> k in kelompok)
                if (!_isi.Peringatan.Any(m => m.GetFailureDefinitionId().Equals(TandaKembar) && sama(m.GetFailingElements(), k)))
                    t._tertunda.Add(new FailureMessage(TandaKembar).SetFailingElements(k));
        }

        private static string Tanda(Element e)
        {
            Parameter p = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) ?? e.get_Parameter(BuiltInParameter.DOOR_NUMBER);
            return p == null ? null : p.AsString();
        }
    }

    /// <summary>Jalannya penanganan kegagalan saat Commit.</summary>
    internal static class Kegagalan
    {
        /// <summary>True bila transaksi boleh di-commit; peringatan yang tersisa dicatat di dokumen.</summary>
        internal static bool Proses(Document dok, Transaction t, FailureHandlingOptions opsi)
        {
            if (t._tertunda.Count == 0) return true;
            var akses = new FailuresAccessor(dok, t);
            IFailuresPreprocessor pra = opsi.GetFailuresPreprocessor();
            if (pra != null && pra.PreprocessFailures(akses) == FailureProcessingResult.ProceedWithRollBack) return false;
            if (akses._batal) return false;
            if (dok.Application != null)
            {
                var a = new FailuresProcessingEventArgs(akses);
                dok.Application.KabariKegagalan(a);
                if (a.GetProcessingResult() == FailureProcessingResult.ProceedWithRollBack || akses._batal) return false;
            }
            // Tanpa pengguna yang bisa memilih penyelesaian, error yang tersisa membatalkan transaksi.
            if (akses.GetSeverity() >= FailureSeverity.Error) return false;
            dok._isi.Peringatan.AddRange(akses.Sisa);
            t._tertunda.Clear();
            return true;
        }
    }
}
