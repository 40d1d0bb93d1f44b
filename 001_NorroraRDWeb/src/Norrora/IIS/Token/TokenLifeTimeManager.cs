/*
 * Stamps new tokens with the local time and judges whether a stamp is still within the lifetime.
 */
using log4net;
using System;

namespace Norrora.IIS.Token
{
    public class TokenLifeTimeManager : ITokenLifeTimeManager
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(TokenLifeTimeManager));
        
        /// <summary>
        /// Second precision with no time zone. Stamps are compared against local DateTime.Now, so
        /// issuer and checker need the same clock and zone.
        /// </summary>
        private string timeFormat = "yyyyMMddHHmmss";

        /// <summary>
        /// 8 hours, which is 28800 seconds.
        /// </summary>
        public long TokenLifeTimeInSeconds { get; set; } = (long)(new TimeSpan(8, 0, 0).TotalSeconds);


        public string getForNewCookie()
        {
            return DateTime.Now.ToString(this.timeFormat, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Valid while the age is no greater than the lifetime. With the default, a stamp 28800 s
        /// old passes and one 28801 s old fails. A stamp in the future has a negative age and
        /// passes. Text that does not parse returns false.
        /// </summary>
        public bool isValid(string input)
        {
            try
            {
                var lifeStarttime = DateTime.ParseExact(input, this.timeFormat, System.Globalization.CultureInfo.InvariantCulture);
                var diff = DateTime.Now.Subtract(lifeStarttime);

                return TokenLifeTimeInSeconds >= diff.TotalSeconds;
            }
            catch (Exception e)
            {
                log.Debug("Exception occurred, while trying to check time: '" + input + "'", e);
                return false;
            }
        }
    }
}
