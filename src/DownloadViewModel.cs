/*
 * Holds the state of a download: the server to connect to, the dictionary names from the last
 * connect, the chosen dictionary and the target file. Connect calls the sync client's connect
 * method that matches the server type, passing on the login, Dropbox and error callbacks. It then
 * replaces the dictionary list and raises a change for it. CanDownload becomes true once both a
 * dictionary name and a path are set.
 */
using System;
using System.ComponentModel;
using System.Threading;
using CSPro.Sync;
using CSPro.Util;

namespace DataViewer
{
    /// <summary>Connects the shared sync client and chooses a dictionary of the server and a file.</summary>
    public class DownloadViewModel : INotifyPropertyChanged
    {
        private readonly SyncClient syncClient;
        private String filePath;

        public event PropertyChangedEventHandler PropertyChanged;

        public DownloadViewModel(SyncClient syncClient)
        {
            this.syncClient = syncClient;
        }

        public SyncServerViewModel Server { get; private set; } = new SyncServerViewModel(SyncServerType.Web, "");
        public String[] DictionaryNames { get; private set; } = new String[0];
        public String SelectedDictionaryName { get; set; }

        public String FilePath
        {
            get { return filePath; }
            // The change is raised so that a path picked through Browse shows in the bound field.
            set { filePath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FilePath")); }
        }

        public bool CanDownload
        {
            get { return !String.IsNullOrEmpty(SelectedDictionaryName) && !String.IsNullOrEmpty(FilePath); }
        }

        /// <summary>Connects to the server and lists its dictionaries; false when the connect fails.</summary>
        public bool Connect(OnShowLoginDialog onShowLoginDialog, OnShowDropboxAuthDialog onShowDropboxAuthDialog, OnSyncError onSyncError)
        {
            // Stays 0 for a server type outside the three cases, so Connect then clears the list
            // and returns false.
            int success = 0;

            switch (Server.Type)
            {
                case SyncServerType.Web:
                    // The URL is trimmed so that spaces typed around it do not reach the client.
                    success = syncClient.connectWeb(Server.Url.Trim(), onShowLoginDialog, null, null, CancellationToken.None, onSyncError);
                    break;
                case SyncServerType.Dropbox:
                    success = syncClient.connectDropbox(onShowDropboxAuthDialog, null, null, CancellationToken.None, onSyncError);
                    break;
                case SyncServerType.FTP:
                    success = syncClient.connectFtp(Server.Url.Trim(), onShowLoginDialog, null, null, CancellationToken.None, onSyncError);
                    break;
            }

            DictionaryNames = success == 0 ? new String[0] : syncClient.getDictionaryNames();
            // DictionaryNames has a private setter that raises no change, so the change is raised
            // here by hand.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DictionaryNames"));
            return success != 0;
        }
    }
}
