/*
 * Shows a modal notice about running on an older Windows version, with a checkbox the user ticks
 * to accept it. ShowDialog(Window) blurs the owner MainWindow, puts focus on the checkbox and
 * returns true only when OK closed the dialog; Escape or any other close returns false.
 * AcceptUseOldWindows mirrors the checkbox through its Checked and Unchecked handlers.
 */
using System.Windows;
using System.Windows.Input;
using Britetec;
using Britetec.Controllers;

namespace Britetec
{
    /// <summary>
    /// Логика взаимодействия для WindowsSupportWindow.xaml
    /// </summary>
    public sealed partial class WindowsSupportWindow
    {
        private static readonly DependencyProperty AcceptUseOldWindowsProperty = DependencyProperty.Register(
            nameof(AcceptUseOldWindows), typeof(bool), typeof(WindowsSupportWindow));

        public bool AcceptUseOldWindows
        {
            get => (bool)GetValue(AcceptUseOldWindowsProperty);
            set => SetValue(AcceptUseOldWindowsProperty, value);
        }

        public WindowsSupportWindow()
        {
            DataContext = this;
            InitializeComponent();

            KeyDown += Window_OnKeyDown;
            Closing += Window_OnClosing;
        }

        public bool ShowDialog(Window windowOwner)
        {
            // The owner must be a MainWindow, since its blurOverlay is shown here and hidden again
            // on closing.
            Owner = windowOwner;
            ((UIElement)(Owner as MainWindow).blurOverlay).Visibility = Visibility.Visible;
            Keyboard.Focus(ChcAcceptWindows);
            ChcAcceptWindows.Focus();

            var showDialog = ShowDialog();
            // A null or false dialog result counts as declined, so only a true result makes the
            // method return true.
            var accclaim = showDialog is null || !(showDialog.Value);

            return !accclaim;
        }

        private void Window_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marked handled so Escape goes no further once it has closed the dialog.
                e.Handled = true;

                DialogResult = false;
                Close();
            }
        }

        private void Window_OnClosing(object sender, System.EventArgs e)
        {
            ((UIElement)(Owner as MainWindow).blurOverlay).Visibility = Visibility.Collapsed;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ChcAcceptWindows_OnChecked(object sender, RoutedEventArgs e)
        {
            AcceptUseOldWindows = true;
        }

        private void ChcAcceptWindows_OnUnchecked(object sender, RoutedEventArgs e)
        {
            AcceptUseOldWindows = false;
        }

        private void WindowsSupportWindow_OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When enabled, focus goes to the OK button; when disabled, it returns to the
            // checkbox.
            if ((bool)e.NewValue)
            {
                Keyboard.Focus(BtnOk);
                BtnOk.Focus();
            }
            else
            {
                Keyboard.Focus(ChcAcceptWindows);
                ChcAcceptWindows.Focus();
            }
        }
    }
}
