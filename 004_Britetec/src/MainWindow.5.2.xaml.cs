/*
 * Finishes the main window's start-up and back-end connection steps when background workers
 * complete. When a connect worker completes, ConnectWorker_RunWorkerCompleted either clears the
 * device data and reacts to the error, or goes on asynchronously: it fetches camera info, may
 * offer account linking, customizes the GUI and updates the ECU list for Camp and Pro devices, and
 * may show news. MiddleWareProxy.IsReady is cleared at its start and set again only at the end of
 * a successful run, so UpdateEcuPanel refuses to work while that sequence is in progress. The
 * interface update worker has its own completion handler, which reports the result and releases
 * that worker.
 */
#pragma warning disable IDE1006

using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware.AutotunerInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Web;
using System.Windows;
using System.Windows.Media;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The assignment expression yields the value just assigned, so this both clears the flag
        /// and always returns false.
        /// </summary>
        private bool ResetVinDecodeRunning() => IsVinDecodeRunning = false;

        /// <summary>
        /// Two guards run in order: nothing is refreshed while the middleware is not ready, nor
        /// while cct differs from cfb; each case is reported through cbm and returns early.
        /// </summary>
        private void UpdateEcuPanel()
        {
            if (!MiddleWareProxy.IsReady)
            {
                if (cbm.IsInfoEnabled)
                {
                    cbm.Info(Constants.MW_NOT_READY);
                }

                return;
            }

            if (cct != cfb)
            {
                if (cbm.IsInfoEnabled)
                {
                    cbm.Info(Constants.MW_NOT_SPLASH_SCREEN);
                }

                return;
            }

            // Refreshes ccu first and then the ECU selection panel, passing null to its state
            // update.
            UpdateControl(ccu);

            EcuSelectionPanel.UpdateControlState(null);
        }

        //
        // Eventhandlers
        //

        private void ConnectToBackendWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (cbm.IsDebugEnabled)
            {
                cbm.Debug(Constants.MW_CONNECTTO_RWC);
            }

            // Readiness, the progress reset to -1.0 and the release of cdj happen before the error
            // check, so they apply whether the update succeeded or failed.
            MiddleWareProxy.IsReady = true;
            ProgressValue = -1.0;
            cdj = null;

            if (e.Error != null)
            {
                cbm.Error(e.Error, Constants.MW_CONNECTTO_COMMUNICTION_ERROR);

                // The type tests run in order and the first match wins, so
                // InterfaceCommandException is tested before the general InterfaceException and
                // keeps its command and code in the message. An error of any other type is only
                // passed to cbm.Error and shows no dialog.
                if (e.Error is InterfaceCommandException exception)
                {
                    ATMessageBox.DisplayFormatted(this, Constants.INTERFACE_UPDATE_ERROR, exception.Message, exception.Command, exception.Code);
                }
                else if (e.Error is InterfaceException)
                {
                    ATMessageBox.DisplayFormatted(this, Constants.INTERFACE_UPDATE_ERROR, Properties.Resources.InterfaceError, e.Error.Message);
                }
                else if (e.Error is MiddleWareException)
                {
                    ATMessageBox.DisplayFormatted(this, Constants.INTERFACE_UPDATE_ERROR, Properties.Resources.MiddlewareError, e.Error.Message);
                }
            }
            else
            {
                ATMessageBox.DisplayOk(this, Properties.Resources.InterfaceUpdateSuccess, MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Finishes the middle ware connection once the connect worker is done
        /// </summary>
        /// <param name="sender">Not used</param>
        /// <param name="e">The result of the connect worker</param>
        private async void ConnectWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (cbm.IsDebugEnabled)
            {
                cbm.Debug(Constants.MW_TRY_CONNECT);
            }

            // Readiness is cleared for the whole sequence below and is set again only at the end
            // of the success path, so early returns leave it false.
            MiddleWareProxy.IsReady = false;

            if (e.Error != null)
            {
                // On any failure the device identity is cleared, so no DeviceId, hardware version
                // or app version from a failed connection remains.
                DeviceId = 0;
                HwVersion = null;
                AppVersion = null;

                // Only UnlockFatalException, InterfaceNotActiveException and
                // InvalidClientIpServerError close the application. An UnlockException shows a
                // notice only when it has a message, and other errors only go to cbm.Error.
                if (e.Error is UnlockFatalException)
                {
                    cbm.Info(Constants.MW_UNLOCKFATALEXCEPTION);
                    Application.Current.Shutdown();
                }
                else if (e.Error is UnlockException)
                {
                    if (!string.IsNullOrEmpty(e.Error.Message))
                    {
                        cbm.Error(Constants.MW_UNLOCKEXCEPTION, e.Error.Message);
                        ATMessageBox.DisplayNotice(this, e.Error.Message, MessageBoxButton.OK);
                    }
                }
                else if (e.Error is InterfaceNotActiveException)
                {
                    ATMessageBox.DisplayNotice(this, string.Format(Properties.Resources.InterfaceNotActive, _connectWorker.DeviceId), MessageBoxButton.OK);
                    Application.Current.Shutdown();
                }
                else if (e.Error is InvalidClientIpServerError invalidClientIpServerError)
                {
                    cbm.Fatal(invalidClientIpServerError, Constants.MW_INVALIDCLIENTIPSERVERERROR);
                    ATMessageBox.Display(this, Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
                    Application.Current.Shutdown();
                }
                else
                {
                    cbm.Error(e.Error, Constants.MW_UNKNOWNERROR);
                }
            }
            else
            {
                DeviceId = _connectWorker.DeviceId;
                HwVersion = _connectWorker.HardwareVersion;
                AppVersion = GetAppVersion(false);

                cbm.Info(Constants.MW_MODEL_TWO_TYPES, MiddleWareProxy.DeviceId, MiddleWareProxy.DeviceMode);

                // Only sv-SE, ar-SA and ar are kept; any other language is replaced by
                // DefaultUILanguage. For example, de-DE becomes DefaultUILanguage before it goes
                // into the link and news requests below. The check reads UILanguage itself, not
                // uiLang.
                string uiLang = UILanguage;
                if (!UILanguage.Equals("sv-SE") && !UILanguage.Equals("ar-SA") && !UILanguage.Equals("ar"))
                {
                    uiLang = DefaultUILanguage;
                }

                // shareUri stays null when the passthrough case in the ServerError handler only
                // logs a warning, so the account-link dialog is then skipped.
                string shareUri = null;

                try
                {
                    shareUri = await _connectWorker.GetCameraInfoAsync();
                }
                catch (InvalidClientIpServerError exception)
                {
                    cbm.Fatal(exception, Constants.MW_INVALIDCLIENTIPSERVERERROR);
                    ATMessageBox.Display(this, Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
                    Application.Current.Shutdown();
                    return;
                }
                catch (TokenNotFoundException)
                {
                    // Format index 2 is the line break, so the message reads: link issue, break,
                    // closing notice, break, redirect text.
                    string message = string.Format(
                        "{0}{2}{1}{2}{3}",
                        Properties.Resources.DeviceAccountLinkIssue,
                        Properties.Resources.AppWillBeClosed,
                        Environment.NewLine,
                        Properties.Resources.RedirectToTicketSubmitPage
                    );
                    // Both branches end with readiness cleared and the application shut down; OK
                    // additionally opens the generated link page in the default browser.
                    if (ATMessageBox.DisplayDialog(this, message, Properties.Resources.DeviceActivatedButNotRegistered, MessageBoxButton.OK) == System.Windows.MessageBoxResult.OK)
                    {
                        try
                        {
                            Process.Start(string.Format(Contents.GeneratedLinkFormat, uiLang));
                        }
                        catch (Exception exception)
                        {
                            cbm.Error(exception, Constants.MW_CANT_START_DEFAULT_BROWSER);
                        }
                        finally
                        {
                            // In the finally block, shutdown runs even if the browser could not be
                            // started; it is sent through the proxy's Dispatcher.
                            MiddleWareProxy.IsReady = false;
                            MiddleWareProxy.Dispatcher.Invoke(() => { Application.Current.Shutdown(); });
                        }
                    }
                    else
                    {
                        MiddleWareProxy.IsReady = false;
                        Application.Current.Shutdown();
                    }

                    return;
                }
                catch (BadImageFormatException)
                {
                    ATMessageBox.Display(this, string.Format("{0}{1}{2}", Properties.Resources.UnexpectedException, Environment.NewLine, Properties.Resources.PerformWindowsUpdate), Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                    return;
                }
                catch (ServerError serverError)
                {
                    // In PassThru mode, a server that does not support the new command is not
                    // fatal: only a warning is written and start-up continues without a share URI.
                    // Any other server error ends the application.
                    if (MiddleWareProxy.DeviceMode == DeviceMode.PassThru && serverError.Message.Equals(Constants.SERVER_NOT_SUPPORTS_NEW_COMMAND))
                    {
                        cbm.Warn(Constants.MW_NESSESARY_MOCK_BACKEND_CALL_FAILED + serverError.Message);
                    }
                    else
                    {
                        cbm.Error(Constants.MW_NESSESARY_BACKEND_CALL_FAILED + serverError.Message);
                        ATMessageBox.Display(this, string.Format(Constants.MW_UNEXPECTED_EXCEPTION, Properties.Resources.UnexpectedException), Properties.Resources.FatalError);
                        Application.Current.Shutdown();
                        return;
                    }
                }
                catch (Exception exception)
                {
                    cbm.Error(string.Format(Constants.MW_NESSESARY_BACKEND_CALL_FAILED, exception.Message));
                    ATMessageBox.Display(this, string.Format(Constants.MW_UNEXPECTED_EXCEPTION, Properties.Resources.UnexpectedException), Properties.Resources.FatalError);
                    Application.Current.Shutdown();
                    return;
                }

                if (shareUri == null)
                {
                    cbm.Info(Constants.MW_REQUEST_URI_FAIL);
                }
                else
                {
                    cbm.Info(Constants.MW_URI_REQUESTED);

                    // These two checks can only create brushes that are never assigned.
                    if (!(TryFindResource("Color6") is Brush _))
                    {
                        new SolidColorBrush(Colors.LightGray);
                    }

                    if (!(TryFindResource("Color6") is Brush _))
                    {
                        new SolidColorBrush(Colors.Gray);
                    }


                    // The link is opened only when the dialog could be shown and its DialogResult
                    // is true; a null DialogResult counts as false.
                    bool yes = false;

                    LinkToAccountWindow window = new LinkToAccountWindow(this.MiddleWareProxy, this);
                    if (window.TryShowDialog())
                    {
                        yes = window.DialogResult.GetValueOrDefault();
                    }

                    if (yes)
                    {
                        try
                        {
                            // The share URI is URL-encoded because it is embedded in another link
                            // together with the device ID and the UI language.
                            Process.Start(string.Format(Contents.LinkFormat, MiddleWareProxy.DeviceId, HttpUtility.UrlEncode(shareUri), uiLang));
                        }
                        catch (Exception exception)
                        {
                            cbm.Error(exception, Constants.MW_CANT_START_DEFAULT_BROWSER);
                        }
                        finally
                        {
                            // As in the token handler, shutdown runs even if the browser fails to
                            // start. No return follows, so the code below still runs after Invoke.
                            MiddleWareProxy.IsReady = false;
                            MiddleWareProxy.Dispatcher.Invoke(() => { Application.Current.Shutdown(); });
                        }
                    }
                }

                // GUI customization, the ECU list update and the news check run only for Camp and
                // Pro devices; other modes go straight to the readiness step at the end.
                if (MiddleWareProxy.DeviceMode == DeviceMode.Camp || MiddleWareProxy.DeviceMode == DeviceMode.Pro)
                {
                    try
                    {
                        await MiddleWareProxy.CustomizeGuiAsync();

                        // Customization must finish before the main window is restyled and the
                        // collected about texts are shown.
                        CustomizeMainWindowIfPossible(Application.Current as App, IsDarkModeEnabled);

                        foreach (string message in AboutTextFromCustomizing)
                        {
                            ATMessageBox.DisplayDialog(this, message, MessageBoxButton.OK);
                        }

                        // The texts are cleared once shown, so a later pass does not display them
                        // again.
                        AboutTextFromCustomizing.Clear();
                    }
                    catch (GUICustomizationException exception)
                    {
                        cbm.Error(exception, Constants.MW_CUSTOMIZEGUIERROR);
                        ATMessageBox.Display(this, Properties.Resources.ErrorWhileGUICustomization + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
                        Application.Current.Shutdown();
                        return;
                    }
                    catch (Exception exception)
                    {
                        cbm.Error(exception, Constants.MW_CUSTOMIZEGUIERROR);
                        ATMessageBox.Display(this, Properties.Resources.ErrorWhileGUICustomization + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.FatalError);
                        Application.Current.Shutdown();
                        return;
                    }

                    // One brand ID is taken per tracked vehicle, in list order.
                    // LatestPreparedVehicles must hold at least userTrackedPhysicalEcus entries,
                    // or the index lookup fails. A count of 0 gives an empty array.
                    int[] userOwnedManufacturerIds = new int[userTrackedPhysicalEcus];

                    for (int i = 0; i < userTrackedPhysicalEcus; i++)
                    {
                        ATVehicleTile a = LatestPreparedVehicles[i];
                        userOwnedManufacturerIds[i] = a.VehicleModel.Brand.Id;
                    }

                    try
                    {
                        if (cbm.IsDebugEnabled)
                        {
                            cbm.Debug(Constants.MW_ALLOW_ALL_ONLINE_A);
                        }

                        // Customization errors above call Shutdown and return, so this
                        // update is not attempted after them.
                        await MiddleWareProxy.UpdateEcuListAsync(true, userOwnedManufacturerIds, false);
                    }
                    catch (Hardware.Exceptions.ServerError serverError)
                    {
                        // Each ECU list failure shows a dialog and calls Shutdown, but none of
                        // these handlers returns, so the registry and news steps below are still
                        // reached.
                        cbm.Error(serverError, Constants.MW_UPDATEECULISTERROR);
                        ATMessageBox.Display(this, Properties.Resources.ServerIsNotReachable + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.NetworkError);
                        Application.Current.Shutdown();
                    }
                    catch (MiddleWareException middleWareException)
                    {
                        cbm.Error(middleWareException, Constants.MW_UPDATEECULISTERROR);
                        ATMessageBox.Display(this, Properties.Resources.ErrorWhileUpdatingECUList + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.FatalError);
                        Application.Current.Shutdown();
                    }
                    catch (Exception exception)
                    {
                        cbm.Error(exception, Constants.MW_UPDATEECULISTERROR);
                        ATMessageBox.Display(this, Properties.Resources.ErrorWhileUpdatingECUList + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication, Properties.Resources.FatalError);
                        Application.Current.Shutdown();
                    }

                    // When the app's registry key does not exist under the current user, the news
                    // step is skipped entirely.
                    using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(Contents.AppRegistry))
                    {
                        if (subkey != null)
                        {
                            int beta = 0;

                            try
                            {
                                // The unboxing cast throws when the value is missing or is not a
                                // DWord. beta then stays 0 and news is requested. News is
                                // fetched unless the stored value is exactly 1.
                                beta = (int)subkey.GetValue(Contents.DisableNewsRegistryValueName);
                            }
                            catch (Exception)
                            {
                                cbm.Warn(@"User has not disabled news");
                            }

                            if (beta != 1)
                            {
                                // The value returned by GetAppVersion(true) is used as the news
                                // location, both for the request and in the log messages.
                                string newsURL = GetAppVersion(true);
                                List<News> news = null;

                                try
                                {
                                    news = await _newsController.GetNewsAsync(newsURL, uiLang);

                                    // The change log window opens only for a non-empty result;
                                    // null or an empty list shows nothing.
                                    if (news != null && news.Count > 0)
                                    {

                                        VersionChangeLogs window1 = new VersionChangeLogs(this, this.MiddleWareProxy, news);

                                        bool dontAskAgain = false;
                                        if (window1.TryShowDialog())
                                        {
                                            dontAskAgain = window1.DialogResult.GetValueOrDefault();
                                        }

                                        // A true DialogResult stores DWord 1, so the beta check
                                        // above skips news on later starts. CreateSubKey opens the
                                        // key, or creates it if needed.
                                        if (dontAskAgain)
                                        {
                                            try
                                            {
                                                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Contents.AppRegistry))
                                                {
                                                    key.SetValue(Contents.DisableNewsRegistryValueName, 1, RegistryValueKind.DWord);
                                                    if (cbm.IsDebugEnabled)
                                                    {
                                                        cbm.Debug($"News is disabled by user preferences at location: {newsURL}");
                                                    }
                                                }
                                            }
                                            catch (Exception exception)
                                            {
                                                cbm.Error(exception, @"Failed to set user preferences for disabling news");
                                            }
                                        }
                                    }
                                }
                                catch (WebException webEx)
                                {
                                    cbm.Error(webEx, "Failed to request news from: " + newsURL);
                                }
                                catch (Exception ex)
                                {
                                    cbm.Error(ex, "An exception occurred during the news request at: " + newsURL);
                                }
                            }
                        }
                    }
                }

                // Readiness and the status text with the device ID are set only here, at the end
                // of a successful connection; any early return above skips them.
                MiddleWareProxy.IsReady = true;
                DeviceStatusText = string.Format(Properties.Resources.ConnectedToATInterfaceWithID, DeviceId);

                // The proxy is handed on only when the operation panel exists at this point.
                if (OperationPanel != null)
                {
                    OperationPanel.MiddleWareProxy = MiddleWareProxy;
                }
            }

            // Runs after both the error and the success path, but not after the early returns,
            // which leave the progress value and the worker reference unchanged.
            ProgressValue = -1.0;
            _connectWorker = null;
        }

        /// <summary>
        /// An async void handler: an exception from InitializeAsync is raised on the UI
        /// synchronization context rather than returned to the caller.
        /// </summary>
        private async void MainWindow_Load(object sender, EventArgs e)
        {
            await InitializeAsync();
        }
    }
}
#pragma warning restore IDE1006
