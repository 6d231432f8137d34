namespace Common.Enums
{
    /// <summary>
    /// Added: the kinds of telemetry report the main window sends (its number is the telemetry's
    /// operation): a user's action, and how an ECU was chosen (quick search or manual selection).
    /// </summary>
    public enum ReportType
    {
        UserEvent,
        QuickSearch
    }

    /// <summary>
    /// Added: what a user-event report holds (its number is the report's table name).
    /// </summary>
    public enum BlockType
    {
        Screenshot
    }
}
