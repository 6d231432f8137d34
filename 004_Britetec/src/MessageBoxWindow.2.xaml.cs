/*
 * A modal message box whose Result starts as Cancel and is set to OK or Cancel by its buttons, so
 * closing it any other way, including through Dispose, reports Cancel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Britetec.Properties;
using Britetec.Tools;
using NLog;

namespace Britetec
{
    public sealed partial class MessageBoxWindow : Window, IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static readonly int ButtonDelayMs = 3000;

        public MessageBoxResult Result { get; set; }

        public MessageBoxWindow()
        {
            InitializeComponent();
            Result = MessageBoxResult.Cancel;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }

        public void Dispose()
        {
            Close();
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard failures are caught and dropped, so copying never raises an error to
                // the user.
                Clipboard.SetText(MessageText.Text);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
            }
        }

        /// <summary>
        /// Ignored in operator mode. Otherwise OK and Accept are disabled and re-enabled after
        /// ButtonDelayMs (3000 ms), with Accept then taking focus. The ! assumes the application's
        /// main window is a MainWindow.
        /// </summary>
        public void AcceptClickCallBack(object sender, RoutedEventArgs e)
        {
            if (((Application.Current as App)?.MainWindow as MainWindow)!.IsOperatorMode)
            {
                log.Info("AcceptClickCallBack: operator mode doesn't allow to do it");
                return;
            }
            OkButton.IsEnabled = false;
            AcceptButton.IsEnabled = false;
            new Task(EnableButtonsAfterDelay).Start();
        }

        private async void EnableButtonsAfterDelay()
        {
            // The code after the delay runs off the UI thread, so the button updates are sent
            // through Dispatcher.Invoke.
            await Task.Delay(ButtonDelayMs);
            Dispatcher.Invoke(EnableButtons);
        }

        private void EnableButtons()
        {
            OkButton.IsEnabled = true;
            AcceptButton.IsEnabled = true;
            AcceptButton.Focus();
            Keyboard.Focus(AcceptButton);
        }
    }
}
