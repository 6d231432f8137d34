/*
 * Multi-binding converter returning true when any bound value is a true bool; non-bool values are
 * ignored, so an empty or all-non-bool set gives false. One-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
	public sealed class BooleanOrConverter : IMultiValueConverter
	{
		#region Runtime Methods

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			var result = false;

			foreach (var value in values)
				if (value is bool b)
					result = result || b;

			return result;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException("Two-way binding is not supported.");
		}

		#endregion
	}
}
