using Newtonsoft.Json;
using NLog;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
namespace Britetec.Models
{
    /// <summary>
    /// All vag Id (used to easily manage ECU Firmware).
    /// </summary>
    [Serializable]
    public class ATVagId : IComparable<ATVagId>, IEquatable<ATVagId>
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region fields

        private string  id;
        private int     version;
        private bool    enabled;
        private string  comment;

        #endregion fields

        #region ctors

        /// <summary>
        /// Default ctor.
        /// </summary>
        public ATVagId()
        {
            this.Enabled = true;
            this.Comment = null;
        }

        /// <summary>
        /// Ctor that accept a vagId in the form of a string.
        /// </summary>
        /// <param name="vagId">If input string is not formatted properly, a FormatException is thrown.</param>
        public ATVagId(string vagId) : this()
        {
            // Decode vagId string
            Regex regex = new Regex(@"(\w+)_(\d+)");
            // Match is not anchored, so any substring of word characters, an underscore and digits
            // is accepted. For "xx_abc_12-x", the greedy \w+ takes "abc" (backtracking stops at
            // the last underscore) and the version is 12. A null input throws
            // ArgumentNullException from Regex.Match, not FormatException.
            Match match = regex.Match(vagId);
            if (!match.Success)
            {
                logger.Error("VAG Id could not be decoded properly: {0}", vagId);
                throw new FormatException("VAG Id could not be decoded properly.");
            }
            // Id is stored in lower case, while Name shows it upper case, so "ab_3" round-trips
            // through Name as "AB_3".
            this.Id         = match.Groups[1].Value.ToLower(CultureInfo.InvariantCulture);
            // The digits group can exceed Int32 range, in which case Parse throws
            // OverflowException instead of FormatException.
            this.Version    = Int32.Parse(match.Groups[2].Value);
            this.Enabled    = true;
            this.Comment    = null;
        }

        #endregion ctors

        #region properties

        /// <summary>
        /// Get/Set the vagId to typed identifier.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// Get/Set the vagId to typed version.
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        public int Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        /// <summary>
        /// Get/Set the vagId to a boolean if the ecu is recognizable by Britetec.
        /// </summary>
        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }

        /// <summary>
        /// Get/Set comment about the recognition of the vagId
        /// </summary>
        public string Comment
        {
            get { return this.comment; }
            set { this.comment = value; }
        }

        /// <summary>
        /// Name of the ATVagId with id and version together.
        /// </summary>
        public string Name
        {
            // Example: Id "ab", Version 7 gives "AB_7".
            get { return ($"{Id}_{Version}").ToUpper(CultureInfo.InvariantCulture); }
        }

        #endregion properties

        #region public methods

        /// <summary>
        /// To string method.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Compare to method to accomplish the IComparable interface..
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(ATVagId other)
        {
            if (other == null)
            {
                return 1;
            }
            // Ordering ignores case but Equals does not, so two ids differing only in case compare
            // as 0 yet are not Equal. The comparison is culture-sensitive because string.CompareTo
            // uses the current culture.
            int ret = this.Id.ToLower(CultureInfo.InvariantCulture).CompareTo(other.Id.ToLower(CultureInfo.InvariantCulture));
            if (ret == 0)
            {
                ret = this.Version.CompareTo(other.Version);
            }
            return ret;
        }

        /// <summary>
        /// Equals method to accomplish the IEquatable interface.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ATVagId other)
        {
            if (other == null)
            {
                return false;
            }

            // Throws NullReferenceException if this Id is null. Object.Equals and GetHashCode are
            // not overridden, so hashed collections still use reference identity.
            return (this.Id.Equals(other.Id) &&
                    this.Version == other.Version);
        }

        #endregion public methods
    }
} // Britetec.Models
