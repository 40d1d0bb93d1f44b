using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Norrora.Sdk.Core.Exception;
using Norrora.Sdk.TwoFactor;
using Norrora.RDWeb.MFA;
using Norrora.RDWeb.Settings;
using Norrora.RDWeb.OS;
using log4net;
using Norrora.RDWeb.HttpContext;
using Norrora.RDWeb.Logging;
using System.Security.Principal;
using Norrora.RDWeb.User;
using Norrora.Sdk.Core;
using Norrora.Sdk.Core.Exception.APIException;
using System.Net;
using Norrora.IIS.MFA;

namespace Norrora.RDWeb
{
    /// <summary>
    /// Main Norrora RD Web Access module implementation - collects all the necessary components and decides when
    /// user authentication with Norrora is required, triggers authentication, handles Norrora auth response
    /// and redirects user to RD Web Console after successfull Norrora authentication.
    /// </summary>
    public class WebAccessModule : IHttpModule
    {
          public int Id { get; private set; }
        private static ILog log = null;

        /// <summary>
        /// Shared counter across all module instances; the lock below keeps ids unique when IIS
        /// creates modules on several threads.
        /// </summary>
        private static int objectId = 1;
        private static object initialisationLock = new object();

        /// <summary>
        /// Is used to decide, if current request should be handled with Norrora
        /// - connects all the necessary checkers to know if user finished 1st factor, and so on.
        /// </summary>
        protected NorroraAuthenticationRequiredChecker norroraAuthenticationRequiredChecker;

        /// <summary>
        /// Protected to allow injecting mock for testing purposes
        /// </summary>
        protected MFA.Norrora2FAFactory norroraFactory;

        /// <summary>
        /// Protected to allow injecting mock for testing purposes
        /// </summary>
        protected Settings.INorroraSettingsProvider norroraSettingsProvider;

        /// <summary>
        /// Protected to allow injecting mock for testing purposes
        /// </summary>
        protected NorroraRedirector norroraRedirector;

        /// <summary>
        /// Protected to allow injecting mock for testing purposes
        /// </summary>
        protected LogoutUrl logoutUrl;

        /// <summary>
        /// Protected to allow injecting mock for testing purposes
        /// </summary>
        protected MFA.INorroraStateFactory norroraStateFactory;

        /// <summary>
        /// Protected to allow injecting mock for testing purposes
        /// </summary>
        protected User.IUserDataProvider userDataProvider;

        /// <summary>
        /// Injected user data provider normalisation strategy implementation
        /// </summary>
        private User.IUserNameNormalisationStrategy userNameNormalisationStrategy;

        /// <summary>
        /// Provides operating system name and version
        /// </summary>
        private OsInfoProvider osInfoProvider;

        /// <summary>
        /// Protected to allow injecting mock for testing purposes
        /// </summary>
        protected MFA.INorroraCallbackUrlCreator callbackCreator;

        /// <summary>
        /// System wide initialised Log4Net logger
        /// </summary>
        static WebAccessModule()
        {     
            // Runs once per AppDomain before any logger is obtained, so log4net is configured
            // before the first log call.
            Logging.LogginSystemConfigurator.ConfigureOnce();
            log = LogManager.GetLogger(typeof(WebAccessModule));
        }

        /// <summary>
        /// Default constructor, must be paramterles - initialized by IIS instrumentalisation
        /// </summary>
        public WebAccessModule()
        {

            // The post-increment is not atomic on its own, hence the lock.
            lock (initialisationLock)
            {
                this.Id = objectId++;
            }
            log.DebugFormat("Initialising Norrora RD Web Access module v{0}",GetType().Assembly.GetName().Version.ToString());
            // Virtual call from the constructor, so overrides run before any derived constructor
            // body.
            InitialiseInstance();
                      
        }

        /// <summary>
        /// Initialise instance fields.
        /// Spacially usefull to provide default configuration, when using module on Web Gatewaty
        /// </summary>
        protected virtual void InitialiseInstance()
        {

            // The same settings provider instance is shared by the state factory, the 2FA factory
            // and the user data provider below.
            this.norroraSettingsProvider = new WindowsRegistryBasedNorroraSettingsProvider()
            {
                BaseRegistryPath = RDWebAccessConnectorConstants.BASE_REGISTRY_PATH
            };
            this.norroraStateFactory = new CookieBasedNorroraStateFactory()
            {
                CookieName = "norrora",
                SettingsProvider = norroraSettingsProvider

            };
            // Each checker in this list covers a separate condition for the request; all of them
            // together decide whether the second factor is needed.
            var norroraCheckers = new List<IHttpContextRequiresNorroraChecker>(new IHttpContextRequiresNorroraChecker[]{
                new ContextHasFirstFactorFinishedChecker(),
                new RequestedResourceIsApropriateForNorroraChecker(),
                new IgnoreRDWebFeedRequestsChecker(),
                new RequestDoesNotComeFromRDWebClient(),
                new ContextWasNotAuthenticatedWithNorroraChecker(){
                    NorroraStateFactory = norroraStateFactory
                }
              });
            this.norroraAuthenticationRequiredChecker = new NorroraAuthenticationRequiredChecker()
            {
                AuthenticationRequiredCheckers = norroraCheckers
            };
            this.norroraFactory = new RDWebNorrora2FAFactory()
            {
                NorroraSettingsProvider = this.norroraSettingsProvider
            };

            // This field is never read by the module itself; ActiveDirectoryUserDataProvider
            // creates its own strategy.
            this.userNameNormalisationStrategy = new DomainNameBasedNormalisationStrategy();
            this.norroraRedirector = new NorroraRedirector();
            this.userDataProvider = new ActiveDirectoryUserDataProvider()
            {
                NorroraSettingsProvider = norroraSettingsProvider
            };
            this.logoutUrl = new LogoutUrl();
            this.osInfoProvider = new OsInfoProvider();
            this.callbackCreator = new NorroraCallbackUrl();
        }

        /// <summary>
        /// Module disposing - only logs the event
        /// </summary>
        public void Dispose()
        {
            log.DebugFormat("Disposing module Norrora RD Web Access with id {0}",this.Id);
        }

        /// <summary>
        /// Module initialisation - connect with PreRequestHandlerExecute event
        /// </summary>
        /// <param name="context"></param>
        public void Init(HttpApplication context)
        {
            log.DebugFormat("Initialising Norrora RD Web Access v{1} connector module on server: {0} (module id: {2})", context.Server.MachineName, this.GetType().Assembly.GetName().Version.ToString(), this.Id);
            // Handlers run in subscription order, so authentication handling runs before the
            // logout check on every request.
            context.PreRequestHandlerExecute += this.handleNorroraAuthentication;
            context.PreRequestHandlerExecute += this.checkForRdWebAccessLogout;
        }

        /// <summary>
        /// If request to logout is detected - sign out also from Norrora
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkForRdWebAccessLogout(object sender, EventArgs e)
        {
            this.setupLoggingContext();

            HttpApplication application= (HttpApplication)sender;
            Uri url = application.Request.Url;
            logoutFromNorroraIfNeccessary(url, new HttpContextWrapper(application.Context));
        }

        /// <summary>
        /// If request to logout is detected (address in url) - sign out from Norrora as well - by peforming expire state action
        /// </summary>
        /// <param name="url">checked url</param>
        /// <param name="context">HTTP context (to access session)</param>
        public void logoutFromNorroraIfNeccessary(Uri url,HttpContextBase context)
        {
            // A new LogoutUrl is created here, so the injected logoutUrl field is not used for
            // detection.
            LogoutUrl logoutUrl = new LogoutUrl();
            if (logoutUrl.isLogoutUrl(url))
            {
                log.Debug("Logout from RD Web Access occured, logging out also from Norrora");
                this.norroraStateFactory.create(context).logOutFromNorrora();
            }
        }

        /// <summary>
        /// Module func - create app wrapper and pass it to do actual handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void handleNorroraAuthentication(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            HttpRequestWrapper currentRequest = new HttpRequestWrapper(application.Context.Request);
            HttpContextWrapper context = new HttpContextWrapper(application.Context);
            doHandleRequestWithNorrora(application, currentRequest, context);

        }

        /// <summary>
        /// Do with abstracted from real application and request
        /// </summary>
        /// <param name="app">IIS request application</param>
        /// <param name="currentRequest">current HTTP request</param>
        /// <param name="context">current HTTP context</param>
        public virtual void doHandleRequestWithNorrora(HttpApplication app, HttpRequestBase currentRequest, HttpContextBase context)
        {
            try
            {
                // These settings are process-wide and are applied again on every request before
                // any call to the 2FA service; only TLS 1.2 is allowed.
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                setupLoggingContext();

                //omit some requests - like RDWeb feed
                log.DebugFormat("Norrora authentication handler for request: {0} user agent: {1}",System.Web.HttpContext.Current?.Request?.RawUrl, System.Web.HttpContext.Current?.Request?.UserAgent);
                // Requests that fail any checker pass through untouched and no 2FA client is
                // created.
                if (this.norroraAuthenticationRequiredChecker.needsNorroraAuthentication(context))
                {
                    Norrora.Sdk.TwoFactor.INorrora norrora = this.norroraFactory.create();
                    INorroraRDWebCallback norroraCallback = createNorroraCallback(currentRequest, norrora, context);
                    // A callback request is processed in place; any other request is sent to the
                    // prompt.
                    if (norroraCallback.isNorroraCallbackRequest())
                    {
                        log.DebugFormat("Detecting browser: {0}, {1}", System.Web.HttpContext.Current?.Request?.Browser.Type.ToUpper(), System.Web.HttpContext.Current?.Request?.Browser.MajorVersion);
                        norroraCallback.Call();
                        EdgeIEMode.HandleIEModeOnEdge(app, currentRequest, log);
                    }
                    else
                    {
                        redirectToNorroraPrompt(norrora,app);
                    }                   
                }
            }
            catch (UserBypassedException e)
            {
                // The user is marked as bypassed with no error page.
                bypassUser(context);
            }
            catch (NorroraException e) when (e is ConnectionException || e is NorroraException.ConfigurationException || ExceptionUtils.isInvalidSystemTokenException(e) || ExceptionUtils.isInvalidSecretKeyException(e) || e is InvalidCoreResponseHttpStatus)
            {
                handleFailModeDependentNorroraException(e, app, context);
            }
            catch (System.Exception e)
            {
                // Unexpected errors always block, whatever the fail-mode setting is.
                redirectToErrorPage(app, e);
            }
        }

        /// <summary>
        /// Create callback object - protected to allow create mock in testing
        /// </summary>
        /// <param name="currentRequest"></param>
        /// <param name="norrora"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public virtual INorroraRDWebCallback createNorroraCallback(HttpRequestBase currentRequest, Norrora.Sdk.TwoFactor.INorrora norrora, HttpContextBase context)
        {
            return new NorroraRDWebCallback(norrora, currentRequest, this.norroraStateFactory.create(context));
        }

        /// <summary>
        /// In case of interenal exception - redirect user to error page and generate error id for admin to make easy to
        /// track log information.
        /// Protected to allow mocking in tests
        /// </summary>
        /// <param name="app"></param>
        /// <param name="re"></param>
        public virtual void redirectToErrorPage(HttpApplication app, System.Exception re)
        {
            // The GUID is written to the log and shown to the user so both can be matched.
            var errorId = Guid.NewGuid().ToString();
            log.Error("Error:" + errorId + ": Blocking access to the RDWeb since the following error occurred: ",re);

            norroraRedirector.redirectToErrorPage(app, errorId);         
        }

        /// <summary>
        /// Handle error while calling Norrora - this one is quite specific - check config for failed mode and bypass if expected - otherwise redirect to error page.
        /// Protected to allow mocking in tests
        /// </summary>
        /// <param name="app">web app for bypassing or redirecting</param>
        /// <param name="re">exception to handle</param>
        /// <param name="context">Web context for bypassing by marking context</param>
        public virtual void handleFailModeDependentNorroraException(NorroraException re, HttpApplication app, HttpContextBase context)
        {
            
            if(ExceptionUtils.isInvalidSecretKeyException(re))
            {
                log.Error("Please check your secret key value");            
            }
            
            if(ExceptionUtils.isInvalidSystemTokenException(re))
            {
                log.Error("Please check system token value");            
            }
            
            // Settings are reloaded on each failure, so a fail-mode change takes effect with no
            // restart.
            if (this.norroraSettingsProvider.LoadSettings().BlockWhenAuthenticationFails)
            {
                redirectToErrorPage(app, re);             
            }
            else
            {
                // log.Info with a format-less message and an exception argument does not print the
                // exception detail.
                log.Info("Bypassing Norrora authentication since the following error occurred: ", re);
                bypassUser(context);
            }
        }

        /// <summary>
        /// Mark current user as bypassed
        /// protected to allow testing
        /// </summary>
        public virtual void bypassUser(HttpContextBase context)
        {
            this.norroraStateFactory.create(context).setBypassedByNorrora();             
        }



        /// <summary>
        /// Redirect the user HTTP context from application to Norrora Authentication prompt.
        /// </summary>
        public virtual void redirectToNorroraPrompt(Norrora.Sdk.TwoFactor.INorrora norrora,HttpApplication application)
        {
            string userName = application.Context.User.Identity.Name;
            HttpRequestWrapper currentRequest = new HttpRequestWrapper(application.Request);
            HttpContextWrapper context = new HttpContextWrapper(application.Context);
            HttpResponseWrapper response = new HttpResponseWrapper(application.Context.Response);

            log.Debug("Starting Norrora auth, Norrora settings: " + this.norroraSettingsProvider.LoadSettings().ToString());
            string redirectUrl = getRedirectUrl(norrora, userName, currentRequest, context);
            log.DebugFormat("Redirecting to: {0}",redirectUrl);
   
            // endResponse false together with CompleteRequest skips the handler without throwing
            // ThreadAbortException.
            response.Redirect(redirectUrl, false);
            application.CompleteRequest();
        }

        /// <summary>
        /// Return URL created by the 2FA SDK and send as parameters: username, email, callback URL and addtional parameters.
        /// </summary>
        /// <param name="norrora"></param>
        /// <param name="identityName"></param>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public virtual string getRedirectUrl(Norrora.Sdk.TwoFactor.INorrora norrora,string identityName, HttpRequestBase request,HttpContextBase context)
        {
            UserData userData = userDataProvider.get(identityName);
            Newtonsoft.Json.Linq.JObject additionalParams = createAdditionalParameters(request,userData);
            AuthenticationParameters param = new AuthenticationParameters()
            {
                Username = userData.NorroraUsername,
                UserEmail = userData.Email,
                CallbackUrl = callbackCreator.create(context),
                AdditionalParams = additionalParams
            };

            string url = norrora.Auth(param);
            // An empty URL is turned into a NorroraException that no fail-mode filter matches, so
            // it ends on the error page.
            if (string.IsNullOrEmpty(url))
            {
                log.Error("Cannot redirect to Norrora prompt, since redirection URL is empty, please check whether you set application type to RD Web Access in Norrora Admin Console");
                throw new NorroraException("Invalid redirect url");
            }

            return url;
        }

        /// <summary>
        /// Create additional parameters for origin client information
        /// </summary>
        /// <returns>JObject of additional parameters</returns>
        private Newtonsoft.Json.Linq.JObject createAdditionalParameters(HttpRequestBase request, UserData userData )
        {
            ParamsBuilder paramsBuilder = new ParamsBuilder();

            paramsBuilder
                .withLogoutUrl(this.logoutUrl.Get(request))
                .withConnectorVersion(this.GetType().Assembly.GetName().Version.ToString())
                .withCustomEntry("os", string.Format("{0} - v: {1}", this.osInfoProvider.GetOsName(), this.osInfoProvider.GetOsVersion()))
                .withCustomEntry("SID", userData.SID);

            return paramsBuilder.build();
        }


        /// <summary>
        /// Set user and thread name in log message context.
        /// </summary>
        /// <returns></returns>
        protected virtual void setupLoggingContext()
        {
            string uname = "Anonymous";
            if(System.Web.HttpContext.Current.User!= null && System.Web.HttpContext.Current.User.Identity != null)
            {
                uname = System.Web.HttpContext.Current.User.Identity.Name;
            }

            if (System.Web.HttpContext.Current.Session != null)
            {
                // Reads User.Identity without the null check above, so a session with no user
                // throws here.
                uname = uname + "(" + this.Id.ToString() + ": " + System.Web.HttpContext.Current.Session.SessionID + "|" + System.Web.HttpContext.Current.User.Identity.AuthenticationType + ")";
            }
            // Stored per thread for log4net layouts; every log line after this on the thread
            // carries this user value.
            log4net.ThreadContext.Properties["user"] = uname;
            
        }
    }
}
