using System.Drawing;

namespace AutoTuner.Properties
{
    /// <summary>The program's resources: its icon (a blank placeholder).</summary>
    internal static class Resources
    {
        internal static Icon wavecircle =>
            new Icon(typeof(Resources).Assembly.GetManifestResourceStream("AutoTuner.Properties.wavecircle.ico"));
    }
}
