// Stands in for the WPF types that the catalogue and the issue 12 dialogs name in their fields and
// bases, which Mono lacks: PresentationCore's ImageSource and BitmapSource (ATBrand's logo; the
// Models tests' PresentationCoreStandIn.cs, built here too) and PresentationFramework's Window (the
// software selection dialogs, the workers' download box). A test class that reaches them calls
// WpfStandIn.Use() first.
using System;

namespace System.Windows
{
    public class Window : DependencyObject
    {
        public void Close()
        {
        }

        // No test opens a window.
        public bool? ShowDialog() => throw new NotSupportedException();
    }
}

namespace System.Windows.Controls
{
    // The controls the workers' dialogs (ATMessageBoxDownloadWindow, NoVRAvailableDialog,
    // UserChallengeDialog) hold in their fields.
    public class Control : DependencyObject { }
    public class Border : DependencyObject { }
    public class Button : Control { }
    public class Grid : DependencyObject { }
    public class ProgressBar : Primitives.RangeBase { }
    public class ScrollViewer : Control { }
    public class TextBlock : DependencyObject { }
    public class TextBox : Control { }
    public class StackPanel : DependencyObject { }
}

namespace Britetec.Tests
{
    internal static class WpfStandIn
    {
        static WpfStandIn()
        {
            PresentationFrameworkStandIn.Use();
            Britetec.Models.Tests.PresentationCoreStandIn.Use();
        }

        internal static void Use()
        {
        }
    }
}

// The types App and MainWindow name in their bases and fields, so that MainWindow.UILanguage (the
// language of the backups the device jobs keep) can be read: the running App is Application.Current.
namespace System.Windows
{
    public class UIElement : DependencyObject { }

    public class Application : System.Windows.Threading.DispatcherObject
    {
        public static Application Current { get; set; }

        protected virtual void OnExit(ExitEventArgs e)
        {
        }
    }

    public class ExitEventArgs : EventArgs { }

    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }
}

namespace System.Windows.Controls
{
    public class ContentControl : Control { }
    public class UserControl : ContentControl { }
    public class WrapPanel : DependencyObject { }
    public class DockPanel : DependencyObject { }
    public class Image : DependencyObject { }
    public class Menu : Control { }
    public class MenuItem : Control { }
    public class Expander : ContentControl { }
    public class Viewbox : DependencyObject { }
}

namespace System.Windows.Controls.Primitives
{
    public class ToggleButton : Control { }
    public class StatusBar : Control { }

    // The main window's progress bar value (MainWindow.ProgressValue).
    public class RangeBase : Control
    {
        public double Value { get; set; }
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector { }
}
