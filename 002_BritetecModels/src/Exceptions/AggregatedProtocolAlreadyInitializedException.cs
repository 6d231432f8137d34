/*
 * Signals that AddProtocol was called after FinishInitialization set InitializationDone; its three
 * constructors forward to Exception.
 */
using System;

namespace Britetec.Models.Exceptions
{
    public class AggregatedProtocolAlreadyInitializedException : Exception
    {
        /// <summary>
        /// AddProtocol throws this message-less form.
        /// </summary>
        public AggregatedProtocolAlreadyInitializedException() { }
        public AggregatedProtocolAlreadyInitializedException(string s) : base(s) { }
        public AggregatedProtocolAlreadyInitializedException(string s, Exception innerException) : base(s, innerException) { }
    }
} // Britetec.Models.Exceptions
