/*
 * Shows a progress view model's state; the Cancel button cancels that view model's token.
 */
using System;
using System.Windows;

namespace DataViewer
{
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ((ProgressWindowViewModel)DataContext).Cancel();
        }
    }
}
