/*
 * Internal exception with only the standard constructors and no data beyond message and inner
 * exception.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class InvalidDTCFormat : Exception
	{
		public InvalidDTCFormat() { }
		public InvalidDTCFormat(string message) : base(message) { }
		public InvalidDTCFormat(string message, Exception inner) : base(message, inner) { }
	}
}
