/*
 * Base record for one news entry. The constructor rejects a null type, language code, short date
 * or URI with ArgumentNullException, accepts any id including zero or negative values, and starts
 * every item unread. Only IsRead can be changed by any caller; subclasses may also replace Id and
 * ShortDate.
 */
using System;

namespace Britetec
{
    public abstract class AbstractNewsItem
    {
        private long _Id;
        private string _NewsType;
        private string _LangCode;
        private string _ShortDate;
        private string _AbsoluteUri;
        private bool _IsRead;

        public AbstractNewsItem(long id, string newsType, string languageCode, string shortDate, string absoluteUri)
        {
            Id = id;
            NewsType = newsType ?? throw new ArgumentNullException(nameof(newsType));
            LangCode = languageCode ?? throw new ArgumentNullException(nameof(languageCode));
            ShortDate = shortDate ?? throw new ArgumentNullException(nameof(shortDate));
            AbsoluteUri = absoluteUri ?? throw new ArgumentNullException(nameof(absoluteUri));
            IsRead = false;
        }

        public long Id { get => _Id; protected set => _Id = value; }
        public string NewsType { get => _NewsType; private set => _NewsType = value; }
        public string LangCode { get => _LangCode; private set => _LangCode = value; }
        public string ShortDate { get => _ShortDate; protected set => _ShortDate = value; }
        public string AbsoluteUri { get => _AbsoluteUri; private set => _AbsoluteUri = value; }
        public bool IsRead { get => _IsRead; set => _IsRead = value; }
    }
}
