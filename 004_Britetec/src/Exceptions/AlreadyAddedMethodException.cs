/*
 * Exception with only the three standard constructors and no data beyond the base message and
 * inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed class AlreadyAddedMethodException : Exception
	{
		public AlreadyAddedMethodException() { }
		public AlreadyAddedMethodException(string message) : base(message) { }
		public AlreadyAddedMethodException(string message, Exception inner) : base(message, inner) { }
	}
}
