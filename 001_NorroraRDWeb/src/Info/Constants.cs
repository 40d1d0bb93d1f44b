/*
 * Holds a base registry key path constant and exposes the version of the assembly containing this
 * class, read anew on each access.
 */
using System;
using System.Web;
using log4net;
using System.Reflection;


namespace Norrora.RDWeb.Info
{
    public class Constants
    {
        public static readonly string BASE_REGISTRY_PATH = "SOFTWARE\\Norrora\\RDWeb";

       
        public static string CurrentVersion {
            get {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }
    }
}
