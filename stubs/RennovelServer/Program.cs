// Stand-in for the maker's online Rennovel server (account and compute endpoints); not the real server.
using System;
using System.Threading;

namespace RennovelServer
{
    static class Program
    {
        // mono RennovelServer.exe [port]: tanpa port dipilih port yang bebas. Baris pertama keluaran
        // adalah alamatnya, untuk RENNOVEL_SERVER. Berjalan sampai prosesnya dihentikan.
        static int Main(string[] a)
        {
            int port = 0;
            if (a.Length > 0 && (!int.TryParse(a[0], out port) || port < 0 || port > 65535))
            {
                Console.Error.WriteLine("Pemakaian: RennovelServer.exe [port]");
                return 2;
            }
            Server s;
            try { s = Server.Mulai(port); }
            catch (Exception e)
            {
                Console.Error.WriteLine("Server tidak dapat dimulai: " + e.Message);
                return 1;
            }
            Console.WriteLine(s.Alamat);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
