/*
 * Holds one ECU's DTC entry as mapped from JSON: an ECU id, a name and four base64-encoded
 * scripts. Each script property decodes its string into a new ATDtcScript on every read. Setup and
 * teardown get position 1, and read and clear get position 2.
 */
namespace Britetec.Models
{
    using Newtonsoft.Json;
    using System;

    public class ATEcuDtc
    {
        private int ecuId;


        private string name;

        public ATEcuDtc()
        {
        }

        #region Properties

        [JsonProperty("ecu")]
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


        /// <summary>
        /// Newtonsoft.Json fills this protected field because of the JsonProperty attribute, and
        /// leaves it null when the JSON has no such key.
        /// </summary>
        [JsonProperty("setup_script")]
        protected string setupScript;

        public ATDtcScript SetupScript
        {
            get
            {
                // Convert.FromBase64String throws ArgumentNullException when the field is null and
                // FormatException when it is not valid base64, so any script getter can throw.
                return new ATDtcScript(Convert.FromBase64String(setupScript), 1);
            }
        }



        [JsonProperty("teardown_script")]
        protected string teardownScript;

        public ATDtcScript TeardownScript
        {
            get
            {
                return new ATDtcScript(Convert.FromBase64String(teardownScript), 1);
            }
        }

        [JsonProperty("read_script")]
        protected string readScript;

        public ATDtcScript ReadScript
        {
            get
            {
                return new ATDtcScript(Convert.FromBase64String(readScript), 2);
            }
        }


        [JsonProperty("clear_script")]
        protected string clearScript;

        public ATDtcScript ClearScript
        {
            get
            {
                return new ATDtcScript(Convert.FromBase64String(clearScript), 2);
            }
        }
        #endregion
    }
}
