/*
 * Exposes one process-wide Settings instance, created at type initialization and wrapped by
 * ApplicationSettingsBase.Synchronized, so that access to its values is serialized across threads.
 */
using System.Runtime.Versioning;
using PWLib.Config;


namespace AutoTuner.Properties {
    /// <summary>
    /// Program wide settings collected together in one place.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Callers read settings through this shared instance rather than constructing their own.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
    }
}
