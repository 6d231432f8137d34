/*
 * Part of the main window: the named elements it builds, ECU detection through server detection
 * scripts, developer-menu handlers that open dialogs, and a periodic maintenance check.
 * TryScriptDetectionRequests tries each resource in turn: it fetches that resource's detection
 * scripts, runs them through TryToGetList, and reads the result from the interface's "ECU_INFO"
 * named slot. It stops at the first resource that yields a non-empty name. Once
 * StartMaintenanceModeChecker has run, a one-minute DispatcherTimer calls CheckMaintenanceMode.
 * That check disables the window while maintenance is running and enables it again afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using Google.Protobuf;
using Grpc.Core;
using MaterialDesignThemes.Wpf;
using Microsoft.Web.WebView2.Wpf;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using MaterialDesignThemes.Wpf.Transitions;
using Britetec.View.Panel;
using System.Diagnostics;
using MahApps.Metro.Controls;
using System.Windows.Documents;
using System.Diagnostics.Eventing.Reader;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        // The elements InitializeComponent builds, as a XAML page's named elements would be.
        internal MainWindow mainWindow;
        internal Border outerBorder;
        /// <summary>
        /// Made visible by UserChallenge_Click only while its modal dialog is open, then collapsed
        /// again.
        /// </summary>
        internal Card blurOverlay;
        internal DockPanel rootDockPanel;
        /// <summary>
        /// Filled and shown by CheckMaintenanceMode while a maintenance is waiting to start;
        /// nothing in this part hides it again.
        /// </summary>
        internal TextBlock _scheduledMaintenanceText;
        internal DockPanel menuDockPanel;
        internal Menu mainMenu;
        /// <summary>
        /// The menu's redo of the panel's last operation, enabled by the panel while it keeps one.
        /// </summary>
        internal MenuItem ManualRedoOperationButton;
        internal WrapPanel toolBarPanel;
        internal Image toolBarImage;
        internal Button toolBarButton;
        internal Button secondToolBarButton;
        internal Button thirdToolBarButton;
        internal TextBlock toolBarText;
        internal QuickSearchBar QuickSearchBar;
        internal Button quickSearchButton;
        internal Border statusBarBorder;
        internal System.Windows.Controls.Primitives.StatusBar statusBar;
        internal PackIcon statusIcon;
        internal TextBlock statusText;
        internal Border progressBorder;
        internal Grid progressGrid;
        internal ProgressBar progressBar;
        internal WrapPanel deviceStatusPanel;
        internal PackIcon deviceStatusIcon;
        internal TextBlock deviceStatusTextBlock;
        internal WrapPanel connectionPanel;
        internal PackIcon connectionIcon;
        internal TextBlock connectionText;
        internal Image connectionImage;
        internal Button connectionButton;
        internal Expander sidePanelExpander;
        internal Button sidePanelButton;
        internal PackIcon firstToggleOnIcon;
        internal PackIcon firstToggleOffIcon;
        internal System.Windows.Controls.Primitives.ToggleButton firstToggle;
        internal PackIcon secondToggleOnIcon;
        internal PackIcon secondToggleOffIcon;
        internal System.Windows.Controls.Primitives.ToggleButton secondToggle;
        internal PackIcon mutedIcon;
        internal PackIcon unmutedIcon;
        internal System.Windows.Controls.Primitives.ToggleButton muteToggle;
        internal Grid overlayGrid;
        internal Snackbar snackbar;
        /// <summary>
        /// The first panel placed in overlayGrid; its connect, cancel and offline events are wired
        /// to the window's handlers.
        /// </summary>
        internal SplashScreen SplashScreen;

        /// <summary>
        /// Set by TryToGetList's completion handler to the named-slot result, which may be null.
        /// </summary>
        private string DetectedECU;
        /// <summary>
        /// Ticks every minute once StartMaintenanceModeChecker has set its interval and started it.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _maintenanceModeChecker = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Keeps the scheduled-maintenance box to one showing per window lifetime; the header text
        /// is still refreshed on each check.
        /// </summary>
        private bool _checkedScheduled;
        /// <summary>
        /// The open maintenance-in-progress box, or null; holding it stops each tick from opening
        /// another while maintenance runs.
        /// </summary>
        private MessageBoxWindow _maintenanceBoxModeDiag;


        /// <summary>
        /// Logs the vehicles found for a resource; it changes no state.
        /// </summary>
        private void UpdateDevice(string resource, IEnumerable<Gui.V1.DecodedVehicle> list)
        {
            // Reuses the sequence when it already is a List, and copies it into one otherwise, so
            // Count and indexing enumerate it only once.
            List<Gui.V1.DecodedVehicle> devices = list is List<Gui.V1.DecodedVehicle> ? (List<Gui.V1.DecodedVehicle>)list : new List<Gui.V1.DecodedVehicle>(list);
            logger.Info("Found {0} vehicles for device type {1}", devices.Count, resource);
            for (int i = 0; i < devices.Count; i++)
            {
                var device = devices[i];
                // Each name part is null-conditional, so a vehicle missing a manufacturer, model,
                // year, engine or ECU still logs, with that field left empty.
                logger.Info("    Device {0} type {1} '{2}'  {3} {4} {5}  {6}", i,
                    device.Type, device.Manufacturer?.Name, device.Model?.Name,
                    device.ModelYear?.Name, device.Engine?.Name, device.Ecu?.Name);
            }
        }



        /// <summary>
        /// Turns a detection result's ECU number into an ECU name by matching it against the
        /// Method.Id of the loaded protocols. For example, "17" parses to 17 and returns the
        /// Ecu.Name of the first protocol whose Method.Id is 17. Null or empty input, a non-numeric
        /// string, a missing protocol list or no match all return null.
        /// </summary>
        private string? GetEcuName(string resource, string? ecuNumber)
        {
            if (string.IsNullOrEmpty(ecuNumber))
            {
                return null;
            }

            var ecuNumberInt = 0;
            // TryParse rejects text such as "17a" or values beyond the int range, so these log a
            // warning instead of throwing.
            if (int.TryParse(ecuNumber, out ecuNumberInt) == false)
            {
                logger.Warn("Invalid value (ecuNumber) on script detection result {0}: {1}", resource, ecuNumber);
                return null;
            }

            // The null-conditional yields null both when EcuList is unset and when it has no
            // protocol list, and both cases are handled by the one check below.
            var protocols = MiddleWareProxy.EcuList?.Protocols;
            if (protocols == null)
            {
                logger.Warn("Unable to process script detection result {0}, EcuList not defined or has no Prococols ({1})", resource, ecuNumberInt);
                return null;
            }

            // The first match wins, so if two protocols share a Method.Id, only the earlier one is
            // ever reported.
            foreach (var p in protocols)
            {
                if (p.Method.Id == ecuNumberInt)
                {
                    logger.Info("Detected ECU number {0} in script detection result {1}: {2}", resource, ecuNumberInt, p.Ecu.Name);
                    return p.Ecu.Name;
                }
            }

            logger.Warn("No Protocol with Method.Id equals to ecuNumber {0} found for script detection result {1}", resource, ecuNumberInt);
            return null;
        }

        /// <summary>
        /// Tries the resources in list order and returns the first non-empty ECU name. Resources
        /// whose script fetch throws, that have no scripts, or whose worker fails are skipped. An
        /// empty list, or no success, returns null.
        /// </summary>
        private string? TryScriptDetectionRequests(List<string> resources, string session)
        {
            foreach (var resource in resources)
            {
                ATDetectionScriptList script;
                try
                {
                    // Blocks the caller until the async fetch completes; running it through
                    // Task.Run keeps the awaited continuation off the caller's synchronization
                    // context.
                    script = Task.Run(async () =>
                        await MiddleWareProxy.ServerMgr.GetAvailableDetectionScripts(resource)).Result;
                }
                catch (Exception e)
                {
                    logger.Error(e, "Failed to run detection script for ECU name/session  {0}:{1}",  session, resource);
                    continue;
                }
                // A null or empty script list means there is nothing to run for this resource, so
                // the loop moves on without starting a worker.
                if (script.Scripts == null || script.Scripts.Count == 0)
                {
                    logger.Info("No scripts found in {0} (ECU name/session {1})", session, resource);
                    continue;
                }
                var result = TryToGetList(resource, session, script);
                if (!result) continue;
                // The slot is read again here rather than taken from DetectedECU, so the returned
                // name is whatever the interface holds after the worker has finished.
                String? ecuName = GetNamedSlot();
                if (!string.IsNullOrEmpty(ecuName))
                {
                    logger.Info("Successfully detected ECU {0] for session {1} in {2}", session, ecuName, resource);
                    return ecuName;
                }
            }

            logger.Info("Unable to detect ECU for session {0} using {1} script detection request(s)", session, resources.Count);
            return null;
        }

        /// <summary>
        /// Runs the detection scripts on a DetectionScriptWorker and waits until it completes. It
        /// returns true only when the worker ended without an error and without being cancelled.
        /// The reset event is set on every completion path, so the wait ends whatever the outcome.
        /// </summary>
        private bool TryToGetList(string resource, string session, ATDetectionScriptList script)
        {            
            using (var resetEvent = new ManualResetEventSlim(false))
            {
                // Written inside the completion handler and read after Wait returns; the event's
                // Set/Wait pair orders that write before the read.
                Boolean returnstatus = false;
                var worker = new DetectionScriptWorker(MiddleWareProxy, Dispatcher, resource, session, script);
                worker.RunWorkerCompleted += (sender, args) =>
                {
                    // On error or cancellation DetectedECU keeps its earlier value, and false is
                    // returned.
                    if ((args.Error != null) || args.Cancelled)
                    {
                        resetEvent.Set();
                        return;
                    }

                    String? ecuName = GetNamedSlot(); // For timing problems (only for fastVAG)

                    DetectedECU = ecuName;
                    returnstatus = true;
                    resetEvent.Set();

                };  // End WorkerCompleted
                worker.RunWorkerAsync();
                // Blocks the calling thread until RunWorkerCompleted has fired and set the event.
                resetEvent.Wait();
                return returnstatus;
            }  // End using ManualResetEvent
        }


        /// <summary>
        /// Reads the interface's "ECU_INFO" slot as UTF-8 text. NUL padding and surrounding
        /// whitespace are stripped, so bytes for "ABC" followed by two zero bytes give "ABC". A
        /// null, empty or all-padding slot, or any exception, returns null.
        /// </summary>
        private string? GetNamedSlot()
        {
            try
            {
                var rawResult = MiddleWareProxy.Interface.GetNamedSlot("ECU_INFO");

                // NUL characters are trimmed first because the whitespace Trim does not remove
                // them; after both, a slot made only of padding becomes "" and is mapped to null
                // below.
                string? result = rawResult == null ? null : Encoding.UTF8.GetString(rawResult).Trim('\0').Trim();

                if (logger.IsInfoEnabled) logger.Info("Result of detection: {0}", result);

                return String.IsNullOrEmpty(result) ? null : result;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve named slot for ecu detection");
                return null;
            }

        }

        private void ShowLogPanel(object sender, RoutedEventArgs e)
        {
            LogPanel.ShowLogPanel();
        }

        /// <summary>
        /// Opens the software selection dialog with a fixed list of three ids, preselecting the
        /// last of them, for the brand named "VW".
        /// </summary>
        private void VagSoftwareSelection(object sender, RoutedEventArgs e)
        {
            List<ATVagId> vagIdList = new List<ATVagId>();
            vagIdList.Add(new ATVagId("8K0907552B"));
            vagIdList.Add(new ATVagId("06K906025T"));
            vagIdList.Add(new ATVagId("07K906025DK"));
            ATBrand brand = null;
            // The brand is searched by exact, case-sensitive name among the dictionary's values;
            // if none matches, brand stays null and the dialog receives null.
            foreach (var kvp in MiddleWareProxy.EcuList.Brands)
            {
                if (kvp.Value.Name.Equals("VW"))
                {
                    brand = kvp.Value;
                    break;
                }
            }
            VagSoftwareSelectionDialog diag = new VagSoftwareSelectionDialog(vagIdList, new ATVagId("07K906025DK"), brand);
            diag.Owner = System.Windows.Application.Current.MainWindow;
            diag.MiddlewareProxy = MiddleWareProxy;
            diag.ShowDialog();
        }

        /// <summary>
        /// Opens the ECU back-to-stock dialog with a fixed list of three file ids and the brand
        /// named "BMW", found the same way as above.
        /// </summary>
        private void BmwECUFandgBackToStockClick(object sender, RoutedEventArgs e)
        {
            List<ATVrId> vrIdList = new List<ATVrId>();
            vrIdList.Add(new ATVrId("1166520.ecu"));
            vrIdList.Add(new ATVrId("9261072.ecu"));
            vrIdList.Add(new ATVrId("VID_10083448_3.ecu"));
            ATBrand brand = null;
            foreach (var kvp in MiddleWareProxy.EcuList.Brands)
            {
                if (kvp.Value.Name.Equals("BMW"))
                {
                    brand = kvp.Value;
                    break;
                }
            }
            Britetec.BmwECUFandGBackToStockDialog diag = new Britetec.BmwECUFandGBackToStockDialog(vrIdList, brand);
            diag.Owner = System.Windows.Application.Current.MainWindow;
            diag.MiddlewareProxy = MiddleWareProxy;
            diag.ShowDialog();
        }

        /// <summary>
        /// Like the ECU variant, but passes a single fixed TCU file id instead of a list.
        /// </summary>
        private void BmwTCUFandgBackToStockClick(object sender, RoutedEventArgs e)
        {
            var selectedVRID = new ATVrId("1161329.ECU");
            ATBrand brand = null;
            foreach (var kvp in MiddleWareProxy.EcuList.Brands)
            {
                if (kvp.Value.Name.Equals("BMW"))
                {
                    brand = kvp.Value;
                    break;
                }
            }
            Britetec.BmwTCUFandGBackToStockDialog diag = new Britetec.BmwTCUFandGBackToStockDialog(selectedVRID, brand);
            diag.Owner = System.Windows.Application.Current.MainWindow;
            diag.MiddlewareProxy = MiddleWareProxy;
            diag.ShowDialog();
        }

        /// <summary>
        /// Opens the generic back-to-stock dialog for one fixed OS file path; the dialog is shown
        /// without an owner or middleware proxy.
        /// </summary>
        private void GenericBackToStockClick(object sender, RoutedEventArgs e)
        {
            var selectedOSFile = new ATVrId(@"C:\ProgramData\EVTADOR\ECUTuningTool\osfiles\uds.32.4.1.48.1.3.opt.32.ATVR");
            GenericBackToStockDialog diag = new GenericBackToStockDialog(selectedOSFile);
            diag.ShowDialog();
        }

        /// <summary>
        /// Offers three write sources for the panel's current protocol; without a selected protocol
        /// it only shows a hint and returns.
        /// </summary>
        private void WriteECU(object sender, RoutedEventArgs e)
        {
            var protocol = OperationPanel?.CurrentProtocol;
            if (protocol == null)
            {
                Britetec.Tools.ATMessageBox.ShowWarning(this, Properties.Resources.SelectEcuHintEcuOperation, MessageBoxButton.OK);
                return;
            }
            var actionListDialog = new ActionDialog();
            // The action messages are looked up with the invariant culture, so they do not follow
            // the UI language, while the titles come from the current-culture properties.
            ATProtocolAction atProtocolAction = new ATProtocolAction("tunedfile", Properties.Resources.TunedFile, Properties.Resources.ResourceManager.GetString("TunedFileMessage", System.Globalization.CultureInfo.InvariantCulture), null, protocol);
            actionListDialog.AddAction(atProtocolAction);

            atProtocolAction = new ATProtocolAction("original", Britetec.Properties.Resources.FileFromServer, Properties.Resources.ResourceManager.GetString("Voriginal", System.Globalization.CultureInfo.InvariantCulture), null, protocol);
            actionListDialog.AddAction(atProtocolAction);

            // Both the "original" and the "tool" actions use the "Voriginal" message; they differ
            // only in key and title.
            atProtocolAction = new ATProtocolAction("tool", Britetec.Properties.Resources.OriginalFromServer, Properties.Resources.ResourceManager.GetString("Voriginal", System.Globalization.CultureInfo.InvariantCulture), null, protocol);
            actionListDialog.AddAction(atProtocolAction);
            actionListDialog.Title = Britetec.Properties.Resources.WriteEcu;
            actionListDialog.ActionText = Properties.Resources.WhatToWrite;
            actionListDialog.Owner = Window.GetWindow(this);
            // The action runs only when the dialog returns one; a null result, such as closing
            // without a choice, does nothing.
            actionListDialog.GetSelection(MiddleWareProxy, Application.Current.MainWindow)?.Perform();
        }

        /// <summary>
        /// Downloads the latest installer into a britetec.nsis folder under the user's temp path,
        /// naming the file after the latest version. For example, version 1.2 gives
        /// BritetecSetup-1.2.exe.
        /// </summary>
        private void DownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            string appFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "britetec.nsis");
            // CreateDirectory does nothing when the folder already exists, so repeated downloads
            // reuse it.
            System.IO.Directory.CreateDirectory(appFolder);

            string briteTecSetupExeFilePath = System.IO.Path.Combine(appFolder, string.Format("BritetecSetup-{0}.exe", MiddleWareProxy.GetLatestApplicationVersion(DeviceId)));

            DownloadDialog downloadDialog = new DownloadDialog(this, MiddleWareProxy.GetLatestApplicationUri(DeviceId), briteTecSetupExeFilePath, null);
            downloadDialog.Title = Properties.Resources.UpdateDownload;
            downloadDialog.ShowDialog();
        }

        /// <summary>
        /// Needs a selected protocol like WriteECU; the dialog opens modeless through Show, so this
        /// handler returns at once.
        /// </summary>
        private void NoVRAvailableForCurrentECU_click(object sender, RoutedEventArgs e)
        {

            var protocol = OperationPanel?.CurrentProtocol;
            if (protocol == null)
            {
                Britetec.Tools.ATMessageBox.ShowWarning(this, Properties.Resources.SelectEcuHintEcuOperation, MessageBoxButton.OK);
                return;
            }

            NoVRAvailableDialog noVR = new NoVRAvailableDialog(protocol, "C:\\Britetec\\NewVRFolder\\", "NoVRAvailableHeaderText", "NoVRAvailableInfoText") { MiddlewareProxy = MiddleWareProxy };
            noVR.Show();

        }

        /// <summary>
        /// Asks for a challenge response in a modal dialog while the blur overlay covers the
        /// window.
        /// </summary>
        private void UserChallenge_Click(object sender, RoutedEventArgs e)
        {

            UserChallengeDialog userChallenge = new UserChallengeDialog("User challenge", "User challenge header", "What is the password?");
            userChallenge.Owner = Window.GetWindow(this);
            blurOverlay.Visibility = Visibility.Visible;
            userChallenge.ShowDialog();
            // ShowDialog blocks until the dialog closes, so the overlay is collapsed only after
            // the user has answered or cancelled.
            blurOverlay.Visibility = Visibility.Collapsed;
            if (userChallenge.IsConfirmed)
            {
                // Only the length of the response is logged; an absent response logs 0.
                logger.Info("Confirmed user challenge: {0} bytes", userChallenge.EnteredResponse?.Length ?? 0);
                Britetec.Tools.ATMessageBox.ShowInformation(this, string.Format("Reponse was: {0} Press OK to unlock", userChallenge.EnteredResponse), MessageBoxButton.OK);

            }
            else
            {
                logger.Info("Cancelled user challenge");
            }

        }

        /// <summary>
        /// Flips the mute flag and persists it at once, so the setting survives a restart.
        /// </summary>
        private void IsMutedToggle_Click(object sender, RoutedEventArgs e)
        {
            IsSoundMuted = !IsSoundMuted;
            SaveSoundMutedSetting();

        }

        /// <summary>
        /// Each call adds another Tick subscription, so the intended use is a single call.
        /// </summary>
        private void StartMaintenanceModeChecker()
        {
            _maintenanceModeChecker.Interval = TimeSpan.FromMinutes(1);
            // The async lambda runs OnMaintenanceModeInterval, which catches its own exceptions;
            // without that, an exception would be lost from the void handler.
            _maintenanceModeChecker.Tick += async (sender, e) => await OnMaintenanceModeInterval();
            _maintenanceModeChecker.Start();
        }

        /// <summary>
        /// Asks the server for the closest maintenance and updates the window to match. It returns
        /// false only while a maintenance is running; every other status or failure returns true.
        /// </summary>
        private async Task<bool> CheckMaintenanceMode()
        {
            try
            {
                var maintenanceResponse = await Task.Run(() => GrpcClients.maintenanceServiceClient.GetClosestMaintenance(new Gui.V1.GetClosestMaintenanceRequest() { }));
                Gui.V1.Maintenance maintenance = maintenanceResponse.Maintenance;

                // Date and StartAt are joined into an ISO-style date and time and read as UTC.
                // They are then converted to local time for display only.
                var apiTime = DateTime.Parse(maintenance.Date + "T" + maintenance.StartAt, null, System.Globalization.DateTimeStyles.AssumeUniversal);
                // DurationMs is scaled to ticks, at 10,000 per millisecond. For example, 5,400,000
                // ms gives a 90-minute span, so the end is the start plus 90 minutes.
                var durationTime = new TimeSpan(maintenance.DurationMs * TimeSpan.TicksPerMillisecond);
                var endApiTime = apiTime.Add(durationTime);

                var startLocalTime = apiTime.ToLocalTime();
                var endLocalTime = endApiTime.ToLocalTime();

                switch (maintenance.Status)
                {
                    case Gui.V1.MaintenanceStatus.WaitingForStart:
                        // A waiting maintenance means none is running, so any earlier block is
                        // lifted before the notice is shown.
                        EndMaintenanceBlock();
                        if (!_checkedScheduled)
                        {
                            // The blocking box is shown at most once, guarded by
                            // _checkedScheduled; later checks only refresh the header text.
                            Britetec.Tools.ATMessageBox.CreateBlocking(this, string.Format(Britetec.Properties.Resources.ScheduledMaintenanceText, startLocalTime, endLocalTime), Britetec.Properties.Resources.ScheduledMaintenanceTitle).Show();
                            _checkedScheduled = true;
                        }

                        _scheduledMaintenanceText.Text = string.Format(Britetec.Properties.Resources.ScheduledMaintenanceText, startLocalTime, endLocalTime);
                        _scheduledMaintenanceText.Visibility = Visibility.Visible;
                        break;
                    case Gui.V1.MaintenanceStatus.Running:
                        // The whole window stays disabled until a later check reports a status
                        // other than Running, or reports that no maintenance is scheduled.
                        IsEnabled = false;

                        if (_maintenanceBoxModeDiag == null)
                        {
                            _maintenanceBoxModeDiag = Britetec.Tools.ATMessageBox.CreateBlocking(this, string.Format(Britetec.Properties.Resources.MaintenanceInProgressText, endLocalTime), Britetec.Properties.Resources.MaintenanceInProgressTitle);
                            _maintenanceBoxModeDiag.Show();
                        }

                        // Returns before the shared return true, so Running is the only path that
                        // reports false.
                        return false;
                    default:
                        EndMaintenanceBlock();
                        break;
                }
                return true;
            }
            catch (RpcException e)
            {
                // Only the not-found status with this exact detail text counts as "nothing
                // scheduled" and lifts the block. Other RPC errors leave the window's current
                // state as it is.
                if (e.StatusCode == StatusCode.NotFound && e.Status.Detail.Contains("No maintenance scheduled found in database"))
                {
                    if (logger.IsDebugEnabled) logger.Debug("No closest maintenance available in database");
                    EndMaintenanceBlock();
                }
                else
                {
                    logger.Error(e.Message, "Failed to find closest maintenance");

                }
                return true;
            }
            catch (Exception e)
            {
                // Any other failure, including a parse error in the returned date and time, is
                // logged and leaves the window unchanged.
                logger.Error(e, "Failed to find closest maintenance");
                return true;
            }

        }

        /// <summary>
        /// Enables the window again and closes the maintenance box once maintenance is not
        /// running, so the next active window opens a fresh one.
        /// </summary>
        private void EndMaintenanceBlock()
        {
            IsEnabled = true;
            // The box is disposed before the field is cleared, so a later Running status creates a
            // new box rather than reusing this one.
            _maintenanceBoxModeDiag?.Dispose();
            _maintenanceBoxModeDiag = null;
        }

        /// <summary>
        /// Wraps the check for the timer so a failure is logged rather than escaping the async Tick
        /// handler; the returned flag is ignored here.
        /// </summary>
        private async Task OnMaintenanceModeInterval()
        {
            try
            {
                await CheckMaintenanceMode();
            }
            catch (Exception e)
            {
                logger.Error(e, "Exception when getting maintenance mode");

            }


        }

        /// <summary>
        /// Builds the visual tree in code; order matters, because children added later to rootGrid
        /// draw on top, so the blur and the snackbar cover the main content in that order.
        /// </summary>
        public void InitializeComponent()
        {
            mainWindow = this;
            ContentRendered += MainWindow_OnLoaded;
            Loaded += Settings_OnClicked;
            Closing += MainWindow_OnClosing;
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(MainCanvasKeyDown));

            var rootGrid = new Grid();

            outerBorder = new Border();
            rootGrid.Children.Add(outerBorder);

            blurOverlay = new Card { Visibility = Visibility.Collapsed };

            rootDockPanel = new DockPanel();
            outerBorder.Child = rootDockPanel;

            var headerGrid = new Grid();
            headerGrid.MouseDown += chkDragWindow;
            DockPanel.SetDock(headerGrid, Dock.Top);
            rootDockPanel.Children.Add(headerGrid);

            _scheduledMaintenanceText = new TextBlock { Visibility = Visibility.Collapsed };
            headerGrid.Children.Add(_scheduledMaintenanceText);

            menuDockPanel = new DockPanel();
            DockPanel.SetDock(menuDockPanel, Dock.Top);
            rootDockPanel.Children.Add(menuDockPanel);

            // The developer menu, shown in operator mode (chkChangeModeInternal).
            mainMenu = new Menu { Visibility = Visibility.Collapsed };
            menuDockPanel.Children.Add(mainMenu);

            // Each item's header is the resource string naming its job, where one names it.
            MenuItem AddMenuItem(RoutedEventHandler click, object header = null, object tag = null)
            {
                var item = new MenuItem { Header = header, Tag = tag };
                item.Click += click;
                mainMenu.Items.Add(item);
                return item;
            }

            AddMenuItem(chkClickedExecuteLoadAndIdentify_Click, Properties.Resources.ClickedExecuteIdentify);
            AddMenuItem(chkClickedExecuteDownload_Click, Properties.Resources.ClickedExecuteDownload);
            AddMenuItem(chkClickedExecuteDownloadSoft_Click, Properties.Resources.ClickedExecuteDownload);
            AddMenuItem(chkClickedExecuteUpload_Click, Properties.Resources.ClickedExecuteUpload);
            AddMenuItem(chkLogPathChanged, tag: "logs/Operator/${shortdate}.log");
            AddMenuItem(chkLogPathChanged, tag: "logs/Developer/${shortdate}.log");
            AddMenuItem(chkClickedExecuteUploadSoft_Click, Properties.Resources.ClickedExecuteUpload);
            AddMenuItem(chkClickedExecuteSilentDownload_Click, Properties.Resources.ClickedExecuteSilentDownload);
            AddMenuItem(chkClickedExecuteSilentDownloadSoft_Click, Properties.Resources.ClickedExecuteSilentDownload);
            AddMenuItem(chkClickedExecuteSilentUpload_Click, Properties.Resources.ClickedExecuteSilentUpload);
            AddMenuItem(chkClickedExecuteSilentUploadSoft_Click, Properties.Resources.ClickedExecuteSilentUpload);
            AddMenuItem(chkClickedCancelOperation_Click, Properties.Resources.Cancel);
            // The redo item names the operation it repeats (RedoOperationWorkerButton).
            ManualRedoOperationButton = AddMenuItem(ChkClickedManualRedoOperation);
            ManualRedoOperationButton.SetBinding(HeaderedItemsControl.HeaderProperty, new System.Windows.Data.Binding(nameof(RedoOperationWorkerButton)) { Source = this });
            AddMenuItem(chk_isDemoMode);
            AddMenuItem(chlDownloadConfLogButton);
            AddMenuItem(chlDownloadMiddleWareLogButton, Properties.Resources.Screenshot);
            AddMenuItem(VagSoftwareSelection);
            AddMenuItem(BmwECUFandgBackToStockClick, Properties.Resources.EcuBackToStock);
            AddMenuItem(BmwTCUFandgBackToStockClick, Properties.Resources.TcuBackToStock);
            AddMenuItem(GenericBackToStockClick);
            AddMenuItem(WriteECU, Properties.Resources.WriteEcu);
            AddMenuItem(DownloadUpdate_Click, Properties.Resources.UpdateDownload);
            AddMenuItem(NoVRAvailableForCurrentECU_click, Properties.Resources.NoVirturalReadAvailable);
            AddMenuItem(UserChallenge_Click);
            AddMenuItem(UpdateBootloader_OnClicked, Properties.Resources.Bootloader);
            AddMenuItem(UpdateFirmware_OnClicked, Properties.Resources.MenuUpgrade);
            AddMenuItem(ResetEcuSelection_OnClick, Properties.Resources.SelectAnOtherEcu);
            AddMenuItem(CloseButton_OnClicked, Properties.Resources.MenuExit);

            toolBarPanel = new WrapPanel();
            menuDockPanel.Children.Add(toolBarPanel);

            toolBarImage = new Image();
            toolBarButton = new Button { Content = toolBarImage };
            toolBarButton.Click += BackButton_OnClick;
            toolBarPanel.Children.Add(toolBarButton);

            secondToolBarButton = new Button();
            secondToolBarButton.Click += BtnMinimize_OnClick;
            toolBarPanel.Children.Add(secondToolBarButton);

            thirdToolBarButton = new Button();
            thirdToolBarButton.Click += BtnMinimizeMaximize_OnClick;
            toolBarPanel.Children.Add(thirdToolBarButton);

            toolBarText = new TextBlock();
            toolBarPanel.Children.Add(toolBarText);

            QuickSearchBar = new QuickSearchBar();
            toolBarPanel.Children.Add(QuickSearchBar);

            quickSearchButton = new Button { Content = Properties.Resources.SearchButton };
            quickSearchButton.Click += chkClickedQuickSearch;
            toolBarPanel.Children.Add(quickSearchButton);

            statusBarBorder = new Border();
            DockPanel.SetDock(statusBarBorder, Dock.Bottom);
            rootDockPanel.Children.Add(statusBarBorder);

            statusBar = new System.Windows.Controls.Primitives.StatusBar();
            statusBarBorder.Child = statusBar;

            statusIcon = new PackIcon();
            var statusButton = new Button { Content = statusIcon };
            statusButton.Click += chkContextIfsOperatorMode;
            statusBar.Items.Add(statusButton);

            statusText = new TextBlock();
            statusBar.Items.Add(statusText);

            progressBorder = new Border();
            statusBar.Items.Add(progressBorder);

            progressGrid = new Grid();
            progressBorder.Child = progressGrid;

            progressBar = new ProgressBar();
            progressBar.Loaded += ProgressBar_Loaded;
            progressBar.ValueChanged += ProgressBar_InvalidateVisual;
            progressGrid.Children.Add(progressBar);

            deviceStatusPanel = new WrapPanel();
            deviceStatusIcon = new PackIcon();
            deviceStatusTextBlock = new TextBlock();
            deviceStatusPanel.Children.Add(deviceStatusIcon);
            deviceStatusPanel.Children.Add(deviceStatusTextBlock);
            statusBar.Items.Add(deviceStatusPanel);

            connectionPanel = new WrapPanel();
            connectionIcon = new PackIcon();
            connectionText = new TextBlock();
            connectionPanel.Children.Add(connectionIcon);
            connectionPanel.Children.Add(connectionText);
            statusBar.Items.Add(connectionPanel);

            connectionImage = new Image();
            connectionButton = new Button { Content = connectionImage };
            connectionButton.Click += chlFetchVin_Click;
            statusBar.Items.Add(connectionButton);

            sidePanelExpander = new Expander();
            DockPanel.SetDock(sidePanelExpander, Dock.Right);
            rootDockPanel.Children.Add(sidePanelExpander);

            var sidePanel = new StackPanel();
            sidePanelExpander.Content = sidePanel;

            sidePanelButton = new Button { Content = Properties.Resources.News };
            sidePanelButton.Click += chkOpensNewsList;
            sidePanel.Children.Add(sidePanelButton);

            var sideButton1 = new Button { Content = Properties.Resources.ExportErrorLogs };
            sideButton1.Click += MnuSettings_OnClick;
            sidePanel.Children.Add(sideButton1);

            var logButton = new Button();
            logButton.Click += ShowLogPanel;
            sidePanel.Children.Add(logButton);

            var sideButton2 = new Button();
            sideButton2.Click += MnuInterface_OnClick;
            sidePanel.Children.Add(sideButton2);

            var sideButton3 = new Button { Content = Properties.Resources.SaveDebugLogs };
            sideButton3.Click += MnuCANHistory_OnClick;
            sidePanel.Children.Add(sideButton3);

            var sideButton4 = new Button { Content = Properties.Resources.MenuViewGeneralHelp };
            sideButton4.Click += MnuReadme_OnClick;
            sidePanel.Children.Add(sideButton4);

            var sideButton5 = new Button { Content = Properties.Resources.MenuLanguage };
            sideButton5.Click += LanguageChange_Click;
            sidePanel.Children.Add(sideButton5);

            // A toggle shows the icon of the state set at start while unchecked and the other one
            // while checked (MainWindow's SetThemeIcons, SetAnimationIcons and the sound setting).
            void BindToggleIcons(System.Windows.Controls.Primitives.ToggleButton toggle, PackIcon offIcon, PackIcon onIcon, string offKind, string onKind)
            {
                offIcon.SetBinding(PackIcon.KindProperty, new System.Windows.Data.Binding(offKind) { Source = this });
                onIcon.SetBinding(PackIcon.KindProperty, new System.Windows.Data.Binding(onKind) { Source = this });
                var isChecked = nameof(System.Windows.Controls.Primitives.ToggleButton.IsChecked);
                offIcon.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(isChecked) { Source = toggle, Converter = new BooleanToVisibilityCollapseConverterInverted() });
                onIcon.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(isChecked) { Source = toggle, Converter = new BooleanToVisibilityCollapseConverter() });
            }

            firstToggleOnIcon = new PackIcon();
            firstToggleOffIcon = new PackIcon();
            var firstToggleContent = new Grid();
            firstToggleContent.Children.Add(firstToggleOnIcon);
            firstToggleContent.Children.Add(firstToggleOffIcon);
            firstToggle = new System.Windows.Controls.Primitives.ToggleButton { Content = firstToggleContent, ToolTip = Properties.Resources.DarkMode };
            BindToggleIcons(firstToggle, firstToggleOffIcon, firstToggleOnIcon, nameof(ThemeBaseIcon), nameof(ThemeAlternativeIcon));
            firstToggle.Click += ThemeToggle_Click;
            sidePanel.Children.Add(firstToggle);

            secondToggleOnIcon = new PackIcon();
            secondToggleOffIcon = new PackIcon();
            var secondToggleContent = new Grid();
            secondToggleContent.Children.Add(secondToggleOnIcon);
            secondToggleContent.Children.Add(secondToggleOffIcon);
            secondToggle = new System.Windows.Controls.Primitives.ToggleButton { Content = secondToggleContent, ToolTip = Properties.Resources.Animations };
            BindToggleIcons(secondToggle, secondToggleOffIcon, secondToggleOnIcon, nameof(EnableAnimationsIcon), nameof(DisableAnimationsIcon));
            secondToggle.Click += chkToggleAnimations;
            sidePanel.Children.Add(secondToggle);

            mutedIcon = new PackIcon();
            unmutedIcon = new PackIcon();
            var muteToggleContent = new Grid();
            muteToggleContent.Children.Add(mutedIcon);
            muteToggleContent.Children.Add(unmutedIcon);
            muteToggle = new System.Windows.Controls.Primitives.ToggleButton { Content = muteToggleContent, ToolTip = Properties.Resources.MuteSound };
            BindToggleIcons(muteToggle, mutedIcon, unmutedIcon, nameof(MuteSoundIcon), nameof(UnmuteSoundIcon));
            muteToggle.Click += IsMutedToggle_Click;
            sidePanel.Children.Add(muteToggle);

            rootGrid.Children.Add(blurOverlay);

            // The panels' host, filling the window between the bars; the splash screen is its
            // first panel.
            overlayGrid = new Grid();
            rootDockPanel.Children.Add(overlayGrid);

            snackbar = new Snackbar();
            rootGrid.Children.Add(snackbar);

            SplashScreen = new SplashScreen();
            SplashScreen.ConnectDevicePressed += ResetEcuSelection_OnClick;
            SplashScreen.CancelSelection += ResetEcuSelection_OnClick;
            SplashScreen.OfflinePressed += E_EmulationOfflineModeButton_OnClick;
            overlayGrid.Children.Add(SplashScreen);
            // RenderTarget swaps the host's last child, so the host holds the splash screen first.
            RenderTarget(SplashScreen);

            Content = rootGrid;
        }
    }
}
