/*
 * Runs the OAuth 2 authorization-code flow against the Box API and keeps the resulting tokens in
 * the base class's AccessToken, RefreshToken and ExpiresAt properties. The intended order is
 * GetAuthorizationUrl, then GetAuthorizationCode on the redirect URL, then
 * ExchangeAuthorizationCode. GetAuthorizationUrl creates a random state that GetAuthorizationCode
 * checks, and ExchangeAuthorizationCode posts the code to the token endpoint. After that,
 * CheckAccessToken probes the API with the stored token and RefreshAccessToken swaps the refresh
 * token for a new pair. Failures are reported through SetError and a false result rather than by
 * throwing, except where a request call is left unguarded.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DrareNo.Core.Connector;
using DrareNo.Core.Tools;
using Converter = DrareNo.Core.Tools.Converter;
using ErrorCode = DrareNo.Core.System.ErrorCode;
using ErrorLevel = DrareNo.Core.System.ErrorLevel;
using BoxHelper = DrareNo.Box.Core.BoxHelper;

namespace DrareNo.Box
{
    /// <summary>
    /// Provider-specific half of the broker: the base class holds the credentials, tokens and error
    /// state, and this class fills in the Box endpoints and token JSON.
    /// </summary>
    public class OAuthBrokerDelegate : OAuthBrokerDelegateBase
    {
        #region Constants
        /// <summary>
        /// The server URL for Box API calls
        /// </summary>
        private const string ApiEndpoint = "https://api.box.com/2.0/";
        /// <summary>
        /// The URL that initiates authorization. You must configure Box to direct your users to this URL to start the OAuth process
        /// </summary>
        private const string LoginEndpoint = "https://www.box.com/api/oauth2/authorize";
        /// <summary>
        /// Both the code exchange and the refresh POST form fields here and parse the same
        /// JsonBoxAccessToken shape.
        /// </summary>
        private const string TokenEndpoint = "https://www.box.com/api/oauth2/token";
        /// <summary>
        /// Defaults for the constructor when a caller supplies no client id, secret or callback of
        /// its own.
        /// </summary>
        private const string DefaultClientId = "YOUR_BOX_CLIENT_ID";
        private const string DefaultClientSecret = "YOUR_BOX_CLIENT_SECRET";
        private const string DefaultCallback = "http://localhost:8689/oauth/";
        #endregion

        #region Properties
        /// <summary>
        /// Prefix for the relative paths "users/me" and "folders/0" used below.
        /// </summary>
        public override string ApiEndpointUrl => ApiEndpoint;
        #endregion

        /// <summary>
        /// Null until GetAuthorizationUrl runs, and while null GetAuthorizationCode skips the state
        /// check. Each new URL replaces it, so only a redirect from the latest URL matches.
        /// </summary>
        private string _authorizationState;

        #region Constructors
        public OAuthBrokerDelegate(string consumerKey = DefaultClientId,
                                   string consumerSecret = DefaultClientSecret,
                                   string callback = DefaultCallback)
            : base(consumerKey, consumerSecret, callback)
        {
        }
        #endregion

        #region OAuthBrokerDelegateBase overrides
        public override string GetAuthorizationUrl()
        {
            // 32 random bytes become 64 upper-case hex characters, and GetAuthorizationCode
            // compares them ordinally, so case must survive the round trip.
            _authorizationState = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // ConsumerKey and Callback are appended as they stand, so the query string is exactly
            // these four pairs in this order.
            var paramString = "response_type=code" +
                              "&client_id=" + ConsumerKey +
                              "&redirect_uri=" + Callback +
                              "&state=" + _authorizationState; // The "state" argument carries a random value that is checked on the redirect.
            var url = LoginEndpoint + "?" + paramString;

            return url;
        }

        /// <summary>
        /// Clears both tokens and sets ExpiresAt to Int64.MinValue, which lies before any real Unix
        /// millisecond time.
        /// </summary>
        public override bool ResetTokens()
        {
            try
            {
                AccessToken = null;
                RefreshToken = null;
                ExpiresAt = Int64.MinValue;
            }
            catch (Exception ex)
            {
                SetError(ErrorLevel.Error, DrareNo.Core.System.ErrorCode.InternalFailure,
                    "Unexpected error", "Failed to delete token.", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the signed-in account from "users/me" and formats it as "Name (Login)". A failed
        /// request, a parse error or a null result all yield an empty string.
        /// </summary>
        public override async Task<string> GetUser()
        {
            try
            {
                string restString = ApiEndpointUrl + "users/me";
                var json = await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Get, restString);

                var user = JsonHelper.FromJson<BoxHelper.BoxUser>(json);


                return user != null
                    ? user.Name + " (" + user.Login + ")"
                    : string.Empty;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Returns true only when the state matches (or no state was issued) and a non-empty "code"
        /// parameter is present. For example, a redirect carrying a stale state gives false even if
        /// it also carries a code.
        /// </summary>
        public override bool GetAuthorizationCode(string url)
        {
            if (_authorizationState != null &&
                !string.Equals(GetParameterFromUrl(url, "state"), _authorizationState, StringComparison.Ordinal))
            {
                // Clearing the code here keeps a code from an earlier redirect from being
                // exchanged after a mismatched one.
                AuthorizationCode = null;
                return false;
            }
            AuthorizationCode = GetParameterFromUrl(url, "code");
            return (!string.IsNullOrEmpty(AuthorizationCode));
        }

        public override async Task<bool> ExchangeAuthorizationCode()
        {
            if (string.IsNullOrEmpty(AuthorizationCode))
                return false;

            // Time is taken before the request, so ExpiresAt errs early by the request's latency.
            // With now = 1,000,000 ms and expires_in = 3600, ExpiresAt becomes 1,000,000 +
            // 3,600,000 = 4,600,000.
            var now = Converter.ToUnixTimeMillis(DateTime.Now);

            // Null credentials are sent as empty strings rather than left out of the form.
            var args = new Dictionary<string, string>
            {
                {"grant_type", "authorization_code"},
                {"code", AuthorizationCode ?? ""},
                {"client_id", ConsumerKey ?? ""},
                {"client_secret", ConsumerSecret ?? ""},
                {"redirect_uri", Callback ?? ""}
            };

            // This call is not wrapped in a try block, so a transport exception reaches the caller
            // instead of SetError.
            var jsonResponse = await RestHelper.RequestContentAsStringAsync(HttpMethod.Post, TokenEndpoint, args);

            // Check that post result is non empty.
            if (string.IsNullOrEmpty(jsonResponse))
            {
                SetError(ErrorLevel.Error, DrareNo.Core.System.ErrorCode.InternalFailure,
                    "Unexpected error", "POST request's result is missing or empty.");
                return false;
            }

            var jsonObject = JsonHelper.FromJson<JsonBoxAccessToken>(jsonResponse);
            if (jsonObject == null)
            {
                SetError(ErrorLevel.Error, ErrorCode.BadFormat, "Invalid format",
                    "Failed to parse result.");
                return false;
            }

            if (string.IsNullOrEmpty(jsonObject.AccessToken))
            {
                SetError(ErrorLevel.Error, DrareNo.Core.System.ErrorCode.InternalFailure,
                    "Unexpected error", "Access token is missing or empty.");
                return false;
            }

            if (string.IsNullOrEmpty(jsonObject.RefreshToken))
            {
                SetError(ErrorLevel.Error, DrareNo.Core.System.ErrorCode.InternalFailure,
                    "Unexpected error", "Refresh token is missing or empty.");
                return false;
            };

            // Tokens are assigned only after both checks pass, so a failed exchange leaves any
            // earlier tokens in place.
            AccessToken = jsonObject.AccessToken;
            RefreshToken = jsonObject.RefreshToken;
            ExpiresAt = now + (jsonObject.ExpiresIn * 1000);

            return true;
        }

        /// <summary>
        /// Returns the stored token as is, possibly null, without looking at ExpiresAt.
        /// </summary>
        public override string GetAccessToken()
        {
            return AccessToken;
        }

        /// <summary>
        /// Stores all three values before validating them, so even a call that returns false
        /// replaces the current tokens. A missing token is reported at Info level with
        /// ErrorCode.None.
        /// </summary>
        public override bool SetTokens(string accessToken, string refreshToken, long expiresAt)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpiresAt = expiresAt;

            if (string.IsNullOrEmpty(AccessToken))
            {
                SetError(ErrorLevel.Info, ErrorCode.None, "Token is missing or empty",
                    "Access token is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(RefreshToken))
            {
                SetError(ErrorLevel.Info, ErrorCode.None,
                    "Token is missing or empty", "Refresh token is missing or empty.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Presence check only: expired tokens still count.
        /// </summary>
        public override bool HasTokens()
        {
            return (!string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken));
        }

        /// <summary>
        /// Validity is judged by making a real API call through GetBoxError, not by comparing
        /// ExpiresAt with the clock.
        /// </summary>
        public override async Task<bool> CheckAccessToken()
        {
            if (string.IsNullOrEmpty(AccessToken))
            {
                SetError(ErrorLevel.Error, ErrorCode.MissingConfiguration, "Missing configuration",
                    "Access code is missing or empty.");
                return false;
            }
            return await GetBoxError();
        }

        public override async Task<bool> RefreshAccessToken()
        {
            if (string.IsNullOrEmpty(RefreshToken))
            {
                SetError(ErrorLevel.Error, ErrorCode.MissingRefreshToken, "Missing configuration",
                    "Refresh token is missing or empty.");
                return false;
            }
            
            var now = Converter.ToUnixTimeMillis(DateTime.Now);
            // Each value goes through EncodeUrl before it is handed to RestHelper, unlike the
            // exchange request above.
            var args = new Dictionary<string, string>
            {
                {"grant_type", "refresh_token"},
                {"refresh_token", EncodeUrl(RefreshToken) ?? ""},
                {"client_id", EncodeUrl(ConsumerKey) ?? ""},
                {"client_secret", EncodeUrl(ConsumerSecret) ?? ""},
            };

            string content;
            // Any exception from the POST is reported as a bad or expired token at Cancel level,
            // whatever its actual cause.
            try
            {
                content = await RestHelper.RequestContentAsStringAsync(HttpMethod.Post, TokenEndpoint, args);
            }
            catch
            {
                SetError(ErrorLevel.Cancel, ErrorCode.BadOrExpiredToken, "Bad or expired token",
                        "Invalid or expired refresh token.");
                return false;
            }
            if (string.IsNullOrEmpty(content))
            {
                SetError(ErrorLevel.Error, ErrorCode.InternalFailure, "Unexpected error",
                    "Unexpected empty result to refresh token request.");
                return false;
            }
            var jsonObject = JsonHelper.FromJson<JsonBoxAccessToken>(content);
            if (jsonObject == null)
            {
                SetError(ErrorLevel.Error, ErrorCode.BadFormat,
                    "Invalid format", "Unable to parse the refresh token response.");
                return false;
            }

            // Tokens are stored before they are checked, so a response lacking either one leaves
            // that property empty when false is returned.
            AccessToken = jsonObject.AccessToken;
            RefreshToken = jsonObject.RefreshToken;
            ExpiresAt = now + (jsonObject.ExpiresIn * 1000);

            if (string.IsNullOrEmpty(AccessToken))
            {
                SetError(ErrorLevel.Error, DrareNo.Core.System.ErrorCode.InternalFailure,
                    "Unexpected error", "Access token is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(RefreshToken))
            {
                SetError(ErrorLevel.Error, DrareNo.Core.System.ErrorCode.InternalFailure,
                    "Unexpected error", "Refresh token is missing or empty.");
                return false;
            }

            Logger.TraceVerbose("Box.OAuthBrokerDelegate.RefreshToken:: Access token has been refreshed");

            return true;
        }

        #endregion

        #region private methods
        /// <summary>
        /// Returns true when a GET of "folders/0" completes without an exception. Any exception is
        /// recorded as a bad or expired token with the exception's message.
        /// </summary>
        private async Task<bool> GetBoxError()
        {
            try
            {
                string restString = ApiEndpointUrl + "folders/0";

                await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Get, restString);

                return true;
            }
            catch (Exception e)
            {
                SetError(ErrorLevel.Error, ErrorCode.BadOrExpiredToken,
                    "Bad or expired token", e.Message, e);
                return false;
            }

        }
        #endregion

        #region JSON classes


        /// <summary>
        /// Mirrors the token endpoint's JSON response. Only AccessToken, RefreshToken and ExpiresIn
        /// are read here, with ExpiresIn in seconds multiplied by 1000 to reach the millisecond
        /// ExpiresAt.
        /// </summary>
        [DataContract]
        private class JsonBoxAccessToken
        {

            /// <summary>
            /// The actual access token.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "access_token")]
            public string AccessToken { get; set; }

            /// <summary>
            /// The refresh token. This token is used to get a new access token when the current one expires.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "refresh_token")]
            public string RefreshToken { get; set; }

            /// <summary>
            /// An access token's life (in seconds).
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "expires_in")]
            public int ExpiresIn { get; set; }

            /// <summary>
            /// Any restrictions placed on the access token.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "restricted_to")]
            public string RestrictedTo { get; set; }

            /// <summary>
            /// The type of the access token.
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "token_type")]
            public string TokenType { get; set; }
        }
        #endregion
    }
}
