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
    /// <summary>
    /// Issue 24: the ECU selection over the stand-in catalogue as the program fetches it (ServerManager
    /// and the middleware stand-in), and the DTC scan after a clear. (The quick search lives in
    /// QuickSearchBar and QuickSearchResults, panels whose fields need WPF, which Mono lacks.)
    /// </summary>
    public class SelectionJobTests : IDisposable
    {
        static SelectionJobTests() => WpfStandIn.Use();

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
