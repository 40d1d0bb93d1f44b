/*
 * Loads NorroraApplicationSettings; AuthSession calls it each time it builds a session.
 */
namespace Norrora.RDWeb.Settings
{
    public interface INorroraSettingsProvider
    {
        NorroraApplicationSettings LoadSettings();
    }
    
}
