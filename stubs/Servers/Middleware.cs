// Stands in for the middleware web API that Britetec.Hardware.ServerManager calls (the server can't
// be had here): an in-process server with no network. It answers each request from what the request
// carries and from the data files in ServerData/. The device unlock (a licence check) is always refused;
// the account link (a sign-in) answers as for a device linked to an account. StandInServer hands it the
// requests of these routes that reach it over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Britetec.Servers
{
    /// <summary>An answer of the middleware: its HTTP status and body.</summary>
    public sealed class MiddlewareReply
    {
        public MiddlewareReply(HttpStatusCode statusCode, byte[] content)
        {
            StatusCode = statusCode;
            Content = content ?? new byte[0];
        }

        public HttpStatusCode StatusCode { get; }

        public byte[] Content { get; }

        public string Text => Encoding.UTF8.GetString(Content);
    }

    /// <summary>The middleware at a base address. Its state (telemetry, features) is the process's.</summary>
    public sealed class Middleware
    {
        internal sealed class TelemetryRecord
        {
            public string Token, Operation, Message;
            public int MethodId;
            public long? Elapsed;
            public bool Positive;
        }

        internal static readonly List<TelemetryRecord> Telemetry = new List<TelemetryRecord>();
        private static readonly HashSet<string> DisabledFeatures = new HashSet<string>();

        public Middleware(string baseAddress)
        {
            BaseAddress = baseAddress ?? string.Empty;
        }

        public string BaseAddress { get; }

        public Task<MiddlewareReply> SendAsync(string method, string path, IDictionary<string, string> parameters, byte[] body, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string route = (path ?? string.Empty).Trim('/').ToLowerInvariant();
            return Task.FromResult(Answer(method.ToUpperInvariant(), route, parameters ?? new Dictionary<string, string>(), body ?? new byte[0]));
        }

        private MiddlewareReply Answer(string method, string route, IDictionary<string, string> p, byte[] body)
        {
            string[] parts = route.Split('/');
            switch (route)
            {
                case "v1/ecus":
                    return Ok(ServerData.ReadText("ecu_list.json"));
                case "gui/customization":
                    return Customization(p);
                case "v1/devices/unlock":
                    return Status(HttpStatusCode.Forbidden, new { error = "device_not_activated", message = "This device has no licence to be unlocked." });
                case "v1/devices/account/token":
                    // The device is linked to an account: no courtesy ticket is left to finish the link.
                    return Json(new { token = (string)null });
                case "v1/devices/logout":
                    return Json(new { });
                case "v1/telemetry":
                    return AddTelemetry(p);
                case "v1/datalogs":
                    bool gzip = body.Length > 2 && body[0] == 0x1f && body[1] == 0x8b;
                    return gzip ? Status(HttpStatusCode.Created, new { size = body.Length }) : Status(HttpStatusCode.BadRequest, new { error = "invalid_datalog" });
                case "v1/scripts/detection":
                    return Ok(ScriptList("detection", p, new JProperty("operation_uuid", Guid.NewGuid().ToString()), new JProperty("name", Get(p, "ref") ?? Get(p, "brand"))).ToString());
                case "v1/scripts/dtc":
                    var dtc = new JObject { ["read"] = ScriptList("dtc_read", p), ["clear"] = ScriptList("dtc_clear", p) };
                    return Ok(dtc.ToString());
                case "v1/scripts/datalog":
                    return Ok(ScriptList("datalog", p).ToString());
                case "v1/protocols/layout":
                    JToken layout = JObject.Parse(ServerData.ReadText("layouts.json"))[Get(p, "ecu_id") ?? string.Empty];
                    return layout == null ? Status(HttpStatusCode.NotFound, new { error = "no_layout" }) : Ok(layout.ToString());
                case "v1/protocols/location":
                    if (Get(p, Get(p, "type") == "obd" ? "has_obd_location" : "has_ecu_location") != "1")
                        return Status(HttpStatusCode.NotFound, new { error = "no_location" });
                    return Json(new { url = string.Format("{0}locations/{1}/{2}-{3}?lang={4}&theme={5}", BaseAddress, Get(p, "type"), Get(p, "model_year_engine_id"), Get(p, "ecu_id"), Get(p, "lang"), Get(p, "theme")) });
                case "v1/features":
                    if (method == "POST")
                    {
                        lock (DisabledFeatures)
                        {
                            if (Get(p, "enabled") == "1") DisabledFeatures.Remove(Get(p, "feature"));
                            else DisabledFeatures.Add(Get(p, "feature"));
                        }
                        return Json(new { });
                    }
                    lock (DisabledFeatures)
                        return Json(new { features = JArray.Parse(ServerData.ReadText("features.json")).Values<string>().Where(f => !DisabledFeatures.Contains(f)) });
                case "v1/frf/convert":
                    return ConvertFrf(body);
                case "v1/vr/notifications":
                    return string.IsNullOrEmpty(Get(p, "stock_sw_id")) ? Status(HttpStatusCode.NotFound, new { error = "no_matching_software" }) : Json(new { });
                case "v1/backtostock/files":
                    return BackToStockFiles(p);
                case "v1/devices/dataloggers":
                    return Status(HttpStatusCode.NotFound, new { error = "unknown_datalogger" });
                case "v1/devices/datastocsv/date":
                    long.TryParse(Get(p, "timestamp"), out long stamp);
                    return Json(new { valid = stamp > 0 && stamp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            }

            if (parts.Length == 4 && parts[0] == "v1" && parts[1] == "models" && parts[3] == "miniature")
                return Miniature(parts[2], Get(p, "sha256"));
            return Status(HttpStatusCode.NotFound, new { error = "unknown_route" });
        }

        private static MiddlewareReply AddTelemetry(IDictionary<string, string> p)
        {
            string token = string.IsNullOrEmpty(Get(p, "token")) ? Guid.NewGuid().ToString("N") : Get(p, "token");
            int.TryParse(Get(p, "method_id"), out int methodId);
            var record = new TelemetryRecord
            {
                Token = token,
                Operation = Get(p, "operation"),
                Message = Get(p, "message"),
                MethodId = methodId,
                Elapsed = long.TryParse(Get(p, "elapsed"), out long elapsed) ? elapsed : (long?)null,
                Positive = Get(p, "positive") == "1"
            };
            lock (Telemetry)
                Telemetry.Add(record);
            return Json(new { token });
        }

        /// <summary>
        /// The files held for an ECU's hardware id (back_to_stock.json), and whether back to stock
        /// is served for the brand at all.
        /// </summary>
        private static MiddlewareReply BackToStockFiles(IDictionary<string, string> p)
        {
            JObject data = JObject.Parse(ServerData.ReadText("back_to_stock.json"));
            bool supported = data["brands"].Values<string>().Contains(Get(p, "brand") ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            JToken files = ((JObject)data["files"]).GetValue(Get(p, "hw_id") ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            return Json(new { supported, files = supported && files != null ? files.Values<string>() : Enumerable.Empty<string>() });
        }

        /// <summary>
        /// The reseller's customization (customization.json): its colours, and each of its files
        /// (ServerData/customization/, named by the reply's field) in base64; a file whose hash the
        /// program sent unchanged is answered empty (kept), one the data lacks is left out (removed).
        /// </summary>
        private static MiddlewareReply Customization(IDictionary<string, string> p)
        {
            JObject data = JObject.Parse(ServerData.ReadText("customization.json"));
            var reply = (JObject)data["values"].DeepClone();
            foreach (string file in Directory.GetFiles(ServerData.PathOf("customization")))
            {
                string field = Path.GetFileNameWithoutExtension(file);
                byte[] content = File.ReadAllBytes(file);
                string hashParameter = (string)data["hash_parameters"][field];
                bool unchanged = hashParameter != null && string.Equals(Get(p, hashParameter), ServerData.Sha256(content), StringComparison.OrdinalIgnoreCase);
                reply[field] = unchanged ? string.Empty : Convert.ToBase64String(content);
            }
            return Ok(reply.ToString());
        }

        private static JObject ScriptList(string name, IDictionary<string, string> p, params JProperty[] extra)
        {
            var list = (JObject)JObject.Parse(ServerData.ReadText("scripts.json"))[name].DeepClone();
            if (int.TryParse(Get(p, "ecu_id"), out int ecuId))
                list["ecu_id"] = ecuId;
            foreach (JProperty property in extra)
                list[property.Name] = property.Value;
            return list;
        }

        private static MiddlewareReply Miniature(string id, string sha256)
        {
            string path = ServerData.PathOf(Path.Combine("miniatures", id + ".png"));
            if (!File.Exists(path))
                return Status(HttpStatusCode.NotFound, new { error = "no_miniature" });

            byte[] image = File.ReadAllBytes(path);
            string hash;
            using (SHA256 sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(image)).Replace("-", string.Empty);
            if (string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
                return Json(new { model_id = int.Parse(id), updated = false });
            return Json(new Dictionary<string, object> { ["model_id"] = int.Parse(id), ["updated"] = true, ["mime-type"] = "image/png", ["image"] = Convert.ToBase64String(image) });
        }

        /// <summary>An FRF container is a ZIP archive: the flash data is its first entry.</summary>
        private static MiddlewareReply ConvertFrf(byte[] body)
        {
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(body), ZipArchiveMode.Read))
                using (var entry = archive.Entries.First(e => e.Length > 0).Open())
                using (var data = new MemoryStream())
                {
                    entry.CopyTo(data);
                    return new MiddlewareReply(HttpStatusCode.OK, data.ToArray());
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is InvalidOperationException)
            {
                return Status((HttpStatusCode)422, new { error = "not_an_frf_file" });
            }
        }

        internal static string Get(IDictionary<string, string> p, string key) => p.TryGetValue(key, out string value) ? value : null;

        private static MiddlewareReply Ok(string text) => new MiddlewareReply(HttpStatusCode.OK, Encoding.UTF8.GetBytes(text));

        private static MiddlewareReply Json(object value) => Status(HttpStatusCode.OK, value);

        private static MiddlewareReply Status(HttpStatusCode status, object value) => new MiddlewareReply(status, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
    }

    /// <summary>The data files shipped in ServerData/ beside the stand-ins.</summary>
    internal static class ServerData
    {
        internal static string PathOf(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerData", name);

        internal static string ReadText(string name) => File.ReadAllText(PathOf(name));

        internal static string Sha256(byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", string.Empty);
        }
    }
}
