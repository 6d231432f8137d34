/*
 * Models the older shape of a news entry, where publish_date is a nested object rather than a
 * plain string. NewsProxy deserializes into this type when the current News format fails, then
 * copies its fields into News instances, using ShortDate as the publish date.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System;

namespace Britetec.Controllers
{
    public sealed class NewsOld
    {
        /// <summary>
        /// C'tor
        /// </summary>
        public NewsOld() => IsRead = false;

        [JsonProperty("id")]
        public long Id { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("subtype")]
        public string SubType { get; set; }
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("publish_date")]
        public PublishDate PublishDateProperty { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("subtitle")]
        public string SubTitle { get; set; }
        [JsonProperty("uri")]
        public Uri URI { get; set; }
        [JsonProperty("banner_filename")]
        public string BannerFileName { get; set; }
        [JsonProperty("lang_code")]
        public string LangCode { get; set; }

        public bool IsRead { get; set; }

        public string ShortDate
        {
            get
            {
                // A missing publish_date object or a missing date inside it gives an empty string;
                // otherwise only the text before the first space is kept, which drops the time
                // part.
                if(PublishDateProperty == null || PublishDateProperty.Date == null) return string.Empty;

                // 2019-12-17 11:14:15.000000
                return PublishDateProperty.Date.Split(new[] { ' ' })[0];
            }
        }


        public override string ToString()
        {
            // Same layout as News.ToString, except BannerFilename shows the bare file name, or
            // empty when it is null or empty.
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
                "\"BannerFilename\":\"" + (string.IsNullOrEmpty(BannerFileName) ? string.Empty : BannerFileName) + "\"" +
                "}";
        }

        /// <summary>
        /// Mirrors the nested publish_date object; ShortDate reads only Date.
        /// </summary>
        public sealed class PublishDate
        {
            [JsonProperty("date")]
            public string Date { get; set; }
            [JsonProperty("timezone_type")]
            public int TimeZoneType { get; set; }
            [JsonProperty("timezone")]
            public string TimeZone { get; set; }
        }
    }
}
