/*
 * Turns the properties of the "params" object in the consumer parameters into repeated -c
 * name=value options for the helper program, each pair quoted by QuoteArgument. For
 * {"params":{"lang":"en"}} the result is  -c "lang=en" . Null input or no "params" key gives an
 * empty string.
 */
using Newtonsoft.Json.Linq;
using System.Text;

namespace Norrora.RDWeb.promptless
{
    public class ConsumerParamsToCommandLineArguments
    {
          public string Convert(JObject consumerParams)
        {
            if (consumerParams != null && consumerParams.ContainsKey("params"))
            {
                StringBuilder sb = new StringBuilder();
                var parameters = consumerParams["params"];
 
                // Children that are not properties, as in a "params" array, are skipped.
                foreach(var t in parameters)
                {
                    if (t is JProperty)
                    {
                        var jProperty = t as JProperty;
                        sb.Append(" -c ").Append(NorroraPromptlessAuthenticator.QuoteArgument(jProperty.Name + "=" + jProperty.Value)).Append(' ');
                    }
                }
                return sb.ToString();
            }
            return "";
        }
    }
}
