// Replacement for NetworkCommsDotNet's exceptions.
using System;

namespace NetworkCommsDotNet
{
    public class CommsException : Exception
    {
        public CommsException(string message) : base(message) { }
    }

    public class CommsSetupShutdownException : CommsException
    {
        public CommsSetupShutdownException(string message) : base(message) { }
    }

    public class CommunicationException : CommsException
    {
        public CommunicationException(string message) : base(message) { }
    }

    public class ConfirmationTimeoutException : CommunicationException
    {
        public ConfirmationTimeoutException(string message) : base(message) { }
    }

    public class ConnectionSetupException : CommsException
    {
        public ConnectionSetupException(string message) : base(message) { }
    }
}
