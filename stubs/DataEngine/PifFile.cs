// Stand-in for the data library's .pff reader: the sync subset described in README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CSPro.Sync;
using CSPro.Util;

namespace CSPro.Bridge
{
    /// <summary>
    /// Loads a .pff as INI-style (section, key, value) entries and answers each property by looking
    /// up a key in Run Information, Parameters or ExternalFiles, matching sections by case and keys
    /// without it; relative paths resolve against the .pff's folder. Load must run first, because
    /// entries stays null until then.
    /// </summary>
    public enum AppType { Entry, Batch, Sync }

    public class PifFile
    {
        public const string Extension = ".pff";

        private readonly string filename;
        private List<Tuple<string, string, string>> entries;

        public PifFile(string filename)
        {
            this.filename = filename;
        }

        /// <summary>False when the file is unreadable or names no AppType.</summary>
        public bool Load()
        {
            try
            {
                entries = IniReader.Read(File.ReadAllText(filename)).Where(e => e.Item2 != null).ToList();
                AppType appType;
                return Enum.TryParse(GetValue("Run Information", "AppType"), true, out appType);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string GetValue(string section, string key)
        {
            return entries.Where(e => e.Item1 == section && e.Item2.Equals(key, StringComparison.OrdinalIgnoreCase)).Select(e => e.Item3).FirstOrDefault();
        }

        private T GetEnum<T>(string key) where T : struct
        {
            T value;
            Enum.TryParse(GetValue("Parameters", key), true, out value);
            return value;
        }

        public AppType AppType
        {
            get { return (AppType)Enum.Parse(typeof(AppType), GetValue("Run Information", "AppType"), true); }
        }

        public string[] ExternalDictionaryNames
        {
            get { return entries.Where(e => e.Item1 == "ExternalFiles").Select(e => e.Item2).ToArray(); }
        }

        /// <summary>Relative to the .pff's folder; null when the value is blank.</summary>
        public ConnectionString GetExternalDataConnectionString(string dictionaryName)
        {
            string value = GetValue("ExternalFiles", dictionaryName);
            return string.IsNullOrWhiteSpace(value) ? null : new ConnectionString(RelativeToPff(value));
        }

        private string RelativeToPff(string path)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filename)), path);
        }

        public SyncServerType SyncServerType
        {
            get { return GetEnum<SyncServerType>("SyncServerType"); }
        }

        public string SyncUrl
        {
            get { return GetValue("Parameters", "SyncUrl"); }
        }

        public SyncDirection SyncDirection
        {
            get { return GetEnum<SyncDirection>("SyncDirection"); }
        }

        public bool Silent
        {
            get { return "Yes".Equals(GetValue("Parameters", "Silent"), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Starts the OnExit .pff through the shell when one is set.</summary>
        public void ExecuteOnExitPff()
        {
            string onExit = GetValue("Parameters", "OnExit");

            if (!string.IsNullOrWhiteSpace(onExit))
                Process.Start(new ProcessStartInfo(RelativeToPff(onExit)) { UseShellExecute = true });
        }
    }
}
