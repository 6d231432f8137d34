using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that the server was unable to find a BMW FG body
    /// compatible file in the server's data set.
    /// </summary>
    internal sealed class NoBMWFGCompatibleFileFoundOnServer : NoCompatibleFileFoundOnServer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoBMWFGCompatibleFileFoundOnServer"/> class.
        /// </summary>
        public NoBMWFGCompatibleFileFoundOnServer()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoBMWFGCompatibleFileFoundOnServer"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public NoBMWFGCompatibleFileFoundOnServer(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoBMWFGCompatibleFileFoundOnServer"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public NoBMWFGCompatibleFileFoundOnServer(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
