/*
 * Maps a DTC category string to an image resource. The logger and a fallback logo are looked up
 * once in the static constructor, so the fallback reflects the resources present when the type is
 * first used. Null shows that fallback. Known categories map to their icon keys by exact,
 * case-sensitive match, and any other string uses the misc icon. A missing resource, or one that
 * is not an ImageSource, yields null.
 */
using NLog;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
#nullable enable
namespace Britetec.Tools;

public sealed class DTCCategoryToLogoConverter : IValueConverter
{
    private static readonly Logger Log;
    private static readonly System.Windows.Media.ImageSource? SunCorrectLogo;

    static DTCCategoryToLogoConverter()
    {
        Log = LogManager.GetCurrentClassLogger();
        SunCorrectLogo = Application.Current.TryFindResource("sun_correctLogo") as System.Windows.Media.ImageSource;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null)
        {
            return DTCCategoryToLogoConverter.SunCorrectLogo;
        }
        // A non-string value makes this cast throw InvalidCastException.
        string category = (string)value;
        string? resource = category switch
        {
            "checksum compensation" => "iconChecksum",
            "chiptuning applied" => "iconChiptuning",
            "charge-air cooler" => "iconCAC",
            _ => "iconMisc",
        };

        if (Log.IsTraceEnabled)
        {
            Log.Trace("WPF resource being requested: {resource}", resource);
        }
        object? logoFinal = Application.Current.TryFindResource(resource);
        if (logoFinal != null)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace("Icon being processed: {icon}", value);
            }
            return logoFinal as System.Windows.Media.ImageSource;
        }
        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
