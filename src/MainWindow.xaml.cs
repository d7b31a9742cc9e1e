/*
 * Main window of a WPF viewer for CSPro data files. A data file or a sync PFF enters through
 * OpenFile. OpenDataFile settles which dictionary to use, closes the current file and reads the
 * new one into a DataRepository. The Update methods then rebuild the bound summary, window title
 * and virtualized case list, raising PropertyChanged so the XAML refreshes. Conversion and sync
 * run on worker tasks behind a progress window, and sync callbacks marshal dialogs back to the UI
 * thread. The repository, connectionString, lastLoadedDictionary and formattedValueCacher fields
 * are the state shared by opening, refreshing, converting and syncing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CSPro.Data;
using CSPro.Bridge;
using CSPro.Dictionary;
using CSPro.Sync;
using CSPro.Util;


namespace DataViewer
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Repository of the file being shown; replaced in OpenDataFile and set to null by
        /// CloseFile, so it is null whenever no file is open.
        /// </summary>
        private DataRepository repository;
        /// <summary>
        /// Connection of the shown file, reused by the window title, refresh, conversion and the
        /// reopen after a sync.
        /// </summary>
        private ConnectionString connectionString;
        /// <summary>
        /// Created anew for each opened file and handed to every CaseViewModel built for that file.
        /// </summary>
        private FormattedValueCacher formattedValueCacher;
        /// <summary>
        /// Dictionary chosen for the last file that needed one; kept across opens so the user can
        /// reuse it, and cleared when a file carries its own dictionary.
        /// </summary>
        private DataDictionary lastLoadedDictionary;
        /// <summary>
        /// Path passed to CSFreq/CSExport: the chosen dictionary file when one was needed,
        /// otherwise the data file itself.
        /// </summary>
        private String filenameToOpenInTools;
        /// <summary>
        /// Set only after a PFF sync succeeds; Window_Closed then runs its on-exit PFF.
        /// </summary>
        private PifFile executedPff;
        /// <summary>
        /// Case-key filter given to CaseKeyProvider; reset to empty when a file opens and after a
        /// successful sync.
        /// </summary>
        private String searchText;

        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Paths are added after a successful open and removed after a failed one.
        /// </summary>
        public RecentFileCollection RecentFiles { get; set; }

        /// <summary>
        /// Drives CommandRequiringOpenFile_CanExecute and gates UpdateCaseList, which does nothing
        /// while this is false.
        /// </summary>
        public bool FileOpen { get; private set; }
        public DataFileSummaryViewModel FileSummary { get; set; }
        /// <summary>
        /// Rebuilt whole whenever the search, sort or status filter changes; the virtualizing
        /// collection pulls keys from its CaseKeyProvider as rows are needed.
        /// </summary>
        public VirtualizingCollection<CaseKeyViewModel> CaseList { get; private set; }

        private bool viewCaseLabels = true;
        public bool ViewCaseLabels
        {
            get { return viewCaseLabels; }
            set { viewCaseLabels = value; NotifyPropertyChanged("ViewCaseLabels"); }
        }

        private bool viewValueLabels = true;
        public bool ViewValueLabels
        {
            get { return viewValueLabels; }
            set { viewValueLabels = value; NotifyPropertyChanged("ViewValueLabels"); }
        }

        /// <summary>
        /// Starts by hiding deleted cases.
        /// </summary>
        private CasetainerIterationCaseStatus viewCaseStatus = CasetainerIterationCaseStatus.NotDeletedOnly;
        public CasetainerIterationCaseStatus ViewCaseStatus
        {
            get { return viewCaseStatus; }
            // The title is refreshed too, because its case count is taken with the current status
            // filter.
            set { viewCaseStatus = value; NotifyPropertyChanged("ViewCaseStatus"); UpdateCaseList(); UpdateWindowTitle(); }
        }

        /// <summary>
        /// True iterates cases in sort order, false in their position in the repository.
        /// </summary>
        private bool viewSortOrder = true;
        public bool ViewSortOrder
        {
            get { return viewSortOrder; }
            // Only the list is rebuilt; the title count does not depend on order.
            set { viewSortOrder = value; NotifyPropertyChanged("ViewSortOrder"); UpdateCaseList(); }
        }

        public CaseViewModel CaseViewModel { get; private set; }

        /// <summary>
        /// One client shared by the download dialog and every sync; a sync started with
        /// alreadyConnected true skips connecting and uses whatever connection this client holds.
        /// </summary>
        private SyncClient syncClient = new SyncClient();

        public MainWindow()
        {
            InitializeComponent();
            this.RecentFiles = new RecentFileCollection();
            // The window is its own binding source, so XAML bindings resolve to the properties
            // declared here.
            this.DataContext = this;
        }

        public void OpenFile(String filename, String dictionaryFilename = null)
        {
            // Only a case-insensitive match on the PFF extension takes the sync path; any other
            // extension is treated as a data file.
            if (System.IO.Path.GetExtension(filename).ToLower() == PifFile.Extension)
                OpenPffFile(filename);
            else
                OpenDataFile(new ConnectionString(filename), dictionaryFilename);
        }

        /// <summary>
        /// Validates the PFF (it loads, it is a Sync application, it names an external dictionary),
        /// syncs into its data file and then shows or closes. Each failed check shows a message and
        /// stops before any sync.
        /// </summary>
        public async void OpenPffFile(String pffFilename)
        {
            PifFile pff = new PifFile(pffFilename);

            if (!pff.Load())
            {
                System.Windows.MessageBox.Show(string.Format("Unable to read file {0}. Check that this is a valid file from the correct version of CSPro.", pffFilename));
                return;
            }

            if (pff.AppType != CSPro.Bridge.AppType.Sync)
            {
                System.Windows.MessageBox.Show("Incorrect type of PFF file. Only SYNC files are supported.");
                return;
            }

            String[] external_dictionaries = pff.ExternalDictionaryNames;

            if (external_dictionaries.Length == 0)
            {
                System.Windows.MessageBox.Show("PFF file missing dictionary name.");
                return;
            }

            // Only the first external dictionary is synced; any others are ignored.
            String dictionary_name = external_dictionaries[0];

            var external_data_connection_string = pff.GetExternalDataConnectionString(dictionary_name);

            // With no data file in the PFF, the user picks one. The overwrite prompt is off
            // because an existing file is allowed: SyncDataAsync opens it for writing if its
            // dictionary matches, and creates the file otherwise.
            if (external_data_connection_string == null || string.IsNullOrWhiteSpace(external_data_connection_string.Filename))
            {
                var save_file_dialog = new Microsoft.Win32.SaveFileDialog();
                save_file_dialog.Filter = "CSPro Data Files (*.csdb)|*.csdb";
                save_file_dialog.OverwritePrompt = false;
                save_file_dialog.Title = "Choose data file to download to";

                if (save_file_dialog.ShowDialog() != true)
                    return;

                external_data_connection_string = new ConnectionString(save_file_dialog.FileName);
            }

            // sync and open the file
            bool synced = await Sync(null, new SyncServerViewModel(pff.SyncServerType, pff.SyncUrl), false, dictionary_name, pff.SyncDirection, external_data_connection_string);

            // A silent PFF closes the window without showing the data; closing raises
            // Window_Closed, which runs the PFF's on-exit step now that executedPff is set.
            if (synced)
            {
                this.executedPff = pff;

                if (pff.Silent)
                    this.Close();
                else
                    OpenDataFile(external_data_connection_string);
            }
        }

        /// <summary>
        /// Settles the dictionary first, then closes the current file and opens the new one. Three
        /// cases arise when the file needs a dictionary and none was passed. With no earlier
        /// dictionary, a file dialog opens. Answering Yes keeps lastLoadedDictionary. Answering No
        /// opens the dialog. Cancelling the dialog returns with the current file still open.
        /// </summary>
        public void OpenDataFile(ConnectionString connection_string, String dictionaryFilename = null)
        {
            // specify the dictionary if it is unknown and required or if the user wants to assign a dictionary
            if (DataRepository.RequiresDictionary(connection_string))
            {
                // True means dictionaryFilename must be loaded; it turns false only when the user
                // keeps the last dictionary.
                bool select_dictionary = true;

                if (dictionaryFilename == null)
                {
                    if (lastLoadedDictionary != null)
                        select_dictionary = (System.Windows.MessageBox.Show(string.Format("To open {0} you must specify a dictionary. Do you want to keep using {1}?",
                            System.IO.Path.GetFileName(connection_string.Filename), lastLoadedDictionary.Name), "Change Dictionary?", MessageBoxButton.YesNo) == MessageBoxResult.No);

                    if (select_dictionary)
                    {
                        var open_file_dialog = new Microsoft.Win32.OpenFileDialog();
                        open_file_dialog.Title = "Select the dictionary that describes " + System.IO.Path.GetFileName(connection_string.Filename);
                        open_file_dialog.Filter = "Data Dictionary Files (*.dcf)|*.dcf";

                        if (open_file_dialog.ShowDialog() != true)
                            return;

                        dictionaryFilename = open_file_dialog.FileName;
                    }
                }

                // A dictionaryFilename passed by the caller is loaded here with no prompt.
                if (select_dictionary)
                {
                    try
                    {
                        // If this throws, the method returns before CloseFile, so the file already
                        // shown stays open.
                        lastLoadedDictionary = new DataDictionary(dictionaryFilename);
                        filenameToOpenInTools = dictionaryFilename;
                    }
                    catch (Exception)
                    {
                        System.Windows.MessageBox.Show("There was an error reading the dictionary.");
                        return;
                    }
                }
            }
            else
            {
                // The file carries its own dictionary, so any remembered one is dropped and tools
                // receive the data file path.
                lastLoadedDictionary = null;
                filenameToOpenInTools = connection_string.Filename;
            }

            // Closing happens only after the dictionary is settled, so a cancelled dialog or an
            // unreadable dictionary never leaves the window empty.
            CloseFile();

            repository = new DataRepository();

            try
            {
                using (new WaitCursor())
                {
                    repository.OpenForReading(lastLoadedDictionary, connection_string);
                    formattedValueCacher = new FormattedValueCacher();

                    connectionString = connection_string;

                    searchText = "";

                    // FileOpen must be set before UpdateCaseList, which returns early while it is
                    // false.
                    FileOpen = true;
                    NotifyPropertyChanged("FileOpen");

                    UpdateCaseList();
                    UpdateWindowTitle();
                    UpdateFileSummary();

                    // Added to recent files only after every step above succeeded.
                    RecentFiles.Add(connection_string.Filename);
                }
            }
            catch (Exception exception)
            {
                // The failed path leaves the recent list, and the repository reference is dropped.
                System.Windows.MessageBox.Show(exception.Message, "Error opening file");

                RecentFiles.Remove(connection_string.Filename);
                repository = null;
            }
        }

        /// <summary>
        /// Builds the summary from the repository counts and the last entry of its sync history. A
        /// null or empty history leaves the date and server empty. The stored time is converted to
        /// local time, and partial cases are counted with no search filter.
        /// </summary>
        private void UpdateFileSummary()
        {
            var syncHistory = repository.GetSyncHistory();
            var lastSyncEntry = syncHistory == null ? null : syncHistory.LastOrDefault();

            FileSummary = new DataFileSummaryViewModel
            {
                Filename = connectionString.Filename,
                Cases = repository.NumberCasetainers,
                Partials = repository.GetNumberCasetainersFiltered(null, CasetainerIterationCaseStatus.Partials),
                LastSyncDate = lastSyncEntry == null ? (DateTime?)null : lastSyncEntry.Time.ToLocalTime(),
                LastSyncServer = lastSyncEntry == null ? null : lastSyncEntry.DeviceId
            };
            NotifyPropertyChanged("FileSummary");
        }

        /// <summary>
        /// The provider captures the current search text, order and status. Assigning a new
        /// collection makes the bound list reload, and listBoxCases_TargetUpdated then scrolls it
        /// to the top.
        /// </summary>
        private void UpdateCaseList()
        {
            if (FileOpen)
            {
                var caseKeyProvider = new CaseKeyProvider(repository, searchText,
                    ViewSortOrder ? CasetainerIterationMethod.SortOrder : CasetainerIterationMethod.Position,
                    CasetainerIterationOrder.Ascending, ViewCaseStatus);

                this.CaseList = new VirtualizingCollection<CaseKeyViewModel>(caseKeyProvider);
                NotifyPropertyChanged("CaseList");
            }
        }

        /// <summary>
        /// Gives for example "data.csdb (DICT: 120 Cases) - CSPro Data Viewer". The count uses an
        /// empty filter with the current status, so search text never changes the title count.
        /// </summary>
        private void UpdateWindowTitle()
        {
            if (repository != null)
                this.Title = string.Format("{0} ({1}: {2} Cases) - CSPro Data Viewer", Path.GetFileName(connectionString.Filename),
                    repository.Dictionary.Name, repository.GetNumberCasetainersFiltered("", ViewCaseStatus));
        }

        /// <summary>
        /// Clears the bound list, case, summary and title before closing the repository. With no
        /// file open, it only resets the UI state.
        /// </summary>
        public void CloseFile()
        {
            CaseList = null;
            NotifyPropertyChanged("CaseList");

            this.CaseViewModel = null;
            NotifyPropertyChanged("CaseViewModel");

            FileSummary = null;
            NotifyPropertyChanged("FileSummary");

            Title = "CSPro Data Viewer";
            FileOpen = false;
            NotifyPropertyChanged("FileOpen");

            if (repository != null)
                repository.Close();
            repository = null;
        }

        private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            // A chosen file goes through OpenFile, so picking a .pff starts the sync path rather
            // than a plain open.
            dlg.Filter = "CSPro Data Files (*.csdb;*.dat)|*.csdb;*.dat|PFF Files (*.pff)|*.pff|All Files (*.*)|*.*";

            if (dlg.ShowDialog() == true)
                OpenFile(dlg.FileName);
        }

        private void OpenRecentFileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter is the recent-file path string bound in the menu.
            OpenFile((string)e.Parameter);
        }

        private void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CloseFile();
        }

        /// <summary>
        /// Shared CanExecute for every command that needs an open file.
        /// </summary>
        private void CommandRequiringOpenFile_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = FileOpen;
        }

        private void ExitCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void HelpCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help file name has no directory, so it is resolved relative to the process.
            System.Windows.Forms.Help.ShowHelp(null, "DataViewer.chm");
        }

        private void AboutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var aboutDialog = new AboutDialog();
            aboutDialog.Owner = this;
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// A totalCaseCount of -1 is read by ConvertCommand_Executed as a cancelled conversion.
        /// </summary>
        private struct ConversionResults
        {
            public int convertedCaseCount;
            public int totalCaseCount;
        }

        /// <summary>
        /// Runs RepositoryConverter on a worker thread from the open repository to the destination.
        /// A warning handler is attached for the run only, and the finally detaches it even when
        /// conversion throws. Warnings land in the caller's list, which the caller reads after the
        /// await.
        /// </summary>
        private async Task<ConversionResults> Convert(ConnectionString destination_connection_string, IProgress<float> progressIndicator,
            CancellationToken cancellationToken, List<string> warnings)
        {
            return await Task.Run(() =>
            {
                OnDataRepositoryWarning on_repository_warning = (w =>
                {
                    warnings.Add(w);
                });

                try
                {
                    this.repository.OnWarning += on_repository_warning;

                    ConversionResults conversionResults;
                    var repositoryConverter = new RepositoryConverter();

                    repositoryConverter.Convert(this.repository, destination_connection_string, progressIndicator, cancellationToken);

                    conversionResults.convertedCaseCount = repositoryConverter.GetConvertedCaseCount();
                    conversionResults.totalCaseCount = repositoryConverter.GetTotalCaseCount();

                    return conversionResults;
                }

                finally
                {
                    this.repository.OnWarning -= on_repository_warning;
                }
            });
        }

        /// <summary>
        /// Shows a modeless progress window, awaits the conversion and then reports the result. The
        /// progress window is hidden on both the success and the error path before any message
        /// appears.
        /// </summary>
        private async void ConvertCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "CSPro Data Files (*.csdb;*.dat)|*.csdb;*.dat|All Files (*.*)|*.*";

            if (dlg.ShowDialog() == true)
            {
                ProgressWindowViewModel viewModel = new ProgressWindowViewModel("Converting...");
                ProgressWindow progressWindow = new ProgressWindow
                {
                    DataContext = viewModel,
                    Owner = Application.Current.MainWindow
                };

                // Show rather than ShowDialog keeps the UI thread free, so the await below can
                // resume on it.
                progressWindow.Show();

                // run the conversion process
                try
                {
                    List<string> warnings = new List<string>();
                    ConversionResults conversionResults = await Convert(new ConnectionString(dlg.FileName), viewModel.ProgressPercent,
                        viewModel.CancellationToken, warnings);

                    // hide the progress window
                    progressWindow.Hide();

                    // report results or problems
                    if (conversionResults.totalCaseCount == -1)
                        System.Windows.MessageBox.Show("Conversion Cancelled", "CSPro Data Viewer");

                    else
                    {
                        var conversionCompleteViewModel = new ConversionCompleteViewModel();

                        var conversionCompleteDialog = new ConvertCompleteDialog();
                        conversionCompleteDialog.DataContext = conversionCompleteViewModel;
                        conversionCompleteDialog.Owner = Application.Current.MainWindow;

                        conversionCompleteViewModel.ConvertedCases = conversionResults.convertedCaseCount;
                        conversionCompleteViewModel.TotalCases = conversionResults.totalCaseCount;

                        // Cases that were counted but not converted are reported as duplicates;
                        // for example 100 total and 97 converted gives "Skipped 3 duplicate
                        // cases.", and 0 skipped leaves the message empty.
                        int skipped = conversionResults.totalCaseCount - conversionResults.convertedCaseCount;
                        conversionCompleteViewModel.SkipMessage = skipped == 0 ? "" : "Skipped " + skipped + " duplicate cases.";

                        conversionCompleteViewModel.Warnings = warnings.ToArray();

                        conversionCompleteDialog.ShowDialog();
                    }
                }

                catch (Exception exception)
                {
                    progressWindow.Hide();
                    System.Windows.MessageBox.Show(exception.Message, "Conversion Error");
                }

                // Focus returns to the main window once the progress window or dialogs are gone.
                Application.Current.MainWindow.Focus();
            }
        }

        private void TabulateFrequencies_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.OpenDataInCSProTool("CSFreq.exe");
        }

        private void ExportData_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.OpenDataInCSProTool("CSExport.exe");
        }

        /// <summary>
        /// Looks for the tool beside the running assembly and starts it with filenameToOpenInTools
        /// as its only argument. A missing exe is thrown and shown through the same message box as
        /// a start failure.
        /// </summary>
        private void OpenDataInCSProTool(string toolExeFilename)
        {
            try
            {
                toolExeFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), toolExeFilename);

                if (!File.Exists(toolExeFilename))
                    throw new Exception("The tool could not be located here: " + toolExeFilename);

                // The path is wrapped in quotes so a path with spaces stays one argument.
                var processInfo = new ProcessStartInfo(toolExeFilename, "\"" + filenameToOpenInTools + "\"");
                Process.Start(processInfo);
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(exception.Message);
            }
        }

        private void SearchCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                // The command parameter is expected to be the search TextBox; its text becomes the
                // filter and the list is rebuilt from it.
                TextBox tb = e.Parameter as TextBox;
                searchText = tb.Text;
                UpdateCaseList();
            }
        }

        private void SyncCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Sync is offered only for an open repository that reports itself syncable.
            e.CanExecute = FileOpen && repository != null && repository.Syncable;
        }

        /// <summary>
        /// Prefills the dialog from the last sync-history entry, using its DeviceId as the server
        /// and its direction, then syncs the open file. The finally reopens the file through
        /// OpenDataFile whether the sync succeeded, failed or threw. For a file that needs a
        /// separate dictionary, that reopen asks again whether to keep the last dictionary.
        /// </summary>
        private async void SyncCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var syncViewModel = new SyncViewModel();

            // default last synced server
            var syncHistory = repository.GetSyncHistory();

            if (syncHistory != null && syncHistory.Length > 0)
            {
                var lastSyncEntry = syncHistory[syncHistory.Length - 1];

                string serverUrl = lastSyncEntry.DeviceId;
                syncViewModel.Server = new SyncServerViewModel(serverUrl);
                syncViewModel.SelectedDirection = lastSyncEntry.Direction;
            }

            // show the sync dialog
            SyncDialog syncDialog = new SyncDialog();
            syncDialog.DataContext = syncViewModel;
            syncDialog.Owner = Application.Current.MainWindow;

            bool? dialogResult = syncDialog.ShowDialog();

            if (dialogResult != true)
                return;
            
            try
            {
                var success = await Sync(repository, syncViewModel.Server, false, repository.Dictionary.Name, syncViewModel.SelectedDirection,
                    connectionString);

                if (success)
                {
                    searchText = "";
                    UpdateCaseList();
                    UpdateWindowTitle();
                    UpdateFileSummary();
                }
            }

            finally
            {
                OpenDataFile(connectionString);
            }
        }

        /// <summary>
        /// Downloads into the path and dictionary chosen in the download dialog. The server is null
        /// and alreadyConnected is true, so SyncDataAsync skips its connect switch and never reads
        /// the server. The result is opened only on success.
        /// </summary>
        private async void DownloadCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var downloadViewModel = new DownloadViewModel(syncClient);

            DownloadDialog downloadDialog = new DownloadDialog();
            downloadDialog.DataContext = downloadViewModel;
            downloadDialog.Owner = Application.Current.MainWindow;

            bool? downloadDialogResult = downloadDialog.ShowDialog();

            if (downloadDialogResult == true)
            {
                var downloadConnectionString = new ConnectionString(downloadViewModel.FilePath);
                var success = await Sync(null, null, true, downloadViewModel.SelectedDictionaryName, SyncDirection.Download, downloadConnectionString);

                if (success)
                    OpenDataFile(downloadConnectionString);
            }
        }

        /// <summary>
        /// Wraps SyncDataAsync in a modeless progress window owned by this window; the finally
        /// hides it even when the sync throws.
        /// </summary>
        private async Task<bool> Sync(DataRepository repository, SyncServerViewModel server, bool alreadyConnected, string dictionaryName, SyncDirection direction,
            ConnectionString connection_string)
        {
            ProgressWindowViewModel viewModel = new ProgressWindowViewModel("Syncing...");
            ProgressWindow progressWindow = new ProgressWindow
            {
                DataContext = viewModel,
                Owner = this
            };

            progressWindow.Show();

            try
            {
                return await SyncDataAsync(repository, server, alreadyConnected, dictionaryName, direction, connection_string,
                    viewModel.ProgressPercent, viewModel.ProgressMessage, viewModel.CancellationToken);
            }

            finally
            {
                progressWindow.Hide();
            }
        }

        /// <summary>
        /// All of the work runs on a worker thread. The login, Dropbox and error callbacks use
        /// Dispatcher.Invoke, so the worker blocks until the user answers on the UI thread. The
        /// order is: connect (unless already connected), fetch the dictionary by name, open or
        /// create the file, sync, disconnect, close. Each failure after connecting disconnects and
        /// returns false.
        /// </summary>
        private Task<bool> SyncDataAsync(DataRepository repository, SyncServerViewModel server, bool alreadyConnected, string dictionaryName,
            SyncDirection direction, ConnectionString connection_string, IProgress<float> progressPercent,
            IProgress<string> progressMessage, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                // Returns null when the login dialog is cancelled; bShowError shows the error line
                // for a repeated attempt.
                OnShowLoginDialog on_show_login_dialog = delegate(bool bShowError)
                {
                    return this.Dispatcher.Invoke(delegate
                        {
                            LoginDialog loginDialog = new LoginDialog();
                            loginDialog.Owner = this;

                            if (bShowError)
                                loginDialog.ErrorTextBlock.Visibility = Visibility.Visible;
                            else
                                loginDialog.ErrorTextBlock.Visibility = Visibility.Collapsed;

                            bool? dialogResult = loginDialog.ShowDialog();
                            if (dialogResult != true)
                                return null;

                            return new CSPro.Sync.LoginInfo { username = loginDialog.Username.Text, password = loginDialog.Password.Password };
                            
                        }, DispatcherPriority.Input);
                };

                OnShowDropboxAuthDialog on_show_dropbox_auth_dialog = delegate(string clientId)
                {
                    return Application.Current.Dispatcher.Invoke(delegate
                        {
                            var dialog = new DropboxAuthDialog(clientId);
                            dialog.Owner = Application.Current.MainWindow;
                            bool? dialogResult = dialog.ShowDialog();

                            if (dialogResult != true)
                                return null;

                            return dialog.AccessToken;
                        }, DispatcherPriority.Input);
                };

                OnSyncError on_sync_error = delegate(string errorMessage)
                {
                    this.Dispatcher.Invoke(delegate
                    {
                        System.Windows.MessageBox.Show(errorMessage);
                    });
                };

                DataDictionary dictionary;

                // Connects by server type after trimming the URL; a type not listed leaves success
                // at 0, which returns false.
                if (!alreadyConnected)
                {
                    int success = 0;

                    switch (server.Type)
                    {
                        case CSPro.Util.SyncServerType.Web:
                            success = syncClient.connectWeb(server.Url.Trim(), on_show_login_dialog,
                                progressPercent, progressMessage, cancellationToken, on_sync_error);
                            break;
                        case CSPro.Util.SyncServerType.Dropbox:
                            success = syncClient.connectDropbox(on_show_dropbox_auth_dialog, progressPercent,
                                progressMessage, cancellationToken, on_sync_error);
                            break;
                        case CSPro.Util.SyncServerType.FTP:
                            success = syncClient.connectFtp(server.Url.Trim(), on_show_login_dialog, progressPercent,
                                progressMessage, cancellationToken, on_sync_error);
                            break;
                    }

                    if (success == 0)
                        return false;
                }

                // The dictionary comes from the server by name; null means it could not be
                // fetched, so the client disconnects.
                dictionary = syncClient.getDictionary(dictionaryName, progressPercent,
                    progressMessage, cancellationToken, on_sync_error);

                if (dictionary == null)
                {
                    syncClient.disconnect();
                    return false;
                }

                // This assigns the parameter, so the repository written to is a new object and not
                // the window's field; formattedValueCacher, though, is the window's field and is
                // replaced here.
                repository = new DataRepository();
                formattedValueCacher = new FormattedValueCacher();

                try
                {
                    // An existing file is first opened with no dictionary only to read the
                    // dictionary name it carries. It is closed, compared with the requested name,
                    // and reopened for writing with the server dictionary only if the names match.
                    if (File.Exists(connection_string.Filename))
                    {
                        repository.OpenForReading(null, connection_string);
                        string fileDictionaryName = repository.Dictionary.Name;
                        repository.Close();

                        if (fileDictionaryName != dictionaryName)
                        {
                            on_sync_error("The file " + Path.GetFileName(connection_string.Filename) + " uses dictionary " +
                                fileDictionaryName + ", not " + dictionaryName + ". Unable to sync to a file with a different dictionary.");
                            syncClient.disconnect();
                            return false;
                        }

                        repository.OpenForReadingAndWriting(dictionary, connection_string);
                    }

                    else
                        repository.CreateForReadingAndWriting(dictionary, connection_string);
                }

                catch (Exception exception)
                {
                    // Any failure opening or creating the file is reported through the error
                    // callback, and the sync is abandoned.
                    on_sync_error("Error opening file " + connection_string.Filename + " : " + exception.Message);
                    syncClient.disconnect();
                    return false;
                }

                int syncSuccess = syncClient.syncData(direction, repository, "",
                    progressPercent, progressMessage, cancellationToken, on_sync_error);

                // Disconnect runs once the sync attempt is made, whatever syncData returned.
                syncClient.disconnect();

                // The file is closed here; the caller reopens it for browsing.
                repository.Close();

                // syncData reports success as any nonzero value.
                return syncSuccess != 0;
            });
        }

        /// <summary>
        /// A new CaseViewModel is built only when an item was added; a pure deselection keeps the
        /// previous one, though the change is still announced.
        /// </summary>
        private void listBoxCases_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count >= 1)
            {
                using (new WaitCursor())
                    CaseViewModel = new CaseViewModel(repository, formattedValueCacher, e.AddedItems[0] as CaseKeyViewModel);
            }

            NotifyPropertyChanged("CaseViewModel");
        }

        private void listBoxCases_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            // force the list to scroll to the top when a new data source is bound
            var scrollViewer = GetVisualChild<ScrollViewer>(listBoxCases);
            // The first ScrollViewer found inside the list box is the one scrolled.
            scrollViewer.ScrollToTop();
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type T, or
        /// null when none exists.
        /// </summary>
        private T GetVisualChild<T>(DependencyObject parent) where T : Visual
        {
            T child = default(T);
            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < numVisuals; i++)
            {
                Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                    child = GetVisualChild<T>(v);

                if (child != null)
                    break;
            }

            return child;
        }

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, shown as a copy.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path that exists as a file is opened; directories fail
            // File.Exists and later paths are ignored.
            var filenames = e.Data.GetData(DataFormats.FileDrop) as String[];

            foreach (String filename in filenames)
            {
                if (System.IO.File.Exists(filename))
                {
                    OpenFile(filename);
                    break;
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Runs only after a successful PFF sync set executedPff.
            if (executedPff != null)
                executedPff.ExecuteOnExitPff();
        }

        /// <summary>
        /// Reopens the same repository object with the remembered dictionary and connection,
        /// rebuilds the list, title and summary, then reselects the shown case by its position in
        /// the repository.
        /// </summary>
        private void ViewRefresh_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            repository.OpenForReading(lastLoadedDictionary, connectionString);

            UpdateCaseList();
            UpdateWindowTitle();
            UpdateFileSummary();

            // reopen the current case
            if (CaseViewModel != null)
            {
                 // FirstOrDefault yields a default key whose key is null when no case has that
                 // position, which is taken to mean the case is gone.
                 var updatedCaseKey = repository.CasetainerKeys.FirstOrDefault(k => k.positionInRepository == CaseViewModel.PositionInRepository);

                 if (updatedCaseKey.key != null)
                    CaseViewModel = new CaseViewModel(repository, formattedValueCacher, new CaseKeyViewModel(updatedCaseKey));
                else
                    CaseViewModel = null;
            }

            else
                CaseViewModel = null;

            NotifyPropertyChanged("CaseViewModel");
        }

        private void ViewSortOrder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The toggles go through the property setters, so bindings and the case list update
            // with them.
            ViewSortOrder = !ViewSortOrder;
        }

        private void ViewCaseLabels_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ViewCaseLabels = !ViewCaseLabels;
        }

        private void ViewValueLabels_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ViewValueLabels = !ViewValueLabels;
        }

        private void ViewAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Each status assignment rebuilds the case list and the title count through the
            // ViewCaseStatus setter.
            ViewCaseStatus = CasetainerIterationCaseStatus.All;
        }

        private void ViewNotDeletedOnly_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ViewCaseStatus = CasetainerIterationCaseStatus.NotDeletedOnly;
        }

        private void ViewPartialsOnly_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ViewCaseStatus = CasetainerIterationCaseStatus.Partials;
        }

        private void ViewDuplicatesOnly_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ViewCaseStatus = CasetainerIterationCaseStatus.Duplicates;
        }
    }
}
