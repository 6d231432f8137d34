using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that a specified brand is not supported, either because the 
    /// brand name isn't recognized at all, or because a feature is known for the brand (e.g. the
    /// check engine light on reset).
    /// </summary>
    public sealed class BrandNotSupportedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BrandNotSupportedException"/> class.
        /// </summary>
        public BrandNotSupportedException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BrandNotSupportedException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public BrandNotSupportedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BrandNotSupportedException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public BrandNotSupportedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
