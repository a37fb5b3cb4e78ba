using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace VellaNex
{
    /// <summary>
    /// Applies the .reg script that ships with the client (Scripts folder next to
    /// the game) by importing it into `HKEY_CURRENT_USER`.
    /// </summary>
    internal static class RegScript
    {
        public const string ScriptsDir = "Scripts";

        public const string LangScript = "LangEnglish.reg";

        private const string MuConfigKey = @"Software\Webzen\Mu\Config";

        /// <summary>
        /// Imports the language scripts found in the game folder, falling back
        /// to a direct write of LangSelection when no script file is shipped.
        /// </summary>
        public static void ApplyLanguage(string gameDir)
        {
            try
            {
                // A null gameDir resolves the script path relative to the current directory.
                string script = Path.Combine(gameDir ?? "", ScriptsDir, LangScript);
                // If the script wrote no values, Import returns 0 and the direct write below still
                // runs.
                if (File.Exists(script) && Import(script) > 0) return;
            }
            catch
            {
                // The fallback below still applies the setting.
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MuConfigKey))
                    key.SetValue("LangSelection", "Eng", RegistryValueKind.String);
            }
            catch
            {
                // Never block the launcher because the language could not be set.
            }
        }

        /// <summary>
        /// Imports a `.reg` file (Windows 4 format, `HKEY_CURRENT_USER\...`
        /// sections, `"name"="value"`, `dword:00000000`) into the current user
        /// hive. Returns the number of values written.
        /// </summary>
        public static int Import(string regFile)
        {
            RegistryKey current = null;
            int written = 0;
            try
            {
                foreach (string raw in File.ReadAllLines(regFile))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(";")) continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current?.Dispose();
                        // A section outside HKCU makes current null, so its values are skipped
                        // until the next HKCU section.
                        current = OpenKey(line.Substring(1, line.Length - 2));
                        continue;
                    }
                    if (current == null || !line.StartsWith("\"")) continue;

                    // The search starts at 1 to skip the opening quote. For example, in
                    // "LangSelection"="Eng", nameEnd is 14, giving the name LangSelection and the
                    // value "Eng" with its quotes.
                    int nameEnd = line.IndexOf("\"=", 1, StringComparison.Ordinal);
                    if (nameEnd < 0) continue;
                    string name = Unescape(line.Substring(1, nameEnd - 1));
                    string val = line.Substring(nameEnd + 2);

                    // Other value types, such as hex: entries, are ignored and not counted.
                    if (val.StartsWith("\"") && val.EndsWith("\"") && val.Length >= 2)
                    {
                        current.SetValue(name, Unescape(val.Substring(1, val.Length - 2)),
                            RegistryValueKind.String);
                        written++;
                    }
                    else if (val.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                    {
                        // A malformed hex value throws out of Import. Values already written stay,
                        // and the finally block still disposes the key.
                        uint num = uint.Parse(val.Substring(6), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture);
                        // The unchecked cast keeps the bit pattern, so dword:ffffffff is stored as
                        // -1.
                        current.SetValue(name, unchecked((int)num), RegistryValueKind.DWord);
                        written++;
                    }
                }
            }
            finally
            {
                current?.Dispose();
            }
            return written;
        }

        private static RegistryKey OpenKey(string fullName)
        {
            string[] prefixes = { @"HKEY_CURRENT_USER\", @"HKCU\" };
            foreach (string prefix in prefixes)
            {
                if (fullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return Registry.CurrentUser.CreateSubKey(fullName.Substring(prefix.Length));
            }
            return null; // other hives are left alone
        }

        private static string Unescape(string s)
        {
            return s.Replace(@"\""", "\"").Replace(@"\\", "\\");
        }
    }
}
