using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using RevitMcpJaltelin;

namespace RennovelSetup
{
  // Mendaftarkan MCP server ke klien AI di Windows: ChatGPT lewat Codex
  // (config.toml) dan Antigravity (mcp_config.json). Klien yang tidak
  // terpasang dilewati tanpa error. Berkas milik pengguna tidak pernah
  // ditimpa tanpa salinan cadangan lebih dulu.
  internal static class KlienMcp
  {
    /// <summary>
    /// ID is the entry key in the Codex and Antigravity configs. ID_CLAUDE is used only to remove
    /// the Claude Desktop entry.
    /// </summary>
    public const string ID = "rennovel";
    public const string ID_CLAUDE = "Rennovel";
    const string DAFTAR_PAKET = "Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages";

    // ── Lokasi berkas ────────────────────────────────────────────────────
    static string Home { get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } }
    static string LocalApp { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

    public static string CodexToml()
    {
      string baseDir = Environment.GetEnvironmentVariable("CODEX_HOME");
      // CODEX_HOME replaces the default folder. An empty value counts as unset.
      if (string.IsNullOrEmpty(baseDir)) baseDir = Path.Combine(Home, ".codex");
      return Path.Combine(baseDir, "config.toml");
    }

    public static List<string> AntigravityJson()
    {
      var l = new List<string>();
      l.Add(Path.Combine(Home, ".gemini", "config", "mcp_config.json"));
      string legacy = Path.Combine(Home, ".gemini", "antigravity", "mcp_config.json");
      // The legacy file is handled only when its folder already exists, so an install never
      // creates that folder.
      if (Directory.Exists(Path.GetDirectoryName(legacy))) l.Add(legacy);
      return l;
    }

    // ── Deteksi ──────────────────────────────────────────────────────────
    // Paket MSIX terpasang dicari di repositori paket milik pengguna.
    static bool Paket(string kata)
    {
      try
      {
        // A missing key gives null and so false. Any registry error is swallowed and also gives
        // false.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(DAFTAR_PAKET))
          if (k != null)
            foreach (string nama in k.GetSubKeyNames())
              if (nama.IndexOf(kata, StringComparison.OrdinalIgnoreCase) >= 0) return true;
      }
      catch { }
      return false;
    }

    public static bool AdaChatGpt()
    {
      // The Codex folder alone counts as ChatGPT being present, even without the package.
      return Paket("OpenAI.Codex")
          || Directory.Exists(Path.GetDirectoryName(CodexToml()));
    }

    public static bool AdaAntigravity()
    {
      string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      return Paket("Antigravity")
          || File.Exists(Path.Combine(LocalApp, "Programs", "Antigravity", "Antigravity.exe"))
          || File.Exists(Path.Combine(pf, "Antigravity", "Antigravity.exe"))
          || Directory.Exists(Path.Combine(Home, ".gemini", "antigravity"));
    }

    // ── Registrasi ───────────────────────────────────────────────────────
    // Hanya klien yang terpasang yang disentuh.
    public static string Daftar(string exe)
    {
      var hasil = new List<string>();
      // Registration only adds or updates entries. Each target's result line is built by Hasil.
      if (AdaChatGpt())
        hasil.Add("ChatGPT desktop: " + Hasil(TomlUbah(CodexToml(), exe), CodexToml()));
      else
        hasil.Add("ChatGPT desktop: tidak terpasang, dilewati");

      if (AdaAntigravity())
        foreach (string p in AntigravityJson())
          hasil.Add("Antigravity: " + Hasil(JsonUbah(p, ID, exe), p));
      else
        hasil.Add("Antigravity: tidak terpasang, dilewati");

      return string.Join("\r\n", hasil.ToArray());
    }

    // Cek tanpa mengubah apa-apa - dipakai pada mode uninstall.
    public static bool TerdaftarChatGpt()
    {
      try
      {
        string p = CodexToml();
        if (File.Exists(p))
          foreach (string l in Baca(p).Split('\n'))
          {
            string t = l.Trim();
            // Only table headers are checked here. Inline or dotted-key entries are not counted as
            // registered.
            if (t.StartsWith("[") && KepalaKita(t)) return true;
          }
      }
      catch { }
      return false;
    }

    public static bool TerdaftarAntigravity()
    {
      foreach (string p in AntigravityJson())
        try
        {
          if (!File.Exists(p)) continue;
          object r = Json.Parse(Baca(p));
          object s = Json.Get(r, "mcpServers");
          // Each file has its own try, so an unreadable file does not stop the check of the next
          // one.
          if (Json.Get(s, ID) != null) return true;
        }
        catch { }
      return false;
    }

    // ── Hapus ────────────────────────────────────────────────────────────
    public static string Hapus()
    {
      var hasil = new List<string>();
      string h;
      // Removal runs whether or not the client is detected. A null result means nothing changed
      // and produces no line.
      h = TomlUbah(CodexToml(), null);
      if (h != null) hasil.Add("ChatGPT desktop: " + Hasil(h, CodexToml()));
      foreach (string p in AntigravityJson())
      {
        h = JsonUbah(p, ID, null);
        if (h != null) hasil.Add("Antigravity: " + Hasil(h, p));
      }
      // Claude Desktop: hanya entri kita yang dihapus; entri lain di
      // berkas itu tidak diganggu.
      foreach (string p in ClaudeDesktopJson())
      {
        h = JsonUbah(p, ID_CLAUDE, null);
        if (h != null) hasil.Add("Claude Desktop: " + Hasil(h, p));
      }

      // Claude Code menyimpan daftarnya sendiri; dicabut lewat `claude mcp remove`.
      try
      {
        // The command is started and not waited on. Its exit status is never read, and a failure
        // to start is ignored.
        ProcessStartInfo q = new ProcessStartInfo("cmd.exe", "/c claude mcp remove -s user " + ID);
        q.UseShellExecute = false;
        q.CreateNoWindow = true;
        Process.Start(q).Dispose();
      }
      catch { }

      return hasil.Count == 0 ? "Pendaftaran MCP: tidak ada" : string.Join("\r\n", hasil.ToArray());
    }

    // Cadangan ".rennovel.bak" ikut dihapus bersama pendaftarannya; yang
    // gagal dihapus dicatat di sisa.
    public static string HapusCadangan(List<string> sisa)
    {
      var semua = new List<string>();
      semua.Add(CodexToml());
      semua.AddRange(AntigravityJson());
      semua.AddRange(ClaudeDesktopJson());
      int dihapus = 0;
      foreach (string p in semua)
      {
        // This is the same backup name that Simpan creates.
        string bak = p + ".rennovel.bak";
        if (!File.Exists(bak)) continue;
        try { File.Delete(bak); dihapus++; }
        catch { sisa.Add(bak); }
      }
      return "Cadangan config klien AI: " + (dihapus == 0 ? "tidak ada" : dihapus + " dihapus");
    }

    static string Hasil(string galat, string berkas)
    {
      // null means no write was needed, "" means the file was written, and any other text is an
      // error message.
      if (galat == null) return "sudah terdaftar";
      if (galat != "") return "GAGAL - " + galat;
      return "diperbarui (" + berkas + ")";
    }

    // ════════════════════════════════════════════════════════════════════
    // Claude Desktop - config paket MSIX di LocalAppData dan lokasi lama di Roaming
    // ════════════════════════════════════════════════════════════════════
    static List<string> ClaudeDesktopJson()
    {
      var l = new List<string>();
      try
      {
        string dataDir = Path.Combine(LocalApp, "Claude-Data");
        if (Directory.Exists(dataDir))
          foreach (string d in Directory.GetDirectories(dataDir, "claude_*"))
            l.Add(Path.Combine(d, "claude_desktop_config.json"));
        // The Roaming path is always listed, even if absent. On removal a missing file returns
        // null from JsonUbah.
        l.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "Claude", "claude_desktop_config.json"));
      }
      catch { }
      return l;
    }

    // ════════════════════════════════════════════════════════════════════
    // Mengubah config JSON (mcpServers)
    // ════════════════════════════════════════════════════════════════════
    // exe mengisi tambah/ganti; null menghapus entri.
    // Return: null = tidak berubah, "" = sukses, teks = pesan galat.
    public static string JsonUbah(string p, string nama, string exe)
    {
      try
      {
        // Removing from a missing file needs no work. Installing into a missing file creates it.
        if (exe == null && !File.Exists(p)) return null;       // uninstall, berkas tak ada

        string baca = File.Exists(p) ? Baca(p) : "";
        bool kosong = baca.Trim().Length == 0;
        object r = kosong ? null : Json.Parse(baca);
        // A file whose top level is not a JSON object is refused and left untouched.
        if (!kosong && !(r is Dictionary<string, object>))
          return p + " bukan JSON yang sah - tidak ditimpa";

        Dictionary<string, object> o = r as Dictionary<string, object>
          ?? new Dictionary<string, object>();
        Dictionary<string, object> servers =
          Json.Get(o, "mcpServers") as Dictionary<string, object>;

        if (exe == null)
        {
          // Remove returning false means the entry was absent, so the file is not rewritten.
          if (servers == null || !servers.Remove(nama)) return null;
        }
        else
        {
          if (servers == null) servers = new Dictionary<string, object>();
          Dictionary<string, object> sudah =
            Json.Get(servers, nama) as Dictionary<string, object>;
          // Only the command is compared. The same exe means no write, whatever args holds.
          if (sudah != null && Json.Get(sudah, "command") as string == exe) return null;

          Dictionary<string, object> server = new Dictionary<string, object>();
          server["command"] = exe;
          server["args"] = new List<object>();
          servers[nama] = server;
        }

        // Reassigned because servers may have just been created.
        o["mcpServers"] = servers;
        Simpan(p, Json.Write(o));
        return "";
      }
      catch (Exception ex) { return ex.Message; }
    }

    // ════════════════════════════════════════════════════════════════════
    // Mengubah config Codex (TOML) - hanya blok entri kita
    // ════════════════════════════════════════════════════════════════════
    // Baris lain disalin apa adanya, termasuk urutan dan komentarnya.
    // exe bernilai null untuk menghapus. Return sama seperti JsonUbah.
    public static string TomlUbah(string p, string exe)
    {
      try
      {
        if (exe == null && !File.Exists(p)) return null;       // uninstall, berkas tak ada

        string baca = File.Exists(p) ? Baca(p) : "";
        // The file's existing line ending is kept. An empty or new file gets "\n".
        string sep = baca.Contains("\r\n") ? "\r\n" : "\n";

        List<string> baris = new List<string>(baca.Replace("\r\n", "\n").Split('\n'));
        // A trailing newline leaves an empty last element, which is dropped here and added back
        // when saving.
        if (baris.Count > 0 && baris[baris.Count - 1] == "") baris.RemoveAt(baris.Count - 1);

        List<string> isi = new List<string>();      // baris yang dipertahankan
        List<string> entri = new List<string>();    // blok entri RennoVel (atau kosong)
        bool masukKita = false;
        foreach (string l in baris)
        {
          string t = l.Trim();
          // Our block runs from our header up to the next header, and includes our sub-tables.
          // Lines before the first header always stay in isi.
          if (t.StartsWith("[")) masukKita = KepalaKita(t);
          if (masukKita) entri.Add(l);
          else isi.Add(l);
        }

        foreach (string t0 in isi)
        {
          string m = t0.Replace(" ", "").Replace("\t", "").Replace("\"", "").Replace("'", "");
          // An entry written in another form outside our table, such as `rennovel = {...}` or
          // `mcp_servers.rennovel.command = ...`, would clash with a new table. The file is then
          // refused rather than given a duplicate.
          if (m.StartsWith(ID + "=") || m.StartsWith(ID + ".") ||
              m.Contains("mcp_servers." + ID + "=") || m.Contains("mcp_servers." + ID + "."))
            return "entri " + ID + " sudah ada dalam bentuk lain - ubah sendiri di " + p;
        }

        List<string> kita = new List<string>();
        if (exe != null)
        {
          kita.Add("[mcp_servers." + ID + "]");
          kita.Add("command = " + TomlString(exe));
          kita.Add("args = []");
        }

        // Blank lines and indentation in the existing block are ignored. When removing, kita is
        // empty, so a file without our block returns null and is not rewritten.
        if (Sama(entri, kita)) return null;                    // sudah dalam keadaan diminta

        while (isi.Count > 0 && isi[isi.Count - 1].Trim() == "") isi.RemoveAt(isi.Count - 1);
        if (kita.Count > 0)
        {
          // The separator line is added only when other content comes before our block.
          if (isi.Count > 0) isi.Add("");             // pemisah satu baris kosong
          isi.AddRange(kita);
        }

        // The saved file always ends with one separator.
        Simpan(p, string.Join(sep, isi.ToArray()) + sep);
        return "";
      }
      catch (Exception ex) { return ex.Message; }
    }

    // Kepala yang isinya entri kita: `[mcp_servers.rennovel]` atau sub-tabelnya,
    // dengan atau tanpa tanda kutip dan spasi.
    static bool KepalaKita(string t)
    {
      // Array-of-tables headers never count as ours.
      if (t.StartsWith("[[")) return false;              // ini tabel-larik, bukan entri
      int tutup = t.IndexOf(']');
      if (tutup < 0) return false;
      // Example: `[ "mcp_servers" . 'rennovel' ]` reduces to `mcp_servers.rennovel` and
      // matches.
      string h = t.Substring(1, tutup - 1).Replace(" ", "").Replace("\t", "").Replace("\"", "").Replace("'", "");
      return h == "mcp_servers." + ID || h.StartsWith("mcp_servers." + ID + ".");
    }

    static bool Sama(List<string> a, List<string> b)
    {
      List<string> x = a.FindAll(delegate(string s) { return s.Trim() != ""; });
      if (x.Count != b.Count) return false;
      for (int i = 0; i < x.Count; i++) if (x[i].Trim() != b[i]) return false;
      return true;
    }

    public static string TomlString(string s)
    {
      StringBuilder sb = new StringBuilder("\"");
      foreach (char c in s)
      {
        if (c == '\\' || c == '"') sb.Append('\\').Append(c);
        else if (c < 0x20 || c == 0x7f) sb.Append("\\u").Append(((int)c).ToString("X4"));
        else sb.Append(c);
      }
      return sb.Append('"').ToString();
    }

    // ════════════════════════════════════════════════════════════════════
    // Berkas
    // ════════════════════════════════════════════════════════════════════
    static string Baca(string p)
    {
      // FileShare penuh agar klien AI yang sedang membacanya tidak menggagalkan.
      using (FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete))
      using (StreamReader rd = new StreamReader(fs, Encoding.UTF8))
        return rd.ReadToEnd();
    }

    static void Simpan(string p, string isi)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(p));
      // The backup is taken only once, so it keeps the content from before the first change, not
      // from later runs.
      if (File.Exists(p) && !File.Exists(p + ".rennovel.bak"))
        File.Copy(p, p + ".rennovel.bak");
      // Written as UTF-8 without a BOM.
      File.WriteAllText(p, isi, new UTF8Encoding(false));
    }
  }
}
