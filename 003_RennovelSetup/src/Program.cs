using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace RennovelSetup
{
  // Titik masuk dan langkah-langkah yang dipanggil MainForm. Tiap langkah
  // mengembalikan baris laporan dan tidak pernah melempar exception, karena
  // MainForm.Run tidak menangkapnya.
  internal static class Program
  {
    const string NAMA = "Rennovel";
    const string PUBLISHER = "Ixlarex";
    const string KELAS_APP = "Rennovel.App";
    // GUID add-in di manifest; tetap selamanya supaya Revit mengenalinya sebagai add-in yang sama.
    const string ADDIN_ID = "B1B86F71-5445-4E87-B85F-03FAC790BF1B";
    const int TAHUN_AWAL = 2018, TAHUN_AKHIR = 2027;

    // Muatan yang tertanam di installer ini (RennovelSetup.csproj): Rennovel.dll dan server MCP
    // yang sama dengan yang tertanam di Rennovel.dll.
    const string MUATAN = "RennovelSetup.Rennovel.dll";
    const string MUATAN_MCP = "RennovelSetup.RennovelMcp.exe";

    // Tanda Revit terpasang: HKLM\SOFTWARE\Autodesk\Revit\<tahun>\REVIT-05:0409 dengan
    // InstallationLocation = folder Revit.exe. Registri membandingkan nama kunci tanpa
    // membedakan huruf besar-kecil (Mono menyimpannya berhuruf kecil).
    const string KUNCI_REVIT = @"SOFTWARE\Autodesk\Revit";
    const string TANDA_REVIT = "REVIT-05:0409";
    // Kunci yang juga dibaca add-in (Util.Terpasang).
    const string KUNCI_UNINSTALL = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rennovel";

    [STAThread]
    static void Main()
    {
      Application.Run(new MainForm());
    }

    // ── Versi Revit ──────────────────────────────────────────────────────
    public static List<string> AllVersions()
    {
      var l = new List<string>();
      for (int t = TAHUN_AWAL; t <= TAHUN_AKHIR; t++) l.Add(t.ToString());
      return l;
    }

    // Tahun Revit yang terpasang di komputer ini.
    public static List<string> DetectRevit()
    {
      var hasil = new List<string>();
      try
      {
        // Tampilan 64-bit, supaya proses 32-bit pun tidak dialihkan ke WOW6432Node.
        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey revit = hklm.OpenSubKey(KUNCI_REVIT))
          if (revit != null)
            foreach (string tahun in revit.GetSubKeyNames())
              if (AdaRevitExe(revit, tahun)) hasil.Add(tahun);
      }
      catch { }
      hasil.Sort(StringComparer.Ordinal);
      return hasil;
    }

    // Kunci yang tertinggal setelah Revit dicopot tidak dihitung: Revit.exe harus ada.
    static bool AdaRevitExe(RegistryKey revit, string tahun)
    {
      try
      {
        using (RegistryKey k = revit.OpenSubKey(tahun + "\\" + TANDA_REVIT))
        {
          string lokasi = k == null ? null : k.GetValue("InstallationLocation") as string;
          return !string.IsNullOrEmpty(lokasi) && File.Exists(Path.Combine(lokasi, "Revit.exe"));
        }
      }
      catch { return false; }
    }

    public static bool RevitAda(string v) { return DetectRevit().Contains(v); }

    // Satu Rennovel.dll melayani semua tahun (Api.cs), jadi cukup tahunnya dalam rentang
    // dan muatannya ada.
    public static bool Supported(string v)
    {
      return AllVersions().Contains(v) && Muatan() != null;
    }

    public static bool IsInstalled(string v)
    {
      try { return File.Exists(Manifest(v)); }
      catch { return false; }
    }

    public static bool RevitRunning()
    {
      try
      {
        Process[] daftar = Process.GetProcessesByName("Revit");
        foreach (Process p in daftar) p.Dispose();
        return daftar.Length > 0;
      }
      catch { return false; }
    }

    // ── Lokasi ───────────────────────────────────────────────────────────
    // Folder yang dibaca Revit <v> saat mulai: %APPDATA%\Autodesk\Revit\Addins\<v>.
    static string Addins(string v)
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                          "Autodesk", "Revit", "Addins", v);
    }
    static string Manifest(string v) { return Path.Combine(Addins(v), NAMA + ".addin"); }
    static string Dll(string v) { return Path.Combine(Addins(v), NAMA + ".dll"); }
    static string FolderLokal()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NAMA);
    }
    static string FolderRoaming()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NAMA);
    }
    // Salinan installer yang dijalankan Settings > Apps untuk mencopot.
    static string Salinan() { return Path.Combine(FolderLokal(), "RennovelSetup.exe"); }

    // ── Muatan ───────────────────────────────────────────────────────────
    static byte[] _muatan;

    // Rennovel.dll dibaca sekali: Supported menanyakannya untuk tiap baris setiap kali digambar.
    static byte[] Muatan()
    {
      if (_muatan == null) _muatan = Sumber(MUATAN);
      return _muatan;
    }

    static byte[] Sumber(string nama)
    {
      using (Stream s = typeof(Program).Assembly.GetManifestResourceStream(nama))
      {
        if (s == null) return null;
        var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
      }
    }

    // ── Pasang / copot per versi ─────────────────────────────────────────
    public static string Install(string v)
    {
      try
      {
        byte[] dll = Muatan();
        if (dll == null) return "Revit " + v + ": GAGAL - Rennovel.dll tidak ikut di installer ini";
        Directory.CreateDirectory(Addins(v));
        File.WriteAllBytes(Dll(v), dll);
        TulisManifest(Manifest(v), Dll(v));
        return "Revit " + v + ": terpasang";
      }
      catch (Exception ex) { return "Revit " + v + ": GAGAL - " + ex.Message; }
    }

    // Manifest Revit: satu add-in Application. Ditulis lewat XmlWriter supaya jalur yang
    // memuat '&' atau '<' tetap sah.
    static void TulisManifest(string p, string dll)
    {
      XmlWriterSettings set = new XmlWriterSettings();
      set.Indent = true;
      set.Encoding = new UTF8Encoding(false);
      using (XmlWriter w = XmlWriter.Create(p, set))
      {
        w.WriteStartDocument();
        w.WriteStartElement("RevitAddIns");
        w.WriteStartElement("AddIn");
        w.WriteAttributeString("Type", "Application");
        w.WriteElementString("Name", NAMA);
        w.WriteElementString("Assembly", dll);
        w.WriteElementString("AddInId", ADDIN_ID);
        w.WriteElementString("FullClassName", KELAS_APP);
        w.WriteElementString("VendorId", PUBLISHER);
        w.WriteElementString("VendorDescription", PUBLISHER);
        w.WriteEndElement();
        w.WriteEndElement();
        w.WriteEndDocument();
      }
    }

    public static string Uninstall(string v)
    {
      try
      {
        if (!File.Exists(Manifest(v)) && !File.Exists(Dll(v))) return "Revit " + v + ": tidak terpasang";
        // Manifest dulu: tanpa manifest Revit tidak memuat DLL-nya lagi.
        File.Delete(Manifest(v));
        File.Delete(Dll(v));
        return "Revit " + v + ": dicopot";
      }
      catch (Exception ex) { return "Revit " + v + ": GAGAL - " + ex.Message; }
    }

    // ── Langkah bersama saat memasang ────────────────────────────────────
    // Converter 3D versi sebelumnya menyimpan berkas diagnosa di %LOCALAPPDATA%\Rennovel\jala
    // (nasib-benda-*.tsv, jala-N/hilang-N/berisik-N.txt: koordinat model pengguna dalam mm dan
    // nama materialnya; CmdConvert3D.Jala.cs). Plugin ini menjanjikan log teknis tidak disimpan
    // di komputer pengguna (tooltip Cek Bug), jadi folder itu dihapus setiap kali memasang.
    public static string HapusLogRahasia()
    {
      try
      {
        var sisa = new List<string>();
        string jala = Path.Combine(FolderLokal(), "jala");
        int n = HapusIsi(jala, null, sisa);
        return Laporan("Log teknis", n, sisa);
      }
      catch (Exception ex) { return "Log teknis: GAGAL - " + ex.Message; }
    }

    // Jejak AI dari versi sebelumnya di %LOCALAPPDATA%\Rennovel\mcp: kode.log (kode C# yang
    // dijalankan AI lewat MCP, dengan judul dokumen dan hasilnya; Konektor/Tools.GeometriKode.cs) dan
    // *.old (server MCP lama yang disingkirkan CmdMcp.Tulis karena masih dipakai klien AI).
    // Pendaftaran di klien AI tidak disentuh: PasangMcp memperbaruinya, dan entri Claude yang
    // dibuat saklar add-in tetap berlaku.
    public static string HapusAi()
    {
      try
      {
        var sisa = new List<string>();
        string mcp = Path.Combine(FolderLokal(), "mcp");
        int n = 0;
        if (Directory.Exists(mcp))
        {
          var berkas = new List<string>(Directory.GetFiles(mcp, "*.old"));
          berkas.Add(Path.Combine(mcp, "kode.log"));
          foreach (string f in berkas)
          {
            if (!File.Exists(f)) continue;
            try { File.Delete(f); n++; }
            catch { sisa.Add(f); }
          }
        }
        return Laporan("Jejak AI", n, sisa);
      }
      catch (Exception ex) { return "Jejak AI: GAGAL - " + ex.Message; }
    }

    // Entri Settings > Apps > Installed apps (HKCU, tanpa hak admin). Yang dijalankan untuk
    // mencopot adalah salinan installer ini di %LOCALAPPDATA%\Rennovel, jadi tetap jalan
    // walau berkas unduhannya sudah dihapus.
    public static string Register(int n)
    {
      try
      {
        // Harus sama persis dengan Util.VERSION add-in, karena add-in membandingkannya
        // (Util.Basi). VersiPlugin dibuat saat build dari Util.cs (RennovelSetup.csproj).
        string versi = VersiPlugin.VERSION;
        string folder = FolderLokal();
        string salinan = Salinan();
        string ini = typeof(Program).Assembly.Location;
        Directory.CreateDirectory(folder);
        if (!SamaJalur(ini, salinan)) File.Copy(ini, salinan, true);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KUNCI_UNINSTALL))
        {
          k.SetValue("DisplayName", NAMA);
          k.SetValue("DisplayVersion", versi);
          k.SetValue("Publisher", PUBLISHER);
          k.SetValue("InstallLocation", folder);
          k.SetValue("DisplayIcon", salinan + ",0");
          k.SetValue("UninstallString", "\"" + salinan + "\"");
          k.SetValue("NoModify", 1, RegistryValueKind.DWord);
          k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
          // Mono menulis nilai ke disk lewat timer; Flush membuatnya langsung terbaca oleh Revit.
          k.Flush();
        }
        return "Installed apps: terdaftar, versi " + versi + " (" + n + " versi Revit di run ini)";
      }
      catch (Exception ex) { return "Installed apps: GAGAL - " + ex.Message; }
    }

    // Server MCP ditulis ke tempat add-in mencarinya (CmdMcp.Server), lalu didaftarkan ke klien
    // AI yang terpasang. Klien itu menjalankan exe-nya sendiri, jadi exe harus ada sebelum
    // Revit pernah dibuka.
    public static string PasangMcp()
    {
      try
      {
        byte[] isi = Sumber(MUATAN_MCP);
        if (isi == null) return "Server MCP: tidak ikut di installer ini, dilewati";
        string folder = Path.Combine(FolderLokal(), "mcp");
        string exe = Path.Combine(folder, "RennovelMcp.exe");
        // Dua salinan sama seperti CmdMcp.Server: RennovelMcpDesktop.exe khusus Claude Desktop,
        // dan waktu tulisnya menandai pemasangan terakhir (CmdMcp.ServerLama).
        Tulis(Path.Combine(folder, "RennovelMcpDesktop.exe"), isi);
        Tulis(exe, isi);
        return "Server MCP: " + exe + "\r\n" + KlienMcp.Daftar(exe);
      }
      catch (Exception ex) { return "Server MCP: GAGAL - " + ex.Message; }
    }

    // Sama dengan CmdMcp.Tulis: isi yang sama tidak ditulis ulang; exe yang terkunci karena
    // masih dijalankan klien AI dipindah ke ".old" lebih dulu.
    static void Tulis(string exe, byte[] isi)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(exe));
      if (File.Exists(exe))
      {
        byte[] lama = File.ReadAllBytes(exe);
        if (lama.Length == isi.Length)
        {
          int i = 0;
          while (i < isi.Length && lama[i] == isi[i]) i++;
          if (i == isi.Length) return;
        }
        string cadangan = exe + ".old";
        try { if (File.Exists(cadangan)) File.Delete(cadangan); } catch { }
        try { File.Delete(exe); }
        catch { File.Move(exe, cadangan); }
      }
      File.WriteAllBytes(exe, isi);
    }

    // ── Setelah versi terakhir dicopot ───────────────────────────────────
    public static string BersihTotal()
    {
      var baris = new List<string>();
      var sisa = new List<string>();
      try { baris.Add(KlienMcp.Hapus()); }
      catch (Exception ex) { baris.Add("Pendaftaran MCP: GAGAL - " + ex.Message); }
      try { baris.Add(KlienMcp.HapusCadangan(sisa)); }
      catch (Exception ex) { baris.Add("Cadangan config klien AI: GAGAL - " + ex.Message); }

      // Semua tahun, juga yang Revit-nya sudah dicopot: MainForm hanya melihat Revit yang ada.
      int addin = 0;
      foreach (string v in AllVersions())
        foreach (string f in new[] { Manifest(v), Dll(v) })
          try
          {
            if (!File.Exists(f)) continue;
            File.Delete(f);
            addin++;
          }
          catch { sisa.Add(f); }
      baris.Add("Sisa plugin di folder Addins: " + (addin == 0 ? "tidak ada" : addin + " berkas dihapus"));

      // Data plugin: %LOCALAPPDATA%\Rennovel (server MCP, log) dan %APPDATA%\Rennovel (akun,
      // ingatan isian, tema, bibit legend). Salinan installer dihapus SelfDelete.
      // Documents\Rennovel_SharedParams.txt dibiarkan: GUID parameter di dalamnya sudah
      // tertulis di proyek-proyek pengguna, dan pemasangan ulang harus memakai GUID yang sama.
      try
      {
        int data = HapusIsi(FolderLokal(), Salinan(), sisa) + HapusIsi(FolderRoaming(), null, sisa);
        baris.Add("Data plugin: " + (data == 0 ? "tidak ada" : data + " berkas dihapus"));
      }
      catch (Exception ex) { baris.Add("Data plugin: GAGAL - " + ex.Message); }

      try
      {
        Registry.CurrentUser.DeleteSubKeyTree(KUNCI_UNINSTALL, false);
        baris.Add("Installed apps: dihapus");
      }
      catch (Exception ex) { baris.Add("Installed apps: GAGAL - " + ex.Message); }

      if (sisa.Count > 0) baris.Add("Belum bisa dihapus: " + string.Join(", ", sisa.ToArray()));
      return string.Join("\r\n", baris.ToArray());
    }

    // Menghapus salinan installer di %LOCALAPPDATA%\Rennovel beserta foldernya yang kini
    // kosong. Installer yang dijalankan dari tempat lain (misalnya Downloads) dibiarkan.
    // Proses ini tidak diakhiri: MainForm masih menampilkan laporannya.
    public static void SelfDelete()
    {
      string salinan = Salinan();
      try
      {
        // Di Linux/Mono exe yang sedang berjalan pun bisa dihapus, jadi ini cukup.
        File.Delete(salinan);
        Directory.Delete(FolderLokal());
        return;
      }
      catch { }
      if (!File.Exists(salinan)) return;
      try
      {
        // Di Windows exe yang sedang berjalan terkunci: penghapusannya diserahkan ke PowerShell
        // tersembunyi yang menunggu proses ini selesai lebih dulu.
        string exe = salinan.Replace("'", "''"), folder = FolderLokal().Replace("'", "''");
        string perintah = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; "
          + "Remove-Item -LiteralPath '" + exe + "' -Force -ErrorAction SilentlyContinue; "
          + "try { [IO.Directory]::Delete('" + folder + "') } catch { }";
        ProcessStartInfo q = new ProcessStartInfo("powershell.exe",
          "-NoProfile -NonInteractive -WindowStyle Hidden -Command \"" + perintah + "\"");
        q.UseShellExecute = false;
        q.CreateNoWindow = true;
        Process.Start(q).Dispose();
      }
      catch { }
    }

    // ── Pembantu ─────────────────────────────────────────────────────────
    // Menghapus semua berkas di folder (kecuali satu), lalu folder yang jadi kosong. Yang gagal
    // dicatat di sisa. Return: jumlah berkas terhapus.
    static int HapusIsi(string folder, string kecuali, List<string> sisa)
    {
      if (!Directory.Exists(folder)) return 0;
      int n = 0;
      foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
      {
        if (kecuali != null && SamaJalur(f, kecuali)) continue;
        try { File.Delete(f); n++; }
        catch { sisa.Add(f); }
      }
      // Urutan terbalik: anak folder selalu sebelum induknya.
      string[] sub = Directory.GetDirectories(folder, "*", SearchOption.AllDirectories);
      Array.Sort(sub, StringComparer.Ordinal);
      Array.Reverse(sub);
      foreach (string d in sub)
        try { Directory.Delete(d); } catch { }
      try { Directory.Delete(folder); } catch { }
      return n;
    }

    static string Laporan(string judul, int n, List<string> sisa)
    {
      string s = judul + ": " + (n == 0 ? "tidak ada" : n + " berkas dihapus");
      if (sisa.Count > 0) s += "; belum bisa dihapus: " + string.Join(", ", sisa.ToArray());
      return s;
    }

    static bool SamaJalur(string a, string b)
    {
      return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }
  }
}
