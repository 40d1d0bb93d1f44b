/*
 * Options for the removeHttpModule verb. Program hands them to IISModuleManager.removeModule,
 * which matches ModuleName exactly and leaves the configuration untouched when nothing matches.
 */
using System.Runtime.CompilerServices;
using CommandLine;

namespace InstallTools.Actions.Descriptions {
    [Verb("removeHttpModule", false, HelpText = "Removes http module from the web application")]
    class RemoveHttpModule {
        [Option('w', "webApplicationName", Required = true)]
        public string WebApplicationName { get; set; }

        [Option('n', "moduleName", Required = true)]
        public string ModuleName { get; set; }
    }
}
