// Stand-in for Autodesk Revit's API (RevitAPI.dll): phases of a project; see stubs/Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    [Serializable]
    public partial class Phase : Element
    {
        internal Phase(string nama) { _nama = nama; }
    }

    /// <summary>Fase proyek, urut dibuat (urutan waktu).</summary>
    public partial class PhaseArray : APIObject, IEnumerable
    {
        readonly List<Phase> _isi;
        internal PhaseArray(IEnumerable<Phase> isi) { _isi = isi.ToList(); }
        public int Size { get { return _isi.Count; } }
        public Phase get_Item(int i) { return _isi[i]; }
        public IEnumerator GetEnumerator() { return _isi.GetEnumerator(); }
    }

    public partial class Document
    {
        public PhaseArray Phases { get { return new PhaseArray(Semua.OfType<Phase>()); } }

        /// <summary>Fase bawaan proyek baru, seperti templat Revit.</summary>
        internal void BuatFasa()
        {
            Tambah(new Phase("Existing"));
            Tambah(new Phase("New Construction"));
        }
    }

    public partial class ScheduleDefinition
    {
        bool grandTotal;
        public bool ShowGrandTotal { get { return grandTotal; } set { Ubah(); grandTotal = value; } }
    }
}
