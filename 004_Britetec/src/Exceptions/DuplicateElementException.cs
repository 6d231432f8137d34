/*
 * Internal exception with the standard constructors and no data beyond the base message and inner
 * exception.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class DuplicateElementException : Exception
	{
		public DuplicateElementException() { }
		public DuplicateElementException(string message) : base(message) { }
		public DuplicateElementException(string message, Exception inner) : base(message, inner) { }
	}
}
