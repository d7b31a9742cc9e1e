using System.Windows;

namespace DataViewer
{
    /// <summary>DataViewer.exe [datafile [dictionary]]</summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var mainWindow = new MainWindow();

            // the file is opened once the window has loaded, so that its prompts have an owner
            if (e.Args.Length > 0)
                mainWindow.Loaded += (sender, args) => mainWindow.OpenFile(e.Args[0], e.Args.Length > 1 ? e.Args[1] : null);

            mainWindow.Show();
        }
    }
}
