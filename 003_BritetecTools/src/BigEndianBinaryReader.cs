/*
 * Reads integers from a stream in big-endian order (most significant byte first) by overriding
 * BinaryReader's six signed and unsigned 16-, 32- and 64-bit reads; every other read keeps the
 * base class's own behaviour. Each override takes the raw bytes, reverses them on a little-endian
 * host, then lets BitConverter decode them in host order.
 */
using NLog;
using System;
using System.IO;
using System.Text;

namespace Britetec.Tools
{
    public class BigEndianBinaryReader : BinaryReader
    {
        public BigEndianBinaryReader(Stream input) : base(input)
        {
        }

        public BigEndianBinaryReader(Stream input, Encoding encoding, bool leaveOpen) : base(input, encoding, leaveOpen)
        {
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public override short ReadInt16()
        {
            // For example the bytes 0x01 0x02 become 0x02 0x01 on a little-endian host, which
            // BitConverter reads as 0x0102, i.e. 258.
            byte[] data = this.ReadBytes(sizeof(short));

            if (BitConverter.IsLittleEndian) Array.Reverse(data);

            return BitConverter.ToInt16(data, 0);
        }

        public override int ReadInt32()
        {
            byte[] data = this.ReadBytes(sizeof(int));

            if (BitConverter.IsLittleEndian) Array.Reverse(data);

            return BitConverter.ToInt32(data, 0);
        }

        public override long ReadInt64()
        {
            byte[] data = this.ReadBytes(sizeof(long));

            if (BitConverter.IsLittleEndian) Array.Reverse(data);

            return BitConverter.ToInt64(data, 0);
        }

        public override ushort ReadUInt16()
        {
            byte[] data = this.ReadBytes(sizeof(ushort));

            if (BitConverter.IsLittleEndian) Array.Reverse(data);

            return BitConverter.ToUInt16(data, 0);
        }

        public override uint ReadUInt32()
        {
            byte[] data = this.ReadBytes(sizeof(uint));

            if (BitConverter.IsLittleEndian) Array.Reverse(data);

            return BitConverter.ToUInt32(data, 0);
        }

        public override ulong ReadUInt64()
        {
            byte[] data = this.ReadBytes(sizeof(ulong));

            if (BitConverter.IsLittleEndian) Array.Reverse(data);

            return BitConverter.ToUInt64(data, 0);
        }
    }
}
