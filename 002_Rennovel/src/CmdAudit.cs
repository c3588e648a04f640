/*
 * Lists the recorded runs of plugin features in the active file and lets the user open one run or
 * restore the parameter values it wrote. Run reloads Audit.Daftar on every pass, so the table
 * reflects any restore just made. Rincian only displays data. Pulihkan writes every restorable
 * value in a single transaction, marks each restored value in the run's Pulih map, and saves the
 * run through Audit.Simpan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rennovel
{
    // Rekap running fitur plugin ini pada berkas aktif, rinciannya, dan pemulihan nilai parameter
    // yang ditulis. Model hanya diubah saat memulihkan.
    [Transaction(TransactionMode.Manual)]
    public class CmdAudit : IExternalCommand
    {
        /// <summary>
        /// RINCIAN and PULIHKAN are both button labels and the values compared against what
        /// ShowTableAksi returns.
        /// </summary>
        private const string JUDUL = Audit.JUDUL;
        private const string RINCIAN = "Rincian";
        private const string PULIHKAN = "Pulihkan nilai";

        /// <summary>
        /// Same repeat loop as the other commands: the result is Succeeded when any pass succeeded
        /// or Ui.Wrote was set by a committed restore.
        /// </summary>
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            Ui.Wrote = false;
            if (!Gerbang.Boleh(cd, JUDUL, false))
            {
                return Result.Cancelled;
            }
            Bug.Fitur = JUDUL;
            var result = Result.Succeeded;
            var ditulis = false;
            try
            {
                do
                {
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try
                    {
                        result = Run(cd, ref msg, els);
                    }
                    catch (Exception ex)
                    {
                        Bug.Galat(JUDUL, ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        result = Result.Failed;
                    }
                    finally
                    {
                        Kemajuan.Selesai();
                    }

                    ditulis |= result == Result.Succeeded;
                }
                while (Ui.Repeat);
            }
            finally
            {
                Bug.Fitur = "";
            }

            return ditulis || Ui.Wrote ? Result.Succeeded : result;
        }

        private Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            var uidoc = cd.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document == null)
            {
                Ui.Error("Buka dulu sebuah proyek Revit.");
                return Result.Cancelled;
            }
            var doc = uidoc.Document;
            // Each action returns to a freshly built table; closing it, choosing another button or
            // selecting no row ends the loop.
            while (true)
            {
                var semua = Audit.Daftar(doc);
                var rows = new List<string[]>();
                foreach (var j in semua)
                {
                    rows.Add(new[]
                    {
                        j.Mulai.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        j.Fitur,
                        j.Lama,
                        Angka(j.Buat, "+"),
                        Angka(j.Ubah, "~"),
                        Angka(j.Hapus, "-"),
                        Peringatan(j),
                        j.StatusTampil
                    });
                }
                string[] kolom = { "Waktu", "Fitur", "Lama", "+", "~", "-", "Peringatan", "Status" };

                int pilih;
                var aksi = Ui.ShowTableAksi(JUDUL, kolom, rows, Rangkum(semua),
                    semua.Count > 0 ? "+ dibuat, ~ diubah, - dihapus. Pilih satu baris untuk melihat rinciannya atau memulihkan nilai parameter yang ditulisnya." : null,
                    null, null, new string[] { RINCIAN, PULIHKAN }, out pilih);
                if ((aksi != RINCIAN && aksi != PULIHKAN) || pilih < 0)
                {
                    break;
                }
                if (aksi == RINCIAN)
                {
                    Rincian(semua[pilih]);
                }
                else
                {
                    Pulihkan(doc, semua[pilih]);
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Zero is shown bare; otherwise the sign is prefixed, so 5 with "+" becomes "+5".
        /// </summary>
        private static string Angka(int n, string tanda)
        {
            return n == 0 ? "0" : tanda + n.ToString(CultureInfo.InvariantCulture);
        }

        private static string Peringatan(AuditJalan j)
        {
            // A negative count means the warnings were not recorded and is shown as "-";
            // otherwise, for example, 3 before and 5 after shows as "3 → 5".
            if (j.WSebelum < 0 || j.WSesudah < 0) return "-";
            return j.WSebelum.ToString(CultureInfo.InvariantCulture) + " → " + j.WSesudah.ToString(CultureInfo.InvariantCulture);
        }

        private static string Rangkum(List<AuditJalan> semua)
        {
            if (semua.Count == 0)
            {
                return Lang.T("Belum ada running fitur plugin ini yang tercatat di berkas ini.");
            }
            // Runs already undone in Revit are not counted as needing a check.
            var periksa = semua.Count(j => !j.Undo && j.Status == Audit.PERIKSA);
            return Lang.F("{0} running tercatat di berkas ini; {1} perlu diperiksa.", semua.Count, periksa);
        }

        private static string Elemen(long id, string kategori, string nama)
        {
            // "Walls: Basic [123]" when both parts are present, the single part when one is empty,
            // and "[123]" when both are empty.
            var s = kategori.Length > 0 && nama.Length > 0 ? kategori + ": " + nama : kategori + nama;
            return (s.Length > 0 ? s + " " : "") + "[" + id.ToString(CultureInfo.InvariantCulture) + "]";
        }

        private static void Rincian(AuditJalan j)
        {
            var rows = new List<string[]>();
            foreach (var n in j.Nilai)
            {
                string pulih;
                // A value that was already restored shows its restore time next to the value
                // written.
                var baru = j.Pulih.TryGetValue(n.Kunci, out pulih) ? n.Baru + " " + Lang.F("(dipulihkan {0})", pulih) : n.Baru;
                rows.Add(new[] { "Nilai ditulis", Elemen(n.Id, n.Kategori, n.Nama), n.Param, n.Lama, baru });
            }
            foreach (var a in j.Elemen)
            {
                rows.Add(new[] { a.Aksi, Elemen(a.Id, a.Kategori, a.Nama), "", "", "" });
            }
            foreach (var w in j.Peringatan)
            {
                // Each warning entry is read as [description, element], with missing parts shown
                // as empty.
                rows.Add(new[] { "Peringatan baru", w.Length > 1 ? w[1] : "", w.Length > 0 ? w[0] : "", "", "" });
            }

            var log = new List<string>();
            log.Add("[INFO] " + Lang.F("{0} - Rennovel {1}, oleh {2} di {3}.", j.Kode, j.Versi, j.Pengguna, j.Pc));
            log.Add("[INFO] " + Lang.F("Mulai {0}, selesai {1}, lama kerja {2}.",
                j.Mulai.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                j.Selesai.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), j.Lama));
            if (j.SisSebelum != null && j.SisSesudah != null)
            {
                var sis = new List<string>();
                // The system counts are paired up to the shortest of the label list and the two
                // arrays.
                for (var i = 0; i < Audit.SISTEM.Length && i < j.SisSebelum.Length && i < j.SisSesudah.Length; i++)
                {
                    sis.Add(Audit.SISTEM[i] + " " + j.SisSebelum[i].ToString(CultureInfo.InvariantCulture) + " → " + j.SisSesudah[i].ToString(CultureInfo.InvariantCulture));
                }
                log.Add("[INFO] " + Lang.F("Barang sistem BIM: {0}.", string.Join(", ", sis)));
            }
            if (j.Undo)
            {
                log.Add("[INFO] " + Lang.T("Running ini sudah di-Undo di Revit."));
            }
            if (j.Sebab.Length > 0)
            {
                log.Add("[PERIKSA] " + j.Sebab);
            }
            // More changes than element rows means only the first rows were stored for display.
            if (j.Buat + j.Ubah + j.Hapus > j.Elemen.Count)
            {
                log.Add("[INFO] " + Lang.F("Hanya {0} elemen pertama yang dirinci.", j.Elemen.Count));
            }

            var ringkas = Lang.F("{0}: {1} dibuat, {2} diubah, {3} dihapus, {4} nilai parameter ditulis, peringatan {5}. Status: {6}.",
                Lang.T(j.Fitur), j.Buat, j.Ubah, j.Hapus, j.Nilai.Count, Peringatan(j), Lang.T(j.StatusTampil));
            Ui.ShowTable(JUDUL, new[] { "Jenis", "Elemen", "Parameter / keterangan", "Sebelum", "Sesudah" }, rows, ringkas, log);
        }

        // Nilai parameter yang ditulis running itu dikembalikan dalam satu transaksi. Nilai yang
        // sesudahnya sudah diubah lagi dibiarkan.
        private static void Pulihkan(Document doc, AuditJalan j)
        {
            // Values already restored by an earlier restore are left out; if nothing remains, the
            // message tells whether the run wrote nothing or everything is already back.
            var calon = j.Nilai.Where(n => !j.Pulih.ContainsKey(n.Kunci)).ToList();
            if (calon.Count == 0)
            {
                Ui.Info(j.Nilai.Count == 0
                    ? "Running ini tidak menulis nilai parameter, jadi tidak ada yang bisa dipulihkan."
                    : "Semua nilai parameter running ini sudah dipulihkan.");
                return;
            }
            if (!Ui.Confirm(Lang.F("Kembalikan {0} nilai parameter yang ditulis '{1}' ({2}) ke nilai sebelumnya?",
                calon.Count, Lang.T(j.Fitur), j.Mulai.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))))
            {
                return;
            }

            var rows = new List<string[]>();
            var jadi = 0;
            var waktu = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            using (var t = new Transaction(doc, "Rennovel - Auditor: pulihkan nilai"))
            {
                t.Start();
                foreach (var n in calon)
                {
                    string hasil;
                    var p = Audit.Cari(doc, n);
                    if (p == null)
                    {
                        hasil = Lang.T("Elemen atau parameternya sudah tidak ada");
                    }
                    else if (p.IsReadOnly)
                    {
                        hasil = Lang.T("Parameternya read-only");
                    }
                    else if (Audit.Mentah(p) != n.MentahBaru)
                    {
                        hasil = Lang.F("Sudah diubah lagi sesudahnya ({0}) - dibiarkan", Util.ParamToString(p));
                    }
                    else
                    {
                        Audit.NilaiLama(p);
                        if (Audit.Tulis(p, n))
                        {
                            hasil = Lang.T("Dipulihkan");
                            // The restore is recorded in the run's Pulih map; this is what
                            // excludes the value from the next restore.
                            j.Pulih[n.Kunci] = waktu;
                            jadi++;
                        }
                        else
                        {
                            hasil = Lang.T("Revit menolak penulisan");
                        }
                    }
                    rows.Add(new[] { Elemen(n.Id, n.Kategori, n.Nama), n.Param, n.Baru, n.Lama, hasil });
                }
                // With nothing restored the transaction is rolled back, so an unchanged model gets
                // no undo entry. Otherwise it is committed and the updated run is saved through
                // Audit.Simpan.
                if (jadi == 0)
                {
                    t.RollBack();
                }
                else
                {
                    t.Commit();
                    Ui.Wrote = true;
                    Audit.Simpan(doc, j);
                }
            }
            // Lists every candidate with its outcome, including the ones that were skipped and the
            // reason.
            Ui.ShowTable(JUDUL, new[] { "Elemen", "Parameter", "Nilai tadi", "Dikembalikan ke", "Hasil" }, rows,
                Lang.F("{0} dari {1} nilai parameter dipulihkan.", jadi, calon.Count));
        }
    }
}
