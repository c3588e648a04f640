/*
 * Shows a fixed-size dark dialog with one owner-drawn checkbox row for each version returned by
 * Program.AllVersions. Clicks and the Space key flip a row's check only when Bisa allows it, and
 * Gambar repaints the row from that state. Run collects the checked versions and stops early if
 * none are checked or if Program.RevitRunning reports true. It then installs or uninstalls each
 * version, adds one-time steps after an install, and relabels every row. The versions field, the
 * cek list and the list box items are matched by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RevitMcpJaltelin;

namespace RennovelSetup
{
  // Antarmuka. Daftar versi diambil dari Program.AllVersions. Baris yang
  // Revit-nya belum ada ditampilkan redup dan tidak bisa dicentang.
  internal class MainForm : Form
  {
    static readonly Color BG = Color.FromArgb(30, 30, 32);
    static readonly Color FG = Color.FromArgb(235, 235, 235);
    static readonly Color ACCENT = Color.FromArgb(196, 122, 62);

    /// <summary>
    /// Matches cek and list.Items by index: the constructor adds one item and one false for each
    /// version, and nothing removes entries, so index i always names the same version in all three.
    /// </summary>
    readonly List<string> versions;
    readonly ListBox list = new ListBox();
    readonly List<bool> cek = new List<bool>();
    readonly Label status = new Label();

    public MainForm()
    {
      versions = Program.AllVersions();

      Text = "Rennovel - Setup";
      BackColor = BG; ForeColor = FG;
      Font = new Font("Segoe UI", 9f);
      ClientSize = new Size(440, 466);
      StartPosition = FormStartPosition.CenterScreen;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;

      Label judul = new Label();
      judul.Text = "Rennovel";
      judul.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
      judul.ForeColor = ACCENT;
      judul.Location = new Point(20, 18);
      judul.Size = new Size(400, 30);
      Controls.Add(judul);

      Label sub = new Label();
      sub.Text = "Toolkit Revit oleh Ixlarex.";
      sub.ForeColor = Color.FromArgb(160, 160, 165);
      sub.Location = new Point(20, 48);
      sub.Size = new Size(400, 20);
      Controls.Add(sub);

      Label pilih = new Label();
      pilih.Text = "Pasang ke versi Revit:";
      pilih.Location = new Point(20, 82);
      pilih.Size = new Size(400, 20);
      Controls.Add(pilih);

      list.Location = new Point(20, 106);
      list.Size = new Size(400, 206);
      list.BackColor = Color.FromArgb(46, 46, 50);
      list.ForeColor = FG;
      list.BorderStyle = BorderStyle.FixedSingle;
      list.DrawMode = DrawMode.OwnerDrawFixed;
      list.ItemHeight = 20;
      list.DrawItem += Gambar;
      // IndexFromPoint returns -1 when the click lands below the last row, and Toggle ignores that
      // value.
      list.MouseDown += (s, e) => Toggle(list.IndexFromPoint(e.Location));
      // Setting Handled stops the Space key from also reaching the list's default key handling.
      list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Space) { Toggle(list.SelectedIndex); e.Handled = true; } };
      Controls.Add(list);
      foreach (string v in versions) { list.Items.Add(Baris(v)); cek.Add(false); }

      // Counts only versions for which Program.RevitAda is true, and is used only to choose the
      // status text.
      int jumlahAda = versions.Count(Program.RevitAda);

      // Penjelasan baris yang redup.
      {
        Label bawah = new Label();
        bawah.Text = "Baris yang redup: versinya didukung plugin ini, tetapi Revit-nya belum ada "
                   + "di komputer ini. Pasang Revit-nya, lalu jalankan installer ini lagi.";
        bawah.ForeColor = Color.FromArgb(130, 130, 136);
        bawah.Location = new Point(20, 318);
        bawah.Size = new Size(400, 34);
        Controls.Add(bawah);
      }

      status.Location = new Point(20, 354);
      status.Size = new Size(400, 22);
      status.ForeColor = Color.FromArgb(160, 160, 165);
      status.Text = jumlahAda > 0 ? "Tutup Revit dulu sebelum memasang."
                                 : "Belum ada Revit yang terdeteksi di komputer ini.";
      Controls.Add(status);

      Controls.Add(Btn("Pasang", 20, 384, 130, true,
        delegate { Run(true); }));
      Controls.Add(Btn("Copot", 158, 384, 130, false,
        delegate { Run(false); }));
      Controls.Add(Btn("Tutup", 296, 384, 124, false,
        delegate { Close(); }));
    }

    // Kotak centang digambar sendiri; kotak redup = versi itu tidak bisa dipilih.
    void Gambar(object sender, DrawItemEventArgs e)
    {
      if (e.Index < 0 || e.Index >= versions.Count) return;
      string v = versions[e.Index];
      bool bisa = Bisa(v);
      Rectangle b = e.Bounds;

      // With OwnerDrawFixed the handler must paint the whole row, so the background is filled
      // first; otherwise an old check mark would show through after Toggle invalidates the row.
      using (SolidBrush latar = new SolidBrush(list.BackColor))
        e.Graphics.FillRectangle(latar, b);

      // Centres a 14-pixel box in the row: with ItemHeight 20 its top is b.Top + (20 - 14) / 2 =
      // b.Top + 3.
      Rectangle kotak = new Rectangle(b.Left + 6, b.Top + (b.Height - 14) / 2, 14, 14);
      // Three looks: a dim outline for a version that cannot be picked, an accent fill with a
      // white tick when checked, and a lighter outline when unchecked.
      if (!bisa)
      {
        using (Pen pen = new Pen(Color.FromArgb(76, 76, 82)))
          e.Graphics.DrawRectangle(pen, kotak);
      }
      else if (cek[e.Index])
      {
        using (SolidBrush warna = new SolidBrush(ACCENT))
          e.Graphics.FillRectangle(warna, kotak);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(Color.White, 2f))
          e.Graphics.DrawLines(pen, new Point[] {
            new Point(kotak.Left + 3, kotak.Top + 7),
            new Point(kotak.Left + 6, kotak.Top + 10),
            new Point(kotak.Left + 11, kotak.Top + 4) });
        // Resets smoothing after the tick so the rest of this row's drawing is done without
        // antialiasing.
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
      }
      else
      {
        using (Pen pen = new Pen(Color.FromArgb(140, 140, 148)))
          e.Graphics.DrawRectangle(pen, kotak);
      }

      // Text starts 30 pixels in, past the box (6 + 14) plus a gap, and ends 4 pixels before the
      // right edge.
      Rectangle teks = new Rectangle(b.Left + 30, b.Top, b.Width - 34, b.Height);
      TextRenderer.DrawText(e.Graphics, Convert.ToString(list.Items[e.Index]), list.Font,
        teks, bisa ? FG : Color.FromArgb(112, 112, 118),
        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

      // The selection outline is drawn only on selectable rows, so a dim row never looks selected.
      if (bisa && (e.State & DrawItemState.Selected) != 0)
        using (Pen pen = new Pen(Color.FromArgb(96, 96, 104)))
          e.Graphics.DrawRectangle(pen, b.Left, b.Top, b.Width - 1, b.Height - 1);
    }

    // Versi yang boleh dicentang: didukung installer DAN Revit-nya ada di sini.
    static bool Bisa(string v) { return Program.RevitAda(v) && Program.Supported(v); }

    void Toggle(int i)
    {
      // Rejects out-of-range indexes and rows whose version cannot be picked, so cek can only be
      // true for versions where Bisa holds.
      if (i < 0 || i >= versions.Count || !Bisa(versions[i])) return;   // tak bisa/tak ada Revit-nya
      cek[i] = !cek[i];
      // Only this row's rectangle is invalidated, so only that row is repainted.
      list.Invalidate(list.GetItemRectangle(i));
    }

    static string Baris(string v)
    {
      // The checks run in order: when Revit is missing, that label wins even if the version is
      // also unsupported.
      if (!Program.RevitAda(v)) return "Revit " + v + "   -  Revit-nya belum ada di sini";
      if (!Program.Supported(v)) return "Revit " + v + "   (belum didukung installer ini)";
      return "Revit " + v + (Program.IsInstalled(v) ? "   (sudah terpasang)" : "");
    }

    Button Btn(string text, int x, int y, int w, bool primary, EventHandler onClick)
    {
      Button b = new Button();
      b.Text = text;
      b.Location = new Point(x, y);
      b.Size = new Size(w, 34);
      b.FlatStyle = FlatStyle.Flat;
      b.FlatAppearance.BorderSize = 0;
      b.BackColor = primary ? ACCENT : Color.FromArgb(56, 56, 60);
      b.ForeColor = primary ? Color.White : FG;
      b.Cursor = Cursors.Hand;
      b.Click += onClick;
      return b;
    }

    void Run(bool install)
    {
      List<string> butuh = new List<string>();
      // Index i of cek matches versions, so the checked versions are gathered in list order.
      for (int i = 0; i < versions.Count; i++) if (cek[i]) butuh.Add(versions[i]);
      if (butuh.Count == 0)
      {
        // An empty selection gets a different message depending on whether any listed version has
        // Revit present.
        bool adaRevit = versions.Any(Program.RevitAda);
        MessageBox.Show(adaRevit ? "Centang dulu versi Revit-nya."
          : "Belum ada Revit yang terdeteksi di komputer ini.\r\n\r\n"
            + "Plugin ini melayani Revit 2018 sampai 2027"
            + ", tetapi tidak ada satu pun yang terpasang di sini. "
            + "Pasang Revit lebih dulu, lalu jalankan installer ini lagi.",
          "Rennovel");
        return;
      }
      // Checked before any change is made, so nothing is half-installed while Revit is open.
      if (Program.RevitRunning())
      {
        MessageBox.Show("Revit masih terbuka.\r\n\r\n"
          + "Selama Revit berjalan, file plugin-nya terkunci dan tidak bisa diperbarui. "
          + "Tutup semua jendela Revit lebih dulu, lalu jalankan installer ini lagi.",
          "Rennovel");
        return;
      }

      System.Text.StringBuilder laporan = new System.Text.StringBuilder();
      // Adds one report line for each checked version, taken from Install or Uninstall.
      foreach (string v in butuh)
        laporan.AppendLine(install ? Program.Install(v) : Program.Uninstall(v));

      // These steps run once after all versions are done, and Register receives the number of
      // checked versions.
      if (install)
      {
        laporan.AppendLine(Program.HapusLogRahasia());
        laporan.AppendLine(Program.HapusAi());
        laporan.AppendLine(Program.Register(butuh.Count));
        laporan.AppendLine(Program.PasangMcp());
      }
      else if (!Program.DetectRevit().Any(Program.IsInstalled))
      {
        // Hanya jalan kalau SEMUA versi sudah tercabut.
        laporan.AppendLine(Program.BersihTotal());
        // Runs after BersihTotal and before the summary dialog is shown.
        Program.SelfDelete();
      }

      string hasil = install
        ? "Selesai dipasang.\n\n" + laporan + "\nBuka Revit, tab \"Rennovel\" akan muncul di ribbon."
          + "\n\nSaat Revit pertama kali dibuka, ia menanyakan keamanan add-in ini."
          + " Pastikan publisher Ixlarex dikenali Windows sebelum memuat add-in.\n"
          + "\nPlugin ini juga terdaftar di Settings > Apps > Installed apps."
        : "Selesai dicopot.\n\n" + laporan;
      MessageBox.Show(hasil, "Rennovel");

      // Revisi status
      for (int i = 0; i < versions.Count; i++) list.Items[i] = Baris(versions[i]);
      // The labels were rebuilt just above; the checks in cek are not cleared, so pressing a
      // button again acts on the same versions.
      list.Invalidate();
    }
  }
}
