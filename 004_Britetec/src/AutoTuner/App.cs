namespace AutoTuner
{
    /// <summary>
    /// What the whole program shares: its settings and the mount. The main window loads the
    /// settings and connects the mount; Mount and DataCollectionScript read both from here.
    /// </summary>
    static class App
    {
        public static readonly AutoTunerSettings Settings = new AutoTunerSettings();
        public static readonly Mount Mount = new Mount();
    }
}
