/*
 * Two callback exception types: one for a cancelled authentication carrying a caller-supplied
 * message, one for an error with a fixed message.
 */
using Norrora.Sdk.Core.Exception;

namespace Norrora.RDWeb.MFA
{
    public class RDWebCallbackCanceledException : CallbackException
    {
        public RDWebCallbackCanceledException(string message) : base(message) { }
    }

    public class RDWebCallbackErrorException : CallbackException
    {
        public RDWebCallbackErrorException() : base("Norrora callback state is error") { }
    }
}
