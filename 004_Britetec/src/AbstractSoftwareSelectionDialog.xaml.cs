/*
 * Base modal dialog that shows the main window's activationRequiredGrid while it is open and hides
 * it again on close, on a routed ready event, or when the proxy reports not ready. The
 * MiddlewareProxy property moves the Ready subscription from the old proxy to the new one each
 * time it is set in code.
 */
using System;
using System.Windows;
using Britetec.Controllers;
using NLog;

namespace Britetec
{
    public abstract class AbstractSoftwareSelectionDialog : Window
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly DependencyProperty MwProperty = DependencyProperty.Register("MiddlewareProxy", typeof(MwProxy), typeof(AbstractSoftwareSelectionDialog));

        public MwProxy MiddlewareProxy
        {
            get { return (MwProxy)GetValue(MwProperty); }
            // Unsubscribing the old proxy before storing the new one keeps only one proxy
            // attached. A binding or a direct SetValue skips this setter, so no subscription is
            // made that way.
            set { MwProxy oldMw = MiddlewareProxy; if (null != oldMw) { oldMw.Ready -= OnMiddlewareProxyReady; } SetValue(MwProperty, value); MwProxy newMw = value; if (null != newMw) { newMw.Ready += OnMiddlewareProxyReady; } }
        }

        public abstract bool NeedUserConfirmationBeforeWrite { get; }

        public AbstractSoftwareSelectionDialog()
        {
            ((MainWindow)((App)Application.Current).MainWindow).activationRequiredGrid.Visibility = Visibility.Visible;
        }

        protected void OnDialogClosed(object sender, EventArgs e)
        {
            ((MainWindow)((App)Application.Current).MainWindow).activationRequiredGrid.Visibility = Visibility.Collapsed;
            if (null != MiddlewareProxy)
            {
                MiddlewareProxy.Ready -= OnMiddlewareProxyReady;
            }
        }

        /// <summary>
        /// DialogResult can only be set on a window shown with ShowDialog; on a modeless window
        /// this throws InvalidOperationException.
        /// </summary>
        protected void OnMiddlewareProxyReady(object sender, RoutedEventArgs e)
        {
            ((MainWindow)((App)Application.Current).MainWindow).activationRequiredGrid.Visibility = Visibility.Collapsed;
            DialogResult = true;
            Close();
        }

        private void OnMiddlewareProxyReady(bool ready)
        {
            // A true value is ignored; false closes without setting DialogResult, so ShowDialog
            // returns false.
            if (!ready)
            {
                ((MainWindow)((App)Application.Current).MainWindow).activationRequiredGrid.Visibility = Visibility.Collapsed;
                Close();
            }
        }

        public abstract object GetSelection();
    }
}
