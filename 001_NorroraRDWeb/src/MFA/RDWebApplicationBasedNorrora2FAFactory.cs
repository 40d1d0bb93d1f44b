/*
 * Its create method always throws NotSupportedException, so this factory never supplies an
 * authenticator.
 */
using Norrora.Sdk.TwoFactor;
using System;

namespace Norrora.RDWeb.MFA
{
    class RDWebApplicationBasedNorrora2FAFactory : Norrora2FAFactory
    {
        public INorrora create()
        {
            throw new NotSupportedException();
        }

    }
}
