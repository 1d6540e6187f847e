using System;
using System.IO;

namespace com.milefen.dorvatro.record.util
{
    /// <summary>
    /// Reads integer keys from an ini file ("[SECTION]" lines, "key=value" lines) the way
    /// GetPrivateProfileInt does: section and key match without case, and a missing file, section
    /// or key, or a value that is not a number, gives the default.
    /// </summary>
    public class IniFile
    {
        private string mPath;

        public IniFile(string path)
        {
            mPath = path;
        }

        public int ReadInt(string section, string key, int def)
        {
            if (!File.Exists(mPath)) return def;
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(mPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (inSection && eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    int value;
                    return int.TryParse(line.Substring(eq + 1).Trim(), out value) ? value : def;
                }
            }
            return def;
        }
    }
}
