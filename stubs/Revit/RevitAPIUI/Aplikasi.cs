// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll); see stubs/Revit.
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Sesi Revit dari sisi UI. Semua UIApplication memakai keadaan sesi yang sama (Inang):
    /// dokumen aktif, seleksi, dan peristiwa Idling / ViewActivated.
    /// </summary>
    public partial class UIApplication
    {
        /// <summary>
        /// UI wrappers that hold only a document or application and pass each session-level
        /// operation to the static Inang host: the active document, Idling and ViewActivated
        /// subscriptions, ribbon tabs and panels, view activation and view requests, open views,
        /// and shown elements. Argument and state checks run in the wrapper before it delegates,
        /// and an instance can be created and thrown away at any time.
        /// </summary>
        private readonly Application _app;

        public UIApplication(Application application)
        {
            if (application == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("application");
            _app = application;
        }

        public Application Application { get { return _app; } }

        /// <summary>Dokumen yang aktif di layar; null kalau belum ada yang terbuka.</summary>
        public UIDocument ActiveUIDocument
        {
            get
            {
                Document d = Inang.DokumenAktif;
                return d == null ? null : new UIDocument(d);
            }
        }

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { Inang.TambahIdling(value); }
            remove { Inang.BuangIdling(value); }
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add { Inang.TambahViewActivated(value); }
            remove { Inang.BuangViewActivated(value); }
        }

        /// <summary>Buka berkas proyek atau family lalu jadikan dokumen aktif.</summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            return Inang.Buka(fileName);
        }
    }

    /// <summary>Aplikasi yang diterima IExternalApplication.OnStartup: ribbon dan peristiwa.</summary>
    public partial class UIControlledApplication
    {
        private readonly ControlledApplication _kendali;

        internal UIControlledApplication(ControlledApplication kendali) { _kendali = kendali; }

        public ControlledApplication ControlledApplication { get { return _kendali; } }

        public event EventHandler<IdlingEventArgs> Idling
        {
            add { Inang.TambahIdling(value); }
            remove { Inang.BuangIdling(value); }
        }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add { Inang.TambahViewActivated(value); }
            remove { Inang.BuangViewActivated(value); }
        }

        public void CreateRibbonTab(string tabName)
        {
            Inang.BuatTab(tabName);
        }

        /// <summary>Panel baru di tab Add-Ins.</summary>
        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            return Inang.BuatPanel(Inang.TAB_ADDIN, panelName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            return Inang.BuatPanel(tabName, panelName);
        }

        public List<RibbonPanel> GetRibbonPanels()
        {
            return Inang.Panel(Inang.TAB_ADDIN);
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!Inang.Tab.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab '" + tabName + "' does not exist.");
            return Inang.Panel(tabName);
        }
    }

    /// <summary>Satu dokumen di layar: seleksinya, view aktifnya, view yang terbuka.</summary>
    public partial class UIDocument
    {
        private readonly Document _doc;

        public UIDocument(Document document)
        {
            if (document == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _doc = document;
        }

        public Document Document { get { return _doc; } }
        public UIApplication Application { get { return new UIApplication(_doc.Application); } }

        public Autodesk.Revit.UI.Selection.Selection Selection
        {
            get { return new Autodesk.Revit.UI.Selection.Selection(_doc); }
        }

        /// <summary>
        /// View aktif dokumen ini. Mengganti view aktif hanya boleh untuk dokumen yang aktif dan di luar
        /// transaksi, seperti di Revit; ViewActivated dinaikkan sesudahnya.
        /// </summary>
        public View ActiveView
        {
            get { return _doc.ActiveView; }
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("ActiveView");
                if (!ReferenceEquals(Inang.DokumenAktif, _doc))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only a view of the active document can be activated.");
                if (_doc.IsModifiable)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view cannot be changed while a transaction is open.");
                Inang.AktifkanView(_doc, value);
            }
        }

        public View ActiveGraphicalView { get { return _doc.ActiveView; } }

        /// <summary>Ganti view aktif sesudah perintah yang sedang jalan selesai.</summary>
        public void RequestViewChange(View view)
        {
            if (view == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("view");
            Inang.MintaView(_doc, view);
        }

        public IList<UIView> GetOpenUIViews()
        {
            var hasil = new List<UIView>();
            foreach (ElementId id in Inang.ViewTerbuka(_doc)) hasil.Add(new UIView(_doc, id));
            return hasil;
        }

        public void ShowElements(ElementId elementId)
        {
            ShowElements(new List<ElementId> { elementId });
        }

        public void ShowElements(Element element)
        {
            if (element == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("element");
            ShowElements(new List<ElementId> { element.Id });
        }

        /// <summary>Perbesar tampilan ke elemen-elemen ini; yang tidak ada di dokumen ditolak.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("There are no elements to show.");
            foreach (ElementId id in elementIds)
                if (_doc.GetElement(id) == null)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The element " + id + " does not exist in the document.");
            // This stub only records the ids for Inang.Ditunjukkan. Revit instead brings the
            // elements into view and zooms to them.
            Inang.Tunjukkan(_doc, elementIds);
        }

        /// <summary>
        /// This body is empty in the stub. Revit redraws the active view here.
        /// </summary>
        public void RefreshActiveView() { }

        public override bool Equals(object obj)
        {
            var lain = obj as UIDocument;
            return lain != null && ReferenceEquals(lain._doc, _doc);
        }

        public override int GetHashCode() { return _doc.GetHashCode(); }
    }

    /// <summary>Satu jendela view yang terbuka.</summary>
    public partial class UIView
    {
        private readonly Document _doc;
        private readonly ElementId _id;

        internal UIView(Document doc, ElementId id) { _doc = doc; _id = id; }

        public ElementId ViewId { get { return _id; } }

        public void Close()
        {
            if (Inang.ViewTerbuka(_doc).Count <= 1)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The last open view cannot be closed.");
            Inang.TutupView(_doc, _id);
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    /// <summary>Argumen Idling: Revit sedang menganggur.</summary>
    public partial class IdlingEventArgs : EventArgs
    {
        /// <summary>
        /// Inang.Menganggur never reads this flag, so the stub raises Idling only when the host
        /// pumps. In Revit, SetRaiseWithoutDelay makes Idling fire again soon without any user
        /// activity.
        /// </summary>
        internal bool TanpaJeda;

        internal IdlingEventArgs() { }

        /// <summary>Minta Idling dinaikkan lagi secepatnya, walau pengguna tidak berbuat apa-apa.</summary>
        public void SetRaiseWithoutDelay() { TanpaJeda = true; }
    }

    /// <summary>Argumen ViewActivated: view aktif sudah berganti.</summary>
    public partial class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document doc, View sebelum, View sekarang)
        {
            Document = doc;
            PreviousActiveView = sebelum;
            CurrentActiveView = sekarang;
        }

        public Document Document { get; private set; }
        public View PreviousActiveView { get; private set; }
        public View CurrentActiveView { get; private set; }
    }
}
