/*
 * Pulls the language directory, such as en-US, out of the app-relative path of the wrapped
 * request, so that redirects can carry the current language.
 */
using System.Text.RegularExpressions;
using System.Web;

namespace Norrora.RDWeb
{
    public class RdWebHelper
    {
        private readonly HttpRequestBase currentRequest;
        private string findLangRegExpr = "/([a-zA-Z]{2}[-][a-zA-Z]{2})/";

    public RdWebHelper(HttpRequestBase request)
    {
        currentRequest = request;
    }

    public RdWebHelper()
    {
    }

    public virtual string getLangDir()
    {
        string lang = "";
        Regex langRegex = new Regex(findLangRegExpr);
        var matches = langRegex.Match(currentRequest.AppRelativeCurrentExecutionFilePath);
        // Only the first match is used: for ~/en-US/login.aspx the group gives en-US. With no
        // match, the empty string is returned.
        if (matches.Success)
        {
            lang = matches.Groups[1].Value;
        }
        return lang;
    }
  }
}
