/*
 * Internal exception with only the standard three constructors; it holds nothing beyond the base
 * message and inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class SupportedButNotExpectedFileFormatException : Exception
	{
		public SupportedButNotExpectedFileFormatException() { }
		public SupportedButNotExpectedFileFormatException(string message) : base(message) { }
		public SupportedButNotExpectedFileFormatException(string message, Exception inner) : base(message, inner) { }
	}
}
