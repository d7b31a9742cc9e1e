/*
 * Tests sync against three kinds of server: a web sync server started as a child process, an FTP
 * server run through Python's pyftpdlib, and a Dropbox folder named by an environment variable.
 * The login callback records the error flag it receives and returns a wrong password first and the
 * right one afterwards, so each server-login test expects the flag sequence false, true.
 * StartServer blocks until the child process accepts TCP connections. SyncFile fetches the
 * dictionary, syncs one data file, disconnects, and reopens the file read-only for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CSPro.Bridge;
using CSPro.Data;
using CSPro.Sync;
using CSPro.Util;
using DataViewer;
using Xunit;

public class SyncTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so this list starts empty in every test.
    /// </summary>
    private readonly List<bool> loginErrorsShown = new List<bool>();

    /// <summary>A wrong password first, then the right one.</summary>
    private LoginInfo Login(bool showError)
    {
        loginErrorsShown.Add(showError);
        // The first call makes the count 1 and gets "wrong"; every later call gets "secret", so a
        // client that retries after a rejection succeeds on its second call.
        return new LoginInfo { username = "alice", password = loginErrorsShown.Count == 1 ? "wrong" : "secret" };
    }

    private static void Fail(string message)
    {
        // Passed as the error callback so that any error the client reports fails the test.
        Assert.Fail(message);
    }

    private static Process StartServer(string fileName, string arguments, int port)
    {
        var server = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });

        // Polls up to 100 times with 100 ms between attempts, about ten seconds in all.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
        {
            try
            {
                // A successful connect means the server is listening; the probe connection is
                // closed at once.
                new TcpClient("127.0.0.1", port).Dispose();
                return server;
            }
            catch (SocketException)
            {
            }
        }

        // Kills the child before throwing so a server that never listened is not left running.
        server.Kill();
        throw new TimeoutException(fileName + " " + arguments + " did not start.");
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port; the listener is stopped so the
        // server process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>As MainWindow syncs a file once the client is connected.</summary>
    private static DataRepository SyncFile(SyncClient syncClient, string dictionaryName, SyncDirection direction, string filename)
    {
        // The dictionary comes from the server first, because the repository needs it to open or
        // create the file.
        var dictionary = syncClient.getDictionary(dictionaryName, null, null, CancellationToken.None, Fail);
        var repository = new DataRepository();

        // An upload opens the existing local file, while a download writes to a new path that must
        // be created.
        if (File.Exists(filename))
            repository.OpenForReadingAndWriting(dictionary, new ConnectionString(filename));
        else
            repository.CreateForReadingAndWriting(dictionary, new ConnectionString(filename));

        // A result of 1 is the success value these tests expect from syncData.
        Assert.Equal(1, syncClient.syncData(direction, repository, "", null, null, CancellationToken.None, Fail));
        syncClient.disconnect();
        repository.Close();
        // Closed and reopened for reading so the returned repository shows what the sync wrote.
        repository.OpenForReading(null, new ConnectionString(filename));
        return repository;
    }

    [Fact]
    public void DownloadFromTheWebServerAsksTheLoginAgainAfterAWrongPassword()
    {
        string serverFolder = DataTests.NewFolder();
        int port = FreePort();
        string url = "http://127.0.0.1:" + port + "/";
        string serverDll = Path.Combine(AppContext.BaseDirectory, "SyncServer.dll");

        // The server gets the URL, its data folder and the credentials alice/secret, which match
        // the callback's second answer.
        using (var server = StartServer("dotnet", $"\"{serverDll}\" {url} \"{serverFolder}\" alice secret", port))
        {
            try
            {
                var syncClient = new SyncClient();
                var downloadViewModel = new DownloadViewModel(syncClient);
                downloadViewModel.Server.Url = url;

                Assert.True(downloadViewModel.Connect(Login, null, Fail));
                // The wrong password makes Connect ask again, this time with the error flag set.
                Assert.Equal(new[] { false, true }, loginErrorsShown);
                Assert.Equal(new[] { "SURVEY_DICT" }, downloadViewModel.DictionaryNames);

                var errors = new List<string>();
                // An unknown dictionary yields null and one error sent to the given callback, not
                // to Fail.
                Assert.Null(syncClient.getDictionary("OTHER_DICT", null, null, CancellationToken.None, errors.Add));
                Assert.Single(errors);

                var repository = SyncFile(syncClient, "SURVEY_DICT", SyncDirection.Download, Path.Combine(DataTests.NewFolder(), "download.csdb"));
                Assert.Equal(new[] { "001", "002", "003" }, DataTests.Keys(repository));
                // The sync history records the server URL as the device id.
                Assert.Equal(url, repository.GetSyncHistory()[0].DeviceId);
                Assert.Equal(SyncDirection.Download, repository.GetSyncHistory()[0].Direction);

                // A login callback returning null makes Connect report failure.
                Assert.False(new DownloadViewModel(syncClient).Connect(showError => null, null, Fail));
            }
            finally
            {
                // Runs even when an assertion throws, so the server stops before the using block
                // disposes the Process.
                server.Kill();
            }
        }
    }

    [Fact]
    public void SyncUploadsALocalCaseToTheFtpServerAndProposesThatServerNext()
    {
        string serverFolder = DataTests.NewFolder("10012\n");
        string csdb = DataTests.ConvertToCsdb(DataTests.NewFolder());
        int port = FreePort();
        string url = "ftp://127.0.0.1:" + port + "/";

        // The -w option gives the logged-in user write access, which the upload needs.
        using (var server = StartServer("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -u alice -P secret -d \"{serverFolder}\" -w", port))
        {
            try
            {
                var syncClient = new SyncClient();
                Assert.Equal(1, syncClient.connectFtp(url, Login, null, null, CancellationToken.None, Fail));
                Assert.Equal(new[] { false, true }, loginErrorsShown);

                var history = SyncFile(syncClient, "SURVEY_DICT", SyncDirection.Upload, csdb).GetSyncHistory()[0];

                // The server's data file is read with the dictionary of the local file that was
                // uploaded.
                var serverData = DataTests.Open(Path.Combine(serverFolder, "SURVEY_DICT.dat"), DataTests.Open(csdb).Dictionary);
                Assert.Equal(new[] { "001", "002", "003" }, DataTests.Keys(serverData));
                Assert.Equal("10014", File.ReadAllLines(Path.Combine(serverFolder, "SURVEY_DICT.dat"))[0]);
                Assert.Equal(SyncDirection.Upload, history.Direction);
                // The device id saved by an FTP sync is read back as the FTP server type.
                Assert.Equal(SyncServerType.FTP, new SyncServerViewModel(history.DeviceId).Type);
            }
            finally
            {
                server.Kill();
            }
        }
    }

    [Fact]
    public void PffSyncDownloadsFromTheDropboxFolderIntoTheFileItNames()
    {
        // Sets a process-wide variable that the Dropbox connection uses as its folder.
        Environment.SetEnvironmentVariable("DROPBOX_FOLDER", DataTests.NewFolder());
        // A second dictionary file makes the Dropbox folder list two dictionaries.
        File.Copy(Path.Combine(DataTests.NewFolder(), "SURVEY_DICT.dcf"), Path.Combine(Environment.GetEnvironmentVariable("DROPBOX_FOLDER"), "OTHER.dcf"));
        string folder = DataTests.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        // OTHER has an empty value, so it gets no connection string; the relative path for
        // SURVEY_DICT resolves against the PFF's folder.
        File.WriteAllText(Path.Combine(folder, "sync.pff"), "[Run Information]\nAppType=Sync\n\n[ExternalFiles]\nSURVEY_DICT=data/survey.csdb\nOTHER=\n\n" +
            "[Parameters]\nSyncServerType=Dropbox\nSyncDirection=Download\nSilent=Yes\n");
        File.WriteAllText(Path.Combine(folder, "entry.pff"), "[Parameters]\nSilent=No\n");

        var pff = new PifFile(Path.Combine(folder, "sync.pff"));
        Assert.True(pff.Load());
        // A PFF without the Run Information section fails to load, as does a missing file.
        Assert.False(new PifFile(Path.Combine(folder, "entry.pff")).Load());
        Assert.False(new PifFile(Path.Combine(folder, "missing.pff")).Load());
        Assert.Equal(AppType.Sync, pff.AppType);
        Assert.Equal(new[] { "SURVEY_DICT", "OTHER" }, pff.ExternalDictionaryNames);
        Assert.Null(pff.GetExternalDataConnectionString("OTHER"));
        Assert.True(pff.Silent);

        var syncClient = new SyncClient();
        // An empty token fails the connection with 0; a non-empty token connects with 1.
        Assert.Equal(0, syncClient.connectDropbox(clientId => "", null, null, CancellationToken.None, Fail));
        Assert.Equal(1, syncClient.connectDropbox(clientId => "token", null, null, CancellationToken.None, Fail));
        // Sorted because the order of the listed names is not asserted.
        Assert.Equal(new[] { "OTHER", "SURVEY_DICT" }, syncClient.getDictionaryNames().OrderBy(n => n));

        var repository = SyncFile(syncClient, "SURVEY_DICT", pff.SyncDirection, pff.GetExternalDataConnectionString("SURVEY_DICT").Filename);
        Assert.Equal(Path.Combine(folder, "data", "survey.csdb"), pff.GetExternalDataConnectionString("SURVEY_DICT").Filename);
        Assert.Equal(new[] { "001", "002", "003" }, DataTests.Keys(repository));
        Assert.Equal(SyncServerType.Dropbox, new SyncServerViewModel(repository.GetSyncHistory()[0].DeviceId).Type);
    }
}
