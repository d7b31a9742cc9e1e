// Stand-in for the data library's utility classes: the path of a data file, the sync server
// types, and the reader of the INI-like text that dictionaries and .pff files share.
using System;
using System.Collections.Generic;

namespace CSPro.Util
{
    public enum SyncServerType { Web, Dropbox, FTP }

    public class ConnectionString
    {
        public ConnectionString(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; private set; }
    }

    internal static class IniReader
    {
        /// <summary>
        /// Yields (section, key, value) for each "key=value" line, and (section, null, null) for
        /// each [section] line. Blank lines and lines without '=' are skipped.
        /// </summary>
        public static IEnumerable<Tuple<string, string, string>> Read(string text)
        {
            string section = "";

            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    yield return Tuple.Create(section, (string)null, (string)null);
                }
                else if (equals > 0)
                    yield return Tuple.Create(section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            }
        }
    }
}
