using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// Signals that a size limit has been reached; it is internal and carries no limit value, so
    /// the message must hold any detail the handler needs.
    /// </summary>
    internal sealed class MaxSizeReachedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MaxSizeReachedException"/> class.
        /// </summary>
        public MaxSizeReachedException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MaxSizeReachedException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public MaxSizeReachedException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MaxSizeReachedException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public MaxSizeReachedException(string message, Exception inner) : base(message, inner) { }
    }
}
