/*
 * Holds steel-member data and the helpers that turn it into cut plans and drawing geometry.
 * BeriMark, PilihBatang and PilihLembaran each put their inputs in a dictionary and pass it to
 * Akun.Hitung under a named request. BeriMark checks the returned list, while the other two parse
 * the reply through Rencana into a RencanaPotong of StokPakai entries. Any malformed reply becomes
 * a HitungGagal. The geometry side works on Garis2 segments: Gabung merges collinear pieces,
 * Miring picks slanted ones away from holes, and Fitur uses both to collect X cut positions and
 * per-half Y positions, which Rapat deduplicates. Skala picks a drawing ratio.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rennovel
{
    /// <summary>Satu batang/lembaran stok dalam rencana pemotongan.</summary>
    public class StokPakai
    {
        public double Panjang;
        /// <summary>
        /// Zero means bar stock; SisaPersen treats any positive value as a sheet and uses Panjang ×
        /// Lebar as its area.
        /// </summary>
        public double Lebar;
        public double Terpakai;
        /// <summary>
        /// Filled by Rencana from the reply's "isi" list, each number truncated to int.
        /// </summary>
        public List<int> Isi = new List<int>();
        public List<double[]> Letak = new List<double[]>();
    }

    /// <summary>Rencana pemotongan stok (satu atau beberapa stok).</summary>
    public class RencanaPotong
    {
        public double Stok;
        public double StokLebar;
        public List<StokPakai> Batang = new List<StokPakai>();
        public List<int> TidakMuat = new List<int>();
        public double Sisa;
        /// <summary>
        /// Sisa as a percentage of the gross stock used: two 6000 bars with Sisa 1200 give 100 ×
        /// 1200 / 12000 = 10. With no stock entries bruto is 0, so the result is 0 rather than a
        /// division by zero.
        /// </summary>
        public double SisaPersen
        {
            get
            {
                double bruto = Batang.Sum(b => b.Lebar > 0 ? b.Panjang * b.Lebar : b.Panjang);               // lembaran PL: luas, bukan panjang
                return bruto > 0 ? 100.0 * Sisa / bruto : 0;
            }
        }
    }

    public static class BajaHitung
    {
        public static readonly string[] JENIS = { "B", "C", "BR", "PL" };

        /// <summary>
        /// Sends the four parallel lists in one request and returns one text per item. A reply that
        /// is not a List&lt;object&gt;, or whose count differs from jenis.Count, becomes a
        /// HitungGagal, so callers can index the result alongside their inputs.
        /// </summary>
        public static string[] BeriMark(IList<string> jenis, IList<string> profil, IList<double> panjang, IList<string> tanda)
        {
            var args = new Dictionary<string, object>();
            args["jenis"] = jenis;
            args["profil"] = profil;
            args["panjang"] = panjang;
            args["tanda"] = tanda;
            var o = Akun.Hitung("baja-mark", args, 60000) as List<object>;
            if (o == null || o.Count != jenis.Count) throw Aneh();
            return o.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>Pembulatan panjang ke kelipatan `langkah` mm → teks (0.###).</summary>
        public static string Bulat(double v, double langkah)
        {
            // Rounds to the nearest multiple of langkah using Math.Round's default to-even rule: v
            // = 12.4 with langkah = 5 gives round(2.48) = 2, so 10. v = 12.5 gives round(2.5) = 2,
            // so also 10.
            double r = Math.Round(v / langkah) * langkah;
            // r is already a multiple of langkah, so only zero results get here; resetting them
            // replaces a negative zero (e.g. v = -1, langkah = 5) with plain 0 before formatting.
            if (Math.Abs(r) < langkah / 2) r = 0;
            return r.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same flow as PilihLembaran; whatever Akun.Hitung returns is parsed by Rencana, so a
        /// malformed answer surfaces as HitungGagal.
        /// </summary>
        public static RencanaPotong PilihBatang(IList<double> panjang, double[] stok, double kerf)
        {
            var a = new Dictionary<string, object>();
            a["panjang"] = panjang;
            a["stok"] = stok;
            a["kerf"] = kerf;
            return Rencana(Akun.Hitung("baja-batang", a, 60000));
        }

        public static RencanaPotong PilihLembaran(IList<double> p, IList<double> l, double[][] stok, double kerf)
        {
            var a = new Dictionary<string, object>();
            a["p"] = p;
            a["l"] = l;
            a["stok"] = stok;
            a["kerf"] = kerf;
            return Rencana(Akun.Hitung("baja-lembaran", a, 60000));
        }

        /// <summary>
        /// Reads the reply key by key. Numbers go through Ang, so a null numeric value becomes 0,
        /// while a null or non-list list value makes the cast or foreach throw. Cast, null and
        /// format failures all map to the same HitungGagal; other exception types pass through.
        /// </summary>
        private static RencanaPotong Rencana(object j)
        {
            try
            {
                var hasil = new RencanaPotong();
                hasil.Stok = Ang(Rennovel.Konektor.Json.Get(j, "stok"));
                hasil.StokLebar = Ang(Rennovel.Konektor.Json.Get(j, "stokLebar"));
                hasil.Sisa = Ang(Rennovel.Konektor.Json.Get(j, "sisa"));
                // The (int) cast truncates toward zero, so 2.9 becomes 2.
                foreach (var x in (List<object>)Rennovel.Konektor.Json.Get(j, "tidakMuat")) hasil.TidakMuat.Add((int)Ang(x));
                foreach (var g in (List<object>)Rennovel.Konektor.Json.Get(j, "batang"))
                {
                    var b = new StokPakai();
                    b.Panjang = Ang(Rennovel.Konektor.Json.Get(g, "panjang"));
                    b.Lebar = Ang(Rennovel.Konektor.Json.Get(g, "lebar"));
                    b.Terpakai = Ang(Rennovel.Konektor.Json.Get(g, "terpakai"));
                    foreach (var x in (List<object>)Rennovel.Konektor.Json.Get(g, "isi")) b.Isi.Add((int)Ang(x));
                    foreach (var L in (List<object>)Rennovel.Konektor.Json.Get(g, "letak"))
                        b.Letak.Add(((List<object>)L).Select(Ang).ToArray());
                    hasil.Batang.Add(b);
                }
                return hasil;
            }
            catch (InvalidCastException) { throw Aneh(); }
            catch (NullReferenceException) { throw Aneh(); }
            catch (FormatException) { throw Aneh(); }
        }

        /// <summary>
        /// Only builds the exception; each caller throws it itself.
        /// </summary>
        private static HitungGagal Aneh()
        {
            return new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        }

        private static double Ang(object o)
        {
            // Invariant culture makes numeric strings such as "1.5" parse the same under any
            // system locale; a null object yields 0.
            return Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gabung segmen garis segaris di satu bidang gambar: dikelompokkan per sudut (diputar ke [0,π))
        /// dan jarak garis dari titik asal, lalu rentang yang bertumpuk atau berjarak ≤ 0.5 disatukan.
        /// </summary>
        public static List<Garis2> Gabung(IList<Garis2> g)
        {
            var grup = new Dictionary<string, List<double[]>>();
            var dasar = new Dictionary<string, double[]>();
            foreach (var q in g)
            {
                // Zero-length segments are dropped because they have no direction.
                double dx = q.X2 - q.X1, dy = q.Y2 - q.Y1, p = Math.Sqrt(dx * dx + dy * dy);
                if (p < 1e-9) continue;
                double th = Math.Atan2(dy, dx);
                if (th < 0) th += Math.PI;
                // Angles are bucketed in steps of 1e-4 rad. The π bucket is the same line as 0, so
                // it is folded back and th reset. Otherwise a right-to-left horizontal segment,
                // whose atan2 is exactly π, would land in a different group from its left-to-right
                // twin.
                long thB = (long)Math.Round(th / 1e-4);
                if (thB == (long)Math.Round(Math.PI / 1e-4)) { thB = 0; th = 0.0; }
                double cs = Math.Cos(th), sn = Math.Sin(th);
                // rho is the signed offset of the line along the normal (−sin, cos); together with
                // the angle it identifies the infinite line and is bucketed to 0.2 in the key.
                double rho = -q.X1 * sn + q.Y1 * cs;
                string key = thB + "|" + (long)Math.Round(rho / 0.2);
                // The first segment of a group fixes its direction and offset, and later members
                // are projected onto that same axis so their t values are comparable.
                if (!dasar.ContainsKey(key)) { dasar[key] = new[] { cs, sn, rho }; grup[key] = new List<double[]>(); }
                // t is the position along the line; for th = 0 it is simply X.
                double t1 = q.X1 * dasar[key][0] + q.Y1 * dasar[key][1];
                double t2 = q.X2 * dasar[key][0] + q.Y2 * dasar[key][1];
                grup[key].Add(new[] { Math.Min(t1, t2), Math.Max(t1, t2) });
            }
            var hasil = new List<Garis2>();
            foreach (var kv in grup)
            {
                var o = dasar[kv.Key];
                var s = kv.Value.OrderBy(a => a[0]).ToList();
                double mulai = s[0][0], akhir = s[0][1];
                // The loop runs one past the end so the last open interval is emitted. Example:
                // intervals [0,10] and [10.3,20] merge because 10.3 ≤ 10 + 0.5, giving one span
                // from t = 0 to 20.
                for (int i = 1; i <= s.Count; i++)
                {
                    if (i < s.Count && s[i][0] <= akhir + 0.5) { akhir = Math.Max(akhir, s[i][1]); continue; }
                    // Back to XY as t·(cos, sin) + rho·(−sin, cos), so with th = 0 and rho = 0 the
                    // merged span is (0,0)–(20,0); the group's first rho is used for every output.
                    hasil.Add(new Garis2 { X1 = mulai * o[0] - o[2] * o[1], Y1 = mulai * o[1] + o[2] * o[0],
                                           X2 = akhir * o[0] - o[2] * o[1], Y2 = akhir * o[1] + o[2] * o[0] });
                    if (i < s.Count) { mulai = s[i][0]; akhir = s[i][1]; }
                }
            }
            return hasil;
        }

        /// <summary>
        /// Uses h[0] as an X centre and h[2] as a width: true when both endpoints' X lie within
        /// h[2]/2 + 1 of it, with Y never checked. For example, h[0] = 100 and h[2] = 20 accept X
        /// in [89, 111].
        /// </summary>
        private static bool DekatLubang(Garis2 q, IList<double[]> lubang)
        {
            foreach (var h in lubang)
            {
                double setengahLubang = h[2] / 2.0 + 1;
                if (Math.Abs(q.X1 - h[0]) <= setengahLubang && Math.Abs(q.X2 - h[0]) <= setengahLubang) return true;
            }
            return false;
        }

        /// <summary>
        /// Absolute deltas fold the angle to 0–90° from horizontal, so drawing direction does not
        /// matter.
        /// </summary>
        private static double Derajat(Garis2 q) { return Math.Atan2(Math.Abs(q.Y2 - q.Y1), Math.Abs(q.X2 - q.X1)) * 180.0 / Math.PI; }
        private static double Pj(Garis2 q) { return Math.Sqrt((q.X2 - q.X1) * (q.X2 - q.X1) + (q.Y2 - q.Y1) * (q.Y2 - q.Y1)); }

        /// <summary>Segmen miring 0.5–89.5° sepanjang minimal minMm yang tidak berada di lubang.</summary>
        public static List<Garis2> Miring(IList<Garis2> g, IList<double[]> lubang, double minMm)
        {
            // A zero-length segment has angle 0 and fails the 0.5° test.
            return g.Where(q => { double d = Derajat(q); return d >= 0.5 && d <= 89.5 && Pj(q) >= minMm && !DekatLubang(q, lubang); }).ToList();
        }

        /// <summary>
        /// True when (x, y) is within 1 mm (squared distance ≤ 1) of some segment, allowing the
        /// projection to run 1% past either end. A zero-length e makes t NaN, which passes the
        /// range test but never the distance test, so it never matches.
        /// </summary>
        private static bool DiGaris(double x, double y, IList<Garis2> g)
        {
            foreach (var e in g)
            {
                double dx = e.X2 - e.X1, dy = e.Y2 - e.Y1, l2 = dx * dx + dy * dy;
                double t = ((x - e.X1) * dx + (y - e.Y1) * dy) / l2;
                if (t < -.01 || t > 1.01) continue;
                double ex = e.X1 + t * dx - x, ey = e.Y1 + t * dy - y;
                if (ex * ex + ey * ey <= 1.0) return true;
            }
            return false;
        }

        /// <summary>Gabung posisi-posisi yg berdekatan (≤ 1 mm) jadi satu.</summary>
        private static List<double> Rapat(List<double> v)
        {
            var hasil = new List<double>();
            // Each value is compared with the last kept value, not the previous input: 0, 0.8,
            // 1.5, 3 keeps 0, drops 0.8, and keeps 1.5 and 3.
            foreach (double x in v.OrderBy(a => a))
                if (hasil.Count == 0 || x - hasil[hasil.Count - 1] > 1) hasil.Add(x);
            return hasil;
        }

        /// <summary>
        /// Posisi sisi potongan sepanjang sumbu X (xs) serta posisi Y di belahan kiri dan kanan.
        /// Ujung garis yang jatuh di segmen miring atau segmen di lubang dilewati.
        /// </summary>
        public static void Fitur(IList<Garis2> g, IList<Garis2> miring, IList<double[]> lubang, double L,
                                 double y0, double y1, out List<double> xs, out List<double> kiri, out List<double> kanan)
        {
            // Both ends 0 and L are always among the X positions.
            var x = new List<double> { 0, L };
            var ki = new List<double>();
            var ka = new List<double>();
            // Ignores points within 1 mm of either end or lying on a slanted segment; each kept
            // point adds its X, and its Y goes to the half its X falls in.
            System.Action<double, double> catat = (px, py) =>
            {
                if (px <= 1 || px >= L - 1 || DiGaris(px, py, miring)) return;
                x.Add(px);
                (px < L / 2.0 ? ki : ka).Add(py);
            };
            foreach (var q in g)
            {
                if (Pj(q) < 5 || DekatLubang(q, lubang)) continue;
                // Contains compares references because Garis2 does not override Equals, so miring
                // must hold the same instances as g, as Miring's output does. Slanted endpoints
                // bypass catat, so they are recorded even near 0 or L, and the half is chosen by
                // the midpoint.
                if (miring.Contains(q))
                {
                    x.Add(q.X1); x.Add(q.X2);
                    var bt = (q.X1 + q.X2) / 2.0 < L / 2.0 ? ki : ka;
                    bt.Add(q.Y1); bt.Add(q.Y2);
                    continue;
                }
                double d = Derajat(q);
                // Vertical lines count only when strictly inside (1, L−1), horizontal lines send
                // both ends to catat, and lines between 0.5° and 89.5° that are not in miring add
                // nothing.
                if (d > 89.5) { if (q.X1 > 1 && q.X1 < L - 1) { catat(q.X1, q.Y1); catat(q.X2, q.Y2); } }
                else if (d < 0.5) { catat(q.X1, q.Y1); catat(q.X2, q.Y2); }
            }
            xs = Rapat(x);
            // Batas atas-bawah hanya ditambahkan ke sisi yang punya posisi tercatat.
            if (ki.Count > 0) { ki.Add(y0); ki.Add(y1); }
            if (ka.Count > 0) { ka.Add(y0); ka.Add(y1); }
            kiri = Rapat(ki);
            kanan = Rapat(ka);
        }

        /// <summary>Skala gambar: rasio standar pertama yg membuat panjangMm muat dalam batasKertasMm.</summary>
        public static int Skala(double panjangMm, double batasKertasMm)
        {
            // Example: panjangMm 3000 with batasKertasMm 200 fails at 5 (600) and 10 (300), then
            // fits at 15 (200), so 15. If even 100 does not fit, 100 is still returned.
            int[] std = { 5, 10, 15, 20, 25, 30, 40, 50, 75, 100 };
            foreach (int r in std) if (panjangMm / r <= batasKertasMm) return r;
            return 100;
        }
    }

    public class Garis2
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
    }

    public class BajaItem
    {
        public string Jenis;
        public string Profil;
        public string Berkas;
        public string Tanda;
        public string Mark;
        public long Id;
        public bool Host;
        public double Panjang;
        public double Lebar;
        public double Tebal;
        public double BeratKotor;
        public double BeratBersih;
        internal Autodesk.Revit.DB.Element El;
        /// <summary>
        /// Ujung and LubangTeks start as "-" rather than null.
        /// </summary>
        public string Ujung = "-";
        public string LubangTeks = "-";
        public List<double[]> Lubang = new List<double[]>();
        /// <summary>
        /// Always a three-slot array, each slot an empty list at creation.
        /// </summary>
        public List<Garis2>[] Tampak = { new List<Garis2>(), new List<Garis2>(), new List<Garis2>() };
    }
}
