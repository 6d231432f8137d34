using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace Britetec.Models
{
    public class ATEcuDatalog
    {
        /// <summary>
        /// EcuId as used in the CloudDB, to which this Datalog profile is linked
        /// </summary>
        [JsonProperty("ecu_id")]
        public int EcuId { get; set; }

        /// <summary>
        /// Optional name of datalog, for easier identification by user
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Link to measure database, normally the key and value of the InputPins 
        /// field from log ini file. Example: INI://LogEngine which would 
        /// match logengine dictionary with the InputPin source INI://LogEngine
        /// </summary>
        [JsonProperty("log_engine")]
        public string LogEngine { get; set; }

        /// <summary>
        /// Total number of measures disabled during setup
        /// </summary>
        [JsonProperty("disabled_measure_count")]
        public int DisabledMeasureCount { get; set; }

        /// <summary>
        /// Base64 encoded setup script
        /// </summary>
        [JsonProperty("setup_script")]
        protected string setupScript;

        /// <summary>
        /// The JsonProperty attribute lets Newtonsoft.Json fill the protected field. Only the
        /// decoded script is exposed.
        /// </summary>
        public ATDatalogScript SetupScript
        {
            get
            {
                // Decodes on every read and returns a new script object each time. Throws
                // FormatException for invalid Base64 and ArgumentNullException when the JSON had
                // no setup_script.
                return new ATDatalogScript(Convert.FromBase64String(setupScript));
            }
        }

        /// <summary>
        /// Base64 encoded teardown script
        /// </summary>
        [JsonProperty("teardown_script")]
        protected string teardownScript;

        public ATDatalogScript TeardownScript
        {
            get
            {
                // Same as SetupScript: decoded anew on each read, and throws when teardown_script
                // is missing or not valid Base64.
                return new ATDatalogScript(Convert.FromBase64String(teardownScript));
            }
        }

        /// <summary>
        /// Set of measures enabled / disabled for this ECU
        /// </summary>
        [JsonProperty("measures")]
        public Dictionary<ushort, ATDatalogMeasure> Measures { get; set; }

        /// <summary>
        /// Get the measure count and each measure of this Datalog profile as text, one per line
        /// </summary>
        public string GetMeasuresAsString()
        {
            var sb = new StringBuilder();

            // Throws NullReferenceException if the JSON had no measures.
            sb.Append("Measures: " + Measures.Count.ToString() + Environment.NewLine);

            // Dictionary enumeration order is not guaranteed, so lines may not follow key order.
            foreach (var measure in Measures.Values)
            {
                sb.Append(measure);
                sb.Append(Environment.NewLine);
            }

            return sb.ToString();
        }
    }
}
