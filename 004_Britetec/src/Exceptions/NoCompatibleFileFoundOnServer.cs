/*
 * Internal, unsealed exception used as the base of a more specific no-compatible-file exception;
 * it carries only message and inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	class NoCompatibleFileFoundOnServer : Exception
	{
		public NoCompatibleFileFoundOnServer() { }
		public NoCompatibleFileFoundOnServer(string message) : base(message) { }
		public NoCompatibleFileFoundOnServer(string message, Exception inner) : base(message, inner) { }
	}
}
