/*
 * Runs the second factor for the RD Web Client as an IIS HTTP module. At BeginRequest it attaches
 * JSInjectFilter to web client pages. At PreRequestHandlerExecute it checks, through a chain of
 * checkers, whether the request needs Norrora. If it does, it gets a redirect URL from Norrora,
 * stores it with status InProgress in an AuthSession, and holds the request until
 * NorroraAuthFinishedWaiter returns. An Authenticated status sets the signed cookie; any other
 * status answers 403. The same event also handles RD Web logout, the Norrora callback page, and
 * two JSON/session endpoints. All parts share one registry-based settings provider.
 */
namespace Norrora.RDWeb
{
    using HttpContext;
    using Norrora.IIS.MFA;
    using log4net;
    using MFA;

    using Microsoft.Win32;
    using OS;
    using Norrora.Sdk.Core;
    using Norrora.Sdk.Core.Exception;
    using static Norrora.Sdk.Core.Exception.NorroraException;
    using Norrora.Sdk.TwoFactor;
    using RDWeb.auth.session;
    using Settings;
    using Logging;
    using User;
    using WebClient;
    using System;
    using System.Collections.Generic;
    using System.Web;
    using Norrora.Sdk.Core.Exception.APIException;

    public class WebClientModule : IHttpModule
    {
        private static ILog log;

        /// <summary>
        /// Built in InitialiseInstance from five checkers, including one that tests the cookie
        /// state through norroraStateFactory.
        /// </summary>
        private NorroraAuthenticationRequiredChecker norroraAuthenticationRequiredChecker;

        private OsInfoProvider osInfoProvider;

        /// <summary>
        /// Shared by the authentication, logout and bypass paths. Each create call returns a state
        /// bound to that one request's context.
        /// </summary>
        private INorroraStateFactory norroraStateFactory;

        private INorroraSettingsProvider norroraSettingsProvider;

        private Norrora2FAFactory norroraFactory;

        private IUserDataProvider userDataProvider;

        private INorroraCallbackUrlCreator callbackUrlCreator;

        /// <summary>
        /// Appears only in log messages.
        /// </summary>
        public int Id
        {
            get; private set;
        }

        /// <summary>
        /// Runs once before the first instance is built, so logging is configured before the
        /// instance constructor logs.
        /// </summary>
        static WebClientModule()
        {
            LogginSystemConfigurator.ConfigureOnce();            
            log = LogManager.GetLogger(typeof(WebClientModule));
        }

        public WebClientModule()
        {
            log.DebugFormat("Initialising Norrora RD Web Client module v{0}", GetType().Assembly.GetName().Version.ToString());
            this.InitialiseInstance();
        }

        /// <summary>
        /// Every collaborator gets the same settings provider, so they all read settings from
        /// BASE_REGISTRY_PATH.
        /// </summary>
        private void InitialiseInstance()
        {
            this.norroraSettingsProvider = new WindowsRegistryBasedNorroraSettingsProvider
            {
                BaseRegistryPath = RDWebAccessConnectorConstants.BASE_REGISTRY_PATH
            };

            this.norroraStateFactory = new CookieBasedNorroraStateFactory()
            {
                SettingsProvider = this.norroraSettingsProvider,
                CookieName = "norrora"
            };

            var contextsCheckers = new List<IHttpContextRequiresNorroraChecker>(new IHttpContextRequiresNorroraChecker[] {
                     new ContextHasFirstFactorFinishedChecker(),
                     new RequestedResourceIsApropriateForNorroraChecker(),
                     new IgnoreRDWebFeedRequestsChecker(),
                     new RequestComesFromRDWebClient(),
                     new ContextWasNotAuthenticatedWithNorroraChecker()
                     {
                          NorroraStateFactory = this.norroraStateFactory
                     }
            });

            this.norroraAuthenticationRequiredChecker = new NorroraAuthenticationRequiredChecker()
            {             
                AuthenticationRequiredCheckers = contextsCheckers              
            };
            
            this.norroraFactory = new RDWebNorrora2FAFactory()
            {
                NorroraSettingsProvider = this.norroraSettingsProvider
            };

            this.userDataProvider = new ActiveDirectoryUserDataProvider {
                NorroraSettingsProvider = this.norroraSettingsProvider
            };

            this.osInfoProvider = new OsInfoProvider();
            this.callbackUrlCreator = new WebClientCallbackUrlCreator();
        }

        /// <summary>
        /// Settings are loaded on each call. With MaxWaitTimeForNorroraAuthenticationMs at 60000,
        /// the waiter gets 10000 and 50000. A maximum below 10000 gives a negative second value.
        /// </summary>
        private NorroraAuthFinishedWaiter createWaiterObject()
        {
            var loadedSettings = this.norroraSettingsProvider.LoadSettings();

            // 10 s is default timeout for a single request, so we register a waiter with a smaller time,
            // so request inside waiter will complete properly
            var defaultTimeoutWaiter = 10000;
            var timeout = loadedSettings.MaxWaitTimeForNorroraAuthenticationMs - defaultTimeoutWaiter;

            log.DebugFormat("Setting wait time to {0}", timeout);
            return new NorroraAuthFinishedWaiter(defaultTimeoutWaiter, timeout);
        }

        void IHttpModule.Dispose()
        {
        }

        /// <summary>
        /// Handlers on one event run in the order they are added: authentication, logout, callback,
        /// then the service endpoints. The filter hook is on BeginRequest, so it is in place before
        /// any output is written.
        /// </summary>
        void IHttpModule.Init(HttpApplication app)
        {
            log.DebugFormat("Initialising Norrora RD Web Client v{1} connector module on server: {0} (module id: {2})",
                app.Server.MachineName, GetType().Assembly.GetName().Version.ToString(), this.Id);

            // Listening to pre request executions, in order to block them
            app.PreRequestHandlerExecute += new EventHandler(this.handleNorroraAuthentication);

            // Handling logout event for rd web client
            app.PreRequestHandlerExecute += new EventHandler(this.handleAppLogout);

            app.PreRequestHandlerExecute += new EventHandler(this.handleCallback);

            // Listening to begin requests executions, in order to inject
            app.BeginRequest += new EventHandler(InjectJSForWebClient);

            // Listen to service requests
            app.PreRequestHandlerExecute += new EventHandler(norroraService);
        }

        /// <summary>
        /// Has no catch of its own. Only the Norrora cookie is expired here; the RD Web logoff page
        /// itself still runs.
        /// </summary>
        private void handleAppLogout(object sender, EventArgs e)
        {
            setupLoggingContext();

            var app = (HttpApplication)sender;
            var context = new HttpContextWrapper(app.Context);

            Uri requestUri = context.Request.Url;

            var logOutUrl = new LogoutUrl();
            if (logOutUrl.isLogoutUrl(requestUri))
            {
                log.Debug("Logout from RD Web Client occured, logging out also from Norrora");
                this.norroraStateFactory.create(context).logOutFromNorrora();
            }
        }

        /// <summary>
        /// Errors are only logged, so a failing callback does not stop the request from reaching
        /// its handler.
        /// </summary>
        private void handleCallback(object sender, EventArgs e)
        {
            try
            {
                var application = (HttpApplication)sender;
                var context = new HttpContextWrapper(application.Context);
                var request = context.Request;

                if (this.isNorroraRDWebClientCallback(context.Request))
                {
                    // if it's a Norrora CB, crete the CB handler and process the request     
                    var callbackHandler = new RDWebClientCallbackHandler(
                        this.norroraFactory.create(),
                        context,
                        this.norroraSettingsProvider
                    );
                    // The handler gets a fresh Norrora client, the current context and the shared
                    // settings provider.
                    callbackHandler.Call();
                }
            }
            catch (Exception ex)
            {                
                log.Error("Error occurred, while processing request", ex);
            }
        }

        private bool isNorroraRDWebClientCallback(HttpRequestBase currentRequest)
        {            
            // Matches anywhere in the lowercased full URL, query string included.
            return currentRequest.Url.ToString().ToLower().Contains("norrora/callback.aspx");
        }

        /// <summary>
        /// Serves two endpoints and ends the request only when one of them matches. Any other
        /// request is left untouched. A failure in either endpoint answers 500, including a throw
        /// from getSessionIdOrThrow in the log line.
        /// </summary>
        private void norroraService(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;

            var requestWrapper = new HttpRequestWrapper(application.Context.Request);
            var responseWrapper = new HttpResponseWrapper(application.Context.Response);
            var context = new HttpContextWrapper(application.Context);

            try
            {
                if (isNorroraStateRequest(requestWrapper))
                {
                    var rSession = AuthSession.getForRequest(context, this.norroraSettingsProvider);
                    log.DebugFormat("Norrora service request: {0}, rSession: {1}", requestWrapper.Url, rSession.getSessionIdOrThrow());

                    // Sends the session data stored by createRubonAuthSession, which holds the
                    // status and the Norrora redirect URL.
                    var jsonData = Newtonsoft.Json.JsonConvert.SerializeObject(rSession.getSessionData());
                    responseWrapper.Write(jsonData);
                    responseWrapper.ContentType = "application/json";

                    // Skips the page handler, so the JSON is the whole response.
                    application.CompleteRequest();
                } else if (isNorroraClearSessionRequest(requestWrapper)) {

                    var rSession = AuthSession.getForRequest(context, this.norroraSettingsProvider);
                    log.DebugFormat("Norrora service request: {0}, rSession: {1}", requestWrapper.Url, rSession.getSessionIdOrThrow());

                    log.DebugFormat("Removing session", requestWrapper.Url, rSession.getSessionIdOrThrow());
                    // Removes the stored session for this request.
                    rSession.deleteSession();
                    responseWrapper.Headers.Add("accept", "application/json");
                    responseWrapper.StatusCode = 200;

                    application.CompleteRequest();
                }
            }
            catch (Exception ex) {
                log.Error("Error occurred, while processing request", ex);

                responseWrapper.StatusCode = 500;
                application.CompleteRequest();
            }
        }

        private void InjectJSForWebClient(object sender, EventArgs e)
        {
            try {             
                var application = (HttpApplication)sender;
                var requestWrapper = new HttpRequestWrapper(application.Context.Request);
                var responseWrapper = new HttpResponseWrapper(application.Context.Response);

                if (this.isWebClientResource(requestWrapper))
                {
                    log.DebugFormat("Attaching Norrora js injetor for request: {0}", requestWrapper.Url);
                    // Wraps the response's current Filter, so any filter already installed still
                    // receives the modified output. Encoding is read at BeginRequest.
                    responseWrapper.Filter = new JSInjectFilter(responseWrapper.Filter, responseWrapper.ContentEncoding, requestWrapper.Url);
                }
            }
            catch (Exception ex) {
                log.Error("Error occurred, while processing end request", ex);
            }
        }

        private bool isNorroraStateRequest(HttpRequestWrapper currentRequest) {
            // EndsWith is applied to the whole URL, so a URL with a query string, such as
            // ".../norrorastate.aspx?x=1", does not match.
            return currentRequest.Url.ToString().ToLower().EndsWith("norrora/norrorastate.aspx");
        }

        private bool isNorroraClearSessionRequest(HttpRequestWrapper currentRequest)
        {
            return currentRequest.Url.ToString().ToLower().EndsWith("norrora/clearsession.aspx");
        }

        /// <summary>
        /// Requires "webclient" anywhere in the URL and an .html or .aspx ending.
        /// ".../webclient/index.html" qualifies; ".../webclient/app.js" does not.
        /// </summary>
        private bool isWebClientResource(HttpRequestWrapper currentRequest) {
            var lowerCasedUrl = currentRequest.Url.ToString().ToLower();
            bool isPageResource = lowerCasedUrl.EndsWith(".html") || lowerCasedUrl.EndsWith(".aspx");
            return lowerCasedUrl.Contains("webclient") & isPageResource;     
        }        

        /// <summary>
        /// Event handler for the <code>HttpApplication</code> object class which handles Norrora authentication.
        /// </summary>
        /// <param name="sender">The <code>HttpApplication</code> object of the current HTTP connection.</param>
        /// <param name="e">The <code>HttpApplication</code> event's arguments.</param>
        private void handleNorroraAuthentication(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var context = new HttpContextWrapper(application.Context);

            this.doHandleRequestWithNorrora(application, context);
        }

        /// <summary>
        /// Catch order matters. A timeout blocks, and a user bypass writes the bypass cookie.
        /// Connection, configuration, bad token or secret, and bad status errors follow the fail
        /// mode. Every other exception blocks, including any other NorroraException.
        /// </summary>
        public virtual void doHandleRequestWithNorrora(HttpApplication app, HttpContextBase context)
        {
            try
            {
                this.setupLoggingContext();

                log.DebugFormat("Norrora authentication handler for request: {0} user agent: {1}", context.Request?.RawUrl, context.Request?.UserAgent);

                // Nothing happens unless the checker chain says this request needs a second
                // factor.
                if (this.norroraAuthenticationRequiredChecker.needsNorroraAuthentication(context))
                {
                    log.DebugFormat("Starting norrora auth for a web client (from origin {1}, accept: [ {0} ])", String.Join(" ; ", context.Request.AcceptTypes), context.Request.UrlReferrer);

                    this.startNorroraAndWaitUntilFinished(this.norroraFactory.create(), context, app);
                }
            }
            catch (NorroraAuthFinishedWaiter.WaitTimeoutException ex)
            {
                log.Error("Timeout occurred while waiting for Norrora prompt to finish, this usually means that user didn't complete Norrora challenge (enrollment) within defined time." +
                    "If you want to increase this timeout search for maxNorroraAuthWaitTime  in the documentation", ex);
                this.blockAccess(app, ex);
            }
            catch (UserBypassedException)
            {
                this.bypassUser(context);
            }
            catch (NorroraException ex) when (ex is ConnectionException
                || ex is ConfigurationException
                || ExceptionUtils.isInvalidSystemTokenException(ex)
                || ExceptionUtils.isInvalidSecretKeyException(ex)
                || ex is InvalidCoreResponseHttpStatus)
            {
                this.handleFailModeDependentNorroraException(ex, app, context);
            }
            catch (Exception ex)
            {
                this.blockAccess(app, ex);
            }
        }

        /// <summary>
        /// The two key checks only add log hints. The decision comes from
        /// BlockWhenAuthenticationFails: true blocks, and false lets the user through with a bypass
        /// cookie.
        /// </summary>
        public virtual void handleFailModeDependentNorroraException(NorroraException re, HttpApplication app, HttpContextBase context)
        {
            if (ExceptionUtils.isInvalidSecretKeyException(re))
            {
                log.Error("Please check your secret key value");
            }

            if (ExceptionUtils.isInvalidSystemTokenException(re))
            {
                log.Error("Please check system token value");
            }

            var loadedSettings = this.norroraSettingsProvider.LoadSettings();
            if (loadedSettings.BlockWhenAuthenticationFails)
            {
                this.blockAccess(app, re);
            }
            else
            {
                log.Info("Bypassing Norrora authentication since the following error occurred: ", re);
                this.bypassUser(context);
            }
        }

        /// <summary>
        /// The GUID appears in both the log entry and the rErrorId response header, so a 403 can be
        /// matched to its log entry.
        /// </summary>
        public virtual void blockAccess(HttpApplication app, Exception re)
        {
            var errorId = System.Guid.NewGuid().ToString();

            log.Error("Error:" + errorId + ": Blocking access to the RDWeb since the following error occurred: ", re);

            app.Context.Response.Headers.Add("accept", "application/json");
            app.Context.Response.StatusCode = 403;
            app.Context.Response.Headers.Add("rErrorId", errorId);     
            
            // Ends the request before the page handler runs.
            app.CompleteRequest();
        }

        /// <summary>
        /// Writes the same signed cookie as a successful authentication.
        /// </summary>
        public virtual void bypassUser(HttpContextBase context)
        {
            log.Info("User bypassed");
            this.norroraStateFactory.create(context).setBypassedByNorrora();
        }

        /// <summary>
        /// The redirect URL is fetched before the session is stored, so the stored data carries it.
        /// The wait blocks this request until the waiter returns or throws WaitTimeoutException,
        /// which doHandleRequestWithNorrora catches. The session is deleted on both outcomes.
        /// </summary>
        private void startNorroraAndWaitUntilFinished(INorrora norrora, HttpContextBase context, HttpApplication app)
        {
            string username = context.User.Identity.Name;

            log.Debug("Starting Norrora auth, Norrora settings: " + this.norroraSettingsProvider.LoadSettings().ToString());

            string redirectionWebURI = this.getRedirectUrl(norrora, username, context);

            var norroraAuthSession = WebClientModule.createRubonAuthSession(context, redirectionWebURI, this.norroraSettingsProvider);

            this.createWaiterObject().wait(norroraAuthSession);

            // The status is read after the wait, so it reflects whatever the session holds by
            // then.
            var authStatus = norroraAuthSession.getSessionData().AuthStatus;
            if (authStatus == AuthStatus.Authenticated)
            {
                norroraAuthSession.deleteSession();
            
                log.Debug("Norrora auth finished, setting Norrora state to authenticated");
                
                this.norroraStateFactory.create(context).setAuthenticatedWithNorrora();
            } else
            {
                blockAccessDueToNonAuthenticationResult(context, app, norroraAuthSession);
            }
        }

        /// <summary>
        /// Any status other than Authenticated ends up here, InProgress included, and is answered
        /// with 403 and a plain text message.
        /// </summary>
        private static void blockAccessDueToNonAuthenticationResult(HttpContextBase context, HttpApplication app, AuthSession norroraAuthSession)
        {
            log.DebugFormat("Norrora auth finished, with status: {0}", norroraAuthSession.getSessionData().AuthStatus.ToString());

            norroraAuthSession.deleteSession();

            context.Response.StatusCode = 403;
            context.Response.Write("Second factor not finished properly, so request is blocked");
            app.CompleteRequest();
        }

        /// <summary>
        /// Stores status InProgress with the redirect URL for the AuthSession of this request.
        /// </summary>
        private static AuthSession createRubonAuthSession(HttpContextBase context, string webURI, INorroraSettingsProvider norroraSettingsProvider)
        {
            var norroraAuthSession = AuthSession.getForRequest(context, norroraSettingsProvider);
            
            var rSessionData = new NorroraAuthSessionData(webURI, AuthStatus.InProgress);
            norroraAuthSession.storeData(rSessionData);
            return norroraAuthSession;
        }

        /// <summary>
        /// User data is looked up by the Windows identity name; the Norrora user name, e-mail and
        /// SID sent in the request all come from it.
        /// </summary>
        public virtual string getRedirectUrl(INorrora norrora, string identityName, HttpContextBase context)
        {
            var userData = this.userDataProvider.get(identityName);
            var norroraAdditionalParams = this.createAdditionalParameters(context, userData);

            var authParams = new AuthenticationParameters
            {
                Username = userData.NorroraUsername,
                UserEmail = userData.Email,
                CallbackUrl = this.callbackUrlCreator.create(context),
                AdditionalParams = norroraAdditionalParams
            };

            var redirectUrl = norrora.Auth(authParams);

            // An empty redirect URL is raised as a plain NorroraException, which falls to the
            // general handler and blocks access, not the fail-mode path.
            if (string.IsNullOrEmpty(redirectUrl))
            {
                log.Error("Cannot redirect to Norrora prompt, since redirection URL is empty, please check whether you set application type to RD Web Access in Norrora Admin Console");
                throw new NorroraException("Invalid redirect url");
            }

            return redirectUrl;
        }

        /// <summary>
        /// Adds the AuthSession id of this request under "x-norrora-session", with "iframe" set to
        /// "true".
        /// </summary>
        private Newtonsoft.Json.Linq.JObject createAdditionalParameters(HttpContextBase context, UserData userData)
        {
            var rSession = AuthSession.getForRequest(context, this.norroraSettingsProvider);

            return new ParamsBuilder()
                .withConnectorVersion(this.GetType().Assembly.GetName().Version.ToString())
                .withCustomEntry("os", string.Format("{0} - v: {1}", this.osInfoProvider.GetOsName(), this.osInfoProvider.GetOsVersion()))
                .withCustomEntry("SID", userData.SID)
                .withCustomEntry("iframe", true.ToString().ToLower())
                .withCustomEntry("x-norrora-session", rSession.getSessionId()).build();
        }

        /// <summary>
        /// Updates the NDC for this thread to clearly distinguish between different threads being logged.
        /// </summary>
        protected virtual void setupLoggingContext()
        {
            // The "user" log property is the identity name, or "Anonymous" without a user. With a
            // session, it becomes for example "alice (Id: sessionId|Negotiate) ", using this
            // module's Id.
            string user = "Anonymous";

            if (System.Web.HttpContext.Current.User != null && System.Web.HttpContext.Current.User.Identity != null)
            {
                user = System.Web.HttpContext.Current.User.Identity.Name;
            }

            if (System.Web.HttpContext.Current.Session != null)
            {
                user = user + " (" + this.Id + ": " + System.Web.HttpContext.Current.Session.SessionID + "|" + System.Web.HttpContext.Current.User.Identity.AuthenticationType + ") ";
            }

            log4net.ThreadContext.Properties["user"] = user;
        }
    }
}
