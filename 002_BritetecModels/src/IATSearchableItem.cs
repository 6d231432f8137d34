namespace Britetec.Models
{
    /// <summary>
    /// Interface to indicate that an object can be filtered.
    /// </summary>
    public interface IATSearchableItem
    {
        #region properties

        /// <summary>
        /// Return the list of all searchable names.
        /// </summary>
        string SearchableName
        {
            // Returns a single string, not a list. AggregatedProtocol returns the engine's full
            // name.
            get;
        }

        #endregion properties
    }

} // Britetec.Models
