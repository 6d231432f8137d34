namespace Britetec
{
    /// <summary>
    /// Added: which panel holds the main window's panel area; the splash screen holds it while the
    /// window starts (MainWindow's constructor).
    /// </summary>
    internal static class PanelDispatcherStates
    {
        internal static readonly PanelDispatcherState MainPanelState = new PanelDispatcherState();
    }

    internal sealed class PanelDispatcherState
    {
        public bool IsStateOccupied { get; set; }

        public int PanelDispatcherId { get; set; }
    }
}
