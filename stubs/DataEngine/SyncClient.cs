// Stand-in for the data library's sync client. The server is a folder of NAME.dcf and NAME.dat,
// over HTTP, over FTP, or for Dropbox (a plain stand-in) the folder DROPBOX_FOLDER or ~/Dropbox.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CSPro.Data;
using CSPro.Dictionary;
using CSPro.Util;

namespace CSPro.Sync
{
    /// <summary>
    /// Connects to a sync server and merges one repository's cases with the server's copy of its
    /// data file. connectWeb and connectFtp store the URL and credentials, asking the login
    /// callback again with showError true after a 401 or 530 until listing succeeds or the callback
    /// returns null. connectDropbox instead sets a local folder, which ListFiles, GetFile and
    /// PutFile then use in place of requests. syncData downloads NAME.dat to a temp file (empty
    /// when the server lacks it), copies cases one or both ways through CopyCases, uploads the
    /// merged file unless the direction is Download, and adds a history entry. Each public step
    /// returns 1 or 0 and passes errors to the callback.
    /// </summary>
    public enum SyncDirection { Upload, Download, Both }

    public class LoginInfo
    {
        public string username;
        public string password;
    }

    public delegate LoginInfo OnShowLoginDialog(bool showError);
    public delegate string OnShowDropboxAuthDialog(string clientId);
    public delegate void OnSyncError(string message);

    public class SyncClient
    {
        private const string DropboxClientId = "DataViewer";

        private string url;
        private NetworkCredential credentials;
        private string folder;

        public int connectWeb(string url, OnShowLoginDialog loginDialog, IProgress<float> percent, IProgress<string> message,
            CancellationToken cancellationToken, OnSyncError error)
        {
            return Connect(url, loginDialog, message, error);
        }

        public int connectFtp(string url, OnShowLoginDialog loginDialog, IProgress<float> percent, IProgress<string> message,
            CancellationToken cancellationToken, OnSyncError error)
        {
            return Connect(url, loginDialog, message, error);
        }

        /// <summary>A refused login asks again with showError true; no login ends with 0.</summary>
        private int Connect(string url, OnShowLoginDialog loginDialog, IProgress<string> message, OnSyncError error)
        {
            this.url = url.EndsWith("/") ? url : url + "/";
            folder = null;
            Report(message, "Connecting to " + url);

            for (bool showError = false; ; showError = true)
            {
                LoginInfo login = loginDialog(showError);

                if (login == null)
                    return 0;

                credentials = new NetworkCredential(login.username, login.password);

                try
                {
                    ListFiles();
                    return 1;
                }
                catch (WebException exception) when (StatusCode(exception) == 401 || StatusCode(exception) == 530)
                {
                }
                catch (Exception exception)
                {
                    error(exception.Message);
                    return 0;
                }
            }
        }

        public int connectDropbox(OnShowDropboxAuthDialog authDialog, IProgress<float> percent, IProgress<string> message,
            CancellationToken cancellationToken, OnSyncError error)
        {
            if (string.IsNullOrEmpty(authDialog(DropboxClientId)))
                return 0;

            url = "Dropbox";
            folder = Environment.GetEnvironmentVariable("DROPBOX_FOLDER");

            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");

            Directory.CreateDirectory(folder);
            return 1;
        }

        public void disconnect()
        {
            url = null;
            credentials = null;
            folder = null;
        }

        /// <summary>The names of the dictionaries on the server.</summary>
        public string[] getDictionaryNames()
        {
            return ListFiles().Where(f => f.EndsWith(".dcf")).Select(f => f.Substring(0, f.Length - 4)).ToArray();
        }

        public DataDictionary getDictionary(string name, IProgress<float> percent, IProgress<string> message,
            CancellationToken cancellationToken, OnSyncError error)
        {
            try
            {
                Report(message, "Downloading dictionary " + name);
                byte[] text = GetFile(name + ".dcf");

                if (text == null)
                    throw new FileNotFoundException("The dictionary " + name + " is not on the server.");

                return DataDictionary.FromText(Encoding.UTF8.GetString(text));
            }
            catch (Exception exception)
            {
                error(exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Merges the repository's cases whose keys start with universe ("" for all) with the
        /// server's, a case replacing the one with the same key, then adds a sync history entry.
        /// </summary>
        public int syncData(SyncDirection direction, DataRepository repository, string universe, IProgress<float> percent,
            IProgress<string> message, CancellationToken cancellationToken, OnSyncError error)
        {
            string dataFile = repository.Dictionary.Name + ".dat";
            string serverCopy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");
            var server = new DataRepository();

            try
            {
                Report(message, "Downloading " + dataFile);
                File.WriteAllBytes(serverCopy, GetFile(dataFile) ?? new byte[0]);
                server.OpenForReadingAndWriting(repository.Dictionary, new ConnectionString(serverCopy));

                if (direction != SyncDirection.Upload)
                    CopyCases(server, repository, universe, cancellationToken);

                if (direction != SyncDirection.Download)
                {
                    CopyCases(repository, server, universe, cancellationToken);
                    server.Close();
                    Report(message, "Uploading " + dataFile);
                    PutFile(dataFile, File.ReadAllBytes(serverCopy));
                }

                repository.AddSyncHistory(new SyncHistoryEntry { Time = DateTime.UtcNow, DeviceId = url, Direction = direction });

                if (percent != null)
                    percent.Report(100);

                return 1;
            }
            catch (OperationCanceledException)
            {
                error("The sync was cancelled.");
                return 0;
            }
            catch (Exception exception)
            {
                error(exception.Message);
                return 0;
            }
            finally
            {
                server.Close();
                File.Delete(serverCopy);
            }
        }

        private static void CopyCases(DataRepository from, DataRepository to, string universe, CancellationToken cancellationToken)
        {
            foreach (var casetainer in from.Casetainers.Where(c => !c.Deleted && c.Key.StartsWith(universe)).ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                to.WriteCasetainer(casetainer.Key, casetainer.Label, casetainer.Partial, from.ReadCasetainer(casetainer.Position));
            }
        }

        private static void Report(IProgress<string> message, string text)
        {
            if (message != null)
                message.Report(text);
        }

        /// <summary>The HTTP or FTP status code of a failed request.</summary>
        private static int StatusCode(WebException exception)
        {
            return (int?)(exception.Response as HttpWebResponse)?.StatusCode ?? (int?)(exception.Response as FtpWebResponse)?.StatusCode ?? 0;
        }

        private WebRequest CreateRequest(string file, string httpMethod, string ftpMethod)
        {
            var request = WebRequest.Create(url + file);
            bool http = request is HttpWebRequest;
            request.Method = http ? httpMethod : ftpMethod;

            if (http)
                request.Headers[HttpRequestHeader.Authorization] = "Basic " +
                    System.Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.UserName + ":" + credentials.Password));
            else
                request.Credentials = credentials;

            return request;
        }

        private string[] ListFiles()
        {
            if (folder != null)
                return Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();

            using (var response = CreateRequest("", "GET", WebRequestMethods.Ftp.ListDirectory).GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFileName).ToArray();
        }

        /// <summary>The file's contents, or null when the server does not have it.</summary>
        private byte[] GetFile(string file)
        {
            if (folder != null)
                return File.Exists(Path.Combine(folder, file)) ? File.ReadAllBytes(Path.Combine(folder, file)) : null;

            try
            {
                using (var response = CreateRequest(file, "GET", WebRequestMethods.Ftp.DownloadFile).GetResponse())
                using (var memory = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(memory);
                    return memory.ToArray();
                }
            }
            catch (WebException exception) when (StatusCode(exception) == 404 || StatusCode(exception) == 550)
            {
                return null;
            }
        }

        private void PutFile(string file, byte[] contents)
        {
            if (folder != null)
            {
                File.WriteAllBytes(Path.Combine(folder, file), contents);
                return;
            }

            var request = CreateRequest(file, "PUT", WebRequestMethods.Ftp.UploadFile);

            using (var stream = request.GetRequestStream())
                stream.Write(contents, 0, contents.Length);

            request.GetResponse().Dispose();
        }
    }
}
