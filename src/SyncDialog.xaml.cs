/*
 * A sync prompt that has no logic beyond closing with a true result on OK.
 */
using System;
using System.Windows;

namespace DataViewer
{
    public partial class SyncDialog : Window
    {
        public SyncDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
