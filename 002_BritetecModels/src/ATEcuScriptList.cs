/*
 * Describes, from JSON, the scripts to run for one operation on one ECU: the ECU id, names, a
 * loader name, the scripts, Base64 parameters and a telemetry token. Scripts are held in a
 * SortedSet, which orders them by ATEcuScript.CompareTo, that is by ascending Position. Parameters
 * are decoded from Base64 only when read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Britetec.Models;

namespace Britetec.Models
{
    public class ATEcuScriptList
    {
		private int ecuId;
        private string name;
        private string operation;
        private string loaderName;
        /// <summary>
        /// Because ordering comes from ATEcuScript.CompareTo, scripts sharing a Position collapse
        /// to one entry when the set is filled.
        /// </summary>
        private SortedSet<ATEcuScript> scripts;
        private string jwtTelemetryToken;
        /// <summary>
        /// No name is given, so the JSON key is the field name "parameters".
        /// </summary>
        [JsonProperty]
        protected string parameters;

        [JsonProperty("ecu_id")]
		public int EcuId
        {
            get
            {
                return ecuId;
            }
			set
			{
				ecuId = value;
			}
        }

        [JsonProperty("name")]
		public string Name
        {
            get
            {
                return name;
            }
			set
			{
				name = value;
			}
        }

        [JsonProperty("operation")]
        public string Operation
        {
            get
            {
                return operation;
            }
			set
			{
				operation = value;
			}
        }

        [JsonProperty("loader")]
        public string LoaderName
        {
            get
            {
                return loaderName;
            } 
			set
			{
				loaderName = value;
			}
        }

        [JsonProperty("scripts")]
        public SortedSet<ATEcuScript> Scripts
        {
            get
            {
                return scripts;
            }
			set
			{
				scripts = value;
			}
        }

        public byte[] Parameters
        {
            get
            {
                // A missing "parameters" value yields null rather than an empty array.
                if (this.parameters == null)
                {
                    return null;
                }
                else
                {
                    // Decoded again on every read; a malformed Base64 string throws
                    // FormatException.
                    return Convert.FromBase64String(this.parameters);
                }
            }
        }

        [JsonProperty("telemetryToken")]
        public string JwtTelemetryToken
        {
            get
            {
                return jwtTelemetryToken;
            }
            set
            {
                jwtTelemetryToken = value;
            }
        }
    }
}
