// Stand-in for the 2FA service's SDK (the maker's, not available here): the exceptions the connector catches.
namespace Norrora.Sdk.Core.Exception
{
    public class NorroraException : System.Exception
    {
        public NorroraException(string message) : base(message) { }

        public NorroraException(string message, System.Exception innerException) : base(message, innerException) { }

        /// <summary>Thrown when the system token or the secret key is empty.</summary>
        public class ConfigurationException : NorroraException
        {
            public ConfigurationException(string message) : base(message) { }
        }
    }

    /// <summary>The service could not be reached.</summary>
    public class ConnectionException : NorroraException
    {
        public ConnectionException(string message, System.Exception innerException) : base(message, innerException) { }
    }

    public class CallbackException : NorroraException
    {
        public CallbackException(string message) : base(message) { }
    }
}

namespace Norrora.Sdk.Core.Exception.APIException
{
    /// <summary>The service answered with an error; the message is the service's own.</summary>
    public class APIException : NorroraException
    {
        public APIException(string message) : base(message) { }
    }

    /// <summary>The service stopped the authentication because it bypasses this user.</summary>
    public class UserBypassedException : APIException
    {
        public UserBypassedException(string message) : base(message) { }
    }

    /// <summary>A signature does not match the secret key.</summary>
    public class InvalidSignatureException : NorroraException
    {
        public InvalidSignatureException(string message) : base(message) { }
    }

    /// <summary>The service answered with an HTTP status other than 200.</summary>
    public class InvalidCoreResponseHttpStatus : NorroraException
    {
        public InvalidCoreResponseHttpStatus(string message) : base(message) { }
    }
}
