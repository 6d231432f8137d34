/*
 * Holds one news entry: a title, subtitle, method and banner path added to the id, type, language,
 * date and URI kept by AbstractNewsItem. All four added values are required at construction and
 * can be set only there, through private setters.
 */
using System;

namespace Britetec
{
    // ReSharper disable once InconsistentNaming
    public sealed class NewsItem : AbstractNewsItem
    {
        private string _title;
        private string _subTitle;
        private string _method;
        private string _bannerFullPath;

        public NewsItem(long id, string newstype, string title, string subtitle,
            string langcode, string date, string absolute_uri, string method,
            string banner_fullpath) : base(id, newstype, langcode, date, absolute_uri)
        {
            // A null argument throws ArgumentNullException naming the parameter; empty strings are
            // accepted.
            this.Title = title ?? throw new ArgumentNullException("title");
            this.SubTitle = subtitle ?? throw new ArgumentNullException("subtitle");
            this.Method = method ?? throw new ArgumentNullException("method");
            this.BannerFullPath = banner_fullpath ?? throw new ArgumentNullException("banner_fullpath");
        }

        public string Title
        {
            get => _title;
            private set => _title = value;
        }

        public string SubTitle
        {
            get => _subTitle;
            private set => _subTitle = value;
        }

        public string Method
        {
            get => _method;
            private set => _method = value;
        }

        public string BannerFullPath
        {
            get => _bannerFullPath;
            private set => _bannerFullPath = value;
        }

        public override string ToString()
        {
            // Uses the base ShortDate property for the date.
            string ret = string.Format(
                "Id: {0}, Newstype: {1}, Title: {2}; SubTitle: {3}; LangCode: {4}; Date: {5}; AbsoluteUrirl: {6}; Method: {7}; BannerFullPath: {8}",
                Id,
                NewsType,
                Title,
                SubTitle,
                LangCode,
                ShortDate,
                AbsoluteUri,
                Method,
                BannerFullPath);
            return ret;
        }
    }
}
