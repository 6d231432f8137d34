using System;

namespace Britetec.Exceptions
{
    public sealed partial class GenericDtcException : Exception
    {
        /// <summary>
        /// Backing field for Type; it keeps the enum default unless a constructor that takes a
        /// DtcExceptionType is used.
        /// </summary>
        private DtcExceptionType exceptionType;
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDtcException"/> class.
        /// </summary>
        public GenericDtcException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDtcException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public GenericDtcException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDtcException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public GenericDtcException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDtcException"/> class with a specified error type and a specified error message.
        /// </summary>
        /// <param name="type">Error type</param>
        /// <param name="message">Exception message</param>
        public GenericDtcException(DtcExceptionType type, string message) : base(message) { Type = type; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDtcException"/> class with a specified error type, specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="type">Error type</param>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public GenericDtcException(DtcExceptionType type, string message, Exception inner) : base(message, inner) { Type = type; }

        /// <summary>
        /// Only the constructors that take a type set this value, and nothing can change it
        /// afterwards. Exceptions built from a plain message report the enum default, so callers
        /// cannot tell that value apart from an explicitly given one.
        /// </summary>
        public DtcExceptionType Type
        {
            get { return exceptionType; }
            private set { exceptionType = value; }
        }
    }
}
