/*
 * Event handlers and helpers for the main window. They toggle between operator and developer
 * layouts, move between panels, load and compile scripts and run or rerun operations, decode a
 * vehicle from its VIN, and save logs and screenshots to the desktop. Every script command follows
 * the same path: DetermineLoadFile picks the file, OpenFileDialog_Internal compiles it, and the
 * bytes go to OperationPanel.LogToPanel with flags that pick the kind of operation. Preferences
 * for news read, sound and animations go to one per-user registry key. The NLog VariableLogPath
 * variable is shared by the mode switch and the log path menu. The VIN decode runs off the UI
 * thread and returns its results to the UI through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using Common.Enums;
using Google.Protobuf.Collections;
using Gui.V1;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;

namespace Britetec
{
    /// <inheritdoc cref="Window" />
    /// <seealso cref="System.Windows.Window" />
    /// <seealso cref="System.Windows.Markup.IComponentConnector" />
    public sealed partial class MainWindow : Window
    {
        // Method voor het genereren van het rapport voor QSB
        private void GenerateQSBReport()
        {
            // Als er geen QSB-sessie is geselecteerd, worden de volgende statements uitgevoerd
            if (!QuickSearchResults.QSBResultSelected)
                try
                {
                    // Controleren of er een zoekopdracht heeft plaatsgevonden (mer dan 0 karakters in het zoekveld)
                    if (QuickSearchResults.LatestQuery != null && QuickSearchResults.LatestQuery.Length > 0)
                    {
                        // JSON-object dat wordt gegenereerd bevat de laatst gebruikte zoekterm
                        var jsonString = JsonConvert.SerializeObject(new
                        {
                            selectionUsage = "QuickSearch",
                            searchTerm = QuickSearchResults.LatestQuery ?? string.Empty,
                            source = "Autotuner",
                        });

                        // Het gegenereerde JSON-object wordt doorgesluisd naar de webAPI.
                        MiddleWareProxy.SendTelemetryAsync(null, ((int)ReportType.QuickSearch).ToString(), jsonString,
                        null, null, true);
                    }
                }
                // Mocht het mis gaan, dan wordt in dit geval achter de schermen niets mee gedaan.
                catch (Exception)
                {
                    // ignored
                }
        }

        /// <summary>
        /// The initializes state
        /// </summary>
        private void InitializeState() =>
            _previousPanel = CurrentPanel();

        /// <summary>
        /// The c contextifs operator mode
        /// </summary>
        /// <param name="sender">The s</param>
        /// <param name="e">The by</param>
        // ReSharper disable once InconsistentNaming
        private void chkContextIfsOperatorMode(object sender, RoutedEventArgs e)
        {
            // The flag tests are bitwise, so Ctrl, Shift and Alt must all be held together. An
            // extra key such as Windows does not block the toggle, but any of the three missing
            // does.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
                && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                // The check skips building the log call when debug logging is off.
                if (logger.IsDebugEnabled)
                    logger.Debug("Keyboard was used to change mode");

                // The mode may only change when no operation panel exists or the panel is idle in
                // all four states. Switching layouts in the middle of an identify, read, write or
                // cancel is refused without any message.
                if (OperationPanel == null || (
                    !OperationPanel.Identifying &&
                    !OperationPanel.Reading &&
                    !OperationPanel.Writing &&
                    !OperationPanel.Cancelling))
                {
                    // The property is flipped first and the new value is then passed on, so the
                    // layout always matches IsOperatorMode after the toggle.
                    IsOperatorMode = !IsOperatorMode;
                    chkChangeModeInternal(IsOperatorMode);
                }
            }
        }

        /// <summary>
        /// The c changes mode internal
        /// </summary>
        /// <param name="isOperatorModeEnabled">if set to <c>true</c> [isOperatorModeEnabled].</param>
        private void chkChangeModeInternal(bool isOperatorModeEnabled)
        {
            // Every mode change sends a telemetry line, including a switch back to the same mode
            // as before.
            MiddleWareProxy.SendTelemetry("Mode changed to: " + (isOperatorModeEnabled ? "Operator" : "Developer"));
            if (isOperatorModeEnabled)
            {
                // The operator layout shows the evenly spaced main menu and hides the quick search
                // bar. Its border brush is the same in light and dark theme.
                mainMenu.Style = TryFindResource("MaterialDesignEvenlySpaced") as Style;
                mainMenu.Visibility = Visibility.Visible;
                QuickSearchBar.Visibility = Visibility.Collapsed;
                // Writing into Application.Current.Resources changes every element that uses
                // ThemeBorderBrushKey as a dynamic resource, not only this window.
                Application.Current.Resources["ThemeBorderBrushKey"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B2FFFFFF"));
            }
            else
            {
                // The developer layout does the reverse: it hides the menu and shows the quick
                // search bar.
                mainMenu.Style = TryFindResource("MaterialDesignWrap") as Style;
                mainMenu.Visibility = Visibility.Collapsed;
                QuickSearchBar.Visibility = Visibility.Visible;

                // In developer mode the border colour follows the theme, so a later theme change
                // does not update it until the mode is applied again.
                if (IsDarkModeEnabled)
                    Application.Current.Resources["ThemeBorderBrushKey"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF282828"));
                else
                    Application.Current.Resources["ThemeBorderBrushKey"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE0E0E0"));

                // Only the developer branch moves logging to the Developer folder, with one file
                // per day through the ${shortdate} layout. The operator branch leaves the current
                // path unchanged; chkLogPathChanged can set it.
                NLog.LogManager.Configuration.Variables["VariableLogPath"] = "logs/Developer/${shortdate}.log";
                // Reconfigure NLog
                NLog.LogManager.ReconfigExistingLoggers();
            }
        }

        public string GetAppVersion(bool showApplicationBuildVersion)
        {
            // This reads the entry assembly, so the result follows the application being run and
            // not the library this code is in.
            string applicationVersion = string.Format("{0}.{1}.{2}",
                Assembly.GetEntryAssembly().GetName().Version.Major,
                Assembly.GetEntryAssembly().GetName().Version.Minor,
                Assembly.GetEntryAssembly().GetName().Version.Build);

            // When the build version is requested, the plain three-part string is returned at
            // once, without the staging revision and without a log line.
            if (showApplicationBuildVersion) return applicationVersion;

            // Staging builds append the revision. For example, version 2.5.14.7 gives "2.5.14 7".
            if ((Application.Current as App).Staging)
                applicationVersion += " " + Assembly.GetEntryAssembly().GetName().Version.Revision;

            // Only the display form is logged, together with the application name, before it is
            // returned.
            logger.Info(String.Format(CultureInfo.CurrentCulture, "{0} {1}",
                (string)applicationVersion,
                ATConstants.APP_NAME));
            return applicationVersion;
        }

        /// <summary>
        /// The c opens news list
        /// </summary>
        /// <param name="sender">The s</param>
        /// <param name="e">The by</param>
        // ReSharper disable once InconsistentNaming
        private void chkOpensNewsList(object sender, RoutedEventArgs e)
        {
            // Collapses the side panel so that the news panel is not covered.
            sidePanelExpander.IsExpanded = false;
            // A zero interval makes the news timer fire again at once. When the timer does not
            // exist, the rest still runs and only an error is logged.
            if (_newsTimer == null)
                logger.Error("Could not retrieve Transitioner dispatcher timer");
            else
                _newsTimer.Interval = TimeSpan.FromSeconds(0);
            // The unread counter and the panel flag are reset before the registry write, so they
            // are cleared even if that write fails.
            UnreadNews = 0;
            OnNewsPanel = true;

            // When LatestNews is empty instead of null, indexing [0] throws. The catch below logs
            // that, and the panel is still shown.
            if (LatestNews != null)
            {
                // The registry key is created if it is missing, and disposed after the single
                // write.
                try
                {
                    // Set this id as read
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\EVTADOR\\EVTADOR.Autotuner\\"))
                    {
                        // Only the first news item's Id is stored, so LatestNews is expected to
                        // hold the newest item at index 0. Stored as a DWORD: the news fetch reads
                        // it back as an int.
                        key.SetValue("LatestNewsRead", (int)LatestNews[0].Id);

                        // The debug line reads LatestNews[0] a second time, so it logs the same Id
                        // that was stored.
                        if (logger.IsDebugEnabled)
                            logger.Debug($"Set LatestNews '{LatestNews[0].Id}' as Id");
                    }
                }
                catch (Exception ex)
                {
                    // A failed write is only logged, so the same news item may count as unread on
                    // the next start.
                    logger.Error(ex, "Could not set LatestNewsRead to registry");
                }
            }

            // The news panel is shown whether or not the read marker was saved.
            RenderTarget(NewsPanel);
        }

        /// <summary>
        /// Handles ECU list updates. Only updates that come from quick search reach the results
        /// panel; all others are ignored here.
        /// </summary>
        private void MiddleWareProxy_EcuListUpdated(bool sourceIsQuickSearch, ATEcuList atEcuList = null)
        {
            // atEcuList defaults to null, and that null is passed on unchanged to
            // InitializeQuickSearchData.
            if(sourceIsQuickSearch)
            {
                if (logger.IsDebugEnabled)
                    logger.Debug("QuickSearch page is currently active");
                // The quick search results rebuild their data from the list that was passed in.
                QuickSearchResults.InitializeQuickSearchData(atEcuList);
            }
        }

        /// <summary>
        /// The c determines load file
        /// </summary>
        /// <param name="file">The file</param>
        /// <returns>The scriptContent</returns>
        public byte[] DetermineLoadFile(out string file)
        {
            // file is set to null first, so every early return leaves the out value null.
            file = null;

            // Without an operation panel there is nothing to run a script on. The user is told so,
            // and null tells the caller to stop.
            if (OperationPanel == null)
            {
                ATMessageBox.Show(this, Britetec.Properties.Resources.PleaseSelectBeforeAnOperation,
                    MessageBoxButton.OK);
                return null;
            }

            // The operation panel is brought to the front before the dialog opens, so the user
            // sees where the script will run.
            RenderTarget(OperationPanel);
            // CheckFileExists makes the dialog refuse names that do not exist, so only existing
            // .al2 files come back.
            var openFileDialog = new OpenFileDialog
            {
                Title = Britetec.Properties.Resources.OpenScriptDialogTitle,
                Filter = "Lua Scripts (*.al2)|*.al2",
                CheckFileExists = true,
            };

            // ShowDialog returns a nullable bool. Both null and false count as a cancel.
            var showDialog = openFileDialog.ShowDialog(App.Current.MainWindow);
            // A cancel returns null and leaves file as null.
            if (!showDialog.GetValueOrDefault())
            {
                return null;
            }

            // The path is kept in file even when compiling fails later, but the caller then gets
            // null bytes.
            file = openFileDialog.FileName;
            // Reading and compiling are left to OpenFileDialog_Internal, which the rerun handler
            // also uses with a stored path.
            return OpenFileDialog_Internal(file);
        }

        /// <summary>
        /// Reads a script as UTF-8 text and compiles it to bytes with the application's script
        /// compiler. Each handled failure is logged, shown to the user and turned into null.
        /// </summary>
        public byte[] OpenFileDialog_Internal(string file)
        {
            // scriptContent is assigned in the try block and in every catch, so it is always set
            // when control reaches the return.
            byte[] scriptContent;
            try
            {
                // The whole file is read into memory in one call.
                string fileContents = File.ReadAllText(file, Encoding.UTF8);
                // The compiled bytes, not the source text, are what LogToPanel later receives.
                scriptContent = ((App)Application.Current).ScriptDevelopmentCompiler.Compile(fileContents);
            }
            catch (UnauthorizedAccessException uex)
            {
                // Permission errors come first because UnauthorizedAccessException does not derive
                // from IOException.
                logger.Error(uex, "Opening file '{0}' failed due to permissions", file);
                ATMessageBox.Show(this, Britetec.Properties.Resources.CannotOpenFilePermission, MessageBoxButton.OK);
                scriptContent = null;
            }
            catch (IOException iex)
            {
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // a file that has been moved or deleted ends up in this branch.
                logger.Error(iex, "Opening file '{0}' failed due to an IO exception", file);
                ATMessageBox.Show(this, Britetec.Properties.Resources.CannotOpenFileIo, MessageBoxButton.OK);
                scriptContent = null;
            }
            catch (LuaCompilerException luaEx)
            {
                // The compiler message is written to the log and also placed into the message box
                // text.
                logger.Error(luaEx, "Error at compiling the LUA script '{0}': '{1}'", file, luaEx.Message);
                ATMessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, Britetec.Properties.Resources.LuaCannotBeCompiled, luaEx.Message), MessageBoxButton.OK);
                scriptContent = null;
            }

            // Exceptions outside these three types, such as a null path, are not caught and reach
            // the caller.
            return scriptContent;
        }

        // ReSharper restore InconsistentNaming

        // ReSharper disable once InconsistentNaming
        private void chkClickedExecuteDownload_Click(object sender, RoutedEventArgs e)
        {
            // Loads a script and queues a plain download: not silent, no upload, no verify, no
            // loader.
            byte[] scriptContent;
            string file;

            // DetermineLoadFile returns null when there is no panel, the dialog is cancelled or
            // the script fails. Each of those cases has already been shown to the user, so
            // returning silently is enough.
            scriptContent = DetermineLoadFile(out file);

            // The null check stops an empty operation from being queued.
            if (scriptContent == null) return;

            // The null-conditional call is a second guard. DetermineLoadFile has already returned
            // null when no panel exists.
            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.ClickedExecuteDownload),
                file,
                scriptContent,
                false,
                false,
                false,
                false);
        }

        /// <summary>
        /// The same as the plain download, except that the last flag is true. The redo handler
        /// reads that flag back as WithLoader.
        /// </summary>
        private void chkClickedExecuteDownloadSoft_Click(object sender, RoutedEventArgs e)
        {
            byte[] scriptContent;
            string file;

            // Uses the same load path as the other handlers, with the same null contract.
            scriptContent = DetermineLoadFile(out file);

            // Stops when no script was loaded.
            if (scriptContent == null) return;

            // The operation name is the same as for the plain download. Only the loader flag tells
            // the two apart.
            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.ClickedExecuteDownload),
                file,
                scriptContent,
                false,
                false,
                false,
                true);
        }

        // ReSharper disable once InconsistentNaming
        private void chkClickedExecuteUpload_Click(object sender, RoutedEventArgs e)
        {
            // Loads a script and queues an upload: the fifth argument is true, which the redo
            // handler maps to isUpload.
            byte[] scriptContent;
            string file;

            // Uses the same load path and null contract.
            scriptContent = DetermineLoadFile(out file);

            // Stops when no script was loaded.
            if (scriptContent == null) return;

            // Flags are silent false, upload true, verify false and loader false.
            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.ClickedExecuteUpload),
                file,
                scriptContent,
                false,
                true,
                false,
                false);
        }

        /// <summary>
        /// An upload with the loader flag set.
        /// </summary>
        private void chkClickedExecuteUploadSoft_Click(object sender, RoutedEventArgs e)
        {
            byte[] scriptContent;
            string file;

            // Uses the same load path and null contract.
            scriptContent = DetermineLoadFile(out file);

            // Stops when no script was loaded.
            if (scriptContent == null) return;

            // Only the last flag differs from chkClickedExecuteUpload_Click.
            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.ClickedExecuteUpload),
                file,
                scriptContent,
                false,
                true,
                false,
                true);
        }

        // ReSharper disable once InconsistentNaming
        private void chkClickedExecuteSilentDownload_Click(object sender, RoutedEventArgs e)
        {
            // Queues a silent download: silent true, upload false, verify false.
            byte[] scriptContent;
            string file;

            // Uses the same load path and null contract.
            scriptContent = DetermineLoadFile(out file);

            // Stops when no script was loaded.
            if (scriptContent == null) return;

            // The redo switch maps this name to isSilent only.
            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.ClickedExecuteSilentDownload),
                file,
                scriptContent,
                true,
                false,
                false,
                false);
        }

        /// <summary>
        /// A silent download with the loader flag set.
        /// </summary>
        private void chkClickedExecuteSilentDownloadSoft_Click(object sender, RoutedEventArgs e)
        {
            byte[] scriptContent;
            string file;

            // Uses the same load path and null contract.
            scriptContent = DetermineLoadFile(out file);

            // Stops when no script was loaded.
            if (scriptContent == null) return;

            // Only the last flag differs from the silent download.
            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.ClickedExecuteSilentDownload),
                file,
                scriptContent,
                true,
                false,
                false,
                true);
        }

        // ReSharper disable once InconsistentNaming
        private void chkClickedExecuteSilentUpload_Click(object sender, RoutedEventArgs e)
        {
            // Runs under the Verify operation name with silent, upload and verify all set, which
            // matches the Verify case in the redo switch.
            byte[] scriptContent;
            string file;

            // Uses the same load path and null contract.
            scriptContent = DetermineLoadFile(out file);

            // Stops when no script was loaded.
            if (scriptContent == null) return;

            // The name stored on the worker decides how a later rerun rebuilds these flags.
            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.Verify),
                file,
                scriptContent,
                true,
                true,
                true,
                false);
        }

        /// <summary>
        /// Queues an operation named as a silent upload, with silent and upload set.
        /// </summary>
        private void chkClickedExecuteSilentUploadSoft_Click(object sender, RoutedEventArgs e)
        {
            byte[] scriptContent;
            string file;

            // Uses the same load path and null contract.
            scriptContent = DetermineLoadFile(out file);

            // Stops when no script was loaded.
            if (scriptContent == null) return;

            OperationPanel?.LogToPanel(
                nameof(Britetec.Properties.Resources.ClickedExecuteSilentUpload),
                file,
                scriptContent,
                true,
                true,
                false,
                false);
        }

        // ReSharper disable once InconsistentNaming
        private void chkClickedCancelOperation_Click(object sender, RoutedEventArgs e)
        {
            // Without a panel there is nothing running, so the click does nothing.
            if (OperationPanel != null)
                OperationPanel.CancelRequestedByUser();
        }

        /// <summary>
        /// The toolbar text follows the application's IsDemoMode value and not the checkbox state
        /// that was passed in.
        /// </summary>
        private void chk_isDemoMode(object sender, RoutedEventArgs e)
        {
            // The value is read once and used for both the log line and the visibility.
            var isDemoMode = ((App)App.Current).IsDemoMode;
            // Logs the demo mode state as the text "True" or "False".
            logger.Info("Checkbox IsDemoMode is checked: " + (isDemoMode ? "True" : "False"));

            // The demo text is visible only in demo mode and is collapsed otherwise, so it takes
            // no layout space.
            toolBarText.Visibility = isDemoMode ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the operation that the panel recorded as its redo worker again. Script workers
        /// recompile their script and are queued again; other workers are started directly with the
        /// panel's data.
        /// </summary>
        private void ChkClickedManualRedoOperation(object sender, RoutedEventArgs e)
        {
            // A rerun needs an operation panel, the same as a first run.
            if (OperationPanel == null)
            {
                ATMessageBox.Show(this, Britetec.Properties.Resources.PleaseSelectBeforeAnOperation,
                    MessageBoxButton.OK);
                return;
            }

            // With no recorded worker, nothing happens and the button stays enabled.
            if (OperationPanel.RedoOperationWorker != null)
            {
                ((UIElement)sender).IsEnabled = false;
                // Script workers are not restarted as they are. Their script file is read and
                // compiled again, so changes made to the file since the last run are included.
                if (OperationPanel.RedoOperationWorker is GenericScriptWorker)
                {
                    // The debug call has no IsDebugEnabled guard, so the message is built even
                    // when debug logging is off.
                    logger.Debug("Load .AL2 operation worker");
                    // The is check above ensures that this cast is not null.
                    GenericScriptWorker worker = OperationPanel.RedoOperationWorker as GenericScriptWorker;

                    // Compile failures are already shown by OpenFileDialog_Internal, so the check
                    // below only has to undo the disabled button.
                    var scriptContent = OpenFileDialog_Internal(worker.ScriptFilePath);

                    // An empty result is rejected in the same way as null.
                    if (scriptContent == null || scriptContent.Length == 0)
                    {
                        ((UIElement)sender).IsEnabled = true;
                        // Returns after enabling the button again, so the user can retry.
                        return;
                    }

                    // Workers with the operation name "Identify" skip this block, so nothing is
                    // queued for them here.
                    if (!worker.OperationName.Equals("Identify"))
                    {
                        // These three flags start false and are set from the stored operation
                        // name.
                        bool isSilent = false;
                        bool isUpload = false;
                        bool isVerify = false;

                        // Maps the stored resource name back to the flags the first run used. For
                        // example, ClickedExecuteSilentUpload gives silent true, upload true and
                        // verify false.
                        switch (worker.OperationName)
                        {
                            // A plain download keeps all three flags false.
                            case nameof(Britetec.Properties.Resources.ClickedExecuteDownload):
                                break;
                            // A silent download sets only isSilent.
                            case nameof(Britetec.Properties.Resources.ClickedExecuteSilentDownload):
                                isSilent = true;
                                break;
                            // An upload sets only isUpload.
                            case nameof(Britetec.Properties.Resources.ClickedExecuteUpload):
                                isUpload = true;
                                break;
                            // A silent upload sets isSilent and isUpload.
                            case nameof(Britetec.Properties.Resources.ClickedExecuteSilentUpload):
                                isSilent = true;
                                isUpload = true;
                                break;
                            // Verify sets all three flags.
                            case nameof(Britetec.Properties.Resources.Verify):
                                isSilent = true;
                                isUpload = true;
                                isVerify = true;
                                break;
                            // Any other name throws. This handler does not catch it, and the
                            // button stays disabled.
                            default:
                                throw new Exception("State not supported");
                        }

                        // WithLoader is taken from the worker itself rather than from the switch,
                        // so the loader setting of the first run is kept.
                        OperationPanel.LogToPanel(worker.OperationName, worker.ScriptFilePath, scriptContent, isSilent, isUpload, isVerify, worker.WithLoader);
                        // Returns without enabling the sender again; the button stays disabled
                        // after the operation is queued.
                        return;
                    }
                }
                else
                {
                    // The as cast gives null for worker types that are not write workers. Those
                    // skip the file check and start directly.
                    AbstractWriteOperationWorker upload = OperationPanel.RedoOperationWorker as AbstractWriteOperationWorker;
                    // A write worker without a file path also skips the check.
                    if (upload != null && upload.FilePath != null)
                    {
                        // Reading the whole file through SHA256 makes a missing or unreadable
                        // backup fail here, before the worker starts.
                        try
                        {
                            // The stream is opened read-only and closed by the using block.
                            using (FileStream fs = File.OpenRead(upload.FilePath))
                            {
                                // The hash object is disposed right after the read.
                                using (SHA256 sha256 = SHA256.Create())
                                {
                                    // The hash value itself is not used here; the read is what can
                                    // throw.
                                    sha256.ComputeHash(fs);
                                }
                            }
                        }
                        catch (FileNotFoundException ex)
                        {
                            // A missing file is reported with its path, and the rerun is
                            // abandoned.
                            logger.Error("Restore backup error: file " + upload.FilePath + " not found: " + ex.Message);
                            // This overload takes the window's Dispatcher instead of the window as
                            // owner.
                            ATMessageBox.Show(this.Dispatcher, string.Format(CultureInfo.CurrentCulture, "{0}: {1}", Britetec.Properties.Resources.FileCouldNotBeOpened, upload.FilePath), MessageBoxButton.OK);
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any other read failure is reported with a generic error text.
                            logger.Error("Restore backup error: file " + upload.FilePath + " not found: " + ex.Message);
                            // The message box shows only the generic Error resource, without the
                            // path.
                            ATMessageBox.Show(this.Dispatcher, Britetec.Properties.Resources.Error, MessageBoxButton.OK);
                            return;
                        }
                    }

                    // Marks the middleware as busy, makes the panel cancellable and refreshes its
                    // controls. This order makes the UI show the busy state before the worker
                    // starts.
                    MiddleWareProxy.IsReady = false;
                    // Cancellable lets the cancel button reach the worker through
                    // CancelRequestedByUser.
                    OperationPanel.Cancellable = true;
                    // Cancellation is turned on for the worker so that the cancel request can take
                    // effect.
                    OperationPanel.RedoOperationWorker.WorkerSupportsCancellation = true;
                    // The controls are refreshed so they reflect the busy and cancellable state.
                    OperationPanel.ManageControlsEnabledInternal();
                    // The worker gets the panel's current MData as its argument, so the data has
                    // to still fit the recorded operation.
                    OperationPanel.RedoOperationWorker.RunWorkerAsync(OperationPanel.MData);
                }
            }
        }

        /// <summary>
        /// Saves the middleware logs as one zip file on the user's desktop. Failures are only
        /// logged and the user sees no message.
        /// </summary>
        private void chlDownloadConfLogButton(object sender, RoutedEventArgs e)
        {
            try
            {
                // DownloadLogs returns the archive as a byte array that is held fully in memory.
                var logs = MiddleWareProxy.Interface.DownloadLogs();
                // WriteAllBytes replaces any earlier _AutotunerLogs.zip on the desktop.
                File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "_AutotunerLogs.zip"), logs);
            }
            catch (Exception ex)
            {
                // The error goes to the log only; there is no message box.
                logger.Error(ex, "Error saving log to desktop");
            }
        }

        // ReSharper disable once InconsistentNaming
        private void chkClickedExecuteLoadAndIdentify_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other script handlers, every exception is caught here, including any that
            // escape DetermineLoadFile. They are logged and nothing else happens.
            try
            {
                // The bytes and path are filled by DetermineLoadFile below.
                byte[] scriptContent;
                string file;

                // Uses the same load path and null contract as the other handlers.
                scriptContent = DetermineLoadFile(out file);

                // On null the log panel is not shown, so the user stays on the operation panel.
                if (scriptContent == null) return;

                // An identify run uses the ClickedExecuteIdentify name with all four flags false.
                OperationPanel?.LogToPanel(
                    nameof(Britetec.Properties.Resources.ClickedExecuteIdentify),
                    file,
                    scriptContent,
                    false,
                    false,
                    false,
                    false);

                // Only this handler switches to the log panel after queueing its operation.
                RenderTarget(LogPanel);
            }
            catch (Exception exception)
            {
                // The exception is logged without a message text.
                logger.Error(exception);
            }
        }

        /// <summary>
        /// Sets the pair of theme icons. Dark mode shows the sun as the base icon and light mode
        /// shows the moon, so the two are always swapped.
        /// </summary>
        private void SetThemeIcons(bool isDarkModeEnabled)
        {
            // Dark mode takes this branch and returns early.
            if (isDarkModeEnabled)
            {
                // In dark mode the base icon is the sun and the alternative is the moon.
                ThemeBaseIcon = PackIconKind.WeatherSunny;
                ThemeAlternativeIcon = PackIconKind.WeatherNight;
                return;
            }

            // Light mode uses the reverse pair.
            ThemeBaseIcon = PackIconKind.WeatherNight;
            ThemeAlternativeIcon = PackIconKind.WeatherSunny;
        }

        /// <summary>
        /// Saves the mute setting and applies it to both shared sound players at once.
        /// </summary>
        private void SaveSoundMutedSetting()
        {
            // The same per-user key as the news marker; it is created if missing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\EVTADOR\\EVTADOR.Autotuner\\"))
            {
                // Stored as the text "True" or "False" from bool.ToString, not as a DWORD, so a
                // reader has to parse a string.
                key.SetValue("SoundMuted", IsSoundMuted.ToString(), RegistryValueKind.String);
            }

            // The players are static members of OperationPanel, so the setting applies to every
            // panel at the same time.
            Britetec.OperationPanel.SuccessSoundPlayer.IsMuted = IsSoundMuted;
            // The failure sound uses the same muted value as the success sound.
            Britetec.OperationPanel.FailureSoundPlayer.IsMuted = IsSoundMuted;
        }

        /// <summary>
        /// Sets the animation icons and transition effects to match a stored setting. It does not
        /// write anything to the registry.
        /// </summary>
        private void SetAnimationIcons(bool animationsDisabled)
        {
            // When animations are disabled, both transitions use the empty effect and the wipes
            // are removed.
            if (animationsDisabled)
            {
                // The outline icon marks the option that is currently available.
                EnableAnimationsIcon = PackIconKind.MotionOutline;
                DisableAnimationsIcon = PackIconKind.Motion;
                // Both the opening and the fade transition get the empty effect.
                TransitionOpeningEffect = _noTransitionEffect;
                TransitionFadeEffect = _noTransitionEffect;
                // EcuSelection can still be null during start-up. Its wipes are set only once it
                // exists, so calling this early leaves them as they were.
                if (EcuSelection != null)
                {
                    // Null wipes disable the ECU selection slide animations.
                    EcuSelection.ForwardWipeTransition = null;
                    EcuSelection.BackwardWipeTransition = null;
                }
            }
            else
            {
                // When animations are enabled, the icons swap and the normal effects and wipes
                // return.
                EnableAnimationsIcon = PackIconKind.Motion;
                DisableAnimationsIcon = PackIconKind.MotionOutline;
                // The opening transition uses the expand-in effect.
                TransitionOpeningEffect = _expandInEffect;
                // The fade transition uses the fade-in effect.
                TransitionFadeEffect = _fadeInEffect;
                // The same null guard applies when animations are enabled.
                if (EcuSelection != null)
                {
                    // Forward moves slide left and backward moves slide right.
                    EcuSelection.ForwardWipeTransition = _slideLeftWipe;
                    EcuSelection.BackwardWipeTransition = _slideRightWipe;
                }
            }
        }

        // ReSharper disable once InconsistentNaming
        private void chkLogPathChanged(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag holds the NLog path to switch to.
            object tag = ((MenuItem)sender).Tag;
            // Because && binds tighter than ||, a Tag is accepted only if it is a string equal to
            // one of the two known daily log paths. Any other value is logged and ignored.
            if (!(tag is string) || !tag.Equals("logs/Operator/${shortdate}.log") && !tag.Equals("logs/Developer/${shortdate}.log"))
            {
                // The path is left unchanged when the Tag is not accepted.
                logger.Error("Unsupported log path selected");
                return;
            }

            // The variable is set and the loggers are reconfigured, in the same way as the
            // developer branch of chkChangeModeInternal.
            NLog.LogManager.Configuration.Variables["VariableLogPath"] = (string)tag;
            // ReconfigExistingLoggers makes loggers that already exist pick up the new path.
            NLog.LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Deletes files in the log directory whose creation time is older than logRetentionDays
        /// days. With 7, a file created eight days ago is deleted and one created six days ago is
        /// kept.
        /// </summary>
        private void CleanUpOldLogs()
        {
            // A missing directory is only warned about and never created.
            if (Directory.Exists(LOG_FILES_LOG_D_DIRECTORY))
            {
                try
                {
                    // Logs the retention period before the scan starts.
                    logger.Info(string.Format("Removing log files older than {0} days", logRetentionDays));
                    // Only the top level of the directory is scanned. Files in subfolders are not
                    // touched.
                    foreach (string logFile in Directory.GetFiles(LOG_FILES_LOG_D_DIRECTORY))
                    {
                        // FileInfo gives the creation time used for the age test.
                        var fileInfo = new FileInfo(logFile);
                        // The limit is based on local time and creation time, not on the last
                        // write time, so a file that was copied in gets a new age.
                        if (fileInfo.CreationTime < DateTime.Now.AddDays(-logRetentionDays))
                        {
                            // Each file that is older than the limit is deleted at once.
                            fileInfo.Delete();
                            // Each deletion is logged only when debug logging is enabled.
                            if (logger.IsDebugEnabled)
                                logger.Debug(string.Format("Deleted log file '{0}'", fileInfo.FullName));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The first failure ends the loop, so later files stay until the next
                    // clean-up.
                    logger.Error(ex, "Error removing old log files");
                    // The failure is also sent as telemetry, with the exception message.
                    MiddleWareProxy.SendTelemetry("Removing old log files failed: " + ex.Message);
                }
            }
            else
            {
                // The clean-up is skipped when the directory is missing.
                logger.Warn("Log directory does not exist");
            }
        }

        /// <summary>
        /// Chooses the panel that Back leads to from the type of the current panel. Panels that are
        /// not listed below do nothing.
        /// </summary>
        private void BackClickCallback()
        {
            if (logger.IsDebugEnabled)
                logger.Debug("Back button clicked");

            // _previousPanel is recorded before any branch runs, including the ones below that decide
            // not to move.
            _previousPanel = _currentPanel;
            // Leaving ECU selection always leads to the splash screen.
            if (_currentPanel is EcuSelection)
            {
                // Offline mode goes back to the emulated offline mode.
                if (IsOfflineMode)
                {
                    // Selects the emulated offline mode again before the splash screen is shown.
                    SelectEmulationOfflineMode();
                }
                else
                {
                    // Online, leaving the manual selection is reported as a QuickSearch report
                    // with an empty search term.
                    var jsonString = JsonConvert.SerializeObject(new
                    {
                        selectionUsage = "Manual",
                        searchTerm = string.Empty,
                        source = "Autotuner",
                    });
                    // The report is sent asynchronously with the same arguments as the other
                    // QuickSearch reports.
                    MiddleWareProxy.SendTelemetryAsync(null, ((int)ReportType.QuickSearch).ToString(), jsonString,
                        null, null, true);
                }

                // _currentPanel is updated together with RenderTarget, so the next Back starts
                // from the right panel.
                _currentPanel = SplashScreen;
                // The splash screen is shown after _currentPanel is set.
                RenderTarget(SplashScreen);
                return;
            }

            // Leaving the operation panel is allowed only while the middleware reports ready.
            // Otherwise Back does nothing, so a running operation keeps its panel.
            if (_currentPanel is Britetec.OperationPanel)
            {
                // Without IsReady the method returns and the view does not change.
                if (MiddleWareProxy.IsReady)
                {
                    // The usage is set to Manual and all four filters are ticked again before ECU
                    // selection is shown. The log and DTC branches below do the same.
                    EcuSelection.SelectionUsage = "Manual";
                    EcuSelection.FilterCheckBox1.IsChecked = true;
                    EcuSelection.FilterCheckBox2.IsChecked = true;
                    EcuSelection.FilterCheckBox3.IsChecked = true;
                    EcuSelection.FilterCheckBox4.IsChecked = true;
                    // The stored panel changes only when ECU selection is actually shown.
                    _currentPanel = EcuSelection;
                    // ECU selection is shown with the filters reset.
                    RenderTarget(EcuSelection);
                }
                // Returns whether or not the view changed.
                return;
            }

            // News and settings go to ECU selection when offline and to the splash screen when
            // online.
            if (_currentPanel is NewsList || _currentPanel is SettingsPanel)
            {
                // Offline mode has its own target.
                if (IsOfflineMode)
                {
                    // Offline, ECU selection is the place Back leads to.
                    _currentPanel = EcuSelection;
                    RenderTarget(EcuSelection);
                    return;
                }

                // Online, Back leads to the splash screen.
                _currentPanel = SplashScreen;
                RenderTarget(SplashScreen);
                return;
            }

            // The log panel goes back to ECU selection with the filters reset.
            if (_currentPanel is Britetec.LogPanel)
            {
                // The usage is set to Manual and all four filters are ticked.
                EcuSelection.SelectionUsage = "Manual";
                EcuSelection.FilterCheckBox1.IsChecked = true;
                EcuSelection.FilterCheckBox2.IsChecked = true;
                EcuSelection.FilterCheckBox3.IsChecked = true;
                EcuSelection.FilterCheckBox4.IsChecked = true;
                // The stored panel follows the view that is shown.
                _currentPanel = EcuSelection;
                RenderTarget(EcuSelection);
                // Returns after showing ECU selection.
                return;
            }

            // The DTC panel is handled in the same way as the log panel.
            if (_currentPanel is DTCPanel)
            {
                // The usage is set to Manual and all four filters are ticked.
                EcuSelection.SelectionUsage = "Manual";
                EcuSelection.FilterCheckBox1.IsChecked = true;
                EcuSelection.FilterCheckBox2.IsChecked = true;
                EcuSelection.FilterCheckBox3.IsChecked = true;
                EcuSelection.FilterCheckBox4.IsChecked = true;
                // The stored panel follows the view that is shown.
                _currentPanel = EcuSelection;
                RenderTarget(EcuSelection);
                // Returns after showing ECU selection.
                return;
            }

            // The slave files panel goes straight to the splash screen.
            if (_currentPanel is SlaveFilesPanel)
            {
                // The stored panel is set to the splash screen.
                _currentPanel = SplashScreen;
                RenderTarget(SplashScreen);
                return;
            }

            // The quick search results go back to the splash screen. Their results are not cleared
            // here.
            if (_currentPanel is View.Panel.QuickSearchResults)
            {
                // The stored panel is set to the splash screen.
                _currentPanel = SplashScreen;
                RenderTarget(SplashScreen);
                return;
            }

            // The splash screen has no earlier panel, so the case is logged and reported as
            // telemetry.
            if (_currentPanel is Britetec.SplashScreen)
            {
                // No navigation happens after this error is logged.
                logger.Error("Back navigation is not possible from the splash screen");
                // The same text is sent as telemetry.
                MiddleWareProxy.SendTelemetry("Back navigation is not possible from the splash screen");
            }
        }

        // ReSharper disable once InconsistentNaming
        private void chkDragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so only left-button presses start a
            // window drag.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        // ReSharper disable once InconsistentNaming
        private void chkClickedQuickSearch(object sender, RoutedEventArgs e)
        {
            // Collapses the side panel before the search view is shown.
            sidePanelExpander.IsExpanded = false;
            // Leaving an online ECU selection for quick search is reported as an abandoned manual
            // selection, the same as in the back handler.
            if (CurrentPanel() == EcuSelection && !IsOfflineMode)
            {
                // The report has an empty search term and Manual usage.
                var jsonString = JsonConvert.SerializeObject(new
                {
                    selectionUsage = "Manual",
                    searchTerm = string.Empty,
                    source = "Autotuner",
                });
                // The report is sent asynchronously and is not awaited.
                MiddleWareProxy.SendTelemetryAsync(null, ((int)ReportType.QuickSearch).ToString(), jsonString,
                    null, null, true);
            }

            // Offline mode is selected again, the same as on the back path.
            if (IsOfflineMode)
                SelectEmulationOfflineMode();

            // Old results are cleared before the splash screen with the search bar is shown.
            QuickSearchResults.ClearResults();
            // _currentPanel is not set here; only the view changes.
            RenderTarget(SplashScreen);
        }

        // ReSharper disable once InconsistentNaming
        private void chkToggleAnimations(object sender, RoutedEventArgs e)
        {
            // Flips the setting and applies the same transition effects as SetAnimationIcons. The
            // result is stored where App reads it at start.
            AreAnimationsDisabled = !AreAnimationsDisabled;
            // The same branches as SetAnimationIcons, but the icons are not changed here.
            if (AreAnimationsDisabled)
            {
                // Disabled: both effects are empty.
                TransitionOpeningEffect = _noTransitionEffect;
                TransitionFadeEffect = _noTransitionEffect;
                // The wipes are changed only when EcuSelection exists.
                if (EcuSelection != null)
                {
                    EcuSelection.ForwardWipeTransition = null;
                    EcuSelection.BackwardWipeTransition = null;
                }
            }
            else
            {
                // Enabled: the expand and fade effects are restored.
                TransitionOpeningEffect = _expandInEffect;
                TransitionFadeEffect = _fadeInEffect;
                // The wipes are changed only when EcuSelection exists.
                if (EcuSelection != null)
                {
                    EcuSelection.ForwardWipeTransition = _slideLeftWipe;
                    EcuSelection.BackwardWipeTransition = _slideRightWipe;
                }
            }

            // The new state is stored as a string constant under the top-level key, so it is kept
            // after a restart.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Constants.RegistryPathAutotunerTopLevel))
            {
                // The On and Off constants are stored as text, not as a bool or DWORD.
                key.SetValue(Constants.RegistryPathAutotunerTopLevel_MasqotMenuAnimation, AreAnimationsDisabled ? Constants.RegistryPathKey_MasqotMenuAnimation_Off : Constants.RegistryPathKey_MasqotMenuAnimation_On, RegistryValueKind.String);
            }
        }

        // ReSharper disable once InconsistentNaming
        private void chlDownloadMiddleWareLogButton(object sender, RoutedEventArgs e)
        {
            // The log says a screenshot was requested, even though this handler's name mentions
            // middleware logs.
            if (logger.IsInfoEnabled)
                logger.Info("Screenshot requested");

            // The ready flag is saved so that the finally block can restore it.
            bool isReady = MiddleWareProxy.IsReady;

            // window starts as null and windowOpacity as 1, so the finally block has values even
            // if the try block fails early.
            Window window = null;
            // The opacity is saved so it can be restored in the finally block.
            double windowOpacity = 1;
            // For the capture, the ready flag is forced to true and the window to full opacity.
            // Both are put back in the finally block, so the UI goes back to its state after the
            // shot.
            try
            {
                // The ready flag is forced to true for the capture.
                MiddleWareProxy.IsReady = true;
                // The application's main window is captured, not necessarily this instance.
                window = Application.Current.MainWindow;
                // The window's current opacity is saved before it is changed.
                windowOpacity = window.Opacity;
                // Full opacity is set so the capture is not faded.
                window.Opacity = 1;
                // ScreenshotHelper can return null; that case is logged below.
                RenderTargetBitmap rtb = ScreenshotHelper.GetScreenshot(window);
                // A null result skips saving and only logs an error.
                if (rtb != null)
                {
                    // The log records the pixel size of the captured image.
                    if (logger.IsInfoEnabled)
                        logger.Info($"Image shot with size: {rtb.PixelWidth}x{rtb.PixelHeight}");
                    // The image is encoded as a single-frame PNG.
                    PngBitmapEncoder png = new PngBitmapEncoder();
                    // One frame is added from the captured bitmap.
                    png.Frames.Add(BitmapFrame.Create(rtb));
                    // The file name holds the device id and a timestamp to the second, so two
                    // shots in the same second write to the same file.
                    using (Stream stm =
                           File.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                               $"_{MiddleWareProxy.DeviceId}_Screenshot_{DateTime.Now:yyyyMMdd_HHmmss}.PNG")))
                    {
                        // Only a failed encode is caught here. An error while creating the file
                        // reaches the outer finally block, which restores the state but does not
                        // log the error.
                        try
                        {
                            // The PNG data is written into the open file stream.
                            png.Save(stm);
                            // The confirmation appears only after the save has completed.
                            SnackbarQueue.Enqueue(Britetec.Properties.Resources.ScreenshotSavedToDesktop);
                        }
                        catch (Exception exception)
                        {
                            // A failed save is only logged, so no confirmation appears.
                            logger.Error(exception, "Error saving screenshot to desktop");
                        }
                    }
                }
                else
                {
                    // The error is logged when the capture returned null.
                    logger.Error("Error creating screenshot");
                }
            }
            finally
            {
                // The ready flag and opacity are restored in the finally block, whether the
                // capture worked or not.
                MiddleWareProxy.IsReady = isReady;
                // The window's opacity returns to its earlier value.
                window.Opacity = windowOpacity;
                // A UserEvent screenshot report is sent synchronously each time, even when the
                // capture or save failed.
                var telemetryMessage =
                    JsonConvert.SerializeObject(new
                    {
                        reportTableName = ((int)BlockType.Screenshot).ToString(),
                        userInput = "Hello",
                        description = "Screenshot",
                    });
                // The screenshot report is sent as a UserEvent.
                MiddleWareProxy.SendTelemetry(null, ((int)ReportType.UserEvent).ToString(), telemetryMessage, null, null, false);
            }
        }

        // ReSharper disable once InconsistentNaming
        private void chlFetchVin_Click(object sender, RoutedEventArgs e)
        {
            // Initialisatie van de vinDecoded-boolean op true.
            IsVinDecodeRunning = true;

            // Loggen van het feit dat de databaseservers zijn benaderd binnen Autotuner.
            if (logger.IsInfoEnabled)
                logger.Info(Britetec.Properties.Resources.TryingDatabaseServer);

            // FetchVin calls back with the VIN. The decode is moved to Task.Run so that its server
            // calls do not block the UI thread; DetermineVINCode returns to the UI thread itself.
            MiddleWareProxy.FetchVin(Dispatcher, vin => Task.Run(() => DetermineVINCode(vin)));
        }

        /// <summary>
        /// Added (the VIN decode calls it): the model year of the vehicle the device detects, the
        /// detection run for the decoded manufacturers under that year's name: the latest start year
        /// of those manufacturers' models whose protocols have the detected ECU number as their
        /// method, so that a decode in that year (vehicles built from their start year on) holds
        /// each of them; null when nothing is detected or no protocol has it.
        /// </summary>
        private string GetBaseYear(List<string> manufacturers, string session)
        {
            // A detection result that is not an integer, including null, means no model year can
            // be found.
            if (!int.TryParse(TryScriptDetectionRequests(manufacturers, session), out int methodId))
                return null;
            // Example: method id 7 matches protocols of the decoded manufacturers with start years
            // 2008 and 2012, so "2012" is returned. Start years of 0 or less are dropped, and
            // brand names are compared case-insensitively.
            List<int> years = (MiddleWareProxy.EcuList?.Protocols ?? new List<ATProtocol>())
                .Where(p => p.Method.Id == methodId && p.Model.YearStart > 0 && manufacturers.Contains(p.Brand.Name, StringComparer.OrdinalIgnoreCase))
                .Select(p => p.Model.YearStart).ToList();
            // The year is formatted with the invariant culture so the server gets plain digits.
            return years.Count == 0 ? null : years.Max().ToString(CultureInfo.InvariantCulture);
        }

        // ReSharper disable once InconsistentNaming
        private void DetermineVINCode(string vin)
        {
            // This runs on a worker thread, so every UI change goes through Dispatcher.Invoke.
            try
            {
                // An empty VIN resets the vehicle selection but does not return, so the decode
                // below still runs with that value.
                if (string.IsNullOrEmpty(vin))
                    Dispatcher.Invoke(EcuSelectionPanel.ResetVehicleSelection);

                // Aanroepen van de server.DecodeVehicle() methode met als parameter de VIN-code.
                RepeatedField<DecodedVehicle> decodedVehicles = MiddleWareProxy.ServerMgr.DecodeVehicle(vin, null);

                // The list keeps the order in which manufacturers first appear. The set drops
                // repeats that differ only in case: "A", "a", "B" gives "A", "B".
                List<string> manufacturers = new List<string>();
                // The set uses a case-insensitive comparer for those repeat checks.
                HashSet<string> seenManufacturers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each decoded vehicle adds at most one manufacturer.
                foreach (DecodedVehicle decodedVehicle in decodedVehicles)
                {
                    // Vehicles with no manufacturer or an empty reference are skipped.
                    string manufacturerRef = decodedVehicle.Manufacturer?.Ref;
                    // HashSet.Add returns false for a repeat, so each reference is added once.
                    if (!string.IsNullOrEmpty(manufacturerRef) && seenManufacturers.Add(manufacturerRef))
                        manufacturers.Add(manufacturerRef);
                }

                // The base and production year lookups use the de-duplicated manufacturer list
                // with their own minimal resource keys.
                // Each year's detection leaves the detected ECU number in DetectedECU; the year is
                // its protocol's, the value its ECU's name.
                string baseyear = GetBaseYear(manufacturers, Britetec.Properties.Resources.MinimalBase);
                // GetEcuName has to run before the next GetBaseYear call. Otherwise DetectedECU
                // would already hold the production detection.
                string baseyearval = baseyear == null ? null : GetEcuName(Britetec.Properties.Resources.MinimalBase, DetectedECU);
                // The production year uses its own resource key for detection.
                string prodyear = GetBaseYear(manufacturers, Britetec.Properties.Resources.MinimalProd);
                // The production ECU name is read directly after its own detection.
                string prodyearval = prodyear == null ? null : GetEcuName(Britetec.Properties.Resources.MinimalProd, DetectedECU);
                // Either year can be logged as null.
                logger.Info("baseyear: {0}, prodyear: {1}", baseyear, prodyear);

                // The plain decode is always sent first, before any year-based decode.
                UpdateDevice(Britetec.Properties.Resources.ResultYearDefault, decodedVehicles);
                // The year-based decodes run only when at least one ECU name was found. Otherwise
                // the plain results are used.
                if (!string.IsNullOrEmpty(baseyearval) || !string.IsNullOrEmpty(prodyearval))
                {
                    // Base results come first in the combined list and production results after
                    // them.
                    var combined = new RepeatedField<DecodedVehicle>();

                    // The base year decode runs only when a base ECU name exists.
                    if (!string.IsNullOrEmpty(baseyearval))
                    {
                        // Aanroepen van de server.DecodeVehicle() methode met VIN en bouwjaar.
                        RepeatedField<DecodedVehicle> resultbase = MiddleWareProxy.ServerMgr.DecodeVehicle(vin, baseyear);
                        // The raw base year results are sent to the device before they are
                        // changed.
                        UpdateDevice(Britetec.Properties.Resources.ResultYearMinimal, resultbase);
                        // Each base year vehicle is copied into the combined list.
                        foreach (DecodedVehicle decodedVehicle in resultbase)
                        {
                            // The protobuf Clone makes a deep copy, so setting Ecu does not change
                            // resultbase, which was already sent.
                            DecodedVehicle clone = decodedVehicle.Clone();
                            // The ECU on the copy is replaced with the detected base ECU name.
                            clone.Ecu = new DecodedVehicleEcu { Name = baseyearval };
                            // The changed copy is added to the combined list.
                            combined.Add(clone);
                        }
                    }

                    // The production year decode runs only when a production ECU name exists.
                    if (!string.IsNullOrEmpty(prodyearval))
                    {
                        // Aanroepen van de server.DecodeVehicle() methode met VIN en productiejaar.
                        RepeatedField<DecodedVehicle> resultprod = MiddleWareProxy.ServerMgr.DecodeVehicle(vin, prodyear);
                        // The raw production year results are sent to the device before they are
                        // changed.
                        UpdateDevice(Britetec.Properties.Resources.ResultYearExtended, resultprod);
                        // Each production year vehicle is copied into the combined list.
                        foreach (DecodedVehicle decodedVehicle in resultprod)
                        {
                            // The copy keeps resultprod unchanged.
                            DecodedVehicle clone = decodedVehicle.Clone();
                            // The ECU on the copy is replaced with the detected production ECU
                            // name.
                            clone.Ecu = new DecodedVehicleEcu { Name = prodyearval };
                            // The changed copy is added after the base entries.
                            combined.Add(clone);
                        }
                    }

                    // The combined list replaces the plain decode results, so the user only sees
                    // vehicles tagged with a detected ECU.
                    decodedVehicles = combined;
                    // The final list is also sent to the device before it is shown.
                    UpdateDevice(Britetec.Properties.Resources.ResultYearCombined, decodedVehicles);
                }

                // The list is handed to the UI thread for display.
                Dispatcher.Invoke(() =>
                {
                    // RequestDecodedVehicleList shows the final decoded vehicle list.
                    RequestDecodedVehicleList(decodedVehicles);
                });
            }
            catch (Exception exception)
            {
                // Failures in the decode, the detection or a device update all end up here.
                logger.Error(exception, "Error decoding vehicle '{0}'", vin);
                // On failure OnVinDecodeCompleted runs instead of the list request, so the UI
                // still ends the decode.
                Dispatcher.Invoke(() => OnVinDecodeCompleted());
            }
            finally
            {
                // De methode gaat naar de Dispatcher, deze zet vervolgens 'IsVinDecodeRunning' terug.
                Dispatcher.Invoke((Func<bool>)(() => IsVinDecodeRunning = false));
            }
        }
    }
}
