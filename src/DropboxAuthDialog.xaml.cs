/*
 * Asks for a Dropbox access token and names the client ID in the prompt. AccessToken reads the
 * text box as typed, and OK closes the dialog with a true result.
 */
using System;
using System.Windows;

namespace DataViewer
{
    public partial class DropboxAuthDialog : Window
    {
        /// <summary>Stand-in for the Dropbox sign-in page: asks for the access token itself.</summary>
        public DropboxAuthDialog(String clientId)
        {
            InitializeComponent();
            promptTextBlock.Text = "Sign in to Dropbox for the app " + clientId + " and enter the access token:";
        }

        public String AccessToken
        {
            get { return accessTokenTextBox.Text; }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
