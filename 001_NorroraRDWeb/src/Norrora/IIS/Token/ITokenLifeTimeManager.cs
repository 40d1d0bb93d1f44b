namespace Norrora.IIS.Token
{
    public interface ITokenLifeTimeManager
    {
        /// <summary>
        /// Generates a new timestamp relative to current time.
        /// </summary>
        /// <returns>Timestamp.</returns>
        string getForNewCookie();

        /// <summary>
        /// Returns true if the input token is valid.
        /// </summary>
        bool isValid(string input);
    }
}
