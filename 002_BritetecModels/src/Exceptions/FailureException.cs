/*
 * AddProtocol raises this through the message constructor when a method picto matches no known
 * category.
 */
using System;

namespace Britetec.Models.Exceptions
{
    public class FailureException : Exception
    {
        public FailureException() { }
        public FailureException(string message) : base(message) { }
        public FailureException(string message, Exception innerException) : base(message, innerException) { }
    }
} // Britetec.Models.Exceptions
