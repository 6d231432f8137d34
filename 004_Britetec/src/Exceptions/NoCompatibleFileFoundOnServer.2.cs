using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that the server was unable to find any compatible file
    /// in the data set of files that it has on file.
    /// </summary>
    internal class NoCompatibleFileFoundOnServer : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoCompatibleFileFoundOnServer"/> class.
        /// </summary>
        public NoCompatibleFileFoundOnServer()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoCompatibleFileFoundOnServer"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public NoCompatibleFileFoundOnServer(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoCompatibleFileFoundOnServer"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public NoCompatibleFileFoundOnServer(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
