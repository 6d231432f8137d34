/*
 * Holds one news or changelog entry read from feed JSON through the JsonProperty names, and
 * derives display values from the raw strings on every read. ShortDate, BannerFullPath,
 * TitleAndContent and SubTypeWithFallback cache nothing, so a setter change shows up on the next
 * read. ToString renders the entry as quoted key/value text.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Text.RegularExpressions;

namespace Britetec.Controllers
{
    public sealed class News
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// C'tor
        /// </summary>
        public News() => IsRead = false;

        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("subtype")]
        public string SubType { get; set; }
        /// <summary>
        /// NullValueHandling.Include makes a null Method appear as an explicit null when
        /// serialized, even under settings that skip nulls.
        /// </summary>
        [JsonProperty("method", NullValueHandling = NullValueHandling.Include)]
        public string Method { get; set; }
        [JsonProperty("publish_date")]
        public string PublishDateProperty { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("subtitle")]
        public string SubTitle { get; set; }
        [JsonProperty("uri")]
        public Uri URI { get; set; }
        [JsonProperty("banner_filename")]
        public string BannerFileName { get; set; }
        [JsonProperty("banner_path")]
        public string BannerPath { get; set; }
        [JsonProperty("lang_code")]
        public string LangCode { get; set; }
        [JsonProperty("content")]
        public string Content { get; set; }
        [JsonProperty("url")]
        public string AbsoluteUri { get; set; }
        public bool IsRead { get; set; }

        public string ShortDate
        {
            get
            {
                if(string.IsNullOrEmpty(PublishDateProperty)) return string.Empty;

                // Keeps only the text before the first 'T', dropping the time part of a
                // date-T-time value; a value with no 'T' comes back unchanged.
                if(PublishDateProperty.Contains("T")) return PublishDateProperty.Split(new[] { 'T' })[0];

                return PublishDateProperty;
            }
        }

        public string BannerFullPath
        {
            get
            {
                // The file name is appended with no separator, so BannerPath must already end with
                // one: 'img/' and 'a.png' give 'img/a.png', while 'img/a.png' with 'a.png' is
                // returned as is.
                if(BannerPath.EndsWith(BannerFileName)) return BannerPath;

                return BannerPath + BannerFileName;
            }
        }

        public string TitleAndContent
        {
            get
            {
                var desc = string.Empty;

                if(!string.IsNullOrEmpty(Content))
                {
                    // Matches every span from '<' to the next '>', so HTML tags are removed and
                    // the text between them stays.
                    var regex = @"<[^>]*>";
                    // The verbatim @"\n" is the two characters backslash and n, not a newline, so
                    // only that escaped sequence becomes a space.
                    desc = Regex.Replace(Content, regex, string.Empty).Replace(@"\n", @" ");
                    // Only one leading and one trailing space are trimmed: content of backslash-n
                    // then '<p>x</p>' becomes ' x', then 'x'.
                    if(desc.StartsWith(" ")) desc = desc.Substring(1);
                    if(desc.EndsWith(" ")) desc = desc.Substring(0, desc.Length - 1);
                }
                // Title and description are joined with no separator; a null Title leaves just the
                // description.
                return Title + desc;
            }
        }

        public string SubTypeWithFallback
        {
            get
            {
                if(!string.IsNullOrEmpty(SubType)) return SubType;

                return "Autotuner";
            }
        }


        /// <summary>
        /// Reads BannerFullPath only when BannerPath and BannerFileName are set.
        /// </summary>
        public override string ToString()
        {
            // Every value, Id and IsRead included, is written inside quotes as a string; a null
            // URI renders as empty.
            return "{" +
                "\"Id\":\"" + Id.ToString() + "\", " +
                "\"Title\":\"" + Title + "\", " +
                "\"SubTitle\":\"" + SubTitle + "\", " +
                "\"Type\":\"" + Type + "\", " +
                "\"SubType\":\"" + SubType + "\", " +
                "\"Method\":\"" + Method + "\", " +
                "\"URI\":\"" + URI?.ToString() + "\", " +
                "\"ShortDate\":\"" + ShortDate + "\", " +
                "\"IsRead\":\"" + IsRead.ToString() + "\", " +
                "\"BannerFilename\":\"" + (BannerPath == null || BannerFileName == null ? string.Empty : BannerFullPath) + "\"" +
                "}";
        }

        public enum NewsType
        {
            news,
            changelog
        }
    }
}
