/*
 * Converts between integers and big-endian byte arrays whatever the host's byte order. The
 * GetBytes overloads take BitConverter's host-order bytes and reverse them on a little-endian
 * host. The To... methods do the inverse: they copy the needed bytes into a fresh array, reverse
 * it and decode it with BitConverter. The 16-bit readers return widened uint and int values, and
 * the single-argument readers pass index zero to their startIndex forms, except ToUInt16, which
 * has its own copy.
 */
using System;

namespace Britetec.Tools
{
    public static class BigEndianBitConverter
    {
        // GetBytes
        public static byte[] GetBytes(short value)
        {
            // Example: GetBytes(0x12345678) for an int yields 0x12 0x34 0x56 0x78, most
            // significant byte first.
            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(data);
            return data;
        }
        public static byte[] GetBytes(int value)
        {
            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(data);
            return data;
        }
        public static byte[] GetBytes(long value)
        {
            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(data);
            return data;
        }
        public static byte[] GetBytes(ushort value)
        {
            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(data);
            return data;
        }
        public static byte[] GetBytes(uint value)
        {
            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(data);
            return data;
        }
        public static byte[] GetBytes(ulong value)
        {
            byte[] data = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(data);
            return data;
        }

        // UInt16
        public static uint ToUInt16(byte[] bytes)
        {
            var data = bytes;

            if (BitConverter.IsLittleEndian)
            {
                // Copying into a new two-byte array keeps Array.Reverse from changing the caller's
                // array; Array.Copy throws if bytes holds fewer than two elements.
                data = new byte[2];
                Array.Copy(bytes, data, data.Length);
                Array.Reverse(data);
            }

            return BitConverter.ToUInt16(data, 0);
        }

        public static uint ToUInt16(byte[] bytes, int startIndex)
        {
            var data = bytes;

            if (BitConverter.IsLittleEndian)
            {
                data = new byte[2];
                // Takes the two bytes at startIndex and startIndex + 1, so 0xAB 0xCD there give
                // 0xABCD, returned as uint 43981.
                Array.Copy(bytes, startIndex, data, 0, data.Length);
                Array.Reverse(data);
            }

            return BitConverter.ToUInt16(data, 0);
        }

        // UInt32
        public static uint ToUInt32(byte[] bytes)
        {
            return ToUInt32(bytes, 0);
        }

        public static uint ToUInt32(byte[] bytes, int startIndex)
        {
            var data = bytes;

            if (BitConverter.IsLittleEndian)
            {
                // On a little-endian host the bytes 0x00 0x00 0x01 0x00 from startIndex decode to
                // 256; fewer than four bytes from startIndex make Array.Copy throw.
                data = new byte[4];
                Array.Copy(bytes, startIndex, data, 0, data.Length);
                Array.Reverse(data);
            }

            return BitConverter.ToUInt32(data, 0);
        }

        // UInt64
        public static ulong ToUInt64(byte[] bytes)
        {
            return ToUInt64(bytes, 0);
        }

        public static ulong ToUInt64(byte[] bytes, int startIndex)
        {
            var data = bytes;

            if (BitConverter.IsLittleEndian)
            {
                data = new byte[8];
                Array.Copy(bytes, startIndex, data, 0, data.Length);
                Array.Reverse(data);
            }

            return BitConverter.ToUInt64(data, 0);
        }

        // Int16
        public static int ToInt16(byte[] bytes)
        {
            return ToInt16(bytes, 0);
        }

        public static int ToInt16(byte[] bytes, int startIndex)
        {
            var data = bytes;

            if (BitConverter.IsLittleEndian)
            {
                // The sign comes from the first byte: 0xFF 0xFE decodes to short -2, which widens
                // to int -2.
                data = new byte[2];
                Array.Copy(bytes, startIndex, data, 0, data.Length);
                Array.Reverse(data);
            }

            return BitConverter.ToInt16(data, 0);
        }

        // Int32
        public static int ToInt32(byte[] bytes)
        {
            return ToInt32(bytes, 0);
        }

        public static int ToInt32(byte[] bytes, int startIndex)
        {
            var data = bytes;

            if (BitConverter.IsLittleEndian)
            {
                data = new byte[4];
                Array.Copy(bytes, startIndex, data, 0, data.Length);
                Array.Reverse(data);
            }

            return BitConverter.ToInt32(data, 0);
        }
    }
}
