/*
 * Options for the addHttpModule verb, which Program passes to IISModuleManager.setModule.
 * ModuleDll names the assembly without its ".dll" suffix, and ModuleType becomes the first part of
 * the module's type string.
 */
using CommandLine;

namespace InstallTools.Actions.Descriptions {
    [Verb("addHttpModule", false, HelpText = "Adds http module to the web application")]
    class AddHttpModule {
        [Option('w', "webApplicationName", Required = true)]
        public string WebApplicationName { get; set; }

        [Option('n', "moduleName", Required = true)]
        public string ModuleName { get; set; }

        [Option('d', "moduleDll", Required = true)]
        public string ModuleDll { get; set; }

        [Option('t', "moduleClassName", Required = true)]
        public string ModuleType { get; set; }
    }
}
