/*
 * A news entry that adds a title, subtitle, method and banner path to the fields kept by
 * AbstractNewsItem. All four are required at construction and cannot be changed from outside.
 * ToString lists every field, its own and the base ones, for logging.
 */
using System;
using NLog;

namespace Britetec
{
	public sealed class NewsItem : AbstractNewsItem
	{
		#region Properties
		public string Title { get; private set; }
		public string SubTitle { get; private set; }
		public string Method { get; private set; }
		public string BannerFullPath { get; private set; }
		#endregion
		#region Constructors
		/// <summary>
		/// The base constructor runs first with the shared fields. Each of the four extra values
		/// must then be non-null, though empty strings are accepted.
		/// </summary>
		public NewsItem(long id, string shortDate, string title, string subTitle, string newsType, string langCode, string absoluteUri, string method, string bannerFullPath)
			: base(id, shortDate, newsType, langCode, absoluteUri)
		{
			Title = title ?? throw new ArgumentNullException("news title");
			SubTitle = subTitle ?? throw new ArgumentNullException("news subtitle");
			Method = method ?? throw new ArgumentNullException("news method");
			BannerFullPath = bannerFullPath ?? throw new ArgumentNullException("news bannerFullPath");
		}
		#endregion
		#region Public methods
		public override string ToString()
		{
			return string.Format("Id:[{0}], NewsType:[{1}], Title:[{2}], SubTitle:[{3}], LangCode:[{4}], ShortDate:[{5}], AbsoluteUri:[{6}], Method:[{7}], BannerFullPath:[{8}]", Id, NewsType, Title, SubTitle, LangCode, ShortDate, AbsoluteUri, Method, BannerFullPath);
		}
		#endregion
	}
}
