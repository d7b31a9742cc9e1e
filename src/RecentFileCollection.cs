/*
 * Keeps the recently opened paths as a bindable list. The constructor loads the saved file and
 * skips blank lines. Add and Remove change the list and then rewrite the whole file.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DataViewer
{
    /// <summary>
    /// The recently opened files, most recent first, kept across runs in a text file under the
    /// user's local application data.
    /// </summary>
    public class RecentFileCollection : ObservableCollection<String>
    {
        private static readonly String filename = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataViewer", "RecentFiles.txt");

        public RecentFileCollection()
        {
            if (File.Exists(filename))
            {
                // base.Add is used so that loading keeps the saved order and does not rewrite the
                // file.
                foreach (String recentFile in File.ReadAllLines(filename).Where(l => l.Length > 0))
                    base.Add(recentFile);
            }
        }

        /// <summary>
        /// This hides the base Add rather than overriding it, so a call through a base-typed
        /// reference neither moves the path nor saves.
        /// </summary>
        public new void Add(String recentFile)
        {
            // Removing first keeps each path only once, and re-adding a path that is already
            // listed moves it to the top.
            base.Remove(recentFile);
            Insert(0, recentFile);
            Save();
        }

        public new void Remove(String recentFile)
        {
            base.Remove(recentFile);
            Save();
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            File.WriteAllLines(filename, this);
        }
    }
}
