/*
 * Exits with EXIT_TRUE (0) when WMI lists a server feature whose ID equals
 * WindowsServerFeatures.IIS_FEATURE, and with EXIT_FALSE (3) otherwise. WMI exceptions are not
 * caught here; they reach Program's handler and exit with EXIT_ERROR (1).
 */
using System;
using CommandLine;
using log4net;

namespace InstallTools.Actions.Descriptions
{
    [Verb("checkIIS", false, HelpText = "Checks whether IIS service is installed")]
    class CheckForIIS
    {
        private readonly ILog log = LogManager.GetLogger(typeof(CheckForIIS));

        internal void run()
        {
            log.Info("Checking for IIS feature...");
            var featuresCtrl = new WindowsServerFeatures();
            if (featuresCtrl.has(WindowsServerFeatures.IIS_FEATURE))
            {
                log.Info("Has IIS feature installed");
                Environment.Exit(ExitCodes.EXIT_TRUE);
            }
            else
            {
                log.Info("Has no IIS feature installed");
                Environment.Exit(ExitCodes.EXIT_FALSE);
            }
        }
    }
}
