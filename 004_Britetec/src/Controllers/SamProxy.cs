/*
 * Connects the main window to a remote service over one HttpClient: it keeps a support schedule
 * (opening hours) fetched from the server, and it posts support requests that carry zipped
 * diagnostics. The constructor starts a background fetch with up to three attempts. A fetched
 * schedule or the hard-coded fallback both go through the Schedule setter, which pushes the
 * opening-hours text and the open/closed state to the parent window. After each fetch a timer is
 * armed for the nearest of the next opening, the next closing or the remaining refetch interval.
 * The support-request methods POST a multipart body of a JSON message plus an in-memory zip, then
 * open or render the URL the server returns.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Britetec.Exceptions;
using Britetec.Models;
using Britetec.Tools;
using Newtonsoft.Json;
using NLog;
using QRCoder;
using Formatting = Newtonsoft.Json.Formatting;

namespace Britetec.Controllers
{
    /// <summary>
    /// Holds one HttpClient and at most one pending schedule timer per instance, and reports its
    /// state through the MainWindow it was given.
    /// </summary>
    public sealed class SamProxy
    {
        #region Fields

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor with BaseAddress set to _url, and reused by every
        /// request.
        /// </summary>
        private HttpClient _httpClient;
        private readonly MainWindow _parent;
        private readonly string _url;
        private readonly string _httpLocation;
        /// <summary>
        /// Despite the name, this holds the constructor's id and is appended to _url as the path of
        /// the support-request POST, not sent as a header.
        /// </summary>
        private readonly string _authorization;
        /// <summary>
        /// Runs once in practice: its Elapsed handler closes and clears it before doing anything
        /// else.
        /// </summary>
        private Timer _scheduleFetchTimer;
        /// <summary>
        /// Time left until the next server refetch, counted down by each timer setup and reset to 8
        /// hours (28,800,000 ms) once it reaches zero or below.
        /// </summary>
        private TimeSpan _scheduleFetchRetryInterval;
        private ATSupportSchedule _schedule;
        /// <summary>
        /// True after the fallback schedule was applied, false after a successful fetch.
        /// </summary>
        private bool _isUsingDefaultSchedule;

        #endregion

        #region Constructors

        public SamProxy(MainWindow parent, string url, string httpLocation, string id, string appName)
        {
            // The null checks run before the whitespace checks, so a null argument raises
            // ArgumentNullException and an empty or blank one raises ArgumentException.
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            _url = url                           ?? throw new ArgumentNullException(nameof(url));
            _httpLocation = httpLocation         ?? throw new ArgumentNullException(nameof(httpLocation));
            _authorization = id                  ?? throw new ArgumentNullException(nameof(id));

            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("\"url\" must not be null, empty or whitespace only");
            }

            if (string.IsNullOrWhiteSpace(httpLocation))
            {
                throw new ArgumentException("\"httpLocation\" must not be null, empty or whitespace only");
            }

            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("\"id\" must not be null, empty or whitespace only");
            }

            if (Logger.IsDebugEnabled)
            {
                // The id is masked as "***" so it never reaches the debug log.
                Logger.Debug("Initializing with URL(\"{0}\"), HTTP-Location(\"{1}\"), authorization(\"{2}\")", _url, _httpLocation, "***");
            }

            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(_url)
            };
            // Turning off Expect: 100-continue makes the multipart POSTs send their body right
            // away instead of waiting for an interim response.
            _httpClient.DefaultRequestHeaders.ExpectContinue = false;
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ATR", appName));

            _scheduleFetchRetryInterval = TimeSpan.FromMilliseconds(2.88E+07 /*i.e. 8 hours*/);
            // Returns at once; the fetch, the fallback and the first timer setup all run on a
            // thread-pool thread.
            TryFetchSchedule(3, null);
        }

        #endregion Constructors

        #region Properties

        public ATSupportSchedule Schedule
        {
            get { return _schedule; }
            // The value must be non-null: the setter calls ToString and IsOpenNow on it to refresh
            // the parent's opening-hours text and availability flag.
            set
            {
                _schedule = value;

                if (_parent != null)
                {
                    _parent.OpeningHours = _schedule.ToString();
                    _parent.IsSupportAvailable = _schedule.IsOpenNow(DateTime.Now);

                    Logger.Debug("UpdatedOpeningHours: {0}", _parent.IsSupportAvailable ? "IN" : "OUT");
                }
            }
        }

        public bool IsUsingDefaultSchedule
        {
            get { return _isUsingDefaultSchedule; }
            private set { _isUsingDefaultSchedule = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Fire-and-forget wrapper. It awaits the async fetch, falls back to the default schedule
        /// on WebException, and always arms the update timer in finally. onSuccess runs on the pool
        /// thread afterwards, and it also runs after a fallback, because that catch handles the
        /// failure.
        /// </summary>
        public void TryFetchSchedule(int numTries, Action onSuccess)
        {
            Logger.Info("Fetching UTC_offset");
            Task.Run(async () =>
            {
                try
                {
                    // The async overload either returns after setting Schedule or throws
                    // WebException once all attempts fail.
                    await TryFetchSchedule(numTries);
                    Logger.Info("Fetching scheduel failed. Will try again tomorrow");
                }
                catch (WebException)
                {
                    Logger.Error("Scedule fetching failed: WebException. falling back to default OpeningHours");
                    // If the fallback itself throws a FailureException, the finally still arms the
                    // timer, but the exception then leaves the task and onSuccess is not called.
                    UseDefaultSchedule();
                    _parent.MiddleWareProxy.SendTelemetry("OpeningHoursSetToDefault", isPositive: false);
                }
                finally
                {
                    try
                    {
                        // Timer setup errors are only logged here. An exception thrown out of
                        // Task.Run would not reach any caller.
                        SetupScheduleUpdateTimer();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Call trace:");
                        Logger.Error("Call trace end");
                    }
                }
                onSuccess?.Invoke();
            });
        }

        /// <summary>
        /// Builds an 08:00–17:00 schedule on days "1,2,3,4,5". It is stamped with the current time
        /// in the West European zone, so the schedule knows which offset its hours refer to.
        /// </summary>
        private void UseDefaultSchedule()
        {
            try
            {
                // Used when the zone lookup fails; otherwise replaced by the zone's current
                // whole-hour offset (1 in winter, 2 in summer).
                Int32 utcOffset = 1;
                DateTime timeUtc = DateTime.UtcNow;
                try
                {
                    TimeZoneInfo cet = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
                    utcOffset = cet.GetUtcOffset(timeUtc).Hours;
                }
                catch (Exception)
                {
                    // Not all systems provide that information.
                    Logger.Warn("Could not determine current UTC offset. Defaulting to GMT-1");
                }

                // Example: at 06:30:15 UTC in summer the offset is 2, so now is 08:30:15 and the
                // timestamp passed below reads "…T08:30:15+02:00".
                DateTime now = timeUtc.AddHours(utcOffset);
                // ATSupportSchedule takes opening, closing, days and a time ending in its offset
                // ("+01:00"); the hours are the default ones of SamProxy.2.cs.
                string tstamp = string.Format(
                    "{0}{1:00}:00",
                    utcOffset >= 0 ? "+" : string.Empty,
                    utcOffset);

                Schedule = new ATSupportSchedule(
                    "08:00:00",
                    "17:00:00",
                    "1,2,3,4,5",
                    string.Format(
                        "{0}T{1:00}:{2:00}:{3:00}{4}",
                        now.Date.ToString("yyyy-MM-dd"),
                        now.TimeOfDay.Hours.ToString("00"),
                        now.TimeOfDay.Minutes.ToString("00"),
                        now.TimeOfDay.Seconds.ToString("00"),
                        tstamp));
                IsUsingDefaultSchedule = true;

                Logger.Info("Schedule set to default");
            }
            catch (Exception ex)
            {
                // Any failure, including a bad timestamp, is wrapped so callers see a single
                // exception type.
                throw new FailureException("Default Opening hours", ex);
            }
        }
        
        /// <summary>
        /// Picks the shortest wait among the time to the next opening, the time to the next closing
        /// and the remaining refetch interval. The flag records whether the refetch interval won.
        /// Example: 8 h remaining, closing in 3 h, opening in 14 h gives a 3 h timer, flag false,
        /// and 5 h left. The next setup (opening in 15 h) gives a 5 h timer with flag true, and the
        /// interval resets to 8 h.
        /// </summary>
        private void SetupScheduleUpdateTimer()
        {
            // Only one timer may exist; a leftover one is closed so it cannot fire a second
            // handler.
            if (_scheduleFetchTimer != null)
            {
                Logger.Warn("Having previous timer - overwriting existing one");
                _scheduleFetchTimer.Close();
                _scheduleFetchTimer = null;
            }

            // Guarantees Schedule is non-null before NextOpenTime and NextCloseTime are called on
            // it.
            if (Schedule == null)
            {
                Logger.Debug("No schedule available, setting to default.");
                UseDefaultSchedule();
            }

            bool flag = false;
            try
            {
                TimeSpan toOpen   = Schedule.NextOpenTime();
                TimeSpan toClose  = Schedule.NextCloseTime();
                TimeSpan interval = _scheduleFetchRetryInterval;

                TimeSpan mini = (toOpen < toClose ? toOpen : toClose);
                // On a tie the refetch wins, so the flag is set and the elapsed handler fetches
                // instead of only re-evaluating the opening state.
                if (interval <= mini)
                {
                    mini = interval;
                    flag = true;
                }
                _scheduleFetchRetryInterval -= mini;
                // Once the countdown is used up, the next cycle starts a fresh 8-hour refetch
                // period.
                if (_scheduleFetchRetryInterval <= TimeSpan.FromMilliseconds(0.0))
                {
                    _scheduleFetchRetryInterval = TimeSpan.FromMilliseconds(2.88E+07 /*i.e. 8 hours*/);
                }
                
                // A zero or negative wait is rejected with FailureException instead of creating a
                // timer with that interval.
                if (mini.TotalMilliseconds <= 0.0)
                {
                    Logger.Error("Updaterate has been set to 0 or less");
                    throw new FailureException("Timer update rate setup");
                }

                _scheduleFetchTimer = new Timer(mini.TotalMilliseconds);
                // flag is captured by the closure, so each timer remembers whether its expiry
                // means "refetch" or "re-evaluate open state".
                _scheduleFetchTimer.Elapsed += delegate (object source, ElapsedEventArgs e)
                {
                    HandleScheduleFetchTimer(source, e, flag);
                };
                _scheduleFetchTimer.Start();
            }
            catch (Exception)
            {
                Logger.Error("Timer setup failed");
                throw;
            }
        }
        
        /// <summary>
        /// Runs on a timer thread. In the retry case it hands over to the fire-and-forget fetch,
        /// whose finally arms the next timer; otherwise it refreshes IsSupportAvailable and arms
        /// the next timer itself.
        /// </summary>
        private void HandleScheduleFetchTimer(object source, ElapsedEventArgs e, bool retry)
        {
            if (_scheduleFetchTimer != null)
            {
                // Clearing the field first keeps SetupScheduleUpdateTimer from logging an
                // overwrite warning for this already finished timer.
                _scheduleFetchTimer.Close();
                _scheduleFetchTimer = null;
            }

            if (retry)
            {
                TryFetchSchedule(3, null);
                return;
            }

            _parent.IsSupportAvailable = Schedule.IsOpenNow(DateTime.Now);
            Logger.Debug("handleScheduleFetchTimer: {0}", _parent.IsSupportAvailable ? "IN" : "OUT");

            try
            {
                SetupScheduleUpdateTimer();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Call trace:");
                Logger.Error("Call trace end");
            }
        }

        /// <summary>
        /// Makes up to maxRetries GET attempts back to back, with no delay. A non-success status is
        /// turned into a WebException inside the loop, so it is logged and retried like a network
        /// or JSON error. It returns true on the first success and otherwise throws. With
        /// maxRetries of 0 or less, no request is made and it throws at once.
        /// </summary>
        public async Task<bool> TryFetchSchedule(int maxRetries)
        {
            string uriFetch = string.Format(
                "{0}{1}",
                new Uri(_url), _httpLocation);
            for (int retry = 0; retry < maxRetries; ++retry)
            {
                try
                {
                    HttpResponseMessage response = await _httpClient.GetAsync(uriFetch);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        // Going through the Schedule setter also updates the parent window's
                        // opening hours and availability.
                        Schedule = ATSupportSchedule.FromJson(JsonConvert.DeserializeObject<ATSupportScheduleJsonParser>(json));
                        IsUsingDefaultSchedule = false;
                        return true;
                    }

                    throw new WebException(string.Format(
                            "{0}/workingHours/ returned HTTPStats: {1}", uriFetch, response.StatusCode));
                }
                catch (Exception ex)
                {
                    Logger.Error("Schedule fetching failed: try #{0} ({1})", retry + 1, ex.Message);
                }
            }

            throw new WebException(string.Format("{0}/workingHours/ failed after {1} retries", uriFetch, maxRetries));
        }

        /// <summary>
        /// Builds and POSTs a support request with a panel screenshot and console output, then
        /// returns the successful response for the caller to read. It sets MiddleWareProxy.IsReady
        /// to false and does not restore it; both public callers reset it and the panel flags in
        /// their finally blocks.
        /// </summary>
        private async Task<HttpResponseMessage> SendSupportRequestAsync(
            OperationPanel supportPanel,
            string fileName,
            ATProtocol protocol,
            string appName,
            string fileContent,
            string desc,
            string email)
        {
            OperationPanel opPanel = supportPanel; // https://stackoverflow.com/questions/23599263
            try
            {
                opPanel.IsSendingSupportRequest = true;

                ATSupportRequestMsg jsonBody = new ATSupportRequestMsg(
                     desc,
                     email,
                     fileName,
                     MainWindow.UILanguage == "de-DE" || MainWindow.UILanguage == "en-US" ? MainWindow.UILanguage : "en-US",
                     protocol.Brand.Id,
                     protocol.Model.Id,
                     protocol.ModelYearEngineId,
                     protocol.Ecu.Id,
                     protocol.Method.Id,
                     appName,
                     ATConstants.APP_VERSION);

                string jsonFileName = "data.json";
                _parent.MiddleWareProxy.IsReady = false;

                // The JSON part named "json" and the zip part named "file" share this multipart
                // body, in that order.
                MultipartFormDataContent multipartContent = new MultipartFormDataContent("------------");

                string jsonString = await Task.Run(() => JsonConvert.SerializeObject(jsonBody));

                StringContent stringContent = new StringContent(
                    jsonString,
                    Encoding.UTF8,
                    "application/json");
                stringContent.Headers.ContentDisposition = new ContentDispositionHeaderValue(
                    "attachment")
                {
                    Name = "\"json\"",
                };
                multipartContent.Add(stringContent);

                // Both archives write to this one stream; leaveOpen=true keeps it usable after
                // each ZipArchive is disposed and has written its directory.
                using (MemoryStream compressedZipData = new MemoryStream())
                {
                    // archive 1
                    using (ZipArchive archive = new ZipArchive(compressedZipData, ZipArchiveMode.Create, true))
                    {
                        // Generate compressed log data.
                        LogExporter exporter = new LogExporter(archive, _parent.MiddleWareProxy);

                        string cmdOutput = opPanel?.ConsoleContent ?? string.Empty;
                        exporter.AddActiveErrorReport(cmdOutput);

                        exporter.ExportActiveLogFiles();
                        exporter.ExportLiveProcessLogs();

                        if (opPanel != null)
                        {
                            // Rendering the panel touches WPF elements, so the screenshot is taken
                            // on the window's dispatcher thread.
                            ATTools.InvokeOnDispatcher(_parent.Dispatcher, () =>
                            {
                                opPanel.Opacity = 1;
                                _parent.RenderTarget(opPanel);
                                exporter.ExportTelemetryScreenShot();
                            });
                        }

                        exporter.ExportProcessLogsFromLogCarouselAndErrs();
                        exporter.ExportCANHistory(true);
                    }

                    // archive 2
                    using (ZipArchive archive = new ZipArchive(compressedZipData, ZipArchiveMode.Update, true))
                    {
                        LogExporter exporter = new LogExporter(archive, _parent.MiddleWareProxy);
                        exporter.ExportErrorLogFiles(compressedZipData.Length);
                    }

                    // Rewinds the stream so StreamContent uploads the zip from its first byte.
                    compressedZipData.Position = 0;
                    // Create content from stream.
                    HttpContent zipContent = new StreamContent(compressedZipData);
                    zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    // Set content disposition header.
                    zipContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        Name = "\"file\"",
                        FileName = jsonFileName,
                    };
                    multipartContent.Add(zipContent);

                    // Send the support request.
                    string uriSend = string.Format(
                        "{0}{1}",
                        new Uri(_url), _authorization);
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uriSend)
                    {
                        Content = multipartContent ?? throw new ArgumentNullException(nameof(multipartContent)),
                    };
                    // This extra header is sent only by this path, not by
                    // TrySendSupportRequestAsync.
                    request.Headers.Add("Application", "contact");

                    HttpResponseMessage response = await _httpClient.SendAsync(request);

                    if (!response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        Logger.Error(string.Format("{0}: Support Request via HTTPS failed: {1}", response.StatusCode, content));
                        // The response body is logged first; the thrown exception carries only the
                        // URI.
                        throw new WebException(string.Format("{0} failed", uriSend));
                    }
                    return response;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Support request:");
                throw exception;
            }
        }

        /// <summary>
        /// Standalone variant without a panel: the description is suffixed with the app name and
        /// version, and no screenshot, console report or Application header is added. On success it
        /// passes the URL from the response JSON to Process.Start. It returns true or throws, and
        /// finally restores IsReady.
        /// </summary>
        public async Task<Boolean> TrySendSupportRequestAsync(
            string fileName,
            ATProtocol protocol,
            string desc,
            string email)
        {
            try
            {
                var jsonBody = new ATSupportRequestMsg(
                    string.Format("{0} ({1} {2})", desc, ATConstants.APP_NAME, ATConstants.APP_VERSION),
                    email,
                    fileName,
                    MainWindow.UILanguage == "de-DE" || MainWindow.UILanguage == "en-US" ? MainWindow.UILanguage : "en-US",
                    protocol.Brand.Id,
                    protocol.Model.Id,
                    protocol.ModelYearEngineId,
                    protocol.Ecu.Id,
                    protocol.Method.Id,
                    ATConstants.APP_NAME,
                    ATConstants.APP_VERSION);

                string jsonFileName = "data.json";
                _parent.MiddleWareProxy.IsReady = false;
                var multipartContent = new MultipartFormDataContent("------------");

                var JsonString = await Task.Run(() => JsonConvert.SerializeObject(jsonBody));

                var stringContent = new StringContent(
                    JsonString,
                    Encoding.UTF8,
                    "application/json");
                stringContent.Headers.ContentDisposition = new ContentDispositionHeaderValue(
                    "attachment")
                {
                    Name = "\"json\"",
                };
                multipartContent.Add(stringContent);

                using (MemoryStream compressedZipData = new MemoryStream())
                {
                    // archive 1
                    using (ZipArchive archive = new ZipArchive(compressedZipData, ZipArchiveMode.Create, true))
                    {
                        // Generate compressed log data.
                        LogExporter exporter = new LogExporter(archive, _parent.MiddleWareProxy);

                        exporter.ExportActiveLogFiles();
                        exporter.ExportLiveProcessLogs();
                        exporter.ExportProcessLogsFromLogCarouselAndErrs();

                        exporter.ExportCANHistory(true);
                    }

                    // archive 2
                    using (ZipArchive archive = new ZipArchive(compressedZipData, ZipArchiveMode.Update, true))
                    {
                        LogExporter exporter = new LogExporter(archive, _parent.MiddleWareProxy);
                        // As in SendSupportRequestAsync, error logs are appended in a second
                        // Update-mode pass over the same stream.
                        exporter.ExportErrorLogFiles(compressedZipData.Length);
                    }

                    compressedZipData.Position = 0;
                    // Create content from stream.
                    var zipContent = new StreamContent(compressedZipData);
                    zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    // Set content disposition header.
                    zipContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        Name = "\"file\"",
                        FileName = jsonFileName,
                    };
                    multipartContent.Add(zipContent);

                    // Send the support request.
                    string uriSend = string.Format(
                        "{0}{1}",
                        new Uri(_url), _authorization);
                    var request = new HttpRequestMessage(HttpMethod.Post, uriSend)
                    {
                        Content = multipartContent ?? throw new ArgumentNullException(nameof(multipartContent)),
                    };

                    var response = await _httpClient.SendAsync(request);

                    if (!response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        Logger.Error(string.Format("{0}: Support Request via HTTPS failed: {1}", response.StatusCode, content));
                        throw new WebException(string.Format("{0} failed", uriSend));
                    }
                    else
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        SupportRequestURL urlData = JsonConvert.DeserializeObject<SupportRequestURL>(json);

                        System.Diagnostics.Process.Start(urlData.url);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Support request:");
                throw exception;
            }
            finally
            {
                _parent.MiddleWareProxy.IsReady = true;
            }
            return true;
        }


        /// <summary>
        /// Sends the support request, then encodes the returned URL as a QR code (error correction
        /// level L) for display in WPF. The finally resets the panel's sending flags, marks the
        /// request as sent and restores IsReady whether or not the request succeeded.
        /// </summary>
        public async Task<BitmapSource> GetDonationQRCodeAsync(
            OperationPanel supportPanel,
            string fileName,
            ATProtocol protocol,
            string appName,
            string fileContent,
            string desc,
            string email)
        {
            try
            {
                HttpResponseMessage response = await SendSupportRequestAsync(supportPanel, fileName, protocol, appName, fileContent, desc, email);
                var json = await response.Content.ReadAsStringAsync();
                SupportRequestURL urlData = JsonConvert.DeserializeObject<SupportRequestURL>(json);

                BitmapSource qrCode;
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // Erstellen eines QR-Codes aus dem Inhalt
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(urlData.url, QRCodeGenerator.ECCLevel.L);
                QRCode code = new QRCode(qrCodeData);

                // Generieren der Grafik (als System.Drawing.Image) aus dem QR-Code
                // pixelPerModule kann zum Skalieren angepasst werden
                var qrCodeImage = code.GetGraphic(20);

                // Konvertieren des QR-Codes in ein BitmapSource für die Darstellung in WPF
                qrCode = Imaging.CreateBitmapSourceFromHBitmap(
                    qrCodeImage.GetHbitmap(),
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                return qrCode;
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Support request:");
                throw exc;
            }
            finally
            {
                supportPanel.IsSendingSupportRequest = false;
                supportPanel.SupportRequestSent = true;
                supportPanel.SupportButtonIsIndeterminate = false;
                _parent.MiddleWareProxy.IsReady = true;
            }
        }

        /// <summary>
        /// Same request path as the QR-code variant, but it passes the returned URL to
        /// Process.Start. It returns true or rethrows, and its finally leaves the panel and IsReady
        /// in the same state as the QR-code variant.
        /// </summary>
        public async Task<Boolean> TryOpenPriceCalculationInBrowserAsync(
            OperationPanel supportPanel,
            string fileName,
            ATProtocol protocol,
            string appName,
            string fileContent,
            string desc,
            string email)
        {
            try
            {
                HttpResponseMessage response = await SendSupportRequestAsync(supportPanel, fileName, protocol, appName, fileContent, desc, email);
                var json = await response.Content.ReadAsStringAsync();
                SupportRequestURL urlData = JsonConvert.DeserializeObject<SupportRequestURL>(json);
                System.Diagnostics.Process.Start(urlData.url);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Support request:");
                throw exception;
            }
            finally
            {
                // Runs on failure too, so SupportRequestSent becomes true even when the request
                // threw.
                supportPanel.IsSendingSupportRequest = false;
                supportPanel.SupportRequestSent = true;
                supportPanel.SupportButtonIsIndeterminate = false;
                _parent.MiddleWareProxy.IsReady = true;
            }
        }
        #endregion Methods
    }
}
