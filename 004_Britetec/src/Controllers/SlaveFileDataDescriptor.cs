/*
 * Records one named binary area of a slave file by its type, index and SHA-256 digest, so the
 * bytes can later be checked against the digest kept in the XML.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Serialization;
using static Britetec.Hardware.BritetecInterface;


namespace Britetec.Controllers
{
    public class SlaveFileDataDescriptor
    {
        public SlaveFileDataDescriptor()
        {
            // NOOP
        }

        public SlaveFileDataDescriptor(String name, DataType type, int idx, Byte[] data)
        {
            Name = name;
            // Stored as the lowercased enum name, which is also how the type-and-index lookup in
            // SlaveFileDescriptor spells the type it looks for.
            Type = type.ToString().ToLower(CultureInfo.InvariantCulture);
            Index = idx;

            var crc = new SHA256CryptoServiceProvider();
            var hash = crc.ComputeHash(data, 0, data.Length);
            // The 32-byte digest is kept as 64 uppercase hex characters, with the dashes that
            // BitConverter.ToString inserts removed.
            Hash = BitConverter.ToString(hash).Replace("-", string.Empty);
        }

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("type")]
        public string Type { get; set; }

        [XmlElement("index")]
        public int Index { get; set; }

        [XmlElement("hash")]
        public string Hash { get; set; }

        public Boolean CheckHash(Byte[] data)
        {
            var crc = new SHA256CryptoServiceProvider();
            var hash = crc.ComputeHash(data, 0, data.Length);
            // Both sides are lowercased, so a digest written in either case in the XML still
            // matches.
            return Hash.ToLower().Equals(BitConverter.ToString(hash).ToLower().Replace("-", string.Empty));
        }
    }
}
