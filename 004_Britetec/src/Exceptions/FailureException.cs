/*
 * Exception with only message and inner-exception constructors, adding no state to the base type.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed class FailureException : Exception
	{
		public FailureException() { }
		public FailureException(string message) : base(message) { }
		public FailureException(string message, Exception inner) : base(message, inner) { }
	}
}
