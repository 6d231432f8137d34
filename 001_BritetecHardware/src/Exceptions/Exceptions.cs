/*
 * Defines exception types for the hardware namespace. Most are thin subclasses of Exception that
 * only pass a message and an optional inner exception to the base constructors. Two small
 * hierarchies add meaning. NotFailedException is the abstract base of ScriptException, and through
 * it of ScriptCancelledException, and of ServerConnectionException, so one catch of it handles all
 * three. ServerError carries an HttpStatusCode, which InvalidClientIpServerError fixes at
 * Conflict. The internal sealed types can't be derived from and aren't visible by name to other
 * assemblies by default.
 */
using System;
using System.Net;

namespace Britetec.Hardware.Exceptions
{
    /// <summary>
    /// Uses the usual three constructors: none, message only, and message plus inner exception. The
    /// third keeps the original cause in InnerException so callers can still see it after wrapping.
    /// </summary>
    public class CouldNotSendDatalogsException : Exception
    {
        public CouldNotSendDatalogsException()
        {
        }

        public CouldNotSendDatalogsException(string message) : base(
            message
        )
        {
        }

        public CouldNotSendDatalogsException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Internal and sealed, so no subclass can narrow it. Its parameter h goes to the base as the
    /// message and m as the inner exception.
    /// </summary>
    internal sealed class FailureException : Exception
    {
        public FailureException()
        {
        }

        public FailureException(
            string h
        ) : base(
            h
        )
        {
        }

        public FailureException(
            string h,
            Exception m
        ) : base(
            h,
            m
        )
        {
        }
    }

    /// <summary>
    /// Same constructor shape as FailureException. Being internal, it is meant to be thrown and
    /// caught inside this assembly.
    /// </summary>
    internal sealed class HwWebClientBusyException : Exception
    {
        public HwWebClientBusyException()
        {
        }

        public HwWebClientBusyException(
            string h
        ) : base(
            h
        )
        {
        }

        public HwWebClientBusyException(
            string h,
            Exception m
        ) : base(
            h,
            m
        )
        {
        }
    }

    /// <summary>
    /// A plain public exception with the standard message and inner-exception constructors.
    /// </summary>
    public class InterfaceException : Exception
    {
        public InterfaceException()
        {
        }

        public InterfaceException(string message) : base(
            message
        )
        {
        }

        public InterfaceException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Derives straight from Exception, not from InterfaceException, so a catch block for
    /// InterfaceException won't catch this one.
    /// </summary>
    public class InterfaceNotActiveException : Exception
    {
        public InterfaceNotActiveException()
        {
        }

        public InterfaceNotActiveException(string message) : base(
            message
        )
        {
        }

        public InterfaceNotActiveException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// A ServerError whose status code is always Conflict. It has no message constructor, so its
    /// Message is the default one from the parameterless Exception base.
    /// </summary>
    public class InvalidClientIpServerError : ServerError
    {
        /// <summary>
        /// HttpStatusCode.Conflict is HTTP 409.
        /// </summary>
        public InvalidClientIpServerError() : base(
            HttpStatusCode.Conflict
        )
        {
        }
    }

    /// <summary>
    /// Separate from InvalidSampleException, as both derive directly from Exception. A handler for
    /// one won't catch the other.
    /// </summary>
    public class InvalidMeasureCountInSampleException : Exception
    {
        public InvalidMeasureCountInSampleException()
        {
        }

        public InvalidMeasureCountInSampleException(string message) : base(
            message
        )
        {
        }

        public InvalidMeasureCountInSampleException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Parameter m is passed to the base as the message.
    /// </summary>
    public class InvalidRecoveryDataNameException : Exception
    {
        public InvalidRecoveryDataNameException()
        {
        }

        public InvalidRecoveryDataNameException(
            string m
        ) : base(
            m
        )
        {
        }

        public InvalidRecoveryDataNameException(
            string m,
            Exception innerException
        ) : base(
            m,
            innerException
        )
        {
        }
    }

    public class InvalidSampleException : Exception
    {
        public InvalidSampleException()
        {
        }

        public InvalidSampleException(string message) : base(
            message
        )
        {
        }

        public InvalidSampleException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Standard three-constructor exception, deriving directly from Exception.
    /// </summary>
    public class LogSessionDurationExceededException : Exception
    {
        public LogSessionDurationExceededException()
        {
        }

        public LogSessionDurationExceededException(string message) : base(
            message
        )
        {
        }

        public LogSessionDurationExceededException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Internal sealed, with h as the message and m as the inner exception, like the other internal
    /// types here.
    /// </summary>
    internal sealed class NoContentResponseCodeException : Exception
    {
        public NoContentResponseCodeException()
        {
        }

        public NoContentResponseCodeException(
            string h
        ) : base(
            h
        )
        {
        }

        public NoContentResponseCodeException(
            string h,
            Exception m
        ) : base(
            h,
            m
        )
        {
        }
    }

    /// <summary>
    /// Public, deriving directly from Exception, with the usual message and inner-exception
    /// constructors.
    /// </summary>
    public class NoMatchingElementException : Exception
    {
        public NoMatchingElementException()
        {
        }

        public NoMatchingElementException(string message) : base(
            message
        )
        {
        }

        public NoMatchingElementException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Internal sealed, so code outside the assembly can't catch it by its own type.
    /// </summary>
    internal sealed class NoMeasureException : Exception
    {
        public NoMeasureException()
        {
        }

        public NoMeasureException(
            string h
        ) : base(
            h
        )
        {
        }

        public NoMeasureException(
            string h,
            Exception m
        ) : base(
            h,
            m
        )
        {
        }
    }

    /// <summary>
    /// Abstract with only protected constructors, so it is only ever created through a subclass.
    /// Here those subclasses are ScriptException, ScriptCancelledException and
    /// ServerConnectionException. Catching NotFailedException handles all of them at once.
    /// </summary>
    public abstract class NotFailedException : Exception
    {
        protected NotFailedException()
        {
        }

        /// <summary>
        /// Parameter s becomes the message, and the overload below also keeps an inner exception.
        /// </summary>
        protected NotFailedException(
            string s
        ) : base(
            s
        )
        {
        }

        protected NotFailedException(
            string s,
            Exception innerException
        ) : base(
            s,
            innerException
        )
        {
        }
    }

    public class OperationException : Exception
    {
        public OperationException()
        {
        }

        public OperationException(string message) : base(
            message
        )
        {
        }

        public OperationException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Its message comes from SharedMessages.ScriptWasCancelled, not from the caller, and it takes
    /// no inner exception. As a ScriptException it is also caught by handlers for ScriptException
    /// or NotFailedException.
    /// </summary>
    public class ScriptCancelledException : ScriptException
    {
        public ScriptCancelledException() : base(
            SharedMessages.ScriptWasCancelled
        )
        {
        }
    }

    /// <summary>
    /// Its message constructors are public, so other code can throw it directly with a message,
    /// though never without one.
    /// </summary>
    public class ScriptException : NotFailedException
    {
        /// <summary>
        /// Protected, so only subclasses can build a ScriptException without a message.
        /// </summary>
        protected ScriptException()
        {
        }

        public ScriptException(string message) : base(
            message
        )
        {
        }

        public ScriptException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Derives straight from Exception, not from ScriptException, so handlers for ScriptException
    /// or NotFailedException won't catch it.
    /// </summary>
    public class ScriptNotRunningException : Exception
    {
        public ScriptNotRunningException()
        {
        }

        public ScriptNotRunningException(string message) : base(
            message
        )
        {
        }

        public ScriptNotRunningException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Unlike the request cancellation and timeout exceptions below, this one derives from
    /// NotFailedException.
    /// </summary>
    public class ServerConnectionException : NotFailedException
    {
        public ServerConnectionException()
        {
        }

        public ServerConnectionException(
            string s
        ) : base(
            s
        )
        {
        }

        public ServerConnectionException(
            string s,
            Exception innerException
        ) : base(
            s,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// An error answer from a server, with the HTTP status code it came with.
    /// </summary>
    public class ServerError : Exception
    {
        /// <summary>
        /// The only constructor needs a status code and passes no message to Exception, so Message
        /// keeps the default text.
        /// </summary>
        public ServerError(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// A get-only auto-property, set once in the constructor and fixed after that.
        /// </summary>
        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>
    /// Derives directly from Exception, not from ServerError or NotFailedException, so handlers for
    /// those types won't catch a cancelled request.
    /// </summary>
    public class ServerRequestCancelledException : Exception
    {
        public ServerRequestCancelledException()
        {
        }

        public ServerRequestCancelledException(
            string s
        ) : base(
            s
        )
        {
        }

        public ServerRequestCancelledException(
            string s,
            Exception innerException
        ) : base(
            s,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Like the cancellation exception, it derives directly from Exception and stays apart from
    /// ServerError and NotFailedException.
    /// </summary>
    public class ServerRequestTimeoutException : Exception
    {
        public ServerRequestTimeoutException()
        {
        }

        public ServerRequestTimeoutException(
            string s
        ) : base(
            s
        )
        {
        }

        public ServerRequestTimeoutException(
            string s,
            Exception innerException
        ) : base(
            s,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Standard three-constructor exception with no extra state.
    /// </summary>
    public class TokenNotFoundException : Exception
    {
        public TokenNotFoundException()
        {
        }

        public TokenNotFoundException(string message) : base(
            message
        )
        {
        }

        public TokenNotFoundException(string message, Exception innerException) : base(
            message,
            innerException
        )
        {
        }
    }

    /// <summary>
    /// Internal sealed, with h as the message and m as the inner exception.
    /// </summary>
    internal sealed class UnexpectedMeasureInSampleException : Exception
    {
        public UnexpectedMeasureInSampleException()
        {
        }

        public UnexpectedMeasureInSampleException(
            string h
        ) : base(
            h
        )
        {
        }

        public UnexpectedMeasureInSampleException(
            string h,
            Exception m
        ) : base(
            h,
            m
        )
        {
        }
    }

    /// <summary>
    /// Internal sealed, with the same h and m constructor shape as the other internal exceptions.
    /// </summary>
    internal sealed class UnexpectedRawResponseException : Exception
    {
        public UnexpectedRawResponseException()
        {
        }

        public UnexpectedRawResponseException(
            string h
        ) : base(
            h
        )
        {
        }

        public UnexpectedRawResponseException(
            string h,
            Exception m
        ) : base(
            h,
            m
        )
        {
        }
    }
}
