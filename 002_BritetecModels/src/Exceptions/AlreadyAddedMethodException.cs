/*
 * Thrown by AddProtocol when a method id or a picto category such as Boot or OBD is added twice.
 */
using System;

namespace Britetec.Models.Exceptions
{
    public class AlreadyAddedMethodException : Exception
    {
        public AlreadyAddedMethodException() { }
        public AlreadyAddedMethodException(string s) : base(s) { }
        public AlreadyAddedMethodException(string s, Exception innerException) : base(s, innerException) { }
    }
} // Britetec.Models.Exceptions
