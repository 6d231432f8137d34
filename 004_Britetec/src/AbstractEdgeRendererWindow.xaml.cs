using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Tools;
using Microsoft.Web.WebView2.Core;

namespace Britetec {
    public abstract partial class AbstractEdgeRendererWindow : Window, HelpWindowInterface {
        /// <summary>
        /// Size limits applied by Init; NaN means no limit was given. This help window loads
        /// GetHelpUriAsync into WebView2, fits itself to the primary screen, closes when the device
        /// disconnects and sends open and close telemetry.
        /// </summary>
        private double maxWidth, maxHeight;
        private Stopwatch stopwatch;
        private bool navigated;

        public abstract string GetHelpText();

        /// <summary>
        /// The address of the page the window shows.
        /// </summary>
        public abstract Task<string> GetHelpUriAsync();

        public AbstractEdgeRendererWindow(Window owner, MwProxy middlewareProxy, ATProtocol protocol, string baseUri, bool isDarkMode) {
            // Read before InitializeComponent, while Width and Height still hold the WPF default
            // NaN, so both limits start as "none" until the fullscreen setters set them.
            maxWidth = this.Width;
            maxHeight = this.Height;
            BaseUri = baseUri;
            IsDarkMode = isDarkMode;
            middlewareProxy.HotPlugEvent += this.OnHotPlug;
            MiddlewareProxy = middlewareProxy;
            SelectedProtocol = protocol;
            logger.Info("SelectedProtocol: {SP}", SelectedProtocol);
            InitializeComponent();
            if (logger.IsDebugEnabled) {
                logger.Debug("Resolution: {W}x{H}", SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
                logger.Debug("Full Resolution: {W}x{H}", SystemParameters.FullPrimaryScreenWidth, SystemParameters.FullPrimaryScreenHeight);
            }
            // Runs here so the size is fixed before the window is shown; the fullscreen setters
            // run it again.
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
            // Each setter reruns Init at once, so setting width and then height sizes the window
            // twice, the first time with the old height limit.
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
            // limit is set and the screen is no larger than it in either dimension (&& binds
            // tighter than ||). Example: a 1200x800 limit on a 1920x1040 screen keeps the window;
            // on a 1280x720 screen, 720 <= 800 maximizes it. NaN compares false, so a NaN limit
            // alone never triggers the second case.
            if ((double.IsNaN(maxWidth) || double.IsNaN(maxHeight)) && (this.Width > SystemParameters.FullPrimaryScreenWidth || this.Height > SystemParameters.FullPrimaryScreenHeight) || (!double.IsNaN(maxWidth) || !double.IsNaN(maxHeight)) && (SystemParameters.FullPrimaryScreenHeight <= maxHeight || SystemParameters.FullPrimaryScreenWidth <= maxWidth)) {
                this.Width = SystemParameters.FullPrimaryScreenWidth;
                this.Height = SystemParameters.FullPrimaryScreenHeight;
                WindowState = WindowState.Maximized;
            } else {
                // Uses the limit only when it is smaller; with a NaN limit or NaN size the
                // comparison is false and the current size stays.
                this.Width = maxWidth < this.Width ? maxWidth : this.Width;
                this.Height = maxHeight < this.Height ? maxHeight : this.Height;
            }
            if (logger.IsInfoEnabled) {
                logger.Info("Set window size to {W}x{H}", this.Width, this.Height);
            }
        }

        /// <summary>
        /// Executes when a web request is starting.
        /// </summary>
        /// <param name="sender">defines the source of the event. </param>
        /// <param name="e">The event data.</param>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            if (logger.IsDebugEnabled) {
                logger.Debug($"Navigating to '{e.NavigationId}' / '{e.Uri}'");
            }
            // The overlay covers every navigation, including links followed inside the page, until
            // NavigationCompleted hides it.
            overlayGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Executes when a web request is completed.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            overlayGrid.Visibility = Visibility.Collapsed;
            stopwatch?.Stop();
            if (logger.IsDebugEnabled) {
                logger.Debug($"Called '{SelectedProtocol}' type '{webView.Source}' in '{stopwatch.ElapsedMilliseconds}'ms");
            }
            // Open telemetry goes out only for the first completed navigation after load. The time
            // includes creating the WebView2 environment, because the stopwatch starts before
            // that.
            if (!navigated) {
                MiddlewareProxy.SendTelemetry(SelectedProtocol, "Help Dialog Open", $"Called '{SelectedProtocol}'",
                                              stopwatch.ElapsedMilliseconds, true);
                navigated = true;
            }
            // Moves keyboard focus into the page once it has loaded.
            webView.Focus();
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
        /// Executes when the core web view requests to close.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        private void OnWindowCloseRequested(object sender, object e) {
            if (logger.IsDebugEnabled) {
                logger.Debug("WebView requested close");
            }
            Close();
        }

        /// <summary>
        /// Executes when the window is loaded.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        private async void OnLoaded(object sender, RoutedEventArgs e) {
            // Reset on each load so open telemetry is sent once per load.
            navigated = false;
            try {
                stopwatch = Stopwatch.StartNew();

                // Keeps the WebView2 user data in a fixed folder under the user's local
                // application data.
                string localAppDataPath =
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "EVTADOR Inline Autotuner\\WebView2");
                // A null browser folder uses the installed WebView2 runtime; if none is installed
                // this throws WebView2RuntimeNotFoundException, handled below.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, localAppDataPath);
                await webView.EnsureCoreWebView2Async(env);

                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // Handlers are attached before Source is set so the first navigation raises them.
                webView.NavigationStarting += OnNavigationStarting;
                webView.NavigationCompleted += this.OnNavigationCompleted;
                // Lets the page close this window, for example through window.close().
                webView.CoreWebView2.WindowCloseRequested += this.OnWindowCloseRequested;
                // An invalid URI string makes the Uri constructor throw; the general catch then
                // shows a message and closes the window.
                webView.Source = new Uri(await GetHelpUriAsync());
            } catch (WebView2RuntimeNotFoundException) {
                logger.Error("WebView2 runtime not installed.");
                ATMessageBox.Show(Owner.Dispatcher, Properties.Resources.WebView2RuntimeNotFound, MessageBoxButton.OK);
                Close();
            } catch (Exception ex) {
                logger.Error(ex, "Could not load help.");
                ATMessageBox.Show(Owner.Dispatcher, Properties.Resources.CannotDisplayHelp, MessageBoxButton.OK);
                Close();
            }
        }

        /// <summary>
        /// Executes when the window is closed.
        /// </summary>
        /// <param name="sender">Defines the source of the event.</param>
        /// <param name="e">The event data.</param>
        private void OnClosed(object sender, EventArgs e) {
            // SelectedProtocol may be null; telemetry is then sent with a null protocol.
            if (SelectedProtocol != null) {
                if (logger.IsDebugEnabled) {
                    logger.Debug($"Unload called '{SelectedProtocol}'");
                }
                // No elapsed time is attached to close telemetry.
                MiddlewareProxy.SendTelemetry(SelectedProtocol, "Help Dialog Open", $"Unload called '{SelectedProtocol}'", null, true);
            } else {
                if (logger.IsDebugEnabled) {
                    logger.Debug("Unload called 'No protocol detected.'");
                }
                MiddlewareProxy.SendTelemetry(null, "Help Dialog Open", "Unload called 'No protocol detected.'", null, true);
            }
            // The proxy's event keeps a reference to this window; without detaching, a later
            // disconnect would call Close on a closed window.
            MiddlewareProxy.HotPlugEvent -= this.OnHotPlug;
            if (webView != null) {
                webView.NavigationStarting -= this.OnNavigationStarting;
                webView.NavigationCompleted -= this.OnNavigationCompleted;
            }
        }
    }
}
