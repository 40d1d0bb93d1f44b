using Newtonsoft.Json.Linq;
using Norrora.RDWeb.auth.session;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.Core.Exception;
using Norrora.Sdk.Core.Logging;
using Norrora.Sdk.TwoFactor;
using log4net;
using System.Web;
using System.Web.UI;

namespace Norrora.RDWeb.MFA
{
    /// <summary>
    /// Handles service callbacks by marking the shared AuthSession named in "x-norrora-session" as
    /// authenticated, instead of using the HTTP session.
    /// </summary>
    public class RDWebClientCallbackHandler : NorroraCallback
    {

        private static ILog log = LogManager.GetLogger(typeof(RDWebClientCallbackHandler));
        private readonly HttpContextBase currentContext;
        private readonly INorroraSettingsProvider norroraSettingsProvider;

        public RDWebClientCallbackHandler(INorrora norrora2fa, HttpContextBase context, INorroraSettingsProvider norroraSettingsProvider) : base (norrora2fa)
        {
            currentContext = context;
            this.norroraSettingsProvider = norroraSettingsProvider;            
        }

        protected override string GetAccessToken()
        {            
            return currentContext.Request.Params["norroraToken"];
        }

        protected override string GetState()
        {            
            return currentContext.Request.Params["norroraState"];
        }

        protected override void HandleCancel()
        {            
            throw new RDWebCallbackCanceledException($"Norrora Auth canceled - norroraState {GetState()}");
        }

        protected override void HandleError()
        {            
            throw new RDWebCallbackErrorException();
        }

        protected override void UserAuthenticated(string profileId, JObject additionalParameters)
        {
            log.DebugFormat("User {0} authenticated with Norrora", profileId);
            // A callback without this parameter gives a null id, and getById then receives null.
            string norroraSessionId = additionalParameters.Value<string>("x-norrora-session");
            log.DebugFormat("Getting Norrora session with id: {0}", norroraSessionId);
            AuthSession norroraSession = AuthSession.getById(norroraSessionId, currentContext, norroraSettingsProvider);
            NorroraAuthSessionData sessionData = norroraSession.getSessionData();
            // Only an InProgress session is promoted, so a repeated or late callback cannot revive
            // a session that was finished or invalidated.
            if (sessionData.AuthStatus == AuthStatus.InProgress)
            {
                NorroraAuthSessionData newSessionData = new NorroraAuthSessionData("", AuthStatus.Authenticated);
                norroraSession.storeData(newSessionData);
                log.DebugFormat("Saved its state to: {0}", newSessionData);
            } else
            {
                log.WarnFormat("Current Norrora auth state is: {0}, it should be InProgress, this might mean that sessions was invalidated please see other log entries for the given session id", sessionData.ToString());
            }                       
        }
    }
}
