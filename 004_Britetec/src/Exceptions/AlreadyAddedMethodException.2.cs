using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// Thrown when a method is added a second time; carries only a message and an optional inner
    /// exception, with no extra state.
    /// </summary>
    public sealed class AlreadyAddedMethodException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AlreadyAddedMethodException"/> class.
        /// </summary>
        public AlreadyAddedMethodException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlreadyAddedMethodException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public AlreadyAddedMethodException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlreadyAddedMethodException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public AlreadyAddedMethodException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
