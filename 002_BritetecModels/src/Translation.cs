using System.Collections.Generic;
namespace Britetec.Models
{
    /// <summary>
    /// Object used to transfer a translation into a JSON format.
    /// </summary>
    public class Translation
    {
        #region fields

        private string                  language;
        /// <summary>
        /// Starts empty so lookups work before deserialization. The setter accepts null, which
        /// later lookups would then throw on.
        /// </summary>
        private Dictionary<string, string> content = new Dictionary<string, string>();
        /// <summary>
        /// Holds an error message from the producer. It may be set while Content is empty.
        /// </summary>
        private string                  error;

        #endregion fields

        #region templates

        /// <summary>
        /// Ctor.
        /// </summary>
        public Translation()
        {
        }
        #endregion templates

        #region properties

        /// <summary>
        /// Get/Set an language code.
        /// </summary>
        public string Language
        {
            get { return this.language; }
            set { this.language = value; }
        }

        /// <summary>
        /// Get/Set a dictionary to standardize the structure of translation.
        /// Key is the original text, and words[Key] is the translation.
        /// </summary>
        public Dictionary<string, string> Content
        {
            get { return this.content; }
            set { this.content = value; }
        }

        /// <summary>
        /// Get/Set an error.
        /// </summary>
        public string Error
        {
            get { return this.error; }
            set { this.error = value; }
        }

        #endregion properties
    }
}
