/*
 * Reacts to window-level events around the ECU list: theme switching, sleep and wake, detecting
 * the invariant ECU feature, and global keyboard shortcuts. A theme toggle re-skins the window,
 * saves the choice to the registry, then awaits ReloadLogoAsync. That method builds brand logos on
 * a background thread and reports false if the theme changed meanwhile, and the toggle then skips
 * refreshing the lists. On resume, the code probes the USB device, waits with backoff for a
 * network, then reconnects. MiddleWareProxy and IsDarkModeEnabled are the shared state that every
 * handler reads.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Tools;
using Grpc.Core;
using Gui.V1;
using Microsoft.Win32;
using NLog;

namespace Britetec
{
    public sealed partial class MainWindow
    {
        private bool _isMaintenanceCheckRunning;

        /// <summary>
        /// Returns false only when IsDarkModeEnabled no longer matches isTheme after the background
        /// load. Otherwise it assigns each found logo or awaits a download for each missing one,
        /// then returns true.
        /// </summary>
        private async Task<bool> ReloadLogoAsync(bool isTheme)
        {
            // The proxy is read once into a local, so the background lambda and the later
            // downloads use the same instance.
            var middleWareProxy = MiddleWareProxy;
            // The brand values are copied into a new list before the background task starts, so
            // the task iterates a snapshot rather than the live dictionary.
            var currentBrands = new List<ATBrand>(middleWareProxy.EcuList.Brands.Values);

            // load logo pic for all brands
            var localBrandsWithLogo = await Task.Run(() =>
            {
                var brandsWithLogo = new List<Tuple<ATBrand, BitmapSource>>();

                foreach (var brand in currentBrands)
                {
                    // Each brand is passed as a one-element list, and the first tuple's bitmap is
                    // kept; a null bitmap marks the brand for download below.
                    var logo = GetBrandLogos(new List<ATBrand> { brand }, middleWareProxy, isTheme)[0].Item2;
                    brandsWithLogo.Add(new Tuple<ATBrand, BitmapSource>(brand, logo));
                }

                return brandsWithLogo;
            });

            //check if theme was changed midway through the function
            if (isTheme != IsDarkModeEnabled)
            {
                // A second toggle during the await flips IsDarkModeEnabled, so these logos belong
                // to the old theme and are not applied.
                return false;
            }

            // checks if the brand logos are available locally. if not, download missing items from server
            foreach (var brandWithLogo in localBrandsWithLogo)
            {
                if (brandWithLogo.Item2 != null)
                {
                    brandWithLogo.Item1.Logo = brandWithLogo.Item2;
                }
                else
                {
                    // Downloads run one brand after another, each awaited in turn, and all share
                    // the proxy's cancellation token.
                    await ATTools.LoadBrandLogoAsync(Dispatcher, middleWareProxy, brandWithLogo.Item1, middleWareProxy.tokenSource.Token, isTheme, false);
                }
            }

            return true;
        }

        /// <summary>
        /// The feature call has a 10-second timeout; any exception is logged as a warning, so this
        /// async void method never throws to its caller.
        /// </summary>
        private async void DisableInvariantEcus()
        {
            try
            {
                await MiddleWareProxy.ServerMgr.UseFeatureAsync("invariant_ecus", false, TimeSpan.FromSeconds(10));
            }
            catch (Exception exception)
            {
                logger.Warn(exception, "Error in disabling invariant ecus");
            }
        }

        /// <summary>
        /// Suspend closes the middleware proxy; Resume reconnects only if a USB device answers.
        /// </summary>
        private async void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode.Equals(PowerModes.Suspend))
            {
                logger.Info("Going to sleep mode");
                MiddleWareProxy.Close();
            }
            else if (e.Mode.Equals(PowerModes.Resume))
            {
                logger.Info("Wakeup from sleep mode");

                try
                {
                    // Creating the interface and reading its ID act as a presence probe: if either
                    // throws, the catch logs the miss and no reconnect happens.
                    var tunerAT = new BritetecInterface(0x1FC9, 0x0083, 0x361E, 0x0001, null);
                    var deviceId = tunerAT.GetDeviceId();

                    logger.Info("Found device on USB bus, ID={0}", deviceId);

                    var isNetworkConnectionAvailable = false;

                    for (var retry = 1; retry <= 5; retry++)
                    {
                        // Backoff is (2^(retry-1) - 1) * 500 ms, giving waits of 0, 500, 1500,
                        // 3500 and 7500 ms before the five checks, at most 13000 ms in total.
                        var waitTime = (int)((Math.Pow(2, retry - 1) - 1) * 500);

                        if (waitTime > 0)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Network is not available, waiting for {0} ms before retry", waitTime);
                            }

                            await Task.Delay(waitTime);
                        }

                        isNetworkConnectionAvailable = NetworkInterface.GetIsNetworkAvailable();
                        if (isNetworkConnectionAvailable)
                        {
                            break;
                        }
                    }

                    if (!isNetworkConnectionAvailable)
                    {
                        logger.Info("Cannot connect to mgc. Network is not available");
                    }

                    // The reconnect runs whether or not the network came up; an unavailable
                    // network is only logged.
                    ReconnectToDevice();
                }
                catch (Exception)
                {
                    logger.Info("No device found yet after wakeup from sleep");
                }
            }
        }

        private async void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            IsDarkModeEnabled = !IsDarkModeEnabled;

            // The new theme is captured here, so ReloadLogoAsync can detect a later toggle by
            // comparing against it.
            var isTheme = IsDarkModeEnabled;

            ThemeSwitcher.SetDarkMode(isTheme);
            LoadWindowImages(Application.Current as App, isTheme);

            if (LogPanel.IsVisible)
            {
                LogPanel.SetFileGraphView();
            }

            // This is a hacky way to update binded resources
            var dynamicThemeTextbox = BindingOperations.GetMultiBindingExpression(toolBarButton, Control.ForegroundProperty);
            // UpdateTarget re-evaluates the multibinding so the foreground picks up the new theme;
            // the null check covers a control with no such binding.
            dynamicThemeTextbox?.UpdateTarget();

            var dynamicThemeTextblock = BindingOperations.GetMultiBindingExpression(toolBarText, TextBlock.ForegroundProperty);
            dynamicThemeTextblock?.UpdateTarget();

            var dynamicThemeTextbox1 = BindingOperations.GetMultiBindingExpression(quickSearchButton, Control.ForegroundProperty);
            dynamicThemeTextbox1?.UpdateTarget();

            var dynamicThemeTextblock1 = BindingOperations.GetMultiBindingExpression(statusText, TextBlock.ForegroundProperty);
            dynamicThemeTextblock1?.UpdateTarget();

            if (OperationPanel != null)
            {
                OperationPanel.InititalizeTimeLineTimer();
            }

            LatestPreparedVehicles.Update();

            SplashScreen.CreateVehicleTiles();

            // write the value in a Windows registry under HKEY_CURRENT_USER registry hive
            using (var keyDestination = Registry.CurrentUser.CreateSubKey(Constants.RegistryPathAutotunerTopLevel))
            {
                // The theme is stored as a string value, one constant for each mode, under the
                // current user's hive.
                var themeValue = isTheme ? Constants.RegistryPathKey_DarkMode_On : Constants.RegistryPathKey_DarkMode_Off;
                keyDestination.SetValue(Constants.RegistryPathAutotunerTopLevel_DarkMode, themeValue, RegistryValueKind.String);
            }

            // Logos are reloaded only once the ECU selection view and the ECU list both exist.
            if (EcuSelection != null && MiddleWareProxy?.EcuList != null)
            {
                // True means no further toggle happened while logos loaded, so the refresh below
                // shows logos that match the current theme.
                var isCustomerMode = await ReloadLogoAsync(isTheme);

                if (isCustomerMode)
                {
                    if (QuickSearchResults.IsVisible)
                    {
                        QuickSearchResults.ResultList.Items.Refresh();
                    }

                    // Only the first visible list, in this order, is refreshed, since the
                    // selection view shows one level at a time.
                    if (EcuSelection.BrandList.IsVisible)
                    {
                        EcuSelection.BrandList.Items.Refresh();
                    }
                    else if (EcuSelection.ModelList.IsVisible)
                    {
                        EcuSelection.ModelList.Items.Refresh();
                    }
                    else if (EcuSelection.EngineList.IsVisible)
                    {
                        EcuSelection.EngineList.Items.Refresh();
                    }
                    else if (EcuSelection.MethodList.IsVisible)
                    {
                        EcuSelection.MethodList.Items.Refresh();
                    }
                    else if (EcuSelection.VehicleTypeList.IsVisible)
                    {
                        EcuSelection.VehicleTypeList.Items.Refresh();
                    }

                    EcuSelection.RefreshLogos();
                }
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper around UpdateEcuListAsync; callers cannot await it or observe
        /// its completion.
        /// </summary>
        private async void UpdateEcuList()
        {
            await MiddleWareProxy.UpdateEcuListAsync(true, null, true);
        }

        private async void UpdateEcus()
        {
            // The device ID is captured before the await, so a device switch during the feature
            // query can be detected.
            var deviceId = MiddleWareProxy.DeviceId;

            var isInvariantEcusAvailable = false;

            try
            {
                // check if feature is available
                var features = await MiddleWareProxy.ServerMgr.GetFeaturesAsync(TimeSpan.FromSeconds(10));
                // If the query throws, the flag stays false and auto-detect ends up disabled.
                isInvariantEcusAvailable = features.Contains("invariant_ecus");
            }
            catch (Exception exception)
            {
                logger.Error(exception, "Error in try invariant ecus");
            }

            // don't apply older data on mgr switch
            if (MiddleWareProxy.DeviceId != deviceId)
            {
                // Another device became current during the await, so this result is dropped rather
                // than applied to it.
                return;
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("Invariant ecus feature is {availability} on device #{deviceId}",
                    isInvariantEcusAvailable ? "available" : "unavailable", deviceId);
            }

            IsAutoDetectEnabled = isInvariantEcusAvailable;
        }

        /// <summary>
        /// function to capture key down events for complete application
        /// </summary>
        private async void MainCanvasKeyDown(object sender, KeyEventArgs e)
        {
            // Escape triggers back navigation, Return starts a new selection from the overview,
            // Space drives the log upload, and the remaining branches handle modifier shortcuts.
            switch (e.Key)
            {
                // handle back key
                case Key.Escape:
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Key down event: BACKSPACE key pressed");
                    }
                    // The back callback is wrapped and passed to any subscribed back handler; the
                    // key is marked handled even when there is no subscriber.
                    var backClickHandler = new BackClickCallBackHandler(BackClickCallback);
                    _backClickEventHandler?.Invoke(backClickHandler);
                    e.Handled = true;
                    break;

                //handle enter key
                case Key.Return:
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Key down event: ENTER key pressed");
                    }
                    // Return acts only on the splash panel while the middleware is ready;
                    // elsewhere it is left unhandled.
                    if ((CurrentPanel() == SplashScreen) && MiddleWareProxy.IsReady)
                    {
                        // we are on overview page
                        ResetEcuSelection_OnClick(sender, e);
                        e.Handled = true;
                    }
                    break;

                // handle space key
                case Key.Space:
                    if (CurrentPanel() == LogPanel)
                    {
                        // Space only moves focus to restart while an unsent log exists and either
                        // restart is already focused or the user answers No to the warning. In
                        // every other case, including a hidden upload button or an already
                        // uploaded log, it uploads.
                        if (LogPanel.UploadButton.IsVisible
                            && !LogPanel.HasUploadedLastLog
                            && (Keyboard.FocusedElement.Equals(LogPanel.RestartButton) || MessageBoxResult.No ==
                            ATMessageBox.Show(Dispatcher, string.Format(Properties.Resources.RestartDatalogWarningMsg, Environment.NewLine), MessageBoxButton.YesNo)))
                        {
                            LogPanel.RestartButton.Focus();
                            // Leaving the event unhandled lets the Space press continue its normal
                            // routing after focus moves to the restart button.
                            e.Handled = false;
                        }
                        else
                        {
                            await LogPanel.UploadLastLog();
                            e.Handled = true;
                        }
                    }

                    break;

                default:
                {
                    // handle alt + f4 key. disable close when communication is busy
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && e.Key == Key.System && e.SystemKey == Key.F4)
                    {
                        // Closing is blocked only while the proxy disallows it; otherwise the
                        // event passes through and the window closes.
                        if (!MiddleWareProxy.IsCloseButtonEnabled)
                        {
                            logger.Info("Ignored to close window");
                            e.Handled = true;
                        }
                    }
                    // handle ctrl + f key
                    else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.F)
                    {
                        // Ctrl+F opens quick search only when the bar is enabled and not already
                        // in search mode, then focuses the box.
                        if (QuickSearchBar.IsEnabled && !QuickSearchBar.IsQuickSearch)
                        {
                            QuickSearchBar.IsQuickSearch = true;
                            QuickSearchBar.FocusSearchBox();
                            e.Handled = true;
                        }
                    }
                    // handle ctrl + h key
                    else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.H)
                    {
                        // Ctrl+H and Ctrl+L open their views only when the middleware is ready,
                        // and they leave the key unhandled.
                        if (MiddleWareProxy.IsReady)
                        {
                            MnuCANHistory_OnClick(null, null);
                        }
                    }
                    // handle ctrl + l key
                    else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.L)
                    {
                        if (MiddleWareProxy.IsReady)
                        {
                            ShowLogPanel(null, null);
                        }
                    }
                    // handle ctrl + p key
                    else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.P && MiddleWareProxy.IsReady)
                    {
                        // Ctrl+P includes the readiness check in its branch condition, so when not
                        // ready the press falls through with no action.
                        chlDownloadMiddleWareLogButton(null, null);
                    }

                    break;
                }
            }
        }
    }
}
