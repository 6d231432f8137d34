/*
 * Models a news or changelog entry that Newtonsoft.Json fills from JSON, mapping snake_case keys
 * onto private fields through attributed properties. Computed properties build display values from
 * those fields: a shortened date, a banner path joined from its path and file name, a tag-stripped
 * title-plus-body string, and a subtype that falls back to "news". ToString builds a JSON-like
 * text dump by concatenating strings. NewsOld holds the same entry, but its publish_date is a
 * nested object with date and timezone fields, and it has no banner path, content or url.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Britetec.Controllers
{
	public sealed class News
	{
		/// <summary>
		/// Members are lowercase; the default string from SubTypeWithFallback equals the name of
		/// the news member.
		/// </summary>
		public enum NewsType
		{
			news,
			changelog
		}

		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		private long id;

		private string type;

		private string subtype;

		private string method;

		private string datePublished;

		private string title;

		private string subtitle;

		private Uri newsURI;

		private string bannerFileName;

		private string bannerPath;

		private string langCode;

		private string content;
		
		//This hydrates the absolute url field in the JSON data.
		private string absoluteURI;

		private bool isRead;

		public News()
		{
			isRead = false;
		}

		[JsonProperty("id")]
		public long Id
		{
			get => id;
			set => id = value;
		}

		[JsonProperty("type")]
		public string Type
		{
			get => type;
			set => type = value;
		}
		[JsonProperty("subtype")]
		public string SubType
		{
			get => subtype;
			set => subtype = value;
		}
		
		/// <summary>
		/// With Include, a null method is written out as an explicit null on serialization rather
		/// than dropped.
		/// </summary>
		[JsonProperty("method", NullValueHandling = NullValueHandling.Include)]
		public string Method
		{
			get => method;
			set => method = value;
		}

		public string ShortDate
		{
			get
			{

				// A null or empty date gives an empty string. A date containing the localized
				// News_ReleaseDateEn text keeps only the part before its first 'T', so
				// "2021-03-04T09:00" becomes "2021-03-04". Any other date comes back unchanged.
				if (string.IsNullOrEmpty(datePublished))
				{
					return string.Empty;
				}

				if (datePublished.Contains(LocalizationModel.Localization.News_ReleaseDateEn))
				{
					return datePublished.Split('T')[0];
				}

				return datePublished;
			}
		}

		[JsonProperty("publish_date")]
		public string PublishDateProperty
		{
			get => datePublished;
			set => datePublished = value;
		}

		[JsonProperty("title")]
		public string Title
		{
			get => title;
			set => title = value;
		}

		[JsonProperty("subtitle")]
		public string SubTitle
		{
			get => subtitle;
			set => subtitle = value;
		}

		[JsonProperty("uri")]
		public Uri URI
		{
			get => newsURI;
			set => newsURI = value;
		}

		[JsonProperty("banner_filename")]
		public string BannerFileName
		{
			get => bannerFileName;
			set => bannerFileName = value;
		}

		[JsonProperty("banner_path")]
		public string BannerPath
		{
			get => bannerPath;
			set => bannerPath = value;
		}

		/// <summary>
		/// Both BannerPath and BannerFileName must be non-null when this is read; ToString
		/// reads it only when both are set.
		/// </summary>
		public string BannerFullPath
		{
			get
			{
				// No separator is inserted. Path "img/" with file "a.png" gives "img/a.png", and
				// path "img/a.png" is returned as it is. Path "img" would give "imga.png".
				if (BannerPath.EndsWith(BannerFileName))
				{
					return BannerPath;
				}
				return BannerPath + BannerFileName;
			}
		}
		[JsonProperty("lang_code")]
		public string LangCode
		{
			get => langCode;
			set => langCode = value;
		}

		[JsonProperty("content")]
		public string Content
		{
			get => content;
			set => content = value;
		}
		
		[JsonProperty("url")]
		public string AbsoluteUri
		{
			get => absoluteURI;
			set => absoluteURI = value;
		}

		public bool IsRead
		{
			get => isRead;
			set => isRead = value;
		}

		public string TitleAndContent
		{
			get
			{
				string cleanContent = string.Empty;
				// Worked example: the content "<p>\r\nA&nbsp;B\r\n</p>" loses its tags and &nbsp;
				// to become "\r\nAB\r\n". Line breaks then turn into spaces, giving " AB ", and
				// trimming leaves "AB".
				if (!string.IsNullOrEmpty(Content))
				{
					// Removes every markup tag and each literal &nbsp; entity; other entities such
					// as &amp; are left in the text.
					string patternMatchTags = "<[^>]+>|&nbsp;";
					cleanContent = Regex.Replace(Content, patternMatchTags, string.Empty).Replace("\r\n", " ");
					// Only one space is trimmed from each end, so content that starts with two
					// line breaks still keeps one leading space.
					if (cleanContent.StartsWith(" "))
					{
						cleanContent = cleanContent.Substring(1);
					}

					if (cleanContent.EndsWith(" "))
					{
						cleanContent = cleanContent.Substring(0, cleanContent.Length - 1);
					}
				}

				// Title and cleaned content are joined with no separator, and a null Title adds
				// nothing.
				return Title + cleanContent;
			}
		}
		public string SubTypeWithFallback
		{
			get
			{
				if (!string.IsNullOrEmpty(SubType))
				{
					return SubType;
				}

				return "news";
			}
		}

		public override string ToString()
		{
			// Values are concatenated raw with no escaping. The id is unquoted, IsRead prints as
			// True or False inside quotes, and a null URI gives an empty string. BannerFullPath is
			// read only when both parts are non-null, so its getter never meets a null.
			return "{\n\t\"id\":" + Id + ",\n\t" +
			       "\"title\":\"" + Title + "\",\n\t" +
			       "\"subtitle\":\"" + SubTitle + "\",\n\t" +
			       "\"type\":\"" + Type + "\",\n\t" +
			       "\"subtype\":\"" + SubType + "\",\n\t" +
			       "\"method\":\"" + Method + "\",\n\t" +
			       "\"uri\":\"" + URI?.ToString() + "\",\n\t" +
			       "\"date\":\"" + ShortDate + "\",\n\t" +
			       "\"isread\":\"" + IsRead + "\",\n\t" +
			       "\"bannerfile\":\"" + (BannerPath == null || BannerFileName == null ? string.Empty : BannerFullPath) + "\"" +
			       "\n}";
		}
	}
	public sealed class NewsOld
	{
		private long id;

		private string type;

		private string subtype;

		private string method;

		private PublishDate datePublished;

		private string title;

		private string subtitle;

		private Uri newsURI;

		private string bannerFileName;

		private string langCode;

		private bool isRead;

		public NewsOld()
		{
			IsRead = false;
		}

		[JsonProperty("id")]
		public long Id
		{
			get => id;
			set => id = value;
		}

		[JsonProperty("type")]
		public string Type
		{
			get => type;
			set => type = value;
		}

		[JsonProperty("subtype")]
		public string SubType
		{
			get => subtype;
			set => subtype = value;
		}

		[JsonProperty("method")]
		public string Method
		{
			get => method;
			set => method = value;
		}

		public string ShortDate
		{
			get
			{
				// A missing publish_date object or a missing date inside it gives an empty string.
				// Otherwise the text before the first space is kept, so "2019-05-01 12:00:00"
				// becomes "2019-05-01".
				if (PublishDateProperty == null || PublishDateProperty.Date == null)
				{
					return string.Empty;
				}

				return PublishDateProperty.Date.Split(' ')[0];
			}
		}

		[JsonProperty("publish_date")]
		public PublishDate PublishDateProperty
		{
			get => datePublished;
			set => datePublished = value;
		}

		[JsonProperty("title")]
		public string Title
		{
			get => title;
			set => title = value;
		}

		[JsonProperty("subtitle")]
		public string SubTitle
		{
			get => subtitle;
			set => subtitle = value;
		}

		[JsonProperty("uri")]
		public Uri URI
		{
			get => newsURI;
			set => newsURI = value;
		}

		[JsonProperty("banner_filename")]
		public string BannerFileName
		{
			get => bannerFileName;
			set => bannerFileName = value;
		}

		[JsonProperty("lang_code")]
		public string LangCode
		{
			get => langCode;
			set => langCode = value;
		}

		public bool IsRead
		{
			get => isRead;
			set => isRead = value;
		}

		public override string ToString()
		{
			// Same layout as News.ToString, except that bannerfile is only the file name, since
			// this class has no banner path.
			return "{\n\t\"id\":" + Id + ",\n\t" +
			       "\"title\":\"" + Title + "\",\n\t" +
			       "\"subtitle\":\"" + SubTitle + "\",\n\t" +
			       "\"type\":\"" + Type + "\",\n\t" +
			       "\"subtype\":\"" + SubType + "\",\n\t" +
			       "\"method\":\"" + Method + "\",\n\t" +
			       "\"uri\":\"" + URI?.ToString() + "\",\n\t" +
			       "\"date\":\"" + ShortDate + "\",\n\t" +
			       "\"isread\":\"" + IsRead + "\",\n\t" +
			       "\"bannerfile\":\"" + (string.IsNullOrEmpty(BannerFileName) ? string.Empty : BannerFileName) + "\"" +
			       "\n}";
		}

		/// <summary>
		/// Shape of the nested publish_date object; within this class only Date is read, by
		/// ShortDate.
		/// </summary>
		public sealed class PublishDate
		{
			private string datePublished;
			private int timeZoneType;
			private string timeZone;

			[JsonProperty("date")]
			public string Date
			{
				get => datePublished;
				set => datePublished = value;
			}

			[JsonProperty("timezone_type")]
			public int TimeZoneType
			{
				get => timeZoneType;
				set => timeZoneType = value;
			}

			[JsonProperty("timezone")]
			public string TimeZone
			{
				get => timeZone;
				set => timeZone = value;
			}
		}
	}
}
