/*
 * Exception that can tag its message with a DatalogExceptionType, exposed read-only through Type.
 * Only the two constructors that take a type set it; the others leave the enum's default value.
 */
using System;

namespace Britetec.Exceptions
{
	public sealed partial class GenericDatalogException : Exception
	{
		DatalogExceptionType type;

		public GenericDatalogException() { }
		public GenericDatalogException(string message) : base(message) { }
		public GenericDatalogException(string message, Exception inner) : base(message, inner) { }

		public GenericDatalogException(DatalogExceptionType dt, string message) : base(message)
		{
			Type = dt;
		}

		public GenericDatalogException(DatalogExceptionType dt, string message, Exception inner) : base(message, inner)
		{
			Type = dt;
		}

		public DatalogExceptionType Type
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
