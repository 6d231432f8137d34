using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Tools;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The desktop start: recent vehicles come back once the catalogue is there, and the
    /// logging configuration shipped beside Autotuner.exe writes the logs the program reads. (The
    /// splash screen's RenderTarget, LogPanel's Back and the dispatcher reads need a WPF window.)
    /// </summary>
    public class StartJobTests
    {
        static StartJobTests() => WpfStandIn.Use();

        private const string Catalogue = @"{
  'manufacturers': { '7': { 'name': 'Audi', 'type': 'CAR' } },
  'models': { '8': { 'name': 'A4', 'year_start': 2015 } },
  'engines': { '9': { 'name': '2.0 TDI', 'power': 150, 'fuel': 'DIESEL' } },
  'ecus': { '10': { 'manufacturer': 'Bosch', 'name': 'EDC17', 'type': 'ECU' } },
  'methods': { '11': { 'name': 'OBD', 'picto': 'obd', 'voltage_src': 'obd', 'mcu': 'TC1797', 'operations': { 'Read': { 'label': 'Read' } } } },
  'protocols': [ { 'manufacturer_id': 7, 'model_id': 8, 'engine_id': 9, 'ecu_id': 10, 'method_id': 11, 'model_year_engine_id': 12 } ],
  'specific': { 'datalog_generic': 900, 'dtc_generic': 901 },
  'datalog_generic_excluded_ecus': [], 'dtc_generic_excluded_ecus': []
}";

        // A vehicle prepared in one run is saved to the registry; the next run's list, reloaded
        // (Clear2) once the catalogue is there, shows it first and fills the rest with empty tiles.
        [Fact]
        public void ARecentVehicleComesBackFromTheRegistryOnceTheCatalogueIsLoaded()
        {
            var catalogue = JsonConvert.DeserializeObject<ATEcuList>(Catalogue);
            catalogue.FinalizeBuild();
            var proxy = (MwProxy)FormatterServices.GetUninitializedObject(typeof(MwProxy));
            typeof(MwProxy).GetField("_ecuList", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(proxy, catalogue);
            ATProtocol prepared = catalogue.AggregatedProtocolsList.SelectMany(p => p.Protocols).Single(p => p.Method.Id == 11);

            new LatestVehicleList(3, proxy).Insert(new ATVehicleTile(prepared, proxy));

            var nextRun = new LatestVehicleList(3, proxy);
            nextRun.Clear2();

            Assert.Same(prepared, nextRun[0].VehicleModel);
            Assert.Equal(new[] { false, true, true }, nextRun.Select(tile => tile.IsDummyTile));
        }

        // The configuration beside Autotuner.exe: switching operator mode off points VariableLogPath
        // at the developer log, and the support archive (LogExporter) finds the log in logs\active.
        [Fact]
        public void TheShippedLoggingConfigurationWritesTheLogsTheSupportArchiveCollects()
        {
            string configPath = Path.Combine(Path.GetDirectoryName(typeof(LogExporter).Assembly.Location), "NLog.config");
            LogManager.Configuration = new XmlLoggingConfiguration(configPath);
            LogManager.Configuration.Variables["VariableLogPath"] = "logs/Developer/${shortdate}.log";
            LogManager.ReconfigExistingLoggers();

            string line = "start job " + Guid.NewGuid();
            LogManager.GetLogger("StartJobTests").Info(line);
            LogManager.Flush();

            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ATfiles", "EVTADOR", "logs");
            Assert.Contains(line, ReadShared(Path.Combine(logs, "Developer", DateTime.Now.ToString("yyyy-MM-dd") + ".log")));

            using (var zip = new MemoryStream())
            {
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    new LogExporter(archive, null).ExportActiveLogFiles();
                }
                using (var archive = new ZipArchive(new MemoryStream(zip.ToArray())))
                using (var reader = new StreamReader(archive.GetEntry("active/Autotuner.log").Open()))
                {
                    Assert.Contains(line, reader.ReadToEnd());
                }
            }
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
