/*
 * Handles the return request from the second-factor service. Token and state come from the
 * norroraToken and norroraState request parameters, which Request.Params looks up across the
 * query string, form, cookies and server variables. On success, the session id in the additional
 * parameters locates the stored auth session, which is switched from in progress to authenticated.
 * That switch ends the polling in NorroraAuthFinishedWaiter. Cancel and error become exceptions
 * for the caller.
 */
using log4net;
using Newtonsoft.Json.Linq;
using Norrora.RDWeb.auth.session;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.TwoFactor;
using System.Web;

namespace Norrora.RDWeb.MFA
{
    public class RDWebClientCallbackHandler : NorroraCallback
    {
        static ILog log = LogManager.GetLogger(typeof(RDWebClientCallbackHandler));

        private readonly HttpContextBase currentContext;
        private readonly INorroraSettingsProvider norroraSettingsProvider;

        public RDWebClientCallbackHandler(INorrora norrora2fa, HttpContextBase context, INorroraSettingsProvider norroraSettingsProvider):
            base(norrora2fa)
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
            // The state value is included in the message so the canceled attempt can be matched in
            // the logs.
            throw new RDWebCallbackCanceledException(string.Format("Norrora Auth canceled - norroraState {0}", this.GetState()));
        }

        protected override void HandleError()
        {
            throw new RDWebCallbackErrorException();
        }

        protected override void UserAuthenticated(string profileId, JObject additionalParameters)
        {
            log.DebugFormat("User {0} authenticated with Norrora", profileId);
            // A missing x-norrora-session entry yields a null id.
            var sessionId = additionalParameters.Value<string>("x-norrora-session");
            log.DebugFormat("Getting Norrora session with id: {0}", sessionId);
            var norroraAuthSession = AuthSession.getById(sessionId, currentContext, norroraSettingsProvider);
            var authSessionData = norroraAuthSession.getSessionData();
            // Only an in-progress session is changed. A session that is already finished or
            // invalidated is left as it is, so a repeated callback cannot overwrite it.
            if (authSessionData.AuthStatus == AuthStatus.InProgress)
            {
                var sessionData = new NorroraAuthSessionData("", AuthStatus.Authenticated);
                norroraAuthSession.storeData(sessionData);
                log.DebugFormat("Saved its state to: {0}", sessionData);
            } else
            {
                log.WarnFormat("Current Norrora auth state is: {0}, it should be InProgress, this might mean that sessions was invalidated please see other log entries for the given session id", authSessionData.ToString());
            }
        }
    }
}
