/*
 * Lets the user renumber the sheets of the open Revit model by dragging rows in a table. The sheet
 * names can be edited in the same table. Execute runs Run in a loop while Ui.Repeat stays set. Run
 * collects the sheets that are not placeholders and asks for a Project Browser organization and a
 * group of sheets. It takes a starting order from Akun.Hitung, restores any arrangement kept in
 * Ui.Titipan under TITIP, and opens the Reorder grid. In that grid each row takes the number that
 * belongs to its position. When the user confirms, Apply writes every number and name in one
 * transaction, through temporary numbers. IsiSheet records the placed views and view-owned
 * elements before the change, and Apply rolls back if any of them is lost.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Timer = System.Windows.Forms.Timer;
using View = Autodesk.Revit.DB.View;

namespace Rennovel {
/// <summary>
/// Manual mode means the command manages its own transactions; Apply opens, commits or rolls back
/// the only Transaction used here.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CmdSheetOrder : IExternalCommand {
    /// <summary>
    /// Return codes of Reorder: close without applying, apply, or go back one step; TUTUP is also
    /// what a window closed with its title-bar X returns.
    /// </summary>
    const int TUTUP = 0, TERAPKAN = 1, KEMBALI = 2;
    /// <summary>
    /// One key shared by the step counter, the saved table arrangement in Ui.Titipan and the
    /// remembered window size.
    /// </summary>
    const string TITIP = "Kelola Sheet - Susunan";

    /// <summary>
    /// The result is Succeeded if any pass succeeded or anything was written (Ui.Wrote); otherwise
    /// it is the result of the last pass.
    /// </summary>
    public Result Execute(ExternalCommandData cd, ref string msg, ElementSet els) {
        // andil keeps only the last pass's result, while adaKerja remembers whether any pass
        // succeeded.
        Result andil=Result.Cancelled; bool adaKerja=false;
        // Cleared before the loop so that only writes made during this command count in the final
        // decision.
        Ui.Wrote=false;
        // Gerbang.Boleh can refuse the feature before anything is read from the model.
        if(!Gerbang.Boleh(cd,"Kelola Sheet",true)) return Result.Cancelled;

        // Set for the whole run and reset in the outer finally, even when a pass throws.
        Bug.Fitur="Kelola Sheet";
        try {
        do {
        // Reset before each pass, so the loop repeats only if something sets Ui.Repeat again
        // during that pass.
        Ui.Repeat=false;
        Ui.MulaiJalan();
        // Any exception from Run is reported and turned into Failed rather than thrown to Revit;
        // Kemajuan.Selesai runs on every path, including failure.
        try { andil=Run(cd,ref msg,els); } catch(Exception exG) { Bug.Galat("Kelola Sheet",exG); Ui.Error("Gagal, semua perubahan dibatalkan."); andil=Result.Failed; } finally { Kemajuan.Selesai(); }
        adaKerja|=(andil==Result.Succeeded);
        } while(Ui.Repeat);
        } finally { Bug.Fitur=""; }

        // Example: one pass cancelled and nothing written returns Cancelled; a failed second pass
        // after a successful first one still returns Succeeded.
        if(!adaKerja && !Ui.Wrote) return andil;
        return Result.Succeeded;
    }

    /// <summary>
    /// Three dialogs in a row (organization, group, table) and then the write; returning Cancelled
    /// at any step leaves the model untouched.
    /// </summary>
    Result Run(ExternalCommandData cd, ref string msg, ElementSet els) {
        UIApplication ui=cd.Application;
        Document doc=ui.ActiveUIDocument.Document;

        var all=new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => s!=null && s.IsValidObject).ToList();
        // Placeholder sheets are left out of the ordering but stay in all, so their numbers are
        // still counted as taken (see luar).
        var sheets=all.Where(s => !Placeholder(s)).ToList();
        // Number of placeholder sheets, used only for the explanatory note.
        int ditambah=all.Count-sheets.Count;
        if(sheets.Count==0) { Ui.Error("Tidak ada sheet di model ini."); return Result.Cancelled; }

        BrowserOrganization aktif;
        // SkemaSheet puts the organization that is current for sheets first, so it becomes the
        // default choice.
        var opt=SkemaSheet(doc,out aktif);
        var namaBo=new Dictionary<string,BrowserOrganization>();
        var pilihan=new List<string>();
        string susunanAktif=null;
        // Labels map back to organizations; the current one gets a suffix, nameless ones are
        // skipped, and on a repeated label the first organization keeps it.
        foreach(BrowserOrganization o in opt) {
            bool skrg=aktif!=null && o.Id==aktif.Id;
            string nama=SafeName(o); if(nama.Length==0) continue;
            string label=skrg ? Lang.F("{0} (dipakai sekarang)",nama) : nama;
            if(namaBo.ContainsKey(label)) continue;
            namaBo[label]=o; pilihan.Add(label);
            if(skrg) susunanAktif=label;
        }
        // The no-organization option maps to null, which later means no folders, no filters and
        // sorting by sheet number.
        namaBo["(tanpa susunan - urut nomor sheet saja)"]=null;
        pilihan.Add("(tanpa susunan - urut nomor sheet saja)");
        // With no current organization the first entry is preselected; when the model has no sheet
        // organizations at all, that entry is the no-organization option.
        if(susunanAktif==null) susunanAktif=pilihan[0];

        var bidang=new List<Field>();
        bidang.Add(Field.Combo("susunan","Susunan Project Browser",pilihan.ToArray(),susunanAktif));
        bidang.Add(Field.Note("Tabel sheet dikelompokkan dan diurutkan persis seperti susunan (Browser Organization) yang kamu pilih. Daftarnya dibaca langsung dari model tiap kali fitur ini dibuka, jadi susunan baru dan parameter pengelompokan yang baru kamu tambahkan ikut muncul."));
        bidang.Add(Field.Note("Sheet yang kamu pindahkan akan mengambil nomor milik posisi barunya, dan yang tergeser bergantian mengambil nomor tetangganya. Kumpulan nomornya tetap yang itu-itu juga - tidak ada nomor baru yang dikarang."));
        if(ditambah>0) bidang.Add(Field.Note(Lang.F("{0} placeholder sheet tidak ikut diurutkan: ia cuma ada di Sheet List dan tidak bisa berisi view. Nomornya tetap dijaga supaya tidak bentrok.",ditambah)));
        // A null answer means the dialog was dismissed.
        var p0=Ui.Ask("Kelola Sheet",bidang.ToArray());
        if(p0==null) return Result.Cancelled;
        string namaSusunan=p0["susunan"];
        BrowserOrganization susunan;
        // A label that is not found is treated the same as the no-organization option.
        if(!namaBo.TryGetValue(namaSusunan,out susunan)) susunan=null;

        // Per sheet id: the folder path under the chosen organization ("" without one), and in
        // tersaring the sheets that fail that organization's filters.
        var folder=new Dictionary<long,string>();
        var tersaring=new HashSet<long>();
        foreach(ViewSheet s in sheets) { long id=Util.Eid(s.Id);
            folder[id]=susunan!=null ? Folder(susunan,s) : "";
            if(susunan!=null && !Lolos(susunan,s)) tersaring.Add(id); }

        // ---- kelompok ------------------------------------------------------------------
        var pembanding=new NaturalComparer();
        // kmpk maps each group label to a membership test; bagKmp keeps the display order: all
        // sheets first, then folders in natural order, then number prefixes.
        var kmpk=new Dictionary<string,Predicate<ViewSheet>>();
        var bagKmp=new List<string>();
        bagKmp.Add("(semua sheet)"); kmpk["(semua sheet)"]=s => true;
        // Folder groups come only from sheets that pass the filters and have a non-empty path;
        // sheets hidden by the filters therefore appear only under all sheets.
        var fl=folder.Where(kv => kv.Value.Length>0 && !tersaring.Contains(kv.Key)).Select(kv => kv.Value).Distinct().ToList();
        fl.Sort(pembanding);
        foreach(string f in fl) {
            string f0=f;
            // f0 is a per-iteration copy, so each predicate tests its own folder path.
            Predicate<ViewSheet> masuk = s => { long id=Util.Eid(s.Id); return folder[id]==f0 && !tersaring.Contains(id); };
            // The sheet count is part of the label; if two labels ever match exactly, the first
            // group keeps it.
            string lb=Lang.F("Folder: {0} ({1} sheet)",f0,sheets.Count(s => masuk(s)));
            if(!kmpk.ContainsKey(lb)) { kmpk[lb]=masuk; bagKmp.Add(lb); }
        }
        // One group for each prefix that SheetOrder.Prefixes finds among the sheet numbers;
        // membership compares SheetOrder.Prefix of each number.
        foreach(string px in SheetOrder.Prefixes(sheets.Select(s => SheetOrder.NoOf(s)))) {
            string p0k=px;
            Predicate<ViewSheet> masuk = s => SheetOrder.Prefix(SheetOrder.NoOf(s))==p0k;
            string lb=Lang.F("Awalan nomor: {0} ({1} sheet)",p0k,sheets.Count(s => masuk(s)));
            if(!kmpk.ContainsKey(lb)) { kmpk[lb]=masuk; bagKmp.Add(lb); }
        }

        // nomorLangsung is true when the browser sorts by sheet number; it stays true without an
        // organization and also when reading the sort parameter throws.
        bool nomorLangsung=true; string namaUrut="";
        if(susunan!=null) { try {
            ElementId sid=susunan.SortingParameterId;
            // A missing or invalid sort parameter counts as sorting by number, as does the
            // built-in SHEET_NUMBER id, which is negative like every built-in parameter id.
            nomorLangsung = sid==null || sid==ElementId.InvalidElementId || Util.Eid(sid)==(long)BuiltInParameter.SHEET_NUMBER;
            if(!nomorLangsung) namaUrut=NamaParam(doc,sid);
        } catch { nomorLangsung=true; } }

        var pilih2=new List<Field>();
        pilih2.Add(Field.Combo("kelompok","Urutkan sheet di dalam",bagKmp.ToArray(),bagKmp[0]));
        pilih2.Add(Field.Note("Hanya sheet di kelompok ini yang bertukar nomor. Yang di luarnya tidak ikut bergeser sama sekali - pilih satu folder atau satu awalan kalau proyekmu memuat beberapa disiplin."));
        // Warns that the browser will keep its own parameter order even after the numbers are
        // reassigned.
        if(!nomorLangsung) pilih2.Add(Field.Note(Lang.F("Susunan ini mengurutkan sheet menurut '{0}', bukan nomor sheet. Nomornya tetap dibagikan ulang menurut urutan tabel, tetapi Project Browser akan tetap mengurutkannya menurut '{0}'.",namaUrut.Length>0 ? namaUrut : "?")));
        if(tersaring.Count>0) pilih2.Add(Field.Note(Lang.F("{0} sheet disembunyikan saringan susunan ini di Project Browser. Mereka cuma ikut kalau kamu memilih semua sheet.",tersaring.Count)));
        var p1=Ui.Ask("Kelola Sheet - Kelompok",pilih2.ToArray());
        if(p1==null) return Result.Cancelled;
        string kelompok=p1["kelompok"];
        Predicate<ViewSheet> pilih;
        // A group label that is not found falls back to all sheets.
        if(!kmpk.TryGetValue(kelompok,out pilih)) pilih=kmpk["(semua sheet)"];
        var use=sheets.Where(s => pilih(s)).ToList();
        // Organization label plus group label; together with the sheet ids it forms the key under
        // which the table arrangement is kept between passes.
        string awLihat=namaSusunan+"|"+kelompok;
        // Reordering needs at least two sheets in the chosen group.
        if(use.Count<2) { Ui.Error("Kelompok itu cuma berisi satu sheet, jadi tidak ada yang bisa diurutkan ulang. Pilih kelompok lain atau pilih semua sheet."); return Result.Cancelled; }

        bool urutNaik=true;
        // Ascending unless the organization says otherwise; a read failure keeps ascending.
        if(susunan!=null) { try { urutNaik=susunan.SortingOrder==SortingOrder.Ascending; } catch {} }

        // Three lists aligned by index with use: folder path, sort value and sheet number; they
        // are what Akun.Hitung orders.
        var cpJenis=new List<string>(); var cpNilai=new List<string>(); var cpNomor=new List<string>();
        foreach(ViewSheet s in use) { cpJenis.Add(folder[Util.Eid(s.Id)]);
            // The sort value is the sheet number unless the organization sorts by another
            // parameter, in which case it is that parameter's text.
            cpNilai.Add(susunan==null || nomorLangsung ? SheetOrder.NoOf(s) : NilaiUrut(s,susunan.SortingParameterId));
            cpNomor.Add(SheetOrder.NoOf(s)); }
        int[] c;
        try {
            var p = new Dictionary<string,object>{
                {"folder",cpJenis},{"nilai",cpNilai},{"nomor",cpNomor},{"turun",!urutNaik}};
            var idx = Akun.Hitung("sheet-urut",p,60000) as List<object>;
            // The answer must be a list with exactly one double per sheet; anything else ends the
            // command with an error.
            if(idx==null || idx.Count!=use.Count || idx.Any(x => !(x is double)))
                throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
            // The numbers must form a permutation of 0..n-1. Example for n=3: [2,0,1] passes,
            // [0,0,1] fails the distinct count, and [0,1,3] fails the range check.
            c=idx.Select(x => (int)(double)x).ToArray();
            if(c.Any(i => i<0 || i>=use.Count) || c.Distinct().Count()!=use.Count)
                throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
        } catch(HitungGagal e) { Ui.Error(e); return Result.Cancelled; }
        // The folder column is shown only if at least one sheet in the group has a folder.
        bool adaFolder2=use.Any(s => folder[Util.Eid(s.Id)].Length>0);

        var order=new List<SoRow>();
        // Row k of the table is use[c[k]]; New and NewName start equal to the current values, so
        // nothing shows as changed at first.
        foreach(int i in c) { ViewSheet s=use[i];
            var r=new SoRow(); r.S=s; r.Old=SheetOrder.NoOf(s); r.Name=SafeName(s); r.New=r.Old; r.NewName=r.Name;
            r.Folder=folder[Util.Eid(s.Id)]; IsiTeks(doc,s,out r.Isi,out r.IsiLengkap);
            order.Add(r);
        }
        // The existing numbers in table order form the pool: after a move, position i is offered
        // pool[i], so the set of numbers stays the same.
        var oldNos=order.Select(r => r.Old).ToList();

        // Title block type for any sheets added with Sisipkan.
        ElementId kop=KopSheet(doc,use);

        // Numbers of every sheet outside the group, placeholders included; new numbers must avoid
        // them and the final check receives them.
        var luar=all.Where(s => !use.Contains(s)).Select(s => SheetOrder.NoOf(s)).ToList();

        // Ui.Langkah's value decides whether Reorder offers the Back button (only when it is above
        // 1).
        int langkah=Ui.Langkah(TITIP);
        string kunci=KunciSusunan(awLihat,order);
        // If an arrangement for the same organization, group and sheets was kept earlier, it
        // replaces the starting order here.
        PasangSusunan(order,kunci);
        int r1=Reorder(order,oldNos,luar,langkah>1,adaFolder2);
        // Back keeps the current table so coming forward again restores the edits, then steps back
        // through Ui.Mundur.
        if(r1==KEMBALI) { SimpanSusunan(order,kunci); Ui.Mundur(langkah); return Result.Cancelled; }
        // Closing the window, or any other answer, discards the table.
        if(r1!=TERAPKAN) return Result.Cancelled;
        // Once the user applies, the kept arrangement is dropped so a later run starts fresh.
        Ui.Titipan.Remove(TITIP);

        List<string[]> report; int nNo,nNm,nBaru; int[] cek; List<string> peringatan;
        // On failure Apply has already rolled back and left its reason in msg.
        if(!Apply(doc,order,kop,ref msg,out report,out nNo,out nNm,out nBaru,out cek,out peringatan)) return Result.Failed;
        var ak=new List<string>();
        ak.Add(Lang.T("Urutan sheet telah diperbarui."));
        ak.Add(Lang.F("Nomor berubah pada {0} sheet dan nama pada {1} sheet, dari {2} yang ikut diurutkan.",nNo,nNm,order.Count));
        if(nBaru>0) ak.Add(Lang.F("{0} sheet baru dibuat.",nBaru));
        if(nNo==0 && nNm==0) ak.Add(Lang.T("Tidak ada yang berubah karena isinya sama seperti semula."));
        if(cek!=null) ak.Add(Lang.F("Isi {0} sheet diperiksa sebelum dan sesudah nomornya ditukar ({1} view tertempel, {2} elemen): tidak ada yang hilang.",cek[0],cek[1],cek[2]));
        // True when an existing sheet changed number and another row now holds its old number.
        // Example: A101 and A102 swapped.
        bool bertukar=order.Any(r => !r.Baru && r.Old!=r.New
                                     && order.Any(q => !ReferenceEquals(q,r) && q.New==r.Old));
        if(nNo>0) {
            if(bertukar)
                ak.Add(Lang.T("View di dalam sheet ikut pindah bersama sheet-nya ke nomor barunya - lihat kolom 'Isi sheet'. Nomor lamanya sekarang dipakai sheet lain."));
        }
        if(peringatan.Count>0) ak.Add(Lang.F("Revit memberi {0} peringatan yang tidak menghalangi: {1}",peringatan.Count,string.Join(" | ",peringatan.ToArray())));
        if(!nomorLangsung) ak.Add(Lang.F("Project Browser tetap mengurutkan susunan ini menurut '{0}'.",namaUrut.Length>0 ? namaUrut : "?"));
        ak.Add(Lang.T("Ctrl+Z mengembalikan seluruh perubahan sekaligus."));
        // Shows the final report built by Apply, with the summary sentences joined as its message.
        Ui.ShowTable("Kelola Sheet",new string[]{"Urutan","Nomor lama","Nomor baru","Nama lama","Nama baru","Status","Isi sheet"},report,string.Join(" ",ak.ToArray()),null,true);
        return Result.Succeeded;
    }

    // ---------- jagaan langkah 3 antarsesi ---------------------------------------------
    static string KunciSusunan(string awalan, List<SoRow> order) {
        // Builds the key from the prefix plus the sorted ids of existing sheets (new rows
        // excluded), so row order does not matter. Example: prefix "X|Y" with ids 5 and 3 gives
        // "X|Y|3,5".
        var ids=new List<long>();
        foreach(SoRow r in order) if(!r.Baru && r.S!=null) ids.Add(Util.Eid(r.S.Id));
        ids.Sort();
        return (awalan??"")+"|"+string.Join(",",ids);
    }

    /// <summary>
    /// Stores field-by-field copies so later changes to the live rows cannot alter what was kept;
    /// the key is stored with them.
    /// </summary>
    static void SimpanSusunan(List<SoRow> order, string kunci) {
        var copy=new List<SoRow>();
        foreach(SoRow r in order) {
            var c=new SoRow(); c.S=r.S; c.Old=r.Old; c.Name=r.Name; c.New=r.New; c.NewName=r.NewName;
            c.Fix=r.Fix; c.Baru=r.Baru; c.Folder=r.Folder; c.Isi=r.Isi; c.IsiLengkap=r.IsiLengkap;
            copy.Add(c);
        }
        Ui.Titipan[TITIP]=new KeyValuePair<string,List<SoRow>>(kunci,copy);
    }

    /// <summary>
    /// Restores a kept arrangement only if it is stored under TITIP, has the same key, and has as
    /// many existing-sheet rows as order. Otherwise order stays unchanged.
    /// </summary>
    static void PasangSusunan(List<SoRow> order, string kunci) {
        object o;
        if(!Ui.Titipan.TryGetValue(TITIP,out o) || !(o is KeyValuePair<string,List<SoRow>>)) return;
        var simpan=(KeyValuePair<string,List<SoRow>>)o;
        List<SoRow> susun=simpan.Value;
        // The count check compares saved non-new rows with order.Count; order holds no new rows at
        // this point.
        if(susun==null || simpan.Key!=kunci || susun.Count(r => !r.Baru)!=order.Count) return;
        var berdasar=new Dictionary<long,SoRow>();
        // Current rows indexed by sheet id, so each saved row can be swapped for the live row of
        // the same sheet.
        foreach(SoRow r in order) berdasar[Util.Eid(r.S.Id)]=r;
        var hasil=new List<SoRow>();
        foreach(SoRow o2 in susun) {
            // Saved new rows are reused as they are, because they have no sheet to match.
            if(o2.Baru) { hasil.Add(o2); continue; }
            SoRow r;
            // Any saved sheet that is no longer in order stops the restore; order is only replaced
            // at the end, so it stays intact.
            if(o2.S==null || !berdasar.TryGetValue(Util.Eid(o2.S.Id),out r)) return;
            hasil.Add(r);
        }
        // hasil and susun share indexes, so each restored existing row gets back its typed number,
        // name and Fix flag.
        for(int i=0;i<hasil.Count;i++) { if(susun[i].Baru) continue;
            hasil[i].New=susun[i].New; hasil[i].NewName=susun[i].NewName; hasil[i].Fix=susun[i].Fix; }
        order.Clear(); order.AddRange(hasil);
    }

    // ---------- ubah urutan lewat tabel ------------------------------------------------
    static int Reorder(List<SoRow> order, List<string> pool, List<string> luar, bool bolehKembali, bool adaFolder) {
        // Modal editor over order: the list is changed in place and pool supplies the number for
        // each position. It returns TUTUP, TERAPKAN or KEMBALI.
        var f=new Form(); Ui.Style(f);
        f.Text="Rennovel v1.17 - "+Lang.T("Kelola Sheet");
        Ui.SetIcon(f,"Kelola Sheet");
        f.FormBorderStyle=FormBorderStyle.Sizable; f.MaximizeBox=true; f.MinimizeBox=true;
        // Size scales with the theme's row height. Width is at least 620 or 33 rows' worth, passed
        // through Ui.UkurLayar; height is at least 300 or 16 rows.
        int bar=Theme.Baris; f.ClientSize=new Size(Ui.UkurLayar(Math.Max(620,bar*33),true),Math.Max(300,bar*16));

        var g=new SoGrid();
        g.Dock=DockStyle.Fill; g.Font=Theme.Teks;
        g.BackgroundColor=Theme.Bg; g.ForeColor=Ui.FG; g.GridColor=Theme.GridLine; g.BorderStyle=BorderStyle.None;
        g.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal;
        g.AllowUserToAddRows=false; g.AllowUserToDeleteRows=false; g.AllowUserToResizeRows=false; g.AllowUserToOrderColumns=false;
        // Cells enter edit mode only when code begins the edit, so typing alone does not start
        // editing.
        g.ReadOnly=false; g.EditMode=DataGridViewEditMode.EditProgrammatically;
        g.RowHeadersVisible=false; g.MultiSelect=true; g.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        g.EnableHeadersVisualStyles=false; g.ScrollBars=ScrollBars.Both;
        g.RowTemplate.Height=Ui.TinggiBarisTabel(g.Font); g.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.None;
        g.ColumnHeadersHeight=Math.Max(38,bar+18); g.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersDefaultCellStyle.BackColor=Theme.Head; g.ColumnHeadersDefaultCellStyle.ForeColor=Ui.FG;
        g.ColumnHeadersDefaultCellStyle.Font=Theme.Tebal; g.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.False;
        g.DefaultCellStyle.BackColor=Theme.GridBg; g.DefaultCellStyle.ForeColor=Ui.FG;
        g.DefaultCellStyle.SelectionBackColor=Theme.GutterSel; g.DefaultCellStyle.SelectionForeColor=Ui.FG;
        g.DefaultCellStyle.Padding=new Padding(8,0,8,0);

        // Column 1 is the number and column 2 the name; CellEndEdit depends on these positions.
        // kIsi is always the last column.
        g.Columns.Add("pos",Lang.T("Urutan")); g.Columns.Add("neu",Lang.T("Nomor sheet")); g.Columns.Add("nam",Lang.T("Nama sheet"));
        if(adaFolder) g.Columns.Add("fol",Lang.T("Folder"));
        g.Columns.Add("isi",Lang.T("Isi sheet")); int kIsi=g.Columns.Count-1;
        g.Columns[0].ReadOnly=true; if(adaFolder) g.Columns[3].ReadOnly=true; g.Columns[kIsi].ReadOnly=true;
        // Header clicks cannot sort, because the rows must stay aligned with order.
        foreach(DataGridViewColumn c in g.Columns) c.SortMode=DataGridViewColumnSortMode.NotSortable;

        // A row counts as changed when its number or its name differs from the original.
        Func<SoRow,bool> Berubah = r => r.Old!=r.New || r.Name!=r.NewName;
        // Colours changed rows and shows the position (row index + 1) or "(baru)" for added rows.
        // Tooltips show the original number or name.
        Action<DataGridViewRow,SoRow> Warna = (row,r) => {
            bool berubah=Berubah(r);
            row.DefaultCellStyle.BackColor = berubah ? Theme.CellEdit : Theme.GridBg;
            row.DefaultCellStyle.ForeColor = berubah ? Theme.CellEditFg : Ui.FG;
            row.Cells[0].Value = r.Baru ? Lang.T("(baru)") : (object)(row.Index+1);
            row.Cells[1].ToolTipText = r.Baru ? Lang.T("Sheet baru") : r.Old!=r.New ? Lang.F("Nomor semula: {0}",r.Old) : "";
            row.Cells[2].ToolTipText = r.Name!=r.NewName ? Lang.F("Nama semula: {0}",r.Name) : "";
        };

        // sibuk blocks CellEndEdit while isi clears and refills the grid.
        bool sibuk=false;
        // Rebuilds every row from order, so grid row i always shows order[i]; all the handlers
        // below rely on this.
        Action isi = () => { sibuk=true; g.Rows.Clear();
            for(int i=0;i<order.Count;i++) { SoRow r=order[i]; string teks=r.Baru ? Lang.T("(kosong)") : r.Isi;
                if(adaFolder) g.Rows.Add(i+1,r.New,r.NewName,r.Baru ? Lang.T("(baru)") : r.Folder,teks);
                else g.Rows.Add(i+1,r.New,r.NewName,teks);
                g.Rows[i].Cells[kIsi].ToolTipText=r.IsiLengkap; Warna(g.Rows[i],r); }
            sibuk=false; };
        isi();

        // Every added sheet must be able to get a number of its own.
        Action panjangkan = () => { while(pool.Count<order.Count) {
            // Starts from the last pool number, or "A101" for an empty pool. It asks
            // EnlargeName.NextNumber up to 200 times for a number used neither in pool nor in
            // luar. An empty answer gives last + "-" + (count + 1). After 200 tries the last
            // candidate is added.
            string last=pool.Count>0 ? pool[pool.Count-1] : "A101";
            string cand=last;
            for(int i=0;i<200;i++) { cand=EnlargeName.NextNumber(cand); if(cand.Length==0) { cand=last+"-"+(pool.Count+1); break; } if(!Terpakai(cand,pool,luar)) break; }
            pool.Add(cand); } };

        // Row i gets pool[i] unless the user typed a number for it (Fix). Example: moving the
        // third row to the top gives it pool[0], and the two rows it passed take pool[1] and
        // pool[2].
        Action Bagi = () => { panjangkan(); for(int i=0;i<order.Count;i++) { if(order[i].Fix) continue;
            order[i].New=pool[i]; } };
        // Run once up front, so the pool already has one number per row.
        panjangkan();

        g.CellEndEdit += (s,e) => {
            // Ignored during a rebuild, for header cells and for rows beyond order.
            if(sibuk || e.RowIndex<0 || e.RowIndex>=order.Count) return;
            var row=g.Rows[e.RowIndex]; object v=row.Cells[e.ColumnIndex].Value;
            string t=v==null ? "" : v.ToString().Trim();
            // Fix is set only when the typed number differs from the pool number for that
            // position; typing the pool number back clears it.
            if(e.ColumnIndex==1) { order[e.RowIndex].New=t; order[e.RowIndex].Fix=(t!=pool[e.RowIndex]); }
            else if(e.ColumnIndex==2) order[e.RowIndex].NewName=t;
            else return;
            // Writes the trimmed text back only if the cell shows something else, then refreshes
            // that row's colours.
            object vv=row.Cells[e.ColumnIndex].Value; if(vv==null || vv.ToString()!=t) row.Cells[e.ColumnIndex].Value=t;
            Warna(row,order[e.RowIndex]);
            int kol=e.ColumnIndex;
            // Runs after the edit has finished. The column's minimum width only grows, to fit the
            // longest text.
            g.BeginInvoke(new MethodInvoker(() => {
                try { var c=g.Columns[kol]; int w=c.GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells,true)+2;
                      if(w>c.MinimumWidth) c.MinimumWidth=w; } catch {}
            }));
        };

        // ---- animasi perpindahan baris ---------------------------------------------------
        var anim=new Timer(); anim.Interval=15;
        // The ghost image flies from yAsal to yTuju over lamaGeser ms. A 700 ms fading highlight
        // then follows over rows geserDari..geserSampai, with the moved rows tujuDari..tujuSampai
        // drawn stronger.
        Hantu hantu=null; DateTime mulaiAnim=DateTime.Now; int yAsal=0, yTuju=0, lamaGeser=0;
        // The -1/-2 pairs make every range loop empty until a move sets real bounds.
        int tujuDari=-1, tujuSampai=-2, geserDari=-1, geserSampai=-2; bool kilau=false;

        // Puts back the normal colours on the highlighted range, clamped to existing rows.
        Action PulihkanWarna = () => {
            for(int i=Math.Max(0,geserDari);i<=geserSampai && i<g.Rows.Count && i<order.Count;i++) {
                Warna(g.Rows[i],order[i]); g.Rows[i].DefaultCellStyle.SelectionBackColor=Color.Empty;
            }
        };
        // Stops the animation, removes the ghost and restores colours; called before every new
        // move, drag start and window close.
        Action Hentikan = () => {
            anim.Stop();
            if(hantu!=null) { g.Controls.Remove(hantu); hantu.Dispose(); hantu=null; }
            if(kilau) PulihkanWarna();
            kilau=false; geserDari=-1; geserSampai=-2;
        };
        anim.Tick += (s,e) => { try {
            // r is the elapsed time in ms since mulaiAnim.
            double r=(DateTime.Now-mulaiAnim).TotalMilliseconds;
            if(hantu!=null) {
                // The ghost's top is eased by Gerak.Pelan over the fraction of the flight elapsed.
                hantu.Top=(int)Math.Round(yAsal+(yTuju-yAsal)*Gerak.Pelan(r/lamaGeser));
                if(r<lamaGeser) return;
                g.Controls.Remove(hantu); hantu.Dispose(); hantu=null;
                // After landing, the clock restarts so the fade is timed from the landing.
                mulaiAnim=DateTime.Now; r=0;
            }
            if(!kilau) { Hentikan(); return; }
            // sisa falls from 1 to 0 over 700 ms; for example, at 350 ms it is 0.5, and at 700 ms
            // the highlight ends.
            double sisa=1-Math.Min(1.0,r/700.0); if(sisa<=0) { Hentikan(); return; }
            // Only rows of the highlighted range that are on screen are recoloured each tick.
            int mulai=Math.Max(geserDari,Math.Max(0,g.FirstDisplayedScrollingRowIndex));
            for(int i=mulai;i<=Math.Min(geserSampai,mulai+g.DisplayedRowCount(true));i++) {
                    if(i>=g.Rows.Count || i>=order.Count) break;
                    var row=g.Rows[i];
                    bool pindah=(i>=tujuDari && i<=tujuSampai);
                    // The blend strength starts at 0.60 for the moved rows and 0.22 for rows that
                    // shifted, and shrinks with the eased sisa.
                    double kuat=(pindah ? 0.60 : 0.22)*Gerak.Pelan(sisa);
                    row.DefaultCellStyle.BackColor=Gerak.Campur(Berubah(order[i]) ? Theme.CellEdit : Theme.GridBg,Theme.Accent,kuat);
                    if(pindah) row.DefaultCellStyle.SelectionBackColor=Gerak.Campur(Theme.GutterSel,Theme.Accent,kuat);
            }
        } catch { Hentikan(); } };
        f.FormClosed += (s,e) => { Hentikan(); anim.Dispose(); };

        // Moves the rows in blok to gap celah (0..Count), reassigns numbers, restores scroll,
        // current cell and selection, and starts the animation. terbang is the drag ghost; buttons
        // pass null and a snapshot is taken instead.
        Action<List<int>,int,Hantu> Pindah = (blok,celah,terbang) => {
            g.EndEdit();
            Hentikan();
            var bs=SheetOrder.Blok(order.Count,blok);
            int diMana;
            int[] susun = SheetOrder.Geser(order.Count,bs,celah,out diMana);
            // If SheetOrder.Blok leaves nothing to move, the drag ghost is removed and nothing
            // changes.
            if(bs.Count==0) { if(terbang!=null) { g.Controls.Remove(terbang); terbang.Dispose(); } return; }
            // A drop that leaves the order unchanged skips the rebuild and the highlight, but a
            // drag ghost can still fly back into place.
            bool sudahDiTempat = SheetOrder.Diam(susun);
            int dilihat=Math.Max(0,g.FirstDisplayedScrollingRowIndex);
            int kolom=g.CurrentCell!=null ? g.CurrentCell.ColumnIndex : 0;
            int tepiA=0;
            var gambar = terbang==null && !sudahDiTempat ? g.Potret(bs,out tepiA) : null;

            if(!sudahDiTempat) {
                // The new position k holds the row that was at susun[k].
                var awal=new List<SoRow>(order); order.Clear();
                foreach(int i in susun) order.Add(awal[i]);
                // Bagi runs before isi so the rebuilt grid already shows the numbers of the new
                // positions.
                Bagi(); isi();
                try { if(dilihat<g.Rows.Count) g.FirstDisplayedScrollingRowIndex=dilihat; } catch {}
                g.CurrentCell=g.Rows[diMana].Cells[Math.Max(0,Math.Min(g.Columns.Count-1,kolom))];
                g.ClearSelection();
                for(int i=0;i<bs.Count && diMana+i<g.Rows.Count;i++) g.Rows[diMana+i].Selected=true;
            }

            kilau = !sudahDiTempat;
            tujuDari = diMana; tujuSampai = diMana+bs.Count-1;
            // Example: moving rows 5..6 so they land at index 2 gives moved range 2..3 and
            // highlight range 2..6, covering every row that shifted.
            geserDari = Math.Min(bs[0],diMana); geserSampai = Math.Max(bs[bs.Count-1],tujuSampai);
            mulaiAnim=DateTime.Now;
            // A zero-height rectangle means the destination row is off screen, so the ghost is
            // discarded instead of flying.
            Rectangle ke=g.GetRowDisplayRectangle(diMana,false);
            if(terbang!=null) {
                if(ke.Height>0) { hantu=terbang; yAsal=terbang.Top; }
                else { g.Controls.Remove(terbang); terbang.Dispose(); }
            } else if(gambar!=null) {
                if(ke.Height>0) {
                    int lihat=Math.Max(0,g.FirstDisplayedScrollingRowIndex);
                    // The button ghost starts where the rows were, corrected for any scroll
                    // change. It is clamped so at least half of it stays inside the grid below the
                    // headers.
                    yAsal=tepiA+(dilihat-lihat)*g.RowTemplate.Height;
                    yAsal=Math.Max(g.ColumnHeadersHeight-gambar.Height/2,Math.Min(g.ClientSize.Height-gambar.Height/2,yAsal));
                    hantu=new Hantu(gambar); hantu.SetBounds(0,yAsal,gambar.Width,gambar.Height);
                    g.Controls.Add(hantu); hantu.BringToFront();
                } else gambar.Dispose();
            }
            // Gerak.Lama derives the flight time from the distance.
            if(hantu!=null) { yTuju=ke.Top; lamaGeser=Gerak.Lama(yTuju-yAsal); }
            if(hantu!=null || kilau) anim.Start();
        };

        // ---- menyeret baris ----------------------------------------------------------------
        List<int> tarik=null; Hantu tarikHantu=null; int tarikJarak=0;
        int sisipDi=-1;         // posisi sisip hasil hitung terakhir (0..order.Count)
        // Last cursor position, read by the auto-scroll timer.
        Point kurs=Point.Empty;

        // Converts a point to a gap index. Above the headers it gives the first visible row, on a
        // row's upper half that row, on its lower half the next row, and below the rows the gap
        // after the last visible row or Count.
        Func<Point,int> Celah = p => {
            if(order.Count==0) return 0;
            int dilihat=Math.Max(0,g.FirstDisplayedScrollingRowIndex);
            if(p.Y<g.ColumnHeadersHeight) return dilihat;
            // The hit test uses an x near the left edge, so the answer depends only on y.
            var sel=g.HitTest(Math.Max(0,Math.Min(4,g.ClientSize.Width-1)),p.Y);
            if(sel.RowIndex>=0) { var r=g.GetRowDisplayRectangle(sel.RowIndex,false);
                return p.Y<r.Top+r.Height/2 ? sel.RowIndex : sel.RowIndex+1; }
            int nampak=g.DisplayedRowCount(false);
            if(dilihat+nampak<order.Count) return dilihat+nampak;
            return order.Count;
        };
        // Y of the insertion line in grid coordinates. It is -1 when no drag is active, when the
        // drop would not change the order, or when the target row is off screen.
        Func<int> GarisSisip = () => {
            if(tarik==null || sisipDi<0) return -1;
            int di; int[] susun=SheetOrder.Geser(order.Count,tarik,sisipDi,out di);
            if(SheetOrder.Diam(susun)) return -1;
            // A gap before a row draws just below that row's top; the gap after the last row draws
            // near its bottom.
            if(sisipDi<order.Count) { var r=g.GetRowDisplayRectangle(sisipDi,true); return r.Height>0 ? r.Top+1 : -1; }
            var ak=g.GetRowDisplayRectangle(order.Count-1,true); return ak.Height>0 ? ak.Bottom-2 : -1;
        };
        // Repaints the overlay and passes the line to the ghost as an offset from the ghost's own
        // top (-1 hides it).
        Action SegarkanTarik = () => {
            g.Invalidate();
            if(tarikHantu!=null) { int y=GarisSisip(); tarikHantu.Garis = y<0 ? -1 : (y-tarikHantu.Top); }
        };

        // Selama kursor diam di tepi terlihat, kisi bergulir lewat sini.
        var gulir=new Timer(); gulir.Interval=60;
        // Every 60 ms while dragging, a cursor near the top or bottom edge scrolls one row and
        // recomputes the gap. The timer stops itself once no drag is active.
        gulir.Tick += (s,e) => { if(tarik==null) { gulir.Stop(); return; }
            try {
                // The edge zone is half a row high, but at least 8 pixels.
                int tepi=Math.Max(8,g.RowTemplate.Height/2), dilihat=g.FirstDisplayedScrollingRowIndex;
                bool bergeser=false;
                if(kurs.Y<g.ColumnHeadersHeight+tepi && dilihat>0) {
                    g.FirstDisplayedScrollingRowIndex=dilihat-1; bergeser=true;
                } else if(kurs.Y>g.ClientSize.Height-tepi && dilihat>=0 && dilihat+g.DisplayedRowCount(false)<order.Count) {
                    g.FirstDisplayedScrollingRowIndex=dilihat+1; bergeser=true;
                }
                if(bergeser) { sisipDi=Celah(kurs); SegarkanTarik(); }
            } catch {} };
        f.FormClosed += (s,e) => { gulir.Stop(); gulir.Dispose(); };

        // Indices of the selected rows in ascending order, or the current row when nothing is
        // selected.
        Func<List<int>> Terpilih = () => { var red=new List<int>();
            foreach(DataGridViewRow r in g.SelectedRows) if(r.Index>=0 && r.Index<order.Count) red.Add(r.Index);
            if(red.Count==0 && g.CurrentRow!=null && g.CurrentRow.Index<order.Count) red.Add(g.CurrentRow.Index);
            red.Sort(); return red; };

        // Starting a drag on a row outside the selection drags only that row; otherwise the whole
        // selection moves.
        g.Mulai += p => {
            Hentikan();
            g.EndEdit();
            tarik=Terpilih();
            int klik=g.HitTest(p.X,p.Y).RowIndex;
            if(klik>=0 && klik<order.Count && !tarik.Contains(klik)) tarik=new List<int>(new[]{klik});
            if(tarik.Count==0) { tarik=null; return; }
            int tepiA; var gambar=g.Potret(tarik,out tepiA);
            if(gambar!=null) {
                tarikHantu=new Hantu(gambar);
                // tarikJarak keeps the grab point inside the ghost, so the ghost does not jump
                // under the cursor.
                tarikJarak=Math.Max(0,Math.Min(gambar.Height-1,p.Y-tepiA));
                tarikHantu.SetBounds(0,tepiA,gambar.Width,gambar.Height); g.Controls.Add(tarikHantu); tarikHantu.BringToFront();
            }
            kurs=p; sisipDi=Celah(p);
            gulir.Start(); SegarkanTarik();
        };
        // The ghost follows the cursor, clamped so at least half of it stays inside the grid; the
        // line is redrawn even when the gap does not change.
        g.Geser += p => { if(tarik==null) return;
            kurs=p;
            if(tarikHantu!=null) { int y=p.Y-tarikJarak;
                y=Math.Max(g.ColumnHeadersHeight-tarikHantu.Height/2,
                    Math.Min(g.ClientSize.Height-tarikHantu.Height/2,y));
                if(y!=tarikHantu.Top) tarikHantu.Top=y; }
            int n=Celah(p);
            if(n!=sisipDi) { sisipDi=n; SegarkanTarik(); }
            else if(tarikHantu!=null) {             // kursor diam: cukup gambar ulang garis sisip
                int y=GarisSisip(); tarikHantu.Garis = y<0 ? -1 : (y-tarikHantu.Top); }
        };
        // The drag state is cleared before Pindah so Paint stops drawing the overlay; a null drag
        // with a ghost only removes the ghost.
        Action<int> Selesai = celah => {
            gulir.Stop();
            var tadi=tarik; var hantunya=tarikHantu;
            tarik=null; tarikHantu=null; sisipDi=-1;
            g.Invalidate();
            if(hantunya!=null) hantunya.Garis=-1;
            if(tadi!=null) Pindah(tadi,celah,hantunya);
            else if(hantunya!=null) { g.Controls.Remove(hantunya); hantunya.Dispose(); }
        };
        // A drop moves the dragged rows to the gap under the release point.
        g.Lepas += p => { if(tarik!=null) Selesai(Celah(p)); };
        // Cancelling passes -1 as the gap.
        g.Batal += () => { if(tarik!=null) Selesai(-1); };

        // garis sisip + sorotan banyak baris - di atas sel, tak menyentuh isinya
        g.Paint += (s,e) => {
            // Draws only during a drag: a translucent accent (alpha 56) over the dragged rows,
            // then the insertion line with a dot at its left end.
            if(tarik==null) return;
            try {
                using(var kuas=new SolidBrush(Color.FromArgb(56,Theme.Accent)))
                    foreach(int i in tarik) { var r=g.GetRowDisplayRectangle(i,true); if(r.Height>0) e.Graphics.FillRectangle(kuas,r); }
                int y=GarisSisip(); if(y<0) return;
                e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using(var sorot=new SolidBrush(Theme.Accent)) {
                    e.Graphics.FillRectangle(sorot,0,y-1,g.ClientSize.Width,3);
                    e.Graphics.FillEllipse(sorot,3,y-5,10,10);
                }
            } catch {}
        };

        // Footer: move and insert buttons on the left, action buttons on the right.
        var bawah=new Panel(); bawah.Dock=DockStyle.Bottom; bawah.Height=70; bawah.BackColor=Ui.BG;
        Button nAtas=Ui.MakeButton("Naik",false), nBawah=Ui.MakeButton("Turun",false), nSisip=Ui.MakeButton("Sisipkan",false);
        Ui.LeftBar(bawah,nAtas,nBawah,nSisip);
        var kanan=new FlowLayoutPanel(); kanan.Dock=DockStyle.Right; kanan.FlowDirection=FlowDirection.RightToLeft;
        kanan.WrapContents=false; kanan.AutoSize=true; kanan.AutoSizeMode=AutoSizeMode.GrowAndShrink; kanan.BackColor=Ui.BG; kanan.Padding=new Padding(0,12,22,0);
        Button bTerapkan=Ui.MakeButton("Terapkan",true), bTutup=Ui.MakeButton("Tutup",false);
        var bKembali=Ui.MakeButton("Kembali",false);
        Ui.SizePill(bTerapkan); Ui.SizePill(bTutup); Ui.SizePill(bKembali);
        bTerapkan.Margin=new Padding(10,0,0,0);
        bTutup.Margin=new Padding(10,0,0,0);
        bKembali.Margin=new Padding(10,0,0,0);
        // With right-to-left flow the first control added sits rightmost; Back is added only when
        // allowed.
        kanan.Controls.Add(bTutup); kanan.Controls.Add(bTerapkan); if(bolehKembali) kanan.Controls.Add(bKembali);
        bawah.Controls.Add(kanan); kanan.BringToFront();

        var bc=Ui.Blok(f,new string[]{"Cara penggunaan",Lang.F("Tahan klik kiri di baris mana pun lalu geser ke posisi yang kamu mau - barisnya ikut melayang mengikuti kursor. Tahan Shift lalu klik baris lain untuk memilih beberapa baris sekaligus dan memindahkannya bersama. Klik ganda sel 'Nomor sheet' atau 'Nama sheet' (atau tekan F2) untuk mengubah isinya. {0} sheet ikut diurutkan.",order.Count)+" "+Lang.T("Tekan Sisipkan untuk menambah sheet baru tepat di bawah baris yang kamu pilih.")}); bc.Padding=new Padding(20,0,20,0);

        // Stays TUTUP unless Apply or Back sets it before closing.
        int jawab=TUTUP;

        // Inserts an empty row below the last selected row (or at the end); Bagi extends the pool
        // so the new row gets a free number.
        nSisip.Click  += (s,e) => { g.EndEdit();
            var red=Terpilih(); int di=red.Count>0 ? red[red.Count-1]+1 : order.Count;
            // A new row has no sheet and an empty old number; Apply creates the sheet.
            var nova=new SoRow(); nova.Baru=true; nova.S=null; nova.Old=""; nova.Name=""; nova.New=""; nova.NewName=Lang.T("Sheet baru");
            order.Insert(di,nova); Bagi(); isi();
            try { g.CurrentCell=g.Rows[di].Cells[Math.Min(2,g.Columns.Count-1)]; g.ClearSelection(); g.Rows[di].Selected=true; g.FirstDisplayedScrollingRowIndex=Math.Max(0,di-3);
            } catch {}
        };
        // Gap one above the first selected row. Example: rows 3..4 go to gap 2 and end at 2..3; at
        // the top nothing moves.
        nAtas.Click   += (s,e) => { var red=Terpilih(); if(red.Count>0) Pindah(red,Math.Max(0,red[0]-1),null); };
        // Gap two past the last selected row, counted before removal. Example: rows 3..4 go to gap
        // 6 and end at 4..5.
        nBawah.Click  += (s,e) => { var red=Terpilih(); if(red.Count>0) Pindah(red,Math.Min(order.Count,red[red.Count-1]+2),null); };

        bTerapkan.Click += (s,e) => { g.EndEdit();
            // The numbers in table order and the outside numbers go to
            // Akun.Hitung("sheet-periksa") before the window may close.
            try { object p=Akun.Hitung("sheet-periksa",new Dictionary<string,object>{{"nomor",order.Select(x => x.New).ToArray()},{"luar",luar}},60000);
                var pk=p as Dictionary<string,object>;
                // The answer must be a dictionary whose "salah" entry is null or a string;
                // anything else is shown as an error.
                object pp; if(pk==null || !pk.TryGetValue("salah",out pp) || !(pp==null || pp is string))
                    throw new HitungGagal(Lang.T("Jawaban server Rennovel tidak sesuai. Coba lagi."));
                string salah=pp as string;
                // A string in "salah" is shown and the window stays open; null lets the apply go
                // ahead.
                if(salah!=null) { Ui.Error(salah); return; }
            } catch(HitungGagal er) { Ui.Error(er); return; }
            jawab=TERAPKAN; f.Close(); };
        bTutup.Click  += (s,e) => { f.Close(); };
        bKembali.Click += (s,e) => { g.EndEdit(); jawab=KEMBALI; f.Close();
                                    };

        // The grid is brought to front so its Fill docking takes the space left after the note and
        // the footer.
        f.Controls.Add(g); f.Controls.Add(bc); f.Controls.Add(bawah); g.BringToFront();
        int lebar=Ui.UkurLayar(Ui.LebarKaki(bawah),true);
        // The minimum width keeps every footer button visible.
        f.MinimumSize=new Size(lebar+(f.Width-f.ClientSize.Width),0);
        Ui.Susun(bc,f.ClientSize.Width); Ui.PasJendelaTabel(f,g,lebar); Ui.IngatUkuran(f,TITIP); Bug.Pantau(f,"Kelola Sheet"); Ui.Modal(f);
        return jawab;
    }

    // Is this number either already used or about to be?
    static bool Terpakai(string n, List<string> pool, List<string> luar) {
        // Matching ignores case, so "a101" counts as taken when "A101" exists.
        foreach(string p in pool) if(string.Equals(p,n,StringComparison.OrdinalIgnoreCase)) return true;
        if(luar!=null) foreach(string g in luar) if(string.Equals(g,n,StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Takes the type of the first title block found on any sheet of the group. It returns
    /// InvalidElementId when none is found; errors on a sheet move on to the next one.
    /// </summary>
    static ElementId KopSheet(Document doc, List<ViewSheet> use) {
        foreach(ViewSheet s in use) { try {
            foreach(Element t in new FilteredElementCollector(doc,s.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType()) {
                if(t==null || t.GetTypeId()==ElementId.InvalidElementId) continue;
                return t.GetTypeId();
            }
        } catch {}
        }
        return ElementId.InvalidElementId;
    }

    // ---------- write order to the model -----------------------------------------------
    static bool Apply(Document doc, List<SoRow> order, ElementId kop, ref string msg,
                      out List<string[]> report, out int nNo, out int nNm, out int nBaru, out int[] cek, out List<string> peringatan) {
        // Returns false after showing or storing the reason; true means committed, and report then
        // holds one row per table position.
        report=new List<string[]>(); nNo=0; nNm=0; nBaru=0; cek=null;
        // Snapshot of the existing sheets' placed views and view-owned elements, used to check
        // after the change.
        IsiSheet baca=IsiSheet.Hitung(doc,order.Where(r => r.S!=null).Select(r => r.S));
        // peringatan is the preprocessor's own list, so warnings collected during commit reach the
        // caller.
        var jaga=new JagaIsi(); peringatan=jaga.Peringatan;
        // Scratch numbers first - no two moved sheets can line up on their own new number.
        var taken=new List<string>();
        // Every sheet in the model, placeholders included, so the temporary prefix collides with
        // none of them.
        foreach(ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            taken.Add(SheetOrder.NoOf(s));
        string prefix=SheetOrder.TempPrefix(taken);

        using(var tr=new Transaction(doc,"Rennovel - Kelola Sheet")) {
            try {
                Kemajuan.Mulai("Kelola Sheet");
                Kemajuan.Tahap("Menukar nomor sheet",0,1);
                tr.Start();
                // jaga handles failures raised at commit, and the failures are cleared if the
                // transaction rolls back.
                var opsi=tr.GetFailureHandlingOptions(); opsi.SetFailuresPreprocessor(jaga); opsi.SetClearAfterRollback(true); tr.SetFailureHandlingOptions(opsi);

                // New rows get real sheets first; Old and Name are set to what Revit assigned, so
                // the change lists below compare against real values.
                foreach(SoRow r in order) if(r.Baru && r.S==null) { r.S=ViewSheet.Create(doc,kop); r.Old=SheetOrder.NoOf(r.S); r.Name=SafeName(r.S); nBaru++; }

                // rename lists rows whose number changes and renum those whose name changes.
                var rename=new List<int>(); var renum=new List<int>();
                for(int i=0;i<order.Count;i++) if(order[i].Old!=order[i].New) rename.Add(i);
                for(int i=0;i<order.Count;i++) if(order[i].Name!=order[i].NewName) renum.Add(i);

                // Audit.NilaiLama receives each parameter before its value is overwritten.
                foreach(int i in rename) Audit.NilaiLama(order[i].S.get_Parameter(BuiltInParameter.SHEET_NUMBER));
                foreach(int i in renum ) Audit.NilaiLama(order[i].S.get_Parameter(BuiltInParameter.SHEET_NAME));

                // Two passes keep any number from being held by two sheets at once. Example: to
                // swap A101 and A102, both first get prefix+position, then their final numbers.
                foreach(int i in rename) order[i].S.SheetNumber=prefix+(i+1);
                foreach(int i in rename) order[i].S.SheetNumber=order[i].New;
                foreach(int i in renum)  order[i].S.Name=order[i].NewName;

                // Regenerate so the placed views and owned elements reflect the new numbers before
                // the content check.
                doc.Regenerate();

                // If any recorded view or element is gone, everything is rolled back and the
                // losses are listed.
                var hilang=baca.Hilang(doc);
                if(hilang.Count>0) { tr.RollBack();
                    msg=Lang.T("Isi sheet akan hilang, jadi perubahan nomor dibatalkan.");
                    TampilHilang(hilang,false);
                    return false; }
                nNo=rename.Count; nNm=renum.Count;

                // Commit fails if jaga asked for a rollback; its error texts become msg, or the
                // status name if it recorded none.
                TransactionStatus su=tr.Commit();
                if(su!=TransactionStatus.Committed) { msg=string.Join(" | ",jaga.Galat.ToArray());
                    Ui.Error(Lang.F("Revit menolak perubahan nomor sheet, jadi semuanya dibatalkan dan tidak ada yang berubah: {0}",jaga.Galat.Count>0 ? msg : su.ToString()));
                    return false; }
                Ui.Wrote=true;
            } catch(Exception ex) {
                // Rolls back only a transaction that started and has not ended.
                if(tr.HasStarted() && !tr.HasEnded()) tr.RollBack();
                msg=ex.Message; Ui.Error("Gagal, semua perubahan dibatalkan.",ex); return false;
            }
        }
        // Checks again after the commit. Losses are shown with the Ctrl+Z advice; otherwise the
        // sheet, view and element counts confirm nothing was lost.
        var pasca=baca.Hilang(doc);
        if(pasca.Count>0) TampilHilang(pasca,true); else cek=new[]{baca.JmlSheet,baca.JmlView,baca.JmlElemen};

        for(int i=0;i<order.Count;i++) {
            bool rn=(order[i].Old!=order[i].New), rm=(order[i].Name!=order[i].NewName);
            // The status is BARU for created sheets, otherwise which of number and name changed,
            // or TETAP.
            string stS=order[i].Baru ? Lang.T("BARU") : (rn ? (rm ? "NOMOR + NAMA" : "NOMOR") : (rm ? "NAMA" : "TETAP"));
            report.Add(new string[]{(i+1).ToString(),order[i].Baru ? Lang.T("(baru)") : order[i].Old,order[i].New,order[i].Name,order[i].NewName,stS,order[i].Baru ? Lang.T("(kosong)") : order[i].Isi});
        }
        return true;
    }

    /// <summary>
    /// The message depends on whether the change was already committed (sudahDisimpan) or rolled
    /// back.
    /// </summary>
    static void TampilHilang(List<string[]> hilang, bool sudahDisimpan) {
        string pesan = sudahDisimpan
            ? Lang.F("{0} isi sheet hilang sesudah perubahan nomor disimpan. Tekan Ctrl+Z sekarang untuk mengembalikan semuanya, lalu kirim tabel ini ke pembuat plugin.",hilang.Count)
            : Lang.F("Perubahan nomor sheet DIBATALKAN seluruhnya karena {0} isi sheet akan hilang bersamanya. Tidak ada yang berubah di model. Kirim tabel ini ke pembuat plugin supaya sebabnya bisa diperbaiki.",hilang.Count);
        Ui.ShowTable("Kelola Sheet",new[]{"Sheet","Isi","Tempat","Keadaan"},hilang,pesan);
    }

    /// <summary>
    /// A sheet whose placeholder flag cannot be read is treated as a normal sheet.
    /// </summary>
    static bool Placeholder(ViewSheet s) { try { return s.IsPlaceholder; } catch { return false; } }

    // ---------- susunan Project Browser ------------------------------------------------
    internal static List<BrowserOrganization> SkemaSheet(Document doc, out BrowserOrganization kini) {
        // Lists every browser organization whose kind Api.JenisBrowser reports as "Sheets", sorted
        // naturally by name, with the current one (if any) moved to the front. Read errors leave
        // the list shorter.
        kini=null; try { kini=BrowserOrganization.GetCurrentBrowserOrganizationForSheets(doc); } catch {}
        var all=new List<BrowserOrganization>();
        try { foreach(BrowserOrganization o in new FilteredElementCollector(doc).OfClass(typeof(BrowserOrganization)).Cast<BrowserOrganization>())
            if(o!=null && Api.JenisBrowser(o)=="Sheets") all.Add(o); } catch {}
        var nc=new NaturalComparer(); all.Sort((a,b) => nc.Compare(SafeName(a),SafeName(b)));
        if(kini!=null) { BrowserOrganization k=kini; all.RemoveAll(b => b.Id==k.Id); all.Insert(0,kini); }
        return all;
    }

    /// <summary>
    /// Joins the sheet's folder names with " &gt; ", using "???" for blank names. For example, two
    /// levels "A" and "B" give "A &gt; B"; no folders or an error give "".
    /// </summary>
    internal static string Folder(BrowserOrganization bo, ViewSheet s) {
        try { var item=bo.GetFolderItems(s.Id);
              if(item==null || item.Count==0) return "";
              var jalur=new List<string>();
              foreach(FolderItemInfo f in item) { string n="";
                  try { n=f.Name??"";} catch {}
                  jalur.Add(n.Trim().Length==0 ? "???" : n.Trim()); }
              return string.Join(" > ",jalur.ToArray());
        } catch { return ""; }
    }
    /// <summary>
    /// If the filter check throws, the sheet counts as visible.
    /// </summary>
    internal static bool Lolos(BrowserOrganization bo, ViewSheet s) {
        try { return bo.AreFiltersSatisfied(s.Id); } catch { return true; }
    }
    /// <summary>
    /// A negative id is read as a built-in parameter; otherwise the parameter is found by id on the
    /// element. Text parameters give their string and others their display value; if it is missing
    /// or throws, "".
    /// </summary>
    static string NilaiUrut(Element e, ElementId pid) {
        try { Parameter p=null; long v=Util.Eid(pid);
            if(v<0) p=e.get_Parameter((BuiltInParameter)(int)v);
            else foreach(Parameter q in e.Parameters) if(q!=null && q.Id==pid) { p=q; break; }
            if(p==null) return "";
            string s = p.StorageType==StorageType.String ? p.AsString() : p.AsValueString();
            return s ?? "";
        } catch { return ""; }
    }
    /// <summary>
    /// A built-in parameter gives its Revit label; otherwise the name of the parameter element, or
    /// "" when absent or on error.
    /// </summary>
    static string NamaParam(Document doc, ElementId pid) {
        try { long v=Util.Eid(pid);
            if(v<0) return LabelUtils.GetLabelFor((BuiltInParameter)(int)v);
            Element e=doc.GetElement(pid); return e==null ? "" : SafeName(e);
        } catch { return ""; }
    }
    /// <summary>
    /// Names of the placed views, sorted ignoring case: a short form from SheetOrder.RingkasIsi for
    /// the cell and the full list, one name per line, for its tooltip.
    /// </summary>
    static void IsiTeks(Document doc, ViewSheet s, out string ringkas, out string lengkap) {
        var nama=new List<string>();
        try { foreach(ElementId id in s.GetAllPlacedViews()) { View v=doc.GetElement(id) as View; if(v!=null) nama.Add(v.Name); } } catch {}
        nama.Sort(StringComparer.CurrentCultureIgnoreCase);
        ringkas=SheetOrder.RingkasIsi(nama,Lang.T("(kosong)"));
        lengkap=string.Join(Environment.NewLine,nama.ToArray());
    }

    /// <summary>
    /// Returns "" when the name is null or cannot be read.
    /// </summary>
    internal static string SafeName(Element e) { try { return e.Name??"";} catch { return ""; } }

    /// <summary>
    /// Snapshot of what each sheet carries, used to find anything lost when sheets are renumbered.
    /// </summary>
    sealed class IsiSheet {
        /// <summary>
        /// Keyed by element id; each entry records the sheet, the category name and the place where
        /// the element was found.
        /// </summary>
        readonly Dictionary<long,string[]> _el=new Dictionary<long,string[]>(); // elemen lokal view - [sheet,kategori,tempat view]
        /// <summary>
        /// Keyed by sheet id, then by placed view id, giving the sheet label and the view's label.
        /// </summary>
        readonly Dictionary<long,Dictionary<long,string[]>> _view=new Dictionary<long,Dictionary<long,string[]>>();   // tiap sheet: view -> sheet + judul view
        readonly Dictionary<long,ViewSheet> _sheet=new Dictionary<long,ViewSheet>();

        public int JmlSheet { get { return _sheet.Count; } }
        /// <summary>
        /// Total number of placed views over all recorded sheets.
        /// </summary>
        public int JmlView  { get { return _view.Values.Sum(d => d.Count); } }
        public int JmlElemen{ get { return _el.Count; } }

        /// <summary>
        /// Each sheet is recorded once, with the elements owned by the sheet itself and each placed
        /// view with the elements that view owns.
        /// </summary>
        public static IsiSheet Hitung(Document doc, IEnumerable<ViewSheet> sheets) {
            var a=new IsiSheet();
            foreach(ViewSheet s in sheets) { if(s==null||!s.IsValidObject) continue;
                long id=Util.Eid(s.Id); if(a._sheet.ContainsKey(id)) continue;
                a._sheet[id]=s;
                string ini=SheetOrder.NoOf(s)+" - "+CmdSheetOrder.SafeName(s);
                a.Milik(doc,s.Id,ini,Lang.T("di sheet itu sendiri"));
                var isi=new Dictionary<long,string[]>(); a._view[id]=isi;
                ICollection<ElementId> vv=null; try { vv=s.GetAllPlacedViews(); } catch {}
                if(vv!=null) foreach(ElementId v2 in vv) { View v=doc.GetElement(v2) as View;
                    // A view that cannot be loaded is still recorded, labelled by its id text.
                    string nm=v==null ? Util.EidText(v2) : (v.ViewType+" '"+CmdSheetOrder.SafeName(v)+"'");
                    isi[Util.Eid(v2)]=new[]{ini,nm};
                    if(v!=null) a.Milik(doc,v2,ini,nm); } }
            return a;
        }
        /// <summary>
        /// Records each non-type element owned by the view, skipping elements without a category or
        /// in internal categories; an element already recorded keeps its first owner.
        /// </summary>
        void Milik(Document doc, ElementId pemilik, string sheet, string tempat) {
            try { foreach(Element e in new FilteredElementCollector(doc).OwnedByView(pemilik).WhereElementIsNotElementType()) {
                Category k=null; try { k=e.Category; } catch {}
                if(k!=null) { try { if(k.CategoryType==CategoryType.Internal) continue; } catch {}
                    long id=Util.Eid(e.Id); if(_el.ContainsKey(id)) continue;
                    string cat=""; try { cat=k.Name??""; } catch {}
                    _el[id]=new[]{sheet,cat,tempat}; } } } catch {} }

        /// <summary>
        /// Reports each recorded view that is no longer placed on its sheet (or whose sheet is
        /// invalid), then each recorded element that no longer exists.
        /// </summary>
        public List<string[]> Hilang(Document doc) {
            var laporan=new List<string[]>();
            foreach(var sv in _view) {
                ICollection<ElementId> kini=null;
                try { ViewSheet s=_sheet[sv.Key];
                      if(s!=null && s.IsValidObject) kini=s.GetAllPlacedViews(); } catch {}
                foreach(var v in sv.Value) {
                    if(kini==null || !kini.Contains(Util.NewEid(v.Key)))
                        laporan.Add(new[]{v.Value[0],v.Value[1],Lang.T("di sheet itu sendiri"),Lang.T("tidak lagi tertempel di sheet")});
                }
            }
            foreach(var kv in _el) {
                Element e=null;
                try { e=doc.GetElement(Util.NewEid(kv.Key)); } catch {}
                if(e==null || !e.IsValidObject)
                    laporan.Add(new[]{kv.Value[0],kv.Value[1],kv.Value[2],Lang.T("terhapus")});
            }
            return laporan;
        }
    }

    /// <summary>
    /// Collects failure texts without duplicates. Warnings are removed so they do not block the
    /// commit, and any other failure rolls the transaction back.
    /// </summary>
    sealed class JagaIsi : IFailuresPreprocessor {
        public readonly List<string> Galat=new List<string>();
        public readonly List<string> Peringatan=new List<string>();
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa) {
            bool adaGalat=false;
            foreach(FailureMessageAccessor fm in fa.GetFailureMessages()) {
                string d=""; try { d=fm.GetDescriptionText()??"";} catch {}
                // If reading the severity throws, the message is handled as an error.
                try { if(fm.GetSeverity()==FailureSeverity.Warning) {
                    if(d.Length>0 && !Peringatan.Contains(d)) Peringatan.Add(d);
                    fa.DeleteWarning(fm); continue; } } catch {}
                adaGalat=true;
                if(d.Length>0 && !Galat.Contains(d)) Galat.Add(d);
            }
            return adaGalat ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
}
