/*
 * Carries a support request as a JSON message. Newtonsoft.Json writes each public field under the
 * snake_case name in its JsonProperty attribute, whatever the C# field is called.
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
        /// The JSON name is manufacturer_id, not the field name.
        /// </summary>
        [JsonProperty("manufacturer_id")]
        public int manufactureId;

        [JsonProperty("model_year_id")]
        public int modelYearId;

        [JsonProperty("engine_id")]
        public int engineId;

        [JsonProperty("ecu_id")]
        public int ecuId;

        [JsonProperty("method_id")]
        public int methodID;

        [JsonProperty("method")]
        public string method;

        /// <summary>
        /// Copies each argument into its field unchanged, and type defaults to "technical" when
        /// omitted. No argument is checked, so null strings serialize as JSON null.
        /// </summary>
        public ATSupportRequestMsg(string subject, string message, string device_id, string language, int manufactureId, int modelYearId, int engineId, int ecuId, int methodID, string method, string type = "technical")
        {
            this.subject = subject;
            this.message = message;
            this.language = language;
            this.type = type;
            this.device_id = device_id;
            this.manufactureId = manufactureId;
            this.engineId = engineId;
            this.modelYearId = modelYearId;
            this.ecuId = ecuId;
            this.methodID = methodID;
            this.method = method;

        }
    }
}
