/*
 * Fetches a support schedule over HTTP, publishes it to the main window, and uploads support
 * archives built from local logs. The constructor sets up one shared HttpClient and starts a
 * background download through QueueRefresh. When the download fails, a built-in weekday schedule
 * is used instead. After every download or fallback, SetupOpMiddleWareCheckTimer arms a single
 * timer. Its callback either only recomputes availability or, when the retry budget in
 * _remainingTimeToTry is used up, starts a new download, which re-arms the timer. The three
 * support methods share one flow: build a multipart form with a JSON request part and an in-memory
 * archive part, POST it, then open or encode the URL the service returns.
 */
using Britetec.Exceptions;
using Britetec.Models;
using Britetec.Tools;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Britetec.Controllers {
    /*
     *
     *  IMPORTANT: All methods of this class are expected to run asynchronously off the main thread.
     *  No result is to be returned that needs to run on the main thread to properly bind this to a control!!!
     *
     */
    public sealed class SamProxy {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     HTTP Client with reusable socket handle
        /// </summary>
        private HttpClient _client;
        /// <summary>
        ///     Reference to the main window
        /// </summary>
        private readonly MainWindow _mainWindowForBinding;
        /// <summary>
        ///     URL to the SAM web API
        /// </summary>
        private readonly string _endpointUrl;
        /// <summary>
        ///     URL part for the opening hours service.
        ///     Will be appended to 'endpointUrl'
        /// </summary>
        private readonly string _opentimeUrl;
        /// <summary>
        ///     URL part for the support request service.
        ///     Will be appended to 'endpointUrl
        /// </summary>
        private readonly string _supportrequestUrl;

        /// <summary>
        ///     The planner used for the opening hours lookup
        /// </summary>
        private Timer _timer;
        /// <summary>
        ///     The remaining time to trying to download opening hours
        /// </summary>
        private TimeSpan _remainingTimeToTry;
        /// <summary>
        ///     The opening hours as parsed from the service
        /// </summary>
        private ATSupportSchedule _openingHours;
        /// <summary>
        ///     true, if the <see cref="_openingHours"/> are the default ones
        ///     because none could be downloaded
        /// </summary>
        bool _isUsingDefaultSchedule = false;

        /// <summary>
        ///     The current support schedule
        /// </summary>
        public ATSupportSchedule Schedule {
            get {
                return _openingHours;
            }
            set {  
                // Each assignment also pushes the schedule text and the availability at the
                // current local time to the main window, so the window always reflects the latest
                // schedule. The value is dereferenced without a null check.
                _openingHours = value;
                if (_mainWindowForBinding != null) {
                    _mainWindowForBinding.OpeningHours = _openingHours.ToString();
                    _mainWindowForBinding.IsSupportAvailable = _openingHours.isAvailable(DateTime.Now);
                    logger.Debug("Support availability set to {}", (_mainWindowForBinding.IsSupportAvailable) ? "available" : "not available");
                }
            }
        }

        /// <summary>
        ///     True, if the current <see cref="Schedule"/> are using the builtin
        ///     default schedule because the schedule could not be downloaded
        /// </summary>
        public bool IsUsingDefaultSchedule {
            get {
                return _isUsingDefaultSchedule;
            }
            private set {
                _isUsingDefaultSchedule = value;
            }
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="mainWindow">Reference to the main window</param>
        /// <param name="endpointUrl">URL to the sam web API</param>
        /// <param name="opentimeUrl">URL path to the opening hours service</param>
        /// <param name="supportrequestUrl">URL path to the support request service</param>
        /// <param name="softwareTag">The software tag sent in the user agent</param>
        public SamProxy(MainWindow mainWindow, string endpointUrl, string opentimeUrl, string supportrequestUrl, string softwareTag) {
            // Null checks run before the whitespace checks, so a null argument raises
            // ArgumentNullException and an empty or blank one raises ArgumentException.
            _mainWindowForBinding = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _endpointUrl = endpointUrl ?? throw new ArgumentNullException(nameof(endpointUrl));
            _opentimeUrl = opentimeUrl ?? throw new ArgumentNullException(nameof(opentimeUrl));
            _supportrequestUrl = supportrequestUrl ?? throw new ArgumentNullException(nameof(supportrequestUrl));

            if (String.IsNullOrWhiteSpace(endpointUrl)) {
                throw new ArgumentException("Endpoint URL must not be empty or whitespace");
            }

            if (String.IsNullOrWhiteSpace(opentimeUrl)) {
                throw new ArgumentException("Opening times URL may not be left out or whitespace");
            }

            if (String.IsNullOrWhiteSpace(supportrequestUrl)) {
                throw new ArgumentException("Support request URL may not be left out or whitespace");
            }

            if (logger.IsDebugEnabled) {
                logger.Debug("Setting up SAM Proxy for '{}' with '{}' and '{}'", _endpointUrl, _opentimeUrl, _supportrequestUrl);
            }
            // The Uri constructor throws UriFormatException for an endpoint that is not an
            // absolute URI, so a bad endpoint fails here rather than on the first request.
            _client = new HttpClient {
                BaseAddress = new Uri(_endpointUrl)
            };
            //https://stackoverflow.com/questions/15153473/httpclient-exception-when-reading-answer
            _client.DefaultRequestHeaders.ExpectContinue = false;

            // Every request carries the application name and the given software tag as its
            // User-Agent product token.
            _client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(Constants.ApplicationName, softwareTag));

            // Total time that may pass on the timer before the schedule is downloaded again: 1000
            // * 60 * 60 * 8 ms = 28,800,000 ms, which is 8 hours.
            _remainingTimeToTry = TimeSpan.FromMilliseconds(1000 * 60 * 60 * 8);

            // Starts the first download in the background, so Schedule stays null until that task
            // sets either the downloaded or the default schedule.
            QueueRefresh(3, null);
        }

        /// <summary>
        ///     Downloads the support schedule in the background, falls back to the default schedule
        ///     if the download fails, and plans the next check
        /// </summary>
        /// <param name="retryCount">The number of download attempts</param>
        /// <param name="onComplete">Called when the refresh is done; may be <c>null</c></param>
        public void QueueRefresh(int retryCount, Action onComplete) {
            logger.Info("Downloading SAM schedule at startup");
            // The work runs on the thread pool, so the call returns at once and the schedule, the
            // window bindings and the timer are all set from a background thread.
            Task.Run(async () => {
                try {
                    // FetchScheduleAsync reports every failed attempt with a WebException, so only
                    // that type triggers the fallback to the default schedule and its telemetry
                    // event.
                    try {
                        await FetchScheduleAsync(retryCount);
                        logger.Info("Downloading SAM schedule at startup successful");
                    } catch (WebException) {
                        logger.Error("Could not download support schedule at startup; using defaults");
                        FindDefaultOpeningTimes();
                        _mainWindowForBinding.MiddleWareProxy.SendTelemetry(TelemetryEvent.DefaultSupportOpeningHoursUsed, null, true);
                    }
                } finally {
                    // The timer is armed whether the download succeeded or the fallback ran. A
                    // failure to arm it is logged and swallowed, which leaves no further automatic
                    // refresh.
                    try {
                        SetupOpMiddleWareCheckTimer();
                    } catch (Exception exception) {
                        logger.Error(exception, "Failed to start timer for new opening hours");
                        logger.Error("SAM offline mode");
                    }
                }
                // Reached only when no exception escapes the try block, for example when setting
                // the default schedule fails.
                onComplete?.Invoke();
            });
        }

        /// <summary>
        ///     Sets the builtin default schedule, used when no schedule could be downloaded
        /// </summary>
        private void FindDefaultOpeningTimes() {
            // Builds a current timestamp in the support time zone, in ISO 8601 form with an
            // offset, and passes it to the schedule together with fixed weekdays 1 to 5 and hours
            // 08:00 to 17:00.
            try {
                DateTime utcNow = DateTime.UtcNow;
                // Used when the time zone lookup below fails.
                int utcOffsetHours = 1;
                try {
                    // Windows time zone ID. GetUtcOffset takes daylight saving into account, so
                    // the offset is 1 in winter and 2 in summer. Only whole hours are kept.
                    TimeSpan utcOffset = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time").GetUtcOffset(utcNow);
                    utcOffsetHours = utcOffset.Hours;
                } catch (Exception) {
                    logger.Warn("Could not find the support time zone; using the default offset");
                }
                // Example: with UTC 07:30:15 and offset 1, supportTime is 08:30:15.
                DateTime supportTime = utcNow.AddHours(utcOffsetHours);
                // With offset 1 this gives "+01:00". The plus sign is added only for positive
                // offsets, and an offset of 0 gives "00:00".
                string utcOffsetText = String.Format("{0}{1:00}:00", (utcOffsetHours > 0) ? "+" : String.Empty, utcOffsetHours);
                string defaultDays = "1,2,3,4,5";
                string defaultOpeningTime = "08:00";
                string defaultClosingTime = "17:00";
                string timestampFormat = "{0}T{1}:{2}:{3}{4}";
                // Continuing the example, the timestamp is the date as yyyy-MM-dd followed by
                // "T08:30:15+01:00".
                Schedule = new ATSupportSchedule(defaultDays, defaultOpeningTime, defaultClosingTime, String.Format(timestampFormat,
                    supportTime.Date.ToString("yyyy-MM-dd"),
                    supportTime.TimeOfDay.Hours.ToString("00"),
                    supportTime.TimeOfDay.Minutes.ToString("00"),
                    supportTime.TimeOfDay.Seconds.ToString("00"),
                    utcOffsetText));
                // Set after Schedule, so the flag is only raised once the default schedule is in
                // place.
                IsUsingDefaultSchedule = true;
                logger.Info("Using the default support schedule");
            } catch (Exception exception) {
                // Any failure, including one from the schedule constructor or the main window
                // update, is wrapped in FailureException. QueueRefresh does not catch that type.
                throw new FailureException("Could not set up the default support schedule", exception);
            }
        }

        /// <summary>
        ///     Called to check for new opening hours
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="args">event arguments</param>
        /// <param name="isSelfCall"><c>true</c>, if the method was called by itself. Do not update the <see cref="MainWindow"/>, then</param>
        void GrabNewOpenTimesCallback( Object sender, ElapsedEventArgs args, bool isSelfCall) {
            //Stop any existing timer
            if (_timer != null) {
                // Disposes the timer that fired, so at most one timer exists. A new one is created
                // either by the refresh below or by the rearm at the end.
                _timer.Close();
                _timer = null;
            }

            // True when the timer was armed with the remaining retry budget. In that case a full
            // download starts, and it re-arms the timer itself through QueueRefresh.
            if (isSelfCall) {
                QueueRefresh(3, null);
                return;
            }

            // Otherwise the timer fired at a schedule opening or closure time, so only
            // availability is recomputed, without a download.
            _mainWindowForBinding.IsSupportAvailable = Schedule.isAvailable(DateTime.Now);
            logger.Debug("Support availability set to {}", (_mainWindowForBinding.IsSupportAvailable) ? "available" : "not available");

            // Failures are logged and swallowed here because this runs inside the timer's Elapsed
            // event.
            try {
                SetupOpMiddleWareCheckTimer();
            } catch (Exception exception) {
                logger.Error(exception, "Failed to start timer for new opening hours");
                logger.Error("SAM offline mode");
            }
        }

        /// <summary>
        ///     Sets up the download timer for grasping new opening times
        /// </summary>
        void SetupOpMiddleWareCheckTimer() {
            // Captured by the Elapsed lambda. It tells the callback whether this interval ends the
            // retry budget and calls for a new download.
            bool isSelfCall = false;

            // Guards against two live timers, for example when QueueRefresh runs while a timer is
            // still pending.
            if (_timer != null) {
                logger.Warn("A timer is already running; closing and creating a new one");
                _timer.Close();
                _timer = null;
            }

            // Covers the case where no schedule has been set yet, so the timer math below always
            // has a schedule.
            if (Schedule == null) {
                logger.Debug("No schedule; setting defauls now");
                FindDefaultOpeningTimes();
            }

            // Time interval to the next check for new opening hours
            try {
                // Both values are TimeSpans until the next opening and the next closure, measured
                // from now.
                var nextOpening = Schedule.nextOpeningTime();
                var nextClosure = Schedule.nextClosureTime();
                var retryInterval = _remainingTimeToTry;

                // The timer fires at whichever state change comes first, so availability flips on
                // time.
                TimeSpan retryTimeout = (nextOpening < nextClosure) ? nextOpening : nextClosure;
                // If the retry budget ends first, the timer waits only for the budget and the
                // callback downloads instead. Example: budget 8h, closure in 3h, opening in 14h
                // gives a 3h timer, not a self call, and 5h of budget left.
                if (retryInterval <= retryTimeout) {
                    retryTimeout = retryInterval;
                    isSelfCall = true;
                }

                // Continuing the example: at closure the next opening is 15h away, so the 5h
                // budget wins and isSelfCall becomes true. The budget drops to 0 and is reset to
                // 8h below.
                _remainingTimeToTry -= retryTimeout;
                // The budget starts again at the full 8 hours once it reaches zero, so each
                // download is followed by a full cycle.
                if (_remainingTimeToTry <= TimeSpan.FromMilliseconds(0)) {
                    _remainingTimeToTry = TimeSpan.FromMilliseconds(1000 * 60 * 60 * 8);
                }

                // A zero or negative interval would make the Timer constructor throw. It is
                // reported as FailureException instead, for example when an opening or closure
                // time is already due.
                if (retryTimeout.TotalMilliseconds <= 0) {
                    logger.Error("Timer duration cannot be negative");
                    throw new FailureException("The timer duration cannot be negative or zero; SAM opening hours could not be updated. This is an internal error");
                }

                // System.Timers.Timer fires on a thread-pool thread and repeats by default. Each
                // callback closes it first, so it acts as a one-shot timer.
                _timer = new Timer(retryTimeout.TotalMilliseconds);
                // The lambda passes on the isSelfCall value for this interval into the callback.
                _timer.Elapsed += (object sender, ElapsedEventArgs args) => GrabNewOpenTimesCallback(sender, args, isSelfCall);
                _timer.Start();
            } catch (Exception) {
                logger.Error("Could not setup timer for SAM opening hours update");
                throw;
            }
        }

        /// <summary>
        ///     Download schedule of opening hours for SAM
        /// </summary>
        /// <param name="numRetry">The number of retries, if a download did not work</param>
        /// <returns>
        ///     A task that downloads the opening hours; <c>true</c>, if the download succeeded,
        ///     or an exception was raised
        /// </returns>
        public async Task<bool> FetchScheduleAsync(int numRetry) {
            string finalUrl = $"{new Uri(_endpointUrl)}{_opentimeUrl}";

            // Attempts follow each other with no delay. A numRetry of zero or less skips the loop
            // and throws at once.
            for (int retries = 0; retries < numRetry; ++retries) {
                try {
                    HttpResponseMessage responseMessage = await _client.GetAsync(finalUrl);
                    // A non-success status is turned into a WebException that the catch below
                    // logs, so it counts as one failed attempt just like a network error.
                    if (responseMessage.IsSuccessStatusCode) {
                        /// Data is sent as part of the content
                        string jsonContent = await responseMessage.Content.ReadAsStringAsync();
                        // A JSON or parse failure here is also caught and counted as a failed
                        // attempt. The flag is cleared only after a schedule was assigned.
                        Schedule = ATSupportSchedule.Create(JsonConvert.DeserializeObject<ATSupportScheduleJsonParser>(jsonContent));
                        IsUsingDefaultSchedule = false;
                        return true;
                    } else {
                        throw new WebException(String.Format("Could not check support availability at '{0}'; status code {1}", finalUrl, responseMessage.StatusCode));
                    }
                } catch (Exception exception) {
                    // Every exception type is swallowed per attempt, so callers only ever see the
                    // final WebException.
                    logger.Error("FetchScheduleAsync() try #{}: Cannot find support schedule: {}", retries + 1, exception.Message);
                }
            }
            // Only reached after all attempts have failed.
            throw new WebException(String.Format("Could not check support availability at '{0}' after {1} tries", finalUrl, numRetry));
        }

        /// <summary>
        ///     Call SAM to send a support request
        /// </summary>
        /// <param name="panel">Operation panel to retrieve logs from</param>
        /// <param name="subject">Subject of the request</param>
        /// <param name="protocol">The vehicle to send data for</param>
        /// <param name="contactName">Name of the caller</param>
        /// <param name="unused">Not used</param>
        /// <param name="email">Email of caller</param>
        /// <param name="phone">Phone number of caller</param>
        /// <returns>Task that sends the support request, returning the response, or an exception was thrown</returns>
        private async Task<HttpResponseMessage> SendSupportRequest(OperationPanel panel, string subject, ATProtocol protocol, string contactName, string unused, string email, string phone) {
            try {
                // Marks the panel as busy. The public callers clear this flag in their finally
                // blocks, both on success and on failure.
                panel.IsSendingSupportRequest = true;

                string uiLanguage;
                // Only German and US English are passed through. Any other UI language is sent as
                // en-US.
                switch (MainWindow.UILanguage) {
                    case "de-DE":
                        uiLanguage = MainWindow.UILanguage;
                        break;
                    case "en-US":
                        uiLanguage = MainWindow.UILanguage;
                        break;
                    default:
                        uiLanguage = "en-US";
                        break;

                }
                // Vehicle IDs are read from protocol's Brand, Model, Ecu and Method, so protocol
                // and these members must be non-null.
                ATSupportRequestMsg requestMessage = new ATSupportRequestMsg(
                        email,
                        phone,
                        subject,
                        uiLanguage,
                        protocol.Brand.Id,
                        protocol.Model.Id,
                        protocol.ModelYearEngineId,
                        protocol.Ecu.Id,
                        protocol.Method.Id,
                        contactName,
                        "OperationPanel");
                string fileName = "Support.tar.bz2";
                // Marks the middleware proxy as busy while the archive is built and sent. The
                // public callers set it back to ready in their finally blocks.
                _mainWindowForBinding.MiddleWareProxy.IsReady = false;

                // Fixed multipart boundary. The form has a "request" part with the JSON message
                // and a "data" part with the archive.
                var formData = new MultipartFormDataContent("Support_Request");

                // Serialising runs on the thread pool, so the calling context is not blocked by
                // large messages.
                string tmpData = await Task.Run(() => JsonConvert.SerializeObject(requestMessage));

                var jsonRequestContent = new StringContent(tmpData, Encoding.UTF8, "application/json");
                jsonRequestContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "request" };
                formData.Add(jsonRequestContent);

                /// Now add the packaged binary

                using (var stream = new MemoryStream()) {
                    /// compress in RAM
                    using (var archiveWriter = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
                        // The entries are written in a fixed order: console text, log file, logs
                        // tar, optional control image, operations log tar, then the header
                        // checksum over what was added.
                        LogExporter logExporter = new LogExporter(archiveWriter, _mainWindowForBinding.MiddleWareProxy);
                        // Without a panel the console entry is added with empty text.
                        string logPrefix = panel?.ConsoleContent ?? String.Empty;
                        logExporter.AddConsoleTxt(logPrefix);
                        logExporter.AddLogfile();
                        logExporter.AddLogsTar();
                        if (panel != null) {
                            // The control image is rendered on the UI dispatcher, because the
                            // panel is a WPF control. Opacity is forced to 1.0 so the capture is
                            // not faded.
                            ATTools.SafeExecuteOnDispatcher(
                                _mainWindowForBinding.Dispatcher,
                                () => {
                                    panel.Opacity = 1.0;
                                    _mainWindowForBinding.CreateControlImage(panel);
                                    logExporter.AddControlImage();
                                });
                        }
                        logExporter.AddOperationsLogTar();
                        // Runs after all entries are added, so the checksum covers the full
                        // contents.
                        logExporter.CalculateTarHeaderChecksum(true);
                    }
                    // The first archive has to be disposed first, because disposing writes the
                    // archive out and only then is stream.Length final. leaveOpen true keeps the
                    // stream usable for this second pass.
                    using (var archiveUpdater = new ZipArchive(stream, ZipArchiveMode.Update, true)) {
                        LogExporter logExporter = new LogExporter(archiveUpdater, _mainWindowForBinding.MiddleWareProxy);
                        // Patches the recorded size with the final byte length of the whole
                        // archive stream.
                        logExporter.CorrectTarFileSize(stream.Length);
                    }
                    // Rewinds the stream. Without it StreamContent would read from the end and
                    // send an empty part.
                    stream.Position = 0;

                    var binaryContent = new StreamContent(stream);
                    binaryContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-bzip2");
                    // The archive is sent as the "data" part, with the fixed file name and the
                    // bzip2 content type.
                    binaryContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "data", FileName = fileName };
                    formData.Add(binaryContent);

                    // The URL is built the same way as the schedule URL, with the normalised
                    // endpoint followed by the request path.
                    string finalUrl = $"{new System.Uri(_endpointUrl)}{_supportrequestUrl}";
                    var request = new HttpRequestMessage(HttpMethod.Post, finalUrl) { Content = formData ?? throw new ArgumentNullException(nameof(formData)) };
                    // Only requests built here carry this source header.
                    request.Headers.Add("X-Support-Source", "panel");

                    // The request is sent while the memory stream is still inside its using block,
                    // which the content needs.
                    var response = await _client.SendAsync(request);
                    // The error body is read only for the log. The caller sees a WebException that
                    // carries only the URL.
                    if (!response.IsSuccessStatusCode) {
                        String errmsg = await response.Content.ReadAsStringAsync();
                        logger.Error(String.Format("HTTP Request Failed; Status code {0}, Error Message: {1}", response.StatusCode, errmsg));
                        throw new WebException(String.Format("Support request to '{0}' failed", finalUrl));
                    }
                    // The response is returned still unread. Callers parse the support page URL
                    // from its JSON body.
                    return response;
                }
            } catch (Exception exception) {
                // Every failure in building or sending is logged and rethrown unchanged.
                logger.Error(exception, "Could not create support archive");
                throw;
            }
        }

        /// <summary>
        ///     Call SAM to send a support request and open the returned support page
        /// </summary>
        /// <param name="panel">Operation panel to retrieve logs from</param>
        /// <param name="subject">Subject of the request</param>
        /// <param name="protocol">The vehicle to send data for</param>
        /// <param name="contactName">Name of the caller</param>
        /// <param name="email">Email of caller</param>
        /// <param name="phone">Phone number of caller</param>
        /// <param name="description">Description of the problem</param>
        /// <returns>Task that sends the support request. <c>True</c>, if the request succeeded, or an exception was thrown</returns>
        public async Task<bool> SubmitSupportRequestAsync(OperationPanel panel, string subject, ATProtocol protocol, string contactName, string email, string phone, string description) {
            try {
                try {
                    // Returns only after the POST has succeeded, because SendSupportRequest throws
                    // on any non-success status.
                    var response = await SendSupportRequest(panel, subject, protocol, contactName, description, email, phone);
                    string jsonContent = await response.Content.ReadAsStringAsync();
                    SupportRequestURL url = JsonConvert.DeserializeObject<SupportRequestURL>(jsonContent);

                    // A fixed query suffix is appended to the returned URL. Process.Start hands
                    // the result to the shell, which opens it in the default handler.
                    System.Diagnostics.Process.Start($"{url.URL}{"?mtag=nclirefobv2"}");
                } catch (Exception exception) {
                    logger.Error(exception, "Could not open support request");
                    throw;
                }
            } finally {
                // Runs on both success and failure, so the panel and proxy never stay in the busy
                // state. SupportRequestSent is set to true even when the request failed.
                panel.IsSendingSupportRequest = false;
                panel.SupportRequestSent = true;
                panel.SupportButtonIsIndeterminate = false;
                _mainWindowForBinding.MiddleWareProxy.IsReady = true;
            }
            // Only reached without an exception, so the result is true or the task is faulted.
            return true;
        }

        /// <summary>
        ///     Create images data of the request URL to be used for the support log.
        /// </summary>
        /// <param name="panel">Operation panel to retrieve logs from</param>
        /// <param name="subject">Subject of the request</param>
        /// <param name="protocol">The vehicle to send data for</param>
        /// <param name="contactName">Name of the caller</param>
        /// <param name="email">Email of caller</param>
        /// <param name="phone">Phone number of caller</param>
        /// <param name="description">Description of the problem</param>
        /// <returns>Task that send the support request, returning the image as <see cref="BitmapSource"/>, or raising an exception.</returns>
        public async Task<BitmapSource> CreateQrCodeAsync(OperationPanel panel, string subject, ATProtocol protocol, string contactName, string email, string phone, string description) {
            try {
                // Same request and response handling as SubmitSupportRequestAsync, but the URL is
                // encoded as an image instead of being opened.
                var response = await SendSupportRequest(panel, subject, protocol, contactName, description, email, phone);
                string jsonContent = await response.Content.ReadAsStringAsync();
                SupportRequestURL url = JsonConvert.DeserializeObject<SupportRequestURL>(jsonContent);

                string urlSuffix = "?mtag=nclirefobv2";

                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // The same fixed suffix is appended. ECC level L is the lowest QR error correction
                // level, which keeps the code small for a long URL.
                QRCodeData urlData = qrGenerator.CreateQrCode($"{url.URL}{urlSuffix}", QRCodeGenerator.ECCLevel.L);
                QRCode urlQrCode = new QRCode(urlData);
                // GetGraphic(20) draws 20 pixels per QR module. The GDI bitmap handle is converted
                // to a WPF BitmapSource at full size.
                BitmapSource imgSource = Imaging.CreateBitmapSourceFromHBitmap(urlQrCode.GetGraphic(20).GetHbitmap(), IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                return imgSource;
            } catch (Exception exception) {
                logger.Error(exception, "Could not create support request QR code");
                throw;
            } finally {
                // Resets the same panel and proxy state as SubmitSupportRequestAsync, so the QR
                // and browser paths leave the UI alike.
                panel.IsSendingSupportRequest = false;
                panel.SupportRequestSent = true;
                panel.SupportButtonIsIndeterminate = false;
                _mainWindowForBinding.MiddleWareProxy.IsReady = true;
            }
        }

        /// <summary>
        ///     Call SAM to upload the logs as a support request and open the returned support page
        /// </summary>
        /// <param name="contactInfo">Contact information of the caller</param>
        /// <param name="protocol">The vehicle to send data for</param>
        /// <param name="title">Title of the request</param>
        /// <param name="problemDescription">Description of the problem</param>
        /// <returns>Task that uploads the logs. <c>True</c>, if the upload succeeded, or an exception was thrown</returns>
        public async Task<bool> UploadLogsAsync(string contactInfo, ATProtocol protocol, string title, string problemDescription) {
            try {
                try {
                    // The request title is combined with a fixed tool name and version.
                    string requestDescription = String.Format("{0}; Call generated from software {1} in software version {2}", title, "Support Tool", "2.36.1");

                    string uiLanguage;
                    // Same language rule as in SendSupportRequest: anything other than de-DE or
                    // en-US is sent as en-US.
                    switch (MainWindow.UILanguage) {
                        case "de-DE":
                            uiLanguage = MainWindow.UILanguage;
                            break;
                        case "en-US":
                            uiLanguage = MainWindow.UILanguage;
                            break;
                        default:
                            uiLanguage = "en-US";
                            break;
                    }
                    // The argument order differs from SendSupportRequest: here the first three
                    // slots hold the title text, the description and the contact info.
                    ATSupportRequestMsg requestMessage = new ATSupportRequestMsg(
                            requestDescription,
                            problemDescription,
                            contactInfo,
                            uiLanguage,
                            protocol.Brand.Id,
                            protocol.Model.Id,
                            protocol.ModelYearEngineId,
                            protocol.Ecu.Id,
                            protocol.Method.Id,
                            "Support Tool",
                            "2.36.1");
                    string fileName = "Support.tar.bz2";
                    // Set to false before the archive is built. The outer finally restores it on
                    // every path.
                    _mainWindowForBinding.MiddleWareProxy.IsReady = false;

                    var formData = new MultipartFormDataContent("Support_Request");

                    string tmpData = await Task.Run(() => JsonConvert.SerializeObject(requestMessage));

                    var jsonRequestContent = new StringContent(tmpData, Encoding.UTF8, "application/json");
                    jsonRequestContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "request" };
                    formData.Add(jsonRequestContent);

                    using (var stream = new MemoryStream()) {
                        // Same two-pass archive build as SendSupportRequest, but without console
                        // text or a control image, since no panel is involved.
                        using (var archiveWriter = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
                            LogExporter logExporter = new LogExporter(archiveWriter, _mainWindowForBinding.MiddleWareProxy);
                            // Entries are added in the same order as the panel path, minus the two
                            // panel-based entries, and the checksum comes last.
                            logExporter.AddLogfile();
                            logExporter.AddLogsTar();
                            logExporter.AddOperationsLogTar();
                            logExporter.CalculateTarHeaderChecksum(true);
                        }
                        // Reopened after the writer is disposed so that the final stream length
                        // can be written back.
                        using (var archiveUpdater = new ZipArchive(stream, ZipArchiveMode.Update, true)) {
                            LogExporter logExporter = new LogExporter(archiveUpdater, _mainWindowForBinding.MiddleWareProxy);
                            logExporter.CorrectTarFileSize(stream.Length);
                        }
                        // Rewinds so the uploaded part contains the whole archive.
                        stream.Position = 0;

                        var binaryContent = new StreamContent(stream);
                        binaryContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-bzip2");
                        binaryContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "data", FileName = fileName };
                        formData.Add(binaryContent);

                        string finalUrl = $"{new System.Uri(_endpointUrl)}{_supportrequestUrl}";
                        // Unlike the panel path, this request carries no X-Support-Source header.
                        var request = new HttpRequestMessage(HttpMethod.Post, finalUrl) { Content = formData ?? throw new ArgumentNullException(nameof(formData)) };

                        // On success the body is parsed for the support page URL. Any other status
                        // logs the body and throws WebException.
                        var response = await _client.SendAsync(request);
                        if (response.IsSuccessStatusCode) {
                            /// Data is sent as part of the content
                            string jsonContent = await response.Content.ReadAsStringAsync();
                            SupportRequestURL url = JsonConvert.DeserializeObject<SupportRequestURL>(jsonContent);

                            // The returned URL is opened without the query suffix that the panel
                            // paths add.
                            System.Diagnostics.Process.Start(url.URL);
                        } else {
                            String errmsg = await response.Content.ReadAsStringAsync();
                            logger.Error(String.Format("HTTP Request Failed; Status code {0}, Error Message: {1}", response.StatusCode, errmsg));
                            throw new WebException(String.Format("Support request to '{0}' failed", finalUrl));
                        }
                    }
                } catch (Exception exception) {
                    logger.Error(exception, "Could not create support archive");
                    throw;
                }
            } finally {
                // Only the proxy readiness is restored here, since this path has no panel state to
                // reset.
                _mainWindowForBinding.MiddleWareProxy.IsReady = true;
            }
            // Only reached without an exception, so the task either yields true or faults with the
            // logged exception.
            return true;
        }
    }
}
