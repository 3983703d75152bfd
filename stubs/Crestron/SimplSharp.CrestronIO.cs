// Stand-in for the processor's file helpers (Crestron.SimplSharp.CrestronIO), over System.IO.
namespace Crestron.SimplSharp.CrestronIO
{
    public static class Path
    {
        public static string Combine(string path1, string path2) { return System.IO.Path.Combine(path1, path2); }
    }
}
