/*
 * Public exception with the three standard constructors, adding no fields or properties to the
 * base exception.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed class ObjectInitializationException : Exception
	{
		public ObjectInitializationException() { }
		public ObjectInitializationException(string message) : base(message) { }
		public ObjectInitializationException(string message, Exception inner) : base(message, inner) { }
	}
}
