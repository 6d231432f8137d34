/*
 * Checks that a recording's samples serialize to XML that reads back with every sample in order.
 * It also checks that ServerManager uploads the gzipped form but rejects the raw XML with
 * CouldNotSendDatalogsException. Each test instance gets its own temporary folder, deleted in
 * Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Logs;
using Britetec.Models;
using Xunit;

namespace Britetec.Hardware.Tests
{
    public class DatalogTests : IDisposable
    {
        static DatalogTests() => Britetec.Models.Tests.PresentationCoreStandIn.Use();

        private readonly string folder = Path.Combine(Path.GetTempPath(), "DatalogTests-" + Guid.NewGuid().ToString("N"));

        public DatalogTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        // Datalog: the samples a stopped recording kept become the XML file that is uploaded,
        // gzipped as MwProxy.UploadDatalogs sends it, with the note as its title.
        [Fact]
        public async Task ARecordingIsTheFileUploadedWithItsNote()
        {
            var samples = new[] { new PollingSample(0x12, 1.5f), new PollingSample(0x40, 7.25f), new PollingSample(0x12, 2f) };
            byte[] file = SamplesDescriptor.FromSamples(samples).ToStream().ToArray();

            var read = (SamplesDescriptor)new XmlSerializer(typeof(SamplesDescriptor)).Deserialize(new MemoryStream(file));
            // The repeated measure id 0x12 is kept, in recording order.
            Assert.Equal(new ushort[] { 0x12, 0x40, 0x12 }, read.Sample.Select(s => s.MeasureId));
            Assert.Equal(new[] { 1.5f, 7.25f, 2f }, read.Sample.Select(s => s.Value));

            byte[] gzipped;
            using (var compressed = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray so that its final block and footer are
                // in the buffer.
                using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest))
                    gzip.Write(file, 0, file.Length);
                gzipped = compressed.ToArray();
            }
            var server = new ServerManager("http://127.0.0.1:5101/", folder, "1.2.3");
            // The upload needs a protocol, taken from the ECU list the server sends.
            ATProtocol protocol = (await server.GetEcuListAsync(false, "en", false)).Key.GetProtocol(100, 1, 10);
            await server.SendDatalogAsync(protocol, gzipped, "Pulls in third gear", 3, 2, -1, string.Empty, null);
            // The raw XML lacks the gzip header bytes 0x1f 0x8b that the gzipped copy starts with,
            // and this upload must fail.
            await Assert.ThrowsAsync<CouldNotSendDatalogsException>(() => server.SendDatalogAsync(protocol, file, "Pulls in third gear", 3, 2, -1, string.Empty, null));
        }
    }
}
