/*
 * Runs the server manager against a local HTTP endpoint on port 5101 and a gRPC host on localhost.
 * Each test gets its own temporary folder, which the constructor creates and Dispose deletes. The
 * tests cover the ECU list with its encrypted cache and plain-text override, JSON replies read
 * through dynamic, telemetry grouped under a token, and the operation-times cache.
 * OperationTimesCache is static, so the test that loads it also deletes it at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Britetec.Models;
using Gui.V1;
using Newtonsoft.Json;
using Xunit;

namespace Britetec.Hardware.Tests
{
    public class ServerManagerTests : IDisposable
    {
        static ServerManagerTests() => Britetec.Models.Tests.PresentationCoreStandIn.Use();

        /// <summary>
        /// A new GUID for each test instance keeps runs from sharing a cache folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ServerManagerTests-" + Guid.NewGuid().ToString("N"));
        private readonly ServerManager server;

        public ServerManagerTests()
        {
            Directory.CreateDirectory(folder);
            server = new ServerManager("http://127.0.0.1:5101/", folder, "1.2.3");
            GrpcClients.SetHost("localhost");
        }

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Builds the smallest ECU list JSON, with one brand under id 7, so a test can tell which
        /// source answered from the brand name.
        /// </summary>
        private static string OneBrandList(string name) =>
            "{ 'manufacturers': { '7': { 'name': '" + name + "', 'type': 'CAR' } }, 'models': {}, 'engines': {}, 'ecus': {}, 'methods': {}, 'protocols': [] }";

        // The ECU catalogue is refreshed from the server into the encrypted local cache, which
        // answers when updates are disabled; the plain-text list of earlier versions overrides it.
        [Fact]
        public async Task TheEcuListIsRefreshedIntoTheEncryptedCacheThatAnswersWhenUpdatesAreOff()
        {
            // With the first argument false the list is fetched from the server, and the returned
            // pair's Value is false.
            var fetched = await server.GetEcuListAsync(false, "en", false);
            Assert.False(fetched.Value);
            Assert.Equal(new[] { "Audi", "Yamaha", "VW", "BMW", "Kawasaki" }, fetched.Key.Brands.Values.Select(b => b.Name));
            Assert.NotNull(fetched.Key.GetProtocol(100, 1, 10));

            string cache = EcuListCacheManager.GetEncryptedFilePath(folder);
            // The cache file must not contain any brand name in clear text, yet it decrypts back
            // to the five brands.
            Assert.DoesNotContain("Audi", File.ReadAllText(cache));
            Assert.True(EcuListCacheManager.TryLoadEncrypted(cache, out string json));
            Assert.Equal(5, JsonConvert.DeserializeObject<ATEcuList>(json).Brands.Count);

            EcuListCacheManager.SaveEncrypted(cache, OneBrandList("Cached"));
            // With the first argument true the manager answers from the cache, as the brand
            // written into it shows.
            Assert.Equal("Cached", (await server.GetEcuListAsync(true, "en", false)).Key.Brands[7].Name);

            // A plain-text file at the legacy path takes precedence over the encrypted cache until
            // it is deleted.
            File.WriteAllText(EcuListCacheManager.GetLegacyFilePath(folder), OneBrandList("Override"));
            Assert.True(EcuListCacheManager.HasOverride(folder));
            Assert.Equal("Override", (await server.GetEcuListAsync(true, "en", false)).Key.Brands[7].Name);
            EcuListCacheManager.DeleteLegacyPlainText(folder);
            Assert.False(EcuListCacheManager.HasOverride(folder));
        }

        [Fact]
        public void ADamagedOrMissingCacheIsNoList()
        {
            string cache = EcuListCacheManager.GetEncryptedFilePath(folder);
            Assert.False(EcuListCacheManager.TryLoadEncrypted(cache, out _));
            // Four arbitrary bytes cannot decrypt to a list, so the load fails and sets the out
            // value to null.
            File.WriteAllBytes(cache, new byte[] { 1, 2, 3, 4 });
            Assert.False(EcuListCacheManager.TryLoadEncrypted(cache, out string json));
            Assert.Null(json);
        }

        // The program casts the values of a JSON reply (MwProxy.CustomizeGuiAsync, GetSlaveFileIsValid).
        [Fact]
        public async Task AJsonReplyHoldsPlainValuesThatTheCallersCast()
        {
            var parameters = server.GetDefaultParameters();
            parameters.Add("timestamp", "1000");
            // The indexer yields a dynamic JSON value that casts straight to bool.
            dynamic valid = (await server.ServerRequestMwJsonAsync("/v1/devices/datastocsv/date", parameters))["valid"];
            Assert.True((bool)valid);

            (await server.ServerRequestMwJsonAsync("gui/customization", server.GetDefaultParameters())).TryGetValue("manufacturer_customized", out dynamic customized);
            // When the key is absent, customized stays null and the default of false applies.
            bool masterHasSlave = customized ?? false;
            Assert.False(masterHasSlave);
        }

        // The telemetry of one run of an operation travels under one token; the next run,
        // after ResetTelemetryToken, under another (the server counts a run per token).
        [Fact]
        public async Task TelemetryOfOneOperationRunTravelsUnderOneToken()
        {
            ATProtocol protocol = (await server.GetEcuListAsync(false, "en", false)).Key.GetProtocol(100, 1, 10);
            string operation = "Read-" + Guid.NewGuid().ToString("N");
            // Two 1000 ms sends share a token and count as one run. After ResetTelemetryToken, a
            // 3000 ms send starts a second run. The server then reports 2 samples with mean (1000
            // + 3000) / 2 = 2000, so the first two sends were not counted as separate samples.
            await server.SendTelemetryAsync(protocol, operation, "(1/2) log", null, 1000, true);
            await server.SendTelemetryAsync(protocol, operation, "(2/2) log", new NetworkUsageCounter.NetworkUsageBytes(10, 20), 1000, true);
            server.ResetTelemetryToken();
            await server.SendTelemetryAsync(protocol, operation, "(1/1) log", null, 3000, true, true);

            var all = await server.GetProtocolsOperationTimesAsync(TimeSpan.FromSeconds(5));
            OperationTime time = all.Protocols.Single(p => p.MethodId == 10).OperationTimes.Single(o => o.Operation == operation);
            Assert.Equal(2, time.Samples);
            Assert.Equal(2000, time.Mean);
            // The protocol's layout fetched from the server has exactly one default maps area, of
            // 32768 bytes.
            Assert.Equal(32768, (await server.GetProtocolLayoutAsync(protocol)).DefaultMapsAreas.Single().Size);
        }

        // The operation times preloaded after an ECU list update answer later per-method questions.
        [Fact]
        public async Task PreloadedOperationTimesAnswerPerMethod()
        {
            var all = new GetProtocolsOperationTimesResponse();
            all.Protocols.Add(new GetProtocolOperationTimesResponse { MethodId = 4242, OperationTimes = { new OperationTime { Operation = "Read", Samples = 3, Mean = 90000 } } });
            // After saving, loading from an empty subfolder leaves method 4242 absent, which shows
            // TryGet answers from what Load read rather than from what was saved.
            await OperationTimesCache.SaveCacheAsync(folder, all);
            OperationTimesCache.Load(Path.Combine(folder, "none"));
            Assert.False(OperationTimesCache.TryGet(4242, out _));
            // The next start reads the saved times.
            OperationTimesCache.Load(folder);

            // Once the folder is loaded, the per-method request is answered from the preloaded
            // times with the 90 000 ms mean.
            var times = await server.GetProtocolOperationTimesAsync(4242, TimeSpan.FromSeconds(5));
            Assert.Equal(90000, times.OperationTimes.Single().Mean);
            // Durations round up to a whole unit: 44.2 s shows as 45 s, 90 s as 2 min, and 64.5
            // min as 1 h 05 min with two-digit minutes.
            Assert.Equal("45 s", OperationTimesCache.SmartSelectTimeScope(TimeSpan.FromSeconds(44.2)));
            Assert.Equal("2 min", OperationTimesCache.SmartSelectTimeScope(TimeSpan.FromMilliseconds(90000)));
            Assert.Equal("1 h 05 min", OperationTimesCache.SmartSelectTimeScope(TimeSpan.FromMinutes(64.5)));

            // Deleting the cache also clears the in-memory entries, so later tests start without
            // them.
            OperationTimesCache.DeleteCache(folder);
            Assert.False(OperationTimesCache.TryGet(4242, out _));
        }
    }
}
