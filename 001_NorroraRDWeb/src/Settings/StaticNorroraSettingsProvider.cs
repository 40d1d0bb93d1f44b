namespace Norrora.RDWeb.Settings
{
    /// <summary>
    /// Created and injected manually not using constructor for testing purposes
    /// </summary>
    public class StaticNorroraSettingsProvider : INorroraSettingsProvider
    {
        /// <summary>
        /// The same instance is returned every time, so changes made by callers are seen by all
        /// users.
        /// </summary>
        private NorroraApplicationSettings staticSettings;

        public StaticNorroraSettingsProvider(NorroraApplicationSettings settings)
        {
            staticSettings = settings;
        }

       

        /// <summary>
        /// Always return the same static settings
        /// </summary>
        /// <returns></returns>
     
        public NorroraApplicationSettings LoadSettings()
        {
            return staticSettings;
        }

     
    }
}
