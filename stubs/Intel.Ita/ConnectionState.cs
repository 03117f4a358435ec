// Stand-in for the local agent's connection states and registration errors.
using System;

namespace Intel.Ita
{
    public enum ConnectionState
    {
        NOT_CONNECTED,
        CONNECTED,
        REGISTERED,
        UNREGISTERED
    }

    public class EndpointAlreadyRegistered : Exception
    {
        public EndpointAlreadyRegistered(string message) : base(message) { }
    }

    public class EndpointRegistrationFailedException : Exception
    {
        public EndpointRegistrationFailedException(string message) : base(message) { }
    }

    public class EndpointRegistrationUnavailableException : Exception
    {
        public EndpointRegistrationUnavailableException(string message, Exception inner) : base(message, inner) { }
    }
}
