/*
 * Turns off Norrora authentication for requests that FeedRequestDetector reports as RD Web feed
 * requests, and requires it for every other request. The detector is a settable property, so
 * another detector can be put in its place.
 */
using System.Web;
using log4net.Repository.Hierarchy;
using Norrora.RDWeb.Feed;

namespace Norrora.RDWeb.HttpContext
{
    /// <summary>
    /// We don't send to Norrora RD feed requests.
    /// </summary>
    public class IgnoreRDWebFeedRequestsChecker : IHttpContextRequiresNorroraChecker
    {
        public FeedRequestDetector FeedRequestDectector { get; set; } = new FeedRequestDetector();

        public bool requiresNorroraAuthentication(HttpContextBase context)
        {
            if (isRDWebFeedApplication(context))
            {
                return false;
            }
            return true;

        }

        private bool isRDWebFeedApplication(HttpContextBase context)
        {
            return FeedRequestDectector.isFeedRequest(context.Request);
        }
    }
}
