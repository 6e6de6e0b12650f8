/*
 * Provides the shared machinery for concrete OAuth delegates and leaves the provider-specific
 * steps abstract. It builds web requests with the configured proxy and adds a Bearer header from
 * GetAccessCode for API calls. GET and POST calls go through GetResult, which returns the body or
 * null and records failures in a lazily created JsonError. Token values are stored encrypted in an
 * INI file under a section and label, with the user id appended when one is given. The error
 * objects are created once per instance and then changed in place, so GetError reports their
 * latest values.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using DrareNo;

namespace OAuth
{
    public abstract class OAuthBrokerDelegateBase : IOAuthBrokerDelegate
    {
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string Callback { get; set; }
        public abstract string ApiEndpointUrl { get; }

        public abstract string GetAuthorizationUrl();
        public abstract bool GetAuthorizationCode(string url);
        public abstract bool ExchangeAuthorizationCode();
        public abstract string GetAccessCode();

        public abstract bool SetToken(string token);
        public abstract bool SetToken(string path, string userId);
        public abstract bool CheckAccessCode();
        public abstract bool RefreshToken();
        /// <summary>
        /// Loads the token, then refreshes it; the refreshed token is not saved here.
        /// </summary>
        public bool RefreshToken(string tokenString)
        {
            return SetToken(tokenString) && RefreshToken();
        }
        public bool RefreshToken(string path, string userId)
        {
            return SetToken(path, userId) && RefreshToken();
        }
        public abstract string GetToken();
        /// <summary>
        /// Callers get NotSupportedException unless a subclass overrides this.
        /// </summary>
        public virtual string GetTokenPart(string part)
        {
            throw new NotSupportedException();
        }
        public abstract bool SaveToken(string path, string userId);
        public abstract bool DeleteToken(string path, string userId);
        private JsonError _jsonError;
        /// <summary>
        /// Created on first access with JsonNone codes, an empty message and StatusCode "NA".
        /// GetResult later overwrites its fields in place when a request fails.
        /// </summary>
        protected JsonError JsonError
        {
            get { return _jsonError ?? (_jsonError = new JsonError { Code = ErrorCode.JsonNone.ToString(), Details = new JsonError.JsonErrorDetails { Code = ErrorCode.JsonNone.ToString(), Message = "", StatusCode = "NA" } }); }
        }

        private ErrorMessage _errorMessage;
        protected ErrorMessage ErrorMessage
        {
            // Created on first access with level None; GetErrorMessage returns this same instance
            // each time.
            get { return _errorMessage ?? (_errorMessage = new ErrorMessage { Level = ErrorLevel.None, Code = ErrorCode.JsonNone, Message = "", Text = "" }); }
        }
        public string GetError()
        {
            // ToJson returns null if serialization fails.
            return JsonError.ToJson();
        }
        public ErrorMessage GetErrorMessage()
        {
            return ErrorMessage;
        }
        public WebProxy Proxy { get; set; }

        protected OAuthBrokerDelegateBase(string consumerkey, string consumerSecret, string callback)
        {
            ConsumerKey = consumerkey;
            ConsumerSecret = consumerSecret;
            Callback = callback;
        }

        protected HttpWebRequest GetWebRequest(string url, string method = "GET")
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Proxy = Proxy;
            webRequest.Method = method;
            return webRequest;
        }

        public HttpWebRequest GetApiRequest(string resource, string method = "GET")
        {
            // The resource is appended as-is, so any separator must already be there: an endpoint
            // ending in "/v1/" plus "files" gives ".../v1/files". The header carries the access
            // code current when the request is built.
            var webRequest = (HttpWebRequest)WebRequest.Create(ApiEndpointUrl + resource);
            webRequest.Proxy = Proxy;
            webRequest.Method = method;
            webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + GetAccessCode());
            return webRequest;
        }

        /// <summary>
        /// Returns null on any failure and records a generic request-failed error; only
        /// WebExceptions reach getError, which may then refine the details. A content is written
        /// as the request body first.
        /// </summary>
        protected string GetResult(WebRequest webRequest, Action<WebException> getError, byte[] content = null)
        {
            try
            {
                // The stream must be closed before GetResponse.
                if (content != null)
                {
                    using (var stream = webRequest.GetRequestStream())
                    {
                        stream.Write(content, 0, content.Length);
                    }
                }
                using (var webResponse = webRequest.GetResponse())
                {
                    using (var responseStream = webResponse.GetResponseStream())
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The generic codes are written before getError runs, so a handler only needs to
                // refine what it knows. Exceptions that are not WebExceptions keep just these
                // values.
                JsonError.Code = ErrorCode.JsonGetFailed.ToString();
                JsonError.Details.Code = ErrorCode.JsonRequestFailed.ToString();
                JsonError.Details.Message = "Unknown";
                var ex2 = ex as WebException;
                if (ex2 != null)
                {
                    getError.Invoke(ex2);
                }
            }
            return null;
        }

        protected string Get(string url, Action<WebException> getError)
        {
            var webRequest = GetWebRequest(url, "GET");
            return GetResult(webRequest, getError);
        }

        protected string Post(string endpoint, string parameters, Action<WebException> getError)
        {
            // Parameters go in the query string, not the body, and are not encoded here, so the
            // caller must pass them already encoded.
            string url = $"{endpoint}?{parameters}";
            var webRequest = GetWebRequest(url, "POST");
            return GetResult(webRequest, getError);
        }

        /// <summary>
        /// Sends the form-encoded parameters as a UTF-8 body instead of in the query string.
        /// </summary>
        protected string PostWithContent(string endpoint, string parameters, Action<WebException> getError)
        {
            var webRequest = GetWebRequest(endpoint, "POST");
            var bytedata = Encoding.UTF8.GetBytes(parameters);
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.ContentLength = bytedata.Length;
            // ContentLength must be set before GetResult opens the request stream.
            return GetResult(webRequest, getError, bytedata);
        }

        /// <summary>
        /// Returns the raw, undecoded value of the first matching parameter, or null. A URL without
        /// "?" is scanned whole. For "cb?code=abc&amp;state=1" with label "state", the query is
        /// "code=abc&amp;state=1". The first piece "code=abc" does not start with "state=", so
        /// start moves to 9. No further "&amp;" is found, so end becomes 16, and the piece
        /// "state=1" yields "1".
        /// </summary>
        protected string GetParameterFromUrl(string url, string label)
        {
            var start = 0;
            var query = url;
            var hasquery = url.IndexOf("?", StringComparison.Ordinal);
            if (hasquery >= 0)
            {
                query = url.Substring(hasquery + 1);
            }
            var end = -1;
            while (end < query.Length)
            {
                end = query.IndexOf("&", start, StringComparison.Ordinal);
                if (end < 0) end = query.Length;
                var param = query.Substring(start, end - start);
                // Appending "=" makes the label match whole names only, so "code" does not match
                // "codex=1".
                if (param.IndexOf(label + "=", StringComparison.Ordinal) == 0)
                {
                    return param.Substring(label.Length + 1);
                }
                // A trailing "&" leaves start equal to the length, and the IndexOf and Substring
                // calls still accept that position.
                start = end + 1;
            }
            return null;
        }

        protected string EncodeUrl(string str)
        {
            // Keeps letters, digits and -_.!~*'() as they are; a space becomes '+', and any other
            // char becomes %XX for each byte of its UTF-8 encoding, e.g. 'é' becomes "%C3%A9".
            return DrareNo.Base.OAuthBroker.UrlEncode(str);
        }

        /// <summary>
        /// With no path given, the file is drareno.ini in the user's roaming AppData; a relative
        /// path is resolved against the current directory.
        /// </summary>
        private string GetPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                path = Path.Combine(path, "drareno.ini");
            }
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(Environment.CurrentDirectory, path);
            }
            return path;
        }

        /// <summary>
        /// Reads the key label, or label.userId when a user id is given: label "token" with user
        /// "42" reads "token.42". A non-empty value is decrypted. If decryption throws, the error
        /// is logged and the stored text is returned as read. A failed read returns null.
        /// </summary>
        protected string GetValue(string section, string label, string path = null, string userId = null)
        {
            path = GetPath(path);
            string result = null;
            try
            {
                result = DrareNo.Base.Ini.GetStringValue(path, section, string.IsNullOrEmpty(userId) ? label : $"{label}.{userId}");
                if (!string.IsNullOrEmpty(result))
                {
                    return Crypto.Decrypt(result);
                }
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
            return result;
        }

        /// <summary>
        /// The value is always encrypted before it is written. Failures are only logged, so callers
        /// cannot tell that a write failed.
        /// </summary>
        protected void SetValue(string section, string label, string value, string path = null, string userId = null)
        {
            path = GetPath(path);
            try
            {
                DrareNo.Base.Ini.WriteValue(path, section, string.IsNullOrEmpty(userId) ? label : $"{label}.{userId}", Crypto.Encrypt(value));
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }

        /// <summary>
        /// Uses the same key naming as GetValue, so the per-user entry that GetValue would read is
        /// the one removed.
        /// </summary>
        protected void DeleteValue(string section, string label, string path = null, string userId = null)
        {
            path = GetPath(path);
            try
            {
                // The path gets the same default file and rooting that GetValue and SetValue
                // apply.
                DrareNo.Base.Ini.DeletePrivateKey(path, section, string.IsNullOrEmpty(userId) ? label : $"{label}.{userId}");
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }
    }
}
