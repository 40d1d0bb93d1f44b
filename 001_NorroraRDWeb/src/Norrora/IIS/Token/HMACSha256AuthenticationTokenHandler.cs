/*
 * Creates and checks signed tokens of the form "base64(payload)|timestamp|base64(HMAC-SHA256)".
 * The MAC covers the first two fields joined by the delimiter. getPayload checks format, then the
 * MAC, then the timestamp's age through TokenLifeTimeManager, and only then decodes the payload.
 * Each failed check throws. Key and TokenLifeTimeManager must be set before tokens are created or
 * checked.
 */
using System;
using System.Text;

namespace Norrora.IIS.Token
{
    using log4net;
    using System.Security.Cryptography;

    public class HMACSha256AuthenticationTokenHandler : IAuthenticationTokenHandler
    {
        
        /// <summary>
        /// The Base64 alphabet has no '|', and the digit-only timestamp has none either, so
        /// splitting a token gives exactly three parts. A delimiter that can occur in Base64 or in
        /// the timestamp would break that split.
        /// </summary>
        public char Delimiter { get; set; } = '|';

        /// <summary>
        /// Holds a single zero byte until Key is assigned.
        /// </summary>
        private byte[] keyInBytes = new byte[1];

        public string Key {
            get {
                return Encoding.UTF8.GetString(keyInBytes);
            }
            set {
                keyInBytes = Encoding.UTF8.GetBytes(value);
            }
        }

        public ITokenLifeTimeManager TokenLifeTimeManager { get; set; }

        public string createTokenForPayload(string input)
        {
            // The payload is base64-encoded because it can itself contain the delimiter, as
            // "alice|norrora" does.
            var cleanCookieValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
            // The timestamp comes from TokenLifeTimeManager and is later passed back to its
            // isValid.
            var cookieContent = string.Format("{0}{1}{2}", cleanCookieValue, this.Delimiter, this.TokenLifeTimeManager.getForNewCookie());
            var mac = computeMAC(cookieContent);

            return string.Format("{0}{1}{2}", cookieContent, this.Delimiter, mac);
        }

        /// <summary>
        /// A new HMACSHA256 is created on each call with the current key bytes. Changing Key
        /// therefore affects every token made or checked after that.
        /// </summary>
        private string computeMAC(string cleanInput)
        {
            var alg = new System.Security.Cryptography.HMACSHA256(this.keyInBytes);

            byte[] cleanInputBytes = stringToBytesArray(cleanInput);

            return bytesToBase64String(alg.ComputeHash(cleanInputBytes));
        }

        private string bytesToBase64String(byte[] vs)
        {
            return Convert.ToBase64String(vs);
        }

        private static byte[] stringToBytesArray(string cleanCookieValue)
        {
            return Encoding.UTF8.GetBytes(cleanCookieValue);
        }

        /// <summary>
        /// Throws InvalidToken for null, for a part count other than three, or for a MAC mismatch.
        /// Throws ExpiredToken when the lifetime check fails. The MAC is checked before the
        /// timestamp, so an altered timestamp fails as a mismatch, not as expired.
        /// </summary>
        public string getPayload(string token)
        {
            if (token == null)
            {
                throw new Norrora.RDWeb.IIS.Token.InvalidToken("Token is null");
            }
            
            var splittedToken = token.Split(this.Delimiter);
            if (splittedToken.Length != 3)
            {
                throw new Norrora.RDWeb.IIS.Token.InvalidToken("Token format is invalid");

            }
            var cleanCookieValue = splittedToken[0];
            var timestamp = splittedToken[1];

            var mac = splittedToken[2];
            var expectedMAC = computeMAC(cleanCookieValue + this.Delimiter + timestamp);
            if (expectedMAC != mac)
            {
                throw new Norrora.RDWeb.IIS.Token.InvalidToken("Token content and signature does not match");
            } 
            
            if (!this.TokenLifeTimeManager.isValid(timestamp))
            {
                throw new ExpiredToken();
            }

            return Encoding.UTF8.GetString(Convert.FromBase64String(cleanCookieValue));
        }
    }
}
