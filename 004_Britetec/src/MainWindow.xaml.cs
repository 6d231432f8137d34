/*
 * Code-behind for the main window: it registers the dependency properties that the XAML binds to,
 * and its constructor builds every service proxy and panel the window switches between. The
 * constructor first picks the middleware, account and help addresses from settings and the App's
 * NotUseJwt and Staging flags. It then creates MiddleWareProxy, which every panel receives, so the
 * proxies must exist before the panels. After InitializeComponent it wires the quick search,
 * splash screen, snackbar, network refresh, shared sound players and the saved mute state. Most
 * setters hand SetValue to ATTools.InvokeOnDispatcher with this window's Dispatcher, because a
 * DependencyObject's values belong to the thread that created it.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using MaterialDesignThemes.Wpf.Transitions;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Britetec
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        #region DependencyProperties

        /// <summary>
        /// Each Register call names its CLR wrapper with nameof, so a rename keeps binding and
        /// property in step; the few registered with a string literal ("CurrentProgress",
        /// "OnLogPanel", "OnEcuWaitingPanel", "OnShopService", "HeaderImage") must be kept equal to
        /// their binding paths by hand.
        /// </summary>
        private static readonly DependencyProperty MiddleWareProxyProperty =
            DependencyProperty.Register(nameof(MiddleWareProxy), typeof(MwProxy), typeof(MainWindow));

        private static readonly DependencyProperty CurrentProgressProperty =
            DependencyProperty.Register("CurrentProgress", typeof(double), typeof(MainWindow));

        private static readonly DependencyProperty DeviceIdProperty =
            DependencyProperty.Register(nameof(DeviceId), typeof(uint), typeof(MainWindow));

        /// <summary>
        /// Registered under the wrapper's name IsProgressBarIndeterminate, not the field's; the
        /// type bool? lets the value be null as well as true or false.
        /// </summary>
        private static readonly DependencyProperty MiddleWareProxyProgressBarIsIndeterminate =
            DependencyProperty.Register(nameof(IsProgressBarIndeterminate), typeof(bool?), typeof(MainWindow));

        private static readonly DependencyProperty OnNewsPanelProperty =
            DependencyProperty.Register(nameof(OnNewsPanel), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty OnUserSettingsPanelProperty =
            DependencyProperty.Register(nameof(OnUserSettingsPanel), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty OnLogPanelProperty =
            DependencyProperty.Register("OnLogPanel", typeof(bool), typeof(MainWindow));

        /// <summary>
        /// Holds a NetworkUsageCounter.NetworkUsageBytes value under the wrapper name NetworkUsage,
        /// which differs from the field name.
        /// </summary>
        private static readonly DependencyProperty NetworkIndicatorsProperty =
            DependencyProperty.Register(nameof(NetworkUsage), typeof(NetworkUsageCounter.NetworkUsageBytes), typeof(MainWindow));

        private static readonly DependencyProperty LatestPreparedVehiclesProperty =
            DependencyProperty.Register(nameof(LatestPreparedVehicles), typeof(LatestVehicleList), typeof(MainWindow));

        private static readonly DependencyProperty OnEcuWaitingPanelProperty =
            DependencyProperty.Register("OnEcuWaitingPanel", typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty OnShopServiceProperty =
            DependencyProperty.Register("OnShopService", typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty DeviceStatusTextProperty =
            DependencyProperty.Register(nameof(DeviceStatusText), typeof(string), typeof(MainWindow));

        private static readonly DependencyProperty NewsCollectionProperty =
            DependencyProperty.Register(nameof(LatestNews), typeof(System.Collections.ObjectModel.ObservableCollection<AbstractNewsItem>), typeof(MainWindow));

        private static readonly DependencyProperty UnreadNewsProperty =
            DependencyProperty.Register(nameof(UnreadNews), typeof(int), typeof(MainWindow));

        private static readonly DependencyProperty IsOperatorModeProperty =
            DependencyProperty.Register(nameof(IsOperatorMode), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty CurrentOperationProperty =
            DependencyProperty.Register(nameof(Current), typeof(uint), typeof(MainWindow));

        private static readonly DependencyProperty MasterIdProperty =
            DependencyProperty.Register(nameof(MasterId), typeof(uint), typeof(MainWindow));

        private static readonly DependencyProperty HardwareVersionProperty =
            DependencyProperty.Register(nameof(HwVersion), typeof(ATHardwareVersion), typeof(MainWindow));

        private static readonly DependencyProperty AppVersionProperty =
            DependencyProperty.Register(nameof(AppVersion), typeof(string), typeof(MainWindow));

        private static readonly DependencyProperty VehicleTypeSelectionCompletedProperty =
            DependencyProperty.Register(nameof(VehicleTypeSelectionCompleted), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty BrandSelectionCompletedProperty =
            DependencyProperty.Register(nameof(BrandSelectionCompleted), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty ModelSelectionCompletedProperty =
            DependencyProperty.Register(nameof(ModelSelectionCompleted), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty EngineSelectionCompletedProperty =
            DependencyProperty.Register(nameof(EngineSelectionCompleted), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty MethodSelectionCompletedProperty =
            DependencyProperty.Register(nameof(MethodSelectionCompleted), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty RedoOperationWorkerButtonProperty =
            DependencyProperty.Register(nameof(RedoOperationWorkerButton), typeof(string), typeof(MainWindow));

        private static readonly DependencyProperty HeaderImageProperty =
            DependencyProperty.Register("HeaderImage", typeof(ImageSource), typeof(MainWindow));

        private static readonly DependencyProperty OpeningHoursProperty =
            DependencyProperty.Register(nameof(OpeningHours), typeof(string), typeof(MainWindow));

        private static readonly DependencyProperty ThemeBaseIconProperty =
            DependencyProperty.Register(nameof(ThemeBaseIcon), typeof(PackIconKind), typeof(MainWindow));

        private static readonly DependencyProperty ThemeAlternativeIconProperty =
            DependencyProperty.Register(nameof(ThemeAlternativeIcon), typeof(PackIconKind), typeof(MainWindow));

        private static readonly DependencyProperty MuteSoundIconProperty =
            DependencyProperty.Register(nameof(MuteSoundIcon), typeof(PackIconKind), typeof(MainWindow));

        private static readonly DependencyProperty UnmuteSoundIconProperty =
            DependencyProperty.Register(nameof(UnmuteSoundIcon), typeof(PackIconKind), typeof(MainWindow));

        private static readonly DependencyProperty IsSoundMutedProperty =
            DependencyProperty.Register(nameof(IsSoundMuted), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty EnableAnimationsIconProperty =
            DependencyProperty.Register(nameof(EnableAnimationsIcon), typeof(PackIconKind), typeof(MainWindow));

        private static readonly DependencyProperty DisableAnimationsIconProperty =
            DependencyProperty.Register(nameof(DisableAnimationsIcon), typeof(PackIconKind), typeof(MainWindow));

        private static readonly DependencyProperty AreAnimationsDisabledProperty =
            DependencyProperty.Register(nameof(AreAnimationsDisabled), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty IsSupportAvailableProperty =
            DependencyProperty.Register(nameof(IsSupportAvailable), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty AutotunerToolLogoProperty =
            DependencyProperty.Register(nameof(AutotunerToolLogoProxy), typeof(Viewbox), typeof(MainWindow));

        private static readonly DependencyProperty LogPanelProperty =
            DependencyProperty.Register(nameof(LogPanel), typeof(LogPanel), typeof(MainWindow));

        private static readonly DependencyProperty DTCPanelProperty =
            DependencyProperty.Register(nameof(DTCPanel), typeof(DTCPanel), typeof(MainWindow));

        /// <summary>
        /// The only registration here with metadata: when OperationPanel gets a different value,
        /// WPF calls the static OnOperationPanelProperty_Changed with the old and new value;
        /// setting the same value again does not call it.
        /// </summary>
        private static readonly DependencyProperty OperationPanelProperty =
            DependencyProperty.Register(nameof(OperationPanel), typeof(OperationPanel), typeof(MainWindow), new PropertyMetadata(OnOperationPanelProperty_Changed));

        /// <summary>
        /// These fields are public, unlike most above, so other classes can pass them to GetValue,
        /// SetValue or a binding directly.
        /// </summary>
        public static readonly DependencyProperty IsSplashScreenWaitingPanelVisibleProperty =
            DependencyProperty.Register(nameof(IsSplashScreenWaitingPanelVisible), typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty IsSplashScreenVisibleProperty =
            DependencyProperty.Register(nameof(IsSplashScreenVisible), typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty IsOfflineModeProperty =
            DependencyProperty.Register(nameof(IsOfflineMode), typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty IsVinDecodeRunningProperty =
            DependencyProperty.Register(nameof(IsVinDecodeRunning), typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty IsAutoDetectEnabledProperty =
            DependencyProperty.Register(nameof(IsAutoDetectEnabled), typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty OfflineEcuListDateProperty =
            DependencyProperty.Register(nameof(OfflineEcuListDate), typeof(string), typeof(MainWindow));

        public static readonly DependencyProperty IsDarkModeEnabledProperty =
            DependencyProperty.Register(nameof(IsDarkModeEnabled), typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty OpeningEffectProperty =
            DependencyProperty.Register(nameof(OpeningEffectProperty), typeof(TransitionEffectBase), typeof(MainWindow));

        public static readonly DependencyProperty TransitionFadeEffectProperty =
            DependencyProperty.Register(nameof(TransitionFadeEffectProperty), typeof(TransitionEffectBase), typeof(MainWindow));

        private static readonly DependencyProperty IsVoltageVisibleProperty =
            DependencyProperty.Register(nameof(IsVoltageVisible), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty IsCurrentVisibleProperty =
            DependencyProperty.Register(nameof(IsCurrentVisible), typeof(bool), typeof(MainWindow));

        private static readonly DependencyProperty IsBetaGUIProperty =
            DependencyProperty.Register(nameof(IsBetaGUI), typeof(bool), typeof(MainWindow));

        /// <summary>
        /// Filled in the constructor and also assigned to the XAML snackbar, so code that queues
        /// messages through this property reaches the visible snackbar.
        /// </summary>
        public static readonly DependencyProperty SnackbarQueueProperty =
            DependencyProperty.Register(nameof(SnackbarQueue), typeof(SnackbarMessageQueue), typeof(MainWindow));
        #endregion

        /// <summary>
        /// One NLog logger for the class, named after MainWindow; every log call in this window
        /// goes through it.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Capacity handed to the LatestVehicleList created in the constructor.
        /// </summary>
        public static readonly int DefaultLatestVehicleLimit = 10;
        public static readonly string TempDataPathLocationBaseUri = "file://";
        public static readonly double ToolBarHeight = 30.0;
        public static readonly double MainFrameMargin = 5.0;
        /// <summary>
        /// Evaluated once at type initialization as
        /// LocalApplicationData\ATfiles\&lt;CompanyDirectoryName setting&gt;; it is a different
        /// folder from the ATfiles folder under the temp path that the constructor deletes.
        /// </summary>
        public static readonly string TempAutotunerDirectory = Path.GetFullPath(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATfiles"), Britetec.Properties.Settings.Default.CompanyDirectoryName));
        /// <summary>
        /// 10 × 1024 × 1024 = 10485760 bytes.
        /// </summary>
        public static readonly int DataPackageSizeLimit = 10485760;  //10MB
        /// <summary>
        /// The log carousel, the logs of earlier sessions under the log folder; a support archive
        /// takes those of the last LAST_X_DAYS_TO_EXPORT days.
        /// </summary>
        public static readonly string LOG_FILES_LOG_D_DIRECTORY = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.REL_PATH_LOG_FILE, "log.d");
        public static readonly int LAST_X_DAYS_TO_EXPORT = 7;
        /// <summary>
        /// Same number as MaxPathLength below, but the two constants are independent.
        /// </summary>
        public static readonly int WindowMinimumHeight = 260;
        /// <summary>
        /// The language of the web pages the program opens when the user's language has none.
        /// </summary>
        public static readonly string DefaultUILanguage = "en";
        /// <summary>
        /// The longest path a file chosen to save to may have (the Windows path limit).
        /// </summary>
        public static readonly int MaxPathLength = 260;
        /// <summary>
        /// Log files of earlier sessions older than this many days are removed.
        /// </summary>
        private const int logRetentionDays = 30;

        /// <summary>
        /// Multicast delegate of all back-click subscribers; null when none are registered, and
        /// changed only through the compare-and-swap loops below.
        /// </summary>
        private BackClickEventHandler _backClickEventHandler;
        private Britetec.Controllers.SamProxy _samProxy;
        private Britetec.Controllers.NewsProxy _newsProxy;
        private readonly string _middleWareProxyBaseUri;
        private readonly string _samProxyBaseUri;
        private readonly string _authServerBaseUri;
        private readonly string _authClientId;
        private readonly string _authAudience;
        private readonly string _newsServerBaseUri;
        private readonly string _newsServerNewsPath;
        private readonly string _newsServerApiKey;

        /// <summary>
        /// Effect and wipe instances are built once per window and reused; all but the None effect
        /// run for 100 ms.
        /// </summary>
        private readonly TransitionEffect _noTransitionEffect = new TransitionEffect(TransitionEffectKind.None);
        private readonly TransitionEffect _expandInEffect = new TransitionEffect(TransitionEffectKind.ExpandIn) { Duration = TimeSpan.FromMilliseconds(100) };
        private readonly TransitionEffect _fadeInEffect = new TransitionEffect(TransitionEffectKind.FadeIn) { Duration = TimeSpan.FromMilliseconds(100) };
        private readonly ITransitionWipe _slideLeftWipe = new SlideWipe { Direction = SlideDirection.Left, Duration = TimeSpan.FromMilliseconds(100) };
        private readonly ITransitionWipe _slideRightWipe = new SlideWipe { Direction = SlideDirection.Right, Duration = TimeSpan.FromMilliseconds(100) };

        /// <summary>
        /// Set to -1 in the constructor before any logo click is counted.
        /// </summary>
        private int _clickedLogoFourTimes;
        private System.Windows.Threading.DispatcherTimer _logoClickTimer;
        private bool _authenticationOnGoing;
        private int _windowStateCounter;
        /// <summary>
        /// Last known window position and size, kept as plain doubles.
        /// </summary>
        private double _lastWindowTop;
        private double _lastWindowLeft;
        private double _lastWindowWidth;
        private double _lastWindowHeight;
        /// <summary>
        /// The panel shown before the current one and the one shown now.
        /// </summary>
        private UIElement _previousPanel;
        private UIElement _currentPanel;
        private bool _wakeupRefreshCompleted;
        /// <summary>
        /// The newest news item read before this start; -1 when none is known.
        /// </summary>
        private int _lastReadNewsId = -1;
        private System.Windows.Threading.DispatcherTimer _newsTimer;
        private UIElement _splashScreen;
        private Britetec.EcuSelection EcuSelection;
        private SlaveFilesPanel SlaveFilesPanel;
        private ATEcuList _ecuList;
        public View.Panel.QuickSearchResults QuickSearchResults;
        private NewsList NewsPanel;
        private SettingsPanel UserSettingsPanel;
        private Stopwatch _stopwatch;
        private bool _isNetworkRefreshRunning;
        /// <summary>
        /// Created here at field initialization, unlike _statusTimer and _newsTimer, which start
        /// null.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _networkRefreshTimer = new System.Windows.Threading.DispatcherTimer();
        private System.Windows.Threading.DispatcherTimer _statusTimer;
        private MessageBoxWindow _messageBoxWindow;
        private bool _isClosing;
        /// <summary>
        /// Messages and file names collected without duplicates through AddLastCheckedSwFile; the
        /// constructor adds the custom-colors warning here.
        /// </summary>
        private List<string> LastCheckedSwFiles;
        private Britetec.Operations.UnlockWorker _unlockWorker;
        private Britetec.Operations.UpgradeWorker _upgradeWorker;

        /// <summary>
        /// Adds c without a lock: the loop reads the delegate, combines it with c, and
        /// CompareExchange stores the result only if the field still holds what was read. If
        /// another thread changed it in between, CompareExchange returns that newer value and the
        /// loop retries, so no concurrent subscription is lost.
        /// </summary>
        public void RegisterForBackClickEvent(BackClickEventHandler c)
        {
            BackClickEventHandler current = _backClickEventHandler;
            BackClickEventHandler expected;
            do
            {
                expected = current;
                // Combine with a null expected yields c itself; with a null c it yields expected
                // unchanged.
                BackClickEventHandler combined = (BackClickEventHandler)Delegate.Combine(expected, c);
                current = Interlocked.CompareExchange(ref _backClickEventHandler, combined, expected);
            } while (current != expected);
        }

        /// <summary>
        /// Mirror of RegisterForBackClickEvent using Delegate.Remove, which removes the last
        /// occurrence of c's invocation list.
        /// </summary>
        public void UnregisterForBackClickEvent(BackClickEventHandler c)
        {
            BackClickEventHandler current = _backClickEventHandler;
            BackClickEventHandler expected;
            do
            {
                expected = current;
                // If c was never added, Remove returns expected unchanged and the loop ends after
                // one pass; removing the only handler leaves null.
                BackClickEventHandler reduced = (BackClickEventHandler)Delegate.Remove(expected, c);
                current = Interlocked.CompareExchange(ref _backClickEventHandler, reduced, expected);
            } while (current != expected);
        }

        /// <summary>
        /// Added: the close button's action for the screens that end the program (DTCPanel, when the
        /// DTC reader can't start); as the window's own close button does, it shuts the program down.
        /// </summary>
        public void btClose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        #region De/Constructors

        /// <summary>
        /// Steps run in a fixed order: addresses, proxies, panels, InitializeComponent, splash
        /// state, bindable defaults, temp cleanup, styling, quick search, timers, sounds, saved
        /// mute state. Panels need MiddleWareProxy, and the code after InitializeComponent needs
        /// the XAML-named elements SplashScreen, QuickSearchBar and snackbar.
        /// </summary>
        public MainWindow()
        {
            // Must exist before AddLastCheckedSwFile is called further down.
            LastCheckedSwFiles = new List<string>();
            WindowMaximized = false;

            AppVersion = GetAppVersion(false);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            
            // Subscribes to unhandled exceptions on the application's dispatcher, which covers
            // every window of the application, not only this one.
            Application.Current.DispatcherUnhandledException += App_OnDispatcherUnhandledException;
            
            // The cast gives null if the running Application is not an App, and the first member
            // access below would then throw NullReferenceException.
            var currentApp = (Application.Current as App);

            // Production addresses are the defaults; the two flags below swap in staging addresses
            // only where the staging setting is non-empty.
            _middleWareProxyBaseUri = Britetec.Properties.Settings.Default.ApiProdNoJwtUri;
            _samProxyBaseUri = Britetec.Properties.Settings.Default.ApiProdUri;
            HelpServerBaseUri = Britetec.Properties.Settings.Default.AirtableHelpProdUri;

            // NotUseJwt switches the middleware and help addresses, and Staging switches the
            // account API and help addresses. For example, NotUseJwt true, Staging false and an
            // empty ApiStageNoJwtUri leave the middleware on ApiProdNoJwtUri, while help moves to
            // the staging help address if one is set.
            if (currentApp.NotUseJwt)
            {
                if (!String.IsNullOrEmpty(Britetec.Properties.Settings.Default.ApiStageNoJwtUri))
                {
                    _middleWareProxyBaseUri = Britetec.Properties.Settings.Default.ApiStageNoJwtUri;
                }

                if (!String.IsNullOrEmpty(Britetec.Properties.Settings.Default.AirtableHelpStageUri))
                {
                    HelpServerBaseUri = Britetec.Properties.Settings.Default.AirtableHelpStageUri;
                }
            }
            if (currentApp.Staging)
            {
                if (!String.IsNullOrEmpty(Britetec.Properties.Settings.Default.ApiStageUri))
                {
                    _samProxyBaseUri = Britetec.Properties.Settings.Default.ApiStageUri;
                }

                if (!String.IsNullOrEmpty(Britetec.Properties.Settings.Default.AirtableHelpStageUri))
                {
                    HelpServerBaseUri = Britetec.Properties.Settings.Default.AirtableHelpStageUri;
                }
            }

            // Logs the chosen addresses and both flags so the environment of a session can be read
            // from the log.
            logger.Info("Autotuner ProxyServer Configuration:", new object[] { nameof(MainWindow), currentApp.NotUseJwt, currentApp.Staging, _middleWareProxyBaseUri, _samProxyBaseUri });
            // The NotUseJwt flag only chose the base address above; the proxy itself is created
            // with useJwtAuthentication set to true either way.
            MiddleWareProxy = new MwProxy(this, _middleWareProxyBaseUri, _samProxyBaseUri, useJwtAuthentication: true);
            // Raises ServicePointManager's limit on concurrent connections per host (two by
            // default for client applications on .NET Framework) so parallel requests to one
            // server are not queued behind each other.
            ServicePointManager.DefaultConnectionLimit = 200;

            // Handlers are attached right after construction, before any panel is created with
            // this proxy.
            MiddleWareProxy.PropertyChanged += OnMiddleWareProxyPropertyChanged;
            MiddleWareProxy.EcuListUpdated += MiddleWareProxy_EcuListUpdated;

            _authServerBaseUri = Britetec.Properties.Settings.Default.AuthenticationUri;
            _authClientId = Britetec.Properties.Settings.Default.AuthenticationClientId;
            _authAudience = Britetec.Properties.Settings.Default.AuthenticationAudience;

            // Account and login proxy; it gets the version string from GetAppVersion(true), while
            // the displayed AppVersion above uses GetAppVersion(false).
            _samProxy = new Britetec.Controllers.SamProxy(this, _authServerBaseUri, _authClientId, _authAudience, GetAppVersion(true));

            _newsServerBaseUri = Britetec.Properties.Settings.Default.NewsHubUri;
            _newsServerNewsPath = Britetec.Properties.Settings.Default.NewsServerPath;
            _newsServerApiKey = Britetec.Properties.Settings.Default.NewsApiKey;

            // Note the argument order: API key before news path.
            _newsProxy = new Britetec.Controllers.NewsProxy(this, _newsServerBaseUri, _newsServerApiKey, _newsServerNewsPath, GetAppVersion(true));

            // EcuSelection gets BackClickCallback for its back navigation, and a selected ECU
            // makes the window choose its next panel through RenderPanelBasedOnProtocol.
            EcuSelection = new Britetec.EcuSelection(this, MiddleWareProxy, new BackClickCallBackHandler(BackClickCallback));
            EcuSelection.RegisterForATEcuSelectedEvent(RenderPanelBasedOnProtocol);

            SlaveFilesPanel = new SlaveFilesPanel(this, MiddleWareProxy);

            //Adding news and userdatasettings
            NewsPanel = new NewsList(this, MiddleWareProxy);
            // All panels share the one MiddleWareProxy instance created above.
            UserSettingsPanel = new SettingsPanel(this, MiddleWareProxy);

            //Adding Errorcode panel
            DTCPanel = new DTCPanel(this, MiddleWareProxy);
            // LogPanel and DTCPanel are stored in dependency properties, so bindings can reach
            // them.
            LogPanel = new LogPanel(this, MiddleWareProxy);
            // Its error and refusal paths go back as the toolbar's back button does.
            LogPanel.Back += BackButton_OnClick;

            //Data for QuickSearch Results
            QuickSearchResults = new View.Panel.QuickSearchResults(this, EcuSelection);

            // Quick search results that pick a protocol reuse RenderPreviousTarget with no further
            // selection arguments.
            QuickSearchResults.RegisterForAggregatedProtocolSelectedEvent(protocol => RenderPreviousTarget(protocol, null, null));

            _authenticationOnGoing = false;

            // XAML-named elements exist only after this call; nothing above may use them.
            InitializeComponent();

            // Kept in a field so the splash screen can be referenced as a plain UIElement later.
            _splashScreen = SplashScreen;

            // Called on the constructing UI thread, so Invoke runs the delegate at once. The main
            // panel state is marked occupied by the splash screen's ID for 750 ms, during which
            // the thread sleeps, and is then released.
            this.Dispatcher.Invoke(() =>
            {
                PanelDispatcherStates.MainPanelState.IsStateOccupied = true;
                PanelDispatcherStates.MainPanelState.PanelDispatcherId = SplashScreen.SplashPanelDispatcherId;
                Thread.Sleep(750);
                PanelDispatcherStates.MainPanelState.IsStateOccupied = false;
            });
            // Uses DefaultLatestVehicleLimit, so at most ten entries by that setting.
            LatestPreparedVehicles = new LatestVehicleList(DefaultLatestVehicleLimit, MiddleWareProxy);

            DeviceStatusText = Britetec.Properties.Resources.NotConnectedToATInterface;
            UnreadNews = 0;
            OnNewsPanel = false;
            _clickedLogoFourTimes = -1;
            // Bindings in the XAML resolve against this window's own properties.
            this.DataContext = this;

            // Created during development
            if ((Application.Current as App).DevelopmentMode)
            {
                IsOperatorMode = true;
                chkChangeModeInternal((Application.Current as App).DevelopmentMode);
            }

            // Delete temporally generated Files
            try
            {
                // Deletes the ATfiles folder under the user's temp path with all its contents. Any
                // failure, such as a file still in use, is only logged; startup continues and the
                // folder may be left partly deleted.
                string Path_ATfiles = Path.Combine(Path.GetTempPath(), "ATfiles");
                if (Directory.Exists(Path_ATfiles))
                {
                    Directory.Delete(Path_ATfiles, true);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "[ERROR] <MainWindow> Deleting Autotuner temp files");
            }

            // SystemEvents.PowerModeChanged is static and is raised on suspend, resume and
            // power-status changes; the window stays referenced by it while subscribed.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Styling
            AreAnimationsDisabled = currentApp.DisableAnimations;
            // Animation, dark-mode and image settings come from the App and are applied before the
            // window is shown; the icon setters must follow the flags they reflect.
            SetAnimationIcons(AreAnimationsDisabled);
            IsDarkModeEnabled = currentApp.EnableDarkMode;
            ThemeSwitcher.SetDarkMode(IsDarkModeEnabled);
            SetThemeIcons(IsDarkModeEnabled);
            LoadWindowImages(currentApp, IsDarkModeEnabled);
            // A failed custom-colour load does not stop startup; a message is only added to
            // LastCheckedSwFiles.
            if (!currentApp.CheckCustomColors())
            {
                AddLastCheckedSwFile(Britetec.Properties.Resources.CustomColorsCannotBeLoaded);
            }

            // Styling: QuickSearch
            QuickSearchBar.RegisterForQuickSearchStartedEvent(HanldeImmediateQuerySearch);
            QuickSearchBar.RegisterForSavePreviousPanel(InitializeState);
            QuickSearchBar.RegisterForQuickSearchTextChangedEvent(QuickSearchResults.Search);

            // The splash screen gets the same EcuSelection, and its selection handler is the same
            // RenderPanelBasedOnProtocol that EcuSelection uses.
            SplashScreen.CustomThemeLoaded = true;
            SplashScreen.EcuSelectionP = EcuSelection;

            SplashScreen.AddEcuSelectionHandler(RenderPanelBasedOnProtocol);

            // Started at construction, so elapsed time counts from window creation.
            this._stopwatch = Stopwatch.StartNew();

            StartNetworkInterfaceRefreshRate();

            // In MaterialDesign's SnackbarMessageQueue the constructor argument is how long each
            // message stays shown, here one second.
            SnackbarQueue = new SnackbarMessageQueue(TimeSpan.FromMilliseconds(1000));
            snackbar.MessageQueue = SnackbarQueue;

            // The players are static on OperationPanel, so they are shared by all its instances
            // and created only once per process. A later MainWindow finds them non-null and skips
            // this block.
            if (Britetec.OperationPanel.SuccessSoundPlayer == null)
            {
                Britetec.OperationPanel.SuccessSoundPlayer = new System.Windows.Media.MediaPlayer
                {
                    IsMuted = true,
                    Volume = 1
                };
                // MediaPlayer.Open loads asynchronously; the loaded flag below only records that
                // Open was called, and a load failure arrives later through MediaFailed.
                Britetec.OperationPanel.SuccessSoundPlayer.Open(new Uri("Resources/success.mp3", UriKind.Relative));
                Britetec.OperationPanel.SuccessSoundPlayer.IsMuted = false;
                Britetec.OperationPanel.IsSuccessSoundLoaded = true;
                Britetec.OperationPanel.SuccessSoundPlayer.MediaFailed += SuccessSound_OnMediaFailed;
            }
            // Same steps for the failure sound.
            if (Britetec.OperationPanel.FailureSoundPlayer == null)
            {
                Britetec.OperationPanel.FailureSoundPlayer = new System.Windows.Media.MediaPlayer
                {
                    IsMuted = true,
                    Volume = 1
                };
                Britetec.OperationPanel.FailureSoundPlayer.Open(new Uri("Resources/failure.mp3", UriKind.Relative));
                Britetec.OperationPanel.FailureSoundPlayer.IsMuted = false;
                Britetec.OperationPanel.IsFailureSoundLoaded = true;
                Britetec.OperationPanel.FailureSoundPlayer.MediaFailed += FailureSound_OnMediaFailed;
            }

            // OpenSubKey returns null when the key is absent under HKEY_CURRENT_USER, and the mute
            // setting then keeps its default of false.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Britetec.Properties.Settings.Default.RegistryPath))
            {
                if (key != null)
                {
                    // A value stored as anything other than a string, such as a DWORD, makes the
                    // cast yield null and is ignored like a missing value.
                    string value = key.GetValue(Properties.Settings.Default.RegistryAutotunerIsSoundMuted) as string;
                    if (value != null)
                    {
                        try
                        {
                            // Convert.ToBoolean accepts "True" or "False" in any case, with
                            // surrounding white space. For example, "true" gives muted, with
                            // MuteSoundIcon VolumeOff and UnmuteSoundIcon VolumeHigh.
                            IsSoundMuted = Convert.ToBoolean(value);
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Setting sound mute from registry: " + IsSoundMuted.ToString());
                            }
                            if (IsSoundMuted)
                            {
                                MuteSoundIcon = PackIconKind.VolumeOff;
                                UnmuteSoundIcon = PackIconKind.VolumeHigh;
                            }
                            else
                            {
                                MuteSoundIcon = PackIconKind.VolumeHigh;
                                UnmuteSoundIcon = PackIconKind.VolumeOff;
                            }
                        }
                        catch (FormatException)
                        {
                            logger.Error("Error on parsing registry entry for is sound muted. Content of registry entry: \"" + key.GetValue(Properties.Settings.Default.RegistryAutotunerIsSoundMuted)?.ToString() + "\". Expected boolean data type.");
                            IsSoundMuted = false;
                        }
                    }
                }
            }
        }



        #endregion

        /// <summary>
        /// False at construction; only this class can change it.
        /// </summary>
        public bool WindowMaximized { get; private set; }

        /// <summary>
        /// Set only in the constructor, to the production or staging help address chosen there.
        /// </summary>
        public string HelpServerBaseUri { get; private set; }

        public SnackbarMessageQueue SnackbarQueue
        {
            get { return (SnackbarMessageQueue)GetValue(SnackbarQueueProperty); }
            set { SetValue(SnackbarQueueProperty, value); }
        }

        public Viewbox AutotunerToolLogoProxy
        {
            get { return (Viewbox)GetValue(AutotunerToolLogoProperty); }
            // Stores a Viewbox element in a dependency property; the setter is dispatched like the
            // theme and icon setters.
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(AutotunerToolLogoProperty, value)); }
        }

        public TransitionEffectBase TransitionOpeningEffect
        {
            get { return (TransitionEffectBase)GetValue(OpeningEffectProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(OpeningEffectProperty, value)); }
        }

        public TransitionEffectBase TransitionFadeEffect
        {
            get { return (TransitionEffectBase)GetValue(TransitionFadeEffectProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(TransitionFadeEffectProperty, value)); }
        }

        public bool IsSplashScreenWaitingPanelVisible
        {
            get { return (bool)GetValue(IsSplashScreenWaitingPanelVisibleProperty); }
            set { SetValue(IsSplashScreenWaitingPanelVisibleProperty, value); }
        }

        public bool IsSplashScreenVisible
        {
            get { return (bool)GetValue(IsSplashScreenVisibleProperty); }
            set { SetValue(IsSplashScreenVisibleProperty, value); }
        }

        public bool IsOfflineMode
        {
            get { return (bool)GetValue(IsOfflineModeProperty); }
            set { SetValue(IsOfflineModeProperty, value); }
        }

        public bool IsVinDecodeRunning
        {
            get { return (bool)GetValue(IsVinDecodeRunningProperty); }
            set { SetValue(IsVinDecodeRunningProperty, value); }
        }

        public bool IsAutoDetectEnabled
        {
            get { return (bool)GetValue(IsAutoDetectEnabledProperty); }
            set { SetValue(IsAutoDetectEnabledProperty, value); }
        }

        public string OfflineEcuListDate
        {
            get { return (string)GetValue(OfflineEcuListDateProperty); }
            set { SetValue(OfflineEcuListDateProperty, value); }
        }

        public bool IsDarkModeEnabled
        {
            get { return (bool)GetValue(IsDarkModeEnabledProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(IsDarkModeEnabledProperty, value)); }
        }

        /// <summary>
        /// Read by SetAnimationIcons in the constructor right after it is set from the App.
        /// </summary>
        public bool AreAnimationsDisabled
        {
            get { return (bool)GetValue(AreAnimationsDisabledProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(AreAnimationsDisabledProperty, value)); }
        }

        public PackIconKind ThemeBaseIcon
        {
            get { return (PackIconKind)GetValue(ThemeBaseIconProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(ThemeBaseIconProperty, value)); }
        }

        public PackIconKind ThemeAlternativeIcon
        {
            get { return (PackIconKind)GetValue(ThemeAlternativeIconProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(ThemeAlternativeIconProperty, value)); }
        }

        public PackIconKind MuteSoundIcon
        {
            get { return (PackIconKind)GetValue(MuteSoundIconProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(MuteSoundIconProperty, value)); }
        }

        public PackIconKind UnmuteSoundIcon
        {
            get { return (PackIconKind)GetValue(UnmuteSoundIconProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(UnmuteSoundIconProperty, value)); }
        }

        public bool IsSoundMuted
        {
            get { return (bool)GetValue(IsSoundMutedProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(IsSoundMutedProperty, value)); }
        }

        public PackIconKind EnableAnimationsIcon
        {
            get { return (PackIconKind)GetValue(EnableAnimationsIconProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(EnableAnimationsIconProperty, value)); }
        }

        public PackIconKind DisableAnimationsIcon
        {
            get { return (PackIconKind)GetValue(DisableAnimationsIconProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(DisableAnimationsIconProperty, value)); }
        }

        /// <summary>
        /// List.Contains compares strings by value, so each text is kept once and in first-added
        /// order; a null entry is likewise kept once.
        /// </summary>
        public void AddLastCheckedSwFile(string swFile)
        {
            if (!LastCheckedSwFiles.Contains(swFile))
            {
                LastCheckedSwFiles.Add(swFile);
            }
        }

        /// <summary>
        /// The five selection flags and RedoOperationWorkerButton are not dispatched, so they must
        /// be set from the window's own thread; WPF throws InvalidOperationException otherwise.
        /// </summary>
        public bool VehicleTypeSelectionCompleted
        {
            get { return (bool)GetValue(VehicleTypeSelectionCompletedProperty); }
            set { SetValue(VehicleTypeSelectionCompletedProperty, value); }
        }

        public bool BrandSelectionCompleted
        {
            get { return (bool)GetValue(BrandSelectionCompletedProperty); }
            set { SetValue(BrandSelectionCompletedProperty, value); }
        }

        public bool ModelSelectionCompleted
        {
            get { return (bool)GetValue(ModelSelectionCompletedProperty); }
            set { SetValue(ModelSelectionCompletedProperty, value); }
        }

        public bool EngineSelectionCompleted
        {
            get { return (bool)GetValue(EngineSelectionCompletedProperty); }
            set { SetValue(EngineSelectionCompletedProperty, value); }
        }

        public bool MethodSelectionCompleted
        {
            get { return (bool)GetValue(MethodSelectionCompletedProperty); }
            set { SetValue(MethodSelectionCompletedProperty, value); }
        }

        public string RedoOperationWorkerButton
        {
            get { return (string)GetValue(RedoOperationWorkerButtonProperty); }
            set { SetValue(RedoOperationWorkerButtonProperty, value); }
        }

        /// <summary>
        /// DeviceId, MasterId, HwVersion and AppVersion have private setters, so only this window
        /// changes them.
        /// </summary>
        public uint DeviceId
        {
            get { return (uint)GetValue(DeviceIdProperty); }
            private set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(DeviceIdProperty, value)); }
        }

        public uint MasterId
        {
            get { return (uint)GetValue(MasterIdProperty); }
            private set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(MasterIdProperty, value)); }
        }

        public ATHardwareVersion HwVersion
        {
            get { return (ATHardwareVersion)GetValue(HardwareVersionProperty); }
            private set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(HardwareVersionProperty, value)); }
        }

        public string AppVersion
        {
            get { return (string)GetValue(AppVersionProperty); }
            private set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(AppVersionProperty, value)); }
        }

        public string OpeningHours
        {
            get { return (string)GetValue(OpeningHoursProperty); }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(OpeningHoursProperty, value)); }
        }

        /// <summary>
        /// The getter also goes through ATTools.InvokeOnDispatcher and copies the value out through
        /// a captured local. If the delegate has not run when that call returns, the getter returns
        /// the initial false.
        /// </summary>
        public bool IsSupportAvailable
        {
            get { bool value = false; ATTools.InvokeOnDispatcher(this.Dispatcher, () => value = (bool)GetValue(IsSupportAvailableProperty)); return value; }
            set { ATTools.InvokeOnDispatcher(this.Dispatcher, () => SetValue(IsSupportAvailableProperty, value)); }
        }

        /// <summary>
        /// The settings panel's account, settings and help buttons: the account server's page, the
        /// settings panel, the online help.
        /// </summary>
        public void ShowProfilePage() => Process.Start(Britetec.Properties.Settings.Default.AuthenticationUri);

        /// <summary>
        /// Shows the settings panel created in the constructor, through the window's normal panel
        /// rendering.
        /// </summary>
        public void ShowSettingsPage() => RenderTarget(UserSettingsPanel);

        /// <summary>
        /// Uses the help address chosen in the constructor, so the staging flags also decide which
        /// help site opens.
        /// </summary>
        public void ShowHelpPage() => Process.Start(HelpServerBaseUri);

        /// <summary>
        /// Setter only, so it cannot be read back; false sets Hidden, which, unlike Collapsed,
        /// keeps the panel's layout space.
        /// </summary>
        public bool OnUserSettingsPanel
        {
            set => ATTools.InvokeOnDispatcher(this.Dispatcher, () => UserSettingsPanel.Visibility = value ? Visibility.Visible : Visibility.Hidden);
        }

        /// <summary>
        /// Static and read from App on each call; the value "system" maps to "en". Any other value
        /// is returned unchanged, including null, and the cast throws NullReferenceException if the
        /// application is not an App.
        /// </summary>
        public static string UILanguage
        {
            get
            {
                string language = null;
                if ((Application.Current as App).UILanguage == "system")
                {
                    language = "en";
                }
                else
                {
                    language = (Application.Current as App).UILanguage;
                }
                return language;
            }
        }
    }
}
