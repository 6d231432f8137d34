/*
 * Carries a single URL string that Newtonsoft.Json maps to the JSON key "url".
 */
using Newtonsoft.Json;

namespace Britetec.Controllers
{
	public sealed class SupportRequestURL
	{
		// Fields
		[JsonProperty("url")]
		public string Url;
	}
}
