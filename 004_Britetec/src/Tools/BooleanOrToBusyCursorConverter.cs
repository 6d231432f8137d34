/*
 * Multi-binding converter giving the AppStarting cursor when any bound value is a true bool, and
 * null otherwise; non-bool values are skipped, and ConvertBack is unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;

namespace Britetec.Tools
{
	public sealed class BooleanOrToBusyCursorConverter : IMultiValueConverter
	{
		#region Runtime Methods

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			var result = false;

			foreach (var value in values)
				if (value is bool b)
					result = result || b;

			return result ? Cursors.AppStarting : null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException("Two-way binding is not supported.");
		}

		#endregion
	}
}
