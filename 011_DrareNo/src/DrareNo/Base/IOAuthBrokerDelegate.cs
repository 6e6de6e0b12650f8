/*
 * Defines what an OAuth broker delegate must offer. That covers consumer credentials, a callback
 * and an API endpoint, building HTTP requests, and the authorization-code steps. It also covers
 * token storage by path and user, validity and refresh checks, and access to errors and the
 * current user.
 */
using System.Collections.Generic;
using System.Net;

namespace DrareNo.Base
{
    public interface IOAuthBrokerDelegate
    {
        string ConsumerKey { get; }

        string ConsumerSecret { get; }

        string Callback { get; set; }

        string ApiEndpointUrl { get; }

        bool TokenIsValid { get; }

        /// <summary>
        /// Write-only: a proxy can be assigned through this interface but not read back.
        /// </summary>
        WebProxy Proxy { set; }

        HttpWebRequest GetApiRequest(string resource, string method, string alternativeEndpointUrl);

        HttpWebRequest GetRequest(string url, string method);

        string GetAuthorizationUrl();

        bool GetAuthorizationCode(string url);

        bool ExchangeAuthorizationCode();

        string GetAccessToken();

        bool SetTokens(string token);

        /// <summary>
        /// Takes a path and a user id, the same pair that SaveTokens and DeleteTokens take; the
        /// other overload takes a single token string.
        /// </summary>
        bool SetTokens(string path, string userId);

        bool HasTokens();

        bool CheckAccessToken();

        bool RefreshAccessToken();

        string GetTokens();

        void ClearTokens();

        List<string> GetLogins(string section, string path);

        string GetTokenPart(string part);

        bool SaveTokens(string path, string userId);

        bool DeleteTokens(string path, string userId);

        string GetError();

        ErrorMessage GetErrorMessage();

        void SetUser(User user);

        User GetUser();
    }
}
