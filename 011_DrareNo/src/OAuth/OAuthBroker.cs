/*
 * Forwards OAuth work to an IOAuthBrokerDelegate and sequences its steps. Connect tries three
 * steps in order (check the current access code, refresh the token, authorize interactively) and
 * stops at the first that succeeds. The path/userId overloads load the token from storage first
 * and save it after a refresh or authorization. Authorization opens a browser dialog on a separate
 * STA thread. When the callback is a loopback URI, it first starts a static WebServer on that URI,
 * which the dialog thread stops afterwards.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using DrareNo;

namespace OAuth
{
    public class OAuthBroker
    {
        private readonly string _browserStyle;
        private readonly bool _interactive;
        private readonly IOAuthBrokerDelegate _delegate;
        /// <summary>
        /// Static, so one listener is shared by all broker instances; RunBrowserThread creates it
        /// and the dialog thread clears it when the dialog ends.
        /// </summary>
        private static WebServer _ws;

        public WebProxy Proxy
        {
            set
            {
                // The proxy is handed to the delegate and silently dropped when there is no
                // delegate.
                if (_delegate != null)
                {
                    _delegate.Proxy = value;
                }
            }
        }

        public OAuthBroker(IOAuthBrokerDelegate dlgt, bool interactive, string browserStyle = null)
        {
            _interactive = interactive;
            _delegate = dlgt;
            // An empty style is treated like none, leaving _browserStyle null for the browser
            // dialog.
            if (!string.IsNullOrEmpty(browserStyle))
            {
                _browserStyle = browserStyle;
            }
        }

        public HttpWebRequest GetApiRequest(string resource, string method = "GET")
        {
            return _delegate.GetApiRequest(resource, method);
        }

        /// <summary>
        /// Puts the body in result only for 200 OK; any other returned status leaves result empty.
        /// Error statuses usually make GetResponse throw a WebException, which is not caught here.
        /// </summary>
        public HttpStatusCode GetApiResponse(HttpWebRequest webRequest, out string result)
        {
            result = "";
            using (var response = (HttpWebResponse)webRequest.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }
                return response.StatusCode;
            }
        }

		public HttpStatusCode GetApiResponseStatus(HttpWebRequest webRequest)
		{
			using (var response = (HttpWebResponse)webRequest.GetResponse())
			{
				return response.StatusCode;
			}
		}

		public string GetAuthorizationUrl()
        {
            return _delegate.GetAuthorizationUrl();
        }

        public string GetToken(string url)
        {
            // Only a URL that starts with the callback is accepted. The code is then parsed and
            // exchanged, and the token is returned. The && chain stops at the first failing step
            // and yields null.
            return url.StartsWith(_delegate.Callback) &&
                   _delegate.GetAuthorizationCode(url) &&
                   _delegate.ExchangeAuthorizationCode()
                   ? _delegate.GetToken()
                   : null;
        }

        public bool CheckAccessCode()
        {
            return _delegate.CheckAccessCode();
        }

        public bool CheckAccessCode(string token)
        {
            // SetToken must succeed first, so the check runs against the given token.
            return _delegate.SetToken(token) && _delegate.CheckAccessCode();
        }

        public bool CheckAccessCode(string path, string userId)
        {
            return _delegate.SetToken(path, userId) && _delegate.CheckAccessCode();
        }

        public bool RefreshToken()
        {
            return _delegate.RefreshToken();
        }

        public bool RefreshToken(string tokenString)
        {
            return _delegate.SetToken(tokenString) && _delegate.RefreshToken();
        }

        public bool RefreshToken(string path, string userId)
        {
            // The refreshed token is written back under the same path and user id only if the
            // refresh succeeded.
            return _delegate.SetToken(path, userId) && _delegate.RefreshToken() && _delegate.SaveToken(path, userId);
        }

        public bool Connect(string tokenString)
        {
            // Each step runs only if the one before it failed. RefreshToken() takes no argument
            // here, so it works on whatever token the delegate holds after the SetToken attempt.
            return CheckAccessCode(tokenString) || RefreshToken() || Authorize();
        }

        public bool Connect(string path, string userId, bool getConsent = true)
        {
            // Because && binds tighter than ||, SaveToken runs only after a successful Authorize;
            // the refresh overload saves on its own.
            return CheckAccessCode(path, userId) ||
                   RefreshToken(path, userId) ||
                   Authorize() && _delegate.SaveToken(path, userId);
        }

        public bool ResetToken(string path = null, string userId = null)
        {
            return _delegate.DeleteToken(path, userId);
        }

        private bool Authorize()
        {
            // A non-interactive broker never shows the browser, so Connect returns false instead
            // of prompting.
            if (!_interactive)
            {
                return false;
            }
            var authorizationUrl = GetAuthorizationUrl();
            if (string.IsNullOrEmpty(authorizationUrl))
            {
                return false;
            }
            var result = RunBrowserThread(authorizationUrl);
            // Cancel and No abort the whole Connect with an exception rather than returning false.
            // Any other result except Yes, such as None, returns false.
            if (result == DialogResult.Cancel)
            {
                throw new Exception("Authorization canceled");
            }
            if (result == DialogResult.No)
            {
                throw new Exception("Authorization denied");
            }
            // The dialog was given _delegate.GetAuthorizationCode, and the exchange uses whatever
            // code the delegate holds after the dialog closes.
            return result == DialogResult.Yes && _delegate.ExchangeAuthorizationCode();
        }

        public string GetAccessCode()
        {
            return _delegate.GetAccessCode();
        }

        public string GetToken()
        {
            return _delegate.GetToken();
        }

        public string GetTokenPart(string part)
        {
            return _delegate.GetTokenPart(part);
        }

        public string GetError()
        {
            return _delegate.GetError();
        }

        public ErrorMessage GetErrorMessage()
        {
            return _delegate.GetErrorMessage();
        }

        private DialogResult RunBrowserThread(string url)
        {
            // An invalid callback URI or a listener that fails to start is ignored, and the dialog
            // still opens without a local listener.
            try
            {
                var uri = new Uri(_delegate.Callback);
                // The null check keeps a repeated call from starting a second listener on the same
                // prefix.
                if (uri.IsLoopback && _ws == null)
                {
                    _ws = new WebServer(new[] { _delegate.Callback }, SendResponse);
                    _ws.Run();
                }
            }
            catch (Exception)
            {
                //noop
            }
            // The thread lambda writes this value, and it is read only after Join, so the dialog
            // result is complete when returned.
            var result = DialogResult.None;
            var th = new System.Threading.Thread(() =>
              {
                  result = new DrareNo.Base.WebBrowser(url, _delegate.Callback, _delegate.GetAuthorizationCode, _browserStyle)
                      .ShowDialog();
                  // The thread pumps pending messages after the dialog closes, and the listener is
                  // stopped only after that returns.
                  Application.DoEvents();
                  if (_ws != null)
                  {
                      _ws.Stop();
                      _ws = null;
                  }
              });
            // The WinForms dialog and its browser control need a single-threaded apartment, which
            // must be set before Start.
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.Start();
            th.Join();
            return result;
        }

        /// <summary>
        /// Replies with an empty body to every request that reaches the loopback callback listener.
        /// </summary>
        private static string SendResponse(HttpListenerRequest request)
        {
            return "";
        }
    }
}
