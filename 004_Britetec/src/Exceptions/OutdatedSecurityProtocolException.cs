/*
 * Internal exception offering message and inner-exception constructors only, with no extra state
 * beyond what the base type stores.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class OutdatedSecurityProtocolException : Exception
	{
		public OutdatedSecurityProtocolException() { }
		public OutdatedSecurityProtocolException(string message) : base(message) { }
		public OutdatedSecurityProtocolException(string message, Exception inner) : base(message, inner) { }
	}
}
