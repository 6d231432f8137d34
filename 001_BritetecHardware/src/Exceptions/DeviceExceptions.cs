using System;

namespace Britetec.Hardware.Exceptions
{
    /// <summary>
    /// A command the interface refused or could not carry out: the command and the device's error code.
    /// </summary>
    public class InterfaceCommandException : InterfaceException
    {
        /// <summary>The device's error codes; the numbers are the device's.</summary>
        public enum ErrorCode
        {
            Cancelled = 1,
            CMD_STATUS_OPERATION_FAILED = 2,
            DataNotAvailable = 3,
            DEVICE_COMMUNICATION_ERROR = 4,
            ERROR_COMMUNICATION_ECU = 14,
            /// <summary>The bundle the program runs with doesn't support this device.</summary>
            UnknownDevice = 170
        }

        public InterfaceCommandException(byte command, ErrorCode code, string message) : base(message)
        {
            Command = command;
            Code = code;
        }

        public byte Command { get; }

        public ErrorCode Code { get; }
    }

    /// <summary>The USB link to the interface failed: not found, closed or unplugged.</summary>
    public class UsbInterfaceException : InterfaceException
    {
        public UsbInterfaceException(string message) : base(message)
        {
        }

        public UsbInterfaceException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The device could not be unlocked; the message says why.</summary>
    public class UnlockException : Exception
    {
        public UnlockException()
        {
        }

        public UnlockException(string message) : base(message)
        {
        }

        public UnlockException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>The device can't be used at all; the program stops.</summary>
    public class UnlockFatalException : UnlockException
    {
        public UnlockFatalException()
        {
        }

        public UnlockFatalException(string message) : base(message)
        {
        }
    }

    /// <summary>A script needs a VR (a reference file) that isn't there.</summary>
    public class ScriptVrMissingException : ScriptException
    {
        public ScriptVrMissingException(string missingVrType, string missingVrId, string vin)
            : base(string.Format("VR {0} {1} missing", missingVrType, missingVrId))
        {
            MissingVrType = missingVrType;
            MissingVrId = missingVrId;
            Vin = vin;
        }

        public string MissingVrType { get; }

        public string MissingVrId { get; }

        public string Vin { get; }
    }

    /// <summary>The ECU answered other data than expected: the reply and what was expected.</summary>
    public class WrongDataReceivedException : InterfaceException
    {
        public WrongDataReceivedException(string message, string reply, string expected) : base(message)
        {
            Reply = reply;
            Expected = expected;
        }

        public string Reply { get; }

        public string Expected { get; }
    }
}
