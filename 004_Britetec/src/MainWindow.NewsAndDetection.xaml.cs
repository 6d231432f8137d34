/*
 * Runs background work for the main window: polling network usage, fetching news on a timer with
 * retries, logging out devices, loading cached brand logos, reporting splash progress, switching
 * to ECU selection and running detection scripts. Network usage and news are driven by
 * DispatcherTimer ticks, so their handlers run on the UI thread and update window properties such
 * as NetworkUsage, LatestNews and UnreadNews. The news fetch builds one merged list: plain news
 * first, then changelogs grouped by year and month and inserted by date. Read flags come from the
 * previous list or, on the first fetch, from a last-read id stored in the registry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Runtime.ExceptionServices;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;
using Britetec.Tools;

using Britetec.Hardware;

using Gui.V1;

using Google.Protobuf.Collections;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        #region Private Methods

        /// <summary>
        /// Observes the network usage of the given counter on each tick of the timer.
        /// </summary>
        private void MonitorNetworkUsage(NetworkUsageCounter networkUsageCounter,
            DispatcherTimer networkUsageTimer)
        {
            // Captured by both lambdas: the background task sets it once, and each tick checks it,
            // so ticks do nothing until the counter has reported ready.
            var isCounterReady = false;

            // Reading IsReady happens on a thread-pool thread, so any time it takes is not spent
            // on the caller's thread.
            Task.Run(() =>
            {
                var isReady = networkUsageCounter.IsReady;
                isCounterReady = isReady;

                if (logger.IsDebugEnabled)
                    logger.Debug("Network usage counter ready: {0}", isReady);
            });

            // Only attaches the handler; starting the timer is left to the caller. Ticks are
            // skipped while there is no proxy, no device mode, or the counter is not ready.
            networkUsageTimer.Tick += (_, _) =>
            {
                if (MiddleWareProxy == null)
                    return;

                if (MiddleWareProxy.DeviceMode == DeviceMode.None)
                    return;

                if (!isCounterReady)
                    return;

                var networkUsage = networkUsageCounter.NetworkUsage;
                if (networkUsage != null)
                {
                    if (logger.IsTraceEnabled)
                        logger.Trace("Network usage: {0} bytes sent, {1} bytes received",
                            networkUsage.TxBytes, networkUsage.RxBytes);

                    // Assigns only when CompareTo reports a difference, so an unchanged reading is
                    // not written back to the property.
                    if (networkUsage.CompareTo(NetworkUsage) != 0)
                        NetworkUsage = networkUsage;
                }
            };
        }

        /// <summary>
        /// Fetches the latest news and changelogs from the online controller.
        /// </summary>
        private async void GetLatestNewsPerJson(object? sender, EventArgs evarg)
        {
            // The sender must be the timer, because each run resets that timer's interval for the
            // following tick.
            if (sender is not DispatcherTimer dsp)
            {
                logger.Error("Cannot fetch news as sender is no " +
                                nameof(DispatcherTimer));
                return;
            }

            // Random.Next(10) yields 0 to 9, so the next fetch comes 1:00 to 1:09 later; for
            // example 7 gives 1 hour 7 minutes.
            dsp.Interval = TimeSpan.FromHours(1) +
                TimeSpan.FromMinutes(new Random().Next(10));

            if (logger.IsTraceEnabled)
                logger.Trace($"Next news fetch in {dsp.Interval}");

            if (_newsProxy == null)
            {
                logger.Error("Online Controller not initialized, cannot fetch news");
                return;
            }

            if (logger.IsDebugEnabled)
                logger.Debug("Fetching latest news...");

            var isNewsFetched = false;
            var locale = UILanguage;

            // Only EN, DE and IT are requested in the UI language; any other language uses
            // DefaultUILanguage from the first try.
            if (!UILanguage.Equals(LanguageConstsImpl.LANGUAGE_EN) &&
                !UILanguage.Equals(LanguageConstsImpl.LANGUAGE_DE) &&
                !UILanguage.Equals(LanguageConstsImpl.LANGUAGE_IT))
            {
                locale = DefaultUILanguage;
            }

            // At most five tries. The loop ends early once a try sets isNewsFetched; if all five
            // fail, LatestNews and UnreadNews keep their old values.
            for (var tryCounter = 1; !isNewsFetched && tryCounter <= 5; tryCounter++)
                // Calculate the delay based on exponential backoff
                // Base case (0th indexing) is: no previous tries
                //      (2^0 - 1) * 500 = 0
                //      Second case: failed before, e.g., 2 tries
                //      (2^1 - 1) * 500 = 500
                //      Third case:  (2^2 - 1) * 500 = 1,500
                //      Fourth case: (2^3 - 1) * 500 = 3,500
                //      Fifth case:  (2^4 - 1) * 500 = 7,500
                //
                // Used for waiting ([seconds] * 1,000)

            {
                // Tries 4 and 5 always use DefaultUILanguage, even when the UI language is
                // supported.
                if (tryCounter > 3)
                {
                    locale = DefaultUILanguage;
                    logger.Warn($"Could not fetch news pipe for UI language {UILanguage}! " +
                            $"Falling back to language {DefaultUILanguage}");
                }

                // With tryCounter 1 the delay is 0, so the first try runs at once; try 5 waits
                // 7,500 ms.
                var delay = (int)((Math.Pow(2, tryCounter - 1) - 1) * 500);

                if (delay > 0)
                {
                    if (logger.IsDebugEnabled)
                        logger.Debug("Waiting {0} ms before next fetch try.", delay);

                    await Task.Delay(delay);
                }

                try
                {
                    var latestNews = await _newsProxy.GetNews(locale);
                    // A null result leaves the whole method without further tries, unlike an
                    // exception, which leads to the next try.
                    if (latestNews == null)
                    {
                        logger.Error("Getting latest news returned null.");
                        return;
                    }

                    // Plain news items go straight into this list; changelog entries are first
                    // grouped in changelogs and merged in afterwards.
                    ObservableCollection<AbstractNewsItem> fetchedNews = [];

                    var changelogs = new List<ChangelogItem>();

                    try
                    {
                        foreach (var news in latestNews)
                        {
                            // The lowercased feed type is compared with the enum member name, so
                            // "News" and "news" both match.
                            if (News.NewsType.news.ToString().Equals(news.Type.ToLower()))
                            {
                                var nwMethod = news.Method == null ? string.Empty : news.Method;

                                NewsItem newsItem = new(news.Id, news.Type, news.Title, news.SubTitle,
                                    news.LangCode, news.ShortDate, news.AbsoluteUri, nwMethod,
                                    news.BannerFullPath);

                                fetchedNews.Add(newsItem);
                            }
                            else if (News.NewsType.changelog.ToString().Equals(news.Type.ToLower()))
                            {
                                // GetDate returns the year at index 0 and the month at index 1, as
                                // used in the comparisons below.
                                var yearMonth = ChangelogItem.GetDate(news.ShortDate);
                                var foundYearMonthEntryAlready = false;
                                // Linear search keeps one ChangelogItem per year and month; later
                                // entries of the same month are appended to the existing item.
                                foreach (var changelogEntry in changelogs)
                                {
                                    if (changelogEntry.Year == yearMonth[0] &&
                                        changelogEntry.Month == yearMonth[1])
                                    {
                                        changelogEntry.AddChangelogEntry(news.Id, news.ShortDate,
                                            news.SubTypeWithFallback,
                                            news.TitleAndContent);
                                        foundYearMonthEntryAlready = true;
                                        break;
                                    }
                                }
                                if (!foundYearMonthEntryAlready)
                                {
                                    // The first entry of a month supplies the item's id, date and
                                    // URI; the UI language, not the possibly replaced locale, is
                                    // passed in.
                                    var changelogItem = new ChangelogItem(news.Id, news.Type, news.LangCode,
                                    news.ShortDate, news.AbsoluteUri, UILanguage);
                                    changelogItem.AddChangelogEntry(news.Id, news.ShortDate,
                                        news.SubTypeWithFallback,
                                            news.TitleAndContent);

                                    changelogs.Add(changelogItem);
                                }
                            }
                            else
                            {
                                logger.Warn($"News with id {news.Id} cannot be processed or " +
                                    $"assigned, because of unknown type {news.Type}");
                            }
                        }
                    }
                    catch (Exception any)
                    {
                        // An exception stops processing the remaining feed entries, but the items
                        // built so far are still used.
                        logger.Error(any, "Processing fetched news failed.");
                    }

                    // Checking the order of the news
                    try
                    {
                        // The check expects newest first: each date must not be later than the one
                        // before. The far-future start date lets the first item pass. For example,
                        // 2024-05-03 followed by 2024-06-01 is logged as an error. ShortDate is
                        // split on '-' as year, month and day.
                        var dateOfNextNews = new DateTime(9999, 01, 01);
                        foreach (var newsItem in fetchedNews)
                        {
                            var fetchedDate = newsItem.ShortDate.Split('-');
                            var nextDate = new DateTime(Convert.ToInt32(fetchedDate[0]),
                                        Convert.ToInt32(fetchedDate[1]), Convert.ToInt32(fetchedDate[2]));
                            if (dateOfNextNews < nextDate)
                            {
                                // Order of given news wrong
                                logger.Error("News not in proper order (chronological)!");
                            }
                            // Only logs; the list keeps its order and changelogs have not been
                            // inserted yet at this point.
                            dateOfNextNews = nextDate;
                        }
                    }
                    catch (Exception any)
                    {
                        logger.Error(any, "Checking order of news failed.");
                    }

                    // Inserting changelog at the right position
                    foreach (var changelog in changelogs)
                    {
                        // Changelogs are merged in the order they were first met in the feed.
                        var inserted = false;
                        foreach (AbstractNewsItem news in fetchedNews)
                        {
                            var newsDate = ChangelogItem.GetDate(news.ShortDate);
                            // The changelog goes before the first item whose year and month are
                            // together not later than its own. That item may also be a changelog
                            // inserted earlier. The break is required because Insert changes the
                            // collection being enumerated.
                            if (changelog.Year > newsDate[0] ||
                                (changelog.Year == newsDate[0] && changelog.Month >= newsDate[1]))
                            {
                                fetchedNews.Insert(fetchedNews.IndexOf(news), changelog);
                                inserted = true;
                                break;
                            }
                        }
                        // No item of the same or an earlier month was found, so the changelog goes
                        // to the end.
                        if (!inserted) // Older changelog
                            fetchedNews.Add(changelog);
                    }

                    var readNewsCounter = 0;
                    // With a previous list, an item counts as read when an item with the same Id
                    // was marked read there.
                    if (LatestNews != null)
                    {
                        // Take over read's
                        foreach (var fetchedNewsItem in fetchedNews)
                        {
                            foreach (var oldNewsItem in LatestNews)
                            {
                                if (fetchedNewsItem.Id == oldNewsItem.Id)
                                {
                                    if (oldNewsItem.IsRead)
                                    {
                                        fetchedNewsItem.IsRead = true;
                                        readNewsCounter++;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only used when no list exists yet. The value is applied only if the
                        // registry stores it as an int; a missing key or another type leaves
                        // _lastReadNewsId unchanged.
                        if (Registry.CurrentUser.OpenSubKey(Properties.Settings.Default.RegistryPath)?.GetValue(ATConstants.REGISTRY_LAST_READ_NEWS_ID) is int lastId)
                        {
                            try
                            {
                                _lastReadNewsId = lastId;
                                if (logger.IsTraceEnabled)
                                    logger.Trace("Last read news id restored: " + _lastReadNewsId);
                            }
                            catch (FormatException)
                            {
                                logger.Error("Converting restored last read news id failed! " +
                                              "Restored id: " + lastId);
                            }
                        }

                        // -1 means no last-read id. Every item whose Id is not above the stored id
                        // is marked read; for a stored id of 40, ids 38 and 40 become read and 41
                        // stays unread.
                        if (_lastReadNewsId != -1)
                        {
                            foreach (var fetchedNewsItem in fetchedNews)
                            {
                                if (fetchedNewsItem.Id <= _lastReadNewsId)
                                {
                                    readNewsCounter++;
                                    fetchedNewsItem.IsRead = true;
                                }
                            }
                        }
                    }

                    // Updating values
                    UnreadNews = fetchedNews != null
                        ? fetchedNews.Count - readNewsCounter
                        : 0;

                    // UnreadNews is set before LatestNews, so both already reflect the new fetch
                    // once LatestNews is assigned.
                    LatestNews = fetchedNews;

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Processed news:");
                        foreach (var newsItem in LatestNews)
                            logger.Debug(newsItem);
                        logger.Debug("End of processed news.");
                    }

                    // Ends the retry loop; both catch blocks below leave it false so the next try
                    // runs.
                    isNewsFetched = true;
                }
                catch (WebException e)
                {
                    logger.Error(e, "Fetching news from WebServer failed!");
                    isNewsFetched = false;
                }
                catch (Exception e)
                {
                    logger.Error(e,
                        "Fetching news from WebServer failed because of an unexpected Exception!");
                    isNewsFetched = false;
                }

                if (!isNewsFetched)
                    logger.Info("Fetching latest news in next try.");
            }
        }

        /// <summary>
        /// Sends a telemetry record with the current network usage and the stopwatch's elapsed
        /// milliseconds, then logs out and closes the proxy. If the proxy or its server manager is
        /// null, the awaited expression is null and the exception lands in the general catch. The
        /// finally block hides the blur overlay in every case.
        /// </summary>
        private async Task LogoutDevicesAsync()
        {
            try
            {
                await MiddleWareProxy?.ServerMgr?.SendTelemetryAsync(null, null,
                    "BROKER_LOG_OUT_DEVICES_NETWORK_USAGE",
                    NetworkUsage, _stopwatch.ElapsedMilliseconds, true)!;

                await MiddleWareProxy?.ServerMgr?.Logout()!;

                MiddleWareProxy.Close();
            }
            catch (TaskCanceledException e)
            {
                // A TaskCanceledException is logged as the middleware not responding; the overlay
                // is still hidden in finally.
                logger.Error(e, "Logging out due to middleware did not respond:");
            }
            catch (Exception f)
            {
                logger.Error(f, $"Exception occured while {nameof(LogoutDevicesAsync)}():");
            }
            finally
            {
                // Invoke runs the visibility check on the UI thread whichever thread runs the
                // finally block.
                Dispatcher.Invoke(() =>
        {
            if (mainWindow.Visibility == Visibility.Visible)
            {
                blurOverlay.Visibility = Visibility.Collapsed;
            }
        });
            }
        }

        private async Task WaitAndSearchForBrand(ATBrand brand, CancellationToken token, bool isLastTry)
        {
            // Passes true as the final argument; the brand, token and last-try flag are passed
            // through unchanged.
            await ATTools.LoadBrandLogoAsync(Dispatcher, MiddleWareProxy, brand, token, isLastTry, true);
        }

        /// <summary>
        /// Returns one tuple per brand in input order; the logo is null when no cached URI exists
        /// or loading it fails, so one bad logo does not stop the others.
        /// </summary>
        private List<Tuple<ATBrand, BitmapSource?>> GetBrandLogos(List<ATBrand> knownLatestBrands,
            MwProxy middleWareProxy, bool darkMode)
        {
            var returnList = new List<Tuple<ATBrand, BitmapSource?>>(knownLatestBrands.Count);

            foreach (var brand in knownLatestBrands)
            {
                BitmapSource? brandLogo = null;
                var manufacturerLogoUri = middleWareProxy.GetCachedManufacturerLogoUri(brand.Id,
                    darkMode);

                if (manufacturerLogoUri != null)
                {
                    try
                    {
                        // Create a BitmapImage
                        BitmapImage bitmapImageLogo = new();
                        bitmapImageLogo.BeginInit();

                        bitmapImageLogo.UriSource = manufacturerLogoUri;
                        // OnLoad reads the image completely during EndInit, so the cached file is
                        // not held open afterwards.
                        bitmapImageLogo.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImageLogo.EndInit();
                        bitmapImageLogo.Freeze(); // Make it cross-thread accessible

                        brandLogo = bitmapImageLogo;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Loading cached manufacturer logo for {0} failed.",
                            brand.Name);
                    }
                }

                returnList.Add(new Tuple<ATBrand, BitmapSource?>(brand, brandLogo));
            }

            return returnList;
        }

        private void ShowProgress(string text)
        {
            // BeginInvoke queues the update and returns at once, so this can be called from any
            // thread; the returned operation is discarded.
            _=Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                SplashScreen.LoadingStatusMessage = text;
            }));
        }

        private void RequestDecodedVehicleList(RepeatedField<DecodedVehicle> vehicleList)
        {
            // Invoke blocks the caller until the panel switch has run on the UI thread.
            Dispatcher.Invoke(() =>
            {
                if (!MiddleWareProxy.IsReady)
                {
                    logger.Info("Not loading EcuSelectionController (Controller not ready)");
                    return;
                }

                if (logger.IsDebugEnabled)
                    logger.Debug("{0}", _currentPanel);

                // A vehicle list that arrives after another panel replaced the splash screen is
                // dropped, so it does not override the user's current panel.
                if (_currentPanel != SplashScreen)
                {
                    logger.Info("Not loading EcuSelectionController because other Controller was loaded in" +
                                    " the meantime");
                    return;
                }

                // The ECU selection panel is shown first, then given the vehicle list.
                RenderTarget(EcuSelection);

                EcuSelectionPanel.LoadDecodedVehicleList(vehicleList);
            });
        }

        /// <summary>
        /// Downloads the detection scripts of a brand.
        /// </summary>
        private Task<ATDetectionScriptList> DownloadDetectionScriptsAsync(string brand, string encryptPath)
        {
            // Task.Run unwraps the task returned by the async download, so the caller awaits the
            // script list itself.
            return Task.Run(() => MiddleWareProxy.ServerMgr.DownloadDetectionScriptsAsync(brand, encryptPath));
        }

        /// <summary>
        /// Runs the given worker and waits until it has completed.
        /// </summary>
        /// <returns>True if the worker completed without error and was not cancelled.</returns>
        private static bool RunDetectionWorker(BackgroundWorker worker, string brand, string scriptName)
        {
            // Set from the completion handler and read after Wait returns, once the handler has
            // finished.
            var isSuccessful = false;
            using var workerCompleted = new ManualResetEventSlim(false);

            // Attached before the worker starts so the completion cannot be missed; only a run
            // with no error and no cancellation counts as success.
            worker.RunWorkerCompleted += (_, e) =>
            {
                if (e.Error != null)
                {
                    logger.Error(e.Error, "Executing detection script of {0} ({1}) failed.",
                        brand, scriptName);
                }
                else if (e.Cancelled)
                {
                    logger.Warn("Executing detection script of {0} ({1}) was cancelled.",
                        brand, scriptName);
                }
                else
                {
                    isSuccessful = true;
                }

                workerCompleted.Set();
            };

            // Started from a pool thread, where BackgroundWorker captures no UI synchronization
            // context, so RunWorkerCompleted can run while the calling thread is blocked in Wait.
            Task.Run(() => worker.RunWorkerAsync());
            // Blocks the calling thread until the completion handler signals; the using
            // declaration disposes the event after the method returns.
            workerCompleted.Wait();

            return isSuccessful;
        }

        #endregion Private methods

    }
}
