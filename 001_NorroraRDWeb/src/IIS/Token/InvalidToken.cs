/*
 * Defines the exception type raised for invalid tokens; it only passes its message to the base
 * Exception.
 */
using log4net;
using Newtonsoft.Json.Linq;
using Norrora.RDWeb.MFA;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.TwoFactor;
using System;
using System.Security.Cryptography;

namespace Norrora.RDWeb.IIS.Token
{
    public class InvalidToken : Exception
    {
        public InvalidToken(string message) : base(message)
        {
        }
    }
}
