using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;

namespace Norrora.RDWeb.promptless
{
    public class ConsumerParamsToCommandLineArguments
    {
        /// <summary>
        /// Each property under "params" becomes ` -c "name=value" `. A null input, a missing
        /// "params" or non-property items yield "".
        /// </summary>
        public string Convert(JObject consumerParams) {
            if (consumerParams != null)
            {
                if (consumerParams.ContainsKey("params"))
                {
                    StringBuilder sb = new StringBuilder();

                    foreach (var item in consumerParams["params"])
                    {
                        if (item is JProperty)
                        {                            
                            JProperty prop = item as JProperty;                            
                            sb.Append(string.Format(" -c {0} ", QuoteArgument(prop.Name + "=" + prop.Value.ToString())));                            
                        }
                    }
                    
                    return sb.ToString();
                }                    
            }

            return "";
        }

        /// <summary>
        /// Quotes one argument for the Windows CommandLineToArgvW rules. Backslashes are doubled
        /// only before a quote or the closing quote. For example, a\"b becomes "a\\\"b".
        /// </summary>
        public static string QuoteArgument(string value)
        {
            if (value == null)
            {
                value = "";
            }

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so that the closing quote is not escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
