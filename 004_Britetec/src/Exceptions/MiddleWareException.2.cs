using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown when a middle exception problem occurs
    /// </summary>
    public sealed class MiddleWareException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MiddleWareException"/> class.
        /// </summary>
        public MiddleWareException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MiddleWareException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public MiddleWareException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MiddleWareException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public MiddleWareException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
