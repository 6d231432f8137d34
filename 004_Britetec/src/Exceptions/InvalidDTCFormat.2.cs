using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that one or more DTCs have an unknown DTC format.
    /// </summary>
    internal sealed class InvalidDTCFormat : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDTCFormat"/> class.
        /// </summary>
        public InvalidDTCFormat() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDTCFormat"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public InvalidDTCFormat(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidDTCFormat"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public InvalidDTCFormat(string message, Exception inner) : base(message, inner) { }
    }
}
