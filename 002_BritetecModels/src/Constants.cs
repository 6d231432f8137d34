namespace Britetec
{
    /// <summary>
    /// Method names and subtitles that ATMethod sorts on, and the marker of special operations.
    /// One class for the libraries and the desktop program: it lives here, in namespace Britetec,
    /// where both reach it, and holds the desktop program's constants too.
    /// </summary>
    public static class Constants
    {
        public const string METHOD_NAME_PREHEATER = "Preheater";
        public const string METHOD_SUBNAME_TASK = "Task";

        public const string METHOD_NAME_EGR = "EGR";
        public const string METHOD_SUBNAME_DEACTIVATED = "Deactivated";
        public const string METHOD_SUBNAME_DELETED = "Deleted";

        public const string METHOD_NAME_STAGING = "Staging";
        public const string METHOD_NAME_STAGE1 = "Stage1";

        /// <summary>
        /// Operation keys containing this text are special operations.
        /// </summary>
        public const string OPERATION_SPECIAL = "Special";

        /// <summary>
        /// The program's key under HKEY_CURRENT_USER and its value holding the interface language
        /// (the culture name LanguageDialog stores), read at start.
        /// </summary>
        public const string RegistryPathAutotunerTopLevel = @"Software\Autotuner";
        public const string RegistryPathAutotunerTopLevel_GuiLanguageValueName = "UiCulture";

        /// <summary>
        /// A support archive (LogExporter): the log folder under LocalApplicationData, its
        /// subfolders for the running session's logs and for the logs of earlier sessions, the
        /// names of the entries, and the telemetry tag of the list of error logs it includes.
        /// </summary>
        public const string REL_PATH_LOG_FILE = @"ATfiles\EVTADOR\logs";
        public const string ACTIVE_SUB_PATH = "active";
        public const string LOGS_SUB_PATH = "logs";
        public const string ACTIVE_ERROR_REPORT_FILE = "ErrorReport.txt";
        public const string SCREENSHOT_FILE = "Screenshot.png";
        public const string GENERAL_LOG_FILE = "General.Log";
        public const string EXCEPTION_STACK_TRACE_FILE = "StackTrace.txt";
        public const string WSP_CAN_FILE = "WSP.can";
        public const string MSG_ERRORREPORT_LOGREPORT_INCLUDE_TAG = "ErrorReportLogReportInclude";

        /// <summary>
        /// The slave files: their folder under the user's Documents folder (as the backups'
        /// "Autotuner Backups") and their extension, as SlaveOperations reads and writes them.
        /// </summary>
        public const string DefaultSlaveFolderName = "Autotuner Slave Files";
        public const string SlaveFileExtension = ".slave";

        /// <summary>
        /// A backup kept as a RAR archive: the operation panel writes it back as a recovery that
        /// skips reading the ECU first.
        /// </summary>
        public const string RarExtension = ".rar";

        /// <summary>
        /// The desktop program's start (App): its command-line flags with the descriptions the
        /// resources lack, the registry values it reads under RegistryPathAutotunerTopLevel (the
        /// theme, animations and sound toggles of the main window write the same values), and where
        /// the WebView2 runtime is offered when it is missing.
        /// </summary>
        public const string PremiumMode = "dev";
        public const string StagingMode = "staging";
        public const string DisableUpdateCheck = "nocheckupdate";
        public const string DisableEcuListUpdate = "noupdatecache";
        public const string DisableBackup = "nobackup";
        public const string DisableNetworkCheck = "nonetworkcheck";
        public const string DisableNewsCheck = "nonewscheck";
        public const string DisableMiniatures = "nominiatures";
        public const string DisableHTTPCompression = "nohttpcompression";
        public const string DisableFilesizeCheck = "nofilesizecheck";
        public const string NoDatalogUpload = "nodatalogupload";
        public const string EnableDarkMode = "darkmode";
        public const string DisableBackupBeforePatch = "nobackupbeforepatch";
        public const string DisableBackupBeforePatchDescription = "Don't back up the ECU before patching";
        public const string DisableVideo = "novideo";
        public const string DisableVideoDescription = "Don't show videos";
        public const string DisableAnimations = "noanimations";
        public const string DisableAnimationsDescription = "Don't show animations";
        public const string NotUseJwt = "nojwt";
        public const string NotUseJwtDescription = "Don't use JWT, ECU online services";
        public const string NoMaintenance = "nomaintenance";
        public const string NoMaintenanceDescription = "Stop all operations and work only with the local resources";

        public const string RegistryPathAutotunerTopLevel_NoDatalogInstructions = "NoDatalogInstructions";
        public const string RegistryPathAutotunerTopLevel_DarkMode = "UIMode";
        public const string RegistryPathKey_DarkMode_On = "Dark";
        public const string RegistryPathKey_DarkMode_Off = "Light";
        public const string RegistryPathAutotunerTopLevel_MasqotMenuAnimation = "UseAnimation";
        public const string RegistryPathKey_MasqotMenuAnimation_On = "yes";
        public const string RegistryPathKey_MasqotMenuAnimation_Off = "no";
        public const string RegistryPathAutotunerTopLevel_DarkMode_AccentColorBrushString = "AccentColorBrush";
        public const string RegistryPathAutotunerTopLevel_DarkMode_NormalRedBrushString = "NormalRedBrush";
        public const string ShowCars = "ShowCars";
        public const string ShowTractors = "ShowTractors";
        public const string ShowMotorbikes = "ShowMotorbikes";
        public const string ShowDiesel = "ShowDiesel";
        public const string ShowPetrol = "ShowPetrol";
        public const string ShowElectric = "ShowElectric";
        public const string ShowHybrid = "ShowHybrid";
        public const string ShowHybridPetrol = "ShowHybridPetrol";
        public const string ShowHybridDiesel = "ShowHybridDiesel";
        public const string ShowHybridGas = "ShowHybridGas";
        public const string ShowOBD = "ShowOBD";
        public const string ShowBench = "ShowBench";
        public const string ShowBoot = "ShowBoot";
        public const string ShowDatalog = "ShowDatalog";
        public const string ShowTCU = "ShowTCU";

        public const string WebView2RuntimeInstallerUri = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";
    }
}
