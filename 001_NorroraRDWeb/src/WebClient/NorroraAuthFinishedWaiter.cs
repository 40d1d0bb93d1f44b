/*
 * Blocks the calling thread until an auth session is no longer in progress by re-reading its
 * stored data at a fixed interval. It throws WaitTimeoutException once the elapsed time passes the
 * timeout. The status is changed elsewhere, such as by the callback handler that marks the session
 * authenticated.
 */
using System;
using System.Threading;
using log4net;
using Norrora.RDWeb.auth.session;

namespace Norrora.RDWeb.WebClient
{
    public class NorroraAuthFinishedWaiter
    {
        private static ILog log = LogManager.GetLogger(typeof(NorroraAuthFinishedWaiter));

        private readonly int waitBetweenChecks;
        private readonly int timeout;

        /// <summary>
        /// With the defaults, the session is checked every 10 s and the wait gives up after 20 s. A
        /// session still in progress gets about two re-reads before the exception.
        /// </summary>
        public NorroraAuthFinishedWaiter(int waitBetweenChecksMs = 1000 * 10, int timeoutMS = 1000 * 20)
        {
            this.waitBetweenChecks = waitBetweenChecksMs;
            this.timeout = timeoutMS;
        }

        public void wait(AuthSession norroraAuthSession)
        {
            log.DebugFormat("Starting to wait for Norrora authentication timeout ({0}ms) ... ", getRequestTimeoutInMS());
            var norroraSessionData = norroraAuthSession.getSessionData();
            var startTime = DateTime.Now;
            // Returns at once, without sleeping, when the first read already shows a finished
            // session. The elapsed time is tested only after each sleep and re-read, so the wait
            // can run up to one interval past the timeout.
            while (norroraSessionData.AuthStatus == AuthStatus.InProgress)
            {
                Thread.Sleep(waitBetweenChecks);
                log.DebugFormat("Checking auth result of a session: {0}", norroraAuthSession.sessionId);
                norroraSessionData = norroraAuthSession.getSessionData();
                if (norroraSessionData.AuthStatus == AuthStatus.InProgress && DateTime.Now.Subtract(startTime).TotalMilliseconds > getRequestTimeoutInMS())
                {
                    throw new WaitTimeoutException("Timeout occurred: " + getRequestTimeoutInMS() + " ms. while waiting for Norrora authentication to be finished");
                }
            }
            log.DebugFormat("Finished waiting for a authentication, session state: {0} ", norroraSessionData.AuthStatus);
        }

        private long getRequestTimeoutInMS()
        {
            return this.timeout;
        }

        public class WaitTimeoutException : Exception
        {
            public WaitTimeoutException(string message) : base(message)
            {
            }
        }
    }
}
