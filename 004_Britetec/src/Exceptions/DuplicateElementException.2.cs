using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is throw in the event that the engine being added to the ATProtocol currently exists.
    /// </summary>
    internal sealed class DuplicateElementException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateElementException"/> class.
        /// </summary>
        public DuplicateElementException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateElementException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public DuplicateElementException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DuplicateElementException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public DuplicateElementException(string message, Exception inner) : base(message, inner) { }
    }
}
