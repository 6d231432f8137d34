using NLog;
using Britetec.Models;
using Britetec.Properties;

namespace Britetec.Diagnostic
{
    /// <summary>An Britetec representation of a <see cref="Gui.V1.DTC"/> protobuf.</summary>
    public sealed class DTC
    {
        /// <summary>A logger for this DTC.</summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private string _category;
        private string _status;
        private string _code;
        private string _description;

        // ----------------------------------------------------- Constructors ----------------------------------------------------

        /// <summary>Initializes a new instance of the <see cref="DTC"/> class.</summary>
        /// <param name="dtc">The <see cref="Gui.V1.DTC"/> that represents a DTC.</param>
        public DTC(Gui.V1.DTC dtc)
        {
            // Description is not filled from the protobuf; it stays null until SetDescription or
            // the setter assigns it.
            Category = dtc.Category;
            Status = dtc.Status;
            Code = dtc.Code;
        }

        /// <summary>Initializes a new instance of the <see cref="DTC"/> class.</summary>
        /// <param name="category">x.</param>
        /// <param name="status">x.</param>
        /// <param name="code">x.</param>
        public DTC(string category, string status, string code)
        {
            // Values are stored as given, null included; nothing is checked or trimmed.
            Category = category;
            Status = status;
            Code = code;
        }

        // ---------------------------------------------------- New Public Methods -----------------------------------------------

        /// <summary>Gets or sets the category.</summary>
        /// <value>The category.</value>
        public string Category { get => _category; set => _category = value; }

        /// <summary>Gets or sets the status.</summary>
        /// <value>The status.</value>
        public string Status { get => _status; set => _status = value; }

        /// <summary>Gets or sets the code (101, 202, etc).</summary>
        /// <value>The code.</value>
        public string Code { get => _code; set => _code = value; }

        /// <summary>Gets or sets the description (how to fix it, what's wrong, etc...).</summary>
        /// <value>The description.</value>
        public string Description { get => _description; set => _description = value; }

        /// <summary>x.</summary>
        /// <param name="translation">x.</param>
        public void SetDescription(Translation translation)
        {
            // The checks stop at the first that holds, so Error and Content are only read on a
            // non-null translation, and the lookup only runs when Error is empty. A null
            // translation, any error text, a missing "description" key or an empty value all give
            // the fallback text.
            if (translation == null || !string.IsNullOrEmpty(translation.Error) || !translation.Content.TryGetValue("description", out string description) || string.IsNullOrEmpty(description))
            {
                // If it couldn't be retrieved, fall back to the default text.
                Description = Resources.NoAvailableDescription;
            }
            else
            {
                Description = description;
            }
        }

        // ------------------------------------------------- New Private Methods -------------------------------------------------

        // None
    }
}
