// Stand-in for the maker's online server (account and compute endpoints).
namespace RennovelServer { static class Program { static int Main(string[] a) { return 0; } } }
