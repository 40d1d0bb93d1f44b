/*
 * Verb that writes the name and ID of every Win32_ServerFeature instance to the log. It calls no
 * Environment.Exit, so the process ends normally with code 0.
 */
using CommandLine;
using log4net;

namespace InstallTools {
    [Verb("listServerFeatures", false, HelpText = "List all features of the Windows server")]
    internal class ListServerFeatures {
        private static readonly ILog log = LogManager.GetLogger(typeof(ListServerFeatures));

        public void run() {
            var serverFeatures = new WindowsServerFeatures();
            serverFeatures.listAllToLog();
        }
    }
}
