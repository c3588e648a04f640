using System;
using System.IO;
using Autodesk.Revit.UI;
using Xunit;

namespace Rennovel.Tests
{
    // Awal add-in: Revit memanggil App.OnStartup, yang membuat tab dan memasang pengait Idling.
    public class MulaiTests
    {
        [Fact]
        public void OnStartup_TabDibuatDanIdlingMenutupRunningAudit()
        {
            string folderLama = Ingatan.FolderPaksa;
            Ingatan.FolderPaksa = Path.Combine(Path.GetTempPath(), "rennovel-mulai-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var s = new Sesi())
                {
                    // Di Mono ikon ribbon pertama (WPF) gagal dimuat; tab dan pengaitnya sudah terpasang sebelumnya.
                    Exception e = Record.Exception(() => new App().OnStartup(s.Kendali));
                    Assert.True(e == null || e is TypeLoadException || e is FileNotFoundException, "" + e);
                    Assert.Contains("Rennovel", Inang.Tab);

                    // Running yang dibuka gerbang ditutup Audit.Detak pada Idling berikutnya.
                    Audit.Konteks(s.Doc, "Penomoran Elemen");
                    Assert.Empty(Audit.Daftar(s.Doc));
                    s.Pompa();
                    Assert.Equal("Penomoran Elemen", Assert.Single(Audit.Daftar(s.Doc)).Fitur);
                }
            }
            finally
            {
                Ingatan.FolderPaksa = folderLama;
            }
        }
    }
}
