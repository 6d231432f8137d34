using System;

namespace Britetec.Exceptions
{
    /// <summary>
    /// This exception is thrown in the event that the server has sent a file that doesn't
    /// fully support Autotuner back to stock.
    /// </summary>
    public sealed class BmwESeriesNoBack2StockException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BmwESeriesNoBack2StockException"/> class.
        /// </summary>
        public BmwESeriesNoBack2StockException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BmwESeriesNoBack2StockException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">Exception message</param>
        public BmwESeriesNoBack2StockException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BmwESeriesNoBack2StockException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="inner">Inner exception</param>
        private BmwESeriesNoBack2StockException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
