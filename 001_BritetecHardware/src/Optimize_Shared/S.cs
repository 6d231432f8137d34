namespace Optimize_Shared
{
    /// <summary>
    /// Messages shared by the exceptions of this assembly.
    /// </summary>
    internal static class S
    {
        internal const string ScriptWasCancelled = "Script was cancelled.";
    }
}
