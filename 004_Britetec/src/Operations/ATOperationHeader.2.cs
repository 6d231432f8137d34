/*
 * Holds the header data for one operation entry: plain settable strings for vehicle, Ecu and Mcu
 * data, a message pair, a file name, and a sub-header flag. The Operation string drives two
 * computed properties, a localized display label read from the application's resources and a
 * Material Design icon. Neither result is cached, so setting Operation changes what both return on
 * the next read.
 */
namespace Britetec.Operations {
    public sealed class ATOperationHeader {
        public ATOperationHeader() {
        }

        public string VehicleData { get; set; }

        public string EcuData { get; set; }

        public string McuData { get; set; }

        /// <summary>
        /// Both computed properties compare this raw key by exact, case-sensitive string matching,
        /// so "Read" would not match the "read" case.
        /// </summary>
        public string Operation { get; set; }

        /// <summary>
        /// For the seven known keys, the operation string itself is the resource name, looked up
        /// under the current UI culture. Any other value, such as "RF_PREPARE", is returned
        /// unchanged, and null yields an empty string rather than null.
        /// </summary>
        public string InternationalizedOperation {
            get {
                if (Operation == null) {
                    return string.Empty;
                }

                switch (Operation) {
                    case "erase":
                        return Properties.Resources.ResourceManager.GetString("erase", System.Globalization.CultureInfo.CurrentUICulture);
                    case "read":
                        return Properties.Resources.ResourceManager.GetString("read", System.Globalization.CultureInfo.CurrentUICulture);
                    case "write":
                        return Properties.Resources.ResourceManager.GetString("write", System.Globalization.CultureInfo.CurrentUICulture);
                    case "wflash":
                        return Properties.Resources.ResourceManager.GetString("wflash", System.Globalization.CultureInfo.CurrentUICulture);
                    case "rexblock":
                        return Properties.Resources.ResourceManager.GetString("rexblock", System.Globalization.CultureInfo.CurrentUICulture);
                    case "update":
                        return Properties.Resources.ResourceManager.GetString("update", System.Globalization.CultureInfo.CurrentUICulture);
                    case "bootload":
                        return Properties.Resources.ResourceManager.GetString("bootload", System.Globalization.CultureInfo.CurrentUICulture);
                    default:
                        return Operation;
                }
            }
        }

        /// <summary>
        /// Each read creates a new PackIcon, so no two bindings share one instance. Null and
        /// "RF_PREPARE" both map to Select, "write", "wflash" and "rexblock" share one upload icon,
        /// and any unlisted value falls back to Clock.
        /// </summary>
        public MaterialDesignThemes.Wpf.PackIcon MethodIcon {
            get {
                if (Operation == null) {
                    return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Select };
                }

                switch (Operation) {
                    case "read":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.DownloadOutline };
                    case "RF_PREPARE":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Select };
                    case "erase":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Delete };
                    case "write":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.UploadMultipleOutline };
                    case "wflash":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.UploadMultipleOutline };
                    case "rexblock":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.UploadMultipleOutline };
                    case "update":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.ApplicationImport };
                    case "bootload":
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.AccountGroup };
                    default:
                        return new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Clock };
                }
            }
        }

        /// <summary>
        /// Message and CultureInvMessage are separate plain strings; neither is derived from
        /// Operation or from the current culture here.
        /// </summary>
        public string Message { get; set; }

        public string CultureInvMessage { get; set; }

        public string FileName { get; set; }

        public bool IsSubHeader { get; set; }
    }
}
