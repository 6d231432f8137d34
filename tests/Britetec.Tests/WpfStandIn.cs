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
    public class Control : FrameworkElement { }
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

// Issue 21 (StartJobTests): what the recent-vehicle tiles (Models/ATVehicleTile, a UserControl)
// need to load and be built: the element bases with the members their constructors set, the
// routed event they register, the types of their named parts, and LoadComponent, which builds no
// view here.
namespace System.Windows
{
    public class UIElement : DependencyObject
    {
        public bool IsHitTestVisible { get; set; }

        protected virtual void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
        }
    }

    public class FrameworkElement : UIElement
    {
        public object DataContext { get; set; }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public enum RoutingStrategy { Tunnel, Bubble, Direct }
    public sealed class RoutedEvent { }

    public static class EventManager
    {
        public static RoutedEvent RegisterRoutedEvent(string name, RoutingStrategy routingStrategy, Type handlerType, Type ownerType) => new RoutedEvent();
    }

    public class Application
    {
        public static void LoadComponent(object component, Uri resourceLocator)
        {
        }
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Media
{
    public sealed class ScaleTransform { }
}

namespace System.Windows.Media.Animation
{
    public sealed class BeginStoryboard { }
}

namespace System.Windows.Controls
{
    public class UserControl : Control { }
    public class Image : FrameworkElement { }
}

namespace System.Windows
{
    // Named by the calls of MasterOperations.LoadEcuData that show a message box (issue 25's test).
    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }
}
