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
    }
}
