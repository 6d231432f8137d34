/*
 * Checks the byte helpers of the tools library: block compression with its CRC check, the CRC-32
 * hash itself, the big-endian writer, reader and bit converter, and the text describing the
 * running runtime.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Britetec.Tools;
using Xunit;

namespace Britetec.Tools.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void CompressThenDecompressGivesTheInputBackOverSeveralBlocks()
        {
            var rnd = new Random(7);
            // The fixed seed makes the data the same on every run. Byte values change only every
            // 300 positions, with a random byte at every 97th, so the data compresses without
            // being trivial.
            byte[] data = Enumerable.Range(0, 80000).Select(i => (byte)(i % 97 == 0 ? rnd.Next(256) : i / 300)).ToArray();

            byte[] packed = DataCompressor.Compress(data);

            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, DataCompressor.Decompress(packed));
        }

        [Fact]
        public void DecompressThrowsOnABlockWhoseCrcDoesNotMatch()
        {
            byte[] packed = DataCompressor.Compress(Encoding.ASCII.GetBytes("a block of data, a block of data"));
            // Flipping every bit of the last byte must make Decompress throw IOException with
            // exactly this message.
            packed[packed.Length - 1] ^= 0xFF;

            var ex = Assert.Throws<IOException>(() => DataCompressor.Decompress(packed));
            Assert.Equal("CRC32 Fail", ex.Message);
        }

        [Fact]
        public void Crc32GivesTheStandardCheckValue()
        {
            byte[] hash = new Crc32().ComputeHash(Encoding.ASCII.GetBytes("123456789"));

            // This is the standard CRC-32 check value for the ASCII digits 1 to 9. The hash is
            // read big-endian, so its most significant byte comes first.
            Assert.Equal(0xCBF43926u, BigEndianBitConverter.ToUInt32(hash));
        }

        [Fact]
        public void BigEndianWriterReaderAndConverterAgree()
        {
            var ms = new MemoryStream();
            using (var w = new BigEndianBinaryWriter(ms))
            {
                w.Write((short)-2);
                w.Write(0x01020304);
                w.Write((ushort)0xABCD);
                w.Write(0x0102030405060708L);
            }
            byte[] bytes = ms.ToArray();

            // Each value is written most significant byte first, so the short -2 becomes FF FE.
            // The later offsets 2 and 6 follow the sizes 2, 4 and 2.
            Assert.Equal(new byte[] { 0xFF, 0xFE, 1, 2, 3, 4, 0xAB, 0xCD }, bytes.Take(8).ToArray());
            Assert.Equal(-2, BigEndianBitConverter.ToInt16(bytes));
            Assert.Equal(0x01020304, BigEndianBitConverter.ToInt32(bytes, 2));
            Assert.Equal(0xABCDu, BigEndianBitConverter.ToUInt16(bytes, 6));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, BigEndianBitConverter.GetBytes(0x0102030405060708UL));

            using (var r = new BigEndianBinaryReader(new MemoryStream(bytes)))
            {
                Assert.Equal(-2, r.ReadInt16());
                Assert.Equal(0x01020304, r.ReadInt32());
                Assert.Equal(0xABCD, r.ReadUInt16());
                Assert.Equal(0x0102030405060708L, r.ReadInt64());
            }
        }

        [Fact]
        public void VersionNetFrameworkDescribesTheRunningRuntime()
        {
            // GetVersion must return exactly the text of Environment.Version.
            Assert.Equal(Environment.Version.ToString(), VersionNetFramework.GetVersion());
            // The test runtime (.NET Framework 4.8 or Mono's 4.0.30319.42000) is labelled 4.8.
            Assert.Equal("4.8", VersionNetFramework.GetVersionDescription());
        }
    }
}
