using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using DrareNo.Base;

namespace DrareNo.GoogleDrive
{
	/// <summary>
	/// Google's OAuth 2 code flow for installed programs, with offline access: the code is
	/// exchanged for a short-lived access token and a refresh token, kept in the "googledrive"
	/// section under the user's id. The user is the Drive account that the Drive API v3 names.
	/// </summary>
	internal class OAuthBrokerDelegate : OAuthBrokerDelegateBase
	{
		[DataContract]
		class JsonGoogleAccessToken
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

		[DataContract]
		class JsonAbout
		{
			[DataMember(Name = "user")]
			public JsonUser User { get; set; }
		}

		[DataContract]
		class JsonUser
		{
			[DataMember(Name = "displayName")]
			public string DisplayName { get; set; }

			[DataMember(Name = "emailAddress")]
			public string EmailAddress { get; set; }

			[DataMember(Name = "permissionId")]
			public string PermissionId { get; set; }
		}

		const string ApiEndpoint = "https://www.googleapis.com/drive/v3";
		const string LoginEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
		const string TokenEndpoint = "https://oauth2.googleapis.com/token";
		const string Scope = "https://www.googleapis.com/auth/drive";
		const string Section = "googledrive";

		public override string ApiEndpointUrl => GetUrl(ApiEndpoint);

		string _authorizationState;

		public OAuthBrokerDelegate(string consumerKey, string consumerSecret, string callback)
			: base(consumerKey, consumerSecret, callback)
		{
			// A delegate that never signed in never counts as expired.
			ExpiresAt = long.MaxValue;
		}

		/// <summary>
		/// DRARENO_GOOGLE_URL, when set, replaces the scheme and host of a Google address and keeps
		/// its path, e.g. "http://127.0.0.1:8680" turns "https://oauth2.googleapis.com/token" into
		/// "http://127.0.0.1:8680/token".
		/// </summary>
		internal static string GetUrl(string url)
		{
			var host = Environment.GetEnvironmentVariable("DRARENO_GOOGLE_URL");
			return string.IsNullOrEmpty(host) ? url : host.TrimEnd('/') + new Uri(url).PathAndQuery;
		}

		public override string GetAuthorizationUrl()
		{
			// The state is made once, so a link built twice still matches the callback.
			if(string.IsNullOrEmpty(_authorizationState))
			{
				var bytes = new byte[32];
				using(var rng = new RNGCryptoServiceProvider())
					rng.GetBytes(bytes);
				_authorizationState = BitConverter.ToString(bytes).Replace("-", string.Empty);
			}

			// access_type=offline with prompt=consent asks for a refresh token on every sign-in.
			return GetUrl(LoginEndpoint) + string.Format("?response_type=code&access_type=offline&prompt=consent&client_id={0}&redirect_uri={1}&scope={2}&state={3}",
				EncodeUrl(ConsumerKey), EncodeUrl(Callback), EncodeUrl(Scope), _authorizationState);
		}

		public override bool GetAuthorizationCode(string url)
		{
			// A callback whose state is not this sign-in's brings no code.
			if(!string.IsNullOrEmpty(_authorizationState) && !string.Equals(GetParameterFromUrl(url, "state"), _authorizationState, StringComparison.Ordinal))
			{
				OAuthCode = null;
				return false;
			}

			var code = GetParameterFromUrl(url, "code");
			OAuthCode = code == null ? null : Uri.UnescapeDataString(code);
			return !string.IsNullOrEmpty(OAuthCode);
		}

		public override bool ExchangeAuthorizationCode()
		{
			if(string.IsNullOrEmpty(OAuthCode))
				return false;

			// Read before the request, so ExpiresAt is never later than the real expiry.
			long now = Tools.ToUnixTimeMillis(DateTime.Now);
			var content = string.Format("grant_type=authorization_code&code={0}&client_id={1}&client_secret={2}&redirect_uri={3}",
				EncodeUrl(OAuthCode), EncodeUrl(ConsumerKey), EncodeUrl(ConsumerSecret), EncodeUrl(Callback));
			var json = JsonHelper.FromJson<JsonGoogleAccessToken>(PostWithContent(GetUrl(TokenEndpoint), content));
			if(string.IsNullOrEmpty(json?.AccessToken) || string.IsNullOrEmpty(json.RefreshToken))
			{
				SetError(ErrorLevel.Warning, ErrorCode.InvalidResponse, "Unexpected error", "Access or refresh token is missing or empty.");
				return false;
			}
			return SetTokens(json.AccessToken, json.RefreshToken, now + json.ExpiresIn * 1000L);
		}

		public override bool RefreshAccessToken()
		{
			long now = Tools.ToUnixTimeMillis(DateTime.Now);
			var content = string.Format("grant_type=refresh_token&refresh_token={0}&client_id={1}&client_secret={2}",
				EncodeUrl(OAuthRefreshToken), EncodeUrl(ConsumerKey), EncodeUrl(ConsumerSecret));
			JsonGoogleAccessToken json;
			try
			{
				json = JsonHelper.FromJson<JsonGoogleAccessToken>(PostWithContent(GetUrl(TokenEndpoint), content));
			}
			catch(Exception ex)
			{
				SetError(ErrorLevel.Info, ErrorCode.BadOrExpiredToken, "Bad or expired token", "Invalid or expired refresh token.", ex);
				return false;
			}
			if(string.IsNullOrEmpty(json?.AccessToken))
			{
				SetError(ErrorLevel.Warning, ErrorCode.InvalidResponse, "Unexpected error", "Access token is missing or empty.");
				return false;
			}

			// The refresh token stays: Google sends none with a refreshed access token.
			OAuthToken = json.AccessToken;
			ExpiresAt = now + json.ExpiresIn * 1000L;
			return true;
		}

		public override string GetAccessToken()
		{
			return OAuthToken;
		}

		bool SetTokens(string accessToken, string refreshToken, long expiresAt)
		{
			OAuthToken = accessToken;
			OAuthRefreshToken = refreshToken;
			ExpiresAt = expiresAt;
			return HasTokens();
		}

		public override bool SetTokens(string token)
		{
			var json = JsonHelper.FromJson<JsonGoogleAccessToken>(token);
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
			return new JsonGoogleAccessToken { AccessToken = OAuthToken, RefreshToken = OAuthRefreshToken }.ToJson();
		}

		public override bool SaveTokens(string path, string userId)
		{
			if(!HasTokens())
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

		public override bool HasTokens()
		{
			return !string.IsNullOrEmpty(OAuthToken) && !string.IsNullOrEmpty(OAuthRefreshToken);
		}

		public override bool CheckAccessToken()
		{
			return GetUser() != null;
		}

		/// <summary>
		/// The user's id is the permission id of the Drive account; the name is shown as
		/// "Name (email)". Null when the account can't be read.
		/// </summary>
		public override User GetUser()
		{
			try
			{
				var about = JsonHelper.FromJson<JsonAbout>(GetResult(GetApiRequest("/about?fields=user")));
				if(about?.User != null)
					return new User { Id = about.User.PermissionId, Name = about.User.DisplayName + " (" + about.User.EmailAddress + ")" };
			}
			catch(Exception ex)
			{
				Logger.TraceException(ex);
			}
			return null;
		}
	}
}
