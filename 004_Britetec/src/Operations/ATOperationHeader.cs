/*
 * Holds the strings describing one operation entry (vehicle, ECU and MCU data, a message in two
 * cultures, a file name and a sub-header flag) and derives a display label and an icon from its
 * Operation key. Both derived properties switch on the Operation key, and each falls back in its
 * own way for unknown keys.
 */
using MaterialDesignThemes.Wpf;
using System.Text;

namespace Britetec.Operations
{
    public sealed class ATOperationHeader
    {
        public ATOperationHeader() { }

        /**
                    * Vehicle data to set
                    */
        public string VehicleData { get; set; }

        /**
         * Ecu data to set
         */
        public string EcuData { get; set; }

        /**
         * Mcu data to set
         */
        public string McuData { get; set; }

        /**
         * Operation
         */
        public string Operation { get; set; }

        public string InternationalizedOperation
        {
            get
            {
                // A null key gives an empty label, and unknown keys come back unchanged, so
                // "adapter_info", which has an icon case but no label case, is shown as the raw
                // text adapter_info.
                if (Operation == null) { return string.Empty; }
                switch (Operation)
                {
                    // Resources are read with CurrentUICulture each time the getter runs, so the
                    // label follows a culture change without rebuilding the header.
                    case "write": return Properties.Resources.ResourceManager.GetString("TunedFile", System.Globalization.CultureInfo.CurrentUICulture);
                    case "save": return Properties.Resources.ResourceManager.GetString("Backup", System.Globalization.CultureInfo.CurrentUICulture);
                    case "info": return Properties.Resources.ResourceManager.GetString("Information", System.Globalization.CultureInfo.CurrentUICulture);
                    case "read": return Properties.Resources.ResourceManager.GetString("OriginalFromServer", System.Globalization.CultureInfo.CurrentUICulture);
                    case "read_from_server": return Properties.Resources.ResourceManager.GetString("FileFromServer", System.Globalization.CultureInfo.CurrentUICulture);
                    case "obd_unlock": return Properties.Resources.ResourceManager.GetString("ObdUnlockPatch", System.Globalization.CultureInfo.CurrentUICulture);
                    default: return Operation;
                }
            }
        }

        public PackIcon MethodIcon
        {
            get
            {
                // A fresh PackIcon is created on every read, so no instance is shared between
                // callers; null and "adapter_info" both show the Help icon.
                if (Operation == null) return new PackIcon { Kind = PackIconKind.Help };
                switch (Operation)
                {
                    // write, read and read_from_server share the FileDownload icon, so they are
                    // told apart only by the label.
                    case "write": return new PackIcon { Kind = PackIconKind.FileDownload };
                    case "save": return new PackIcon { Kind = PackIconKind.ContentSave };
                    case "info": return new PackIcon { Kind = PackIconKind.DataMatrixFilter };
                    case "read": return new PackIcon { Kind = PackIconKind.FileDownload };
                    case "read_from_server": return new PackIcon { Kind = PackIconKind.FileDownload };
                    case "obd_unlock": return new PackIcon { Kind = PackIconKind.LockOpen };
                    case "adapter_info": return new PackIcon { Kind = PackIconKind.Help };
                    // Any key not listed, including "backup", gets the BatteryPositiveNegative
                    // icon.
                    default: return new PackIcon { Kind = PackIconKind.BatteryPositiveNegative };
                }
            }
        }

        /**
         * Message
         */
        public string Message { get; set; }

        /**
        * Message in invariant culture
        */
        public string CultureInvMessage { get; set; }

        /**
         * Filename
         */
        public string FileName { get; set; }

        /**
         * Determines the type of this item (header, subheader)
         */
        public bool IsSubHeader { get; set; } = false;
    }
}
