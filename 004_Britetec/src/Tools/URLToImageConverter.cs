/*
 * Converts an absolute URI string from a binding into a BitmapImage that loads from that address.
 * It falls back to one shared empty BitmapImage when the value is null, isn't a well-formed
 * absolute URI, or loading throws. A value that isn't a string throws instead of falling back.
 * Only one-way bindings work, since ConvertBack throws.
 */
using NLog;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Britetec.Tools
{
    public sealed class URLToImageConverter : IValueConverter
    {
        // constants
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once for the class and handed to every binding that needs a fallback; the static
        /// constructor freezes it so it is read-only and usable from any thread.
        /// </summary>
        private static readonly BitmapImage PLACEHOLDER_IMAGE = new();

        static URLToImageConverter()
        {
            PLACEHOLDER_IMAGE.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // check
            if (value == null)
            {
                return PLACEHOLDER_IMAGE;
            }
            if (value is not string)
            {
                throw new InvalidOperationException("Invalid type for conversion (Expected = string).");
            }

            // execute
            try
            {
                // if valid URI
                if (Uri.IsWellFormedUriString((string)value, UriKind.Absolute))
                {
                    Uri url = new((string)value, UriKind.Absolute); // throws UriFormatException
                    BitmapImage bmp = new();
                    bmp.BeginInit();
                    bmp.UriSource = url;
                    // cache (avoids lockup on minimize)
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();

                    return bmp;
                }
            }
            catch (Exception e)
            {
                // Any exception from building the URI or the bitmap is only logged, and the method
                // then goes on to return the placeholder.
                Log.Error("Failed to set URI '{0}' to bitmap (Message = {1}, is your image source not an absolute HTTPS URI?).", value, e.Message);
            }

            // fallback
            return PLACEHOLDER_IMAGE;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
