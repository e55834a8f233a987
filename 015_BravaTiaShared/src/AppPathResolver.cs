using System;
using System.IO;

namespace BravaTia.Shared
{
    /// <summary>
    /// Resolves a path given relative to the application's base directory; rooted paths stay as they are.
    /// </summary>
    public static class AppPathResolver
    {
        public static string GetFullPath(string path)
        {
            return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }
    }
}
