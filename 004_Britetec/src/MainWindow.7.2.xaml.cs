/*
 * Handles main-window reactions to theme switching, power state changes and maintenance windows
 * reported by the server. The theme handler flips IsDarkModeEnabled, reapplies styles, reloads
 * brand images for the new theme, refreshes whichever lists and headers are on screen, and stores
 * the choice in the current user's registry. On suspend, power events go to PrepareForSuspend. On
 * resume they go to a device probe, then a network wait with growing delays, then ReloadEcuList.
 * Two maintenance checks, each with its own re-entry flag, ask the maintenance gRPC service for
 * the closest window. They then unlock or lock the window and show notices, or, when no
 * maintenance applies, hook hot-plug events and bring up the device.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using Gui.V1;
using Grpc.Core;
using MaterialDesignThemes.Wpf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NLog;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace Britetec
{
    public sealed partial class MainWindow : Window
    {
        public delegate void BackClickCallBackHandler();

        public delegate void BackClickEventHandler(BackClickCallBackHandler callback);

        /// <summary>
        /// Runs as an async void event handler, so exceptions from the awaited image loads reach no
        /// caller. The flag is flipped first because ThemeSwitcher.Apply, ApplyTheme and the image
        /// loads all receive its new value.
        /// </summary>
        private async void OnThemeToggleClick(object sender, RoutedEventArgs e)
        {
            IsDarkModeEnabled = !IsDarkModeEnabled;
            ThemeSwitcher.Apply(IsDarkModeEnabled);
            ApplyTheme((Application.Current as App)!, IsDarkModeEnabled);
            if (SelectionPanel != null)
            {
                // Brand images are awaited one brand at a time, and all of them finish before any
                // list refresh below, so refreshed items can show images loaded for the new theme.
                // Each load uses the proxy's shared cancellation token.
                foreach (KeyValuePair<int, ATBrand> value in MiddleWareProxy.EcuList.Brands)
                {
                    await ATTools.LoadBrandImageAsync(Dispatcher, MiddleWareProxy, value.Value, MiddleWareProxy.tokenSource.Token, IsDarkModeEnabled);
                }
            }
            // Lists and panels that are not visible are skipped here.
            if (VehicleTiles.IsVisible)
            {
                VehicleTiles.TilesList.Items.Refresh();
            }
            // The else-if chain stops at the first match, so only the first visible selection list
            // is refreshed, checked in the order brands, models, engines, ECUs, protocols.
            if (SelectionPanel.BrandsList.IsVisible)
            {
                SelectionPanel.BrandsList.Items.Refresh();
            }
            else if (SelectionPanel.ModelsList.IsVisible)
            {
                SelectionPanel.ModelsList.Items.Refresh();
            }
            else if (SelectionPanel.EnginesList.IsVisible)
            {
                SelectionPanel.EnginesList.Items.Refresh();
            }
            else if (SelectionPanel.EcusList.IsVisible)
            {
                SelectionPanel.EcusList.Items.Refresh();
            }
            else if (SelectionPanel.ProtocolsList.IsVisible)
            {
                SelectionPanel.ProtocolsList.Items.Refresh();
            }
            if (LogPanel.IsVisible)
            {
                LogPanel.RefreshEntries();
            }
            // Forces the header foreground multibindings to recompute from their sources now; the
            // ?. skips an element that has no such binding.
            BindingOperations.GetMultiBindingExpression(FirstHeaderButton, Control.ForegroundProperty)?.UpdateTarget();
            BindingOperations.GetMultiBindingExpression(FirstHeaderText, TextBlock.ForegroundProperty)?.UpdateTarget();
            BindingOperations.GetMultiBindingExpression(SecondHeaderButton, Control.ForegroundProperty)?.UpdateTarget();
            BindingOperations.GetMultiBindingExpression(SecondHeaderText, TextBlock.ForegroundProperty)?.UpdateTarget();
            SelectionPanel.RefreshEcuBrands();
            OperationPanel?.RefreshTheme();
            UpdateThemeIcons();
            HomePanel.Refresh();
            using RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("Software\\EVTADOR\\Identity");
            string text = (IsDarkModeEnabled ? "Dark" : "Light");
            registryKey.SetValue("Theme", text, RegistryValueKind.String);
        }

        /// <summary>
        /// Guards against overlapping runs: a call made while another is in progress returns at
        /// once, and the finally block clears the flag even when the request fails.
        /// </summary>
        private async Task CheckMaintenanceAsync()
        {
            if (isCheckingMaintenance)
            {
                return;
            }
            isCheckingMaintenance = true;
            try
            {
                GetClosestMaintenanceRequest request = new GetClosestMaintenanceRequest();
                Maintenance maintenance = (await GrpcClients.maintenanceServiceClient.GetClosestMaintenanceAsync(request)).Maintenance;
                // Date and StartAt are joined into an ISO-style timestamp that is read as UTC and
                // shown in local time. DurationMs becomes ticks at 10,000 ticks per millisecond;
                // for example, 5,400,000 ms becomes a 90-minute span added to the start.
                DateTime dateTime = DateTime.Parse(maintenance.Date + "T" + maintenance.StartAt, null, System.Globalization.DateTimeStyles.AssumeUniversal);
                TimeSpan timeSpan = new TimeSpan(maintenance.DurationMs * 10000L);
                DateTime dateTime2 = dateTime.Add(timeSpan);
                DateTime dateTime3 = dateTime.ToLocalTime();
                DateTime dateTime4 = dateTime2.ToLocalTime();
                // Scheduled leaves the window usable with a one-time notice and a banner.
                // InProgress locks the window behind a single blocking box. Any other status
                // clears both and lets device setup go ahead.
                switch (maintenance.Status)
                {
                    case MaintenanceStatus.Scheduled:
                        IsEnabled = true;
                        maintenanceMessageBox?.Dispose();
                        maintenanceMessageBox = null;
                        // Only the first Scheduled result shows the pop-up until something clears
                        // maintenanceNoticeShown; the banner text is rewritten on every check.
                        if (!maintenanceNoticeShown)
                        {
                            ATMessageBox.CreateInfo(this, string.Format(Properties.Resources.ScheduledMaintenanceText, dateTime3, dateTime4), Properties.Resources.ScheduledMaintenanceTitle).Show();
                            maintenanceNoticeShown = true;
                        }
                        MaintenanceBanner.Text = string.Format(Properties.Resources.ScheduledMaintenanceText, dateTime3, dateTime4);
                        MaintenanceBanner.Visibility = Visibility.Visible;
                        break;
                    case MaintenanceStatus.InProgress:
                        IsEnabled = false;
                        // The null check stops repeated InProgress results from stacking boxes;
                        // the other branches dispose the box and null the field.
                        if (maintenanceMessageBox == null)
                        {
                            maintenanceMessageBox = ATMessageBox.CreateBlocking(this, string.Format(Properties.Resources.MaintenanceInProgressText, dateTime4), Properties.Resources.MaintenanceInProgressTitle);
                            maintenanceMessageBox.Show();
                        }
                        break;
                    default:
                        MaintenanceBanner.Text = string.Empty;
                        MaintenanceBanner.Visibility = Visibility.Collapsed;
                        IsEnabled = true;
                        maintenanceMessageBox?.Dispose();
                        maintenanceMessageBox = null;
                        // Removing the handler before adding it keeps OnHotPlug attached once,
                        // even though this branch runs on every check.
                        MiddleWareProxy.HotPlugEvent -= OnHotPlug;
                        MiddleWareProxy.HotPlugEvent += OnHotPlug;
                        // The device is set up only when the proxy is not yet connected, and the
                        // proxy's readiness becomes the result of InitializeDevice.
                        if (!MiddleWareProxy.IsConnected)
                        {
                            MiddleWareProxy.IsReady = InitializeDevice();
                        }
                        break;
                }
            }
            catch (RpcException ex)
            {
                // A NotFound whose detail carries this text means no maintenance is planned, so
                // the window is unlocked and any blocking box is closed. Unlike the default
                // branch, this leaves the banner and hot-plug wiring unchanged. Other RPC errors
                // are only logged.
                if (ex.StatusCode == StatusCode.NotFound && ex.Status.Detail.Contains("no upcoming maintenance scheduled"))
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug("cancelled, no upcoming maintenance");
                    }
                    IsEnabled = true;
                    maintenanceMessageBox?.Dispose();
                    maintenanceMessageBox = null;
                }
                else
                {
                    log.Error(ex.Message, "cbo");
                }
            }
            catch (Exception ex2)
            {
                log.Error(ex2, "cbo");
            }
            finally
            {
                isCheckingMaintenance = false;
            }
        }

        /// <summary>
        /// Suspend resets the UI through PrepareForSuspend, Resume runs the reconnect path below,
        /// and other power modes are ignored.
        /// </summary>
        private async void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                log.Info("Exiting sleep mode...");
                PrepareForSuspend();
                return;
            }
            if (e.Mode != PowerModes.Resume)
            {
                return;
            }
            log.Info("Resuming from sleep mode...");
            try
            {
                // The device is probed first; if the probe throws, the catch below logs the
                // not-connected message, and neither the network wait nor the ECU reload runs.
                uint deviceId = new AutotunerInterface(8137, 131, 13854, 1).GetDeviceId();
                log.Info("Connection status is {}", deviceId);
                // Waits for the network with delays of (2^(i-1) - 1) * 500 ms: attempt 1 checks at
                // once, then the waits are 500, 1500, 3500 and 7500 ms, about 13 s in all before
                // giving up.
                for (int i = 1; i <= 5; i++)
                {
                    int num = (int)((Math.Pow(2.0, i - 1) - 1.0) * 500.0);
                    if (num > 0)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.Debug("sleeping for {0} ms", num);
                        }
                        await Task.Delay(num);
                    }
                    if (NetworkInterface.GetIsNetworkAvailable())
                    {
                        break;
                    }
                    if (i == 5)
                    {
                        log.Info("We tried to reconnect the maximum number of times - giving up");
                        break;
                    }
                }
                // Reached after the loop whether or not the network came up. ReloadEcuList is not
                // awaited, so this handler can finish before the reload does.
                ReloadEcuList();
            }
            catch (Exception)
            {
                log.Info("failed to reconnect - operator did not connect USB hose yet.");
            }
        }

        /// <summary>
        /// An async void wrapper that catches and logs any failure of the forced ECU list update,
        /// so nothing escapes the fire-and-forget call.
        /// </summary>
        private async void ReloadEcuList()
        {
            try
            {
                await MiddleWareProxy.UpdateEcuListAsync(true, null, true);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Could not update ECU list after resume");
            }
        }

        /// <summary>
        /// Returns the UI to the home panel with filters A to D checked and the extra filter
        /// cleared. It then refreshes the ECU list for recently prepared brands while the proxy is
        /// marked not ready.
        /// </summary>
        private async void PrepareForSuspend()
        {
            ShareButton.IsExpanded = false;
            ShowPanel(HomePanel);
            DetailsPanel.Reset();
            SelectionPanel.FilterCheckBoxA.IsChecked = true;
            SelectionPanel.FilterCheckBoxB.IsChecked = true;
            SelectionPanel.FilterCheckBoxC.IsChecked = true;
            SelectionPanel.FilterCheckBoxD.IsChecked = true;
            SelectionPanel.ExtraFilterCheckBox.IsChecked = false;
            // IsReady is saved and cleared for the whole update, and the finally block restores
            // the saved value whether the update succeeds or throws.
            bool wasReady = MiddleWareProxy.IsReady;
            MiddleWareProxy.IsReady = false;
            try
            {
                // Collects the brand id of each of the first preparedVehicleCount entries of
                // LatestPreparedVehicles; with a count of 3, the array holds three ids, duplicates
                // included. A list shorter than the count throws inside the try and is logged
                // below.
                int[] array = new int[preparedVehicleCount];
                for (int j = 0; j < preparedVehicleCount; j++)
                {
                    array[j] = LatestPreparedVehicles[j].VehicleModel.Brand.Id;
                }
                MiddleWareProxy.UnlockIfNeeded();
                await MiddleWareProxy.UpdateEcuListAsync(true, array, false);
                // wakeupRefreshCompleted is true only between a successful update and the finally
                // block, which sets it back to false.
                wakeupRefreshCompleted = true;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Could not update ECU list after wakeup");
            }
            finally
            {
                MiddleWareProxy.IsReady = wasReady;
                wakeupRefreshCompleted = false;
            }
        }

        /// <summary>
        /// Follows the same flow as CheckMaintenanceAsync with its own re-entry flag and message
        /// box field. It calls GetClosestMaintenance synchronously, matches the WaitingForStart and
        /// Running statuses, and hides the banner rather than collapsing it.
        /// </summary>
        private async Task CheckForMaintenance()
        {
            if (_isMaintenanceCheckRunning == true)
                return;
            _isMaintenanceCheckRunning = true;
            try
            {
                var maintenance = GrpcClients.maintenanceServiceClient.GetClosestMaintenance(
                    new GetClosestMaintenanceRequest()).Maintenance;


                // Date and start time are joined with a space here; the result is still read as
                // UTC and converted to local time.
                var start = DateTime.Parse($"{maintenance.Date} {maintenance.StartAt}", null, System.Globalization.DateTimeStyles.AssumeUniversal);
                var size = new TimeSpan(maintenance.DurationMs * TimeSpan.TicksPerMillisecond);
                var end = start.Add(size);

                var startTime = start.ToLocalTime();
                var endTime = end.ToLocalTime();

                switch (maintenance.Status)
                {
                    case MaintenanceStatus.WaitingForStart:
                    {
                        IsEnabled = true;
                        _maintenanceBusyMsgBox?.Dispose();
                        _maintenanceBusyMsgBox = null;
                        if (!_isScheduledMaintenanceMessageShown)
                        {
                            ATMessageBox.ShowMessageBox(this, string.Format(Properties.Resources.ScheduledMaintenanceText, startTime, endTime),
                                Properties.Resources.ScheduledMaintenanceTitle).Show();
                            _isScheduledMaintenanceMessageShown = true;
                        }

                        // set visibility of maintenance warning and display time message
                        ScheduledMaintenanceTextBlock.Text = string.Format(Properties.Resources.ScheduledMaintenanceText, startTime,
                            endTime);
                        ScheduledMaintenanceTextBlock.Visibility = Visibility.Visible;
                    }
                        break;
                    case MaintenanceStatus.Running:
                    {
                        IsEnabled = false;

                        // show msg box if it is not yet shown
                        if (_maintenanceBusyMsgBox == null)
                        {
                            _maintenanceBusyMsgBox = ATMessageBox.ShowMessageBox(this, string.Format(Properties.Resources.MaintenanceInProgressText, endTime),
                                Properties.Resources.MaintenanceInProgressTitle);
                            _maintenanceBusyMsgBox.Show();
                        }
                    }
                        break;
                    default:
                    {
                        // set visibility of maintenance status in mainwindow to default
                        ScheduledMaintenanceTextBlock.Text = string.Empty;
                        // Hidden keeps the text block's layout space, whereas the other check
                        // collapses its banner.
                        ScheduledMaintenanceTextBlock.Visibility = Visibility.Hidden;
                        IsEnabled = true;
                        if (_maintenanceBusyMsgBox != null)
                        {
                            _maintenanceBusyMsgBox.Dispose();
                            _maintenanceBusyMsgBox = null;
                        }
                        // connect to device if maintenance is not running
                        MiddleWareProxy.HotPlugEvent -= MiddleWare_OnHotplugEvent;
                        MiddleWareProxy.HotPlugEvent += MiddleWare_OnHotplugEvent;
                        if (!MiddleWareProxy.IsConnected)
                        {
                            // Readiness here comes from AreRelevantRegistryKeysAvailable rather
                            // than from a device initialisation call.
                            MiddleWareProxy.IsReady = AreRelevantRegistryKeysAvailable();
                        }
                    }
                        break;
                }
            }
            catch (RpcException rpcExc)
            {
                // mgc is not running
                if ((rpcExc.StatusCode == Grpc.Core.StatusCode.NotFound) && rpcExc.Status.Detail.Contains("mgc"))
                {
                    if (Logger.IsDebugEnabled == true)
                    {
                        Logger.Debug("Ignore error. NOT FOUND received from GetClosestMaintenance");
                    }
                    IsEnabled = true;
                    _maintenanceBusyMsgBox?.Dispose();
                    _maintenanceBusyMsgBox = null;
                }
                else 
                {
                    Logger.Error(rpcExc.Message, "CheckForMaintenance()");
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "CheckForMaintenance()");
            }
            finally
            {
                _isMaintenanceCheckRunning = false;
            }
        }
    }
}
