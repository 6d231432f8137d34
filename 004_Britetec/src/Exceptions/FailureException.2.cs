using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// General failure exception with no extra state beyond the message and an optional inner
    /// exception; it is public so callers outside the assembly can catch it.
    /// </summary>
    public sealed class FailureException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FailureException"/> class.
        /// </summary>
        public FailureException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FailureException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public FailureException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FailureException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public FailureException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
