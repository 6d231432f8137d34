/*
 * Picks the XAML data template for each news list entry by its runtime type: newsItemTemplate for
 * NewsItem and changelogItemTemplate for ChangelogItem, both looked up as resources from the
 * container. Any other item, or a missing container, yields null.
 */
using System.Windows;
using System.Windows.Controls;

namespace Britetec
{
    // ReSharper disable once InconsistentNaming
    public sealed class NewsTypeItemTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement element = container as FrameworkElement;

            if (element != null && item != null && item is AbstractNewsItem)
            {
                if (item is NewsItem)
                {
                    return element.FindResource("newsItemTemplate") as DataTemplate;
                }
                if (item is ChangelogItem)
                {
                    return element.FindResource("changelogItemTemplate") as DataTemplate;
                }
            }
            return null;
        }
    }
}
