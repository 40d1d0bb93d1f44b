using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using System;
using System.Linq;

namespace Norrora.RDWeb.Logging
{
    public class LogginSystemConfigurator
    {
        public static readonly string PATH_TO_FILE_KEY = "logConfigurationFile";

        /// <summary>
        /// We can expect that a lot of modules might be created during application lifetime
        /// But - we want best performance as possible - so we want to configure logging 
        /// system only during first module initialisation , and then do that only 
        /// if granular initialisation process not yet finished.
        /// </summary>
        private static object initialisationLock = new object();

        /// <summary>
        /// Be default TRUE - become FALSE only after configurator is used
        /// </summary>
        private static bool notYetInitialised = true;

        public String BaseRegistryPath { get; set;}

        /// <summary>
        /// Configuration will be done just once per application lifetime - with respects to thread safetyness. 
        /// </summary>
        public static void ConfigureOnce()
        {
            // The lock together with the flag makes configuration run exactly once even when
            // module static constructors race.
            lock(initialisationLock)
            {
                if (notYetInitialised)
                {
                    new LogginSystemConfigurator()
                    {
                        BaseRegistryPath = RDWebAccessConnectorConstants.BASE_REGISTRY_PATH

                    }.configure();
                    // Set even when configure swallowed an error, so a bad config path is never
                    // retried.
                    notYetInitialised = false;
                }
            }
        }


        /// <summary>
        /// Get log configration file path from the same place as main module settings -  from registry 
        /// </summary>
        /// <returns>configurtion file path</returns>
        public string getLogFileConfigurationPath()
        {
            string logPath = "";
            // OpenSubKey returns null when the key is missing, which leaves the path empty.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(this.BaseRegistryPath))
            {
               
                if (key != null)
                {
                    logPath = key.GetValue(PATH_TO_FILE_KEY, "").ToString();
                    
                }
            }
            return logPath;
        }

        private void configure()
        {
          
            try
            {
                // The config file is watched, so edits take effect with no restart; any failure,
                // including an empty path, is ignored and logging stays unconfigured.
                XmlConfigurator.ConfigureAndWatch(new System.IO.FileInfo(this.getLogFileConfigurationPath()));
            }catch (Exception e)
            {
            }
        }

    }
}
