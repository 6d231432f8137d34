/*
 * Event handlers for the main window. Operator mode is toggled by a key chord and changes which
 * controls show and the brush colours. Menu actions pick a script file, compile it, and start an
 * operation on OperationPanel with a fixed set of flags; chu re-runs the last worker. Back and
 * home navigation choose the next page from the type of the current page held in cen. Animation,
 * sound and news state are saved under one HKEY_CURRENT_USER subkey, old log files are pruned, and
 * screenshots and CAN logs are written to the desktop.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using Google.Protobuf;
using MaterialDesignThemes.Wpf;
using MaterialDesignThemes.Wpf.Transitions;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using NLog.Layouts;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Britetec
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        #region core

        /// <summary>
        /// Toggles operator mode only while Ctrl, Shift and Alt are all held and no operation is
        /// identifying, reading, writing or cancelling.
        /// </summary>
        private void chi(object sender, RoutedEventArgs e)
        {
            // Each test masks a single flag, so extra modifiers such as the Windows key do not
            // block the chord.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                   && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                   && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug(f.pe(844298885));
                }
                // A null OperationPanel counts as idle, so the mode can also be switched before
                // any operation page exists.
                if (OperationPanel == null || (!OperationPanel.Identifying && !OperationPanel.Reading && !OperationPanel.Writing && !OperationPanel.Cancelling))
                {
                    // The flag is flipped before cgq runs, so cgq always receives the new state.
                    IsOperatorMode = !IsOperatorMode;
                    cgq(IsOperatorMode);
                }
            }
        }

        /// <summary>
        /// Applies a mode change. It sends telemetry, swaps the style of cfv, and sets the
        /// visibility of cfl, cfq, cfr, cfo and cfm. It also replaces an application-wide brush
        /// resource.
        /// </summary>
        private void cgq(bool isOperaterMode)
        {
            // The suffix is picked from the same pair of strings that cht uses for its log line,
            // depending on the mode.
            MiddleWareProxy.SendTelemetry(string.Concat(f.pe(844298979), (!isOperaterMode) ? f.pe(844273072) : f.pe(844273057)), null, true);

            if (isOperaterMode)
            {
                cfv.Style = TryFindResource(f.pe(844298974)) as Style;
                cfl.Visibility = Visibility.Visible;
                cfq.Visibility = Visibility.Visible;
                cfr.Visibility = Visibility.Visible;
                cfo.Visibility = Visibility.Collapsed;
                cfm.Visibility = Visibility.Visible;
                // Setting the entry in Application.Current.Resources swaps the brush for every
                // element bound to it with DynamicResource, in every window.
                Application.Current.Resources[f.pe(844299058)] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(f.pe(844299030)));
            }
            else
            {
                cfv.Style = TryFindResource(f.pe(844299012)) as Style;
                cfl.Visibility = Visibility.Collapsed;
                cfq.Visibility = Visibility.Collapsed;
                cfr.Visibility = Visibility.Collapsed;
                cfo.Visibility = Visibility.Visible;
                cfm.Visibility = Visibility.Collapsed;
                // Outside operator mode the colour also depends on dark mode. Operator mode uses a
                // single colour for both themes.
                if (IsDarkModeEnabled)
                {
                    Application.Current.Resources[f.pe(844299058)] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(f.pe(844299132)));
                }
                else
                {
                    Application.Current.Resources[f.pe(844299058)] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(f.pe(844299106)));
                }
                // Leaving operator mode resets a logging layout variable. ReconfigExistingLoggers
                // makes loggers that already exist pick up the new value, not only loggers created
                // later.
                LogManager.Configuration.Variables[f.pe(844299088)] = f.pe(844299074);
                LogManager.ReconfigExistingLoggers();
            }
        }

        public string etd(bool emailSupport)
        {
            string version = string.Format(f.pe(844264816), new object[]
            {
                Assembly.GetEntryAssembly().GetName().Version.Major,
                Assembly.GetEntryAssembly().GetName().Version.Minor,
                Assembly.GetEntryAssembly().GetName().Version.Build
            });
            // With emailSupport the bare version is returned early, so the staging suffix and the
            // log line are skipped.
            if (emailSupport)
            {
                return version;
            }
            if ((Application.Current as App).Staging)
            {
                version += f.pe(844299191);
            }
            cdg.Info(string.Format(f.pe(844299172), version, f.pe(844299163)));
            return version;
        }

        /// <summary>
        /// Opens the news panel. It collapses cgj, zeroes cef's interval (or logs when cef is
        /// null), clears the unread count and stores the newest news id as already seen.
        /// </summary>
        private void chj(object sender, RoutedEventArgs e)
        {
            cgj.IsExpanded = false;
            if (cef == null)
            {
                cdg.Error(f.pe(844299144));
            }
            else
            {
                cef.Interval = TimeSpan.FromSeconds(0.0);
            }
            UnreadNews = 0;
            OnNewsPanel = true;
            // LatestNews[0] is taken as the newest entry. An empty list would throw inside the try
            // and would only be logged.
            if (LatestNews != null)
            {
                try
                {
                    // CreateSubKey opens the key or creates it if absent, and the using block
                    // closes the handle after the write.
                    using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(f.pe(844246069)))
                    {
                        subKey.SetValue(f.pe(844275502), LatestNews[0].Id);
                        if (cdg.IsDebugEnabled)
                        {
                            cdg.Debug(string.Format(f.pe(844299244), LatestNews[0].Id));
                        }
                    }
                }
                catch (Exception exception)
                {
                    cdg.Error(exception, f.pe(844297277));
                }
            }
            // cgp is called last, after the read state and the registry value are updated.
            cgp(ces);
        }

        /// <summary>
        /// Only when needAutoRefresh is true does it log and call cgs(); with false nothing
        /// happens.
        /// </summary>
        private void cgp(bool needAutoRefresh, ATEcuList ecu_list)
        {
            if (needAutoRefresh)
            {
                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug(f.pe(844253223));
                }
                cgs();
            }
        }

        /// <summary>
        /// Lets the user pick a script and returns its compiled bytes. It returns null, with
        /// FILE_NAME null, when no operation panel exists or the dialog is cancelled.
        /// </summary>
        public byte[] cgp(out string FILE_NAME)
        {
            FILE_NAME = null;
            if (OperationPanel == null)
            {
                ATMessageBox.ecq(this, f.pe(844297331), MessageBoxButton.OK);
                return null;
            }
            // This call runs before the dialog opens, so it still happens when the user then
            // cancels.
            cgp(OperationPanel);
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = f.pe(844297309),
                Filter = f.pe(844297394),
                CheckFileExists = true
            };
            // ShowDialog returns bool?, so comparing with true treats both false and null as
            // cancel.
            if (openFileDialog.ShowDialog(Application.Current.MainWindow) != true)
            {
                return null;
            }
            FILE_NAME = openFileDialog.FileName;
            return esd(FILE_NAME);
        }

        /// <summary>
        /// Reads the script as UTF-8 and compiles it with the App's ScriptDevelopmentCompiler. Each
        /// handled failure logs, shows a message box and returns null.
        /// </summary>
        public byte[] esd(string FILE_NAME)
        {
            byte[] proceedConvertedBytes;
            try
            {
                string scriptCode = File.ReadAllText(FILE_NAME, Encoding.UTF8);
                proceedConvertedBytes = ((Application.Current as App).ScriptDevelopmentCompiler.eve(scriptCode));
            }
            catch (UnauthorizedAccessException e)
            {
                cdg.Error(e, f.pe(844267971), new object[]
                {
                    FILE_NAME
                });
                ATMessageBox.ecq(this, Britetec.Properties.Resources.CannotOpenFilePermission, MessageBoxButton.OK);
                proceedConvertedBytes = null;
            }
            catch (IOException e2)
            {
                cdg.Error(e2, f.pe(844268052), new object[]
                {
                    FILE_NAME
                });
                ATMessageBox.ecq(this, Britetec.Properties.Resources.CannotOpenFileIo, MessageBoxButton.OK);
                proceedConvertedBytes = null;
            }
            catch (LuaCompilerException e3)
            {
                cdg.Error(e3, f.pe(844297362), new object[]
                {
                    FILE_NAME, e3.Message
                });
                string message = string.Format(f.pe(844297466), e3.Message);
                ATMessageBox.ecq(this, message, MessageBoxButton.OK);
                proceedConvertedBytes = null;
            }
            return proceedConvertedBytes;
        }

        /// <summary>
        /// Going by the names chu uses for the same call, the booleans are proceedCarTypeDetection,
        /// allowGuidedFlash, read and loader. This action sets all four to false.
        /// </summary>
        private void chk(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            // A non-null result from cgp means OperationPanel existed when the dialog opened. The
            // ?. still guards against it being cleared in the meantime.
            OperationPanel?.cxl(f.pe(844297422), scriptFilePath, convertedBytes, false, false, false, false);
        }

        /// <summary>
        /// Same operation name as chk, but run with the loader flag set.
        /// </summary>
        private void chl(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            OperationPanel?.cxl(f.pe(844297422), scriptFilePath, convertedBytes, false, false, false, true);
        }

        /// <summary>
        /// This operation runs with allowGuidedFlash set and no car type detection.
        /// </summary>
        private void chm(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            OperationPanel?.cxl(f.pe(844239535), scriptFilePath, convertedBytes, false, true, false, false);
        }

        /// <summary>
        /// Same as chm, with the loader flag set.
        /// </summary>
        private void chn(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            OperationPanel?.cxl(f.pe(844239535), scriptFilePath, convertedBytes, false, true, false, true);
        }

        /// <summary>
        /// This operation runs with car type detection only.
        /// </summary>
        private void cho(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            OperationPanel?.cxl(f.pe(844297535), scriptFilePath, convertedBytes, true, false, false, false);
        }

        /// <summary>
        /// Same as cho, with the loader flag set.
        /// </summary>
        private void chp(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            OperationPanel?.cxl(f.pe(844297535), scriptFilePath, convertedBytes, true, false, false, true);
        }

        /// <summary>
        /// The only action that sets read to true, along with both detection and guided flash. chu
        /// restores this exact mapping for its name.
        /// </summary>
        private void chq(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            OperationPanel?.cxl(f.pe(844297507), scriptFilePath, convertedBytes, true, true, true, false);
        }

        /// <summary>
        /// Sets detection and guided flash, but not read and not the loader.
        /// </summary>
        private void chr(object sender, RoutedEventArgs e)
        {
            string scriptFilePath;
            byte[] convertedBytes = cgp(out scriptFilePath);
            if (convertedBytes == null)
            {
                return;
            }
            OperationPanel?.cxl(f.pe(844297500), scriptFilePath, convertedBytes, true, true, false, false);
        }

        /// <summary>
        /// Calls the parameterless cxl overload, which takes no script bytes.
        /// </summary>
        private void chs(object sender, RoutedEventArgs e)
        {
            if (OperationPanel != null)
            {
                OperationPanel.cxl();
            }
        }

        /// <summary>
        /// Shows cfy only in demo mode and logs which mode is active.
        /// </summary>
        private void cht(object sender, RoutedEventArgs e)
        {
            bool connectToDemoServer = (Application.Current as App).IsDemoMode;
            cdg.Info(f.pe(844297485) + ((!connectToDemoServer) ? f.pe(844273072) : f.pe(844273057)));
            cfy.Visibility = (connectToDemoServer ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Re-runs the operation held in OperationPanel.RedoOperationWorker. Script workers are
        /// recompiled and restarted through cxl; other workers are run again with
        /// OperationPanel.MData.
        /// </summary>
        private void chu(object sender, RoutedEventArgs e)
        {
            if (OperationPanel == null)
            {
                ATMessageBox.ecq(this, f.pe(844297331), MessageBoxButton.OK);
                return;
            }
            if (OperationPanel.RedoOperationWorker != null)
            {
                // The redo control cfq is disabled while the redo is being set up. It is turned
                // back on here only when recompiling fails.
                cfq.IsEnabled = false;

                if (OperationPanel.RedoOperationWorker is GenericScriptWorker)
                {
                    cdg.Debug(f.pe(844297596));
                    GenericScriptWorker operationWorker = OperationPanel.RedoOperationWorker as GenericScriptWorker;
                    // The script is read again from its saved path, so edits made to the file
                    // since the last run are compiled in.
                    byte[] convertedBytes = esd(operationWorker.ScriptFilePath);
                    if (convertedBytes == null || convertedBytes.Length == 0)
                    {
                        cfq.IsEnabled = true;
                        return;
                    }
                    // For the one operation name excluded here the branch ends without starting
                    // anything.
                    if (!operationWorker.OperationName.Equals(f.pe(844297541)))
                    {
                        bool proceedCarTypeDetection;
                        bool allowGuidedFlash;
                        bool read = false;
                        string operationName = operationWorker.OperationName;
                        // Maps each operation name back to the flags the menu handlers passed for
                        // it. read is true only for the name chq uses, and the loader flag comes
                        // from the worker.
                        if (operationName == f.pe(844297422))
                        {
                            proceedCarTypeDetection = false;
                            allowGuidedFlash = false;
                        }
                        else if (operationName == f.pe(844239535))
                        {
                            proceedCarTypeDetection = false;
                            allowGuidedFlash = true;
                        }
                        else if (operationName == f.pe(844297535))
                        {
                            proceedCarTypeDetection = true;
                            allowGuidedFlash = false;
                        }
                        else if (operationName == f.pe(844297507))
                        {
                            proceedCarTypeDetection = true;
                            allowGuidedFlash = true;
                            read = true;
                        }
                        else if (operationName == f.pe(844297500))
                        {
                            proceedCarTypeDetection = true;
                            allowGuidedFlash = true;
                        }
                        else
                        {
                            // An unknown name throws, and nothing in this method catches it.
                            throw new Exception(f.pe(844297550));
                        }

                        OperationPanel.cxl(operationWorker.OperationName, operationWorker.ScriptFilePath, convertedBytes, proceedCarTypeDetection, allowGuidedFlash, read, operationWorker.WithLoader);
                        return;
                    }
                }
                else
                {
                    // Any worker that is not a script worker lands here. When it is a write worker
                    // with a file path, the file is opened and fully hashed first, so a missing or
                    // unreadable file stops the redo with a message.
                    AbstractWriteOperationWorker factoryCfgFlashWorker = OperationPanel.RedoOperationWorker as AbstractWriteOperationWorker;
                    if (factoryCfgFlashWorker != null && factoryCfgFlashWorker.FilePath != null)
                    {
                        try
                        {
                            using (FileStream inputStream = File.OpenRead(factoryCfgFlashWorker.FilePath))
                            {
                                // The hash value is not kept; reading the whole stream is what
                                // checks that the file can be read.
                                SHA256.Create().ComputeHash(inputStream);
                            }
                        }
                        catch (FileNotFoundException ex)
                        {
                            cdg.Error(f.pe(844297642) + factoryCfgFlashWorker.FilePath + f.pe(844277095) + ex.Message);
                            ATMessageBox.ecr(Dispatcher, string.Format(f.pe(844238701), Britetec.Properties.Resources.FileCouldNotBeOpened, factoryCfgFlashWorker.FilePath), MessageBoxButton.OK);
                            return;
                        }
                        catch (Exception ex)
                        {
                            cdg.Error(f.pe(844297642) + factoryCfgFlashWorker.FilePath + f.pe(844277095) + ex.Message);
                            ATMessageBox.ecr(Dispatcher, Britetec.Properties.Resources.Error, MessageBoxButton.OK);
                            return;
                        }
                    }
                    // The proxy is marked not ready and cancellation is enabled before cxn runs
                    // and the worker is started with the saved MData.
                    MiddleWareProxy.IsReady = false;
                    OperationPanel.Cancellable = true;
                    OperationPanel.RedoOperationWorker.WorkerSupportsCancellation = true;
                    OperationPanel.cxn();
                    OperationPanel.RedoOperationWorker.RunWorkerAsync(OperationPanel.MData);
                }
            }
        }

        /// <summary>
        /// Downloads the device logs and writes them to a fixed file name on the desktop.
        /// File.WriteAllBytes overwrites an existing file, and any failure is only logged.
        /// </summary>
        private void chv(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] CanLogs = MiddleWareProxy.Interface.DownloadLogs();
                File.WriteAllBytes(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), f.pe(844297613)), CanLogs);
            }
            catch (Exception ex)
            {
                cdg.Error(ex, f.pe(844297727));
            }
        }

        /// <summary>
        /// Passes LogPanel to cgp.
        /// </summary>
        private void chw(object sender, RoutedEventArgs e)
        {
            cgp(LogPanel);
        }

        /// <summary>
        /// Like the script actions, but afterwards LogPanel is passed to cgp. Unlike them, every
        /// exception is caught and logged.
        /// </summary>
        private void chx(object sender, RoutedEventArgs e)
        {
            try
            {
                string scriptFilePath;
                byte[] convertedBytes = cgp(out scriptFilePath);
                if (convertedBytes == null)
                {
                    return;
                }
                OperationPanel?.cxl(f.pe(844297688), scriptFilePath, convertedBytes, false, false, false, false);
                cgp(LogPanel);
            }
            catch (Exception exception)
            {
                cdg.Error(exception);
            }
        }
        #endregion

        #region not events driven

        /// <summary>
        /// Sets the current and alternative theme icons; each is always the opposite of the other.
        /// </summary>
        private void cgr(bool useDayMode)
        {
            if (useDayMode)
            {
                ThemeBaseIcon = PackIconKind.WeatherSunny;
                ThemeAlternativeIcon = PackIconKind.WeatherNight;
                return;
            }
            ThemeBaseIcon = PackIconKind.WeatherNight;
            ThemeAlternativeIcon = PackIconKind.WeatherSunny;
        }

        /// <summary>
        /// Saves the mute flag as the text of bool.ToString ("True" or "False"). It then applies
        /// the flag to both shared sound players so the change takes effect at once.
        /// </summary>
        private void chz()
        {
            using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(f.pe(844246069)))
            {
                subKey.SetValue(f.pe(844271730), IsSoundMuted.ToString(), RegistryValueKind.String);
            }
            Britetec.OperationPanel.SuccessSoundPlayer.IsMuted = IsSoundMuted;
            Britetec.OperationPanel.FailureSoundPlayer.IsMuted = IsSoundMuted;
        }

        /// <summary>
        /// When isEnabled is true this applies cdz and removes the wipe transitions, the same state
        /// cig sets when animations are disabled. When false it applies cea, ceb, cec and ced.
        /// </summary>
        private void cgs(bool isEnabled)
        {
            if (isEnabled)
            {
                EnableAnimationsIcon = PackIconKind.RunFast;
                DisableAnimationsIcon = PackIconKind.Run;
                TransitionOpeningEffect = cdz;
                TransitionFadeEffect = cdz;
                // The null checks allow this to run before cer or ceo exist; those pages then keep
                // the effects they were built with.
                if (cer != null)
                {
                    cer.TransitionFadeEffect = cdz;
                }
                if (ceo != null)
                {
                    ceo.ForwardWipeTransition = null;
                    ceo.BackwardWipeTransition = null;
                }
                return;
            }
            EnableAnimationsIcon = PackIconKind.Run;
            DisableAnimationsIcon = PackIconKind.RunFast;
            TransitionOpeningEffect = cea;
            TransitionFadeEffect = ceb;
            if (cer != null)
            {
                cer.TransitionFadeEffect = ceb;
            }
            if (ceo != null)
            {
                ceo.ForwardWipeTransition = cec;
                ceo.BackwardWipeTransition = ced;
            }
        }

        /// <summary>
        /// Takes the clicked menu item's Tag as the new value of the logging variable. Only the two
        /// accepted strings pass; anything else, including a null or non-string Tag, is logged as
        /// an error.
        /// </summary>
        private void cia(object sender, RoutedEventArgs e)
        {
            object tag = (sender as MenuItem).Tag;
            if (!(tag is string) || (!tag.Equals(f.pe(844297673)) && !tag.Equals(f.pe(844299074))))
            {
                cdg.Error(f.pe(844297789));
                return;
            }
            LogManager.Configuration.Variables[f.pe(844299088)] = (tag as string);
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Deletes files in cdl whose creation time is older than cdj days. With cdj = 7, a file
        /// created eight days ago is deleted and one created six days ago is kept.
        /// </summary>
        private void cib()
        {
            if (!Directory.Exists(cdl))
            {
                cdg.Warn(f.pe(844297982));
                return;
            }
            // One try wraps the whole loop, so the first failed delete stops the pass. Later files
            // stay until the next run, and the error is logged and sent as telemetry.
            try
            {
                cdg.Info(string.Format(f.pe(844297743), cdj));
                foreach (string logFilePath in Directory.GetFiles(cdl))
                {
                    FileInfo logFile = new FileInfo(logFilePath);
                    if (logFile.CreationTime < DateTime.Now.AddDays(-cdj))
                    {
                        logFile.Delete();
                        if (cdg.IsDebugEnabled)
                        {
                            cdg.Debug(string.Format(f.pe(844297810), logFile.FullName));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                cdg.Error(exception, f.pe(844297802));
                MiddleWareProxy.SendTelemetry(f.pe(844297873) + exception.Message, null, true);
            }
        }

        /// <summary>
        /// Wraps cid in a callback and raises cdo with it; with no subscribers cid never runs.
        /// </summary>
        public void cic(object sender, RoutedEventArgs e)
        {
            BackClickCallBackHandler callBack = new BackClickCallBackHandler(cid);
            cdo?.Invoke(callBack);
        }

        /// <summary>
        /// Handles back navigation. It first stores the current page in cem, then picks the next
        /// page from the type of cen.
        /// </summary>
        private void cid()
        {
            if (cdg.IsDebugEnabled)
            {
                cdg.Debug(f.pe(844297924));
            }
            cem = cen;
            // From ECU selection it calls cgy when offline or sends telemetry when online, then
            // moves to cgn.
            if (cen is EcuSelection)
            {
                if (IsOfflineMode)
                {
                    cgy();
                }
                else
                {
                    string telemetryData = JsonConvert.SerializeObject(new ak<string, string, string>(f.pe(844298028), string.Empty, f.pe(844251384)));
                    MiddleWareProxy.SendTelemetryAsync(null, f.pe(844251374), telemetryData, null, null, true);
                }
                cen = cgn;
                cgp(cgn);
            }
            else if (cen is Britetec.OperationPanel)
            {
                // From the operation panel it goes back only while the proxy is ready. Otherwise
                // cen stays unchanged, although cem has already been updated.
                if (MiddleWareProxy.IsReady)
                {
                    // Sets the selection usage and checks four check boxes on ceo before showing
                    // it; the LogPanel and DTCPanel branch repeats the same steps.
                    ceo.SelectionUsage = f.pe(844298028);
                    ceo.bey.IsChecked = true;
                    ceo.bez.IsChecked = true;
                    ceo.bfa.IsChecked = true;
                    ceo.bfb.IsChecked = true;
                    cen = ceo;
                    cgp(ceo);
                }
            }
            else if (cen is NewsList || cen is SettingsPanel)
            {
                // News and settings go back to ceo when offline and to cgn when online.
                if (IsOfflineMode)
                {
                    cen = ceo;
                    cgp(ceo);
                }
                else
                {
                    cen = cgn;
                    cgp(cgn);
                }
            }
            else if (cen is Britetec.LogPanel || cen is DTCPanel)
            {
                ceo.SelectionUsage = f.pe(844298028);
                ceo.bey.IsChecked = true;
                ceo.bez.IsChecked = true;
                ceo.bfa.IsChecked = true;
                ceo.bfb.IsChecked = true;
                cen = ceo;
                cgp(ceo);
            }
            else if (cen is SlaveFilesPanel || cen is QuickSearchResults)
            {
                cen = cgn;
                cgp(cgn);
            }
            else if (cen is SplashScreen)
            {
                cdg.Error(f.pe(844298003));
                MiddleWareProxy.SendTelemetry(f.pe(844298003), null, true);
            }
        }

        /// <summary>
        /// Drags the window only for the left button. Window.DragMove throws if the left button is
        /// not pressed.
        /// </summary>
        private void cgp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Returns to cgn. It collapses cgj, sends telemetry when leaving ceo while online, calls
        /// cgy when offline and calls cfs.dqp before passing cgn to cgp.
        /// </summary>
        private void cie(object sender, RoutedEventArgs e)
        {
            cgj.IsExpanded = false;
            if (esf() == ceo && !IsOfflineMode)
            {
                string telemetryData = JsonConvert.SerializeObject(new ak<string, string, string>(f.pe(844298028), string.Empty, f.pe(844251384)));
                MiddleWareProxy.SendTelemetryAsync(null, f.pe(844251374), telemetryData, null, null, true);
            }
            if (IsOfflineMode)
            {
                cgy();
            }
            cfs.dqp();
            cgp(cgn);
        }

        /// <summary>
        /// Closes the cgj expander when a click lands outside it. It walks up the parents from the
        /// clicked element and stops early if cgj is found.
        /// </summary>
        private void cgq(object sender, MouseButtonEventArgs e)
        {
            if (cgj == null || !cgj.IsExpanded)
            {
                return;
            }
            DependencyObject element = e.OriginalSource as DependencyObject;
            while (element != null)
            {
                if (element == cgj)
                {
                    return;
                }
                // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Other elements, such
                // as text runs, are walked through the logical tree instead.
                element = (element is Visual || element is Visual3D) ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            cgj.IsExpanded = false;
        }

        /// <summary>
        /// Toggles animations, applies the matching transition effects and saves the setting.
        /// </summary>
        internal void cig()
        {
            AreAnimationsDisabled = !AreAnimationsDisabled;
            if (AreAnimationsDisabled)
            {
                TransitionOpeningEffect = cdz;
                TransitionFadeEffect = cdz;
                if (cer != null)
                {
                    cer.TransitionFadeEffect = cdz;
                }
                if (ceo != null)
                {
                    ceo.ForwardWipeTransition = null;
                    ceo.BackwardWipeTransition = null;
                }
            }
            else
            {
                TransitionOpeningEffect = cea;
                TransitionFadeEffect = ceb;
                if (cer != null)
                {
                    cer.TransitionFadeEffect = ceb;
                }
                if (ceo != null)
                {
                    ceo.ForwardWipeTransition = cec;
                    ceo.BackwardWipeTransition = ced;
                }
            }
            using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(f.pe(844246069)))
            {
                // The registry stores whether animations are enabled, the inverse of
                // AreAnimationsDisabled, so "True" means animations are on.
                subKey.SetValue(f.pe(844242891), (!AreAnimationsDisabled).ToString(), RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Captures the main window as a PNG on the desktop. While capturing it forces IsReady to
        /// true and opacity to 1; the finally block restores both and always sends telemetry.
        /// </summary>
        private void cih(object sender, RoutedEventArgs e)
        {
            if (cdg.IsInfoEnabled)
            {
                cdg.Info(f.pe(844298074));
            }
            bool wasReady = MiddleWareProxy.IsReady;
            Window mainWindow = null;
            double previousOpacity = 1.0;
            try
            {
                MiddleWareProxy.IsReady = true;
                mainWindow = Application.Current.MainWindow;
                previousOpacity = mainWindow.Opacity;
                mainWindow.Opacity = 1.0;
                // Setting opacity to 1 first keeps the capture from coming out faded when the
                // window is partly transparent.
                RenderTargetBitmap screenshot = ScreenshotHelper.ekw(mainWindow);
                if (screenshot != null)
                {
                    if (cdg.IsInfoEnabled)
                    {
                        cdg.Info(f.pe(844298135), screenshot.PixelWidth, screenshot.PixelHeight);
                    }
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(screenshot));
                    // The file name is built from DeviceId and the current time. File.Create
                    // overwrites a file with the same name.
                    string screenshotPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), string.Format(f.pe(844298236), MiddleWareProxy.DeviceId, DateTime.Now));
                    using (FileStream outputStream = File.Create(screenshotPath))
                    {
                        try
                        {
                            encoder.Save(outputStream);
                            // The snackbar message is queued only after Save returns without
                            // error; a save error is only logged.
                            SnackbarQueue.Enqueue(Britetec.Properties.Resources.ScreenshotSavedToDesktop);
                        }
                        catch (Exception exception)
                        {
                            cdg.Error(exception, f.pe(844296246));
                        }
                    }
                    // This return still runs the finally block, so the saved state is restored on
                    // success too.
                    return;
                }
                cdg.Error(f.pe(844296207));
            }
            finally
            {
                MiddleWareProxy.IsReady = wasReady;
                mainWindow.Opacity = previousOpacity;
                string telemetryData = JsonConvert.SerializeObject(new av<string, string, string>(f.pe(844269612), f.pe(844296278), f.pe(844296257)));
                MiddleWareProxy.SendTelemetry(null, f.pe(844269574), telemetryData, null, null, false);
            }
        }

        /// <summary>
        /// Marks VIN decoding as running and calls cij. It then asks the proxy to fetch the VIN,
        /// passing cgr as the callback and the Dispatcher.
        /// </summary>
        private void Il1lIIIl1iI1(object sender, RoutedEventArgs e)
        {
            IsVinDecodeRunning = true;
            if (cdg.IsInfoEnabled)
            {
                cdg.Info(f.pe(844296382));
            }
            cij();
            MiddleWareProxy.FetchVin(Dispatcher, new Action<string>(cgr));
        }

        #endregion

        // ReSharper disable once InconsistentNaming
        private void chkClickedLog(object sender, RoutedEventArgs e) => chkChangePage(LogPanel);

        /// <summary>
        /// Same pattern as cic, using BackClickRequested with BackClickCallback.
        /// </summary>
        public void chkClickedBack(object sender, RoutedEventArgs e)
        {
            var handler = new BackClickCallBackHandler(BackClickCallback);
            BackClickRequested?.Invoke(handler);
        }

        // ReSharper disable once InconsistentNaming
        private void chkClosePopupOnClick(object sender, MouseButtonEventArgs e)
        {
            // Closes the popup unless e.Source is exactly the toggle, the items panel, one of the
            // five item buttons or the popup itself. Unlike cgq, it does not walk parent elements.
            if (OperationPageSelectionPopup != null && OperationPageSelectionPopup.IsExpanded
                && !e.Source.Equals(PopupToggleButton)
                && !e.Source.Equals(PopupItemsPanel)
                && !e.Source.Equals(PopupItemButton1)
                && !e.Source.Equals(PopupItemButton2)
                && !e.Source.Equals(PopupItemButton3)
                && !e.Source.Equals(PopupItemButton4)
                && !e.Source.Equals(PopupItemButton5)
                && !e.Source.Equals(OperationPageSelectionPopup))
            {
                OperationPageSelectionPopup.IsExpanded = false;
            }
        }
    }
}
