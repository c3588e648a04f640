/*
 * Runs a Revit external command with manual transaction mode that wraps the main conversion
 * routine `Jalan` in error handling and a repeat loop. `Execute` checks access through
 * `Gerbang.Boleh`, then calls `Run` once per pass, and runs it again while `Ui.Repeat` is set
 * during a pass. `Run` turns a `HitungGagal` into a user error and a cancelled result, and always
 * calls `TutupFamily` afterwards. The many static fields are shared by every instance and keep
 * their values between passes and between invocations.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Rennovel
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdConvert3D : IExternalCommand
    {
        const string JUDUL = "Converter 3D Item Maker Automation";

        const string SEMUA = "(semua barang import di model ini)";

        const string TERPILIH = "(yang sedang terpilih di layar)";

        const double MIN_MM3 = 1000;
        /// <summary>
        /// Public, unlike most of the other constants, so code outside this class can read these
        /// limits.
        /// </summary>
        public const double BATAS_TOTAL = 180;
        public const double BATAS_BACA = 60;
        public const double BATAS_FAMILY = 110;
        const double BATAS_RENDER = 20;
        /// <summary>
        /// `long.MinValue` lies outside any ordinary count or id, so it can mark an empty value
        /// without clashing with a real one.
        /// </summary>
        const long KODE_KOSONG = long.MinValue;
        const string SUB_POLOS = "Converter 3D";
        /// <summary>
        /// The `JADI_` codes 1, 2, 3 and 4 (the last is `JADI_SWEPTBLEND`, further down) are
        /// distinct, so any one of them can be compared against the others.
        /// </summary>
        const int JADI_EXTRUSION = 1;
        const int JADI_BLEND = 2;
        const int JADI_SWEEP = 3;
        const double TOL_VOLUME = 0.02;
        const double LENGKAP_LAS_MM = 0.01;
        const string SEBAB_VOLUME = "volumenya meleset sesudah ditebalkan";
        const string SEBAB_SAPU_BEDA = "sapuan hasil bangun ulangnya tidak sama dengan bentuk aslinya";
        const int JADI_SWEPTBLEND = 4;
        const double RAKIT_UTUH = 0.98;
        const double UJI_SAPU = 0.85;
        /// <summary>
        /// Equals 2 × 1024 × 1024; `BATAS_5MB` equals 5 × 1024 × 1024.
        /// </summary>
        const long BATAS_2MB = 2097152;
        const long BATAS_5MB = 5242880;
        const string TANPA_BATAS = "Tanpa batas";
        const double SIL_LAS_MM = 0.01;
        const double SIL_RATA_MM = 0.5;
        const int NASIB_SIMPAN = 10;
        const string JALUR_KECIL = "padat-kecil";
        const double KECIL_ENT_MM = 100;

        /// <summary>
        /// Static, so this and the fields below are not reset by `Execute` or `Run` themselves.
        /// </summary>
        static int _ujiBuang;

        static int _hematBaca, _hematFamily, _hematMassa, _hematItem;
        static int _jalaCampur, _campurMaks, _rsJala, _rsRagu;
        static long _rsTri, _rsKena;
        static int _bendaBaca, _bendaGanti;
        static bool _katDitolak;
        static bool _entourage, _renderGagal, _renderCek;
        static int _lapisFam, _busur, _busurProfil, _massaBlok, _lebihSatu, _tepiCoba;
        static int _garisKosong;
        static double _garisSel, _garisTol;
        static int _lekukGaris, _lekukItem, _tampakItem;
        static int _garisTempel, _garisTitik;
        static Category _katAsal;
        static int _denahUtuh, _lengkapBenda, _lengkapPulau, _dsFam;
        static double[] _triAsal;
        static long _triMasuk;
        static int _rakitCadangan, _rakitAsli, _rakitKurang, _gagalTaruh;
        static int _putihHitam, _mukaRata;
        static long _triKeluar;
        static int _silGaris, _silItem;
        static bool _kecilkan;
        static int _rapatT, _rapatBenda;
        static int _lubangCek, _lubangTutup;
        static double _lubangPersen;
        static int _blokCacat, _blokCacatTri;
        static int _disimpan, _hilang, _kecilN, _loftBerat;
        static int _padatAsli, _padatTolak, _padatBesar;
        static int _halusKasar, _halusRapat, _garisNyata, _garisNyataLebih, _berisikSimpan;
        static int _singgung;
        static TepiKeras _keras;
        const double KERAS_SEL_MM = 30, KERAS_TOL_MM = 0.5;
        const double GARIS_NYATA_GESER_MM = 1;
        const int GARIS_NYATA_MAKS = 80000;
        const int BERISIK_SIMPAN_MAKS = 30;
        const double GARIS_RAMPING_MM = 0.5;

        const double GARIS_RAMPING_REL = 0.002;
        const int PADAT_MUKA_MAKS = 2000;
        const int GARIS_IMPOR_MAKS = 400000;

        // ===================== perintah utama =====================
        public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // Cleared before the loop so that the final return only reflects writes made during
            // this invocation.
            Ui.Wrote = false;
            // If the gate refuses, the command returns before `Bug.Fitur` is set or any pass runs.
            if (!Gerbang.Boleh(cd, "Converter 3D Item Maker", true)) return Result.Cancelled;
            Bug.Fitur = "Converter 3D Item Maker";
            bool tertulis = false;
            Result hasil;
            try
            {
                do
                {
                    // Cleared at the start of each pass, so another pass runs only if something
                    // during this pass sets it again.
                    Ui.Repeat = false;
                    Ui.MulaiJalan();
                    try { hasil = Run(cd, ref msg, els); }
                    catch (Exception ex)
                    {
                        // Any exception other than `HitungGagal` arrives here after `Run` has
                        // already called `TutupFamily`, and this pass is reported as `Failed`.
                        Bug.Galat("Converter 3D Item Maker", ex);
                        Ui.Error("Gagal, semua perubahan dibatalkan.");
                        hasil = Result.Failed;
                    }
                    finally { Kemajuan.Selesai(); }
                    // Once a pass succeeds this stays true, so passes of Succeeded then Failed
                    // still give true.
                    tertulis |= hasil == Result.Succeeded;
                } while (Ui.Repeat);
            }
            finally { Bug.Fitur = ""; }
            // A single Cancelled pass with no write returns Cancelled; any successful pass or a
            // set `Ui.Wrote` gives Succeeded.
            return tertulis || Ui.Wrote ? Result.Succeeded : hasil;
        }

        Result Run(ExternalCommandData cd, ref string msg, ElementSet els)
        {
            // A `HitungGagal` is shown to the user and becomes Cancelled rather than Failed.
            try { return Jalan(cd, ref msg, els); }
            catch (HitungGagal hg) { Ui.Error(hg); return Result.Cancelled; }
            finally { TutupFamily(); }
        }
    }
}
