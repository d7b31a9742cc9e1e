/*
 * Handles the download dialog by driving the view model held as DataContext. It passes Connect a
 * login prompt, a Dropbox token prompt and a message box for errors. It lets the user pick a .csdb
 * path, and OK closes the dialog with a true result only when a dictionary and a path are both
 * chosen.
 */
using System;
using System.Windows;
using CSPro.Sync;

namespace DataViewer
{
    public partial class DownloadDialog : Window
    {
        public DownloadDialog()
        {
            InitializeComponent();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            ((DownloadViewModel)DataContext).Connect(showError =>
            {
                var loginDialog = new LoginDialog { Owner = this };
                // showError comes from the sync client and decides whether the prompt's error text
                // is visible.
                loginDialog.ErrorTextBlock.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;
                // Cancelling the prompt gives null instead of a login.
                return loginDialog.ShowDialog() == true ? new LoginInfo { username = loginDialog.Username.Text, password = loginDialog.Password.Password } : null;
            },
            clientId =>
            {
                var dialog = new DropboxAuthDialog(clientId) { Owner = this };
                return dialog.ShowDialog() == true ? dialog.AccessToken : null;
            },
            message => MessageBox.Show(message));
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "Data Files (*.csdb)|*.csdb";
            // No overwrite prompt is shown, so an existing file can be chosen without a warning.
            saveFileDialog.OverwritePrompt = false;

            if (saveFileDialog.ShowDialog() == true)
                ((DownloadViewModel)DataContext).FilePath = saveFileDialog.FileName;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Without a dictionary and a path the dialog stays open.
            if (((DownloadViewModel)DataContext).CanDownload)
                DialogResult = true;
        }
    }
}
