/*
 * Multi-binding converter giving Visible when any bound value is a true bool and Collapsed
 * otherwise, so the element takes no layout space; non-bool values are ignored and ConvertBack is
 * unsupported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Britetec.Tools
{
	public sealed class BooleanOrToVisibilityCollapseConverter : IMultiValueConverter
	{
		#region Runtime Methods

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			var result = false;

			foreach (var value in values)
				if (value is bool b)
					result = result || b;

			if (result)
				return Visibility.Visible;

			return Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException("Two-way binding is not supported.");
		}

		#endregion
	}
}
