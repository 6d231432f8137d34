/*
 * Returns a darkened Color taken from a SolidColorBrush resource named by the converter parameter.
 * The bound value is only checked to be a Color and is never darkened itself. Darker(1) lowers the
 * Lab lightness by 18 units. If the parameter is not a string, the value is not a Color, or the
 * resource is missing or not a SolidColorBrush, the bound value passes through unchanged.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Britetec.Tools.ColorHelper;
#nullable enable
namespace Britetec.Tools;

public sealed class DarkenColorConverter : IValueConverter
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (parameter is string && value is Color)
        {
            string? DarkenColorBrushParameter = parameter as string;
            if (Application.Current.TryFindResource(DarkenColorBrushParameter) is SolidColorBrush brush)
            {
                return brush.Color.Darker(1);
            }
            else
            {
                Log.Error("Failed to look up StaticResource " + DarkenColorBrushParameter);
                return value;
            }
        }
        else
        {
            Log.Warn("Didn't receive a SolidColorBrush that we could darken, passing through");
            return value;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    { throw new NotImplementedException(); }
}
