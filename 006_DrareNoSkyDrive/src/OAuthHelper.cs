using System;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using DrareNo;
using DrareNo.Base;

namespace OAuth2
{
    /// <summary>
    /// Live sign-in of the SkyDrive wrapper, run by the program's own broker: Authorize opens the
    /// system browser, takes the code on the loopback callback and exchanges it at the token URL.
    /// When saveToken is set the token is kept in the INI file at tokenPath (the default store
    /// when null) and read from there again.
    /// </summary>
    public class OAuthHelper
    {
        // Live's own name for the signed-in account; the stored token is filed under it
        private const string UserId = "me";

        private readonly LiveBrokerDelegate _delegate;
        private readonly OAuthBroker _broker;
        private readonly bool _saveToken;
        private readonly string _tokenPath;

        public OAuthHelper(string tokenUrl, string clientId, string clientSecret, bool saveToken, string tokenPath)
        {
            _saveToken = saveToken;
            _tokenPath = tokenPath;
            _delegate = new LiveBrokerDelegate(tokenUrl, clientId, clientSecret, saveToken);
            _broker = new OAuthBroker(_delegate, true);
        }

        public void SetProxy(WebProxy proxy)
        {
            _broker.Proxy = proxy;
        }

        public string GetToken()
        {
            if (!_delegate.HasTokens() && _saveToken)
                _delegate.SetTokens(_tokenPath, UserId);
            return _delegate.GetAccessToken();
        }

        /// <summary>
        /// Waits for the broker's sign-in to complete (two minutes at most) and tells whether a
        /// token was obtained.
        /// </summary>
        public bool Authorize()
        {
            bool authorized = false;
            var done = new ManualResetEvent(false);
            EventHandler<OAuthBroker.AuthorizationArgs> completed = (sender, e) =>
            {
                if (sender != _broker) return;
                authorized = e.Authorized;
                done.Set();
            };
            OAuthBroker.AuthorizationCompleted += completed;
            try
            {
                _delegate.ClearTokens();
                _broker.Authorize(_tokenPath, UserId);
                done.WaitOne(TimeSpan.FromMinutes(2));
            }
            finally
            {
                OAuthBroker.AuthorizationCompleted -= completed;
            }
            return authorized;
        }

        /// <summary>
        /// Live OAuth 2.0 code flow for the broker.
        /// </summary>
        private class LiveBrokerDelegate : OAuthBrokerDelegateBase
        {
            private const string Section = "skydrive";
            private readonly string _tokenUrl;
            private readonly bool _saveToken;

            public LiveBrokerDelegate(string tokenUrl, string clientId, string clientSecret, bool saveToken)
                : base(clientId, clientSecret, "http://localhost:8690/oauth/")
            {
                _tokenUrl = tokenUrl;
                _saveToken = saveToken;
            }

            public override string ApiEndpointUrl => DrareNo.SkyDrive.Wrapper.GetUrl("https://apis.live.net/v5.0/");

            public override string GetAuthorizationUrl()
            {
                return DrareNo.SkyDrive.Wrapper.GetUrl("https://login.live.com/oauth20_authorize.srf") +
                       $"?client_id={EncodeUrl(ConsumerKey)}&scope=wl.skydrive_update&response_type=code&redirect_uri={EncodeUrl(Callback)}";
            }

            public override bool GetAuthorizationCode(string url)
            {
                OAuthCode = GetParameterFromUrl(url, "code");
                return !string.IsNullOrEmpty(OAuthCode);
            }

            public override bool ExchangeAuthorizationCode()
            {
                if (string.IsNullOrEmpty(OAuthCode)) return false;
                var json = PostWithContent(_tokenUrl, $"client_id={EncodeUrl(ConsumerKey)}&redirect_uri={EncodeUrl(Callback)}" +
                    $"&client_secret={EncodeUrl(ConsumerSecret)}&code={EncodeUrl(OAuthCode)}&grant_type=authorization_code");
                OAuthToken = JsonHelper.FromJson<LiveToken>(json)?.AccessToken;
                return HasTokens();
            }

            public override string GetAccessToken()
            {
                return OAuthToken;
            }

            public override bool SetTokens(string token)
            {
                OAuthToken = token;
                return HasTokens();
            }

            public override bool SetTokens(string path, string userId)
            {
                OAuthToken = GetValue(path, Section, "oauth_token", userId);
                return HasTokens();
            }

            public override bool HasTokens()
            {
                return !string.IsNullOrEmpty(OAuthToken);
            }

            public override bool CheckAccessToken()
            {
                return HasTokens() && GetUser() != null;
            }

            public override string GetTokens()
            {
                return OAuthToken;
            }

            public override bool SaveTokens(string path, string userId)
            {
                if (!_saveToken || !HasTokens()) return false;
                SetValue(path, Section, "oauth_token", OAuthToken, userId);
                return true;
            }

            public override bool DeleteTokens(string path, string userId)
            {
                DeleteValue(path, Section, "oauth_token", userId);
                return true;
            }

            public override User GetUser()
            {
                var me = JsonHelper.FromJson<LiveUser>(Get(ApiEndpointUrl + "me?access_token=" + EncodeUrl(OAuthToken)));
                return me == null ? null : new User { Id = me.Id, Name = me.Name };
            }

            [DataContract]
            private class LiveToken
            {
                [DataMember(Name = "access_token", EmitDefaultValue = false)]
                public string AccessToken { get; set; }
            }

            [DataContract]
            private class LiveUser
            {
                [DataMember(Name = "id", EmitDefaultValue = false)]
                public string Id { get; set; }

                [DataMember(Name = "name", EmitDefaultValue = false)]
                public string Name { get; set; }
            }
        }
    }
}

namespace OAuth.Browser
{
    // The sign-in browser is the system one, opened by DrareNo.Base.OAuthBroker.
}
