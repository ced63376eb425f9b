/*
 * Appends the platform's directory separator to a path unless it already ends with one, so
 * "C:\dir" becomes "C:\dir\".
 */
using System.IO;

namespace SuperMap.Update.Downloader.Common
{
    public static class PathHelper
    {
        public static string GetWithBackslash(string path)
        {
             
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                path += Path.DirectorySeparatorChar;
            }
            return path;
        }
    }
}
