// Stand-in for the 2FA service's SDK (the maker's, not available here): builder of the additional
// parameters and the logger interface.
using Newtonsoft.Json.Linq;

namespace Norrora.Sdk.Core
{
    /// <summary>Builds {"params": {...}}; the service keeps "params" and hands it back with the credentials.</summary>
    public class ParamsBuilder
    {
        private readonly JObject entries = new JObject();

        public ParamsBuilder withLogoutUrl(string logoutUrl)
        {
            return withCustomEntry("logoutUrl", logoutUrl);
        }

        public ParamsBuilder withConnectorVersion(string version)
        {
            return withCustomEntry("connectorVersion", version);
        }

        public ParamsBuilder withUserIp(string userIp)
        {
            return withCustomEntry("userIp", userIp);
        }

        public ParamsBuilder withCustomEntry(string name, string value)
        {
            entries[name] = value;
            return this;
        }

        public JObject build()
        {
            return new JObject { ["params"] = entries.DeepClone() };
        }
    }
}

namespace Norrora.Sdk.Core.Logging
{
    public interface INorroraLogger
    {
        void log(string message);
    }
}
