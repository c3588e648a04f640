using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Rennovel {
// Membaca teks dalam gambar: gambarnya diserahkan ke OCR Windows, lalu
// hasilnya dirakit kembali menjadi baris utuh beserta kotak dan tinggi hurufnya.
internal static class Baca
{
	// Tipe WinRT dimuat lewat nama lengkapnya plus kontrak ini.
	private const string WRT = ", Windows.Foundation.UniversalApiContract, ContentType=WindowsRuntime";

	// Kata "Latin": hurufnya tak melewati blok Latin Extended-B. Kata berhuruf
	// harus tanpa angka; kata tanpa huruf cukup tidak kosong.
	public static bool KataLatin(string k)
	{
		// A word counts as Latin only when its letters stay at or below U+024F; any letter above
		// that rejects the whole word at once.
		int huruf = 0, hitam = 0;
		foreach (char c in k)
		{
			if (char.IsLetter(c)) { if (c > 0x24F) return false; huruf++; }
			else if (char.IsDigit(c)) hitam++;
		}
		// Digits inside a lettered word disqualify it, so "A1" fails while "12" alone passes
		// through the non-letter branch.
		if (huruf > 0) return hitam == 0;
		// A word of only punctuation or digits is still accepted; only the empty string is
		// rejected here.
		return k.Length > 0;
	}

	// Baris dianggap Latin bila sedikitnya empat dari lima katanya Latin.
	public static bool BarisLatin(IList<string> kata)
	{
		// An empty word list is never Latin, so such a line is counted as rejected.
		if (kata.Count == 0) return false;
		int ya = 0;
		foreach (string k in kata) if (KataLatin(k)) ya++;
		// Integer form of count/total >= 0.8: five words need four Latin ones, four words need all
		// four.
		return ya * 5 >= kata.Count * 4;
	}

	// Median TINGGI kata-kata yang berhuruf tinggi (kapital, angka atau huruf
	// berascender) dan tanpa descender. Bila tak ada, 0.75 tinggi baris.
	public static double Kapital(IList<string> kata, IList<double> tinggi, double tBaris)
	{
		List<double> h = new List<double>();
		for (int i = 0; i < kata.Count; i++)
		{
			string k = kata[i];
			// Words with a descender letter or comma or semicolon are skipped, since their box
			// height includes the part below the baseline.
			if (k.IndexOfAny("gjpqy,;".ToCharArray()) < 0)
			{
				bool berat = false;
				foreach (char c in k)
					if (char.IsUpper(c) || char.IsDigit(c) || "bdfhklt".IndexOf(c) >= 0) { berat = true; break; }
				if (berat) h.Add(tinggi[i]);
			}
		}
		// Fallback when no word qualifies, for example a 20 px line gives 15.
		if (h.Count == 0) return 0.75 * tBaris;
		h.Sort();
		// Upper median for even counts: with heights 10, 12, 14, 16 this returns 14.
		return h[h.Count / 2];
	}

	// Penantian sinkron atas operasi WinRT (IAsyncOperation) lewat AsTask dari
	// System.Runtime.WindowsRuntime, yang dicari dengan refleksi.
	private static MethodInfo _asTask;

	private static object Tunggu(object op, Type hasil)
	{
		// The AsTask method is found once and cached; later calls only make the generic version.
		if (_asTask == null)
		{
			Assembly sra = Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
			foreach (MethodInfo m in sra.GetType("System.WindowsRuntimeSystemExtensions").GetMethods())
				if (m.Name == "AsTask" && m.IsGenericMethod && m.GetParameters().Length == 1
				  && m.GetParameters()[0].ParameterType.Name == "IAsyncOperation`1")
				{ _asTask = m; break; }
		}
		MethodInfo t = _asTask.MakeGenericMethod(hasil);
		// The runtime type of Task<T> is only known here, so Result is read by reflection below.
		Task task = (Task)t.Invoke(null, new[] { op });
		// Bertenggat, supaya utas perintah tidak tertahan selamanya.
		if (!task.Wait(60000)) throw new TimeoutException("OCR > 60 s");
		return task.GetType().GetProperty("Result").GetValue(task, null);
	}

	/// <summary>Satu baris teks terpulihkan, dalam piksel gambar.</summary>
	public sealed class Baris
	{
		public string Teks;
		public double X, Y, W, H, Kapital;
	}

	private static Type T(string n)
	{
		Type t = Type.GetType(n + WRT);
		if (t == null) throw new InvalidOperationException(n);
		return t;
	}

	private static object P(object o, string n)
	{
		return o.GetType().GetProperty(n).GetValue(o, null);
	}

	// OCR bahasa sistem atas gambar yang disimpan sementara ke disk. nTolak
	// menghitung baris yang ditolak karena bukan Latin; sebab terisi bila OCR gagal.
	public static List<Baris> Ocr(Bitmap bm, out int nTolak, out string sebab)
	{
		List<Baris> hasil = new List<Baris>();
		nTolak = 0;
		sebab = null;
		if (bm == null) { sebab = Lang.T("gambarnya tidak terbaca"); return hasil; }
		// A fresh GUID name keeps concurrent runs from sharing one temporary file.
		string tm = Path.Combine(Path.GetTempPath(), "rennovel-ocr-" + Guid.NewGuid().ToString("N") + ".png");
		try
		{
			bm.Save(tm, System.Drawing.Imaging.ImageFormat.Png);
			Type engT = T("Windows.Media.Ocr.OcrEngine");
			Type fileT = T("Windows.Storage.StorageFile");
			Type decT = T("Windows.Graphics.Imaging.BitmapDecoder");
			Type bmpT = T("Windows.Graphics.Imaging.SoftwareBitmap");
			Type stT = T("Windows.Storage.Streams.IRandomAccessStream");
			Type modeT = T("Windows.Storage.FileAccessMode");

			// Bahasa profil pengguna dulu; kalau tak ada, bahasa OCR pertama yang terpasang.
			object engine = engT.GetMethod("TryCreateFromUserProfileLanguages").Invoke(null, null);
			if (engine == null)
				foreach (object l in (System.Collections.IEnumerable)engT.GetProperty("AvailableRecognizerLanguages").GetValue(null, null))
				{
					engine = engT.GetMethod("TryCreateFromLanguage").Invoke(null, new[] { l });
					if (engine != null) break;
				}
			if (engine == null) { sebab = Lang.T("tidak ada bahasa OCR terpasang di Windows"
			  + " - tambahkan lewat Settings > Time & language > Language"); return hasil; }

			object file = Tunggu(fileT.GetMethod("GetFileFromPathAsync").Invoke(null, new[] { tm }), fileT);
			MethodInfo miOpen = fileT.GetMethod("OpenAsync", new[] { modeT });
			// Mode 0 is passed as the FileAccessMode value to open the file.
			object s = Tunggu(miOpen.Invoke(file, new[] { Enum.ToObject(modeT, 0) }), stT);
			MethodInfo miCreate = decT.GetMethod("CreateAsync", new[] { stT });
			object dec = Tunggu(miCreate.Invoke(null, new[] { s }), decT);
			object sbm = Tunggu(decT.GetMethod("GetSoftwareBitmapAsync", Type.EmptyTypes).Invoke(dec, null), bmpT);
			object res = Tunggu(engine.GetType().GetMethod("RecognizeAsync").Invoke(engine, new[] { sbm }), T("Windows.Media.Ocr.OcrResult"));
			// The stream is closed before the temp file is deleted in finally; a failed dispose is
			// ignored.
			try { ((IDisposable)s).Dispose(); } catch { }

			foreach (object line in (System.Collections.IEnumerable)P(res, "Lines"))
			{
				// Kotak baris dan tinggi huruf dirakit dari kata-katanya.
				List<string> kata = new List<string>();
				List<double> tinggi = new List<double>();
				// Start values let the first word set the box; a line with no words keeps them and
				// fails BarisLatin anyway.
				double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue;
				foreach (object w in (System.Collections.IEnumerable)P(line, "Words"))
				{
					object br = P(w, "BoundingRect");
					double x = Convert.ToDouble(P(br, "X")), y = Convert.ToDouble(P(br, "Y"));
					double ww = Convert.ToDouble(P(br, "Width")), hh = Convert.ToDouble(P(br, "Height"));
					kata.Add((string)P(w, "Text"));
					tinggi.Add(hh);
					l = Math.Min(l, x); t = Math.Min(t, y);
					r = Math.Max(r, x + ww); b = Math.Max(b, y + hh);
				}
				// Rejected lines are only counted, not returned.
				if (!BarisLatin(kata)) { nTolak++; continue; }
				hasil.Add(new Baris { Teks = (string)P(line, "Text"),
				  X = l, Y = t, W = r - l, H = b - t, Kapital = Kapital(kata, tinggi, b - t) });
			}
		}
		catch (Exception gal)
		{
			// Exception dari refleksi dibungkus TargetInvocationException; yang
			// dilaporkan adalah penyebab aslinya.
			Exception nyata = gal is TargetInvocationException && gal.InnerException != null ? gal.InnerException : gal;
			sebab = SchedIO.OneLine(nyata.Message);
			// On any failure the partial results are dropped, so a non-null sebab always comes
			// with an empty list.
			hasil.Clear();
		}
		finally { try { File.Delete(tm); } catch { } }
		return hasil;
	}

	// Benar bila b beririsan dengan salah satu baris di daftar lebih dari 30 %
	// luas yang lebih kecil.
	public static bool Bertumpuk(Baris b, List<Baris> daftar)
	{
		foreach (Baris a in daftar)
		{
			double lx = Math.Min(a.X + a.W, b.X + b.W) - Math.Max(a.X, b.X);
			double ly = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
			// Overlap is measured against the smaller box, so a small line fully inside a large
			// one always counts.
			if (lx > 0 && ly > 0 && lx * ly > 0.3 * Math.Min(a.W * a.H, b.W * b.H)) return true;
		}
		return false;
	}

	// Menggabungkan hasil OCR kedua ke yang pertama: baris yang bertumpuk
	// disatukan kotaknya, teks terpanjang dan kapital terbesar dipakai.
	public static List<Baris> Gabung(List<Baris> utama, List<Baris> tambahan)
	{
		foreach (Baris b in tambahan)
		{
			Baris pas = null;
			foreach (Baris a in utama)
				if (Bertumpuk(b, new List<Baris> { a })) { pas = a; break; }
			// Unmatched lines are appended to utama, so later lines of tambahan can merge with
			// them too.
			if (pas == null) { utama.Add(b); continue; }
			double nx = Math.Min(b.X, pas.X), ny = Math.Min(b.Y, pas.Y);
			double nr = Math.Max(b.X + b.W, pas.X + pas.W), nb = Math.Max(b.Y + b.H, pas.Y + pas.H);
			// The merged box is the union, so it can only grow.
			pas.X = nx; pas.Y = ny; pas.W = nr - nx; pas.H = nb - ny;
			if ((b.Teks ?? "").Length > (pas.Teks ?? "").Length) pas.Teks = b.Teks;
			pas.Kapital = Math.Max(pas.Kapital, b.Kapital);
		}
		return utama;
	}

	// Membuang poligon yang seluruhnya berada di dalam kotak salah satu baris
	// (dengan margin 0.2 tinggi baris), setelah diskalakan dengan k.
	public static List<double[]> Buang(List<double[]> poli, List<Baris> baris, double k)
	{
		// With no lines the same list instance is returned, not a copy.
		if (baris.Count == 0) return poli;
		List<double[]> sisa = new List<double[]>();
		foreach (double[] pg in poli)
		{
			double lx = double.MaxValue, ty = double.MaxValue, rx = double.MinValue, by = double.MinValue;
			// Coordinates are x,y pairs; an odd trailing value is ignored.
			for (int i = 0; i + 1 < pg.Length; i += 2)
			{
				lx = Math.Min(lx, pg[i]); rx = Math.Max(rx, pg[i]);
				ty = Math.Min(ty, pg[i + 1]); by = Math.Max(by, pg[i + 1]);
			}
			bool kena = false;
			foreach (Baris b in baris)
			{
				double m = 0.2 * b.H;
				// k scales line coordinates into polygon space; the margin is added before
				// scaling.
				if (lx >= (b.X - m) * k && rx <= (b.X + b.W + m) * k &&
				    ty >= (b.Y - m) * k && by <= (b.Y + b.H + m) * k) { kena = true; break; }
			}
			if (!kena) sisa.Add(pg);
		}
		return sisa;
	}
}

}
