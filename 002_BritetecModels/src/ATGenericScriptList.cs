/*
 * Adds a script name to the ATEcuScriptList data, carried in JSON under the key "script_name" when
 * serialized with Json.NET.
 */
using Newtonsoft.Json;

namespace Britetec.Models
{
    public class ATGenericScriptList : ATEcuScriptList
    {
        #region Public Constructors

        public ATGenericScriptList()
        {
        }

        #endregion Public Constructors

        #region Public Properties

        [JsonProperty("script_name")]
        public string ScriptName
        {
            get
            {
                return _ScriptName;
            }

            set
            {
                _ScriptName = value;
            }
        }

        #endregion Public Properties

        #region Private Fields

        /// <summary>
        /// Stays null until set or deserialized, since the constructor assigns nothing.
        /// </summary>
        private string _ScriptName;

        #endregion Private Fields
    }
}
