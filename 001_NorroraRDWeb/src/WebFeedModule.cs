/*
 * Applies a second factor without a prompt to RD Web Feed login requests. After authentication it
 * checks whether the application path ends in "FeedLogin". If so, it sends the user's name,
 * e-mail, SID, IP and OS details to Norrora through a promptless client. Only the answer "OK" lets
 * the request go on. Any other answer, and any exception, ends the request with 403; unlike
 * WebClientModule, there is no fail-open mode.
 */
namespace Norrora.RDWeb
{
    using log4net;

    using MFA;
    using Microsoft.Win32;
    using OS;
    using Norrora.Sdk.Core;
    using Norrora.Sdk.TwoFactor;
    using Settings;
    using Logging;
    using System;
    using System.Diagnostics;
    using System.Web;
    using System.Web.Hosting;
    using User;

    public class WebFeedModule : IHttpModule
    {
        private static ILog log;

        private INorroraSettingsProvider norroraSettingsProvider;

        private Norrora2FAFactory norroraFactory;

        private OsInfoProvider osInfoProvider;

        private IUserDataProvider userDataProvider;

        /// <summary>
        /// Configures logging once before the first instance, the same way as WebClientModule.
        /// </summary>
        static WebFeedModule()
        {
            LogginSystemConfigurator.ConfigureOnce();
            log = LogManager.GetLogger(typeof(WebFeedModule));
        }

        public WebFeedModule()
        {
            this.InitiliseInstance();
        }

        private void InitiliseInstance()
        {
            this.norroraSettingsProvider = new WindowsRegistryBasedNorroraSettingsProvider
            {
                BaseRegistryPath = RDWebAccessConnectorConstants.BASE_REGISTRY_PATH
            };

            this.userDataProvider = new ActiveDirectoryUserDataProvider
            {
                NorroraSettingsProvider = this.norroraSettingsProvider
            };

            // The promptless client returns a result string from Auth instead of a redirect URL.
            this.norroraFactory = new PromptlessNorroraFactory
            {
                SettingsProvider = this.norroraSettingsProvider
            };


            this.osInfoProvider = new OsInfoProvider();
        }

        public void Dispose()
        {
        }

        public void Init(HttpApplication application)
        { 
            log.DebugFormat("Initialising Norrora RD Web Feed v{1} module on server: {0}", application.Server.MachineName, GetType().Assembly.GetName().Version.ToString());

            // Runs after authentication, so app.Context.User already holds the Windows identity.
            application.PostAuthenticateRequest += new EventHandler(this.handleRDWebFeedLogin);            
        }

        private void handleRDWebFeedLogin(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var context = new HttpContextWrapper(application.Context);

            if (this.isFeedLoginRequest(context))
            {
                this.performNorroraAuth(application);
            }
            else
            {
                log.Debug("This is not a login feed request, so skipping");
            }
        }

        /// <summary>
        /// The exact, case-sensitive string "OK" is the only success.
        /// </summary>
        private void performNorroraAuth(HttpApplication app)
        {
            try
            {
                var identity = app.Context.User.Identity.Name;
                var norrora = this.norroraFactory.create();

                log.Debug("Starting promptless Norrora auth for RD Web Feed, settings: " + this.norroraSettingsProvider.LoadSettings().ToString());

                var userData = this.userDataProvider.get(identity);

                var authParams = new AuthenticationParameters
                {
                    Username = userData.NorroraUsername,
                    UserEmail = userData.Email,
                    AdditionalParams = this.generateParams(app, userData)
                };

                var answer = norrora.Auth(authParams);

                if (answer == "OK")
                {
                    log.InfoFormat("User {0} properly authenticated with Norrora", userData.NorroraUsername);
                } else
                {
                    log.InfoFormat("User {0} failed to authenticate with Norrora", identity);
                    this.blockRequest(app);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error occurred in module: ", ex);
                this.blockRequest(app);
            }
        }

        /// <summary>
        /// Unlike the web client parameters, these carry the caller's IP and "withoutWebView" set
        /// to "true", and no session id.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject generateParams(HttpApplication application, UserData userData)
        {
            var paramsBuilder = new ParamsBuilder();

            var extraParameters = paramsBuilder
                .withConnectorVersion(this.GetType().Assembly.GetName().Version.ToString())
                .withCustomEntry("os", string.Format("{0} - v: {1}", this.osInfoProvider.GetOsName(), this.osInfoProvider.GetOsVersion()))
                .withCustomEntry("withoutWebView", true.ToString().ToLower())
                .withUserIp(application.Request.UserHostAddress)
                .withCustomEntry("SID", userData.SID);

            return extraParameters.build();
        }

        /// <summary>
        /// Ends the request before the feed handler runs.
        /// </summary>
        private void blockRequest(HttpApplication application)
        {
            application.Context.Response.StatusCode = 403;
            application.Context.Response.Write("Second factor not finished properly, so request is blocked");
            application.CompleteRequest();
        }

        private bool isFeedLoginRequest(HttpContextWrapper context)
        {
            // Only the application path is tested, case-insensitively, so every request under an
            // application path ending in FeedLogin is treated as a feed login.
            return context.Request.ApplicationPath.EndsWith("FeedLogin", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
