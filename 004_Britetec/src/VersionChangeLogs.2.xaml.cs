/*
 * Shows a modal window listing change-log news entries over the main window and keeps the proxy
 * marked not ready while it is open. The constructor clears the proxy's IsReady flag and fills the
 * bound ChangeLogs collection. ShowForm subscribes to the proxy's Ready event, shows the main
 * window overlay and runs ShowDialog. A Ready notification with false closes the window with a
 * false result. The Closing handler restores IsReady, unsubscribes, hides the overlay and
 * reapplies car options on the main window's profile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using static Britetec.Properties.Settings;
using Britetec.Tools;
using KF = Britetec.Models.KnownFields;
using System.Windows.Controls;
using Britetec.Controllers;

namespace Britetec
{
    /// <summary>
    /// Logique d'interaction pour VersionChangeLogs.xaml
    /// </summary>
    public sealed partial class VersionChangeLogs : Window
    {
        #region attributes
        /// <summary>
        /// The proxy whose IsReady flag this window clears while open and whose Ready event it
        /// follows while shown.
        /// </summary>
        MwProxy mProxy;
        #endregion
        #region Dependency properties
        static readonly DependencyProperty ChangeLogsProperty =
              DependencyProperty.Register("ChangeLogs", typeof(ObservableCollection<Controllers.News>),
              typeof(VersionChangeLogs));
        #endregion
        #region Properties
        public ObservableCollection<Controllers.News> ChangeLogs
        {
            get 
            { 
                return (ObservableCollection<Controllers.News>)GetValue(ChangeLogsProperty); 
            }
            private set
            {
                // The setter goes through RunOnUiThread with this window's Dispatcher, because a
                // dependency property may only be set from the thread that owns the object.
                Tools.ATTools.RunOnUiThread(Dispatcher, () => { SetValue(ChangeLogsProperty, value); });
            }
        }
        #endregion
        #region Constructor
        public VersionChangeLogs(Window owner, Controllers.MwProxy proxy, List<Controllers.News> changeLogs)
        {
            // Owner is required because the overlay handling casts it to MainWindow.
            Owner = owner ?? throw new ArgumentNullException(nameof(owner));
            mProxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
            // IsReady is cleared here and again in ShowForm; only OnClosing sets it back to true.
            mProxy.IsReady = false;
            // The entries are copied into a new collection, so later changes to the caller's list
            // do not appear in the window.
            ChangeLogs = new ObservableCollection<Controllers.News>(changeLogs);
            DataContext = this;
            InitializeComponent();
            Closing += OnClosing;
        }

        /// <summary>
        /// Runs on every close path: the close button, a false Ready status, or a system close.
        /// Application.Current.MainWindow is used for the profile and may differ from Owner.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (mProxy != null)
            {
                mProxy.IsReady = true;
                // The bool overload is chosen here by the event's delegate type, which matches the
                // handler added in ShowForm.
                mProxy.Ready -= OnClosing;
            }
            ((MainWindow)Owner).MainWindowOverlay.Visibility = Visibility.Collapsed;
            var s = (MainWindow)Application.Current.MainWindow;
            s.Sel_profil.ApplyCarOptions();
        }

        /// <summary>
        /// Only a false status closes the window, with a false result; a true status is ignored.
        /// </summary>
        private void OnClosing(bool status)
        {
            if ( !status )
            {
                DialogResult = false;
                Close();
            }
        }
        /// <summary>
        /// This call is used to show dialog
        /// </summary>
        /// <returns>true when the dialog was accepted</returns>
        public bool ShowForm()
        {
            // The window subscribes before showing, so a false Ready status while it is open
            // closes it.
            if (mProxy != null)
            {
                mProxy.Ready += OnClosing;
            }
            mProxy.IsReady = false;
            ((MainWindow)Owner).MainWindowOverlay.Visibility = Visibility.Visible;
            // A null dialog result counts as false, so only the close button yields true.
            return ShowDialog() ?? false;
        }
        #endregion
        #region call back actions
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Accepting through the close button is the only path that returns true from ShowForm.
            DialogResult = true;
            Close();
        }
        #endregion
    }
}
