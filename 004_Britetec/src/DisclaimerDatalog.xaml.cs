using System;
using System.Windows;
using System.Windows.Input;
using Britetec.Controllers;

namespace Britetec
{
    /// <summary>Interaction logic for DisclaimerDatalog.xaml.</summary>
    public partial class DisclaimerDatalog : Window
    {
        /// <summary>A <see cref="MwProxy"/> for this <see cref="DisclaimerDatalog"/> to determine when the operation is ready to start.</summary>
        private MwProxy mwProxy;

        // --------------------------------------------------------- Constructors -------------------------------------------------

        /// <summary>Initializes a new instance of the <see cref="DisclaimerDatalog"/> class.</summary>
        public DisclaimerDatalog()
        {
            // Set before InitializeComponent so any binding in the markup resolves against this
            // window.
            DataContext = this;
            InitializeComponent();
            Closing += User_Closing;
        }

        /// <summary>x.</summary>
        /// <param name="mwProxy">x.</param>
        /// <param name="parent">x.</param>
        /// <returns>x.</returns>
        public bool ShowWindow(MwProxy mwProxy, Window parent)
        {
            // The owner must be a MainWindow; the cast used to reach the overlay (blurOverlay) throws
            // otherwise.
            Owner = parent;
            this.mwProxy = mwProxy;

            if (this.mwProxy != null)
            {
                // Subscribed before ShowDialog, which blocks until the window closes; a not-ready
                // signal in the meantime closes it with a false result.
                this.mwProxy.Ready += Proxy_Ready;
            }
            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Visible;
            // A null dialog result counts as false.
            return ShowDialog().GetValueOrDefault();
        }

        /// <summary>x.</summary>
        /// <param name="isReady">x.</param>
        private void Proxy_Ready(bool isReady)
        {
            if (!isReady)
            {
                DialogResult = false;
                Close();
            }
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void User_Closing(object sender, EventArgs e)
        {
            if (mwProxy != null)
            {
                // Every close, confirmed or not, marks the proxy ready and drops the handler so
                // later Ready events no longer reach this window; it also hides the repaint layer
                // and refreshes the ECU summary.
                mwProxy.IsReady = true;
                mwProxy.Ready -= Proxy_Ready;
            }
            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Collapsed;
            (Application.Current.MainWindow as MainWindow).Activate();
        }

        // ------------------------------------------------- Event Listeners ---------------------------------------------------

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void BT_Yes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void Bt_No_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Both calls are needed to give the Yes button keyboard and logical focus each
                // time it becomes visible.
                Keyboard.Focus(Bt_Yes);
                Bt_Yes.Focus();
            }
        }
    }
}
