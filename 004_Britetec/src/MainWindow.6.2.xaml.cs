/*
 * Lets background threads update the window's dependency properties through blocking
 * Dispatcher.Invoke calls, and keeps the network-usage display, news list, logout sequence and
 * keyboard shortcuts in step with the middleware proxy. A dispatcher timer fetches news with up to
 * five attempts and a growing delay. Each fetch groups changelog entries by month and inserts them
 * among the news items in newest-first order. It then restores read flags from the previous list
 * or from a stored registry id, and publishes the unread count before replacing LatestNews. Key
 * handling and vehicle display only act when MiddleWareProxy.IsReady is true and the expected
 * panel is active.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;
using Britetec.Tools;

using Google.Protobuf.Collections;

using Microsoft.Win32;

using NLog;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using MessageBox = Britetec.Tools.ATMessageBox;

namespace Britetec
{
    public sealed partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Dispatcher.Invoke blocks the caller until the UI thread has stored the value, so this
        /// and the setters below can be called from worker threads and the value is set once they
        /// return.
        /// </summary>
        private void SetDoubleValue(double value)
        {
            Dispatcher.Invoke(() => SetValue(DoubleValueProperty, value));
        }

        private void SetCounterValue(uint value)
        {
            Dispatcher.Invoke(() => SetValue(CounterValueProperty, value));
        }

        private void SetOptionalFlag(bool? value)
        {
            Dispatcher.Invoke(() => SetValue(OptionalFlagProperty, value));
        }

        private void SetFirstFlag(bool value)
        {
            Dispatcher.Invoke(() => SetValue(FirstFlagProperty, value));
        }

        private void SetSecondFlag(bool value)
        {
            Dispatcher.Invoke(() => SetValue(SecondFlagProperty, value));
        }

        /// <summary>
        /// Starting a busy phase resets the progress to zero. ProgressValue queues its change with
        /// BeginInvoke, so the bar is updated after this delegate has set IsBusy.
        /// </summary>
        private void SetBusy(bool value)
        {
            Dispatcher.Invoke(() =>
            {
                if (value)
                {
                    ProgressValue = 0d;
                }
                SetValue(IsBusyProperty, value);
            });
        }

        private void SetNetworkUsage(NetworkUsageCounter.NetworkUsageBytes value)
        {
            Dispatcher.Invoke(() => SetValue(NetworkUsageProperty, value));
        }

        /// <summary>
        /// Ticks are ignored while there is no proxy or its DeviceMode is None, so usage is only
        /// tracked while a device mode is active.
        /// </summary>
        private void OnNetworkUsageTimerTick(NetworkUsageCounter counter)
        {
            if (MiddleWareProxy == null)
            {
                return;
            }
            if (MiddleWareProxy.DeviceMode == DeviceMode.None)
            {
                return;
            }
            NetworkUsageCounter.NetworkUsageBytes usage = counter.NetworkUsage;
            if (usage != null)
            {
                if (log.IsTraceEnabled)
                {
                    log.Trace(am.st(-495361031), usage.TxBytes, usage.RxBytes);
                }
                // The property is only written when CompareTo reports a difference, which avoids a
                // blocking dispatcher call and a property change on every tick with unchanged
                // counters.
                if (usage.CompareTo(NetworkUsage) != 0)
                {
                    NetworkUsage = usage;
                }
            }
        }

        /// <summary>
        /// Each tick reschedules the timer and then tries to replace LatestNews. A failed attempt
        /// is logged and retried inside the same tick, up to five times in all.
        /// </summary>
        private async void NewsTimer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            if (timer == null)
            {
                log.Error(am.st(-495361996));
                return;
            }
            // Random.Next(10) yields 0 to 9, so the next tick comes between 1:00:00 and 1:09:00
            // later. For example, a draw of 7 gives 1:07:00.
            timer.Interval = TimeSpan.FromHours(1d) + TimeSpan.FromMinutes(new Random().Next(10));
            if (log.IsTraceEnabled)
            {
                log.Trace(string.Format(am.st(-495361805), timer.Interval));
            }
            if (newsController == null)
            {
                log.Error(am.st(-495361883));
                return;
            }
            if (log.IsDebugEnabled)
            {
                log.Debug(am.st(-495361860));
            }

            bool success = false;
            string language = UILanguage;
            // Only three UI language values are requested as they are. Any other language is
            // replaced by DefaultLanguage from the first attempt on.
            if (!UILanguage.Equals(am.st(-495326200)) && !UILanguage.Equals(am.st(-495340977)) && !UILanguage.Equals(am.st(-495340970)))
            {
                language = DefaultLanguage;
            }

            for (int attempt = 1; !success && attempt <= 5; attempt++)
            {
                // Attempts 4 and 5 always use DefaultLanguage, even when the UI language was one
                // of the accepted ones.
                if (attempt > 3)
                {
                    language = DefaultLanguage;
                    log.Warn(string.Format(am.st(-495361691), UILanguage, DefaultLanguage));
                }
                // The delay is (2^(attempt-1) - 1) * 500 ms: 0, 500, 1500, 3500 and 7500 ms for
                // attempts 1 to 5. The first attempt therefore runs without waiting.
                int delay = (int)((Math.Pow(2d, attempt - 1) - 1d) * 500d);
                if (delay > 0)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.Debug(am.st(-495361730), delay);
                    }
                    await Task.Delay(delay);
                }

                try
                {
                    List<News> newsList = await newsController.GetNewsAsync(language);
                    // A null list leaves the whole handler, so no later attempt runs and
                    // LatestNews keeps its previous content until the next tick.
                    if (newsList == null)
                    {
                        log.Error(am.st(-495361593));
                        return;
                    }

                    ObservableCollection<AbstractNewsItem> newsItems = new ObservableCollection<AbstractNewsItem>();
                    List<ChangelogItem> changelogs = new List<ChangelogItem>();
                    try
                    {
                        // Types are compared in lower case against the enum names. News items keep
                        // the order in which they arrive, and changelog entries are collected
                        // separately for grouping.
                        foreach (News news in newsList)
                        {
                            if (News.NewsType.news.ToString().Equals(news.Type.ToLower()))
                            {
                                // A missing Method becomes an empty string before the item is
                                // built.
                                string method = news.Method == null ? string.Empty : news.Method;
                                newsItems.Add(new NewsItem(news.Id, news.Type, news.Title, news.SubTitle, news.LangCode, news.ShortDate, news.AbsoluteUri, method, news.BannerFullPath));
                            }
                            else if (News.NewsType.changelog.ToString().Equals(news.Type.ToLower()))
                            {
                                // ParseDate's result is used as year at index 0 and month at index
                                // 1, both here and in the insertion loop below.
                                int[] date = ChangelogItem.ParseDate(news.ShortDate);
                                bool merged = false;
                                // Entries whose year and month match an existing group are
                                // appended to that group. For example, two changelog entries from
                                // the same month end up as one ChangelogItem holding two entries.
                                foreach (ChangelogItem changelog in changelogs)
                                {
                                    if (changelog.Year == date[0] && changelog.Month == date[1])
                                    {
                                        changelog.AddEntry(news.Id, news.ShortDate, news.SubTypeWithFallback, news.TitleAndContent);
                                        merged = true;
                                        break;
                                    }
                                }
                                if (!merged)
                                {
                                    // The first entry of a month supplies the group's id, type,
                                    // language code, date and URI. Later entries of that month
                                    // only add content through AddEntry.
                                    ChangelogItem changelog = new ChangelogItem(news.Id, news.Type, news.LangCode, news.ShortDate, news.AbsoluteUri, UILanguage);
                                    changelog.AddEntry(news.Id, news.ShortDate, news.SubTypeWithFallback, news.TitleAndContent);
                                    changelogs.Add(changelog);
                                }
                            }
                            else
                            {
                                // Items of any other type are logged and dropped.
                                log.Warn(am.st(-495361606) + news.Id.ToString() + am.st(-495361634) + news.Type);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception stops the loop at the failing item. Items already added are
                        // kept, and the fetch still goes on to ordering and read state.
                        log.Error(ex, am.st(-495361425));
                    }

                    try
                    {
                        // Only NewsItems are in the list at this point. The check expects dates in
                        // non-increasing order, and year 9999 makes the first item always pass. A
                        // newer date after an older one is logged but not reordered. ShortDate is
                        // read as year-month-day separated by '-'.
                        DateTime previous = new DateTime(9999, 1, 1);
                        foreach (AbstractNewsItem item in newsItems)
                        {
                            string[] parts = item.ShortDate.Split('-');
                            DateTime current = new DateTime(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]), Convert.ToInt32(parts[2]));
                            if (previous < current)
                            {
                                log.Error(am.st(-495361443));
                            }
                            previous = current;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A date that cannot be split or converted is only logged, and the items
                        // are used as they are.
                        log.Error(ex, am.st(-495361532));
                    }

                    // Each changelog goes before the first item of the same or an earlier year and
                    // month, which keeps newest-first order. For example, a changelog for month 5
                    // skips an item from month 6 of the same year and lands before an item from
                    // month 5. The break right after Insert is required, because changing the
                    // collection ends the running foreach. A changelog older than every item is
                    // appended.
                    foreach (ChangelogItem changelog in changelogs)
                    {
                        bool inserted = false;
                        foreach (AbstractNewsItem item in newsItems)
                        {
                            int[] date = ChangelogItem.ParseDate(item.ShortDate);
                            if (changelog.Year > date[0] || (changelog.Year == date[0] && changelog.Month >= date[1]))
                            {
                                newsItems.Insert(newsItems.IndexOf(item), changelog);
                                inserted = true;
                                break;
                            }
                        }
                        if (!inserted)
                        {
                            newsItems.Add(changelog);
                        }
                    }

                    // On later fetches, read flags are copied from the previous list by matching
                    // Id. Each match counts once toward readCount.
                    int readCount = 0;
                    if (LatestNews != null)
                    {
                        foreach (AbstractNewsItem item in newsItems)
                        {
                            foreach (AbstractNewsItem previousItem in LatestNews)
                            {
                                if (item.Id == previousItem.Id && previousItem.IsRead)
                                {
                                    item.IsRead = true;
                                    readCount++;
                                }
                            }
                        }
                    }
                    else
                    {
                        // On the first fetch there is no previous list, so a last-read id is
                        // looked up under the current user's registry. Only a value stored as int
                        // is taken into lastReadNewsId.
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(am.st(-495326109)))
                        {
                            if (key != null)
                            {
                                object value = key.GetValue(am.st(-495361291));
                                if (value is int storedId)
                                {
                                    try
                                    {
                                        lastReadNewsId = storedId;
                                        if (log.IsTraceEnabled)
                                        {
                                            log.Trace(am.st(-495361330) + lastReadNewsId.ToString());
                                        }
                                    }
                                    catch (FormatException)
                                    {
                                        log.Error(am.st(-495361356) + storedId.ToString());
                                    }
                                }
                            }
                        }
                        // A value of -1 means no id was found. Otherwise every item whose Id is at
                        // most the stored id counts as read. For example, with 40 stored, ids 38
                        // and 40 are read and 41 is not.
                        if (lastReadNewsId != -1)
                        {
                            foreach (AbstractNewsItem item in newsItems)
                            {
                                if (item.Id <= lastReadNewsId)
                                {
                                    readCount++;
                                    item.IsRead = true;
                                }
                            }
                        }
                    }

                    // Unread is total minus read. For example, 12 items with 5 marked read give 7.
                    UnreadNews = newsItems != null ? newsItems.Count - readCount : 0;
                    // Storing the marked list here lets the next tick copy read flags from it.
                    LatestNews = newsItems;
                    if (log.IsDebugEnabled)
                    {
                        log.Debug(am.st(-495361378));
                        foreach (AbstractNewsItem item in LatestNews)
                        {
                            log.Debug(item);
                        }
                        log.Debug(am.st(-495361165));
                    }
                    // Setting success ends the retry loop after this attempt.
                    success = true;
                }
                catch (WebException ex)
                {
                    // Network failures and any other exception from the whole attempt are logged.
                    // The loop then moves on to the next attempt after its delay.
                    log.Error(ex, am.st(-495361157));
                    success = false;
                }
                catch (Exception ex)
                {
                    log.Error(ex, am.st(-495361246));
                    success = false;
                }
                // After a fifth failed attempt the loop ends, and nothing more happens until the
                // timer fires again.
                if (!success)
                {
                    log.Info(am.st(-495361259));
                }
            }
        }

        private async Task ProcessBrandAsync(ATBrand brand, CancellationToken cancellationToken, bool force)
        {
            // Forwards to ATTools.eaw with this window's dispatcher and proxy, the caller's token
            // and force flag, and a fixed true as the last argument.
            await ATTools.eaw(Dispatcher, MiddleWareProxy, brand, cancellationToken, force, true);
        }

        /// <summary>
        /// Sends a final telemetry record carrying the usage counters and the session's elapsed
        /// milliseconds, then logs out of the server and closes the proxy.
        /// </summary>
        private async Task LogoutAsync(NetworkUsageCounter.NetworkUsageBytes usage)
        {
            try
            {
                try
                {
                    await MiddleWareProxy?.ServerMgr?.SendTelemetryAsync(null, null, am.st(-495361111), usage, sessionStopwatch.ElapsedMilliseconds, true, false);
                    await MiddleWareProxy?.ServerMgr?.Logout();
                    // Close is reached only when both awaited calls completed. An exception in
                    // either of them skips it.
                    MiddleWareProxy.Close();
                }
                catch (TaskCanceledException ex)
                {
                    log.Error(ex, am.st(-495361151));
                }
                catch (Exception ex)
                {
                    log.Error(ex, am.st(-495362973));
                }
            }
            finally
            {
                // The finally block runs OnMiddlewareClosed on the UI thread whether logout
                // succeeded, failed or was cancelled.
                Dispatcher.Invoke(() => OnMiddlewareClosed());
            }
        }

        private void UpdateStatusOnDispatcher(string text)
        {
            Dispatcher.Invoke(() => UpdateStatus(text));
        }

        /// <summary>
        /// Runs on the UI thread. Decoded vehicles are dropped unless the proxy is ready and the
        /// start panel is current. Otherwise the ECU selection view is shown and the vehicles are
        /// handed to it.
        /// </summary>
        private void ShowDecodedVehicles(RepeatedField<Gui.V1.DecodedVehicle> vehicles)
        {
            Dispatcher.Invoke(() =>
            {
                if (!MiddleWareProxy.IsReady)
                {
                    log.Info(am.st(-495362986));
                    return;
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug(am.st(-495362844), currentPanel);
                }
                if (currentPanel != startPanel)
                {
                    log.Info(am.st(-495362875));
                    return;
                }
                ShowPanel(ecuSelectionView);
                EcuSelectionPanel.ShowVehicles(vehicles);
            });
        }

        private Task<ATDetectionScriptList> DownloadDetectionScriptsAsync(string identifier, string revision)
        {
            // Returns the server task without awaiting it, so exceptions surface where the caller
            // awaits.
            return MiddleWareProxy.ServerMgr.DownloadDetectionScriptsAsync(identifier, revision);
        }

        /// <summary>
        /// Handles BackgroundWorker completion. succeeded becomes true only when there was no error
        /// and no cancellation. The flag is written before completed.Set, so a thread waiting on
        /// the event sees the final value once Wait returns.
        /// </summary>
        private static void HandleWorkerCompleted(RunWorkerCompletedEventArgs e, string source, string destination, ManualResetEventSlim completed, ref bool succeeded)
        {
            if (e.Error != null)
            {
                log.Error(e.Error, am.st(-495362714), source, destination);
            }
            else if (e.Cancelled)
            {
                log.Warn(am.st(-495362762), source, destination);
            }
            else
            {
                succeeded = true;
            }
            // Set is called for all three outcomes, so a waiting thread is never left blocked by
            // this handler.
            completed.Set();
        }

        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Escape passes a callback to HandleBackClick to any subscribers of
                // backClickRequested and always marks the key as handled.
                case Key.Escape:
                    if (log.IsDebugEnabled)
                    {
                        log.Debug(am.st(-495362609));
                    }
                    BackClickCallBackHandler handler = new BackClickCallBackHandler(HandleBackClick);
                    backClickRequested?.Invoke(handler);
                    e.Handled = true;
                    break;
                case Key.Return:
                    if (log.IsDebugEnabled)
                    {
                        log.Debug(am.st(-495362630));
                    }
                    // Return acts like the start button only on the start panel with a ready
                    // proxy. Otherwise the key is left unhandled.
                    if (GetActivePanel() != startPanel || !MiddleWareProxy.IsReady)
                    {
                        break;
                    }
                    StartButton_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.Space:
                    if (GetActivePanel() != LogPanel)
                    {
                        break;
                    }
                    // While a datalog is visible and the last log has not been uploaded, Space
                    // does not restart logging if the upload button has focus or the user answers
                    // No. In that case focus moves to the upload button and the key stays
                    // unhandled.
                    if (LogPanel.DatalogView.IsVisible && !LogPanel.HasUploadedLastLog)
                    {
                        // The || short-circuits, so no dialog is shown when the upload button
                        // already has focus.
                        if (Keyboard.FocusedElement.Equals(LogPanel.UploadButton) || MessageBoxResult.No == MessageBox.dyd(Dispatcher, string.Format(Properties.Resources.RestartDatalogWarningMsg, System.Environment.NewLine), MessageBoxButton.YesNo))
                        {
                            LogPanel.UploadButton.Focus();
                            e.Handled = false;
                            break;
                        }
                    }
                    await LogPanel.RestartDatalogAsync();
                    e.Handled = true;
                    break;
                default:
                    // Alt+F4 arrives as Key.System with SystemKey F4. Marking it handled blocks
                    // closing the window while the proxy reports the close button as disabled.
                    if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt && e.Key == Key.System && e.SystemKey == Key.F4)
                    {
                        if (!MiddleWareProxy.IsCloseButtonEnabled)
                        {
                            log.Info(am.st(-495362449));
                            e.Handled = true;
                        }
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.F)
                    {
                        // Ctrl+F switches quick search on only when the search control is enabled
                        // and quick search is not already on.
                        if (searchControl.IsEnabled && !searchControl.IsQuickSearch)
                        {
                            searchControl.IsQuickSearch = true;
                            searchControl.FocusSearchBox();
                            e.Handled = true;
                        }
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.H)
                    {
                        if (MiddleWareProxy.IsReady)
                        {
                            // Ctrl+H, Ctrl+L and Ctrl+P call the button handlers with null sender
                            // and arguments when the proxy is ready, and they leave e.Handled
                            // unchanged.
                            HistoryButton_Click(null, null);
                        }
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.L)
                    {
                        if (MiddleWareProxy.IsReady)
                        {
                            LogButton_Click(null, null);
                        }
                    }
                    else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.P && MiddleWareProxy.IsReady)
                    {
                        PrintButton_Click(null, null);
                    }
                    break;
            }
        }

        #region Dependency Properties and their properties

        /// <summary>
        /// Gets or sets the amount of unread <see cref="AbstractNewsItem"/>s.
        /// </summary>
        public int UnreadNews
        {
            get => (int)GetValue(UnreadNewsProperty);
            // Writes go through Dispatcher.Invoke, so NewsTimer_Tick can set the count after an
            // await whatever thread it resumes on.
            set => Dispatcher.Invoke(() => SetValue(UnreadNewsProperty, value));
        }

        /// <summary>
        /// Gets or sets a value indicating whether the <see cref="MainWindow.ProgressValue"/> (%)
        /// is determinated or not.
        /// </summary>
        public bool IsProgressBarIndeterminate
        {
            get => (bool)GetValue(IsProgressBarIndeterminateProperty);
            set => Dispatcher.Invoke(() => SetValue(IsProgressBarIndeterminateProperty, value));
        }

        /// <summary>
        /// Gets or sets the progress bar value.
        /// </summary>
        public double ProgressValue
        {
            get => (double)GetValue(ProgressValueProperty);
            // Unlike the other setters, this one queues its work with BeginInvoke and returns at
            // once. It writes pbbMain.Value directly, and any non-negative value switches the bar
            // out of indeterminate mode.
            set => Dispatcher.BeginInvoke(new InterlockedAction(() =>
            {
                pbbMain.Value = value;
                if (IsProgressBarIndeterminate && value >= 0)
                    IsProgressBarIndeterminate = false;
            }));
        }

        /// <summary>
        /// Gets or sets the image source of the progress bar.
        /// </summary>
        public ImageSource? ProgressBarSource
        {
            get => (ImageSource?)GetValue(ProgressBarSourceProperty);
            set => Dispatcher.Invoke(() => SetValue(ProgressBarSourceProperty, value));
        }

        /// <summary>
        /// Gets or sets the version of the application.
        /// <para>An odd minor version marks a beta version.</para>
        /// </summary>
        /// <value>The application version.</value>
        public string? AppVersion
        {
            get => (string?)GetValue(AppVersionProperty);
            // IsBetaGUI is derived only when the version has exactly three dot-separated parts: an
            // odd minor number gives true. For example, 2.3.1 gives 3 % 2 = 1, so true, and 2.4.0
            // gives false. Other shapes leave IsBetaGUI unchanged.
            set => Dispatcher.Invoke(() =>
            {
                SetValue(AppVersionProperty, value);

                if (AppVersion == null)
                    return;

                var versionParts = AppVersion.Split('.');
                if (versionParts.Length == 3)
                    IsBetaGUI = Convert.ToBoolean(Convert.ToInt32(versionParts[1]) % 2);
            });
        }

        /// <summary>
        /// Gets or sets the driver version of the adapter.
        /// </summary>
        /// <value>The adapter driver version.</value>
        public string? AdapterDriverVersion
        {
            get => (string?)GetValue(AdapterDriverVersionProperty);
            set => Dispatcher.Invoke(() => SetValue(AdapterDriverVersionProperty, value));
        }

        /// <summary>
        /// Gets or sets the firmware version of the adapter.
        /// </summary>
        /// <value>The adapter firmware version.</value>
        public string? AdapterFirmwareVersion
        {
            get => (string?)GetValue(AdapterFirmwareVersionProperty);
            set => Dispatcher.Invoke(() => SetValue(AdapterFirmwareVersionProperty, value));
        }

        /// <summary>
        /// Gets the network usage.
        /// </summary>
        /// <value>The network usage.</value>
        public NetworkUsageCounter.NetworkUsageBytes NetworkUsage
        {
            get => (NetworkUsageCounter.NetworkUsageBytes)GetValue(NetworkUsageProperty);
            // The setter is private, so only this class, for example the network-usage timer
            // handler, can change the displayed usage.
            private set => Dispatcher.Invoke(() => SetValue(NetworkUsageProperty, value));
        }

        /// <summary>
        /// Gets or sets the hardware version of an activated VCI.
        /// </summary>
        public ATHardwareVersion VciDeviceHardwareVersion
        {
            get => (ATHardwareVersion)GetValue(VciDeviceHardwareVersionProperty);
            set => Dispatcher.Invoke(() => SetValue(VciDeviceHardwareVersionProperty, value));
        }

        /// <summary>
        /// Gets or sets a value whether the hardware responded to the last ping.
        /// </summary>
        public bool IsHandshakeSuccessful
        {
            get => (bool)GetValue(IsHandshakeSuccessfulProperty);
            set => Dispatcher.Invoke(() => SetValue(IsHandshakeSuccessfulProperty, value));
        }

        /// <summary>
        /// Gets or sets a value indicating whether an update is available.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get => (bool)GetValue(IsUpdateAvailableProperty);
            set => Dispatcher.Invoke(() => SetValue(IsUpdateAvailableProperty, value));
        }

        /// <summary>
        /// Gets or sets whether data is read from the ECU or not.
        /// <para>Starting to read resets the progress.</para>
        /// </summary>
        public bool IsReadingData
        {
            get => (bool)GetValue(IsReadingDataProperty);
            // Starting to read resets ProgressValue before the flag is set. Stopping leaves the
            // progress as it is.
            set => Dispatcher.Invoke(() =>
            {
                if (value)
                    ProgressValue = 0;

                SetValue(IsReadingDataProperty, value);
            });
        }

        /// <summary>
        /// Gets or sets whether the server is reachable or not.
        /// </summary>
        /// <value>Indicates whether the server is reachable or not.</value>
        public bool IsServerReachable
        {
            get => (bool)GetValue(IsServerReachableProperty);
            set => Dispatcher.Invoke(() => SetValue(IsServerReachableProperty, value));
        }

        /// <summary>
        /// Gets or sets if ATWS is reachable.
        /// </summary>
        public bool IsWebSiteAvailable
        {
            get => (bool)GetValue(IsWebSiteAvailableProperty);
            set => Dispatcher.Invoke(() => SetValue(IsWebSiteAvailableProperty, value));
        }

        /// <summary>
        /// Gets or set wether an warning has been accepted or not.
        /// </summary>
        /// <value>Indicates wether a warning has been accepted or not.</value>
        public bool? IsAcceptWarnings
        {
            get => (bool?)GetValue(IsAcceptWarningsProperty);
            set => Dispatcher.Invoke(() => SetValue(IsAcceptWarningsProperty, value));
        }

        /// <summary>
        /// Gets or sets the log type to process.
        /// </summary>
        public uint LogTypeToProcess
        {
            get => (uint)GetValue(LogTypeToProcessProperty);
            set => Dispatcher.Invoke(() => SetValue(LogTypeToProcessProperty, value));
        }

        /// <summary>
        /// Gets or sets the logging time.
        /// </summary>
        public uint LoggingTime
        {
            get => (uint)GetValue(LoggingTimeProperty);
            set => Dispatcher.Invoke(() => SetValue(LoggingTimeProperty, value));
        }

        /// <summary>
        /// Gets or sets the log frequency.
        /// </summary>
        /// <value>The log frequency.</value>
        public double LogFrequency
        {
            get => (double)GetValue(LogFrequencyProperty);
            set => Dispatcher.Invoke(() => SetValue(LogFrequencyProperty, value));
        }

        #endregion

        /// <summary>
        /// Switches from the splash screen to the ECU selection once the middleware is ready.
        /// </summary>
        private void UpdateMenuVisibility()
        {
            // Does nothing until the proxy is ready and cen equals cgn. Only then are the panel
            // switch and DecodingComplete(null) called.
            if (!MiddleWareProxy.IsReady)
            {
                cdg.Info("UpdateMenuVisibility. Not yet ready, so quitting");
                return;
            }
            if (cen != cgn)
            {
                cdg.Info("UpdateMenuVisibility. Not in normal mode, so quitting");
                return;
            }
            ShowPanel(ceo);
            EcuSelectionPanel.DecodingComplete(null);
        }
    }
}
