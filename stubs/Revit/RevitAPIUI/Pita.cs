// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll); see stubs/Revit.
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum RibbonItemType { PushButton = 0, PulldownButton = 1, SplitButton = 2, ToggleButton = 3, RadioButtonGroup = 4, ComboBox = 5, TextBox = 6 }

    // Gambar disimpan sebagai object: kelas-kelas ini tetap termuat di Mono, yang tidak punya
    // PresentationCore; hanya properti gambarnya yang butuh ImageSource.

    /// <summary>Data untuk membuat satu item ribbon.</summary>
    public abstract partial class RibbonItemData
    {
        private object _tipGambar;

        protected RibbonItemData(string name) { Name = name; }

        public string Name { get; private set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ImageSource ToolTipImage { get { return (ImageSource)_tipGambar; } set { _tipGambar = value; } }
        internal object TipGambar { get { return _tipGambar; } }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        private object _kecil, _besar;

        protected ButtonData(string name, string text) : base(name) { Text = text; }

        public ImageSource Image { get { return (ImageSource)_kecil; } set { _kecil = value; } }
        public ImageSource LargeImage { get { return (ImageSource)_besar; } set { _besar = value; } }
        internal object Kecil { get { return _kecil; } }
        internal object Besar { get { return _besar; } }
    }

    /// <summary>Tombol yang menjalankan satu IExternalCommand: kelas ClassName di AssemblyName.</summary>
    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The button name cannot be empty.");
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    /// <summary>Item yang sudah terpasang di panel.</summary>
    public abstract partial class RibbonItem
    {
        private object _tipGambar;

        internal RibbonItem(RibbonItemData data, RibbonPanel panel)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            _tipGambar = data.TipGambar;
            Panel = panel;
            Enabled = true;
            Visible = true;
        }

        public string Name { get; private set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        public abstract RibbonItemType ItemType { get; }
        public ImageSource ToolTipImage { get { return (ImageSource)_tipGambar; } set { _tipGambar = value; } }

        /// <summary>Panel tempatnya; DiLaci = di slide-out; Tumpukan = nomor tumpukan (0 = tombol besar).</summary>
        internal RibbonPanel Panel { get; private set; }
        internal bool DiLaci { get; set; }
        internal int Tumpukan { get; set; }
    }

    public abstract partial class RibbonButton : RibbonItem
    {
        private object _kecil, _besar;

        internal RibbonButton(ButtonData data, RibbonPanel panel) : base(data, panel)
        {
            _kecil = data.Kecil;
            _besar = data.Besar;
        }

        public ImageSource Image { get { return (ImageSource)_kecil; } set { _kecil = value; } }
        public ImageSource LargeImage { get { return (ImageSource)_besar; } set { _besar = value; } }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data, RibbonPanel panel) : base(data, panel)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public override RibbonItemType ItemType { get { return RibbonItemType.PushButton; } }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    /// <summary>Panel di satu tab ribbon; mencatat item yang ditambahkan, berurutan.</summary>
    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _item = new List<RibbonItem>();
        private bool _laci;
        private int _tumpukan;

        internal RibbonPanel(string tab, string name)
        {
            Tab = tab;
            Name = name;
            Title = name;
            Enabled = true;
            Visible = true;
        }

        public string Name { get; private set; }
        public string Title { get; set; }
        public bool Enabled { get; set; }
        public bool Visible { get; set; }
        internal string Tab { get; private set; }

        /// <summary>True sesudah AddSlideOut: item berikutnya masuk slide-out panel.</summary>
        internal bool AdaLaci { get { return _laci; } }

        public IList<RibbonItem> GetItems() { return new List<RibbonItem>(_item); }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem b = Buat(itemData);
            b.DiLaci = _laci;
            _item.Add(b);
            return b;
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2)
        {
            return Tumpuk(new[] { item1, item2 });
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
        {
            return Tumpuk(new[] { item1, item2, item3 });
        }

        public void AddSlideOut()
        {
            if (_laci) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The panel already has a slide-out.");
            _laci = true;
        }

        /// <summary>
        /// This stub adds nothing here, unlike Revit, which places a separator line between items
        /// in the panel.
        /// </summary>
        public void AddSeparator() { }

        // Semua data diperiksa dulu, jadi tumpukan yang gagal tidak meninggalkan sebagian item.
        private IList<RibbonItem> Tumpuk(RibbonItemData[] data)
        {
            var nama = new HashSet<string>();
            foreach (RibbonItemData d in data)
            {
                if (d == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("itemData");
                if (!nama.Add(d.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Duplicate item name: " + d.Name);
            }
            var hasil = new List<RibbonItem>();
            foreach (RibbonItemData d in data) hasil.Add(Buat(d));
            _tumpukan++;
            foreach (RibbonItem b in hasil)
            {
                b.DiLaci = _laci;
                b.Tumpukan = _tumpukan;
                _item.Add(b);
            }
            return hasil;
        }

        private RibbonItem Buat(RibbonItemData d)
        {
            if (d == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("itemData");
            if (_item.Exists(x => x.Name == d.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item named '" + d.Name + "' already exists in the panel.");
            var p = d as PushButtonData;
            // This stub only builds push buttons. Revit also accepts other item data, such as
            // pulldown, split and radio button group data, and all of those throw here.
            if (p == null) throw new Autodesk.Revit.Exceptions.ArgumentException("This kind of ribbon item is not supported.");
            return new PushButton(p, this);
        }

        internal IList<RibbonItem> Item { get { return _item; } }
    }
}
