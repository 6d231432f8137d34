/*
 * Builds the JSON strings for browser-side messages. Two overloads serialize anonymous objects
 * with fixed property names. The third serializes a dictionary that puts Kind and Message beside
 * caller-supplied pairs, and CreateV2 adds a Vin pair through that third overload. Each overload
 * serializes while holding the shared locker, so these calls run one at a time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Britetec.Tools
{
    public static class JSONTelemetryMsg
    {
        private static readonly object locker = new object();

        //  Messages in UI browser
        public static string GetPlainJSON(string kind, string MessageEntityText)
        {
            lock (locker)
            {
                var obj = new
                {
                    Kind = kind,
                    Message = MessageEntityText
                };

                return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            }
        }

        //  Messages in UI browser
        public static string GetPlainJSON(string MessageEntityText, string Filename, string sLocalizedMessage)
        {
            lock (locker)
            {
                // The first argument is written under Kind, giving properties Kind, FileName and
                // LocalizedMessage.
                var obj = new
                {
                    Kind = MessageEntityText,
                    FileName = Filename,
                    LocalizedMessage = sLocalizedMessage
                };

                return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            }
        }

        //  Messages in UI browser
        public static string GetPlainJSON(string kind, string message, Dictionary<string, string> parameters)
        {
            lock (locker)
            {
                var paramsObj = new Dictionary<string, string>();
                if (parameters != null)
                {
                    // Kind and Message are reserved, so a caller pair with either key throws here
                    // instead of making ToDictionary fail on a duplicate key.
                    if (!parameters.ContainsKey("Kind") && !parameters.ContainsKey("Message"))
                    {
                        paramsObj = new Dictionary<string, string>()
                        {
                            {"Kind", kind},
                            { "Message", message}
                        }
                        .Concat(parameters)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    }
                    else
                        throw new ArgumentException("El parámetro 'parameters' contiene una clave usada por defecto");
                }

                return Newtonsoft.Json.JsonConvert.SerializeObject(paramsObj);
            }
        }

        //  Added: a message of the given kind about the vehicle of the given VIN (DTCPanel)
        public static string CreateV2(string kind, string vin, string message)
        {
            // For kind "Info", vin "V1" and message "m", the JSON holds Kind, Message and Vin keys
            // with those values.
            return GetPlainJSON(kind, message, new Dictionary<string, string>() { { "Vin", vin } });
        }
    }
}
