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
    }
}
