/*
 * Exception that can tag its message with a DtcExceptionType, read through Type. Only the two
 * typed constructors assign it; the rest leave the enum's default.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed partial class GenericDtcException : Exception
	{
		DtcExceptionType type;

		public GenericDtcException() { }
		public GenericDtcException(string message) : base(message) { }
		public GenericDtcException(string message, Exception inner) : base(message, inner) { }

		public GenericDtcException(DtcExceptionType dt, string message) : base(message)
		{
			Type = dt;
		}

		public GenericDtcException(DtcExceptionType dt, string message, Exception inner) : base(message, inner)
		{
			Type = dt;
		}

		public DtcExceptionType Type
		{
			get
			{
				return type;
			}
			private set
			{
				type = value;
			}
		}
	}
}
