/*
 * Connects one USB device, the remote server and the WPF window. It tracks whether the device is
 * ready and what role it has, unlocks the device by having the server answer a device challenge,
 * and downloads the ECU list together with the brand logos and model miniatures cached under the
 * application data folder. IsReady is the shared gate: long device or server operations save it,
 * force it false while they run, then restore the saved value, and an ECU list update refuses to
 * start while it is false unless forced. State changes reach the UI through the Dispatcher,
 * PropertyChanged, Ready, EcuListUpdated and HotPlugEvent. USB callbacks mark the device
 * disconnected or locked and, when a driver is missing, download and run an elevated installer
 * before resuming hot-plug.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Threading;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using Autotuner.Usb;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;

namespace Britetec.Controllers
{
    public partial class MwProxy : DependencyObject, INotifyPropertyChanged, IDisposable
    {


        /// <summary>
        /// Backing dependency properties for IsReady, IsMaster and MasterHasSlave. Every write goes
        /// through InvokeOnDispatcher, because a DependencyObject only accepts SetValue from the
        /// thread that owns its Dispatcher.
        /// </summary>
        private static readonly DependencyProperty sIsReadyProperty = DependencyProperty.Register("IsReady", typeof(Boolean), typeof(MwProxy));
        private static readonly DependencyProperty sIsMasterProperty = DependencyProperty.Register("IsMaster", typeof(Boolean), typeof(MwProxy));
        private static readonly DependencyProperty sMasterHasSlaveProperty = DependencyProperty.Register("MasterHasSlave", typeof(Boolean), typeof(MwProxy));

        /// <summary>
        /// Subfolder of the application data folder that holds the model miniatures, one file per
        /// model named model_{id}.
        /// </summary>
        private const string ModelMiniatureCacheFolder = "models";

        public event PropertyChangedEventHandler PropertyChanged;

        public event EcuListUpdatedEventHandler EcuListUpdated;
        /// <summary>
        /// OnEcuListUpdated always passes true as p0 and the freshly downloaded list as p1, and it
        /// calls the handlers on the dispatcher thread.
        /// </summary>
        public delegate void EcuListUpdatedEventHandler(Boolean p0, ATEcuList p1);

        public event ReadyEventHandler Ready;
        /// <summary>
        /// p0 is the new IsReady value. The event is raised on the dispatcher thread, and only when
        /// the value really changes.
        /// </summary>
        public delegate void ReadyEventHandler(Boolean p0);

        public delegate void ModelMiniaturesPreloadedHandler();

        public Boolean IsReady {
            get {
                return isReady();
            }
            set {
                // Starts as the opposite of value, so unless the dispatcher read below replaces
                // it, the assignment counts as a change and the handlers run.
                Boolean oldValue = !value;

                // Read current value on the dispatcher thread
                Britetec.Tools.ATTools.InvokeOnDispatcher(Dispatcher, () => { oldValue = (Boolean)GetValue(sIsReadyProperty); });

                // Skipping equal values keeps Ready and PropertyChanged quiet when a save, clear
                // and restore sequence puts back the value the property already holds.
                if (oldValue == value) {
                    if (_logger.IsTraceEnabled) _logger.Trace("IsReady new value same as old one : will not run event Handler");
                    // ... but do nothing because state is not modified
                    return;
                }

                if (_logger.IsDebugEnabled) _logger.Debug("IsReady changed to : {0}", value ? "enabled" : "disabled");

                //Update IsReadyProperty and perform any associated operation
                Britetec.Tools.ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    // SetValue and Ready run in the same dispatcher call, so Ready handlers
                    // already read the new property value. PropertyChanged is raised afterwards
                    // from the calling thread.
                    SetValue(sIsReadyProperty, value);
                    Ready?.Invoke(value);
                });

                OnPropertyChanged("IsReady");
            }
        }
        /// <summary>
        /// Reads the dependency property directly, so the IsReady getter must be used from a thread
        /// that has access to this object's Dispatcher.
        /// </summary>
        private Boolean isReady() { return (Boolean)GetValue(sIsReadyProperty); }

        // IsMaster
        public Boolean IsMaster {
            get {
                return isMaster();
            }
            // No change check here: every assignment rewrites the property on the dispatcher. Its
            // only writer is the DeviceMode setter.
            private set {
                // Always update property value (for screen or other usage)
                Britetec.Tools.ATTools.InvokeOnDispatcher(Dispatcher, () => { SetValue(sIsMasterProperty, value); });
            }
        }
        private Boolean isMaster() { return (Boolean)GetValue(sIsMasterProperty); }

        public Boolean MasterHasSlave {
            // Write-only from outside. CustomizeGuiAsync sets it from the server's requirements
            // answer, and masterHasSlave below reads it back.
            set {
                Britetec.Tools.ATTools.InvokeOnDispatcher(Dispatcher, () => { SetValue(sMasterHasSlaveProperty, value); });
            }
        }
        private Boolean masterHasSlave() { return (Boolean)GetValue(sMasterHasSlaveProperty); }

        /// <summary>
        /// True when the device is idle and ready, or when no device is connected. It is false
        /// while an operation holds IsReady false on a connected device.
        /// </summary>
        public Boolean IsCloseButtonEnabled {
            get {
                return IsReady || !IsConnected;
            }
        }

        //Protected Members
        //This reference for this UserControl attached to this controller
        protected readonly MainWindow mOwner;

        //Private Members
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set false by usbHotPlugHandler when the device is unplugged. IsCloseButtonEnabled reads
        /// it through IsConnected.
        /// </summary>
        private Boolean _isConnected = false;
        private Boolean _disposed;


        //Protected Members
        protected readonly string mServerAddress;
        /// <summary>
        /// Path and query prefix placed after mServerAddress when version URIs are built.
        /// UpdateManufacturerLogo places its getBrandLogo requests directly after it.
        /// </summary>
        protected readonly string mServerUri;
        /// <summary>
        /// Open device interface. It is null until Connect succeeds, and Close sets it back to
        /// null, which makes Initialize reconnect on its next call.
        /// </summary>
        protected AutotunerInterface mInterface = null;
        protected ServerManager mServerMgr = null;

        //Private Members
        private uint _deviceId = 0;
        /// <summary>
        /// Last mode read from the device. It is written only through the DeviceMode setter, which
        /// keeps IsMaster in step.
        /// </summary>
        private AutotunerInterface.DeviceMode _deviceMode;
        private HttpClient _httpClient = null;
        /// <summary>
        /// Age limit in days. UpdateModelMiniature compares a miniature file's last access time
        /// against it and skips the server check for files used more recently.
        /// </summary>
        private readonly int _mdnPreloadedMaxAge;

        //Manage USB hotplug
        private UsbNotifier _usb = null;
        /// <summary>
        /// Logo download tasks that UpdateEcuListAsync waits for. It holds only brands without a
        /// cached logo, and it is null outside that method.
        /// </summary>
        private List<Task> CollectionOfBrandPicturesTask = null;

        /// <summary>
        /// Single cancellation source shared by every logo and miniature task started in
        /// UpdateEcuListAsync. It is readonly and created once, so after EndRunningTasks cancels it
        /// the token stays cancelled for the rest of this object's life.
        /// </summary>
        public readonly System.Threading.CancellationTokenSource tokenSource = new CancellationTokenSource();

        //ECU List
        private ATEcuList _ecuList = null;
        /// <summary>
        /// Subfolder under the data folder that GetCachedManufacturerLogoPath uses for light-mode
        /// logos; mLocalCacheFolderX64 is its dark-mode counterpart.
        /// </summary>
        private readonly string mLocalCacheFolderX86;
        private readonly string mLocalCacheFolderX64;

        /////////////////////////////////////////////
        // Methods

        // Interface
        public AutotunerInterface Interface {
            get {
                return mInterface;
            }
        }

        /// <summary>
        /// Starts a GenericScriptByNameWorker for readvin on the given dispatcher and, once it
        /// completes, reads the VIN back from the device's named slot. onVinRead receives null when
        /// the slot is empty or the read fails.
        /// </summary>
        public void FetchVin(Dispatcher dispatcher, Action<string> onVinRead)
        {
            var vinfetcher = new GenericScriptByNameWorker(this, dispatcher, "readvin");
            vinfetcher.SetCompletedHandler(delegate (object s, System.ComponentModel.RunWorkerCompletedEventArgs e) {
                // The completion arguments are not inspected, so the slot is read whatever the
                // worker's outcome was.
                onVinRead?.Invoke(ReadVinNamedSlot());
            });
            vinfetcher.RunWorkerAsync();
        }


        /// <summary>
        /// Decodes the cp_vin named slot as UTF-8, trims NUL padding and then whitespace from both
        /// ends, and lowercases the result. For example the bytes of "WVW123\0\0" give "wvw123". A
        /// null slot, an empty result or any exception gives null instead of an error.
        /// </summary>
        public string ReadVinNamedSlot()
        {
            try {
                byte[] vinData = this.Interface.GetNamedSlot("cp_vin");
                string vin = vinData != null ? Encoding.UTF8.GetString(vinData).Trim('\0').Trim().ToLowerInvariant() : null;
                if (string.IsNullOrEmpty(vin)) {
                    _logger.Warn("Vin number's value is not set in VDI");
                    return null;
                }
                if (_logger.IsDebugEnabled) _logger.Debug("Vin number : {0}", vin);
                return vin;
            } catch (Exception e) {
                _logger.Error(e, "Unexpected error when reading vin number");
                return null;
            }
        }

        /// <summary>
        /// Decodes the ATF_SoftwareConfigId slot the same way as ReadVinNamedSlot: NULs and
        /// whitespace trimmed, lowercased, and null when empty or on any failure.
        /// </summary>
        public string ReadSwIdNamedSlot()
        {
            try {
                byte[] vinData = this.Interface.GetNamedSlot("ATF_SoftwareConfigId");
                string SwId = vinData != null ? Encoding.UTF8.GetString(vinData).Trim('\0').Trim().ToLowerInvariant() : null;
                if (string.IsNullOrEmpty(SwId)) {
                    _logger.Warn("ATF_SoftwareConfigId value is not set in VDI");
                    return null;
                }
                if (_logger.IsDebugEnabled) _logger.Debug("SwId number : {0}", SwId);
                return SwId;
            } catch (Exception e) {
                _logger.Error(e, "Unexpected error when reading ATF_SoftwareConfigId number");
                return null;
            }
        }

        public ServerManager ServerMgr {
            get {
                return mServerMgr;
            }
        }

        /// <summary>
        /// Set only by Unlock, from the id the device reports after a successful unlock. It stays 0
        /// until then.
        /// </summary>
        public uint DeviceId {
            get {
                return this._deviceId;
            }
            private set {
                this._deviceId = value;
            }
        }

        public AutotunerInterface.DeviceMode DeviceMode {
            get {
                return this._deviceMode;
            }
            // Only a real change stores the value, updates IsMaster (true only for MASTER) and
            // raises PropertyChanged for DeviceMode.
            protected set {
                if (this._deviceMode != value) {
                    this._deviceMode = value;
                    IsMaster = DeviceMode == AutotunerInterface.DeviceMode.MASTER;
                    OnPropertyChanged("DeviceMode");
                }
            }
        }

        public Boolean IsConnected {
            get {
                return this._isConnected;
            }
        }

        /// <summary>
        /// Replaced only by OnEcuListUpdated. UpdateEcuListAsync sets it to null while a download
        /// is running.
        /// </summary>
        public ATEcuList EcuList {
            get {
                return this._ecuList;
            }
            private set {
                this._ecuList = value;
            }
        }

        public event HotPlugEventHandler HotPlugEvent;
        /// <summary>
        /// p0 is true for a plug and false for an unplug. Handlers run on the dispatcher thread
        /// after the unplug handling is done.
        /// </summary>
        public delegate void HotPlugEventHandler(Boolean p0);

        /// <summary>
        /// Registers the two callbacks: usbHotPlugHandler for plug and unplug, and
        /// usbInstallerEventHandler when a driver must be installed. _usb must already exist, or
        /// this throws NullReferenceException.
        /// </summary>
        public void StartHotPlug()
        {
            //Starting hotplug using UsbNotifier
            this._usb.StartHotPlug(usbHotPlugHandler, usbInstallerEventHandler);
        }

        /// <summary>
        /// Standard dispose pattern. Disposing closes the USB notifier and the device interface
        /// through Close.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _disposed makes a second call a no-op. Only the managed path (disposing true) calls
        /// Close.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (this._disposed == true)
                return;

            if (disposing) {
                Close();
            }

            this._disposed = true;
        }

        /// <summary>
        /// Copies nothing and checks for subscribers first, so a call with no handlers does
        /// nothing.
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Builds the query string sent to the version service. The application version uses
        /// Major.Minor.Build of the entry assembly and omits the device id. Firmware and bootloader
        /// versions come from the connected device and append its id; for example firmware 3.1.7 on
        /// device 1234 gives system_version=3.1.7&amp;device_id=1234. Unknown types send 0.0.0 with
        /// the device id. Every type except APPLICATION needs an open mInterface.
        /// </summary>
        private string buildOSsystemId(VersionType type)
        {
            if (_logger.IsDebugEnabled) _logger.Debug("buildOSsystemId() Called");

            int major, minor, revision;
            Boolean hasProductionDate;

            switch (type) {
                case VersionType.APPLICATION: {
                        Version v = Assembly.GetEntryAssembly().GetName().Version;
                        major = v.Major;
                        minor = v.Minor;
                        revision = v.Build;
                        hasProductionDate = false;
                        break;
                    }
                case VersionType.FIRMWARE: {
                        Britetec.Models.ATHardwareVersion version = mInterface.GetHardwareVersion();
                        major = version.FirmwareVersion.Major;
                        minor = version.FirmwareVersion.Minor;
                        revision = version.FirmwareVersion.Revision;
                        hasProductionDate = true;
                        break;
                    }
                case VersionType.BOOTLOADER: {
                        Britetec.Models.ATHardwareVersion version = mInterface.GetHardwareVersion();
                        major = version.BootloaderVersion.Major;
                        minor = version.BootloaderVersion.Minor;
                        revision = version.BootloaderVersion.Revision;
                        hasProductionDate = true;
                        break;
                    }
                default: {
                        major = 0;
                        minor = 0;
                        revision = 0;
                        hasProductionDate = true;
                        break;
                    }
            }

            String versionText = String.Format("{0}.{1}.{2}", major, minor, revision);
            if (_logger.IsDebugEnabled) _logger.Debug("Version info: " + versionText);

            // hasProductionDate only decides whether the device id is appended. It is false only
            // for the application version, which needs no device.
            if (hasProductionDate) {
                UInt32 deviceId = mInterface.GetDeviceId();

                // The fixed system id and the version text are URL-encoded; the numeric device id
                // is inserted unchanged.
                return string.Format("system_id={0}&system_version={1}&device_id={2}",
                    HttpUtility.UrlEncode("autotuner"), HttpUtility.UrlEncode(versionText), deviceId
                );
            } else {
                return string.Format("system_id={0}&system_version={1}",
                    HttpUtility.UrlEncode("autotuner"), HttpUtility.UrlEncode(versionText)
                );
            }
        }

        /// <summary>
        /// Synchronous: blocks on the HTTP call and on reading the body through Result. The URI is
        /// mServerAddress (formatted through Uri, whose constructor throws unless the address is
        /// absolute), then mServerUri, then the application query, with device_id added when one is
        /// given. A non-success status becomes a generic exception; a success body is deserialized
        /// as ATVersion.
        /// </summary>
        public ATVersion GetLatestApplicationVersion(UInt32? deviceId)
        {

            if (_logger.IsDebugEnabled) _logger.Debug("GetLatestApplicationVersion() Called");

            string URI = string.Format("{0}{1}{2}",
                        new Uri(mServerAddress),
                        mServerUri,
                        buildOSsystemId(VersionType.APPLICATION));

            // The application query never carries a device id itself, so this is its only source.
            if (deviceId != null)
                URI = URI + "&device_id=" + deviceId.ToString();

            HttpResponseMessage response = _httpClient.GetAsync(URI).Result;
            if (response.IsSuccessStatusCode) {
                return JsonConvert.DeserializeObject<ATVersion>(response.Content.ReadAsStringAsync().Result);
            } else {
                throw new Exception("Service unavailable");
            }
        }

        /// <summary>
        /// Same request shape as GetLatestApplicationVersion, but with the firmware query, which
        /// already carries the device id, and the body read as ATHardwareVersion.
        /// </summary>
        public ATHardwareVersion GetLatestHardwareVersion()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("GetLatestHardwareVersion() Called");

            string URI = string.Format("{0}{1}{2}",
                        new Uri(mServerAddress),
                        mServerUri,
                        buildOSsystemId(VersionType.FIRMWARE));

            HttpResponseMessage response = _httpClient.GetAsync(URI).Result;
            if (response.IsSuccessStatusCode) {
                return JsonConvert.DeserializeObject<ATHardwareVersion>(response.Content.ReadAsStringAsync().Result);
            } else {
                throw new Exception("Service unavailable");
            }
        }

        /// <summary>
        /// Builds the same URI as GetLatestApplicationVersion without sending any request.
        /// </summary>
        public Uri GetLatestApplicationUri(UInt32? deviceId)
        {
            string URI = string.Format("{0}{1}{2}",
                        new Uri(mServerAddress),
                        mServerUri,
                        buildOSsystemId(VersionType.APPLICATION));

            if (deviceId != null)
                URI = URI + "&device_id=" + deviceId.ToString();

            return new Uri(URI);
        }

        /// <summary>
        /// Bootloader counterpart of GetLatestFirmwareUri. Both read the device's hardware version,
        /// so the interface must be open.
        /// </summary>
        public Uri GetLatestBootloaderUri()
        {
            string URI = string.Format("{0}{1}{2}",
                        new Uri(mServerAddress),
                        mServerUri,
                        buildOSsystemId(VersionType.BOOTLOADER));

            return new Uri(URI);
        }

        public Uri GetLatestFirmwareUri()
        {
            string URI = string.Format("{0}{1}{2}",
                        new Uri(mServerAddress),
                        mServerUri,
                        buildOSsystemId(VersionType.FIRMWARE));

            return new Uri(URI);
        }

        /// <summary>
        /// Connects when no interface is open, then unlocks the device unless its mode is UNKNOWN.
        /// IsReady is forced false during the work and restored to its earlier value on success.
        /// Every handled failure leaves it false and returns false, and exceptions of other types
        /// propagate with IsReady still false.
        /// </summary>
        public virtual Boolean Initialize()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("Initialize() Called");

            Boolean oldReady = IsReady;
            IsReady = false;

            if (mInterface == null) {
                if (_logger.IsInfoEnabled) _logger.Info("Device not connected, trying to start interface");
                if (Connect() == false) {
                    _logger.Error("Could not find device");
                    return false;
                }
            }

            try {
                // An UNKNOWN mode skips the unlock but still counts as success.
                if (DeviceMode != AutotunerInterface.DeviceMode.UNKNOWN) {
                    Unlock();
                }
                IsReady = oldReady;
                return true;
            } catch (UsbInterfaceException e) {
                _logger.Error(e, "Unexpected error");
            } catch (IOException e) {
                _logger.Error(e, "IOException while unlocking interface");
            } catch (InterfaceCommandException e) {
                _logger.Error(e, "InterfaceCommandException while unlocking interface");
                // After a command failure a datalog stop is attempted with a 2500 timeout. An
                // InterfaceException from that stop is logged as nothing to stop and swallowed.
                try {
                    this.mInterface.StopDatalog(2500);
                    _logger.Info("Datalog stopped on swc update");
                } catch (InterfaceException) {
                    _logger.Info("Datalog does not need to be stopped");
                }
            } catch (InterfaceException e) {
                _logger.Error(e, "InterfaceException while unlocking interface");
                try {
                    this.mInterface.StopDatalog(2500);
                    _logger.Info("Datalog stopped on swc update");
                } catch (InterfaceException) {
                    _logger.Info("Datalog does not need to be stopped");
                }
            } catch (MiddleWareException e) {
                _logger.Error(e, "Unexpected error");
            }

            // Reached only through the catch blocks above, because the success path returns inside
            // the try.
            IsReady = false;
            return false;
        }


        /// <summary>
        /// Adds the uppercase hex SHA-256 of filePath (64 characters, dashes removed) under key, to
        /// be sent with the requirements request. A missing file or a read error leaves the key
        /// out. A key that is already present makes Dictionary.Add throw, which the last catch
        /// logs.
        /// </summary>
        private void CustomerRequirementPreprocessingAddIfNonNull(Dictionary<string, string> Params, string key, string filePath)
        {
            if (_logger.IsDebugEnabled) _logger.Debug("CustomerRequirementPreprocessingAddIfNonNull() Called for {0} : {1}", key, filePath);
            if (File.Exists(filePath)) {
                using (SHA256 mySHA256 = SHA256.Create()) {
                    try {
                        using (FileStream fileStream = File.OpenRead(filePath)) {
                            byte[] hashValue = mySHA256.ComputeHash(fileStream);
                            Params.Add(key, BitConverter.ToString(hashValue).Replace("-", string.Empty));
                            if (_logger.IsDebugEnabled) _logger.Debug("{0} hash has been added to query parameter", key);
                        }
                    } catch (UnauthorizedAccessException ex) {
                        _logger.Error(ex, "Unexpected error while reading customization file");
                    } catch (IOException ex) {
                        _logger.Error(ex, "Unexpected error while reading customization file");
                    } catch (Exception ex) {
                        _logger.Error(ex, "Unexpected error while hashing customization file");
                    }
                }
            }
        }

        /// <summary>
        /// Applies one customization entry from the server answer. A non-empty base64 value is
        /// decoded and written over filePath. An empty value leaves the local file untouched. An
        /// absent key deletes the local file. A value that is not a valid base64 string, or any
        /// file error, is rethrown wrapped.
        /// </summary>
        private void CustomerRequirementPreprocessing(Dictionary<string, dynamic> result, string key, string filePath)
        {
            try {
                if (result.ContainsKey(key)) {
                    string base64String = result[key];
                    if (base64String.Length > 0) {
                        File.WriteAllBytes(filePath, System.Convert.FromBase64String(base64String));
                    }
                } else {
                    if (File.Exists(filePath)) {
                        File.Delete(filePath);
                    }
                }
            } catch (Exception ex) {
                _logger.Error(ex, "Unexpected error");
                throw new Exception("Unexpected error while parsing JSON content", ex);
            }
        }

        /// <summary>
        /// Sends the hashes of the four local customization images with the default parameters,
        /// then applies the server's answer: the master/slave flag, the image files, and the theme
        /// and primary colour in the current user's registry. The UI is then flagged to reload the
        /// logo and the theme. A false result from ApplyUIAccessColors only shows an alert. Any
        /// exception, whatever its source, ends up as GUICustomizationException.
        /// </summary>
        public async Task CustomizeGuiAsync()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("CustomizeGui() => Called");
            try {
                App app = Application.Current as App;

                // The image hashes below are added to this dictionary. That lets the server
                // compare them with its own copies before sending images back.
                Dictionary<string, string> Parameters = this.mServerMgr.GetDefaultParameters();

                // Build next file path in App.DataFolder
                string LogoFileName = System.IO.Path.Combine(app.DataFolder, "logo.png");
                string LogoDarkFileName = System.IO.Path.Combine(app.DataFolder, "logo_dark.png");
                string SplashScreenFileName = System.IO.Path.Combine(app.DataFolder, "splashscreen.png");
                string SplashScreenTextFileName = System.IO.Path.Combine(app.DataFolder, "splashscreen_text.png");

                // Add extra parameter (file hashes)
                CustomerRequirementPreprocessingAddIfNonNull(Parameters, "custLogoMD5", LogoFileName);
                CustomerRequirementPreprocessingAddIfNonNull(Parameters, "custLogoDarkMD5", LogoDarkFileName);
                CustomerRequirementPreprocessingAddIfNonNull(Parameters, "custSplashScreenMD5", SplashScreenFileName);
                CustomerRequirementPreprocessingAddIfNonNull(Parameters, "custSplashScreenTextMD5", SplashScreenTextFileName);

                // Request server
                var result = await this.mServerMgr.ServerRequestMwJsonAsync("autotuner.requirements", Parameters);

                // Work on received values
                dynamic oTmp;
                result.TryGetValue("masterhasslave", out oTmp);
                // A missing masterhasslave key leaves oTmp null, and the flag then defaults to
                // false.
                this.MasterHasSlave = oTmp ?? false;
                CustomerRequirementPreprocessing(result, "custLogo", LogoFileName);
                CustomerRequirementPreprocessing(result, "custLogoDark", LogoDarkFileName);
                CustomerRequirementPreprocessing(result, "custSplashScreen", SplashScreenFileName);
                CustomerRequirementPreprocessing(result, "custSplashScreenText", SplashScreenTextFileName);

                // Raised only after all four image files have been written or deleted, so anything
                // reacting to it reads the new files.
                mOwner.UIResources.CustomLogoLoaded = true;

                // Each colour setting is copied when the server sends it and removed when it does
                // not. DeleteValue with false ignores a value that does not exist.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Autotuner")) {
                    if (result.ContainsKey("custTheme")) key.SetValue("SpecifiedThemeColor", result["custTheme"]);
                    else key.DeleteValue("SpecifiedThemeColor", false);

                    if (result.ContainsKey("custPrimaryColor")) key.SetValue("PrimaryColor", result["custPrimaryColor"]);
                    else key.DeleteValue("PrimaryColor", false);
                }

                if (!app.ApplyUIAccessColors()) {
                    mOwner.ShowAlertMessage(Britetec.Properties.Resources.CustomColorsCannotBeLoaded);
                }

                // Set after the colours were applied, even when ApplyUIAccessColors reported
                // failure.
                mOwner.UIResources.CustomThemeLoaded = true;
            } catch (Exception ex) {
                _logger.Error(ex, "CustomizeGui() => Called");
                throw new GUICustomizationException("Can't read logo file as it doesn't exist", ex);
            }
        }

        /// <summary>
        /// Returns two cache paths for a brand logo, index 0 for light mode and index 1 for dark
        /// mode, creating each folder on the way. For id 42 both paths end in brand_logo_42. If a
        /// folder cannot be created its entry stays null and the error is only logged, so callers
        /// must accept a null path.
        /// </summary>
        private String[] GetCachedManufacturerLogoPath(int id)
        {
            var currentApp = Application.Current as App;
            String[] cachedLogos = new String[2];

            // Light mode logo
            try {
                String lightFolder = Path.Combine(currentApp.DataFolder, mLocalCacheFolderX86);
                Directory.CreateDirectory(lightFolder);
                cachedLogos[0] = Path.Combine(lightFolder, string.Format("brand_logo_{0}", id));
            } catch (UnauthorizedAccessException) {
                _logger.Error("Unexpected error while writing file {0}", cachedLogos[0]);
            } catch (IOException ex) {
                _logger.Error("Unexpected error while writing file {0}: {1}", cachedLogos[0], ex.Message);
            } catch (Exception ex) {
                _logger.Error(ex, "Unexpected error while preparing logo cache");
            }

            // Dark mode logo
            try {
                String darkFolder = Path.Combine(currentApp.DataFolder, mLocalCacheFolderX64);
                Directory.CreateDirectory(darkFolder);
                cachedLogos[1] = Path.Combine(darkFolder, string.Format("brand_logo_{0}", id));
            } catch (UnauthorizedAccessException) {
                _logger.Error("Unexpected error while writing file {0}", cachedLogos[1]);
            } catch (IOException ex) {
                _logger.Error("Unexpected error while writing file {0}: {1}", cachedLogos[1], ex.Message);
            } catch (Exception ex) {
                _logger.Error(ex, "Unexpected error while preparing logo cache");
            }

            return cachedLogos;
        }

        /// <summary>
        /// Returns a file URI for the cached logo in the requested mode, or null when none is
        /// cached. A null path from a failed folder creation also reads as not cached, because
        /// File.Exists returns false for null.
        /// </summary>
        public Uri GetCachedManufacturerLogoUri(int id, bool isDarkMode)
        {
            String[] files = GetCachedManufacturerLogoPath(id);
            int i = isDarkMode ? 1 : 0;

            try {
                if (File.Exists(files[i])) {
                    if (_logger.IsTraceEnabled) _logger.Trace("Cached logo is up to date");
                    return new Uri(files[i]);
                }
            } catch (IOException ex) {
                _logger.Error("Unexpected error for brand {0}: {1}", id, ex.Message);
            } catch (UriFormatException ex) {
                _logger.Error("Unexpected error for brand {0}: {1}", id, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Checks the light and the dark logo of a brand with the server, sending the local file's
        /// SHA-256 when a file exists. A 304 answer keeps the file, a success overwrites it, and
        /// other statuses are logged. Returns true when at least one file was written. A local read
        /// error returns false at once; network failures and cancellation also return false; other
        /// exceptions are rethrown.
        /// </summary>
        public async Task<Boolean> UpdateManufacturerLogo(ATBrand brand)
        {
            if (brand == null) return false;
            if (_logger.IsTraceEnabled) _logger.Trace("Brand '{0}' must be updated", brand);

            Boolean updated = false;

            try {
                String[] files = GetCachedManufacturerLogoPath(brand.Id);

                // Index 0 is the light logo and index 1 the dark one, matching the order
                // GetCachedManufacturerLogoPath returns.
                for (int i = 0; i < files.Length; i++) {
                    String file = files[i];
                    String calcChecksum = null, request = "";

                    if (File.Exists(file)) {
                        using (SHA256 mySHA256 = SHA256.Create()) {
                            try {
                                using (FileStream fileStream = File.OpenRead(file)) {
                                    byte[] bytes = mySHA256.ComputeHash(fileStream);
                                    calcChecksum = BitConverter.ToString(bytes).Replace("-", string.Empty);
                                    if (_logger.IsTraceEnabled) _logger.Trace("Brand: {0}, File: {1}, Checksum: {2}", brand, file, calcChecksum);
                                }
                            } catch (UnauthorizedAccessException ex) {
                                _logger.Error(ex, "Unexpected error while reading file {0} for {1}", file, brand);
                                return false;
                            } catch (IOException ex) {
                                _logger.Error(ex, "Unexpected error while reading file {0} for {1}", file, brand);
                                return false;
                            } catch (Exception ex) {
                                _logger.Error(ex, "Unexpected error while reading file {0} for {1}", file, brand);
                                return false;
                            }
                        }
                    }

                    // Example for brand 42 in dark mode with a cached file:
                    // getBrandLogo?id=42&mode=dark&checksum=<hex>. Without a cached file the
                    // checksum part is left out.
                    request = string.Format("getBrandLogo?id={0}", brand.Id);
                    request += string.Format("&mode={0}", i == 1 ? "dark" : "light");
                    if (calcChecksum != null) request += string.Format("&checksum={0}", calcChecksum);

                    HttpResponseMessage response = await _httpClient.GetAsync(String.Format("{0}{1}", this.mServerUri, request));

                    // A 304 Not Modified answer means the local checksum matched, so the file is
                    // kept and the other mode is checked.
                    if (response.StatusCode == HttpStatusCode.NotModified) {
                        if (_logger.IsTraceEnabled) {
                            _logger.Trace("Logo for brand '{0}' is up-to-date", brand);
                        }
                        continue;
                    }

                    if (response.IsSuccessStatusCode) {
                        try {
                            File.WriteAllBytes(file, await response.Content.ReadAsByteArrayAsync());
                            if (_logger.IsDebugEnabled) {
                                _logger.Debug("Updated logo for brand '{0}'", brand);
                            }
                            updated = true;

                        } catch (UnauthorizedAccessException ex) {
                            _logger.Error(ex, "Unexpected error while writing file {0}", file);
                            // A write failure for one mode is logged and the loop moves on to the
                            // next mode.
                            continue;
                        } catch (IOException ex) {
                            _logger.Error(ex, "Unexpected error while writing file {0}", file);
                            continue;
                        }
                    } else {
                        _logger.Error("Unexpected HTTP Status code for brand {0}: {1} ({2})", brand, response.StatusCode, i == 1 ? "dark" : "light");
                    }
                }
            } catch (HttpRequestException ex) {
                // some brand logo have not been uploaded yet, those will be downloaded next time
                _logger.Warn("Unable to retrieve logo for brand {0}: {1}", brand, ex.Message);
                return false;
            } catch (TaskCanceledException ex) {
                _logger.Warn("Logo request for brand {0} was cancelled: {1}", brand, ex.Message);
                return false;
            } catch (Exception ex) {
                _logger.Error(ex, "Unexpected error while updating brand logo");
                throw ex;
            }

            return updated;
        }

        /// <summary>
        /// Example: id 17 gives DataFolder\models\model_17. The folder is created by
        /// UpdateModelMiniature or UpdateEcuListAsync when it is missing.
        /// </summary>
        private String GetCachedModelMiniaturePath(int id)
        {
            var currentApp = Application.Current as App;
            return Path.Combine(currentApp.DataFolder, ModelMiniatureCacheFolder, string.Format("model_{0}", id));
        }

        /// <summary>
        /// Returns a URI only when the miniature file already exists. PreloadModelMiniaturesAsync
        /// uses this to skip models that are already cached.
        /// </summary>
        public Uri GetCachedModelMiniatureUri(int id)
        {
            String filePath = GetCachedModelMiniaturePath(id);

            try {
                if (File.Exists(filePath)) {
                    return new Uri(filePath);
                }
            } catch (IOException ex) {
                _logger.Error("Unexpected error for model {0}: {1}", id, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Refreshes one model miniature. A file accessed within _mdnPreloadedMaxAge days is left
        /// alone. Otherwise its lowercase SHA-256 is compared with model.ImageHash, and on a match
        /// only the access time is refreshed. The server is asked only on a mismatch or when no
        /// file exists, and the server's Updated flag is returned even if writing the image fails.
        /// Network failure and cancellation return false; other errors become MiddleWareException.
        /// </summary>
        public async Task<Boolean> UpdateModelMiniature(ATModel model)
        {
            if (model == null) return false;
            if (_logger.IsDebugEnabled) _logger.Debug("Model '{0}' must be updated", model);

            try {
                String file = GetCachedModelMiniaturePath(model.Id);
                if (_logger.IsDebugEnabled) _logger.Debug(string.Format("Miniature of model '{0}' is cached in {1}", model, file));

                // A recently used miniature is not checked again
                if (File.Exists(file)) {
                    // Example: with a limit of 7, a file last accessed 3 days ago gives 3 < 7 and
                    // returns false without any request. At 8 days the checksum path runs.
                    if ((DateTime.Now - File.GetLastAccessTime(file)).TotalDays < _mdnPreloadedMaxAge) {
                        return false;
                    }
                }

                String calcChecksum = null;

                // This block is mainly used to calculate the checksum of the miniature in the local cache
                if (File.Exists(file)) {
                    using (SHA256 mySHA256 = SHA256.Create()) {
                        try {
                            using (FileStream fileStream = File.OpenRead(file)) {
                                byte[] bytes = mySHA256.ComputeHash(fileStream);
                                calcChecksum = BitConverter.ToString(bytes).Replace("-", string.Empty);
                                // Lowercased so it matches model.ImageHash, which is lowercased
                                // too before the comparison below.
                                calcChecksum = calcChecksum.ToLower();
                                if (_logger.IsTraceEnabled) _logger.Trace("Model: {0}, File: {1}, Checksum: {2}", model, file, calcChecksum);
                            }
                        } catch (UnauthorizedAccessException ex) {
                            _logger.Error(ex, "Unexpected error while reading file {0} for {1}", file, model);
                            return false;
                        } catch (IOException ex) {
                            _logger.Error(ex, "Unexpected error while reading file {0} for {1}", file, model);
                            return false;
                        } catch (Exception ex) {
                            _logger.Error(ex, "Unexpected error while reading file {0} for {1}", file, model);
                            return false;
                        }
                    }
                }

                if (calcChecksum == null) {
                    _logger.Warn(string.Format("No cached miniature for model {0}", model.Fullname));
                } else if (_logger.IsDebugEnabled) {
                    _logger.Debug(string.Format("Cached miniature of model {0} has checksum {1}", model.Fullname, calcChecksum));
                }

                // If the local miniature matches the expected one, only its access time is refreshed
                if (calcChecksum != null && model.ImageHash != null && calcChecksum.Equals(model.ImageHash.ToLower())) {
                    // Touching the access time restarts the age window checked above, so the next
                    // call within that window skips hashing altogether.
                    File.SetLastAccessTime(file, DateTime.Now);
                    return false;
                }

                if (_logger.IsDebugEnabled) {
                    _logger.Debug(string.Format("Local checksum {0} differs from expected checksum {1}", calcChecksum ?? "none", model.ImageHash?.ToLower()));
                    _logger.Debug("Requesting miniature from server");
                }

                // Request the miniature from the server
                ModelMiniatureResponse result = await mServerMgr.GetModelMiniatureAsync(model.Id, calcChecksum);

                // calcChecksum is null when no file was cached. Updated false then means nothing
                // was written and the model still has no miniature.
                if (calcChecksum == null && !result.Updated) {
                    _logger.Warn("Server did not provide a miniature for an uncached model");
                }

                // if miniature downloaded successfully, it is decoded
                if (result.Updated) {
                    var currentApp = Application.Current as App;
                    try {
                        // Created here because the loading screen preload may never have run, for
                        // example when miniatures were disabled at startup.
                        if (!Directory.Exists(Path.Combine(currentApp.DataFolder, ModelMiniatureCacheFolder))) {
                            _logger.Info("Cache is empty, creating a new folder");
                            Directory.CreateDirectory(Path.Combine(currentApp.DataFolder, ModelMiniatureCacheFolder));
                        }

                        if (result.Image != null) {
                            // The server sends the image as base64 text. A malformed string throws
                            // FormatException, which is not caught here, so the outer catch wraps
                            // it in MiddleWareException.
                            File.WriteAllBytes(file, System.Convert.FromBase64String(result.Image));
                            // Update time access will allow to manage LRU algorithm for file ageing
                            File.SetLastAccessTime(file, DateTime.Now);
                            if (_logger.IsDebugEnabled) {
                                _logger.Debug("Updated miniature of model '{0}'", model);
                            }
                        }
                    } catch (ArgumentNullException) {
                        _logger.Error("Unable to write miniature, No model provided " + model.Id.ToString());
                    } catch (UnauthorizedAccessException) {
                        _logger.Error("Unexpected error while writing file {0}", file);
                    } catch (IOException ex) {
                        _logger.Error("Unexpected error while writing file {0}: {1}", file, ex.Message);
                    }
                }

                return result.Updated;
            } catch (HttpRequestException ex) {
                _logger.Warn("Unable to retrieve miniature for model {0}: {1}", model, ex.Message);
                return false;
            } catch (TaskCanceledException ex) {
                _logger.Warn("Miniature request for model {0} was cancelled: {1}", model, ex.Message);
                return false;
            } catch (Exception ex) {
                throw new MiddleWareException("Unexpected error while updating model miniature", ex);
            }
        }
      
        /// <summary>
        /// Rebuilds the ECU list from the server and warms the image caches. While it runs IsReady
        /// is false. Brand logos are fetched in parallel, model miniatures only when their cache
        /// folder is empty, and at the end EcuList is replaced and EcuListUpdated raised. A failure
        /// to download the list restores IsReady and throws MiddleWareException; image failures are
        /// only logged.
        /// </summary>
        public async Task UpdateEcuListAsync(Boolean force = false, int[] prioritaryItems = null, Boolean forceSave = false)
        {
            var app = Application.Current as App;

            bool DisableListUpdate = app.DisableEcuListUpdate;
            mOwner.IsSplashScreenWaitingPanelVisible = true;

            // The local list cache is deleted whenever updates are enabled. This happens before
            // the readiness check below, so it also happens on calls that then return early.
            if (!DisableListUpdate) {
                if (_logger.IsDebugEnabled) _logger.Debug("EcuList update enabled, clearing local EcuList cache");
                // The folder is LocalApplicationData plus the entry assembly name, created if
                // missing. The cache manager derives the encrypted file path from it.
                string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Assembly.GetEntryAssembly().GetName().Name);
                String cacheFilePath = Hardware.EcuListCacheManager.GetEncryptedFilePath(logs);
                if (File.Exists(cacheFilePath)) {
                    File.Delete(cacheFilePath);
                }
                Hardware.EcuListCacheManager.DeleteLegacyPlainText(logs);
            }

            if (_logger.IsDebugEnabled) _logger.Debug("Update EcuList Cache force={0}", force);

            // Checked against the current IsReady, so a forced update proceeds even when the
            // device is not ready.
            if (IsReady == false && !force) {
                _logger.Info("Device not ready, Cannot update EcuList");
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();
            bool oldReady = IsReady;
            IsReady = false;
            // Keeps only the language part of the culture name; for example fr-FR gives fr. The
            // default thread culture wins over the current culture when it is set.
            string language = (System.Globalization.CultureInfo.DefaultThreadCurrentCulture ?? System.Globalization.CultureInfo.CurrentCulture).Name.Split('-').First();
            if (_logger.IsTraceEnabled) _logger.Trace("MwProxy::UpdateEcuList() :: language {0}", language);

            mOwner.UIResources.LoadingStatusMessage = Britetec.Properties.Resources.UpdatingEcuList;

            KeyValuePair<ATEcuList, Boolean> download;
            try {
                // The old list's collections are cleared and the reference dropped before the
                // download, so EcuList is null for its whole duration.
                this.EcuList?.Protocols?.Clear();
                this.EcuList?.Methods?.Clear();
                this.EcuList?.Ecus?.Clear();
                this.EcuList?.Engines?.Clear();
                this.EcuList?.Models?.Clear();
                this.EcuList?.Brands?.Clear();
                this.EcuList = null;

                // The pair holds the new list in Key. Value tells whether some protocols could not
                // be installed; that is reported to the user but does not stop the update.
                download = await this.mServerMgr.GetEcuListAsync(DisableListUpdate, language, forceSave);

                if (download.Value) {
                    _logger.Warn("One or more protocol found in DB cannot be installed.");
                    ATMessageBox.Show(mOwner, $"{Britetec.Properties.Resources.ErrorWhileUpdatingECUList}" +
                                        $"{Environment.NewLine}{Britetec.Properties.Resources.SomeProtocolsCouldBeMissing}" +
                                        $"{Environment.NewLine}{Britetec.Properties.Resources.ContactSupportTeam}" ,
                                        MessageBoxButton.OK);
                }

                sw.Stop();
                if (_logger.IsDebugEnabled) _logger.Debug("=> EcuList retrieved. Took {0}ms", sw.ElapsedMilliseconds);
                // Telemetry records how long the list download alone took, before the stopwatch is
                // restarted for the images.
                SendTelemetry("EcuList Retrieved", sw.ElapsedMilliseconds);
            } catch (Exception ex) {
                _logger.Error(ex, "Unexpected error while getting protocol list");
                SendTelemetry(String.Format("EcuList failed to update : {0}", ex.Message), sw.ElapsedMilliseconds, false);
                // Readiness is put back before throwing, and the image phases below are skipped.
                IsReady = oldReady;
                throw new MiddleWareException("Unexpected error while getting protocol list", ex);
            }

            // A fresh list for each update, so the WhenAll below waits only on tasks started in
            // this call.
            CollectionOfBrandPicturesTask = new List<Task>();
            var taskToken = tokenSource.Token;

            try {
                sw.Restart();
                _logger.Info("=> Starting GetBrand Pictures download (Process.Task)");
                mOwner.UIResources.LoadingStatusMessage = Britetec.Properties.Resources.LoadingVehicleInformation;

                // Get the intersection between prioritaryItems and all brands
                Britetec.Models.ATBrand[] brands = new Britetec.Models.ATBrand[download.Key.Brands.Count];
                // Prioritized brands fill the front of an array sized to the brand count. Ids
                // missing from the list are skipped, so the rest of the array stays null. For
                // example priorities {5, 99} with only brand 5 known fill index 0 and leave every
                // other slot null.
                if (prioritaryItems != null) {
                    Britetec.Models.ATBrand brand = null;
                    int i = 0;
                    foreach (int item in prioritaryItems) {
                        try {
                            brand = download.Key.Brands[item];
                        } catch (KeyNotFoundException) {
                            brand = null;
                        }
                        if (brand != null) {
                            brands[i] = brand;
                            i++;
                        }
                    }
                }

                // Read once here so the background tasks use the window's dispatcher and the theme
                // mode as they were when the update started.
                Dispatcher dispatcher = mOwner.Dispatcher;
                bool darkMode = mOwner.IsDarkModeEnabled;

                // These starts come before the pass over all brands below, which starts every
                // brand again, the prioritized ones included.
                foreach (ATBrand brand in brands) {
                    if (brand == null) continue;

                    Boolean isCached = GetCachedManufacturerLogoUri(brand.Id, this.mOwner.IsDarkModeEnabled) != null;
                    // StartNew with an async lambda returns a task that wraps another task. Unwrap
                    // gives one that completes only when the logo update itself finishes, which is
                    // what WhenAll needs.
                    Task t = System.Threading.Tasks.Task.Factory.StartNew(async () => {
                        await Britetec.Tools.ATTools.UpdateBrandLogoAsync(dispatcher, this, brand, taskToken, darkMode, true);
                    }, taskToken).Unwrap();
                    // Tasks for brands whose logo is already cached keep running in the background
                    // but are not awaited.
                    if (!isCached)
                        CollectionOfBrandPicturesTask.Add(t);
                }

                foreach (ATBrand brand in download.Key.Brands.Values) {
                    Boolean isCached = GetCachedManufacturerLogoUri(brand.Id, this.mOwner.IsDarkModeEnabled) != null;
                    Task t = System.Threading.Tasks.Task.Factory.StartNew(async () => {
                        await Britetec.Tools.ATTools.UpdateBrandLogoAsync(dispatcher, this, brand, taskToken, darkMode, true);
                    }, taskToken).Unwrap();

                    if (!isCached)
                        CollectionOfBrandPicturesTask.Add(t);
                }

                if (CollectionOfBrandPicturesTask.Count > 0) {
                    if (_logger.IsDebugEnabled) _logger.Debug("Requesting GetBrand  forcasting start of Task");
                    // The wait covers only uncached brands, so the loading screen lasts as long as
                    // the first-time downloads. A failure in any of them is logged by the catch
                    // below and does not stop the update.
                    await Task.WhenAll(CollectionOfBrandPicturesTask);
                    sw.Stop();
                    _logger.Info("A total of {0} logos has been downloaded. Took {1}ms", this.CollectionOfBrandPicturesTask.Count, sw.ElapsedMilliseconds);
                } else {
                    _logger.Info("Pictures of Brand are not Downloaded because file were cached");
                }
            } catch (Exception ex) {
                _logger.Error(ex, "Unexpected error while downloading brand pictures");
            }

            // Model pictures downloading
            if (!app.DisableMiniatures) {
                try {
                    sw.Restart();
                    _logger.Info("=> Starting GetModel Pictures download (Process.Task)");

                    bool CacheIsEmpty = false;
                    try {
                        // The preload runs only for an empty or missing miniature folder. Once any
                        // file is there, no preload happens here.
                        if (!Directory.EnumerateFileSystemEntries(Path.Combine(app.DataFolder, ModelMiniatureCacheFolder)).Any()) {
                            CacheIsEmpty = true;
                            _logger.Info("GetModel Pictures : Empty cache");
                        }
                    } catch (DirectoryNotFoundException) {
                        _logger.Info("Cache directory does not exist. It will be automatically created on request");
                        CacheIsEmpty = true;

                        var cacheDir = Path.Combine(app.DataFolder, ModelMiniatureCacheFolder);
                        try {
                            _logger.Info("GetModel Pictures : Creating cache directory => {0}", cacheDir);
                            Directory.CreateDirectory(cacheDir);
                        } catch (Exception sc) {
                            _logger.Error("Error adding Cache directory => {0}", sc.Message);
                            // A failure to create the folder ends only the miniature phase. The
                            // outer catch logs it and the update still completes.
                            throw new Exception(Britetec.Properties.Resources.ResourcesLoadingError);
                        }
                    } catch (Exception ex) {
                        _logger.Error(string.Format("Cache directory check failed : {0}", ex.Message));
                        throw new Exception(Britetec.Properties.Resources.ResourcesLoadingError);
                    }

                    if (CacheIsEmpty) {
                        _logger.Info("GetModel Pictures : Preloading model pictures");
                        mOwner.UIResources.LoadingStatusMessage = Britetec.Properties.Resources.LoadingVehicleSpecificInformation;

                        if (_logger.IsDebugEnabled) _logger.Debug("=> Starting GetModel Pictures download (Process.Task)");

                        // A non-empty model list also keeps PreloadModelMiniaturesAsync from
                        // dividing by a zero total.
                        if (download.Key.Models.Count > 0) {
                            // Progress<T> runs its callback on the synchronization context
                            // captured here, so status text updates reach the window from the
                            // loading flow.
                            var progress = new Progress<int>(percent => {
                                if (_logger.IsDebugEnabled) _logger.Debug(string.Format("Depending on GetModel.progress() => {0}", percent));
                                mOwner.UIResources.LoadingStatusMessage = string.Format("{0} {1}%", Britetec.Properties.Resources.LoadingVehicleSpecificInformation, percent);
                            });

                            if (_logger.IsDebugEnabled) _logger.Debug("Requesting GetModel Preloading Progress=%");

                            // Uses the same cancellation token as the logo tasks, so
                            // EndRunningTasks stops both.
                            await PreloadModelMiniaturesAsync(download.Key.Models.Values.ToList(), progress, taskToken);
                            sw.Stop();
                            if (_logger.IsDebugEnabled) _logger.Debug("Picture Task Number= {0} GetModel after PreloadModelMiniatures()  Took {1}ms ", CollectionOfBrandPicturesTask.Count, sw.ElapsedMilliseconds);
                        } else {
                            _logger.Info("Model pictures can not be retrieved because model list did not contain any item");
                        }

                        _logger.Info("GetModel  Model pictures preloaded");
                    } else {
                        _logger.Info("Model pictures will not be retrieved as Cache folder is not empty");
                    }
                } catch (Exception ex) {
                    _logger.Error(ex, "Unexpected error while preloading model pictures");
                }
            }

            // proxy => all download done
            mOwner.UIResources.LoadingStatusMessage = string.Empty;
            // Runs after both image paths whatever their outcome. The new list is published, and
            // readiness is then restored to its value from before the update.
            CollectionOfBrandPicturesTask = null;
            OnEcuListUpdated(download.Key);
            IsReady = oldReady;
        }

        /// <summary>
        /// Starts one background miniature update per model that is not yet cached, and reports
        /// progress once a second until all of them have finished. current counts finished tasks
        /// but total counts every model, cached ones included, so 30 done out of 120 models reports
        /// 25, and when some models were skipped the last report stays below 100. total must not be
        /// zero.
        /// </summary>
        private async Task PreloadModelMiniaturesAsync(List<ATModel> models, IProgress<int> progress, System.Threading.CancellationToken token )
        {
            if (_logger.IsDebugEnabled) _logger.Debug($"Preload of {models.Count} Model Miniatures starting ...");

            int total = models.Count;
            int current = 0;

            List<Task> tasks = new List<Task>();
            foreach (ATModel model in models) {
                // Declared inside the loop, so each task captures its own model.
                async Task<int> action() {
                    await UpdateModelMiniature(model);
                    return ++current;
                }

                if (GetCachedModelMiniatureUri(model.Id) != null)
                    continue;

                // Task.Run takes the async function and returns a task that completes when the
                // miniature update has finished, not when it first yields.
                var t = System.Threading.Tasks.Task.Run(action);
                tasks.Add(t);
            }

            // The first report comes after one second even if no task was started. WhenAll over an
            // empty list is already complete, so the loop then exits.
            do {
                await Task.Delay(1000);
                if (_logger.IsDebugEnabled) _logger.Info("PreloadModelMiniaturesAsync code => " + current.ToString());
                // Integer division rounds down; for example 7 done out of 40 reports 17.
                progress?.Report(current * 100 / total);
            } while (!Task.WhenAll(tasks).IsCompleted);
        }

        /// <summary>
        /// Stores the list before notifying, so EcuList is already the new value when handlers run
        /// on the dispatcher thread.
        /// </summary>
        protected void OnEcuListUpdated(ATEcuList ecuList)
        {
            this.EcuList = ecuList;

            if (this.EcuListUpdated != null) {
                // Invoke GUI thread to update UI relative variables.
                Britetec.Tools.ATTools.InvokeOnDispatcher(this.Dispatcher, () => {
                    this.EcuListUpdated(true, ecuList);
                });
            }
        }

        /// <summary>
        /// Re-unlocks when the session time-to-live is low. Any TTL under 600 triggers it; the
        /// first branch only logs a different message for an expired session on a locked device.
        /// For example a TTL of 450 re-unlocks and a TTL of 900 does nothing. IsReady is false
        /// during the unlock and restored even if the unlock throws.
        /// </summary>
        public void UnlockIfNeeded(UInt32 slaveId = 0)
        {
            Boolean doLock = false;
            UInt32 ttl = this.mInterface.GetRemainingTTL();

            // Also reached for a TTL of 0 with any other mode, through the second branch, since 0
            // < 600.
            if (ttl == 0 && this.mInterface.GetDeviceMode() == AutotunerInterface.DeviceMode.LOCKED) {
                _logger.Info("Session expired");
                doLock = true;
            } else if (ttl < 600) {
                _logger.Info("Session about to expire (TTL is {0}ms)", ttl);
                doLock = true;
            }

            if (doLock) {
                Boolean oldReady = IsReady;
                try {
                    IsReady = false;
                    Unlock(slaveId);
                } finally {
                    IsReady = oldReady;
                }
            }
        }

        /// <summary>
        /// Uses the same save, clear and restore of readiness as other device operations, and
        /// restores it even when the call throws.
        /// </summary>
        public Britetec.Models.ATHardwareVersion GetHardwareVersion()
        {
            Boolean oldReady = IsReady;
            IsReady = false;

            try
            {
                return this.mInterface.GetHardwareVersion();
            }
            finally
            {
                IsReady = oldReady;
            }
        }


        /// <summary>
        /// Callback passed to the interface's Unlock: it takes the device challenge and returns the
        /// server's answer synchronously. Task.Run moves the async server call onto the thread pool
        /// before Result blocks, so the continuation does not need the caller's synchronization
        /// context, which may be the UI thread.
        /// </summary>
        private byte[] ProcessUnlockChallenge(byte[] challenge)
        {
            try {
                // Run Async Task from sync - not sure there is another possibility to do not break all other API
                return Task.Run( async () => {
                    return await mServerMgr.ProcessUnlockChallengeAsync(challenge);
                }).Result;
            } catch (AggregateException e) {
                _logger.Error("Exception unwrapped from AggregateException ... rethrow");
                // Throws the first inner exception directly, so callers such as Unlock can catch
                // ServerError types by their own type instead of AggregateException. The final
                // throw is reached only when there is no inner exception.
                foreach (var ex in e.Flatten().InnerExceptions) {
                    throw ex;
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the challenge/response unlock through ProcessUnlockChallenge. On success it
        /// refreshes the device id and mode (which updates IsMaster), logs the capabilities when
        /// debug logging is on, and sends version information to telemetry.
        /// InvalidClientIpServerError is rethrown unchanged, other ServerError types are wrapped in
        /// MiddleWareException, and other exceptions from the interface propagate as they are.
        /// </summary>
        public void Unlock(UInt32 slaveId = 0)
        {
            if (_logger.IsTraceEnabled) {
                if (slaveId > 0) {
                    _logger.Trace("Unlocking Autotuner interface (slave: {0})", slaveId);
                } else {
                    _logger.Trace("Unlocking Autotuner interface");
                }
            }

            try {
                this.mInterface.Unlock(this.ProcessUnlockChallenge, slaveId);
                if (_logger.IsTraceEnabled) _logger.Trace("Autotuner interface has been unlocked");
            } catch (InvalidClientIpServerError ex) {
                _logger.Error(ex, "Invalid IP address for current machine");
                // Caught ahead of ServerError, so this case reaches callers with its own type.
                throw ex;
            } catch (ServerError ex) {
                _logger.Error(ex, "Unexpected error while processing unlock");
                throw new Britetec.Exceptions.MiddleWareException("Unexpected error while processing unlock", ex);
            }

            // Read only after a successful unlock, because the catches above leave the method on
            // failure.
            this.DeviceId = this.mInterface.GetDeviceId();
            this.DeviceMode = this.mInterface.GetDeviceMode();

            try {
                if (_logger.IsDebugEnabled) {
                    // Read only when debug logging is enabled. A command error here is logged and
                    // ignored, so it never fails the unlock.
                    UInt64 capabilities = this.mInterface.GetCapabilities();
                    _logger.Debug("Device capabilities: 0x{0:X16}", capabilities);
                }
            } catch (InterfaceCommandException ex) {
                _logger.Error(ex, "Unexpected error while reading device capabilities (this could happen with old firmware)");
            }

            // Sending an event to test the telemetry server connection.
            string versionInfo = JsonConvert.SerializeObject(
                new {
                    boot = this.mInterface.GetHardwareVersion().BootloaderVersion.ToString() ?? string.Empty,
                    fw = this.mInterface.GetHardwareVersion().FirmwareVersion.ToString() ?? string.Empty,
                    app = mOwner.GetAppVersion(false) ?? string.Empty,
                    os = Environment.OSVersion.VersionString ?? string.Empty,
                    dotnet = RuntimeInformation.FrameworkDescription ?? string.Empty,
                    driver = this.mInterface.GetDriver() ?? string.Empty,
                });
            // The returned task is not awaited, so unlocking does not wait for the telemetry round
            // trip, and a failure there is not seen here.
            SendTelemetryAsync(null, "version_info", versionInfo, null);
        }

        public void Lock()
        {
            if (_logger.IsTraceEnabled) _logger.Trace("Locking Autotuner interface");

            try {
                // Only IOException is wrapped; other exceptions from the interface reach the
                // caller unchanged.
                this.mInterface.Lock();
            } catch (IOException ex) {
                _logger.Error(ex, "Unexpected error while locking interface");
                throw new MiddleWareException("Unexpected error while locking interface", ex);
            }
        }

        /// <summary>
        /// Also called by Dispose. Setting mInterface to null makes Initialize reconnect on its
        /// next call.
        /// </summary>
        public void Close()
        {
            if (this._usb != null)
                this._usb.Dispose();

            if (this.mInterface != null) {
                // Only an open interface is closed, so calling Close when nothing is connected
                // only disposes the USB notifier.
                this.mInterface.Close();
                this.mInterface = null;
            }
        }

        /// <summary>
        /// Switches the device to its bootloader and disposes the current interface. It then blocks
        /// the calling thread for 5 seconds while the device restarts, and reconnects. The result
        /// of Connect is not checked here.
        /// </summary>
        public void BootloaderMode()
        {
            mInterface.BootloaderMode();
            mInterface.Dispose();

            // now that theoretical disconnect has been done, wait for a while
            // so that the device has some time to restart in its bootloader mode.
            Thread.Sleep(5000);
            Connect();
        }

        public void EndRunningTasks()
        {
            // Cancels the shared token used by the logo and miniature tasks. The token is never
            // reset.
            tokenSource.Cancel();
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers cannot tell whether the reset command
        /// reached the device.
        /// </summary>
        public void Reset()
        {
            if (_logger.IsDebugEnabled) _logger.Debug("Reset() Called");
            try {
                this.mInterface.Reset();
            } catch (Exception ex) {
                _logger.Error(ex, "Unexpected error while sending reset command");
            }
        }

        public Task<string> GetAccountToken()
        {
            return mServerMgr.GetAccountToken();
        }

        /// <summary>
        /// GZip-compresses the XML datalog at the fastest level and uploads it with its metadata.
        /// When DoNotUploadDatalog is set, the method returns after compressing without sending
        /// anything. CouldNotSendDatalogsException is rethrown; any other upload error is only
        /// logged.
        /// </summary>
        public async Task UploadDatalogs(ATProtocol protocol, MemoryStream XMLlogs, int requestedMeasureCount, int activeMeasureCount, long duration, string title, string comments=null, string vin = null)
        {
            byte[] decompressedLogs;
            try {
                decompressedLogs = XMLlogs.ToArray();
            } catch (Exception e) {
                _logger.Error($"Error during the compression of the datalog");
                throw e;
            }

            // Compress the logs
            byte[] compressedLogs = null;
            using (MemoryStream compressedStream = new MemoryStream()) {
                using (GZipStream gzipStream = new GZipStream(compressedStream, CompressionLevel.Fastest)) {
                    gzipStream.Write(decompressedLogs, 0, decompressedLogs.Length);
                    _logger.Info("Logs compressed from {0} to {1} bytes", XMLlogs.Length.ToString(), compressedStream.Length.ToString());
                }
                // ToArray runs after the GZipStream is disposed, which flushes the final
                // compressed block into compressedStream. MemoryStream.ToArray still works once
                // the stream is closed.
                compressedLogs = compressedStream.ToArray();
            }

            if ((Application.Current as App).DoNotUploadDatalog) return;

            // Upload the logs
            try {
                await this.ServerMgr.SendDatalogAsync(protocol, compressedLogs, title,
                    requestedMeasureCount, activeMeasureCount, duration, comments, vin);
            } catch (CouldNotSendDatalogsException e) {
                _logger.Error(e.Message);
                throw e;
            } catch (Exception e) {
                _logger.Error(e, "Error trying to send the datalogs.");
            }
        }

        /// <summary>
        /// Returns an already completed task when no server manager exists, so telemetry calls then
        /// silently do nothing.
        /// </summary>
        public Task SendTelemetryAsync(ATProtocol protocol, string operation, String message, Britetec.Hardware.NetworkUsageCounter.NetworkUsageBytes networkUsage,
            long? elapsed = default(Int64?), Boolean isPositive = true)
        {
            if (mServerMgr == null) {
                return Task.FromResult(default(object));
            }
            return mServerMgr.SendTelemetryAsync(protocol, operation, message, networkUsage, elapsed, isPositive);
        }

        /// <summary>
        /// async void: callers get no task, so they cannot wait for the send or see its outcome.
        /// Every overload without a protocol ends here with protocol, operation or network usage
        /// set to null.
        /// </summary>
        public async void SendTelemetry(ATProtocol protocol, String operation, String message, Britetec.Hardware.NetworkUsageCounter.NetworkUsageBytes networkUsage, long? elapsed = default(Int64?), Boolean isPositive = true)
        {
            await SendTelemetryAsync(protocol, operation, message, networkUsage, elapsed, isPositive);
        }
        /// <summary>
        /// Same as the overload above, but sends no network usage figures.
        /// </summary>
        public async void SendTelemetry(ATProtocol protocol, String operation, String message, long? elapsed = default(Int64?), Boolean isPositive = true)
        {
            await SendTelemetryAsync(protocol, operation, message, null, elapsed, isPositive);
        }

        /// <summary>
        /// Operation-first overloads send no protocol.
        /// </summary>
        public void SendTelemetry(String operation, String message, Britetec.Hardware.NetworkUsageCounter.NetworkUsageBytes networkUsage,
            long? elapsed = default(Int64?), Boolean isPositive = true)
        {
            SendTelemetry(null, operation, message, networkUsage, elapsed, isPositive);
        }
        public void SendTelemetry(String operation, String message,
            long? elapsed = default(Int64?), Boolean isPositive = true)
        {
            SendTelemetry(null, operation, message, null, elapsed, isPositive);
        }

        /// <summary>
        /// Message-only overloads send neither a protocol nor an operation name.
        /// </summary>
        public void SendTelemetry(String message, Britetec.Hardware.NetworkUsageCounter.NetworkUsageBytes networkUsage,
            long? elapsed = default(Int64?), Boolean isPositive = true)
        {
            SendTelemetry(null, null, message, networkUsage, elapsed, isPositive);
        }

        public void SendTelemetry(String message,
            long? elapsed = default(Int64?), Boolean isPositive = true)
        {
            SendTelemetry(null, null, message, null, elapsed, isPositive);
        }

        /// <summary>
        /// Asks the server for a slave's metadata. The answer must contain slaveid, timestamp and a
        /// base64 payload; a missing key throws KeyNotFoundException from the result dictionary.
        /// The timestamp is passed on as the server's string.
        /// </summary>
        public async Task<ATSlaveMetadata> GetSlaveMetadata(uint slaveId)
        {
            var parameters = this.mServerMgr.GetDefaultParameters();
            parameters.Add("slaveId", slaveId.ToString());
            var result = await this.mServerMgr.ServerRequestMwJsonAsync("autotuner.slave.getSlaveMetadata", parameters);

            uint slaveIdFromServer = (uint)result["slaveid"];
            String timestampString = result["timestamp"];
            // A payload that is not valid base64 throws FormatException to the caller.
            byte[] slavePayload = System.Convert.FromBase64String(result["payload"]);

            return new ATSlaveMetadata(slaveIdFromServer, timestampString, slavePayload);
        }

        /// <summary>
        /// Returns the server's isValid flag for the given timestamp. Any error is logged and
        /// rethrown.
        /// </summary>
        public async Task<bool> GetSlaveFileIsValid(long timestampToCheck)
        {
            try {
                var parameters = this.mServerMgr.GetDefaultParameters();
                parameters.Add("timestampToCheck", timestampToCheck.ToString());
                var result = await this.mServerMgr.ServerRequestMwJsonAsync("autotuner.slave.getSlaveIsValid", parameters);
                return (bool)result["isValid"];
            } catch (Exception e) {
                _logger.Error(e, "Unexpected error while trying to get slave file state");
                throw e;
            }
        }

        /// <summary>
        /// Called by the USB notifier. On unplug the connection flag is cleared, bindings are told,
        /// and onDeviceUnplugged runs synchronously on the dispatcher. Both plug and unplug are
        /// then forwarded to HotPlugEvent on the dispatcher.
        /// </summary>
        private void usbHotPlugHandler(Boolean connected)
        {
            if (!connected) {
                this._isConnected = false;
                OnPropertyChanged("IsConnected");
                OnPropertyChanged("IsReady");
                // Dispatcher.Invoke waits until the mode has been updated, so HotPlugEvent
                // handlers below already see the new DeviceMode.
                this.Dispatcher.Invoke(new Action(onDeviceUnplugged));
            }

            if (this.HotPlugEvent != null) {
                this.Dispatcher.Invoke(() => this.HotPlugEvent(connected));
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread. Readiness is dropped, then the mode becomes DISCONNECTED
        /// unless UsbInterface.IsConnected still reports a device with the given identifiers, in
        /// which case it becomes LOCKED.
        /// </summary>
        private void onDeviceUnplugged()
        {
            IsReady = false;
            if (!Britetec.Usb.UsbInterface.IsConnected(0x1FC9, 0x0083, 0x361E, 0x0001)) {
                DeviceMode = AutotunerInterface.DeviceMode.DISCONNECTED;
                return;
            }
            DeviceMode = AutotunerInterface.DeviceMode.LOCKED;
        }

        /// <summary>
        /// Runs when the notifier reports a missing driver. Hot-plug is paused, and the installer
        /// is downloaded into a temp folder with up to three attempts through a modal dialog, then
        /// run elevated; the user may retry a failed install. A failed download or an aborted
        /// install stops hot-plug and shuts the application down; a finished install restarts
        /// hot-plug.
        /// </summary>
        private void usbInstallerEventHandler(string driverName)
        {
            this._usb.PauseHotPlug();

            Process installer;
            // A fixed folder and file name, so each run overwrites what an earlier interrupted run
            // left behind.
            string tempFolder = Path.Combine(Path.GetTempPath(), "AutotunerUsbDrivers");
            Directory.CreateDirectory(tempFolder);
            Uri driverUri = new Uri(string.Format("https://downloads.example/drivers/{0}", driverName));
            string installerPath = Path.Combine(tempFolder, "usb_drivers_setup.exe");

            Boolean retry;
            Boolean downloaded = false;
            int maxTries = 3;
            int tryIndex = 0;
            Boolean abort;
            string language;

            // Download the drivers, a limited number of tries is allowed
            while (!downloaded && tryIndex < maxTries) {
                // Invoke shows the modal dialog on the dispatcher thread and blocks here until it
                // closes. The message shows the attempts left, for example 2 on the first of three
                // tries.
                downloaded = this.Dispatcher.Invoke(() => {
                    DownloadDialog dialog = new DownloadDialog(Application.Current.MainWindow, driverUri, installerPath,
                        string.Format(Britetec.Properties.Resources.USBDriversDwldTryErrorMsg, maxTries - tryIndex - 1, Environment.NewLine)) {
                        Title = Britetec.Properties.Resources.USBDriversDwldDialogTitle
                    };
                    dialog.ShowDialog();
                    return dialog.DownloadFinished;
                });
                tryIndex++;
            }

            if (!downloaded) {
                // The help page language falls back to the default UI language unless the current
                // one is en, fr or es.
                language = MainWindow.UILanguage;
                if (!MainWindow.UILanguage.Equals("en") && !MainWindow.UILanguage.Equals("fr") && !MainWindow.UILanguage.Equals("es")) {
                    language = MainWindow.DefaultUILanguage;
                }
                this._usb.StopHotPlug();
                _logger.Error(string.Format("Unable to download USB drivers {0}", driverName));
                ATMessageBox.ShowError(this.Dispatcher, string.Format(Britetec.Properties.Resources.USBDriversDwldFailedErrorMsg, maxTries, Environment.NewLine), Britetec.Properties.Resources.USBDriversDwldFailedErrorTitle);
                try {
                    Process.Start(string.Format("https://support.example/{0}/usb-drivers", language));
                } catch (Exception e) {
                    _logger.Error(e, "Unable to open the USB drivers help page");
                } finally {
                    // Runs in finally, so readiness is cleared and shutdown requested whether or
                    // not the help page opened.
                    IsReady = false;
                    this.Dispatcher.Invoke(() => Application.Current.Shutdown());
                }
                return;
            }

            // Install the drivers, the user may retry on failure
            retry = false;
            abort = false;
            installer = null;
            do {
                try {
                    installer = new Process();
                    installer.StartInfo.FileName = installerPath;
                    installer.StartInfo.UseShellExecute = true;
                    // The runas verb with shell execution asks Windows to start the installer
                    // elevated. Declining the prompt throws, and the catch below then offers a
                    // retry.
                    installer.StartInfo.Verb = "runas";
                    installer.Start();
                    // Blocks until the installer exits. Its exit code is not checked, so any exit
                    // counts as success.
                    installer.WaitForExit();
                    retry = false;
                    abort = false;
                } catch (Exception e) {
                    _logger.Error(e, "USB drivers installation failed");
                    // Yes loops back to start the installer again; No sets abort, which shuts the
                    // application down after cleanup.
                    if (ATMessageBox.ShowQuestion(this.Dispatcher, string.Format(Britetec.Properties.Resources.USBDriversInstallFailedMsg, Environment.NewLine), MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        retry = true;
                    } else {
                        retry = false;
                        abort = true;
                    }
                } finally {
                    installer.Dispose();
                    installer = null;
                }
            } while (retry);

            // Cleanup runs after both success and abort, and its errors are only logged.
            if (installerPath != null) {
                try {
                    File.Delete(installerPath);
                } catch (Exception e) {
                    _logger.Error(e, "Unable to delete file {0}", installerPath);
                }
            }

            try {
                if (Directory.Exists(tempFolder)) {
                    // Directory.Delete without recursion removes only an empty folder, so it
                    // fails, and the failure is logged, if anything is left inside.
                    Directory.Delete(tempFolder);
                }
            } catch (Exception e) {
                _logger.Error(e, "Unable to delete folder {0}", tempFolder);
            }

            // An aborted install stops hot-plug for good and ends the application instead of
            // resuming.
            if (abort) {
                this._usb?.StopHotPlug();
                _logger.Error(string.Format("USB drivers {0} installation aborted", driverName));
                this.Dispatcher.Invoke(() => Application.Current.Shutdown());
                return;
            }

            // Resumes the notifications paused at the start, now that the driver is installed.
            this._usb.RestartHotPlug();
        }

    }

}
