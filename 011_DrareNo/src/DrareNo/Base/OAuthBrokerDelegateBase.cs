/*
 * Provides the shared machinery for OAuth broker implementations. Subclasses supply the endpoint
 * and the token handling. This base builds HTTP requests with the proxy and bearer headers, reads
 * responses, keeps encrypted values in an INI file, and records errors. Failures go through
 * SetError, which fills two parallel records: an ErrorMessage object, and a JsonErrorMessage that
 * GetError returns as JSON. SetError throws ICException when the level is Error. INI keys are
 * either the label alone or label.userId, and GetLogins relies on that format to recover the
 * stored user ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace DrareNo.Base
{
    public abstract class OAuthBrokerDelegateBase : IOAuthBrokerDelegate
    {
        public string ConsumerKey { get; set; }

        public string ConsumerSecret { get; set; }

        public string Callback { get; set; }

        /// <summary>
        /// Token state is filled in by subclasses. TokenIsValid compares ExpiresAt with the current
        /// time from Tools.ToUnixTimeMillis, so ExpiresAt must be kept in the same unit.
        /// </summary>
        protected string OAuthCode = null;
        protected string OAuthToken = null;
        protected string OAuthRefreshToken = null;
        protected long ExpiresAt;

        private JsonErrorMessage _error;

        /// <summary>
        /// Created lazily with Info/Success defaults, an empty title and an empty details list, so
        /// GetError before any SetError returns a success report rather than null. ResetErrors
        /// nulls the backing field so the next access starts fresh.
        /// </summary>
        private JsonErrorMessage Error => _error ?? (_error = new JsonErrorMessage
                                              {
                                                  Level = ErrorLevel.Info.ToString(),
                                                  Code = ErrorCode.Success.ToString(),
                                                  Title = "",
                                                  Details = new List<JsonErrorMessage.ErrorDetail>()
                                              });

        private ErrorMessage _errorMessage;

        /// <summary>
        /// Mirrors Error as a typed object. Unlike Error, its text fields are never null after
        /// SetError, because SetError replaces null with empty strings.
        /// </summary>
        private ErrorMessage ErrorMessage => _errorMessage ?? (_errorMessage = new ErrorMessage
                                                 {
                                                     Level = ErrorLevel.Info, Code = ErrorCode.Success, Text = "", Message = "", Exception = null
                                                 });

        public abstract string ApiEndpointUrl { get; }

        public abstract string GetAuthorizationUrl();

        public abstract bool GetAuthorizationCode(string url);

        public abstract bool ExchangeAuthorizationCode();

        public abstract string GetAccessToken();

        /// <summary>
        /// Reports NotSupported at Info level, which does not throw, and returns false.
        /// </summary>
        public virtual bool RefreshAccessToken()
        {
            SetError(ErrorLevel.Info, ErrorCode.NotSupported, "Not supported", "Access token cannot be refreshed.");
            return false;
        }

        public abstract bool SetTokens(string token);

        public abstract bool SetTokens(string path, string userId);

        public abstract bool HasTokens();

        public abstract bool CheckAccessToken();

        public abstract string GetTokens();

        /// <summary>
        /// Throws unless a subclass overrides it.
        /// </summary>
        public virtual string GetTokenPart(string part)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clears only the access and refresh tokens; OAuthCode and ExpiresAt keep their values.
        /// </summary>
        public void ClearTokens()
        {
            OAuthToken = null;
            OAuthRefreshToken = null;
        }

        public string GetError()
        {
            return Error.ToJson();
        }

        public ErrorMessage GetErrorMessage()
        {
            return ErrorMessage;
        }

        /// <summary>
        /// Replaces both error records with fresh ones, fills them, and adds details taken from the
        /// exception. The ICException is thrown last, so GetError and GetErrorMessage still
        /// describe the failure after a caller catches it.
        /// </summary>
        protected void SetError(ErrorLevel level = ErrorLevel.Info, ErrorCode code = ErrorCode.Success, string title = null, string message = null, Exception exception = null,
                              Dictionary<string, string> details = null)
        {
            ResetErrors();

            ErrorMessage.Level = level;
            ErrorMessage.Code = code;
            // Error.Title and Error.Message keep a null as it is, which drops that key from the
            // JSON; ErrorMessage gets empty strings instead.
            ErrorMessage.Text = string.IsNullOrEmpty(title) ? string.Empty : title;
            ErrorMessage.Message = string.IsNullOrEmpty(message) ? string.Empty : message;
            ErrorMessage.Exception = exception;

            Error.Level = level.ToString();
            Error.Code = code.ToString();
            Error.Title = title;
            Error.Message = message;

            if (exception != null)
            {
                if (details == null)
                {
                    details = new Dictionary<string, string>();
                }
                // Dictionary.Add throws on an existing key, so caller-supplied details must not
                // already contain exception, status or any other key added here.
                details.Add("exception", exception.GetType().Name);

                var exception2 = exception as WebException;
                if (exception2 != null)
                {
                    details.Add("status", exception2.Status.ToString());

                    // Only a protocol error carries an HTTP response. Other statuses, such as a
                    // timeout, add just the exception and status entries.
                    if (exception2.Status == WebExceptionStatus.ProtocolError)
                    {
                        using (var httpResponse = exception2.Response as HttpWebResponse)
                        {
                            if (httpResponse != null)
                            {
                                details.Add("statusCode", httpResponse.StatusCode.ToString());
                                details.Add("statusDescription", httpResponse.StatusDescription);

                                if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    // Only the typed record switches to BadOrExpiredToken; the
                                    // JSON record keeps the code the caller passed.
                                    ErrorMessage.Code = ErrorCode.BadOrExpiredToken;
                                    ErrorMessage.Text = "Bad or expired token";
                                }

                                using (var responseStream = httpResponse.GetResponseStream())
                                {
                                    if (responseStream != null)
                                    {
                                        using (var reader = new StreamReader(responseStream))
                                        {
                                            var responseText = reader.ReadToEnd();
                                            details.Add("content", responseText);
                                        }
                                    }
                                }

                                // Splits the challenge on commas and keeps items that hold exactly
                                // one '='. For Bearer realm="api", error="invalid_token" this adds
                                // key 'Bearer realm' with value '"api"' and key 'error' with value
                                // '"invalid_token"'. Quotes are kept.
                                if (!string.IsNullOrEmpty(exception2.Response.Headers["WWW-Authenticate"]))
                                {
                                    var items = exception2.Response.Headers["WWW-Authenticate"].Split(',');
                                    foreach (var item in items)
                                    {
                                        if (item.IndexOf("=", StringComparison.Ordinal) > -1)
                                        {
                                            var pair = item.Trim().Split('=');
                                            if (pair.Length == 2)
                                            {
                                                details.Add(pair[0], pair[1]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // With neither details nor an exception, the default empty list from Error stays in
            // place.
            if (details != null)
            {
                Error.Details = new List<JsonErrorMessage.ErrorDetail>();
                foreach (var pair in details)
                {
                    Error.Details.Add(new JsonErrorMessage.ErrorDetail { Key = pair.Key, Value = pair.Value });
                }
            }

            if (level == ErrorLevel.Error)
            {
                throw new ICException(code, title, message, exception);
            }
        }

        private void ResetErrors()
        {
            _error = null;
            _errorMessage = null;
        }

        protected OAuthBrokerDelegateBase(string consumerKey, string consumerSecret, string callback)
        {
            ConsumerKey = consumerKey;
            ConsumerSecret = consumerSecret;
            Callback = callback;
        }

        public WebProxy Proxy { get; set; }

        /// <summary>
        /// Adds no Authorization header, which lets Get, Post and PostWithContent make calls before
        /// any access token exists.
        /// </summary>
        protected HttpWebRequest GetWebRequest(string url, string method = "GET")
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Proxy = Proxy;
            webRequest.Method = method;
            return webRequest;
        }

        /// <summary>
        /// Joins the resource to the endpoint with no separator, so a base ending in /v1 plus the
        /// resource /files gives .../v1/files. GetAccessToken is called once per request to fill
        /// the bearer header.
        /// </summary>
        public HttpWebRequest GetApiRequest(string resource, string method = "GET", string alternativeEndpointUrl = null)
        {
            string url;
            if (alternativeEndpointUrl == null)
            {
                url = ApiEndpointUrl + resource;
            }
            else
            {
                url = alternativeEndpointUrl + resource;
            }
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Proxy = Proxy;
            webRequest.Method = method;
            webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + GetAccessToken());
            return webRequest;
        }

        /// <summary>
        /// Same as GetApiRequest, except that it takes a complete URL instead of joining a resource
        /// to an endpoint.
        /// </summary>
        public HttpWebRequest GetRequest(string url, string method = "GET")
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Proxy = Proxy;
            webRequest.Method = method;
            webRequest.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + GetAccessToken());
            return webRequest;
        }

        /// <summary>
        /// SetError at Error level throws ICException, so the final null is returned only when the
        /// response has no stream.
        /// </summary>
        protected string GetResult(WebRequest webRequest)
        {
            try
            {
                using (var webResponse = webRequest.GetResponse())
                {
                    var stream = webResponse.GetResponseStream();
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SetError(ErrorLevel.Error, ErrorCode.Exception, "Unexpected error", e.Message, e);
            }
            return null;
        }

        protected string Get(string url)
        {
            var webRequest = GetWebRequest(url);
            return GetResult(webRequest);
        }

        /// <summary>
        /// Appends the parameters, unencoded, to the query string of a POST that has no body.
        /// </summary>
        protected string Post(string endpoint, string parameters)
        {
            endpoint = endpoint + "?" + parameters;
            var webRequest = GetWebRequest(endpoint, "POST");
            return GetResult(webRequest);
        }

        /// <summary>
        /// Sends the parameters as a UTF-8 form body. ContentLength must be set from the byte count
        /// before GetRequestStream is called. A write failure is logged and then raised through
        /// SetError as an ICException.
        /// </summary>
        protected string PostWithContent(string endpoint, string parameters)
        {
            var webRequest = GetWebRequest(endpoint, "POST");

            try
            {
                var bytes = Encoding.UTF8.GetBytes(parameters);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = bytes.Length;
                using (var os = webRequest.GetRequestStream())
                {
                    os.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
                SetError(ErrorLevel.Error, ErrorCode.Exception, "Unexpected error", e.Message, e);
                return null;
            }

            return GetResult(webRequest);
        }

        /// <summary>
        /// Scans the part after '?' (or the whole string if there is none) one '&amp;'-separated
        /// segment at a time. It returns what follows label= in the first segment that starts with
        /// it, without URL decoding. For cb?code=abc&amp;state=1 and the label state, the segments
        /// are code=abc and then state=1, so it returns 1. An absent label gives null.
        /// </summary>
        protected string GetParameterFromUrl(string url, string label)
        {
            var str = url;
            var num1 = url.IndexOf("?", StringComparison.Ordinal);
            if (num1 >= 0)
            {
                str = url.Substring(num1 + 1);
            }
            var startIndex = 0;
            var length = -1;
            while (length < str.Length)
            {
                length = str.IndexOf("&", startIndex, StringComparison.Ordinal);
                if (length < 0)
                {
                    length = str.Length;
                }
                var str2 = str.Substring(startIndex, length - startIndex);
                if (str2.IndexOf(label + "=", StringComparison.Ordinal) == 0)
                {
                    return str2.Substring(label.Length + 1);
                }
                startIndex = length + 1;
            }
            return null;
        }

        /// <summary>
        /// An empty path resolves to drareno.ini inside a DrareNo folder under the common
        /// application data folder, creating the folder if needed. A relative path is resolved
        /// against the current directory. The file is created empty if it is missing, and on
        /// Windows its ACL is checked on every call.
        /// </summary>
        protected static string GetPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                path = Path.Combine(path, "DrareNo");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = Path.Combine(path, "drareno.ini");
            }
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(Environment.CurrentDirectory, path);
            }

            if (!File.Exists(path))
            {
                File.Create(path).Dispose();
            }
            
            // File ACLs exist on Windows only.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !IsFullControlGrantedToAllUsers(path))
            {
                SetFullControlForAllUsers(path);
            }

            return path;
        }

        /// <summary>
        /// Returns true only for an Allow rule that grants FullControl to BUILTIN\Users. Any error
        /// while reading the ACL counts as false, which makes GetPath apply the rule.
        /// </summary>
        private static bool IsFullControlGrantedToAllUsers(string filePath)
        {
            try
            {
                var fileSecurity = File.GetAccessControl(filePath);
                var accessRules = fileSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount));

                foreach (System.Security.AccessControl.FileSystemAccessRule rule in accessRules)
                {
                    if (rule.IdentityReference.Value == "BUILTIN\\Users" &&
                        rule.FileSystemRights.HasFlag(System.Security.AccessControl.FileSystemRights.FullControl) &&
                        rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // The current user doesn't have permission to read the file's ACL
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void SetFullControlForAllUsers(string filePath)
        {
            System.Security.AccessControl.DirectorySecurity ds = new System.Security.AccessControl.DirectorySecurity();

            // Allow the Users group full control
            ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Users",
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            Directory.SetAccessControl(filePath, ds);
        }

        /// <summary>
        /// The key is the label, or label.userId when a user id is given, for example token.42. An
        /// empty or missing entry is returned unchanged rather than passed to Crypto.Decrypt.
        /// </summary>
        protected string GetValue(string path, string section, string label, string userId = null)
        {
            path = GetPath(path);
            var s = Ini.GetPrivateStringValue(path, section, string.IsNullOrEmpty(userId) ? label : label + "." + userId);
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            return Crypto.Decrypt(s);
        }

        /// <summary>
        /// Encrypts the value before writing it under the same key scheme that GetValue reads.
        /// </summary>
        protected void SetValue(string path, string section, string label, string value, string userId = null)
        {
            path = GetPath(path);
            Ini.WritePrivateValue(path, section, string.IsNullOrEmpty(userId) ? label : label + "." + userId, Crypto.Encrypt(value));
        }

        protected void DeleteValue(string path, string section, string label, string userId = null)
        {
            path = GetPath(path);
            Ini.DeletePrivateKey(path, section, string.IsNullOrEmpty(userId) ? label : label + "." + userId);
        }

        public abstract bool SaveTokens(string path, string userId);

        public abstract bool DeleteTokens(string path, string userId);

        /// <summary>
        /// Takes the text after the first dot of each key and drops duplicates without regard to
        /// case, so token.42 and refresh.42 yield the single id 42. Keys without a dot are ignored.
        /// </summary>
        public virtual List<string> GetLogins(string path, string section)
        {
            path = GetPath(path);
            var keys = Ini.GetKeys(path, section);
            var userIds = new List<string>();
            foreach (var key in keys)
            {
                if (key.Contains("."))
                {
                    var userId = key.Substring(key.IndexOf('.') + 1);
                    if (!string.IsNullOrEmpty(userId) && !userIds.Exists(l => l.Equals(userId, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        userIds.Add(userId);
                    }
                }
            }
            return userIds;
        }

        protected string EncodeUrl(string s)
        {
            return OAuthBroker.UrlEncode(s);
        }

        public abstract User GetUser();

        public virtual void SetUser(User user)
        {
        }

        /// <summary>
        /// False when HasTokens reports none. Otherwise the token counts as valid only while the
        /// current Unix time in milliseconds is below ExpiresAt.
        /// </summary>
        public bool TokenIsValid
        {
            get
            {
                if (!HasTokens())
                {
                    return false;
                }
                return Tools.ToUnixTimeMillis(DateTime.Now) < ExpiresAt;
            }
        }
    }
}
