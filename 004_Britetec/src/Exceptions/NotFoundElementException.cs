using System;

namespace Britetec.Exceptions
{
	/// <summary>
	/// Internal to this assembly, so only code here can catch it by type.
	/// </summary>
	sealed class NotFoundElementException : Exception
	{
		public NotFoundElementException() { }
		public NotFoundElementException(string message) : base(message) { }
		public NotFoundElementException(string message, Exception inner) : base(message, inner) { }
	}
}
