/*
 * Holds one script of an ECU script set: a Base64 payload from JSON, a position and a progress
 * weight. Scripts order by Position through CompareTo, which is what a sorted collection of them
 * relies on.
 */
using System;
using Britetec.Models;
using Newtonsoft.Json;

namespace Britetec.Models
{
    public class ATEcuScript : IComparable<ATEcuScript>
    {
        private int position;

        // Base-64 data deserialized.
        [JsonProperty("data")]
        protected string data;
        private int progressWeight;

        [JsonProperty("position")]
        public int Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }

        [JsonProperty("progress_weight")]
        public int ProgressWeight
        {
            get
            {
                return progressWeight;
            }
            set
            {
                progressWeight = value;
            }
        }

        public virtual byte[] ByteCode
        {
            get
            {
                // Decodes on every access and returns a new array; a null or malformed data string
                // makes Convert.FromBase64String throw.
                return Convert.FromBase64String(this.data);
            }
        }

        public int CompareTo(ATEcuScript that)
        {
            // Only Position is compared, so a SortedSet treats two scripts with the same Position
            // as equal and keeps just one of them.
            return this.Position.CompareTo(that.Position);
        }
    }
}
