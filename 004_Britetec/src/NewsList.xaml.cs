/*
 * User control that shows the main window's news list and opens news links. It takes part in the
 * main window's back navigation by registering a handler through RegisterForBackClickEvent. It
 * clears the window's OnNewsPanel flag when unloaded.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Britetec.Controllers;
using Britetec.Properties;

namespace Britetec
{
    /// <inheritdoc cref="*" />
    /// <summary>
    /// Interaktionslogik für NewsList.xaml
    /// </summary>
    public sealed partial class NewsList : UserControl
    {
        private MainWindow mainWindow;
        private MwProxy middleWareProxy;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// The main window is the DataContext, so the LatestNews binding resolves on MainWindow.
        /// This control also subscribes to its back click.
        /// </summary>
        public NewsList(MainWindow mainWindow, MwProxy middleWareProxy)
        {
            this.mainWindow = mainWindow ?? throw new ArgumentNullException("MainWindow");
            // Set before InitializeComponent so that bindings created while the XAML loads already
            // find the main window.
            DataContext = this.mainWindow;

            MiddleWareProxy = middleWareProxy;

            this.mainWindow.RegisterForBackClickEvent(MainWindow_BackClick);

            InitializeComponent();
        }

        public MwProxy MiddleWareProxy
        {
            get => middleWareProxy;
            private set => middleWareProxy = value;
        }

        /// <summary>
        /// Tells the main window that the news panel is no longer shown.
        /// </summary>
        public void NewsList_Unloaded(object sender, RoutedEventArgs e)
        {
            this.mainWindow.OnNewsPanel = false;
        }

        private void MainWindow_BackClick(MainWindow.BackClickCallBackHandler callBack)
        {
            // Only a visible news list acts on a back click; otherwise the event is ignored and
            // the callback is not called.
            if (!IsVisible)
                return;

            callBack();
        }

        /// <summary>
        /// The clicked button's Tag carries the link text. Only well-formed absolute http or https
        /// URIs are opened; anything else, including a null Tag, is logged and left unhandled.
        /// </summary>
        private void New_Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            Object tmp = button.Tag;

            if (Uri.IsWellFormedUriString((tmp as string), UriKind.Absolute) &&
                Uri.TryCreate((tmp as string), UriKind.Absolute, out Uri uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // Process.Start hands the URI to the shell, which opens it with the system's
                // default handler.
                Process.Start(uri.AbsoluteUri);
                e.Handled = true;
            }
            else
            {
                logger.Error("OnClick; Navigate URI Error, uri is not valid;");
                e.Handled = false;
            }
        }
    }
}
