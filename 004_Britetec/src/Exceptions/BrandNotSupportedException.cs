/*
 * Exception with the standard message and inner-exception constructors; it adds no fields or
 * properties of its own.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed class BrandNotSupportedException : Exception
	{
		public BrandNotSupportedException() { }
		public BrandNotSupportedException(string message) : base(message) { }
		public BrandNotSupportedException(string message, Exception inner) : base(message, inner) { }
	}
}
