using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// Raised for GUI customization problems; internal, so it is visible only within this assembly
    /// and cannot be caught by type from outside.
    /// </summary>
    internal sealed class GUICustomizationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GUICustomizationException"/> class.
        /// </summary>
        public GUICustomizationException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GUICustomizationException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public GUICustomizationException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GUICustomizationException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        public GUICustomizationException(string message, Exception inner) : base(message, inner) { }
    }
}
