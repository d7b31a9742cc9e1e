// Stand-in for the data library's repository of text data files and .csdb files (README.md).
// An open repository keeps the file's cases in memory, so it holds no lock on the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CSPro.Dictionary;
using CSPro.Sync;
using CSPro.Util;
using Microsoft.Data.Sqlite;

namespace CSPro.Data
{
    public enum CasetainerIterationCaseStatus { All, NotDeletedOnly, Partials, Duplicates }
    public enum CasetainerIterationMethod { SortOrder, Position }
    public enum CasetainerIterationOrder { Ascending, Descending }

    public delegate void OnDataRepositoryWarning(string message);

    public struct CasetainerKey
    {
        public string key;
        public string label;
        public long positionInRepository;
    }

    public class SyncHistoryEntry
    {
        /// <summary>UTC.</summary>
        public DateTime Time { get; set; }
        public string DeviceId { get; set; }
        public SyncDirection Direction { get; set; }
    }

    internal class Casetainer
    {
        public string Key;
        public string Label;
        public long Position;
        public bool Deleted;
        public bool Partial;
        public List<string> Lines = new List<string>();
    }

    public class DataRepository
    {
        private const string CreateSql =
            "CREATE TABLE dictionary (text TEXT);" +
            "CREATE TABLE cases (position INTEGER PRIMARY KEY, key TEXT, label TEXT, deleted INTEGER DEFAULT 0, partial INTEGER DEFAULT 0, lines TEXT);" +
            "CREATE TABLE sync_history (time INTEGER, device_id TEXT, direction INTEGER);";

        private ConnectionString connectionString;
        private List<Casetainer> casetainers = new List<Casetainer>();
        private List<SyncHistoryEntry> syncHistory = new List<SyncHistoryEntry>();
        private SqliteConnection database;
        private bool modified;

        public event OnDataRepositoryWarning OnWarning;

        public DataDictionary Dictionary { get; private set; }

        public bool Syncable { get; private set; }

        public static bool RequiresDictionary(ConnectionString connectionString)
        {
            return !IsCsdb(connectionString);
        }

        private static bool IsCsdb(ConnectionString connectionString)
        {
            return Path.GetExtension(connectionString.Filename).Equals(".csdb", StringComparison.OrdinalIgnoreCase);
        }

        public void OpenForReading(DataDictionary dictionary, ConnectionString connectionString)
        {
            Open(dictionary, connectionString, false, false);
        }

        public void OpenForReadingAndWriting(DataDictionary dictionary, ConnectionString connectionString)
        {
            Open(dictionary, connectionString, true, false);
        }

        /// <summary>Creates a new empty file, replacing one that exists.</summary>
        public void CreateForReadingAndWriting(DataDictionary dictionary, ConnectionString connectionString)
        {
            Open(dictionary, connectionString, true, true);
        }

        private void Open(DataDictionary dictionary, ConnectionString connectionString, bool write, bool create)
        {
            Close();

            if (create)
                File.Delete(connectionString.Filename);
            else if (!File.Exists(connectionString.Filename))
                throw new FileNotFoundException("The file " + connectionString.Filename + " does not exist.");

            this.connectionString = connectionString;
            casetainers = new List<Casetainer>();
            syncHistory = new List<SyncHistoryEntry>();
            Syncable = IsCsdb(connectionString);

            if (Syncable)
                OpenCsdb(dictionary, write, create);

            else
            {
                Dictionary = dictionary ?? throw new ArgumentException("The file " + connectionString.Filename + " needs a dictionary.");

                if (create)
                    File.WriteAllText(connectionString.Filename, "");

                // consecutive lines with the same key make one case
                foreach (string line in File.ReadAllLines(connectionString.Filename).Where(l => l.Trim().Length > 0))
                {
                    string key = Dictionary.GetKey(line);

                    if (casetainers.Count == 0 || casetainers.Last().Key != key)
                        casetainers.Add(new Casetainer { Key = key, Label = key, Position = casetainers.Count });

                    casetainers.Last().Lines.Add(line);
                }
            }
        }

        private void OpenCsdb(DataDictionary dictionary, bool write, bool create)
        {
            var db = new SqliteConnection("Data Source=" + connectionString.Filename + ";Pooling=False;Mode=" + (write ? "ReadWriteCreate" : "ReadOnly"));

            try
            {
                db.Open();

                if (create)
                {
                    Command(db, CreateSql).ExecuteNonQuery();
                    Command(db, "INSERT INTO dictionary (text) VALUES ($v0)", dictionary.Text).ExecuteNonQuery();
                }

                Dictionary = DataDictionary.FromText((string)Command(db, "SELECT text FROM dictionary").ExecuteScalar());

                using (var reader = Command(db, "SELECT position, key, label, deleted, partial, lines FROM cases ORDER BY position").ExecuteReader())
                {
                    while (reader.Read())
                        casetainers.Add(new Casetainer
                        {
                            Position = reader.GetInt64(0), Key = reader.GetString(1), Label = reader.IsDBNull(2) ? reader.GetString(1) : reader.GetString(2),
                            Deleted = reader.GetBoolean(3), Partial = reader.GetBoolean(4), Lines = reader.GetString(5).Split('\n').ToList()
                        });
                }

                using (var reader = Command(db, "SELECT time, device_id, direction FROM sync_history ORDER BY rowid").ExecuteReader())
                {
                    while (reader.Read())
                        syncHistory.Add(new SyncHistoryEntry
                        {
                            Time = new DateTime(reader.GetInt64(0), DateTimeKind.Utc), DeviceId = reader.GetString(1), Direction = (SyncDirection)reader.GetInt32(2)
                        });
                }
            }
            catch
            {
                db.Dispose();
                throw;
            }

            if (write)
                database = db;
            else
                db.Dispose();
        }

        private static SqliteCommand Command(SqliteConnection db, string sql, params object[] values)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;

            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("$v" + i, values[i]);

            return command;
        }

        public void Close()
        {
            if (modified)
                File.WriteAllLines(connectionString.Filename, casetainers.SelectMany(c => c.Lines));

            modified = false;

            if (database != null)
                database.Dispose();

            database = null;
        }

        /// <summary>The cases that are not deleted.</summary>
        public int NumberCasetainers
        {
            get { return GetNumberCasetainersFiltered(null, CasetainerIterationCaseStatus.NotDeletedOnly); }
        }

        public int GetNumberCasetainersFiltered(string keyPrefix, CasetainerIterationCaseStatus status)
        {
            return Filter(keyPrefix, status).Count();
        }

        /// <summary>Every case, in position order.</summary>
        public IEnumerable<CasetainerKey> CasetainerKeys
        {
            get { return casetainers.Select(ToKey); }
        }

        public CasetainerKey[] GetCasetainerKeys(string keyPrefix, CasetainerIterationMethod method, CasetainerIterationOrder order,
            CasetainerIterationCaseStatus status, int start, int count)
        {
            var cases = Filter(keyPrefix, status);

            // OrderBy is stable, so cases with the same key stay in position order
            if (method == CasetainerIterationMethod.SortOrder)
                cases = cases.OrderBy(c => c.Key, StringComparer.Ordinal);

            if (order == CasetainerIterationOrder.Descending)
                cases = cases.Reverse();

            return cases.Skip(start).Take(count).Select(ToKey).ToArray();
        }

        private IEnumerable<Casetainer> Filter(string keyPrefix, CasetainerIterationCaseStatus status)
        {
            var duplicateKeys = new HashSet<string>(status != CasetainerIterationCaseStatus.Duplicates ? new string[0] :
                casetainers.Where(c => !c.Deleted).GroupBy(c => c.Key).Where(g => g.Count() > 1).Select(g => g.Key));

            return casetainers.Where(c => (string.IsNullOrEmpty(keyPrefix) || c.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
                && (status == CasetainerIterationCaseStatus.All || !c.Deleted)
                && (status != CasetainerIterationCaseStatus.Partials || c.Partial)
                && (status != CasetainerIterationCaseStatus.Duplicates || duplicateKeys.Contains(c.Key)));
        }

        private static CasetainerKey ToKey(Casetainer casetainer)
        {
            return new CasetainerKey { key = casetainer.Key, label = casetainer.Label, positionInRepository = casetainer.Position };
        }

        /// <summary>
        /// The case's lines, less those whose record type the dictionary lacks: each of those
        /// raises OnWarning.
        /// </summary>
        public string[] ReadCasetainer(long positionInRepository)
        {
            var casetainer = casetainers.First(c => c.Position == positionInRepository);
            var lines = new List<string>();

            foreach (string line in casetainer.Lines)
            {
                if (Dictionary.GetRecord(line) != null)
                    lines.Add(line);
                else if (OnWarning != null)
                    OnWarning(string.Format("Case {0}: line \"{1}\" has no record type {2}", casetainer.Key, line, Dictionary.GetRecordType(line)));
            }

            return lines.ToArray();
        }

        /// <summary>Oldest first.</summary>
        public SyncHistoryEntry[] GetSyncHistory()
        {
            return syncHistory.ToArray();
        }

        internal IEnumerable<Casetainer> Casetainers
        {
            get { return casetainers; }
        }

        /// <summary>
        /// Adds the case, or replaces the not-deleted case with the same key. A text file is
        /// written when the repository is closed.
        /// </summary>
        internal void WriteCasetainer(string key, string label, bool partial, IEnumerable<string> lines)
        {
            var casetainer = casetainers.FirstOrDefault(c => c.Key == key && !c.Deleted);

            if (casetainer == null)
                casetainers.Add(casetainer = new Casetainer { Key = key, Position = casetainers.Count == 0 ? 1 : casetainers.Max(c => c.Position) + 1 });

            casetainer.Label = label;
            casetainer.Partial = partial;
            casetainer.Lines = lines.ToList();

            if (database != null)
                Command(database, "INSERT OR REPLACE INTO cases (position, key, label, deleted, partial, lines) VALUES ($v0, $v1, $v2, 0, $v3, $v4)",
                    casetainer.Position, key, label, partial, string.Join("\n", casetainer.Lines)).ExecuteNonQuery();
            else
                modified = true;
        }

        internal void AddSyncHistory(SyncHistoryEntry entry)
        {
            syncHistory.Add(entry);
            Command(database, "INSERT INTO sync_history (time, device_id, direction) VALUES ($v0, $v1, $v2)",
                entry.Time.Ticks, entry.DeviceId, (int)entry.Direction).ExecuteNonQuery();
        }
    }
}
