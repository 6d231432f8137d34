/*
 * Internal exception with only the standard constructors, carrying nothing beyond the base message
 * and inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class MaxSizeReachedException : Exception
	{
		public MaxSizeReachedException() { }
		public MaxSizeReachedException(string message) : base(message) { }
		public MaxSizeReachedException(string message, Exception inner) : base(message, inner) { }
	}
}
