using MahApps.Metro.Controls;
using NLog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Britetec.Controllers;
using Britetec.Models;

namespace Britetec {
    public abstract partial class AbstractIERendererWindow : MetroWindow, HelpWindowInterface {
        /// <summary>
        /// Size limits applied by Init; NaN means none was given. The sizing rules are the same as
        /// in the WebView2 help window.
        /// </summary>
        private double maxWidth;
        private double maxHeight;

        public abstract string GetHelpText();

        /// <summary>
        /// The address of the page the window shows.
        /// </summary>
        public abstract Task<string> GetHelpUriAsync();

        public AbstractIERendererWindow(Window owner, MwProxy middlewareProxy, ATProtocol protocol, string baseUri, bool isDarkMode) {
            // Read before InitializeComponent, while Width and Height still hold the WPF default
            // NaN.
            maxWidth = Width;
            maxHeight = Height;
            BaseUri = baseUri;
            middlewareProxy.HotPlugEvent += OnHotPlug;
            MiddlewareProxy = middlewareProxy;
            SelectedProtocol = protocol;
            IsDarkMode = isDarkMode;
            logger.Info("SelectedProtocol: {SP}", SelectedProtocol);
            InitializeComponent();
            if (logger.IsDebugEnabled) {
                logger.Debug("Resolution: {W}x{H}", SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
                logger.Debug("Full Resolution: {W}x{H}", SystemParameters.FullPrimaryScreenWidth, SystemParameters.FullPrimaryScreenHeight);
            }
            Init();
            Owner = owner;
            Icon = owner.Icon;
            Title = GetHelpText();
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The middleware proxy used to control the device and save the selected protocol.
        /// </summary>
        protected MwProxy MiddlewareProxy { get; private set; }

        /// <summary>
        /// The selected protocol.
        /// </summary>
        protected ATProtocol SelectedProtocol { get; private set; }

        /// <summary>
        /// The base URL of the resource.
        /// </summary>
        protected string BaseUri { get; private set; }

        /// <summary>
        /// Whether the window should use dark mode or not.
        /// </summary>
        protected bool IsDarkMode { get; private set; }

        /// <summary>
        /// Sets the max width of the window when it should be opened in fullscreen.
        /// </summary>
        public double MaxWidthForFullscreen {
            // Reruns Init immediately, so setting both limits sizes the window twice.
            set {
                maxWidth = value;
                Init();
            }
        }

        /// <summary>
        /// Sets the max height of the window when it should be opened in fullscreen.
        /// </summary>
        public double MaxHeightForFullscreen {
            set {
                maxHeight = value;
                Init();
            }
        }

        /// <summary>
        /// Initializes the window.
        /// </summary>
        private void Init() {
            // Maximizes when no limit is set and the window is larger than the screen, or when a
            // limit is set and the screen is no larger than it in either dimension. Example: a
            // 1200x800 limit on a 1280x720 screen maximizes, since 720 <= 800.
            if ((double.IsNaN(maxWidth) || double.IsNaN(maxHeight)) && (Width > SystemParameters.FullPrimaryScreenWidth || Height > SystemParameters.FullPrimaryScreenHeight) || (!double.IsNaN(maxWidth) || !double.IsNaN(maxHeight)) && (SystemParameters.FullPrimaryScreenHeight <= maxHeight || SystemParameters.FullPrimaryScreenWidth <= maxWidth)) {
                Width = SystemParameters.FullPrimaryScreenWidth;
                Height = SystemParameters.FullPrimaryScreenHeight;
                WindowState = WindowState.Maximized;
            } else {
                // Uses the limit only if it is smaller; NaN on either side keeps the current size.
                Width = maxWidth < Width ? maxWidth : Width;
                Height = maxHeight < Height ? maxHeight : Height;
            }
            if (logger.IsInfoEnabled) {
                logger.Info("Set window size to {W}x{H}", Width, Height);
            }
        }

        /// <summary>
        /// Executes when the MwProxy send notifications.
        /// </summary>
        /// <param name="connected">Defines if the device is connected.</param>
        private void OnHotPlug(bool connected) {
            if (!connected) {
                Close();
            }
        }

        /// <summary>
        /// Executes when the window is loaded.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        private async void OnLoaded(object sender, RoutedEventArgs e) {
            try {
                // Local to this load. The handlers below capture it and sw, so open telemetry is
                // sent only for the first completed load.
                bool navigated = false;
                Stopwatch sw = Stopwatch.StartNew();
                // Handlers are attached before Navigate so the first navigation raises them.
                browser.Navigating += (s, args) => {
                    if (logger.IsDebugEnabled) {
                        logger.Debug($"Navigating to '{args.Uri}'");
                    }
                    browser.Visibility = Visibility.Collapsed;
                    // contentGrid is shown while a page loads and collapsed again on
                    // LoadCompleted.
                    contentGrid.Visibility = Visibility.Visible;
                };
                browser.LoadCompleted += (s, args) => {
                    if (logger.IsDebugEnabled) {
                        logger.Debug($"Called '{SelectedProtocol}' type '{browser.Source}' in '{sw.ElapsedMilliseconds}'ms");
                    }
                    if (!navigated) {
                        MiddlewareProxy.SendTelemetry(SelectedProtocol, "Help Dialog Open", $"Called '{SelectedProtocol}'", sw.ElapsedMilliseconds, true);
                        navigated = true;
                    }
                    contentGrid.Visibility = Visibility.Collapsed;
                    browser.Visibility = Visibility.Visible;
                };
                browser.Navigate(await GetHelpUriAsync());
            } catch (Exception ex) {
                logger.Error(ex, "Could not load help for {SP}", SelectedProtocol);
            }
        }

        /// <summary>
        /// Executes when the window is closed.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        private void OnClosed(object sender, EventArgs e) {
            // Sent on every close, even if loading failed; SelectedProtocol may be null here.
            MiddlewareProxy.SendTelemetry(SelectedProtocol, "Help Dialog Open", $"Unload called '{SelectedProtocol}'", null, true);
            // Detached so the proxy stops holding this window and a later disconnect does not call
            // Close on it again.
            MiddlewareProxy.HotPlugEvent -= OnHotPlug;
        }
    }
}
