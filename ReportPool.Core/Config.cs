/*
 * Reads and writes single values of the INI file, loading the whole file afresh on every call and,
 * on a write, putting the full list of lines back. Both calls hold one lock, so within a process
 * they never interleave. Both find the entry through FindKey, whose sectionEnd tells WriteValue
 * where a new key belongs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ReportPool.Core
{
    /// <summary>
    /// Settings in the INI file ReportPool.ini of the current folder: [Section] headers and
    /// key=value lines, names compared without case.
    /// </summary>
    public static class Config
    {
        public const string FileName = "ReportPool.ini";

        private static readonly object syncRoot = new object();

        public static string ReadValue(string section, string key, string defaultValue)
        {
            lock (syncRoot)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key, out _);
                // The value is everything after the first '=', trimmed, so the line "a = b=c"
                // reads as "b=c".
                return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        public static void WriteValue(string section, string key, string value)
        {
            lock (syncRoot)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key, out int sectionEnd);
                // The key is written as given, with no spaces, and a replaced line keeps nothing
                // else it held.
                string line = key + "=" + value;
                // A missing key goes right after the section's last non-empty line. A missing
                // section is added, with the key, at the end of the file.
                if (index >= 0)
                    lines[index] = line;
                else if (sectionEnd >= 0)
                    lines.Insert(sectionEnd, line);
                else
                    lines.AddRange(new[] { "[" + section + "]", line });
                File.WriteAllLines(FileName, lines);
            }
        }

        private static List<string> ReadLines()
        {
            // A missing file reads as no lines, so ReadValue gives the default and WriteValue
            // creates the file.
            return File.Exists(FileName) ? new List<string>(File.ReadAllLines(FileName)) : new List<string>();
        }

        /// <summary>
        /// Returns the line of the key in the section, or -1; sectionEnd is where the section's
        /// last entry ends, or -1 when there is no such section.
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                // Lines before the first header are never matched. Blank lines do not move
                // sectionEnd.
                if (!inSection || line.Length == 0) continue;
                // Example: for the lines "[General]", "A=1", "", "[X]", sectionEnd becomes 1 at
                // the header and 2 at "A=1", so a new key lands before the blank line. A later
                // header of the same section moves sectionEnd into that one.
                sectionEnd = i + 1;
                int equals = line.IndexOf('=');
                if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
