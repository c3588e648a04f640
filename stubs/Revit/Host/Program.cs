// Stand-in for the Revit host program (Revit.exe YEAR); see stubs/Revit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace Autodesk.Revit.Host
{
    /// <summary>
    /// Revit.exe TAHUN [berkas]: mencatat diri sebagai Revit terpasang, memuat add-in dari
    /// %APPDATA%\Autodesk\Revit\Addins\TAHUN, membuka proyek, lalu membaca perintah dari stdin.
    /// Satu baris = nama kelas IExternalCommand (dijalankan seperti klik ribbon); "exit" atau
    /// akhir masukan menutup Revit. Di antara baris dan tiap JEDA_MS: Idling dan ExternalEvent.
    /// </summary>
    static class Program
    {
        private const int JEDA_MS = 250;

        private static readonly List<Assembly> _rakitan = new List<Assembly>();
        private static readonly List<string> _folder = new List<string>();
        private static readonly Queue<string> _baris = new Queue<string>();
        private static readonly AutoResetEvent _adaBaris = new AutoResetEvent(false);
        private static bool _habis;

        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            int tahun;
            if (args.Length == 0 || !int.TryParse(args[0], out tahun) || tahun < 2000 || tahun > 2100)
            {
                Console.Error.WriteLine("Pakai: Revit.exe TAHUN [berkas.rvt|berkas.rfa]");
                return 2;
            }
            Tandai(tahun);
            UIControlledApplication kendali = Inang.Mulai(tahun, true);
            AppDomain.CurrentDomain.AssemblyResolve += Cari;

            var aplikasi = new List<KeyValuePair<string, IExternalApplication>>();
            foreach (string[] addin in Manifest(tahun))
                Muat(addin, kendali, aplikasi);
            foreach (string tab in Inang.Tab)
                Console.WriteLine("Ribbon: tab " + tab + ", " + Inang.Panel(tab).Count + " panel");

            try
            {
                UIDocument ui = args.Length > 1 ? Inang.Buka(Path.GetFullPath(args[1])) : Inang.ProyekBaru();
                Console.WriteLine("Dokumen aktif: " + ui.Document.Title);
            }
            catch (Exception e)
            {
                Console.WriteLine("Dokumen gagal dibuka: " + e.GetType().Name + ": " + e.Message);
            }
            Console.Out.Flush();

            var baca = new Thread(Baca) { IsBackground = true, Name = "stdin" };
            baca.Start();
            var tunggu = new WaitHandle[] { _adaBaris, Inang.Bangun };
            while (true)
            {
                WaitHandle.WaitAny(tunggu, JEDA_MS);
                string baris = null;
                bool selesai;
                lock (_baris)
                {
                    if (_baris.Count > 0) baris = _baris.Dequeue();
                    selesai = baris == null && _habis;
                    if (_baris.Count > 0) _adaBaris.Set();
                }
                if (selesai) break;
                if (baris != null)
                {
                    baris = baris.Trim();
                    if (baris == "exit") break;
                    if (baris.Length > 0) Jalankan(baris);
                }
                Pompa();
            }

            foreach (KeyValuePair<string, IExternalApplication> a in aplikasi)
            {
                try { using (Inang.KonteksApi()) Console.WriteLine(a.Key + ": OnShutdown " + a.Value.OnShutdown(kendali)); }
                catch (Exception e) { Console.WriteLine(a.Key + ": OnShutdown " + e.GetType().Name + ": " + e.Message); }
            }
            Inang.Selesai();
            Console.Out.Flush();
            return 0;
        }

        // Tanda Revit terpasang yang dibaca pemasang (DetectRevit).
        private static void Tandai(int tahun)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\Revit\" + tahun + @"\REVIT-05:0409"))
                    k.SetValue("InstallationLocation", AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception e)
            {
                Console.WriteLine("Tanda Revit " + tahun + " tidak bisa ditulis: " + e.Message);
            }
        }

        // Tiap <AddIn> dari semua berkas .addin: {Type, Name, Assembly (path penuh), FullClassName}.
        private static List<string[]> Manifest(int tahun)
        {
            var hasil = new List<string[]>();
            // Only the per-user Addins folder under roaming application data is searched here.
            // Revit also loads manifests from the machine-wide Addins folder under ProgramData, so
            // an add-in installed for all users is not seen by this host.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", tahun.ToString());
            if (!Directory.Exists(folder)) return hasil;
            string[] berkas = Directory.GetFiles(folder, "*.addin");
            Array.Sort(berkas, StringComparer.OrdinalIgnoreCase);
            foreach (string f in berkas)
            {
                try
                {
                    var x = new XmlDocument();
                    x.Load(f);
                    foreach (XmlElement a in x.SelectNodes("/RevitAddIns/AddIn"))
                    {
                        string rakitan = Isi(a, "Assembly");
                        if (rakitan.Length > 0 && !Path.IsPathRooted(rakitan.Replace('\\', Path.DirectorySeparatorChar)))
                            rakitan = Path.Combine(folder, rakitan);
                        hasil.Add(new[] { a.GetAttribute("Type"), Isi(a, "Name"), rakitan.Replace('\\', Path.DirectorySeparatorChar), Isi(a, "FullClassName") });
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(Path.GetFileName(f) + ": manifest tidak terbaca: " + e.Message);
                }
            }
            return hasil;
        }

        private static string Isi(XmlElement a, string nama)
        {
            XmlNode n = a.SelectSingleNode(nama);
            return n == null ? "" : n.InnerText.Trim();
        }

        // Muat satu add-in: aplikasi dibuat dan OnStartup dipanggil; perintah cukup dimuat rakitannya.
        private static void Muat(string[] addin, UIControlledApplication kendali, List<KeyValuePair<string, IExternalApplication>> aplikasi)
        {
            string jenis = addin[0], kelas = addin[3];
            try
            {
                Assembly asm = Assembly.LoadFrom(addin[2]);
                if (!_rakitan.Contains(asm)) _rakitan.Add(asm);
                string dir = Path.GetDirectoryName(addin[2]);
                if (!_folder.Contains(dir)) _folder.Add(dir);
                // Any manifest Type other than Application, including DBApplication, ends up on
                // this path. Only its assembly is loaded, whereas Revit would create a
                // DBApplication entry's class and call its OnStartup.
                if (!string.Equals(jenis, "Application", StringComparison.OrdinalIgnoreCase))
                {
                    // Revit lists each manifest command as a button under External Tools on the
                    // Add-Ins tab. This host adds no ribbon entry and runs commands only when
                    // their class name arrives on stdin.
                    Console.WriteLine(kelas + ": perintah dimuat");
                    return;
                }
                Type t = asm.GetType(kelas, true);
                var app = (IExternalApplication)Activator.CreateInstance(t);
                aplikasi.Add(new KeyValuePair<string, IExternalApplication>(kelas, app));
                using (Inang.KonteksApi()) Console.WriteLine(kelas + ": OnStartup " + app.OnStartup(kendali));
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine(kelas + ": OnStartup " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Rujukan add-in dicari di folder rakitan add-in yang sudah dimuat.
        private static Assembly Cari(object sender, ResolveEventArgs e)
        {
            string nama = new AssemblyName(e.Name).Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == nama) return a;
            foreach (string dir in _folder)
            {
                string p = Path.Combine(dir, nama + ".dll");
                if (File.Exists(p)) return Assembly.LoadFrom(p);
            }
            return null;
        }

        private static void Baca()
        {
            string s;
            while ((s = Console.In.ReadLine()) != null)
            {
                lock (_baris) _baris.Enqueue(s);
                _adaBaris.Set();
            }
            lock (_baris) _habis = true;
            _adaBaris.Set();
        }

        // Satu perintah dari stdin: kelas IExternalCommand di rakitan add-in, nama lengkap atau pendek.
        private static void Jalankan(string nama)
        {
            Type t = null;
            foreach (Assembly a in _rakitan)
            {
                Type[] semua;
                try { semua = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { semua = Array.FindAll(e.Types, x => x != null); }
                foreach (Type x in semua)
                    if ((x.FullName == nama || x.Name == nama) && typeof(IExternalCommand).IsAssignableFrom(x) && !x.IsAbstract)
                    {
                        t = x;
                        break;
                    }
                if (t != null) break;
            }
            if (t == null)
            {
                Console.WriteLine(nama + ": perintah tidak ditemukan");
                Console.Out.Flush();
                return;
            }
            string pesan = "";
            Result r;
            try
            {
                r = Inang.Klik((IExternalCommand)Activator.CreateInstance(t), ref pesan, new ElementSet());
            }
            catch (Exception e)
            {
                r = Result.Failed;
                pesan = e.GetType().Name + ": " + e.Message;
            }
            Console.WriteLine(t.FullName + ": " + r + (string.IsNullOrEmpty(pesan) ? "" : " (" + pesan + ")"));
            Console.Out.Flush();
        }

        // Idling dan ExternalEvent; exception penangan dilaporkan, Revit jalan terus.
        private static void Pompa()
        {
            try { Inang.Pompa(); }
            catch (Exception e)
            {
                if (e is AggregateException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine("Idling: " + e.GetType().Name + ": " + e.Message);
                Console.Out.Flush();
            }
        }
    }
}
