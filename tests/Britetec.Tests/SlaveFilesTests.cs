/*
 * Checks that slave file descriptors of all three versions survive a write and a read through the
 * factory. Addresses, protocol, MCU id, vehicle data and block hashes must come back unchanged,
 * and the version read back must be the version written. Descriptors of an unknown version, and
 * text that is not XML at all, must be refused with the same exception.
 */
using System.IO;
using System.Text;
using Britetec.Controllers;
using Britetec.Exceptions;
using Xunit;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tests
{
    public class SlaveFilesTests
    {
        private static SlaveFileDescriptor RoundTrip(SlaveFileDescriptor descriptor)
        {
            // Disposing the writer flushes its buffered text before ToArray; it also closes the
            // stream, but MemoryStream.ToArray still works after a close.
            var stream = new MemoryStream();
            using (var writer = new StreamWriter(stream))
            {
                SlaveFileDescriptorFactory.Write(writer, descriptor);
            }
            // The read goes through a new stream over the written bytes, so it starts at position
            // zero.
            return SlaveFileDescriptorFactory.Read(new MemoryStream(stream.ToArray()));
        }

        // A slave file is listed from the descriptor it carries (sender, recipient, protocol,
        // blocks with their hashes), in each of its three versions.
        [Fact]
        public void ASlaveFileDescriptorIsReadBackInItsVersion()
        {
            var v2 = new SlaveFileDescriptorV2(0x1E240, 7, 300, 40, "EDC17", 5, true, new byte[] { 0x12, 0xAB });
            v2.AddDataDescriptor("IFlash0.data", DataType.IFLASH, 0, new byte[] { 1, 2, 3 });
            var read = RoundTrip(v2);
            Assert.IsType<SlaveFileDescriptorV2>(read);
            Assert.Equal(new[] { 0x1E240u, 7u }, new[] { read.From, read.To });
            Assert.True(read.VirtualRead);
            Assert.Equal(new[] { 300, 40, 5 }, new[] { read.GetProtocol(0).ModelId, read.GetProtocol(0).EcuId, read.GetProtocol(0).MethodId });
            // The MCU id bytes come back as uppercase hex text, two characters per byte.
            Assert.Equal("12AB", read.GetProtocol(0).McuId.Value);
            // A block can be found by type and index or by name. CheckHash compares the given data
            // with the stored hash, so changing a single byte fails it.
            Assert.True(read.GetFileDataDescriptor(DataType.IFLASH, 0).CheckHash(new byte[] { 1, 2, 3 }));
            Assert.False(read.GetFileDataDescriptor("IFlash0.data").CheckHash(new byte[] { 1, 2, 4 }));

            // A V1 file names no ECU: the caller's ECU id is used.
            var v1 = RoundTrip(new SlaveFileDescriptorV1(9, 7, 300, "EDC17", 5));
            Assert.IsType<SlaveFileDescriptorV1>(v1);
            Assert.Equal(-1, v1.GetProtocol(-1).EcuId);

            // Only the V3 descriptor carries vehicle data, and its VIN must survive the round
            // trip.
            var v3 = new SlaveFileDescriptorV3(9, 7, 300, 40, "EDC17", 5) { Vehicle = new SlaveFileVehicleDescriptor("VIN1", null, 12) };
            Assert.Equal("VIN1", Assert.IsType<SlaveFileDescriptorV3>(RoundTrip(v3)).Vehicle.Vin);
        }

        [Fact]
        public void ADescriptorOfAnotherVersionOrNoDescriptorIsRefused()
        {
            byte[] v4 = Encoding.UTF8.GetBytes("<slave version=\"4\"><from>9</from><to>7</to></slave>");
            // A descriptor with a known layout but version 4 is refused. Text that is not XML
            // gives the same exception rather than an XML parse error.
            Assert.Throws<UnknownSlaveFileDescriptorFormatException>(() => SlaveFileDescriptorFactory.Read(new MemoryStream(v4)));
            Assert.Throws<UnknownSlaveFileDescriptorFormatException>(() => SlaveFileDescriptorFactory.Read(new MemoryStream(Encoding.UTF8.GetBytes("not xml"))));
        }
    }
}
