namespace WD_SmartWare_Upgrader.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Localized strings and files. The locale folder sits beside the program and holds the
    /// string table (strings.txt, one KEY=text line per string) and the localized documents.
    /// </summary>
    static class LocaleMgr
    {
        private const string stringTableName = @"strings.txt";

        private static Dictionary<string, string> strings;

        /// <summary>
        /// Absolute path of the locale folder, with no trailing separator.
        /// </summary>
        public static string LocaleDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Locale"); }
        }

        /// <summary>
        /// Get the localized string for a key
        /// </summary>
        /// <returns>The text of the key in the string table</returns>
        public static string LookupStringResource(string key)
        {
            // Read once, on the first lookup.
            if (strings == null)
            {
                Dictionary<string, string> table = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(Path.Combine(LocaleDir, stringTableName)))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                        table[line.Substring(0, split)] = line.Substring(split + 1);
                }
                strings = table;
            }
            return strings[key];
        }
    }
}
