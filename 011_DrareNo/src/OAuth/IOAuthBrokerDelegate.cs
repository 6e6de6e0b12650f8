using System.Net;
using DrareNo;

namespace OAuth
{
    /// <summary>
    /// The provider-specific half of a sign-in flow that OAuthBroker drives.
    /// </summary>
    public interface IOAuthBrokerDelegate
    {
        string Callback { get; }

        WebProxy Proxy { set; }

        HttpWebRequest GetApiRequest(string resource, string method);

        string GetAuthorizationUrl();

        bool GetAuthorizationCode(string url);

        bool ExchangeAuthorizationCode();

        string GetAccessCode();

        string GetToken();

        string GetTokenPart(string part);

        bool SetToken(string token);

        bool SetToken(string path, string userId);

        bool CheckAccessCode();

        bool RefreshToken();

        bool SaveToken(string path, string userId);

        bool DeleteToken(string path, string userId);

        string GetError();

        ErrorMessage GetErrorMessage();
    }
}
