/*
 * Answers the add-in's WinForms dialogs on a test's behalf. Each Dialog call queues a Langkah, and
 * every Dialog call must come before Jalankan. While the work runs, a 50 ms timer calls Detak,
 * which matches the topmost visible form against the head of the queue. Catat snapshots a form
 * into a Tampilan, Cari walks the control tree depth first, and IsiKontrol turns a key into a
 * control. Problems gathered during the run are thrown together as one exception when the work
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Rennovel.Tests
{
    // Menjawab dialog WinForms add-in seperti pengguna. Langkah diantre lebih dulu:
    //
    //     var p = new Pengemudi();
    //     p.Dialog("Tampilan Jendela").Isi("mode", "Terang - ...").Klik("Lanjut");
    //     p.Dialog("Pendeteksi Bug").Klik("Tutup");
    //     Result r = p.Jalankan(() => cmd.Execute(cd, ref msg, els));
    //
    // Selama kerja berjalan, sebuah System.Windows.Forms.Timer di utas uji (ia berdetak di dalam
    // loop modal ShowDialog) mencari jendela modal teratas di Application.OpenForms. Bila judulnya
    // memuat judul langkah terdepan, isi jendela dicatat (Terlihat) lalu tindakan langkah itu
    // dikirim lewat BeginInvoke - bukan dijalankan di dalam detak, karena Mono tidak menembakkan
    // timer yang sedang berdetak, sehingga dialog yang dibuka tombol itu tak akan terjawab.
    // Jendela yang tidak cocok dengan langkah mana pun dicatat, ditutup sesudah BatasMs, dan
    // uji gagal; begitu pula langkah yang dialognya tidak pernah muncul.
    internal sealed class Pengemudi
    {
        // Isi satu jendela seperti yang dilihat pengguna saat hendak dijawab.
        internal sealed class Tampilan
        {
            /// <summary>
            /// Teks holds label and checkbox captions plus multiline text lines. Kolom and Baris
            /// come only from the first visible DataGridView. Isian maps a control's Name to its
            /// text, or to "1"/"0" for checkboxes.
            /// </summary>
            public string Judul = "";
            public readonly List<string> Teks = new List<string>();
            public readonly List<string> Tombol = new List<string>();
            public readonly List<string> Kolom = new List<string>();
            public readonly List<string[]> Baris = new List<string[]>();
            public readonly Dictionary<string, string> Isian = new Dictionary<string, string>();

            /// <summary>
            /// The title comes first, then each text line, separated by newlines; tests search this
            /// string with Contains.
            /// </summary>
            public string SemuaTeks { get { return Judul + "\n" + string.Join("\n", Teks.ToArray()); } }
        }

        internal sealed class Langkah
        {
            internal readonly string Judul;
            /// <summary>
            /// Actions run in the order added, on the form's own thread, against the matched form.
            /// </summary>
            internal readonly List<Action<Form>> Aksi = new List<Action<Form>>();
            internal Langkah(string judul) { Judul = judul; }

            // Kotak isian menurut kuncinya (Name) atau labelnya: teks, pilihan (teks yang tampil),
            // atau centang ("1"/"0").
            public Langkah Isi(string kunciAtauLabel, string nilai)
            {
                // The control is looked up when the dialog appears, not when the step is queued.
                Aksi.Add(f => IsiKontrol(f, kunciAtauLabel, nilai));
                return this;
            }

            // Memilih baris ke-i tabel pertama di jendela.
            public Langkah PilihBaris(int i)
            {
                Aksi.Add(f =>
                {
                    // An always-true filter returns the first visible grid in depth-first order.
                    DataGridView g = Cari<DataGridView>(f, c => true);
                    if (g == null || i >= g.Rows.Count) throw new InvalidOperationException("baris " + i + " tidak ada");
                    g.ClearSelection();
                    // Setting CurrentCell moves the grid's current row; Selected alone would
                    // change only the highlight.
                    g.CurrentCell = g.Rows[i].Cells[0];
                    g.Rows[i].Selected = true;
                });
                return this;
            }

            public Langkah Klik(string tombol)
            {
                Aksi.Add(f =>
                {
                    Button b = Cari<Button>(f, c => c.Text == tombol);
                    if (b == null) throw new InvalidOperationException("tombol '" + tombol + "' tidak ada");
                    // A disabled button fails the step instead of being clicked to no effect.
                    if (!b.Enabled) throw new InvalidOperationException("tombol '" + tombol + "' tidak aktif");
                    b.PerformClick();
                });
                return this;
            }
        }

        /// <summary>
        /// How long in milliseconds an unmatched window may stay open before it is recorded as a
        /// problem and closed.
        /// </summary>
        public int BatasMs = 10000;
        public readonly List<Tampilan> Terlihat = new List<Tampilan>();
        public readonly List<string> Masalah = new List<string>();

        /// <summary>
        /// _muncul records when each form was first seen. _dijawab holds forms already handled, so
        /// no form is answered twice.
        /// </summary>
        private readonly Queue<Langkah> _antri = new Queue<Langkah>();
        private readonly Dictionary<Form, DateTime> _muncul = new Dictionary<Form, DateTime>();
        private readonly HashSet<Form> _dijawab = new HashSet<Form>();

        public Langkah Dialog(string judul)
        {
            var l = new Langkah(judul);
            _antri.Enqueue(l);
            return l;
        }

        // Jendela yang terlihat dan judulnya memuat teks itu.
        public List<Tampilan> Dengan(string judul)
        {
            // Ordinal substring match, the same rule Detak uses to match steps.
            return Terlihat.FindAll(t => t.Judul.IndexOf(judul, StringComparison.Ordinal) >= 0);
        }

        public T Jalankan<T>(Func<T> kerja)
        {
            // A Forms timer ticks on this thread's message loop, which ShowDialog keeps pumping
            // while the work waits on a dialog.
            var jam = new Timer { Interval = 50 };
            // Daftar jendela bisa berubah dari utas lain (jendela kemajuan) di tengah detak.
            jam.Tick += delegate { try { Detak(); } catch (InvalidOperationException) { } };
            jam.Start();
            T hasil;
            // The timer is stopped and disposed even if the work throws, so no tick outlives the
            // run.
            try { hasil = kerja(); }
            finally
            {
                jam.Stop();
                jam.Dispose();
            }
            // A step still queued after the work ends means its dialog never appeared.
            foreach (Langkah l in _antri) Masalah.Add("dialog '" + l.Judul + "' tidak pernah muncul");
            _antri.Clear();
            // The work's result is returned only when no problem was recorded.
            if (Masalah.Count > 0) throw new InvalidOperationException("Pengemudi: " + string.Join("; ", Masalah.ToArray()));
            return hasil;
        }

        private void Detak()
        {
            Form atas = null;
            foreach (Form f in Application.OpenForms)
                if (!f.IsDisposed && f.Visible && !f.InvokeRequired) atas = f;
            if (atas == null || _dijawab.Contains(atas)) return;
            DateTime kini = DateTime.UtcNow, awal;
            // On first sighting only the time is recorded; answering can start on a later tick.
            if (!_muncul.TryGetValue(atas, out awal)) { _muncul[atas] = kini; return; }
            // Jendela diberi waktu menyelesaikan Shown-nya dulu.
            if ((kini - awal).TotalMilliseconds < 150) return;

            // Only the head step can match, so steps must be queued in the order the dialogs open.
            Langkah l = _antri.Count > 0 ? _antri.Peek() : null;
            if (l != null && (atas.Text ?? "").IndexOf(l.Judul, StringComparison.Ordinal) >= 0)
            {
                _antri.Dequeue();
                // The form is marked answered before its actions run, so later ticks ignore it
                // while BeginInvoke is pending.
                _dijawab.Add(atas);
                // The snapshot is taken before any action, so it shows the dialog as it first
                // appeared.
                Terlihat.Add(Catat(atas));
                Form f = atas;
                f.BeginInvoke(new MethodInvoker(() =>
                {
                    try { foreach (Action<Form> a in l.Aksi) a(f); }
                    catch (Exception e)
                    {
                        // A failing action is recorded and its dialog cancelled, so the work can
                        // go on to the final check in Jalankan.
                        Masalah.Add("dialog '" + f.Text + "': " + e.Message);
                        Tutup(f);
                    }
                }));
                return;
            }
            // An unmatched window gets BatasMs from first sighting before it is failed.
            if ((kini - awal).TotalMilliseconds < BatasMs) return;
            _dijawab.Add(atas);
            Tampilan t = Catat(atas);
            Terlihat.Add(t);
            Masalah.Add("dialog tak terjawab" + (l != null ? " (menunggu '" + l.Judul + "')" : "") + ": " + t.SemuaTeks.Replace("\n", " | "));
            Tutup(atas);
        }

        private static void Tutup(Form f)
        {
            // Errors while closing are ignored.
            try { f.DialogResult = DialogResult.Cancel; f.Close(); } catch { }
        }

        private static Tampilan Catat(Form f)
        {
            var t = new Tampilan { Judul = f.Text ?? "" };
            CatatAnak(f, t);
            return t;
        }

        private static void CatatAnak(Control induk, Tampilan t)
        {
            foreach (Control c in induk.Controls)
            {
                // Hidden controls are skipped together with their children.
                if (!c.Visible) continue;
                if (c is Button) t.Tombol.Add(c.Text);
                else if (c is Label || c is CheckBox) { if (!string.IsNullOrEmpty(c.Text)) t.Teks.Add(c.Text); }
                else if (c is TextBox && ((TextBox)c).Multiline) t.Teks.AddRange(((TextBox)c).Lines);
                else if (c is DataGridView && t.Kolom.Count == 0)
                {
                    var g = (DataGridView)c;
                    foreach (DataGridViewColumn k in g.Columns) t.Kolom.Add(k.HeaderText);
                    foreach (DataGridViewRow r in g.Rows)
                    {
                        var s = new string[g.Columns.Count];
                        // Convert.ToString turns a null cell value into an empty string.
                        for (int i = 0; i < s.Length; i++) s[i] = Convert.ToString(r.Cells[i].Value);
                        t.Baris.Add(s);
                    }
                }
                if (!string.IsNullOrEmpty(c.Name))
                {
                    if (c is CheckBox) t.Isian[c.Name] = ((CheckBox)c).Checked ? "1" : "0";
                    else if (c is TextBox || c is ComboBox) t.Isian[c.Name] = c.Text;
                }
                // Grids are not searched further, because their cells are already in Baris.
                if (c.HasChildren && !(c is DataGridView)) CatatAnak(c, t);
            }
        }

        private static T Cari<T>(Control induk, Func<T, bool> cocok) where T : Control
        {
            foreach (Control c in induk.Controls)
            {
                var x = c as T;
                // A visible match returns at once. Otherwise the control's children are searched
                // before its next sibling, so the first match in depth-first order wins.
                if (x != null && c.Visible && cocok(x)) return x;
                T d = Cari(c, cocok);
                if (d != null) return d;
            }
            return null;
        }

        private static void IsiKontrol(Form f, string kunci, string nilai)
        {
            // Lookup order: a named input control, then a checkbox by its caption, then the
            // control after a label with that text.
            Control k = Cari<Control>(f, c => c.Name == kunci && (c is TextBox || c is ComboBox || c is CheckBox || c is CheckedListBox));
            if (k == null) k = Cari<CheckBox>(f, c => c.Text == kunci);
            if (k == null)
            {
                // Label lalu kotak isian sesudahnya di induk yang sama.
                Label l = Cari<Label>(f, c => c.Text == kunci);
                if (l != null)
                {
                    int i = l.Parent.Controls.GetChildIndex(l);
                    // The next child by index in the label's parent, so the input must have been
                    // added right after its label.
                    if (i + 1 < l.Parent.Controls.Count) k = l.Parent.Controls[i + 1];
                }
            }
            if (k == null) throw new InvalidOperationException("isian '" + kunci + "' tidak ada");
            // "1" or "true" checks the box; any other value unchecks it.
            if (k is CheckBox) { ((CheckBox)k).Checked = nilai == "1" || nilai == "true"; return; }
            var cb = k as ComboBox;
            // A DropDownList accepts only a value equal to one of its items; no match fails the
            // step.
            if (cb != null && cb.DropDownStyle == ComboBoxStyle.DropDownList)
            {
                int i = cb.Items.IndexOf(nilai);
                if (i < 0) throw new InvalidOperationException("pilihan '" + nilai + "' tidak ada di '" + kunci + "'");
                cb.SelectedIndex = i;
                return;
            }
            var lb = k as CheckedListBox;
            if (lb != null)
            {
                // Each value separated by '|' is checked. Items already checked stay checked, and
                // none are cleared.
                foreach (string s in nilai.Split('|'))
                {
                    int i = lb.Items.IndexOf(s);
                    if (i < 0) throw new InvalidOperationException("butir '" + s + "' tidak ada di '" + kunci + "'");
                    lb.SetItemChecked(i, true);
                }
                return;
            }
            // Text boxes and editable combo boxes take the text directly.
            k.Text = nilai;
        }
    }
}
