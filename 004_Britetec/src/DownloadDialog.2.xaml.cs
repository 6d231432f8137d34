/*
 * Downloads one file from a URI to a local path with WebClient and shows the transfer speed and
 * percentage while it runs. The constructor starts the asynchronous download, and the progress and
 * completion handlers update the window from WebClient events. A stopwatch times the transfer for
 * the speed figure and also tells OnClosing whether a download is still running, so closing in
 * mid-download first asks for confirmation and then cancels. Two flags separate a close the user
 * starts from the close that completion itself triggers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows;
using Britetec.Tools;
using NLog;

namespace Britetec
{
    /// <summary>
    /// Logique d'interaction pour DownloadDialog.xaml
    /// </summary>
    public sealed partial class DownloadDialog : Window
    {
        #region Private Members

        private static Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Kept so OnClosing can cancel the download and remove its handlers.
        /// </summary>
        private WebClient _wc;
        /// <summary>
        /// Runs from the start of the download and is reset on completion, on a failure to start
        /// and on a confirmed cancel.
        /// </summary>
        private Stopwatch _sw = new Stopwatch();
        private bool _cancelledLocal;
        /// <summary>
        /// Set at the start of every close; the completion handler closes the window itself only
        /// while this is false.
        /// </summary>
        private bool _cancelledGlobal;
        private string _name = string.Empty;

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="name">The name of the download</param>
        /// <param name="owner">The owner of the window</param>
        /// <param name="uri">The URI we download from</param>
        /// <param name="outputPath">The local path to write the download</param>
        public DownloadDialog(Window owner, Uri uri, string outputPath, string name = null)
        {
            InitializeComponent();

            Owner = owner;
            _name = name;
            (Owner as MainWindow).whiteOverlay.Visibility = Visibility.Visible;

            using (WebClient webClient = _wc = new WebClient())
            {
                webClient.DownloadFileCompleted += DownloadFileCompletedHandler;
                webClient.DownloadProgressChanged += ProgressChangedHandler;

                //Resetting the status
                _cancelledLocal = false;

                // Started just before the download begins, so the speed shown by
                // ProgressChangedHandler is measured from this point.
                _sw.Start();
                try
                {
                    webClient.DownloadFileAsync(uri, outputPath);
                }
                catch (Exception ex)
                {
                    _sw.Reset();
                    ATMessageBox.Error(this, string.Format(Global.Other.CannotDownload, _name, ex.Message));
                }
            }
        }
        
        #endregion Constructors

        /// <summary>
        /// True only when the progress bar has reached exactly 100.
        /// </summary>
        public bool DownloadFinished => downloadProgressBar.Value == 100;

        #region Event handlers

        private void DownloadFileCompletedHandler(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ATMessageBox.Error(this, string.Format(Global.Other.CannotDownload, _name, e.Error.Message));
            }
            // Reset before Close so that OnClosing sees no running download and closes without
            // asking.
            _sw.Reset();

            // Not closed by the user
            if (!_cancelledGlobal)
            {
                Close();
            }
        }

        private void ProgressChangedHandler(object sender, DownloadProgressChangedEventArgs e)
        {
            if (!_cancelledLocal)
            {
                // Speed in kilobytes per second: 2,048,000 bytes after 4 seconds gives 2000 / 4 =
                // 500.00.
                downloadStatus.Content = string.Format(Properties.Resources.DownloadingAt, (e.BytesReceived / 1024d / _sw.Elapsed.TotalSeconds).ToString("0.00"));
            }
            else
            {
                downloadStatus.Content = Properties.Resources.Cancelled;
            }
            // Example: 512 of 2048 bytes received gives 51200 / 2048 = 25.
            int percentage = (int)Convert.ToDouble(e.BytesReceived * 100.0 / e.TotalBytesToReceive);
            downloadProgressBar.Value = percentage;
        }

        private void OnCancelStatus(object sender, RoutedEventArgs e)
        {
            (Owner as MainWindow).whiteOverlay.Visibility = Visibility.Collapsed;
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            _cancelledGlobal = true;

            // Confirmation is asked only while the stopwatch runs and the bar is below 100.
            if (_sw.IsRunning && !DownloadFinished)
            {
                if (ATMessageBox.Show(
                    this, Properties.Resources.AreYouSureToStopDownload, Properties.Resources.CancelDownload,
                    MessageBoxButton.YesNo, false) == MessageBoxResult.Yes)
                {
                    // Handlers are removed so that the cancelled download's completion neither
                    // closes nor updates this window.
                    _wc.CancelAsync();
                    _sw.Reset();
                    _wc.DownloadFileCompleted -= DownloadFileCompletedHandler;
                    _wc.DownloadProgressChanged -= ProgressChangedHandler;
                    downloadStatus.Content = Properties.Resources.CancellingDownload;
                    _cancelledLocal = true;
                }
                else
                {
                    // The window stays open, and the flag is cleared so a later completion can
                    // still close it.
                    e.Cancel = true;
                    _cancelledGlobal = false;
                    (Owner as MainWindow).whiteOverlay.Visibility = Visibility.Collapsed;
                }
            }

            if (_cancelledGlobal)
            {
                (Owner as MainWindow).whiteOverlay.Visibility = Visibility.Collapsed;
            }
        }

        #endregion Event handlers
    }
}
