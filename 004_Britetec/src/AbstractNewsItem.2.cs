using am = Autotuner.AutotunerLangManager;

namespace Britetec
{
    /// <summary>
    /// Base class of a news item.
    /// </summary>
    public abstract class AbstractNewsItem
    {
        #region Properties (Public)

        /// <summary>
        /// The item ID.
        /// </summary>
        public long Id { get; protected set; }

        /// <summary>
        /// The news item type.
        /// </summary>
        public string NewsType { get; }

        /// <summary>
        /// The news lang. code.
        /// </summary>
        public string LangCode { get; }

        /// <summary>
        /// The simplified date.
        /// </summary>
        public string ShortDate { get; protected set; }

        /// <summary>
        /// The absolute uri.
        /// </summary>
        public string AbsoluteUri { get; }

        /// <summary>
        /// Whether the item has been read.
        /// </summary>
        public bool IsRead { get; set; }

        #endregion

        #region Constructors (Public)

        /// <summary>
        /// Constructor of news item.
        /// </summary>
        /// <param name="id">the item ID</param>
        /// <param name="type">the news item type</param>
        /// <param name="lang">the news lang. code</param>
        /// <param name="shortDate">the simplified date</param>
        /// <param name="absoluteUri">the absolute uri</param>
        public AbstractNewsItem(long id, string type, string lang, string shortDate, string absoluteUri)
        {
            // Id is not validated; zero or negative values are accepted as given.
            Id = id;
            // Only null is rejected; an empty or whitespace type, language, date or link passes
            // through unchanged. The parameter name given to the exception comes from am.st, not a
            // literal.
            NewsType = type ?? throw new System.ArgumentNullException(am.st(-495322370));
            LangCode = lang ?? throw new System.ArgumentNullException(am.st(-495322421));
            // ShortDate keeps a protected setter, so a derived class may replace the date after
            // this check, including with null.
            ShortDate = shortDate ?? throw new System.ArgumentNullException(am.st(-495322416));
            AbsoluteUri = absoluteUri ?? throw new System.ArgumentNullException(am.st(-495322403));
            // Every new item starts unread; callers set IsRead afterwards if needed.
            IsRead = false;
        }

        #endregion
    }
}
