using System;
using Britetec.Models.Exceptions;
using Newtonsoft.Json;
using Britetec.Tools;

namespace Britetec.Models {
    /// <summary>
    /// A complete hardware version, containing both bootloader and OS
    /// </summary>
    public class ATHardwareVersion : IComparable<ATHardwareVersion> {
        /// <summary>
        /// The bootloader's version
        /// </summary>
        [JsonProperty("bootloader")]
        public ATHardwareVersionPart BootloaderVersion;

        /// <summary>
        /// The OS's version
        /// </summary>
        [JsonProperty("firmware")]
        public ATHardwareVersionPart FirmwareVersion;

        /// <summary>
        /// Default constructor for deserialization
        /// </summary>
        public ATHardwareVersion() { }
        /// <summary>
        /// Create a new hardware version by parts
        /// </summary>
        /// <param name="btldVersion">Bootloader version</param>
        /// <param name="fwVersion">Firmware version</param>
        /// <exception cref="ArgumentNullException">When one of the parameters is null</exception>
        public ATHardwareVersion(ATHardwareVersionPart btldVersion, ATHardwareVersionPart fwVersion) {
            if (btldVersion == null)
                throw new ArgumentNullException("btldVersion");
            if (fwVersion == null)
                throw new ArgumentNullException("fwVersion");
            BootloaderVersion = btldVersion;
            FirmwareVersion = fwVersion;
            // After the null checks above, this check always passes here; it restates the rule
            // that both parts must be set.
            if (!verifySelf())
                throw new FailureException();
        }
        /// <summary>
        /// Valid only when both parts are present. Instances built by the parameterless constructor
        /// for deserialization are not checked.
        /// </summary>
        private bool verifySelf() {
            if (BootloaderVersion == null)
                return false;
            if (FirmwareVersion == null)
                return false;
            return true;
        }

        /// <summary>
        /// Test equality
        /// </summary>
        /// <param name="obj">an object</param>
        /// <returns>If both objects are equal</returns>
        public override bool Equals(object obj) {
            // Null and other types are never equal to a hardware version.
            if (!(obj is ATHardwareVersion))
                return false;
            return Equals(obj as ATHardwareVersion);
        }

        /// <summary>
        /// Test equality
        /// </summary>
        /// <param name="o">another object</param>
        /// <returns>If both objects are equal</returns>
        public bool Equals(ATHardwareVersion o) {
            // Part equality includes the driver string, so equal numbers with different variants
            // are not equal.
            if (!BootloaderVersion.Equals(o.BootloaderVersion))
                return false;
            if (!FirmwareVersion.Equals(o.FirmwareVersion))
                return false;
            return true;
        }

        /// <summary>
        /// Make objects comparable
        /// </summary>
        /// <param name="o">another object</param>
        /// <returns>The bootloader comparison if the bootloaders differ, otherwise the firmware comparison</returns>
        public int CompareTo(ATHardwareVersion o) {
            // A differing bootloader decides the result alone. Otherwise the firmware comparison
            // decides.
            int c = BootloaderVersion.CompareTo(o.BootloaderVersion);
            // Example: bootloader older (-1) and firmware newer (1) gives -1. Bootloader equal (0)
            // and firmware older (-1) gives -1.
            if (c == 0) {
                int c2 = FirmwareVersion.CompareTo(o.FirmwareVersion);
                if (c2 != c)
                    c = c2; //if bootloaders differ, use that, otherwise use firmware
            }
            return c;
        }

        /// <summary>
        /// String representation
        /// </summary>
        /// <returns>in format (btldVersion, fwVersion)</returns>
        public override string ToString() {
            return string.Format("({0}, {1})", BootloaderVersion, FirmwareVersion);
        }

        /// <summary>
        /// Order-sensitive combination of both part hashes. Bootloader hash 2 and firmware hash 5
        /// give (1073+2)*37+5 = 39780. Overflow wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode() {
            int res = 1073;
            res += BootloaderVersion.GetHashCode();
            res *= 37;
            res += FirmwareVersion.GetHashCode();
            return res;
        }
    }
}
