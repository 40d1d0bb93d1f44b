/*
 * Treats a request as a feed request when its application path ends with Feed or FeedLogin,
 * ignoring case.
 */
using System;
using System.Web;

namespace Norrora.RDWeb.Feed
{
    public class FeedRequestDetector
    {
        public virtual bool isFeedRequest(HttpRequestBase request)
        {
            return
                request.ApplicationPath.EndsWith("Feed", StringComparison.InvariantCultureIgnoreCase) ||
                request.ApplicationPath.EndsWith("FeedLogin", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
