/*
 * Modal disclaimer window in which the user answers whether they agree to the terms of use and
 * whether they have an ECU backup. The agree and disagree handlers store the two answers in
 * dependency properties; the window is its own data context, so the XAML can bind to them.
 * ShowDisclaimerDialog hooks the proxy's Ready event, shows the main window's overlay and blocks
 * on ShowDialog. For any result other than true, it hands the caller back its old focus target
 * through the ref parameter. OnClosing removes the hook and hides the overlay.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Britetec.Controllers;
using Britetec.Hardware;

namespace Britetec
{
    /// <summary>
    /// Logique d'interaction pour DisclaimerWindow.xaml
    /// </summary>
    public sealed partial class DisclaimerWindow : Window
    {
        #region Properties

        /// <summary>
        /// Set to true by OnAgreeBackupECU and to false by OnDisagreeBackupECU.
        /// </summary>
        private static readonly DependencyProperty HaveECUBackupProperty = DependencyProperty.Register(
            nameof(HaveECUBackup), typeof(bool), typeof(DisclaimerWindow));

        public bool HaveECUBackup
        {
            get { return (bool)GetValue(HaveECUBackupProperty); }
            set { SetValue(HaveECUBackupProperty, value); }
        }

        /// <summary>
        /// Set to true by OnAgreeTermsOfUse and to false by OnDisagreeTermsOfUse.
        /// </summary>
        private static readonly DependencyProperty TermsOfUseAgreedProperty = DependencyProperty.Register(
            nameof(TermsOfUseAgreed), typeof(bool), typeof(DisclaimerWindow));

        public bool TermsOfUseAgreed
        {
            get { return (bool)GetValue(TermsOfUseAgreedProperty); }
            set { SetValue(TermsOfUseAgreedProperty, value); }
        }

        #endregion Properties

        #region Private Members

        private MwProxy _mwProxy;

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public DisclaimerWindow()
        {
            DataContext = this;
            InitializeComponent();

            KeyDown += OnKeyDown;
            Closing += OnClosing;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape counts as a refusal: the dialog closes with a false result.
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Specify what old button is ready to be focused after closing the window
        /// </summary>
        public bool ShowDisclaimerDialog(MwProxy mwProxy, Window owner, in UIElement oldButtonFocused,
            ref UIElement newButtonFocused)
        {
            // Both focus targets must be given and must be different elements, or an exception is
            // thrown before the dialog is shown.
            if (oldButtonFocused == null)
            {
                throw new ArgumentNullException(nameof(oldButtonFocused));
            }

            if (newButtonFocused == null)
            {
                throw new ArgumentNullException(nameof(newButtonFocused));
            }

            if (oldButtonFocused.Equals(newButtonFocused))
            {
                throw new ArgumentException("Different buttons are required.");
            }

            Owner = owner;

            _mwProxy = mwProxy;
            if (_mwProxy != null)
            {
                _mwProxy.Ready += WhenMwProxyReady;
            }

            (Owner as MainWindow).whiteOverlay.Visibility = Visibility.Visible;

            // Focus starts on the close button because the dialog opens with nothing confirmed
            // yet.
            Keyboard.Focus(closeButton);
            closeButton.Focus();

            bool? ret = ShowDialog();
            // ShowDialog returns false when the window closes without DialogResult being set, as
            // happens after WhenMwProxyReady. That path therefore also resets newButtonFocused to
            // the old element.
            if (ret == null || ret == false)
            {
                newButtonFocused = oldButtonFocused;

                return false;
            }

            return true;
        }

        /// <summary>
        /// When MwProxy is ready, we may want to stop this window
        /// </summary>
        /// <param name="success">Whether MwProxy is ready</param>
        private void WhenMwProxyReady(bool success)
        {
            // Closes without setting DialogResult, so ShowDialog returns false and the caller's
            // focus target is restored.
            if (!success)
            {
                Close();
            }
        }

        private void OnClosing(object sender, EventArgs e)
        {
            if (_mwProxy != null)
            {
                // Whatever closed the window, a non-null proxy is marked ready and unhooked here,
                // so later Ready events no longer reach this window.
                _mwProxy.IsReady = true;
                _mwProxy.Ready -= WhenMwProxyReady;
            }

            (Owner as MainWindow).whiteOverlay.Visibility = Visibility.Collapsed;

            (System.Windows.Application.Current.MainWindow as MainWindow).reconnectBox.ajuster_taille();
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OkButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Keyboard focus follows the OK button's enabled state: it moves to OK when OK becomes
            // enabled and back to the close button when OK becomes disabled.
            if ((bool)e.NewValue)
            {
                Keyboard.Focus(okButton);
                okButton.Focus();
            }
            else
            {
                Keyboard.Focus(closeButton);
                closeButton.Focus();
            }
        }

        private void OnAgreeTermsOfUse(object sender, RoutedEventArgs e)
        {
            // Each agree and disagree handler only sets its property; the OK and Cancel handlers
            // never read these values.
            TermsOfUseAgreed = true;
        }

        private void OnDisagreeTermsOfUse(object sender, RoutedEventArgs e)
        {
            TermsOfUseAgreed = false;
        }

        private void OnAgreeBackupECU(object sender, RoutedEventArgs e)
        {
            HaveECUBackup = true;
        }

        private void OnDisagreeBackupECU(object sender, RoutedEventArgs e)
        {
            HaveECUBackup = false;
        }

        #endregion Constructors
    }
}
