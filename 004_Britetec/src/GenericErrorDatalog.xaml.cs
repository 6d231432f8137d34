/*
 * Modal dialog shown when a datalog fails with a generic error. ShowDialog(proxy, owner) sets the
 * owner, which the blur code casts to MainWindow, and watches the proxy's Ready event; losing
 * readiness closes the dialog with a false result. Closing always removes the blur and, when a
 * proxy was given, marks it ready again and detaches the handler. The contact-support button logs
 * the vehicle and method, sends telemetry and a support request, and closes with a true result
 * whether or not the request succeeds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Models;
using Britetec.Tools;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for GenericErrorDatalog.xaml
    /// </summary>
    public sealed partial class GenericErrorDatalog : Window
    {
        #region Private members

        private MwProxy middlewareProxy;

        private ATProtocol protocol;
        private GenericDatalogException exception;

        #endregion Private members

        #region Private constant members

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion Private constant members

        #region Public constructors

        public GenericErrorDatalog(ATProtocol protocol, GenericDatalogException exception)
        {
            DataContext = this;

            this.protocol = protocol;
            this.exception = exception;
            // Closing is attached in the constructor, so the cleanup in OnClosing runs however the
            // dialog ends.
            InitializeComponent();

            // ReSharper disable once ExceptionNotDocumented
            Closing += OnClosing;
        }
        #endregion Public constructors

        #region Public methods

        public bool ShowDialog(MwProxy proxy, Window owner)
        {
            Owner = owner;
            middlewareProxy = proxy;

            // Without a proxy, no readiness tracking takes place and only the buttons close the
            // dialog.
            if (middlewareProxy is not null)
            {
                // ReSharper disable once ExceptionNotDocumented
                middlewareProxy.Ready += OnMiddlewareReady;
            }
            //Blur the main window content
            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Visible;

            // GetValueOrDefault turns a null DialogResult, as when the window is closed without a
            // button, into false.
            return ShowDialog().GetValueOrDefault();
        }
        #endregion Public methods

        #region Private methods

        private void OnMiddlewareReady(bool isReady)
        {
            // Only a loss of readiness reacts; a true notification leaves the dialog open.
            if (isReady is false)
            {
                DialogResult = false;
                Close();
            }
        }

        private void OnClosing(object sender, EventArgs e)
        {
            if (middlewareProxy is not null)
            {
                // Restores the proxy's ready flag when the dialog goes away, then detaches the
                // handler so the closed dialog no longer receives Ready notifications.
                middlewareProxy.IsReady = true;
                middlewareProxy.Ready -= OnMiddlewareReady;
            }

            //Remove content blurring
            (Owner as MainWindow).blurOverlay.Visibility = Visibility.Hidden;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        // ReSharper disable once AsyncVoidMethod
        private async void ContactSupportButton_Click(object sender, RoutedEventArgs e)
        {
            // Example: Name "Stage 1" with Subtitle "Diesel" gives "Stage 1 for Diesel"; a blank
            // or whitespace-only subtitle gives just "Stage 1".
            string method = protocol.Method.Subtitle.Trim().Length > 0 ? $"{protocol.Method.Name} for {protocol.Method.Subtitle}" : protocol.Method.Name;

            logger.Info($"A generic error was encountered during datalog, VIN specified {protocol.Brand.Name} {protocol.Model.Name} {protocol.Engine.Fullname}, Method: {method}, Serial Number: {middlewareProxy.DeviceId}");

            // Any failure of the telemetry call or the support request is logged, reported with a
            // second telemetry event and shown to the user; the finally block closes the dialog in
            // every case. The request marks the proxy busy, which must not close the dialog first.
            middlewareProxy.Ready -= OnMiddlewareReady;
            try
            {
                //Telemetry collection
                middlewareProxy.SendTelemetry(protocol, "GENERIC_ERROR_TRIGGERED_DURING_DATALOG", $"{method}{Environment.NewLine}{protocol}");

                // ConfigureAwait(true) resumes on the UI thread, which the catch and finally
                // blocks need when they set DialogResult and close the window; the request's
                // result is discarded.
                _ = await (Owner as MainWindow).SamProxy.TrySendSupportRequestAsync(String.Format("SERIAL_{0}", middlewareProxy.DeviceId), protocol, exception.Message, String.Empty).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"An error occurred attempted to contact the support team to advise of a generic error was encountered during datalog, VIN: {protocol.Brand.Name} {protocol.Model.Name} {protocol.Engine.Fullname}, Method: {method}, Serial Number: {middlewareProxy.DeviceId}");

                middlewareProxy.SendTelemetry(protocol, "GENERIC_ERROR_SUPPORT_REQUEST_FAILED", $"{method}{Environment.NewLine}{exception.Message}");
                _ = Tools.ATMessageBox.ShowError((Owner as MainWindow).Dispatcher, Properties.Resources.SupportRequestNotSent, MessageBoxButton.OK);
            }
            finally
            {
                // Reached on success and failure alike, so the dialog reports true even when the
                // support request was not sent.
                DialogResult = true;
                Close();
            }
        }

        private void CloseButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves only when the button becomes visible, so keyboard input goes to Close
            // once it can take focus.
            if ((Boolean)e.NewValue)
            {
                _ = Keyboard.Focus(CloseButton);
                _ = CloseButton.Focus();
            }
        }
        #endregion Private methods
    }
}
