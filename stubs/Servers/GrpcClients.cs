// Stands in for GrpcClients, the program's gRPC clients of its local services (maintenance notices,
// DTC scans and their translations, the VIN decoder, operation times), which can't be had here: each
// client answers in-process, with no network, from what the program sends, from the data files in
// ServerData/ and, for operation times, from the telemetry the middleware stand-in received.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Britetec.Servers;
using Google.Protobuf.Collections;
using Grpc.Core;
using Gui.V1;
using Newtonsoft.Json.Linq;

namespace Britetec.Hardware
{
    public static class GrpcClients
    {
        public static readonly MaintenanceServiceClient maintenanceServiceClient = new MaintenanceServiceClient();
        public static readonly DtcServiceClient dtcServiceClient = new DtcServiceClient();
        public static readonly VinDecoderServiceClient vinDecoderServiceClient = new VinDecoderServiceClient();
        public static readonly OperationTimesServiceClient operationTimesServiceClient = new OperationTimesServiceClient();

        private static string host;

        public static int HostPid => Process.GetCurrentProcess().Id;

        public static void SetHost(string value) => host = value;

        public static Task WarmupAsync()
        {
            EnsureChannel();
            return Task.CompletedTask;
        }

        public static Task ShutdownAsync()
        {
            host = null;
            return Task.CompletedTask;
        }

        /// <summary>A call before SetHost or after ShutdownAsync finds no channel.</summary>
        internal static void EnsureChannel()
        {
            if (string.IsNullOrEmpty(host))
                throw new RpcException(new Status(StatusCode.Unavailable, "no host set for the gRPC channel"));
        }

        public sealed class MaintenanceServiceClient
        {
            /// <summary>The window in ServerData/maintenance.json, its status taken from the clock.</summary>
            public GetClosestMaintenanceResponse GetClosestMaintenance(GetClosestMaintenanceRequest request)
            {
                EnsureChannel();
                JObject window = JObject.Parse(ServerData.ReadText("maintenance.json"));
                var maintenance = new Maintenance
                {
                    Date = (string)window["date"],
                    StartAt = (string)window["start_at"],
                    DurationMs = (long)window["duration_ms"]
                };
                DateTime start = DateTime.Parse(maintenance.Date + "T" + maintenance.StartAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                DateTime now = DateTime.UtcNow;
                if (now < start)
                    maintenance.Status = MaintenanceStatus.WaitingForStart;
                else if (now < start.AddMilliseconds(maintenance.DurationMs))
                    maintenance.Status = MaintenanceStatus.Running;
                return new GetClosestMaintenanceResponse { Maintenance = maintenance };
            }
        }

        public sealed class DtcServiceClient
        {
            // Each registered scan with the device data it was read from; for each device data, the
            // codes (module index and code) that a clear removed from the vehicle.
            private readonly Dictionary<string, KeyValuePair<string, DTCScan>> scans = new Dictionary<string, KeyValuePair<string, DTCScan>>();
            private readonly Dictionary<string, HashSet<string>> cleared = new Dictionary<string, HashSet<string>>();

            /// <summary>
            /// Registers the scan of the device data read from the vehicle: the codes that
            /// ServerData/dtc_scans.json holds for that data (none for data it doesn't know), less
            /// those a clear of an earlier scan of the same data removed.
            /// </summary>
            public DTCScan RegisterDTCScan(byte[] deviceData, string deviceId, string methodId, string modelYearEngineId, string vin)
            {
                EnsureChannel();
                if (deviceData == null || deviceData.Length == 0)
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "no device data"));
                string data = Encoding.UTF8.GetString(deviceData);
                JToken stored = JObject.Parse(ServerData.ReadText("dtc_scans.json"))["scans"][data];
                DTCScan scan = stored == null ? new DTCScan() : DTCScan.Parser.ParseJson(stored.ToString());
                scan.Id = Guid.NewGuid().ToString();
                lock (scans)
                {
                    if (cleared.TryGetValue(data, out HashSet<string> gone))
                    {
                        foreach (DTCModule module in scan.Modules.ToList())
                        {
                            foreach (DTC dtc in module.Dtcs.Where(d => gone.Contains(module.Index + "-" + d.Code)).ToList())
                                module.Dtcs.Remove(dtc);
                            if (module.Dtcs.Count == 0)
                                scan.Modules.Remove(module);
                        }
                    }
                    scans[scan.Id] = new KeyValuePair<string, DTCScan>(data, scan);
                }
                return scan;
            }

            /// <summary>Clears a registered scan: its codes are gone from the vehicle it was read from.</summary>
            public void ClearDTCScan(string scanId)
            {
                EnsureChannel();
                lock (scans)
                {
                    if (scanId == null || !scans.TryGetValue(scanId, out KeyValuePair<string, DTCScan> entry))
                        throw new RpcException(new Status(StatusCode.NotFound, "unknown scan " + scanId));
                    scans.Remove(scanId);
                    if (!cleared.TryGetValue(entry.Key, out HashSet<string> gone))
                        cleared[entry.Key] = gone = new HashSet<string>();
                    foreach (DTCModule module in entry.Value.Modules)
                        foreach (DTC dtc in module.Dtcs)
                            gone.Add(module.Index + "-" + dtc.Code);
                }
            }

            public RepeatedField<Translation> GetTranslations(IEnumerable<string> keys, string language)
            {
                EnsureChannel();
                var texts = (JObject)JObject.Parse(ServerData.ReadText("dtc_scans.json"))["descriptions"];
                var result = new RepeatedField<Translation>();
                foreach (string key in keys)
                {
                    var translation = new Translation { Key = key, Language = language ?? string.Empty };
                    string text = (string)texts[key];
                    if (text == null)
                        translation.Error = "not_found";
                    else
                        translation.Content.Add("description", text);
                    result.Add(translation);
                }
                return result;
            }
        }

        public sealed class VinDecoderServiceClient
        {
            /// <summary>The vehicles of ServerData/vin_decoder.json whose prefix starts the VIN, of the given model year or later.</summary>
            public RepeatedField<DecodedVehicle> DecodeVehicle(string vin, string modelYear)
            {
                EnsureChannel();
                var result = new RepeatedField<DecodedVehicle>();
                if (string.IsNullOrEmpty(vin))
                    return result;
                uint.TryParse(modelYear, out uint year);
                foreach (JToken entry in JArray.Parse(ServerData.ReadText("vin_decoder.json")))
                {
                    DecodedVehicle vehicle = DecodedVehicle.Parser.ParseJson(entry["vehicle"].ToString());
                    if (vin.StartsWith((string)entry["prefix"], StringComparison.OrdinalIgnoreCase) && (year == 0 || vehicle.ModelYear == null || vehicle.ModelYear.From <= year))
                        result.Add(vehicle);
                }
                return result;
            }
        }

        public sealed class OperationTimesServiceClient
        {
            /// <summary>The mean duration of each operation of a method, from the successful telemetry that carried a duration.</summary>
            public GetProtocolOperationTimesResponse GetProtocolOperationTimes(int methodId)
            {
                return GetProtocolsOperationTimes().Protocols.FirstOrDefault(p => p.MethodId == methodId) ?? new GetProtocolOperationTimesResponse { MethodId = methodId };
            }

            public GetProtocolsOperationTimesResponse GetProtocolsOperationTimes()
            {
                EnsureChannel();
                var response = new GetProtocolsOperationTimesResponse();
                lock (Middleware.Telemetry)
                {
                    foreach (var method in Middleware.Telemetry.Where(t => t.Positive && t.Elapsed.HasValue && t.MethodId != 0 && !string.IsNullOrEmpty(t.Operation)).GroupBy(t => t.MethodId))
                    {
                        var times = new GetProtocolOperationTimesResponse { MethodId = method.Key };
                        // One run of an operation sends its messages under one telemetry token: one sample per token.
                        foreach (var operation in method.GroupBy(t => t.Operation))
                        {
                            var runs = operation.GroupBy(t => t.Token).Select(run => run.Max(t => t.Elapsed.Value)).ToList();
                            times.OperationTimes.Add(new OperationTime { Operation = operation.Key, Samples = runs.Count, Mean = runs.Average() });
                        }
                        response.Protocols.Add(times);
                    }
                }
                return response;
            }
        }
    }
}
