/*
 * Support request message serialized by Newtonsoft.Json, with each public field mapped to a
 * snake_case JSON name. The constructor fills every field, and type defaults to "technical".
 */
using Newtonsoft.Json;

namespace Britetec.Controllers
{
    public sealed class ATSupportRequestMsg
    {
        [JsonProperty("subject")]
        public string subject;

        [JsonProperty("message")]
        public string message;

        [JsonProperty("language")]
        public string language;

        [JsonProperty("type")]
        public string type;

        [JsonProperty("device_id")]
        public string device_id;

        /// <summary>
        /// The selection ids are ints, so they serialize as JSON numbers rather than strings.
        /// </summary>
        [JsonProperty("manufacturer_id")]
        public int manufacturer_id;

        [JsonProperty("model_year_id")]
        public int model_year_id;

        [JsonProperty("engine_id")]
        public int engine_id;

        [JsonProperty("ecu_id")]
        public int ecu_id;

        [JsonProperty("method_id")]
        public int method_id;

        [JsonProperty("method")]
        public string method;

        /// <summary>
        /// Parameter order differs from field order: device_id comes third and language fourth.
        /// Positional callers must follow this signature.
        /// </summary>
        public ATSupportRequestMsg(string subject, string message, string device_id, string language, int manufacturer_id, int model_year_id, int engine_id, int ecu_id, int method_id, string method, string type = "technical")
        {
            this.subject = subject;
            this.message = message;
            this.language = language;
            this.type = type;
            this.device_id = device_id;
            this.manufacturer_id = manufacturer_id;
            this.engine_id = engine_id;
            this.model_year_id = model_year_id;
            this.ecu_id = ecu_id;
            this.method_id = method_id;
            this.method = method;
        }
    }
}
