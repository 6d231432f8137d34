/*
 * Turns a Visibility into its inverse as a boolean for WPF bindings: Visible gives false, while
 * Hidden and Collapsed give true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using NLog;

namespace Britetec.Tools
{
    public sealed class VisibilityToBooleanInvertedConverter : IValueConverter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Any input that is not a Visibility, null included, throws instead of falling back to a
        /// default, so the binding source must always supply a Visibility.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is Visibility visibility && visibility == Visibility.Visible ? false : value is Visibility visibility1 && (visibility1 == Visibility.Hidden || visibility1 == Visibility.Collapsed) ? true : throw new Exception("VisibilityToBooleanInvertedConverter requires Visibility as input.");

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException("VisibilityToBooleanInvertedConverter.ConvertBack is not implemented");
    }
}
