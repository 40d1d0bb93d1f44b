/*
 * Binds the SDK's callback flow to an RDWeb request. The token and state are read from request
 * parameters, and cancel and error outcomes become exceptions. On success the user is marked as
 * authenticated in the given state object. Call only adds a debug line before handing over to the
 * base implementation.
 */
using System;
using System.Web;
using Norrora.Sdk.TwoFactor;
using Norrora.Sdk.Core.Exception;
using Newtonsoft.Json.Linq;
using log4net;

namespace Norrora.RDWeb.MFA
{
    public class NorroraRDWebCallback : NorroraCallback, INorroraRDWebCallback
    {
        private readonly HttpRequestBase currentRequest;
        private readonly INorroraState norroraState;

        private static ILog log = LogManager.GetLogger(typeof(NorroraRDWebCallback));

        public NorroraRDWebCallback(INorrora norrora2fa, HttpRequestBase currentRequest, INorroraState norroraState) : base(norrora2fa)
        {
            this.currentRequest = currentRequest;
            this.norroraState = norroraState;
        }

        protected override string GetAccessToken()
        {
            // Params combines query string, form, cookie and server variable values, so the token
            // may arrive by GET or POST; a missing key yields null.
            return currentRequest.Params["norroraToken"];
        }

        protected override string GetState()
        {
            return currentRequest.Params["norroraState"];
        }

        protected override void HandleCancel()
        {
            throw new RDWebCallbackCanceledException($"Norrora Auth canceled - norroraState {GetState()}");
        }

        protected override void HandleError()
        {
            throw new RDWebCallbackErrorException();
        }

        protected override void UserAuthenticated(string profileId, JObject additionalParams)
        {
            norroraState.setAuthenticatedWithNorrora();
            log.InfoFormat("User {0} authenticated properly with Norrora", profileId);            
        }

        /// <summary>
        /// Any request that carries a non-empty norroraState counts as a callback.
        /// </summary>
        public bool isNorroraCallbackRequest()
        {
            // A missing parameter gives null, which also makes this return false.
            return !String.IsNullOrEmpty(GetState());
        }

        public override void Call()
        {
            log.Debug("Handling Norrora callback");
            base.Call();
        }
    }
}
