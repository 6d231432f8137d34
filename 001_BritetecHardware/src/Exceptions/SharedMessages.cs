namespace Britetec.Hardware.Exceptions
{
    /// <summary>
    /// Messages shared by the exceptions of this assembly.
    /// </summary>
    internal static class SharedMessages
    {
        internal const string ScriptWasCancelled = "Script was cancelled.";
    }
}
