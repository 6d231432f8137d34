/*
 * Writes integers in big-endian order, matching BigEndianBinaryReader. Each of the six integer
 * overloads converts its value with BigEndianBitConverter and hands the byte array to
 * BinaryWriter's byte-array Write, which copies the bytes unchanged.
 */
using NLog;
using System.IO;
using System.Text;

namespace Britetec.Tools
{
    public class BigEndianBinaryWriter : BinaryWriter
    {
        public BigEndianBinaryWriter(Stream stream) : base(stream)
        {
        }

        public override void Write(short value)
        {
            // Calling base.Write(short) would write little-endian, so the value must go through
            // the byte-array overload.
            base.Write(BigEndianBitConverter.GetBytes(value));
        }

        public override void Write(int value)
        {
            base.Write(BigEndianBitConverter.GetBytes(value));
        }

        public override void Write(long value)
        {
            base.Write(BigEndianBitConverter.GetBytes(value));
        }

        public override void Write(ushort value)
        {
            base.Write(BigEndianBitConverter.GetBytes(value));
        }

        public override void Write(uint value)
        {
            base.Write(BigEndianBitConverter.GetBytes(value));
        }

        public override void Write(ulong value)
        {
            base.Write(BigEndianBitConverter.GetBytes(value));
        }
    }
}
