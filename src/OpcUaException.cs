/*
 * Defines the OPC UA exception family. OpcUaException is the common base, with five subclasses for
 * invalid configuration, unexpected errors, items missing on the server, invalid items and failed
 * operations. A handler that catches OpcUaException therefore also catches all five. Each
 * subclass's parameterless constructor supplies a fixed default message. The base's parameterless
 * constructor leaves the message to Exception.
 */
using System;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// The message-only and message-with-inner overloads pass straight to Exception.
    /// </summary>
    [Serializable]
    public class OpcUaException : Exception
    {
        public OpcUaException()
        {
        }

        public OpcUaException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeping the inner exception preserves the underlying cause and its stack trace.
        /// </summary>
        public OpcUaException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Signals a configuration value or option that was rejected.
    /// </summary>
    [Serializable]
    public class OpcUaConfigurationException : OpcUaException
    {
        public OpcUaConfigurationException() : base("The configuration value or option was invalid")
        {
        }

        public OpcUaConfigurationException(string message) : base(message)
        {
        }

        public OpcUaConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Signals a failure with no more specific category.
    /// </summary>
    [Serializable]
    public class OpcUaUnexpectedErrorException : OpcUaException
    {
        public OpcUaUnexpectedErrorException() : base("An unexpected error was encountered")
        {
        }

        public OpcUaUnexpectedErrorException(string message) : base(message)
        {
        }

        public OpcUaUnexpectedErrorException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Signals an item that the server does not have.
    /// </summary>
    [Serializable]
    public class OpcUaItemNotFoundException : OpcUaException
    {
        public OpcUaItemNotFoundException() : base("The item was not found on the server")
        {
        }

        public OpcUaItemNotFoundException(string message) : base(message)
        {
        }

        public OpcUaItemNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Signals an item specification that is not valid.
    /// </summary>
    [Serializable]
    public class OpcUaInvalidItemException : OpcUaException
    {
        public OpcUaInvalidItemException() : base("The specified item is not valid")
        {
        }

        public OpcUaInvalidItemException(string message) : base(message)
        {
        }

        public OpcUaInvalidItemException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Signals an operation that ended without success.
    /// </summary>
    [Serializable]
    public class OpcUaOperationFailedException : OpcUaException
    {
        public OpcUaOperationFailedException() : base("The operation terminated or was unsuccessful")
        {
        }

        public OpcUaOperationFailedException(string message) : base(message)
        {
        }

        public OpcUaOperationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
