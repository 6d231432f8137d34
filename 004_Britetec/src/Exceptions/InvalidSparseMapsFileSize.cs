/*
 * Internal exception with the three standard constructors; it adds no state beyond the base
 * message and inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class InvalidSparseMapsFileSize : Exception
	{
		public InvalidSparseMapsFileSize() { }
		public InvalidSparseMapsFileSize(string message) : base(message) { }
		public InvalidSparseMapsFileSize(string message, Exception inner) : base(message, inner) { }
	}
}
