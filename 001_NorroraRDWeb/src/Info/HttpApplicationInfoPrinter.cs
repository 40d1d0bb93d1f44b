/*
 * Writes diagnostic details to the debug log: paths of the current request, the running ASP.NET
 * applications with their app domains, special folder locations, and all environment variables.
 * Each method stands alone and may be called in any order. Nothing is written unless debug logging
 * is enabled for this class's logger.
 */
using System;
using System.Web;
using System.Web.Hosting;
using log4net;
using System.Diagnostics.CodeAnalysis;

namespace Norrora.RDWeb.Info
{
    [ExcludeFromCodeCoverage]
    class HttpApplicationInfoPrinter
    {
        private static ILog log = LogManager.GetLogger(typeof(HttpApplicationInfoPrinter));

        public void detailedRequestInfoToLog(HttpApplication app)
        {                        
            // The first entry is the current local time, with no label.
            log.Debug(app.Server.HtmlEncode(DateTime.Now.ToString()));
            log.Debug("Execution file path: " + app.Server.HtmlEncode(app.Request.CurrentExecutionFilePath));
            log.Debug("Application path " + app.Server.HtmlEncode(app.Request.ApplicationPath));
            log.Debug("App relative current execution path" + app.Server.HtmlEncode(app.Request.AppRelativeCurrentExecutionFilePath));
            log.Debug("File paht: " + app.Server.HtmlEncode(app.Request.FilePath));
            log.Debug("Path: " + app.Server.HtmlEncode(app.Request.Path));
        }

        public void applicationInfoToLog()
        {
            ApplicationManager appMgr = ApplicationManager.GetApplicationManager();

            // Goes through every application the hosting manager reports as running, logging its
            // ID and paths, then looks up its app domain by that ID to log the domain's name and
            // base directory.
            foreach (ApplicationInfo info in appMgr.GetRunningApplications())
            {
                log.DebugFormat("Application: {0}, path {1}, virtual path: {2}", info.ID, info.PhysicalPath, info.VirtualPath);
                AppDomain appDomain = appMgr.GetAppDomain(info.ID);
                log.DebugFormat("App domain: friendly name: {0}, identity full name: {1}", appDomain.FriendlyName, appDomain.BaseDirectory, appDomain.BaseDirectory);
            }

            log.DebugFormat("app data : {0}, local app data {1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            log.DebugFormat("Data dir: {0}", System.AppDomain.CurrentDomain.GetData("DataDirectory"));
        }

        public void environmentVariablesToLog()
        {
            System.Collections.IDictionary environment = Environment.GetEnvironmentVariables();
            string txt = "Printing env variables";
            foreach (System.Collections.DictionaryEntry de in environment)
            {
                // Entries are concatenated into one string and emitted as a single Debug entry;
                // the header has no line break, so the first key follows the header text directly
                // on the same line.
                txt += String.Format("{0} - {1} \r\n", de.Key, de.Value);
            }
            log.Debug(txt);
        }
    }
}
