/*
 * Holds the registry path that both modules pass to their settings providers.
 */
namespace Norrora.RDWeb
{
    public class RDWebAccessConnectorConstants
    {
        public static readonly string BASE_REGISTRY_PATH = @"SOFTWARE\Norrora\RDWeb";
    }
}
