/*
 * Loads the window's markup; the window has no code of its own.
 */
using System;
using System.Windows;

namespace DataViewer
{
    public partial class ConvertCompleteDialog : Window
    {
        public ConvertCompleteDialog()
        {
            InitializeComponent();
        }
    }
}
