using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using DrareNo.Base;

namespace DrareNo.DropBox
{
    /// <summary>
    /// Dropbox OAuth2 code flow with offline access: the code is exchanged for a short-lived
    /// access token and a refresh token, kept in the "dropbox" section under the user's id.
    /// </summary>
    public class OAuthBrokerDelegate : OAuthBrokerDelegateBase
    {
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

            [DataMember(EmitDefaultValue = false, Name = "refresh_token")]
            public string RefreshToken { get; set; }
        }

        private const string ApiEndpoint = "https://api.dropboxapi.com/2";
        private const string LoginEndpoint = "https://www.dropbox.com/oauth2/authorize";
        private const string TokenEndpoint = "https://api.dropbox.com/oauth2/token";
        private const string Section = "dropbox";

        public override string ApiEndpointUrl => GetUrl(ApiEndpoint);

        private string _authorizationState;

        public OAuthBrokerDelegate(string consumerKey, string consumerSecret, string callback)
            : base(consumerKey, consumerSecret, callback)
        {
            // ExpiresAt starts at long.MaxValue, so a delegate built but never signed in never
            // counts as expired. ExchangeAuthorizationCode and SetTokens overwrite it.
            ExpiresAt = long.MaxValue;
        }

        /// <summary>
        /// DRARENO_DROPBOX_URL, when set, replaces the scheme and host of a Dropbox address and
        /// keeps its path, e.g. "http://127.0.0.1:8680" turns "https://api.dropbox.com/oauth2/token"
        /// into "http://127.0.0.1:8680/oauth2/token".
        /// </summary>
        internal static string GetUrl(string url)
        {
            var host = Environment.GetEnvironmentVariable("DRARENO_DROPBOX_URL");
            return string.IsNullOrEmpty(host) ? url : host.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        public override string GetAuthorizationUrl()
        {
            // The state is made once and reused on later calls, so a link built twice still
            // matches the callback. It holds 32 random bytes as 64 hex characters.
            if (string.IsNullOrEmpty(_authorizationState))
            {
                var bytes = new byte[32];
                using (var rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(bytes);
                _authorizationState = BitConverter.ToString(bytes).Replace("-", string.Empty);
            }

            // token_access_type=offline asks for a refresh token. ExchangeAuthorizationCode fails
            // without one.
            var urlPart = string.Format("response_type=code&token_access_type=offline&client_id={0}&redirect_uri={1}&state={2}",
                           ConsumerKey, Callback, _authorizationState);

            return GetUrl(LoginEndpoint) + "?" + urlPart;
        }

        public override bool GetAuthorizationCode(string url)
        {
            // If no link was built, _authorizationState is empty and the state check is skipped,
            // so any code in the URL is accepted.
            if (!string.IsNullOrEmpty(_authorizationState))
            {
                var state = GetParameterFromUrl(url, "state");
                // On a mismatch the code is dropped, so a callback from another sign-in can't be
                // exchanged.
                if (!string.Equals(state, _authorizationState, StringComparison.Ordinal))
                {
                    OAuthCode = null;
                    return false;
                }
            }

            OAuthCode = GetParameterFromUrl(url, "code");
            return !string.IsNullOrEmpty(OAuthCode);
        }

        public override bool ExchangeAuthorizationCode()
        {
            if (string.IsNullOrEmpty(OAuthCode))
                return false;

            // The time is read before the request, so ExpiresAt is never later than the real
            // expiry.
            long now = Tools.ToUnixTimeMillis(DateTime.Now);

            var urlPart = string.Format("grant_type=authorization_code&code={0}&client_id={1}&client_secret={2}&redirect_uri={3}",
                           OAuthCode, ConsumerKey, ConsumerSecret, Callback);
            var json = JsonHelper.FromJson<JsonDropboxAccessToken>(Post(GetUrl(TokenEndpoint), urlPart));

            if (json == null)
            {
                SetError(ErrorLevel.Warning, ErrorCode.InvalidResponse, "Invalid format", "Failed to parse Json.");
                return false;
            }
            if (string.IsNullOrEmpty(json.AccessToken) || string.IsNullOrEmpty(json.RefreshToken))
            {
                SetError(ErrorLevel.Warning, ErrorCode.InvalidResponse, "Unexpected error", "Access or refresh token is missing or empty.");
                return false;
            }
            return SetTokens(json.AccessToken, json.RefreshToken, now + json.ExpiresIn * 1000L);
        }

        public override bool RefreshAccessToken()
        {
            long now = Tools.ToUnixTimeMillis(DateTime.Now);

            // The refresh request sends its parameters as a form body, while the code exchange
            // puts them in the URL query.
            var content = string.Format("grant_type=refresh_token&refresh_token={0}&client_id={1}&client_secret={2}",
                              EncodeUrl(OAuthRefreshToken), EncodeUrl(ConsumerKey), EncodeUrl(ConsumerSecret));
            JsonDropboxAccessToken json;
            try
            {
                json = JsonHelper.FromJson<JsonDropboxAccessToken>(PostWithContent(GetUrl(TokenEndpoint), content));
            }
            catch (Exception ex)
            {
                SetError(ErrorLevel.Info, ErrorCode.BadOrExpiredToken, "Bad or expired token", "Invalid or expired refresh token.", ex);
                return false;
            }
            if (string.IsNullOrEmpty(json?.AccessToken))
            {
                SetError(ErrorLevel.Warning, ErrorCode.InvalidResponse, "Unexpected error", "Access token is missing or empty.");
                return false;
            }

            // The refresh token is kept: the refresh response does not replace it.
            OAuthToken = json.AccessToken;
            ExpiresAt = now + json.ExpiresIn * 1000L;
            Logger.TraceVerbose("Dropbox.OAuthBrokerDelegate.RefreshAccessToken:: Access token has been refreshed");
            return true;
        }

        public override string GetAccessToken()
        {
            if (string.IsNullOrEmpty(OAuthToken))
                SetError(ErrorLevel.Warning, ErrorCode.InvalidResponse, "Unexpected error", "Access token is missing or empty.");
            return OAuthToken;
        }

        /// <summary>
        /// All three values are stored before they are checked. On false the delegate still holds
        /// whatever was passed in.
        /// </summary>
        private bool SetTokens(string accessToken, string refreshToken, long expiresAt)
        {
            OAuthToken = accessToken;
            OAuthRefreshToken = refreshToken;
            ExpiresAt = expiresAt;

            if (HasTokens())
                return true;
            SetError(ErrorLevel.Debug, ErrorCode.None, "Token is missing or empty", "Access or refresh token is missing or empty.");
            return false;
        }

        public override bool SetTokens(string token)
        {
            var json = JsonHelper.FromJson<JsonDropboxAccessToken>(token);
            return json != null && SetTokens(json.AccessToken, json.RefreshToken, ExpiresAt);
        }

        /// <summary>
        /// A stored token without its expiry counts as expired, so it is refreshed before use.
        /// </summary>
        public override bool SetTokens(string path, string userId)
        {
            long.TryParse(GetValue(path, Section, "expires_at", userId), out var expiresAt);
            return SetTokens(GetValue(path, Section, "oauth_token", userId), GetValue(path, Section, "oauth_refresh_token", userId), expiresAt);
        }

        public override string GetTokens()
        {
            return new JsonDropboxAccessToken { AccessToken = OAuthToken, RefreshToken = OAuthRefreshToken }.ToJson();
        }

        public override bool SaveTokens(string path, string userId)
        {
            if (!HasTokens())
                return false;
            SetValue(path, Section, "oauth_token", OAuthToken, userId);
            SetValue(path, Section, "oauth_refresh_token", OAuthRefreshToken, userId);
            SetValue(path, Section, "expires_at", ExpiresAt.ToString(), userId);
            return true;
        }

        public override bool DeleteTokens(string path, string userId)
        {
            DeleteValue(path, Section, "oauth_token", userId);
            DeleteValue(path, Section, "oauth_refresh_token", userId);
            DeleteValue(path, Section, "expires_at", userId);
            return true;
        }

        /// <summary>
        /// Both tokens must be non-empty. The expiry time is not checked.
        /// </summary>
        public override bool HasTokens()
        {
            return !string.IsNullOrEmpty(OAuthToken) && !string.IsNullOrEmpty(OAuthRefreshToken);
        }

        /// <summary>
        /// The token is checked by a real API call, so this needs the network.
        /// </summary>
        public override bool CheckAccessToken()
        {
            if (string.IsNullOrEmpty(OAuthToken))
            {
                SetError(ErrorLevel.Warning, ErrorCode.MissingConfiguration, "Missing configuration", "Access code is missing or empty.");
                return false;
            }
            try
            {
                GetResult(GetApiRequest("/users/get_current_account", "POST"));
            }
            catch (Exception ex)
            {
                SetError(ErrorLevel.Warning, ErrorCode.BadOrExpiredToken, "Bad or expired token", ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The user's id is the Dropbox account id; the name is shown as "Name (email)". Null when
        /// the account can't be read.
        /// </summary>
        public override User GetUser()
        {
            try
            {
                // get_current_account is sent as a POST with no body.
                var account = JsonHelper.FromJson<DropboxHelper.FullAccount>(GetResult(GetApiRequest("/users/get_current_account", "POST")));
                if (account != null)
                    return new User { Id = account.AccountId, Name = account.Name?.DisplayName + " (" + account.Email + ")" };
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
            return null;
        }
    }
}
