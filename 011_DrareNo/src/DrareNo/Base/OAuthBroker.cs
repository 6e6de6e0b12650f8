/*
 * Wraps an IOAuthBrokerDelegate, which holds the OAuth tokens and builds requests, and adds an
 * interactive authorization flow and a set of HTTP helpers on top of it. Authorize checks its
 * preconditions, then runs RunAuthorizationThread on a task. That task starts a WebServer2 on a
 * loopback callback, opens the authorization URL in the system browser and polls until the server
 * stops authorizing. A continuation then exchanges the code, saves the tokens and raises the
 * static AuthorizationCompleted event, or reports failure if AbortAuthorization canceled the run.
 * The request helpers build an HttpWebRequest through the delegate, add headers and an optional
 * body, and pass it to a reader that turns WebException into ICException details through Append
 * and GetDetailedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrareNo.Base
{
    public class OAuthBroker
    {
        /// <summary>
        /// Payload of AuthorizationCompleted: whether tokens were obtained, and for which user id.
        /// The id is either the caller's value or one looked up through GetUser after a successful
        /// exchange.
        /// </summary>
        public class AuthorizationArgs : EventArgs
        {
            public bool Authorized { get; set; }
            public string UserId { get; set; }

            public AuthorizationArgs(bool authorized, string userId)
            {
                Authorized = authorized;
                UserId = userId;
            }
        }

        /// <summary>
        /// Set once in the constructor. When false, AuthorizeAsync throws before any token source,
        /// server or browser is started.
        /// </summary>
        private readonly bool _interactive;
        /// <summary>
        /// SVG markup placed inside the logo div of both result pages below.
        /// </summary>
        private const string IrisLogo =
            "<svg version=\"1.1\" id=\"CMYK\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" x=\"0px\" y=\"0px\"\r\n\t viewBox=\"0 0 1162.2 396.9\" style=\"enable-background:new 0 0 1162.2 396.9;\" xml:space=\"preserve\">\r\n<style type=\"text/css\">\r\n\t.st0{fill:#005693;}\r\n\t.st1{fill:#008093;}\r\n</style>\r\n<path class=\"st0\" d=\"M34.3,136.4c-11.1,0-20.1,9-20.1,20.1c0,11.1,9,20.1,20.1,20.1h60.8c2.5-14.4,7.3-28,14.2-40.3H34.3z\"/>\r\n<path class=\"st0\" d=\"M192.9,74.7H54.5c-11.1,0-20.1,9-20.1,20.1s9,20.1,20.1,20.1h70C142.1,94.9,165.9,80.4,192.9,74.7z\"/>\r\n<polygon class=\"st1\" points=\"219.3,13 219.3,13 219.3,13 \"/>\r\n<path class=\"st0\" d=\"M219.3,13L219.3,13H104c-11.1,0-20.1,9-20.1,20.1c0,11.1,9,20.1,20.1,20.1h230.4C302.8,28.1,262.9,13,219.3,13z\r\n\t\"/>\r\n<path class=\"st0\" d=\"M245.7,74.7c27.1,5.8,50.8,20.2,68.4,40.3h70.4c-7.4-14.7-16.7-28.2-27.5-40.3H245.7z\"/>\r\n<g>\r\n\t<path class=\"st1\" d=\"M393.6,135.9l-64.6,0c10.4,18.3,16.4,39.6,16.4,62.2c0,69.6-56.4,126.1-126.1,126.1c-29.4,0-56.4-10.1-77.9-27\r\n\t\tl0,0.1l-42.2,41.4l-0.1,0c32.3,27.7,74.3,44.4,120.2,44.4c102.2,0,185-82.8,185-185C404.3,176.2,400.6,155.3,393.6,135.9z\"/>\r\n\t<path class=\"st1\" d=\"M120.2,276L120.2,276c-16.8-21.5-27-48.5-27-78h-59c0,45.9,16.7,87.8,44.4,120.2l0.1-0.1L120.2,276z\"/>\r\n</g>\r\n<path class=\"st1\" d=\"M275.9,181c-18.8,3.2-36.7-9.5-39.9-28.3c-1.6-9.5,0.8-18.7,6-25.9c-11.1-3.6-23.1-4.9-35.4-2.9\r\n\tc-40.8,6.9-68.2,45.5-61.3,86.3c6.9,40.8,45.6,68.2,86.3,61.3c40.8-6.9,68.2-45.6,61.3-86.3c-0.6-3.6-1.8-6.9-2.8-10.3\r\n\tC286,177.9,281.3,180.1,275.9,181\"/>\r\n<path d=\"M1122.8,383h7.8v-19.5l17.4-29.4h-8.8l-12.4,21.6l-12.2-21.6h-9.2l17.4,29.6V383z M1060.2,383h7.6v-34.8L1092,383h6.5v-48.9\r\n\th-7.6v33.8l-23.5-33.8h-7.2V383z M1022.3,363.6l7.5-19.5l7.6,19.5H1022.3z M1007.1,383h7.9l4.5-11.8h20.8l4.5,11.8h8.2l-19.3-49.2\r\n\th-7.1L1007.1,383z M980.5,359.5v-17.6h9c5.8,0,9.5,3,9.5,8.7v0.1c0,5.1-3.6,8.7-9.5,8.7H980.5z M972.8,383h7.7v-15.7h8.7\r\n\tc9.7,0,17.6-5.7,17.6-16.7v-0.1c0-9.8-6.4-16.3-16.7-16.3h-17.3V383z M917.8,383h7.6v-34.9l13.7,22.9h0.2l13.9-23v35h7.7v-48.9h-8.2\r\n\tl-13.4,23.1L926,334.1h-8.2V383z M885.3,375.9c-8.7,0-14.9-7.8-14.9-17.3v-0.1c0-9.5,6.1-17.2,14.8-17.2c8.7,0,14.9,7.9,14.9,17.4\r\n\tv0.1C900.1,368.2,894,375.9,885.3,375.9 M885.2,383.8c13.5,0,23-11.5,23-25.3v-0.1c0-13.8-9.4-25.1-22.9-25.1\r\n\tc-13.5,0-23,11.5-23,25.3v0.1C862.3,372.5,871.7,383.8,885.2,383.8 M839.8,383.8c8.2,0,13.2-3.3,17.8-8.7l-5-5.6\r\n\tc-3.8,3.9-7.2,6.3-12.6,6.3c-8.4,0-14.5-7.7-14.5-17.3v-0.1c0-9.6,6.2-17.2,14.5-17.2c5,0,8.8,2.4,12.3,6.1l5-6.3\r\n\tc-4.2-4.5-9.1-7.6-17.2-7.6c-13.3,0-22.6,11.4-22.6,25.3v0.1C817.5,372.7,827,383.8,839.8,383.8 M751,383h7.6v-34.8l24.2,34.8h6.5\r\n\tv-48.9h-7.6v33.8l-23.5-33.8H751V383z M718.5,375.9c-8.7,0-14.9-7.8-14.9-17.3v-0.1c0-9.5,6.1-17.2,14.8-17.2\r\n\tc8.7,0,14.9,7.9,14.9,17.4v0.1C733.3,368.2,727.2,375.9,718.5,375.9 M718.4,383.8c13.5,0,23-11.5,23-25.3v-0.1\r\n\tc0-13.8-9.4-25.1-22.9-25.1c-13.5,0-23,11.5-23,25.3v0.1C695.5,372.5,704.9,383.8,718.4,383.8 M647.7,383h7.6v-34.8l24.2,34.8h6.5\r\n\tv-48.9h-7.6v33.8l-23.5-33.8h-7.1V383z M609.8,363.6l7.5-19.5l7.6,19.5H609.8z M594.6,383h7.9l4.5-11.8h20.8l4.4,11.8h8.2L621,333.8\r\n\th-7.2L594.6,383z M572.4,383.8c8.2,0,13.2-3.3,17.8-8.7l-5-5.6c-3.8,3.9-7.2,6.3-12.6,6.3c-8.4,0-14.5-7.7-14.5-17.3v-0.1\r\n\tc0-9.6,6.2-17.2,14.5-17.2c5,0,8.8,2.4,12.3,6.1l5-6.3c-4.2-4.5-9.1-7.6-17.2-7.6c-13.3,0-22.7,11.4-22.7,25.3v0.1\r\n\tC550,372.7,559.6,383.8,572.4,383.8 M495.1,363.6l7.5-19.5l7.6,19.5H495.1z M479.8,383h7.9l4.5-11.8H513l4.5,11.8h8.2l-19.3-49.2\r\n\th-7.2L479.8,383z\"/>\r\n<g>\r\n\t<path class=\"st0\" d=\"M500.2,13c-13.9,0-20.4,6.6-20.4,20.7v202.7c0,14.1,6.5,20.7,20.4,20.7c13.9,0,20.4-6.6,20.4-20.7V33.7\r\n\t\tC520.7,19.6,514.2,13,500.2,13z\"/>\r\n</g>\r\n<g>\r\n\t<path class=\"st0\" d=\"M856.5,13c-13.9,0-20.4,6.6-20.4,20.7v202.7c0,14.1,6.5,20.7,20.4,20.7s20.4-6.6,20.4-20.7V33.7\r\n\t\tC877,19.6,870.5,13,856.5,13z\"/>\r\n</g>\r\n<ellipse class=\"st0\" cx=\"551.4\" cy=\"244.7\" rx=\"12.6\" ry=\"12.4\"/>\r\n<ellipse class=\"st0\" cx=\"805.4\" cy=\"244.7\" rx=\"12.6\" ry=\"12.4\"/>\r\n<ellipse class=\"st0\" cx=\"907.6\" cy=\"244.7\" rx=\"12.6\" ry=\"12.4\"/>\r\n<ellipse class=\"st0\" cx=\"1135.4\" cy=\"244.7\" rx=\"12.6\" ry=\"12.4\"/>\r\n<g>\r\n\t<path class=\"st0\" d=\"M1049.1,115.9h-44.1c-19.1,0-32.5-12.1-32.5-29.4c0-17.6,13.4-29.8,32.5-29.8c0,0,77.6,0,78.3,0\r\n\t\tc14.1,0,20.7-6.5,20.7-20.4s-6.6-20.4-20.7-20.4l-78.7,0c-42.6,0-74.7,30.4-74.7,70.7c0,40.1,32.1,70.4,74.7,70.4h43\r\n\t\tc19.1,0,32.5,12.1,32.5,29.4c0,17.8-13.1,29.8-32.5,29.8H960c-14.1,0-20.7,6.5-20.7,20.4c0,13.9,6.6,20.4,20.7,20.4h88.4\r\n\t\tc43.1,0,74.3-29.6,74.3-70.3C1122.8,146.4,1091.1,115.9,1049.1,115.9z\"/>\r\n</g>\r\n<g>\r\n\t<path class=\"st0\" d=\"M772.9,229.5L772.9,229.5L751.8,182c-3.9-8.6-8.4-15.7-13.3-21c-3.4-3.6-6.9-6.6-10.6-8.9l-3.1-1.9l3.3-1.6\r\n\t\tc10.2-4.7,18.8-12.5,25.6-23c8-12.4,12.1-25.6,12.1-39.4c0-14.5-3.6-27.2-10.7-37.6c-7.1-10.4-16.5-18.6-28.1-24.3\r\n\t\tc-11.6-5.7-24.2-8.6-37.5-8.6h-72.8c-8.3,0-16.3,2.8-23.6,8.4c-7.4,5.6-11.1,13.9-11.1,24.6v189.1c0,13.5,6.4,19.5,20.7,19.5\r\n\t\tc14.3,0,20.7-6,20.7-19.5v-60.3c0-11.3,4.7-16.8,14.4-16.8H668c9.2,0,17.7,2.1,25.4,6.3c7.6,4.2,14,11.9,19,23l24,56.2\r\n\t\tc3.2,7.7,9,11.6,17.1,11.6c4.8,0,9.6-1.6,14.2-4.8c4.7-3.3,7.1-8.6,7.1-15.9C774.7,234.6,774.1,231.8,772.9,229.5z M711.7,114.7\r\n\t\tc-9,6.3-18.4,9.5-27.9,9.5h-48.3c-8.1,0-12.1-4.1-12.1-12.7V67c0-9.3,4.5-13.9,13.8-13.9h48.8c9.5,0,18.6,2.9,26.8,8.6\r\n\t\tc8.2,5.8,12.2,14.2,12.2,25.7C725.1,99.4,720.8,108.3,711.7,114.7z\"/>\r\n</g>\r\n</svg>";

        /// <summary>
        /// HTML that GetResponse returns when the local callback server reports success. It and
        /// DeniedPage differ only in the heading text.
        /// </summary>
        private const string SuccessPage =
            "<!DOCTYPE html><html><head><style> .card {   box-shadow: 0 4px 8px 0 rgba(0,0,0,0.2);   transition: 0.3s; background-color: #FFFFFF;} .card:hover {   box-shadow: 0 8px 16px 0 rgba(0,0,0,0.2); } .container {   padding: 2px 16px; } .center {   margin: 0;   position: absolute;   top: 25%;   left: 50%;   -ms-transform: translate(-50%, -50%);   transform: translate(-50%, -50%);   text-align: center; } .logo {    width: 30%;} body {    font-family: \"Roboto\", sans-serif; background-color: #00A1B5;} p {    color: #00A1B5;}</style><link rel=\"stylesheet\" href=\"https://fonts.googleapis.com/css?family=Roboto\"> </head><body> <div class=\"center\"><div class=\"card\"><div class=\"container\"><div class=\"logo\">" +
             IrisLogo +
             "</div><h1><b>Authorization successful!</b><div></div></h1><p>You may now close this page and go back to your application</p></div></div></div></body></html>";

        /// <summary>
        /// Page served by GetResponse when the callback server reports failure.
        /// </summary>
        private const string DeniedPage =
            "<!DOCTYPE html><html><head><style> .card {   box-shadow: 0 4px 8px 0 rgba(0,0,0,0.2);   transition: 0.3s; background-color: #FFFFFF;} .card:hover {   box-shadow: 0 8px 16px 0 rgba(0,0,0,0.2); } .container {   padding: 2px 16px; } .center {   margin: 0;   position: absolute;   top: 25%;   left: 50%;   -ms-transform: translate(-50%, -50%);   transform: translate(-50%, -50%);   text-align: center; } .logo {    width: 30%;} body {    font-family: \"Roboto\", sans-serif; background-color: #00A1B5;} p {    color: #00A1B5;}</style><link rel=\"stylesheet\" href=\"https://fonts.googleapis.com/css?family=Roboto\"> </head><body> <div class=\"center\"><div class=\"card\"><div class=\"container\"><div class=\"logo\">" +
             IrisLogo +
             "</div><h1><b>Authorization denied :-(</b><div></div></h1><p>You may now close this page and go back to your application</p></div></div></div></body></html>";

        /// <summary>
        /// Write-only. The value is handed to the delegate and silently dropped when the broker was
        /// built without one.
        /// </summary>
        public WebProxy Proxy
        {
            set
            {
                if (_delegate != null)
                    _delegate.Proxy = value;
            }
        }

        /// <summary>
        /// All token storage, URL building and request construction go through this delegate. Most
        /// public methods here are one-line forwards to it, so a null delegate makes them throw
        /// NullReferenceException.
        /// </summary>
        private readonly IOAuthBrokerDelegate _delegate;
        /// <summary>
        /// Replaced by each AuthorizeAsync call and read by AbortAuthorization, so only the latest
        /// run can be canceled.
        /// </summary>
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Assigned only when the callback is a loopback URI, and it stays set after a run ends.
        /// RunAuthorizationThread polls its Authorizing flag to learn when the browser round trip
        /// is over.
        /// </summary>
        private WebServer2 _webServer;

        public OAuthBroker (IOAuthBrokerDelegate brokerDelegate, bool interactive)
        {
            _interactive = interactive;
            _delegate = brokerDelegate;
        }

        public string GetAuthorizationUrl()
        {
            return _delegate.GetAuthorizationUrl();
        }

        /// <summary>
        /// Manual path for a redirect URL the caller obtained by other means. The URL must begin
        /// with the delegate's Callback, otherwise InvalidResponse is thrown rather than null
        /// returned. The delegate then parses the code from the URL and exchanges it. Returns the
        /// delegate's tokens string, or null if either step reports false.
        /// </summary>
        public string ExchangeAuthorizationCode(string url)
        {
            if (!url.StartsWith(_delegate.Callback))
                throw new ICException(ErrorCode.InvalidResponse, "Invalid authorization response URL");
            return !_delegate.GetAuthorizationCode(url) ||
                   !_delegate.ExchangeAuthorizationCode() ?
                   null : _delegate.GetTokens();
        }

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, this reads SetTokens &amp;&amp; (TokenIsValid ||
        /// (RefreshAccessToken &amp;&amp; SaveTokens)). Stored tokens are loaded first. A
        /// still-valid token returns true with no refresh. An expired one is refreshed and saved
        /// back under the same path and user. A failed load, refresh or save yields false.
        /// </summary>
        public bool CheckAccessToken(string path, string userId)
        {
            return _delegate.SetTokens(path, userId) && (_delegate.TokenIsValid ||
                 _delegate.RefreshAccessToken() && _delegate.SaveTokens(path, userId));
        }

        /// <summary>
        /// Uses the delegate passed in, not the broker's own. Null path and userId are passed to
        /// DeleteTokens as they are. Any exception becomes false, so callers cannot tell why
        /// deletion failed.
        /// </summary>
        public bool ResetTokens(IOAuthBrokerDelegate oauthBrokerDelegate, string path = null, string userId = null)
        {
            try
            {
                oauthBrokerDelegate.DeleteTokens(path, userId);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts authorization and returns without waiting. Exceptions thrown by AuthorizeAsync's
        /// precondition checks are discarded here. Because they happen before the task is created,
        /// no AuthorizationCompleted event is raised for them.
        /// </summary>
        public void Authorize(string path, string userId)
        {
            try
            {
                AuthorizeAsync(path, userId);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Despite its name this method is synchronous. It returns as soon as the work is queued on
        /// a thread-pool task.
        /// </summary>
        private void AuthorizeAsync(string path = null, string userId = null)
        {
            if (!_interactive)
                throw new ICException(ErrorCode.NotSupported, "Not supported", "Authorization cannot be claimed in non-interactive mode");

            var url = GetAuthorizationUrl();

            // An empty URL from the delegate stops the flow before any token source or task
            // exists.
            if (String.IsNullOrEmpty(url))
                throw new ICException(ErrorCode.InternalError, "Internal error", "Authorization url is null or empty");

            // A new source per call. Its token goes both to Task.Run and to
            // RunAuthorizationThread, so AbortAuthorization can stop the task from starting and
            // can also end the polling loop.
            _tokenSource = new CancellationTokenSource();
            // The first ContinueWith runs the exchange when the authorization task completes or
            // faults, but not when it is canceled. In the canceled case that continuation is
            // itself canceled, which is what lets the second, OnlyOnCanceled continuation raise a
            // failed AuthorizationCompleted. When the exchange runs, the second continuation is
            // skipped. Neither continuation inspects the antecedent's exception.
            Task.Run(async () => await RunAuthorizationThread(url, _tokenSource.Token), _tokenSource.Token)
                .ContinueWith(exchangeAuthorizationCodeTask => ExchangeAuthorizationCode(path, userId), TaskContinuationOptions.NotOnCanceled)
                .ContinueWith(authorizationCanceledTask => OnAuthorizationCompleted(new AuthorizationArgs(false, userId)), TaskContinuationOptions.OnlyOnCanceled);
        }

        /// <summary>
        /// Removes every subscriber. Because the event is static, this affects all broker instances
        /// at once.
        /// </summary>
        public static void ResetAuthorizationCompletedEvent()
        {
            AuthorizationCompleted = null;
        }

        /// <summary>
        /// Static, so one subscription hears completions from every OAuthBroker instance. It can be
        /// raised from a task continuation or from the thread that calls AbortAuthorization.
        /// </summary>
        public static event EventHandler<AuthorizationArgs> AuthorizationCompleted;

        //Exchange authorization code for tokens
        private void ExchangeAuthorizationCode(string path, string userId)
        {
            // Declared before the try so the finally reports whatever state was reached. If
            // GetUser or SaveTokens throws after a successful exchange, the event still carries
            // true.
            var isAuthorized = false;
            try
            {
                // Uses the code the delegate already holds. RunAuthorizationThread gave the local
                // server the delegate's GetAuthorizationCode, the same parse step the public
                // ExchangeAuthorizationCode calls before exchanging.
                isAuthorized = _delegate.ExchangeAuthorizationCode();
                if (isAuthorized)
                {
                    // Tokens are saved under a user id. When the caller gave none, the id is
                    // fetched through GetUser right after the exchange, and the event then reports
                    // that fetched id.
                    if (String.IsNullOrEmpty(userId))
                    {
                        User u = GetUser();
                        userId = u.Id;
                    }
                    // The boolean returned here is not consulted, so isAuthorized reflects only
                    // the exchange result.
                    _delegate.SaveTokens(path, userId);
                }

            }
            catch
            {
                // ignored
            }
            finally
            {
                // Runs on every path: success, a false exchange, or any exception.
                OnAuthorizationCompleted(new AuthorizationArgs(isAuthorized, userId));
            }
        }
        /// <summary>
        /// Passes this instance as sender even though the event is static, which lets handlers tell
        /// brokers apart.
        /// </summary>
        protected virtual void OnAuthorizationCompleted(AuthorizationArgs e)
        {
            AuthorizationCompleted?.Invoke(this, e);
        }
        /// <summary>
        /// Cancels the token and stops the local server, ignoring any error from either. It then
        /// always raises a failed completion for userId.
        /// </summary>
        public void AbortAuthorization(string userId)
        {
            try
            {
                // Both fields are null if Authorize never got far enough to create them.
                _tokenSource?.Cancel();
                _webServer?.Stop();
            }
            catch
            {
                // ignored
            }
            finally
            {
                OnAuthorizationCompleted(new AuthorizationArgs(false, userId));
            }
        }

        //Public  methods
        public bool RemoveAuthorization(string path, string userId)
        {
            // Deletes through the broker's own delegate, with the same false-on-exception behavior
            // as ResetTokens.
            return ResetTokens(_delegate, path, userId);
        }

        public string GetAccessCode()
        {
            // Returns the delegate's access token, whatever the method's name suggests.
            return _delegate.GetAccessToken();
        }

        public string GetTokens()
        {
            return _delegate.GetTokens();
        }

        public void ClearTokens()
        {
            _delegate.ClearTokens();
        }

        public string GetTokenPart(string part)
        {
            return _delegate.GetTokenPart(part);
        }

        public List<string> GetLogins(string path, string section)
        {
            return _delegate.GetLogins(path, section);
        }

        public string GetError()
        {
            return _delegate.GetError();
        }

        // Internal methods

        // Open URL in browser and launch a thread to request authorization code
        private async Task RunAuthorizationThread(string url, CancellationToken token)
        {
            // Launch web server in background.
            // Launch thread to query server for authorization response.
            try
            {
                // A malformed callback URI or any failure to create or start the server is
                // swallowed, and the browser is still opened. If no server was ever assigned, the
                // wait loop below is skipped and the task ends right after the browser launch.
                var callback = new Uri(_delegate.Callback);
                // Only a loopback redirect, such as one to localhost, can be received by a
                // listener on this machine. Any other callback gets no server.
                if (callback.IsLoopback)
                {
                    // The server listens on the callback prefix. It is given GetResponse to pick
                    // the reply page and the delegate's GetAuthorizationCode as its code handler.
                    _webServer = new WebServer2(new[] { _delegate.Callback }, GetResponse, _delegate.GetAuthorizationCode);
                    _webServer.Run();
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Launch browser; Mono's shell execute does not reach xdg-open on Linux, so it is called by name there
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", "\"" + url + "\"")
                : new ProcessStartInfo(url) { UseShellExecute = true });

            // Wait until authorization process has finished
            if (_webServer != null)
                while (!token.IsCancellationRequested &&
                            _webServer.Authorizing)
                {
                    // Polls every 100 ms. Task.Delay observes the token, so a cancel ends the wait
                    // with an OperationCanceledException. That leaves the task canceled and steers
                    // the continuation chain to the failure event instead of the exchange.
                    await Task.Delay(100, token);
                }
        }

        /// <summary>
        /// Callback for WebServer2 that produces the HTML the browser shows after the redirect,
        /// chosen by the success flag.
        /// </summary>
        private static string GetResponse(HttpListenerRequest request, bool success)
        {
            return success ? SuccessPage : DeniedPage;
        }

        // Append to detail field in an exception
        private static void Append(string label, object value, ref string details)
        {
            // Builds a comma-separated list of "label":"value" pairs used as ICException details.
            // Example: from "", Append("status", ProtocolError) gives "status":"ProtocolError",
            // and a following Append("statusCode", NotFound) adds ,"statusCode":"NotFound".
            if (details == null)
                details = "";
            if (details.Length > 0)
                details += ",";
            // A null value becomes an empty string between the quotes. The value's text is
            // inserted without escaping, so any quotes inside it are kept as they are.
            if (value == null)
                value = "";
            details = $"{details}\"{label}\":\"{value}\"";
        }

        // Encode URL
        public static string UrlEncode(string str)
        {
            // Null is treated as empty, giving an empty result.
            if (str == null)
                str = "";
            // Kept literal: ASCII letters, digits and - _ . ! ~ * ' ( ). Regex.Escape protects the
            // characters among them that have meaning inside a regex character class.
            var legalCharsExpr = "0-9a-zA-Z" + Regex.Escape("-_.!~*'()");
            // Each maximal run of other characters is handed to EncodeEvaluator as a whole.
            // Example: "x /y" has the single run " /", which becomes "+%2F", giving "x+%2Fy".
            return Regex.Replace(str, "[^" + legalCharsExpr + "]+", EncodeEvaluator);
        }

        private static string EncodeEvaluator(Match match)
        {
            // A space becomes '+', and any other character becomes % plus each byte of its UTF-8
            // encoding in hex. For example '/' gives %2F and 'é' gives %C3%A9.
            var result = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(match.Value))
                result.Append(b == 0x20 ? "+" : $"%{b:X2}");
            return result.ToString();
        }

        // Construct request object
        private HttpWebRequest GetApiRequest(string resource, string method = "GET", string alternativeEndpointUrl = null)
        {
            // The delegate builds the request for an API resource. Every helper with Api in its
            // name starts here, while the others use GetRequest with a full URL.
            return _delegate.GetApiRequest(resource, method, alternativeEndpointUrl);
        }

        // Delete from API and return HTTP status
        public HttpStatusCode DeleteApiStatus(string resource, Dictionary<string, string> headers = null)
        {
            var webRequest = GetApiRequest(resource, "DELETE");
            // Headers.Add on an HttpWebRequest rejects restricted headers such as Content-Type
            // with an ArgumentException. That happens outside any try, before a request is sent.
            // An HTTP error status is returned rather than thrown, via TryGetStatus.
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);
            return TryGetStatus(webRequest);
        }

        // POST to API and get HTTP status
        public HttpStatusCode PostApiStatus(string resource, string json)
        {
            var webRequest = GetApiRequest(resource, "POST");
            // Content type must be set before GetRequestStream, because opening the request stream
            // starts the request and locks its properties.
            webRequest.ContentType = "application/json";

            try
            {
                // Opening the stream can already fail on connection problems. Such failures are
                // wrapped as Unknown here, whereas the same failure inside TryGetStatus would be
                // reported as External.
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // The response is requested only after the body has been written and the writer
            // disposed.
            return TryGetStatus(webRequest);
        }

        // GET API and return result as a stream
        public byte[] GetApiStreamContent(string resource)
        {
            var webRequest = GetApiRequest(resource);
            return TryGetStream(webRequest);
        }

        // GET API and return result as a string
        public string GetApiStringContent(string resource)
        {
            var webRequest = GetApiRequest(resource);
            // HTTP error responses are not returned as text; TryGetResult turns them into a
            // detailed ICException.
            return TryGetResult(webRequest);
        }

        // DELETE API and return result as a string
        public string DeleteApiContent(string resource)
        {
            var webRequest = GetApiRequest(resource, "DELETE");
            return TryGetResult(webRequest);
        }

        // DELETE or GET API and return result as a string with optional headers
        public string RequestApiContent(string resource, Dictionary<string, string> headers, string method = "GET")
        {
            var webRequest = GetApiRequest(resource, method);
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);
            return TryGetResult(webRequest);
        }

        // DELETE or GET API and return result as a string with optional headers and optional stream
        public string RequestApiContent(string resource, byte[] stream, Dictionary<string, string> headers = null, string method = "GET")
        {
            var webRequest = GetApiRequest(resource, method);
            // The content type is set even for GET, where no body is written.
            webRequest.ContentType = "application/octet-stream";
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);

            // The body is sent only for non-GET methods, compared case-insensitively. A non-GET
            // call with a null array fails inside the try and is reported as Unknown.
            if (!String.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            try
            {
                using (var output = webRequest.GetRequestStream())
                {
                    output.Write(stream, 0, stream.Length);
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            return TryGetResult(webRequest);
        }

        // POST JSON to API and return result as a string
        public string PostApiContent(string resource, string json)
        {
            var webRequest = GetApiRequest(resource, "POST");
            webRequest.ContentType = "application/json";

            try
            {
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // Errors go through TryGetResult's mapping, unlike PostApiStringContent below, which
            // uses GetResult.
            return TryGetResult(webRequest);
        }

        // POST JSON to API and return result as a string
        public string PostApiStringContent(string url, string json, Dictionary<string, string> headers = null)
        {
            var webRequest = GetApiRequest(url, "POST");
            webRequest.ContentType = "application/json";
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);
            try
            {
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // GetResult has no exception mapping, so an HTTP error status from this call reaches
            // the caller as a raw WebException rather than an ICException.
            return GetResult(webRequest);
        }

        // PUT bytes to API and return result as a string
        public string PutApiStringContent(string url, byte[] bytes, long numBytes)
        {
            var webRequest = GetApiRequest(url, "PUT");
            // Buffering keeps the whole body in memory on the request.
            webRequest.AllowWriteStreamBuffering = true;
            // The declared length comes from numBytes while the write below sends the entire
            // array. numBytes must therefore equal bytes.Length, or the write or stream close
            // fails and surfaces as Unknown.
            webRequest.ContentLength = numBytes;
            webRequest.ContentType = "application/octet-stream";
            try
            {
                using (var writer = webRequest.GetRequestStream())
                {
                    writer.Write(bytes, 0, bytes.Length);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // As with the POST variant above, protocol errors reach the caller as raw
            // WebException.
            return GetResult(webRequest);
        }

        // PATCH JSON to API and return result as a string
        public string PatchApiStringContent(string url, string json, Dictionary<string, string> headers = null)
        {
            var request = GetApiRequest(url, "PATCH");
            request.ContentType = "application/json";
            if (headers != null)
                foreach (var header in headers)
                    request.Headers.Add(header.Key, header.Value);
            try
            {
                using (var sw = new StreamWriter(request.GetRequestStream()))
                {
                    sw.Write(json);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // Same unmapped error path as the POST and PUT string helpers.
            return GetResult(request);
        }

        // Construct request object
        private HttpWebRequest GetRequest(string url, string method = "GET")
        {
            // Builds a request from a full URL rather than an API resource. The helpers without
            // Api in their name use this.
            return _delegate.GetRequest(url, method);
        }

        // POST stream to API and return HTTP status
        public HttpStatusCode PostStatus(string url, byte[] stream, Dictionary<string, string> headers = null)
        {
            var webRequest = GetRequest(url, "POST");
            webRequest.ContentType = "application/octet-stream";
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);

            try
            {
                using (var output = webRequest.GetRequestStream())
                {
                    output.Write(stream, 0, stream.Length);
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // HTTP error statuses are returned, not thrown, so callers must check the code
            // themselves.
            return TryGetStatus(webRequest);
        }

        // GET stream and return result as a stream
        public byte[] RequestStream(string url, Dictionary<string, string> headers = null, string method = "GET")
        {
            var webRequest = GetRequest(url, method);
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);

            // The whole response body is buffered into memory before returning.
            return TryGetStream(webRequest);
        }

        // POST stream to API
        public void Post(string url, byte[] stream, Dictionary<string, string> headers = null)
        {
            var webRequest = GetRequest(url, "POST");
            webRequest.ContentType = "application/octet-stream";
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);

            try
            {
                using (var output = webRequest.GetRequestStream())
                {
                    output.Write(stream, 0, stream.Length);
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // TryRequest accepts only 200 OK. Any other status, including other 2xx codes such as
            // 201 or 204, ends in an exception.
            TryRequest(webRequest);
        }

        // PUT json to api and return headers
        public Dictionary<string, string> PutHeaders(string url, Dictionary<string, string> headers = null)
        {
            // No body is written and no content type is set. Only the caller's headers go out with
            // this PUT.
            var webRequest = GetRequest(url, "PUT");
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key,header.Value);

            return TryGetHeaders(webRequest);
        }

        // POST json to API and return headers
        public Dictionary<string, string> RequestHeaders(string url, string json, Dictionary<string, string> headers = null, string method = "GET")
        {
            var webRequest = GetRequest(url, method);
            webRequest.ContentType = "application/json";
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);

            // As with the byte-array RequestApiContent, json is written only for non-GET methods
            // and is ignored for GET.
            if (!String.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            try
            {
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            return TryGetHeaders(webRequest);
        }

        // POST stream to API and return result as a string
        public string PostStringContent(string url, byte[] stream, Dictionary<string, string> headers = null)
        {
            var webRequest = GetRequest(url, "POST");
            webRequest.ContentType = "application/octet-stream";
            if (headers != null)
                foreach (var header in headers)
                    webRequest.Headers.Add(header.Key, header.Value);

            try
            {
                using (var output = webRequest.GetRequestStream())
                {
                    output.Write(stream, 0, stream.Length);
                }
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }

            // Error statuses surface as the detailed ICException from GetDetailedException.
            return TryGetResult(webRequest);
        }

        // Try to get HTTP status code
        private HttpStatusCode TryGetStatus(WebRequest webRequest)
        {
            try
            {
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    return response.StatusCode;
                }
            }
            // Web exceptions related to HTTP status codes are not thrown
            catch (WebException wexc)
            {
                // Records the exception type and WebExceptionStatus. These details are used only
                // when no status code can be returned.
                var details = "";
                Append("exception", "WebException", ref details);
                Append("status", wexc.Status, ref details);
                // Only ProtocolError carries an HTTP response. Timeouts, name resolution and
                // connection failures become External errors.
                if (wexc.Status != WebExceptionStatus.ProtocolError)
                    throw new ICException(ErrorCode.External, "External error", details, wexc);
                // For a protocol error, the status (for example 404 NotFound) is returned just
                // like a success status, and the using disposes the error response.
                using (var response = wexc.Response as HttpWebResponse)
                    if (response != null)
                        return response.StatusCode;
                // Reached when a ProtocolError came without an HttpWebResponse.
                throw new ICException(ErrorCode.External, "External error", details, wexc);
            }
            catch (Exception e)
            {
                // Any other exception, including a failed cast of the response, is wrapped as
                // Unknown.
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }
        }

        // POST request and get status
        private void TryRequest(WebRequest webRequest)
        {
            try
            {
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    // Any status is an error except 200
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        // This ICException is thrown inside the try, so the general catch below
                        // wraps it in a second Unknown ICException, with this one as its inner
                        // exception.
                        var details = "";
                        Append("statusCode", response.StatusCode, ref details);
                        Append("statusDescription", response.StatusDescription, ref details);
                        throw new ICException(ErrorCode.Unknown, "Unexpected error", details);
                    }
                }
            }
            catch (WebException wexc)
            {
                // GetDetailedException either returns the exception to throw or throws one itself
                // for non-protocol failures. Both routes end in an ICException.
                throw GetDetailedException(wexc);
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }
        }

        // Try to get HTTP result
        private byte[] TryGetStream(WebRequest webRequest)
        {
            try
            {
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    using (var ms = new MemoryStream())
                    {
                        // A null response stream yields an empty array instead of an exception.
                        response.GetResponseStream()?.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            // Web exceptions related to HTTP status codes are not thrown
            catch (WebException wexc)
            {
                throw GetDetailedException(wexc);
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }
        }

        // Try to get headers
        private Dictionary<string, string> TryGetHeaders(WebRequest webRequest)
        {
            try
            {
                using (var response = (HttpWebResponse)webRequest.GetResponse())
                {
                    var headers = new Dictionary<string, string>();
                    // Headers are copied by position. A name sent more than once appears once,
                    // with the value WebHeaderCollection combined for it.
                    for (var i = 0; i < response.Headers.Count; i++)
                        headers.Add(response.Headers.Keys[i], response.Headers[i]);
                    return headers;
                }
            }
            // Web exceptions related to HTTP status codes are not thrown
            catch (WebException wexc)
            {
                throw GetDetailedException(wexc);
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }
        }

        // Get result
        private string GetResult(WebRequest webRequest)
        {
            // No try: WebException and IO errors pass through unchanged to the callers of the
            // POST, PUT and PATCH string helpers.
            using (var response = webRequest.GetResponse())
            {
                var stream = response.GetResponseStream();
                if (stream != null)
                    using (var reader = new StreamReader(stream))
                        return reader.ReadToEnd();
                throw new ICException(ErrorCode.Unknown, "Unexpected error", "Response stream is null");
            }
        }

        // Try to get result
        private string TryGetResult(WebRequest webRequest)
        {
            try
            {
                using (var response = webRequest.GetResponse())
                {
                    var stream = response.GetResponseStream();
                    if (stream != null)
                        using (var reader = new StreamReader(stream))
                            return reader.ReadToEnd();
                    // Thrown inside the try, so the general catch below wraps it once more as an
                    // Unknown ICException.
                    throw new ICException(ErrorCode.Unknown, "Unexpected error", "Response stream is null");
                }
            }
            // Web exceptions related to HTTP status codes are not thrown
            catch (WebException wexc)
            {
                throw GetDetailedException(wexc);
            }
            catch (Exception e)
            {
                throw new ICException(ErrorCode.Unknown, "Unexpected error", e);
            }
        }

        // Return an exception with content of an error response included
        public static ICException GetDetailedException(WebException wex)
        {
            // Builds the details in order: exception type, status, then HTTP code, description,
            // body and any WWW-Authenticate pairs. The callers in this class throw the result.
            var details = "";
            Append("exception", "WebException", ref details);
            Append("status", wex.Status, ref details);

            // For non-protocol failures this method throws instead of returning. Since every
            // caller in this class throws the result anyway, both routes give an External
            // ICException with the status in its details.
            if (wex.Status != WebExceptionStatus.ProtocolError)
                throw new ICException(ErrorCode.External, "External error", details, wex);
            using (var response = wex.Response as HttpWebResponse)
            {
                if (response == null)
                    return new ICException(ErrorCode.External, "External error", details, wex);

                Append("statusCode", response.StatusCode, ref details);
                Append("statusDescription", response.StatusDescription, ref details);
                // 409 Conflict maps to AlreadyExists, and the response body is not read for it.
                if (response.StatusCode == HttpStatusCode.Conflict)
                    return new ICException(ErrorCode.AlreadyExists, "Object already exists", details, wex);
                // The error body is appended as content, unescaped, after the status pair.
                using (var stream = response.GetResponseStream())
                {
                    if (stream != null)
                        using (var reader = new StreamReader(stream))
                        {
                            var content = reader.ReadToEnd();
                            Append("content", content, ref details);
                        }
                }
                // Without a WWW-Authenticate header, the details end with the body.
                if (String.IsNullOrEmpty(wex.Response.Headers["WWW-Authenticate"]))
                    return new ICException(ErrorCode.External, "External error", details, wex);

                // Additional error information may be carried in the WWW-Authenticate response header.
                var headers = wex.Response.Headers["WWW-Authenticate"].Split(',');
                // Example: realm=api, error=invalid_token splits into two parts. Each part is
                // trimmed and split at '=', adding "realm":"api" and "error":"invalid_token". A
                // part with no '=' is skipped. A part with more than one '=' splits into three or
                // more pieces and is dropped.
                foreach (var header in headers)
                {
                    if (header.IndexOf("=", StringComparison.Ordinal) <= -1)
                        continue;
                    var keyval = header.Trim().Split('=');
                    if (keyval.Length == 2)
                        Append(keyval[0], keyval[1], ref details);
                }
            }
            return new ICException(ErrorCode.External, "External error", details, wex);
        }

        /// <summary>
        /// Forwarded to the delegate. ExchangeAuthorizationCode uses it to learn the id to save
        /// tokens under when the caller gave none.
        /// </summary>
        public User GetUser()
        {
            return _delegate.GetUser();
        }
    }
}
