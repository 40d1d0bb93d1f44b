/*
 * Command-line verb that recycles a named IIS application pool through
 * Microsoft.Web.Administration and then ends the process with an exit code. The parser fills
 * OperationType and AppPoolName, and run looks the pool up by name. It recycles the pool only when
 * the operation is "recycle", compared case-insensitively. An unrecognised operation does nothing,
 * and a missing pool is only logged; both still exit with EXIT_TRUE. Any exception is logged and
 * exits with EXIT_FALSE.
 */
using System;
using CommandLine;
using log4net;
using Microsoft.Web.Administration;

namespace InstallTools.ActionDescriptions
{
    [Verb("appPool", false, HelpText = "Operations on a application pools")]
    class AppPoolOperations
    {


        [Option('o', "operation", Required = true, HelpText = "supported operations:\n" +
                                                              "recycle - performs recycle\n"
        )]
        public string OperationType { get; set; }

        [Option('n', "name", Required = true)]
        public string AppPoolName { get; set; }

        private readonly ILog log = LogManager.GetLogger(typeof(AppPoolOperations));

        internal void run()
        {
            try
            {
                log.InfoFormat("Performing operation {0} on app pool {1}...", OperationType, AppPoolName);
                var serverManager = new ServerManager();
                // The pool collection's name indexer yields null when no pool has that name, which
                // leads to the logged error.
                var appPool = serverManager.ApplicationPools[AppPoolName];
                if (appPool != null)
                {
                    if (OperationType.ToLower() == "recycle")
                    {
                        log.InfoFormat("Recycling app pool {0}...", AppPoolName);
                        // Recycle returns the pool's resulting ObjectState, which is logged.
                        var state = appPool.Recycle();
                        log.InfoFormat("App pool {0} recycled, its state: {1}...", AppPoolName, state);
                    }
                }
                else
                {
                    log.ErrorFormat("Can not find app pool with name {0}", AppPoolName);
                }

                // Environment.Exit ends the process here, so run never returns to Program.
                Environment.Exit(ExitCodes.EXIT_TRUE);
            }
            catch (Exception e)
            {
                this.log.Error("Operation failed.", e);
                Environment.Exit(ExitCodes.EXIT_FALSE);
            }
        }
    }
}
