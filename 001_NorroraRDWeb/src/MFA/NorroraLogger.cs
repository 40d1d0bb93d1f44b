/*
 * Adapts the SDK's logging interface to log4net, writing every SDK message at debug level.
 */
using log4net;
using Norrora.Sdk.Core.Logging;

namespace Norrora.RDWeb.MFA
{
    public class NorroraLogger : INorroraLogger
    {
        public ILog Logger { get; set; } = LogManager.GetLogger(typeof(MFA.NorroraLogger));
        

        public void log(string message)
        {
            Logger.Debug(message);
        }
    }
}
