/*
 * Specialization of NoCompatibleFileFoundOnServer, so handlers catching the base type also catch
 * this one; it adds no data.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class NoBMWFGCompatibleFileFoundOnServer : NoCompatibleFileFoundOnServer
	{
		public NoBMWFGCompatibleFileFoundOnServer() { }
		public NoBMWFGCompatibleFileFoundOnServer(string message) : base(message) { }
		public NoBMWFGCompatibleFileFoundOnServer(string message, Exception inner) : base(message, inner) { }
	}
}
