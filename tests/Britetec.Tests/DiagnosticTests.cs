/*
 * Checks the diagnostic trouble code scan. One test drives it against a server on this machine: it
 * downloads the read and clear scripts, registers a scan of a serial's data and attaches
 * translated descriptions by each code's key. The other test builds a scan message by hand to
 * check how keys are built and how a description falls back when no usable translation exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Britetec.Diagnostic;
using Britetec.Hardware;
using Britetec.Models;
using Xunit;

namespace Britetec.Tests
{
    public class DiagnosticTests
    {
        /// <summary>
        /// Builds a module message whose codes all share one category and status, so the keys built
        /// from it differ only by brand, module index and code.
        /// </summary>
        private static Gui.V1.DTCModule Module(string index, params string[] codes)
        {
            var module = new Gui.V1.DTCModule { Index = index };
            foreach (string code in codes)
                module.Dtcs.Add(new Gui.V1.DTC { Category = "B", Status = "Pending", Code = code });
            return module;
        }

        // The DTC scan, its server side as DTCPanel runs it: the DTC scripts come from the server, the scan of
        // the device data is registered and its codes get their translated descriptions (the clear is
        // DeviceJobTests', which the cleared codes of this device data would otherwise leave empty).
        [Fact]
        public async Task ScanIsRegisteredAndTranslatedOnTheServer()
        {
            // A unique temporary folder keeps each run's server files apart, and the finally block
            // deletes it with all its contents even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "DiagnosticTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var server = new ServerManager("http://127.0.0.1:5101/", folder, "1.2.3");
                // The gRPC host is set before the first server call that goes through GrpcClients.
                GrpcClients.SetHost("localhost");
                ATDTCScripts scripts = await server.DownloadDTCScriptsAsync(null);
                Assert.NotEmpty(scripts.readDTCScripts.Scripts);
                Assert.NotEmpty(scripts.clearDTCScripts.Scripts);

                // Registering sends the serial bytes and the other arguments, and DTCScan wraps
                // the returned scan message to give its modules, ids and keys.
                var scan = new DTCScan(server.RegisterDTCScan(Encoding.UTF8.GetBytes("SIM0000001"), "123456", "1", "10", null));
                // Grouping by key and keeping the first entry of each group leaves one translation
                // per key, so a repeated key from the server cannot make ToDictionary throw.
                var translations = server.GetTranslations(scan.GetIds(), "en").GroupBy(x => x.Key).ToDictionary(x => x.Key, x => new Translation
                {
                    Language = x.First().Language,
                    Content = x.First().Content.ToDictionary(y => y.Key, y => y.Value),
                    Error = x.First().Error
                });
                List<DTC> dtcs = scan.Modules.SelectMany(m => m.Dtcs).ToList();
                foreach (DTC dtc in dtcs)
                {
                    // TryGetValue leaves the translation null when the key is missing, and
                    // SetDescription then gives the fallback text, as the next test checks.
                    translations.TryGetValue(scan.GetKey(dtc), out Translation translation);
                    dtc.SetDescription(translation);
                }
                // Codes come out in module order and then in the order each module lists them.
                Assert.Equal(new[] { "P0101", "P0299" }, dtcs.Select(d => d.Code));
                Assert.Equal("Turbocharger underboost", dtcs[1].Description);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ScanKeysEachCodeByBrandAndModuleAndDescriptionFallsBack()
        {
            var message = new Gui.V1.DTCScan { Id = "s1", Brand = "VAG" };
            message.Modules.Add(Module("1", "P0100", "P0101"));
            message.Modules.Add(Module("2", "P0100"));
            var scan = new DTCScan(message);

            // An id joins brand, module index and code with hyphens. For example, brand VAG,
            // module 2 and code P0100 give "VAG-2-P0100". The same code in two modules yields two
            // different ids.
            Assert.Equal(new[] { "VAG-1-P0100", "VAG-1-P0101", "VAG-2-P0100" }, scan.GetIds());
            Assert.Equal("VAG-2-P0100", scan.GetKey(scan.Modules[1].Dtcs[0]));
            // A DTC that is not part of this scan gets an empty key rather than an exception.
            Assert.Equal(string.Empty, scan.GetKey(new DTC("B", "Pending", "P0100")));

            DTC dtc = scan.Modules[0].Dtcs[0];
            dtc.SetDescription(new Translation { Content = new Dictionary<string, string> { { "description", "Air flow" } } });
            Assert.Equal("Air flow", dtc.Description);
            // Each of these must give the fallback text: no translation, a translation carrying an
            // error even though it has content, an empty description, and a translation with no
            // content at all.
            foreach (var missing in new[]
            {
                null,
                new Translation { Error = "not_found", Content = new Dictionary<string, string> { { "description", "x" } } },
                new Translation { Content = new Dictionary<string, string> { { "description", "" } } },
                new Translation()
            })
            {
                dtc.SetDescription(missing);
                Assert.Equal(Britetec.Properties.Resources.NoAvailableDescription, dtc.Description);
            }
        }
    }
}
