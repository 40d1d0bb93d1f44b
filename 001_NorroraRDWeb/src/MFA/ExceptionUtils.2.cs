using Norrora.Sdk.Core.Exception;
using System;

namespace Norrora.RDWeb.MFA
{
    public class ExceptionUtils
    {
        public static bool isInvalidSecretKeyException(NorroraException re)
        {
            return (re is Norrora.Sdk.Core.Exception.APIException.InvalidSignatureException);
        }
        
        public static bool isInvalidSystemTokenException(NorroraException re)
        {
            // A system-token error is recognized only by the exact message "project error",
            // compared case-insensitively.
            return (re is Norrora.Sdk.Core.Exception.APIException) && re.Message.ToLower() == "project error";
        }
    }
}
