/*
 * Base window that shows a web page in a WebBrowser control, sized to the primary screen and owned
 * by the window passed in. The constructor subscribes to the proxy's HotPlugEvent, sizes the
 * window, then takes its title from the subclass through GetTitle. On Loaded it awaits
 * GenerateLoadUri and navigates there, swapping the browser and mainGrid while each page loads. A
 * false hot-plug value closes the window, and closing sends telemetry and removes the hot-plug
 * handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Britetec.Controllers;
using Britetec.Models;
using MahApps.Metro.Controls;
using NLog;

namespace Britetec
{
    public abstract partial class AbstractIERendererWindow : MetroWindow, HelpWindowInterface
    {
        /// <summary>
        /// The new modifier hides an inherited member named Logger, so this class logs through its
        /// own NLog logger.
        /// </summary>
        private static readonly new Logger Logger = LogManager.GetCurrentClassLogger();

        private MwProxy _MwProxy;
        private ATProtocol _Protocol;
        private string _BaseUri;
        private bool _DarkMode;
        /// <summary>
        /// Both bounds start as Width and Height read before InitializeComponent, so unless already
        /// set they are NaN, the WPF default, meaning no bound.
        /// </summary>
        private double _MaxWidth;
        private double _MaxHeight;

        protected MwProxy MiddlewareProxy { get => _MwProxy; private set => _MwProxy = value; }
        protected ATProtocol SelectedProtocol { get => _Protocol; private set => _Protocol = value; }
        protected string BaseUri { get => _BaseUri; private set => _BaseUri = value; }
        protected bool IsDarkMode { get => _DarkMode; private set => _DarkMode = value; }
        /// <summary>
        /// Each assignment reruns ResizeWindow at once, so setting a bound can maximise or shrink a
        /// window that is already shown.
        /// </summary>
        public double MaxWidthForFullscreen { set { _MaxWidth = value; ResizeWindow(); } }
        public double MaxHeightForFullscreen { set { _MaxHeight = value; ResizeWindow(); } }

        public AbstractIERendererWindow(Window mw, MwProxy mwProxy, ATProtocol protocol, string id, bool isDarkMode)
        {
            _MaxWidth = Width;
            _MaxHeight = Height;
            this.BaseUri = id;
            // Window_Closed removes this handler; without that the proxy would keep the closed
            // window reachable and keep calling into it.
            mwProxy.HotPlugEvent += MiddlewareProxy_HotPlugEvent;
            this.MiddlewareProxy = mwProxy;
            this.SelectedProtocol = protocol;
            this.IsDarkMode = isDarkMode;

            Logger.Info(nameof(SelectedProtocol), SelectedProtocol);
            InitializeComponent();

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("PrimaryScreen W{0} x H{1}", SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
                Logger.Debug("FullPrimaryScreen W{0} x H{1}", SystemParameters.FullPrimaryScreenWidth, SystemParameters.FullPrimaryScreenHeight);
            }

            // Runs after InitializeComponent so the Width and Height set in XAML are the ones
            // checked against the screen.
            ResizeWindow();
            Owner = mw;
            Icon = mw.Icon;
            // GetTitle is abstract and is called from this base constructor, so an override runs
            // before the derived constructor body and must not depend on anything that body sets.
            Title = GetTitle();
        }

        public abstract string GetTitle();

        /// <summary>
        /// Maximises when no bound is set and the window is larger than the screen, or when a bound
        /// is set and the screen is no larger than it in either axis; for example a height bound of
        /// 1080 on a 1040-pixel screen maximises. Otherwise each side is clamped to its bound, so a
        /// Width of 1200 with a bound of 1000 becomes 1000.
        /// </summary>
        private void ResizeWindow()
        {
            // use full screen
            if (((double.IsNaN(_MaxWidth) || double.IsNaN(_MaxHeight)) &&
                (Width > SystemParameters.FullPrimaryScreenWidth || Height > SystemParameters.FullPrimaryScreenHeight)) ||
                ((!double.IsNaN(_MaxWidth) || !double.IsNaN(_MaxHeight)) &&
                (SystemParameters.FullPrimaryScreenHeight <= _MaxHeight || SystemParameters.FullPrimaryScreenWidth <= _MaxWidth)))
            {
                Width = SystemParameters.FullPrimaryScreenWidth;
                Height = SystemParameters.FullPrimaryScreenHeight;
                WindowState = WindowState.Maximized;
            }
            // take minimum of maximum and current size
            else
            {
                // A comparison with NaN is false, so an unset bound leaves that side unchanged.
                Width = _MaxWidth < Width ? _MaxWidth : Width;
                Height = _MaxHeight < Height ? _MaxHeight : Height;
            }

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("Page Resolution W{0} x H{1}", Width, Height);
            }
        }

        private void MiddlewareProxy_HotPlugEvent(bool val)
        {
            // Only false acts; closing here also runs Window_Closed, which unsubscribes.
            if (!val)
            {
                Close();
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both events are hooked before navigating so the first page is also seen. Navigating
            // collapses the browser and shows mainGrid; LoadCompleted shows the browser again.
            webBrowser.Navigating += (s, args) => WebBrowser_Navigate(args.Uri);
            // This handler first runs the same helper as Navigating, for its debug log, and then
            // reverses that helper's visibility change.
            webBrowser.LoadCompleted += (s, args) =>
            {
                WebBrowser_Navigate(args.Uri);
                webBrowser.Visibility = Visibility.Visible;
                mainGrid.Visibility = Visibility.Collapsed;
            };

            // The handler is async void, so errors from GenerateLoadUri or Navigate are caught and
            // logged here and the window stays open.
            try
            {
                WebBrowser wb = webBrowser;
                string newUri = await GenerateLoadUri();

                wb.Navigate(newUri);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to load {0}", SelectedProtocol);
            }

            void WebBrowser_Navigate(Uri uri)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Webpage {0}", uri);
                }

                webBrowser.Visibility = Visibility.Collapsed;
                mainGrid.Visibility = Visibility.Visible;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Telemetry goes out before the hot-plug handler is removed, labelled with the
            // protocol shown by this window.
            MiddlewareProxy.SendTelemetry(SelectedProtocol, "Webview closed", string.Format("Webview closed {0}", SelectedProtocol), closeCurrentTelemetry: true);
            MiddlewareProxy.HotPlugEvent -= MiddlewareProxy_HotPlugEvent;
        }
    }
}
