using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that the client does not have the latest security
    /// protocol to communicate with the server.
    /// </summary>
    internal sealed class OutdatedSecurityProtocolException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OutdatedSecurityProtocolException"/> class.
        /// </summary>
        public OutdatedSecurityProtocolException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OutdatedSecurityProtocolException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public OutdatedSecurityProtocolException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OutdatedSecurityProtocolException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public OutdatedSecurityProtocolException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
