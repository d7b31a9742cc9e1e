/*
 * Carries a long task's title, percent and message to a bound window, and carries the cancel
 * request back to the task. The worker reports through ProgressPercent and ProgressMessage, whose
 * handlers store each value and raise PropertyChanged. The worker also checks or passes on
 * CancellationToken, which Cancel sets.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace DataViewer
{
    /// <summary>
    /// Progress reported from a worker thread reaches the thread that created the view model.
    /// </summary>
    public class ProgressWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// There is one source per view model: after Cancel the token stays cancelled, so a new
        /// task needs a new view model.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public event PropertyChangedEventHandler PropertyChanged;

        public ProgressWindowViewModel(String title)
        {
            Title = title;
            ProgressPercent = new Progress<float>(percent => { Percent = percent; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Percent")); });
            ProgressMessage = new Progress<String>(message => { Message = message; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Message")); });
        }

        public String Title { get; private set; }
        public float Percent { get; private set; }
        public String Message { get; private set; }
        public IProgress<float> ProgressPercent { get; private set; }
        public IProgress<String> ProgressMessage { get; private set; }

        public CancellationToken CancellationToken
        {
            get { return cancellationTokenSource.Token; }
        }

        public void Cancel()
        {
            cancellationTokenSource.Cancel();
        }
    }
}
