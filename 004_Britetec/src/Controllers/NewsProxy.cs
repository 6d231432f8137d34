/*
 * Fetches news entries over HTTP from a remote API and turns the JSON into News lists. The
 * constructor validates its settings and builds one HttpClient whose default headers apply to
 * every later request. The one-argument GetNews makes a single request with the API key in the
 * query and accepts either the current or the older entry format. The two-argument GetNews makes
 * up to three tries with growing waits. Each failure path sends telemetry through the main
 * window's MiddleWareProxy and throws WebException.
 */
using Britetec.Controllers;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading.Tasks;

namespace Britetec.Controllers
{
    internal sealed class NewsProxy
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private HttpClient _httpClient;
        private readonly MainWindow _mainWindow;
        private readonly string _odinApiUrlRoot;
        private readonly string _odinApiKey;
        private readonly string _odinClientId;

        public NewsProxy(MainWindow mainWindow, string odinApiUrlRoot, string odinApiKey, string odinClientId, string customVersion)
        {
            // A null argument throws ArgumentNullException before the checks below, which reject
            // empty or blank strings with ArgumentException.
            _mainWindow = mainWindow ?? throw new ArgumentNullException("MainWindow");
            _odinApiUrlRoot = odinApiUrlRoot ?? throw new ArgumentNullException("ODIN_API_URL_ROOT");
            _odinApiKey = odinApiKey ?? throw new ArgumentNullException("ODIN_API_KEY");
            _odinClientId = odinClientId ?? throw new ArgumentNullException("ODIN_CLIENT_ID");

            if(string.IsNullOrWhiteSpace(odinApiUrlRoot))
                throw new ArgumentException("ODIN_API_URL_ROOT is null/empty, ATTACK!");
            if(string.IsNullOrWhiteSpace(odinApiKey))
                throw new ArgumentException("ODIN_API_KEY is null/empty, ATTACK!");
            if(string.IsNullOrWhiteSpace(odinClientId))
                throw new ArgumentException("ODIN_CLIENT_ID is null/empty, ATTACK!");

            if(_logger.IsDebugEnabled)
                _logger.Debug("ODIN_API_URL_ROOT={0}, ODIN_CLIENT_ID={1}", odinApiUrlRoot, odinClientId);

            var odinApiKeyAndClientId = "odin_api_key:odin_client_id";
            var odinBase64ApikeyAndClientId = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(odinApiKeyAndClientId));
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(odinApiUrlRoot)
            };

            // Disables the Expect: 100-continue header, so request bodies are not held back
            // waiting for an interim response.
            _httpClient.DefaultRequestHeaders.ExpectContinue = false;
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Autotuner", customVersion));
            var authenticationHeader = new AuthenticationHeaderValue("Basic", odinBase64ApikeyAndClientId);
            _httpClient.DefaultRequestHeaders.Authorization = authenticationHeader;
        }

        public async Task<List<News>> GetNews(string language)
        {
            // The query, holding the API key and language, is appended directly to the root URI's
            // string form.
            var url = string.Format("{0}?apikey={1}&lang={2}", new Uri(_odinApiUrlRoot), _odinApiKey, language);
            // Masked copy with the key replaced by '***', used for the debug log, the failure
            // telemetry and the exception message.
            var safeUrl = url.Replace(_odinApiKey, "***");
            if(_logger.IsDebugEnabled)
                _logger.Debug("Http Get Url=" + safeUrl);

            // Exceptions from the request itself, such as network errors, are not caught here and
            // reach the caller unchanged.
            var detail = await _httpClient.GetAsync(url);
            if(detail.IsSuccessStatusCode)
            {
                try
                {
                    var json = await detail.Content.ReadAsStringAsync();

                    List<News> convertedObject = null;
                    // News format is changing for Autotuner
                    try
                    {
                        // Tries the current flat format first; any deserialization exception
                        // switches to the older NewsOld format.
                        convertedObject = JsonConvert.DeserializeObject<List<News>>(json);
                    }
                    catch(Exception)
                    {
                        convertedObject = new List<News>();
                        foreach(var oldNews in JsonConvert.DeserializeObject<List<NewsOld>>(json))
                        {
                            // Only the shared fields are copied; PublishDateProperty gets the old
                            // date without its time, and BannerPath, Content and AbsoluteUri stay
                            // null.
                            var news = new News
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
                                LangCode = oldNews.LangCode
                            };

                            convertedObject.Add(news);
                        }
                    }
                    return convertedObject;
                }
                catch(Exception ex)
                {
                    // Also catches a failed fallback parse or body read, reports it with the full
                    // exception text and rethrows it wrapped.
                    _mainWindow.MiddleWareProxy.SendTelemetry(string.Format("Error while contacting Odin Api: {0}", ex), null, true);
                    throw new WebException("Invalid Http Response", ex);
                }
            }
            else
            {
                // A non-success status is not retried in this overload.
                _mainWindow.MiddleWareProxy.SendTelemetry(string.Format("Failed to fetch news from Odin '{0}'", safeUrl), null, true);
                throw new WebException(string.Format("Failed to fetch news from Odin '{0}'", safeUrl));
            }
        }

        /// <summary>The changelog of an application version (MainWindow's VersionChangeLogs), in the language.</summary>
        public async Task<List<News>> GetNews(string version, string language)
        {
            string reasonPhrase = null;
            // The client id becomes the path segment after the root, and language and version
            // become query parameters; no key is in this URL, so it is logged unmasked.
            var url = string.Format("{0}{1}?lang={2}&version={3}", new Uri(_odinApiUrlRoot), _odinClientId, language, version);
            if(_logger.IsDebugEnabled)
                _logger.Debug("Http Get Url=" + url);

            var tries = 0;
            for(var i = 1; i <= 3; i++)
            {
                tries = i;
                // The wait is (2^(i-1) - 1) * 500 ms: try 1 waits 0, try 2 waits 500 and try 3
                // waits 1500, so the first request goes out at once.
                var wait = (int)((Math.Pow(2, i - 1) - 1) * 500);
                if(wait > 0)
                {
                    if(_logger.IsDebugEnabled)
                        _logger.Debug("Waiting {0}ms before retrying", wait);
                    await Task.Delay(wait);
                }

                if(_logger.IsDebugEnabled)
                    _logger.Debug("Http Get Url={0}, try={1}", url, i);
                var detail = await _httpClient.GetAsync(url);
                if(detail.IsSuccessStatusCode)
                {
                    try
                    {
                        var json = await detail.Content.ReadAsStringAsync();
                        // A successful response returns immediately; a body that fails to parse is
                        // reported and thrown without further tries.
                        return JsonConvert.DeserializeObject<List<News>>(json);
                    }
                    catch(Exception ex)
                    {
                        _mainWindow.MiddleWareProxy.SendTelemetry(string.Format("Error while contacting Odin Api: {0}", ex), null, true);
                        throw new WebException("Invalid Http Response", ex);
                    }
                }
                else
                {
                    reasonPhrase = detail.ReasonPhrase;
                    // A 404 or 403 ends the loop after that try; any other failure status moves on
                    // to the next try until three have been made.
                    if(detail.StatusCode == HttpStatusCode.NotFound || detail.StatusCode == HttpStatusCode.Forbidden) break;
                }
            }

            // tries counts the requests actually sent, for example 1 when the first answer was
            // 404, and reasonPhrase comes from the last failed response.
            _logger.Error("Failed to fetch '{0}' news from Odin, {1} time(s)", url, tries);
            _mainWindow.MiddleWareProxy.SendTelemetry(string.Format("Failed to fetch news from Odin '{0}'", url), null, true);
            throw new WebException(string.Format("Failed to fetch news from Odin '{0}' reasonPhrase '{1}'", url, reasonPhrase));
        }
    }
}
