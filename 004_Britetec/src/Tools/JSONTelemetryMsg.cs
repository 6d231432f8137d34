using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace Britetec.Tools
{
    /// <summary>
    /// "Factory" methods for creating and serializing JSON-encoded strings representing Autotuner-specific telemetry messages.
    /// </summary>
    public static class JSONTelemetryMsg
    {
        /// <summary>
        /// Every overload serializes under this one lock, so concurrent callers run one at a time.
        /// </summary>
        private static readonly object _sync_root = new object();   // For synchronization.

        /// <summary>
        /// Creates a new JSON-encoded (serialized) telemetry message encoding given header and body values.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="body"></param>
        /// <returns>JSON-encoded string</returns>
        public static string ToJSONTelemetryMsg(string header, string body)
        {
            lock (_sync_root)
            {
                // The anonymous-type property names become the JSON keys. For example, ("h", "b")
                // gives {"HEADER":"h","BODY":"b"}, and a null argument is written as null.
                return JsonConvert.SerializeObject(new { HEADER = header, BODY = body });
            }
        }

        /// <summary>
        /// Creates a new JSON-encoded (serialized) telemetry message encoding given header and body values.
        /// Also encodes given message parameter as a separate member of the message.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="body"></param>
        /// <param name="message">message parameter that is JSON-encoded together with header and body</param>
        /// <returns>JSON-encoded string</returns>
        public static string ToJSONTelemetryMsg(string header, string body, string message)
        {
            lock (_sync_root)
            {
                // Same as above, plus a PARAM key holding the message.
                return JsonConvert.SerializeObject(new { HEADER = header, BODY = body, PARAM = message });
            }
        }

        /// <summary>
        /// Creates a new JSON-encoded (serialized) telemetry message encoding given header and body values.
        /// Optionally encodes given dictionary of key-value pairs as well.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="body"></param>
        /// <param name="dictionary">User supplied dictionary for additional error info; if null, an empty object is serialized</param>
        /// <returns>JSON-encoded string</returns>
        public static string ToJSONTelemetryMsg(string header, string body, Dictionary<string, string> dictionary)
        {
            lock (_sync_root)
            {
                Dictionary<string, string> result = new Dictionary<string, string>();
                // With a null dictionary the result stays empty, so the output is {} and neither
                // header nor body is written.
                if (dictionary != null)
                {
                    // Rejecting these keys stops caller values from colliding with header or body,
                    // which would make ToDictionary throw on a duplicate key.
                    if (dictionary.ContainsKey(Tag.HEADER_JSON_KEY) || dictionary.ContainsKey(Tag.BODY_JSON_KEY))
                    {
                        throw new ArgumentException("User supplied dictionary for additional error info can not contain either \"HEADER\" or \"BODY\" key.");
                    }
                    else
                    {
                        var header_body_dict = new Dictionary<string, string> { { Tag.HEADER_JSON_KEY, header }, { Tag.BODY_JSON_KEY, body } };
                        // Header and body come first, then the caller's pairs in the dictionary's
                        // enumeration order.
                        var joined_dict = header_body_dict.Concat(dictionary);
                        result = joined_dict.ToDictionary(pair => pair.Key, pair => pair.Value);
                    }
                }

                return JsonConvert.SerializeObject(result);
            }
        }

    }   // JSONTelemetryMsg
}
