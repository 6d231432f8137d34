using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// Generic initialization exception.
    /// </summary>
    public sealed class ObjectInitializationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectInitializationException"/> class.
        /// </summary>
        public ObjectInitializationException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectInitializationException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public ObjectInitializationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectInitializationException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public ObjectInitializationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
