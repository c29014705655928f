/*
 * Holds the product folder key and builds a path named by it under the machine-wide application
 * data folder.
 */
using System;
using System.IO;

namespace LANNEZO3
{
    public static class Branding
    {
        /// <summary>
        /// The program's folder name.
        /// </summary>
        public const string LANNEZO_Key = "LANNEZO";

        public static string GetCommonApplicationFolder(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), name);
        }
    }
}
