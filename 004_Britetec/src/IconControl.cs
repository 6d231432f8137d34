/*
 * Base user control exposing a FillColor brush, black by default, as a dependency property. It
 * sets itself as its DataContext so markup can bind directly to FillColor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Britetec
{
	/// <summary>
	/// Logique d'interaction pour IconControl.xaml
	/// </summary>
	public class IconControl : UserControl
	{
		public IconControl()
		{
			DataContext = this;
		}

		protected static readonly DependencyProperty FillColorProperty = DependencyProperty.Register("FillColor", typeof(Brush), typeof(IconControl), new UIPropertyMetadata(Brushes.Black));

		public Brush FillColor
		{
			get
			{
				return (Brush)GetValue(FillColorProperty);
			}
			set
			{
				SetValue(FillColorProperty, value);
			}
		}
	}
}
