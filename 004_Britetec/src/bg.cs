/*
 * Exception that carries a context string beside its message. When serialized, it writes and reads
 * that string under a single resource key, so the string survives a round trip.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Britetec
{
    [Serializable]
    public sealed class bg : Exception
    {
        private string details;

        /// <summary>
        /// Leaves details null, so tt returns null.
        /// </summary>
        public bg()
        {
        }

        public bg(string message, string context) : base(message)
        {
            details = context;
        }

        public bg(string message, string context, Exception innerException) : base(message, innerException)
        {
            details = context;
        }

        protected bg(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads with the same key that GetObjectData writes; the two must stay equal for
            // deserialization to find the value.
            details = info.GetString(StringResources.GetString(-495431782)); 
        }

        public string tt()
        {
            return details;
        }

        [SecurityPermission(SecurityAction.LinkDemand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data is written first, so the message and inner exception are kept as well.
            base.GetObjectData(info, context);
            info.AddValue(StringResources.GetString(-495431782), details); 
        }
    }
}
