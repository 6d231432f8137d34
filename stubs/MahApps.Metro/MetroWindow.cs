// Stand-in for MahApps.Metro (not served by NuGet here): only what Britetec uses.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>A window whose title bar can be switched off with <see cref="ShowTitleBar"/>.</summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty ShowTitleBarProperty = DependencyProperty.Register(
            nameof(ShowTitleBar), typeof(bool), typeof(MetroWindow),
            new PropertyMetadata(true, (d, e) => ((Window)d).WindowStyle = (bool)e.NewValue ? WindowStyle.SingleBorderWindow : WindowStyle.None));

        public bool ShowTitleBar
        {
            get => (bool)GetValue(ShowTitleBarProperty);
            set => SetValue(ShowTitleBarProperty, value);
        }
    }
}
