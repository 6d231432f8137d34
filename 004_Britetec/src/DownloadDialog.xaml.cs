using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows;
using NLog;
using Britetec.Tools;
using Britetec.Properties;

namespace Britetec
{
    /// <summary>A dialog window showing the progress of the download given by an url.</summary>
    public partial class DownloadDialog : Window
    {
        /// <summary>Used to keep track of the elapsed time of a download.</summary>
        private readonly Stopwatch stopwatch = new Stopwatch();

        /// <summary>A logger for this <see cref="DownloadDialog"/>.</summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>x.</summary>
        private string name = string.Empty;

        /// <summary>x.</summary>
        private WebClient client;

        /// <summary>x.</summary>
        private bool cancelling;

        /// <summary>x.</summary>
        private bool isClosing;

        /// <summary>Initializes a new instance of the <see cref="DownloadDialog"/> class.</summary>
        /// <param name="parent">x.</param>
        /// <param name="uri">x.</param>
        /// <param name="path">x.</param>
        /// <param name="fileName">x.</param>
        public DownloadDialog(Window parent, Uri uri, string path, string fileName = null)
        {
            InitializeComponent();

            // Setup the dialog.
            Owner = parent;
            // May be null when no file name is given; it is used only in error messages.
            name = fileName;
            // Toggle the repaint layer.
            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Visible;

            // Start the webClient.
            using (client = new WebClient())
            {
                // Handlers are attached before the download starts so no event is missed. Started
                // on the UI thread, WebClient raises them there, which lets them touch controls
                // directly.
                client.DownloadFileCompleted += CompletedAssests;
                client.DownloadProgressChanged += Update;
                cancelling = false;
                // Start the timer.
                stopwatch.Start();

                // The running stopwatch gives the speed its elapsed time and, in the Closing
                // handler, marks the download as still in progress.
                try
                {
                    // Trigger the download.
                    client.DownloadFileAsync(uri, path);
                }
                catch (Exception exc)
                {
                    // Stopping the stopwatch lets a later close go through without the cancel
                    // prompt.
                    stopwatch.Reset();
                    ATMessageBox.Show(this, string.Format(Properties.Resources.ExceptionFileDidNotDownload, name, exc.Message), MessageBoxButton.OK);
                }
            }
        }

        /// <summary>Gets a value indicating whether the download was successful.</summary>
        /// <value>A value indicating whether the download was successful.</value>
        public bool DownloadFinished => BPB_UpdateProgress.Value == 100;

        // ------------------------------------------------- Private Methods ---------------------------------------------------

        /// <summary>Updates the dialog to notify the user of what happened.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void CompletedAssests(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ATMessageBox.Show(this, string.Format(Properties.Resources.ExceptionFileDidNotDownload, name, e.Error.Message), MessageBoxButton.OK);
            }
            // Reset ends the in-progress state whether the download succeeded or failed.
            stopwatch.Reset();

            // Skipped when the window is already closing, so Close is not re-entered from the
            // Closing handler.
            if (!isClosing)
            {
                Close();
            }
        }

        /// <summary>Updates the dialog elements with each every update received.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void Update(object sender, DownloadProgressChangedEventArgs e)
        {
            // Progress is received × 100 / total, truncated: 512,000 of 2,048,000 bytes gives 25.
            // DownloadFinished needs exactly 100, which truncation reaches only once every byte is
            // in.
            if (!cancelling)
            {
                // Speed in KB/s: 2,048,000 bytes after 4 s gives 2048000 / 1024 / 4 = 500.00.
                Lb_Info.Content = string.Format(Properties.Resources.DownloadingAt, (e.BytesReceived / 1024d / stopwatch.Elapsed.TotalSeconds).ToString("0.00"));
            }
            else
            {
                Lb_Info.Content = Properties.Resources.Cancelled;
            }

            // Calculate percentage.
            int value = (int)Convert.ToDouble(e.BytesReceived * 100d / e.TotalBytesToReceive);

            // Show progress bar value.
            BPB_UpdateProgress.Value = value;
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Collapsed;
            Close();
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void DownloadWindow_Closing(object sender, CancelEventArgs e)
        {
            // Set first so CompletedAssests does not call Close while this handler runs.
            isClosing = true;

            // Check if the download file is still running.
            if (stopwatch.IsRunning && !DownloadFinished)
            {
               
                // Only asked while the stopwatch runs and progress is below 100; after completion,
                // failure or a start error the window closes straight away.
                if (ATMessageBox.Show(this, Properties.Resources.AreYouSureToStopDownload, Properties.Resources.CancelDownload, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    client.CancelAsync();
                    stopwatch.Reset();
                    // Removed so the cancelled completion neither shows an error nor closes the
                    // window again.
                    client.DownloadFileCompleted -= CompletedAssests;
                    client.DownloadProgressChanged -= Update;
                    Lb_Info.Content = Properties.Resources.CancellingDownload;
                    cancelling = true;
                }
                else
                {
                    // Declining keeps the window open; isClosing is cleared so completion can
                    // close it, and the repaint layer stays shown.
                    e.Cancel = true;
                    isClosing = false;
                    ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Visible;
                }
            }

            // Toggle the repaint layer.
            if (isClosing)
            {
                ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }
}
