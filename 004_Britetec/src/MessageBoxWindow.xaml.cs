/*
 * A modal message box window whose Result starts as Cancel and becomes OK or Cancel through its
 * buttons, so closing it any other way reports Cancel. Its buttons can be disabled for
 * ButtonUnlockDelay milliseconds and are then re-enabled on the UI thread with focus on Cancel.
 * Dispose only closes the window.
 */
using Keyboard = System.Windows.Input.Keyboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Timer = System.Timers.Timer;
using WindowStyle = System.Windows.WindowStyle;

namespace Britetec
{
    public sealed partial class MessageBoxWindow : Window, IDisposable
    {
        public MessageBoxWindow()
        {
            this.InitializeComponent();
            this.Result = MessageBoxResult.Cancel;
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 3000 milliseconds, so the buttons stay locked for three seconds.
        /// </summary>
        public static readonly int ButtonUnlockDelay = 3000;
        private MessageBoxResult result;
        public MessageBoxResult Result
        {
            get { return this.result; }
            set { this.result = value; }
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.OK;
            this.Close();
        }
        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            this.Result = MessageBoxResult.Cancel;
            this.Close();
        }

        public void Dispose()
        {
            this.Close();
        }
        private void CopyToClipboard(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are swallowed, so copying never raises out of the click handler.
            try
            {
                Clipboard.SetText(this.MessageTextBlock.Text);
            }
            catch (Exception ex)
            {
                _ = ex.Message;
            }
        }

        public void DisableButtonsTemporarily(object? sender, RoutedEventArgs e)
        {
            // Nothing is disabled when the application's main window is not a MainWindow. In
            // operator mode the lock is skipped and only logged.
            if ((Application.Current as App)!.MainWindow is MainWindow mainWindow)
            {
                if (mainWindow.IsOperatorMode)
                {
                    MessageBoxWindow.logger.Info(Strings.key2083);
                    return;
                }
                this.OkButton.IsEnabled = false;
                this.CancelButton.IsEnabled = false;
                Task.Run(async () =>
                {
                    await Task.Delay(MessageBoxWindow.ButtonUnlockDelay);
                    // The delay runs on a thread-pool thread, so re-enabling is marshalled back
                    // through the Dispatcher before the buttons are touched.
                    this.Dispatcher.Invoke(new Action(this.EnableButtons));
                });
            }
        }

        private void EnableButtons()
        {
            this.OkButton.IsEnabled = true;
            this.CancelButton.IsEnabled = true;
            this.CancelButton.Focus();
            Keyboard.Focus(this.CancelButton);
        }
    }
}
