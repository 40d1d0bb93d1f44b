/*
 * Supplies INorrora instances from the Norrora SDK two-factor namespace.
 */
using Norrora.Sdk.TwoFactor;

namespace Norrora.RDWeb.MFA
{
    public interface Norrora2FAFactory
    {
        INorrora create();
    }
}
