/*
 * Sends one HTTP request built from settable properties and returns the response body as text.
 * MakeRequest appends the parameters after a question mark and attaches a body only for POST with
 * non-empty PostData. It throws when the status is not 200.
 */
using System;
using System.IO;
using System.Text;
using System.Net;

namespace DrareNo.Box
{
    public class RestClient : IDisposable
    {
        #region Properties

        public string EndPoint { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }
        public WebProxy Proxy { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Defaults: GET, text/xml content type, empty endpoint and empty body. The other
        /// constructors keep these defaults except for the values they take.
        /// </summary>
        public RestClient()
        {
            EndPoint = "";
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = "";
        }

        public RestClient(string endpoint)
        {
            EndPoint = endpoint;
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = "";
        }

        public RestClient(string endpoint, HttpVerb method)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "text/xml";
            PostData = "";
        }

        public RestClient(string endpoint, HttpVerb method, string postData)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "text/xml";
            PostData = postData;
        }
 
        #endregion

        #region Public Methods

        public string MakeRequest()
        {
            return MakeRequest("");
        }

        public string MakeRequest(string parameters)
        {
            // The question mark is always added: endpoint E with parameters a=1 gives E?a=1, and
            // with no parameters gives E? alone.
            var request = (HttpWebRequest)WebRequest.Create(EndPoint + "?" + parameters);

            // The enum name is sent as the HTTP method, so HttpVerb member names must stay the
            // literal verb names.
            request.Method = Method.ToString();
            // Stays zero unless a POST body is written, so other requests declare an empty body.
            request.ContentLength = 0;
            request.ContentType = ContentType;

            if (Proxy != null)
                request.Proxy = Proxy;

            if (!string.IsNullOrEmpty(PostData) && Method == HttpVerb.POST)
            {
                // ISO-8859-1 is one byte per character, so ContentLength equals the character
                // count; characters outside that set are replaced.
                var encoding = Encoding.GetEncoding("iso-8859-1");
                var bytes = encoding.GetBytes(PostData);

                request.ContentLength = bytes.Length;

                using (var writeStream = request.GetRequestStream())
                {
                    writeStream.Write(bytes, 0, bytes.Length);
                }
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var responseValue = string.Empty;

                // GetResponse already throws WebException for error statuses, so this check
                // catches other non-200 codes such as 204.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var message = String.Format("Request failed. Received HTTP {0}", response.StatusCode);
                    throw new ApplicationException(message);
                }

                using (var responseStream = response.GetResponseStream())
                {
                    // A null stream leaves the result as an empty string.
                    if (responseStream != null)
                        using (var reader = new StreamReader(responseStream))
                        {
                            responseValue = reader.ReadToEnd();
                        }
                }

                return responseValue;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Holds nothing to release: the request stream, response and reader are disposed within
        /// MakeRequest.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
    public enum HttpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
