using System;

namespace Britetec.Exceptions
{
    /// <summary>
    ///  This exception is thrown with the file format is supported (e.g. it's a .bin version 4) but it
    /// is not the file that is expected (e.g. Bosch 7260002002 vs 7260002000).
    /// </summary>
    internal sealed class SupportedButNotExpectedFileFormatException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SupportedButNotExpectedFileFormatException"/> class.
        /// </summary>
        public SupportedButNotExpectedFileFormatException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SupportedButNotExpectedFileFormatException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public SupportedButNotExpectedFileFormatException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SupportedButNotExpectedFileFormatException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public SupportedButNotExpectedFileFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
