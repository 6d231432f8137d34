/*
 * Shows the update history as a modal list of News items. While it is open, the MwProxy is marked
 * not ready; closing marks it ready again, hides the main window's blur overlay and reactivates
 * the main window. A Ready event carrying false while the dialog is shown closes it with a false
 * result. The owner must be a MainWindow, since both showing and closing touch its blurOverlay.
 */
using Britetec.Controllers;
using Britetec.Tools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace Britetec
{
    /// <summary>
    /// Диалог с историей обновлений
    /// </summary>
    public sealed partial class VersionChangeLogs
    {
        private MwProxy _proxy;

        private static readonly DependencyProperty ChangelogsHistoryProperty = DependencyProperty.Register(
            nameof(ChangeLogs), typeof(ObservableCollection<News>), typeof(VersionChangeLogs));

        public ObservableCollection<News> ChangeLogs
        {
            get => (ObservableCollection<News>)GetValue(ChangelogsHistoryProperty);
            private set => ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(ChangelogsHistoryProperty, value));
        }

        /// <exception cref="ArgumentNullException"></exception>
        public VersionChangeLogs(Window windowOwner, MwProxy controller, List<News> @params)
        {
            Owner = windowOwner ?? throw new ArgumentNullException(nameof(windowOwner));
            _proxy = controller ?? throw new ArgumentNullException(nameof(controller));
            // Marked not ready already in the constructor, before the dialog is shown.
            _proxy.IsReady = false;
            ChangeLogs = new ObservableCollection<News>(@params);

            // Set before InitializeComponent so the bindings to ChangeLogs resolve.
            DataContext = this;
            InitializeComponent();

            // Every way of closing, whether OK, Ready(false) or the window's own close, passes
            // through Window_Closing.
            Closing += Window_Closing;
        }

        private void Window_Closing(object sender, CancelEventArgs args)
        {
            if (_proxy != null)
            {
                _proxy.IsReady = true;
                // Unsubscribes the handler added in TryShowDialog so a closed dialog is not called
                // again.
                _proxy.Ready -= OnReady;
            }

            // ReSharper disable once PossibleNullReferenceException
            ((UIElement)(Owner as MainWindow).blurOverlay).Visibility = Visibility.Collapsed;
            (Application.Current.MainWindow as MainWindow).Activate();
        }

        private void OnReady(bool isReady)
        {
            // A true value is ignored; only losing readiness closes the dialog.
            if (!isReady)
            {
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Shows the dialog modally; true when it was accepted with OK.
        /// </summary>
        public bool TryShowDialog()
        {
            // Subscribed just before showing, and removed again in Window_Closing.
            if (_proxy != null)
            {
                _proxy.Ready += OnReady;
            }

            // ReSharper disable once PossibleNullReferenceException
            _proxy.IsReady = false;
            ((UIElement)(Owner as MainWindow).blurOverlay).Visibility = Visibility.Visible;
            // Closing without OK gives false.
            return ShowDialog().GetValueOrDefault();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
