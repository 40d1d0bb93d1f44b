/*
 * Entry point. CommandLineParser picks one verb class from the first argument, fills in its
 * options, and the matching WithParsed handler runs it. Seven of the nine handlers end the process
 * themselves through Environment.Exit; the two http-module verbs are carried out here through
 * IISModuleManager. Parse failures exit with 2, and exceptions escaping a handler exit with 1.
 */
using System;
using CommandLine;
using log4net;
using InstallTools;
using InstallTools.ActionDescriptions;
using InstallTools.Actions.Descriptions;

/**
 * http://commandline.codeplex.com/
 */

namespace InstallTools
{
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Program));

        static void Main(string[] args)
        {
            try
            {
                // The verb name in each class's Verb attribute selects the type, and only the
                // WithParsed callback for that type runs.
                Parser.Default.ParseArguments<AddHttpModule, RemoveHttpModule, ListServerFeatures, CheckForIIS, CheckForRDWeb, 
                CheckForAppInIIS, AppPoolOperations, VirtualDirectoryOperations, SecretSessionKeyOperations>(args)
                .WithParsed<AddHttpModule>(options => AddHttpModule(options))
                .WithParsed<RemoveHttpModule>(removeOptions => RemoveHttpModule(removeOptions))
                .WithParsed<CheckForIIS>(checkForIISOptions => checkForIISOptions.run()) 
                .WithParsed<ListServerFeatures>(listSFOptions => listSFOptions.run())
                .WithParsed<CheckForRDWeb>(rdWebOpt => rdWebOpt.run())
                .WithParsed<CheckForAppInIIS>(opt => opt.run())
                .WithParsed<AppPoolOperations>(opt => opt.run())
                .WithParsed<VirtualDirectoryOperations>(opt => opt.run())
                .WithParsed<SecretSessionKeyOperations>(opt => opt.run())
                .WithNotParsed(errors => { Environment.Exit(ExitCodes.EXIT_COMMAND_LINE_PARSING_ERROR); } );
            }
            catch (Exception e)
            {
                // Catches exceptions that handlers let escape, such as WMI failures in CheckForIIS
                // or CheckForRDWeb.
                log.Error("Error occurred while running install tools", e);
                Environment.Exit(ExitCodes.EXIT_ERROR);
            }
        }

        /// <summary>
        /// Any failure, including a missing application or an unloadable module assembly, exits
        /// with EXIT_ERROR (1), unlike CheckForAppInIIS, which maps a missing application to 3.
        /// </summary>
        private static void AddHttpModule(AddHttpModule options) {
            try {
                log.Info("Starting adding a Norrora http module");
                IISModuleManager moduleManager = new IISModuleManager(options.WebApplicationName);
                moduleManager.setModule(options.ModuleName, options.ModuleDll, options.ModuleType);
                log.Info("Norrora http module added properly");
                Environment.Exit(ExitCodes.EXIT_OK);
            }
            catch (System.Exception e)
            {
                log.Error("Error occurred while adding Norrora http module", e);
                Environment.Exit(ExitCodes.EXIT_ERROR);
            }
        }

        /// <summary>
        /// A module that is not present still counts as success, because removeModule does nothing
        /// in that case, and the process exits with 0.
        /// </summary>
        private static void RemoveHttpModule(RemoveHttpModule removeOptions)
        {
            try {
                log.Info("Starting removal of a Norrora http module");
                IISModuleManager moduleManager = new IISModuleManager(removeOptions.WebApplicationName);
                moduleManager.removeModule(removeOptions.ModuleName);
                log.Info("Norrora http module removed properly");
                Environment.Exit(ExitCodes.EXIT_OK);
            }
            catch (System.Exception e)
            {
                log.Error("Error occurred while removing Norrora http module", e);
                Environment.Exit(ExitCodes.EXIT_ERROR);
            }
        }
    }
}
