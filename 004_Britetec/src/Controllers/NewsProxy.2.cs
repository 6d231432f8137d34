/*
 * Fetches news lists from a web API over HTTP. The constructor checks its settings and builds one
 * HttpClient with base address, user agent and Basic authorization, and both GetNewsAsync
 * overloads reuse it. The global overload sends one request and, if the body does not parse as the
 * current News shape, maps it from the NewsOld shape. The overload taking a type retries failed
 * calls with growing delays. Failed responses and unparseable bodies are reported as telemetry
 * through the main window's middleware proxy and then raise a WebException.
 */
using Britetec.Models;
using NLog;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Britetec.Controllers
{
    internal sealed class NewsProxy
    {
        #region Constructor
        /// <param name="mainWindow">Context der den Aufruf gestartet hat</param>
        /// <param name="baseUri">Basisaddresse des Web-Api</param>
        /// <param name="login">Kennung für Abfragen im Web-Api</param>
        /// <param name="id">ID für Abfragen im Web-Api</param>
        /// <param name="informationalVersion">Version für den User-Agent</param>
        public NewsProxy(MainWindow mainWindow, string baseUri, string login, string id, string informationalVersion)
        {
            // The null checks run first so that a null argument gives ArgumentNullException; the
            // whitespace checks below only see non-null strings.
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            _baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            _login = login ?? throw new ArgumentNullException(nameof(login));
            _id = id ?? throw new ArgumentNullException(nameof(id));

            // An empty or blank value passes the null checks above but is rejected here with
            // ArgumentException.
            if (String.IsNullOrWhiteSpace(baseUri))
                throw new ArgumentException(nameof(baseUri));
            if (String.IsNullOrWhiteSpace(login))
                throw new ArgumentException(nameof(login));
            if (String.IsNullOrWhiteSpace(id))
                throw new ArgumentException(nameof(id));

            if (_log.IsDebugEnabled)
                _log.Debug(nameof(NewsProxy), baseUri, login, id);

            // The Basic credentials are a fixed string encoded as UTF-8 and then Base64. They do
            // not come from login or id.
            var credentials = Encoding.UTF8.GetBytes("<basic-auth-credentials>");
            var accessToken = Convert.ToBase64String(credentials);

            // BaseAddress needs an absolute URI, so a baseUri that is not absolute fails here with
            // UriFormatException.
            _httpClient = new HttpClient()
            {
                BaseAddress = new Uri(_baseUri),
            };

            // Turning off Expect: 100-continue makes each request go out in one round trip,
            // without first waiting for the server to accept it.
            _httpClient.DefaultRequestHeaders.ExpectContinue = false;

            _httpClient.DefaultRequestHeaders
                .UserAgent
                .Add(new ProductInfoHeaderValue("AutoTuner-GUI", informationalVersion));

            _httpClient.DefaultRequestHeaders
                .Authorization = new AuthenticationHeaderValue("Basic", accessToken);

            // This assigns a static callback, so it applies to the whole process and not only to
            // this client. It accepts a server certificate only when there are no SSL policy
            // errors.
            ServicePointManager
                .ServerCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
        }
        #endregion

        #region Properties
        private static readonly NLog.Logger
            _log = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region Functions
        /// <summary>
        /// GET news/-globals
        /// </summary>
        /// <param name="langCode">code der lokale Kultur</param>
        /// <exception cref="WebException"></exception>
        public async Task<List<News>> GetNewsAsync(string langCode)
        {
            // The base URI's string form is placed directly in front of "news", so the base must
            // end with a slash to give a separate path segment. The login value is sent as
            // systemId.
            var requestUri = String.Format(
                "{0}news/-global?systemId={1}&langCode={2}",
                new Uri(_baseUri), _login, langCode);

            if (_log.IsDebugEnabled)
                _log.Debug(nameof(NewsProxy) + "::" + nameof(GetNewsAsync) + "::" + nameof(requestUri) + ":" + requestUri);

            // Transport failures from GetAsync are not caught here. They reach the caller
            // directly, with no telemetry.
            var response = await _httpClient.GetAsync(requestUri);
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var content = await response.Content.ReadAsStringAsync();
                    List<News> news = null;
                    try
                    {
                        // If the body does not match the current News shape, parsing is tried
                        // again below with the NewsOld shape.
                        news = JsonConvert.DeserializeObject<List<News>>(content);
                    }
                    catch (Exception)
                    {
                        news = new List<News>();
                        // The old shape's ShortDate is copied into PublishDateProperty. The other
                        // fields map by name. If this second parse also throws, the outer catch
                        // handles it.
                        foreach (var oldNews in JsonConvert.DeserializeObject<List<NewsOld>>(content))
                        {
                            news.Add(new News()
                            {
                                Id = oldNews.Id,
                                Type = oldNews.Type,
                                SubType = oldNews.SubType,
                                Method = oldNews.Method,
                                PublishDateProperty = oldNews.ShortDate,
                                Title = oldNews.Title,
                                SubTitle = oldNews.SubTitle,
                                URI = oldNews.URI,
                                BannerFileName = oldNews.BannerFileName,
                                LangCode = oldNews.LangCode,
                            });
                        }
                    }
                    return news;
                }
                catch (Exception ex)
                {
                    // Reached when the status was successful but reading or parsing the body in
                    // both shapes failed. The error is written to the local database and then
                    // raised as a WebException that wraps the original exception.
                    _mainWindow.MiddleWareProxy.SendTelemetry(String.Format(
                        "Relativ OK Web-API Response ist nicht verständlich für den Kern ({0}).", ex),
                            telemetryTimeout: default, writeToLocalDb: true);

                    throw new WebException(String.Format("Relativ OK Response, interne Verarbeitung schiefgelaufen."), ex);
                }
            }

            // A non-success status is not retried in this overload; it goes straight to telemetry
            // and a WebException.
            _mainWindow.MiddleWareProxy.SendTelemetry(String.Format(
                "Web-API Response NOK. Request:{0}", requestUri),
                    telemetryTimeout: default, writeToLocalDb: true);

            throw new WebException(String.Format("Web-API Response NOK. Request:{0}", requestUri));
        }

        /// <summary>
        /// GET news/-globals
        /// </summary>
        /// <param name="langCode">code der lokale Kultur</param>
        /// <param name="miner">spezifisches Type</param>
        /// <exception cref="WebException"></exception>
        public async Task<List<News>> GetNewsAsync(string langCode, string miner)
        {
            string requestUri = default;
            string reasonPhrase = null;

            // The id fills the path segment and miner is sent as systemId, with the same slash
            // rule as the global request.
            requestUri = String.Format(
                "{0}news/{1}?systemId={2}&langCode={3}",
                new Uri(_baseUri), _id, miner, langCode);

            if (_log.IsDebugEnabled)
                _log.Debug($"API URL: {requestUri}");

            const int MAX_RETRIES = 3;
            int i = 1;
            for (; i <= MAX_RETRIES;)
            {
                // The delay before attempt i is (2^(i-1) - 1) * 500 ms: 0 ms for try 1, 500 ms for
                // try 2 and 1500 ms for try 3.
                Int32 delay = (Int32)((Math.Pow(2, i - 1) - 1) * 500);
                if (delay > 0)
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug("News::Task.Delay(" + delay + ")");
                    await Task.Delay(delay);
                }

                if (_log.IsDebugEnabled)
                    _log.Debug($"Call API:{requestUri} / {i} try");

                HttpResponseMessage
                    response = await _httpClient.GetAsync(requestUri);

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        // A successful status ends the loop on the first try. Unlike the global
                        // overload, there is no fallback to the NewsOld shape.
                        return JsonConvert.DeserializeObject<List<News>>(content);
                    }
                    catch (Exception ex)
                    {
                        _mainWindow.MiddleWareProxy.SendTelemetry(String.Format(
                            "Relativ OK Web-API Response ist nicht verständlich für den Kern ({0}).", ex),
                                telemetryTimeout: default, writeToLocalDb: true);

                        throw new WebException(String.Format("Relativ OK Response, interne Verarbeitung schiefgelaufen."), ex);
                    }
                }

                reasonPhrase = response.ReasonPhrase;

                // 404 and 403 are treated as final and stop the retries. Other error statuses are
                // tried again until MAX_RETRIES is used up.
                if (response.StatusCode == HttpStatusCode.NotFound
                 || response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // The counter is still raised before the break, so i - 1 in the error log
                    // always equals the number of attempts made. For example, a 404 on the first
                    // try logs 1, and three failures log 3.
                    i++;
                    break;
                }

                i++;
            }

            _log.Error("News(" + requestUri + ", " + (i - 1) + ")");
            _mainWindow.MiddleWareProxy.SendTelemetry(String.Format(
                "Web-API Response error response. Request:{0}", requestUri),
                    telemetryTimeout: default, writeToLocalDb: true);

            throw new WebException(String.Format(
                "Web-API Response NOK. Request:{0}", requestUri, reasonPhrase));
        }
        #endregion

        #region Fields
        /// <summary>
        /// Created once per proxy in the constructor, with headers that are shared by every request
        /// both overloads send.
        /// </summary>
        private HttpClient
            _httpClient;

        /// <summary>
        /// Context der den Aufruf gestartet hat
        /// </summary>
        private readonly
            MainWindow _mainWindow;
        private readonly
            string _baseUri;
        /// <summary>
        /// _login is sent as systemId for global news; _id fills the path for the per-type request.
        /// </summary>
        private readonly
            string _login,
            _id;
        #endregion
    }
}
