using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Britetec.Diagnostic;
using Britetec.Hardware;
using Britetec.Models;
using Xunit;

namespace Britetec.Tests
{
    /// <summary>
    /// The ECU selection over the stand-in catalogue as the program fetches it (ServerManager
    /// and the middleware stand-in), the quick search (its bar and results under the WPF stand-ins of
    /// WpfStandIn.cs) and the DTC scan after a clear.
    /// </summary>
    public class SelectionJobTests : IDisposable
    {
        static SelectionJobTests() => WpfStandIn.Use();

        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        private readonly string folder = Path.Combine(Path.GetTempPath(), "SelectionJobTests-" + Guid.NewGuid().ToString("N"));
        private readonly ServerManager server;

        public SelectionJobTests()
        {
            Directory.CreateDirectory(folder);
            server = new ServerManager("http://127.0.0.1:5101/", folder, "1.0");
        }

        public void Dispose() => Directory.Delete(folder, true);

        private async Task<List<AggregatedProtocol>> Vehicles() => (await server.GetEcuListAsync(false, "en", false)).Key.AggregatedProtocolsList;

        // The method step: EcuSelection's filters give each method of each vehicle its capability
        // (the catalogue's generic "Datalog" is the DATALOG method type); the chosen method's protocol,
        // picked from the vehicle by the method's id and name, goes to the panel MainWindow renders
        // for its name: the datalog to LogPanel, the DTC to DTCPanel, any other to OperationPanel.
        [Fact]
        public async Task EachMethodOfAVehicleIsFilteredAndHandedToItsPanel()
        {
            List<AggregatedProtocol> vehicles = await Vehicles();
            foreach (AggregatedProtocol vehicle in vehicles)
                foreach (ATMethod method in vehicle.Methods)
                    new ATFilterCapability(vehicle.Ecu.IsTCU ? "TCU" : "ECU", method.Name, vehicle.Engine.FuelName);

            AggregatedProtocol golf = vehicles.Single(v => v.Brand.Name == "VW" && v.Model.Name == "Golf" && v.Engine.Name == "1.6 TDI" && v.Ecu.Name == "EDC17");
            Assert.Equal(new[] { "OBD", "DTC", "Bench", "Datalog" }, golf.Methods.Select(m => m.Name));
            ATMethod datalog = golf.Methods.Last();
            Assert.Equal(new ATFilterCapability(ControllerUnitType.ECU, MethodType.DATALOG, FuelType.DIESEL), new ATFilterCapability("ECU", datalog.Name, golf.Engine.FuelName));

            ATProtocol Chosen(ATMethod method) => golf.Protocols.First(p => p.Method.Id == method.Id && p.Method.Name == method.Name);
            Assert.Equal(ATEcuList.DATALOG_METHOD_NAME, Chosen(datalog).Method.Name);
            Assert.Equal(ATEcuList.DTC_METHOD_NAME, Chosen(golf.Methods[1]).Method.Name);
            ATMethod obd = Chosen(golf.Methods[0]).Method;
            Assert.True(obd.HasSpecialOps && obd.IsOperationAllowed("IDENTIFY") && obd.IsOperationAllowed("backup") && obd.IsOperationAllowed("obd_unlock"));

            // The gearbox of the same car is a TCU, a capability of its own.
            AggregatedProtocol gearbox = vehicles.Single(v => v.ModelYearEngineId == golf.ModelYearEngineId && v.Ecu.IsTCU);
            Assert.Equal(ControllerUnitType.TCU, new ATFilterCapability("TCU", gearbox.Methods[0].Name, gearbox.Engine.FuelName).ECUType);
        }

        // The quick search: the catalogue the proxy hands on (EcuListUpdated) is the results' list;
        // after Ctrl+F (IsQuickSearch set before anything is typed) the first text typed starts the
        // search (MainWindow shows the results) and goes to QuickSearchResults.Search, as MainWindow
        // joins them, which lists each vehicle holding every word; a text none holds lists none.
        [Fact]
        public async Task TheQuickSearchListsTheVehiclesHoldingEveryWordTyped()
        {
            ATEcuList catalogue = (await server.GetEcuListAsync(false, "en", false)).Key;
            // This thread's dispatcher first: Mono's dependency objects find theirs by their thread.
            _ = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var proxy = WpfStandIn.Uninitialized<Controllers.MwProxy>();
            var window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
            typeof(MainWindow).GetField("_middleWareProxy", Hidden).SetValue(window, proxy);
            var results = new View.Panel.QuickSearchResults(window, null);
            typeof(Controllers.MwProxy).GetMethod("OnEcuListUpdated", Hidden).Invoke(proxy, new object[] { catalogue });

            var bar = new View.Panel.QuickSearchBar();
            bool shown = false;
            bar.RegisterForQuickSearchStartedEvent(() => shown = true);
            bar.RegisterForQuickSearchTextChangedEvent(results.Search);
            bar.IsQuickSearch = true;
            void TypeText(string text)
            {
                bar.SearchBox.Text = text;
                typeof(View.Panel.QuickSearchBar).GetMethod("SearchBox_TextChanged", Hidden).Invoke(bar, new object[] { bar.SearchBox, new System.Windows.Controls.TextChangedEventArgs() });
            }

            TypeText("golf tdi ");
            Assert.True(shown);
            Assert.Equal("golf tdi", results.LatestQuery);
            Assert.NotEmpty(results.Results);
            Assert.Equal(catalogue.AggregatedProtocolsList.Where(v => v.Model.Fullname.Contains("Golf") && v.Engine.Fullname.Contains("TDI")), results.Results);
            TypeText("golf yamaha");
            Assert.Empty(results.Results);
        }

        // The DTC scan is read from the data the device gave; once cleared, a new scan of the same
        // vehicle holds none of the cleared codes.
        [Fact]
        public void AScanAfterAClearHoldsNoneOfTheClearedCodes()
        {
            GrpcClients.SetHost("localhost");
            byte[] vehicle = Encoding.UTF8.GetBytes("SIM0000002");
            var scan = new DTCScan(server.RegisterDTCScan(vehicle, "123456", "16", "300", null));
            Assert.Equal(new[] { "VW-01-P0401", "VW-02-P0700" }, scan.GetIds());
            Assert.Equal(scan.GetIds(), new DTCScan(server.RegisterDTCScan(vehicle, "123456", "16", "300", null)).GetIds());

            server.ClearDTCScan(scan.Id);
            Assert.Empty(new DTCScan(server.RegisterDTCScan(vehicle, "123456", "16", "300", null)).Modules);
            Assert.Empty(new DTCScan(server.RegisterDTCScan(Encoding.UTF8.GetBytes("unknown vehicle"), "123456", "16", "300", null)).Modules);
        }
    }
}
