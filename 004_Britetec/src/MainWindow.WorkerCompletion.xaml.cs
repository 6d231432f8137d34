/*
 * Reacts to device and background-worker events on the main window. Mode changes from the
 * middleware proxy update the status text and the splash-screen message, and the completion of the
 * unlock and upgrade workers decides what the user sees next. On success, unlock completion runs
 * in a fixed order: it blocks the middleware, copies device data from the worker and finishes the
 * account link. In operating modes it also customizes the GUI, refreshes the ECU list and vehicle
 * tiles, and offers release news. It then re-enables the middleware and drops the worker. The
 * _unlockWorker and _upgradeWorker fields are shared with the mode handler, which reads them to
 * ignore disconnects during an upgrade, so each completion handler clears its worker when done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Management;
using System.Windows;
using System.Windows.Interop;
using System.Web;
using System.Windows.Markup;
using System.Windows.Controls;

using Microsoft.Win32;

using NLog;
using QRCoder;

using MaterialDesignThemes.Wpf;
using MaterialDesignThemes.Wpf.Transitions;

using MahApps.Metro.Controls;

using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using Gui.V1;

namespace Britetec
{
    public sealed partial class MainWindow
    {
        /// <summary>
        ///     Raised whenever the operational mode changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMiddleWareProxyPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only DeviceMode changes are handled, and notifications for any other property of the
            // proxy are ignored.
            if (e.PropertyName.Equals(nameof(MiddleWareProxy.DeviceMode)))
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Device mode has changed to '{0}'", MiddleWareProxy.DeviceMode);
                }

                // Each mode sets DeviceStatusText. The splash-screen message is changed only for
                // Disconnected and Locked, and only while a splash screen exists.
                switch (MiddleWareProxy.DeviceMode)
                {
                case DeviceMode.Disconnected:
                    // Skips the GUI update while an upgrade worker runs. The device drops off as
                    // part of flashing, and showing "not connected" would mislead. _upgradeWorker is cleared
                    // only in OnUpgradeWorkerCompleted, so later disconnects update the GUI again.
                    if (_upgradeWorker != null || (_unlockWorker?.Upgrading ?? false))
                    {
                        logger.Debug("This is an upgrade so don't change the GUI");
                        return;
                    }
                    DeviceStatusText = Properties.Resources.NotConnectedToATInterface;
                    if (SplashScreen != null)
                    {
                        SplashScreen.LoadingStatusMessage = Properties.Resources.ConnectDevice;
                    }

                    break;
                case DeviceMode.Locked:
                    DeviceStatusText = Properties.Resources.ConnectedToATInterfaceButLocked;
                    if (SplashScreen != null)
                    {
                        SplashScreen.LoadingStatusMessage = Properties.Resources.Initializing;
                    }

                    break;
                case DeviceMode.Operation:
                    // Entering Operation reads the master ID from the interface, whereas
                    // ProgrammingWait below resets it to 0.
                    MasterId = MiddleWareProxy.Interface.GetMasterId();
                    // A device ID of 0 or less is not shown, and the generic unlocked text is used
                    // instead. For example, ID 1234 gives the formatted text with 1234, and ID 0
                    // gives the unlocked text.
                    if (MiddleWareProxy.DeviceId > 0)
                    {
                        DeviceStatusText = string.Format(Properties.Resources.ConnectedToATInterfaceWithID,
                            MiddleWareProxy.DeviceId);
                    }
                    else
                    {
                        DeviceStatusText = Properties.Resources.ConnectedToATInterfaceAndUnLocked;
                    }

                    break;
                case DeviceMode.ProgrammingWait:
                    MasterId = 0;
                    if (MiddleWareProxy.DeviceId > 0)
                    {
                        DeviceStatusText = string.Format(Properties.Resources.ConnectedToATInterfaceWithID,
                            MiddleWareProxy.DeviceId);
                    }
                    else
                    {
                        DeviceStatusText = Properties.Resources.ConnectedToATInterfaceAndUnLocked;
                    }

                    break;
                case DeviceMode.Bootloader:
                    DeviceStatusText = Properties.Resources.ConnectedToATInterfaceButBootloader;
                    break;
                // Any DeviceMode value not listed above shows a literal fallback text that is not
                // taken from the resources.
                default:
                    DeviceStatusText = "Unknown!";
                    break;
                }
            }
        }

        /// <summary>
        ///     Message defined for work complete.  It initializes forms to display.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs" /> instance containing the event data.</param>
        private async void OnUnlockWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Unlock worker complete");
            }

            // Marks the middleware as not ready while the completion runs. It becomes ready again
            // only at the end of the success path, so every early return below leaves it not
            // ready.
            MiddleWareProxy.IsReady = false;

            if (e.Error != null)
            {
                // Clears the device data from the last unlock, so a failed unlock displays no
                // stale values.
                DeviceId = 0;
                HwVersion = null;
                AppVersion = null;

                // A fatal unlock error requests shutdown without a message box, then falls through
                // to the common cleanup below.
                if (e.Error is UnlockFatalException)
                {
                    logger.Info("Going to Shutdown due to configuration was NOT completed!");
                    Application.Current.Shutdown();
                }
                else if (e.Error is UnlockException)
                {
                    // An UnlockException with an empty message is neither logged nor shown, so the
                    // user sees nothing for it.
                    if (!string.IsNullOrEmpty(e.Error.Message))
                    {
                        logger.Error("Unlock error occurred: '{0}'", e.Error.Message);
                        ATMessageBox.ShowError(this, e.Error.Message, MessageBoxButton.OK);
                    }
                }
                else if (e.Error is InterfaceNotActiveException)
                {
                    // The message is formatted with the worker's device ID, which is why
                    // _unlockWorker must still be set at this point.
                    ATMessageBox.ShowError(this,
                        string.Format(Properties.Resources.InterfaceNotActive,
                            _unlockWorker.DeviceId), MessageBoxButton.OK);
                    Application.Current.Shutdown();
                }
                else if (e.Error is InvalidClientIpServerError icis)
                {
                    logger.Fatal(icis, "Offline or blocked");
                    ATMessageBox.Show(this,
                        Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine +
                        Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
                    Application.Current.Shutdown();
                }
                else
                {
                    // Any other error type is only logged, and the application keeps running with
                    // the device data cleared.
                    logger.Error(e.Error, "Unlock error occurred");
                }

                // Progress is reset to the same value used at the end of both completion handlers.
                ProgressValue = -1;
                // Cleared on failure so a later unlock does not reuse this worker. It is cleared
                // only after the InterfaceNotActive message has read _unlockWorker.DeviceId.
                _unlockWorker = null;
                return;
            }

            // Device data is copied from the worker that just finished, and _unlockWorker stays
            // set until the end of this method.
            DeviceId = _unlockWorker.DeviceId;
            HwVersion = _unlockWorker.HardwareVersion;
            AppVersion = GetAppVersion(false);
            logger.Info("OnWorkComplete: deviceId is {0} and deviceMode {1}",
                MiddleWareProxy.DeviceId, MiddleWareProxy.DeviceMode);

            UpdateEcus();

            // Only the three German locales pass through unchanged. Any other UI language, such as
            // "fr-FR" or "en-US", falls back to DefaultUILanguage. The result feeds the help-desk
            // pages and the news request below.
            var formattedLocale = UILanguage;
            var ok = UILanguage.Equals("de-CH") ||
                        UILanguage.Equals("de-DE") ||
                        UILanguage.Equals("de-AT");

            if (!ok)
            {
                formattedLocale = DefaultUILanguage;
            }

            // Stays null when FinishAccountLinkAsync returns null or when the tolerated
            // ServerError case below is caught, and null skips the account-link dialog.
            string courtesyTicketUrl = null;

            try
            {
                courtesyTicketUrl = await _unlockWorker.FinishAccountLinkAsync();
            }
            catch (InvalidClientIpServerError icis)
            {
                logger.Fatal(icis, "Offline or blocked");
                // Handled the same way as the InvalidClientIpServerError result of the worker: the
                // user is told to restart, and the application shuts down.
                ATMessageBox.Show(this,
                    Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine +
                    Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
                Application.Current.Shutdown();
                return;
            }
            catch (TokenNotFoundException)
            {
                // The ticket page opens and the app shuts down when the dialog returns OK. The
                // flow stops here either way.
                if (ATMessageBox.Show(this,
                        string.Format(
                            "{0}{1}{2}{3}"
                            , Properties.Resources.DeviceAccountLinkIssue
                            , Environment.NewLine
                            , Properties.Resources.AppWillBeClosed
                            , Properties.Resources.RedirectToTicketSubmitPage
                        ),
                        Properties.Resources.DeviceActivatedButNotRegistered,
                        MessageBoxButton.OK)
                    == MessageBoxResult.OK)
                {
                    try
                    {
                        Process.Start(
                            string.Format(
                                "https://helpdesk.example/show_ticket_form.php?cl={0}"
                                , formattedLocale
                            )
                        );
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Process.Start(). ");
                    }
                    finally
                    {
                        MiddleWareProxy.IsReady = false; // block any other stuff from happening in the middleware before shutting down the app
                        MiddleWareProxy.Dispatcher.Invoke(() => Application.Current.Shutdown());
                    }
                }

                return;
            }
            catch (BadImageFormatException)
            {
                // A BadImageFormatException from the account link tells the user to perform a
                // Windows update, then shuts down.
                ATMessageBox.Show(this,
                    "" + Properties.Resources.UnexpectedException + Environment.NewLine + Properties.Resources.PerformWindowsUpdate,
                    Properties.Resources.FatalError);
                Application.Current.Shutdown();
                return;
            }
            catch (ServerError sex)
            {
                // This is the one tolerated server error. In bootloader mode a "vin_not_found"
                // reply only logs a warning, and the flow continues with courtesyTicketUrl still
                // null. Any other ServerError shuts down.
                if (MiddleWareProxy.DeviceMode == DeviceMode.Bootloader && sex.Message.Equals("vin_not_found"))
                {
                    logger.Warn("FinishAccountLinkAsync "
                        + "but device VIN was just "
                        + "disconnected >>>> " + sex.Message);
                }
                else
                {
                    logger.Error("Exception occurred in OnWorkComplete. "
                        + "Reason: Unknown server error "
                        + sex.Message);

                    ATMessageBox.Show(this,
                        "" + Properties.Resources.UnexpectedException,
                        Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch (Exception exception)
            {
                logger.Error(
                    string.Format("Exception occurred in OnWorkComplete. Reason: {0}", exception.Message));

                // Any other exception from the account link is treated as fatal and ends the
                // application.
                ATMessageBox.Show(this,
                    "" + Properties.Resources.UnexpectedException,
                    Properties.Resources.FatalError);
                Application.Current.Shutdown();
                return;
            }

            if (courtesyTicketUrl == null)
            {
                logger.Info("The update Courtesy Ticket wasn't created. ");
            }
            else
            {
                logger.Info("Courtesy Ticket for URL >>>> ");

                // Starts as false, so a dialog that could not be shown counts as declined, and
                // only an explicit true result opens the ticket page.
                bool? dialogResult = false;
                var linkToAccountWindow = new LinkToAccountWindow(MiddleWareProxy, this);
                if (linkToAccountWindow.TryShowDialog())
                {
                    dialogResult = linkToAccountWindow.DialogResult;
                }
                if (dialogResult == true)
                {
                    try
                    {
                        // The device ID, the courtesy ticket and the locale go into the query
                        // string. UrlEncode keeps characters such as & or ? in the ticket URL from
                        // splitting the query.
                        Process.Start(
                            string.Format("" +
                                "https://helpdesk.example/show_ticket_form.php?dv={0}&cu={1}&cl={2}"
                                , MiddleWareProxy.DeviceId
                                , HttpUtility.UrlEncode(courtesyTicketUrl)
                                , formattedLocale
                            )
                        );
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Process.Start(). ");
                    }
                    finally
                    {
                        MiddleWareProxy.IsReady = false; // block any other stuff from happening in the middleware before shutting down the app
                        MiddleWareProxy.Dispatcher.Invoke(() => Application.Current.Shutdown());
                    }
                }
            }

            // GUI customization, the ECU update and the news check run only when the device is in
            // Operation or ProgrammingWait. In other modes the method goes straight to the final
            // ready state.
            if (MiddleWareProxy.DeviceMode == DeviceMode.Operation
                || MiddleWareProxy.DeviceMode == DeviceMode.ProgrammingWait)
            {
                try
                {
                    await MiddleWareProxy.CustomizeGuiAsync();

                    var app = Application.Current as App;
                    // Window images are reloaded after customization, using the current dark-mode
                    // setting.
                    LoadWindowImages(app, IsDarkModeEnabled);

                    // Each message collected in LastCheckedSwFiles is shown in its own dialog. The
                    // list is then emptied, so the messages are not shown again on a later unlock.
                    foreach (var text in LastCheckedSwFiles)
                    {
                        ATMessageBox.Show(this, text, MessageBoxButton.OK);
                    }
                    LastCheckedSwFiles.Clear();
                }
                catch (GUICustomizationException gex)
                {
                    // Customization failures always shut down, and the two catches differ only in
                    // the dialog title.
                    logger.Error(gex, "GUICustomizationException in UnlockWorkerCompleted. Reason: ");

                    ATMessageBox.Show(this, Properties.Resources.ErrorWhileGUICustomization
                        + Environment.NewLine
                        + Environment.NewLine
                        + Properties.Resources.PleaseRestartApplication
                        , Properties.Resources.NetworkError);
                    Application.Current.Shutdown();
                    return;
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "Exception in UnlockWorkerCompleted. Reason: ");

                    ATMessageBox.Show(this, Properties.Resources.ErrorWhileGUICustomization
                        + Environment.NewLine
                        + Environment.NewLine
                        + Properties.Resources.PleaseRestartApplication
                        , Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                    return;
                }

                // The array length is the number of non-dummy tiles, but it is filled from the
                // first positions of the list, so it matches the non-dummy tiles only when they
                // come first. For example, tiles [A, B, dummy] give a length of 2 and the brand
                // IDs of A and B.
                var ids = new int[LatestPreparedVehicles.Count(tile => !tile.IsDummyTile)];
                for (var pos = 0; pos < ids.Length; pos++)
                {
                    var result = LatestPreparedVehicles[pos];
                    ids[pos] = result.VehicleModel.Brand.Id;
                }

                try
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Going to update the ECUList");
                    }

                    // The brand IDs of the recent vehicles are passed to the ECU list update, and
                    // with no non-dummy tiles an empty array is passed.
                    await MiddleWareProxy.UpdateEcuListAsync(true, ids, false);
                    // The recent vehicles are read back from the registry against the catalogue.
                    LatestPreparedVehicles.Clear2();
                    // Runs only when the ECU update succeeded. On any failure below, the tiles are
                    // left as they were.
                    SplashScreen.CreateVehicleTiles();
                }
                catch (ServerError sex)
                {
                    // ECU list failures end the application with a server, middleware or general
                    // message, depending on the exception type.
                    logger.Error(sex, "ServerError in UnlockWorkerCompleted. Unknown error from server. ");
                    ATMessageBox.Show(this, Properties.Resources.ServerIsNotReachable
                        + Environment.NewLine
                        + Environment.NewLine
                        + Properties.Resources.PleaseRestartApplication
                        , Properties.Resources.NetworkError);
                    Application.Current.Shutdown();
                }
                catch (MiddleWareException mex)
                {
                    logger.Error(mex, "MiddleWareException in UnlockWorkerCompleted. Reason: ");
                    ATMessageBox.Show(this, Properties.Resources.ErrorWhileUpdatingECUList
                        + Environment.NewLine
                        + Environment.NewLine
                        + Properties.Resources.PleaseRestartApplication
                        , Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "Exception in UnlockWorkerCompleted. Reason: ");
                    ATMessageBox.Show(this, Properties.Resources.ErrorWhileUpdatingECUList
                        + Environment.NewLine
                        + Environment.NewLine
                        + Properties.Resources.PleaseRestartApplication
                        , Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                }

                // The news check needs this key to exist. When it is missing, OpenSubKey returns
                // null and no news is fetched.
                using (var subKey = Registry.CurrentUser.OpenSubKey("Software\\EVTADOR\\Britetec"))
                {
                    if (subKey != null)
                    {
                        var updatesCheckFlag = 0;
                        try
                        {
                            // The cast throws when GetValue returns null for an absent value or
                            // when the value is not stored as a 32-bit integer, for example as a
                            // string. The catch then leaves the flag at 0.
                            updatesCheckFlag = (int)subKey.GetValue("DisableUpdatesCheck");
                        }
                        catch (Exception)
                        {
                            logger.Warn("Unable to read DisableUpdatesCheck. Disabling of auto updates will not work");
                        }

                        // News is fetched unless the stored value is exactly 1. A missing value
                        // or any other number fetches it.
                        if (updatesCheckFlag != 1)
                        {
                            var version = GetAppVersion(true);
                            List<News> newsList = null;

                            try
                            {
                                // News is requested for the app version and the chosen locale, and
                                // a null or empty list shows no dialog.
                                newsList = await _newsProxy.GetNews(version, formattedLocale);
                                if (newsList != null && newsList.Count > 0)
                                {
                                    var versionChangeLogs = new VersionChangeLogs(this, MiddleWareProxy, newsList);
                                    bool? dialogResult = false;
                                    if (versionChangeLogs.TryShowDialog())
                                    {
                                        dialogResult = versionChangeLogs.DialogResult;
                                    }
                                    // Confirming the change-log dialog stores 1, which the check
                                    // above reads on later runs to skip the news fetch.
                                    if (dialogResult == true)
                                    {
                                        try
                                        {
                                            // CreateSubKey opens the key or creates it, and
                                            // SetValue overwrites any earlier value.
                                            using (var regVersion = Registry.CurrentUser.CreateSubKey("Software\\EVTADOR\\Britetec"))
                                            {
                                                regVersion.SetValue("DisableUpdatesCheck", 1, RegistryValueKind.DWord);
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug("User disabled automatic update check for current version {0}", version);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            logger.Error(ex, "UpdateChecker: Saving registry error. ");
                                        }
                                    }
                                }
                            }
                            catch (System.Net.WebException webex)
                            {
                                // Network and other failures of the news check are only logged,
                                // and the unlock flow still completes.
                                logger.Error(webex, "Error while checking for updates. Restart the program to try again. " + version);
                            }
                            catch (Exception exception)
                            {
                                logger.Error(exception, "UpdateChecker: Error while checking for updates. Restart the program to try again. " + version);
                            }
                        }
                    }
                }
            }

            // Reached on the success path whether or not the mode block ran. From here on the
            // middleware accepts work again.
            MiddleWareProxy.IsReady = true;
            // Overwrites the mode-based text with the ID taken from _unlockWorker. When DeviceId is 0, it
            // therefore shows 0 rather than the unlocked text.
            DeviceStatusText = string.Format(Properties.Resources.ConnectedToATInterfaceWithID, DeviceId);
            // The operation panel gets the proxy only if it has been created.
            if (OperationPanel != null)
            {
                OperationPanel.MiddleWareProxy = MiddleWareProxy;
            }

            ProgressValue = -1;

            // Cleared last because _unlockWorker is still used by FinishAccountLinkAsync above. Clearing it
            // lets the next unlock start from a new worker.
            _unlockWorker = null;
        }

        /// <summary>
        ///     Handles completion of the device upgrade.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs" /> instance containing the event data.</param>
        private void OnUpgradeWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Upgrade worker complete");
            }

            // The middleware is re-enabled before the error check, so both a failed and a
            // successful upgrade leave it ready.
            MiddleWareProxy.IsReady = true;

            ProgressValue = -1;

            // Clearing _upgradeWorker lets later Disconnected events reach the GUI again. See
            // OnMiddleWareProxyPropertyChanged.
            _upgradeWorker = null;

            if (e.Error != null)
            {
                logger.Error(e.Error, "Device upgrade failed");

                // Command errors are checked first and show the message, the command and its code.
                // Interface and middleware errors show a localized label with the message. Any
                // other error type is only logged.
                if (e.Error is InterfaceCommandException ex)
                {
                    ATMessageBox.ShowFormatted(this, Properties.Resources.UpgradeError,
                        ex.Message, ex.Command, ex.Code);
                }
                else if (e.Error is InterfaceException)
                {
                    ATMessageBox.ShowFormatted(this, Properties.Resources.UpgradeError, Properties.Resources.InterfaceError,
                        e.Error.Message);
                }
                else if (e.Error is MiddleWareException)
                {
                    ATMessageBox.ShowFormatted(this, Properties.Resources.UpgradeError, Properties.Resources.MiddlewareError,
                        e.Error.Message);
                }

                return;
            }

            // The success message appears only when the worker finished without an error.
            ATMessageBox.ShowInformation(this, Properties.Resources.InterfaceUpdateSuccess, MessageBoxButton.OK);
        }

        /// <summary>
        ///     Updates the second title label with the status message.
        /// </summary>
        /// <param name="value">The value.</param>
        private void DeviceStatusTitleDisplay(string value)
        {
            // The dependency property is set on the UI thread through the Dispatcher from a pool
            // thread. The method returns at once, and the new value appears only after the
            // dispatcher has run the call.
            _ = Task.Run(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(DeviceStatusTextProperty, value);
                });
            });
        }

        private bool OnVinDecodeCompleted()
        {
            // The assignment clears the running flag, and its value makes the method always return
            // false.
            return IsVinDecodeRunning = false;
        }

        /// <summary>
        /// Handle in call to unblock Windows GUI from FW push
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnCancelBlockerButtonClickHandler(object sender, EventArgs e)
        {
            // Reset runs on a thread-pool thread, so the UI thread stays free while the middleware
            // resets.
            await Task.Run(MiddleWareProxy.Reset);
        }
    }
}
