/*
 * Chooses a data template for each news list entry by looking up a resource key, starting from the
 * container. NewsItem and ChangelogItem each get their own template. Anything else, or a missing
 * container, gets null, so WPF falls back to its default display.
 */
using NLog;

namespace Britetec
{
	/// <summary>
	/// Item template for news, changelog, etc
	/// </summary>
	public sealed class NewsTypeItemTemplateSelector : System.Windows.Controls.DataTemplateSelector
	{
		public NewsTypeItemTemplateSelector()
		{
		}
		public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
		{
			System.Windows.FrameworkElement e = container as System.Windows.FrameworkElement;
			if (e != null && item != null && item is AbstractNewsItem)
			{
				if (item is NewsItem)
				{
					// FindResource throws if neither the container nor any ancestor resource
					// dictionary defines this key.
					return e.FindResource("NewsItemDataTemplate") as System.Windows.DataTemplate;
				}
				else if (item is ChangelogItem)
				{
					return e.FindResource("ChangelogItemDataTemplate") as System.Windows.DataTemplate;
				}
			}
			return null;
		}
	}
}
