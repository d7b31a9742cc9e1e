/*
 * A login prompt whose OK closes it with a true result; callers read its fields directly.
 */
using System;
using System.Windows;

namespace DataViewer
{
    public partial class LoginDialog : Window
    {
        public LoginDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
