using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that the sparse maps in the provided file do not
    /// meet the requirement of the specified engine's definition.
    /// </summary>
    internal sealed class InvalidSparseMapsFileSize : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidSparseMapsFileSize"/> class.
        /// </summary>
        public InvalidSparseMapsFileSize() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidSparseMapsFileSize"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public InvalidSparseMapsFileSize(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidSparseMapsFileSize"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public InvalidSparseMapsFileSize(string message, Exception inner) : base(message, inner) { }
    }
}
