using Norrora.RDWeb.auth.session;
using log4net;
using System;
using System.Threading;


namespace Norrora.RDWeb.WebClient
{
    /// <summary>
    /// Polls an AuthSession until its status leaves InProgress or the timeout elapses.
    /// </summary>
    public class NorroraAuthFinishedWaiter
    {
        private static ILog log = LogManager.GetLogger(typeof(NorroraAuthFinishedWaiter));

        private readonly int waitBetweenChecks;
        private readonly int timeout;

        /// <summary>
        /// The defaults give one 10 s sleep between checks and a 20 s limit, so at most about two
        /// checks happen before the timeout.
        /// </summary>
        public NorroraAuthFinishedWaiter(int waitBetweenChecksMs = 10000, int timeoutMS = 20000)
        {
            waitBetweenChecks = waitBetweenChecksMs;
            timeout = timeoutMS;
        }

        public void wait(AuthSession norroraAuthSession)
        {
            log.DebugFormat("Starting to wait for Norrora authentication timeout ({0}ms) ... ", getRequestTimeoutInMS());
            NorroraAuthSessionData norroraAuthSessionData = norroraAuthSession.getSessionData();
            DateTime startedAt = DateTime.Now;
            // The timeout is only checked after a sleep. The actual wait can therefore exceed the
            // timeout by up to one waitBetweenChecks interval.
            while (norroraAuthSessionData.AuthStatus == AuthStatus.InProgress)
            {
                Thread.Sleep(waitBetweenChecks);
                log.DebugFormat("Checking auth result of a session: {0}", norroraAuthSession.sessionId);
                norroraAuthSessionData = norroraAuthSession.getSessionData();
                // If the session finishes during the last sleep but the limit has passed, this
                // still throws, because the check comes before the loop condition.
                if (DateTime.Now.Subtract(startedAt).TotalMilliseconds > getRequestTimeoutInMS())
                {
                    throw new WaitTimeoutException("Timeout occurred: " + getRequestTimeoutInMS() + " ms. while waiting for Norrora authentication to be finished");
                }
            }

            log.DebugFormat("Finished waiting for a authentication, session state: {0} ", norroraAuthSessionData.AuthStatus);
        }

        private long getRequestTimeoutInMS()
        {
            return timeout;
        }

        public class WaitTimeoutException : Exception
        {
            public WaitTimeoutException(string message) : base(message) { }
        }

    }
}
