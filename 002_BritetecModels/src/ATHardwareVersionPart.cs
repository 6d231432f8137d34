using Britetec.Models.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Britetec.Models {
    /// <summary>
    /// Hardware version model supporting a "variant string" in its third part
    /// </summary>
    public class ATHardwareVersionPart : ATVersion {
        /// <summary>
        /// A version's variant / driver
        /// Valid values are "Drv1" and "Drv2", checked case-insensitively
        /// </summary>
        [JsonProperty("variant")]
        public string Driver;

        /// <summary>
        /// A readonly list of the valid driver variants
        /// </summary>
        private readonly ReadOnlyCollection<string> _driverVariants = new ReadOnlyCollection<string>(
            new List<string>() {
                "drv1",
                "drv2"
            }
        );

        /// <summary>
        /// A parameterless constructor for deserialization
        /// </summary>
        public ATHardwareVersionPart() { }

        /// <summary>
        /// Initializes a new version model
        /// </summary>
        /// <param name="major">The first part of the semantic version</param>
        /// <param name="minor">The second part of the semantic version</param>
        /// <param name="rev">The third part of the semantic version</param>
        /// <param name="variant">The variant string of the 3rd semantic part</param>
        public ATHardwareVersionPart(int major, int minor, int rev, string variant)
            : base(major, minor, rev) {
            // Must come before ToLowerInvariant, which cannot be called on null.
            if (variant == null)
                throw new ArgumentNullException("variant");
            // Variants are matched in lower case, so "DRV1" is accepted. Driver keeps the caller's
            // original casing.
            if (_driverVariants.Contains(variant.ToLowerInvariant()))
                Driver = variant;
            else
                throw new ArgumentException("driver variant");
            // After the check above, this always passes; it restates the variant rule.
            if (!verifySelf())
                throw new FailureException();
        }

        /// <summary>
        /// Valid only with a non-null variant from the allowed list, in any casing.
        /// </summary>
        private bool verifySelf() {
            if (Driver == null)
                return false;
            if (!_driverVariants.Contains(Driver.ToLowerInvariant()))
                return false;
            return true;
        }

        /// <summary>
        /// Test equality
        /// </summary>
        /// <param name="o">another object</param>
        /// <returns>If both objects are equal</returns>
        public bool Equals(ATHardwareVersionPart o) {
            // String equality is ordinal and case-sensitive, so "Drv1" and "drv1" differ even
            // though both are valid.
            if (!Driver.Equals(o.Driver))
                return false;
            // The numeric parts are compared by ATVersion's equality.
            return base.Equals(o as ATVersion);
        }

        /// <summary>
        /// Test equality
        /// </summary>
        /// <param name="obj">an object</param>
        /// <returns>If both objects are equal</returns>
        public override bool Equals(object obj) {
            if (!(obj is ATHardwareVersionPart))
                return false;
            return Equals(obj as ATHardwareVersionPart);
        }

        public override int GetHashCode() {
            // The driver hash is case-sensitive, matching the case-sensitive Equals above.
            return 1073 + Driver.GetHashCode() + base.GetHashCode();
        }
    }
}
