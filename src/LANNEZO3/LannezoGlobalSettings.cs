/*
 * Creates the folder only when absent and returns the same path, so calls can nest.
 */
using System.IO;

namespace LANNEZO3
{
    public static class LannezoGlobalSettings
    {
        public static string CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
    }
}
