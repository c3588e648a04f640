/*
 * Keeps a small per-version log of plugin defects on this machine and runs the checks made before
 * a feature starts. Galat, Terjemahan and PeriksaJendela reduce each defect to a short text and
 * hand it to Catat. Catat folds a repeat into the existing record, increases its count and saves.
 * All of them share one list, which Muat loads lazily from a tab-separated file and Simpan writes
 * back, under one lock. Halangan and Waspada read the document state and the failure counts.
 * Pantau connects a form's events so its layout is checked after it is shown and after each resize
 * settles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;

namespace Rennovel
{
    // Satu catatan cacat: fitur, jenis, ringkasan tanpa pesan/stack trace/jalur, berapa kali.
    internal class BugCatatan
    {
        /// <summary>
        /// When the defect was last recorded; Simpan writes it as a tick count and Muat reads it
        /// back as local time.
        /// </summary>
        public DateTime Waktu;
        public string Fitur = "";
        public string Jenis = "";
        public string Ringkas = "";
        /// <summary>
        /// How many times this same feature/kind/summary has occurred; a repeat increases it rather
        /// than adding a row.
        /// </summary>
        public int Jumlah;
    }

    /// <summary>
    /// Catatan cacat plugin di komputer ini, per versi (ditampilkan "Cek Bug" / CmdBug): fitur
    /// yang gagal, teks yang belum diterjemahkan, dan jendela yang tulisannya terpotong. Yang
    /// disimpan hanya jenis exception dan tempatnya, tidak pernah pesan, stack trace, atau jalur
    /// berkas. Catatan yang sama dihitung, bukan ditambah. Juga pemeriksaan sebelum fitur jalan
    /// (Halangan, Waspada) untuk Gerbang.
    /// </summary>
    internal static class Bug
    {
        /// <summary>
        /// These three strings are stored verbatim in the Jenis column, so changing one breaks
        /// matching against records already saved on disk.
        /// </summary>
        public const string GALAT = "Galat program";
        public const string TERJEMAHAN = "Teks belum diterjemahkan";
        public const string TAMPILAN = "Tampilan jendela";

        // Batas catatan per jenis, supaya daftar (dan berkasnya) tetap kecil.
        private const int MAKS_GALAT = 300, MAKS_TERJEMAHAN = 300, MAKS_TAMPILAN = 100;
        /// <summary>
        /// Maximum length of an untranslated-text summary; Pendek cuts longer text here and appends
        /// "...".
        /// </summary>
        private const int PANJANG_TEKS = 120;
        /// <summary>
        /// Minimum gap between saves that are not forced; a save attempted sooner is skipped and
        /// the list stays dirty.
        /// </summary>
        private const int SELA_SIMPAN_MS = 5000;

        /// <summary>
        /// Guards _daftar, _kotor and _disimpan; every reader and writer of the list takes it,
        /// including the ProcessExit handler.
        /// </summary>
        private static readonly object _kunci = new object();
        /// <summary>
        /// Null until Muat first runs; after that it is the single in-memory copy of the file.
        /// </summary>
        private static List<BugCatatan> _daftar;
        /// <summary>
        /// True when the list has changed since the last successful write; Simpan does nothing
        /// while it is false.
        /// </summary>
        private static bool _kotor;
        /// <summary>
        /// Environment.TickCount at the last successful write, used for the save throttle.
        /// </summary>
        private static int _disimpan;
        /// <summary>
        /// Ensures the ProcessExit save handler is attached only once.
        /// </summary>
        private static bool _pasangKeluar;
        /// <summary>
        /// Per-thread reentrancy flag: a Lang or Theme call made while recording cannot record
        /// again on the same thread.
        /// </summary>
        [ThreadStatic] private static bool _sibuk;
        private static string _fitur = "";

        // Fitur yang sedang berjalan; "" di luar fitur.
        public static string Fitur
        {
            get { return _fitur; }
            set { _fitur = value ?? ""; }
        }

        /// <summary>
        /// Path of the log file under the user's roaming AppData, with a separate file for each
        /// plugin version.
        /// </summary>
        internal static string Berkas
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Rennovel", "bug-" + Util.VERSION + ".txt");
            }
        }

        // Galat: jenis exception dan tempat ia dilempar (kelas.metode), tanpa pesannya.
        public static void Galat(string fitur, Exception e)
        {
            // A wrapping exception is replaced by its innermost cause first, so a failure reached
            // through reflection or a static constructor is recorded under the real exception
            // type.
            if (e == null) return;
            while ((e is TargetInvocationException || e is TypeInitializationException) && e.InnerException != null) e = e.InnerException;
            // For example, the summary becomes "NullReferenceException - Kelas.Metode": the type
            // name plus the declaring type and method from TargetSite, which is read inside a try.
            string ringkas = e.GetType().Name;
            try
            {
                MethodBase m = e.TargetSite;
                if (m != null) ringkas += " - " + (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
            }
            catch { }
            // An empty feature argument falls back to the feature currently running; galat records
            // are saved at once rather than throttled.
            Catat(string.IsNullOrEmpty(fitur) ? Fitur : fitur, GALAT, ringkas, MAKS_GALAT, true);
        }

        // Teks yang tampil tanpa terjemahan (dipanggil Lang untuk tiap teks yang tak ada di kamus).
        public static void Terjemahan(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Untranslated text is recorded under the running feature and saved with the throttle,
            // because it can arrive in bursts.
            Catat(Fitur, TERJEMAHAN, Pendek(s), MAKS_TERJEMAHAN, false);
        }

        /// <summary>
        /// Collapses line breaks and tabs into spaces; for example, 130 characters become the first
        /// 120 followed by "...".
        /// </summary>
        private static string Pendek(string s)
        {
            s = s.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            return s.Length <= PANJANG_TEKS ? s : s.Substring(0, PANJANG_TEKS) + "...";
        }

        /// <summary>
        /// Merges a defect into the list: a record with the same kind, feature and summary is
        /// counted again. A new record is added only while its kind is below the cap maxs.
        /// </summary>
        private static void Catat(string fitur, string jenis, string ringkas, int maks, bool segera)
        {
            // Lang/Theme yang dipanggil dari sini tidak boleh mencatat lagi ke sini.
            if (_sibuk) return;
            // Set before anything that could call back into Bug and reset in finally, so an
            // exception cannot leave recording blocked on this thread.
            _sibuk = true;
            try
            {
                lock (_kunci)
                {
                    Muat();
                    fitur = fitur ?? "";
                    int sejenis = 0;
                    foreach (BugCatatan c in _daftar)
                    {
                        // Only records of the same kind count toward the cap and are candidates
                        // for merging.
                        if (c.Jenis != jenis) continue;
                        sejenis++;
                        if (c.Fitur == fitur && c.Ringkas == ringkas)
                        {
                            c.Jumlah++;
                            c.Waktu = DateTime.Now;
                            _kotor = true;
                            // Saves with segera, so the throttle applies unless the caller forced
                            // the write.
                            Simpan(segera);
                            return;
                        }
                    }
                    // Once a kind has maks records, for example 300 galat entries, a new distinct
                    // defect is dropped. Existing records still have their counts increased.
                    if (sejenis >= maks) return;
                    _daftar.Add(new BugCatatan { Waktu = DateTime.Now, Fitur = fitur, Jenis = jenis, Ringkas = ringkas, Jumlah = 1 });
                    _kotor = true;
                    Simpan(segera);
                }
            }
            catch { }
            finally { _sibuk = false; }
        }

        /// <summary>
        /// Forces any throttled change to disk and returns copies, so callers can read or modify
        /// the result without touching the shared list.
        /// </summary>
        public static List<BugCatatan> Semua()
        {
            lock (_kunci)
            {
                Muat();
                Simpan(true);
                var hasil = new List<BugCatatan>();
                foreach (BugCatatan c in _daftar)
                    hasil.Add(new BugCatatan { Waktu = c.Waktu, Fitur = c.Fitur, Jenis = c.Jenis, Ringkas = c.Ringkas, Jumlah = c.Jumlah });
                return hasil;
            }
        }

        /// <summary>
        /// Clears every kind and writes at once, leaving an empty file.
        /// </summary>
        public static void Bersihkan()
        {
            lock (_kunci)
            {
                Muat();
                _daftar.Clear();
                _kotor = true;
                Simpan(true);
            }
        }

        // ----- berkas: satu catatan per baris, kolom dipisah tab -----
        private static void Muat()
        {
            // Runs only once; later calls reuse the in-memory list, so edits made to the file
            // afterwards are not read back.
            if (_daftar != null) return;
            _daftar = new List<BugCatatan>();
            if (!_pasangKeluar)
            {
                _pasangKeluar = true;
                // Flushes throttled changes when the process exits; this handler is the only path
                // that writes them if no later forced save occurs.
                try { AppDomain.CurrentDomain.ProcessExit += delegate { lock (_kunci) Simpan(true); }; } catch { }
            }
            try
            {
                string p = Berkas;
                if (!File.Exists(p)) return;
                foreach (string baris in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string[] k = baris.Split('\t');
                    long t; int n;
                    // A line with fewer than five fields, or a tick count or count that does not
                    // parse, is skipped rather than failing the whole load.
                    if (k.Length < 5 || !long.TryParse(k[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out t)
                        || !int.TryParse(k[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) continue;
                    _daftar.Add(new BugCatatan { Waktu = new DateTime(t, DateTimeKind.Local), Fitur = k[1], Jenis = k[2], Ringkas = k[3], Jumlah = n });
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the whole list when it is dirty; paksa skips the five-second throttle.
        /// </summary>
        private static void Simpan(bool paksa)
        {
            if (!_kotor || _daftar == null) return;
            int kini = Environment.TickCount;
            // The subtraction is unchecked, so it stays correct when TickCount wraps. A negative
            // difference does not count as recent. For example, last save at 1000 and now 3000
            // gives 2000 < 5000, so the write is skipped.
            if (!paksa && unchecked(kini - _disimpan) < SELA_SIMPAN_MS && unchecked(kini - _disimpan) >= 0) return;
            try
            {
                string p = Berkas;
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                var baris = new List<string>();
                foreach (BugCatatan c in _daftar)
                    baris.Add(c.Waktu.Ticks.ToString(CultureInfo.InvariantCulture) + "\t" + Bersih(c.Fitur) + "\t" + Bersih(c.Jenis)
                        + "\t" + Bersih(c.Ringkas) + "\t" + c.Jumlah.ToString(CultureInfo.InvariantCulture));
                // UTF-8 without a BOM, one record per line, in the column order Muat expects.
                File.WriteAllLines(p, baris.ToArray(), new UTF8Encoding(false));
                _kotor = false;
                // The dirty flag is cleared only after the write succeeds, so a failed write is
                // retried on the next save.
                _disimpan = kini;
            }
            catch { }
        }

        /// <summary>
        /// Tabs and line breaks would split a record into extra columns or lines, so they become
        /// spaces.
        /// </summary>
        private static string Bersih(string s)
        {
            return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        // ----- pemeriksaan sebelum fitur berjalan (Gerbang) -----

        // Keadaan yang pasti membuat fitur gagal di tengah jalan; fitur dibatalkan. Fitur yang
        // tidak mengubah model tidak terhalang apa pun di sini - ia memeriksa dokumennya sendiri.
        public static List<string> Halangan(Document doc, string fitur, bool mengubah)
        {
            var h = new List<string>();
            // A feature that does not change the model gets an empty list, even without an open
            // document.
            if (!mengubah) return h;
            if (doc == null)
            {
                h.Add(Lang.T("Belum ada proyek atau family yang terbuka, padahal fitur ini menulis ke model. Buka dulu dokumennya."));
                return h;
            }
            bool bacaSaja = false, sibuk = false;
            try { bacaSaja = doc.IsReadOnly; } catch { }
            // A document reporting IsModifiable is treated as already in the middle of another
            // edit.
            try { sibuk = doc.IsModifiable; } catch { }
            if (bacaSaja)
                h.Add(Lang.T("Dokumen ini terbuka read-only, jadi perubahan apa pun tidak bisa disimpan ke model. Buka dokumennya dengan izin tulis."));
            if (sibuk)
                h.Add(Lang.T("Revit sedang di tengah pengeditan lain (misalnya mode sketsa atau edit group). Selesaikan atau batalkan dulu pengeditan itu."));
            return h;
        }

        // Yang perlu diketahui pengguna sebelum melanjutkan; ia memilih sendiri (Ui.Confirm).
        public static List<string> Waspada(Document doc, string fitur, bool mengubah)
        {
            var w = new List<string>();
            // Sums the counts of all galat records for this feature in this version's file; any
            // sum above zero produces a single warning.
            if (!mengubah || string.IsNullOrEmpty(fitur)) return w;
            int kali = 0;
            lock (_kunci)
            {
                Muat();
                foreach (BugCatatan c in _daftar)
                    if (c.Jenis == GALAT && c.Fitur == fitur) kali += c.Jumlah;
            }
            if (kali > 0)
                w.Add(Lang.F("Fitur ini sudah {0} kali gagal di komputer ini pada versi {1}. Simpan proyekmu dulu supaya mudah kembali kalau gagal lagi.", kali, Util.VERSION));
            return w;
        }

        // ----- pemeriksaan jendela -----

        // Memeriksa jendela saat tampil dan tiap kali ukurannya berhenti berubah.
        public static void Pantau(Form f, string nama)
        {
            if (f == null) return;
            // A 400 ms timer debounces resizing: each Resize restarts it, so the check runs only
            // once resizing has stopped for 400 ms.
            var jeda = new System.Windows.Forms.Timer { Interval = 400 };
            jeda.Tick += delegate { jeda.Stop(); PeriksaJendela(f, nama); };
            f.Shown += delegate { PeriksaJendela(f, nama); };
            f.Resize += delegate { if (f.Visible) { jeda.Stop(); jeda.Start(); } };
            // The timer belongs to this form and is disposed when the form closes.
            f.FormClosed += delegate { jeda.Dispose(); };
        }

        // Tulisan yang terpotong dan kontrol yang keluar dari induknya dicatat sebagai cacat
        // tampilan jendela itu.
        public static void PeriksaJendela(Form f, string nama)
        {
            // Hidden or disposed forms are not measured.
            if (f == null || f.IsDisposed || !f.Visible) return;
            var temuan = new List<string>();
            // If the walk throws, all findings from this pass are discarded rather than recording
            // only some of them.
            try { Periksa(f, temuan); } catch { return; }
            // The given name, or the form caption when it is null, is stored as the feature of
            // each layout record.
            foreach (string t in temuan) Catat(nama ?? f.Text, TAMPILAN, t, MAKS_TAMPILAN, false);
        }

        /// <summary>
        /// Walks visible controls recursively and adds a description for each clipped text or
        /// out-of-bounds control.
        /// </summary>
        private static void Periksa(Control induk, List<string> temuan)
        {
            foreach (Control c in induk.Controls)
            {
                if (!c.Visible) continue;
                string masalah = null;
                string teks = c.Text ?? "";
                if (teks.Length > 0 && c.Width > 0 && c.Height > 0)
                {
                    if (c is Label && !((Label)c).AutoSize)
                    {
                        // A fixed-size label is measured with word wrap at its inner width; the
                        // text is flagged when it needs more than 2 px beyond the inner height.
                        Size perlu = TextRenderer.MeasureText(teks, c.Font, new Size(Math.Max(1, c.Width - c.Padding.Horizontal), int.MaxValue),
                            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
                        if (perlu.Height > c.Height - c.Padding.Vertical + 2) masalah = "Tulisan terpotong";
                    }
                    else if (c is Button && !((Button)c).AutoSize && teks.IndexOf('\n') < 0)
                    {
                        // Single-line text on a fixed-size button is measured unwrapped against
                        // its width less 4 px.
                        int perlu = TextRenderer.MeasureText(teks, c.Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
                        if (perlu > c.Width - 4) masalah = "Tulisan tombol terpotong";
                    }
                    else if (c is CheckBox && !((CheckBox)c).AutoSize)
                    {
                        // About 20 px of a fixed-size check box is reserved for the box itself
                        // before the text is wrapped.
                        Size perlu = TextRenderer.MeasureText(teks, c.Font, new Size(Math.Max(1, c.Width - 20), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                        if (perlu.Height > c.Height + 2) masalah = "Tulisan terpotong";
                    }
                }
                var sc = induk as ScrollableControl;
                // Controls inside flow or table layouts, or inside a scrolling parent, may
                // legitimately extend beyond the visible area, so the bounds check skips them.
                bool diatur = induk is FlowLayoutPanel || induk is TableLayoutPanel || (sc != null && sc.AutoScroll);
                // A tolerance of 1 px applies; for example, Right 302 in a parent 300 px wide is
                // flagged, while 301 is not.
                if (masalah == null && !diatur && c.Dock == DockStyle.None
                    && (c.Right > induk.ClientSize.Width + 1 || c.Bottom > induk.ClientSize.Height + 1 || c.Left < -1 || c.Top < -1))
                    masalah = "Kontrol keluar dari jendela";
                if (masalah != null) temuan.Add(masalah + ": " + c.GetType().Name + Cuplik(teks));
                // The children of a DataGridView are not walked.
                if (c.HasChildren && !(c is DataGridView)) Periksa(c, temuan);
            }
        }

        // Potongan tulisan kontrol, kecuali yang tampak seperti jalur berkas.
        private static string Cuplik(string teks)
        {
            // Text containing a slash or backslash is left out of the record so that no file path
            // is stored; other text is cut to 40 characters.
            if (teks.Length == 0 || teks.IndexOf('\\') >= 0 || teks.IndexOf('/') >= 0) return "";
            teks = teks.Replace("\r", " ").Replace("\n", " ");
            return " '" + (teks.Length <= 40 ? teks : teks.Substring(0, 40) + "...") + "'";
        }
    }
}
