/*
 * Carries a JSON message whose snake_case keys Newtonsoft.Json maps onto the four public fields
 * through their JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace Britetec.Controllers
{
    public sealed class ATSupportAssistanceMsg
    {
        [JsonProperty("current_time")]
        public long CurrentTime;

        [JsonProperty("is_open")]
        public bool IsOpen;

        [JsonProperty("open_on")]
        public string OpenOn;

        [JsonProperty("close_on")]
        public string CloseOn;
    }
}
