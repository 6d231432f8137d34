/*
 * Modal datalog disclaimer shown over the main window. ShowDisclaimerDatalog hooks the proxy's
 * Ready event, shows the main window's white overlay and blocks until the dialog closes, returning
 * true only when OK set the result. OnClosing undoes that setup no matter what closed the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Britetec.Controllers;
using Britetec.Hardware;

namespace Britetec
{
    /// <summary>
    /// Logique d'interaction pour DisclaimerDatalog.xaml
    /// </summary>
    public sealed partial class DisclaimerDatalog : Window
    {
        #region Private Members

        private MwProxy _mwProxy;

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public DisclaimerDatalog()
        {
            // Bindings in the XAML use this window as their source.
            DataContext = this;
            InitializeComponent();

            Closing += OnClosing;
        }

        /// <summary>
        /// The owner must be a MainWindow, because both this method and OnClosing cast it to reach
        /// the overlay. A null mwProxy simply skips the Ready subscription.
        /// </summary>
        public bool ShowDisclaimerDatalog(MwProxy mwProxy, Window owner)
        {
            Owner = owner;

            _mwProxy = mwProxy;
            if (_mwProxy != null)
            {
                _mwProxy.Ready += WhenMwProxyReady;
            }

            (Owner as MainWindow).whiteOverlay.Visibility = Visibility.Visible;
            return ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// When MwProxy is ready, we may want to stop this window
        /// </summary>
        /// <param name="success">Whether MwProxy is ready</param>
        private void WhenMwProxyReady(bool success)
        {
            // If the proxy fails, the dialog closes as declined, so ShowDisclaimerDatalog returns
            // false.
            if (!success)
            {
                DialogResult = false;
                Close();
            }
        }

        private void OnClosing(object sender, EventArgs e)
        {
            if (_mwProxy != null)
            {
                // Marks the proxy ready and removes the handler, so later Ready events no longer
                // reach this closed window.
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

        private void ToggleButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Gives the OK button keyboard focus as soon as it becomes visible.
            if ((bool)e.NewValue)
            {
                Keyboard.Focus(datalogOKButton);
                datalogOKButton.Focus();
            }
        }

        #endregion Constructors
    }
}
