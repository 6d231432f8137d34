/*
 * Public exception with the standard constructors and no data beyond message and inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed class MiddleWareException : Exception
	{
		public MiddleWareException() { }
		public MiddleWareException(string message) : base(message) { }
		public MiddleWareException(string message, Exception inner) : base(message, inner) { }
	}
}
