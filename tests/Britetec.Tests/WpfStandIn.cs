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
    public class ProgressBar : Control { }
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

namespace System.Windows
{
    // The application whose data folder MwProxy's server clients read (Application.Current as App):
    // a test sets Current to an App it made without running its start.
    public class Application : System.Windows.Threading.DispatcherObject
    {
        public static Application Current { get; set; }

        protected virtual void OnExit(ExitEventArgs e)
        {
        }
    }

    public class ExitEventArgs : EventArgs
    {
    }
}

namespace System.Windows
{
    // PresentationCore's UIElement and PresentationFramework's controls that MainWindow and its
    // panels hold in their fields, so that MainWindow's type loads (its clients' methods name it).
    public class UIElement : DependencyObject { }
}

namespace System.Windows.Controls
{
    public class ContentControl : Control { }
    public class UserControl : ContentControl { }
    public class DockPanel : DependencyObject { }
    public class WrapPanel : DependencyObject { }
    public class Image : DependencyObject { }
    public class Menu : Control { }
    public class MenuItem : Control { }
    public class Expander : ContentControl { }
}

namespace System.Windows.Controls.Primitives
{
    public class ToggleButton : Control { }
    public class StatusBar : Control { }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}
