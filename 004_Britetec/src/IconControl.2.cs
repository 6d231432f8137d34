/*
 * Base user control for icons that exposes a fill brush as a dependency property, black by
 * default, and makes itself the data context so its markup binds to its own properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Britetec
{
    public class IconControl : UserControl
    {
        public IconControl()
        {
            DataContext = this;
        }

        protected static readonly DependencyProperty FillColorProperty =
        DependencyProperty.Register(am.st(-495353689),
            typeof(Brush),
            typeof(IconControl),
            new UIPropertyMetadata(Brushes.Black));

        public Brush FillColor
        {
            get { return (Brush)GetValue(FillColorProperty); }
            set { SetValue(FillColorProperty, value); }
        }
    }
}
