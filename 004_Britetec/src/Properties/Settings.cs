using System.Configuration;

namespace Britetec.Properties
{
    /// <summary>
    /// Added: the program's settings that its files read. Every server URI points at this machine
    /// (the stand-ins of the servers answer there); the stage URIs are the same addresses. The
    /// registry names are those the program writes (MainWindow.Scripts.xaml.cs, SaveSoundMutedSetting).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Middleware API, used without JWT authentication (MwProxy).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5101/")]
        public string ApiProdNoJwtUri
        {
            get { return (string)this[nameof(ApiProdNoJwtUri)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5101/")]
        public string ApiStageNoJwtUri
        {
            get { return (string)this[nameof(ApiStageNoJwtUri)]; }
        }

        /// <summary>The API that MwProxy and SamProxy call with JWT authentication.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5102/")]
        public string ApiProdUri
        {
            get { return (string)this[nameof(ApiProdUri)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5102/")]
        public string ApiStageUri
        {
            get { return (string)this[nameof(ApiStageUri)]; }
        }

        /// <summary>The help pages' server (HelpServerBaseUri).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5103/")]
        public string AirtableHelpProdUri
        {
            get { return (string)this[nameof(AirtableHelpProdUri)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5103/")]
        public string AirtableHelpStageUri
        {
            get { return (string)this[nameof(AirtableHelpStageUri)]; }
        }

        /// <summary>The sign-in server, its client id and audience (SamProxy).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5104/")]
        public string AuthenticationUri
        {
            get { return (string)this[nameof(AuthenticationUri)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("britetec-desktop")]
        public string AuthenticationClientId
        {
            get { return (string)this[nameof(AuthenticationClientId)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5102/")]
        public string AuthenticationAudience
        {
            get { return (string)this[nameof(AuthenticationAudience)]; }
        }

        /// <summary>The news server, the path of its news and its key (NewsProxy).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5105/")]
        public string NewsHubUri
        {
            get { return (string)this[nameof(NewsHubUri)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("news/")]
        public string NewsServerPath
        {
            get { return (string)this[nameof(NewsServerPath)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("britetec-desktop")]
        public string NewsApiKey
        {
            get { return (string)this[nameof(NewsApiKey)]; }
        }

        /// <summary>The support page that the datalog panel opens in the browser.</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:5102/support")]
        public string SupportUrl
        {
            get { return (string)this[nameof(SupportUrl)]; }
        }

        /// <summary>The folder under LocalApplicationData\ATfiles (AssemblyCompany).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("EVTADOR")]
        public string CompanyDirectoryName
        {
            get { return (string)this[nameof(CompanyDirectoryName)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue(@"SOFTWARE\EVTADOR\EVTADOR.Autotuner\")]
        public string RegistryPath
        {
            get { return (string)this[nameof(RegistryPath)]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("SoundMuted")]
        public string RegistryAutotunerIsSoundMuted
        {
            get { return (string)this[nameof(RegistryAutotunerIsSoundMuted)]; }
        }

        /// <summary>The language when the application sets none (MainWindow.UILanguage).</summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("en-GB")]
        public string uiLanguage
        {
            get { return (string)this[nameof(uiLanguage)]; }
        }
    }
}
