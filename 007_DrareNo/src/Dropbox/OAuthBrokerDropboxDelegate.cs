/*
 * Implements the OAuth 2 authorization-code flow against Dropbox on top of
 * OAuthBrokerDelegateBase. GetAuthorizationUrl builds the login URL with a random state.
 * GetAuthorizationCode checks that state in the redirect URL and keeps the code, and
 * ExchangeAuthorizationCode posts the code and puts the returned access token in the same
 * _oauthToken field. The token is saved or loaded through base-class value storage or a JSON
 * string. CheckAccessCode tests it against the current-account API and records failures in
 * JsonError.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using OAuth;

namespace DrareNo.DropBox
{
    public class OAuthBrokerDropboxDelegate : OAuthBrokerDelegateBase
    {
        /// <summary>
        /// Holds the authorization code until ExchangeAuthorizationCode, then the access token; it
        /// is set to null after a state mismatch.
        /// </summary>
        private string _oauthToken;
        /// <summary>
        /// Set only by GetAuthorizationUrl; while it is null, GetAuthorizationCode skips the state
        /// check.
        /// </summary>
        private string _state;
        private const string ApiEndpoint = "https://api.dropboxapi.com/2/";
        private const string LoginEndpoint = "https://www.dropbox.com/oauth2/authorize";
        private const string TokenEndpoint = "https://api.dropbox.com/oauth2/token";
        private const string DefaultClientId = "YOUR_DROPBOX_CLIENT_ID";
        private const string DefaultClientSecret = "YOUR_DROPBOX_CLIENT_SECRET";
        private const string DefaultCallback = "http://localhost/oauth/";

        public override string ApiEndpointUrl { get { return ApiEndpoint; } }

        public OAuthBrokerDropboxDelegate(string consumerkey = DefaultClientId, string consumerSecret = DefaultClientSecret, string callback = DefaultCallback)
            : base(consumerkey, consumerSecret, callback)
        {
        }

        #region OAuth Setup
        public override string GetAuthorizationUrl()
        {
            // A new state is made on every call, so a redirect must match the most recently built
            // URL.
            _state = CreateState();
            var query = $"response_type=code&client_id={ConsumerKey}&redirect_uri={Callback}&state={_state}";
            return $"{LoginEndpoint}?{query}";
        }

        private static string CreateState()
        {
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);
            // 16 random bytes become 32 hex characters; BitConverter yields for example "0A-FF",
            // and removing the dashes gives "0AFF".
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        [DataContract]
        private class DropboxOAuthJsonString
        {
            [DataMember(EmitDefaultValue = false, Name = "oauthToken")]
            public string OAuthToken { get; set; }
        }
        /// <summary>
        /// Serializes only the token under the JSON name oauthToken, the same shape
        /// SetToken(string) reads back; with EmitDefaultValue false a null token gives an empty
        /// object.
        /// </summary>
        public override string GetToken()
        {
            var d = new DropboxOAuthJsonString
            {
                OAuthToken = _oauthToken,
            };
            return DropboxHelper.ToJson(d);
        }

        public override bool SaveToken(string path, string userId)
        {
            // Nothing is written when no token is held, and the caller gets false.
            if (_oauthToken == null) return false;

            SetValue("dropbox", "oauth_token", _oauthToken, path, userId);
            return true;
        }

        public override bool DeleteToken(string path, string userId)
        {
            // Removes both the oauth_token and oauth_token_secret keys of the dropbox section and
            // reports true in every case.
            DeleteValue("dropbox", "oauth_token", path, userId);
            DeleteValue("dropbox", "oauth_token_secret", path, userId);
            return true;
        }

        public override bool GetAuthorizationCode(string url)
        {
            // Ordinal comparison; on mismatch the stored value is cleared, so a following exchange
            // has no code to send.
            if (_state != null && !string.Equals(GetParameterFromUrl(url, "state"), _state, StringComparison.Ordinal))
            {
                _oauthToken = null;
                return false;
            }
            _oauthToken = GetParameterFromUrl(url, "code");
            // True only when the redirect URL carried a non-empty code.
            return !string.IsNullOrEmpty(_oauthToken);
        }

        public override bool ExchangeAuthorizationCode()
        {
            // The redirect_uri sent here is the same Callback used in the authorization URL.
            var post = $"grant_type=authorization_code&code={_oauthToken}&client_id={ConsumerKey}&client_secret={ConsumerSecret}&redirect_uri={Callback}";
                        var jsonAccessToken = Post(TokenEndpoint, post, GetAccessTokenError);

            // An empty or null reply ends the exchange with false and leaves the code in
            // _oauthToken.
            if (string.IsNullOrEmpty(jsonAccessToken)) return false;
            var result = JsonHelper.FromJson<JsonDropboxAccessToken>(jsonAccessToken);
            // The authorization code is overwritten by the access token, so after a successful
            // exchange GetAccessCode returns the token.
            _oauthToken = result.AccessToken;
            return !string.IsNullOrEmpty(_oauthToken);
        }

        public override string GetAccessCode()
        {
            return _oauthToken;
        }

        public override bool SetToken(string token)
        {
            // Returns true whenever the JSON parses into an object, even if the token inside it is
            // null.
            var json = JsonHelper.FromJson<DropboxOAuthJsonString>(token);
            if (json != null)
            {
                _oauthToken = json.OAuthToken;
                return true;
            }
            return false;
        }

        public override bool SetToken(string path, string userId)
        {
            // Reads the same dropbox/oauth_token key that SaveToken writes.
            _oauthToken = GetValue("dropbox", "oauth_token", path, userId);
            return !string.IsNullOrEmpty(_oauthToken);
        }
        #endregion

        #region Private classes that define DropBox JSON results and error handling methods
        [DataContract]
        private class JsonDropboxAccessToken
        {
            [DataMember(EmitDefaultValue = false, Name = "access_token")]
            public string AccessToken { get; set; }
            [DataMember(EmitDefaultValue = false, Name = "account_id")]
            public string AccountId { get; set; }
            [DataMember(EmitDefaultValue = false, Name = "token_type")]
            public string TokenType { get; set; }
            [DataMember(EmitDefaultValue = false, Name = "uid")]
            public string Uid { get; set; }
        }

        /// <summary>
        /// Error callback handed to Post; it ignores the exception details and fills in fixed error
        /// codes.
        /// </summary>
        private void GetAccessTokenError(WebException wex)
        {
            JsonError.Code = ErrorCode.OAuthAccessTokenFailed.ToString();
            JsonError.Details.Code = ErrorCode.GetUserInfoFailed.ToString();
            JsonError.Details.Message = ErrorCode.GetUserInfoFailed.ToString();
        }
        #endregion

        public override bool CheckAccessCode()
        {
            // With no token, no request is made; the code set here is not Generic, so the method
            // returns false.
            if (string.IsNullOrEmpty(_oauthToken))
            {
                JsonError.Code = ErrorCode.StaleIrisReflectToken.ToString();
                JsonError.Details.Code = ErrorCode.NoToken.ToString();
                JsonError.Details.Message = "Missing token";
            }
            else
            {
                JsonError.Code = ErrorCode.Generic.ToString();
                GetDropBoxError();
            }
            // The success path of GetDropBoxError never sets JsonError.Code, so the Generic code
            // set before the request stays and this is true.
            return JsonError.Code == ErrorCode.Generic.ToString();
        }

        public override bool RefreshToken()
        {
            // Always records a CannotRefreshToken error and returns false.
            JsonError.Code = ErrorCode.CannotRefreshToken.ToString();
            JsonError.Details.Code = ErrorCode.NoToken.ToString();
            JsonError.Details.Message = "Dropbox token cannot be refreshed.";
            return false;
        }

        /// <summary>
        /// Probes users/get_current_account with the stored token; success only records the HTTP
        /// status, while any exception replaces JsonError's codes with failure values.
        /// </summary>
        private void GetDropBoxError()
        {
            try
            {
                // Now retrieve account information for this user
                var request = GetApiRequest("users/get_current_account", "POST");

                using (var response = request.GetResponse() as HttpWebResponse)
                    if (response != null) JsonError.Details.StatusCode = response.StatusCode.ToString();
            }
            catch (Exception ex)
            {
                // Defaults for failures that carry no HTTP response; they are refined below when
                // one exists.
                JsonError.Code = ErrorCode.OAuthAccessTokenFailed.ToString();
                JsonError.Details.Code = ErrorCode.GetUserInfoFailed.ToString();
                JsonError.Details.Message = ErrorCode.GetUserInfoFailed.ToString();
                var wex = ex as WebException;
                if (wex != null && wex.Response is HttpWebResponse)
                {
                    string response = null;
                    using (var wexresponse = wex.Response as HttpWebResponse)
                    {
                        var statusCode = wexresponse.StatusCode;
                        // A 401 maps to Unauthorized and any other status to GetUserInfoFailed.
                        JsonError.Code = statusCode == HttpStatusCode.Unauthorized ? ErrorCode.Unauthorized.ToString() : ErrorCode.GetUserInfoFailed.ToString();
                        JsonError.Details.Code = statusCode.ToString();
                        JsonError.Details.StatusCode = wexresponse.StatusCode.ToString();
                        using (var stream = wex.Response.GetResponseStream())
                        using (var reader = new StreamReader(stream))
                        {
                            response = reader.ReadToEnd();
                        }
                    }
                    // An empty body falls back to the exception message; otherwise Dropbox's error
                    // field is used, and if that JSON does not parse the message stays
                    // GetUserInfoFailed.
                    if (string.IsNullOrEmpty(response)) JsonError.Details.Message = wex.Message;
                    else
                    {
                        var error = JsonHelper.FromJson<JsonDropboxError>(response);
                        if (error != null) JsonError.Details.Message = error.Error;
                    }
                }
            }
        }

        [DataContract]
        private class JsonDropboxError
        {
            [DataMember(EmitDefaultValue = false, Name = "error")]
            public string Error { get; set; }
        }
    }
}
