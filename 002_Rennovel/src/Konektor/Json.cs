namespace Rennovel.Konektor
{
    /// <summary>JSON yang sama dengan server MCP: satu implementasi (001 Json.cs, ikut dikompilasi
    /// ke add-in) dipakai server, add-in, dan setup. Kelas ini hanya meneruskan dengan nama lamanya.</summary>
    internal static class Json
    {
        public static object Get(object o, string key) { return global::RevitMcpJaltelin.Json.Get(o, key); }
        public static object Parse(string s) { return global::RevitMcpJaltelin.Json.Parse(s); }
        public static string Write(object v) { return global::RevitMcpJaltelin.Json.Write(v); }
    }
}
