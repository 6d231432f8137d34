using Newtonsoft.Json;
using NLog;
namespace Britetec.Models
{
    /// <summary>
    /// Object used to transfer a model miniature into a JSON format.
    /// </summary>
    public class ModelMiniatureResponse
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region fields

        private int     id;
        /// <summary>
        /// Reports whether the model miniature has been updated.
        /// </summary>
        private bool    updated;
        /// <summary>
        /// The JSON name "mime-type" uses a hyphen, unlike the underscore in "model_id".
        /// </summary>
        private string  mimeType;
        /// <summary>
        /// The image is Base64 text, meant to be decoded using MimeType. It is null when the JSON
        /// has no "image" field.
        /// </summary>
        private string  image;

        #endregion fields

        #region templates

        /// <summary>
        /// Ctor.
        /// </summary>
        public ModelMiniatureResponse()
        {
        }
        #endregion templates

        #region properties

        /// <summary>
        /// Get/Set the model Id.
        /// </summary>
        [JsonProperty(PropertyName = "model_id")]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Get/Set a boolean that indicate if the model miniature has been updated.
        /// </summary>
        [JsonProperty(PropertyName = "updated")]
        public bool Updated
        {
            get { return updated; }
            set { updated = value; }
        }

        /// <summary>
        /// Get/Set the model mimetype to use when decoding the raw image.
        /// </summary>
        [JsonProperty(PropertyName = "mime-type")]
        public string MimeType
        {
            get { return mimeType; }
            set { mimeType = value; }
        }

        /// <summary>
        /// Get/Set the raw image encoded in base64.
        /// </summary>
        [JsonProperty(PropertyName = "image")]
        public string Image
        {
            get { return image; }
            set { image = value; }
        }

        #endregion properties
    }
}
