using System;
using System.Windows;

namespace Britetec {

    /// <summary>
    /// Base for software selection dialogs. It shows the main window's blurOverlay overlay while open and
    /// hides it when the dialog is confirmed, closed or disconnected.
    /// </summary>
    public abstract class AbstractSoftwareSelectionDialog : Window {

        /// <summary>
        /// Requires Application.Current to be App and its MainWindow to be a MainWindow; the
        /// overlay is shown as soon as the dialog is constructed, and hidden on every close.
        /// </summary>
        public AbstractSoftwareSelectionDialog() {
            ((Application.Current as App).MainWindow as MainWindow).blurOverlay.Visibility = Visibility.Visible;
            Closed += OnDialogClosed;
        }

        private static readonly DependencyProperty middlewareProxyProperty = DependencyProperty.Register("MiddlewareProxyProperty", typeof(Britetec.Controllers.MwProxy), typeof(AbstractSoftwareSelectionDialog));

        /// <summary>
        /// The dependency property of the middleware proxy used to control the device.
        /// </summary>
        public Britetec.Controllers.MwProxy MiddlewareProxy {
            get {
                return (Britetec.Controllers.MwProxy)GetValue(middlewareProxyProperty);
            }
            // Bindings and styles set the value through SetValue directly and skip this setter, so
            // OnReady is attached only when the property is assigned in code.
            set {
                Britetec.Controllers.MwProxy proxy = value;
                if (proxy != null) {
                    // Removing before adding keeps OnReady attached once when the same proxy is
                    // assigned again.
                    proxy.Ready -= OnReady;
                }
                SetValue(middlewareProxyProperty, value);
                if (proxy != null) {
                    proxy.Ready += this.OnReady;
                }
            }
        }

        /// <summary>
        /// Executes when the MwProxy send notifications.
        /// </summary>
        /// <param name="connected">Defines if the device is connected.</param>
        private void OnReady(bool connected) {
            // Only a disconnect closes the dialog; connected notifications are ignored.
            if (!connected) {
                ((Application.Current as App).MainWindow as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;
                Close();
            }
        }

        /// <summary>
        /// Executes when the window is closed.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        protected void OnDialogClosed(object sender, EventArgs e) {
            ((Application.Current as App).MainWindow as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;
            // Detaching keeps the proxy from calling Close on a closed dialog.
            if (MiddlewareProxy != null) {
                MiddlewareProxy.Ready -= this.OnReady;
            }
        }

        /// <summary>
        /// Executes when the apply button is clicked.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        protected void OnOkClicked(object sender, RoutedEventArgs e) {
            ((Application.Current as App).MainWindow as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;
            // WPF allows DialogResult only on a dialog opened with ShowDialog and throws
            // InvalidOperationException otherwise.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Defines if the selected software requires user confirmation before writing.
        /// </summary>
        public abstract bool NeedUserConfirmationBeforeWrite { get; }

        /// <summary>
        /// The software the user chose, in the form the write worker of this dialog takes.
        /// </summary>
        public abstract object GetSelectedValue();
    }
}
