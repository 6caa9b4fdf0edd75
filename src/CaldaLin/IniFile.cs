/*
 * Reads and writes key=value pairs in an INI text file. It rereads the whole UTF-8 file on every
 * call and rewrites it in full on every write. Section headers and key names are trimmed and
 * compared case-insensitively. Both the read and the write scan line by line and take a line's
 * section from the nearest bracketed header above it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ini
{
    public class IniFile
    {
        private string path;

        public IniFile(string INIPath)
        {
            // A path given with backslashes also resolves on systems whose separator is '/'.
            path = INIPath.Replace('\\', Path.DirectorySeparatorChar);
        }

        private List<string> readLines()
        {
            // A missing file reads as no lines, so reads give "" and the first write creates the
            // file.
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.UTF8)) : new List<string>();
        }

        private static bool isSection(string line, string Section)
        {
            var s = line.Trim();
            return s.StartsWith("[") && s.EndsWith("]") && s.Substring(1, s.Length - 2).Trim().Equals(Section, StringComparison.OrdinalIgnoreCase);
        }

        // Satırın anahtarı Key ise değerini verir, değilse null.
        private static string keyValue(string line, string Key)
        {
            int eq = line.IndexOf('=');
            // Lines without '=' never match. The split is at the first '=', so "a=b=c" read with
            // Key "a" gives "b=c".
            if ((eq < 0) || !line.Substring(0, eq).Trim().Equals(Key, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return line.Substring(eq + 1).Trim();
        }

        public string IniReadValue(string Section, string Key)
        {
            bool inSection = false;
            foreach (var line in readLines())
            {
                // Any bracketed line ends the current section, so only keys under a matching
                // header are seen; with duplicate keys the first one wins.
                if (line.Trim().StartsWith("["))
                {
                    inSection = isSection(line, Section);
                }
                else if (inSection && (keyValue(line, Key) is string value))
                {
                    return value;
                }
            }
            // A missing section or key gives an empty string, not null.
            return "";
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            var lines = readLines();
            int sectionAt = lines.FindIndex(l => isSection(l, Section));
            if (sectionAt < 0)
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            else
            {
                int i = sectionAt + 1;
                // The scan stops at the next header, so a new key lands at the end of its section:
                // for "[A]", "x=1", "[B]", writing y under A inserts "y=..." at index 2, ahead of
                // "[B]".
                while ((i < lines.Count) && !lines[i].Trim().StartsWith("[") && (keyValue(lines[i], Key) == null))
                {
                    i++;
                }
                if ((i < lines.Count) && (keyValue(lines[i], Key) != null))
                {
                    lines[i] = Key + "=" + Value;
                }
                else
                {
                    lines.Insert(i, Key + "=" + Value);
                }
            }
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
        }
    }
}
