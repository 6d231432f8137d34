/*
 * Shows a modal notice over the main window with a UseOldWindows control for accepting use of an
 * older Windows version. It reports whether the notice was closed through its close button.
 * Checking and unchecking the control set AcceptUseOldWindows, and AcceptUseOldWindows_Changed
 * moves keyboard focus between the control and the close button. ShowForm sets Owner before
 * showing, because the overlay on the owning MainWindow is made visible there and hidden again in
 * the Closing handler. Escape closes with a false result.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Keyboard = System.Windows.Input.Keyboard;
using static Britetec.Properties.Settings;
using Britetec.Tools;
using KF = Britetec.Models.KnownFields;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for WindowsSupportWindow.xaml
    /// </summary>
    public sealed partial class WindowsSupportWindow : Window
    {
        #region dependency properties
        /// <summary>
        /// Registered without metadata, so the value starts as false.
        /// </summary>
        static readonly DependencyProperty AcceptUseOldWindowsProperty =
              DependencyProperty.Register("AcceptUseOldWindows", typeof(bool),
              typeof(WindowsSupportWindow));

        #endregion

        #region Properties
        public bool AcceptUseOldWindows
        {
            get { return (bool)GetValue(AcceptUseOldWindowsProperty); }
            set { SetValue(AcceptUseOldWindowsProperty, value); }
        }
        #endregion
        #region Constructor
        /// <summary>
        /// The key and closing handlers are attached once for each instance.
        /// </summary>
        public WindowsSupportWindow()
        {
            DataContext = this;
            InitializeComponent();
            KeyDown += OnKeyDown;
            Closing += OnClosing;
        }
        #endregion
        #region events
        public bool ShowForm(Window owner)
        {
            // Owner must be a MainWindow, because the overlay code casts it.
            Owner = owner;
            ((MainWindow)Owner).MainWindowOverlay.Visibility = Visibility.Visible;
            // Both keyboard focus and logical focus start on the UseOldWindows control when the
            // window opens.
            Keyboard.Focus(UseOldWindows);
            UseOldWindows.Focus();
            bool? b = ShowDialog();
            // A null or false dialog result returns false; only the close button's true result
            // returns true.
            if (!b.HasValue || !b.Value) return false;
            return true;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marking the key handled stops further processing of Escape before the window
                // closes with a false result.
                e.Handled = true;
                DialogResult = false;
                Close();
            }
        }
        /// <summary>
        /// Hides the owner's overlay on every close path, including Escape and the close button.
        /// </summary>
        private void OnClosing(object sender, EventArgs e)
        {
            ((MainWindow)Owner).MainWindowOverlay.Visibility = Visibility.Collapsed;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CheckedMethod(object sender, RoutedEventArgs e)
        {
            // Keeps the bound flag in step with the control's checked state.
            AcceptUseOldWindows = true;
        }

        private void UncheckedEventMethod(object sender, RoutedEventArgs e)
        {
            AcceptUseOldWindows = false;
        }

        private void AcceptUseOldWindows_Changed(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When the flag becomes true, focus moves to the close button; when it becomes false,
            // focus returns to the UseOldWindows control.
            if ((bool)e.NewValue)
            {
                Keyboard.Focus(CloseButton);
                CloseButton.Focus();
            }
            else
            {
                Keyboard.Focus(UseOldWindows);
                UseOldWindows.Focus();
            }
        }
        #endregion
    }
}
