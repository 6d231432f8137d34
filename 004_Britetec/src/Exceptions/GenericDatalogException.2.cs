using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This is the generic datalog exception.  This exception is thrown by the problems that occur while reading/parsing a datalog.
    /// </summary>
    public sealed partial class GenericDatalogException : Exception
    {
        /// <summary>
        /// Backing field for Type; it stays at the enum's default value when one of the
        /// constructors without a type parameter is used.
        /// </summary>
        private DatalogExceptionType exceptionType;
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDatalogException"/> class.
        /// </summary>
        public GenericDatalogException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDatalogException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public GenericDatalogException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDatalogException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public GenericDatalogException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDatalogException"/> class with a specified error type and a specified error message.
        /// </summary>
        /// <param name="type">Error type</param>
        /// <param name="message">Exception message</param>
        public GenericDatalogException(DatalogExceptionType type, string message) : base(message) { Type = type; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericDatalogException"/> class with a specified error type, specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="type">Error type</param>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public GenericDatalogException(DatalogExceptionType type, string message, Exception inner) : base(message, inner) { Type = type; }

        /// <summary>
        /// Read-only to callers and set only by the two constructors that take a type, so handlers
        /// can branch on it without it changing afterwards. The three message-only constructors
        /// leave it at the enum default, so that value can mean "not specified".
        /// </summary>
        public DatalogExceptionType Type
        {
            get { return exceptionType; }
            private set { exceptionType = value; }
        }
    }
}
