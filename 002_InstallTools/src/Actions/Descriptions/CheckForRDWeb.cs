/*
 * Exits with EXIT_TRUE (0) when WMI lists a server feature whose ID equals
 * WindowsServerFeatures.RD_WEB_FEATURE, and with EXIT_FALSE (3) when none matches. Exceptions from
 * the WMI query are not caught here; they reach Program's handler and exit with EXIT_ERROR (1).
 */
using System;
using CommandLine;
using InstallTools;
using log4net;

namespace InstallTools.Actions.Descriptions {
    [Verb("checkRDWeb", false, HelpText = "Checks whether RD Web Access service is installed")]
    class CheckForRDWeb {
        private readonly ILog log = LogManager.GetLogger(typeof(CheckForRDWeb));

        internal void run() {
            log.Info("Checking for RD Web Access feature...");
            var featuresCtrl = new WindowsServerFeatures();
            if (featuresCtrl.has(WindowsServerFeatures.RD_WEB_FEATURE)) {
                log.Info("Has RD Web Access feature installed");
                Environment.Exit(ExitCodes.EXIT_TRUE);
            }
            else {
                log.Info("Has no RD Web Access installed");
                Environment.Exit(ExitCodes.EXIT_FALSE);
            }
        }
    }
}
