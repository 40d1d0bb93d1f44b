using System;
using System.Linq;
using System.Management;
using log4net;

namespace Norrora.RDWeb.OS
{
    /// <summary>
    /// Looks up the OS caption and version through WMI once per process and caches them in static
    /// fields shared by all instances.
    /// </summary>
    public class OsInfoProvider
    {
        public static readonly string NOT_PROVIDED = "Not provided";



        private static ILog log = LogManager.GetLogger(typeof(OsInfoProvider));
        
        public static string cachedOsName = null;
        public static string cachedOsVersion = null;


      

        public string GetOsName()
        {
            try
            {

                // A failed lookup also caches NOT_PROVIDED, so WMI is never queried again after an
                // error. Concurrent first calls may query twice.
                if(cachedOsName == null)
                {
                    object result = DoGetOsName();
                    cachedOsName = result != null ? result.ToString() : NOT_PROVIDED;
                }
                
            }
            catch (Exception e)
            {
                log.Warn("Can not get os info: ", e);
                cachedOsName = NOT_PROVIDED;
            }

            return cachedOsName;
        }

        /// <summary>
        /// Virtual so that tests can replace the WMI query. Returns null when no
        /// Win32_OperatingSystem instance exists.
        /// </summary>
        public virtual Object DoGetOsName()
        {
            var firstOrDefault = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get()
                .Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
            return firstOrDefault;
        }

        public string GetOsVersion()
        {
            try
            {
                if (cachedOsVersion == null)
                {
                    object result = DoGetOsVersion();
                    cachedOsVersion = result != null ? result.ToString() : NOT_PROVIDED;
                }
            }
            catch (Exception e)
            {
                log.Warn("Can not get os version: ", e);
                cachedOsVersion = NOT_PROVIDED;                
            }

            return cachedOsVersion;
        }

        public virtual Object DoGetOsVersion()
        {
            var firstOrDefault = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem").Get()
                .Cast<ManagementObject>().Select(x => x.GetPropertyValue("Version")).FirstOrDefault();
            return firstOrDefault;
        }
    }
}
