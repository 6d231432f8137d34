/*
 * Adds an operation identifier to the ATEcuScriptList data, carried in JSON under the key
 * "operation_uuid" when serialized with Json.NET.
 */
using Newtonsoft.Json;

namespace Britetec.Models
{
    public class ATDetectionScriptList : ATEcuScriptList
    {
        #region Public Constructors

        public ATDetectionScriptList()
        {
        }

        #endregion Public Constructors

        #region Public Properties

        [JsonProperty("operation_uuid")]
        public string OperationUuid
        {
            get
            {
                return _OperationUuid;
            }

            set
            {
                // No validation here: any string, including null, is stored and later returned
                // unchanged.
                _OperationUuid = value;
            }
        }

        #endregion Public Properties

        #region Private Fields

        private string _OperationUuid;

        #endregion Private Fields
    }
}
