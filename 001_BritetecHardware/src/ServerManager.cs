/*
 * Talks to the program's server in two ways: HTTP-style calls through Middleware and synchronous
 * gRPC calls through the static GrpcClients. Each HTTP call starts from GetDefaultParameters and
 * may gain a protocol's ids through AddProtocol. It then runs RequestAsync, where SendAsync
 * applies the shared cancellation and a timeout, and EnsureSuccess turns a failing status into an
 * exception before any JSON body is read. Two pieces of state are shared across calls: the
 * cancellation source that CancelServerRequestHwAsync swaps, and the telemetry token that script
 * lists and telemetry replies set and that Logout or ResetTelemetryToken clear. Operation times
 * come from OperationTimesCache before the server is asked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Servers;
using Google.Protobuf.Collections;
using Gui.V1;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Britetec.Hardware
{
    /// <summary>
    /// Added: the program's client of its middleware (MwProxy.ServerMgr) and of its gRPC services
    /// (GrpcClients), with the members the program calls. Requests carry the default parameters, a
    /// reply's status becomes the exceptions the callers catch, and JSON replies become the models.
    /// The ECU list is kept in the local cache (EcuListCacheManager), the operation times in
    /// OperationTimesCache. The servers themselves are stand-ins (stubs/Servers).
    /// </summary>
    public class ServerManager
    {
        /// <summary>Longest telemetry message, in characters; callers split longer logs.</summary>
        public const int TELEMETRY_MSG_SIZE = 1024;

        /// <summary>Milliseconds a device's server request runs before its download window shows.</summary>
        public const int DISPLAY_DL_SERVER_WINDOW_TIMEOUT = 2000;

        /// <summary>What a device script asks of the program while it runs.</summary>
        public enum ServerRequestType
        {
            Message,
            UnexpectedError,
            Telemetry,
            DisplayMsgHw,
            UpdateMsgHw,
            HideMsgHw,
            ResponseFW,
            ResponseHW,
            Download,
            DisplayProgress,
            DisplayClose,
            OutputDisplay,
            ClampStatus,
            BatteryChargerKeepAlive,
            CmdNotifyDialogRequest,
            Disconnected
        }

        public enum EcuObdLocationType
        {
            Ecu,
            Obd
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Applies to every HTTP request that passes no timeout of its own.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

        private readonly Middleware mServer;
        private readonly string mDataFolder;
        private readonly string mAppVersion;
        /// <summary>
        /// Every request links to the source that is current when it starts. The source is swapped,
        /// never reset, so a cancel reaches only requests already running.
        /// </summary>
        private CancellationTokenSource mRequestsCancellation = new CancellationTokenSource();
        /// <summary>
        /// Null while no operation is open; the next telemetry reply then supplies one.
        /// </summary>
        private string mTelemetryToken;

        public ServerManager(string serverAddress, string dataFolder, string appVersion)
        {
            mServer = new Middleware(serverAddress);
            mDataFolder = dataFolder;
            // Keeps the app_version parameter from ever being null.
            mAppVersion = appVersion ?? string.Empty;
        }

        #region Requests

        /// <summary>
        /// Returns a new dictionary on each call, so callers can add or overwrite keys freely. The
        /// language comes from the process-wide default UI culture when one is set, else from the
        /// thread's own, so "fr-FR" sends "fr".
        /// </summary>
        public Dictionary<string, string> GetDefaultParameters()
        {
            return new Dictionary<string, string>
            {
                { "app_version", mAppVersion },
                { "lang", (CultureInfo.DefaultThreadCurrentUICulture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName }
            };
        }

        /// <summary>
        /// Fills the given dictionary and returns it, so calls can be chained. A null protocol
        /// leaves it unchanged, and the request then goes without the three ids.
        /// </summary>
        private static Dictionary<string, string> AddProtocol(Dictionary<string, string> parameters, ATProtocol protocol)
        {
            if (protocol != null)
            {
                parameters["method_id"] = protocol.Method.Id.ToString(CultureInfo.InvariantCulture);
                parameters["ecu_id"] = protocol.Ecu.Id.ToString(CultureInfo.InvariantCulture);
                parameters["model_year_engine_id"] = protocol.ModelYearEngineId.ToString(CultureInfo.InvariantCulture);
            }
            return parameters;
        }

        /// <summary>
        /// Sends a request; a timeout, a cancellation (CancelServerRequestHwAsync) and an error status
        /// become the exceptions that callers catch: 409 is InvalidClientIpServerError.
        /// </summary>
        private async Task<MiddlewareReply> RequestAsync(string method, string path, Dictionary<string, string> parameters, byte[] body = null, TimeSpan? timeout = null)
        {
            // SendAsync has already turned timeouts and cancellations into exceptions, so only a
            // reply that actually arrived reaches the status check.
            return EnsureSuccess(await SendAsync(method, path, parameters, body, timeout), path);
        }

        private static MiddlewareReply EnsureSuccess(MiddlewareReply reply, string path)
        {
            // Tested before the range check, so 409 gets its own exception and is not logged here.
            if (reply.StatusCode == HttpStatusCode.Conflict)
                throw new InvalidClientIpServerError();
            // Any 2xx passes, which is how GetEcuListAsync can see 206. A 404 becomes a
            // ServerError carrying the status, which GetAccountToken and AddVrNotification filter
            // on.
            if ((int)reply.StatusCode < 200 || (int)reply.StatusCode > 299)
            {
                Logger.Error("Server answered {Status} to {Path}: {Reply}", (int)reply.StatusCode, path, reply.Text);
                throw new ServerError(reply.StatusCode);
            }
            return reply;
        }

        private async Task<MiddlewareReply> SendAsync(string method, string path, Dictionary<string, string> parameters, byte[] body, TimeSpan? timeout)
        {
            // Captured before the await. If CancelServerRequestHwAsync swaps the field meanwhile,
            // this request still cancels through the old source, and the catch below asks that
            // same source which token fired.
            CancellationTokenSource cancellation = mRequestsCancellation;
            // The timer starts here, so the timeout covers the whole exchange; both sources are
            // disposed when the call ends.
            using (var timeoutSource = new CancellationTokenSource(timeout ?? DefaultTimeout))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, timeoutSource.Token))
            {
                try
                {
                    return await mServer.SendAsync(method, path, parameters, body, linked.Token);
                }
                catch (OperationCanceledException ex)
                {
                    // When the shared source was cancelled, the request counts as cancelled even
                    // if the timeout fired too; otherwise the timeout is taken as the cause.
                    if (cancellation.IsCancellationRequested)
                        throw new ServerRequestCancelledException(string.Format("Request {0} cancelled", path), ex);
                    throw new ServerRequestTimeoutException(string.Format("Request {0} timed out", path), ex);
                }
            }
        }

        private async Task<T> RequestJsonAsync<T>(string method, string path, Dictionary<string, string> parameters, TimeSpan? timeout = null)
        {
            // The body is deserialized only after EnsureSuccess has accepted the status.
            return JsonConvert.DeserializeObject<T>((await RequestAsync(method, path, parameters, null, timeout)).Text);
        }

        /// <summary>A JSON object reply as plain values: strings, numbers, booleans, lists and dictionaries.</summary>
        public async Task<Dictionary<string, dynamic>> ServerRequestMwJsonAsync(string path, Dictionary<string, string> parameters)
        {
            MiddlewareReply reply = await RequestAsync("GET", path, parameters);
            // JObject.Parse throws unless the body is a JSON object. For an object, ToPlain always
            // returns a dictionary, so the cast holds.
            return (Dictionary<string, object>)ToPlain(JObject.Parse(reply.Text));
        }

        /// <summary>
        /// Walks the token tree recursively. For example, {"a":[1,"x"],"b":null} becomes a
        /// dictionary whose "a" is a list holding 1 (as a long) and "x", and whose "b" is null.
        /// </summary>
        private static object ToPlain(JToken token)
        {
            switch (token)
            {
                case JObject o:
                    return o.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JArray a:
                    return a.Select(ToPlain).ToList();
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>Cancels the requests running now; later requests run again.</summary>
        public Task CancelServerRequestHwAsync()
        {
            // The fresh source is installed before the old one is cancelled, so a request that
            // starts during the cancel links to the new token and is not hit.
            CancellationTokenSource running = Interlocked.Exchange(ref mRequestsCancellation, new CancellationTokenSource());
            running.Cancel();
            return Task.CompletedTask;
        }

        #endregion

        #region Catalogue

        /// <summary>
        /// The ECU list and whether the server sent only part of it (206). With updates disabled the
        /// local cache answers when it holds a list. A complete list is saved in the cache, a partial
        /// one only when forceSave is set.
        /// </summary>
        public async Task<KeyValuePair<ATEcuList, bool>> GetEcuListAsync(bool disableEcuListUpdate, string language, bool forceSave)
        {
            string json = null;
            // With updates disabled, an override file is tried first and then the encrypted cache.
            // With updates enabled, json stays null and the server is always asked.
            if (disableEcuListUpdate && !EcuListCacheManager.TryLoadOverride(mDataFolder, out json))
                EcuListCacheManager.TryLoadEncrypted(EcuListCacheManager.GetEncryptedFilePath(mDataFolder), out json);
            if (json != null)
            {
                Logger.Info("ECU list update disabled: using the cached list");
                // A list taken from the cache is reported as complete.
                return new KeyValuePair<ATEcuList, bool>(ReadEcuList(json), false);
            }

            var parameters = GetDefaultParameters();
            // The caller's language replaces the default lang parameter.
            parameters["lang"] = language;
            MiddlewareReply reply = await RequestAsync("GET", "v1/ecus", parameters);
            // 206 passes EnsureSuccess as a 2xx status; only this flag tells it apart from 200.
            bool partial = reply.StatusCode == HttpStatusCode.PartialContent;
            ATEcuList list = ReadEcuList(reply.Text);
            if (!partial || forceSave)
                EcuListCacheManager.SaveEncrypted(EcuListCacheManager.GetEncryptedFilePath(mDataFolder), reply.Text);
            return new KeyValuePair<ATEcuList, bool>(list, partial);
        }

        /// <summary>
        /// Every list, whether cached or fresh, goes through FinalizeBuild before a caller sees it.
        /// </summary>
        private static ATEcuList ReadEcuList(string json)
        {
            ATEcuList list = JsonConvert.DeserializeObject<ATEcuList>(json);
            list.FinalizeBuild();
            return list;
        }

        public Task<ModelMiniatureResponse> GetModelMiniatureAsync(int modelId, string sha256)
        {
            var parameters = GetDefaultParameters();
            // Without a hash, the parameter is left out entirely.
            if (sha256 != null)
                parameters["sha256"] = sha256;
            // Invariant formatting keeps the id in plain digits: model 42 requests
            // "v1/models/42/miniature".
            return RequestJsonAsync<ModelMiniatureResponse>("GET", string.Format(CultureInfo.InvariantCulture, "v1/models/{0}/miniature", modelId), parameters);
        }

        public RepeatedField<DecodedVehicle> DecodeVehicle(string vin, string modelYear)
        {
            // A synchronous gRPC call: neither the shared cancellation nor a timeout applies, and
            // the caller blocks until it returns.
            return GrpcClients.vinDecoderServiceClient.DecodeVehicle(vin, modelYear);
        }

        public async Task<List<string>> GetFeaturesAsync(TimeSpan timeout)
        {
            var reply = await RequestJsonAsync<JObject>("GET", "v1/features", GetDefaultParameters(), timeout);
            // Reads the strings of the reply's "features" array, in the order the server sent
            // them.
            return reply["features"].Values<string>().ToList();
        }

        public Task UseFeatureAsync(string feature, bool enabled, TimeSpan timeout)
        {
            var parameters = GetDefaultParameters();
            parameters["feature"] = feature;
            // Booleans travel as "1" or "0", as in the other requests here.
            parameters["enabled"] = enabled ? "1" : "0";
            return RequestAsync("POST", "v1/features", parameters, null, timeout);
        }

        public Task<ATEcuLayout> GetProtocolLayoutAsync(ATProtocol protocol)
        {
            return RequestJsonAsync<ATEcuLayout>("GET", "v1/protocols/layout", AddProtocol(GetDefaultParameters(), protocol));
        }

        #endregion

        #region Scripts

        private Task<T> GetScriptsAsync<T>(string kind, Dictionary<string, string> parameters) where T : class
        {
            return RequestJsonAsync<T>("GET", "v1/scripts/" + kind, parameters);
        }

        /// <summary>A script list brings the telemetry token of the operation it starts.</summary>
        private T KeepTelemetryToken<T>(T list) where T : ATEcuScriptList
        {
            // A list without a token leaves the current token in place, and a null list passes
            // straight through.
            if (!string.IsNullOrEmpty(list?.JwtTelemetryToken))
                mTelemetryToken = list.JwtTelemetryToken;
            return list;
        }

        public async Task<ATDetectionScriptList> GetAvailableDetectionScripts(string reference)
        {
            var parameters = GetDefaultParameters();
            parameters["ref"] = reference;
            // Uses the same endpoint as DownloadDetectionScriptsAsync; the two differ only in
            // their parameters.
            return KeepTelemetryToken(await GetScriptsAsync<ATDetectionScriptList>("detection", parameters));
        }

        public async Task<ATDetectionScriptList> DownloadDetectionScriptsAsync(string brand, string encryptPath)
        {
            var parameters = GetDefaultParameters();
            parameters["brand"] = brand;
            // A null path is sent as an empty value rather than being dropped.
            parameters["encrypt_path"] = encryptPath ?? string.Empty;
            return KeepTelemetryToken(await GetScriptsAsync<ATDetectionScriptList>("detection", parameters));
        }

        public async Task<ATDTCScripts> DownloadDTCScriptsAsync(ATProtocol protocol)
        {
            var reply = await GetScriptsAsync<JObject>("dtc", AddProtocol(GetDefaultParameters(), protocol));
            // The reply holds a "read" list and a "clear" list. Arguments are evaluated left to
            // right, so when both carry a token, the clear list's token is the one kept.
            return new ATDTCScripts(KeepTelemetryToken(reply["read"].ToObject<ATEcuScriptList>()), KeepTelemetryToken(reply["clear"].ToObject<ATEcuScriptList>()));
        }

        public Task<ATEcuDatalog> GetAvailableDataLogsAsync(ATProtocol protocol)
        {
            // Unlike the other script lists, this one does not pass through KeepTelemetryToken.
            return GetScriptsAsync<ATEcuDatalog>("datalog", AddProtocol(GetDefaultParameters(), protocol));
        }

        #endregion

        #region Diagnostics

        public DTCScan RegisterDTCScan(byte[] deviceData, string deviceId, string methodId, string modelYearEngineId, string vin)
        {
            // Like the other gRPC calls, this runs synchronously without the request cancellation
            // or timeout.
            return GrpcClients.dtcServiceClient.RegisterDTCScan(deviceData, deviceId, methodId, modelYearEngineId, vin);
        }

        public void ClearDTCScan(string scanId)
        {
            GrpcClients.dtcServiceClient.ClearDTCScan(scanId);
        }

        public RepeatedField<Gui.V1.Translation> GetTranslations(IEnumerable<string> keys, string language)
        {
            return GrpcClients.dtcServiceClient.GetTranslations(keys, language);
        }

        #endregion

        #region Operation times

        public Task<GetProtocolsOperationTimesResponse> GetProtocolsOperationTimesAsync(TimeSpan timeout)
        {
            // The blocking gRPC call runs on the thread pool so that the timeout can be applied.
            return WithTimeout(() => GrpcClients.operationTimesServiceClient.GetProtocolsOperationTimes(), timeout);
        }

        /// <summary>A method's operation times, from the preloaded cache when it holds them.</summary>
        public Task<GetProtocolOperationTimesResponse> GetProtocolOperationTimesAsync(int methodId, TimeSpan timeout)
        {
            // A cache hit returns a completed task, with no server call and no timeout.
            if (OperationTimesCache.TryGet(methodId, out GetProtocolOperationTimesResponse cached))
                return Task.FromResult(cached);
            return WithTimeout(() => GrpcClients.operationTimesServiceClient.GetProtocolOperationTimes(methodId), timeout);
        }

        /// <summary>
        /// Races the call against a delay, with the call running on the thread pool. If the call
        /// finishes first, its result or exception comes back through the second await. If the
        /// delay wins, the exception is thrown while the call keeps running and its result is
        /// dropped. With a 5 s timeout, a 2 s call returns its value and an 8 s call fails after 5
        /// s.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Func<T> call, TimeSpan timeout)
        {
            Task<T> task = Task.Run(call);
            if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
                throw new ServerRequestTimeoutException("Operation times request timed out");
            return await task;
        }

        #endregion

        #region Help

        public Task<string> GetHelpUrl(uint deviceId, ATProtocol protocol, CultureInfo culture, bool isEdgeRenderer, string baseUri, bool isDarkMode)
        {
            // Builds the address locally without sending a request, so protocol must not be null.
            // "help" is appended straight to baseUri, so baseUri must end where the path begins.
            // For example, device 7, culture "de", the edge renderer and dark mode end in
            // "help?device_id=7&…&lang=de&renderer=edge&theme=dark".
            return Task.FromResult(string.Format(CultureInfo.InvariantCulture, "{0}help?device_id={1}&method_id={2}&ecu_id={3}&model_year_engine_id={4}&lang={5}&renderer={6}&theme={7}",
                baseUri, deviceId, protocol.Method.Id, protocol.Ecu.Id, protocol.ModelYearEngineId, culture.TwoLetterISOLanguageName,
                isEdgeRenderer ? "edge" : "ie", isDarkMode ? "dark" : "light"));
        }

        public string GetEcuObdLocationUrl(EcuObdLocationType type, ATProtocol protocol, CultureInfo culture, bool isDarkMode)
        {
            var parameters = AddProtocol(GetDefaultParameters(), protocol);
            parameters["type"] = type == EcuObdLocationType.Obd ? "obd" : "ecu";
            // protocol is dereferenced here as well, so it must not be null even though
            // AddProtocol accepts a null one.
            parameters["has_ecu_location"] = protocol.HasEcuLocation ? "1" : "0";
            parameters["has_obd_location"] = protocol.HasObdLocation ? "1" : "0";
            // The given culture replaces the default lang.
            parameters["lang"] = culture.TwoLetterISOLanguageName;
            parameters["theme"] = isDarkMode ? "dark" : "light";
            // Blocks the caller until the reply arrives. GetAwaiter().GetResult rethrows the
            // request's own exception rather than wrapping it in an AggregateException.
            return (string)RequestJsonAsync<JObject>("GET", "v1/protocols/location", parameters).GetAwaiter().GetResult()["url"];
        }

        #endregion

        #region Device and account

        /// <summary>
        /// The server's answer to the device's unlock challenge. A refusal (403) is UnlockException
        /// with the server's message, which the program shows.
        /// </summary>
        public async Task<byte[]> ProcessUnlockChallengeAsync(byte[] challenge)
        {
            // Calls SendAsync rather than RequestAsync, so a 403 can be read before EnsureSuccess
            // would turn it into a plain ServerError. Every other status still goes through
            // EnsureSuccess below.
            MiddlewareReply reply = await SendAsync("POST", "v1/devices/unlock", GetDefaultParameters(), challenge, null);
            if (reply.StatusCode == HttpStatusCode.Forbidden)
            {
                Logger.Error("Unlock refused: {Reply}", reply.Text);
                // The refusal body's "message" field becomes the exception text.
                throw new UnlockException((string)JObject.Parse(reply.Text)["message"]);
            }
            // The answer is the raw body bytes, not JSON.
            return EnsureSuccess(reply, "v1/devices/unlock").Content;
        }

        /// <summary>
        /// The account link's token: the courtesy ticket to finish linking the device, null when it is
        /// linked already; TokenNotFoundException when the server knows no account of the device.
        /// </summary>
        public async Task<string> GetAccountToken()
        {
            try
            {
                // A JSON-null "token", or a reply without the key, yields null.
                return (string)(await RequestJsonAsync<JObject>("GET", "v1/devices/account/token", GetDefaultParameters()))["token"];
            }
            catch (ServerError ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Only a 404 is translated; other failures reach the caller unchanged.
                throw new TokenNotFoundException("No account token for this device", ex);
            }
        }

        public async Task Logout()
        {
            await RequestAsync("POST", "v1/devices/logout", GetDefaultParameters());
            // Cleared only after the server has accepted the logout; a failed logout leaves the
            // token in place.
            mTelemetryToken = null;
        }

        public async Task<byte[]> ConvertFrfAsync(byte[] frf)
        {
            // Sends raw bytes in the body and returns raw bytes.
            return (await RequestAsync("POST", "v1/frf/convert", GetDefaultParameters(), frf)).Content;
        }

        /// <summary>Asks to be told when the missing VR arrives; NoMatchingElementException when the server knows no such software.</summary>
        public async Task AddVrNotification(string payload, string email, string userName, string stockSwId, string remapSwId)
        {
            var parameters = GetDefaultParameters();
            // Nulls become empty values, so all five keys are always sent.
            parameters["payload"] = payload ?? string.Empty;
            parameters["email"] = email ?? string.Empty;
            parameters["user_name"] = userName ?? string.Empty;
            parameters["stock_sw_id"] = stockSwId ?? string.Empty;
            parameters["remap_sw_id"] = remapSwId ?? string.Empty;
            try
            {
                await RequestAsync("POST", "v1/vr/notifications", parameters);
            }
            catch (ServerError ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Only a 404 is translated; other failures reach the caller unchanged.
                throw new NoMatchingElementException("No software matches the VR notification", ex);
            }
        }

        #endregion

        #region Telemetry and datalogs

        /// <summary>
        /// Sends a telemetry message under the current operation's telemetry token (the server gives
        /// one when there is none; ResetTelemetryToken ends the operation). A failure is only
        /// logged: the program sends telemetry without waiting (async void callers), so it must not
        /// throw.
        /// </summary>
        public async Task SendTelemetryAsync(ATProtocol protocol, string operation, string message, NetworkUsageCounter.NetworkUsageBytes networkUsage, long? elapsed, bool isPositive, bool isNeedVehicleDetails = false)
        {
            // Optional data is added only when present: without an elapsed time, network usage or
            // protocol, those keys are left out. Vehicle details need both the flag and a
            // protocol.
            var parameters = AddProtocol(GetDefaultParameters(), protocol);
            parameters["operation"] = operation ?? string.Empty;
            parameters["message"] = message ?? string.Empty;
            parameters["positive"] = isPositive ? "1" : "0";
            if (elapsed.HasValue)
                parameters["elapsed"] = elapsed.Value.ToString(CultureInfo.InvariantCulture);
            if (networkUsage != null)
            {
                parameters["tx_bytes"] = networkUsage.TxBytes.ToString(CultureInfo.InvariantCulture);
                parameters["rx_bytes"] = networkUsage.RxBytes.ToString(CultureInfo.InvariantCulture);
            }
            if (isNeedVehicleDetails && protocol != null)
                parameters["vehicle"] = protocol.ToFullString();
            // Read once, so the check after the await uses the value that was sent, even if
            // another call sets the field meanwhile.
            string token = mTelemetryToken;
            if (token != null)
                parameters["token"] = token;

            try
            {
                var reply = await RequestJsonAsync<JObject>("POST", "v1/telemetry", parameters);
                // Only a request sent without a token adopts the reply's token, so an operation
                // keeps the token it started with.
                if (token == null)
                    mTelemetryToken = (string)reply["token"];
            }
            catch (Exception ex) when (ex is ServerError || ex is ServerRequestTimeoutException || ex is ServerRequestCancelledException)
            {
                // Status, timeout and cancellation failures are logged and dropped here.
                Logger.Warn(ex, "Telemetry not sent: {Operation}", operation);
            }
        }

        public void ResetTelemetryToken()
        {
            // The next SendTelemetryAsync goes without a token and takes the one the server
            // returns.
            mTelemetryToken = null;
        }

        public async Task SendDatalogAsync(ATProtocol protocol, byte[] compressedXml, string title, int requestedMeasureCount, int activeMeasureCount, long duration, string comments, string vin)
        {
            var parameters = AddProtocol(GetDefaultParameters(), protocol);
            parameters["title"] = title ?? string.Empty;
            parameters["requested_measures"] = requestedMeasureCount.ToString(CultureInfo.InvariantCulture);
            parameters["active_measures"] = activeMeasureCount.ToString(CultureInfo.InvariantCulture);
            parameters["duration"] = duration.ToString(CultureInfo.InvariantCulture);
            parameters["comments"] = comments ?? string.Empty;
            parameters["vin"] = vin ?? string.Empty;
            try
            {
                // The compressed XML travels as the request body and everything else as
                // parameters.
                await RequestAsync("POST", "v1/datalogs", parameters, compressedXml);
            }
            catch (ServerError ex)
            {
                // Only status failures are wrapped; timeouts and cancellations reach the caller as
                // their own exceptions.
                throw new CouldNotSendDatalogsException("Could not send datalog", ex);
            }
        }

        #endregion
    }
}
