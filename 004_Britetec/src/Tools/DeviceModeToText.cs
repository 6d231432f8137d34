/*
 * Maps a bound DeviceMode to its localized status word, and returns an empty string for null, for
 * other types and for unlisted modes.
 */
using Britetec.Properties;
using System;
using System.Globalization;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeToText : IValueConverter
    {
        public DeviceModeToText()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is DeviceMode mode)
            {
                switch (mode)
                {
                    case DeviceMode.Locked:
                        return Resources.Locked;

                    case DeviceMode.Bootloader:
                        return Resources.Bootloader;

                    // Disconnected reuses the same not-connected text that DeviceIDToConnectedText
                    // shows for device ID 0, so both displays read alike.
                    case DeviceMode.Disconnected:
                        return Resources.NotConnectedToATInterface;

                    case DeviceMode.Slave:
                        return Resources.Slave;

                    case DeviceMode.Master:
                        return Resources.Master;
                }
            }
            // Reached by null, by non-DeviceMode values and by any enum value without a case. An
            // empty string leaves the bound text blank rather than throwing.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
