using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using OAuth;

namespace DrareNo.Box {
	/// <summary>
	/// Implements the necessary methods for using the OAuth API of the Box api.
	/// Uses the method of OAuth 2 authentication.
	/// </summary>
	public class OAuthBrokerBoxDelegate : OAuthBrokerDelegateBase {
		#region Constants

		/// <summary>
		///  Url to Box API
		/// </summary>
		private const string ApiEndpoint = "https://api.box.com/2.0/";

		/// <summary>
		///  Url to Box login
		/// </summary>
		private const string LoginEndpoint = "https://www.box.com/api/oauth2/authorize";

		/// <summary>
		///  Url to Box get token endpoint
		/// </summary>
		private const string TokenEndpoint = "https://www.box.com/api/oauth2/token";

		/// <summary>
		/// The client id
		/// </summary>
		private const string DefaultClientId = "YOUR_CLIENT_ID";

		/// <summary>
		/// The client secret
		/// </summary>
		private const string DefaultClientSecret = "YOUR_CLIENT_SECRET";

		/// <summary>
		/// The callback url for this application
		/// </summary>
		private const string DefaultCallback = @"http://localhost:8689/oauth/";

		#endregion
		#region Private members
		/// <summary>
		/// The accesstoken. 
		/// </summary>
		private string _oauthToken;

		/// <summary>
		/// The refreshtoken. 
		/// </summary>
		private string _oauthRefreshToken;

		/// <summary>
		/// The state value sent with the authorization request.
		/// </summary>
		private string _oauthState;

		#endregion
		#region Properties

		/// <summary>
		/// The base api url.
		/// </summary>
		public override string ApiEndpointUrl {
			get { return ApiEndpoint; }
		}
		#endregion
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the OAuthBrokerBoxDelegate class.
		/// </summary>
		public OAuthBrokerBoxDelegate(string consumerkey = DefaultClientId, string consumerSecret = DefaultClientSecret, string callback = DefaultCallback) : base(consumerkey, consumerSecret, callback) {
		}

		#endregion

		#region Methods

		/// <summary>
		///  Return the url for Authorization
		/// </summary>
		/// <returns> url for authorization </returns>
// ReSharper disable once InconsistentNaming
		public override string GetAuthorizationUrl() {
			// A fresh state is generated on every call, so only the most recently built URL can
			// pass the check in GetAuthorizationCode. An earlier URL's redirect is rejected.
			_oauthState = CreateState();
			// The client id, callback and state are appended without URL encoding. Any value
			// containing characters such as '&' or '#' would change the query.
			string parameters = "response_type=code&client_id=" + ConsumerKey +"&redirect_uri=" + Callback +"&state="+_oauthState;
			return LoginEndpoint+"?"+ parameters;
		}

		/// <summary>
		/// Creates a random value for the state parameter.
		/// </summary>
		private static string CreateState() {
			// 16 random bytes become 32 hex characters once the dashes from BitConverter are
			// removed. For example, "0A-1B-..." becomes "0A1B...".
			var bytes = new byte[16];
			using (var rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(bytes);
			}
			return BitConverter.ToString(bytes).Replace("-", "");
		}
		
		/// <summary>
		/// Returns the access token and refresh token as a JSON string.
		/// </summary>
		/// <returns>The JSON formatted tokens.</returns>
		public override string GetToken() {
			var jsonOAuth = new BoxOAuthJsonString() { OAuthToken = _oauthToken, OAuthRefreshToken =_oauthRefreshToken};
			return JsonHelper.ToJson(jsonOAuth);
		}

		/// <summary>
		/// Stores the accessToken in the box container
		/// </summary>
		/// <param name="path">The final part of RegistryKey (usually the applicationname)</param>
		/// <param name="userId">The Userid for the current user
		/// (optional if single user application)</param>
// ReSharper disable once InconsistentNaming
		public override bool SaveToken(string path, string userId) {
			// Nothing is written without an access token. The refresh token is written only when
			// present, so an older stored refresh token can survive beside a newer access token.
			if (String.IsNullOrEmpty(_oauthToken)) {
				return false;
			}

			SetValue("box", "oauth_token", _oauthToken, path, userId);

			if (!String.IsNullOrEmpty(_oauthRefreshToken)) {
				SetValue("box", "oauth_refresh_token", _oauthRefreshToken, path, userId);
			}

			return true;
		}

		/// <summary>
		/// Deletes the accessToken from Registry.
		/// </summary>
		/// <param name="path">The final part of RegistryKey (usually the applicationname)</param>
		/// <param name="userId">The Userid for the current user
		/// (optional if single user application)</param>
// ReSharper disable once InconsistentNaming
		public override bool DeleteToken(string path, string userId) {

			// Both values are deleted unconditionally, and the method always reports success.
			DeleteValue("box", "oauth_token", path, userId);
			DeleteValue("box", "oauth_refresh_token", path, userId);

			return true;
		}

		/// <summary>
		/// Receives authorization token (code) and refreshtoken from the redirect url.
		/// </summary>
		/// <param name="url">
		/// The redirect url containing values for authentication.
		/// </param>
		/// <returns>
		/// True if values are available, false otherwise.
		/// </returns>
// ReSharper disable once InconsistentNaming
		public override bool GetAuthorizationCode(string url) {
			// The state is compared only when this instance built the authorization URL. With no
			// stored state, such as a new instance, any redirect carrying a code is accepted. On a
			// mismatch the code is cleared, so ExchangeAuthorizationCode fails early.
			if (!String.IsNullOrEmpty(_oauthState) && !_oauthState.Equals(GetParameterFromUrl(url, "state"), StringComparison.Ordinal)) {
				_oauthToken = null;
				return false;
			}
			// Until the exchange, _oauthToken holds the short-lived authorization code, not an
			// access token. GetAccessCode and SaveToken would therefore return or store the code
			// if called before ExchangeAuthorizationCode.
			_oauthToken = GetParameterFromUrl(url, "code");
			return (!String.IsNullOrEmpty(_oauthToken));
		}

		/// <summary>
		/// Will exchange authorization code (request token from oauth1) to the actual accesstoken.
		/// </summary>
		/// <returns>
		/// True when access token is available, false otherwise.
		/// </returns>
		public override bool ExchangeAuthorizationCode() {

			if (String.IsNullOrEmpty(_oauthToken)) {
				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = ErrorCode.TokenParseUnknownError;
				ErrorMessage.Text = Language.TokenParseUnknownErrorText;
				return false;
			}

			// The authorization code, client id, secret and redirect_uri are sent unencoded,
			// unlike in RefreshToken. The redirect_uri must match the value sent in
			// GetAuthorizationUrl, which here is the same Callback.
			string postData = "grant_type=authorization_code" +
			                  "&code=" + _oauthToken + 
			                  "&client_id=" + ConsumerKey + 
							  "&client_secret=" + ConsumerSecret +
							  "&redirect_uri="+Callback;
			string response = PostWithContent(TokenEndpoint, postData, GetAccessTokenError);
			if (String.IsNullOrEmpty(response)) {
				return false;
			}

			// The result is not null-checked before use. A response that does not parse to the
			// token contract would fail here instead of returning false.
			var jsonToken = JsonHelper.FromJson<JsonBoxAccessToken>(response);

			_oauthToken = jsonToken.AccessToken;
			// The refresh token is overwritten even if the response lacks one. A previously held
			// refresh token is then lost until the next full sign-in.
			_oauthRefreshToken = jsonToken.RefreshToken;

			if (String.IsNullOrEmpty(_oauthToken)) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the current access token.
		/// </summary>
		/// <returns>
		/// A string representing the access tokens.
		/// </returns>
		public override string GetAccessCode() {
			return _oauthToken;
		}

		/// <summary>
		/// Sets the token from a full token string (that has been saved to some storage earlier)
		/// </summary>
		/// <param name="token">
		/// The token string.
		/// </param>
		/// <returns>
		/// True if parsing went well, false otherwise.
		/// </returns>
		public override bool SetToken(string token) {
			// This parses the JSON produced by GetToken. A null result leaves the current tokens
			// untouched.
			var oauth = JsonHelper.FromJson<BoxOAuthJsonString>(token);
			if (oauth != null)
			{
				_oauthToken = oauth.OAuthToken;
				_oauthRefreshToken = oauth.OAuthRefreshToken;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Get the token from Registry (assuming that the last save has taken place).
		/// </summary>
		public override bool SetToken(string path, string userId) {
			// Both fields are replaced from storage even when the values are missing. Success
			// depends on the access token alone, so a missing refresh token makes a later
			// RefreshToken fail.
			_oauthToken = GetValue("box", "oauth_token", path, userId);
			_oauthRefreshToken = GetValue("box", "oauth_refresh_token", path, userId);
			return !String.IsNullOrEmpty(_oauthToken);
		}



		/// <summary>
		/// Gets details about Access Token WebExceptions.
		/// </summary>
		/// <param name="wex">
		/// The Web exception.
		/// </param>
// ReSharper disable once InconsistentNaming
		private void GetAccessTokenError(WebException wex) {
			// Return this error by default.
			JsonError.Code = ErrorCode.TokenError.ToString();
			// These defaults stand when the failure has no HTTP response, such as a connection
			// error. ErrorMessage.Text is not set on that path.
			JsonError.Details.Code = ErrorCode.TokenExpired.ToString();
			JsonError.Details.Message = ErrorCode.TokenExpired.ToString();
			ErrorMessage.Level = ErrorLevel.Error;
			ErrorMessage.Code = ErrorCode.TokenExpired;

			using (var httpResponse = wex.Response as HttpWebResponse) {
				if (httpResponse == null) {
					return;
				}

				HttpStatusCode code = httpResponse.StatusCode;
				// 401 maps to TokenInvalid. Every other status code is reported as TokenExpired.
				JsonError.Code = (code == HttpStatusCode.Unauthorized) ? ErrorCode.TokenInvalid.ToString() : ErrorCode.TokenExpired.ToString();
				JsonError.Details.StatusCode = code.ToString();
				ErrorMessage.Code = (code == HttpStatusCode.Unauthorized) ? ErrorCode.TokenInvalid : ErrorCode.TokenExpired;
				ErrorMessage.Text = Language.TokenBadOrExpiredText;

				// With no WWW-Authenticate header, the error is read from the JSON body. Only an
				// "invalid_grant" error changes the code; any other body leaves the status-based
				// code.
				string header = wex.Response.Headers["WWW-Authenticate"];
				if (header == null) {
					using (Stream data = httpResponse.GetResponseStream()) {
						// ReSharper disable once AssignNullToNotNullAttribute
						using(var sr = new StreamReader(data)) {
							{
								header = sr.ReadToEnd();
								var error = JsonHelper.FromJson<JsonBoxError>(header);
								if(error != null && "invalid_grant".Equals(error.Error)) {
									JsonError.Code = ErrorCode.TokenInvalid.ToString();
									JsonError.Details.Message = error.ErrorDescription;
								}
								return;
							}
						}
					}
				}

				// Ok, we had a header text let's try to get the values to the JSONError
				string[] keyValues = header.Split(',');
				{
					String error = null;
					String errorDescription = null;

					foreach (string keyValue in keyValues) {
						if (keyValue.IndexOf("=", StringComparison.Ordinal) > -1) {
							string[] splitValues = keyValue.Trim().Split('=');
							if (splitValues.Length == 2) {
								string key = splitValues[0];
								string value = splitValues[1];

								if (key.Equals("error", StringComparison.InvariantCultureIgnoreCase)) {
									// This strips the first and last characters, assumed to be
									// quotes. For example, "invalid_token" (with its quotes)
									// becomes invalid_token. A value shorter than two characters
									// would throw.
									error = value.Substring(1, value.Length - 2);
								}
								else if (key.Equals("error_description", StringComparison.InvariantCultureIgnoreCase)) {
									errorDescription = value.Substring(1, value.Length - 2);
								}
							}
						}
					}

					if (!String.IsNullOrEmpty(error)) {
						JsonError.Details.Code = error;
					}
					if (!String.IsNullOrEmpty(errorDescription)) {
						JsonError.Details.Message = errorDescription;
					}
				}
			}
		}

		/// <summary>
		/// Does a really simple call to verify that the accesstoken (the token) is valid.
		/// </summary>
		/// <returns>
		/// True if the accesstoken is valid, false otherwise.
		/// </returns>
// ReSharper disable once InconsistentNaming
		public override bool CheckAccessCode() {

			// No request is made without a token. The same error shape is set as for an API
			// failure, so callers see one consistent result.
			if (String.IsNullOrEmpty(_oauthToken)) {
				JsonError.Code = ErrorCode.Unknown.ToString();
				JsonError.Details.Code = ErrorCode.TokenUnknownError.ToString();
				JsonError.Details.Message = "Missing token";
				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = ErrorCode.TokenUnknownError;
				ErrorMessage.Text = "Missing token";
			}
			else {
				JsonError.Code = ErrorCode.None.ToString();
				GetBoxError();
			}

			// GetBoxError changes the None code set before the request only when the call fails.
			return (JsonError.Code == ErrorCode.None.ToString());
		}

		/// <summary>
		/// Refreshes the AccessToken using the refresh_token.
		/// </summary>
		public override bool RefreshToken() {

			if (String.IsNullOrEmpty(_oauthRefreshToken)) {
				JsonError.Code = ErrorCode.Unknown.ToString();
				JsonError.Details.Code = ErrorCode.TokenUnknownError.ToString();
				JsonError.Details.Message = "Refresh token is missing or empty.";
				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = ErrorCode.TokenUnknownError;
				ErrorMessage.Text = "Refresh token is missing or empty.";
				return false;
			}

			// The refresh request, unlike the code exchange, URL-encodes each value and sends no
			// redirect_uri.
			string postData = "grant_type=refresh_token" +
			                  "&refresh_token=" + EncodeUrl(_oauthRefreshToken) +
			                  "&client_id=" + EncodeUrl(ConsumerKey) +
			                  "&client_secret=" + EncodeUrl(ConsumerSecret);

			string response = null;
			try { 
				// The handler fills JsonError before the exception is swallowed here. The
				// empty-response branch then surfaces JsonError.Details.Message as
				// ErrorMessage.Text.
				response = PostWithContent(TokenEndpoint, postData, GetRefreshTokenError);
			}
			catch(WebException) {

			}
			if (String.IsNullOrEmpty(response)) {
				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = ErrorCode.TokenInvalid;
				ErrorMessage.Text = JsonError.Details.Message;
				return false;
			}


			var jsonToken = JsonHelper.FromJson<JsonBoxAccessToken>(response);
			// Both tokens must be present. The service issues a new refresh token on each refresh,
			// and keeping the old one would break the next refresh.
			if (jsonToken == null || String.IsNullOrEmpty(jsonToken.AccessToken) || String.IsNullOrEmpty(jsonToken.RefreshToken)) {
				JsonError.Code = ErrorCode.TokenUnknownError.ToString();
				JsonError.Details.Code = ErrorCode.TokenUnknownError.ToString();
				JsonError.Details.Message = "Unable to parse response.";
				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = ErrorCode.TokenUnknownError;
				ErrorMessage.Text = "Unable to parse response.";
				return false;
			}

			// The fields are updated only after validation, so a failed refresh keeps the previous
			// tokens.
			_oauthToken = jsonToken.AccessToken;
			_oauthRefreshToken = jsonToken.RefreshToken;

			return true;
		}

		/// <summary>
		/// Gets details about RefreshToken WebExceptions.
		/// </summary>
		/// <param name="wex">
		/// The Web exception.
		/// </param>
// ReSharper disable once InconsistentNaming
		private void GetRefreshTokenError(WebException wex) {
			using (var httpResponse = wex.Response as HttpWebResponse) {

				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = ErrorCode.TokenExpired;
				// JsonError is left unchanged when no HTTP response exists. Its earlier contents
				// then reach ErrorMessage.Text in RefreshToken.
				ErrorMessage.Text = "Unknown";

				if (httpResponse == null) {
					return;
				}

				HttpStatusCode code = httpResponse.StatusCode;
				JsonError.Code = (code == HttpStatusCode.Unauthorized) ? ErrorCode.TokenInvalid.ToString() : ErrorCode.TokenExpired.ToString();
				JsonError.Details.StatusCode = code.ToString();
				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = (code == HttpStatusCode.Unauthorized) ? ErrorCode.TokenInvalid : ErrorCode.TokenExpired;
				// Unlike GetAccessTokenError, a status other than 401 gets the literal text
				// "Unknown" rather than a localized message.
				ErrorMessage.Text = (code == HttpStatusCode.Unauthorized) ? Language.TokenBadOrExpiredText : "Unknown";

				string header = wex.Response.Headers["WWW-Authenticate"];
				if (header == null) {
					using (Stream data = httpResponse.GetResponseStream()) {
						using (var sr = new StreamReader(data)) {
							// ReSharper disable once AssignNullToNotNullAttribute
							{
								header = sr.ReadToEnd();
								var error = JsonHelper.FromJson<JsonBoxError>(header);
								if(error != null && "invalid_grant".Equals(error.Error)) {
									JsonError.Code = ErrorCode.TokenInvalid.ToString();
									JsonError.Details.Message = error.ErrorDescription;
								}
								return;
							}
						}
					}
				}

				// Ok, we had a header text let's try to get the values to the JSONError
				string[] keyValues = header.Split(',');
				{
					String error = null;
					String errorDescription = null;

					foreach (string keyValue in keyValues) {
						if (keyValue.IndexOf("=", StringComparison.Ordinal) > -1) {
							string[] splitValues = keyValue.Trim().Split('=');
							if (splitValues.Length == 2) {
								string key = splitValues[0];
								string value = splitValues[1];

								if (key.Equals("error", StringComparison.InvariantCultureIgnoreCase)) {
									error = value.Substring(1, value.Length - 2);
								}
								else if (key.Equals("error_description", StringComparison.InvariantCultureIgnoreCase)) {
									errorDescription = value.Substring(1, value.Length - 2);
								}
							}
						}
					}

					if (!String.IsNullOrEmpty(error)) {
						JsonError.Details.Code = error;
					}
					if (!String.IsNullOrEmpty(errorDescription)) {
						JsonError.Details.Message = errorDescription;
					}
				}
			}
		}

		/// <summary>
		/// Calls the api and sets the JSON formatted error from the resulting Web Exception.
		/// </summary>
		private void GetBoxError() {
			try {
				// "users/me" serves as a lightweight request. Any successful response counts as a
				// valid token, and the response is closed at once without being read.
				HttpWebRequest apiRequest = GetApiRequest("users/me", "GET");
				WebResponse apiResponse = apiRequest.GetResponse();

				apiResponse.Close();
			}
            catch (Exception ex)
            {
				// Return this error by default.
				JsonError.Code = ErrorCode.TokenError.ToString();
				JsonError.Details.Code = ErrorCode.TokenExpired.ToString();
				JsonError.Details.Message = ErrorCode.TokenExpired.ToString();
				ErrorMessage.Level = ErrorLevel.Error;
				ErrorMessage.Code = ErrorCode.TokenExpired;
				ErrorMessage.Text = Language.Unknown;

				// Will be WebException when error has occurred
				var wex = ex as WebException;
				if (wex != null) {

					string header = null;
					using (var httpResponse = wex.Response as HttpWebResponse) {
						if (httpResponse != null) {
							HttpStatusCode code = httpResponse.StatusCode;

							JsonError.Code = (code == HttpStatusCode.Unauthorized) ? ErrorCode.TokenInvalid.ToString() : ErrorCode.TokenExpired.ToString();
							JsonError.Details.StatusCode = code.ToString();
							ErrorMessage.Code = (code == HttpStatusCode.Unauthorized) ? ErrorCode.TokenInvalid : ErrorCode.TokenExpired;
							ErrorMessage.Text = (code == HttpStatusCode.Unauthorized) ? Language.TokenBadOrExpiredText : Language.Unknown;

							header = wex.Response.Headers["WWW-Authenticate"];
						}
					}

					// Unlike the token handlers, the response body is not read here. Without a
					// header, the exception's own message becomes the detail.
					if (String.IsNullOrEmpty(header)) {
						JsonError.Details.Message = wex.Message;
						return;
					}

					// Ok, we had a header text let's try to get the values to the JSONError
					string[] keyValues = header.Split(',');
					{
						String error = null;
						String errorDescription = null;

						foreach (string keyValue in keyValues) {
							if (keyValue.IndexOf("=", StringComparison.Ordinal) > -1) {
								string[] splitValues = keyValue.Trim().Split('=');
								if (splitValues.Length == 2) {
									string key = splitValues[0];
									string value = splitValues[1];

									if (key.Equals("error", StringComparison.InvariantCultureIgnoreCase)) {
										error = value.Substring(1, value.Length - 2);
									}
									else if (key.Equals("error_description", StringComparison.InvariantCultureIgnoreCase)) {
										errorDescription = value.Substring(1, value.Length - 2);
									}
								}
							}
						}

						if (!String.IsNullOrEmpty(error)) {
							JsonError.Details.Code = error;
						}
						if (!String.IsNullOrEmpty(errorDescription)) {
							JsonError.Details.Message = errorDescription;
						}
					}
				}
			}
		}
		#endregion
		#region JSON data contracts

		/// <summary>
		/// Holds the Box flavour values from request for accesstoken.
		/// </summary>
		[DataContract]
// ReSharper disable once InconsistentNaming
		private class JsonBoxAccessToken {

			/// <summary>
			/// Gets or sets the AccessToken.
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "access_token")]
			public String AccessToken { get; set; }

			/// <summary>
			/// Gets or sets the RefreshToken.
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "refresh_token")]
			public String RefreshToken { get; set; }

			/// <summary>
			/// Gets or sets the ExpiresIn.
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "expires_in")]
			public String ExpiresIn { get; set; }

			/// <summary>
			/// Gets or sets the RestrictedTo
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "restricted_to")]
			public String RestrictedTo { get; set; }

			/// <summary>
			/// Gets or sets TokenType
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "token_type")]
			public String TokenType { get; set; }
		}

		/// <summary>
		/// Holds the error values from request for authorization.
		/// </summary>
		[DataContract]
		private class JsonBoxError {

			/// <summary>
			/// Gets or sets the type error.
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "error")]
			public String Error { get; set; }

			/// <summary>
			/// Gets or sets descriptive text to this error type.
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "error_description")]
			public String ErrorDescription { get; set; }
		}

		/// <summary>
		/// Holds the Box private container values.
		/// </summary>
		[DataContract]
		private class BoxOAuthJsonString {

			/// <summary>
			/// Gets or sets the AccessToken.
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "oauthToken")]
			public String OAuthToken { get; set; }

			/// <summary>
			/// Gets or sets the RefreshToken.
			/// </summary>
			[DataMember(EmitDefaultValue = false, Name = "oauthRefreshToken")]
			public String OAuthRefreshToken { get; set; }
		}

		#endregion
	}
}
