using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Britetec.Controllers;

namespace Britetec
{
    /// <summary>Interaction logic for DisclaimerWindow.xaml.</summary>
    public partial class DisclaimerWindow : Window
    {
        /// <summary>A <see cref="MwProxy"/> for this <see cref="DisclaimerWindow"/> to determine when the operation is ready to start.</summary>
        private MwProxy mwProxy;

        // --------------------------------------------------- Dependency Properties --------------------------------------------------

        /// <summary>Wheter the user has a backup of his current ECU's.</summary>
        private static readonly DependencyProperty HaveECUBackupProperty = DependencyProperty.Register("HaveECUBackup", typeof(bool), typeof(DisclaimerWindow));
        /// <summary>
        /// Both flags start false and change only through the checkbox handlers below.
        /// </summary>
        private static readonly DependencyProperty TermsOfUseAgreedProperty = DependencyProperty.Register("TermsOfUseAgreed", typeof(bool), typeof(DisclaimerWindow));

        /// <summary>Wheter the user has a backup of his current ECU's.</summary>
        public bool HaveECUBackup
        {
            get => (bool)GetValue(HaveECUBackupProperty);
            set => SetValue(HaveECUBackupProperty, value);
        }

        /// <summary>Wheter the user accepted the software agreement.</summary>
        public bool TermsOfUseAgreed
        {
            get => (bool)GetValue(TermsOfUseAgreedProperty);
            set => SetValue(TermsOfUseAgreedProperty, value);
        }

        // --------------------------------------------------------- Constructors -------------------------------------------------

        /// <summary>Initializes a new instance of the <see cref="DisclaimerWindow"/> class.</summary>
        public DisclaimerWindow()
        {
            DataContext = this;
            InitializeComponent();
            KeyDown += User_KeyDown;
            Closing += User_Closing;
        }

        // ------------------------------------------------- Event Listeners ---------------------------------------------------

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void User_KeyDown(object sender, KeyEventArgs e)
        {
            // Check if the key being sended is Esc.
            if (e.Key == Key.Escape)
            {
                // Esc counts as a refusal, so ShowDisclaimerWindow returns false.
                DialogResult = false;
                Close();
            }
        }

        /// <summary>x.</summary>
        /// <param name="mwProxy">x.</param>
        /// <param name="parent">x.</param>
        /// <param name="focused">x.</param>
        /// <param name="unfocused">x.</param>
        /// <returns>x.</returns>
        public bool ShowDisclaimerWindow(MwProxy mwProxy, Window parent, in UIElement focused, ref UIElement unfocused)
        {
            // Preconditions: both elements non-null and not equal; otherwise the call throws
            // before anything is shown or subscribed.
            if (focused == null)
            {
                throw new ArgumentNullException(nameof(focused));
            }

            if (unfocused == null)
            {
                throw new ArgumentNullException(nameof(unfocused));
            }

            if (focused.Equals(unfocused))
            {
                throw new ArgumentException("Focused element cannot be the same as the unfocused one.");
            }

            // The owner must be a MainWindow; the cast used to reach its overlay throws
            // otherwise.
            Owner = parent;
            this.mwProxy = mwProxy;

            if (this.mwProxy != null)
            {
                // Subscribed before the modal loop starts so a not-ready signal can close the
                // window while it is shown.
                this.mwProxy.Ready += Proxy_Ready;
            }
            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Visible;

            // Start with the 'No' button focused.
            Keyboard.Focus(Bt_No);
            // Starting on No means a key that activates the focused button refuses rather than
            // accepts.
            Bt_No.Focus();

            // Blocks until the window closes.
            bool? result = ShowDialog();

            // A missing result is treated like No, since Proxy_Ready and the title-bar close do
            // not set DialogResult. On refusal the caller's unfocused variable is set to the
            // focused element; on acceptance it is left unchanged.
            if (!result.HasValue || !result.Value)
            {
                unfocused = focused;
                return false;
            }
            return true;
        }

        /// <summary>x.</summary>
        /// <param name="isReady">x.</param>
        private void Proxy_Ready(bool isReady)
        {
            if (!isReady)
            {
                // Closes without setting a dialog result; ShowDisclaimerWindow then returns false.
                Close();
            }
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void User_Closing(object sender, System.EventArgs e)
        {
            if (mwProxy != null)
            {
                // Runs on every close, including refusals and Esc: marks the proxy ready, drops
                // the handler, hides the repaint layer and refreshes the ECU summary.
                mwProxy.IsReady = true;
                mwProxy.Ready -= Proxy_Ready;
            }
            ((MainWindow)Owner).blurOverlay.Visibility = Visibility.Collapsed;
            (Application.Current.MainWindow as MainWindow).Activate();
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void BT_TruthYes_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void BT_TruthNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void BT_TruthYes_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus follows the Yes button's enabled state: enabling moves it to Yes, disabling
            // sends it back to No.
            if ((bool)e.NewValue)
            {
                Keyboard.Focus(BT_TruthYes);
                BT_TruthYes.Focus();
            }
            else
            {
                Keyboard.Focus(Bt_No);
                Bt_No.Focus();
            }
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void Cb_EULA_Checked(object sender, RoutedEventArgs e)
        {
            TermsOfUseAgreed = true;
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void Cb_EULA_Unchecked(object sender, RoutedEventArgs e)
        {
            TermsOfUseAgreed = false;
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void Cb_ECUBackup_Checked(object sender, RoutedEventArgs e)
        {
            HaveECUBackup = true;
        }

        /// <summary>x.</summary>
        /// <param name="sender">x.</param>
        /// <param name="e">x.</param>
        private void Cb_ECUBackup_Unchecked(object sender, RoutedEventArgs e)
        {
            HaveECUBackup = false;
        }
    }
}
