// Stand-in for MahApps.Metro (not served by NuGet here): only what Britetec uses.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>The base of Britetec's help and support windows, which use only Window's members.</summary>
    public class MetroWindow : Window
    {
    }
}
