/*
 * Checks that the generated protobuf messages for vehicle sheet files and for decoded vehicles
 * keep every field through binary encoding and through protobuf's JSON form. The tests also pin
 * the exact JSON field names, enum spellings and spacing that the formatter produces.
 */
using Google.Protobuf;
using Xunit;

namespace Gui.V1.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Builds its parser from the parameterless constructor, so it works for any generated
        /// message type. Generated messages compare field by field, so Equal checks every field.
        /// </summary>
        private static T BytesRoundTrip<T>(T message) where T : IMessage<T>, new() =>
            new MessageParser<T>(() => new T()).ParseFrom(message.ToByteArray());

        [Fact]
        public void VehicleSheetFilesRequestAndResponseRoundTripThroughBytesAndJson()
        {
            var request = new GetVehicleSheetFilesRequest
            {
                VehicleSheet = new VehicleSheetId { Id = "sheet-7" },
                Kind = FileKind.Tuned,
                ControlUnit = ControlUnitType.Tcu,
                Sort = FileSort.NewestFirst,
                Limit = 20,
                After = "cursor-1",
            };
            var response = new GetVehicleSheetFilesResponse { Cursor = "cursor-2" };
            response.Files.Add(new VehicleSheetFile { Id = "f1", Name = "read.bin", Kind = FileKind.Original, ControlUnit = ControlUnitType.Ecu });
            response.Files.Add(new VehicleSheetFile { Id = "f2", Name = "stage1.bin", Kind = FileKind.Tuned, ControlUnit = ControlUnitType.Ecu });

            Assert.Equal(request, BytesRoundTrip(request));
            Assert.Equal(response, BytesRoundTrip(response));

            string requestJson = JsonFormatter.Default.Format(request);
            string responseJson = JsonFormatter.Default.Format(response);
            // The formatter writes lowerCamelCase field names and the enum value names, and the
            // expected text also fixes its spacing. Every field is set, because fields left at
            // their defaults are left out of the JSON.
            Assert.Equal("{ \"vehicleSheet\": { \"id\": \"sheet-7\" }, \"kind\": \"FILE_KIND_TUNED\", \"controlUnit\": \"CONTROL_UNIT_TYPE_TCU\", "
                + "\"sort\": \"FILE_SORT_NEWEST_FIRST\", \"limit\": 20, \"after\": \"cursor-1\" }", requestJson);
            // Only the start and end of the response JSON are pinned; the full round trip is
            // checked by parsing it back.
            Assert.StartsWith("{ \"files\": [ { \"id\": \"f1\", \"name\": \"read.bin\"", responseJson);
            Assert.EndsWith("], \"cursor\": \"cursor-2\" }", responseJson);
            Assert.Equal(response, JsonParser.Default.Parse<GetVehicleSheetFilesResponse>(responseJson));
        }

        [Fact]
        public void DecodedVehicleRoundTripsThroughBytesAndJson()
        {
            var vehicle = new DecodedVehicle
            {
                Type = "car",
                Manufacturer = new DecodedVehicleManufacturer { Ref = "m1", Name = "Maker" },
                Model = new DecodedVehicleModel { Ref = "md1", Name = "Model A" },
                ModelYear = new DecodedVehicleModelYear { Ref = "y1", Name = "2019-2023", From = 2019 },
                ModelYearEngine = "my-e1",
                Engine = new DecodedVehicleEngine { Ref = "e1", Name = "2.0 TDI", Power = 110, Torque = 340, Fuel = "diesel" },
                Ecu = new DecodedVehicleEcu { Ref = "c1", Name = "EDC17C64", PublicName = "EDC17", Manufacturer = "Bosch" },
            };

            // This round trip uses the generated static Parser instead of the helper above.
            DecodedVehicle parsed = DecodedVehicle.Parser.ParseFrom(vehicle.ToByteArray());

            Assert.Equal(vehicle, parsed);
            Assert.Equal(340u, parsed.Engine.Torque);
            Assert.Equal("EDC17", parsed.Ecu.PublicName);
            string json = JsonFormatter.Default.Format(vehicle);
            // The nested model year must appear with its fields in declaration order.
            Assert.Contains("\"modelYear\": { \"ref\": \"y1\", \"name\": \"2019-2023\", \"from\": 2019 }", json);
            Assert.Equal(vehicle, JsonParser.Default.Parse<DecodedVehicle>(json));
        }
    }
}
