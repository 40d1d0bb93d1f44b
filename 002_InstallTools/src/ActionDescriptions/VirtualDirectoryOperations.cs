/*
 * Command-line verb that adds or removes a virtual directory under an IIS web application. run
 * resolves the application through IISModuleManager, which searches every site by path. It then
 * looks up any existing directory with the given alias and dispatches on the lower-cased
 * operation. Changes are committed through the ServerManager that owns the application. Success
 * exits EXIT_TRUE. An unknown operation, a missing application or any other exception is logged
 * and exits EXIT_FALSE.
 */
using System;
using System.IO;
using CommandLine;
using log4net;
using Microsoft.Web.Administration;

namespace InstallTools.ActionDescriptions {
    [Verb("vDir", false, HelpText = "Virtual directory operations")]
    class VirtualDirectoryOperations
    {

        [Option('o', "operation", Required = true, HelpText = "supported operations:\n" +
                                                              "add - adds new virtual directory definition\n" +
                                                              "remove - removes virtual directory definition"
        )]
        public string OperationType { get; set; }

        [Option('n', "name", Required = true , HelpText = "alias of the virtual directory")]
        public string VirtualDirectoryName { get; set; }

        [Option('a', "appName", Required = true, HelpText = "name of the web application for which virtual directory will be created")]
        public string AppName { get; set; }

        [Option('p', "physicalPath", Required = true, HelpText = "path to the directory")]
        public string PhysicalPath { get; set; }

        private readonly ILog log = LogManager.GetLogger(typeof(VirtualDirectoryOperations));

        internal void run()
        {
            try
            {
                log.InfoFormat("Performing operation {0} on virtual directory {1}...", OperationType, VirtualDirectoryName);
                // The manager holds the ServerManager whose loaded configuration the application
                // object belongs to, and the commit below must go through that same instance.
                IISModuleManager moduleManager = new IISModuleManager(AppName);
                
                // Throws CannotFindApplicationException when no site has this application path;
                // the catch below turns that into EXIT_FALSE.
                var app = moduleManager.getApplication();
                // Null when the alias is not defined yet; removeVDirectory treats null as nothing
                // to remove.
                var vDir = app.VirtualDirectories[VirtualDirectoryName];
                switch (OperationType.ToLower())
                {
                    case "remove":
                        removeVDirectory(app, vDir);
                        break;
                    case "add":
                        addVirtualDirectory(app);
                        break;
                    default:
                        // Thrown before any commit, so an unknown operation leaves the IIS
                        // configuration unchanged.
                        throw new Exception("invalid operation type: " + OperationType);
                }

                // Edits made through app are only saved by committing the ServerManager that
                // loaded it; a fresh ServerManager would not see them.
                moduleManager.ServerManager.CommitChanges();

                Environment.Exit(ExitCodes.EXIT_TRUE);
            }
            catch (Exception e)
            {
                this.log.Error("Operation failed.", e);
                Environment.Exit(ExitCodes.EXIT_FALSE);
            }
        }

        /// <summary>
        /// Removes the directory when present; a missing one is only logged, so removing twice is
        /// not an error.
        /// </summary>
        private void removeVDirectory(Application application, VirtualDirectory virtualDirectory)
        {
            if (virtualDirectory != null)
            {
                application.VirtualDirectories.Remove(virtualDirectory);
                log.InfoFormat("Virtual directory {0} removed", VirtualDirectoryName);
            }
            else
            {
                log.InfoFormat("Virtual directory {0} does not exists", VirtualDirectoryName);
            }
        }

        /// <summary>
        /// Acts as add-or-update: an existing alias gets its physical path replaced, otherwise a
        /// new entry is created.
        /// </summary>
        private void addVirtualDirectory(Application application)
        {
            var vDirExists = application.VirtualDirectories[VirtualDirectoryName] != null;

            // A missing folder only triggers a warning; the directory is registered anyway.
            if (!Directory.Exists(PhysicalPath))
            {
                log.WarnFormat("Directory : {0} does not exists", PhysicalPath);
            }

            // Updating in place means a repeated add run changes the path instead of creating a
            // second entry with the same alias.
            if (vDirExists)
            {
                log.Info("Virtual directory already exists, updating physical path");
                application.VirtualDirectories[VirtualDirectoryName].PhysicalPath = PhysicalPath;
            }
            else
            {
                log.Info("Adding new virtual directory");
                application.VirtualDirectories.Add(VirtualDirectoryName, PhysicalPath);
            }
        }
    }
}
