/*
 * Connects the desktop GUI, a USB device and the middleware server. It opens and unlocks the
 * device, tracks whether the device is connected and ready, and pulls the ECU list, theme files,
 * brand logos and model miniatures into local caches; it also forwards telemetry and datalogs.
 * Readiness lives in a WPF dependency property that is written only on the dispatcher, with a
 * volatile copy so worker threads can read it; long operations save IsReady, clear it while they
 * run and restore it afterwards. Cached images are checked by SHA-256, and the server answers
 * either with new content or with an unchanged reply. Once StartHotPlug is called, a USB notifier
 * reports plug events to OnConnected and driver requests to InstallHandler, which may shut the
 * application down. Cancelling tokenSource stops the logo and miniature tasks started during an
 * ECU list update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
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
using Britetec.Usb;
using Gui.V1;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;

namespace Britetec.Controllers
{
    public partial class MwProxy : DependencyObject, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raised on the dispatcher by OnEcuListUpdated, which always passes true for fullUpdate
        /// along with the list it has just stored.
        /// </summary>
        public delegate void EcuListUpdatedEventHandler(bool fullUpdate, ATEcuList ecuList);

        public delegate void ModelMiniaturesPreloadedHandler();

        /// <summary>
        /// running carries the flag that OnConnected receives: true for a plug event, false for an
        /// unplug.
        /// </summary>
        public delegate void HotPlugEventHandler(bool running);

        /// <summary>
        /// Receives the new readiness value; raised on the dispatcher, and only when IsReady
        /// actually changes.
        /// </summary>
        public delegate void ReadyEventHandler(bool isReady);

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// WPF dependency properties may only be read or written on the object's dispatcher thread,
        /// so every setter below marshals through ATTools.InvokeOnDispatcher.
        /// </summary>
        private static readonly DependencyProperty ReadyProperty = DependencyProperty.Register("IsReady", typeof(bool), typeof(MwProxy));
        private static readonly DependencyProperty MasterProperty = DependencyProperty.Register("IsMaster", typeof(bool), typeof(MwProxy));
        private static readonly DependencyProperty HasSlaveProperty = DependencyProperty.Register("MasterHasSlave", typeof(bool), typeof(MwProxy));

        /// <summary>
        /// The window whose splash screen, message boxes and dispatcher receive the progress and
        /// errors of the server operations.
        /// </summary>
        protected readonly MainWindow mOwner;
        /// <summary>
        /// Set by a successful Connect and cleared by an unplug event; hot-plug connect events
        /// never set it back, only Connect does.
        /// </summary>
        private bool hCachedConnectedProperty;
        private bool hIsDisposed;
        /// <summary>
        /// Root address of the version queries, joined with mServerUri and an environment query
        /// string.
        /// </summary>
        protected readonly string mServerAddress;
        protected readonly string mServerUri;
        /// <summary>
        /// Open device handle. It is null before the first Connect, after a failed Connect and
        /// after Close, so most device methods need Initialize or Connect to run first.
        /// </summary>
        protected BritetecInterface mInterface;
        protected ServerManager mServerMgr;
        private uint _deviceId;
        private BritetecInterface.DeviceMode _deviceMode;
        // IsReady's and IsMaster's values, which any thread may read (GetReady, GetMaster).
        private volatile bool _ready;
        private volatile bool _master;

        /// <summary>
        /// Backing delegates of the events below, changed only by the compare-and-swap accessors.
        /// </summary>
        private PropertyChangedEventHandler hPropertyChanged;
        private EcuListUpdatedEventHandler hEcuListUpdated;
        private ReadyEventHandler hReady;
        private HttpClient hHttpClient;
        /// <summary>
        /// Watches the USB bus for the same ids that Connect opens. It is created idle, started by
        /// StartHotPlug and disposed by Close.
        /// </summary>
        private UsbNotifier hUsb;
        /// <summary>
        /// Brand logo load tasks of the current ECU list update; null outside UpdateEcuListAsync.
        /// </summary>
        private List<Task> hTasks;
        /// <summary>
        /// Shared by every logo and miniature load task. Once cancelled it stays cancelled, because
        /// nothing here creates a new source.
        /// </summary>
        public readonly CancellationTokenSource tokenSource;

        /// <summary>
        /// Number of days a cached model miniature is trusted before its hash is checked again;
        /// compared with the file's last access time.
        /// </summary>
        private readonly int hModelMiniatureRefreshLimit;

        private readonly string hBrandLogosLightCachePath;
        private readonly string hBrandLogosDarkCachePath;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                // Lock-free subscription: read the delegate, build the combined delegate, and swap
                // it in only if the field still holds what was read. CompareExchange returns the
                // value it found, so a mismatch means another thread changed the field in the
                // meantime. The loop then retries from that newer value, so no concurrent
                // subscription is lost.
                PropertyChangedEventHandler snapshot = hPropertyChanged;
                PropertyChangedEventHandler updated;
                PropertyChangedEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (PropertyChangedEventHandler) Delegate.Combine(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hPropertyChanged, comparand, updated);
                } while (snapshot != updated);
            }
            remove
            {
                // Same compare-and-swap loop as add, using Delegate.Remove; removing a handler
                // that is not subscribed leaves the list unchanged.
                PropertyChangedEventHandler snapshot = hPropertyChanged;
                PropertyChangedEventHandler updated;
                PropertyChangedEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (PropertyChangedEventHandler) Delegate.Remove(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hPropertyChanged, comparand, updated);
                } while (snapshot != updated);
            }
        }

        public event EcuListUpdatedEventHandler EcuListUpdated
        {
            add
            {
                // Same lock-free compare-and-swap subscription as PropertyChanged.
                EcuListUpdatedEventHandler snapshot = hEcuListUpdated;
                EcuListUpdatedEventHandler updated;
                EcuListUpdatedEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (EcuListUpdatedEventHandler) Delegate.Combine(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hEcuListUpdated, comparand, updated);
                } while (snapshot != updated);
            }
            remove
            {
                EcuListUpdatedEventHandler snapshot = hEcuListUpdated;
                EcuListUpdatedEventHandler updated;
                EcuListUpdatedEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (EcuListUpdatedEventHandler) Delegate.Remove(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hEcuListUpdated, comparand, updated);
                } while (snapshot != updated);
            }
        }

        public event ReadyEventHandler Ready
        {
            add
            {
                // Same lock-free compare-and-swap subscription as PropertyChanged.
                ReadyEventHandler snapshot = hReady;
                ReadyEventHandler updated;
                ReadyEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (ReadyEventHandler) Delegate.Combine(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hReady, comparand, updated);
                } while (snapshot != updated);
            }
            remove
            {
                ReadyEventHandler snapshot = hReady;
                ReadyEventHandler updated;
                ReadyEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (ReadyEventHandler) Delegate.Remove(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hReady, comparand, updated);
                } while (snapshot != updated);
            }
        }

        /// <summary>
        /// Added (the constructor that MainWindow and DesignProxy call): serverAddress is the
        /// middleware that ServerManager calls and that the version queries ask over HTTP at the API
        /// path mServerUri; serverUri is the API that the brand logos ask (the HTTP client's base
        /// address). The client asks for JSON: a version query's address is also the one that
        /// DownloadDialog downloads the file from. The stand-in servers ask for no JWT, so
        /// useJwtAuthentication changes nothing here.
        /// </summary>
        public MwProxy(MainWindow owner, string serverAddress, string serverUri, bool useJwtAuthentication)
        {
            mOwner = owner;
            mServerAddress = serverAddress;
            // Fixed to "api". The version queries place it after mServerAddress, and the logo
            // requests resolve it against the client's base address.
            mServerUri = "api";
            tokenSource = new CancellationTokenSource();
            hModelMiniatureRefreshLimit = 7;
            hBrandLogosLightCachePath = Path.Combine("BrandLogos", "Light");
            hBrandLogosDarkCachePath = Path.Combine("BrandLogos", "Dark");
            // Relative request paths, such as the brand logo query, resolve against this base;
            // absolute addresses built from mServerAddress override it.
            hHttpClient = new HttpClient { BaseAddress = new Uri(serverUri) };
            hHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            mServerMgr = new ServerManager(serverAddress, (Application.Current as App).DataFolder, Assembly.GetEntryAssembly().GetName().Version.ToString(3));
            // Only builds the notifier; events start arriving after StartHotPlug.
            hUsb = new UsbNotifier(8137, 131, 13854, 1);
        }

        /// <summary>
        /// Added: opens the device (the ids DisableGui looks for), closing the one opened before, and
        /// reads its id and mode; false when no device answers.
        /// </summary>
        public bool Connect()
        {
            try
            {
                // Closing any earlier handle first lets Connect be called again, as BootloaderMode
                // does, without leaving two handles open.
                mInterface?.Close();
                mInterface = new BritetecInterface(8137, 131, 13854, 1);
                // Setting DeviceMode also updates IsMaster and raises a change notice for
                // DeviceMode, because its setter does both whenever the value differs.
                DeviceId = mInterface.GetDeviceId();
                DeviceMode = mInterface.GetDeviceMode();
            }
            catch (InterfaceException ex)
            {
                Logger.Error(ex, "Could not open the device");
                // A half-opened handle is dropped so later calls see null; the connected flag
                // keeps its previous value.
                mInterface = null;
                return false;
            }

            // The connected flag is set only after the id and mode were read, so a device that
            // opens but cannot answer never counts as connected here.
            hCachedConnectedProperty = true;
            OnPropertyChanged("IsConnected");
            OnPropertyChanged("IsCloseButtonEnabled");
            return true;
        }

        public bool IsReady
        {
            get { return GetReady(); }
            set
            {
                // cachedValue starts as the opposite of value, so unless the dispatcher read
                // replaces it, the comparison below lets the update through.
                bool cachedValue, newValue;
                newValue = value;
                cachedValue = !newValue;
                ATTools.InvokeOnDispatcher(Dispatcher, () => { cachedValue = (bool) GetValue(ReadyProperty); });

                // Assigning the current value returns here without raising Ready or
                // PropertyChanged, so listeners see only real changes.
                if (cachedValue == newValue)
                {
                    if (Logger.IsTraceEnabled)
                        Logger.Trace("GUI is currently not ready => State not updated");
                    return;
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug("State turned -> {NewState}", newValue ? "true" : "false");

                // The dependency property, the volatile copy and the Ready event all change
                // together on the dispatcher, so Ready handlers already see GetReady return the
                // new value.
                ATTools.InvokeOnDispatcher(Dispatcher, () =>
                {
                    SetValue(ReadyProperty, newValue);
                    _ready = newValue;
                    hReady?.Invoke(newValue);
                });

                // Raised from the calling thread after the dispatcher work, because
                // IsCloseButtonEnabled depends on the new readiness.
                OnPropertyChanged("IsCloseButtonEnabled");
            }
        }

        public bool IsMaster
        {
            get { return GetMaster(); }
            // Writes both the dependency property and the volatile copy that GetMaster returns;
            // only DeviceMode's setter assigns this.
            private set { ATTools.InvokeOnDispatcher(Dispatcher, () => { SetValue(MasterProperty, value); _master = value; }); }
        }

        public bool MasterHasSlave
        {
            // Set-only. The value is read back through GetMasterHasSlave, which has to run on the
            // dispatcher thread.
            set { ATTools.InvokeOnDispatcher(Dispatcher, () => { SetValue(HasSlaveProperty, value); }); }
        }

        public bool IsCloseButtonEnabled
        {
            // Closing is allowed when the device is idle or absent; connected and busy is the only
            // state that disables it. Example: connected with IsReady false gives false.
            get => IsReady || !IsConnected;
        }

        public BritetecInterface Interface
        {
            get { return mInterface; }
        }

        public void FetchVin(Dispatcher dispatcher, Action<string> onVinRead)
        {
            // Runs the device script named "readvin" in a worker. The completion handler ignores
            // the worker's result and reads the VIN named slot directly, so the callback gets
            // whatever ReadVinNamedSlot returns, null included.
            var worker = new GenericScriptByNameWorker(this, dispatcher, "readvin");
            worker.RunWorkerCompleted += (sender, e) =>
            {
                onVinRead?.Invoke(ReadVinNamedSlot());
            };
            worker.RunWorkerAsync();
        }

        public string ReadVinNamedSlot()
        {
            try
            {
                // The slot bytes are decoded as UTF-8, stripped of NUL padding and then of
                // whitespace, and lowercased. Example: the bytes of "WVW123\0\0" become "wvw123",
                // while a slot holding only NULs becomes empty and yields null.
                byte[] vin = Interface.GetNamedSlot("VIN");
                string serializedVin = vin != null ? Encoding.UTF8.GetString(vin).Trim('\0').Trim().ToLowerInvariant() : null;

                if (string.IsNullOrEmpty(serializedVin))
                {
                    Logger.Warn("Vehicle Identification Number not set");
                    return null;
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug("VIN read from MAC : {VIN}", serializedVin);
                return serializedVin;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not read ECU VIN");
                return null;
            }
        }

        public string ReadSwIdNamedSlot()
        {
            try
            {
                // Same decoding and null rules as ReadVinNamedSlot, applied to the SWID slot.
                byte[] swid = Interface.GetNamedSlot("SWID");
                string serializedSwid = swid != null ? Encoding.UTF8.GetString(swid).Trim('\0').Trim().ToLowerInvariant() : null;

                if (string.IsNullOrEmpty(serializedSwid))
                {
                    Logger.Warn("SWID parameter not set");
                    return null;
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug("SWID read from MAC : {SWID}", serializedSwid);
                return serializedSwid;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not read ECU's software id");
                return null;
            }
        }

        public ServerManager ServerMgr
        {
            get { return mServerMgr; }
        }

        public uint DeviceId
        {
            get { return _deviceId; }
            private set { _deviceId = value; }
        }

        public BritetecInterface.DeviceMode DeviceMode
        {
            get { return _deviceMode; }
            protected set
            {
                // Only a real change updates IsMaster and notifies listeners, so reading the same
                // mode again in Connect or Unlock triggers nothing.
                if (_deviceMode != value)
                {
                    _deviceMode = value;
                    // IsMaster is true only in Master mode; every other mode, Disconnected and
                    // Locked included, clears it.
                    IsMaster = DeviceMode == BritetecInterface.DeviceMode.Master;
                    OnPropertyChanged("DeviceMode");
                }
            }
        }

        public bool IsConnected
        {
            get { return hCachedConnectedProperty; }
        }

        private ATEcuList _ecuList;

        public ATEcuList EcuList
        {
            get { return _ecuList; }
            // Null while UpdateEcuListAsync fetches a new list; set again by OnEcuListUpdated at
            // the end of that method.
            private set { _ecuList = value; }
        }

        public event HotPlugEventHandler HotPlugEvent
        {
            add
            {
                // Same lock-free compare-and-swap subscription as PropertyChanged.
                HotPlugEventHandler snapshot = hHotPlugEvent;
                HotPlugEventHandler updated;
                HotPlugEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (HotPlugEventHandler) Delegate.Combine(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hHotPlugEvent, comparand, updated);
                } while (snapshot != updated);
            }
            remove
            {
                HotPlugEventHandler snapshot = hHotPlugEvent;
                HotPlugEventHandler updated;
                HotPlugEventHandler comparand;

                do
                {
                    updated = snapshot;
                    comparand = (HotPlugEventHandler) Delegate.Remove(updated, value);
                    snapshot = Interlocked.CompareExchange(ref hHotPlugEvent, comparand, updated);
                } while (snapshot != updated);
            }
        }

        /// <summary>
        /// Invoked on the dispatcher by OnConnected for both plug and unplug events.
        /// </summary>
        private HotPlugEventHandler hHotPlugEvent;

        public void StartHotPlug()
        {
            // From here on the notifier calls OnConnected when the device is plugged or unplugged,
            // and InstallHandler with a driver name; both marshal their UI work through
            // Dispatcher.Invoke.
            hUsb.StartHotPlug(OnConnected, InstallHandler);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // After the first call, further Dispose calls are ignored.
            if (hIsDisposed) return;

            // Close releases the USB notifier and the device handle; when disposing is false,
            // nothing is released.
            if (disposing)
                Close();

            hIsDisposed = true;
        }

        protected void OnPropertyChanged(string name)
        {
            // Raised on the calling thread, which need not be the dispatcher.
            hPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Builds the query string that tells the server which version the client has. Example:
        /// firmware 2.5.13 on device 42 gives "kind=Environment&amp;kv=2.5.13&amp;device_id=42";
        /// the application query has no device_id.
        /// </summary>
        private string GetEnvironmentInformation(VersionType query)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Querying environment information");

            int major, minor, build;
            bool includesDeviceId;

            switch (query)
            {
                case VersionType.Application:
                    // The application's third number comes from Version.Build, while the device
                    // versions use Revision as their third number.
                    Version appVersion = Assembly.GetEntryAssembly().GetName().Version;
                    major = appVersion.Major;
                    minor = appVersion.Minor;
                    build = appVersion.Build;
                    includesDeviceId = false;
                    break;
                case VersionType.Firmware:
                    // Firmware and bootloader queries read the device, so mInterface must be open
                    // or these calls throw.
                    ATHardwareVersion firmwareVersion = mInterface.GetHardwareVersion();
                    major = firmwareVersion.FirmwareVersion.Major;
                    minor = firmwareVersion.FirmwareVersion.Minor;
                    build = firmwareVersion.FirmwareVersion.Revision;
                    includesDeviceId = true;
                    break;
                case VersionType.Bootloader:
                    ATHardwareVersion bootloaderVersion = mInterface.GetHardwareVersion();
                    major = bootloaderVersion.BootloaderVersion.Major;
                    minor = bootloaderVersion.BootloaderVersion.Minor;
                    build = bootloaderVersion.BootloaderVersion.Revision;
                    includesDeviceId = true;
                    break;
                default:
                    // Unknown query kinds report 0.0.0 but still include the device id, which
                    // again needs an open device.
                    major = minor = build = 0;
                    includesDeviceId = true;
                    break;
            }

            var environment = $"{major}.{minor}.{build}";
            if (Logger.IsDebugEnabled)
                Logger.Debug("Environment: " + environment);

            if (includesDeviceId)
            {
                var deviceId = mInterface.GetDeviceId();
                // The device id is a number and is appended without encoding; only the kind and
                // version parts are URL-encoded.
                return string.Format("kind={0}&kv={1}&device_id={2}", HttpUtility.UrlEncode("Environment"), HttpUtility.UrlEncode(environment), deviceId);
            }

            return string.Format("kind={0}&kv={1}", HttpUtility.UrlEncode("Environment"), HttpUtility.UrlEncode(environment));
        }

        /// <summary>
        /// Synchronous: blocks the caller until the server replies, then deserializes the JSON
        /// body. A status outside the success range throws.
        /// </summary>
        public ATVersion GetLatestApplicationVersion(uint? deviceId)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Querying latest application version");

            // new Uri normalizes mServerAddress before it is joined with the "api" path and the
            // environment query.
            var requestUri = string.Format("{0}/{1}?{2}", new Uri(mServerAddress), mServerUri, GetEnvironmentInformation(VersionType.Application));

            // The device id goes after the environment query, so for device 7 the address ends in
            // "&device_id=7".
            if (deviceId != null)
                requestUri += "&device_id=" + deviceId;

            // Because the address is absolute, the client's base address plays no part here.
            HttpResponseMessage response = hHttpClient.GetAsync(requestUri).Result;
            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<ATVersion>(response.Content.ReadAsStringAsync().Result);

            throw new Exception("Couldn't fetch application version");
        }

        /// <summary>
        /// Sends the firmware environment query, so it needs an open device for the device id and
        /// the current firmware version.
        /// </summary>
        public ATHardwareVersion GetLatestHardwareVersion()
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Querying latest hardware version");

            HttpResponseMessage response = hHttpClient.GetAsync(string.Format("{0}/{1}?{2}", new Uri(mServerAddress), mServerUri, GetEnvironmentInformation(VersionType.Firmware))).Result;
            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<ATHardwareVersion>(response.Content.ReadAsStringAsync().Result);

            throw new Exception("Couldn't fetch application version");
        }

        /// <summary>
        /// Builds the same address that GetLatestApplicationVersion queries, without sending
        /// anything.
        /// </summary>
        public Uri GetLatestApplicationUri(uint? deviceId)
        {
            var requestUri = string.Format("{0}/{1}?{2}", new Uri(mServerAddress), mServerUri, GetEnvironmentInformation(VersionType.Application));

            if (deviceId != null)
                requestUri += "&device_id=" + deviceId;

            return new Uri(requestUri);
        }

        /// <summary>
        /// The bootloader and firmware addresses read the device while they are built, so they also
        /// need an open device.
        /// </summary>
        public Uri GetLatestBootloaderUri()
        {
            return new Uri(string.Format("{0}/{1}?{2}", new Uri(mServerAddress), mServerUri, GetEnvironmentInformation(VersionType.Bootloader)));
        }

        public Uri GetLatestFirmwareUri()
        {
            return new Uri(string.Format("{0}/{1}?{2}", new Uri(mServerAddress), mServerUri, GetEnvironmentInformation(VersionType.Firmware)));
        }


        /// <summary>
        /// Prepares the device for use: connects if needed, then unlocks unless the device is in
        /// bootloader mode. Readiness is forced to false for the duration and restored to its
        /// earlier value only on success; every failure path returns false with IsReady still
        /// false.
        /// </summary>
        public virtual bool Initialize()
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Initializing Britetec device");

            // Saved so that a successful run leaves readiness as it was; a caller that was not
            // ready stays not ready.
            bool state = IsReady;
            IsReady = false;

            if (mInterface == null)
            {
                if (Logger.IsInfoEnabled)
                    Logger.Info("No USB shared object file => Connecting first");

                // A failed connect returns before any unlock, with IsReady already false.
                if (!Connect())
                {
                    Logger.Error("Could not connect to device");
                    return false;
                }
            }

            try
            {
                // Bootloader mode skips the unlock exchange with the server.
                if (DeviceMode != BritetecInterface.DeviceMode.Bootloader)
                    Unlock();

                IsReady = state;
                return true;
            }
            catch (UsbInterfaceException ex)
            {
                Logger.Error(ex, "Initialize threw an USB interface exception");
            }
            catch (IOException ex)
            {
                Logger.Error(ex, "Initialize threw an IO exception");
            }
            catch (InterfaceCommandException ex)
            {
                Logger.Error(ex, "Initialize threw an interface command exception");

                // After a device command error, it tries to stop any datalog, passing 2500 as the
                // timeout argument; a failure to stop is only logged.
                try
                {
                    mInterface.StopDatalog(2500);
                    Logger.Info("-- Hardware : Abort log command --");
                }
                catch (InterfaceException)
                {
                    Logger.Info("-- Hardware : Could not abort log command --");
                }
            }
            catch (InterfaceException ex)
            {
                Logger.Error(ex, "Initialize threw an interface exception");

                // Same datalog stop attempt as for command errors.
                try
                {
                    mInterface.StopDatalog(2500);
                    Logger.Info("-- Hardware : Abort log command --");
                }
                catch (InterfaceException)
                {
                    Logger.Info("-- Hardware : Could not abort log command --");
                }
            }
            catch (MiddleWareException ex)
            {
                Logger.Error(ex, "Initialize threw a middleware exception");
            }

            // Exception types not caught above propagate with IsReady still false.
            IsReady = false;
            return false;
        }

        /// <summary>
        /// Adds the file's SHA-256 under key as uppercase hex without dashes; for example, hash
        /// bytes AB CD become "ABCD". A missing or unreadable file leaves parameters untouched. So
        /// does a duplicate key: Dictionary.Add throws inside the try, and the general catch logs
        /// it.
        /// </summary>
        private void ComputeFileSha256(string path, string key, Dictionary<string, string> parameters)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Computing {File} SHA-256 from {Path}", key, path);

            if (File.Exists(path))
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    try
                    {
                        using (FileStream stream = File.OpenRead(path))
                        {
                            byte[] hash = sha256.ComputeHash(stream);
                            parameters.Add(key, BitConverter.ToString(hash).Replace("-", string.Empty));
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("SHA256 computed for {File}", key);
                            return;
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Logger.Error(ex, "Unable to open file for hash calculation");
                    }
                    catch (IOException ex)
                    {
                        Logger.Error(ex, "Unable to read file for hash calculation");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error while calculating file hash");
                    }
                }
            }
        }


        /// <summary>
        /// Mirrors one reply field onto disk. A present, non-empty value is Base64-decoded and
        /// written; a present empty string keeps the existing file; an absent key deletes the file.
        /// </summary>
        private void WriteAllBytesOrDelete(Dictionary<string, dynamic> dictionary, string name, string filename)
        {
            try
            {
                if (dictionary.ContainsKey(name))
                {
                    // The dynamic value is converted to string here, so a value that is not a
                    // string throws and is wrapped below like any other failure.
                    string newContent = dictionary[name];
                    if (newContent.Length > 0)
                        File.WriteAllBytes(filename, Convert.FromBase64String(newContent));
                }
                else
                {
                    if (File.Exists(filename)) File.Delete(filename);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while writing backup file to disk from server reply");
                // Rethrown so that CustomizeGuiAsync stops before marking the logos or the theme
                // as loaded.
                throw new Exception("Error writing backup file to disk from server reply", ex);
            }
        }

        /// <summary>
        /// Customize the user interface of the GUI to match the configuration sent back by the server
        /// </summary>
        public async Task CustomizeGuiAsync()
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Customizing user interface");

            try
            {
                var app = Application.Current as App;

                // Hashes of the four local custom files are added to these parameters; a file that
                // does not exist adds no hash key.
                var defaultParameters = mServerMgr.GetDefaultParameters();

                var customUsageXLColorsPath = Path.Combine(app.DataFolder, "CustomUsageXLColors.xml");
                var customXMLColorsPath = Path.Combine(app.DataFolder, "CustomXMLColors.xml");
                var customThemePath = Path.Combine(app.DataFolder, "Theme.custom");
                var customThemeJsonPath = Path.Combine(app.DataFolder, "CustomTheme.json");

                ComputeFileSha256(customUsageXLColorsPath, "hUsageXLColorsHash", defaultParameters);
                ComputeFileSha256(customXMLColorsPath, "hXMLColorsHash", defaultParameters);
                ComputeFileSha256(customThemePath, "hThemeHash", defaultParameters);
                ComputeFileSha256(customThemeJsonPath, "hThemeJsonHash", defaultParameters);

                var reply = await mServerMgr.ServerRequestMwJsonAsync("gui/customization", defaultParameters);

                // A missing key leaves masterHasSlave null, which the ?? turns into false.
                reply.TryGetValue("manufacturer_customized", out var masterHasSlave);
                MasterHasSlave = masterHasSlave ?? false;
                // Each reply field overwrites, keeps or deletes its file as WriteAllBytesOrDelete
                // decides, and the first failure aborts the remaining steps.
                WriteAllBytesOrDelete(reply, "usage_xl_colors", customUsageXLColorsPath);
                WriteAllBytesOrDelete(reply, "xml_colors", customXMLColorsPath);
                WriteAllBytesOrDelete(reply, "theme_colors", customThemePath);
                WriteAllBytesOrDelete(reply, "theme_colors_json", customThemeJsonPath);
                WriteAllBytesOrDelete(reply, "manufacturer_logo_light", Path.Combine(app.DataFolder, SplashScreen.CustomLargeLogoFilename));
                WriteAllBytesOrDelete(reply, "manufacturer_logo_dark", Path.Combine(app.DataFolder, SplashScreen.CustomLargeLogoDarkFilename));

                // Set only after both logo files were written or removed, so the splash screen
                // reads the final files.
                mOwner.SplashScreen.CustomLogoLoaded = true;

                // The colours App.CheckCustomColors reads below.
                using (var key = Registry.CurrentUser.CreateSubKey(Constants.RegistryPathAutotunerTopLevel))
                {
                    if (reply.ContainsKey("accent_color_brush"))
                    {
                        key.SetValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_AccentColorBrushString, reply["accent_color_brush"]);
                    }
                    else
                    {
                        // Passing false makes DeleteValue ignore a value that does not exist, so
                        // an absent reply key always leaves no old colour behind.
                        key.DeleteValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_AccentColorBrushString, false);
                    }

                    if (reply.ContainsKey("normal_red_brush"))
                    {
                        key.SetValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_NormalRedBrushString, reply["normal_red_brush"]);
                    }
                    else
                    {
                        key.DeleteValue(Constants.RegistryPathAutotunerTopLevel_DarkMode_NormalRedBrushString, false);
                    }
                }

                // A false result only adds a message for the user; the theme is still marked as
                // loaded.
                if (!app.CheckCustomColors())
                {
                    mOwner.AddLastCheckedSwFile(Properties.Resources.CustomColorsCannotBeLoaded);
                }

                mOwner.SplashScreen.CustomThemeLoaded = true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not customize user interface");
                // Every failure, including those from the server request and the registry, reaches
                // callers as GUICustomizationException.
                throw new GUICustomizationException("Could not customize user interface", ex);
            }
        }

        /// <summary>
        /// Returns the light logo path at index 0 and the dark one at index 1, creating both cache
        /// folders. Example: id 12 gives DataFolder\BrandLogos\Light\12.logo and
        /// DataFolder\BrandLogos\Dark\12.logo. A slot whose folder cannot be created stays null.
        /// </summary>
        private string[] GetBrandCacheLocation(int id)
        {
            string[] results = new string[2];

            var app = Application.Current as App;

            try
            {
                string directory = Path.Combine(app.DataFolder, hBrandLogosLightCachePath);
                Directory.CreateDirectory(directory);
                results[0] = Path.Combine(directory, string.Format("{0}.logo", id));
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Error("Unable to access cache file {Path}", results[0]);
            }
            catch (IOException ioEx)
            {
                Logger.Error("Could not access cache file {Path} : {ErrorMessage}", results[0], ioEx.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception");
            }

            try
            {
                string directory = Path.Combine(app.DataFolder, hBrandLogosDarkCachePath);
                Directory.CreateDirectory(directory);
                results[1] = Path.Combine(directory, string.Format("{0}.logo", id));
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Error("Unable to access cache file {Path}", results[1]);
            }
            catch (IOException ioEx)
            {
                Logger.Error("Could not access cache file {Path} : {ErrorMessage}", results[1], ioEx.Message);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception");
            }

            return results;
        }

        public Uri GetCachedManufacturerLogoUri(int id, bool isDarkMode)
        {
            string[] files = GetBrandCacheLocation(id);
            // Index 1 selects the dark path and index 0 the light one, matching
            // GetBrandCacheLocation.
            int index = isDarkMode ? 1 : 0;
            
            try
            {
                // For a null slot from GetBrandCacheLocation, File.Exists returns false, so the
                // method returns null instead of throwing.
                if (File.Exists(files[index]))
                {
                    if (Logger.IsTraceEnabled) Logger.Trace("Brand logo cache hit");
                    return new Uri(files[index]);
                }
            }
            catch (IOException ioEx)
            {
                Logger.Error("" +
                             "Unexpected exception while accessing brand cache file {UriString} : {ErrorMessage}",
                    id, ioEx.Message);
            }
            catch (UriFormatException ex)
            {
                Logger.Error("Unexpected exception while accessing brand cache file {UriString} : {ErrorMessage}",
                    id, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Refreshes both cached logos of a brand, light first and then dark. Each cached file's
        /// hash goes with the request, and a 304 Not Modified reply keeps the file, while any other
        /// success replaces it. Returns true if at least one file was rewritten. A hash or network
        /// failure returns false at once and skips the other mode.
        /// </summary>
        public async Task<bool> UpdateManufacturerLogo(ATBrand brand)
        {
            if (brand != null && Logger.IsTraceEnabled)
                Logger.Trace("Trying to fetch logo for {Brand}", brand);

            bool result = false;

            if (brand == null) return result;

            // files[0] is the light path and files[1] the dark one, so the loop index also decides
            // the lightmode flag.
            var files = GetBrandCacheLocation(brand.Id);

            for (var index = 0; index < files.Length; index++)
            {
                var file = files[index];
                string sha256 = null;

                if (File.Exists(file))
                {
                    using (SHA256 sha256Managed = SHA256.Create())
                    {
                        try
                        {
                            using (FileStream stream = File.OpenRead(file))
                            {
                                // Uppercase hex without dashes, unlike the model miniature hashes,
                                // which are lowercased.
                                sha256 = BitConverter.ToString(sha256Managed.ComputeHash(stream)).Replace("-", string.Empty);
                                if (Logger.IsTraceEnabled)
                                    Logger.Trace("Brand logo {Path} SHA-256 = {Hash} for {Brand}", file, sha256, brand);
                            }
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Logger.Error(ex, "Unable to open brand file {Path} for hash calculation for {Brand}", file, brand);
                            return false;
                        }
                        catch (IOException ex)
                        {
                            Logger.Error(ex, "Unable to open brand file {Path} for hash calculation for {Brand}", file, brand);
                            return false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Unexpected exception while opening brand file {Path} for hash calculation for {Brand}", file, brand);
                            return false;
                        }
                    }
                }

                // Example: brand 12 in light mode with a cached file gives
                // "/v1/brands/12/logo?lightmode=1&files=1&sha256=ABCD...". Without a cached file,
                // the files and sha256 parameters are left out.
                var url = string.Format("/v1/brands/{0}/logo?", brand.Id);
                url += string.Format("lightmode={0}", index == 0 ? "1" : "0");
                if (sha256 != null) url += string.Format("&files=1&sha256={0}", sha256);

                try
                {
                    // Sent relative to the client's base address, unlike the version queries.
                    HttpResponseMessage response = await hHttpClient.GetAsync(string.Format("{0}/{1}", mServerUri, url));
                    // A 304 reply keeps the cached file and leaves result unchanged.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                    {
                        if (Logger.IsTraceEnabled)
                            Logger.Trace("Brand {Brand} logo not modified", brand);
                    }
                    else if (response.IsSuccessStatusCode)
                    {
                        string path = file;
                        try
                        {
                            // A write failure is logged and leaves result as it was, so the loop
                            // still tries the other mode.
                            File.WriteAllBytes(path, await response.Content.ReadAsByteArrayAsync());
                            path = null;
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("Brand {Brand} logo has been succesfully downloaded", brand);
                            result = true;
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Logger.Error(ex, "Could not access brand {Path} cache file for writing", file);
                        }
                        catch (IOException ex)
                        {
                            Logger.Error(ex, "Could not access brand {path} cache file for writing", file);
                        }
                    }
                    else
                    {
                        Logger.Error("Brand {Brand} logo server fetch error {Status} ({Mode})", brand, response.StatusCode,
                            index == 1 ? "dark" : "light");
                    }
                }
                catch (HttpRequestException ex)
                {
                    Logger.Warn("Could not fetch brand {Brand} logo on server : {ErrorMessage}", brand, ex.Message);
                    // A network error, or a cancelled request (HttpClient also reports its timeout
                    // this way), ends the whole update with false, even if the light logo was
                    // already written.
                    return false;
                }
                catch (TaskCanceledException ex)
                {
                    Logger.Warn("Brand {Brand} logo fetch aborted by user : {ErrorMessage}", brand, ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unexpected exception");
                    // Other exceptions are logged and then propagate to the caller.
                    throw ex;
                }
            }

            return result;
        }

        /// <summary>
        /// Example: id 57 maps to DataFolder\Miniatures\57.png.
        /// </summary>
        private string GetModelMiniaturePath(int id)
        {
            return Path.Combine((Application.Current as App).DataFolder, "Miniatures", string.Format("{0}.png", id));
        }

        /// <summary>
        /// Returns a file URI for a cached miniature, or null when there is none;
        /// PreloadModelMiniaturesAsync uses that null to decide which models to fetch.
        /// </summary>
        public Uri GetCachedModelMiniatureUri(int id)
        {
            string path = GetModelMiniaturePath(id);

            try
            {
                if (File.Exists(path))
                {
                    return new Uri(path);
                }
            }
            catch (IOException ioEx)
            {
                Logger.Error("Unexpected exception while accessing miniature cache file {UriString} : {ErrorMessage}", id, ioEx.Message);
            }

            return null;
        }

        /// <summary>
        /// Refreshes one cached miniature and returns true only when the server reports a new
        /// image. A cached file accessed less than hModelMiniatureRefreshLimit days ago is trusted
        /// as is. Otherwise its lowercase SHA-256 is compared with model.ImageHash, and if the two
        /// differ or the file is missing, the server is asked, with that hash attached.
        /// </summary>
        public async Task<bool> UpdateModelMiniature(ATModel model)
        {
            if (model != null && Logger.IsDebugEnabled)
                Logger.Debug("Trying to fetch miniature for {Model}", model);

            bool result = false;

            if (model == null) return result;

            string path = GetModelMiniaturePath(model.Id);

            if (Logger.IsDebugEnabled) Logger.Debug("Model miniature path => {Model} => {Path}", model, path);

            if (File.Exists(path))
            {
                // Example: a file last accessed 3 days ago gives 3 < 7, so nothing is checked or
                // downloaded. The last access time serves as the refresh stamp and is set again
                // after each confirmed match or new download.
                if ((DateTime.Now - File.GetLastAccessTime(path)).TotalDays < hModelMiniatureRefreshLimit)
                    return false;
            }

            string sha256 = null;

            if (File.Exists(path))
            {
                using (SHA256 sha256Managed = SHA256.Create())
                {
                    try
                    {
                        using (FileStream stream = File.OpenRead(path))
                        {
                            byte[] hash = sha256Managed.ComputeHash(stream);
                            sha256 = BitConverter.ToString(hash).Replace("-", string.Empty);
                            // Lowercased here, and ImageHash is lowercased below, so the
                            // comparison ignores case.
                            sha256 = sha256.ToLower();

                            if (Logger.IsTraceEnabled)
                                Logger.Trace("Model miniature {Path} SHA-256 = {Hash} for {Model}", path, sha256, model);
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Logger.Error(ex, "Unable to open model miniature file {Path} for hash calculation for {Model}", path, model);
                        return false;
                    }
                    catch (IOException ex)
                    {
                        Logger.Error(ex, "Unable to open model miniature file {Path} for hash calculation for {Model}", path, model);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Unexpected exception while opening model miniature {Path} for hash calculation for {Model}", path, model);
                        return false;
                    }
                }
            }

            if (sha256 == null)
            {
                Logger.Warn($"File {model.Fullname} not on local file system ! After a successful download it should be here !");
            }
            else
            {
                if (Logger.IsDebugEnabled) Logger.Debug($"File {model.Fullname} SHA-256 => {sha256}");
            }

            if (sha256 != null)
            {
                // A matching hash renews the stamp, so for the next seven days the check is
                // skipped entirely.
                if (model.ImageHash != null && sha256.Equals(model.ImageHash.ToLower()))
                {
                    File.SetLastAccessTime(path, DateTime.Now);
                    return false;
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"Current image hash {sha256 ?? "null"} != Recorded image hash {model.ImageHash?.ToLower()}");
                Logger.Debug("Image hashes are different : A new image must be downloaded from the server");
            }

            try
            {
                // The server decides whether a new image needs to be sent back
                ModelMiniatureResponse getRes = await mServerMgr.GetModelMiniatureAsync(model.Id, sha256);

                // A null hash means no local file existed. If the server then reports nothing new,
                // the miniature stays missing.
                if (sha256 == null && getRes.Updated == false)
                {
                    Logger.Warn("We wont download the miniature again");
                }

                if (getRes.Updated)
                {
                    try
                    {
                        var app = Application.Current as App;
                        if (!Directory.Exists(Path.Combine(app.DataFolder, "Miniatures")))
                        {
                            Logger.Info("Miniatures folder missing. Creating...");
                            Directory.CreateDirectory(Path.Combine(app.DataFolder, "Miniatures"));
                        }

                        // When Updated is set but the image is null, nothing is written, yet the
                        // method still returns true below.
                        if (getRes.Image != null)
                        {
                            var decodedImage = Convert.FromBase64String(getRes.Image);

                            File.WriteAllBytes(path, decodedImage);
                            File.SetLastAccessTime(path, DateTime.Now);
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("Model {Model} miniature path updated", model);
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        Logger.Error("Model " + model.Id + "'s thumbnail wasn't updated : content received was an empty byte array !");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Logger.Error("Unable to access cache file {Path}", path);
                    }
                    catch (IOException ioEx)
                    {
                        Logger.Error("Could not access cache file {Path} : {ErrorMessage}", path, ioEx.Message);
                    }
                }

                // Returns the server's Updated flag even when writing the file failed and the
                // failure was only logged.
                return getRes.Updated;
            }
            catch (HttpRequestException ex)
            {
                Logger.Warn("Could not fetch model {Model} miniature on server : {ErrorMessage}", model, ex.Message);
                return false;
            }
            catch (TaskCanceledException ex)
            {
                Logger.Warn("Model {Model} miniature fetch aborted by user : {ErrorMessage}", model, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped as MiddleWareException.
                throw new MiddleWareException("Exception thrown while trying to fetch model miniature from server", ex);
            }
        }

        /// <summary>
        /// Fire-and-forget: as an async void method, it lets callers continue at once, and they
        /// cannot observe failures, which are logged here. On error the operation times cache is
        /// deleted, so a cache from an earlier run never outlives a failed refresh.
        /// </summary>
        private async void PreloadOperationCountersAsync()
        {
            try
            {
                var response = await mServerMgr.GetProtocolsOperationTimesAsync(TimeSpan.FromSeconds(30));
                await OperationTimesCache.SaveCacheAsync((Application.Current as App).DataFolder, response);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error while pre-loading datalog operation counters");
                OperationTimesCache.DeleteCache((Application.Current as App).DataFolder);
            }
        }

        /// <summary>
        /// Starts a load task for every model with no cached miniature, then polls once a second
        /// and reports completion as a percentage of all models until every task has finished. The
        /// do-while always waits at least one second, even when every miniature is already cached.
        /// </summary>
        private async Task PreloadModelMiniaturesAsync(List<ATModel> models, IProgress<int> progress, CancellationToken tk)
        {
            var total = models.Count;
            var count = 0;
            var list = new List<Task>();

            foreach (var model in models)
            {
                if (GetCachedModelMiniatureUri(model.Id) == null)
                {
                    // Each missing miniature loads on the thread pool and receives the shared
                    // cancellation token.
                    var task = Task.Run(async () =>
                    {
                        await ATTools.LoadModelMiniatureAsync(Dispatcher, this, model, tk);
                        count++;
                        return count;
                    });

                    list.Add(task);
                }
            }

            do
            {
                await Task.Delay(1000);

                if (Logger.IsDebugEnabled)
                   Logger.Info($"{count} image uploads have completed...");

                // Example: 200 models with 50 finished loads report 25. total is never zero here,
                // because the only caller checks Models.Count first.
                progress?.Report(count * 100 / total);
            } while (!Task.WhenAll(list).IsCompleted);
        }

        protected void OnEcuListUpdated(ATEcuList ecuList)
        {
            // The list is stored before the event is raised, so handlers running on the dispatcher
            // can also read EcuList.
            EcuList = ecuList;
            if (hEcuListUpdated != null)
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => { hEcuListUpdated(true, ecuList); });
            }
        }

        /// <summary>
        /// Refreshes the ECU list from the server, along with the image caches that go with it.
        /// Unless ECU list updates are disabled, the local encrypted and plain-text list caches are
        /// deleted first. Readiness is cleared while this runs and restored at the end. Only the
        /// list fetch can throw; brand logo and miniature failures are logged and the update still
        /// completes.
        /// </summary>
        public async Task UpdateEcuListAsync(bool force = false, int[] prioritaryItems = null, bool forceSave = false)
        {
            void Application_PreloadModelMiniatures(int percent)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug($"{percent}");

                // Runs through Progress<int>, which posts to the synchronization context captured
                // when it is created further down in this method.
                mOwner.SplashScreen.LoadingStatusMessage = $"{Properties.Resources.LoadingVehicleSpecificInformation} ({percent} %)";
            }

            var disableEcuListUpdate = (Application.Current as App).DisableEcuListUpdate;

            mOwner.IsSplashScreenWaitingPanelVisible = true;

            if (!disableEcuListUpdate)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug("Deleting cached ECU list");

                // The cache lives under LocalApplicationData in a folder named after the entry
                // assembly; the Create option makes the base folder exist.
                var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Assembly.GetEntryAssembly().GetName().Name);
                var ecuList = EcuListCacheManager.GetEncryptedFilePath(appData);
                
                if (File.Exists(ecuList))
                    File.Delete(ecuList);

                EcuListCacheManager.DeleteLegacyPlainText(appData);
            }

            if (Logger.IsDebugEnabled)
                Logger.Debug("Checking ECU list {IfModifiedSinceForce}", force ? "(Force update)" : string.Empty);

            // When the device is not ready and no update is forced, the server is not asked and
            // EcuList keeps its current value.
            if (!IsReady && force is false)
            {
                Logger.Info("Returning cached ECU list and CAN not update it");
                return;
            }
            
            var miniaturesWatch = Stopwatch.StartNew();
            var currentState = IsReady;
            IsReady = false;
            // Only the language part of the culture name is sent. Example: "fr-FR" becomes "fr",
            // and "de" stays "de".
            var appLang = (CultureInfo.DefaultThreadCurrentCulture ?? CultureInfo.CurrentCulture).Name.Split('-').First();

            if (Logger.IsTraceEnabled)
                Logger.Trace("My current language code is : {LanguageCode}", appLang);

            mOwner.SplashScreen.LoadingStatusMessage = Properties.Resources.UpdatingEcuList;

            KeyValuePair<ATEcuList, bool> ecuListResult;

            // Get new ECU list from the server
            try
            {
                // The old list's collections are emptied and the list dropped before the fetch, so
                // EcuList stays null until OnEcuListUpdated runs, and remains null if the fetch
                // throws.
                if (EcuList != null)
                {
                    EcuList.Protocols?.Clear();
                    EcuList.Methods?.Clear();
                    EcuList.Ecus?.Clear();
                    EcuList.Engines?.Clear();
                    EcuList.Models?.Clear();
                    EcuList.Brands?.Clear();
                    EcuList = null;
                }

                // Key holds the new list. Value is true when the server reply was only partial;
                // the list is still used in that case.
                ecuListResult = await mServerMgr.GetEcuListAsync(disableEcuListUpdate, appLang, forceSave);
                var partial = ecuListResult.Value;
                if (partial)
                {
                    Logger.Warn("Problem occurred when updating ECU list with partial reply");
                    ATMessageBox.Show(mOwner,
                        string.Format("{0}{1}{2}. {3}", new object[] { Properties.Resources.ErrorWhileUpdatingECUList, Environment.NewLine, Properties.Resources.SomeProtocolsCouldBeMissing, Properties.Resources.ContactSupportTeam }),
                        MessageBoxButton.OK);
                }
                miniaturesWatch.Stop();

                if (Logger.IsDebugEnabled)
                    Logger.Debug("Time spent to update EcuList : {Elapsed}", miniaturesWatch.ElapsedMilliseconds);

                // The second argument is a long, so this resolves to the message-only overload:
                // the text is sent as the message, with no operation.
                SendTelemetry("Fetched new ECU list", miniaturesWatch.ElapsedMilliseconds, true);
                PreloadOperationCountersAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error while updating ECU list");
                SendTelemetry("Unexpected error while updating ECU list : " + ex.Message, miniaturesWatch.ElapsedMilliseconds, false);
                // Readiness is restored before the exception is wrapped, because this path skips
                // the restore at the end of the method.
                IsReady = currentState;
                throw new MiddleWareException("Unexpected error while updating ECU list", ex);
            }

            hTasks = new List<Task>();

            // Every load task below shares this token. After EndRunningTasks the token is already
            // cancelled, and StartNew then returns tasks that are already cancelled.
            var tk = tokenSource.Token;

            // Get manufacturer logo
            try
            {
                miniaturesWatch.Restart();
                Logger.Info("Updating tuner miniatures");

                mOwner.SplashScreen.LoadingStatusMessage = Properties.Resources.LoadingVehicleInformation;

                // Named models but holds brands: the priority brands are copied in first, in the
                // order given. Ids with no brand are skipped without leaving gaps, so the entries
                // after the last found one stay null.
                ATBrand[] models = new ATBrand[ecuListResult.Key.Brands.Count];

                if (prioritaryItems != null)
                {
                    ATBrand model = null;
                    int i = 0;
                    foreach (int item in prioritaryItems)
                    {
                        try
                        {
                            // Brands is looked up by key, so an unknown id raises
                            // KeyNotFoundException, which is caught just below.
                            model = ecuListResult.Key.Brands[item];
                        }
                        catch (KeyNotFoundException)
                        {
                            model = null;
                        }
                        if (model != null)
                        {
                            models[i] = model;
                            i += 1;
                        }
                    }
                }

                var dispatcher = mOwner.Dispatcher;
                var isDarkModeEnabled = mOwner.IsDarkModeEnabled;

                foreach (var model in models)
                {
                    if (model != null)
                    {
                        // Each load starts whether or not its logo is cached, but only uncached
                        // ones are awaited, so cached brands refresh in the background.
                        bool cacheHit = GetCachedManufacturerLogoUri(model.Id, mOwner.IsDarkModeEnabled) != null;
                        var tuner = Task.Factory.StartNew(async () =>
                        {
                            await ATTools.LoadBrandLogoAsync(dispatcher, this, model, tk, isDarkModeEnabled, true);
                        }, tk).Unwrap();

                        if (!cacheHit)
                            hTasks.Add(tuner);
                    }
                }

                // Every brand is then loaded as well, so each priority brand gets a second load
                // task.
                foreach (var brand in ecuListResult.Key.Brands.Values)
                {
                    var cacheHit = GetCachedManufacturerLogoUri(brand.Id, mOwner.IsDarkModeEnabled) != null;
                    var task = Task.Factory.StartNew(async () =>
                    {
                        await ATTools.LoadBrandLogoAsync(dispatcher, this, brand, tk, isDarkModeEnabled, true);
                    }, tk).Unwrap();

                    if (!cacheHit)
                        hTasks.Add(task);
                }

                if (hTasks.Count > 0)
                {
                    if (Logger.IsDebugEnabled) Logger.Debug("Preloading manufacturer miniatures");
                    // Only the uncached loads delay the update. A failure among them lands in the
                    // catch below, which logs it and lets the update go on.
                    await Task.WhenAll(hTasks);

                    miniaturesWatch.Stop();
                    Logger.Info("Time spent to preload {Count} :tuner: miniatures : {Elapsed}", hTasks.Count, miniaturesWatch.ElapsedMilliseconds);
                }
                else
                {
                    Logger.Info("Detected ECU list change, but no :tuner: miniatures to preload");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while preloading manufacturer miniatures");
            }

            // Unless miniatures are disabled, the archive is fetched only when the Miniatures
            // folder is missing or empty; a folder with any entry skips the whole step.
            if (!(Application.Current as App).DisableMiniatures)
                try
                {
                    miniaturesWatch.Restart();
                    Logger.Info("Updating model miniatures");

                    bool load = false;

                    try
                    {
                        var list = Directory.EnumerateFileSystemEntries(Path.Combine((Application.Current as App).DataFolder, "Miniatures"));
                        if (!list.Any())
                        {
                            load = true;
                            Logger.Info("Previously extraced model miniatures archive is missing");
                        }
                    }
                    catch (DirectoryNotFoundException)
                    {
                        // A missing folder is created so later writes succeed. If creating it
                        // fails, the exception thrown here reaches the outer catch, which only
                        // logs it.
                        Logger.Info("Directory for model miniatures was not found");
                        load = true;

                        var filePath = Path.Combine((Application.Current as App).DataFolder, "Miniatures");
                        try
                        {
                            Logger.Info("Attempting to create miniatures cache folder at {Location}", filePath);
                            Directory.CreateDirectory(filePath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unable to create miniatures folder : {Message}", ex.Message);
                            throw new Exception(Britetec.Properties.Resources.ResourcesLoadingError);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(string.Format("Unable to verify if model miniature folder is empty : {0}", ex.Message));
                        throw new Exception(Britetec.Properties.Resources.ResourcesLoadingError);
                    }

                    if (load)
                    {
                        Logger.Info("Load flag is set. Loading model miniature archive from server.");
                        mOwner.SplashScreen.LoadingStatusMessage = Properties.Resources.LoadingVehicleSpecificInformation;

                        if (Logger.IsDebugEnabled)
                            Logger.Debug("Updating model miniatures");

                        if (ecuListResult.Key.Models.Count > 0)
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("There are models to preload !!!");

                            // Only models with no cached miniature get a task, and progress
                            // updates the splash screen message.
                            await PreloadModelMiniaturesAsync(ecuListResult.Key.Models.Values.ToList(), new Progress<int>(Application_PreloadModelMiniatures), tk);

                            miniaturesWatch.Stop();

                            if (Logger.IsDebugEnabled)
                                Logger.Debug("Preloaded {Count} :car: miniatures : {Elapsed}", hTasks.Count, miniaturesWatch.ElapsedMilliseconds);
                        }
                        else
                        {
                            Logger.Info("Load flag is set but there are no models to preload");
                        }

                        Logger.Info("Done extracting model miniatures");
                    }
                    else
                    {
                        Logger.Info("Load flag is not set. No model miniatures will be uploaded");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unable to load local model miniatures");
                }
            // Reached on every path except the early return and the fetch failure: the splash
            // message is cleared, the list is published and readiness is restored.
            mOwner.SplashScreen.LoadingStatusMessage = string.Empty;
            hTasks = null;
            OnEcuListUpdated(ecuListResult.Key);
            IsReady = currentState;
        }

        #region Device operations

        /// <summary>
        /// Unlocks the device again when it reports less than 600 remaining, a value the log calls
        /// seconds. Any value below 600 triggers this, including 0 in any mode; the first branch
        /// only chooses the log message. Example: 300 remaining unlocks again, while 900 does
        /// nothing.
        /// </summary>
        public void UnlockIfNeeded(uint slaveId = 0)
        {
            bool needsUnlockingAgain = false;
            
            var remainingTTLCheck = mInterface.GetRemainingTTL();

            if ((remainingTTLCheck == 0) && mInterface.GetDeviceMode() == BritetecInterface.DeviceMode.Locked)
            {
                Logger.Info("Device's unlock period has expired, attempting to unlock again");
                needsUnlockingAgain = true;
            }
            else if (remainingTTLCheck < 600)
            {
                Logger.Info("Device's unlock period is about to expire with {Remaining} seconds left, attempting to unlock again", remainingTTLCheck);
                needsUnlockingAgain = true;
            }

            if (needsUnlockingAgain)
            {
                // Readiness is cleared during the unlock and restored in finally, so a throwing
                // Unlock still leaves it as it was.
                var current = IsReady;
                try
                {
                    IsReady = false;
                    Unlock(slaveId);
                }
                finally
                {
                    IsReady = current;
                }
            }
        }

        /// <summary>
        /// Reads the hardware version with IsReady cleared, and restores it afterwards even if the
        /// read throws.
        /// </summary>
        public ATHardwareVersion GetHardwareVersion()
        {
            var current = IsReady;
            IsReady = false;

            try
            {
                return mInterface.GetHardwareVersion();
            }
            finally
            {
                IsReady = current;
            }
        }

        /// <summary>
        /// Challenge callback for the device unlock: passes the device's challenge bytes to the
        /// server and returns its answer. The async call runs on the thread pool and is waited on
        /// with .Result, so it captures no UI synchronization context that the blocked thread would
        /// need in order to resume.
        /// </summary>
        private byte[] ProcessChallenge(byte[] data)
        {
            try
            {
                return Task.Run(async () => await mServerMgr.ProcessUnlockChallengeAsync(data)).Result;
            }
            catch(AggregateException aggregateException)
            {
                Logger.Error("Aggregate exception occured. Unrolling to prepare for forwarding inner exception");
                // The first inner exception is rethrown on its own, so callers catch its actual
                // type, such as ServerError in Unlock, instead of the AggregateException. The bare
                // throw is reached only when there are no inner exceptions.
                foreach (var innerEx in aggregateException.Flatten().InnerExceptions)
                {
                    throw innerEx;
                }
                throw;
            }
        }

        /// <summary>
        /// Runs the challenge exchange through ProcessChallenge, then reads the id and mode again,
        /// which updates IsMaster, and sends a "GUI initialized" telemetry record with versions and
        /// environment details. slaveId 0 unlocks the device itself; any other value is passed to
        /// the device interface as a slave id.
        /// </summary>
        public void Unlock(uint slaveId = 0)
        {
            if (Logger.IsTraceEnabled)
            {
                if (slaveId > 0)
                    Logger.Trace("Unlocking device slave id {SlaveId}", slaveId);
                else
                    Logger.Trace("Unlocking device");
            }

            try
            {
                mInterface.Unlock(ProcessChallenge, slaveId);

                if (Logger.IsTraceEnabled)
                    Logger.Trace("Device unlocked");
            }
            catch (InvalidClientIpServerError ex)
            {
                Logger.Error(ex, "Error while device is unlocking");
                throw ex;
            }
            catch (ServerError ex)
            {
                Logger.Error(ex, "Server error while unlocking device");
                throw new MiddleWareException("Server error while unlocking device", ex);
            }

            DeviceId = mInterface.GetDeviceId();
            DeviceMode = mInterface.GetDeviceMode();

            try
            {
                // Capabilities are read only when debug logging is on; a read error is logged, and
                // the unlock still counts as done.
                if (Logger.IsDebugEnabled)
                {
                    var DeviceCapabilities = mInterface.GetCapabilities();
                    Logger.Debug("Device capabilities mask : 0x{RawMask:X16}", DeviceCapabilities);
                }
            }
            catch (InterfaceCommandException ex)
            {
                Logger.Error(ex, "Error while reading device capabilities");
            }

            // Each field falls back to an empty string when its value is null.
            var stats = JsonConvert.SerializeObject(new
            {
                bootloader = (mInterface.GetHardwareVersion().BootloaderVersion.ToString() ?? string.Empty),
                firmware = (mInterface.GetHardwareVersion().FirmwareVersion.ToString() ?? string.Empty),
                language = (MainWindow.UILanguage ?? string.Empty),
                os = (Environment.OSVersion.VersionString ?? string.Empty),
                framework = (RuntimeInformation.FrameworkDescription ?? string.Empty),
                driver = (mInterface.GetDriver() ?? string.Empty)
            });

            // The task is discarded: unlocking does not wait for the telemetry send, and failures
            // of the send are not observed here.
            _ = SendTelemetryAsync(null, "GUI initialized", stats, null, null);
        }

        public void Lock()
        {
            if (Logger.IsTraceEnabled)
                Logger.Trace("Locking device");

            try
            {
                // Only IOException is wrapped; other device exceptions reach the caller unchanged.
                mInterface.Lock();
            }
            catch (IOException ex)
            {
                Logger.Error(ex, "Could not lock device");
                throw new MiddleWareException("Could not lock device", ex);
            }
        }

        public void Close()
        {
            // Releases the USB notifier and the device handle. The handle is set to null, so
            // Initialize will connect again.
            hUsb?.Dispose();
            if (mInterface != null)
            {
                mInterface.Close();
                mInterface = null;
            }
        }

        /// <summary>
        /// Switches the device to bootloader mode and reconnects after a fixed 5-second sleep that
        /// blocks the calling thread. Connect's result is ignored, so a failed reconnect shows only
        /// as Interface being null.
        /// </summary>
        public void BootloaderMode()
        {
            mInterface.BootloaderMode();
            mInterface.Dispose();
            Thread.Sleep(5000);
            Connect();
        }

        public void EndRunningTasks()
        {
            // Cancels the token of all logo and miniature loads. The source is never replaced, so
            // the tasks of every later update see a token that is already cancelled.
            tokenSource.Cancel();
        }

        public void Reset()
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Soft resetting device");
            try
            {
                // Failures are only logged; the caller is not told whether the reset happened.
                mInterface.Reset();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not do soft reset on device");
            }
        }

        public Task<string> GetAccountToken()
        {
            return mServerMgr.GetAccountToken();
        }

        /// <summary>
        /// Gzips the datalog XML and uploads it with its metadata. Compression always runs, even
        /// when DoNotUploadDatalog skips the upload. Only CouldNotSendDatalogsException reaches the
        /// caller; other upload errors are logged and swallowed.
        /// </summary>
        public async Task UploadDatalogs(ATProtocol protocol, MemoryStream XMLlogs, int requestedMeasureCount, int activeMeasureCount, long duration, string title, string comments = null, string vin = null)
        {
            // Get the XML logs as a byte array
            byte[] xml;
            try
            {
                xml = XMLlogs.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error("Could not read datalog content");
                throw ex;
            }

            // Compression of data
            byte[] compressedXml = null;

            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gs = new GZipStream(ms, CompressionLevel.Fastest))
                {
                    gs.Write(xml, 0, xml.Length);
                    Logger.Info("Datalog file size reduce : {OldSize} bytes -> {NewSize} bytes", XMLlogs.Length.ToString(), ms.Length.ToString());
                }
                // ToArray comes after the GZipStream is disposed, because disposing it writes the
                // final compressed block; MemoryStream.ToArray still works on a closed stream.
                compressedXml = ms.ToArray();
            }

            var app = Application.Current as App;

            if (app.DoNotUploadDatalog)
                return;

            try
            {
                await ServerMgr.SendDatalogAsync(protocol, compressedXml, title, requestedMeasureCount, activeMeasureCount, duration, comments, vin);
            }
            catch (CouldNotSendDatalogsException ex)
            {
                Logger.Error(ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while uploading datalog");
            }
        }

        /// <summary>
        /// Sends device telemetry to the server asynchronously.
        /// Returns a completed task when no server manager is available.
        /// </summary>
        /// <param name="protocol">Current communication protocol, may be null.</param>
        /// <param name="operation">Name of the operation, may be null.</param>
        /// <param name="message">Custom message to send to the server.</param>
        /// <param name="networkUsage">Amount of bytes transfered on the network, may be null.</param>
        /// <param name="elapsed">Amount of time elapsed while doing the last operation, may be null.</param>
        /// <param name="isPositive">Flag set if the activity performed was successful or not</param>
        /// <param name="isNeedVehicleDetails">Flag set if the vehicle's details go with the message</param>
        /// <returns></returns>
        public Task SendTelemetryAsync(ATProtocol protocol, string operation, string message, NetworkUsageCounter.NetworkUsageBytes networkUsage = null, long? elapsed = null, bool isPositive = true, bool isNeedVehicleDetails = false)
        {
            // Without a server manager the send is skipped, and an already completed task is
            // returned.
            if (this.mServerMgr == null)
                return Task.FromResult<object>(null);

            return mServerMgr.SendTelemetryAsync(protocol, operation, message, networkUsage, elapsed, isPositive, isNeedVehicleDetails);
        }

        /// <summary>
        /// Sends device telemetry to the server asynchronously without blocking the caller.
        /// </summary>
        public async void SendTelemetry(ATProtocol protocol, string operation, string message, NetworkUsageCounter.NetworkUsageBytes networkUsage, long? elapsed = null, bool isPositive = true)
        {
            // async void: callers cannot await it, and exceptions from the send are not returned
            // to them.
            await SendTelemetryAsync(protocol, operation, message, networkUsage, elapsed, isPositive);
        }

        /// <summary>
        /// Sends device telemetry to the server asynchronously without blocking the caller.
        /// </summary>
        public async void SendTelemetry(ATProtocol protocol, string operation, string message, long? elapsed = null, bool isPositive = true)
        {
            // Same as above, with no network usage attached.
            await SendTelemetryAsync(protocol, operation, message, null, elapsed, isPositive);
        }

        /// <summary>
        /// Sends device telemetry to the server asynchronously without blocking the caller.
        /// </summary>
        public void SendTelemetry(string operation, string message, NetworkUsageCounter.NetworkUsageBytes networkUsage, long? elapsed = null, bool isPositive = true)
        {
            // Forwards with no protocol.
            SendTelemetry(null, operation, message, networkUsage, elapsed, isPositive);
        }

        /// <summary>
        /// Sends device telemetry to the server asynchronously without blocking the caller.
        /// </summary>
        public void SendTelemetry(string operation, string message, long? elapsed = null, bool isPositive = true)
        {
            // Forwards with no protocol and no network usage.
            SendTelemetry(null, operation, message, null, elapsed, isPositive);
        }

        /// <summary>
        /// Sends device telemetry to the server asynchronously without blocking the caller.
        /// </summary>
        public void SendTelemetry(string message, NetworkUsageCounter.NetworkUsageBytes networkUsage, long? elapsed = null, bool isPositive = true)
        {
            // Only the message, usage and timing are sent; operation and protocol are null.
            SendTelemetry(null, null, message, networkUsage, elapsed, isPositive);
        }

        /// <summary>
        /// Sends device telemetry to the server asynchronously without blocking the caller.
        /// </summary>
        public void SendTelemetry(string message, long? elapsed = null, bool isPositive = true)
        {
            // Message-only form, which UpdateEcuListAsync uses with its elapsed milliseconds.
            SendTelemetry(null, null, message, null, elapsed, isPositive);
        }

        /// <summary>
        /// Asks the server about a slave device. The reply must hold slave_id, master_id and a
        /// Base64 sha256; a missing field or wrong type throws, and nothing here catches it.
        /// </summary>
        public async Task<ATSlaveMetadata> GetSlaveMetadata(uint slaveId)
        {
            var request = mServerMgr.GetDefaultParameters();
            request.Add("device_id", slaveId.ToString());
            var response = await mServerMgr.ServerRequestMwJsonAsync("/v1/devices/dataloggers", request);

            var deviceId = (uint) response["slave_id"];
            var masterId = (string) response["master_id"];
            byte[] slaveChecksum = Convert.FromBase64String(response["sha256"]);
            var metadata = new ATSlaveMetadata(deviceId, masterId, slaveChecksum);
            return metadata;
        }

        /// <summary>
        /// Asks the server whether the given timestamp is valid; failures are logged and rethrown
        /// to the caller.
        /// </summary>
        public async Task<bool> GetSlaveFileIsValid(long timestampToCheck)
        {
            try
            {
                var request = mServerMgr.GetDefaultParameters();
                request.Add("timestamp", timestampToCheck.ToString());
                var slaveFileValidResponse = await mServerMgr.ServerRequestMwJsonAsync("/v1/devices/datastocsv/date", request);
                var valid = (bool)slaveFileValidResponse["valid"];
                return valid;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while checking if log export was server based");
                throw ex;
            }
        }
        
        #endregion

        #region Dependency Properties

        // Workers and timers read these too: the plain fields the setters keep in step.
        private bool GetReady()
        {
            return _ready;
        }

        private bool GetMaster()
        {
            return _master;
        }

        /// <summary>
        /// Reads the dependency property directly, so unlike GetReady and GetMaster it must run on
        /// the dispatcher thread.
        /// </summary>
        private bool GetMasterHasSlave()
        {
            return (bool) GetValue(HasSlaveProperty);
        }

        /// <summary>
        /// Hot-plug callback. On unplug, it clears the connected flag, raises the matching
        /// notifications and runs DisableGui on the dispatcher, waiting for it to finish. Both plug
        /// and unplug events are then forwarded to HotPlugEvent; a plug event does not set the
        /// connected flag, which only Connect does.
        /// </summary>
        private void OnConnected(bool connectEvent)
        {
            if (!connectEvent)
            {
                hCachedConnectedProperty = false;
                OnPropertyChanged("IsConnected");
                OnPropertyChanged("IsCloseButtonEnabled");

                // disable gui
                this.Dispatcher.Invoke(new Action(DisableGui));
            }

            if (hHotPlugEvent != null)
            {
                this.Dispatcher.Invoke(() => hHotPlugEvent(connectEvent));
            }
        }

        /// <summary>
        /// After an unplug, readiness is cleared, and the mode shows whether the same device ids
        /// are still on the bus: Disconnected when absent, Locked when present. Either mode also
        /// clears IsMaster.
        /// </summary>
        private void DisableGui()
        {
            IsReady = false;
            if (!UsbInterface.IsConnected(8137, 131, 13854, 1))
            {
                DeviceMode = BritetecInterface.DeviceMode.Disconnected;
                return;
            }

            DeviceMode = BritetecInterface.DeviceMode.Locked;
        }

        /// <summary>
        /// Driver install flow requested by the USB notifier: pause hot-plug, download the
        /// installer with up to three dialog attempts, run it elevated, clean up, then resume
        /// hot-plug. If the download or the install fails for good, hot-plug is stopped and the
        /// application shuts down.
        /// </summary>
        private void InstallHandler(string driver)
        {
            // temporarily pause hotplug (avoid concurrency loop)
            hUsb.PauseHotPlug();

            var getTempPath = Path.GetTempPath();
            var tempPath = Path.Combine(getTempPath, "driver_install");
            Directory.CreateDirectory(tempPath);

            var uri = new Uri(string.Format("https://drivers.example/driver/download/{0}", driver));
            // The installer is always saved under this fixed name in the driver_install temp
            // folder, so a later attempt overwrites it.
            var file = Path.Combine(tempPath, "driver_install_wizard.exe");

            var downloaded = false;
            var retryCount = 3;

            for (var retries = 0; downloaded == false && retries<retryCount; retries++)
            {
                // Each attempt shows a modal dialog on the dispatcher and blocks here until it
                // closes. The message gets the number of attempts left after this one, retryCount
                // - retries - 1: first 2, then 1, then 0.
                downloaded = this.Dispatcher.Invoke(() =>
                    {
                        var dialog = new DownloadDialog(Application.Current.MainWindow, uri, file,
                            string.Format(Properties.Resources.USBDriversDwldTryErrorMsg, retryCount - retries - 1, Environment.NewLine))
                        {Title = Properties.Resources.USBDriversDwldDialogTitle};
                        dialog.ShowDialog();
                        return dialog.DownloadFinished;
                    }
                );
            }

            if (downloaded == false)
            {
                var currentLanguage = MainWindow.UILanguage;

                // The help page language falls back to the default unless the UI language is one
                // of the three handled here.
                if (!(MainWindow.UILanguage.Equals("fr_FR") || MainWindow.UILanguage.Equals("es_ES") || MainWindow.UILanguage.Equals("it_IT")))
                {
                    currentLanguage = MainWindow.DefaultUILanguage;
                }

                hUsb.StopHotPlug();

                Logger.Error($"Error while downloading {driver} USB driver");

                ATMessageBox.Show(this.Dispatcher,
                    string.Format(Britetec.Properties.Resources.USBDriversDwldFailedErrorMsg, retryCount,
                        Environment.NewLine),
                    Britetec.Properties.Resources.USBDriversDwldFailedErrorTitle);

                try
                {
                    Process.Start(
                        $"https://drivers.example/driver/download/help#{currentLanguage}");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Unable to open browser and navigate to driver help instructions");
                }
                finally
                {
                    // Shutdown follows whether or not the browser opened, and readiness is cleared
                    // first.
                    IsReady = false;
                    this.Dispatcher.Invoke(() =>
                    {
                        Application.Current.Shutdown();
                    });
                }

                return;
            }

            var retryInstall = false;
            var installFailed = false;
            Process driverExeProcess = null;

            do
            {
                try
                {
                    driverExeProcess = new Process();
                    driverExeProcess.StartInfo.FileName = file;
                    driverExeProcess.StartInfo.UseShellExecute = true;
                    // UseShellExecute with the runas verb asks Windows for elevation. If the user
                    // declines, Start throws, and the catch below offers a retry.
                    driverExeProcess.StartInfo.Verb = "runas";
                    driverExeProcess.Start();
                    // Blocks until the installer exits; its exit code is not checked, so any exit
                    // counts as success.
                    driverExeProcess.WaitForExit();

                    retryInstall = false;
                    installFailed = false;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error while starting USB installation driver wizard");
                    if (ATMessageBox.Show(this.Dispatcher, string.Format(Properties.Resources.USBDriversInstallFailedMsg, Environment.NewLine), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        retryInstall = true;
                    }
                    else
                    {
                        retryInstall = false;
                        installFailed = true;
                    }
                }
                finally
                {
                    // Runs after both success and failure, before the retry condition is checked.
                    driverExeProcess.Dispose();
                    driverExeProcess = null;
                }
            } while (retryInstall);
            
            if (file != null)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error deleting downloaded driver installer at {File}", file);
                }
            }

            try
            {
                // Directory.Delete without recursion throws if the folder is not empty; that
                // exception is caught and logged.
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error deleting temporary driver extraction folder at {Path}", tempPath);
            }

            // Declining the retry shuts the application down with hot-plug stopped; the cleanup
            // above has already run.
            if (installFailed)
            {
                hUsb?.StopHotPlug();

                Logger.Error($"Error while installing {driver} USB driver");
                
                this.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });

                return;
            }

            // Hot-plug resumes only after a successful install; it has been paused since the start
            // of this handler.
            hUsb.RestartHotPlug();
        }

        #endregion
    }
}
