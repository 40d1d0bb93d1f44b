using Norrora.Sdk.TwoFactor;
using System;

namespace Norrora.RDWeb.MFA
{
    /// <summary>
    /// Cannot produce an authenticator, and every call throws.
    /// </summary>
    class RDWebApplicationBasedNorrora2FAFactory : Norrora2FAFactory
    {
        public INorrora create()
        {
            throw new NotSupportedException();
        }
    }
}
