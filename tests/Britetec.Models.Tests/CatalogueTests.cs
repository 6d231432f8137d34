/*
 * Checks how an ECU list parsed from JSON is completed by FinalizeBuild. Rows are grouped into
 * aggregates, generic datalog and DTC protocols are added subject to per-ECU exclusion lists, and
 * repeated rows are detected. Every test parses a variant of one catalogue string and must
 * finalize it before reading aggregated data, which Read does in one step.
 */
using System.Linq;
using Britetec.Models;
using Newtonsoft.Json;
using Xunit;

namespace Britetec.Models.Tests
{
    public class CatalogueTests
    {
        static CatalogueTests() => PresentationCoreStandIn.Use();

        // Two brands; engine 1 has an OBD method with both DTC operations and a boot method,
        // engine 2 an ECU excluded from the generic datalog and a TCU excluded from the generic DTC.
        private const string Catalogue = @"{
  'manufacturers': { '1': { 'name': 'Audi', 'type': 'CAR' }, '2': { 'name': 'Yamaha', 'type': 'MOTO' } },
  'models': { '1': { 'name': 'A4', 'year_start': 2015 }, '2': { 'name': 'R1', 'year_start': 2018 } },
  'engines': { '1': { 'name': '2.0 TDI', 'power': 150, 'fuel': 'DIESEL' }, '2': { 'name': '1.0', 'fuel': 'PETROL' } },
  'ecus': { '1': { 'manufacturer': 'Bosch', 'name': 'EDC17', 'type': 'ECU' },
            '2': { 'manufacturer': 'Denso', 'name': 'D1', 'type': 'ECU' },
            '3': { 'manufacturer': 'ZF', 'name': '8HP', 'type': 'TCU' } },
  'methods': {
    '10': { 'name': 'OBD', 'picto': 'obd', 'voltage_src': 'obd', 'mcu': 'TC1797',
            'operations': { 'Read': { 'label': 'Read' }, 'ReadDTC': { 'label': 'Read DTC' }, 'ClearDTC': { 'label': 'Clear DTC' } } },
    '11': { 'name': 'Stage1', 'picto': 'ic_boot', 'voltage_src': 'boot', 'mcu': 'TC1797', 'operations': { 'Write': { 'label': 'Write' } } },
    '12': { 'name': 'OBD', 'picto': 'obd', 'voltage_src': 'obd', 'mcu': 'SH72', 'operations': { 'Read': { 'label': 'Read' } } } },
  'protocols': [
    { 'manufacturer_id': 1, 'model_id': 1, 'engine_id': 1, 'ecu_id': 1, 'method_id': 10, 'model_year_engine_id': 100, 'tags': [ 'eu' ] },
    { 'manufacturer_id': 1, 'model_id': 1, 'engine_id': 1, 'ecu_id': 1, 'method_id': 11, 'model_year_engine_id': 100, 'tags': [ 'eu' ] },
    { 'manufacturer_id': 2, 'model_id': 2, 'engine_id': 2, 'ecu_id': 2, 'method_id': 12, 'model_year_engine_id': 200 },
    { 'manufacturer_id': 2, 'model_id': 2, 'engine_id': 2, 'ecu_id': 3, 'method_id': 12, 'model_year_engine_id': 200 } ],
  'specific': { 'datalog_generic': 900, 'dtc_generic': 901 },
  'datalog_generic_excluded_ecus': [ 2 ],
  'dtc_generic_excluded_ecus': [ 3 ]
}";

        private static ATEcuList Read(string json)
        {
            // Newtonsoft accepts the single-quoted names and strings used throughout the
            // catalogue.
            var list = JsonConvert.DeserializeObject<ATEcuList>(json);
            list.FinalizeBuild();
            return list;
        }

        [Fact]
        public void FinalizeBuildAggregatesTheRowsAndAddsGenericProtocols()
        {
            ATEcuList list = Read(Catalogue);

            // Each vehicle type appears once, in the order of the brands that carry it.
            Assert.Equal(new[] { VehicleType.CAR, VehicleType.MOTO }, list.ContainedVehicleTypes.ToArray());
            // There are three aggregates: engine 1's two rows for one ECU fold into one, while
            // engine 2's ECU and TCU rows stay separate.
            Assert.Equal(3, list.AggregatedProtocolsList.Count);
            // Engine 1: its OBD method brings a DTC method, and the generic datalog is added.
            AggregatedProtocol audi = list.AggregatedProtocolsList[0];
            // DTC follows OBD because that OBD method offers both ReadDTC and ClearDTC; the
            // generic Datalog comes last.
            Assert.Equal(new[] { "OBD", "DTC", "Stage1", "Datalog" }, audi.Methods.Select(m => m.Name));
            Assert.True(audi.OBDAvailable && audi.BootAvailable && audi.DatalogAvailable && audi.DTCAvailable);
            // The version text joins the model's start year and the localized fuel name.
            Assert.Equal("2015, Diesel", audi.VehicleVersion);
            // The excluded ECU gets only the generic DTC, the excluded TCU nothing.
            Assert.Equal(new[] { "OBD", "DTC" }, list.AggregatedProtocolsList[1].Methods.Select(m => m.Name));
            Assert.Equal(new[] { "OBD" }, list.AggregatedProtocolsList[2].Methods.Select(m => m.Name));
            // Four rows, the generic datalog of engine 1 and the generic DTC of ECU 2.
            Assert.Equal(6, list.Protocols.Count);

            Assert.Equal("Stage1", list.GetProtocol(100, 1, 11).Method.Name);
            // A generic protocol is looked up with -1 in the ECU position and the generic id in
            // the method position.
            Assert.Equal("Datalog", list.GetProtocol(100, -1, ATEcuList.GENERIC_DATALOG_ECU_ID).Method.Name);
            // Engine 2's generic DTC belongs to ECU 2; for ECU 3, which is excluded from the
            // generic DTC, the lookup returns null.
            Assert.Equal(2, list.GetProtocol(200, -1, ATEcuList.GENERIC_DTC_ECU_ID).Ecu.Id);
            Assert.Null(list.GetProtocol(200, 3, ATEcuList.GENERIC_DTC_ECU_ID));
            Assert.True(list.HasNoDuplicatedValues());
        }

        [Fact]
        public void AnEmptyProtocolListOnlyRelinksTheIds()
        {
            // Cuts the string just before the protocols key and closes it with an empty array.
            // This drops the rows, the specific ids and both exclusion lists.
            ATEcuList list = Read(Catalogue.Substring(0, Catalogue.IndexOf("'protocols'")) + "'protocols': [] }");

            // Ids are taken from the dictionary keys even without protocols, while the protocol
            // and aggregate lists stay null rather than empty.
            Assert.Equal(11, list.Methods[11].Id);
            Assert.Empty(list.ContainedVehicleTypes);
            Assert.Null(list.Protocols);
            Assert.Null(list.AggregatedProtocolsList);
        }

        [Fact]
        public void ARepeatedRowIsReportedAsADuplicate()
        {
            string firstRow = "{ 'manufacturer_id': 1, 'model_id': 1, 'engine_id': 1, 'ecu_id': 1, 'method_id': 10, 'model_year_engine_id': 100, 'tags': [ 'eu' ] },";
            // Doubling the first row gives 7 rows. The aggregate still lists OBD, DTC and Stage1
            // once each, so the duplicate shows only through HasNoDuplicatedValues.
            ATEcuList list = Read(Catalogue.Replace(firstRow, firstRow + firstRow));

            Assert.Equal(7, list.Protocols.Count);
            Assert.Equal(3, list.AggregatedProtocolsList[0].Methods.Count(m => m.Name != "Datalog"));
            Assert.False(list.HasNoDuplicatedValues());
        }
    }
}
