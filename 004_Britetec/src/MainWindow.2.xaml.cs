/*
 * Part of the main window that exposes device, news, progress and panel state as properties and
 * drives startup, self-update, device upgrades, power events and fatal-error handling. Most
 * setters route UI writes through ATTools.DispatcherInvoke with the window's Dispatcher, so worker
 * code such as the Task.Run sampler in the routed Loaded handler can set them. Startup runs in
 * this order: ContentRendered shows queued warnings and starts hot-plug. The unlock worker's
 * completion then calls the parameterless MainWindow_Loaded. That method checks the update server,
 * reads the device ID, may download an update, and finally starts a new UnlockWorker in cfd. The
 * workers held in cfd and cfe are shared with the exception handler and the completion handler,
 * which use them to detect an upgrade in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Britetec;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.NetworkUsageCounter;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;

namespace Britetec
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Plain wrapper over cdp with a private setter, so only this class can swap the proxy.
        /// </summary>
        public SamProxy SamProxy
        {
            get { return cdp; }
            private set
            {
                cdp = value;
            }
        }

        /// <summary>
        /// Write-only: the text only ends up as the tooltip of xTbDevice, and there is nothing to
        /// read it back.
        /// </summary>
        private string DeviceStatusText
        {
            set => ATTools.DispatcherInvoke(this.Dispatcher, () => this.xTbDevice.ToolTip = value);
        }

        /// <summary>
        /// Write-only switch for the news panel. False uses Hidden rather than Collapsed, so the
        /// panel keeps its layout space while invisible.
        /// </summary>
        public bool OnNewsPanel
        {
            set
            {
                ATTools.DispatcherInvoke(this.Dispatcher, () => this.xNewsPanel.Visibility = value ? Visibility.Visible : Visibility.Hidden);

                // Opening the panel marks every loaded news item as read. Nothing is marked when
                // LatestNews is null.
                if (value && this.LatestNews != null)
                {
                    foreach (var newsItem in this.LatestNews)
                    {
                        newsItem.IsRead = true;
                        // Reads UnreadNews twice and subtracts, so the setter always receives 0
                        // and clears the badge. For example, with 2 unread items the first pass
                        // marks one read, 1 - 1 = 0 is set, and the badge disappears.
                        this.UnreadNews -= this.UnreadNews;
                    }
                }
            }
        }

        /// <summary>
        /// The getter and setter are unrelated: the getter counts items in LatestNews, while the
        /// setter only drives the badge text.
        /// </summary>
        public int UnreadNews
        {
            // Counts items whose IsRead is false, falling back to 0 when LatestNews is null.
            get => this.LatestNews?.Count(newsItem => !newsItem.IsRead) ?? 0;
            // Values of zero or below remove the badge by setting it to null. Positive values
            // become text, so 3 shows as "3".
            set => ATTools.DispatcherInvoke(this.Dispatcher, () => this.cBadge.Badge = value <= 0 ? null : "" + value);
        }

        public bool IsOperatorMode
        {
            // Reads the dependency property directly, without the dispatcher, so the getter must
            // be called on the window's thread.
            get => (bool)this.GetValue(cbr);
            private set => ATTools.DispatcherInvoke(this.Dispatcher,
                () => this.SetValue(cbr, value));
        }

        /// <summary>
        /// Both accessors touch the dependency property directly with no dispatcher hop, so callers
        /// must be on the UI thread.
        /// </summary>
        public LatestVehicleList LatestPreparedVehicles
        {
            set => this.SetValue(cbq, value);
            get => (LatestVehicleList)this.GetValue(cbq);
        }

        public ObservableCollection<AbstractNewsItem> LatestNews
        {
            set => this.SetValue(cbu, value);
            get => (ObservableCollection<AbstractNewsItem>)this.GetValue(cbu);
        }

        /// <summary>
        /// Write-only. The value goes straight to cga.Value; -1 is used elsewhere in this class to
        /// reset it.
        /// </summary>
        public double ProgressValue
        {
            set => ATTools.DispatcherInvoke(this.Dispatcher, () => this.cga.Value = value);
        }

        /// <summary>
        /// The getter reads back the small logo's current Source, so OnLoaded can configure a new
        /// BitmapImage through this property after assigning it.
        /// </summary>
        public ImageSource CustomLogo
        {
            get => this.xRefEvtadorLogoSmall.Source;
            private set => ATTools.DispatcherInvoke(this.Dispatcher, () => this.xRefEvtadorLogoSmall.Source = value);
        }

        public MwProxy MiddleWareProxy
        {
            get => (MwProxy)this.GetValue(cbi);
            set => this.SetValue(cbi, value);
        }

        /// <summary>
        /// Formats with two decimals, so 12.3456 becomes "12.35 V", with the decimal separator
        /// taken from the current culture. Setting any value also makes the voltage display
        /// visible.
        /// </summary>
        public double Voltage
        {
            set => ATTools.DispatcherInvoke(this.Dispatcher, () =>
            {
                this.xTbVoltage.Text = value.ToString("N2") + " V";
                this.IsVoltageVisible = true;
            }
            );
        }

        /// <summary>
        /// Shows the raw value with a unit, for example 250 becomes "250 mA", and makes the current
        /// display visible.
        /// </summary>
        public uint Current
        {
            set => ATTools.DispatcherInvoke(this.Dispatcher, () =>
            {
                this.xTbCurrent.Text = value + " mA";
                this.IsCurrentVisible = true;
            }
            );
        }

        /// <summary>
        /// Write-only. A null state is passed through unchanged to SetPowerstate.
        /// </summary>
        public bool? PowerState
        {
            set => ATTools.DispatcherInvoke(this.Dispatcher, () => { this.xDeviceControl.SetPowerstate(value); });
        }

        public bool IsVoltageVisible
        {
            get => (bool)this.GetValue(cbm);
            set => ATTools.DispatcherInvoke(this.Dispatcher, () => this.SetValue(cbm, value));
        }

        public bool IsCurrentVisible
        {
            get => (bool)this.GetValue(cbn);
            set => ATTools.DispatcherInvoke(this.Dispatcher, () => this.SetValue(cbn, value));
        }

        /// <summary>
        /// Keeps the control's IsIndeterminate and the bindable dependency property in step within
        /// one dispatcher call.
        /// </summary>
        public bool IsProgressBarIndeterminate
        {
            get => (bool)this.GetValue(cbo);
            set => ATTools.DispatcherInvoke(this.Dispatcher, () =>
            {
                this.cga.IsIndeterminate = value;
                this.SetValue(cbo, value);
            }
            );
        }

        /// <summary>
        /// The network display is shown only when a sample exists and at least one byte was
        /// received or sent. A null sample or a 0/0 sample hides it.
        /// </summary>
        public NetworkUsageBytes NetworkUsage
        {
            get => (NetworkUsageBytes)this.GetValue(cbp);
            private set => ATTools.DispatcherInvoke(this.Dispatcher, () =>
            {
                this.SetValue(cbp, value);
                this.IsNetworkVisible = value != null &&
                                        (value.ReceivedInBytes > 0 || value.SendInBytes > 0);
            }
            );
        }

        public OperationPanel OperationPanel
        {
            get => (OperationPanel)this.GetValue(ccv);
            private set => this.SetValue(ccv, value);
        }

        /// <summary>
        /// Called when the OperationPanel property changes. It moves the Writing-property watcher
        /// from the old panel to the new one, so a replaced panel no longer updates this window's
        /// close button.
        /// </summary>
        private static void OperationPanelChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var w = (MainWindow)obj;

            // Descriptor for OperationPanel.WritingProperty, used to subscribe to changes of that
            // property on specific panel instances.
            var descriptor = DependencyPropertyDescriptor.FromProperty(OperationPanel.WritingProperty, typeof(OperationPanel));

            if (args.OldValue is OperationPanel oldPanel)
            {
                descriptor.RemoveValueChanged(oldPanel, w.UpdateCloseBtnVisibility);
            }

            if (args.NewValue is OperationPanel newPanel)
            {
                descriptor.AddValueChanged(newPanel, w.UpdateCloseBtnVisibility);
            }

            // Manually call, since operation panel is reset
            w.UpdateCloseBtnVisibility();
        }

        private void UpdateCloseBtnVisibility(object o, EventArgs e)
        {
            this.UpdateCloseBtnVisibility();
        }

        /// <summary>
        /// The window may be closed unless a panel exists and is currently writing. With no panel,
        /// closing is allowed.
        /// </summary>
        private void UpdateCloseBtnVisibility()
        {
            WindowCloseButton.SetCanCloseWindow(this, !(this.OperationPanel != null && this.OperationPanel.Writing));
        }

        public LogPanel LogPanel
        {
            get => (LogPanel)this.GetValue(cct);
            private set => this.SetValue(cct, value);
        }

        public DTCPanel DTCPanel
        {
            get => (DTCPanel)this.GetValue(ccu);
            private set => this.SetValue(ccu, value);
        }

        public EcuSelection EcuSelectionPanel => this.ceo;

        public bool IsBetaGUI
        {
            get => (bool)this.GetValue(cdc);
            set => this.SetValue(cdc, value);
        }

        /// <summary>
        /// A failed media load marks the success sound as not loaded. The failure sound is handled
        /// the same way in the next handler.
        /// </summary>
        private void OperationPanel_SoundPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            OperationPanel.IsSuccessSoundLoaded = false;
        }

        private void OperationPanel_ErrorSoundPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            OperationPanel.IsFailureSoundLoaded = false;
        }

        /// <summary>
        /// Wraps OnBackClickCompleted as the callback for cdo. Nothing happens when cdo is null.
        /// </summary>
        private void XBtnBack_Click(object sender, RoutedEventArgs e)
        {
            var backClickCallBackHandler = new BackClickCallBackHandler(this.OnBackClickCompleted);
            this.cdo?.Invoke(backClickCallBackHandler);
        }

        /// <summary>
        /// The new power state value is ignored; the change only triggers a refresh of cer's items,
        /// if cer is set.
        /// </summary>
        private void OnPowerButtonChange(int newPowerState)
        {
            this.cer?.RefreshItems();
        }

        /// <summary>
        /// On resume from sleep, the middleware interface is disposed on a thread-pool thread so
        /// the UI thread is not blocked.
        /// </summary>
        private async void PowerModeChangedHandler(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume)
            {
                await Task.Run(new Action(MiddleWareProxy.DisposeInterface));
                // Minimizes the window and restores the saved state straight away, so after a
                // resume the window goes through a state change but ends as it was.
                WindowState oldWindowState = this.WindowState;
                this.WindowState = WindowState.Minimized;
                this.WindowState = oldWindowState;
            }
        }

        /// <summary>
        /// Starts detection on cgn, then picks the taskbar icon and the large startup logo. A
        /// custom file in app.DataFolder wins over the built-in resources, and any load failure
        /// falls back to the default with a balloon warning.
        /// </summary>
        private void OnLoaded(App app, bool isDebug)
        {
            this.cgn?.CheckForDetection(app, isDebug);

            //set logo as EVTADOR or custom for small logo and taskbar icon
            if (File.Exists(Path.Combine(app.DataFolder, "custom_ico.ico")))
            {
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug("Custom icon found in ./data folder!");
                }

                var logoIcoBitmap = new BitmapImage();
                logoIcoBitmap.BeginInit();
                try
                {
                    // IgnoreImageCache forces a fresh read of the file. OnLoad decodes it fully
                    // during EndInit, so a corrupt file throws here inside the try rather than
                    // later.
                    logoIcoBitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    logoIcoBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    logoIcoBitmap.UriSource =
                        new Uri(Path.Combine(app.DataFolder, "custom_ico.ico"));
                    logoIcoBitmap.EndInit();
                    // Freezing makes the bitmap immutable and usable from other threads before it
                    // is set as the window icon.
                    logoIcoBitmap.Freeze();

                    this.Icon = logoIcoBitmap;
                }
                catch (Exception exception)
                {
                    // Reached when the custom icon exists but cannot be decoded. The user is
                    // warned and the packaged default icon is used instead.
                    cdg.Error(exception, "Custom taskbar icon could not be loaded!");

                    this.ShowBalloonTipWarning(
                        string.Format(Properties.Resources.CustomIconCannotBeLoaded, Environment.NewLine,
                            Properties.Resources.CustomerAdminPage));

                    cdg.Info("Taskbar icon is set, to EVTADOR default.");
                    var defaultTaskBarIconSource =
                        BitmapFrame.Create(new Uri(
                            "pack://application:,,,/Resources/TaskbarIcons/Autotuner_Icon.ico"));
                    this.Icon = defaultTaskBarIconSource;
                }
            }
            else
            {
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug("No custom ico found, using default EVTADOR taskbar icon.");
                }

                var defaultTaskBarIconSource =
                    BitmapFrame.Create(new Uri(
                        "pack://application:,,,/Resources/TaskbarIcons/Autotuner_Icon.ico"));
                this.Icon = defaultTaskBarIconSource;
            }


            //select large logo file path
            string relativePath;
            // A debug start looks for custom_debug.png and a normal start looks for custom.png,
            // both in the data folder.
            if (isDebug)
            {
                relativePath = "custom_debug.png";
            }
            else
            {
                relativePath = "custom.png";
            }

            //if custom logo is present use this, else use EVTADOR standard logo
            if (File.Exists(Path.Combine(app.DataFolder, relativePath)))
            {
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug("Custom large logo found in ./data folder: " + relativePath);
                }

                // The new BitmapImage is configured through the CustomLogo getter, which returns
                // the small logo's Source set just above.
                this.CustomLogo = new BitmapImage();
                (this.CustomLogo as BitmapImage).BeginInit();
                try
                {
                    // The finally block runs EndInit and Freeze even if setting an option throws,
                    // so the image never stays in initialization. An exception from decoding in
                    // EndInit reaches the outer catch.
                    try
                    {
                        (this.CustomLogo as BitmapImage).CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        (this.CustomLogo as BitmapImage).CacheOption = BitmapCacheOption.OnLoad;
                        (this.CustomLogo as BitmapImage).UriSource =
                            new Uri(Path.Combine(app.DataFolder, relativePath));
                    }
                    finally
                    {
                        (this.CustomLogo as BitmapImage).EndInit();
                        (this.CustomLogo as BitmapImage).Freeze();
                    }

                    // The large logo control cfo shows the same frozen image as the small logo.
                    this.cfo.Source = this.CustomLogo;
                }
                catch (Exception exception)
                {
                    // On any load failure, only cfo falls back to the default DrawingImage
                    // resource; CustomLogo keeps whatever was assigned before.
                    cdg.Error(exception,
                        "Custom large logo for on startup screen " + relativePath + " could not be loaded");
                    this.ShowBalloonTipWarning(
                        string.Format(Properties.Resources.CustomLargeImageCannotBeLoaded, Environment.NewLine,
                            Properties.Resources.CustomerAdminPage));

                    cdg.Info("Autotuner large logo is set, to EVTADOR default. Unable to load: " + relativePath);
                    var defaultLogo =
                        this.FindResource("EVTADOR_Autotuner_Logo_blau") as DrawingImage;
                    this.cfo.Source = defaultLogo;
                }
            }
            else
            {
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug("No custom large logo found, using default EVTADOR logo: " + relativePath);
                }

                // Without a custom logo, both the small logo and cfo use the built-in DrawingImage
                // resource. The cast yields null if that resource is of another type.
                this.CustomLogo = this.FindResource("EVTADOR_Autotuner_Logo_blau") as DrawingImage;
                var defaultLogo =
                    this.FindResource("EVTADOR_Autotuner_Logo_blau") as DrawingImage;
                this.cfo.Source = defaultLogo;
            }
        }


        /// <summary>
        /// Last-chance handler for exceptions on the UI dispatcher. Unless an upgrade is running,
        /// it logs, shows a fatal error, sends telemetry, writes a diagnostic zip and shuts the
        /// application down.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender,
            DispatcherUnhandledExceptionEventArgs exceptionEventArgs)
        {
            // While cfd reports Upgrading, the exception is swallowed and the application keeps
            // running.
            if (this.cfd != null && this.cfd.Upgrading)
            {
                exceptionEventArgs.Handled = true;
                return;
            }

            cdg.Error(exceptionEventArgs.Exception, "Termination because of FatalUnhandledException");
            // The message box is tied to this window only when the window is visible; otherwise it
            // is shown without an owner.
            if (this.IsVisible)
            {
                ATMessageBox.ShowError(this, Properties.Resources.ApplicationWillExit,
                    Properties.Resources.FatalError);
            }
            else
            {
                ATMessageBox.ShowError(Properties.Resources.ApplicationWillExit,
                    menuTitle: Properties.Resources.FatalError);
            }

            // Marking the exception handled stops the default crash; the orderly Shutdown at the
            // end of this method ends the application instead.
            exceptionEventArgs.Handled = true;

            // Only FailureException gets the plain telemetry message, and only when a proxy
            // exists. Every exception still gets the BACKUP_STATUS telemetry further down.
            if (exceptionEventArgs.Exception is FailureException && this.MiddleWareProxy != null)
            {
                this.MiddleWareProxy.SendTelemetry("Unhandled exception occured: " + exceptionEventArgs.Exception.Message);
            }

            // Looks for "OnZoomResetEvent" in the message of the exception or of its direct inner
            // exception, and shows an extra display-zoom error before shutdown.
            if (exceptionEventArgs.Exception.Message.Contains("OnZoomResetEvent") || (exceptionEventArgs.Exception.InnerException != null && exceptionEventArgs.Exception.InnerException.Message.Contains("OnZoomResetEvent")))
            {
                cdg.Error("Windows zoom Exception is catched");
                ATMessageBox.ShowError(this, Properties.Resources.ZoomDisplayTooLargeError, Properties.Resources.FatalError);
            }

            // Any failure while writing the zip is only logged, so shutdown still happens.
            try
            {
                // The zip goes into the user's Personal folder, named with the local time down to
                // the second, so repeated crashes produce separate files.
                var zipFilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    $"AutotunerError_Log_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
                using (var zipArchiveStream =
                    new FileStream(zipFilePath, FileMode.Create))
                {
                    // The archive is disposed before the file stream, which lets ZipArchive finish
                    // writing its entries and central directory into the file.
                    using (var zipArchive = new ZipArchive(zipArchiveStream, ZipArchiveMode.Create))
                    {
                        // Collects the console content (may be null when no panel exists), DTCs,
                        // settings, the exception, WMI data, the hosts file, managed devices and
                        // the closing device list into the same archive.
                        var logExporter = new LogExporter(zipArchive, this.MiddleWareProxy);
                        logExporter.Export(this.OperationPanel?.ConsoleContent);
                        logExporter.ExportDtcs();
                        logExporter.ExportSettings();
                        logExporter.Export(exceptionEventArgs.Exception);
                        logExporter.ExportWmiInfos();
                        logExporter.ExportHostsFile();
                        logExporter.ExportManagedDevices(true);
                        logExporter.ExportClosingDeviceList();
                    }
                }

                cdg.Error("Error log was created at: " + zipFilePath);
            }
            catch (Exception e)
            {
                cdg.Error(e, "Error folder could not be backed up.");
            }

            // The payload has fixed request and status_code values, and the exception message as
            // message; it is sent as BACKUP_STATUS telemetry with a null protocol.
            var payload = new
            {
                request = "Unhandled exception occurred",
                status_code = "0",
                message = exceptionEventArgs.Exception.Message
            };

            var backupStatus = JsonConvert.SerializeObject(payload);
            this.MiddleWareProxy?.SendTelemetry((ATProtocol)null, "BACKUP_STATUS", backupStatus);
            //exit application
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Fallback used when the unlock worker fails. It marks the middleware not ready, hides
        /// cgn, clears device ID and versions, and resets cga to -1.
        /// </summary>
        private void LoadingComplete()
        {
            this.MiddleWareProxy.IsReady = false;
            this.Hide(this.cgn);
            this.DeviceId = 0;
            this.HwVersion = null;
            this.AppVersion = null;
            this.cga.Value = -1;
        }

        /// <summary>
        /// Runs after a successful unlock. Steps run in order and any failure shuts the application
        /// down: wait for the update server, read the device ID, compare the installed and remote
        /// versions, then start a new UnlockWorker.
        /// </summary>
        private void MainWindow_Loaded()
        {
            ATVersion latestAppVersion;
            bool printOnly = false;
            bool useBackupUpdateInformationSource = false;
            // Loops until CanConnectToServer returns true. After a WebException, the next attempt
            // uses the backup source, and the flag stays set for every later attempt.
            do
            {
                try
                {
                    printOnly = ATTools.CanConnectToServer(this.cdr, this.cds, useBackupUpdateInformationSource);
                }
                catch (OutdatedSecurityProtocolException)
                {
                    cdg.Info("UpdateServer could not be connected because of outdated security protocols.");
                    // With outdated security protocols, confirming with OK shuts the application
                    // down. Any other result falls through to the reachability check below.
                    if (ATMessageBox.ShowError(this,
                            string.Format(Properties.Resources.ServerSecurityProtocolsOrCertificatesAreOutdated, Environment.NewLine),
                            Properties.Resources.NetworkConnectivity, MessageBoxButton.OK) == MessageBoxResult.OK)
                    {
                        cdg.Info("Put out info that client start without update refresh.");
                        Application.Current.Shutdown();
                        return;
                    }
                }
                catch (WebException)
                {
                    // The continue jumps to the loop condition. printOnly is still false, so the
                    // loop tries again against the backup source.
                    useBackupUpdateInformationSource = true;
                    cdg.Warn("First source connection attempt failed, trying to access backup source.");
                    continue;
                }

                // A false result asks whether to retry. Yes repeats the loop and No shuts down.
                if (!printOnly)
                {
                    cdg.Info("Update server not reachable");
                    if (ATMessageBox.ShowError(this, Properties.Resources.ServerIsNotReachable, Properties.Resources.NetworkConnectivity,
                            MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        cdg.Info("Put out info that client start without update refresh.");
                        Application.Current.Shutdown();
                        return;
                    }
                }
            }
            while (!printOnly);

            cdg.Info("Update server is reachable!");

            uint deviceID;
            try
            {
                // The interface is opened only to read the device ID and is disposed right after.
                // An InterfaceException here is fatal.
                using (var device = new AutotunerInterface(8137, 131, 13854, 1))
                {
                    deviceID = device.GetDeviceId();
                    if (cdg.IsInfoEnabled)
                    {
                        cdg.Info("DeviceType (AutotunerInterface.DeviceId) determined: {0}", deviceID);
                    }
                }
            }
            catch (InterfaceException exception)
            {
                cdg.Fatal(exception, "DeviceID could not be retrieved. Shutdown tool.");
                ATMessageBox.ShowError(this, Properties.Resources.InterfaceCommunicationError,
                    Properties.Resources.FatalError);
                Application.Current.Shutdown();
                return;
            }

            // When App.DisableUpdateCheck is set, the version lookup, comparison and update
            // download are skipped entirely.
            if (((App)Application.Current).DisableUpdateCheck)
            {
                if (cdg.IsInfoEnabled)
                {
                    cdg.Info("Disabling update check as enabled in registry!");
                }
            }
            else
            {
                //get latest version number from server
                try
                {
                    // Any exception while fetching the remote version is fatal, not just network
                    // errors.
                    latestAppVersion =
                        this.MiddleWareProxy.GetLatestApplicationVersion(deviceID);
                }
                catch (Exception exception)
                {
                    cdg.Fatal(exception, "LatestApplicationVersion could not be retrieved!");
                    ATMessageBox.ShowError(this, Properties.Resources.LatestAppVersionCouldNotBeRetrieved,
                        Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                    return;
                }

                //get installed version from assembly
                var installedAppVersion = new ATVersion();
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug("Installed version: {0}", installedAppVersion.ToString());
                    cdg.Debug("Remote version: {0}", latestAppVersion.ToString());
                }

                //check for update
                if (latestAppVersion.CompareTo(installedAppVersion) > 0)
                {
                    // Reached only when the remote version compares greater than the installed
                    // one. Equal or older remote versions continue with startup.
                    cdg.Info("Update needed: {0} --> {1}", installedAppVersion,
                        latestAppVersion);
                    var res = ATMessageBox.ShowYesNoCancel(this,
                        string.Format(Properties.Resources.UpdateApplicationAvailableUpdateNow,
                            latestAppVersion), Properties.Resources.UpdateAvailable, MessageBoxButton.YesNo);
                    // Declining the update is not optional: Cancel or No both shut the application
                    // down.
                    if (res == MessageBoxResult.Cancel || res == MessageBoxResult.No)
                    {
                        Application.Current.Shutdown();
                        return;
                    }

                    cdg.Info("Starting update.");
                    // The installer is saved to a subfolder of the temp path named by
                    // ATTemporaryContentHandler.AutotunerIdentifier, with the version in the file
                    // name; CreateDirectory does nothing if the folder already exists.
                    var updateFolder =
                        Path.Combine(Path.GetTempPath(), ATTemporaryContentHandler.AutotunerIdentifier);
                    Directory.CreateDirectory(updateFolder);
                    var path = Path.Combine(updateFolder,
                        $@"AutotunerUpdateSetup_{latestAppVersion}.exe");
                    var updateDialog = new DownloadDialog(this,
                        this.MiddleWareProxy.GetLatestApplicationUri(deviceID), path, null)
                    { Title = Properties.Resources.UpdateDownload };
                    // ShowDialog blocks until the download dialog closes. Shutdown is then
                    // requested whether or not the download finished.
                    updateDialog.ShowDialog();
                    Application.Current.Shutdown();

                    // The downloaded setup is started only when DownloadFinished is true. A failed
                    // start is just logged.
                    if (updateDialog.DownloadFinished)
                    {
                        cdg.Info("Update download succesufully finished. Starting setup..");
                        try
                        {
                            Process.Start(path);
                        }
                        catch (Exception exception)
                        {
                            cdg.Error(exception, "Setup could not be started.");
                        }
                    }

                    return;
                }

                cdg.Info("No update needed, latest version is: {0}", installedAppVersion);
            }

            //hide unnecessary UI elements for startup
            this.MiddleWareProxy.IsReady = false;
            this.ProgressValue = -1;
            this.IsAutoDetectEnabled = false;

            //start worker thread
            this.cfd =
                new Britetec.Operations.UnlockWorker(this, this.MiddleWareProxy, this.Dispatcher);
            // The completion handler is attached before RunWorkerAsync so the completion cannot be
            // missed. This replaces any earlier worker held in cfd.
            this.cfd.RunWorkerCompleted += this.UnlockWorker_RunWorkerCompleted;
            if (cdg.IsDebugEnabled)
            {
                cdg.Debug("BackgroundWorker: Running layout initialization...");
            }

            this.cfd.RunWorkerAsync();
        }

        /// <summary>
        /// Handles the end of the unlock worker. It is ignored during an upgrade; on failure it
        /// resets the loading state; on success it finishes pointer detection and runs the startup
        /// checks.
        /// </summary>
        private void UnlockWorkerCompleted(bool successful)
        {
            if (cdg.IsDebugEnabled)
            {
                cdg.Debug("BackgroundWorker: Running layout initialization done: {0}",
                    successful ? "Successful" : "Failed");
            }

            //ignore, if unlock worker should run twice (maybe while updating)
            if (this.cfe != null || (this.cfd != null && this.cfd.Upgrading))
            {
                // Reached when an upgrade worker exists in cfe or cfd reports Upgrading; the
                // completion then changes nothing.
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug("Ignoring unlock worker completion because of update state is set to 'Upgrading'");
                }

                return;
            }

            if (!successful)
            {
                this.LoadingComplete();
                return;
            }

            // Offline mode applies its own UI changes and hides cgn before detection finishes.
            if (this.IsOfflineMode)
            {
                this.OnOfflineModeChanged();
                this.Hide(this.cgn);
            }

            // FinishPointerDetection runs before MainWindow_Loaded, which may block on dialogs or
            // shut down.
            this.cgn.FinishPointerDetection();
            this.MainWindow_Loaded();
        }


        /// <summary>
        /// Runs after the first render. On Windows versions with a major number below 10 it may
        /// show a support notice, then it shows queued warnings and starts hot-plug.
        /// </summary>
        private void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            if (Environment.OSVersion.Version.Major < 10)
            {
                try
                {
                    cdg.Info("Checking for runtime windows notification.");

                    bool supportWindowsNotificationAnswered;

                    // A missing key, a missing value or a value that cannot be converted all count
                    // as "not answered", so the notice is shown.
                    using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\MibeNia\Autotuner"))
                    {
                        if (registryKey != null)
                        {
                            object notificationStatus = registryKey.GetValue("DoNotShowWindowsSupportWindowAgain");

                            if (notificationStatus != null)
                            {
                                try
                                {
                                    // The value stored below by SetValue(true) is saved as the
                                    // string "True", which Convert.ToBoolean reads back as true.
                                    supportWindowsNotificationAnswered = Convert.ToBoolean(notificationStatus);

                                    if (supportWindowsNotificationAnswered)
                                    {
                                        cdg.Info("Windows message was already answered by user..");
                                    }
                                }
                                catch (Exception)
                                {
                                    supportWindowsNotificationAnswered = false;
                                }
                            }
                            else
                            {
                                supportWindowsNotificationAnswered = false;
                            }
                        }
                        else
                        {
                            supportWindowsNotificationAnswered = false;
                        }
                    }

                    if (!supportWindowsNotificationAnswered)
                    {
                        var windowsSupportWindow = new WindowsSupportWindow();
                        // A false dialog result, or a true result without AcceptUseOldWindows,
                        // shuts the application down.
                        bool dialogResult = windowsSupportWindow.ShowDialog(this);

                        if (dialogResult)
                        {
                            if (!windowsSupportWindow.AcceptUseOldWindows)
                            {
                                // User quits program, because of not biding to windows version regulations.
                                cdg.Info("User says goodbye.");
                                Application.Current.Shutdown();
                                return;
                            }

                            cdg.Info("Setting notification answered.");

                            // The answer is remembered in the same key and value read above, so
                            // the notice is not shown on later starts.
                            using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\MibeNia\Autotuner"))
                            {
                                registryKey.SetValue("DoNotShowWindowsSupportWindowAgain", true);
                            }
                        }
                        else
                        {
                            cdg.Info("User says goodbye.");
                            Application.Current.Shutdown();
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception in the whole check is only logged, and startup continues.
                    cdg.Error("Was not able to determine windows ver.");
                }
            }


            // Shows each queued message in cfc as a warning, then clears the list so the messages
            // are not shown again.
            foreach (string errorMsg in this.cfc)
            {
                ATMessageBox.ShowWarn(this, errorMsg, MessageBoxButton.OK);
            }

            this.cfc.Clear();

            // The handler is attached before hot-plug starts, so events raised during startup
            // reach MwHotPlugEvent.
            this.MiddleWareProxy.HotPlugEvent += this.MwHotPlugEvent;
            // IsReady reflects whether StartHotPlug succeeded, including after any retries the
            // user chose.
            this.MiddleWareProxy.IsReady =
                this.StartHotPlug(); // ready if HotPlugAssistant succesfully started (fetching DIDs)
        }

        /// <summary>
        /// Logs cdh as the option count, then asks LatestPreparedVehicles to fetch prepared
        /// vehicles. This throws if the property is null.
        /// </summary>
        private void OnTick()
        {
            cdg.Info("Checking for NEW task optionsManager. Found {0} options.", cdh);

            LatestPreparedVehicles.FetchPreparedVehicles();
        }


        /// <summary>
        /// Routed Loaded handler: resets quick search, sets close-button state, creates the backup
        /// folder, and starts the network-usage timer and, unless disabled, the news timer.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.cfs.IsQuickSearch = false;
            this.UpdateCloseBtnVisibility();


            // failedFolder is set to the default path before creation, so an exception from
            // CreateIfNotExists still reports that path.
            string failedFolder = null;

            try
            {
                failedFolder = BackupFolder.DefaultPath;
                failedFolder = BackupFolder.CreateIfNotExists();
                cdg.Info("Backup Folder path: " + failedFolder);
            }
            catch (Exception exception)
            {
                // Each exception type gets its own log text; the user sees the same error message
                // in all cases.
                switch (exception)
                {
                    case UnauthorizedAccessException _:
                        cdg.Error(exception, "Failed to create backup folder: there is an unathorized path segment. Check your permissions and try again. Path: " + failedFolder);
                        break;
                    case ArgumentException _:
                        cdg.Error(exception, "Failed to create backup folder: an argument-related error occured. Path: " + failedFolder);
                        break;
                    case DirectoryNotFoundException _:
                        cdg.Error(exception, "Failed to create backup folder: could not find the path. Path: " + failedFolder);
                        break;
                    case PathTooLongException _:
                        cdg.Error(exception, "Failed to create backup folder: path is too long. Path: " + failedFolder);
                        break;
                    default:
                        cdg.Error(exception, "Failed to create backup folder: undefined error. Path: " + failedFolder);
                        break;
                }

                ATMessageBox.ShowError(this, string.Format(Properties.Resources.CannotCreateBackupDirectory, failedFolder ?? "(null)"), MessageBoxButton.OK);
            }

            // Network usage is sampled every 250 ms on the UI thread by this DispatcherTimer.
            this.cex = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

            var networkUsageCounter = new NetworkUsageCounter(false);
            var hasAlreadySeenNetworkActivity = false;

            // The first sample is taken on a thread-pool thread. NetworkUsage marshals its update,
            // and the sample sets the activity flag shared with the timer below.
            Task.Run(() =>
            {
                var result = networkUsageCounter.GetBytesSentAndReceived();
                hasAlreadySeenNetworkActivity = result.ReceivedInBytes > 0 || result.SendInBytes > 0;

                this.NetworkUsage = result;
            });

            this.cex.Tick += (innerSender, innerE) =>
            {
                var result = networkUsageCounter.GetBytesSentAndReceived();

                // Until any sent or received bytes have been seen, ticks skip the update, so
                // NetworkUsage is not pushed while traffic stays at zero. After the first
                // activity, every tick updates it.
                if (!hasAlreadySeenNetworkActivity)
                {
                    hasAlreadySeenNetworkActivity = result.ReceivedInBytes > 0 || result.SendInBytes > 0;

                    if (!hasAlreadySeenNetworkActivity)
                    {
                        return;
                    }
                }

                this.NetworkUsage = result;
            };

            this.cex.Start();

            // With App.DisableNewsCheck set, no news timer is created. Otherwise NewsTimer_Tick
            // runs every 45 seconds.
            if (!((App)Application.Current).DisableNewsCheck)
            {
                cdg.Info("Starting news timer for news update checks.");
                this.cef = new DispatcherTimer
                { Interval = TimeSpan.FromSeconds(45) };
                this.cef.Tick += this.NewsTimer_Tick;
                this.cef.Start();
            }

            cdg.Info("Starting the VehiclePreparation Updater");
        }

        /// <summary>
        /// Returns true when hot-plug starts. A missing driver DLL or a WMI ManagementException
        /// returns false at once; any other error asks the user whether to retry.
        /// </summary>
        private bool StartHotPlug()
        {
            try
            {
                this.MiddleWareProxy.StartHotPlug();
            }
            catch (DllNotFoundException dllNotFoundException)
            {
                cdg.Error(dllNotFoundException, "Driver DLL is missing.");
                ATMessageBox.ShowError(this, Properties.Resources.DriversNotFoundMsg,
                    MessageBoxButton.OK);
                return false;
            }
            catch (ManagementException managementException)
            {
                // WMI failures open WMIFixer instead of a plain message, and hot-plug stays off.
                cdg.Error(managementException, "The error code received from WMI is WBEM_E_NOT_FOUND with a description of \"Not found\". The premise is that the classId is wrong");
                WMIFixer.ShowWindow(this);
                return false;
            }
            catch (Exception exception)
            {
                cdg.Error(exception, "Driver could not be loaded.");
                if (ATMessageBox.ShowError(this, Properties.Resources.DriversNotFoundRetry,
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    if (cdg.IsDebugEnabled)
                    {
                        cdg.Debug("Retrying Initializing hotplug..");
                    }

                    // Each Yes starts a fresh attempt by recursion and returns that attempt's
                    // result. No returns false.
                    return this.StartHotPlug();
                }

                return false;
            }

            return true;
        }

        private void BtnCLose_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The selected SAM number is passed straight into ProgressValue.
        /// </summary>
        private void DeviceControl_SamChanged(int selectedSam)
        {
            if (cdg.IsTraceEnabled)
            {
                cdg.Trace("Selected SAM changed to: {0}", selectedSam);
            }

            this.ProgressValue = selectedSam;
        }

        private void XBtnFile_Click(object sender, RoutedEventArgs e)
        {
            this.Show(this.cep);
        }

        /// <summary>
        /// Validates a bootloader (type 0) or firmware (type 1) file by its exact size, then starts
        /// one UpgradeWorker with the whole file in memory. The call is refused while cfe already
        /// holds a worker.
        /// </summary>
        private void StartUpgradeWorker(int upgradeType, string fileName)
        {
            if (this.cfe != null)
            {
                cdg.Error("upgradeWorker != null");
                return;
            }

            FileInfo info;
            // Only building the FileInfo is guarded here; the Length reads below are outside this
            // try.
            try
            {
                info = new FileInfo(fileName);
            }
            catch (Exception e)
            {
                cdg.Error(e, "File could not be read: {0}", fileName);
                return;
            }

            // Sizes must match exactly. A type-0 file must be 40448 bytes and a type-1 file 482816
            // bytes, so a 40449-byte bootloader file is rejected with a message.
            if (upgradeType == 0)
            {
                //bootloader
                if (info.Length != 40448)
                {
                    cdg.Error("info.Length = {0} != {1}", info.Length, 40448);
                    ATMessageBox.ShowError(this, Properties.Resources.NotValidBootloaderUpdate,
                        MessageBoxButton.OK);
                    return;
                }
            }
            else if (upgradeType == 1)
            {
                //firmware
                if (info.Length != 482816)
                {
                    cdg.Error("info.Length = {0} != {1}", info.Length, 482816);
                    ATMessageBox.ShowError(this, Properties.Resources.NotValidFirmwareUpdate,
                        MessageBoxButton.OK);
                    return;
                }
            }
            else
            {
                // Any other upgrade type is only logged; the user sees no message.
                cdg.Error("no valid upgradeType: {0}", upgradeType);
                return;
            }

            //start worker thread
            this.cfe = new UpgradeWorker(this, this.MiddleWareProxy, upgradeType,
                File.ReadAllBytes(fileName));
            // The completion handler is attached before the worker starts. IsReady is cleared
            // first so the middleware is marked busy during the upgrade.
            this.cfe.RunWorkerCompleted += this.UpgradeWorker_RunWorkerCompleted;

            this.MiddleWareProxy.IsReady = false;
            this.cfe.RunWorkerAsync();
        }

        private void XBtnP2000Bt_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Properties.Resources.P2000BootloaderFileTitle,
                Filter = Properties.Resources.WrittableFileFilter,
                CheckFileExists = true
            };
            // cfh is shown while the file dialog is open and collapsed again on every path out of
            // it.
            this.cfh.Visibility = Visibility.Visible;
            bool? showDialogResult = dialog.ShowDialog(this);
            // Returns only when the dialog explicitly reports false. A null result is treated like
            // success and continues with dialog.FileName.
            if (!showDialogResult.GetValueOrDefault() && showDialogResult != null)
            {
                this.cfh.Visibility = Visibility.Collapsed;
                return;
            }

            this.cfh.Visibility = Visibility.Collapsed;
            this.StartUpgradeWorker(0, dialog.FileName);
        }

        /// <summary>
        /// Same flow as the bootloader button, but starts upgrade type 1, which expects a
        /// firmware-sized file.
        /// </summary>
        private void XBtnP2000Fw_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Properties.Resources.P2000FirwareFileTitle,
                Filter = Properties.Resources.WrittableFileFilter,
                CheckFileExists = true
            };
            this.cfh.Visibility = Visibility.Visible;
            bool? showDialogResult = dialog.ShowDialog(this);
            if (!showDialogResult.GetValueOrDefault() && showDialogResult != null)
            {
                this.cfh.Visibility = Visibility.Collapsed;
                return;
            }

            this.cfh.Visibility = Visibility.Collapsed;
            this.StartUpgradeWorker(1, dialog.FileName);
        }

		/// <summary>
		/// On a power mode change, waits for the middleware to go idle, forces a disconnect and
		/// asks the device for its power state; the reply is handled in the callback below.
		/// </summary>
		private async void OnPowerModeChanged( object sender, PowerModeChangedEventArgs e )
		{
			if ( MiddleWareProxy != null )
			{
				// ConfigureAwait(true) resumes on the captured context, so the proxy calls after
				// the await run where the handler started.
				await MiddleWareProxy.WaitOnIdle().ConfigureAwait(true);
				// The broken-receive flag is set and the connection dropped before the power-state
				// request is queued.
				MiddleWareProxy.BrokenReceiveMessageDetected();
				MiddleWareProxy.ForceDisconnect();

				MiddleWareProxy.Receive<uint>(MiddleWareProxy.Implementation.GetPowerState(), (r, timedOut, e1) =>
				                                                                              {
					                                                                              // A reply while the proxy is not ready is ignored,
					                                                                              // leaving reconnection to hot-plug.
					                                                                              if (MiddleWareProxy.IsReady == false)
					                                                                              {
						                                                                              cbm.Warn(
						                                                                                           "Power State changed but device connection is not IsReady. Expecting a LoadLogicCode operation which gets handled in hotplug.");
						                                                                              return;
					                                                                              }

					                                                                              // OnDisconnectDetected(true) reports whether a
					                                                                              // hot-plug happened. If none happened, or the
					                                                                              // callback is off the UI thread, the whole handler
					                                                                              // runs again synchronously through
					                                                                              // Dispatcher.Invoke.
					                                                                              bool bHotPlugOccured = MiddleWareProxy.OnDisconnectDetected(true);
					                                                                              if (bHotPlugOccured == false || !Dispatcher.CheckAccess())
					                                                                              {
						                                                                              Dispatcher.Invoke(new Action(() =>
						                                                                                                           {
							                                                                                                           this.OnPowerModeChanged(sender, e);
						                                                                                                           }));
						                                                                              return;
					                                                                              }
				                                                                              }, ex =>
				                                                                                 {
				                                                                                 },
				                                                                              Properties.Resources.MsgGetPowerState);
			}
		}

		/// <summary>
		/// Static lookup of the UI language. An empty App.UILanguage falls back to
		/// Settings.Default.uiLanguage; any other value, including null, is returned as is.
		/// </summary>
		public static string UILanguage
		{
			get
			{
				string language = null;

				// When Application.Current is not an App, the ?. gives null, which does not equal
				// "", so the else branch returns null.
				if (( System.Windows.Application.Current as App )?.UILanguage == "" )
				{
					language = Settings.Default.uiLanguage;
				}
				else
				{
					language = ( System.Windows.Application.Current as App )?.UILanguage;
				}

				return language;
			}
		}
    }
}
