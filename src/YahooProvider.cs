/*
 * Runs the OAuth 1.0a exchange with Yahoo and signs the contacts API requests. Login is called
 * twice. The first call gets a request token and reports the sign-in page through actionResult.
 * After SetAuthVerifier has stored the user's code, the second call trades both for an access
 * token, which setAccessToken files in AuthToken, AuthTokenSecret and Consumer.AuthInfo.
 * SetAuthInfo can install saved tokens instead, and refreshToken renews them with the session
 * handle. The prepare methods read that same state to build a signed Authorization header for the
 * shared YahooHttpWeb helper before each request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Microsoft.Win32;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;
using Evvinor.Plugin.SyncProviderLib.Yahoo.HttpWeb;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// Yahoo web session: OAuth 1.0a login (request token, the user's verifier, access token), token refresh
    /// with the session handle, and the signed requests of the Yahoo contacts API.
    /// </summary>
    public class YahooProvider : WebSyncProvider
    {
        #region define
        public const string ATTR_URI = "yahoo:uri";
        public const string ATTR_CREATED = "yahoo:created";
        public const string ATTR_UPDATED = "yahoo:updated";

        /// <summary>The application's OAuth consumer (its registered key is not in the repository).</summary>
        public const string CONSUMER_KEY = "evvinor-pc-suite";
        /// <summary>
        /// This secret is the left half of the HMAC key built in getSignature; the token secret is
        /// the right half.
        /// </summary>
        public const string CONSUMER_SECRET = "evvinor-pc-suite-secret";

        /// <summary>Settings under RegistryManager.Root: the contacts API base and the OAuth base.</summary>
        public static string ApiBase
        {
            // Registry.GetValue gives null both when the key is missing and when the value is, and
            // a value that is not a string becomes null through as, so each of these cases falls
            // back to the built-in address.
            get { return Registry.GetValue(RegistryManager.Root, "YahooApiBase", null) as string ?? "http://social.yahooapis.com/v1"; }
        }
        public static string OAuthBase
        {
            get { return Registry.GetValue(RegistryManager.Root, "YahooOAuthBase", null) as string ?? "https://api.login.yahoo.com/oauth/v2"; }
        }

        /// <summary>OAuth state of the user's session.</summary>
        public class AuthInfos
        {
            public string UserGuid;
            public string SessionHandle;
            /// <summary>
            /// MaxValue means no known expiry, so checkAuthExpired leaves the token alone until an
            /// answer carrying oauth_expires_in sets a real time.
            /// </summary>
            public DateTime Expires = DateTime.MaxValue;
            public string RequestToken;
            public string RequestTokenSecret;
            public string RequestAuthUrl;
            public string Verifier;
        }

        /// <summary>The OAuth consumer and the user's session.</summary>
        public class OAuthConsumer
        {
            public string Key = CONSUMER_KEY;
            public string Secret = CONSUMER_SECRET;
            public AuthInfos AuthInfo = new AuthInfos();
        }

        /// <summary>What the last contact or category action gave back.</summary>
        public class LastAction
        {
            public string RevisionNumber = "0";
            public DateTime Modified;
            public string Uri;
            public string Operate;
            public string GroupName;
        }
        #endregion define

        protected YahooHttpWeb yahooHttp;
        protected LastAction lastAction;
        protected OAuthConsumer Consumer = new OAuthConsumer();
        /// <summary>
        /// Set only while refreshToken is posting, so a nested call made during that post returns
        /// false instead of starting a second refresh.
        /// </summary>
        private bool _refreshing = false;

        #region property
        public string SetAuthVerifier
        {
            set { Consumer.AuthInfo.Verifier = value; }
        }
        public string GetAuthSessionHandle
        {
            get { return Consumer.AuthInfo.SessionHandle; }
        }
        public string GetAuthUserGuid
        {
            get { return Consumer.AuthInfo.UserGuid; }
        }
        #endregion property

        #region constructor
        public YahooProvider()
        {
            yahooHttp = new YahooHttpWeb();
            yahooHttp.provider = this;
            lastAction = new LastAction();
        }
        public YahooProvider(SYNC_DATASTORE datastore, Guid replicaId, string folderPath, string knowledgeFilePath, string metadataFilePath, string tickCountFilePath, IDeviceConnection connection)
            : base(datastore, replicaId, folderPath, knowledgeFilePath, metadataFilePath, tickCountFilePath, connection)
        {
            yahooHttp = new YahooHttpWeb();
            yahooHttp.provider = this;
            lastAction = new LastAction();
        }
        #endregion constructor

        #region login
        /// <summary>
        /// First call: gets a request token and answers INPUT_VERIFY with the page where the user signs in.
        /// Second call (after SetAuthVerifier): trades the request token and the verifier for the access token.
        /// </summary>
        public override bool Login(string id, string password)
        {
            try
            {
                DebugLog("login..");
                // Phase one runs only when there is neither an access token nor a pending request
                // token; with a token already set by SetAuthInfo, both phases are skipped and the
                // call succeeds without any request.
                if (AuthToken == null && Consumer.AuthInfo.RequestToken == null)
                {
                    // The "oob" callback asks the server to show the user a verification code
                    // instead of redirecting; that code is what SetAuthVerifier later receives.
                    NameValueCollection answer = postOAuth("get_request_token", null, null, "oauth_callback", "oob");
                    Consumer.AuthInfo.RequestToken = answer["oauth_token"];
                    Consumer.AuthInfo.RequestTokenSecret = answer["oauth_token_secret"];
                    Consumer.AuthInfo.RequestAuthUrl = answer["xoauth_request_auth_url"];
                    // Resetting to null rather than keeping an empty string lets the next Login
                    // call start phase one again.
                    if (string.IsNullOrEmpty(Consumer.AuthInfo.RequestToken))
                    {
                        Consumer.AuthInfo.RequestToken = null;
                        DebugLog("login failed.");
                        if (actionResult != null)
                        {
                            actionResult((int)eLoginResult.UNKNOWN_ERROR, null);
                        }
                        return false;
                    }
                    if (actionResult != null)
                    {
                        actionResult((int)eLoginResult.INPUT_VERIFY, Consumer.AuthInfo.RequestAuthUrl);
                    }
                    // A successful phase one still returns false: login is not finished until the
                    // caller sets the verifier and calls again.
                    return false;
                }
                if (AuthToken == null)
                {
                    string requestToken = Consumer.AuthInfo.RequestToken;
                    // The request token is cleared before the exchange, so whether the exchange
                    // fails or throws, the next Login starts over with a fresh request token
                    // instead of reusing this one.
                    Consumer.AuthInfo.RequestToken = null;
                    // A verifier that was never set is sent as an empty string.
                    NameValueCollection answer = postOAuth("get_token", requestToken, Consumer.AuthInfo.RequestTokenSecret, "oauth_verifier", Consumer.AuthInfo.Verifier ?? "");
                    if (!setAccessToken(answer))
                    {
                        DebugLog("login failed.");
                        if (actionResult != null)
                        {
                            actionResult((int)eLoginResult.WRONG_IDPWD, null);
                        }
                        return false;
                    }
                }
                // Reached after a successful exchange, or straight away when AuthToken was already
                // set.
                IsLogin = true;
                LoginID = id;
                DebugLog("login succeed.");
                if (actionResult != null)
                {
                    actionResult((int)eLoginResult.SUCCESS, Consumer.AuthInfo.UserGuid);
                }
                return true;
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                if (actionResult != null)
                {
                    // Only a connection failure wrapped as the inner exception counts as a network
                    // failure; a WebException thrown directly, or any other failure, is reported
                    // as an unknown error.
                    WebException webEx = ex.InnerException as WebException;
                    if (webEx != null && webEx.Status == WebExceptionStatus.ConnectFailure)
                    {
                        actionResult((int)eLoginResult.NETWORD_FAIL, null);
                    }
                    else
                    {
                        actionResult((int)eLoginResult.UNKNOWN_ERROR, null);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Hands the tokens that the settings screen stored (GetAuthInfos) to the provider of a sync.
        /// </summary>
        public void SetAuthInfo(string token, string tokenSecret, string sessionHandle, string userGuid)
        {
            AuthToken = token;
            AuthTokenSecret = tokenSecret;
            Consumer.AuthInfo.SessionHandle = sessionHandle;
            Consumer.AuthInfo.UserGuid = userGuid;
            // Expires goes back to MaxValue, so checkAuthExpired won't refresh these stored tokens
            // until a later token answer gives a real expiry. When token is not null, a following
            // Login call succeeds without contacting Yahoo.
            Consumer.AuthInfo.Expires = DateTime.MaxValue;
            IsLogin = true;
        }

        /// <summary>
        /// Gets a new access token with the session handle; false when Yahoo refuses it.
        /// </summary>
        public bool refreshToken()
        {
            if (_refreshing || string.IsNullOrEmpty(Consumer.AuthInfo.SessionHandle))
            {
                return false;
            }
            _refreshing = true;
            try
            {
                DebugLog("refresh token..");
                // The renewal is signed with the current access token and its secret, and it
                // carries the session handle as the extra parameter.
                NameValueCollection answer = postOAuth("get_token", AuthToken, AuthTokenSecret, "oauth_session_handle", Consumer.AuthInfo.SessionHandle);
                return setAccessToken(answer);
            }
            catch (Exception ex)
            {
                DebugLog(ex.ToString());
                return false;
            }
            finally
            {
                // Cleared in finally, so an exception during the post cannot leave refreshing
                // blocked.
                _refreshing = false;
            }
        }

        /// <summary>
        /// Refreshes the access token when it expires within a minute.
        /// </summary>
        protected void checkAuthExpired()
        {
            // A one-minute margin: with Expires at 10:00:30 and the clock at 09:59:45, the clock
            // plus a minute is 10:00:45, past the expiry, so the token is refreshed now. Both
            // sides use local time, as setAccessToken does.
            if (Consumer.AuthInfo.Expires <= DateTime.Now.AddMinutes(1))
            {
                refreshToken();
            }
        }

        private bool setAccessToken(NameValueCollection answer)
        {
            // An answer without oauth_token leaves the current tokens untouched, so a failed
            // refresh keeps the old ones.
            if (string.IsNullOrEmpty(answer["oauth_token"]))
            {
                return false;
            }
            AuthToken = answer["oauth_token"];
            AuthTokenSecret = answer["oauth_token_secret"];
            // Fields the answer leaves out keep their earlier values instead of being erased.
            Consumer.AuthInfo.SessionHandle = answer["oauth_session_handle"] ?? Consumer.AuthInfo.SessionHandle;
            Consumer.AuthInfo.UserGuid = answer["xoauth_yahoo_guid"] ?? Consumer.AuthInfo.UserGuid;
            int expiresIn;
            // An oauth_expires_in of "3600" gives now plus one hour; a missing or non-numeric
            // value gives MaxValue, which turns off refreshing by time.
            Consumer.AuthInfo.Expires = int.TryParse(answer["oauth_expires_in"], out expiresIn) ? DateTime.Now.AddSeconds(expiresIn) : DateTime.MaxValue;
            return true;
        }

        /// <summary>
        /// Posts a signed form to an OAuth endpoint and returns the answer's fields.
        /// </summary>
        private NameValueCollection postOAuth(string endpoint, string token, string tokenSecret, string name, string value)
        {
            string uri = OAuthBase + "/" + endpoint;
            SortedDictionary<string, string> oauth = getOAuthParams(token);
            // The extra parameter (callback, verifier or session handle) joins the OAuth set
            // before signing, so the signature covers it.
            oauth[name] = value;
            // tokenSecret is null when asking for the request token, which leaves the token half
            // of the HMAC key empty.
            oauth["oauth_signature"] = getSignature("POST", uri, oauth, tokenSecret);
            Hashtable form = new Hashtable();
            foreach (KeyValuePair<string, string> pair in oauth)
            {
                // Values are percent-encoded here with Uri.EscapeDataString, the same encoding the
                // signature base string uses.
                form.Add(pair.Key, Uri.EscapeDataString(pair.Value));
            }
            HttpWebResponse response = yahooHttp.PostRequest(uri, form);
            // The body is a form-encoded list of name=value pairs; a name the answer lacks reads
            // as null, which the callers test for.
            return HttpUtility.ParseQueryString(yahooHttp.GetResonseToString(response));
        }
        #endregion login

        #region request
        protected string prepareGet(string link)
        {
            return prepare("GET", link);
        }
        protected string preparePut(string link)
        {
            return prepare("PUT", link);
        }
        protected string preparePost(string link)
        {
            return prepare("POST", link);
        }

        /// <summary>
        /// The full address of a Link template (or a contact's uri) with the default parameters; signs it.
        /// </summary>
        private string prepare(string httpMethod, string link)
        {
            // link is a format string whose {0} becomes the user's GUID; a contact's own uri with
            // no placeholder comes back unchanged.
            string uri = string.Format(link, Consumer.AuthInfo.UserGuid);
            string fullUri = null;
            Hashtable parameters = null;
            // Signing has to follow this call, because the default query parameters it adds are
            // part of the signature base string.
            yahooHttp.GetUriWithDefaultParams(uri, ref fullUri, ref parameters);
            // Each prepare replaces the header held by the shared helper, so it has to be called
            // for the very request it signs.
            yahooHttp.setAuthorization_header = getAuthorizationHeader(httpMethod, fullUri);
            return fullUri;
        }

        /// <summary>
        /// The OAuth 1.0a Authorization header (HMAC-SHA1) of a request to fullUrl with the access token.
        /// </summary>
        public string getAuthorizationHeader(string httpMethod, string fullUrl)
        {
            SortedDictionary<string, string> oauth = getOAuthParams(AuthToken);
            oauth["oauth_signature"] = getSignature(httpMethod, fullUrl, oauth, AuthTokenSecret);
            // The realm goes only into the header; it is not in the signed parameter set.
            StringBuilder header = new StringBuilder("OAuth realm=\"yahooapis.com\"");
            foreach (KeyValuePair<string, string> pair in oauth)
            {
                header.AppendFormat(",{0}=\"{1}\"", pair.Key, Uri.EscapeDataString(pair.Value));
            }
            return header.ToString();
        }

        private SortedDictionary<string, string> getOAuthParams(string token)
        {
            SortedDictionary<string, string> oauth = new SortedDictionary<string, string>(StringComparer.Ordinal);
            oauth["oauth_consumer_key"] = Consumer.Key;
            // A fresh 32-hex-digit GUID on each call keeps every nonce distinct.
            oauth["oauth_nonce"] = Guid.NewGuid().ToString("N");
            oauth["oauth_signature_method"] = "HMAC-SHA1";
            // Whole seconds since the Unix epoch in UTC; the cast to long drops the fraction.
            oauth["oauth_timestamp"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            if (!string.IsNullOrEmpty(token))
            {
                oauth["oauth_token"] = token;
            }
            oauth["oauth_version"] = "1.0";
            return oauth;
        }

        /// <summary>
        /// HMAC-SHA1 of the signature base string: the method, the address without its query, and every
        /// parameter (the query's and the OAuth ones), encoded and sorted.
        /// </summary>
        protected string getSignature(string httpMethod, string fullUrl, IDictionary<string, string> oauthParams, string tokenSecret)
        {
            Uri uri = new Uri(fullUrl);
            List<string> pairs = new List<string>();
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            // ParseQueryString decodes the query, so the values are encoded again below; a name
            // that appears twice yields one pair whose value is its values joined by a comma.
            foreach (string key in query.AllKeys)
            {
                pairs.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(query[key]));
            }
            foreach (KeyValuePair<string, string> pair in oauthParams)
            {
                pairs.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
            }
            // The sort is an ordinal one over whole encoded "name=value" strings, so the query's
            // parameters and the OAuth ones interleave into one list.
            pairs.Sort(StringComparer.Ordinal);
            string baseUri = uri.Scheme + "://" + uri.Authority.ToLowerInvariant() + uri.AbsolutePath;
            // The joined parameter string is escaped once more as a whole, so each '=' inside it
            // appears as %3D and each '&' as %26.
            string baseString = httpMethod.ToUpperInvariant() + "&" + Uri.EscapeDataString(baseUri) + "&" + Uri.EscapeDataString(string.Join("&", pairs));
            // The escaped consumer secret and the escaped token secret are joined by '&'; a null
            // token secret leaves the key ending in '&'.
            string key2 = Uri.EscapeDataString(Consumer.Secret) + "&" + Uri.EscapeDataString(tokenSecret ?? "");
            // ASCII is enough here, because both strings are percent-encoded by this point.
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key2)))
            {
                // The 20-byte HMAC-SHA1 digest encodes to a 28-character Base64 string.
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
        }
        #endregion request
    }
}
