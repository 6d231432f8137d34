using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is throw in the event that the element that was specified was not found
    /// </summary>
    internal sealed class NotFoundElementException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotFoundElementException"/> class.
        /// </summary>
        public NotFoundElementException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotFoundElementException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public NotFoundElementException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotFoundElementException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public NotFoundElementException(string message, Exception inner) : base(message, inner) { }
    }
}
