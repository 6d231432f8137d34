/*
 * Multi-binding converter returning Visible as soon as a value is true, equals Visibility.Visible,
 * or is neither a bool nor a Visibility (such as null); otherwise Hidden, which keeps layout
 * space. Empty input gives Hidden.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Britetec.Tools
{
	public sealed class BooleanOrToVisibilityConverter : IMultiValueConverter
	{
		#region Runtime Methods

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			foreach (var value in values)
			{
				if (value is bool b1)
				{
					if (b1)
						return Visibility.Visible;
				}
				else if (value is Visibility v1)
				{
					if (v1 == Visibility.Visible)
						return v1;
				}
				else
					return Visibility.Visible;
			}
			return Visibility.Hidden;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException("Two-way binding is not supported.");
		}

		#endregion
	}
}
