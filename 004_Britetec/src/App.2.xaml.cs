/*
 * Startup, shutdown and theme logic for the WPF application object. OnStartup runs once at launch
 * and fills a set of flags that other code reads through the public properties. It logs the
 * environment and starts a background gRPC warmup. It stops if the named mutex is already held,
 * then checks for the WebView2 runtime. It reads language, datalog and display-filter values from
 * the application's HKCU registry key before applying command-line switches through option
 * callbacks. The backup guard, development mode, dark mode and animation flags are settled last,
 * because their rules depend on both sources. OnExit blocks until the gRPC clients shut down.
 * DarkenAppBackgroundColor rewrites two colour brushes, plus a darker brush derived from one of
 * them, in the application resources, using optional registry overrides.
 */
namespace Britetec
{
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Win32;
    using NLog;
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using Britetec.Hardware;
    using Britetec.Properties;
    using Britetec.Tools;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed partial class App : Application
    {
        #region Fields

        /// <summary>
        /// Static, so one logger is shared by every call in the class. The Debug calls below are
        /// guarded by IsDebugEnabled, so their arguments, such as the process name lookup, are
        /// skipped when that level is off.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();// Nlog       
        /// <summary>
        /// Named mutex created in OnStartup with initial ownership. It is kept in a field so the
        /// object, and with it the single-instance claim, stays referenced for the life of the App
        /// instance rather than only for the OnStartup call.
        /// </summary>
        private Mutex? apiMutex;
        /// <summary>
        /// Culture name taken from the registry Language value, such as en-GB. It stays null when
        /// the key or a string value is missing.
        /// </summary>
        private string? uiLanguage = null;
        /// <summary>
        /// Set by the dev switch. It gates Lua script compilation, is the only case in which the
        /// pre-patch backup may be skipped, and forces news, miniatures and animations off.
        /// </summary>
        private bool developmentMode = false;
        private bool scriptDevelopmentAvailable = false;
        /// <summary>
        /// Holds null unless development mode is on and the LuaCompiler constructor completed
        /// without LuaCompilerException.
        /// </summary>
        private LuaCompiler? scriptDevelopmentCompiler = null;
        private bool staging = false;
        /// <summary>
        /// Never assigned in OnStartup; only the public IsDemoMode setter changes it.
        /// </summary>
        private bool demoMode = false;
        private bool disableBackup = false;
        private bool disableUpdateCheck = false;
        private bool disableEcuListUpdate = false;
        private bool disableNetworkCheck = false;
        private bool disableNewsCheck = false;
        private bool disableMiniatures = false;
        private bool disableHTTPCompression = false;
        private bool disableFilesizeCheck = false;
        private bool doNotUploadDatalog = false;
        /// <summary>
        /// Set either by the darkmode switch or, when that switch is absent, by the registry UIMode
        /// value.
        /// </summary>
        private bool enableDarkMode = false;
        /// <summary>
        /// Stays true only in development mode; OnStartup resets it to false after parsing
        /// otherwise.
        /// </summary>
        private bool disableBackupBeforePatch = false;
        private bool disableVideo = false;
        /// <summary>
        /// Ends up true when set by noanimations, by development mode, or by a registry
        /// UseAnimation value of no. It also becomes true when that registry value is missing and
        /// no is written for it.
        /// </summary>
        private bool disableAnimations = false;
        private bool notUseJwt = false;
        private bool noMaintenance = false;
        /// <summary>
        /// Result of the WebView2 check in OnStartup. It is false only when both the runtime API
        /// and the registry fallback fail to find the runtime.
        /// </summary>
        private bool isWebView2RuntileInstalled = false;
        /// <summary>
        /// Loaded from the registry NoDatalogInstructions value. It is false when the value is
        /// absent or cannot be converted.
        /// </summary>
        private bool noDatalogInstructions = false;
        /// <summary>
        /// Display filters loaded from the registry in OnStartup. They start true, and a missing or
        /// unconvertible registry value also leaves them true, so only a value that converts to
        /// false hides a category.
        /// </summary>
        private bool showCars = true;
        private bool showTractors = true;
        private bool showMotorbikes = true;
        private bool showDiesel = true;
        private bool showPetrol = true;
        private bool showElectric = true;
        private bool showHybrid = true;
        private bool showHybridPetrol = true;
        private bool showHybridDiesel = true;
        private bool showHybridGas = true;
        private bool showOBD = true;
        private bool showBench = true;
        private bool showBoot = true;
        private bool showDatalog = true;
        private bool showTCU = true;
        /// <summary>
        /// Cache for DataFolder; null until that property is first read.
        /// </summary>
        private string? dataFolder = null;
        #endregion Fields

        #region Properties
        /// <summary>
        /// Properties with a private setter can be changed only by this class, through OnStartup
        /// and the option callbacks it registers.
        /// </summary>
        public bool DevelopmentMode { get => developmentMode; private set => developmentMode = value; }
        public bool ScriptDevelopmentAvailable { get => scriptDevelopmentAvailable; private set => scriptDevelopmentAvailable = value; }
        /// <summary>
        /// Returns the nullable field as it is. It is null whenever ScriptDevelopmentAvailable is
        /// false, so check that flag before using the compiler.
        /// </summary>
        public LuaCompiler ScriptDevelopmentCompiler { get => scriptDevelopmentCompiler; private set => scriptDevelopmentCompiler = value; }        
        public bool Staging { get => staging; private set => staging = value; }
        /// <summary>
        /// IsDemoMode, UILanguage and the Show filters have public setters, so code outside this
        /// class can change them after startup.
        /// </summary>
        public bool IsDemoMode { get => demoMode; set => demoMode = value; }
        public bool DisableBackup { get => disableBackup; private set => disableBackup = value; }
        public bool DisableUpdateCheck { get => disableUpdateCheck; private set => disableUpdateCheck = value; }
        public bool DisableEcuListUpdate { get => disableEcuListUpdate; private set => disableEcuListUpdate = value; }
        public bool DisableNetworkCheck { get => disableNetworkCheck; private set => disableNetworkCheck = value; }
        public bool DisableNewsCheck { get => disableNewsCheck; private set => disableNewsCheck = value; }
        public bool DisableMiniatures { get => disableMiniatures; private set => disableMiniatures = value; }
        public bool DisableHTTPCompression { get => disableHTTPCompression; private set => disableHTTPCompression = value; }
        public bool DisableFilesizeCheck { get => disableFilesizeCheck; private set => disableFilesizeCheck = value; }
        public bool DoNotUploadDatalog { get => doNotUploadDatalog; private set => doNotUploadDatalog = value; }
        public bool EnableDarkMode { get => enableDarkMode; private set => enableDarkMode = value; }
        public bool DisableBackupBeforePatch { get => disableBackupBeforePatch; private set => disableBackupBeforePatch = value; }
        public bool DisableVideo { get => disableVideo; private set => disableVideo = value; }
        public bool DisableAnimations { get => disableAnimations; private set => disableAnimations = value; }
        public bool NotUseJwt { get => notUseJwt; private set => notUseJwt = value; }
        public bool NoMaintenance { get => noMaintenance; private set => noMaintenance = value; }
        public bool IsWebView2RuntileInstalled { get => isWebView2RuntileInstalled; private set => isWebView2RuntileInstalled = value; }
        /// <summary>
        /// Setting this property does not change any CultureInfo; OnStartup applies the cultures
        /// separately from the same registry string.
        /// </summary>
        public string? UILanguage { get => uiLanguage; set => uiLanguage = value; }
        public bool NoDatalogInstructions { get => noDatalogInstructions; private set => noDatalogInstructions = value; }
        /// <summary>
        /// Writing these filters changes only the in-memory value; nothing in this class writes
        /// them back to the registry.
        /// </summary>
        public bool ShowCars { get => showCars; set => showCars = value; }
        public bool ShowTractors { get => showTractors; set => showTractors = value; }
        public bool ShowMotorbikes { get => showMotorbikes; set => showMotorbikes = value; }
        public bool ShowDiesel { get => showDiesel; set => showDiesel = value; }
        public bool ShowPetrol { get => showPetrol; set => showPetrol = value; }
        public bool ShowElectric { get => showElectric; set => showElectric = value; }
        public bool ShowHybrid { get => showHybrid; set => showHybrid = value; }
        public bool ShowHybridPetrol { get => showHybridPetrol; set => showHybridPetrol = value; }
        public bool ShowHybridDiesel { get => showHybridDiesel; set => showHybridDiesel = value; }
        public bool ShowHybridGas { get => showHybridGas; set => showHybridGas = value; }
        public bool ShowOBD { get => showOBD; set => showOBD = value; }
        public bool ShowBench { get => showBench; set => showBench = value; }
        public bool ShowBoot { get => showBoot; set => showBoot = value; }
        public bool ShowDatalog { get => showDatalog; set => showDatalog = value; }
        public bool ShowTCU { get => showTCU; set => showTCU = value; }

        /// <summary>
        /// Computed once on first access and then cached. It is the per-user LocalApplicationData
        /// folder plus the executing assembly's name, for example ...\AppData\Local\Britetec. The
        /// SpecialFolderOption.Create option creates the base folder, but not this subfolder.
        /// </summary>
        public string DataFolder
        {
            get
            {
                if (dataFolder == null)
                {
                    // GetExecutingAssembly returns the assembly that contains App, so the
                    // subfolder name follows that assembly's simple name rather than the process
                    // name.
                    dataFolder =
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Assembly.GetExecutingAssembly().GetName().Name);
                    if (logger.IsDebugEnabled) logger.Debug("Data folder: {dataFolder}", dataFolder);
                }
                return dataFolder;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Returns true when the WebView2 runtime reports a non-empty version. An exception or an
        /// empty version hands the decision to the registry lookup, so a false result means both
        /// checks failed.
        /// </summary>
        private bool RunWebView2RuntimeCheck()
        {
            string? version;

            // Passing null as the browser folder asks the library for the installed runtime rather
            // than a copy in a given folder.
            try
            {
                // This will throw WebView2RuntimeNotFoundException if not installed
                version = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
            }
            catch (Exception ex)
            {
                logger.Warn("🚫 WebView2 check failed: " + ex.Message);
                return FallbackWebView2RegistryCheck();
            }

            if (string.IsNullOrEmpty(version))
            {
                logger.Warn("🚫 WebView2 runtime returned empty version string");
                return FallbackWebView2RegistryCheck();
            }

            return true;
        }



        /// <summary>
        /// Looks for the runtime's registration key, first machine-wide and then per user, and
        /// returns false only if both keys are missing. The keys are opened read-only and closed at
        /// once, and no values inside them are read, so an existing but empty key still counts as
        /// installed.
        /// </summary>
        bool FallbackWebView2RegistryCheck()
        {
            // Registry paths for both 64-bit and 32-bit views
            string? HKLM_path, HKCU_path;

            // On a 64-bit OS the machine-wide entry is looked up under WOW6432Node, the 32-bit
            // view of HKLM. The per-user path is the same in both branches.
            if (Environment.Is64BitOperatingSystem)
            {
                HKLM_path = $"SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}}";
                HKCU_path = $"Software\\Microsoft\\EdgeUpdate\\Clients\\{{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}}";
            }
            else
            {
                HKLM_path = $"SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}}";
                HKCU_path = $"Software\\Microsoft\\EdgeUpdate\\Clients\\{{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}}";
            }

            // First try Local Machine
            using (RegistryKey? HKLM = Registry.LocalMachine.OpenSubKey(HKLM_path))
            {
                // HKLM key missing: try the per-user key before giving up.
                if (HKLM == null)
                {
                    if (logger.IsDebugEnabled) logger.Debug("HKLM registry not found: {hklm_path} ", HKLM_path);

                    // The HKCU key is opened only to test that it exists. When it does, control
                    // leaves both using blocks and reaches the shared return true.
                    using (RegistryKey? HKCU = Registry.CurrentUser.OpenSubKey(HKCU_path))
                    {
                        if (HKCU == null)
                        {
                            logger.Error("Failed to open HKLM and HKCU registry keys at: {HKLM_path} and {HKCU_path} ", HKLM_path, HKCU_path);
                            return false;
                        }
                    }

                }
                // Reached when either key opened.
                return true;
            }
        }

        /// <summary>
        /// Runs once at launch, and the order of steps matters. The single-instance check comes
        /// before any registry writes. Registry values are read before the command line is parsed.
        /// The backup guard, development mode, dark mode and animation rules run after parsing
        /// because they depend on switch results.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // The 40 '=' characters form a separator line that marks the start of a run in the
            // log.
            logger.Info("Starting Britetec application... {separator}", new string('=', 40));

            // HostPid is turned into a string both for the log and for SetHost, so SetHost
            // receives the same text that appears in this log line.
            logger.Info("application pid {pid}", Britetec.Hardware.GrpcClients.HostPid.ToString());
            Britetec.Hardware.GrpcClients.SetHost( Britetec.Hardware.GrpcClients.HostPid.ToString());

            // Fire-and-forget on a pool thread. Startup does not wait for the warmup, and a
            // failure is only logged as a warning, so the UI can open before the warmup has
            // finished.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Britetec.Hardware.GrpcClients.WarmupAsync();
                    if (logger.IsDebugEnabled) logger.Debug("gRPC warmup completed (direct services)");
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "gRPC warmup failed (direct services)");
                }
            });

            // Only the operating system's bitness is logged; the bitness of this process can
            // differ from it.
            if (Environment.Is64BitOperatingSystem)
            {
                logger.Info("🖥️ System is 64-bit");
            }
            else
            {
                logger.Info("🖥️ System is 32-bit");
            }

            // GetEntryAssembly is the process's startup assembly. Its CodeBase path, name, version
            // and culture are logged below.
            AssemblyName appAssemblyName = Assembly.GetEntryAssembly().GetName();
            if (logger.IsDebugEnabled) logger.Debug("Current process name: {processName}", System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            logger.Info("Command line: {0}, Version: {1}, Framework: {2}", appAssemblyName.CodeBase, VersionNetFramework.GetVersionDescription(), VersionNetFramework.GetVersion());
            logger.Info("Application: {0}, Version: {1}, Culture: {2}", appAssemblyName.Name, appAssemblyName.Version, appAssemblyName.CultureInfo.Name);
            // Records which managed thread runs the dispatcher, so later log entries can be
            // matched against the UI thread id.
            logger.Info("Dispatcher thread: {0})", Application.Current.Dispatcher.Thread.ManagedThreadId);

            // https://stackoverflow.com/questions/9347073/check-whether-an-instance-of-an-application-is-already-running
            apiMutex = new Mutex(true, "Britetec_{2682B688-B6AF-4780-BAC6-96DAAAC3268E}", out bool createdNew);
            // createdNew is false when another process already created the same named mutex. In
            // that case this instance does not own it, so it tells the user and shuts down.
            if (createdNew == false)
            {
                logger.Error("App instance is already running");
                _ = ATMessageBox.Show(Dispatcher, Britetec.Properties.Resources.OtherInstanceRunning, MessageBoxButton.OK);
                // Shutdown does not end OnStartup at once; the return is what keeps the rest of
                // startup from running in the duplicate instance.
                Shutdown();
                return;
            }

            // The result is stored so other code can check it; a missing runtime does not stop
            // startup.
            IsWebView2RuntileInstalled = RunWebView2RuntimeCheck();

            // MessageBox.Show blocks until the user clicks OK, so the download page opens only
            // after the dialog closes. Startup then continues without the runtime.
            if (!IsWebView2RuntileInstalled)
            {
                logger.Error("WebView2 runtime is not installed. Please download and install it from Microsoft.");
                MessageBox.Show("The required component for browser windows (WebView2) is not installed on your system." + Environment.NewLine +
                    "Please download it from the link given, and install WebView2 to be able to use browser windows in Britetec.",
                    "WebView2 not installed.", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The returned process is discarded; startup does not wait for the browser.
                _ = Process.Start("https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section");
            }

            // Existence is tested first with a read-only open, and the key is created only when
            // that open returns null. An existing Language value is therefore never overwritten
            // here.
            bool createNewRegKey = false;

            using (RegistryKey? regKey = Registry.CurrentUser.OpenSubKey("Software\\Britetec"))
            {
                if (regKey == null)
                {
                    createNewRegKey = true;
                }
            }

            if (createNewRegKey)
            {
                try
                {
                    logger.Warn("Creating the Britetec registry keys");
                    // CreateSubKey creates the key with write access. en-GB is the first-run
                    // default, which the language step below then reads back.
                    using (RegistryKey regkey = Registry.CurrentUser.CreateSubKey("Software\\Britetec"))
                    {
                        regkey.SetValue("Language", "en-GB");

                        logger.Warn("The registry keys created");
                    }
                }
                catch (Exception ex)
                {
                    // A failure here is logged and startup continues. The following reads then
                    // find no key and the flags keep their field defaults.
                    logger.Error(ex, "Error creating the registry keys");
                    // Hoped this to be OK
                }
            }
            // The key is reopened for each group of settings below, and each block closes its
            // handle before the next one starts.
            using (RegistryKey? regKey = Registry.CurrentUser.OpenSubKey("Software\\Britetec"))
            {
                if (regKey != null)
                {
                    // Only a string value is used. A missing value, or one of another registry
                    // type, leaves UILanguage null and the cultures unchanged.
                    if (regKey.GetValue("Language") is string lang)
                    {
                        logger.Info("UI language is set to {selectedLanguage}", lang);
                        // UILanguage is set before the culture is built, so it keeps the registry
                        // text even when CultureInfo rejects that text.
                        UILanguage = lang;

                        try
                        {
                            // An unknown name such as xx-YY makes this constructor throw
                            // CultureNotFoundException, which skips all three culture assignments
                            // below.
                            CultureInfo? creator = new CultureInfo(lang);
                            // This is an ordinal, case-sensitive match: only exactly fi-FI gets
                            // the de-DE number format, while fi-fi keeps its own.
                            if (lang != null && lang.Equals("fi-FI"))
                            {
                                // The whole NumberFormatInfo is swapped, so decimal and group
                                // separators follow de-DE. Date formats and localized resources
                                // still follow the Finnish culture.
                                creator.NumberFormat = new CultureInfo("de-DE").NumberFormat;
                            }
                            // CurrentUICulture is set for the startup thread, and the two Default
                            // properties give other threads that have not set their own culture
                            // the same value. This thread's CurrentCulture is not assigned here.
                            CultureInfo.CurrentUICulture = creator;
                            CultureInfo.DefaultThreadCurrentCulture = creator;
                            CultureInfo.DefaultThreadCurrentUICulture = creator;
                        }
                        catch (CultureNotFoundException cnex)
                        { logger.Error(cnex, "Culture not found: {cultureName}", lang); }
                    }
                }
            }

            // If the key is missing, this block sets nothing and NoDatalogInstructions keeps its
            // false default.
            using (RegistryKey? regKey = Registry.CurrentUser.OpenSubKey("Software\\Britetec"))
            {
                if (regKey != null)
                {
                    // Any registry type is passed to Convert.ToBoolean. A DWORD 0 gives false and
                    // 1 gives true, and the string True or false parses regardless of case. A
                    // string such as 1 or yes throws, and the result falls back to false.
                    if (regKey.GetValue("NoDatalogInstructions") is object nllr)
                    {
                        // Yes, there is a value here
                        try
                        {
                            NoDatalogInstructions = Convert.ToBoolean(nllr);
                            if (NoDatalogInstructions)
                            {
                                logger.Info("No datalog instructions are to be shown");
                            }
                        }
                        catch (Exception)
                        {
                            NoDatalogInstructions = false;
                        }
                    }
                    else
                    {
                        // No value means the instructions are shown; this matches the field's
                        // starting value.
                        NoDatalogInstructions = false;
                    }
                }
            }

            // The same conversion rules as above apply, but every Show filter falls back to true.
            // Example: ShowTractors as DWORD 0 hides tractors, while the string no fails
            // conversion and keeps them shown.
            using (RegistryKey? regKey = Registry.CurrentUser.OpenSubKey("Software\\Britetec"))
            {
                if (regKey != null)
                {
                    if (regKey.GetValue("ShowCars") is object scv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowCars = Convert.ToBoolean(scv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Cars set to {cars}", ShowCars);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Cars: Value in registry is not valid boolean");
                            logger.Info("Show Cars: setting the value true");
                            ShowCars = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Cars: Nothing in registry");
                        logger.Info("Show Cars: setting the value true");
                        ShowCars = true;
                    }

                    if (regKey.GetValue("ShowTractors") is object stv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowTractors = Convert.ToBoolean(stv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Tractors set to {tractors}", ShowTractors);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Tractors: Value in registry is not valid boolean");
                            logger.Info("Show Tractors: setting the value true");
                            ShowTractors = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Tractors: Nothing in registry");
                        logger.Info("Show Tractors: setting the value true");
                        ShowTractors = true;
                    }

                    if (regKey.GetValue("ShowMotorbikes") is object smv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowMotorbikes = Convert.ToBoolean(smv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Motorbikes set to {motorbikes}", ShowMotorbikes);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Motorbikes: Value in registry is not valid boolean");
                            logger.Info("Show Motorbikes: setting the value true");
                            ShowMotorbikes = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Motorbikes: Nothing in registry");
                        logger.Info("Show Motorbikes: setting the value true");
                        ShowMotorbikes = true;
                    }

                    if (regKey.GetValue("ShowDiesel") is object sdv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowDiesel = Convert.ToBoolean(sdv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Diesel set to {diesel}", ShowDiesel);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Diesel: Value in registry is not valid boolean");
                            logger.Info("Show Diesel: setting the value true");
                            ShowDiesel = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Diesel: Nothing in registry");
                        logger.Info("Show Diesel: setting the value true");
                        ShowDiesel = true;
                    }

                    if (regKey.GetValue("ShowPetrol") is object svv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowPetrol = Convert.ToBoolean(svv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Petrol set to {petrol}", ShowPetrol);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Petrol: Value in registry is not valid boolean");
                            logger.Info("Show Petrol: setting the value true");
                            ShowPetrol = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Petrol: Nothing in registry");
                        logger.Info("Show Petrol: setting the value true");
                        ShowPetrol = true;
                    }

                    if (regKey.GetValue("ShowElectric") is object slv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowElectric = Convert.ToBoolean(slv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Electric set for {electric} cars", ShowElectric);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Electric: Value in registry is not valid boolean");
                            logger.Info("Show Electric: setting the value true");
                            ShowElectric = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Electric: Nothing in registry");
                        logger.Info("Show Electric: setting the value true");
                        ShowElectric = true;
                    }

                    if (regKey.GetValue("ShowHybrid") is object shv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowHybrid = Convert.ToBoolean(shv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Hybrid set to {hybrid}", ShowHybrid);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Hybrid: Value in registry is not valid boolean");
                            logger.Info("Show Hybrid: setting the value true");
                            ShowHybrid = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Hybrid: Nothing in registry");
                        logger.Info("Show Hybrid: setting the value true");
                        ShowHybrid = true;
                    }

                    if (regKey.GetValue("ShowHybridPetrol") is object shpv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowHybridPetrol = Convert.ToBoolean(shpv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Hybrid PHEV Petrol set to {hybridPetrol}", ShowHybridPetrol);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Hybrid PHEV Petrol: Value in registry is not valid boolean");
                            logger.Info("Show Hybrid PHEV Petrol: setting the value true");
                            ShowHybridPetrol = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Hybrid PHEV Petrol: Nothing in registry");
                        logger.Info("Show Hybrid PHEV Petrol: setting the value true");
                        ShowHybridPetrol = true;
                    }

                    if (regKey.GetValue("ShowHybridDiesel") is object shdv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowHybridDiesel = Convert.ToBoolean(shdv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Hybrid PHEV Diesel set to {hybridDiesel}", ShowHybridDiesel);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Hybrid PHEV Diesel: Value in registry is not valid boolean");
                            logger.Info("Show Hybrid PHEV Diesel: setting the value true");
                            ShowHybridDiesel = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Hybrid Diesel: Nothing in registry");
                        logger.Info("Show Hybrid PHEV Diesel: setting the value true");
                        ShowHybridDiesel = true;
                    }

                    if (regKey.GetValue("ShowHybridGas") is object shgv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowHybridGas = Convert.ToBoolean(shgv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Hybrid Gas set to {hybridGas}", ShowHybridGas);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Hybrid Gas: Value in registry is not valid boolean");
                            logger.Info("Show Hybrid Gas: setting the value true");
                            ShowHybridGas = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Hybrid Gas: Nothing in registry");
                        logger.Info("Show Hybrid Gas: setting the value true");
                        ShowHybridGas = true;
                    }

                    if (regKey.GetValue("ShowOBD") is object oblr)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowOBD = Convert.ToBoolean(oblr);
                            if (logger.IsDebugEnabled) logger.Debug(@"Show OBD operations set to {obdOperations}", ShowOBD);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info(@"Show OBD operations: Value in registry is not valid boolean");
                            logger.Info(@"Show OBD operations: setting the value true");
                            ShowOBD = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info(@"Show OBD operations: Nothing in registry");
                        logger.Info(@"Show OBD operations: setting the value true");
                        ShowOBD = true;
                    }

                    if (regKey.GetValue("ShowBench") is object batv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowBench = Convert.ToBoolean(batv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Bench operations set to {benchOperations}", ShowBench);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Bench operations: Value in registry is not valid boolean");
                            logger.Info("Show Bench operations: setting the value true");
                            ShowBench = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Bench operations: Nothing in registry");
                        logger.Info("Show Bench operations: setting the value true");
                        ShowBench = true;
                    }

                    if (regKey.GetValue("ShowBoot") is object bovv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowBoot = Convert.ToBoolean(bovv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Boot operations set to {bootOperations}", ShowBoot);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Boot operations: Value in registry is not valid boolean");
                            logger.Info("Show Boot operations: setting the value true");
                            ShowBoot = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Boot operations: Nothing in registry");
                        logger.Info("Show Boot operations: setting the value true");
                        ShowBoot = true;
                    }

                    if (regKey.GetValue("ShowDatalog") is object slvv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowDatalog = Convert.ToBoolean(slvv);
                            if (logger.IsDebugEnabled) logger.Debug("Show Datalog operations set to {datalogOperations}", ShowDatalog);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show Datalog operations: Value in registry is not valid boolean");
                            logger.Info("Show Datalog operations: setting the value true");
                            ShowDatalog = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show Datalog operations: Nothing in registry");
                        logger.Info("Show Datalog operations: setting the value true");
                        ShowDatalog = true;
                    }

                    if (regKey.GetValue("ShowTCU") is object stlv)
                    {
                        // Yes, there is a value here
                        try
                        {
                            ShowTCU = Convert.ToBoolean(stlv);
                            if (logger.IsDebugEnabled) logger.Debug("Show TCU operations set to {tcuOperations}", ShowTCU);
                        }
                        catch (Exception)
                        {
                            // Error converting the value into boolean
                            logger.Info("Show TCU operations: Value in registry is not valid boolean");
                            logger.Info("Show TCU operations: setting the value true");
                            ShowTCU = true;
                        }
                    }
                    else
                    {
                        // Nothing in registry
                        logger.Info("Show TCU operations: Nothing in registry");
                        logger.Info("Show TCU operations: setting the value true");
                        ShowTCU = true;
                    }
                }
            }

            // Each AddOption call pairs a switch name and help text with a callback. Each callback
            // stores whether it received a non-null argument, so the flags depend on what Parse
            // passes in.
            OptionParserSetOptions parser = new OptionParserSetOptions();

            parser.AddOption("dev", Britetec.Properties.Resources.SetDevelopmentMode, SetDevelopmentMode);
            parser.AddOption("staging", Britetec.Properties.Resources.UseStagingBackend, UseStagingBackend);
            parser.AddOption("nocheckupdate", Britetec.Properties.Resources.DoNotCheckUpdates, DoNotCheckUpdates);
            parser.AddOption("noupdatecache", Britetec.Properties.Resources.DoNotUpdateEcuList, DoNotUpdateEcuList);
            parser.AddOption("nobackup", Britetec.Properties.Resources.DoNotBackupECU, DoNotBackupECU);
            parser.AddOption("nonetworkcheck", Britetec.Properties.Resources.DisableNetworkCheck, SetDisableNetworkCheck);
            parser.AddOption("nonewscheck", Britetec.Properties.Resources.DisableNewsCheck, SetDisableNewsCheck);
            parser.AddOption("nominiatures", Britetec.Properties.Resources.DisableMiniatures, SetDisableMiniatures);
            parser.AddOption("nohttpcompression", Britetec.Properties.Resources.DisableHTTPCompression, SetDisableHTTPCompression);
            parser.AddOption("nofilesizecheck", Britetec.Properties.Resources.DisableFilesizeCheck, SetDisableFilesizeCheck);
            parser.AddOption("nodatalogupload", Britetec.Properties.Resources.NoDatalogUpload, NoDatalogUpload);
            parser.AddOption("darkmode", Britetec.Properties.Resources.EnableDarkMode, SetEnableDarkMode);
            // These options and nomaintenance use literal English help text instead of resource
            // strings, so their help is not translated.
            parser.AddOption("nobackupbeforepatch", "Don't back up the ECU before patching", NoBackupBeforePatch);
            parser.AddOption("novideo", "Don't show videos", NoVideo);
            parser.AddOption("noanimations", "Don't show animations", NoAnimations);
            parser.AddOption("nojwt", "Don't use JWT, ECU online services", NoJWT);


            // nomaintenance only sets NoMaintenance; within OnStartup it affects nothing but the
            // log line below.
            parser.AddOption("nomaintenance", "Stop all operations and work only with the local resources", SetNoMaintenance);


            // Only ArgumentParserExitSuccess is caught here. It is logged as an error and startup
            // carries on with the flags as they stand at that point; any other exception from
            // Parse leaves OnStartup.
            try
            {
                parser.Parse(e.Args);
            }
            catch (ArgumentParserExitSuccess ex)
            {
                logger.Error(ex, "Failed to parse command line arguments.");
            }

            // Must follow Parse. Skipping the pre-patch backup is accepted only together with the
            // dev switch, so nobackupbeforepatch on its own is reset to false with an error log.
            if (DisableBackupBeforePatch)
            {
                if (!DevelopmentMode)
                {
                    logger.Error("Not allowed to skip backups");
                    DisableBackupBeforePatch = false;
                }
            }

            // Log the current values
            if (logger.IsInfoEnabled)
            {
                // Only flags that are true are logged, and the whole block is skipped when Info
                // logging is off.
                if (Staging)
                {
                    logger.Info("The Britetec application is started in Staging mode");
                }

                if (DevelopmentMode)
                {
                    logger.Info("The Britetec application is started in Development mode");
                }

                if (DisableUpdateCheck)
                {
                    logger.Info("The Britetec application is updates are disabled");
                }

                if (DisableEcuListUpdate)

                {
                    logger.Info("The Britetec application will not update the ECU file list");
                }

                if (DisableBackup)
                {
                    logger.Info("The Britetec application will not back up the ECU");
                }

                if (DisableNetworkCheck)
                {
                    logger.Info("The Britetec application is work in limited functionality mode without network, OBD interface will be available");
                }

                if (DisableNewsCheck)
                {
                    logger.Info("The Britetec application will not check the news");
                }

                if (DisableMiniatures)
                {
                    logger.Info("The Britetec application will not update the miniatures of the tunings in thr tuning list");
                }

                if (DisableHTTPCompression)
                {
                    logger.Info("The Britetec application will not do the HTTP compression for the requests");
                }

                if (DisableFilesizeCheck)
                {
                    logger.Info("Uploaded datalog and checksum file sizes will not be checked");
                }

                if (DoNotUploadDatalog)
                {
                    logger.Info("Datalog uploads disabled");
                }

                if (EnableDarkMode)
                {
                    logger.Info("UI set to dark mode");
                }

                // This runs after the guard above, so it can only log when development mode is
                // also on.
                if (DisableBackupBeforePatch)
                {
                    logger.Info("Not allowed to skip backups");
                }

                if (DisableVideo)
                {
                    logger.Info("Not showing the ad video");
                }

                if (DisableAnimations)
                {
                    logger.Info("Not showing the animations");
                }

                if (NotUseJwt)
                {
                    logger.Info("Don't use JWT, ECU online services");
                }

                if (NoMaintenance)
                {
                    logger.Info("No maintenance operaions allowed");
                }
            }

            // Development mode tries to create the Lua compiler and then forces news checks,
            // miniatures and animations off, regardless of the switches. LuaCompilerException only
            // disables script development; other exceptions from the constructor are not caught
            // here.
            if (DevelopmentMode)
            {
                // Do not show the news in development mode
                // Creating the compiler for Lua scripts
                try
                {
                    // The only place the compiler is created; on every other path it stays null.
                    ScriptDevelopmentCompiler = new LuaCompiler();
                    ScriptDevelopmentAvailable = true;
                }
                catch (LuaCompilerException)
                {
                    ScriptDevelopmentCompiler = null;
                    ScriptDevelopmentAvailable = false;
                }
                DisableNewsCheck = true;
                DisableMiniatures = true;
                DisableAnimations = true;
            }
            else
            {
                // Miniatures are turned off here too, so DisableMiniatures ends up true on both
                // paths.
                DisableMiniatures = true;
                ScriptDevelopmentAvailable = false;
            }

            if (ScriptDevelopmentAvailable)
            {
                logger.Info("Script development enabled");
            }

            // Get if dark mode is defined in command line or registry. Only registry value overrides dark mode setting from the command line.
            if (!EnableDarkMode)
            {
                // Read only when the darkmode switch was absent. string.Equals is ordinal, so
                // UIMode must be exactly Dark to turn dark mode on; any other string, such as dark
                // or Light, leaves it off.
                using (RegistryKey? regKey = Registry.CurrentUser.OpenSubKey("Software\\Britetec"))
                {
                    if (regKey != null)
                    {
                        if (regKey.GetValue("UIMode") is string uiMode)
                        {
                            logger.Info("UI mode is set to {uiMode}", uiMode);
                            EnableDarkMode = uiMode.Equals("Dark");
                        }
                    }
                }
            }

            // Whether to use animations or not
            if (!DisableAnimations)
            {
                // Skipped when the noanimations switch or development mode has already disabled
                // animations.
                using (RegistryKey? regKey = Registry.CurrentUser.OpenSubKey("Software\\Britetec"))
                {
                    // If the key itself is missing, nothing is read or written and animations stay
                    // enabled.
                    if (regKey != null)
                    {
                        if (regKey.GetValue("UseAnimation") is string useAnimation)
                        {
                            logger.Info("Use pump animations setting {useAnimation}", useAnimation);
                            // Only exactly no disables animations; yes, No or any other text keeps
                            // them on.
                            DisableAnimations = useAnimation.Equals("no");
                        }
                        else
                        {
                            // When UseAnimation is missing or not a string, no is written and
                            // animations are disabled, so later launches read the stored no.
                            // CreateSubKey is used because the handle above is read-only; it opens
                            // the existing key for writing.
                            using (RegistryKey? regkey = Registry.CurrentUser.CreateSubKey("Software\\Britetec"))
                            {
                                regkey.SetValue("UseAnimation", "no", RegistryValueKind.String);
                            }
                            DisableAnimations = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The option callbacks share one shape. The parser argument is named _, and the flag
        /// becomes true for any non-null string, including an empty one, and false for null.
        /// </summary>
        private void SetDevelopmentMode(string? _)
        {
            DevelopmentMode = _ != null;
        }
        private void UseStagingBackend(string? _)
        {
            Staging = _ != null;
        }
        private void DoNotCheckUpdates(string? _)
        {
            DisableUpdateCheck = _ != null;
        }
        private void DoNotUpdateEcuList(string? _)
        {
            DisableEcuListUpdate = _ != null;
        }
        private void DoNotBackupECU(string? _)
        {
            DisableBackup = _ != null;
        }
        private void SetDisableNetworkCheck(string? _)
        {
            DisableNetworkCheck = _ != null;
        }
        private void SetDisableNewsCheck(string? _)
        {
            DisableNewsCheck = _ != null;
        }
        private void SetDisableMiniatures(string? _)
        {
            DisableMiniatures = _ != null;
        }
        private void SetDisableHTTPCompression(string? _)
        {
            DisableHTTPCompression = _ != null;
        }
        private void SetDisableFilesizeCheck(string? _)
        {
            DisableFilesizeCheck = _ != null;
        }
        private void NoDatalogUpload(string? _)
        {
            DoNotUploadDatalog = _ != null;
        }
        /// <summary>
        /// A true value here makes OnStartup skip the registry UIMode lookup.
        /// </summary>
        private void SetEnableDarkMode(string? _)
        {
            EnableDarkMode = _ != null;
        }
        /// <summary>
        /// Checked against DevelopmentMode after parsing, and cleared there when development mode
        /// is off.
        /// </summary>
        private void NoBackupBeforePatch(string? _)
        {
            DisableBackupBeforePatch = _ != null;
        }
        private void NoVideo(string? _)
        {
            DisableVideo = _ != null;
        }

        /// <summary>
        /// Also set to true by development mode and, when still false, by the registry UseAnimation
        /// rules.
        /// </summary>
        private void NoAnimations(string? _)
        {
            DisableAnimations = _ != null;
        }
        private void NoJWT(string? _)
        {
            NotUseJwt = _ != null;
        }
        private void SetNoMaintenance(string? _)
        {
            NoMaintenance = _ != null;
        }
        #endregion Methods

        /// <summary>
        /// Handles the Exit event of the App control.
        /// </summary>
        /// <param name="e">The <see cref="ExitEventArgs"/> instance containing the event data.</param>
        private void OnExit(object sender, ExitEventArgs e)
        {
            // Writes a closing separator that matches the one logged at startup.
            logger.Info("Exiting Britetec application... {separator}", new string('=', 40));
        }

        /// <summary>
        /// The override waits for ShutdownAsync, so it has finished before the process ends.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // base.OnExit, which raises the Exit event, comes after the wait, so Exit event
            // handlers run only once the gRPC shutdown has finished.
            try
            {
                // Task.Run starts ShutdownAsync on a pool thread, so its awaits do not try to
                // resume on the dispatcher thread that GetResult is blocking; awaiting it directly
                // there could deadlock.
                Task.Run(() => Britetec.Hardware.GrpcClients.ShutdownAsync()).GetAwaiter().GetResult();
                // base.OnExit is inside the try after the wait. If ShutdownAsync throws,
                // base.OnExit is skipped and only a warning is logged.
                base.OnExit(e);
            }
            catch (Exception ex)
            {
                // A failed shutdown is logged as a warning and not rethrown, so the process still
                // exits.
                logger.Warn(ex, "Shutdown(both) failed");
            }
        }



        /// <summary>
        /// Starts from the current WindowBackground and StandardRed brushes and lets the registry
        /// strings BackgroundColor and AnotherColor override them. It then writes both back,
        /// together with a DarkenWindowBackground brush derived from the background colour. It
        /// returns false when a registry colour cannot be parsed, in which case that key keeps its
        /// existing brush, or when any other step throws.
        /// </summary>
        public bool DarkenAppBackgroundColor()
        {
            bool success = true;
            // BeginInit is paired with EndInit in the finally block, so initialisation is closed
            // on every path, including a thrown exception.
            Resources.BeginInit();
            try
            {
                // as returns null when the entry is missing or holds another brush type. A null
                // background makes the .Color access further down throw, and the outer catch then
                // returns false before StandardRed is replaced.
                SolidColorBrush? defaultBackgroundColor = Application.Current.Resources["WindowBackground"] as SolidColorBrush;
                SolidColorBrush? defaultAnotherColor = Application.Current.Resources["StandardRed"] as SolidColorBrush;
                if (logger.IsTraceEnabled)
                {
                    logger.Trace("Application Window background: {background}", defaultBackgroundColor);
                    logger.Trace("Another background color: {background}", defaultAnotherColor);
                }
                using (RegistryKey? regKey = Registry.CurrentUser.OpenSubKey("Software\\Britetec"))
                {
                    if (regKey != null)
                    {
                        // Accepts any string BrushConverter understands, such as a colour name
                        // like Black or a hex value like #FF202020.
                        BrushConverter _brushConverter = new BrushConverter();

                        if (regKey.GetValue("BackgroundColor") is string backGroundColor)
                        {
                            // Yes, there is a value here
                            try
                            {
                                defaultBackgroundColor = _brushConverter.ConvertFromString(backGroundColor) as SolidColorBrush;
                                if (logger.IsDebugEnabled) logger.Debug("Background color set in the registry");
                            }
                            catch (System.FormatException fex)
                            {
                                // Only FormatException is caught here. The earlier brush stays in
                                // use for this key and the method goes on to the next colour.
                                logger.Error(fex, "Background color in the registry is set to invalid value");
                                success = false;
                            }
                        }

                        if (regKey.GetValue("AnotherColor") is string anotherColor)
                        {
                            // Yes, there is a value here
                            try
                            {
                                defaultAnotherColor = _brushConverter.ConvertFromString(anotherColor) as SolidColorBrush;
                                if (logger.IsDebugEnabled) logger.Debug("Another color set in the registry");
                            }
                            catch (System.FormatException fex)
                            {
                                logger.Error(fex, "Another color in the registry is set to invalid value");
                                success = false;
                            }
                        }
                    }
                }

                // Remove comes before Add because ResourceDictionary.Add throws for a key that
                // already exists. The pair replaces the entry even when it holds the same brush.
                Application.Current.Resources.Remove("WindowBackground");
                Application.Current.Resources.Add("WindowBackground", defaultBackgroundColor);
                Application.Current.Resources.Remove("DarkenWindowBackground");
                // The darker brush is always recomputed from the final background colour, so it
                // follows a registry override. The string WindowBackground is passed as the
                // converter parameter, and the result is cast to Color.
                Color darkenWindowBackground = (Color)new DarkenColorConverter().Convert(defaultBackgroundColor.Color, null, "WindowBackground", CultureInfo.CurrentCulture);
                Application.Current.Resources.Add("DarkenWindowBackground", new SolidColorBrush(darkenWindowBackground));

                Application.Current.Resources.Remove("StandardRed");
                // The registry value AnotherColor, or the current StandardRed brush, is stored
                // under the StandardRed key.
                Application.Current.Resources.Add("StandardRed", defaultAnotherColor);

                logger.Info("Background color used: {background}", defaultBackgroundColor);
                logger.Info("Another color used: {background}", defaultAnotherColor);
            }
            catch (Exception ex)
            {
                // Any exception other than the per-colour FormatException ends the update at that
                // point and makes the result false.
                logger.Error(ex, "Error in setting own colors");
                success = false;
            }
            finally
            {
                try
                {
                    // Exceptions from EndInit are swallowed, so the method still returns the
                    // success value computed above.
                    Resources.EndInit();
                }
                catch (Exception)
                {
                    // Do nothing
                }
            }
            return success;
        }
    }
}
