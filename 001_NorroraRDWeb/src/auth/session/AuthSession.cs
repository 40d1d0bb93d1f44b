/*
 * Keeps Norrora authentication state in one JSON file per session id, with a token that signs the
 * stored fields so that edits are caught when the file is read. An instance gets its id from the
 * x-norrora-session request header or from an explicit id. It takes its signing key, token
 * lifetime and storage directory from settings that are loaded when it is built. storeData signs
 * the data and writes it, and getSessionData reads and checks it, falling back to NO_DATA; both
 * retry on errors. Each file path goes through getFileName, which rejects empty ids and ids that
 * resolve outside the session directory.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using log4net;
using Newtonsoft.Json;
using Norrora.IIS.Token;
using Norrora.RDWeb.Settings;
using Norrora.Sdk.Core.Exception;

namespace Norrora.RDWeb.auth.session
{

    public class AuthSession
    {
        /// <summary>
        /// Shared instance returned by reads whenever no checked data is available: a missing file,
        /// an empty id, a bad or expired token, or used-up retries.
        /// </summary>
        public static NorroraAuthSessionData NO_DATA = new NorroraAuthSessionData("none", AuthStatus.Unknown);

        /// <summary>
        /// Set once when the static fields are initialised, so every instance shares it; it only
        /// appears in debug logs.
        /// </summary>
        private static DateTime timeOfCreation = DateTime.Now;

        public string sessionId { get; }

        private readonly IAuthenticationTokenHandler authTokenHandler;
        private readonly string storageDir;

        public const string SESSION_KEY = "x-norrora-session";
        private static readonly ILog log = LogManager.GetLogger(typeof(AuthSession));

        /// <summary>
        /// Loads settings on each call and takes the id from the request header, which may be null
        /// if the header is absent; later calls reject a null id.
        /// </summary>
        public static AuthSession getForRequest(HttpContextBase context, INorroraSettingsProvider norroraSettingsProvider)
        {
            NorroraApplicationSettings norroraApplicationSettings = norroraSettingsProvider.LoadSettings();

            return new AuthSession(context, norroraApplicationSettings);
        }

        /// <summary>
        /// The context argument is not used; the id comes from the caller.
        /// </summary>
        public static AuthSession getById(string sessionId, HttpContextBase context, INorroraSettingsProvider norroraSettingsProvider)
        {
            NorroraApplicationSettings norroraApplicationSettings = norroraSettingsProvider.LoadSettings();
            return new AuthSession(sessionId, norroraApplicationSettings);
        }

        private AuthSession(HttpContextBase context, NorroraApplicationSettings settings) : this(context.Request.Headers[SESSION_KEY], settings)
        {

        }

        /// <summary>
        /// Together these give 10000 / 100 = 100 retry slots with a 100 ms sleep between attempts.
        /// </summary>
        private readonly int waitTime = 100; //ms
        private readonly int maxReadTime = 10000; //ms

        private AuthSession(string sessionId, NorroraApplicationSettings norroraApplicationSettings)
        {
            this.sessionId = sessionId;


            // After Norrora auth end we shall still store cookie data for a while.
            var cookieExpireDateAdjustment = 30000; //ms
            // The token is valid for the configured wait plus 30 s. For example, 60000 ms + 30000
            // ms = 90000 ms gives 90 s. The cast drops fractions, so 90500 ms also gives 90 s.
            long tokenLifetimeInSeconds = (long)new TimeSpan(0, 0, 0, 0, norroraApplicationSettings.MaxWaitTimeForNorroraAuthenticationMs + cookieExpireDateAdjustment).TotalSeconds;

            log.DebugFormat("Creating new session handler for session id: {0}, with signature duration: {1} s.", sessionId, tokenLifetimeInSeconds);

            // Each instance builds its own handler from settings; a read can only check a file
            // written with the same key.
            authTokenHandler = new HMACSha256AuthenticationTokenHandler()
            {
                Key = norroraApplicationSettings.SecretStorageKey,
                TokenLifeTimeManager = new TokenLifeTimeManager() { TokenLifeTimeInSeconds = tokenLifetimeInSeconds }
            };

            this.storageDir = norroraApplicationSettings.SessionStorageDir;
        }

        public string getSessionId()
        {
            return sessionId;
        }

        /// <summary>
        /// Throws AuthSessionError for an empty id before anything is written.
        /// </summary>
        public void storeData(NorroraAuthSessionData sessionData)
        {
            String rSession = getSessionIdOrThrow();
            log.DebugFormat("Adding new session data: {0} for the rSession: '{1}', {2}", sessionData, rSession, timeOfCreation.Ticks);
            SignedNorroraAuthSessionData signedSessionData = convertToSignedData(sessionData);
            storeInFileWithTries(rSession, signedSessionData);
        }

        private SignedNorroraAuthSessionData convertToSignedData(NorroraAuthSessionData sessionData)
        {
            // The token covers only WebUri and AuthStatus through createPayload; the same payload
            // is rebuilt on read to check it.
            string token = authTokenHandler.createTokenForPayload(createPayload(sessionData));
            return new SignedNorroraAuthSessionData(sessionData.WebUri, sessionData.AuthStatus, token);
        }

        private void storeInFileWithTries(string rSession, SignedNorroraAuthSessionData sessionData)
        {
            var tryCount = maxReadTime / waitTime;

            // Makes tryCount + 1 = 101 attempts. A failure on the last attempt rethrows to the
            // caller of storeData, earlier failures sleep 100 ms and try again, and success leaves
            // the loop at the break.
            for (int i = 0; i < (tryCount + 1); i++)
            {
                try
                {
                    storeInFile(rSession, sessionData);
                }
                catch (Exception e)
                {
                    if (i == tryCount)
                    {
                        log.DebugFormat("Error occurred {0} too many times, stopping reading.", e.Message);
                        throw e;
                    }
                    else
                    {
                        log.DebugFormat("Error occurred {0} while wrting session data, trying next time", e.Message);
                        Thread.Sleep(waitTime);
                    }

                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Errors, including an invalid id from getFileName, are logged as warnings and not thrown.
        /// </summary>
        public void deleteSession()
        {
            try
            {
                log.DebugFormat("Deleting Norrora auth session with id {0}", getSessionId());
                File.Delete(getFileName());
            }
            catch (Exception e)
            {
                log.WarnFormat("Can not delete session {0}, due to the error {1}", getSessionId(), e);
            }

        }

        [Serializable]
        class AuthSessionError : NorroraException
        {
            public AuthSessionError(string message) : base(message)
            {
            }

            public AuthSessionError(string message, System.Exception innerException) : base(message, innerException)
            {
            }
        }

        private void storeInFile(string rSession, SignedNorroraAuthSessionData sessionData)
        {
            string filename = getFileName();

            // File.CreateText replaces any existing file, so each store overwrites the earlier
            // state of the session.
            using (StreamWriter file = File.CreateText(filename))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(file, sessionData);
            }
            log.DebugFormat("Session data stored in : {0}", filename);

        }

        /// <summary>
        /// Form written to disk: the two fields plus the token that signs them.
        /// </summary>
        public class SignedNorroraAuthSessionData : NorroraAuthSessionData
        {
            public SignedNorroraAuthSessionData(string webURI, AuthStatus authStatus, string token) : base(webURI, authStatus)
            {
                Token = token;
            }

            public string Token { get; set; }
        }


        /// <summary>
        /// Does not throw: an empty id or any unexpected error is logged and becomes NO_DATA.
        /// </summary>
        public NorroraAuthSessionData getSessionData()
        {
            try
            {
                String rSession = getSessionIdOrThrow();
                log.DebugFormat("Reading session data for: '{0}', {1}", rSession, timeOfCreation.Ticks);
                
                return readFromFileWithTries(rSession);
            }
            catch (Exception e)
            {
                log.Warn("Exception occurred while reading session data: ", e);
            }

            return NO_DATA; 
        }

        private NorroraAuthSessionData readFromFileWithTries(string sessionId)
        {
            var tryCount = maxReadTime / waitTime; // will try for maxReadTime ms

            NorroraAuthSessionData sessionData = null;

            // Makes up to 100 attempts. A tampered or expired token is logged and ends the loop
            // with sessionData still null, so NO_DATA is returned. Any other exception, such as a
            // file still being written or an AuthSessionError from getFileName, sleeps 100 ms and
            // tries again.
            for (int i = 0; i < (tryCount); i++)
            {
                try
                {
                    sessionData = readFromFile(sessionId);
                }
                catch (Norrora.RDWeb.IIS.Token.InvalidToken)
                {
                    log.ErrorFormat("The Norrora auth session {0} was altered, this means, someone has edited file {1}", sessionId, getFileName());
                }
                catch (ExpiredToken)
                {
                    log.ErrorFormat("The Norrora auth session {0} expired", sessionId);
                }
                catch (Exception e)
                {
                    log.DebugFormat("Error occurred {0} while reading session data, trying next time", e.Message);
                    Thread.Sleep(waitTime);
                    continue;
                }

                break;
            }

            return sessionData ?? NO_DATA;
        }

        private NorroraAuthSessionData readFromFile(string sessionId)
        {
            string filename = getFileName();
            // A missing file gives NO_DATA at once as a normal result, so the loop does not wait
            // for the file to appear.
            if (File.Exists(filename))
            {
                using (StreamReader file = File.OpenText(filename))
                {
                    var serializer = new JsonSerializer();
                    SignedNorroraAuthSessionData signedData = (SignedNorroraAuthSessionData) serializer.Deserialize(file, typeof(SignedNorroraAuthSessionData));
                    // If WebUri or AuthStatus was changed in the file, the rebuilt payload differs
                    // from the one in the token, and NO_DATA is returned.
                    if (authTokenHandler.getPayload(signedData.Token) == createPayload(signedData))
                    {
                        return signedData;
                    }
                    else
                    {
                        log.ErrorFormat("Error occurred while checking session {0} data, it may mean that file was altered by someone", sessionId);
                    }
                }
            }

            return NO_DATA;
        }

        private string createPayload(NorroraAuthSessionData signedData)
        {
            // Plain concatenation: WebUri "abc" with Authenticated gives "abcAuthenticated".
            return signedData.WebUri + signedData.AuthStatus.ToString();
        }

        public string getFileName()
        {
            string dirArch = "Norrora/RDWeb/Sessions";
            string dirToSession = "";
            // The fixed relative path is appended to either base, and the directory is created on
            // first use.
            if (string.IsNullOrWhiteSpace(storageDir))
            {
                dirToSession = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), dirArch);
            }
            else
            {
                dirToSession = Path.Combine(storageDir, dirArch);
            }

            if (!Directory.Exists(dirToSession))
            {
                log.DebugFormat("Creating data directory {0}", dirToSession);
                Directory.CreateDirectory(dirToSession);
            }
            string sessionFile = Path.Combine(dirToSession, getSessionIdOrThrow() + ".norrora");
            // The trailing separator limits the prefix check to paths inside the directory itself,
            // not a sibling such as Sessions2. An id such as ../x resolves to
            // Norrora/RDWeb/x.norrora, fails the check and is rejected.
            string sessionDirFullPath = Path.GetFullPath(dirToSession).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(sessionFile).StartsWith(sessionDirFullPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new AuthSessionError("Invalid session id");
            }
            return sessionFile;

        }

        public string getSessionIdOrThrow()
        {
            String rSession = getSessionId();
            if (string.IsNullOrWhiteSpace(rSession))
            {
                throw new AuthSessionError("Empty session id");
            }

            return rSession.Trim();
        }
    }
}
