/*
 * Reports the operating system caption and version from the WMI Win32_OperatingSystem class. Each
 * value is cached in a static field shared by all instances, so each query runs at most once per
 * process. A null result or any exception stores "Not provided", and that is cached as well, so a
 * failed query is not retried. The Do methods are virtual so the WMI queries can be replaced in
 * subclasses.
 */
using log4net;
using System;
using System.Linq;
using System.Management;

namespace Norrora.RDWeb.OS
{
    public class OsInfoProvider
    {
        static ILog log = LogManager.GetLogger(typeof(OsInfoProvider));

        public static readonly String NOT_PROVIDED = "Not provided";

        /// <summary>
        /// Null means not yet queried; after the first call each field holds either the WMI value
        /// or NOT_PROVIDED.
        /// </summary>
        public static String cachedOsName = null;
        public static String cachedOsVersion = null;

        public String GetOsName()
        {
            try
            {
                if(cachedOsName == null)
                {
                    var value = DoGetOsName();
                    cachedOsName = value != null ? value.ToString() : NOT_PROVIDED;
                }
            }
            catch (Exception e)
            {
                log.Warn("Can not get os info: ", e);
                cachedOsName = NOT_PROVIDED;
            }
            return cachedOsName;
        }

        public virtual Object DoGetOsName()
        {
            // Takes the Caption of the first returned instance, or null when the query returns
            // none.
            return new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get()
                    .Cast<ManagementObject>()
                    .Select(x => x.GetPropertyValue("Caption"))
                    .FirstOrDefault();
        }

        public String GetOsVersion()
        {
            try
            {
                if(cachedOsVersion == null)
                {
                    var value = DoGetOsVersion();
                    cachedOsVersion = value != null ? value.ToString() : NOT_PROVIDED;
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
            // Takes the Version of the first returned instance, or null when the query returns
            // none.
            return new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem").Get()
                   .Cast<ManagementObject>()
                   .Select(x => x.GetPropertyValue("Version"))
                   .FirstOrDefault();
        }
    }
}
