/*
 * Handles startup settings and shutdown for a WPF application. The Startup handler runs once: it
 * blocks a second instance through a named mutex and checks for the WebView2 runtime. It then
 * fills the flag properties from the current user's registry key and from command-line arguments.
 * Values are resolved in a fixed order: registry language and category filters, then command-line
 * flags, then rules that force some flags on or off, then registry dark-mode and animation values
 * that apply only when the command line left those flags off. Most results sit behind properties
 * with private setters, while CheckCustomColors separately swaps colour brushes in the application
 * resources and OnExit shuts down the gRPC clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Britetec.Models;
using Britetec.Tools;
using Britetec.Hardware;
using Britetec.Properties;
using Microsoft.Win32;
using NLog;
using LogLevel = NLog.LogLevel;
using Microsoft.Web.WebView2.Core;
using MahApps.Metro.Controls;

namespace Britetec
{
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public sealed partial class App
    {
        /// <summary>
        /// Named mutex taken at startup and kept in this field for the life of the App object, so
        /// its handle is not collected while the process runs. A second process that asks for the
        /// same name gets createdNew as false and shuts down.
        /// </summary>
        private System.Threading.Mutex mut;
        /// <summary>
        /// Swiss French users get the Swiss German number format (the apostrophe as the thousands
        /// separator).
        /// </summary>
        private const string constLocalGuiStringFrSwiss = "fr-CH";
        /// <summary>
        /// Culture whose NumberFormat replaces the one of constLocalGuiStringFrSwiss; only the
        /// number format is borrowed, so dates, calendar and texts keep the French settings.
        /// </summary>
        private const string constLocalGuiStringFrSwiss_NumberFormat = "de-CH";
        /// <summary>
        /// One NLog logger for the whole class, static so the property getters and the startup
        /// handler share it.
        /// </summary>
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// GUI language name read from the registry at startup, for example "en-GB"; it stays null
        /// when the registry holds no language string. Unlike most flags here its setter is public.
        /// </summary>
        private string _uiLanguage;
        /// <summary>
        /// The following flags start as false and are set during Autotuner_Startup, mostly from
        /// command-line flags; a few are then forced on or off by later rules in that method.
        /// </summary>
        private bool _developmentMode;
        private bool _scriptDevelopmentAvailable;
        private LuaCompiler _scriptDevelopmentCompiler;
        private bool _staging;
        private bool _isDemoMode;
        private bool _disableBackup;
        private bool _disableUpdateCheck;
        private bool _disableEcuListUpdate;
        private bool _disableNetworkCheck;
        private bool _disableNewsCheck;
        private bool _disableMiniatures;
        private bool _disableHTTPCompression;
        private bool _disableFilesizeCheck;
        private bool _doNotUploadDatalog;
        private bool _enableDarkMode;
        private bool _disableBackupBeforePatch;
        private bool _disableVideo;
        private bool _disableAnimations;
        private bool _notUseJwt;
        private bool _noMaintenance;
        private bool _isWebView2RuntileInstalled;
        private bool _noDatalogInstructions;

	/// <summary>
	/// Vehicle and connection category filters. Each is read from the registry at startup and
	/// becomes true when its value is missing or cannot be converted, so every category is shown by
	/// default.
	/// </summary>
	private bool _showCars;
	private bool _showTractors;
	private bool _showMotorbikes;
	private bool _showDiesel;
	private bool _showPetrol;
	private bool _showElectric;
	private bool _showHybrid;
	private bool _showHybridPetrol;
	private bool _showHybridDiesel;
	private bool _showHybridGas;
	private bool _showOBD;
	private bool _showBench;
	private bool _showBoot;
	private bool _showDatalog;
	private bool _showTCU;

		/// <summary>
		/// Cached result of DataFolder; null until the getter first runs.
		/// </summary>
		private string _dataFolder;

        /// <summary>
        /// Set when the flag registered under Constants.PremiumMode is passed; it also gates
        /// DisableBackupBeforePatch and the creation of the script compiler.
        /// </summary>
        public bool DevelopmentMode
        {
            get => _developmentMode;
            private set => _developmentMode = value;
        }

        public bool ScriptDevelopmentAvailable
        {
            get => _scriptDevelopmentAvailable;
            private set => _scriptDevelopmentAvailable = value;
        }

        /// <summary>
        /// Non-null only when DevelopmentMode is on and the LuaCompiler constructor did not throw.
        /// </summary>
        public LuaCompiler ScriptDevelopmentCompiler
        {
            get => _scriptDevelopmentCompiler;
            private set => _scriptDevelopmentCompiler = value;
        }

        /// <summary>
        /// True when the staging flag is passed; in the shown code startup only logs it.
        /// </summary>
        public bool Staging
        {
            get => _staging;
            private set => _staging = value;
        }

        /// <summary>
        /// Unlike its neighbours this setter is public, and startup never assigns it, so it stays
        /// false until something else sets it.
        /// </summary>
        public bool IsDemoMode
        {
            get => _isDemoMode;
            set => _isDemoMode = value;
        }

        public bool DisableBackup
        {
            get => _disableBackup;
            private set => _disableBackup = value;
        }

        public bool DisableUpdateCheck
        {
            get => _disableUpdateCheck;
            private set => _disableUpdateCheck = value;
        }

        public bool DisableEcuListUpdate
        {
            get => _disableEcuListUpdate;
            private set => _disableEcuListUpdate = value;
        }

        public bool DisableNetworkCheck
        {
            get => _disableNetworkCheck;
            private set => _disableNetworkCheck = value;
        }

        public bool DisableNewsCheck
        {
            get => _disableNewsCheck;
            private set => _disableNewsCheck = value;
        }

        /// <summary>
        /// Always true once startup has finished, because both the development branch and the
        /// normal branch set it.
        /// </summary>
        public bool DisableMiniatures
        {
            get => _disableMiniatures;
            private set => _disableMiniatures = value;
        }

        public bool DisableHTTPCompression
        {
            get => _disableHTTPCompression;
            private set => _disableHTTPCompression = value;
        }

        public bool DisableFilesizeCheck
        {
            get => _disableFilesizeCheck;
            private set => _disableFilesizeCheck = value;
        }

        public bool DoNotUploadDatalog
        {
            get => _doNotUploadDatalog;
            private set => _doNotUploadDatalog = value;
        }

        public bool EnableDarkMode
        {
            get => _enableDarkMode;
            private set => _enableDarkMode = value;
        }

        public bool DisableBackupBeforePatch
        {
            get => _disableBackupBeforePatch;
            private set => _disableBackupBeforePatch = value;
        }

        public bool DisableVideo
        {
            get => _disableVideo;
            private set => _disableVideo = value;
        }

        /// <summary>
        /// Forced on in development mode; otherwise set by the command line or by the registry
        /// animation value, which is created with the off value when missing.
        /// </summary>
        public bool DisableAnimations
        {
            get => _disableAnimations;
            private set => _disableAnimations = value;
        }

        public bool NotUseJwt
        {
            get => _notUseJwt;
            private set => _notUseJwt = value;
        }

        public bool NoMaintenance
        {
            get => _noMaintenance;
            private set => _noMaintenance = value;
        }

        /// <summary>
        /// Result of CheckWebView2Installation at startup; false means neither the runtime API nor
        /// either registry key reported an installation.
        /// </summary>
        public bool IsWebView2RuntileInstalled
        {
            get => _isWebView2RuntileInstalled;
            private set => _isWebView2RuntileInstalled = value;
        }

        public string UILanguage
        {
            get => _uiLanguage;
            set => _uiLanguage = value;
        }

        /// <summary>
        /// False unless the registry value converts to true; a missing or unconvertible value
        /// leaves it false.
        /// </summary>
        public bool NoDatalogInstructions
        {
            get => _noDatalogInstructions;
            private set => _noDatalogInstructions = value;
        }

        /// <summary>
        /// Public setters let the category filters change after startup; the starting values come
        /// from the registry.
        /// </summary>
        public bool ShowCars
        {
            get => _showCars;
            set => _showCars = value;
        }
        public bool ShowTractors
        {
            get => _showTractors;
            set => _showTractors = value;
        }
        public bool ShowMotorbikes
        {
            get => _showMotorbikes;
            set => _showMotorbikes = value;
        }
        public bool ShowDiesel
        {
            get => _showDiesel;
            set => _showDiesel = value;
        }
        public bool ShowPetrol
        {
            get => _showPetrol;
            set => _showPetrol = value;
        }
        public bool ShowElectric
        {
            get => _showElectric;
            set => _showElectric = value;
        }
        public bool ShowHybrid
        {
            get => _showHybrid;
            set => _showHybrid = value;
        }
        public bool ShowHybridPetrol
        {
            get => _showHybridPetrol;
            set => _showHybridPetrol = value;
        }
        public bool ShowHybridDiesel
        {
            get => _showHybridDiesel;
            set => _showHybridDiesel = value;
        }
        public bool ShowHybridGas
        {
            get => _showHybridGas;
            set => _showHybridGas = value;
        }
        public bool ShowOBD
        {
            get => _showOBD;
            set => _showOBD = value;
        }
        public bool ShowBench
        {
            get => _showBench;
            set => _showBench = value;
        }
        public bool ShowBoot
        {
            get => _showBoot;
            set => _showBoot = value;
        }
        public bool ShowDatalog
        {
            get => _showDatalog;
            set => _showDatalog = value;
        }
        public bool ShowTCU
        {
            get => _showTCU;
            set => _showTCU = value;
        }

        /// <summary>
        /// Gets the data folder for the application.
        /// </summary>
        /// <remarks>The data folder contains all settings files for the current user.</remarks>
        public string DataFolder
        {
            // Computes the path once and caches it. Example: the local application data folder
            // plus the executing assembly's name, such as <LocalAppData>\<AssemblyName>.
            // SpecialFolderOption.Create makes the local application data folder if it is missing,
            // but the assembly-named subfolder is not created here.
            get
            {
                if (_dataFolder == null)
                {
                    _dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData
                        , Environment.SpecialFolderOption.Create), Assembly.GetExecutingAssembly().GetName().Name);
                    // The guard skips building the log entry when debug logging is off; the same
                    // pattern recurs throughout this class.
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("User Data folder: {DataFolder}", _dataFolder);
                    }
                }

                return _dataFolder;
            }
        }

        /// <summary>
        /// Checks if WebView2 is available.
        /// </summary>
        /// <returns>True if WebView2 is installed, otherweis false.</returns>
        private bool CheckWebView2Installation()
        {
            // Asks the WebView2 loader for the installed runtime version; passing null makes it
            // look for an installed runtime rather than a fixed browser folder.
            string version = null;
            try
            {
                version = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
            }
            catch(Exception ex)
            {
                // Any exception, including the runtime-not-found case, falls back to the registry
                // check instead of failing, so the API alone never decides a negative answer.
                Logger.Warn("Could not retrieve WebView2 runtime version. WebView2 runtime is probably not installed." + ex.Message);
                return CheckWebView2InstallationViaRegistry();
            }

            // A null or empty version is treated like the exception case and also falls back to
            // the registry.
            if (string.IsNullOrEmpty(version))
            {
                Logger.Warn("Could not get WebView2 runtime version. WebView2 runtime is probably not installed.");
                return CheckWebView2InstallationViaRegistry();
            }
            return true;
        }

        private bool CheckWebView2InstallationViaRegistry()
        {
            string keyName;
            string keyNameUser;
            // On a 64-bit OS the machine-wide key is read from the WOW6432Node branch; the
            // per-user path is the same on both architectures.
            if (Environment.Is64BitOperatingSystem)
            {
                keyName = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F1010E40-2072-4D0C-8A6B-7F0FE1AC4FBF}";
                keyNameUser = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F1010E40-2072-4D0C-8A6B-7F0FE1AC4FBF}";
            }
            else
            {
                keyName = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F1010E40-2072-4D0C-8A6B-7F0FE1AC4FBF}";
                keyNameUser = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F1010E40-2072-4D0C-8A6B-7F0FE1AC4FBF}";
            }
            // Returns true as soon as the machine-wide key exists; only when it is missing is the
            // per-user key opened. Both keys missing gives false, either one present gives true.
            // The keys are only opened, never read for a version.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(keyName))
            {
                if (k == null)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Could not read {KeyName}', path='{KeyNameUser}'", keyName);
                    }
                    using (RegistryKey ku = Registry.CurrentUser.OpenSubKey(keyNameUser))
                    {
                        if (ku == null)
                        {
                            Logger.Error("EdgeUpdate registry key '{KeyName}' and '{KeyNameUser}' NOT found, path='{KeyName}'", keyName, keyNameUser);
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Startup sequence. The command-line flags are parsed before the DisableBackupBeforePatch
        /// guard, the development-mode overrides and the dark-mode and animation registry reads,
        /// because each of those steps tests flags that the parse sets.
        /// </summary>
        private void Autotuner_Startup(object sender, StartupEventArgs e)
        {
            // A 40-character line of '=' marks the start of a run in the log; App_Exit writes the
            // same marker.
            Logger.Info("{Separator}", new string('=', 40));
            Logger.Info("{Message}", "Application start");
            // The host must be set before WarmupAsync runs. The warmup runs on the thread pool and
            // is not awaited, so startup continues at once; its exceptions are caught inside the
            // task, so a failed warmup only produces a warning.
            GrpcClients.SetHost("localhost");
            _ = Task.Run(async () =>
            {
                try
                {
                    await GrpcClients.WarmupAsync();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Grpc warmup successfully finisehd.");
                    }
                }
                catch(Exception ex)
                {
                    Logger.Warn(ex, "Unable to warmup Grpc client, but we try to go.");
                }
            });

            if (Environment.Is64BitOperatingSystem)
            {
                Logger.Info("Running 64bit OS");
            }
            else
            {
                Logger.Info("Running 32bit OS");
            }

            // The entry assembly supplies the name, version and culture logged below; CodeBase is
            // its location given as a URI.
            AssemblyName assemblyName = Assembly.GetEntryAssembly().GetName();
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Process name: {ProcessName}", Process.GetCurrentProcess().ProcessName);
            }

            Logger.Info("Assembly: {BaseDirectory}, Version Desc: {Deskription}, Full Version: {Version}", assemblyName.CodeBase, VersionNetFramework.GetVersionDescription(), VersionNetFramework.GetVersion());
            Logger.Info("Application Executable: {Name}, Version: {Version}, Culture: {Culture}", assemblyName.Name, assemblyName.Version, assemblyName.CultureInfo.Name);
            // Logs the dispatcher thread id so later entries from other threads can be told apart
            // from the UI thread.
            Logger.Info("Thread={ThreadID}", Dispatcher.Thread.ManagedThreadId);

            // check if another instance of the application is already running
            mut = new System.Threading.Mutex(true, "Autotuner.Filter", out bool createdNew);

            // initiallyOwned is true, so the first process owns the mutex; createdNew is false
            // when a mutex with this name already exists, meaning another process of this
            // application is running.
            if (!createdNew)
            {
                Logger.Error("Another instance of this application is already running.");
                ATMessageBox.Show(
                    Dispatcher,
                    Britetec.Properties.Resources.OtherInstanceRunning,
                    MessageBoxButton.OK);
                // exit now as application will otherwise continue
                Shutdown();
                return;
            }

            // Computed once here; the property holds the result for the rest of the run.
            IsWebView2RuntileInstalled = CheckWebView2Installation();

            // When the runtime is missing the user is warned and the installer URI is opened
            // through the shell, but startup is not stopped and continues with the remaining
            // steps.
            if (!IsWebView2RuntileInstalled)
            {
                Logger.Error("WebView2 is not installed.");
                MessageBox.Show(
                    "The WebView2 runtime is not installed." + System.Environment.NewLine + "The WebView2 runtime must be installed.",
                    "WebView2 runtime not installed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                System.Diagnostics.Process.Start(Constants.WebView2RuntimeInstallerUri);
            }

            //ensure the Autotuner key exists in the REGISTRY
            using (RegistryKey rk_Check_LoginState = Registry.CurrentUser.OpenSubKey(Constants.RegistryPathAutotunerTopLevel))
            {
                // First run: the key is created with "en-GB" as the GUI language, so the language
                // block below finds a value whenever creation succeeded. If creation fails, the
                // error is logged and startup goes on without the key. Every later registry read
                // then skips its work, and the category filters keep false.
                if (rk_Check_LoginState == null)
                {
                    try
                    {
                        Logger.Warn("Autotuner REGISTRY key does not exists.");
                        using (RegistryKey rk_Create_LoginState =
                            Registry.CurrentUser.CreateSubKey(Constants.RegistryPathAutotunerTopLevel))
                        {
                            // Written as a string because the language block below only accepts
                            // string values.
                            rk_Create_LoginState.SetValue(Constants.RegistryPathAutotunerTopLevel_GuiLanguageValueName, ((String)"en-GB"));
                            Logger.Warn("Autotuner REGISTRY key created.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Unable to create Autotuner REGISTRY key.");
                    }
                }
            }

            //check if the GUI language REGISTRY value exists
            using (RegistryKey rk_read_Language = Registry.CurrentUser.OpenSubKey(Constants.RegistryPathAutotunerTopLevel))
            {
                if (rk_read_Language != null)
                {
                    // Only a string value is used; a value of another registry type is ignored and
                    // UILanguage stays null.
                    if (rk_read_Language.GetValue(Constants.RegistryPathAutotunerTopLevel_GuiLanguageValueName) is string _language)
                    {
                        Logger.Info("GUI language is {language}", _language);
                        UILanguage = _language;
                        //try to change the UI language
                        try
                        {
                            // An unknown name makes the CultureInfo constructor throw
                            // CultureNotFoundException, which is logged; UILanguage still keeps
                            // the raw string while the cultures stay unchanged.
                            var newCulture = new CultureInfo(_language);
                            // The comparison is ordinal and case-sensitive, so only the exact name
                            // "fr-CH" gets the borrowed number format; "fr-ch" keeps the French
                            // one.
                            if (_language != null && _language.Equals(constLocalGuiStringFrSwiss))
                            {
                                //special case, for swiss users, we need to transform the number format
                                newCulture.NumberFormat = new CultureInfo(constLocalGuiStringFrSwiss_NumberFormat).NumberFormat;
                            }
                            // Sets the UI culture of the current thread and the default culture
                            // and UI culture used by threads that have not set their own.
                            CultureInfo.CurrentUICulture = newCulture;
                            CultureInfo.DefaultThreadCurrentCulture = newCulture;
                            CultureInfo.DefaultThreadCurrentUICulture = newCulture;
                        }
                        catch (CultureNotFoundException cultureNotFoundException)
                        {
                            Logger.Error(cultureNotFoundException, "Unknown language {CultureString}", _language);
                        }
                    }
                }
            }

            // Example: a DWORD of 1 converts to true and hides the instructions, 0 gives false,
            // the string "True" gives true, and a string such as "yes" makes Convert.ToBoolean
            // throw, which is caught and gives false.
            using (RegistryKey rk_read_Datalog = Registry.CurrentUser.OpenSubKey(Constants.RegistryPathAutotunerTopLevel))
            {
                if (rk_read_Datalog != null)
                {
                    var rk_NoDatalogInstructionsValue = rk_read_Datalog.GetValue(Constants.RegistryPathAutotunerTopLevel_NoDatalogInstructions);
                    if (rk_NoDatalogInstructionsValue != null)
                    {
                        try
                        {
                            NoDatalogInstructions = Convert.ToBoolean(rk_NoDatalogInstructionsValue);
                            if (NoDatalogInstructions)
                            {
                                Logger.Info("Datalog instructions are hidden.");
                            }
                        }
                        catch (Exception)
                        {
                            NoDatalogInstructions = false;
                        }
                    }
                    else
                    {
                        NoDatalogInstructions = false;
                    }
                }
            }

		// The using statement without braces covers the whole if block, so the key is disposed
		// after all category values are read. If the key cannot be opened, no assignment runs and
		// every Show flag keeps its field default of false.
		using (RegistryKey rk_read_ShowClasses = Registry.CurrentUser.OpenSubKey(Constants.RegistryPathAutotunerTopLevel))
		if (rk_read_ShowClasses != null)
		{
			// Each category below follows one pattern: a missing value or one Convert.ToBoolean
			// rejects sets the flag to true. Only an explicit false value, such as DWORD 0 or the
			// string "False", hides a category. One variable is reused for every value read.
			var ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowCars);
			if (ShowClasses != null)
			{
				try
				{
					ShowCars = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowCars={ShowCars}", ShowCars);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowCars value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowCars = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowCars default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowCars = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowTractors);
			if (ShowClasses != null)
			{
				try
				{
					ShowTractors = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowTractors={ShowTractors}", ShowTractors);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowTractors value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowTractors = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowTractors default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowTractors = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowMotorbikes);
			if (ShowClasses != null)
			{
				try
				{
					ShowMotorbikes = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowMotorbikes={ShowMotorbikes}", ShowMotorbikes);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowMotorbikes value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowMotorbikes = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowMotorbikes default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowMotorbikes = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowDiesel);
			if (ShowClasses != null)
			{
				try
				{
					ShowDiesel = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowDiesel={ShowDiesel}", ShowDiesel);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowDiesel value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowDiesel = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowDiesel default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowDiesel = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowPetrol);
			if (ShowClasses != null)
			{
				try
				{
					ShowPetrol = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowPetrol={ShowPetrol}", ShowPetrol);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowPeterol value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowPetrol = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowPetrol default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowPetrol = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowElectric);
			if (ShowClasses != null)
			{
				try
				{
					ShowElectric = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowElectric={ShowElectric}", ShowElectric);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowElectric value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowElectric = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowElectric default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowElectric = true;
			}

			// ShowHybrid is read on its own; none of the three hybrid sub-flags below is derived
			// from it or it from them.
			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowHybrid);
			if (ShowClasses != null)
			{
				try
				{
					ShowHybrid = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
							Logger.Debug("GUI update ShowHybrid={ShowHybrid}", ShowHybrid);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowHybrid value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowHybrid = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowHybrid default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowHybrid = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowHybridPetrol);
			if (ShowClasses != null)
			{
				try
				{
					ShowHybridPetrol = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowHybridPetrol={ShowHybridPetrol}", ShowHybridPetrol);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowHybridPetrol value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowHybridPetrol = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowHybridPetrol default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowHybridPetrol = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowHybridDiesel);
			if (ShowClasses != null)
			{
				try
				{
					ShowHybridDiesel = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowHybridDiesel={ShowHybridDiesel}", ShowHybridDiesel);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowHybridDiesel value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowHybridDiesel = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowHybridDiesel default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowHybridDiesel = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowHybridGas);
			if (ShowClasses != null)
			{
				try
				{
					ShowHybridGas = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowHybridGas={ShowHybridGas}", ShowHybridGas);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowHybridGas value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowHybridGas = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowHybridGas default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowHybridGas = true;
			}

			// The connection-type filters ShowOBD, ShowBench and ShowBoot use the same
			// true-by-default rule as the vehicle categories.
			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowOBD);
			if (ShowClasses != null)
			{
				try
				{
					ShowOBD = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowOBD={ShowOBD}", ShowOBD);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowOBD value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowOBD = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowOBD default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowOBD = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowBench);
			if (ShowClasses != null)
			{
				try
				{
					ShowBench = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowBench={ShowBench}", ShowBench);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowBench value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowBench = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowBench default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowBench = true;
			}

			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowBoot);
			if (ShowClasses != null)
			{
				try
				{
					ShowBoot = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowBoot={ShowBoot}", ShowBoot);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowBoot value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowBoot = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowBoot default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowBoot = true;
			}

			// ShowDatalog is a separate registry value from the NoDatalogInstructions value read
			// earlier.
			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowDatalog);
			if (ShowClasses != null)
			{
				try
				{
					ShowDatalog = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowDatalog={ShowDatalog}", ShowDatalog);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowDatalog value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowDatalog = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowDatalog default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowDatalog = true;
			}

			// ShowTCU is the last category read; after it the key is disposed.
			ShowClasses = rk_read_ShowClasses.GetValue(Constants.ShowTCU);
			if (ShowClasses != null)
			{
				try
				{
					ShowTCU = Convert.ToBoolean(ShowClasses);
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("GUI update ShowTCU={ShowTCU}", ShowTCU);
					}
				}
				catch (Exception)
				{
					Logger.Info("Error opening ShowTCU value default to true");
					Logger.Info("See .NET exceptions above for more information.");
					ShowTCU = true;
				}
			}
			else
			{
				Logger.Info("Value not found for ShowTCU default to true");
				Logger.Info("See .NET exceptions above for more information.");
				ShowTCU = true;
			}
		}

		// Each registration pairs a flag name and help text with a callback. Every callback sets
		// its property to true for a non-null value and false for null, so a flag's presence, not
		// its content, decides the result.
		var environmentFlags = new EnvironmentFlags();
            environmentFlags.AddEnvironmentFlag(Constants.PremiumMode, Britetec.Properties.Resources.SetDevelopmentMode,
                o => { DevelopmentMode = (o != null); });
            environmentFlags.AddEnvironmentFlag(Constants.StagingMode, Britetec.Properties.Resources.UseStagingBackend,
                o => { Staging = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableUpdateCheck, Britetec.Properties.Resources.DoNotCheckUpdates,
                o => { DisableUpdateCheck = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableEcuListUpdate, Britetec.Properties.Resources.DoNotUpdateEcuList,
                o => { DisableEcuListUpdate = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableBackup, Britetec.Properties.Resources.DoNotBackupECU,
                o => { DisableBackup = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableNetworkCheck, Britetec.Properties.Resources.DisableNetworkCheck,
                o => { DisableNetworkCheck = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableNewsCheck, Britetec.Properties.Resources.DisableNewsCheck,
                o => { DisableNewsCheck = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableMiniatures, Britetec.Properties.Resources.DisableMiniatures,
                o => { DisableMiniatures = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableHTTPCompression, Britetec.Properties.Resources.DisableHTTPCompression,
                o => { DisableHTTPCompression = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableFilesizeCheck, Britetec.Properties.Resources.DisableFilesizeCheck,
                o => { DisableFilesizeCheck = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.NoDatalogUpload, Britetec.Properties.Resources.NoDatalogUpload,
                o => { DoNotUploadDatalog = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.EnableDarkMode, Britetec.Properties.Resources.EnableDarkMode,
                o => { EnableDarkMode = o != null; });
            // From here on the help texts come from Constants instead of the localized resources.
            environmentFlags.AddEnvironmentFlag(Constants.DisableBackupBeforePatch, Constants.DisableBackupBeforePatchDescription,
                o => { DisableBackupBeforePatch = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableVideo, Constants.DisableVideoDescription,
                o => { DisableVideo = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.DisableAnimations, Constants.DisableAnimationsDescription,
                o => { DisableAnimations = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.NotUseJwt, Constants.NotUseJwtDescription,
                o => { NotUseJwt = o != null; });
            environmentFlags.AddEnvironmentFlag(Constants.NoMaintenance, Constants.NoMaintenanceDescription,
                o => { NoMaintenance = o != null; });

            // A parse error is only logged; startup then continues with the flags as they stand.
            try
            {
                environmentFlags.ParseParameters(e.Args);
            }
            catch (EnvironmentFlagException ex)
            {
                Logger.Error(ex, "Unable to parse environment flags in command line.");
            }

        // Must follow the parse, since both flags come from the command line: skipping the backup
        // before patching is accepted only together with development mode and is reset otherwise.
        if (DisableBackupBeforePatch && !DevelopmentMode)
        {
            Logger.Error("DisableBackupBeforePatch can only be used with development mode!");
            DisableBackupBeforePatch = false;
        }

            // IsInfoEnabled is checked once so the flag tests are skipped when info logging is
            // off; only flags that are on produce a line.
            if (Logger.IsInfoEnabled)
            {
                if (Staging)
                {
                    Logger.Info("Using staging backend");
                }
                if (DevelopmentMode)
                {
                    Logger.Info("Development Mode enabled");
                }
                if (DisableUpdateCheck)
                {
                    Logger.Info("Update check disabled");
                }
                if (DisableEcuListUpdate)
                {
                    Logger.Info("ECU List update disabled");
                }
                if (DisableBackup)
                {
                    Logger.Info("Automatic ECU backups disabled");
                }
                if (DisableNetworkCheck)
                {
                    Logger.Info("Automatic network check disabled");
                }
                if (DisableNewsCheck)
                {
                    Logger.Info("Automatic news check disabled");
                }
                if (DisableMiniatures)
                {
                    Logger.Info("Disabled miniatures");
                }
                if (DisableHTTPCompression)
                {
                    Logger.Info("Disabled HTTP Compression");
                }
                if (DisableFilesizeCheck)
                {
                    Logger.Info("Disabled Filesize Check");
                }
                if (DoNotUploadDatalog)
                {
                    Logger.Info("Upload of unzipped datalogs disabled");
                }
                if (EnableDarkMode)
                {
                    Logger.Info("Dark mode enabled");
                }
                if (DisableBackupBeforePatch)
                {
                    Logger.Info("Before patching a backup is done. Now it is disabled.");
                }
                if (DisableVideo)
                {
                    Logger.Info("Videos will not be played.");
                }
                if (DisableAnimations)
                {
                    Logger.Info("Animations will not be played.");
                }
                if (NotUseJwt)
                {
                    Logger.Info("JWT is not used.");
                }
                if (NoMaintenance)
                {
                    Logger.Info("Do not check maintenance");
                }
            }

            // Development mode tries to create the Lua compiler. If the constructor throws
            // LuaCompilerException, script development is marked unavailable but development mode
            // stays on. DisableNewsCheck, DisableMiniatures and DisableAnimations are then forced
            // to true, overriding any command-line choice.
            if (DevelopmentMode)
            {
                try
                {
                    ScriptDevelopmentCompiler = new LuaCompiler();
                    ScriptDevelopmentAvailable = true;
                }
                catch (LuaCompilerException)
                {
                    ScriptDevelopmentCompiler = null;
                    ScriptDevelopmentAvailable = false;
                }

                // disable certain features in development mode
                DisableNewsCheck = true;
                DisableMiniatures = true;
                DisableAnimations = true;
            }
            else
            {
                // always disable miniatures if not in development environment
                DisableMiniatures = true;
                // Outside development mode the compiler is never created, so
                // ScriptDevelopmentCompiler stays null.
                ScriptDevelopmentAvailable = false;
            }

            if (ScriptDevelopmentAvailable)
            {
                Logger.Info("Script compiler is available.");
            }

            // The registry is read only when the command line did not enable dark mode, so the
            // flag wins and the registry can only turn dark mode on. Example: a string equal to
            // Constants.RegistryPathKey_DarkMode_On gives true, any other string leaves false, and
            // a non-string value is ignored.
            if (!EnableDarkMode)
            {
                //Check REGISTRY for darkmodevalue
                using (RegistryKey rk_read_Darkmode = Registry.CurrentUser.OpenSubKey(Constants.RegistryPathAutotunerTopLevel))
                {
                    if (rk_read_Darkmode != null)
                    {
                        if (rk_read_Darkmode.GetValue(Constants.RegistryPathAutotunerTopLevel_DarkMode) is string _darkmode)
                        {
                            //this Registry-Value exists
                            Logger.Info("Darkmode Registry value is {darkmode}", _darkmode);
                            EnableDarkMode = _darkmode.Equals(Constants.RegistryPathKey_DarkMode_On);
                        }
                    }
                }
            }

            // Skipped when animations are already disabled, which always holds in development
            // mode. Otherwise a string value decides: one equal to the off constant disables
            // animations, and anything else keeps them enabled. A missing or non-string value is
            // overwritten with the off string and animations are disabled, so a first run has no
            // animations. If the key itself is missing, nothing changes.
            if (!DisableAnimations)
            {
                //Check REGISTRY for Animation-value
                using (RegistryKey rk_read_Animationmode = Registry.CurrentUser.OpenSubKey(Constants.RegistryPathAutotunerTopLevel))
                {
                    if (rk_read_Animationmode != null)
                    {
                        if (rk_read_Animationmode.GetValue(Constants.RegistryPathAutotunerTopLevel_MasqotMenuAnimation) is string _animation)
                        {
                            //this Registry-Value exists
                            Logger.Info("Animation Registry value is {animation}", _animation);
                            DisableAnimations = _animation.Equals(Constants.RegistryPathKey_MasqotMenuAnimation_Off);
                        }
                        else
                        {
                            //it does not exist. We create it.
                            using (var rk_create_Animation = Registry.CurrentUser.CreateSubKey(Constants.RegistryPathAutotunerTopLevel))
                            {
                                // Stored with RegistryValueKind.String so the string test above
                                // matches on the next start.
                                rk_create_Animation.SetValue(Constants.RegistryPathAutotunerTopLevel_MasqotMenuAnimation, ((String)Constants.RegistryPathKey_MasqotMenuAnimation_Off), RegistryValueKind.String);
                            }
                            DisableAnimations = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the run in the log with the same 40-character marker written at startup.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            Logger.Info("{Separator}", new string('=', 40));
        }

        /// <summary>
        /// Shuts down the gRPC clients before the application exits.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Blocks the UI thread until the gRPC clients have shut down. Task.Run starts
            // ShutdownAsync on the thread pool, so its continuations do not need the dispatcher
            // thread that GetResult is holding.
            Task.Run(() => GrpcClients.ShutdownAsync()).GetAwaiter().GetResult();
            base.OnExit(e);
        }

        /// <summary>
        /// Replaces AccentColorBrush, DarkAccentColorBrush and ClassicalNormalRedColor in the
        /// application resources, using registry strings where present and the current brushes
        /// otherwise. Returns false when a registry string cannot be parsed or any other step
        /// throws. Returns true otherwise, including when the key or the values are missing.
        /// </summary>
        public bool CheckCustomColors()
        {
            bool retValue = true; //Design colors load ok
            // BeginInit is paired with EndInit in the finally block, so the dictionary leaves
            // initialization even when an exception occurs.
            Resources.BeginInit(); //this is nessesery to make all resources in Resource.xaml, which are used in this method, available. Especially, when libraries are getting loaded independently, this method is required.
            try
            {
                // The current brushes are the starting values; a registry value replaces one only
                // if it parses, and a missing key leaves both as they are.
                SolidColorBrush accentColor = Application.Current.Resources["AccentColorBrush"] as SolidColorBrush;
                SolidColorBrush classicalNormalRedColor = Application.Current.Resources["ClassicalNormalRedColor"] as SolidColorBrush;

                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("current AccentColorBrush in resource.xaml:{AccentColor}", accentColor);
                    Logger.Trace("current ClassicalNormalRedColor in resource.xaml:{RedColor}", classicalNormalRedColor);
                }
                using (RegistryKey rk_read_colors = Registry.CurrentUser.OpenSubKey(Constants.RegistryPathAutotunerTopLevel))
                {
                    if (rk_read_colors != null)
                    {
                        //parse the string to write it to the colors
                        BrushConverter bc = new BrushConverter();

                        //Accent Color
                        if (rk_read_colors.GetValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_AccentColorBrushString) is string _accentbrushhex)
                        {
                            //this Registry-Value exists
                            //try to convert the string to a brush and load it into the runime
                            try
                            {
                                // BrushConverter accepts strings such as "#FF3366CC" or a named
                                // colour. A value it rejects raises FormatException, which keeps
                                // the previous brush and sets the result to false; the red value
                                // is still parsed afterwards.
                                accentColor = bc.ConvertFromString(_accentbrushhex) as SolidColorBrush;
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("AccentColor Registry value has been read");
                                }
                            }
                            catch (FormatException fe)
                            {
                                Logger.Error(fe, "Unable to parse accent color registry value to a brush color");
                                retValue = false; //loading one of both colors failed
                            }
                        }

                        //Classical Normal Red Color
                        if (rk_read_colors.GetValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_NormalRedBrushString) is string _normalred_brushhex)
                        {
                            //this Registry-Value exists
                            //try to convert the string to a brush and load it into the runime
                            try
                            {
                                // Handled like the accent value; a failure here does not undo an
                                // accent colour already parsed.
                                classicalNormalRedColor = bc.ConvertFromString(_normalred_brushhex) as SolidColorBrush;
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("ClassicalNormalRed Registry value has been read");
                                }
                            }
                            catch (FormatException fe)
                            {
                                Logger.Error(fe, "Unable to parse red color registry value to a brush color");
                                retValue = false; //loading one of both colors failed
                            }
                        }
                    }
                }

                // Remove comes before Add because ResourceDictionary.Add throws on an existing
                // key, while Remove on a missing key does nothing. Replacing the entry lets
                // DynamicResource references pick up the new brush.
                Application.Current.Resources.Remove("AccentColorBrush");
                Application.Current.Resources.Add("AccentColorBrush", accentColor);

                Application.Current.Resources.Remove("DarkAccentColorBrush"); //this color is used as hover color on buttons

                // The hover brush is recomputed from the final accent colour, so it follows a
                // registry accent as well as the default one; the converter's result is cast to
                // Color and so must be one.
                var _darkcolor_dark_accent = (Color)new DarkenColorConverter().Convert(
                    accentColor.Color,
                    null,
                    "AccentColorBrush",
                    CultureInfo.CurrentCulture);
                Application.Current.Resources.Add("DarkAccentColorBrush", new SolidColorBrush(_darkcolor_dark_accent));//hover color


                Application.Current.Resources.Remove("ClassicalNormalRedColor");
                Application.Current.Resources.Add("ClassicalNormalRedColor", classicalNormalRedColor);

                // Both brushes are logged at info level, so each call records the colours in use
                // without needing trace logging.
                Logger.Info("Using accent color: {AccentColor}", accentColor);


                Logger.Info("Using red normal color: {RedColor}", classicalNormalRedColor);
            }
            catch (Exception exc)
            {
                // Any other exception, for example from the converter or the resource updates, is
                // logged and turns the result to false without being rethrown.
                Logger.Error(exc, "Unable to load color settings, not updating stle resources.");
                retValue = false; //loading one of both colors failed
            }
            finally
            {
                // Exceptions from EndInit are swallowed so they cannot replace the return value or
                // escape the method.
                try
                {
                    Resources.EndInit(); //this is nessesery to make all resources in Resource.xaml, which are used in this method, available. Especially, when libraries are getting loaded independently, this method is required.
                }
                catch (Exception)
                {
                    //do not give any output at this location
                }
            }
            return retValue;
        }
    }
}
