using NLog;
using System;
using System.Globalization;
namespace Britetec.Models
{
    /// <summary>
    /// Represent a potential Vr ID that vr software homologation check for.
    /// </summary>
    public class ATVrId
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #region fields

        private string   id;
        private bool     available;

        #endregion fields

        #region templates

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="rawVrId">Raw Id, optionally followed by ':' and an availability flag.</param>
        public ATVrId(string rawVrId)
        {
            // Example: "AB12:1" gives Id "AB12" and Available true; "AB12" alone gives Available
            // false.
            string[] spl = rawVrId.Split(':');
            // More than one colon is rejected. A non-numeric flag throws FormatException from
            // Int32.Parse, and a null input throws NullReferenceException.
            if (spl.Length > 2)
            {
                logger.Error("Unable to decode ATVrId {0}", rawVrId);
                throw new FormatException("Unable to decode ATVrId.");
            }
            SetId(spl[0].ToUpper(CultureInfo.InvariantCulture));
            // Any non-zero flag counts as available, e.g. "X:2" is true and "X:0" is false.
            SetAvailable(spl.Length > 1 && Int32.Parse(spl[1]) != 0);
        }
        #endregion templates

        #region properties

        /// <summary>
        /// Get/Set the Id of the Vr connection.
        /// </summary>
        public string Id
        {
            get { return this.id; }
        }
        private void SetId(string value)
        {
            this.id = value;
        }

        /// <summary>
        /// Get/Set a boolean to define if the Vr connection is available..
        /// </summary>
        public bool Available
        {
            get { return this.available; }
        }
        private void SetAvailable(bool value)
        {
            this.available = value;
        }

        #endregion properties
    }
}
