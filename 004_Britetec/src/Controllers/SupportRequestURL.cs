/*
 * JSON model holding a support request URL under the key "url".
 */
using Newtonsoft.Json;

namespace Britetec.Controllers
{
    public sealed class SupportRequestURL
    {
        [JsonProperty("url")]
        public string url;
    }
}
