namespace Britetec.Hardware
{
	internal static class Utils
	{
		/// <summary>
		/// True when both arrays hold the same bytes in the same order.
		/// </summary>
		public static bool DataComparison(byte[] a, byte[] b)
		{
			if (a == null || b == null || a.Length != b.Length)
			{
				return a == b;
			}
			for (var i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
