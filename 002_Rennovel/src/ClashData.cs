/*
 * Holds plain data for a clash report. ClashInfo carries the report header fields, parties and
 * signature blocks. ClashItem holds one clash's descriptive text and its location. ClashHasil
 * gathers the search totals, the clash list and the per-clash element data.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rennovel
{
    /// <summary>Data umum laporan.</summary>
    public class ClashInfo
    {
        public string Proyek = "-", NoProyek = "-", Model = "-", Link = "-", Revit = "-";
        public int JmlElement, JmlDisiplin, Bahasa;
        public bool AdaWorkset;
        /// <summary>
        /// These are the defaults until the report gets its own number and revision.
        /// </summary>
        public string NoReport = "CDR-001", Rev = "0";
        public double TolMm = 25;
        public DateTime Tanggal = DateTime.Today;
        /// <summary>
        /// These arrays hold the ClashPihak and ClashTtd records declared below.
        /// </summary>
        public ClashPihak[] Pihak;
        public ClashTtd[] Ttd;
    }

    public class ClashPihak { public string Peran, Perusahaan; public Lapor.Gambar Logo; }
    public class ClashTtd { public string Kolom, Peran, Nama, Jabatan; }

    /// <summary>Satu baris clash — 10 dimensi penjelasan dan kolom tabel.</summary>
    public class ClashItem
    {
        public string No, Grup, Prio;
        // dimensi
        public string DA, DB, Level, Grid, KatA, TipeA, BerkasA, KatB, TipeB, BerkasB;
        // tabel
        public string Geser, SaranPola;
        /// <summary>
        /// Like the ClashInfo text fields, these start as "-" until set.
        /// </summary>
        public string WsA = "-", WsB = "-";
        // lokasi
        public long IdA, IdB;
        public int Tembus;
        public double X, Y, Z, LvZ;
        public Lapor.Gambar G3, GD;
    }

    /// <summary>Hasil pencarian clash: ringkasan model, semua clash, dan untuk tiap clash
    /// pasangan elemen, transformasi link-nya, level dan titik pusatnya (indeks sama).</summary>
    public class ClashHasil
    {
        public string Model = "-";
        public List<string> Link = new List<string>();
        public bool AdaWorkset;
        public Dictionary<string, int> PerDisiplin = new Dictionary<string, int>();
        public int JmlElement, Calon, Diperiksa;
        public List<ClashItem> Semua = new List<ClashItem>();
        /// <summary>
        /// When a clash is added to Semua, EA, EB, TA, TB, Lv and Pusat must each get an entry at
        /// the same position, or later lookups by index pair a clash with another clash's data.
        /// </summary>
        public List<Element> EA = new List<Element>(), EB = new List<Element>();
        public List<Transform> TA = new List<Transform>(), TB = new List<Transform>();
        public List<Level> Lv = new List<Level>();
        public List<XYZ> Pusat = new List<XYZ>();
    }
}
