/*
 * Checks how the master data container frames its payloads, plus XML sample descriptors and two
 * exception types. Each framed block is a 4-byte big-endian length, the SHA-256 of the payload,
 * then the payload. MasterEcuData must verify and strip this header in every setter and add
 * method, and throw on a wrong length or hash.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Logs;
using Britetec.Tools;
using Xunit;

namespace Britetec.Hardware.Tests
{
    public class HardwareTests
    {
        /// <summary>
        /// The length is a separate parameter so a test can write a size that disagrees with the
        /// payload; for 3 bytes with length 4 the header begins 00 00 00 04.
        /// </summary>
        private static byte[] WithHeader(byte[] payload, int length)
        {
            byte[] hash = SHA256.Create().ComputeHash(payload);
            return BigEndianBitConverter.GetBytes((uint)length).Concat(hash).Concat(payload).ToArray();
        }

        private static byte[] WithHeader(byte[] payload) => WithHeader(payload, payload.Length);

        [Fact]
        public void MasterEcuDataStripsTheHeaderFromEveryBlock()
        {
            var data = new MasterEcuData("EDC17");
            data.EFlashData = WithHeader(new byte[] { 1, 2, 3 });
            data.EepromData = WithHeader(new byte[] { 4 });
            data.TunedData = WithHeader(new byte[] { 5, 6 });
            data.AddIFlashData(WithHeader(new byte[] { 7, 8 }));
            // Index -1 is passed here, and the block still lands as the second I-Flash entry after
            // the one added without an index.
            data.AddIFlashData(WithHeader(new byte[] { 9 }), -1);
            data.AddDFlashData(WithHeader(new byte[] { 10, 11, 12 }));

            Assert.Equal(new byte[] { 1, 2, 3 }, data.EFlashData);
            Assert.Equal(new byte[] { 4 }, data.EepromData);
            Assert.Equal(new byte[] { 5, 6 }, data.TunedData);
            Assert.Equal(2, data.IFlashDataCount);
            Assert.Equal(new byte[] { 7, 8 }, data.GetIFlashData(0));
            Assert.Equal(new byte[] { 9 }, data.GetIFlashData(1));
            Assert.Equal(1, data.DFlashDataCount);
            Assert.Equal(new byte[] { 10, 11, 12 }, data.GetDFlashData(0));
            Assert.True(data.HasEFlashData && data.HasEepromData && data.ContainsTunedData);
        }

        [Fact]
        public void MasterEcuDataRejectsABadLengthOrHashAndKeepsNull()
        {
            var data = new MasterEcuData("EDC17");
            byte[] badHash = WithHeader(new byte[] { 1, 2, 3 });
            // Flipping the last payload byte keeps the length right but breaks the SHA-256, so
            // only the hash check can fail.
            badHash[badHash.Length - 1] ^= 0xFF;

            Assert.Equal("Size mismatch in Payload",
                Assert.Throws<InterfaceException>(() => data.EFlashData = WithHeader(new byte[] { 1, 2, 3 }, 4)).Message);
            Assert.Equal("HASH Mismatch in Payload",
                Assert.Throws<InterfaceException>(() => data.AddDFlashData(badHash)).Message);

            // Null is accepted without a header and reads back as null with HasEepromData false.
            data.EepromData = null;
            Assert.Null(data.EepromData);
            Assert.False(data.HasEepromData);
        }

        [Fact]
        public void SamplesDescriptorReadsSamplesAndClonesIntoANewList()
        {
            var xml = "<SamplesDescriptor><sample /><sample /><sample /></SamplesDescriptor>";
            var samples = (SamplesDescriptor)new XmlSerializer(typeof(SamplesDescriptor)).Deserialize(new StringReader(xml));

            var clone = (SamplesDescriptor)samples.Clone();

            Assert.Equal(3, samples.Sample.Count);
            // The clone copies the list itself, not just its reference, while keeping equal
            // elements.
            Assert.NotSame(samples.Sample, clone.Sample);
            Assert.Equal(samples.Sample, clone.Sample);
        }

        [Fact]
        public void ExceptionsCarryTheSharedMessageAndTheConflictStatus()
        {
            Assert.Equal("Script was cancelled.", new ScriptCancelledException().Message);
            ServerError error = new InvalidClientIpServerError();
            // InvalidClientIpServerError is a ServerError fixed to HTTP 409 Conflict.
            Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
        }
    }
}
