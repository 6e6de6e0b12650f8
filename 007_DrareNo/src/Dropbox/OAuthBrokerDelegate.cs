/*
 * Runs the OAuth 2 authorization-code flow against a Dropbox account and keeps the resulting
 * tokens in the base-class properties AccessToken, RefreshToken and ExpiresAt (Unix milliseconds).
 * GetAuthorizationUrl creates a random state and builds the sign-in URL. GetAuthorizationCode
 * checks that state against the redirect URL and extracts the code. ExchangeAuthorizationCode then
 * trades the code for both tokens. Tokens saved earlier can be loaded with SetTokens instead.
 * Later calls refresh the access token with the refresh token or probe it against the
 * current-account API, and each failure is recorded through SetError with a false or empty result.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DrareNo.Core.Connector;
using DrareNo.Core.System;
using DrareNo.Core.Tools;

namespace DrareNo.Dropbox
{
    public class OAuthBrokerDelegate : OAuthBrokerDelegateBase
    {
        /// <summary>
        /// Shape of the token endpoint's JSON reply. Of its members only AccessToken, RefreshToken
        /// and ExpiresIn are read by this class.
        /// </summary>
        [DataContract]
        private class JsonDropboxAccessToken
        {
            [DataMember(EmitDefaultValue = false, Name = "access_token")]
            public string AccessToken { get; set; }

            /// <summary>
            /// Time in seconds
            /// </summary>
            [DataMember(EmitDefaultValue = false, Name = "expires_in")]
            public int ExpiresIn { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "token_type")]
            public string TokenType { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "scope")]
            public string Scope { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "account_id")]
            public string AccountId { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "team_id")]
            public string TeamId { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "refresh_token")]
            public string RefreshToken { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "id_token")]
            public string IdToken { get; set; }

            [DataMember(EmitDefaultValue = false, Name = "uid")]
            public string Uid { get; set; }
        }

        /// <summary>
        /// Base of API calls; a method path such as "users/get_current_account" is appended to it.
        /// </summary>
        private const string ApiEndpoint = "https://api.dropboxapi.com/2/";
        private const string LoginEndpoint = "https://www.dropbox.com/oauth2/authorize";
        /// <summary>
        /// Used by RefreshAccessToken; ExchangeAuthorizationCode builds its own token URL with a
        /// query string instead.
        /// </summary>
        private const string TokenEndpoint = "https://api.dropbox.com/oauth2/token";
        /// <summary>
        /// Constructor defaults used when the caller passes no app key, secret or callback.
        /// </summary>
        private const string DefaultClientId = "YOUR_APP_KEY";
        private const string DefaultClientSecret = "YOUR_APP_SECRET";
        private const string DefaultCallback = "http://localhost:8692/oauth/";

        public override string ApiEndpointUrl => ApiEndpoint;

        /// <summary>
        /// Hex text of 32 random bytes (64 characters), created in GetAuthorizationUrl and compared
        /// in GetAuthorizationCode; while empty, no state check is made.
        /// </summary>
        private string _authorizationState;

        public OAuthBrokerDelegate(string consumerKey = DefaultClientId,
            string consumerSecret = DefaultClientSecret,
            string callback = DefaultCallback)
            : base(consumerKey, consumerSecret, callback)
        {
            ExpiresAt = long.MaxValue; //token does not expire
        }

        //  GET https://www.dropbox.com/oauth2/authorize?
        //     response_type=code&
        //     client_id=APP_KEY&
        //     redirect_uri=REDIRECT_URI&
        //     state=STATE
        public override string GetAuthorizationUrl()
        {
            // Created only once per instance, so every URL this instance returns carries the same
            // state and any of their redirects passes the check.
            if (string.IsNullOrEmpty(_authorizationState))
                _authorizationState = System.Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

            // token_access_type=offline asks for a refresh token, which ExchangeAuthorizationCode
            // requires in the reply.
            var urlPart = string.Format("response_type=code&token_access_type=offline&client_id={0}&redirect_uri={1}&state={2}",
                           this.ConsumerKey, this.Callback, _authorizationState);

            return string.Format("https://www.dropbox.com/oauth2/authorize?{0}", urlPart);
        }

        /// <summary>
        /// Clears both tokens and puts ExpiresAt below every real timestamp, so the stored access
        /// token counts as expired. Returns false only if an assignment throws.
        /// </summary>
        public override bool ResetTokens()
        {
            try
            {
                AccessToken = null;
                RefreshToken = null;
                ExpiresAt = long.MinValue; //force access token refresh;
            }
            catch (System.Exception ex)
            {
                SetError(Core.System.ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "Failed to delete token.", ex);
                return false;
            }
            return true;
        }

        public override async Task<string> GetUser()
        {
            try
            {
                // Returns "DisplayName (Email)" for the signed-in account, or an empty string when
                // the reply parses to null or any step throws.
                var user = JsonHelper.FromJson<DropboxHelper.FullAccount>(await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "users/get_current_account"));
                if (user != null)
                {
                    return user.Name.DisplayName + " (" + user.Email + ")";
                }
                return "";
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// The state check applies only after GetAuthorizationUrl has run on this instance. A
        /// missing or different state (ordinal, so case-sensitive) clears AuthorizationCode, so a
        /// code read earlier cannot be exchanged afterwards.
        /// </summary>
        public override bool GetAuthorizationCode(string url)
        {
            if (!string.IsNullOrEmpty(_authorizationState))
            {
                var state = GetParameterFromUrl(url, "state");
                if (!string.Equals(state, _authorizationState, System.StringComparison.Ordinal))
                {
                    AuthorizationCode = null;
                    return false;
                }
            }

            // Returns true only when the redirect URL carries a non-empty code parameter.
            AuthorizationCode = GetParameterFromUrl(url, "code");

            if(!string.IsNullOrEmpty(AuthorizationCode))
                return true;
            return false;
        }

        public override async Task<bool> ExchangeAuthorizationCode()
        {
            if (string.IsNullOrEmpty(AuthorizationCode))
                return false;

            // Taken before the request, so network delay makes the computed expiry earlier, not
            // later.
            long now = Converter.ToUnixTimeMillis(System.DateTime.Now);
            
            var urlPart = string.Format("grant_type=authorization_code&code={0}&client_id={1}&client_secret={2}&redirect_uri={3}",
                           AuthorizationCode, this.ConsumerKey, this.ConsumerSecret, this.Callback);

            string url = string.Format("https://api.dropbox.com/oauth2/token?{0}", urlPart);
            

            // All parameters travel in the query string; the request body is null.
            string result = await RestHelper.RequestContentAsStringAsync(HttpMethod.Post, url, null);

            // The error is recorded but the method goes on; the parse and token checks below
            // decide the return value.
            if (string.IsNullOrEmpty(result))
                SetError(ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "POST request's result is missing or empty.");

            var json = JsonHelper.FromJson<JsonDropboxAccessToken>(result);

            if (json == null)
            {
                SetError(ErrorLevel.High, ErrorCode.InvalidFormat, "Invalid format", "Failed to parse Json.");
                return false;
            }

            // Both tokens must be present; on either failure none of the stored tokens or the
            // expiry is changed.
            if (string.IsNullOrEmpty(json.AccessToken))
            {
                SetError(ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "Access token is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(json.RefreshToken))
            {
                SetError(ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "Refresh token is missing or empty.");
                return false;
            }
            AccessToken = json.AccessToken;
            RefreshToken = json.RefreshToken;
            // ExpiresIn is seconds; for example 14400 gives now + 14,400,000 ms.
            ExpiresAt = now + json.ExpiresIn * 1000;

            return true;
        }

        /// <summary>
        /// Records an error when the token is empty but still returns it, so callers get null or ""
        /// rather than an exception.
        /// </summary>
        public override string GetAccessToken()
        {
            if (string.IsNullOrEmpty(AccessToken))
                SetError(ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "Access token is missing or empty.");
            return AccessToken;
        }

        /// <summary>
        /// Values are stored before they are checked, so a false return still leaves them in place.
        /// Missing tokens are logged at Debug level with NoError, treating them as a normal "not
        /// signed in" state.
        /// </summary>
        public override bool SetTokens(string accessToken, string refreshToken, long expiresAt)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpiresAt = expiresAt;

            if (string.IsNullOrEmpty(AccessToken))
            {
                SetError(ErrorLevel.Debug, ErrorCode.NoError, "Token is missing or empty", "Access token is missing or empty.");
                return false;
            }

            if (string.IsNullOrEmpty(RefreshToken))
            {
                SetError(ErrorLevel.Debug, ErrorCode.NoError, "Token is missing or empty", "Refresh token is missing or empty.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks only at token presence; ExpiresAt is not considered.
        /// </summary>
        public override bool HasTokens()
        {
            if (!string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken))
                return true;

            return false;
        }
        /// <summary>
        /// Fails early without a network call when no access token is held. Otherwise validity is
        /// decided by a live API request.
        /// </summary>
        public override async Task<bool> CheckAccessToken()
        {
            if (string.IsNullOrEmpty(AccessToken))
            {
                SetError(ErrorLevel.High, ErrorCode.MissingConfiguration, "Missing configuration", "Access code is missing or empty.");
                return false;
            }

            return await GetDropBoxError();
        }

        public override async Task<bool> RefreshAccessToken()
        {
            if (string.IsNullOrEmpty(RefreshToken))
                SetError(ErrorLevel.High, ErrorCode.MissingCredentials, "Missing configuration", "Refresh token is missing or empty.");

            long now = Converter.ToUnixTimeMillis(System.DateTime.Now);

            // Sent as the request body; null fields become empty strings so the dictionary holds
            // no null values.
            var content = new Dictionary<string, string>
            {
                {"grant_type","refresh_token"},
                {"refresh_token",RefreshToken ?? ""},
                {"client_id",this.ConsumerKey ?? ""},
                {"client_secret",this.ConsumerSecret ?? ""}
            };

            string result;
            try
            {
                // Any exception from the request is reported as a bad or expired refresh token at
                // Medium level.
                result = await RestHelper.RequestContentAsStringAsync(HttpMethod.Post, TokenEndpoint, content);
            }
            catch
            {
                SetError(ErrorLevel.Medium, ErrorCode.InvalidAuthenticationToken, "Bad or expired token", "Invalid or expired refresh token.");
                return false;
            }
            if (string.IsNullOrEmpty(result))
            {
                SetError(ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "Unexpected empty result to refresh token request.");
                return false;
            }

            var json = JsonHelper.FromJson<JsonDropboxAccessToken>(result);
            if (json == null)
            {
                SetError(ErrorLevel.High, ErrorCode.InvalidFormat, "Invalid format", "Unable to parse response.");
                return false;
            }

            // Assigned before the check below, so an empty token in the reply replaces the
            // previous access token. The refresh token is kept as is; only the access token and
            // expiry change.
            AccessToken = json.AccessToken;
            ExpiresAt = now + json.ExpiresIn * 1000;

            if (string.IsNullOrEmpty(AccessToken))
            {
                SetError(ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "Access token is missing or empty.");
                return false;
            }
            if (string.IsNullOrEmpty(RefreshToken))
            {
                SetError(ErrorLevel.High, ErrorCode.UnexpectedResult, "Unexpected error", "Refresh token is missing or empty.");
                return false;
            }
            Logger.TraceVerbose("Dropbox.OAuthBrokerDelegate.RefreshToken:: Access token has been refreshed");

            return true;
        }
        /// <summary>
        /// Succeeds when the current-account request completes without throwing; the reply content
        /// is discarded. Any exception is recorded with its message and turns into false.
        /// </summary>
        private async Task<bool> GetDropBoxError()
        {
            try
            {
                await RestHelper.RequestApiContentAsStringAsync(HttpMethod.Post, ApiEndpointUrl + "users/get_current_account");
            }
            catch (System.Exception ex)
            {
                SetError(ErrorLevel.High, ErrorCode.InvalidAuthenticationToken, "Bad or expired token", ex.Message, ex);
                return false;
            }
            return true;
        }
    }

}
