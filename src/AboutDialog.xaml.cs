/*
 * Shows the about window and fills its version text with the version number of the running
 * assembly.
 */
using System;
using System.Windows;
using System.Reflection;

namespace DataViewer
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            versionTextBlock.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
