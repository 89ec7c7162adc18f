using System;
using System.Windows;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// The progress window of loads and exports: a status line, a progress bar, a log and a Cancel
    /// button.
    /// </summary>
    public partial class ExportProgressWindow : Window
    {
        /// <summary>Raised when the Cancel button is pressed.</summary>
        public event EventHandler CancelRequested;

        /// <summary>True once Cancel has been pressed, until the next Reset.</summary>
        public bool IsCancelled { get; private set; }

        public ExportProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>Starts a new job: no progress, an empty log, not cancelled, and message as the status.</summary>
        public void Reset(string message)
        {
            IsCancelled = false;
            pbProgress.Value = 0;
            txtLog.Clear();
            UpdateStatus(message);
        }

        /// <summary>Shows the done part of the job as a fraction, 0 to 1 (1 is 100 %).</summary>
        public void SetProgress(double fraction)
        {
            pbProgress.Value = fraction;
        }

        public void UpdateStatus(string status)
        {
            txtStatus.Text = status;
        }

        public void AppendLog(string line)
        {
            txtLog.AppendText(line + Environment.NewLine);
            txtLog.ScrollToEnd();
        }

        /// <summary>Shows in the status line what the job is busy with.</summary>
        public void SetBusy(string message)
        {
            UpdateStatus(message);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = true;
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
