/*
 * Computes the standard reflected CRC-32 as a HashAlgorithm, so ComputeHash drives it. A 256-entry
 * table is built per instance, HashCore folds each byte into the running value, and HashFinal
 * inverts the value and returns four big-endian bytes. Initialize restores the seed between
 * hashes.
 */
using System.Security.Cryptography;

namespace Britetec.Tools
{
    public sealed class Crc32 : HashAlgorithm
    {
        /// <summary>
        /// Reflected form of 0x04C11DB7; with the defaults, hashing ASCII "123456789" gives
        /// 0xCBF43926, returned as CB F4 39 26.
        /// </summary>
        public const uint DEFAULT_POLY = 0xedb88320;
        public const uint DEFAULT_SEED = 0xffffffff;
        private readonly uint _seed;
        private readonly uint[] _table;
        private uint _hash;

        public Crc32() : this(DEFAULT_POLY, DEFAULT_SEED)
        {
        }

        public Crc32(uint poly, uint seed)
        {
            _table = InitializeTable(poly);
            this._seed = _hash = seed;
        }

        public override int HashSize => 32;

        private static uint[] InitializeTable(uint poly)
        {
            var table = new uint[256];
            // Each entry is the result of eight LSB-first shift steps on one byte value, which
            // lets HashCore handle a whole byte per lookup.
            for (var i = 0; i < 256; i++)
            {
                var v = (uint)i;
                for (var j = 0; j < 8; j++)
                    if ((v & 1) == 1)
                        v = (v >> 1) ^ poly;
                    else
                        v >>= 1;

                table[i] = v;
            }

            return table;
        }

        public override void Initialize()
        {
            _hash = _seed;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (var i = ibStart; i < ibStart + cbSize; i++) _hash = (_hash >> 8) ^ _table[(array[i] ^ _hash) & 0xff];
        }

        protected override byte[] HashFinal()
        {
            // The final XOR uses DEFAULT_SEED whatever seed was passed to the constructor.
            var hashBuffer = BigEndianBitConverter.GetBytes(_hash ^ DEFAULT_SEED);
            HashValue = hashBuffer;
            return hashBuffer;
        }
    }
}
