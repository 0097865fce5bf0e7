/*
 * Keeps the language and theme choices in static fields and stores them in a small key=value text
 * file under the user's roaming application-data folder. Load overrides the defaults with any
 * valid lines it finds, then copies the language into L.Arabic. Save rewrites the whole file. Both
 * swallow every I/O error and keep whatever values are in memory.
 */
using System;
using System.IO;
using System.Text;

namespace NitroMethod
{
    /// <summary>
    /// Remembers the two simple choices — language and theme — between runs.
    /// Best effort: if the file can't be read or written, the defaults are used.
    /// </summary>
    internal static class UiPrefs
    {
        public static string Lang = "ar";  // "ar" or "en"
        public static string Theme = "system";  // "system", "dark" or "light"

        private static string FilePath
        {
            get
            {
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(dir, "Nitro Method", "ui.txt");
            }
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' or with '=' first, since eq is -1 or 0. "theme =
                        // dark " trims to key "theme" and value "dark". Values are case-sensitive,
                        // so "Dark" is ignored, and a later valid line overrides an earlier one.
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();
                        if (key == "lang" && (value == "ar" || value == "en")) Lang = value;
                        else if (key == "theme" && (value == "system" || value == "dark" || value == "light")) Theme = value;
                    }
                }
            }
            catch { }
            // Runs even when the file is missing or reading failed, so L.Arabic always ends up
            // following Lang. Only "en" turns Arabic off.
            L.Arabic = Lang != "en";
        }

        public static void Save()
        {
            try
            {
                // Returns without error if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, "lang=" + Lang + "\r\ntheme=" + Theme + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
