using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that a slave file has generated successfully but indicates
    /// an unsupported file format in the first character of the first line.
    /// </summary>
    public sealed class UnknownSlaveFileDescriptorFormatException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownSlaveFileDescriptorFormatException"/> class.
        /// </summary>
        public UnknownSlaveFileDescriptorFormatException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownSlaveFileDescriptorFormatException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public UnknownSlaveFileDescriptorFormatException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownSlaveFileDescriptorFormatException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public UnknownSlaveFileDescriptorFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
