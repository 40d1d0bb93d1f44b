/*
 * Reports through the exit code whether a web application with the given name exists under any IIS
 * site. The result is EXIT_TRUE (0) when IISModuleManager.getApplication finds it and EXIT_FALSE
 * (3) when it throws CannotFindApplicationException. Other exceptions are not caught here and
 * reach Program's handler, which exits with EXIT_ERROR (1).
 */
using System;
using CommandLine;
using log4net;

namespace  InstallTools.Actions.Descriptions {
    [Verb("checkForAppInIIS", false, HelpText = "Checks whether RD Web Access application exists")]
    class CheckForAppInIIS {
        [Option('w', "webApplicationName", Required = true)]
        public string WebApplicationName { get; set; }

        private readonly ILog log = LogManager.GetLogger(typeof(CheckForAppInIIS));

        internal void run() {
            log.InfoFormat("Checking for {0} application in IIS...", WebApplicationName);

            try {
                IISModuleManager moduleManager = new IISModuleManager(WebApplicationName);
                // The returned application is discarded; only whether the lookup throws matters.
                moduleManager.getApplication();
                log.InfoFormat("Has {0} application installed in IIS", WebApplicationName);
                Environment.Exit(ExitCodes.EXIT_TRUE);
            }
            catch (CannotFindApplicationException e) {
                log.InfoFormat("Has no {0} application installed in IIS ", WebApplicationName);
                log.Info("Exception: ", e);
                Environment.Exit(ExitCodes.EXIT_FALSE);
            }
        }
    }
}
