/*
 * Queries the WMI class Win32_ServerFeature to list the installed Windows Server roles and
 * features or to test one by numeric ID. Each call enumerates all instances again, and has returns
 * as soon as one ID equals the argument.
 */
using System;
using log4net;
using System.Management;

namespace InstallTools {
    public class WindowsServerFeatures
    {
        public static UInt32 IIS_FEATURE = 2;
        public static UInt32 RD_WEB_FEATURE = 134;

        private static readonly ILog log = LogManager.GetLogger(typeof(WindowsServerFeatures));

       public void listAllToLog() {
            ManagementClass wmiFeatures = new ManagementClass(new ManagementPath("Win32_ServerFeature"));

            foreach (ManagementObject feature in wmiFeatures.GetInstances()) {
                log.InfoFormat("Instance (name ; id): {0} ; {1}", feature.GetPropertyValue("Name").ToString(), feature.GetPropertyValue("ID"));
            }
        }

        public bool has(UInt32 featureId) {
            ManagementClass wmiFeatures = new ManagementClass(new ManagementPath("Win32_ServerFeature"));

            foreach (ManagementObject feature in wmiFeatures.GetInstances())
            {
                // The ID is parsed from its string form so that it can be compared with the UInt32
                // argument.
                if (UInt32.Parse(feature.GetPropertyValue("ID").ToString()) == featureId)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
