/*
 * Classifies SDK exceptions: a signature error means a wrong secret key, and an API exception
 * whose message is "project error", in any letter case, means a wrong system token.
 */
using System;
using Norrora.Sdk.Core.Exception;
using Norrora.Sdk.Core.Exception.APIException;

namespace Norrora.RDWeb.MFA
{
    public class ExceptionUtils
    {
        public static bool isInvalidSecretKeyException(NorroraException re)
        {
            return re is InvalidSignatureException;
        }

        public static bool isInvalidSystemTokenException(NorroraException re)
        {
            return re is APIException && re.Message.ToLower() == "project error";
        }
    }
}
