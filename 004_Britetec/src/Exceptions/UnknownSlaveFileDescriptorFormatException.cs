/*
 * Public exception with the standard constructors and no extra state, carrying only a message and
 * optional inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed class UnknownSlaveFileDescriptorFormatException : Exception
	{
		public UnknownSlaveFileDescriptorFormatException() { }
		public UnknownSlaveFileDescriptorFormatException(string message) : base(message) { }
		public UnknownSlaveFileDescriptorFormatException(string message, Exception inner) : base(message, inner) { }
	}
}
