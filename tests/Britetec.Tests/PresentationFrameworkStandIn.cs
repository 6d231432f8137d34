// Stands in for WPF's PresentationFramework, which Mono lacks: the converters implement its
// IValueConverter and IMultiValueConverter, so Mono must find these types to load them. A test
// class that uses a converter calls PresentationFrameworkStandIn.Use() in its constructor.
using System;
using System.Globalization;
using System.Reflection;

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public interface IMultiValueConverter
    {
        object Convert(object[] values, Type targetType, object parameter, CultureInfo culture);
        object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture);
    }
}

namespace Britetec.Tests
{
    internal static class PresentationFrameworkStandIn
    {
        static PresentationFrameworkStandIn()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new AssemblyName(args.Name).Name == "PresentationFramework" ? typeof(PresentationFrameworkStandIn).Assembly : null;
        }

        internal static void Use()
        {
        }
    }
}
