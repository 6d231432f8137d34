using System;
using System.IO;
using System.Reflection;
using Britetec.Tools;
using Newtonsoft.Json;

namespace Britetec.Models
{
    /// <summary>
    /// Simple versioning support for ATProfiles
    /// </summary>
    public class ATVersion : IComparable<ATVersion>, IComparable<Version>
    {
        /// <summary>
        /// Major Release Version 
        /// </summary>
        [JsonProperty("major")]
        public int Major;

        /// <summary>
        /// Minor Release Version
        /// </summary>
        [JsonProperty("minor")]
        public int Minor;

        /// <summary>
        /// Hotfixes or minor changes to existing functionality
        /// </summary>
        [JsonProperty("revision")]
        public int Revision;

        /// <summary>
        /// Creates an ATVersion instance from a provided version.
        /// </summary>
        /// <param name="major">Major version</param>
        /// <param name="minor">Minor version</param>
        /// <param name="rev">Revision</param>
        public ATVersion(int major, int minor, int rev)
        {
            Major = major;
            Minor = minor;
            Revision = rev;
        }

        /// <summary>
        /// Creates an ATVersion instance that represents the current AT version.
        /// </summary>
        public ATVersion() : this(Assembly.GetEntryAssembly().GetName().Version)
        {
        }

        /// <summary>
        /// Creates an ATVersion instance from a provided version.
        /// </summary>
        /// <param name="v">Version</param>
        public ATVersion(Version v) : this(v.Major, v.Minor, v.Build)
        {
        }

        /// <summary>
        /// Serializes the version into a 12 byte big endian value
        /// </summary>
        /// <returns></returns>
        public byte[] ToByteArray()
        {
            // Three 4-byte ints fill exactly 12 bytes. A MemoryStream over a fixed array cannot
            // grow, so the size must match the fields written. For example, Major 1 is written as
            // 00 00 00 01.
            var arr = new byte[12];
            using (var ms = new MemoryStream(arr))
            using (BinaryWriter bw = new BigEndianBinaryWriter(ms))
            {
                bw.Write(Major);
                bw.Write(Minor);
                bw.Write(Revision);
            }

            return arr;
        }
        
        /// <summary>
        /// Serializes the version to a smaller 3 byte value for BMW FA Custom strings
        /// </summary>
        /// <returns></returns>
        public byte[] ToSmallByteArray()
        {
            var arr = new byte[3];
            using (var ms = new MemoryStream(arr))
            {
                // The casts keep only the low 8 bits, so values above 255 wrap without error; for
                // example, 256 becomes 0 and 300 becomes 44.
                ms.WriteByte((byte) Major);
                ms.WriteByte((byte) Minor);
                ms.WriteByte((byte) Revision);
            }

            return arr;
        }

        /// <summary>
        /// Checks if version is equal to provided version.
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public bool Equals(ATVersion o)
        {
            // o must not be null because its fields are read directly.
            if (Major == o.Major &&
                Minor == o.Minor &&
                Revision == o.Revision)
                return true;
            return false;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // This also returns false for null, since is fails on null.
            if (!(obj is ATVersion)) return false;
            return Equals(obj as ATVersion);
        }

        /// <inheritdoc />
        public int CompareTo(ATVersion o)
        {
            // 1 if this is greater than compared item
            if (Major > o.Major)
                return 1;
            // -1 if this version is less than compared item
            if (Major < o.Major)
                return -1;
            // Minor decides only when Major is equal, and Revision only when both are equal.
            if (Minor > o.Minor)
                return 1;
            if (Minor < o.Minor)
                return -1;
            if (Revision > o.Revision)
                return 1;
            if (Revision < o.Revision)
                return -1;
            return 0;
        }

        /// <inheritdoc />
        public int CompareTo(Version o)
        {
            // A Version with no build part has Build -1, so 1.2 compares below 1.2.0.
            return CompareTo(new ATVersion(o));
        }

        /// <summary>
        /// Checks if revision is valid, and neither the FF.FF.FF upper bound nor zero.
        /// </summary>
        /// <returns></returns>
        public bool IsValid()
        {
            // All fields at 255 count as an upper-bound sentinel. Any other mix, including
            // negatives, is valid.
            if (Major == 0xFF && Minor == 0xFF && Revision == 0xFF) return false;
            if (Major == 0 && Minor == 0 && Revision == 0) return false;
            return true;
        }
       

        /// <inheritdoc />
        public override string ToString()
        {
            return IsValid() == true ? string.Format("v{0}.{1}.{2}", Major, Minor, Revision) : "invalid";
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            var result = 1073;
            // Equal versions give equal hashes, matching Equals. For example, 1.2.3 gives 1074,
            // then 39740, then 1470383, and overflow wraps.
            result = result + Major.GetHashCode();
            result = result * 37 + Minor.GetHashCode();
            result = result * 37 + Revision.GetHashCode();
            return result;
        }
    }
}
