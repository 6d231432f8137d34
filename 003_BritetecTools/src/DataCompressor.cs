/*
 * Packs data into a sequence of LZ4-compressed frames and unpacks it again. Compress cuts the
 * input into chunks of up to 32768 bytes. It writes each chunk as a big-endian ushort compressed
 * length, a four-byte CRC-32 of the compressed bytes, then the LZ4 block. Decompress walks those
 * frames, checks each CRC before decoding and joins the results. For example, 70000 input bytes
 * become three frames, made from 32768, 32768 and 4464 bytes.
 */
using System.IO;

namespace Britetec.Tools
{
    public class DataCompressor
    {
        public DataCompressor()
        {
        }

        public static byte[] Compress(byte[] data, int index, int count)
        {
            using (MemoryStream input = new MemoryStream(data, index, count))
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter bw = new BigEndianBinaryWriter(output))
            {
                byte[] inputBuffer = new byte[32768];
                // A 32768-byte chunk compresses to only slightly more than 32768 bytes at worst,
                // so its size fits the ushort length field.
                byte[] compressedBuffer = new byte[LZ4.LZ4Codec.MaximumOutputLength(inputBuffer.Length)];
                int remaining = data.Length;

                while (remaining > 0)
                {
                    int read = input.Read(inputBuffer, 0, inputBuffer.Length);

                    // The loop ends here once the index/count window is used up.
                    if (read == 0) break;

                    int sz = LZ4.LZ4Codec.Encode(inputBuffer, 0, read, compressedBuffer, 0, compressedBuffer.Length);

                    // A new Crc32 per frame makes every checksum start from the default seed.
                    Crc32 crc32 = new Crc32();
                    byte[] hash = crc32.ComputeHash(compressedBuffer, 0, sz);

                    bw.Write((ushort)sz);
                    bw.Write(hash);
                    bw.Write(compressedBuffer, 0, sz);

                    remaining -= read;
                }

                return output.ToArray();
            }
        }

        public static byte[] Compress(byte[] data)
        {
            return DataCompressor.Compress(data, 0, data.Length);
        }

        public static byte[] Decompress(byte[] data, int index, int count)
        {
            using (MemoryStream input = new MemoryStream(data, index, count))
            using (BinaryReader br = new BigEndianBinaryReader(input))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] inputBuffer = new byte[32768];
                byte[] compressedBuffer = new byte[LZ4.LZ4Codec.MaximumOutputLength(inputBuffer.Length)];

                while (input.Position < input.Length)
                {
                    try
                    {
                        ushort compressedSize = br.ReadUInt16();
                        uint hash = br.ReadUInt32();

                        br.Read(compressedBuffer, 0, compressedSize);

                        Crc32 crc32 = new Crc32();

                        // The stored hash is compared, as a big-endian uint, with the CRC of the
                        // compressed bytes; a mismatch throws IOException instead of returning
                        // partial output.
                        if (BigEndianBitConverter.ToUInt32(crc32.ComputeHash(compressedBuffer, 0, compressedSize)) != hash) throw new IOException("CRC32 Fail");

                        // Each frame must decode to at most 32768 bytes, the chunk size Compress
                        // uses.
                        int sz = LZ4.LZ4Codec.Decode(compressedBuffer, 0, compressedSize, inputBuffer, 0, inputBuffer.Length);

                        output.Write(inputBuffer, 0, sz);
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                }

                return output.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            return DataCompressor.Decompress(data, 0, data.Length);
        }
    }
}
