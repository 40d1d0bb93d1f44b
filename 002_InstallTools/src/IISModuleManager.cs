/*
 * Edits the system.webServer/modules list of a single IIS web application. The constructor opens
 * one ServerManager and stores the application name, and getApplication locates the application by
 * path each time it is called. setModule and removeModule change its modules collection and commit
 * through that same ServerManager. The ServerManager is also exposed so other callers can commit
 * their own edits to the application. The assembly details for a module's type string come from
 * the replaceable ModuleInfoDetector.
 */
using System;
using Microsoft.Web.Administration;
using log4net;
using InstallTools.assemblyInfo;

namespace InstallTools {
    public class IISModuleManager {
        public ServerManager ServerManager { get { return serverManager; } }
        /// <summary>
        /// Defaults to reading real assembly files; any IModuleInfoDetector can be assigned before
        /// setModule is called.
        /// </summary>
        public IModuleInfoDetector ModuleInfoDetector { get; set; } = new ModuleInfoDetector();

        private ServerManager serverManager;
        private string applicationName;

        private static readonly ILog log = LogManager.GetLogger(typeof(IISModuleManager));


        public IISModuleManager(string applicationName) {
            this.serverManager = new ServerManager();
            this.applicationName = applicationName;
        }

        /// <summary>
        /// Sites are scanned in order and the first application with a matching path wins.
        /// </summary>
        public Application getApplication() {
            foreach (Site site in serverManager.Sites) {
                foreach (var application in site.Applications) {
                    // Compared case-insensitively with "/" plus the name, so "RDWeb" matches
                    // "/rdweb", and a nested application "/a/b" needs the name "a/b".
                    if (application.Path.ToLower().Equals(("/" + this.applicationName).ToLower())) {
                        return application;
                    }
                }
            }

            throw new CannotFindApplicationException("Can not find application " + this.applicationName);
        }

        public void removeModule(string moduleName) {
            var app = this.getApplication();

            // Reads the application-level web configuration, so the change applies to that
            // application rather than the whole server.
            var modulesSection = app.GetWebConfiguration().GetSection("system.webServer/modules");

            var modulesCollection = modulesSection.GetCollection();

            ConfigurationElement moduleElement = getModule(moduleName, modulesCollection);

            if (moduleElement != null) {
                log.InfoFormat("Removing module: {0}", moduleName);
                modulesCollection.Remove(moduleElement);
                // Commits only when a module was found; an absent module means no change and no
                // error.
                this.serverManager.CommitChanges();
            }
        }

        /// <summary>
        /// Creates the module entry when missing or updates the existing one, then commits, so
        /// running it twice gives the same result.
        /// </summary>
        public void setModule(string moduleName, string moduleDll, string moduleType) {
 
            var app = this.getApplication();

            var modulesSection = app.GetWebConfiguration().GetSection("system.webServer/modules");

            var modulesCollection = modulesSection.GetCollection();

            ConfigurationElement moduleElement = getOrCreateModuleElement(moduleName, modulesCollection);

            moduleElement["type"] = this.generateTypeInfo(moduleDll, moduleType);
            // An empty preCondition places no condition such as managedHandler on the module.
            moduleElement["preCondition"] = "";

            this.serverManager.CommitChanges();
        }

        /// <summary>
        /// Each getter loads the assembly file again. The parts are joined in
        /// assembly-qualified-name order: type, assembly name, Version, Culture, PublicKeyToken.
        /// </summary>
        private string generateTypeInfo(string moduleDll, string moduleType) {
            string name = ModuleInfoDetector.GetName(moduleDll);
            string version = ModuleInfoDetector.GetVersion(moduleDll);
            string culture = ModuleInfoDetector.GetCulture(moduleDll);
            string token = ModuleInfoDetector.GetPublicKeyToken(moduleDll);

            return moduleType + ", " + name + ", Version=" + version + ", Culture=" + culture + ", PublicKeyToken=" +
                   token;
        }

        private static ConfigurationElement getModule(string moduleName, ConfigurationElementCollection modulesCollection) {
            foreach (var module in modulesCollection) {
                // The name comparison is exact and case-sensitive.
                if (module.GetAttributeValue("name").Equals(moduleName)) {
                    return module;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the existing element with that name, or appends a new "add" element with only
        /// its name set; setModule fills in the remaining attributes.
        /// </summary>
        private static ConfigurationElement getOrCreateModuleElement(string moduleName, ConfigurationElementCollection modulesCollection) {
            foreach (var module in modulesCollection) {
                if (module.GetAttributeValue("name").Equals(moduleName)) {
                    log.InfoFormat("Module {0} already exists, updating it", moduleName);
                    return module;
                }
            }

            log.InfoFormat("Module {0} does not exists, creating it", moduleName);

            var moduleElement = modulesCollection.CreateElement("add");
            moduleElement["name"] = moduleName;
            modulesCollection.Add(moduleElement);
            
            return moduleElement;
        }
    }
}
