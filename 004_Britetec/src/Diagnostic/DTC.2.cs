using NLog;
using System.Linq;
using Britetec.Models;
using Britetec.Properties;

namespace Britetec.Diagnostic
{
    /// <summary>
    /// Simple model that represents a DTC
    /// </summary>
    public sealed class DTC
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        #region Constructors

        /// <summary>
        /// Create a new DTC from a GRPC model
        /// </summary>
        /// <param name="dtc">The DTC to use</param>
        public DTC(Gui.V1.DTC dtc)
        {
            // Copies the three gRPC fields; Description stays null until
            // UpdateDescriptionWithTranslation is called.
            Category = dtc.Category;
            Status = dtc.Status;
            Code = dtc.Code;
        }

        /// <summary>
        /// Create a new DTC
        /// </summary>
        /// <param name="category">The category</param>
        /// <param name="status">The status</param>
        /// <param name="code">The Code</param>
        public DTC(string category, string status, string code)
        {
            Category = category;
            Status = status;
            Code = code;
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Category of the DTC
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Status of the DTC
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Code of the DTC
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Description of the DTC
        /// </summary>
        public string Description { get; set; }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Sets Description from the translation table keyed by Code, falling back to the localized
        /// "no description" text.
        /// </summary>
        public void UpdateDescriptionWithTranslation(Translation dtcDescriptions)
        {
            // Any of these leads to the fallback: no table, a table carrying an error, no entry
            // for Code, or an entry that is empty. The error check comes before the lookup so a
            // failed translation is never read.
            if (dtcDescriptions == null 
                || (!string.IsNullOrEmpty(dtcDescriptions.Error))
                || (!dtcDescriptions.Content.TryGetValue(Code, out string honeywellDtc))
                || string.IsNullOrEmpty(honeywellDtc))
            {
                Description = Resources.NoAvailableDescription;
            }
            else
            {
                Description = honeywellDtc;
            }
        }
        #endregion Methods
    }
}
