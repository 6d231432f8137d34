/*
 * Internal exception with the standard three constructors; it holds nothing beyond the base
 * message and inner exception.
 */
using System;

namespace Britetec.Exceptions
{
	sealed class GUICustomizationException : Exception
	{
		public GUICustomizationException() { }
		public GUICustomizationException(string message) : base(message) { }
		public GUICustomizationException(string message, Exception inner) : base(message, inner) { }
	}
}
