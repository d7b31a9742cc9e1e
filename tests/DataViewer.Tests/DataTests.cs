/*
 * Tests the data layer and view models against throwaway temp folders. NewFolder writes a fixed
 * dictionary and a .dat of four cases, Open and ConvertToCsdb turn these into repositories, and
 * Keys reads case keys back through CaseKeyProvider and VirtualizingCollection. The tests cover
 * key order and filters, the case view, conversion and cancellation, status counts after direct
 * SQLite edits, open failures and the persisted recent-file list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CSPro.Data;
using CSPro.Dictionary;
using CSPro.Util;
using DataViewer;
using Microsoft.Data.Sqlite;
using Xunit;

public class DataTests
{
    /// <summary>
    /// Column 1 is the record type, columns 2-4 the id item HH, and column 5 holds ROOMS in a
    /// HOUSING line but SEX in a PERSON line; for example "20011" is a PERSON line of case 001 with
    /// SEX 1, labelled Male.
    /// </summary>
    public const string DictionaryText = "[Dictionary]\nName=SURVEY_DICT\nLabel=Survey\nRecordTypeStart=1\nRecordTypeLen=1\n\n[IdItems]\n\n" +
        "[Item]\nName=HH\nLabel=Household number\nStart=2\nLen=3\n\n[Record]\nName=HOUSING\nLabel=Housing\nRecordTypeValue='1'\n\n" +
        "[Item]\nName=ROOMS\nLabel=Rooms\nStart=5\nLen=1\n\n[Record]\nName=PERSON\nLabel=Person\nRecordTypeValue='2'\n\n" +
        "[Item]\nName=SEX\nLabel=Sex\nStart=5\nLen=1\n\n[ValueSet]\nValue=1;Male\nValue=2;Female\n";

    /// <summary>Cases 003, 001, 002 and 003 again; case 001 has a line of the unknown record type 9.</summary>
    public const string DataText = "10033\n20031\n10014\n20011\n90011\n10022\n20022\n10034\n";

    /// <summary>A new folder holding SURVEY_DICT.dcf and SURVEY_DICT.dat.</summary>
    public static string NewFolder(string dataText = DataText)
    {
        // A new GUID-named folder keeps each test from seeing another's files.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "SURVEY_DICT.dcf"), DictionaryText);
        File.WriteAllText(Path.Combine(folder, "SURVEY_DICT.dat"), dataText);
        return folder;
    }

    public static DataRepository Open(string filename, DataDictionary dictionary = null)
    {
        var repository = new DataRepository();
        repository.OpenForReading(dictionary, new ConnectionString(filename));
        return repository;
    }

    public static string ConvertToCsdb(string folder, List<string> warnings = null)
    {
        var source = Open(Path.Combine(folder, "SURVEY_DICT.dat"), new DataDictionary(Path.Combine(folder, "SURVEY_DICT.dcf")));
        // The source reports skipped lines while it is read during conversion; with no list given,
        // the null-conditional call drops them.
        source.OnWarning += w => warnings?.Add(w);
        new RepositoryConverter().Convert(source, new ConnectionString(Path.Combine(folder, "survey.csdb")), null, CancellationToken.None);
        return Path.Combine(folder, "survey.csdb");
    }

    public static string[] Keys(DataRepository repository, string searchText = "", CasetainerIterationMethod method = CasetainerIterationMethod.SortOrder,
        CasetainerIterationCaseStatus status = CasetainerIterationCaseStatus.NotDeletedOnly)
    {
        var provider = new CaseKeyProvider(repository, searchText, method, CasetainerIterationOrder.Ascending, status);
        return new VirtualizingCollection<CaseKeyViewModel>(provider, 3).Cast<CaseKeyViewModel>().Select(k => k.Key).ToArray();
    }

    [Fact]
    public void OpenedDatAndConvertedCsdbListTheSameKeysInBothOrdersWithSearch()
    {
        string folder = NewFolder();
        var dat = Open(Path.Combine(folder, "SURVEY_DICT.dat"), new DataDictionary(Path.Combine(folder, "SURVEY_DICT.dcf")));
        var csdb = Open(ConvertToCsdb(folder));

        // SortOrder sorts by key, so both 003 cases come last, while Position keeps the file's
        // order.
        Assert.Equal(new[] { "001", "002", "003", "003" }, Keys(dat));
        Assert.Equal(new[] { "003", "001", "002", "003" }, Keys(dat, method: CasetainerIterationMethod.Position));
        // The converter skips the repeated key, so the csdb holds only three cases.
        Assert.Equal(new[] { "001", "002", "003" }, Keys(csdb));
        Assert.Equal(new[] { "003", "001", "002" }, Keys(csdb, method: CasetainerIterationMethod.Position));
        Assert.Equal(new[] { "002" }, Keys(dat, "002"));
        // Duplicates keeps only the keys that occur more than once.
        Assert.Equal(new[] { "003", "003" }, Keys(dat, status: CasetainerIterationCaseStatus.Duplicates));
        Assert.Equal("SURVEY_DICT", csdb.Dictionary.Name);
        Assert.False(dat.Syncable);
        Assert.True(csdb.Syncable);
    }

    [Fact]
    public void CaseViewShowsRecordsWithCodesAndValueLabelsAndWarnsOfAnUnknownRecordType()
    {
        var repository = Open(Path.Combine(NewFolder(), "SURVEY_DICT.dat"), DataDictionary.FromText(DictionaryText));
        var warnings = new List<string>();
        repository.OnWarning += warnings.Add;
        // Case 001 is chosen because it holds the line of unknown type 9.
        var caseKey = new CaseKeyViewModel(repository.CasetainerKeys.First(k => k.key == "001"));

        var caseView = new CaseViewModel(repository, new FormattedValueCacher(), caseKey);

        Assert.Equal(new[] { "Housing", "Person" }, caseView.Records.Select(r => r.Label));
        var sex = caseView.Records[1].Items.Last();
        Assert.Equal(new[] { "Sex", "1", "Male" }, new[] { sex.Label, sex.Code, sex.ValueLabel });
        // ROOMS has no value set, so its value label falls back to the code.
        Assert.Equal(new[] { "Rooms", "4", "4" }, new[] { caseView.Records[0].Items[1].Label, caseView.Records[0].Items[1].Code, caseView.Records[0].Items[1].ValueLabel });
        // The first item of a record is the id item HH.
        Assert.Equal("001", caseView.Records[0].Items[0].Code);
        Assert.Equal(new[] { "Case 001: line \"90011\" has no record type 9" }, warnings);
    }

    [Fact]
    public void ConvertSkipsADuplicateKeyReportsWarningsAndCancels()
    {
        string folder = NewFolder();
        var warnings = new List<string>();
        var source = Open(Path.Combine(folder, "SURVEY_DICT.dat"), DataDictionary.FromText(DictionaryText));
        source.OnWarning += warnings.Add;
        var converter = new RepositoryConverter();
        var percents = new List<float>();

        converter.Convert(source, new ConnectionString(Path.Combine(folder, "copy.dat")), new SyncProgress(percents.Add), CancellationToken.None);

        // All four non-deleted cases are counted, but the second 003 is not written: 4 in total
        // and 3 converted.
        Assert.Equal(4, converter.GetTotalCaseCount());
        Assert.Equal(3, converter.GetConvertedCaseCount());
        // Only the line "90011" of case 001 warns, so exactly one warning arrives.
        Assert.Single(warnings);
        Assert.Equal(100, percents.Last());
        Assert.Equal(new[] { "003", "001", "002" }, Keys(Open(Path.Combine(folder, "copy.dat"), source.Dictionary), method: CasetainerIterationMethod.Position));

        // The token is cancelled before the loop starts, so Convert returns before any case and
        // sets the total to -1.
        converter.Convert(source, new ConnectionString(Path.Combine(folder, "cancelled.csdb")), null, new CancellationToken(true));
        Assert.Equal(-1, converter.GetTotalCaseCount());
    }

    [Fact]
    public void StatusFiltersCountDeletedAndPartialCasesAndReopenReadsChanges()
    {
        string csdb = ConvertToCsdb(NewFolder());
        var repository = Open(csdb);
        Assert.Equal(3, repository.NumberCasetainers);

        // Pooling=False lets the connection release the file when disposed, before the repository
        // reads it again.
        using (var db = new SqliteConnection("Data Source=" + csdb + ";Pooling=False"))
        {
            db.Open();
            var command = db.CreateCommand();
            // Afterwards the rows are 001 (deleted, partial), 002 (partial), 003, 003 "again", and
            // 003 "deleted" (deleted), so three cases are not deleted, five exist in all, and 002
            // is the only partial case left.
            command.CommandText = "UPDATE cases SET deleted = 1 WHERE key = '001'; UPDATE cases SET partial = 1 WHERE key <> '003';" +
                "INSERT INTO cases (key, label, lines) VALUES ('003', 'again', '10039'), ('003', 'deleted', '10038');" +
                "UPDATE cases SET deleted = 1 WHERE label = 'deleted'";
            command.ExecuteNonQuery();
        }

        // Reopening the same object shows that it rereads the changed file.
        repository.OpenForReading(null, new ConnectionString(csdb));

        Assert.Equal(3, repository.NumberCasetainers);
        Assert.Equal(5, repository.GetNumberCasetainersFiltered(null, CasetainerIterationCaseStatus.All));
        Assert.Equal(new[] { "002" }, Keys(repository, status: CasetainerIterationCaseStatus.Partials));
        // The deleted 003 row is not counted, so the two 003 rows left are the original and
        // "again".
        Assert.Equal(new[] { "003", "003" }, Keys(repository, status: CasetainerIterationCaseStatus.Duplicates));
        // The labels tell the two 003 rows apart in descending order.
        Assert.Equal(new[] { "again", "003" }, repository.GetCasetainerKeys("", CasetainerIterationMethod.SortOrder,
            CasetainerIterationOrder.Descending, CasetainerIterationCaseStatus.Duplicates, 0, 10).Select(k => k.label));
    }

    [Fact]
    public void OpenFailsWithAReadableMessageOnAMissingFileOrABadDictionary()
    {
        string folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "bad.dcf"), "[Dictionary]\nLabel=No name\n");

        // .dat and .txt files need a dictionary and a .csdb does not, regardless of the
        // extension's case.
        Assert.True(DataRepository.RequiresDictionary(new ConnectionString("a.dat")));
        Assert.True(DataRepository.RequiresDictionary(new ConnectionString("a.txt")));
        Assert.False(DataRepository.RequiresDictionary(new ConnectionString("a.CSDB")));
        // The exception message names the missing file.
        Assert.Contains("missing.csdb", Assert.ThrowsAny<Exception>(() => Open(Path.Combine(folder, "missing.csdb"))).Message);
        // A dictionary file cannot be opened as data.
        Assert.ThrowsAny<Exception>(() => Open(Path.Combine(folder, "SURVEY_DICT.dcf")));
        // bad.dcf has no Name, so the dictionary fails to load.
        Assert.ThrowsAny<Exception>(() => new DataDictionary(Path.Combine(folder, "bad.dcf")));
        Assert.ThrowsAny<Exception>(() => new DataDictionary(Path.Combine(folder, "missing.dcf")));
    }

    [Fact]
    public void RecentFilesKeepTheMostRecentFirstWithoutRepeatsAcrossRuns()
    {
        // Pointing XDG_DATA_HOME at a new folder makes the test begin with no stored recent files.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        var recentFiles = new RecentFileCollection();
        recentFiles.Add("a.csdb");
        recentFiles.Add("b.csdb");
        // Adding a.csdb again moves it to the front instead of adding a second copy.
        recentFiles.Add("a.csdb");

        // A new collection reads the saved list, which shows that the order persists across runs.
        Assert.Equal(new[] { "a.csdb", "b.csdb" }, new RecentFileCollection());
        recentFiles.Remove("a.csdb");
        Assert.Equal(new[] { "b.csdb" }, new RecentFileCollection());
    }
}

/// <summary>Reports on the calling thread, unlike Progress, so that the test sees every report.</summary>
public class SyncProgress : IProgress<float>
{
    private readonly Action<float> report;
    public SyncProgress(Action<float> report) { this.report = report; }
    public void Report(float value) { report(value); }
}
