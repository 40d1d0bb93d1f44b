namespace Norrora.IIS.Token
{
    public interface IAuthenticationTokenHandler
    {
        /// <summary>
        /// Decodes the given token.
        /// </summary>
        /// <param name="tokenInput">The input token.</param>
        string getPayload(string tokenInput);


        /// <summary>
        /// The result must round-trip through getPayload back to the same payload.
        /// </summary>
        string createTokenForPayload(string payload);
    }
}
