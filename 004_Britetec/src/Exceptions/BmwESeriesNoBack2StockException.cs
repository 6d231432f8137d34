/*
 * Exception carrying a message and optional inner exception, with no state beyond what the base
 * exception holds.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed class BmwESeriesNoBack2StockException : Exception
	{
		public BmwESeriesNoBack2StockException() { }
		public BmwESeriesNoBack2StockException(string message) : base(message) { }
		BmwESeriesNoBack2StockException(string message, Exception inner) : base(message, inner) { }
	}
}
