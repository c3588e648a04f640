/*
 * Records what each feature run does to a Revit document and keeps those records as JSON, one file
 * per document. Konteks opens a run and takes a snapshot of warnings and system counts. While a
 * feature is active, the DocumentChanged handler collects added, modified and deleted element ids,
 * and NilaiLama captures parameter values before their first write. Detak or document closing then
 * calls Tutup, which compares the before and after state, rates the run and saves it. All state is
 * static, so only one run is open at a time; later undo or redo of a saved run's transactions
 * flags that saved record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Rennovel.Konektor;

namespace Rennovel
{
    // Perekam tiap running fitur plugin ini: elemen yang dibuat, diubah, dan dihapus, peringatan
    // Revit dan barang sistem BIM sebelum dan sesudahnya, dan nilai parameter lama supaya bisa
    // dipulihkan. Catatannya disimpan per berkas di %APPDATA%\Rennovel.
    internal static class Audit
    {
        /// <summary>
        /// Title passed to Bug.Galat with every exception the auditor catches.
        /// </summary>
        public const string JUDUL = "Auditor Model";

        // Barang sistem BIM yang dihitung; urutannya urutan SisSebelum / SisSesudah.
        public static readonly string[] SISTEM = { "Level", "Grid", "View", "Sheet" };

        /// <summary>
        /// Action values stored in AuditElemen.Aksi and written to the file, so changing them
        /// changes how older saved records compare.
        /// </summary>
        public const string BUAT = "Dibuat";
        public const string UBAH = "Diubah";
        public const string HAPUS = "Dihapus";
        /// <summary>
        /// Status values set by Tutup: AMAN when no reason was found, PERIKSA otherwise.
        /// </summary>
        public const string AMAN = "Aman";
        public const string PERIKSA = "Periksa";

        private const int SIMPAN_MAKS = 200;   // running per berkas
        private const int ELEMEN_MAKS = 1000;  // rincian elemen per running

        private static ControlledApplication _app;

        // Running yang sedang terbuka dan yang dikumpulkannya.
        private static AuditJalan _jalan;
        private static Document _doc;
        private static string _berkas;
        /// <summary>
        /// Keyed by numeric element id, so each element has one entry per run whatever the number
        /// of events.
        /// </summary>
        private static readonly Dictionary<long, AuditElemen> _elemen = new Dictionary<long, AuditElemen>();
        /// <summary>
        /// Keyed by AuditNilai.Kunci (element id, '|', parameter key), so each parameter of each
        /// element is captured once.
        /// </summary>
        private static readonly Dictionary<string, AuditNilai> _nilai = new Dictionary<string, AuditNilai>(StringComparer.Ordinal);
        /// <summary>
        /// Warning keys present when the run opened; Tutup lists only warnings whose keys are not
        /// in this set.
        /// </summary>
        private static HashSet<string> _wLama = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names of the transactions committed during the run; Tutup hands this set to Riwayat by
        /// reference.
        /// </summary>
        private static HashSet<string> _transaksi = new HashSet<string>(StringComparer.Ordinal);

        // Waktu menunggu pengguna di jendela modal selama running terbuka.
        private static readonly Stopwatch _tunggu = new Stopwatch();
        /// <summary>
        /// Depth of nested modal windows; the stopwatch runs only while this is above zero.
        /// </summary>
        private static int _modal;

        // Running sesi ini yang bisa di-Undo / Redo, dikenali dari nama transaksinya.
        private class Riwayat
        {
            /// <summary>
            /// Riwayat keeps the document, file path and record so that a later undo can rewrite
            /// the right file without an open run.
            /// </summary>
            public Document Doc;
            public string Berkas;
            public AuditJalan Jalan;
            public HashSet<string> Nama;
        }
        private static readonly List<Riwayat> _riwayat = new List<Riwayat>();

        /// <summary>
        /// Hooks the document and modal events; Akhiri must undo each subscription made here.
        /// </summary>
        public static void Pasang(ControlledApplication app)
        {
            _app = app;
            app.DocumentChanged += Berubah;
            app.DocumentClosing += Ditutup;
            System.Windows.Forms.Application.EnterThreadModal += MulaiTunggu;
            System.Windows.Forms.Application.LeaveThreadModal += AkhirTunggu;
        }

        public static void Akhiri()
        {
            // A run still open is closed and saved without a fallback document before unhooking.
            if (_jalan != null) Tutup(null);
            if (_app != null)
            {
                _app.DocumentChanged -= Berubah;
                _app.DocumentClosing -= Ditutup;
                _app = null;
            }
            System.Windows.Forms.Application.EnterThreadModal -= MulaiTunggu;
            System.Windows.Forms.Application.LeaveThreadModal -= AkhirTunggu;
        }

        // Awal running: dicatat sebelum izin akun diperiksa, jadi running yang ditolak ikut tercatat.
        // Auditor yang gagal dicatat sebagai cacatnya sendiri dan tidak menghalangi fiturnya.
        public static void Konteks(Document doc, string fitur)
        {
            try
            {
                // An unclosed previous run is saved first, so starting a new one never discards
                // it.
                if (_jalan != null) Tutup(null);
                // Kode is the first 12 hex digits of a new GUID and is the key Tulis uses to
                // replace a saved record.
                _jalan = new AuditJalan
                {
                    Mulai = DateTime.Now,
                    Kode = Guid.NewGuid().ToString("N").Substring(0, 12),
                    Fitur = fitur ?? "",
                    Pc = Environment.MachineName,
                    Pengguna = Environment.UserName,
                    Versi = Util.VERSION
                };
                _doc = doc;
                _berkas = doc == null ? null : Berkas(doc);
                _elemen.Clear();
                _nilai.Clear();
                // New sets instead of Clear: a closed run's Riwayat still holds the old _transaksi
                // set, and clearing it would erase that run's transaction names.
                _transaksi = new HashSet<string>(StringComparer.Ordinal);
                _wLama = new HashSet<string>(StringComparer.Ordinal);
                _tunggu.Reset();
                // If a modal window is already open when the run starts, MulaiTunggu will not
                // fire, so waiting time is started here.
                if (_modal > 0) _tunggu.Start();
                if (doc == null) return;
                try { _jalan.Pengguna = doc.Application.Username; } catch { }
                var w = doc.GetWarnings();
                _jalan.WSebelum = w.Count;
                foreach (var f in w) _wLama.Add(KunciPeringatan(f));
                // Counts in SISTEM order, compared against SisSesudah in Tutup.
                _jalan.SisSebelum = Sistem(doc);
            }
            catch (Exception ex)
            {
                Bug.Galat(JUDUL, ex);
            }
        }

        // Dipanggil tiap Revit menganggur: running ditutup begitu fiturnya selesai.
        public static void Detak(Document doc)
        {
            // The run is closed only once Bug.Fitur is null or empty; while it is set, the run
            // keeps collecting changes.
            if (_jalan == null || !string.IsNullOrEmpty(Bug.Fitur)) return;
            Tutup(doc);
        }

        // Nilai lama parameter, sekali per running, sebelum ditulis pertama kali.
        public static void NilaiLama(Parameter p)
        {
            // Only values of the run's own document are kept, and nothing is recorded outside a
            // run.
            if (p == null || _jalan == null || _doc == null) return;
            try
            {
                var e = p.Element;
                if (e == null || !_doc.Equals(e.Document)) return;
                // For example, element 501 with a non-shared, non-built-in parameter named Mark
                // gives the key "501|n:Mark".
                string kunci = Util.Eid(e.Id).ToString(CultureInfo.InvariantCulture) + "|" + KunciParam(p);
                // The first capture wins, so later writes in the same run do not replace the
                // original value.
                if (_nilai.ContainsKey(kunci)) return;
                var n = new AuditNilai
                {
                    Id = Util.Eid(e.Id),
                    Kunci = kunci,
                    Param = p.Definition.Name ?? "",
                    Jenis = p.StorageType.ToString(),
                    Mentah = Mentah(p),
                    Lama = Util.ParamToString(p)
                };
                IsiNama(e, out n.Kategori, out n.Nama);
                _nilai[kunci] = n;
            }
            catch (Exception ex)
            {
                Bug.Galat(JUDUL, ex);
            }
        }

        // Parameter yang dicatat AuditNilai, atau null kalau elemen atau parameternya sudah tidak ada.
        public static Parameter Cari(Document doc, AuditNilai n)
        {
            // Reads the parameter key back out of Kunci: one kind letter after '|', then ':', then
            // the content from i + 3. "501|n:Mark" gives i = 3, kind 'n' and content "Mark",
            // looked up by name.
            var e = doc.GetElement(Util.NewEid(n.Id));
            int i = n.Kunci.IndexOf('|');
            // Guards against missing elements and malformed keys before the Substring and index
            // calls.
            if (e == null || i < 0 || n.Kunci.Length < i + 3) return null;
            string isi = n.Kunci.Substring(i + 3);
            switch (n.Kunci[i + 1])
            {
                case 'b':
                    return e.get_Parameter((BuiltInParameter)int.Parse(isi, CultureInfo.InvariantCulture));
                case 'g':
                    return e.get_Parameter(new Guid(isi));
                // Any kind letter other than b or g falls back to a lookup by name.
                default:
                    return e.LookupParameter(isi);
            }
        }

        // Nilai mentah parameter sebagai teks, menurut jenis simpanannya.
        public static string Mentah(Parameter p)
        {
            // A parameter without a value gives "", which Tulis treats as nothing to restore for
            // numeric types.
            if (!p.HasValue) return "";
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString() ?? "";
                case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                // The "R" format round-trips the double, so double.Parse in Tulis restores the
                // exact stored value.
                case StorageType.Double: return p.AsDouble().ToString("R", CultureInfo.InvariantCulture);
                case StorageType.ElementId: return Util.Eid(p.AsElementId()).ToString(CultureInfo.InvariantCulture);
            }
            return "";
        }

        // Menulis kembali nilai mentah lama yang dicatat.
        public static bool Tulis(Parameter p, AuditNilai n)
        {
            var inv = CultureInfo.InvariantCulture;
            // Jenis holds the StorageType name written by NilaiLama, so these labels must match
            // the enum names.
            switch (n.Jenis)
            {
                case "String": return p.Set(n.Mentah);
                // An empty raw value returns false without writing; strings are written even when
                // empty.
                case "Integer": return n.Mentah.Length > 0 && p.Set(int.Parse(n.Mentah, inv));
                case "Double": return n.Mentah.Length > 0 && p.Set(double.Parse(n.Mentah, inv));
                case "ElementId": return n.Mentah.Length > 0 && p.Set(Util.NewEid(long.Parse(n.Mentah, inv)));
            }
            return false;
        }

        // Running yang tersimpan untuk berkas ini, terbaru di atas.
        public static List<AuditJalan> Daftar(Document doc)
        {
            // Tulis appends new runs at the end, so reversing puts the newest first.
            var hasil = Baca(Berkas(doc));
            hasil.Reverse();
            return hasil;
        }

        // Menyimpan ulang satu running (mis. sesudah nilainya dipulihkan).
        public static void Simpan(Document doc, AuditJalan j)
        {
            Tulis(Berkas(doc), j);
        }

        // Menutup running yang terbuka. Running tanpa dokumen disimpan di berkas dokumen cadangan.
        private static void Tutup(Document cadangan)
        {
            // Open-run state is detached first, so a failure later in this method cannot leave the
            // same run to be closed again on the next idle call.
            var j = _jalan;
            var doc = _doc;
            _jalan = null;
            _doc = null;
            j.Selesai = DateTime.Now;
            j.Tunggu = _tunggu.ElapsedMilliseconds;
            _tunggu.Reset();
            // The after snapshot is taken only while the document is still usable; otherwise the
            // warning, system and value results stay as they were at the start.
            if (doc != null && doc.IsValidObject)
            {
                var w = doc.GetWarnings();
                j.WSesudah = w.Count;
                foreach (var f in w)
                {
                    if (_wLama.Contains(KunciPeringatan(f))) continue;
                    // Each new warning is stored as a pair: description and the failing element
                    // ids joined by commas.
                    j.Peringatan.Add(new[] { f.GetDescriptionText() ?? "", string.Join(", ", f.GetFailingElements().Select(Util.EidText)) });
                }
                j.SisSesudah = Sistem(doc);
                foreach (var n in _nilai.Values)
                {
                    // Parameters whose element or definition no longer exists are skipped and not
                    // reported.
                    var p = Cari(doc, n);
                    if (p == null) continue;
                    n.MentahBaru = Mentah(p);
                    n.Baru = Util.ParamToString(p);
                    // Yang ternyata tidak berubah tidak dicatat.
                    if (n.MentahBaru != n.Mentah) j.Nilai.Add(n);
                }
            }
            // Every element counts toward Buat, Ubah or Hapus, but details stop at ELEMEN_MAKS.
            // With 1500 changed elements the counts add up to 1500 and 1000 details are kept.
            foreach (var a in _elemen.Values)
            {
                if (a.Aksi == BUAT) j.Buat++;
                else if (a.Aksi == UBAH) j.Ubah++;
                else j.Hapus++;
                if (j.Elemen.Count < ELEMEN_MAKS) j.Elemen.Add(a);
            }
            _elemen.Clear();
            _nilai.Clear();

            var sebab = new List<string>();
            // WSebelum below zero marks an unknown start count (Angka gives -1 for a missing
            // field), so no growth is judged then. From 3 to 5 warnings the reason reads
            // "Peringatan Revit bertambah 2".
            if (j.WSebelum >= 0 && j.WSesudah > j.WSebelum)
                sebab.Add(string.Format(CultureInfo.InvariantCulture, "Peringatan Revit bertambah {0}", j.WSesudah - j.WSebelum));
            if (j.SisSebelum != null && j.SisSesudah != null)
            {
                // Only shrinking counts are reasons; for example, Grid going from 10 to 8 adds
                // "Grid berkurang 2".
                for (int i = 0; i < SISTEM.Length && i < j.SisSebelum.Length && i < j.SisSesudah.Length; i++)
                {
                    if (j.SisSesudah[i] < j.SisSebelum[i])
                        sebab.Add(string.Format(CultureInfo.InvariantCulture, "{0} berkurang {1}", SISTEM[i], j.SisSebelum[i] - j.SisSesudah[i]));
                }
            }
            j.Status = sebab.Count == 0 ? AMAN : PERIKSA;
            j.Sebab = string.Join("; ", sebab);

            // The file chosen at run start takes precedence; cadangan is used only when the run
            // had no document.
            string berkas = _berkas ?? Berkas(cadangan);
            // A failed save is reported through Bug.Galat and does not stop the closing steps.
            try
            {
                Tulis(berkas, j);
            }
            catch (Exception ex)
            {
                Bug.Galat(JUDUL, ex);
            }
            // Only runs that committed transactions can be matched by Urungkan, so only those are
            // kept in history.
            if (doc != null && _transaksi.Count > 0)
            {
                _riwayat.Add(new Riwayat { Doc = doc, Berkas = berkas, Jalan = j, Nama = _transaksi });
            }
        }

        private static void Berubah(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                var op = e.Operation;
                // Undo and redo are handled even without an open run, since they target runs
                // already saved.
                if (op == UndoOperation.TransactionUndone || op == UndoOperation.TransactionRedone)
                {
                    Urungkan(doc, e.GetTransactionNames(), op == UndoOperation.TransactionUndone);
                    return;
                }
                if (op != UndoOperation.TransactionCommitted) return;
                // Committed changes count only while a run is open for this same document and
                // Bug.Fitur is set.
                if (_jalan == null || _doc == null || string.IsNullOrEmpty(Bug.Fitur) || !_doc.Equals(doc)) return;
                foreach (var t in e.GetTransactionNames()) _transaksi.Add(t);
                foreach (var id in e.GetAddedElementIds()) Catat(doc, id, BUAT);
                foreach (var id in e.GetModifiedElementIds()) Catat(doc, id, UBAH);
                foreach (var id in e.GetDeletedElementIds()) Catat(doc, id, HAPUS);
            }
            catch (Exception ex)
            {
                Bug.Galat(JUDUL, ex);
            }
        }

        private static void Catat(Document doc, ElementId id, string aksi)
        {
            long k = Util.Eid(id);
            AuditElemen a;
            _elemen.TryGetValue(k, out a);
            // A deletion overrides an earlier Diubah mark, and the entry keeps any category and
            // name captured before.
            if (aksi == HAPUS)
            {
                // Dibuat lalu dihapus lagi di running yang sama: bukan perubahan model.
                if (a != null && a.Milik)
                {
                    _elemen.Remove(k);
                    return;
                }
                if (a == null) _elemen[k] = a = new AuditElemen { Id = k };
                a.Aksi = HAPUS;
                return;
            }
            // The first action sticks: an element added and then modified in the same run stays
            // Dibuat.
            if (a == null)
            {
                // Milik: elemen ini dibuat oleh running ini sendiri.
                _elemen[k] = a = new AuditElemen { Id = k, Aksi = aksi, Milik = aksi == BUAT };
            }
            var el = doc.GetElement(id);
            // Category and name are refreshed on each add or modify event, so the last known names
            // are kept.
            if (el != null) IsiNama(el, out a.Kategori, out a.Nama);
        }

        // Undo / Redo sebuah running di sesi ini: ditandai pada catatannya.
        private static void Urungkan(Document doc, IList<string> nama, bool undo)
        {
            // Searches newest first. An undo marks the latest run not yet undone whose transaction
            // names overlap; a redo marks the latest undone one.
            for (int i = _riwayat.Count - 1; i >= 0; i--)
            {
                var r = _riwayat[i];
                // Runs already in the requested state are skipped, so repeated events do not flag
                // the same record twice.
                if (r.Jalan.Undo == undo || !r.Doc.Equals(doc) || !nama.Any(r.Nama.Contains)) continue;
                r.Jalan.Undo = undo;
                // The record is rewritten in place; Tulis replaces it by Kode.
                Tulis(r.Berkas, r.Jalan);
                return;
            }
        }

        private static void Ditutup(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                // A run belonging to the closing document is saved now, while the document can
                // still be read.
                if (_jalan != null && _doc != null && _doc.Equals(e.Document)) Tutup(null);
                // History for the closing document is dropped, since its Document object cannot be
                // matched after closing.
                _riwayat.RemoveAll(r => r.Doc.Equals(e.Document));
            }
            catch (Exception ex)
            {
                Bug.Galat(JUDUL, ex);
            }
        }

        private static void MulaiTunggu(object sender, EventArgs e)
        {
            // Only the outermost modal entry starts timing, and only while a run is open.
            if (_modal++ == 0 && _jalan != null) _tunggu.Start();
        }

        private static void AkhirTunggu(object sender, EventArgs e)
        {
            // The guard keeps the depth from going below zero if a leave arrives without a
            // matching enter.
            if (_modal > 0 && --_modal == 0) _tunggu.Stop();
        }

        private static int[] Sistem(Document doc)
        {
            // ViewSheet derives from View, so sheets and templates are excluded here and sheets
            // are counted in their own slot.
            var view = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>();
            return new[]
            {
                new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount(),
                new FilteredElementCollector(doc).OfClass(typeof(Grid)).GetElementCount(),
                view.Count(v => !v.IsTemplate && !(v is ViewSheet)),
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount()
            };
        }

        private static string KunciPeringatan(FailureMessage f)
        {
            // Ids are sorted so the key does not depend on the order Revit lists failing elements.
            var id = f.GetFailingElements().Select(Util.Eid).OrderBy(x => x);
            return (f.GetDescriptionText() ?? "") + "|" + string.Join(",", id);
        }

        // b: parameter bawaan, g: shared parameter, n: parameter lain menurut namanya.
        private static string KunciParam(Parameter p)
        {
            // Built-in identity is preferred, then the shared GUID, and the name only as a last
            // resort.
            var d = p.Definition as InternalDefinition;
            if (d != null && d.BuiltInParameter != BuiltInParameter.INVALID) return "b:" + ((int)d.BuiltInParameter).ToString(CultureInfo.InvariantCulture);
            if (p.IsShared) return "g:" + p.GUID.ToString("D");
            return "n:" + p.Definition.Name;
        }

        private static void IsiNama(Element e, out string kategori, out string nama)
        {
            kategori = "";
            nama = "";
            // Each lookup has its own try, so a failure reading the category still lets the name
            // be read.
            try { if (e.Category != null) kategori = e.Category.Name ?? ""; } catch { }
            try { nama = e.Name ?? ""; } catch { }
        }

        // ------------------------------------------------------------ simpanan

        private static string Berkas(Document doc)
        {
            return Ingatan.Berkas("audit", doc == null ? "" : Ingatan.Kunci(doc));
        }

        private static List<AuditJalan> Baca(string berkas)
        {
            var hasil = new List<AuditJalan>();
            // A missing file or JSON that is not a list gives an empty history rather than an
            // error.
            if (!File.Exists(berkas)) return hasil;
            var semua = Json.Parse(File.ReadAllText(berkas, Encoding.UTF8)) as List<object>;
            if (semua == null) return hasil;
            foreach (var o in semua) hasil.Add(Dari(o as Dictionary<string, object>));
            return hasil;
        }

        // Running baru ditambahkan; yang kodenya sudah ada diganti. Yang terlama dibuang di atas batas.
        private static void Tulis(string berkas, AuditJalan j)
        {
            var semua = Baca(berkas);
            int i = semua.FindIndex(x => x.Kode == j.Kode);
            if (i >= 0) semua[i] = j;
            else semua.Add(j);
            // Only the newest SIMPAN_MAKS runs are kept; with 201 stored, the oldest one is
            // removed.
            if (semua.Count > SIMPAN_MAKS) semua.RemoveRange(0, semua.Count - SIMPAN_MAKS);
            Directory.CreateDirectory(Path.GetDirectoryName(berkas));
            // The whole list is written to a side file first, so a failed write leaves the
            // existing file untouched.
            string sementara = berkas + ".baru";
            File.WriteAllText(sementara, Json.Write(semua.Select(Ke).ToList()), new UTF8Encoding(false));
            if (File.Exists(berkas)) File.Delete(berkas);
            File.Move(sementara, berkas);
        }

        /// <summary>
        /// Elements and values are written as fixed-position arrays; Dari reads them back by the
        /// same positions, so both must change together.
        /// </summary>
        private static Dictionary<string, object> Ke(AuditJalan j)
        {
            var inv = CultureInfo.InvariantCulture;
            return new Dictionary<string, object>
            {
                { "kode", j.Kode }, { "mulai", j.Mulai.ToString("o", inv) }, { "selesai", j.Selesai.ToString("o", inv) },
                { "tunggu", j.Tunggu }, { "buat", j.Buat }, { "ubah", j.Ubah }, { "hapus", j.Hapus },
                { "sisSebelum", j.SisSebelum }, { "sisSesudah", j.SisSesudah }, { "undo", j.Undo },
                { "pc", j.Pc }, { "pengguna", j.Pengguna }, { "fitur", j.Fitur }, { "versi", j.Versi },
                { "wSebelum", j.WSebelum }, { "wSesudah", j.WSesudah }, { "status", j.Status }, { "sebab", j.Sebab },
                { "elemen", j.Elemen.Select(a => new object[] { a.Id, a.Milik, a.Aksi, a.Kategori, a.Nama }).ToList() },
                { "nilai", j.Nilai.Select(n => new object[] { n.Id, n.Kategori, n.Nama, n.Kunci, n.Param, n.Jenis, n.Mentah, n.MentahBaru, n.Lama, n.Baru }).ToList() },
                { "peringatan", j.Peringatan },
                { "pulih", j.Pulih }
            };
        }

        /// <summary>
        /// JSON numbers come back as double, so ids and counts are cast through double.
        /// </summary>
        private static AuditJalan Dari(Dictionary<string, object> d)
        {
            var inv = CultureInfo.InvariantCulture;
            var j = new AuditJalan
            {
                Kode = Teks(d, "kode"),
                Mulai = DateTime.Parse(Teks(d, "mulai"), inv, DateTimeStyles.RoundtripKind),
                Selesai = DateTime.Parse(Teks(d, "selesai"), inv, DateTimeStyles.RoundtripKind),
                Tunggu = (long)Angka(d, "tunggu"),
                Buat = (int)Angka(d, "buat"),
                Ubah = (int)Angka(d, "ubah"),
                Hapus = (int)Angka(d, "hapus"),
                SisSebelum = Deret(d, "sisSebelum"),
                SisSesudah = Deret(d, "sisSesudah"),
                Undo = Json.Get(d, "undo") is bool && (bool)Json.Get(d, "undo"),
                Pc = Teks(d, "pc"),
                Pengguna = Teks(d, "pengguna"),
                Fitur = Teks(d, "fitur"),
                Versi = Teks(d, "versi"),
                WSebelum = (int)Angka(d, "wSebelum"),
                WSesudah = (int)Angka(d, "wSesudah"),
                Status = Teks(d, "status"),
                Sebab = Teks(d, "sebab")
            };
            foreach (var o in Daftar(d, "elemen"))
            {
                var a = (List<object>)o;
                j.Elemen.Add(new AuditElemen { Id = (long)(double)a[0], Milik = (bool)a[1], Aksi = (string)a[2], Kategori = (string)a[3], Nama = (string)a[4] });
            }
            foreach (var o in Daftar(d, "nilai"))
            {
                // Doubles are blanked so that only strings land in this list; the numeric id at
                // position 0 is read separately below.
                var a = ((List<object>)o).Select(x => x is double ? "" : (string)x).ToList();
                j.Nilai.Add(new AuditNilai
                {
                    Id = (long)(double)((List<object>)o)[0], Kategori = a[1], Nama = a[2], Kunci = a[3], Param = a[4],
                    Jenis = a[5], Mentah = a[6], MentahBaru = a[7], Lama = a[8], Baru = a[9]
                });
            }
            foreach (var o in Daftar(d, "peringatan")) j.Peringatan.Add(((List<object>)o).Select(x => (string)x).ToArray());
            var pulih = Json.Get(d, "pulih") as Dictionary<string, object>;
            if (pulih != null)
            {
                foreach (var kv in pulih) j.Pulih[kv.Key] = (string)kv.Value;
            }
            return j;
        }

        private static string Teks(Dictionary<string, object> d, string k)
        {
            return Json.Get(d, k) as string ?? "";
        }

        /// <summary>
        /// A missing or non-numeric field gives -1, which Tutup treats as an unknown warning count.
        /// </summary>
        private static double Angka(Dictionary<string, object> d, string k)
        {
            var v = Json.Get(d, k);
            return v is double ? (double)v : -1;
        }

        /// <summary>
        /// A missing list gives null, which skips the system comparison in Tutup.
        /// </summary>
        private static int[] Deret(Dictionary<string, object> d, string k)
        {
            var l = Json.Get(d, k) as List<object>;
            return l == null ? null : l.Select(x => (int)(double)x).ToArray();
        }

        private static List<object> Daftar(Dictionary<string, object> d, string k)
        {
            return Json.Get(d, k) as List<object> ?? new List<object>();
        }
    }
}
