// Stands in for the WPF types that the catalogue and the issue 12 dialogs name in their fields and
// bases, which Mono lacks: PresentationCore's ImageSource and BitmapSource (ATBrand's logo) and
// PresentationFramework's Window (the software selection dialogs). A test class that reaches them
// calls WpfStandIn.Use() first.
using System;
using System.Reflection;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        public bool CanFreeze => false;

        public void Freeze()
        {
        }
    }
}

namespace System.Windows
{
    public class Window : DependencyObject
    {
    }
}

namespace Britetec.Tests
{
    internal static class WpfStandIn
    {
        static WpfStandIn()
        {
            PresentationFrameworkStandIn.Use();
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new AssemblyName(args.Name).Name == "PresentationCore" ? typeof(WpfStandIn).Assembly : null;
        }

        internal static void Use()
        {
        }
    }
}
